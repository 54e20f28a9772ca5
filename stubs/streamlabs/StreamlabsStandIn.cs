// Stand-in for Streamlabs Desktop's API pipe: newline-delimited JSON-RPC 2.0 with {resource, args}
// params, several connections at once. Holds a small studio (two scenes, a camera and a microphone,
// streaming/recording/replay state, studio mode, one scene collection), answers the services and
// resources the streamlabs module passes on, and sends subscribed connections their events.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.Streamlabs;

public sealed class StreamlabsStandIn : IAsyncDisposable
{
    private readonly string _name;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private readonly List<Conn> _conns = [];
    private NamedPipeServerStream? _waiting;

    // The studio.
    private readonly JsonArray _scenes;
    private string _active = "scene.main";
    private readonly JsonArray _sources;
    private readonly Dictionary<string, (bool Muted, double Deflection)> _audio = new() { ["src.mic"] = (false, 0.8) };
    private string _streaming = "offline", _recording = "offline", _replay = "offline";
    private bool _studio;
    private string _collection = "col.default";

    /// <summary>Every request line received, as sent.</summary>
    public List<string> Requests { get; } = [];
    /// <summary>Connections accepted so far.</summary>
    public int Accepted { get; private set; }

    public StreamlabsStandIn(string name)
    {
        _name = name;
        _scenes =
        [
            new JsonObject { ["id"] = "scene.main", ["name"] = "Main", ["nodes"] = new JsonArray(
                new JsonObject { ["id"] = "item.cam", ["sceneItemId"] = "item.cam", ["sourceId"] = "src.cam", ["sceneId"] = "scene.main", ["name"] = "Camera", ["visible"] = true, ["sceneNodeType"] = "item", ["resourceId"] = "SceneItem[\"scene.main\",\"item.cam\",\"src.cam\"]" },
                new JsonObject { ["id"] = "item.mic", ["sceneItemId"] = "item.mic", ["sourceId"] = "src.mic", ["sceneId"] = "scene.main", ["name"] = "Mic/Aux", ["visible"] = true, ["sceneNodeType"] = "item", ["resourceId"] = "SceneItem[\"scene.main\",\"item.mic\",\"src.mic\"]" }) },
            new JsonObject { ["id"] = "scene.brb", ["name"] = "Be right back", ["nodes"] = new JsonArray() },
        ];
        _sources =
        [
            new JsonObject { ["sourceId"] = "src.cam", ["id"] = "src.cam", ["name"] = "Camera", ["type"] = "dshow_input", ["audio"] = false, ["resourceId"] = "Source[\"src.cam\"]" },
            new JsonObject { ["sourceId"] = "src.mic", ["id"] = "src.mic", ["name"] = "Mic/Aux", ["type"] = "wasapi_input_capture", ["audio"] = true, ["resourceId"] = "Source[\"src.mic\"]" },
        ];
    }

    public void Start() => _ = Task.Run(AcceptAsync);

