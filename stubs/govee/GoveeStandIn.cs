// Stand-in for Govee lights with LAN Control on, and for Govee's cloud API (openapi.api.govee.com, router/api/v1).
// A light binds UDP 4001 (scan) and 4003 (commands) on its own loopback address and answers to the asker's address
// on port 4002, as the lights do: scan -> its id and sku, devStatus -> on/off, brightness, colour and white; turn,
// brightness and colorwc change it. The cloud takes one API key (Govee-API-Key), lists the lights with their
// capabilities plus one light only the cloud knows, applies control calls to the device's state, reads that state
// back, and lists scenes; it can be told to answer 429 with a Retry-After.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Stubs.Govee;

public sealed class GoveeLight : IDisposable
{
    public IPAddress Address { get; }
    public string Id { get; set; }
    public string Sku { get; set; } = "H6008";
    public bool On { get; set; } = true;
    public int Brightness { get; set; } = 60;
    public (int R, int G, int B) Color { get; set; } = (255, 128, 0);
    public int Kelvin { get; set; }
    /// <summary>Answers nothing at all while set.</summary>
    public bool Silent { get; set; }
    /// <summary>"cmd {data}" of every message received, in order.</summary>
    public ConcurrentQueue<string> Received { get; } = new();

    readonly UdpClient _scan, _cmd;
    readonly CancellationTokenSource _cts = new();

    GoveeLight(IPAddress address)
    {
        Address = address;
        var b = address.GetAddressBytes();
        Id = $"AA:BB:CC:DD:{b[1]:X2}:{b[2]:X2}:{b[3]:X2}:01";
        _scan = new UdpClient(new IPEndPoint(address, 4001));
        _cmd = new UdpClient(new IPEndPoint(address, 4003));
        _ = Task.Run(() => Loop(_scan));
        _ = Task.Run(() => Loop(_cmd));
    }

    public static GoveeLight Start(IPAddress address) => new(address);

    async Task Loop(UdpClient u)
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await u.ReceiveAsync(_cts.Token); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            JsonObject? answer;
            try { answer = Handle(JsonNode.Parse(Encoding.UTF8.GetString(r.Buffer))?["msg"] as JsonObject); }
            catch (Exception) { answer = null; }
            if (answer is null || Silent) continue;
            var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["msg"] = answer }.ToJsonString());
            try { await u.SendAsync(bytes, new IPEndPoint(r.RemoteEndPoint.Address, 4002)); } catch (SocketException) { }
        }
    }

    JsonObject? Handle(JsonObject? msg)
    {
        var cmd = msg?["cmd"]?.ToString() ?? "";
        var data = msg?["data"] as JsonObject ?? new JsonObject();
        Received.Enqueue(cmd + " " + data.ToJsonString());
        switch (cmd)
        {
            case "scan":
                // The scan answer carries only ip, device and sku, whereas real lights also report
                // their BLE and Wi-Fi hardware and software versions.
                return new JsonObject { ["cmd"] = "scan", ["data"] = new JsonObject { ["ip"] = Address.ToString(), ["device"] = Id, ["sku"] = Sku } };
            case "devStatus":
                return Status();
            case "turn": On = (int)data["value"]! == 1; return null;
            case "brightness": Brightness = Math.Clamp((int)data["value"]!, 1, 100); return null;
            case "colorwc":
                var k = (int?)data["colorTemInKelvin"] ?? 0;
                if (k > 0) Kelvin = k;
                else { Kelvin = 0; Color = ((int)data["color"]!["r"]!, (int)data["color"]!["g"]!, (int)data["color"]!["b"]!); }
                return null;
        }
        return null;
    }

    JsonObject Status() => new()
    {
        ["cmd"] = "devStatus",
        ["data"] = new JsonObject
        {
            ["onOff"] = On ? 1 : 0, ["brightness"] = Brightness,
            ["color"] = new JsonObject { ["r"] = Color.R, ["g"] = Color.G, ["b"] = Color.B }, ["colorTemInKelvin"] = Kelvin,
        },
    };

    public void Dispose()
    {
        _cts.Cancel();
        _scan.Dispose();
        _cmd.Dispose();
    }
}

public sealed class GoveeCloud : IAsyncDisposable
{
    public const string CloudOnlyId = "11:22:33:44:55:66:77:88";
    public const string CloudOnlySku = "H6199";

