/*
 * Drives the island module end to end: the IslandHub class fixture starts one hub shared by every
 * test in the class, a widget connects through it, and typed JSON messages flow both ways.
 * AskAsync sends a request and waits for its answer, PushAsync and WaitAsync wait for unprompted
 * messages, and a UI session watches the module's status tile. Because the fixture is shared, its
 * data folder, log, watched folders and fake web servers outlive each test, so tests use their own
 * timer ids and compare log counts before and after instead of expecting zero. The tests cover
 * state pushes, timer merging and saving, file watching, widget and tile lookup, calendar fetching
 * rules, weather, URL opening and commands that need Windows.
 */
using System.Text.Json.Nodes;
using SolvaRo.Tests;

namespace Island.Tests;

/// <summary>The widget's jobs, through the hub as it runs here and the iCUE stand-in.</summary>
public sealed class JobTests(IslandHub island) : IClassFixture<IslandHub>
{
    HubHarness Hub => island.Hub;

    [Fact]
    public async Task Connect_pushes_state_each_second_and_status_follows_the_widget()
    {
        // The UI session is opened before the widget so that it is already listening when the
        // tile's status changes.
        var ui = await Hub.UiAsync();
        await using (var w = await Hub.WidgetAsync("island"))
        {
            // A message arrives either as a push or as an answer, and both wrap the STATE body in
            // "msg".
            var first = await w.WaitAsync(m => m["type"]?.ToString() is "island.push" or "island.res");
            var state = (JsonObject)first["msg"]!;
            Assert.Equal("STATE", state["type"]?.ToString());
            // Every section is present even when its source can't be read on this machine.
            foreach (var part in new[] { "system", "media", "audio", "pc", "game" }) Assert.NotNull(state[part]);
            Assert.Equal(Environment.ProcessorCount, (int)state["system"]!["cores"]!);
            Assert.Equal("none", state["media"]!["status"]?.ToString());
            await w.PushAsync(m => m["type"]?.ToString() == "STATE", 3);
            // The media service is missing here: said once (by this start of the island or an earlier one), not on every tick.
            var said = Hub.Log.Split('\n').Count(l => l.Contains("[island] media:"));
            // The count is taken after the first ticks and checked again after two more; it would
            // grow if the missing media service were logged on every tick.
            Assert.True(said > 0);
            await w.PushAsync(m => m["type"]?.ToString() == "STATE", 3);
            await w.PushAsync(m => m["type"]?.ToString() == "STATE", 3);
            // While a widget is connected, the tile says the island is being fed.
            await ui.WaitAsync(s => IslandIn(s)?["message"]?.ToString() == "Feeding the Dynamic Island");
            Assert.Equal(said, Hub.Log.Split('\n').Count(l => l.Contains("[island] media:")));
        }
        // Once the widget is disposed, the tile goes back to waiting.
        await ui.WaitAsync(s => IslandIn(s)?["message"]?.ToString() == "Waiting for the Dynamic Island widget");
    }

    /// <summary>
    /// Only "state" messages carry the module list; anything else gives null, so the predicates
    /// above stay false.
    /// </summary>
    static JsonObject? IslandIn(JsonObject s) => s["type"]?.ToString() == "state" ? HubHarness.ModuleIn(s, "island") : null;

