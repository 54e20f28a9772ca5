// Stand-in for Elgato Wave Link 3's local WebSocket JSON-RPC: the application info, channels, mixes,
// output and input devices it is asked for, the set calls that change them (each answered with the
// change notification Wave Link pushes), and level meters for every subscribed channel and mix.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.WaveLink;

public sealed class WaveLinkStandIn : IAsyncDisposable
{
    public const string Package = "Elgato.WaveLink_g54w8ztgkx496";
    public static string WsInfoPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Packages", Package, "LocalState", "ws-info.json");

    // A 1x1 PNG, the channel icon.
    private const string Icon = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

    private readonly HttpListener _http = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private readonly List<Peer> _peers = [];
    private readonly JsonArray _channels, _mixes, _outputDevices, _inputDevices;
    private JsonObject _mainOutput;
    private Timer? _meters;
    private int _tick;

    public int Port { get; }
    /// <summary>Every call received, as "method params".</summary>
    public List<string> Calls { get; } = [];

    public WaveLinkStandIn(int port)
    {
        Port = port;
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _mixes =
        [
            new JsonObject { ["id"] = "mix.personal", ["name"] = "Personal", ["level"] = 0.8, ["isMuted"] = false, ["image"] = new JsonObject { ["name"] = "headphones" } },
            new JsonObject { ["id"] = "mix.stream", ["name"] = "Stream", ["level"] = 1.0, ["isMuted"] = false, ["image"] = new JsonObject { ["name"] = "stream" } },
        ];
        _channels =
        [
            Channel("ch.music", "Music", "Software", 0.5, "Spotify"),
            Channel("ch.mic", "Microphone", "Hardware", 0.7, null),
        ];
        _outputDevices =
        [
            new JsonObject { ["id"] = "dev.speakers", ["name"] = "Speakers", ["deviceType"] = "common",
                ["outputs"] = new JsonArray(new JsonObject { ["id"] = "out.speakers", ["name"] = "Speakers", ["mixId"] = "mix.personal", ["level"] = 1.0, ["isMuted"] = false }) },
            new JsonObject { ["id"] = "dev.headset", ["name"] = "Headset", ["deviceType"] = "common",
                ["outputs"] = new JsonArray(new JsonObject { ["id"] = "out.headset", ["name"] = "", ["mixId"] = "mix.personal", ["level"] = 0.9, ["isMuted"] = false }) },
        ];
        _mainOutput = new JsonObject { ["outputDeviceId"] = "dev.speakers", ["outputId"] = "out.speakers" };
        _inputDevices =
        [
            new JsonObject { ["id"] = "dev.wave", ["deviceType"] = "commonWave",
                ["inputs"] = new JsonArray(new JsonObject { ["id"] = "in.wave", ["name"] = "Wave:3", ["isMuted"] = false }) },
        ];
    }

    private static JsonObject Channel(string id, string name, string type, double level, string? app) => new()
    {
        ["id"] = id, ["name"] = name, ["type"] = type, ["level"] = level, ["isMuted"] = false,
        ["mixes"] = new JsonArray(
            new JsonObject { ["id"] = "mix.personal", ["level"] = level, ["isMuted"] = false },
            new JsonObject { ["id"] = "mix.stream", ["level"] = level, ["isMuted"] = false }),
        ["apps"] = app is null ? new JsonArray() : new JsonArray(new JsonObject { ["name"] = app }),
        ["image"] = new JsonObject { ["imgData"] = Icon },
    };

    public void Start()
    {
        _http.Start();
        _ = Task.Run(AcceptAsync);
        _meters = new Timer(_ => Meters(), null, 100, 100);
    }

