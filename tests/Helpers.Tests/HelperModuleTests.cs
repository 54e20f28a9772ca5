/*
 * Exercises the hub's handling of helper modules. It covers installing into a runtime copy, how
 * the helper process is started, restart and removal, and the crash back-off. It also checks when
 * a runtime copy is replaced and which websocket clients the widget gate admits. Each test starts
 * its own hub on a fresh root through HubHarness and drives it through the UI socket. Processes
 * are observed through Rig's /proc readers and through files the hub and helper write.
 */
using System.Net.WebSockets;
using System.Text.Json.Nodes;

namespace SolvaRo.Tests;

/// <summary>The hub's helper modules: install, start, watch, restart, remove, back-off and the copy decision.</summary>
public class HelperModuleTests
{
    [Fact]
    public async Task Deckord_added_from_the_page_runs_hosted_restarts_and_is_removed()
    {
        var root = Rig.NewRoot("deckord-host");
        await using var hub = await HubHarness.StartAsync(Rig.Env(root));
        var state = await Rig.AddRunningAsync(hub, "deckord");
        Assert.Equal("running", state["state"]?.ToString());
        Assert.Equal("1.3.0", state["version"]?.ToString());

        // The helper runs from a runtime copy whose directory holds a solvaro.module marker naming
        // the module.
        var exe = Rig.RuntimeExe(hub, "deckord", "DeckordHelper.exe");
        var marker = JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(exe)!, "solvaro.module")))!;
        Assert.Equal("deckord", marker["id"]?.ToString());

        var pid = await Rig.WaitPidAsync(exe);
        // Cmdline's first entry is the program itself, so the rest must be exactly --hosted.
        Assert.Equal(["--hosted"], Rig.Cmdline(pid)[1..]);
        var env = Rig.Environ(pid);
        Assert.Equal("1", env["SOLVARO"]);
        Assert.Equal("0", env["SOLVARO_DEV"]);
        // SOLVARO_PID must be the process that started the helper; SOLVARO_DEV is 0 outside
        // developer mode.
        Assert.Equal(Rig.ParentOf(pid).ToString(), env["SOLVARO_PID"]);
        // The working directory, read from the /proc cwd link, is the runtime copy's directory;
        // the crash test relies on this for its relative log path.
        Assert.Equal(Path.GetDirectoryName(exe), new DirectoryInfo($"/proc/{pid}/cwd").ResolveLinkTarget(false)!.FullName);
        // It logs where the hub's spec says it does.
        await Rig.WaitForFileAsync(Path.Combine(root, "appdata", "Deckord", "helper.log"), t => t.Contains("Running as a Sybedor Hub module"));

        var ui = await hub.UiAsync();
        // A restart must start a new process (other: pid passes over the old one) and end the old
        // one before the module reports running again.
        await ui.SendAsync(new JsonObject { ["cmd"] = "restart", ["id"] = "deckord" });
        var second = await Rig.WaitPidAsync(exe, other: pid);
        await Rig.WaitGoneAsync(pid);
        await Rig.WaitModuleAsync(ui, "deckord", m => m["state"]?.ToString() == "running");

        // Removal stops the process and deletes the runtime copy's directory.
        await ui.SendAsync(new JsonObject { ["cmd"] = "remove", ["id"] = "deckord" });
        await Rig.WaitModuleAsync(ui, "deckord", m => (bool?)m["installed"] == false);
        await Rig.WaitGoneAsync(second);
        Assert.False(Directory.Exists(Path.GetDirectoryName(exe)));
    }

    [Fact]
    public async Task A_crashing_helper_backs_off_gives_up_after_five_and_a_url_starts_it_again()
    {
        var root = Rig.NewRoot("crash");
        await using var hub = await HubHarness.StartAsync(Rig.Env(root));
        // Exits at once, unless it was handed a url; every start is written down.
        Rig.Package(hub, "deckord", "9.0.0", "DeckordHelper.exe",
            "echo \"$*\" >> ../../runs.log\ncase \"$*\" in *deckord://*) exec sleep 600;; esac\nexit 3");
        // The packaged script appends its arguments to runs.log two levels above its working
        // directory, which is hub.DataDir. It sleeps only when an argument holds a url in the
        // helper's scheme; otherwise it exits with 3.
        var ui = await hub.UiAsync();
        // Timed from the add, so the assertion below covers the whole back-off.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        await ui.SendAsync(new JsonObject { ["cmd"] = "add", ["ids"] = new JsonArray("deckord") });

        // Allowed up to 60, since the back-off alone takes 18 s.
        var failed = await Rig.WaitModuleAsync(ui, "deckord", m => m["state"]?.ToString() == "error", 60);
        Assert.Equal("Stopped after crashing 5 times", failed["message"]?.ToString());
        // Five starts mean four restarts, the count shown in the module's details.
        Assert.Contains(failed["details"]!.AsArray(), d => d!["label"]?.ToString() == "Restarts" && d["value"]?.ToString() == "4");
        // Each crash waited longer than the one before, as the hub logged them: 18 s in all.
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(18), clock.Elapsed.ToString());
        await Rig.WaitForFileAsync(Path.Combine(hub.DataDir, "logs", "hub.log"), t => t.Contains("[deckord] exited with 3; gave up after 5 crashes"));
        var waits = System.Text.RegularExpressions.Regex.Matches(hub.Log, @"\[deckord\] exited with 3, restarting in (\d+) s").Select(m => m.Groups[1].Value);
        // The waits grow 1, 2, 5, 10 seconds, summing to 18. No wait follows the fifth crash
        // because the hub gives up.
        Assert.Equal(["1", "2", "5", "10"], waits);
        var runs = Path.Combine(hub.DataDir, "runs.log");
        // runs.log holds one line per start. It still holds five 1.5 s later, so no restart
        // follows giving up.
        Assert.Equal(5, File.ReadAllLines(runs).Length);
        await Task.Delay(1500);
        Assert.Equal(5, File.ReadAllLines(runs).Length);

        // A deckord:// link handed to the hub starts the helper with the url last.
        Assert.Equal(0, hub.StartAgain("deckord://join/700000000000000001"));
        // The url comes after --hosted, so the script matches it and stays asleep, leaving the
        // module in starting.
        await Rig.WaitForFileAsync(runs, t => t.Contains("--hosted deckord://join/700000000000000001"));
        await Rig.WaitModuleAsync(ui, "deckord", m => m["state"]?.ToString() == "starting");
    }

    [Fact]
    public async Task The_runtime_copy_is_replaced_when_version_length_or_bytes_differ_and_only_then()
    {
        var root = Rig.NewRoot("copy");
        await using var hub = await HubHarness.StartAsync(Rig.Env(root));
        var exe = Rig.RuntimeExe(hub, "deckord", "DeckordHelper.exe");
        var marker = Path.Combine(Path.GetDirectoryName(exe)!, "solvaro.module");
        var ui = await hub.UiAsync();
        // Adds the module, waits for the hub's toast, then checks which script text the runtime
        // copy holds.
        async Task Add(string expect)
        {
            await ui.SendAsync(new JsonObject { ["cmd"] = "add", ["ids"] = new JsonArray("deckord") });
            await ui.WaitAsync(m => Rig.Type(m, "toast"));
            Assert.Contains(expect, File.ReadAllText(exe));
        }

        // Each package is a script whose first line is a label: # A and # B have the same length,
        // and # CC is one byte longer.
        Rig.Package(hub, "deckord", "9.0.0", "DeckordHelper.exe", "# A\nexec sleep 600");
        await Add("# A");
        Rig.Package(hub, "deckord", "9.0.0", "DeckordHelper.exe", "# B\nexec sleep 600");
        await Add("# B"); // same version and length, other bytes
        Rig.Package(hub, "deckord", "9.0.0", "DeckordHelper.exe", "# CC\nexec sleep 600");
        await Add("# CC"); // other length
        // The marker's text is kept to compare after an add that should copy nothing; the version
        // case below shows that it does change when a copy is made.
        var copied = File.ReadAllText(marker);
        await Task.Delay(50);
        await Add("# CC"); // nothing differs: no copy
        Assert.Equal(copied, File.ReadAllText(marker));

        // Same bytes, newer version: the version alone forces a copy, and the copied module.json
        // records it.
        Rig.Package(hub, "deckord", "9.1.0", "DeckordHelper.exe", "# CC\nexec sleep 600");
        await Add("# CC"); // a newer version with the same bytes
        Assert.NotEqual(copied, File.ReadAllText(marker));
        Assert.Contains("9.1.0", File.ReadAllText(Path.Combine(Path.GetDirectoryName(exe)!, "module.json")));
    }

    [Fact]
    public async Task The_widget_gate_admits_widget_hosts_and_in_developer_mode_loopback_pages_only()
    {
        var root = Rig.NewRoot("gate");
        // The first hub is disposed at the end of its block, before the developer-mode hub starts
        // on the same root.
        await using (var hub = await HubHarness.StartAsync(Rig.Env(root)))
        {
            // hub.WidgetAsync gets a connection and its STATE greeting, unlike the plain
            // connections made by Connect below.
            await Rig.AddRunningAsync(hub, "launchify");
            await using var widget = await hub.WidgetAsync("ws://127.0.0.1:57131");
            await widget.WaitTypeAsync("STATE");
            // The test process is no widget host: refused even from a loopback page.
            Assert.Equal(403, await Connect("http://127.0.0.1:5500"));
            Assert.Equal(403, await Connect(null));
        }

        await using (var dev = await HubHarness.StartAsync(Rig.Env(root), "--developer"))
        {
            await Rig.AddRunningAsync(dev, "launchify");
            // In developer mode the helper is started with SOLVARO_DEV set to 1.
            var pid = await Rig.WaitPidAsync(Rig.RuntimeExe(dev, "launchify", "LaunchifyHelper.exe"));
            Assert.Equal("1", Rig.Environ(pid)["SOLVARO_DEV"]);
            // 101 is HTTP Switching Protocols, an accepted websocket upgrade. Loopback origins, by
            // address or under localhost, are admitted. Another host, the literal null origin and
            // a file origin all get 403.
            Assert.Equal(101, await Connect("http://127.0.0.1:5500"));
            Assert.Equal(101, await Connect("http://widget.localhost"));
            Assert.Equal(403, await Connect("http://evil.example"));
            Assert.Equal(403, await Connect("null"));
            Assert.Equal(403, await Connect("file://C:/widget"));
        }

        // Returns the handshake's HTTP status. The proxy is disabled so the request goes straight
        // to loopback, and response details are collected so the status can be read. A refused
        // upgrade's WebSocketException is swallowed, so a refusal comes back as 403.
        static async Task<int> Connect(string? origin)
        {
            using var ws = new ClientWebSocket();
            ws.Options.Proxy = null;
            ws.Options.CollectHttpResponseDetails = true;
            if (origin != null) ws.Options.SetRequestHeader("Origin", origin);
            try { await ws.ConnectAsync(new Uri("ws://127.0.0.1:57131"), CancellationToken.None); }
            catch (WebSocketException) { }
            return (int)ws.HttpStatusCode;
        }
    }
}