    [Fact]
    public async Task Timer_set_is_pushed_saved_and_read_back_and_the_later_copy_wins()
    {
        await using var w = await Hub.WidgetAsync("island");
        var set = await w.AskAsync("""{"type":"TIMER_SET","id":"tea","timer":{"at":2000,"label":"Tea","ms":180000}}""");
        // The timer is pushed to every widget before this answer comes back.
        Assert.True((bool)set["ok"]!);
        // The push to every widget goes out ahead of the answer.
        var push = w.Seen.Select(m => m["msg"]).OfType<JsonObject>().Single(m => m["type"]?.ToString() == "TIMER");
        // Seen holds everything received so far, so the push is found without waiting, and Single
        // fails if it was sent twice.
        Assert.Equal("Tea", push["timer"]!["label"]?.ToString());

        // An older copy from another device is refused, and the answer carries the stored one.
        var older = await w.AskAsync("""{"type":"TIMER_SET","id":"tea","timer":{"at":1000,"label":"Old"}}""");
        // An "at" of 1000 loses to the stored 2000: the answer is still ok but carries the stored
        // "Tea".
        Assert.True((bool)older["ok"]!);
        Assert.Equal("Tea", older["timer"]!["label"]?.ToString());

        // Timers are saved under data/island in the hub's data folder.
        var file = Path.Combine(Hub.DataDir, "data", "island", "timers.json");
        // A missing file or a missing entry reads as "", so the polling below keeps going.
        string Saved() => File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))?["tea"]?["label"]?.ToString() ?? "" : "";
        // The save is delayed, so this polls for up to 40 × 100 ms, about four seconds.
        for (int i = 0; i < 40 && Saved() != "Tea"; i++) await Task.Delay(100);
        Assert.Equal("Tea", Saved());

        var get = await w.AskAsync("""{"type":"TIMER_GET","id":"tea"}""");
        // The stored "at" is still 2000, so the older copy was never written.
        Assert.Equal(2000, (double)get["timer"]!["at"]!);
        var none = await w.AskAsync("""{"type":"TIMER_SET","id":"","timer":{"at":1}}""");
        // An empty id is refused with a message instead of being stored.
        Assert.Equal("No timer id.", none["message"]?.ToString());
    }

    [Fact]
    public async Task A_timer_set_just_before_a_restart_is_kept()
    {
        var ui = await Hub.UiAsync();
        await using (var w = await Hub.WidgetAsync("island"))
        {
            await w.AskAsync("""{"type":"TIMER_SET","id":"egg","timer":{"at":7,"label":"Egg"}}""");
            // Within the second the save waits for.
            await ui.CommandAsync(new JsonObject { ["cmd"] = "restart", ["id"] = "island" });
        }
        // The restart arrives inside the save delay, so "Egg" can only be read back if the pending
        // save was written out when the module stopped.
        await using var again = await Hub.WidgetAsync("island");
        var get = await again.AskAsync("""{"type":"TIMER_GET","id":"egg"}""");
        Assert.Equal("Egg", get["timer"]?["label"]?.ToString());
    }

    [Fact]
    public async Task Files_follow_a_download_and_a_screenshot_and_open_only_what_they_showed()
    {
        await using var w = await Hub.WidgetAsync("island");
        const string poll = """{"type":"ISLAND_FILES","downloads":true,"shots":true}""";
        // The partial suffix is dropped from the shown name, so the active download is listed as
        // "report.pdf".
        var partial = Path.Combine(island.Downloads, "report.pdf.crdownload");
        File.WriteAllBytes(partial, new byte[4000]);
        var p1 = await w.AskAsync(poll);
        Assert.True((bool)p1["downloads"]!["on"]!);
        Assert.Equal("report.pdf", p1["downloads"]!["active"]![0]!["name"]?.ToString());

        // The file grows from 4,000 to 10,000 bytes between two polls about 1.6 seconds apart,
        // which gives an active download a positive rate.
        await Task.Delay(1600);
        File.WriteAllBytes(partial, new byte[10000]);
        var p2 = await w.AskAsync(poll);
        Assert.True((double)p2["downloads"]!["active"]![0]!["rate"]! > 0);

        // Renaming away the partial suffix finishes the download, so the next poll reports it as
        // "last".
        File.Move(partial, Path.Combine(island.Downloads, "report.pdf"));
        var shot = Path.Combine(island.Screenshots, "Screenshot 1.png");
        File.WriteAllBytes(shot, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        File.SetLastWriteTimeUtc(shot, DateTime.UtcNow.AddSeconds(-2));
        // The wait lets the next poll see both the finished download and the new screenshot.
        await Task.Delay(1600);
        var p3 = await w.AskAsync(poll);
        var last = p3["downloads"]!["last"]!;
        Assert.Equal("report.pdf", last["name"]?.ToString());
        Assert.Equal("Screenshot 1.png", p3["shots"]!["last"]!["name"]?.ToString());

        // The path is set through JsonObject so it is escaped correctly, backslashes included.
        var open = await w.AskAsync(new JsonObject { ["type"] = "ISLAND_FILE_OPEN", ["path"] = last["path"]!.ToString() }.ToJsonString());
        Assert.True((bool)open["ok"]!, open.ToJsonString());
        // Hub.Opened records each path or address the hub was asked to open.
        Assert.Contains(last["path"]!.ToString(), Hub.Opened);

        // Only paths that a poll has listed can be opened; any other path gets this message.
        var other = await w.AskAsync("""{"type":"ISLAND_FILE_OPEN","path":"/etc/passwd"}""");
        Assert.Equal("Not a file the island showed.", other["message"]?.ToString());
        // A number where the path should be gets ok false as an answer, not a failure of the
        // connection.
        var malformed = await w.AskAsync("""{"type":"ISLAND_FILE_OPEN","path":42}""");
        Assert.False((bool)malformed["ok"]!);
    }

    [Fact]
    public async Task Owned_lists_each_installed_sybedor_widget_once()
    {
        await using var w = await Hub.WidgetAsync("island");
        var res = await w.AskAsync("""{"type":"ISLAND_OWNED"}""");
        var ids = res["widgets"]!.AsArray().Select(n => n!.ToString()).Order().ToArray();
        // Two clocks are placed (see the tile test below), yet each installed widget id appears
        // only once.
        Assert.Equal(new[] { "com.sybedor.clock", "com.sybedor.island" }, ids);
    }

    [Fact]
    public async Task Icue_tile_is_found_by_widget_id_or_by_a_single_placed_type()
    {
        await using var w = await Hub.WidgetAsync("island");
        // A lookup by uid finds that exact tile, and byType false says the uid decided it.
        var byUid = await w.AskAsync("""{"type":"ICUE_TILE","uid":"b2c3d4e5-2222-4222-8222-222222222222","widget":"com.sybedor.clock"}""");
        Assert.True((bool)byUid["found"]!);
        Assert.Equal(2, (int)byUid["slot"]!);
        Assert.Equal(3, (int)byUid["size"]!);
        Assert.False((bool)byUid["byType"]!);

        // With no uid the lookup falls back to the widget type, which works here because only one
        // island is placed.
        var byType = await w.AskAsync("""{"type":"ICUE_TILE","uid":"","widget":"com.sybedor.island"}""");
        Assert.True((bool)byType["byType"]!);
        Assert.Equal(2, (int)byType["slot"]!);

        // Two clocks are placed: which one is asking can't be told from the type alone.
        var twice = await w.AskAsync("""{"type":"ICUE_TILE","uid":"","widget":"com.sybedor.clock"}""");
        Assert.False((bool)twice["found"]!);
        // When the type alone can't settle it, the answer reports how many tiles of that type are
        // placed.
        Assert.Equal(2, (int)twice["placed"]!);
    }

    [Fact]
    public async Task Calendar_lists_feed_events_and_refuses_local_and_plain_addresses()
    {
        // The fake calendar server serves this feed with one event two hours ahead, inside the
        // 24-hour window asked for.
        island.Web.Calendar.Feeds["team.ics"] = Ics.Feed(DateTime.UtcNow.AddHours(2));
        await using var w = await Hub.WidgetAsync("island");
        // Six addresses are sent, and the "cal" of each event or error is the position of its
        // address in this list.
        var res = await w.AskAsync("""
            {"type":"ISLAND_CALENDAR","hours":24,"urls":["webcal://203.0.113.7/team.ics","http://203.0.113.7/team.ics",
             "https://127.0.0.1/a.ics","https://[::1]/a.ics","https://printer.local/a.ics","https://203.0.113.7/sixth.ics"]}
            """, 40);
        // The webcal address at index 0 is fetched and gives the only event.
        var ev = Assert.Single(res["events"]!.AsArray())!;
        Assert.Equal("Planning", ev["title"]?.ToString());
        Assert.Equal("https://meet.google.com/abc-defg-hij", ev["join"]?.ToString());
        Assert.Equal(0, (int)ev["cal"]!);
        var errors = res["errors"]!.AsArray().ToDictionary(e => (int)e!["cal"]!, e => e!["message"]!.ToString());
        // Plain http is refused with a message, not fetched.
        Assert.Equal("Use an https:// or webcal:// address.", errors[1]);
        Assert.Equal("127.0.0.1: private addresses are not allowed.", errors[2]);
        // Only the wording is checked for the IPv6 loopback, not the host text in front of it.
        Assert.Contains("private addresses are not allowed", errors[3]);
        // A .local name is refused from its name alone.
        Assert.Equal("printer.local: private addresses are not allowed.", errors[4]);
        // The sixth address is never requested, so only the first five of a request are read.
        Assert.DoesNotContain(island.Web.Calendar.Requests, r => r.Contains("sixth"));
    }

    [Fact]
    public async Task Calendar_follows_five_redirects_and_fails_past_them_on_http_large_and_non_ics_bodies()
    {
        island.Web.Calendar.Feeds["hops.ics"] = Ics.Feed(DateTime.UtcNow.AddHours(1));
        await using var w = await Hub.WidgetAsync("island");
        var res = await w.AskAsync("""
            {"type":"ISLAND_CALENDAR","urls":["https://203.0.113.7/redirect/5/hops.ics","https://203.0.113.7/redirect/6/hops.ics",
             "https://203.0.113.7/insecure/hops.ics","https://203.0.113.7/large","https://203.0.113.7/page"]}
            """, 60);
        // A chain of five redirects still ends at the feed and gives its event.
        Assert.Equal(0, (int)Assert.Single(res["events"]!.AsArray())!["cal"]!);
        var errors = res["errors"]!.AsArray().ToDictionary(e => (int)e!["cal"]!, e => e!["message"]!.ToString());
        // No error is reported for the address that needed five hops.
        Assert.False(errors.ContainsKey(0));
        // One hop more than five fails with this message.
        Assert.Equal("203.0.113.7: Too many redirects.", errors[1]);
        Assert.Equal("203.0.113.7: private addresses are not allowed.", errors[2]);
        // An oversized body is refused rather than parsed.
        Assert.Equal("203.0.113.7: The calendar is too large.", errors[3]);
        // A body that isn't an iCal feed fails with this message instead of giving an empty list.
        Assert.Equal("203.0.113.7: Not an iCal feed.", errors[4]);
    }

    [Fact]
    public async Task Weather_for_a_place_answers_at_once_and_pushes_the_forecast_with_its_name()
    {
        await using var w = await Hub.WidgetAsync("island");
        // The comma in "59,914" is read as a decimal separator, and the key is written with a
        // point and three decimals.
        var res = await w.AskAsync("""{"type":"WEATHER_GET","lat":"59,914","lon":10.752}""");
        Assert.Equal("59.914,10.752", res["key"]?.ToString());
        // The answer comes at once, and the forecast follows as a push; the wait skips pushes that
        // come before the place name is known.
        var pushed = await w.PushAsync(m => m["type"]?.ToString() == "WEATHER" && m["key"]?.ToString() == "59.914,10.752"
            && m["weather"]?["status"]?.ToString() == "ok" && m["weather"]?["place"] is not null, 30);
        var weather = pushed["weather"]!;
        Assert.Equal("Oslo", weather["place"]?.ToString());
        Assert.Equal("NO", weather["country"]?.ToString());
        // The forecast holds 25 hourly entries.
        Assert.Equal(25, weather["hours"]!.AsArray().Count);
        Assert.NotNull(weather["today"]!["rise"]);
        // Forecast requests go to the weatherapi path, and the recorded request carries the app's
        // own user agent.
        Assert.Contains(island.Web.Weather.Requests, r => r.StartsWith("api.met.no/weatherapi") && r.Contains("| SysaLor/1.0.0 "));
    }

    [Fact]
    public async Task Weather_search_lists_places_once_each_and_wants_two_letters()
    {
        await using var w = await Hub.WidgetAsync("island");
        var oslo = await w.AskAsync("""{"type":"WEATHER_SEARCH","query":"Osl"}""");
        // "Osl" gives one place, with the country name as its detail.
        var item = Assert.Single(oslo["items"]!.AsArray())!;
        Assert.Equal("Norway", item["detail"]?.ToString());
        Assert.Equal("NO", item["country"]?.ToString());
        var paris = await w.AskAsync("""{"type":"WEATHER_SEARCH","query":"Paris"}""");
        // Each place is listed once, in the order returned.
        Assert.Equal(new[] { "Île-de-France, France", "Texas, United States" }, paris["items"]!.AsArray().Select(i => i!["detail"]!.ToString()));
        // Trimmed, " O " is a single letter, so the search is refused with a message.
        var tooShort = await w.AskAsync("""{"type":"WEATHER_SEARCH","query":" O "}""");
        Assert.Equal("Type the name of a city.", tooShort["message"]?.ToString());
    }

    [Fact]
    public async Task Open_url_opens_web_addresses_only()
    {
        await using var w = await Hub.WidgetAsync("island");
        // The answer is ok before the address is opened, so the test polls for up to three
        // seconds.
        var ok = await w.AskAsync("""{"type":"COMMAND","cmd":"openUrl","url":"https://example.org/agenda?id=7"}""");
        Assert.True((bool)ok["ok"]!);
        for (int i = 0; i < 30 && !Hub.Opened.Contains("https://example.org/agenda?id=7"); i++) await Task.Delay(100);
        Assert.Contains("https://example.org/agenda?id=7", Hub.Opened);
        var file = await w.AskAsync("""{"type":"COMMAND","cmd":"openUrl","url":"file:///etc/passwd"}""");
        // A file: address is refused; only web addresses are opened.
        Assert.Equal("Not a web address.", file["message"]?.ToString());
    }

    [Fact]
    public async Task Game_watch_reset_and_unknown_requests_answer_and_the_state_keeps_coming()
    {
        await using var w = await Hub.WidgetAsync("island");
        var watch = await w.AskAsync("""{"type":"GAME_WATCH","tiles":2}""");
        // With no game running, the watch still answers with running false.
        Assert.False((bool)watch["game"]!["running"]!);
        Assert.True((bool)(await w.AskAsync("""{"type":"GAME_RESET"}"""))["ok"]!);
        // Game detection needs Windows; its failure must not stop the state line.
        await w.PushAsync(m => m["type"]?.ToString() == "STATE", 3);
        // Two more STATE pushes show that failed game detection didn't stop the ticks.
        await w.PushAsync(m => m["type"]?.ToString() == "STATE", 3);

        var unknown = await w.AskAsync("""{"type":"NOPE"}""");
        // An unknown type and an unknown COMMAND get the same message.
        Assert.Equal("Not available in the Dynamic Island widget.", unknown["message"]?.ToString());
        var badCmd = await w.AskAsync("""{"type":"COMMAND","cmd":"pc.reboot"}""");
        Assert.Equal("Not available in the Dynamic Island widget.", badCmd["message"]?.ToString());
    }

    [Fact]
    public async Task Windows_bound_commands_answer_rather_than_fail()
    {
        await using var w = await Hub.WidgetAsync("island");
        // Where media control isn't available, the command answers ok false.
        Assert.False((bool)(await w.AskAsync("""{"type":"COMMAND","cmd":"media.next"}"""))["ok"]!);
        var devices = await w.AskAsync("""{"type":"COMMAND","cmd":"audio.devices"}""");
        // The device list comes back empty instead of failing.
        Assert.Empty(devices["outputs"]!.AsArray());
        // "mute" is sent as the string "true"; the call still gets a message back.
        var set = await w.AskAsync("""{"type":"COMMAND","cmd":"audio.set","id":"app:x","volume":40,"mute":"true"}""");
        Assert.Equal("Windows audio is not available.", set["message"]?.ToString());
        var sensors = await w.AskAsync("""{"type":"COMMAND","cmd":"pc.sensors.watch","ids":["nv:0:temp"]}""");
        // The sensor watch answers with a flag for each source, and hwinfo is off here.
        Assert.False((bool)sensors["sources"]!["hwinfo"]!);
        Assert.True((bool)(await w.AskAsync("""{"type":"COMMAND","cmd":"pc.tray.watch"}"""))["ok"]!);
        Assert.True((bool)(await w.AskAsync("""{"type":"WEATHER_LOCATION_SETTINGS"}"""))["ok"]!);
        var auto = await w.AskAsync("""{"type":"WEATHER_GET"}""");
        // WEATHER_GET without a place answers under the "auto" key.
        Assert.Equal("auto", auto["key"]?.ToString());
        await w.PushAsync(m => m["type"]?.ToString() == "STATE", 3);
    }
}
