/*
 * Runs the streamlabs module inside a hub against a StreamlabsStandIn server that listens on a
 * pipe made for each test. Rig ties the parts together: it starts the hub with the pipe path in
 * its environment, starts the server on that path, adds the module, opens a UI session and
 * connects a widget that stays pending until the UI approves it. Calls go out as streamlabs.rpc
 * messages carrying JSON-RPC, and the server's Requests list shows which ones actually reached it.
 * The tests cover the allow-list, subscriptions, dry run, separate links for two widgets, start,
 * projector and preview answers, and noticing that the server has gone.
 */
using System.Text.Json.Nodes;
using Stubs.Streamlabs;

namespace SolvaRo.Tests;

/// <summary>The streamlabs module in the hub, against the Streamlabs Desktop stand-in of stubs/streamlabs on a pipe of its own.</summary>
public sealed class StreamlabsTests
{
    const string Id = "streamlabs";

    /// <summary>
    /// Owns the hub and the server for one test; disposing it stops the hub and then the server.
    /// </summary>
    sealed class Rig : IAsyncDisposable
    {
        public required HubHarness Hub { get; init; }
        public required string PipePath { get; init; }
        public StreamlabsStandIn? Slobs { get; set; }
        public Widget Widget { get; set; } = null!;
        public UiSession Ui { get; set; } = null!;

        public static async Task<Rig> StartAsync(Dictionary<string, string?>? env = null, bool streamlabs = true)
        {
            // A new temporary folder for each rig, so no two rigs ever share a socket path.
            var pipe = Path.Combine(Directory.CreateTempSubdirectory("slobs-").FullName, "slobs.sock");
            // The hub finds the pipe through this variable; entries passed in env are added and
            // can override it.
            var all = new Dictionary<string, string?> { ["SOLVARO_SLOBS_PIPE"] = pipe };
            foreach (var (k, v) in env ?? []) all[k] = v;
            var rig = new Rig { Hub = await HubHarness.StartAsync(all), PipePath = pipe };
            // With streamlabs false no server listens, so the module finds nothing on the pipe.
            if (streamlabs) { rig.Slobs = new StreamlabsStandIn(pipe); rig.Slobs.Start(); }
            await rig.Hub.AddModuleAsync(Id);
            rig.Ui = await rig.Hub.UiAsync();
            // The UI session must be open first, because the approval request reaches the widget
            // only through it.
            rig.Widget = await rig.ApprovedWidgetAsync();
            return rig;
        }

        /// <summary>A widget that introduces itself and is allowed from the page.</summary>
        public async Task<Widget> ApprovedWidgetAsync()
        {
            // The name set here is the one the UI shows in the approval request.
            var widget = await Hub.WidgetAsync(Id, new() { ["ICUE_NAME"] = "Labify" });
            // Until it is approved, the widget only hears that its sign-in is pending.
            await widget.WaitAsync(m => (string?)m["type"] == "hub.auth" && (string?)m["state"] == "pending");
            var ask = await Ui.WaitAsync(m => m["approvals"] is JsonArray a && a.Any(r => (string?)r!["module"] == Id));
            var request = ask["approvals"]!.AsArray().First(r => (string?)r!["module"] == Id)!;
            Assert.Equal("Labify", (string?)request["widget"]);
            // Approving sends back the request id taken from the UI's list.
            await Ui.SendAsync(new JsonObject { ["cmd"] = "approve", ["request"] = (string?)request["id"], ["allow"] = true });
            await widget.WaitAsync(m => (string?)m["type"] == "hub.auth" && (string?)m["state"] == "ok");
            return widget;
        }

        public Task<JsonObject> ConnectedAsync() =>
            Widget.WaitAsync(m => (string?)m["type"] == "streamlabs.status" && (bool?)m["connected"] == true, 30);

        /// <summary>Relays one JSON-RPC call and returns the answer the widget gets.</summary>
        public async Task<JsonObject> RpcAsync(string resource, string method, JsonArray? args = null)
        {
            // A random id from 1 up lets the answer be picked out by its id.
            var id = Random.Shared.Next(1, int.MaxValue);
            var msg = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = new JsonObject { ["resource"] = resource, ["args"] = args ?? [] } };
            await Widget.SendAsync(new JsonObject { ["type"] = "streamlabs.rpc", ["msg"] = msg });
            return (await Widget.WaitAsync(m => (string?)m["type"] == "streamlabs.rpc" && (int?)m["msg"]?["id"] == id))["msg"]!.AsObject();
        }

        public async Task<JsonObject> AskAsync(JsonObject message)
        {
            // A fresh req value matches the streamlabs.result answer to this request.
            var req = Guid.NewGuid().ToString("N");
            message["req"] = req;
            await Widget.SendAsync(message);
            return await Widget.WaitAsync(m => (string?)m["type"] == "streamlabs.result" && (string?)m["req"] == req);
        }

