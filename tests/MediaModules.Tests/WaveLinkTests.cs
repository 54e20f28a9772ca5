/*
 * Runs the hub's wavelink module against the program built from stubs/wavelink, started as a
 * separate process that shares the hub's local app-data folder. A Rig starts the hub, launches
 * that process before adding the module and then opens a widget. Tests send wavelink commands
 * through AskAsync and confirm each effect with StateAsync, which waits for a snapshot whose
 * status is on and which passes a check. The hub's UI feed is read for the module's tile.
 * Disposing kills the process first, then stops the hub.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace SolvaRo.Tests;

/// <summary>The wavelink module in the hub, against the Wave Link 3 stand-in of stubs/wavelink.</summary>
public sealed class WaveLinkTests
{
    const string Id = "wavelink";
    /// <summary>
    /// Path to the built stub under its Debug output folder, so it must be built before these tests
    /// run; its file name sets the process name.
    /// </summary>
    static string StandInExe => Path.Combine(HubHarness.Repo, "stubs", "wavelink", "bin", "Debug", "net10.0", "Elgato.WaveLink");

    sealed class Rig : IAsyncDisposable
    {
        public required HubHarness Hub { get; init; }
        public Process? WaveLink { get; set; }
        /// <summary>
        /// Null until set right after the module is added.
        /// </summary>
        public Widget Widget { get; set; } = null!;

        public static async Task<Rig> StartAsync(Dictionary<string, string?>? env = null)
        {
            var hub = await HubHarness.StartAsync(env);
            // The local app-data folder exists on a real PC; without it .NET names none.
            Directory.CreateDirectory(hub.Env["XDG_DATA_HOME"]!);
            // The rig is built before the process starts because StartWaveLink reads Hub.Env, and
            // the process runs before AddModuleAsync so the module finds it when added.
            var rig = new Rig { Hub = hub };
            rig.StartWaveLink();
            await hub.AddModuleAsync(Id);
            rig.Widget = await hub.WidgetAsync(Id);
            return rig;
        }

        /// <summary>Wave Link as a process of its own name, with the hub's local app-data folder.</summary>
        public void StartWaveLink()
        {
            // A free port from the harness is the only argument, and standard output is redirected
            // so the next line can read it.
            var psi = new ProcessStartInfo(StandInExe, [HubHarness.FreePort().ToString()]) { UseShellExecute = false, RedirectStandardOutput = true };
            psi.Environment["XDG_DATA_HOME"] = Hub.Env["XDG_DATA_HOME"];
            WaveLink = Process.Start(psi)!;
            // Blocks until the process writes its first line, so the module is added only after
            // the process has got that far.
            WaveLink.StandardOutput.ReadLine();
        }

        public async Task<JsonObject> AskAsync(JsonObject message)
        {
            // A fresh req id lets the wait match this request's result only, as in the wallpaper
            // tests.
            var req = Guid.NewGuid().ToString("N");
            message["req"] = req;
            await Widget.SendAsync(message);
            return await Widget.WaitAsync(m => (string?)m["type"] == "wavelink.result" && (string?)m["req"] == req);
        }

        /// <summary>The next snapshot that satisfies the check.</summary>
        public Task<JsonObject> StateAsync(Func<JsonObject, bool> check) =>
            Widget.WaitAsync(m => (string?)m["type"] == "wavelink.state" && m["wavelink"] is JsonObject s && (string?)s["status"] == "on" && check(s));

        public async ValueTask DisposeAsync()
        {
            // Kill or WaitForExit can throw once the process has gone; that is ignored, and the
            // handle is disposed either way.
            if (WaveLink is { } wl) { try { wl.Kill(); wl.WaitForExit(5000); } catch { } wl.Dispose(); }
            await Hub.DisposeAsync();
        }
    }

    /// <summary>
    /// First throws when no channel has that id, which fails the test at that point.
    /// </summary>
    static JsonObject Channel(JsonObject s, string id) => s["channels"]!.AsArray().First(c => (string?)c!["id"] == id)!.AsObject();

    [Fact]
    public async Task A_widget_gets_the_mixer_its_icons_and_the_tile_says_connected()
    {
        await using var rig = await Rig.StartAsync();
        var s = (await rig.StateAsync(_ => true))["wavelink"]!.AsObject();
        Assert.Equal(3, (int?)s["api"]);
        Assert.Equal("3.0.1", (string?)s["version"]);
        Assert.Equal(["mix.personal", "mix.stream"], s["mixes"]!.AsArray().Select(m => (string)m!["id"]!));
        var music = Channel(s, "ch.music");
        Assert.Equal(50, (double?)music["level"]);
        Assert.Equal("software", (string?)music["kind"]);
        Assert.Equal(["Spotify"], music["apps"]!.AsArray().Select(a => (string)a!));
        Assert.Equal("wl:ch.music", (string?)music["icon"]);
        // Exactly one output is marked main.
        Assert.Equal(["out.speakers"], s["outputs"]!.AsArray().Where(o => (bool?)o!["main"] == true).Select(o => (string)o!["id"]!));
        // An output without a name of its own takes its device's.
        Assert.Contains(s["outputs"]!.AsArray(), o => (string?)o!["id"] == "out.headset" && (string?)o!["name"] == "Headset");
        Assert.Equal("in.wave", (string?)s["mic"]!["id"]);
        // Icons go out before the snapshot that names them.
        var icon = rig.Widget.Seen.First(m => (string?)m["type"] == "wavelink.icon" && (string?)m["key"] == "wl:ch.music");
        Assert.StartsWith("data:image/png;base64,", (string?)icon["dataUri"]);

        var ui = await rig.Hub.UiAsync();
        // The version 3.0.1 shows in the tile message cut to major and minor, 3.0.
        var state = await ui.WaitAsync(m => (string?)HubHarness.ModuleIn(m, Id)?["message"] == "Connected to Wave Link 3.0");
        var module = HubHarness.ModuleIn(state, Id)!;
        Assert.Equal("running", (string?)module["state"]);
        Assert.Contains(module["details"]!.AsArray(), d => d!.ToJsonString().Contains("Listening on") && d.ToJsonString().Contains("Speakers"));
    }

    [Fact]
    public async Task Meters_arrive_as_percentages()
    {
        await using var rig = await Rig.StartAsync();
        var levels = await rig.Widget.WaitAsync(m => (string?)m["type"] == "wavelink.levels" && m["levels"]?["c:ch.music"] is not null && m["levels"]?["m:mix.stream"] is not null, 30);
        // Meter entries are keyed c: plus a channel id or m: plus a mix id, and each holds an
        // array whose first value is read.
        var left = (double)levels["levels"]!["c:ch.music"]![0]!;
        // The stand-in meters a 0.5 channel at 0.3-0.5 of full scale.
        Assert.InRange(left, 30, 50);
    }

    [Fact]
    public async Task Channel_mix_output_and_mic_commands_change_Wave_Link()
    {
        await using var rig = await Rig.StartAsync();
        await rig.StateAsync(_ => true);

        Assert.True((bool?)(await rig.AskAsync(new JsonObject { ["type"] = "wavelink.channel", ["id"] = "ch.music", ["level"] = 57 }))["ok"]);
        // Each change is confirmed by a later snapshot, since the result alone does not show it
        // reached the app.
        await rig.StateAsync(s => (double?)Channel(s, "ch.music")["level"] == 57);
        Assert.True((bool?)(await rig.AskAsync(new JsonObject { ["type"] = "wavelink.channel", ["id"] = "ch.music", ["mute"] = true }))["ok"]);
        await rig.StateAsync(s => (bool?)Channel(s, "ch.music")["muted"] == true);
        // A level of 150 on the stream mix is stored as 100, while the personal mix keeps its 50,
        // so a mix command touches only the named mix.
        Assert.True((bool?)(await rig.AskAsync(new JsonObject { ["type"] = "wavelink.channel", ["id"] = "ch.music", ["mix"] = "mix.stream", ["level"] = 150 }))["ok"]);
        await rig.StateAsync(s => (double?)Channel(s, "ch.music")["mixes"]!["mix.stream"]!["level"] == 100 && (double?)Channel(s, "ch.music")["mixes"]!["mix.personal"]!["level"] == 50);

        Assert.True((bool?)(await rig.AskAsync(new JsonObject { ["type"] = "wavelink.mix", ["id"] = "mix.personal", ["level"] = 20, ["mute"] = true }))["ok"]);
        await rig.StateAsync(s => s["mixes"]!.AsArray().Any(m => (string?)m!["id"] == "mix.personal" && (double?)m["level"] == 20 && (bool?)m["muted"] == true));

        // Giving out.headset the device dev.headset makes it the main output.
        Assert.True((bool?)(await rig.AskAsync(new JsonObject { ["type"] = "wavelink.output", ["id"] = "out.headset", ["dev"] = "dev.headset" }))["ok"]);
        await rig.StateAsync(s => s["outputs"]!.AsArray().Any(o => (string?)o!["id"] == "out.headset" && (bool?)o["main"] == true));

        // Without "mute" the mic toggles from what the snapshot says.
        Assert.True((bool?)(await rig.AskAsync(new JsonObject { ["type"] = "wavelink.mic" }))["ok"]);
        await rig.StateAsync(s => (bool?)s["mic"]!["muted"] == true);
        Assert.True((bool?)(await rig.AskAsync(new JsonObject { ["type"] = "wavelink.mic" }))["ok"]);
        await rig.StateAsync(s => (bool?)s["mic"]!["muted"] == false);
        // With mute given, the mic is set to that value rather than toggled.
        Assert.True((bool?)(await rig.AskAsync(new JsonObject { ["type"] = "wavelink.mic", ["mute"] = true }))["ok"]);
        await rig.StateAsync(s => (bool?)s["mic"]!["muted"] == true);
    }

    [Fact]
    public async Task When_Wave_Link_quits_commands_are_refused_and_the_tile_says_so()
    {
        await using var rig = await Rig.StartAsync();
        await rig.StateAsync(_ => true);
        rig.WaveLink!.Kill();
        rig.WaveLink.WaitForExit();
        // After the kill the module reports off or connecting, depending on how far it got in
        // reconnecting.
        await rig.Widget.WaitAsync(m => (string?)m["type"] == "wavelink.state" && (string?)m["wavelink"]?["status"] is "off" or "connecting");
        var r = await rig.AskAsync(new JsonObject { ["type"] = "wavelink.channel", ["id"] = "ch.music", ["level"] = 10 });
        Assert.Equal("Wave Link is not running.", (string?)r["error"]);
        var ui = await rig.Hub.UiAsync();
        var state = await ui.WaitAsync(m => (string?)HubHarness.ModuleIn(m, Id)?["message"] == "Wave Link isn't running", 30);
        // On, but with nothing to show: idle, not stopped.
        Assert.Equal("idle", (string?)HubHarness.ModuleIn(state, Id)!["state"]);
        // While the app is down the tile offers an open action.
        Assert.Contains(HubHarness.ModuleIn(state, Id)!["actions"]!.AsArray(), a => (string?)a!["id"] == "open");
    }

    [Fact]
    public async Task Without_a_widget_the_module_waits_and_does_not_connect()
    {
        // No process is started here, so when added the module finds nothing and reports idle with
        // this message.
        await using var hub = await HubHarness.StartAsync();
        Directory.CreateDirectory(hub.Env["XDG_DATA_HOME"]!);
        var module = await hub.AddModuleAsync(Id);
        Assert.Equal("idle", (string?)module["state"]);
        Assert.Equal("Wave Link isn't installed", (string?)module["message"]);
    }

    [Fact]
    public async Task Dry_run_answers_without_changing_Wave_Link()
    {
        // With SOLVARO_WAVELINK_DRYRUN set to 1 the module answers commands with dryRun set.
        await using var rig = await Rig.StartAsync(new() { ["SOLVARO_WAVELINK_DRYRUN"] = "1" });
        await rig.StateAsync(_ => true);
        var r = await rig.AskAsync(new JsonObject { ["type"] = "wavelink.channel", ["id"] = "ch.music", ["level"] = 5 });
        Assert.True((bool?)r["dryRun"]);
        // The pause leaves time for a change to show; the last snapshot must still have the level
        // at 50.
        await Task.Delay(500);
        Assert.Equal(50, (double?)Channel(rig.Widget.Seen.Last(m => (string?)m["type"] == "wavelink.state")["wavelink"]!.AsObject(), "ch.music")["level"]);
        // A command the module doesn't know gets no answer at all.
        await rig.Widget.SendAsync(new JsonObject { ["type"] = "wavelink.foo", ["req"] = "x" });
        // The wait gives up with TimeoutException, which is the expected outcome here.
        await Assert.ThrowsAsync<TimeoutException>(() => rig.Widget.WaitAsync(m => (string?)m["req"] == "x", 2));
    }
}