    private async Task AcceptAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            var server = new NamedPipeServerStream(_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            lock (_gate) _waiting = server;
            try { await server.WaitForConnectionAsync(_cts.Token); }
            catch { await server.DisposeAsync(); return; }
            var conn = new Conn(server);
            lock (_gate) { _waiting = null; _conns.Add(conn); Accepted++; }
            _ = Task.Run(() => ServeAsync(conn));
        }
    }

    private async Task ServeAsync(Conn conn)
    {
        try
        {
            using var reader = new StreamReader(conn.Pipe, Encoding.UTF8, false, 65536, leaveOpen: true);
            while (!_cts.IsCancellationRequested && await reader.ReadLineAsync(_cts.Token) is { } line)
            {
                if (line.Trim().Length == 0) continue;
                lock (Requests) Requests.Add(line);
                JsonObject answer;
                List<(string Event, JsonNode? Data)> events = [];
                try
                {
                    var req = JsonNode.Parse(line) as JsonObject ?? throw new JsonException();
                    answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = req["id"]?.DeepClone() };
                    try
                    {
                        lock (_gate) answer["result"] = Handle(conn, (string?)req["method"] ?? "", (string?)req["params"]?["resource"] ?? "", req["params"]?["args"] as JsonArray ?? [], events);
                    }
                    catch (RpcError e) { answer["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message }; }
                }
                catch (JsonException)
                {
                    answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = null, ["error"] = new JsonObject { ["code"] = -32700, ["message"] = "Parse error" } };
                }
                await conn.SendAsync(answer);
                foreach (var (ev, data) in events) await EmitAsync(ev, data);
            }
        }
        catch { }
        finally
        {
            lock (_gate) _conns.Remove(conn);
            await conn.Pipe.DisposeAsync();
        }
    }

    private sealed class RpcError(int code, string message) : Exception(message) { public int Code { get; } = code; }

    private static readonly Dictionary<string, string[]> EventNames = new()
    {
        ["ScenesService"] = ["sceneSwitched", "sceneAdded", "sceneRemoved", "itemAdded", "itemRemoved", "itemUpdated"],
        ["SourcesService"] = ["sourceAdded", "sourceUpdated", "sourceRemoved"],
        ["StreamingService"] = ["streamingStatusChange", "recordingStatusChange", "replayBufferStatusChange", "streamErrorCreated"],
        ["TransitionsService"] = ["studioModeChanged"],
        ["SceneCollectionsService"] = ["collectionWillSwitch", "collectionSwitched", "collectionAdded", "collectionRemoved", "collectionUpdated"],
    };

    private JsonNode? Handle(Conn conn, string method, string resource, JsonArray args, List<(string, JsonNode?)> events)
    {
        if (method == "unsubscribe") return JsonValue.Create(conn.Subscribed.Remove(resource));
        if (EventNames.TryGetValue(resource, out var names) && names.Contains(method))
        {
            conn.Subscribed.Add(resource + "." + method);
            return new JsonObject { ["_type"] = "SUBSCRIPTION", ["resourceId"] = resource + "." + method, ["emitter"] = "STREAM" };
        }
        var bracket = resource.IndexOf('[');
        var type = bracket < 0 ? resource : resource[..bracket];
        var ids = bracket < 0 ? [] : JsonSerializer.Deserialize<string[]>(resource[bracket..]) ?? [];
        string Arg() => args.Count > 0 && args[0] is JsonValue v && v.TryGetValue(out string? s) ? s! : throw new RpcError(-32602, "Invalid params");
        switch (type + "." + method)
        {
            case "ScenesService.getScenes": return new JsonArray(_scenes.Select(s => s!.DeepClone()).ToArray());
            case "ScenesService.getSceneNames": return new JsonArray(_scenes.Select(s => (JsonNode?)JsonValue.Create((string?)s!["name"])).ToArray());
            case "ScenesService.getScene": return Scene(Arg())?.DeepClone();
            case "ScenesService.activeSceneId": return _active;
            case "ScenesService.activeScene": return Scene(_active)!.DeepClone();
            case "ScenesService.makeSceneActive": return Activate(Arg(), events);
            case "Scene.getModel": return (Scene(ids[0]) ?? throw NotFound(resource)).DeepClone();
            case "Scene.getNodes": case "Scene.getRootNodes": case "Scene.getItems": case "Scene.getNestedItems":
                return (Scene(ids[0]) ?? throw NotFound(resource))["nodes"]!.DeepClone();
            case "Scene.getFolders": return new JsonArray();
            case "Scene.makeActive": return Activate(ids[0], events);
            case "SceneNode.getModel": case "SceneItem.getModel": return Node(ids[0], ids[1])?.DeepClone() ?? throw NotFound(resource);
            case "SceneItemFolder.getModel": throw NotFound(resource);
            case "SceneItem.setVisibility":
            {
                var node = Node(ids[0], ids[1]) ?? throw NotFound(resource);
                node["visible"] = args[0]!.GetValue<bool>();
                events.Add(("ScenesService.itemUpdated", node.DeepClone()));
                return null;
            }
            case "SourcesService.getSources": return _sources.DeepClone();
            case "SourcesService.getSource": case "Source.getModel":
                return _sources.FirstOrDefault(s => (string?)s!["sourceId"] == (ids.Length > 0 ? ids[0] : Arg()))?.DeepClone();
            case "AudioService.getSources": case "AudioService.getSourcesForCurrentScene": case "AudioService.getSourcesForScene":
                // All three calls return every audio source here and ignore the scene argument.
                // Streamlabs Desktop narrows the last two to the current scene or to the given
                // scene.
                return new JsonArray(_audio.Keys.Select(id => (JsonNode?)Audio(id)).ToArray());
            case "AudioService.getSource": return _audio.ContainsKey(Arg()) ? Audio(Arg()) : null;
            case "AudioSource.getModel": return _audio.ContainsKey(ids[0]) ? Audio(ids[0]) : throw NotFound(resource);
            case "AudioSource.setMuted":
            case "AudioSource.setDeflection":
            {
                if (!_audio.TryGetValue(ids[0], out var a)) throw NotFound(resource);
                _audio[ids[0]] = method == "setMuted" ? (args[0]!.GetValue<bool>(), a.Deflection) : (a.Muted, args[0]!.GetValue<double>());
                events.Add(("SourcesService.sourceUpdated", _sources.First(s => (string?)s!["sourceId"] == ids[0])!.DeepClone()));
                return null;
            }
            case "StreamingService.getModel": return StreamingModel();
            case "StreamingService.toggleStreaming":
                // Toggling jumps straight between offline and live here, with one status event.
                // Streamlabs Desktop passes through intermediate states such as starting and
                // ending, and reports each of them.
                _streaming = _streaming == "offline" ? "live" : "offline";
                events.Add(("StreamingService.streamingStatusChange", _streaming));
                return null;
            case "StreamingService.toggleRecording":
                // Recording also flips directly between offline and recording here. Streamlabs
                // Desktop reports transitional states, such as starting, on the way.
                _recording = _recording == "offline" ? "recording" : "offline";
                events.Add(("StreamingService.recordingStatusChange", _recording));
                return null;
            case "StreamingService.startReplayBuffer": case "StreamingService.stopReplayBuffer":
                _replay = method == "startReplayBuffer" ? "running" : "offline";
                events.Add(("StreamingService.replayBufferStatusChange", _replay));
                return null;
            case "StreamingService.saveReplay":
                if (_replay != "running") throw new RpcError(-32000, "The replay buffer isn't running");
                return null;
            case "TransitionsService.getModel": return new JsonObject { ["studioMode"] = _studio };
            case "TransitionsService.enableStudioMode": case "TransitionsService.disableStudioMode":
                _studio = method == "enableStudioMode";
                events.Add(("TransitionsService.studioModeChanged", _studio));
                return null;
            case "TransitionsService.executeStudioModeTransition":
                if (!_studio) throw new RpcError(-32000, "Studio mode is off");
                return null;
            case "SceneCollectionsService.activeCollection": return Collection();
            case "SceneCollectionsService.collections": return new JsonArray(Collection());
            case "SceneCollectionsService.load":
                if (Arg() != _collection) throw new RpcError(-32000, "No such collection");
                events.Add(("SceneCollectionsService.collectionSwitched", Collection()));
                return null;
            case "PerformanceService.getModel":
                // These figures are fixed, except that bandwidth follows the streaming state.
                // Streamlabs Desktop reports measured CPU, dropped frames, bandwidth and frame
                // rate.
                return new JsonObject { ["CPU"] = 3.5, ["numberDroppedFrames"] = 0, ["percentageDroppedFrames"] = 0, ["bandwidth"] = _streaming == "live" ? 6000 : 0, ["frameRate"] = 60 };
            case "VideoSettingsService.baseResolutions":
                return new JsonObject { ["horizontal"] = new JsonObject { ["baseWidth"] = 1920, ["baseHeight"] = 1080 }, ["vertical"] = new JsonObject { ["baseWidth"] = 720, ["baseHeight"] = 1280 } };
            // This answers null and opens nothing, where Streamlabs Desktop opens a projector
            // window.
            case "ProjectorService.createProjector": return null;
            default: throw new RpcError(-32601, $"Method not found: {resource}.{method}");
        }
    }

    private static RpcError NotFound(string resource) => new(-32000, $"Resource not found: {resource}");

    private JsonObject? Scene(string id) => _scenes.OfType<JsonObject>().FirstOrDefault(s => (string?)s["id"] == id);

    private JsonObject? Node(string scene, string node) =>
        (Scene(scene)?["nodes"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(n => (string?)n["id"] == node);

    private JsonNode? Activate(string id, List<(string, JsonNode?)> events)
    {
        var scene = Scene(id) ?? throw NotFound($"Scene[\"{id}\"]");
        _active = id;
        events.Add(("ScenesService.sceneSwitched", scene.DeepClone()));
        return true;
    }

    private JsonObject Audio(string id) => new()
    {
        ["sourceId"] = id, ["name"] = (string?)_sources.First(s => (string?)s!["sourceId"] == id)!["name"],
        ["muted"] = _audio[id].Muted, ["fader"] = new JsonObject { ["deflection"] = _audio[id].Deflection, ["db"] = Math.Round(20 * Math.Log10(Math.Max(_audio[id].Deflection, 1e-4)), 1) },
        ["resourceId"] = $"AudioSource[\"{id}\"]",
    };

    private JsonObject Collection() => new() { ["id"] = _collection, ["name"] = "Default" };

    /// <summary>StreamingInfo carries the stream's settings too, which the module keeps from widgets.</summary>
    private JsonObject StreamingModel() => new()
    {
        ["streamingStatus"] = _streaming, ["recordingStatus"] = _recording, ["replayBufferStatus"] = _replay,
        ["info"] = new JsonObject
        {
            ["lifecycle"] = _streaming == "live" ? "live" : "empty",
            ["error"] = null,
            ["settings"] = new JsonObject { ["platform"] = "twitch", ["streamKey"] = "live_0000_standin" },
            ["checklist"] = new JsonObject { ["applySettings"] = "not-started" },
        },
    };

    private async Task EmitAsync(string resourceId, JsonNode? data)
    {
        List<Conn> conns;
        lock (_gate) conns = _conns.Where(c => c.Subscribed.Contains(resourceId)).ToList();
        var line = new JsonObject { ["jsonrpc"] = "2.0", ["result"] = new JsonObject { ["_type"] = "EVENT", ["resourceId"] = resourceId, ["emitter"] = "STREAM", ["data"] = data?.DeepClone() } };
        foreach (var c in conns) await c.SendAsync(line);
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        List<Conn> conns;
        NamedPipeServerStream? waiting;
        lock (_gate) { conns = [.. _conns]; waiting = _waiting; }
        foreach (var c in conns) try { await c.Pipe.DisposeAsync(); } catch { }
        if (waiting is not null) try { await waiting.DisposeAsync(); } catch { }
        // The socket file goes too, so nothing takes a stale file for a running Streamlabs.
        var path = Path.IsPathRooted(_name) ? _name : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _name);
        if (!OperatingSystem.IsWindows()) try { File.Delete(path); } catch { }
    }

    private sealed class Conn(NamedPipeServerStream pipe)
    {
        public NamedPipeServerStream Pipe { get; } = pipe;
        public HashSet<string> Subscribed { get; } = [];
        private readonly SemaphoreSlim _send = new(1, 1);

        public async Task SendAsync(JsonObject message)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
            await _send.WaitAsync();
            try { await Pipe.WriteAsync(bytes); await Pipe.FlushAsync(); }
            catch { }
            finally { _send.Release(); }
        }
    }
}