        public string[] Received => Slobs is null ? [] : Lock(Slobs.Requests);
        /// <summary>
        /// The list is locked while it is copied, so callers get a snapshot while the server may
        /// still be adding to it.
        /// </summary>
        static string[] Lock(List<string> l) { lock (l) return [.. l]; }

        public async ValueTask DisposeAsync()
        {
            await Hub.DisposeAsync();
            if (Slobs is not null) await Slobs.DisposeAsync();
        }
    }

    [Fact]
    public async Task An_approved_widget_gets_its_status_and_its_own_link()
    {
        await using var rig = await Rig.StartAsync();
        var status = await rig.ConnectedAsync();
        Assert.True((bool?)status["running"]);
        // Preview capture isn't supported here, yet the status still gives a keyed preview path.
        Assert.False((bool?)status["preview"]!["supported"]);
        Assert.StartsWith("preview.jpg?k=", (string?)status["preview"]!["path"]);
        var ui = await rig.Hub.UiAsync();
        // The tile counts the approved widgets connected to the module.
        var tile = await ui.WaitAsync(m => (string?)HubHarness.ModuleIn(m, Id)?["detail"] == "1 widget connected");
        var module = HubHarness.ModuleIn(tile, Id)!;
        Assert.Equal("running", (string?)module["state"]);
        Assert.Contains(module["details"]!.AsArray(), d => d!.ToJsonString().Contains("Test mode"));
        // Running, so nothing to start; no window capture here, so no projector button.
        Assert.Empty(module["actions"]!.AsArray());
    }

    [Fact]
    public async Task Allowed_calls_are_relayed_and_the_rest_refused()
    {
        await using var rig = await Rig.StartAsync();
        await rig.ConnectedAsync();
        var scenes = await rig.RpcAsync("ScenesService", "getScenes");
        // An allowed read goes to the server and its answer comes back unchanged.
        Assert.Equal(["Main", "Be right back"], scenes["result"]!.AsArray().Select(s => (string)s!["name"]!));
        // The resource is sent with spaces inside its brackets; the module takes it apart and
        // rebuilds it.
        var item = await rig.RpcAsync("SceneItem[ \"scene.main\", \"item.cam\", \"src.cam\" ]", "getModel");
        Assert.Equal("Camera", (string?)item["result"]!["name"]);
        // The resource goes out in its canonical form.
        Assert.Contains(rig.Received, r => JsonNode.Parse(r)!["params"]!["resource"]!.ToString() == "SceneItem[\"scene.main\",\"item.cam\",\"src.cam\"]");

        var settings = await rig.RpcAsync("StreamSettingsService", "getSettings");
        // A method that isn't allowed gets -32601, the JSON-RPC code for an unknown method.
        Assert.Equal(-32601, (int?)settings["error"]!["code"]);
        // A SceneItem with only two ids doesn't fit the allowed form and is refused the same way.
        var wrongIds = await rig.RpcAsync("SceneItem[\"scene.main\",\"item.cam\"]", "getModel");
        Assert.Equal(-32601, (int?)wrongIds["error"]!["code"]);
        // Arguments of the wrong kind get a message that names the resource and method.
        var wrongArgs = await rig.RpcAsync("AudioSource[\"src.mic\"]", "setDeflection", [1.5]);
        Assert.Equal("Wrong arguments for AudioSource.setDeflection.", (string?)wrongArgs["error"]!["message"]);
        // Refused calls never reach the server.
        Assert.DoesNotContain(rig.Received, r => r.Contains("StreamSettingsService") || r.Contains("setDeflection"));

        // The streaming model keeps only its lifecycle and error: no stream key reaches the widget.
        var model = await rig.RpcAsync("StreamingService", "getModel");
        // The status is passed on, but the info object is cut down to its lifecycle.
        Assert.Equal("offline", (string?)model["result"]!["streamingStatus"]);
        Assert.Equal("""{"lifecycle":"empty"}""", model["result"]!["info"]!.ToJsonString());
    }

    [Fact]
    public async Task Subscribed_events_and_writes_pass_through()
    {
        await using var rig = await Rig.StartAsync();
        await rig.ConnectedAsync();
        var sub = await rig.RpcAsync("StreamingService", "streamingStatusChange");
        // Subscribing answers with a SUBSCRIPTION marker.
        Assert.Equal("SUBSCRIPTION", (string?)sub["result"]!["_type"]);
        // Toggling makes the server send an event on the subscription.
        Assert.Null((await rig.RpcAsync("StreamingService", "toggleStreaming"))["error"]);
        var ev = await rig.Widget.WaitAsync(m => (string?)m["type"] == "streamlabs.rpc" && (string?)m["msg"]?["result"]?["_type"] == "EVENT");
        Assert.Equal("StreamingService.streamingStatusChange", (string?)ev["msg"]!["result"]!["resourceId"]);
        Assert.Equal("live", (string?)ev["msg"]!["result"]!["data"]);
        // The subscription is ended through its own resource id.
        Assert.Equal(true, (bool?)(await rig.RpcAsync("StreamingService.streamingStatusChange", "unsubscribe"))["result"]);
    }

    [Fact]
    public async Task Dry_run_holds_writes_back_and_lets_reads_through()
    {
        // This variable turns on dry run for the module.
        await using var rig = await Rig.StartAsync(new() { ["SOLVARO_SLOBS_DRYRUN"] = "1" });
        await rig.ConnectedAsync();
        var write = await rig.RpcAsync("StreamingService", "toggleStreaming");
        // A write is answered with error -32000 and is not passed on.
        Assert.Equal(-32000, (int?)write["error"]!["code"]);
        Assert.NotNull((await rig.RpcAsync("ScenesService", "activeSceneId"))["result"]);
        Assert.DoesNotContain(rig.Received, r => r.Contains("toggleStreaming"));
        // Reads still go through to the server during a dry run.
        Assert.Contains(rig.Received, r => r.Contains("activeSceneId"));
    }

    [Fact]
    public async Task Two_widgets_get_separate_links()
    {
        await using var rig = await Rig.StartAsync();
        await rig.ConnectedAsync();
        // The second widget goes through the same approval on the same UI session.
        await using var second = await rig.ApprovedWidgetAsync();
        await second.WaitAsync(m => (string?)m["type"] == "streamlabs.status" && (bool?)m["connected"] == true, 30);
        // The widget's pipe may be connected before the stand-in's accept has returned.
        for (var i = 0; i < 50 && rig.Slobs!.Accepted < 2; i++) await Task.Delay(100);
        // At least two accepted connections show that each widget has a link of its own.
        Assert.True(rig.Slobs!.Accepted >= 2);
        // The same id from both: each widget gets only its own answer.
        await rig.Widget.SendAsync(new JsonObject { ["type"] = "streamlabs.rpc", ["msg"] = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 7, ["method"] = "getSceneNames", ["params"] = new JsonObject { ["resource"] = "ScenesService" } } });
        // Both send id 7, so only separate links can tell the two answers apart.
        await second.SendAsync(new JsonObject { ["type"] = "streamlabs.rpc", ["msg"] = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 7, ["method"] = "activeSceneId", ["params"] = new JsonObject { ["resource"] = "ScenesService" } } });
        var a = await rig.Widget.WaitAsync(m => (string?)m["type"] == "streamlabs.rpc");
        var b = await second.WaitAsync(m => (string?)m["type"] == "streamlabs.rpc");
        Assert.IsType<JsonArray>(a["msg"]!["result"]);
        // The first widget gets the scene list and the second the active scene id, each only its
        // own.
        Assert.Equal("scene.main", (string?)b["msg"]!["result"]);
    }

    [Fact]
    public async Task Start_projector_and_preview_answer_as_this_machine_allows()
    {
        await using var rig = await Rig.StartAsync();
        var status = await rig.ConnectedAsync();
        // Already running counts as started.
        Assert.True((bool?)(await rig.AskAsync(new JsonObject { ["type"] = "streamlabs.start" }))["ok"]);
        // Without window capture, the projector request answers with this message.
        Assert.Equal("This version of Windows can't capture a window.", (string?)(await rig.AskAsync(new JsonObject { ["type"] = "streamlabs.projector", ["action"] = "open" }))["error"]);
        // A wrong key and a missing key are both refused with 403.
        Assert.Equal(403, (await rig.Hub.GetAsync(Id, "preview.jpg?k=" + new string('0', 32))).Status);
        Assert.Equal(403, (await rig.Hub.GetAsync(Id, "preview.jpg")).Status);
        // The right key, but no projector to grab: no picture.
        Assert.Equal(404, (await rig.Hub.GetAsync(Id, (string)status["preview"]!["path"]!)).Status);
    }

    [Fact]
    public async Task Streamlabs_quitting_is_noticed_from_its_pipe()
    {
        await using var rig = await Rig.StartAsync();
        await rig.ConnectedAsync();
        // Stopping the server removes its socket file, which is what the module watches.
        await rig.Slobs!.DisposeAsync();
        rig.Slobs = null;
        Assert.False(File.Exists(rig.PipePath));
        // The module notices the pipe is gone and tells the widget that it is neither running nor
        // connected.
        await rig.Widget.WaitAsync(m => (string?)m["type"] == "streamlabs.status" && (bool?)m["running"] == false && (bool?)m["connected"] == false, 30);
        var ui = await rig.Hub.UiAsync();
        var tile = await ui.WaitAsync(m => (string?)HubHarness.ModuleIn(m, Id)?["message"] == "Streamlabs Desktop isn't installed");
        // The tile falls back to idle.
        Assert.Equal("idle", (string?)HubHarness.ModuleIn(tile, Id)!["state"]);
        var r = await rig.RpcAsync("ScenesService", "getScenes");
        // Later calls are answered by the module itself with an error.
        Assert.Equal("Streamlabs Desktop isn't running.", (string?)r["error"]!["message"]);
    }
}
