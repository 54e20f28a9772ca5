/*
 * Drives the hub's wallpaper-engine module end to end against a throwaway install built by
 * stubs/wallpaper-engine/make_install.py. Each test starts a Rig, which builds the install in a
 * temp folder, starts the hub with SOLVARO_WE_DIR pointed at it, adds the module and opens a
 * widget. The test then sends widget messages and watches several outputs: state, library and
 * result messages, the hub's UI feed, files served over HTTP, and the commands.log the install
 * writes. Most tests first wait for the library message, because apply, next, favorites and
 * previews look ids up in the scanned library. Disposing the Rig stops the hub and removes the
 * folder.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace SolvaRo.Tests;

/// <summary>The wallpaper-engine module in the hub, against the stand-in install of stubs/wallpaper-engine.</summary>
public sealed class WallpaperEngineTests
{
    const string Id = "wallpaper-engine";

    /// <summary>A fresh stand-in install, the hub pointed at it, the module added and a widget on it.</summary>
    sealed class Rig : IAsyncDisposable
    {
        public required string Dir { get; init; }
        public required HubHarness Hub { get; init; }
        public required Widget Widget { get; init; }
        public required JsonObject Module { get; init; }
        /// <summary>
        /// Everything the install has logged as run so far, or an empty string before the log
        /// exists, so DoesNotContain checks also hold before any command ran.
        /// </summary>
        public string Commands => File.Exists(Path.Combine(Dir, "commands.log")) ? File.ReadAllText(Path.Combine(Dir, "commands.log")) : "";

        public static async Task<Rig> StartAsync(Dictionary<string, string?>? env = null)
        {
            // A fresh folder per rig keeps tests from seeing each other's installs and logs.
            var dir = Directory.CreateTempSubdirectory("we-standin-").FullName;
            // The script must finish filling the folder before the hub starts, because the hub
            // reads the install through SOLVARO_WE_DIR.
            using (var make = Process.Start("python3", [Path.Combine(HubHarness.Repo, "stubs", "wallpaper-engine", "make_install.py"), dir])!)
                make.WaitForExit();
            var all = new Dictionary<string, string?> { ["SOLVARO_WE_DIR"] = dir };
            // Caller entries are applied after SOLVARO_WE_DIR, so they can override it as well as
            // add to it.
            foreach (var (k, v) in env ?? []) all[k] = v;
            var hub = await HubHarness.StartAsync(all);
            var module = await hub.AddModuleAsync(Id);
            var widget = await hub.WidgetAsync(Id);
            return new Rig { Dir = dir, Hub = hub, Widget = widget, Module = module };
        }

        public async Task<JsonObject> AskAsync(JsonObject message)
        {
            // A fresh id per request ("N" gives 32 hex digits without dashes) lets the wait below
            // match only this request's result and skip earlier results of the same type.
            var req = Guid.NewGuid().ToString("N");
            message["req"] = req;
            await Widget.SendAsync(message);
            // Only the result is awaited; state or library messages the request causes stay in the
            // widget's Seen list for later checks.
            return await Widget.WaitAsync(m => (string?)m["type"] == "wallpaper-engine.result" && (string?)m["req"] == req);
        }

        public async ValueTask DisposeAsync()
        {
            // The hub stops first so the module is done with the install before its folder is
            // removed; a failed delete only leaves a temp folder behind.
            await Hub.DisposeAsync();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// <summary>
    /// Reads the wallpaper id shown on monitors[0]; it is null in a state sent before that
    /// wallpaper could be matched to a library id.
    /// </summary>
    static string? Wallpaper(JsonObject state) => (string?)state["monitors"]![0]!["wallpaper"];

    [Fact]
    public async Task State_then_library_reach_a_new_widget()
    {
        await using var rig = await Rig.StartAsync();
        // The first state comes without waiting for the library and already lists monitor 0.
        var state = await rig.Widget.WaitTypeAsync("wallpaper-engine.state");
        Assert.Equal(0, (int?)state["monitors"]![0]!["index"]);
        var library = await rig.Widget.WaitTypeAsync("wallpaper-engine.library", 30);
        // ToDictionary throws on a repeated id, so this also checks that library ids are unique;
        // each id joins a source and a folder name, as local:gradient for
        // projects/myprojects/gradient.
        var items = library["items"]!.AsArray().Select(i => i!.AsObject()).ToDictionary(i => (string)i["id"]!);
        // Order() sorts the keys so the check does not depend on scan order.
        Assert.Equal(["default:clock", "local:gradient", "workshop:1000001"], items.Keys.Order());
        // The web wallpaper's project.json has a BOM, comments, a trailing comma and its tags as one string.
        Assert.Equal("web", (string?)items["default:clock"]["type"]);
        // The single tags string is split into separate tags, kept in the order written.
        Assert.Equal(["Time", "Minimal"], items["default:clock"]["tags"]!.AsArray().Select(t => (string)t!));
        Assert.True((bool?)items["default:clock"]["animated"]);
        // A state with the library scanned names the wallpaper config.json gives monitor 0 (before a
        // widget connects, or forced right after the library).
        if (Wallpaper(state) is null)
            state = await rig.Widget.WaitAsync(m => (string?)m["type"] == "wallpaper-engine.state" && Wallpaper(m) is not null);
        Assert.Equal("workshop:1000001", Wallpaper(state));
    }

    [Fact]
    public async Task Apply_runs_the_command_line_per_monitor_and_the_new_wallpaper_shows()
    {
        await using var rig = await Rig.StartAsync();
        await rig.Widget.WaitTypeAsync("wallpaper-engine.library", 30);
        var one = await rig.AskAsync(new JsonObject { ["type"] = "wallpaper-engine.apply", ["items"] = new JsonArray(new JsonObject { ["id"] = "local:gradient", ["monitor"] = 0 }) });
        Assert.True((bool?)one["ok"], one.ToJsonString());
        var project = Path.Combine(rig.Dir, "projects", "myprojects", "gradient", "project.json");
        // The command line gives the chosen project's project.json by full path, then the monitor
        // index.
        Assert.Contains($"-control openWallpaper -file {project} -monitor 0", rig.Commands);
        // The change is confirmed by a state message rather than by the result.
        await rig.Widget.WaitAsync(m => (string?)m["type"] == "wallpaper-engine.state" && Wallpaper(m) == "local:gradient");

        // Without a monitor: every monitor Wallpaper Engine knows.
        var all = await rig.AskAsync(new JsonObject { ["type"] = "wallpaper-engine.apply", ["items"] = new JsonArray(new JsonObject { ["id"] = "default:clock" }) });
        Assert.True((bool?)all["ok"], all.ToJsonString());
        await rig.Widget.WaitAsync(m => (string?)m["type"] == "wallpaper-engine.state" && Wallpaper(m) == "default:clock");
    }

    [Fact]
    public async Task Apply_is_checked_before_anything_runs()
    {
        await using var rig = await Rig.StartAsync();
        await rig.Widget.WaitTypeAsync("wallpaper-engine.library", 30);
        var item = new JsonObject { ["id"] = "local:gradient" };
        // One valid item plus one for monitor 3; DeepClone is needed because a JsonNode can have
        // only one parent, and adding the same node to a second array throws.
        var unknownMonitor = await rig.AskAsync(new JsonObject { ["type"] = "wallpaper-engine.apply", ["items"] = new JsonArray(item.DeepClone(), new JsonObject { ["id"] = "local:gradient", ["monitor"] = 3 }) });
        Assert.Equal("Wallpaper Engine doesn't know that monitor.", (string?)unknownMonitor["error"]);
        // Seventeen clones of one valid item are refused as a whole.
        var tooMany = await rig.AskAsync(new JsonObject { ["type"] = "wallpaper-engine.apply", ["items"] = new JsonArray(Enumerable.Range(0, 17).Select(_ => item.DeepClone()).ToArray()) });
        Assert.Equal("Nothing to apply.", (string?)tooMany["error"]);
        var gone = await rig.AskAsync(new JsonObject { ["type"] = "wallpaper-engine.apply", ["items"] = new JsonArray(new JsonObject { ["id"] = "local:nope" }) });
        Assert.Equal("That wallpaper is no longer in the library.", (string?)gone["error"]);
        // The first, valid pair of the refused list never ran.
        Assert.DoesNotContain("openWallpaper", rig.Commands);
    }

    [Fact]
    public async Task Next_moves_the_monitor_on()
    {
        await using var rig = await Rig.StartAsync();
        await rig.Widget.WaitTypeAsync("wallpaper-engine.library", 30);
        // next takes a single monitor index and moves only that monitor.
        var r = await rig.AskAsync(new JsonObject { ["type"] = "wallpaper-engine.next", ["monitor"] = 0 });
        Assert.True((bool?)r["ok"], r.ToJsonString());
        Assert.Contains("-control nextWallpaper -monitor 0", rig.Commands);
        // The stand-in moved monitor 0 from the workshop video to the first project.
        await rig.Widget.WaitAsync(m => (string?)m["type"] == "wallpaper-engine.state" && Wallpaper(m) == "default:clock");
        // The index must be a JSON number; the string "0" is refused as an unknown monitor.
        var bad = await rig.AskAsync(new JsonObject { ["type"] = "wallpaper-engine.next", ["monitor"] = "0" });
        Assert.Equal("Wallpaper Engine doesn't know that monitor.", (string?)bad["error"]);
    }

    [Fact]
    public async Task Playback_commands_run_and_change_the_state()
    {
        await using var rig = await Rig.StartAsync();
        await rig.Widget.WaitTypeAsync("wallpaper-engine.library", 30);
        // Each step names the action and the playback state and mute flag expected after it: pause
        // gives paused, mute keeps paused, stop gives stopped and still muted, unmute keeps
        // stopped, play gives playing; mute and play state thus change apart.
        foreach (var (action, state, muted) in new[] { ("pause", "paused", false), ("mute", "paused", true), ("stop", "stopped", true), ("unmute", "stopped", false), ("play", "playing", false) })
        {
            var r = await rig.AskAsync(new JsonObject { ["type"] = "wallpaper-engine.playback", ["action"] = action });
            Assert.True((bool?)r["ok"], r.ToJsonString());
            Assert.Contains("-control " + action, rig.Commands);
            // Seen is read right after the result, so this relies on the module sending the new
            // state before the result.
            var last = rig.Widget.Seen.Last(m => (string?)m["type"] == "wallpaper-engine.state");
            Assert.Equal(state, (string?)last["playback"]!["state"]);
            Assert.Equal(muted, (bool?)last["playback"]!["muted"]);
        }
        var unknown = await rig.AskAsync(new JsonObject { ["type"] = "wallpaper-engine.playback", ["action"] = "rewind" });
        Assert.Equal("Unknown command.", (string?)unknown["error"]);
    }

    [Fact]
    public async Task Favorites_are_kept_for_the_next_start()
    {
        await using var rig = await Rig.StartAsync();
        await rig.Widget.WaitTypeAsync("wallpaper-engine.library", 30);
        var on = await rig.AskAsync(new JsonObject { ["type"] = "wallpaper-engine.favorite", ["id"] = "local:gradient", ["on"] = true });
        Assert.True((bool?)on["ok"]);
        // As with playback, the updated state has already arrived when the result does.
        Assert.Contains(rig.Widget.Seen, m => (string?)m["type"] == "wallpaper-engine.state" && m["favorites"]!.AsArray().Any(f => (string?)f == "local:gradient"));
        // Only a wallpaper in the library can be added; clearing an unknown one is fine.
        Assert.Equal("That wallpaper is no longer in the library.", (string?)(await rig.AskAsync(new JsonObject { ["type"] = "wallpaper-engine.favorite", ["id"] = "local:nope", ["on"] = true }))["error"]);
        Assert.True((bool?)(await rig.AskAsync(new JsonObject { ["type"] = "wallpaper-engine.favorite", ["id"] = "local:nope", ["on"] = false }))["ok"]);

        var ui = await rig.Hub.UiAsync();
        // A restart drops the module's in-memory state, so favorites on the new widget's first
        // state can only come from what the module stored.
        await ui.SendAsync(new JsonObject { ["cmd"] = "restart", ["id"] = Id });
        await using var again = await rig.Hub.WidgetAsync(Id);
        var state = await again.WaitTypeAsync("wallpaper-engine.state", 30);
        // Only local:gradient is listed; the refused add and the cleared local:nope left no entry.
        Assert.Equal(["local:gradient"], state["favorites"]!.AsArray().Select(f => (string)f!));
    }

    [Fact]
    public async Task Refresh_and_the_Rescan_button_read_the_library_again()
    {
        await using var rig = await Rig.StartAsync();
        await rig.Widget.WaitTypeAsync("wallpaper-engine.library", 30);
        var added = Path.Combine(rig.Dir, "projects", "myprojects", "added");
        Directory.CreateDirectory(added);
        // A project folder added after the first scan, with a minimal project.json, is expected as
        // local:added once the library is read again.
        File.WriteAllText(Path.Combine(added, "project.json"), """{"title":"Added","type":"video","file":"a.mp4"}""");
        var r = await rig.AskAsync(new JsonObject { ["type"] = "wallpaper-engine.refresh" });
        Assert.True((bool?)r["ok"]);
        // The new library is already in Seen when refresh answers.
        Assert.Contains(rig.Widget.Seen, m => (string?)m["type"] == "wallpaper-engine.library" && m["items"]!.AsArray().Any(i => (string?)i!["id"] == "local:added"));

        Directory.Delete(added, true);
        var ui = await rig.Hub.UiAsync();
        // Rescan is a UI action with no result message, so the test waits for a library without
        // the removed folder instead.
        await ui.SendAsync(new JsonObject { ["cmd"] = "action", ["id"] = Id, ["action"] = "rescan" });
        await rig.Widget.WaitAsync(m => (string?)m["type"] == "wallpaper-engine.library" && m["items"]!.AsArray().All(i => (string?)i!["id"] != "local:added"));
    }

    [Fact]
    public async Task Start_launches_Wallpaper_Engine_and_the_tile_follows()
    {
        await using var rig = await Rig.StartAsync();
        var ui = await rig.Hub.UiAsync();
        // Before start nothing runs: the tile is idle, says so and offers a start action.
        await ui.WaitAsync(m => HubHarness.ModuleIn(m, Id) is { } mod && (string?)mod["state"] == "idle" && (string?)mod["message"] == "Wallpaper Engine isn't running"
            && mod["actions"]!.AsArray().Any(a => (string?)a!["id"] == "start"), 30);
        var r = await rig.AskAsync(new JsonObject { ["type"] = "wallpaper-engine.start" });
        Assert.True((bool?)r["ok"], r.ToJsonString());
        // The widget learns of the launch through we.running in its state, the tile through its
        // message.
        await rig.Widget.WaitAsync(m => (string?)m["type"] == "wallpaper-engine.state" && (bool?)m["we"]!["running"] == true, 30);
        var tile = await ui.WaitAsync(m => HubHarness.ModuleIn(m, Id) is { } mod && (string?)mod["message"] == "Running", 30);
        var module = HubHarness.ModuleIn(tile, Id)!;
        Assert.Equal("running", (string?)module["state"]);
        Assert.DoesNotContain(module["actions"]!.AsArray(), a => (string?)a!["id"] == "start");
        // Details map label to value; "3 wallpapers" matches the three items of the scanned
        // library.
        var details = module["details"]!.AsArray().OfType<JsonObject>().ToDictionary(d => (string)d["label"]!, d => (string?)d["value"]);
        Assert.Equal(("Running", "3 wallpapers"), (details["Wallpaper Engine"], details["Library"]));

        // Off: neither Start nor Rescan is offered by a stopped module.
        await ui.SendAsync(new JsonObject { ["cmd"] = "enable", ["id"] = Id, ["on"] = false });
        var off = await ui.WaitAsync(m => HubHarness.ModuleIn(m, Id) is { } mod && (string?)mod["state"] == "stopped");
        Assert.Empty(HubHarness.ModuleIn(off, Id)!["actions"]!.AsArray());
    }

    [Fact]
    public async Task Start_button_reports_a_failure_beside_the_module()
    {
        await using var rig = await Rig.StartAsync();
        // A Wallpaper Engine that can no longer be run.
        File.WriteAllText(Path.Combine(rig.Dir, "wallpaper64.exe"), "not a program");
        var ui = await rig.Hub.UiAsync();
        // The start button goes through the UI feed, so a failed launch shows up as the error
        // field of the module's entry, not as a widget result.
        await ui.SendAsync(new JsonObject { ["cmd"] = "action", ["id"] = Id, ["action"] = "start" });
        await ui.WaitAsync(m => (string?)HubHarness.ModuleIn(m, Id)?["error"] == "Wallpaper Engine didn't start.");
    }

    [Fact]
    public async Task Previews_and_stills_are_served_for_library_items_only()
    {
        await using var rig = await Rig.StartAsync();
        await rig.Widget.WaitTypeAsync("wallpaper-engine.library", 30);
        // Ids are escaped into the path, so the colon of default:clock travels as %3A.
        var preview = await rig.Hub.GetAsync(Id, "preview/" + Uri.EscapeDataString("default:clock"));
        Assert.Equal(200, preview.Status);
        Assert.Equal("image/gif", preview.Type);
        // The preview file is served byte for byte with its image type.
        Assert.Equal(File.ReadAllBytes(Path.Combine(rig.Dir, "projects", "defaultprojects", "clock", "preview.gif")), preview.Body);
        // A video's still is its preview.
        var still = await rig.Hub.GetAsync(Id, "still/" + Uri.EscapeDataString("workshop:1000001"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(rig.Dir, "steamapps", "workshop", "content", "431960", "1000001", "preview.png")), still.Body);
        // An id outside the library gets 404 even though the request is well formed.
        Assert.Equal(404, (await rig.Hub.GetAsync(Id, "preview/" + Uri.EscapeDataString("local:nope"))).Status);
        // No GDI+ here: the thumbnail fails softly, with nothing sent and the module still serving.
        Assert.Equal(404, (await rig.Hub.GetAsync(Id, "thumb/" + Uri.EscapeDataString("default:clock") + "?w=240")).Status);
        // This repeat of the first request, made after the failed thumbnail, checks the module
        // still serves.
        Assert.Equal(200, (await rig.Hub.GetAsync(Id, "preview/" + Uri.EscapeDataString("default:clock"))).Status);
    }

    [Fact]
    public async Task A_scene_whose_file_is_missing_is_marked_and_not_rendered_again()
    {
        await using var rig = await Rig.StartAsync();
        await rig.Widget.WaitTypeAsync("wallpaper-engine.library", 30);
        var scene = Path.Combine(rig.Dir, "projects", "myprojects", "gradient");
        // Without scene.json the scene has nothing to render a still from.
        File.Delete(Path.Combine(scene, "scene.json"));
        var still = await rig.Hub.GetAsync(Id, "still/" + Uri.EscapeDataString("local:gradient"));
        // The still falls back to the project's preview.png.
        Assert.Equal(File.ReadAllBytes(Path.Combine(scene, "preview.png")), still.Body);
        var stills = Path.Combine(rig.Hub.DataDir, "data", Id, "stills");
        // The failed render leaves exactly one marker file, named from the id with its colon
        // turned into an underscore and ending in .none.
        Assert.Single(Directory.GetFiles(stills, "local_gradient-*.none"));
    }
}
