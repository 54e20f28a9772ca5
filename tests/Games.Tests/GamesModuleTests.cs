/*
 * Tests the games module end to end, as the GameShelf widget uses it, against the launcher files
 * of the shared Launchers fixture. StartAsync starts a hub with the fixture's environment, lets a
 * test seed the module's data folder, adds the module and returns a widget with its first library.
 * Send builds a request with a req number, and Result waits for the games.result that carries the
 * same number. Opened links, the fixture's riot log and prefs.json on disk show what the module
 * did.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SolvaRo.Tests;

/// <summary>The Games module as the GameShelf widget uses it, on the hub, over the launchers' files.</summary>
[Collection("launchers")]
public class GamesModuleTests(Launchers launchers)
{
    private async Task<(HubHarness Hub, Widget W, JsonObject Library)> StartAsync(bool dryRun = false, Action<string>? before = null)
    {
        var hub = await HubHarness.StartAsync(launchers.Env(dryRun));
        // Runs before the module is added, so files seeded here, such as sessions.json, are read
        // when it starts.
        before?.Invoke(Path.Combine(hub.DataDir, "data", "games"));
        await hub.AddModuleAsync("games");
        var w = await hub.WidgetAsync("games");
        var library = await w.WaitTypeAsync("games.library");
        return (hub, w, library);
    }

    /// <summary>
    /// Single fails the test if the key is missing or appears twice.
    /// </summary>
    private static JsonObject Game(JsonObject library, string key) =>
        library["games"]!.AsArray().OfType<JsonObject>().Single(g => (string?)g["key"] == key);

    private static JsonObject Send(string type, int req, params (string, JsonNode?)[] fields)
    {
        var o = new JsonObject { ["type"] = type, ["req"] = req };
        foreach (var (k, v) in fields) o[k] = v;
        return o;
    }

    /// <summary>
    /// Replies are matched by req, so other pushes and replies to other requests are skipped.
    /// </summary>
    private static Task<JsonObject> Result(Widget w, int req) =>
        w.WaitAsync(m => (string?)m["type"] == "games.result" && (int?)m["req"] == req);

    [Fact]
    public async Task The_library_comes_from_the_launchers_files_and_shows_on_the_tile()
    {
        var (hub, w, library) = await StartAsync();
        await using var _ = hub;

        var keys = library["games"]!.AsArray().Select(g => (string)g!["key"]!).Order().ToArray();
        // Shortcut ids carry an "s" prefix, which keeps them apart from store app ids under the
        // same launcher.
        Assert.Equal(["battlenet:s2", "epic:Sugarplum", "riot:valorant", "steam:400", "steam:70", "steam:s3000000001"], keys);
        var launchers0 = library["launchers"]!.AsArray().OfType<JsonObject>().ToDictionary(l => (string)l["id"]!);
        // The Steam count of 3 includes the shortcut.
        Assert.Equal(3, (int)launchers0["steam"]!["count"]!);
        // Launchers with no files still appear, marked not present.
        foreach (var id in new[] { "gog", "ea", "ubisoft" }) Assert.False((bool)launchers0[id]!["present"]!);

        var portal = Game(library, "steam:400");
        Assert.Equal(95, (int)portal["playtime"]!);
        // Play time here comes from the launcher's own files; the last test shows the case where
        // the hub fills it in.
        Assert.Equal("launcher", (string?)portal["playtimeFrom"]);
        Assert.Equal(1700000000, (long)portal["lastPlayed"]!);
        Assert.Equal("[3,15]", portal["ach"]!.ToJsonString());
        Assert.Equal("StarCraft II", (string?)Game(library, "battlenet:s2")["name"]);
        // "polite" is the close mode the unit tests pair with PoliteCloseOnly.
        Assert.Equal("polite", (string?)Game(library, "riot:valorant")["close"]);

        var ui = await hub.UiAsync();
        bool Shown(JsonObject m) => HubHarness.ModuleIn(m, "games")?["detail"]?.ToString() == "for 1 widget";
        // Checks messages already seen before waiting, so a module update that arrived before
        // UiAsync returned is not missed.
        var mod = HubHarness.ModuleIn(ui.Seen.LastOrDefault(Shown) ?? await ui.WaitAsync(Shown), "games")!;
        Assert.Equal("running", (string?)mod["state"]);
        // Six games from Steam, Epic, Battle.net and Riot; the three absent launchers are not
        // counted.
        Assert.Equal("6 games from 4 launchers", (string?)mod["message"]);
        var details = mod["details"]!.AsArray().OfType<JsonObject>().ToDictionary(d => (string)d["label"]!, d => (string?)d["value"]);
        Assert.Equal("Steam 3 · Epic Games 1 · Battle.net 1 · Riot Games 1", details["Games"]);
        Assert.Equal("1", details["Widgets"]);
    }

    [Fact]
    public async Task State_shows_downloads_and_a_game_starting_in_a_dry_run()
    {
        // In a dry run launches are reported but nothing is opened, and the fixture supplies a
        // download in progress.
        var (hub, w, _) = await StartAsync(dryRun: true);
        await using var __ = hub;
        var state = await w.WaitTypeAsync("games.state");
        Assert.Equal("""[{"key":"steam:70","state":"downloading","progress":0.75}]""", state["downloads"]!.ToJsonString());

        await w.SendAsync(Send("games.launch", 1, ("key", "epic:Sugarplum")));
        // The key is listed as starting in a state push sent around the launch request.
        var starting = await w.WaitAsync(m => (string?)m["type"] == "games.state" && m["starting"]!.AsArray().Count > 0);
        Assert.Equal("""["epic:Sugarplum"]""", starting["starting"]!.ToJsonString());
        var r = await Result(w, 1);
        Assert.True((bool)r["ok"]! && (bool)r["dryRun"]!);
        Assert.Empty(hub.Opened);
    }

    [Fact]
    public async Task Launch_and_open_go_through_the_launcher()
    {
        var (hub, w, _) = await StartAsync();
        await using var __ = hub;

        await w.SendAsync(Send("games.launch", 1, ("key", "steam:400")));
        Assert.True((bool)(await Result(w, 1))["ok"]!);
        await w.SendAsync(Send("games.launch", 2, ("key", "riot:valorant")));
        Assert.True((bool)(await Result(w, 2))["ok"]!);
        await w.SendAsync(Send("games.open", 3, ("key", "steam:400")));
        Assert.True((bool)(await Result(w, 3))["ok"]!);
        await w.SendAsync(Send("games.open", 4, ("key", "epic:Sugarplum")));
        // Epic has no page to open, while launching it works.
        Assert.Equal("This launcher has no page to open.", (string?)(await Result(w, 4))["error"]);
        await w.SendAsync(Send("games.launch", 5, ("key", "steam:999")));
        Assert.Equal("That game isn't installed any more.", (string?)(await Result(w, 5))["error"]);

        // The links may be recorded after the replies, so this waits for at least two instead of
        // checking at once.
        await GamesUnitTests.Until(() => hub.Opened.Length >= 2);
        Assert.Contains("steam://rungameid/400", hub.Opened);
        Assert.Contains("steam://nav/games/details/400", hub.Opened);
        var riotLog = Path.Combine(launchers.Out, "riot-launches.log");
        await GamesUnitTests.Until(() => File.Exists(riotLog) && File.ReadAllText(riotLog).Contains("--launch-product=valorant --launch-patchline=live"));
    }

    [Fact]
    public async Task Closing_a_game_that_isnt_running_is_refused()
    {
        var (hub, w, _) = await StartAsync();
        await using var __ = hub;
        // Forcing does not get past the check that the game is running.
        await w.SendAsync(Send("games.close", 7, ("key", "steam:400"), ("force", true)));
        var r = await Result(w, 7);
        Assert.False((bool)r["ok"]!);
        Assert.Equal("That game isn't running.", (string?)r["error"]);
    }

    [Fact]
    public async Task Every_pref_change_reaches_every_widget_and_the_disk()
    {
        var (hub, w, _) = await StartAsync();
        await using var __ = hub;
        // A second widget, so each change can be seen reaching a client that did not ask for it.
        var other = await hub.WidgetAsync("games");
        await other.WaitTypeAsync("games.prefs");

        async Task<JsonObject> Pref(int req, params (string, JsonNode?)[] f)
        {
            await w.SendAsync(Send("games.pref", req, f));
            var r = await Result(w, req);
            Assert.True((bool)r["ok"]!, r.ToJsonString());
            // Each change is only done once the other widget has received the new prefs.
            await other.WaitTypeAsync("games.prefs");
            return r;
        }

        await Pref(1, ("op", "favorite"), ("key", "steam:400"), ("on", true));
        await Pref(2, ("op", "favorite"), ("key", "epic:Sugarplum"), ("on", true));
        // The unknown "nope:1" is dropped from the saved order.
        await Pref(3, ("op", "favorites.order"), ("keys", new JsonArray("steam:400", "nope:1", "epic:Sugarplum")));
        await Pref(4, ("op", "hide"), ("key", "riot:valorant"), ("on", true));
        // A category can be made with a first game already in it, and the reply carries its new
        // id.
        var id = (string)(await Pref(5, ("op", "category.create"), ("name", "Shooters"), ("key", "steam:70")))["id"]!;
        await Pref(6, ("op", "category.rename"), ("cat", id), ("name", "Shooty"));
        await Pref(7, ("op", "category.add"), ("cat", id), ("key", "battlenet:s2"));
        await Pref(8, ("op", "category.remove"), ("cat", id), ("key", "steam:70"));
        var spare = (string)(await Pref(9, ("op", "category.create"), ("name", "Spare")))["id"]!;
        await Pref(10, ("op", "category.delete"), ("cat", spare));

        // "shooty" clashes with "Shooty", so names are compared without case.
        await w.SendAsync(Send("games.pref", 11, ("op", "category.create"), ("name", "shooty")));
        Assert.Equal("There's already a category with that name.", (string?)(await Result(w, 11))["error"]);

        // The file on disk is checked after every step, so each change was saved.
        var prefs = JsonNode.Parse(File.ReadAllText(Path.Combine(hub.DataDir, "data", "games", "prefs.json")))!;
        Assert.Equal("""["steam:400","epic:Sugarplum"]""", prefs["favorites"]!.ToJsonString());
        Assert.Equal("""["riot:valorant"]""", prefs["hidden"]!.ToJsonString());
        // After adding battlenet:s2 and removing steam:70, only the first is left, under the new
        // name; the deleted "Spare" is gone.
        Assert.Equal($$"""[{"id":"{{id}}","name":"Shooty","keys":["battlenet:s2"]}]""", prefs["categories"]!.ToJsonString());
    }

    [Fact]
    public async Task Rescan_finds_a_new_game_from_the_widget_and_the_button()
    {
        var (hub, w, first) = await StartAsync();
        await using var __ = hub;
        // The manifest is written into the shared fixture and removed in finally, so other tests
        // in the collection do not see Portal 2.
        var manifest = Path.Combine(launchers.SteamRoot, "steamapps", "appmanifest_620.acf");
        Directory.CreateDirectory(Path.Combine(launchers.SteamRoot, "steamapps", "common", "Portal 2"));
        try
        {
            File.WriteAllText(manifest, "\"AppState\"\n{\n\t\"appid\"\t\"620\"\n\t\"name\"\t\"Portal 2\"\n\t\"installdir\"\t\"Portal 2\"\n\t\"StateFlags\"\t\"4\"\n}\n");
            await w.SendAsync(Send("games.rescan", 1));
            var next = await w.WaitTypeAsync("games.library");
            // The library can arrive before the result, so the result is waited for separately in
            // what the widget has seen.
            await GamesUnitTests.Until(() => w.Seen.Any(m => (string?)m["type"] == "games.result" && (int?)m["req"] == 1 && (bool?)m["ok"] == true));
            // A new scan gives the library a new rev.
            Assert.NotEqual((string?)first["rev"], (string?)next["rev"]);
            Assert.Equal("Portal 2", (string?)Game(next, "steam:620")["name"]);
        }
        finally { File.Delete(manifest); }

        var ui = await hub.UiAsync();
        // The same rescan started from the hub UI's module action, after the manifest was deleted,
        // drops the game again.
        await ui.SendAsync(new JsonObject { ["cmd"] = "action", ["id"] = "games", ["action"] = "rescan" });
        var after = await w.WaitTypeAsync("games.library");
        Assert.DoesNotContain(after["games"]!.AsArray(), g => (string?)g!["key"] == "steam:620");
    }

    [Fact]
    public async Task Art_is_served_from_the_launchers_own_files()
    {
        var (hub, _, library) = await StartAsync();
        await using var __ = hub;
        var token = (string)Game(library, "steam:400")["art"]!;
        // The token is the first 16 hex digits of the SHA-1 of the game key, in lower case.
        Assert.Equal(Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes("steam:400")))[..16].ToLowerInvariant(), token);

        var (status, type, body) = await hub.GetAsync("games", $"art/{token}/cover");
        Assert.Equal(200, status);
        Assert.Equal("image/jpeg", type);
        // The cover is the launcher's own cached image, served byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(launchers.SteamRoot, "appcache", "librarycache", "400", "library_600x900.jpg")), body);

        var shortcut = (string)Game(library, "steam:s3000000001")["art"]!;
        (status, type, _) = await hub.GetAsync("games", $"art/{shortcut}/cover");
        Assert.Equal((200, "image/png"), (status, type));
        // A token that matches no game gives 404.
        Assert.Equal(404, (await hub.GetAsync("games", "art/0000000000000000/cover")).Status);
    }

    [Fact]
    public async Task Play_time_this_hub_saw_fills_in_for_a_launcher_without_one()
    {
        // The session file seeded before start holds 7250 seconds for a game whose launcher
        // reports no play time.
        var (hub, _, library) = await StartAsync(before: dir =>
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "sessions.json"),
                """{"since":1600000000,"games":{"epic:Sugarplum":{"seconds":7250,"last":1700000500,"count":2}},"open":{}}""");
        });
        await using var __ = hub;
        var game = Game(library, "epic:Sugarplum");
        // 7250 seconds is 120 whole minutes, rounded down.
        Assert.Equal(120, (int)game["playtime"]!);
        Assert.Equal("hub", (string?)game["playtimeFrom"]);
        Assert.Equal(1700000500, (long)game["lastPlayed"]!);
        // "since" from the session file is passed on to the library.
        Assert.Equal(1600000000, (long)library["since"]!);
    }
}