    /// <summary>Writes ws-info.json, as Wave Link does when it starts.</summary>
    public void PublishPort()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(WsInfoPath)!);
        File.WriteAllText(WsInfoPath, new JsonObject { ["port"] = Port }.ToJsonString());
    }

    private async Task AcceptAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); } catch { return; }
            if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); continue; }
            _ = Task.Run(async () =>
            {
                var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                var peer = new Peer(ws);
                lock (_gate) _peers.Add(peer);
                try { await ServeAsync(peer); }
                finally { lock (_gate) _peers.Remove(peer); ws.Dispose(); }
            });
        }
    }

    private async Task ServeAsync(Peer peer)
    {
        var buf = new byte[65536];
        using var ms = new MemoryStream();
        while (peer.Ws.State == WebSocketState.Open)
        {
            WebSocketReceiveResult r;
            try { r = await peer.Ws.ReceiveAsync(buf, _cts.Token); } catch { return; }
            if (r.MessageType == WebSocketMessageType.Close) return;
            ms.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var text = Encoding.UTF8.GetString(ms.ToArray());
            ms.SetLength(0);
            if (JsonNode.Parse(text) is not JsonObject req) continue;
            var method = (string?)req["method"] ?? "";
            var p = req["params"] as JsonObject ?? [];
            lock (Calls) Calls.Add(method + " " + p.ToJsonString());
            JsonNode? result;
            List<JsonObject> notes = [];
            lock (_gate) result = Handle(peer, method, p, notes);
            var answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = req["id"]?.DeepClone() };
            if (result is null) answer["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Method not found" };
            else answer["result"] = result;
            await peer.SendAsync(answer);
            foreach (var n in notes) await BroadcastAsync(n);
        }
    }

    private JsonNode? Handle(Peer peer, string method, JsonObject p, List<JsonObject> notes)
    {
        switch (method)
        {
            case "getApplicationInfo":
                // The application info here is fixed. Wave Link reports its own installed version.
                return new JsonObject { ["appID"] = "EWL", ["version"] = "3.0.1", ["interfaceRevision"] = 1, ["appName"] = "Elgato Wave Link" };
            case "getChannels": return new JsonObject { ["channels"] = _channels.DeepClone() };
            case "getMixes": return new JsonObject { ["mixes"] = _mixes.DeepClone() };
            case "getOutputDevices": return new JsonObject { ["outputDevices"] = _outputDevices.DeepClone(), ["mainOutput"] = _mainOutput.DeepClone() };
            case "getInputDevices": return new JsonObject { ["inputDevices"] = _inputDevices.DeepClone() };
            case "setSubscription":
                if (p["levelMeterChanged"] is JsonObject sub && (string?)sub["id"] is { } sid)
                {
                    var key = ((string?)sub["type"] == "mix" ? "m:" : "c:") + sid;
                    if ((bool?)sub["isEnabled"] == true) peer.Meters.Add(key); else peer.Meters.Remove(key);
                }
                return new JsonObject();
            case "setChannel":
            {
                if (ById(_channels, p["id"]) is not { } ch) return null;
                Set(ch, p, "level"); Set(ch, p, "isMuted");
                foreach (var m in (p["mixes"] as JsonArray ?? []).OfType<JsonObject>())
                    if (ById(ch["mixes"] as JsonArray ?? [], m["id"]) is { } target) { Set(target, m, "level"); Set(target, m, "isMuted"); }
                notes.Add(Note("channelChanged", new JsonObject { ["id"] = ch["id"]!.DeepClone(), ["level"] = ch["level"]!.DeepClone(), ["isMuted"] = ch["isMuted"]!.DeepClone(), ["mixes"] = ch["mixes"]!.DeepClone() }));
                return new JsonObject();
            }
            case "setMix":
            {
                if (ById(_mixes, p["id"]) is not { } mix) return null;
                Set(mix, p, "level"); Set(mix, p, "isMuted");
                notes.Add(Note("mixChanged", new JsonObject { ["id"] = mix["id"]!.DeepClone(), ["level"] = mix["level"]!.DeepClone(), ["isMuted"] = mix["isMuted"]!.DeepClone() }));
                return new JsonObject();
            }
            case "setOutputDevice":
            {
                if (p["mainOutput"] is not JsonObject main || ById(_outputDevices, main["outputDeviceId"]) is not { } dev
                    || ById(dev["outputs"] as JsonArray ?? [], main["outputId"]) is null) return null;
                _mainOutput = (JsonObject)main.DeepClone();
                notes.Add(Note("mainOutputDeviceChanged", new JsonObject { ["mainOutput"] = _mainOutput.DeepClone() }));
                return new JsonObject();
            }
            case "setInputDevice":
            {
                if (ById(_inputDevices, p["id"]) is not { } dev) return null;
                foreach (var i in (p["inputs"] as JsonArray ?? []).OfType<JsonObject>())
                    if (ById(dev["inputs"] as JsonArray ?? [], i["id"]) is { } input) Set(input, i, "isMuted");
                notes.Add(Note("inputDeviceChanged", new JsonObject { ["id"] = dev["id"]!.DeepClone(), ["inputs"] = dev["inputs"]!.DeepClone() }));
                return new JsonObject();
            }
            default: return null;
        }
    }

    private static JsonObject? ById(JsonArray list, JsonNode? id) =>
        list.OfType<JsonObject>().FirstOrDefault(o => (string?)o["id"] == (string?)id);

    private static void Set(JsonObject target, JsonObject from, string key)
    {
        if (from[key] is { } v) target[key] = v.DeepClone();
    }

    private static JsonObject Note(string method, JsonObject p) => new() { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = p };

    /// <summary>Meters move with each channel's and mix's level, 0-1, for the subscribed ones.</summary>
    private void Meters()
    {
        List<(Peer, JsonObject)> sends = [];
        lock (_gate)
        {
            // Meter levels are synthesized: each stored level is scaled by a slow sine between 0.6
            // and 1.0, and the right side reads 90% of the left. Wave Link reports levels measured
            // from the audio itself.
            var wobble = 0.8 + 0.2 * Math.Sin(++_tick / 3.0);
            foreach (var peer in _peers)
            {
                JsonArray channels = [], mixes = [];
                foreach (var (list, tag, into) in new[] { (_channels, "c:", channels), (_mixes, "m:", mixes) })
                    foreach (var o in list.OfType<JsonObject>())
                    {
                        if (!peer.Meters.Contains(tag + (string?)o["id"])) continue;
                        var level = (bool?)o["isMuted"] == true ? 0 : ((double?)o["level"] ?? 0) * wobble;
                        into.Add(new JsonObject { ["id"] = (string?)o["id"], ["levelLeftPercentage"] = Math.Round(level, 3), ["levelRightPercentage"] = Math.Round(level * 0.9, 3) });
                    }
                if (channels.Count + mixes.Count > 0)
                    sends.Add((peer, Note("levelMeterChanged", new JsonObject { ["channels"] = channels, ["mixes"] = mixes })));
            }
        }
        foreach (var (peer, note) in sends) _ = peer.SendAsync(note);
    }

    private async Task BroadcastAsync(JsonObject note)
    {
        List<Peer> peers;
        lock (_gate) peers = [.. _peers];
        foreach (var peer in peers) await peer.SendAsync(note);
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _meters?.Dispose();
        List<Peer> peers;
        lock (_gate) peers = [.. _peers];
        foreach (var peer in peers) try { peer.Ws.Abort(); } catch { }
        try { _http.Stop(); _http.Close(); } catch { }
        await Task.CompletedTask;
    }

    private sealed class Peer(WebSocket ws)
    {
        public WebSocket Ws { get; } = ws;
        public HashSet<string> Meters { get; } = [];
        private readonly SemaphoreSlim _send = new(1, 1);

        public async Task SendAsync(JsonObject message)
        {
            await _send.WaitAsync();
            try { await Ws.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch { }
            finally { _send.Release(); }
        }
    }
}