    readonly WebApplication _app;
    readonly string _key;
    readonly List<GoveeLight> _lights;
    readonly object _gate = new();
    /// <summary>Device id → instance → value, as control calls left it.</summary>
    readonly Dictionary<string, Dictionary<string, JsonNode?>> _state = new();
    public string BaseUrl { get; private set; } = "";
    /// <summary>"METHOD /path body" of every call, with the time it came.</summary>
    public ConcurrentQueue<(DateTime At, string Call)> Requests { get; } = new();
    /// <summary>The next call is answered 429 with this Retry-After (seconds), once.</summary>
    public int LimitNext { get; set; }

    GoveeCloud(WebApplication app, string key, List<GoveeLight> lights) { _app = app; _key = key; _lights = lights; }

    public static async Task<GoveeCloud> StartAsync(int port, string key, IEnumerable<GoveeLight> lights)
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = b.Build();
        var s = new GoveeCloud(app, key, lights.ToList());
        app.Run(s.Handle);
        await app.StartAsync();
        s.BaseUrl = app.Urls.First().TrimEnd('/');
        return s;
    }

    public IReadOnlyList<JsonObject> Controls(string device) =>
        Requests.Where(r => r.Call.StartsWith("POST /router/api/v1/device/control ")).Select(r => JsonNode.Parse(r.Call[35..])!["payload"]!.AsObject())
            .Where(p => p["device"]?.ToString() == device).ToList();

    async Task Handle(HttpContext ctx)
    {
        var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        var path = ctx.Request.Path.Value ?? "";
        Requests.Enqueue((DateTime.UtcNow, $"{ctx.Request.Method} {path} {body}"));
        JsonObject reply;
        int status = 200;
        lock (_gate)
        {
            if (LimitNext > 0)
            {
                ctx.Response.Headers.RetryAfter = LimitNext.ToString();
                LimitNext = 0;
                (status, reply) = (429, new JsonObject { ["code"] = 429, ["message"] = "Too many requests" });
            }
            else if (ctx.Request.Headers["Govee-API-Key"].ToString() != _key)
                (status, reply) = (401, new JsonObject { ["code"] = 401, ["message"] = "Invalid API Key" });
            else
            {
                var payload = body.Length > 0 ? JsonNode.Parse(body)?["payload"] as JsonObject : null;
                (status, reply) = Route(ctx.Request.Method, path, payload);
            }
        }
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(reply.ToJsonString());
    }

    static JsonObject Cap(string type, string inst, JsonObject? parameters = null) =>
        new() { ["type"] = "devices.capabilities." + type, ["instance"] = inst, ["parameters"] = parameters ?? new JsonObject() };

    static JsonArray Options(params (string Name, JsonNode Value)[] o) =>
        new(o.Select(x => (JsonNode)new JsonObject { ["name"] = x.Name, ["value"] = x.Value }).ToArray());

    JsonArray Capabilities(bool full)
    {
        var caps = new JsonArray(
            Cap("on_off", "powerSwitch"),
            Cap("range", "brightness", new JsonObject { ["unit"] = "unit.percent", ["range"] = new JsonObject { ["min"] = 1, ["max"] = 100, ["precision"] = 1 } }),
            Cap("color_setting", "colorRgb"),
            Cap("color_setting", "colorTemperatureK", new JsonObject { ["range"] = new JsonObject { ["min"] = 2700, ["max"] = 6500 } }));
        if (!full) return caps;
        caps.Add(Cap("segment_color_setting", "segmentedColorRgb", new JsonObject { ["fields"] = new JsonArray(new JsonObject { ["fieldName"] = "segment", ["elementRange"] = new JsonObject { ["min"] = 0, ["max"] = 9 } }) }));
        caps.Add(Cap("segment_color_setting", "segmentedBrightness"));
        caps.Add(Cap("dynamic_scene", "lightScene"));
        caps.Add(Cap("diy_color_setting", "diyScene"));
        caps.Add(Cap("dynamic_scene", "snapshot", new JsonObject { ["options"] = Options(("Evening", 9001)) }));
        caps.Add(Cap("music_setting", "musicMode", new JsonObject { ["fields"] = new JsonArray(new JsonObject { ["fieldName"] = "musicMode", ["options"] = Options(("Energic", 1), ("Rhythm", 2)) }) }));
        caps.Add(Cap("toggle", "gradientToggle"));
        caps.Add(Cap("mode", "nightlightScene", new JsonObject { ["options"] = Options(("Forest", 1), ("Ocean", 2)) }));
        caps.Add(Cap("range", "volume", new JsonObject { ["range"] = new JsonObject { ["min"] = 0, ["max"] = 10, ["precision"] = 1 } }));
        return caps;
    }

    IEnumerable<(string Id, string Sku, string Name, bool Full)> Devices() =>
        _lights.Select((l, i) => (l.Id, l.Sku, "Lamp " + (i + 1), false)).Append((CloudOnlyId, CloudOnlySku, "Strip", true));

    (int, JsonObject) Route(string method, string path, JsonObject? payload)
    {
        if (method == "GET" && path == "/router/api/v1/user/devices")
            return (200, new JsonObject
            {
                ["code"] = 200, ["message"] = "success",
                ["data"] = new JsonArray(Devices().Select(d => (JsonNode)new JsonObject
                {
                    ["sku"] = d.Sku, ["device"] = d.Id, ["deviceName"] = d.Name, ["type"] = "devices.types.light", ["capabilities"] = Capabilities(d.Full),
                }).ToArray()),
            });
        var device = payload?["device"]?.ToString() ?? "";
        var dev = Devices().FirstOrDefault(d => d.Id == device && d.Sku == payload?["sku"]?.ToString());
        if (method != "POST" || dev.Id is null) return (400, new JsonObject { ["code"] = 400, ["msg"] = "devices not exist" });
        if (!_state.TryGetValue(device, out var st))
            _state[device] = st = new() { ["powerSwitch"] = 0, ["brightness"] = 50, ["colorRgb"] = 0xff0000, ["colorTemperatureK"] = 0 };
        JsonObject Payload(JsonArray caps) => new() { ["code"] = 200, ["msg"] = "success", ["payload"] = new JsonObject { ["sku"] = dev.Sku, ["device"] = dev.Id, ["capabilities"] = caps } };
        switch (path)
        {
            case "/router/api/v1/device/control":
            {
                var cap = payload!["capability"]!;
                var type = cap["type"]!.ToString();
                var inst = cap["instance"]!.ToString();
                if (!Capabilities(dev.Full).OfType<JsonObject>().Any(c => c["type"]!.ToString() == type && c["instance"]!.ToString() == inst))
                    return (400, new JsonObject { ["code"] = 400, ["msg"] = $"Unsupported capability {inst}" });
                // A control call only records its value in this dictionary and never changes the
                // GoveeLight, whereas a real cloud command changes the lamp, which then reports
                // the new state when asked for devStatus over LAN.
                st[inst] = cap["value"]?.DeepClone();
                return (200, new JsonObject { ["code"] = 200, ["msg"] = "success", ["capability"] = cap.DeepClone() });
            }
            case "/router/api/v1/device/state":
            {
                var caps = new JsonArray(new JsonObject { ["type"] = "devices.capabilities.online", ["instance"] = "online", ["state"] = new JsonObject { ["value"] = true } });
                foreach (var c in Capabilities(dev.Full).OfType<JsonObject>())
                    if (st.TryGetValue(c["instance"]!.ToString(), out var v))
                        caps.Add(new JsonObject { ["type"] = c["type"]!.ToString(), ["instance"] = c["instance"]!.ToString(), ["state"] = new JsonObject { ["value"] = v?.DeepClone() } });
                return (200, Payload(caps));
            }
            case "/router/api/v1/device/scenes":
            case "/router/api/v1/device/diy-scenes":
            {
                var diy = path.EndsWith("diy-scenes");
                var opts = diy ? Options(("My party", 7001)) : Options(("Sunrise", new JsonObject { ["id"] = 101, ["paramId"] = 201 }), ("Aurora", new JsonObject { ["id"] = 102, ["paramId"] = 202 }));
                return (200, Payload(new JsonArray(Cap(diy ? "diy_color_setting" : "dynamic_scene", diy ? "diyScene" : "lightScene", new JsonObject { ["options"] = opts }))));
            }
        }
        return (404, new JsonObject { ["code"] = 404, ["msg"] = "not found" });
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
