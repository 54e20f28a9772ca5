/*
 * Drives the playnite module end to end through HubHarness. A Setup writes a sample library under
 * a temporary config folder, and can start the built Playnite.DesktopApp with XDG_CONFIG_HOME
 * pointing at that folder. The hub starts with the same variable, so the module and the process
 * look at the same files. Tests wait on widget messages of type playnite.library and
 * playnite.result and on the UI's module tile, covering file mode, live mode, needs-bridge and
 * install-then-restart. PlayniteCollection makes every class in the "playnite" collection run one
 * at a time.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Stubs.Playnite;

namespace SolvaRo.Tests;

/// <summary>The Playnite stand-in's pipe and process name are machine-wide: these tests run one at a time.</summary>
[CollectionDefinition("playnite")]
public sealed class PlayniteCollection;

/// <summary>The Playnite module on the hub: from Playnite's files while it is closed, live through the bridge while it runs.</summary>
[Collection("playnite")]
public class PlayniteModuleTests
{
    /// <summary>
    /// Both paths are fixed inside the repository: the executable comes from the stubs' Debug
    /// net10.0 build output, so that project has to be built before these tests run.
    /// </summary>
    private static string StandIn => Path.Combine(HubHarness.Repo, "stubs", "playnite", "bin", "Debug", "net10.0", "Playnite.DesktopApp");
    /// <summary>
    /// The install test writes its own package at this path and deletes it in finally, so the file
    /// exists only during that test.
    /// </summary>
    private static string Pext => Path.Combine(HubHarness.Repo, "011_SolvaRo", "build", "modules", "playnite", "ZalmeDor_PlayniteLibraryBridge.pext");

    /// <summary>
    /// Owns one temp config folder per test, the sample library inside it, and any process started
    /// against it. Disposal kills those processes and deletes the folder.
    /// </summary>
    private sealed class Setup : IAsyncDisposable
    {
        public string AppData { get; } = Directory.CreateTempSubdirectory("solvaro-playnite-").FullName;
        public string Library => Path.Combine(AppData, "Playnite", "library");
        public string Extension => Path.Combine(AppData, "Playnite", "Extensions", PlayniteStandIn.BridgeId);
        public Process? Playnite;
        /// <summary>
        /// The library is written in the constructor, so it is already on disk before the hub or
        /// the process starts.
        /// </summary>
        public Setup() => SampleLibrary.Write(Library);

        public void StartPlaynite()
        {
            // Standard input is redirected so tests can type "start <id>" and "stop <id>" lines to
            // the process. XDG_CONFIG_HOME points it at this Setup's folder, matching what the hub
            // is given.
            var psi = new ProcessStartInfo(StandIn) { RedirectStandardInput = true, RedirectStandardError = true };
            psi.Environment["XDG_CONFIG_HOME"] = AppData;
            Playnite = Process.Start(psi)!;
        }

        public async ValueTask DisposeAsync()
        {
            // Kill failures are ignored because the process may already have exited, as it has
            // after a restart.
            try { Playnite?.Kill(); Playnite?.WaitForExit(5000); } catch { }
            // After a restart another Playnite.DesktopApp exists that this Setup never held, so
            // every process of that name is checked. Only one whose NUL-separated /proc environ
            // holds exactly this XDG_CONFIG_HOME is killed. The trailing \0 stops a longer path
            // that shares the prefix from matching.
            foreach (var p in Process.GetProcessesByName("Playnite.DesktopApp"))
                using (p) if (File.ReadAllText($"/proc/{p.Id}/environ").Contains("XDG_CONFIG_HOME=" + AppData + "\0")) p.Kill();
            await Task.CompletedTask;
            // A failed delete is swallowed so cleanup never changes the test's outcome.
            try { Directory.Delete(AppData, true); } catch { }
        }
    }

    /// <summary>
    /// Starts a hub with the Setup's config folder, adds the playnite module and opens its widget.
    /// The caller owns disposing the hub.
    /// </summary>
    private static async Task<(HubHarness Hub, Widget W)> StartAsync(Setup s)
    {
        var hub = await HubHarness.StartAsync(new() { ["XDG_CONFIG_HOME"] = s.AppData });
        await hub.AddModuleAsync("playnite");
        return (hub, await hub.WidgetAsync("playnite"));
    }

    /// <summary>
    /// Only playnite.library messages that also pass match are accepted, within a limit of 30.
    /// </summary>
    private static Task<JsonObject> Library(Widget w, Func<JsonObject, bool> match) =>
        w.WaitAsync(m => (string?)m["type"] == "playnite.library" && match(m), 30);

    private static JsonObject Game(JsonObject lib, Guid id) =>
        lib["games"]!.AsArray().OfType<JsonObject>().Single(g => (string?)g["id"] == id.ToString());

    /// <summary>
    /// Results are matched on the req number the test sent, so a reply to another request is never
    /// taken by mistake.
    /// </summary>
    private static Task<JsonObject> Result(Widget w, int req) =>
        w.WaitAsync(m => (string?)m["type"] == "playnite.result" && (int?)m["req"] == req, 40);

    /// <summary>
    /// Messages the UI has already seen are searched first, newest via LastOrDefault, and a new one
    /// is awaited only if none match. A tile pushed before this call is still found.
    /// </summary>
    private static async Task<JsonObject> TileAsync(HubHarness hub, Func<JsonObject, bool> match)
    {
        var ui = await hub.UiAsync();
        bool Hit(JsonObject m) => HubHarness.ModuleIn(m, "playnite") is { } mod && match(mod);
        return HubHarness.ModuleIn(ui.Seen.LastOrDefault(Hit) ?? await ui.WaitAsync(Hit, 30), "playnite")!;
    }

    /// <summary>
    /// Turns the tile's details array into a label-to-value map. A duplicate label would throw in
    /// ToDictionary.
    /// </summary>
    private static Dictionary<string, string?> Details(JsonObject mod) =>
        mod["details"]!.AsArray().OfType<JsonObject>().ToDictionary(d => (string)d["label"]!, d => (string?)d["value"]);

    [Fact]
    public async Task With_Playnite_closed_the_library_art_and_open_come_from_its_files()
    {
        await using var s = new Setup();
        var (hub, w) = await StartAsync(s);
        await using var _ = hub;

        var lib = await Library(w, m => (string?)m["mode"] == "files");
        Assert.Equal(3, lib["games"]!.AsArray().Count);
        var lantern = Game(lib, SampleLibrary.Lantern);
        // Ids in the files are resolved to names for source, first platform and first category.
        // Year and score stay JSON numbers and are compared as their JSON text.
        Assert.Equal(["Steam", "PC (Windows)", "Couch", "2019", "87"],
            [(string?)lantern["source"], (string?)lantern["platforms"]![0], (string?)lantern["categories"]![0], lantern["year"]!.ToJsonString(), lantern["score"]!.ToJsonString()]);
        Assert.Null(lantern["icon"]);
        Assert.Equal("""[{"name":"Playnite","count":1},{"name":"Steam","count":1}]""", lib["sources"]!.ToJsonString());

        var cover = (string)lantern["cover"]!;
        Assert.StartsWith($"/m/playnite/art/{SampleLibrary.Lantern}/cover?v=", cover);
        // The cover URL is relative to /m/playnite/, so that prefix is cut off before asking the
        // module directly. The body must equal the cover file's bytes on disk.
        var (status, type, body) = await hub.GetAsync("playnite", cover["/m/playnite/".Length..]);
        Assert.Equal((200, "image/png"), (status, type));
        Assert.Equal(File.ReadAllBytes(Path.Combine(s.Library, "files", SampleLibrary.Lantern.ToString(), "cover.png")), body);
        // Orbit has no cover here, and its art route answers 404.
        Assert.Equal(404, (await hub.GetAsync("playnite", $"art/{SampleLibrary.Orbit}/cover")).Status);

        await w.SendAsync(new JsonObject { ["type"] = "playnite.open", ["req"] = 1, ["id"] = SampleLibrary.Orbit.ToString() });
        Assert.True((bool)(await Result(w, 1))["ok"]!);
        // With show set, the request opens the game's page: it appears below as showgame instead
        // of start.
        await w.SendAsync(new JsonObject { ["type"] = "playnite.open", ["req"] = 2, ["id"] = SampleLibrary.Lantern.ToString(), ["show"] = true });
        Assert.True((bool)(await Result(w, 2))["ok"]!);
        await w.SendAsync(new JsonObject { ["type"] = "playnite.open", ["req"] = 3, ["id"] = Guid.NewGuid().ToString() });
        Assert.Equal("That game isn't in your Playnite library.", (string?)(await Result(w, 3))["error"]);
        // Only two URLs are ever recorded, because the request for an unknown id fails without
        // opening anything.
        await GamesUnitTests.Until(() => hub.Opened.Length == 2);
        Assert.Contains($"playnite://playnite/start/{SampleLibrary.Orbit}", hub.Opened);
        Assert.Contains($"playnite://playnite/showgame/{SampleLibrary.Lantern}", hub.Opened);

        // The tile counts 2 games although the library message lists 3.
        var mod = await TileAsync(hub, m => (string?)m["message"] == "2 games from Playnite's library");
        Assert.Equal("running", (string?)mod["state"]);
        Assert.Equal("Library files (Playnite is closed)", Details(mod)["Mode"]);
        Assert.Equal("Not installed", Details(mod)["Library Bridge"]);
    }

    /// <summary>
    /// An explicit playnite.refresh re-reads the files at once, and its ok result follows.
    /// </summary>
    [Fact]
    public async Task Refresh_reads_a_changed_library_at_once()
    {
        await using var s = new Setup();
        var (hub, w) = await StartAsync(s);
        await using var _ = hub;
        await Library(w, m => (string?)m["mode"] == "files");

        // Written beside and moved over, as a whole, so the module's own reads never see it half-written.
        var added = Guid.NewGuid();
        var games = Path.Combine(s.Library, "games.db");
        File.Copy(games, games + ".new");
        using (var db = new LiteDB.LiteDatabase(games + ".new"))
        {
            db.GetCollection("games").Insert(new LiteDB.BsonDocument { ["_id"] = added, ["Name"] = "New Arrival" });
            // Checkpoint writes LiteDB's log into the data file before closing, so the moved file
            // holds the new game by itself.
            db.Checkpoint();
        }
        // The overwrite flag replaces games.db in a single move.
        File.Move(games + ".new", games, true);
        // The reply to req 4 may come before or after the library, so it is looked for afterwards
        // among the messages already seen.
        await w.SendAsync(new JsonObject { ["type"] = "playnite.refresh", ["req"] = 4 });
        var lib = await Library(w, m => m["games"]!.AsArray().Count == 4);
        Assert.Equal("New Arrival", (string?)Game(lib, added)["name"]);
        await GamesUnitTests.Until(() => w.Seen.Any(m => (string?)m["type"] == "playnite.result" && (int?)m["req"] == 4 && (bool?)m["ok"] == true));
    }

    /// <summary>
    /// The manifest is written and the process started before the hub, so the module finds the
    /// process running with the bridge present. Typed start and stop lines then reach the library
    /// as each game's running flag.
    /// </summary>
    [Fact]
    public async Task With_the_bridge_the_library_and_game_events_come_live()
    {
        await using var s = new Setup();
        Directory.CreateDirectory(s.Extension);
        File.WriteAllText(Path.Combine(s.Extension, "extension.yaml"), $"Id: {PlayniteStandIn.BridgeId}\nVersion: 1.2.3\n");
        s.StartPlaynite();
        var (hub, w) = await StartAsync(s);
        await using var _ = hub;

        var lib = await Library(w, m => (string?)m["mode"] == "live" && m["games"]!.AsArray().Count == 3);
        Assert.Equal("1.2.3", (string?)lib["playnite"]!["bridge"]);
        Assert.True((bool)lib["playnite"]!["running"]!);

        // Each line goes to the process's standard input, and flushing sends it at once instead of
        // leaving it buffered.
        await s.Playnite!.StandardInput.WriteLineAsync($"start {SampleLibrary.Lantern}");
        await s.Playnite.StandardInput.FlushAsync();
        lib = await Library(w, m => (bool?)Game(m, SampleLibrary.Lantern)["running"] == true);
        // A game that has started is running and is no longer launching.
        Assert.False((bool)Game(lib, SampleLibrary.Lantern)["launching"]!);
        await s.Playnite.StandardInput.WriteLineAsync($"stop {SampleLibrary.Lantern}");
        await s.Playnite.StandardInput.FlushAsync();
        await Library(w, m => (bool?)Game(m, SampleLibrary.Lantern)["running"] == false);

        var mod = await TileAsync(hub, m => (string?)m["message"] == "2 games, live from Playnite");
        Assert.Equal("1.2.3", Details(mod)["Library Bridge"]);
        Assert.Equal("Live, through Library Bridge", Details(mod)["Mode"]);
    }

    /// <summary>
    /// A 1.4.0 package is placed where the module installs from. With the process open and no
    /// bridge, the mode is needs-bridge, and install answers "restart" after writing the manifest.
    /// The restart then stops the old process, and the module reaches live mode with the new
    /// version.
    /// </summary>
    [Fact]
    public async Task Installing_the_bridge_and_restarting_Playnite_brings_it_live()
    {
        await using var s = new Setup();
        // The package is written to .tmp and moved over the final path, so no reader ever sees it
        // half-written.
        SampleLibrary.WritePext(Pext + ".tmp", "1.4.0");
        File.Move(Pext + ".tmp", Pext, true);
        try
        {
            s.StartPlaynite();
            var (hub, w) = await StartAsync(s);
            await using var _ = hub;
            await Library(w, m => (string?)m["mode"] == "needs-bridge");
            await TileAsync(hub, m => (string?)m["message"] == "Playnite is open without Library Bridge");

            await w.SendAsync(new JsonObject { ["type"] = "playnite.bridge.install", ["req"] = 1 });
            var r = await Result(w, 1);
            Assert.True((bool)r["ok"]!, r.ToJsonString());
            Assert.Equal("restart", (string?)r["action"]);
            Assert.Contains("Version: 1.4.0", File.ReadAllText(Path.Combine(s.Extension, "extension.yaml")));

            await w.SendAsync(new JsonObject { ["type"] = "playnite.restart", ["req"] = 2 });
            Assert.True((bool)(await Result(w, 2))["ok"]!);
            // The old process has already exited when the restart result arrives, so it is stopped
            // before the reply is sent.
            Assert.True(s.Playnite!.HasExited);
            var lib = await Library(w, m => (string?)m["mode"] == "live");
            Assert.Equal("1.4.0", (string?)lib["playnite"]!["bridge"]);
            Assert.True((bool)lib["playnite"]!["bridgeFiles"]!);
        }
        finally { File.Delete(Pext); }
    }
}
