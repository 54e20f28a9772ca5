// Stand-in for a Home Assistant server on the local network, as the homeassistant module talks to it: REST
// (/api/config, /manifest.json, /auth/authorize, /auth/token, /auth/revoke, /api/services/<domain>/<service>,
// /api/camera_proxy/<id>, /api/media_player_proxy/<id>) and the /api/websocket protocol (auth, get_config,
// get_states, subscribe_events, the area/device/entity registries, history/history_during_period, call_service).
// A handful of entities live in memory; a service call changes them and sends state_changed to every subscriber,
// and the change is kept in their history. Sign-in: a long-lived token given at start, or the authorization-code
// flow (the authorize page approves at once, as a signed-in person would) with refresh and revoke.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Stubs.HomeAssistant;

public sealed class HomeAssistantStandIn : IAsyncDisposable
{
    public const string Version = "2025.1.0";
    public const string LocationName = "Stub Home";

    readonly WebApplication _app;
    readonly object _gate = new();
    readonly Dictionary<string, JsonObject> _states = new();
    readonly Dictionary<string, List<(DateTimeOffset At, string State)>> _history = new();
    readonly HashSet<string> _access = new();
    readonly Dictionary<string, string> _refresh = new();          // refresh token -> its access token
    readonly Dictionary<string, string> _codes = new();            // code -> client_id
    readonly List<(WebSocket Ws, int Id, SemaphoreSlim Lock)> _subscribers = new();

    public string BaseUrl { get; private set; } = "";
    public string LongLivedToken { get; }
    /// <summary>"METHOD /path" of REST calls and "ws <type>" of socket commands, in order.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();
    /// <summary>The body of every REST service call, in order.</summary>
    public ConcurrentQueue<JsonObject> ServiceCalls { get; } = new();
    /// <summary>Every call_service command on the socket, as sent.</summary>
    public ConcurrentQueue<JsonObject> SocketCalls { get; } = new();

    HomeAssistantStandIn(WebApplication app, string token)
    {
        _app = app;
        LongLivedToken = token;
        lock (_gate) _access.Add(token);
    }

    public static async Task<HomeAssistantStandIn> StartAsync(int port = 0, string token = "stub-long-lived-token")
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.UseUrls($"http://127.0.0.1:{port}");
        // Open sockets are cut after a second rather than holding up a stop.
        b.WebHost.UseShutdownTimeout(TimeSpan.FromSeconds(1));
        var app = b.Build();
        var s = new HomeAssistantStandIn(app, token);
        s.Seed();
        app.UseWebSockets();
        app.Run(s.Handle);
        await app.StartAsync();
        s.BaseUrl = app.Urls.First().TrimEnd('/');
        return s;
    }

    void Seed()
    {
        Add("light.kitchen", "off", new() { ["friendly_name"] = "Kitchen light", ["brightness"] = null, ["supported_color_modes"] = new JsonArray("brightness") });
        Add("switch.fan", "on", new() { ["friendly_name"] = "Fan" });
        Add("lock.front_door", "locked", new() { ["friendly_name"] = "Front door" });
        Add("cover.garage_door", "closed", new() { ["friendly_name"] = "Garage door", ["device_class"] = "garage", ["current_position"] = 0 });
        Add("sensor.temperature", "21.5", new() { ["friendly_name"] = "Temperature", ["unit_of_measurement"] = "°C", ["device_class"] = "temperature" });
        Add("climate.living_room", "heat", new() { ["friendly_name"] = "Living room", ["temperature"] = 20.0, ["current_temperature"] = 19.5, ["hvac_modes"] = new JsonArray("off", "heat") });
        Add("camera.driveway", "idle", new() { ["friendly_name"] = "Driveway", ["entity_picture"] = "/api/camera_proxy/camera.driveway" });
        Add("media_player.tv", "playing", new() { ["friendly_name"] = "TV", ["media_title"] = "News", ["entity_picture"] = "/api/media_player_proxy/media_player.tv" });
        Add("scene.evening", "unknown", new() { ["friendly_name"] = "Evening" });
        var now = DateTimeOffset.UtcNow;
        _history["sensor.temperature"] = [(now.AddHours(-3), "20.5"), (now.AddHours(-2), "21.0"), (now.AddHours(-1), "21.5")];
    }

    void Add(string id, string state, JsonObject attrs)
    {
        var at = DateTimeOffset.UtcNow.ToString("o");
        _states[id] = new JsonObject { ["entity_id"] = id, ["state"] = state, ["attributes"] = attrs, ["last_changed"] = at, ["last_updated"] = at };
    }

    public JsonObject? State(string id) { lock (_gate) return _states.TryGetValue(id, out var s) ? (JsonObject)s.DeepClone() : null; }

    /// <summary>Sets an entity's state from outside, as a device would, and tells the subscribers.</summary>
    public Task SetStateAsync(string id, string state)
    {
        JsonObject ev;
        lock (_gate) ev = Change(id, s => s["state"] = state)!;
        return Publish(ev);
    }

    async Task Handle(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "";
        if (path == "/api/websocket" && ctx.WebSockets.IsWebSocketRequest)
        {
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await Socket(ws);
            return;
        }
        Requests.Enqueue(ctx.Request.Method + " " + path);
        switch (path)
        {
            case "/manifest.json":
                await Json(ctx, 200, new JsonObject { ["name"] = "Home Assistant", ["short_name"] = "Home Assistant", ["start_url"] = "/?homescreen=1" });
                return;
            case "/auth/authorize":
            {
                // The person is taken to be signed in already and to approve: back to the app with a code.
                var redirect = ctx.Request.Query["redirect_uri"].ToString();
                var client = ctx.Request.Query["client_id"].ToString();
                if (!redirect.StartsWith("http://127.0.0.1:") || !redirect.StartsWith(client.TrimEnd('/')))
                { ctx.Response.StatusCode = 400; await ctx.Response.WriteAsync("Invalid redirect URI"); return; }
                var code = Token();
                lock (_gate) _codes[code] = client;
                ctx.Response.Redirect(redirect + "?code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(ctx.Request.Query["state"].ToString()));
                return;
            }
            case "/auth/token" when ctx.Request.Method == "POST":
            {
                var f = await ctx.Request.ReadFormAsync();
                string? access = null, refresh = null;
                lock (_gate)
                {
                    if (f["grant_type"] == "authorization_code" && _codes.Remove(f["code"].ToString(), out var client) && client == f["client_id"])
                    {
                        access = Token(); refresh = Token();
                        _access.Add(access); _refresh[refresh] = access;
                    }
                    else if (f["grant_type"] == "refresh_token" && _refresh.TryGetValue(f["refresh_token"].ToString(), out var old))
                    {
                        _access.Remove(old);
                        access = Token();
                        _access.Add(access); _refresh[f["refresh_token"].ToString()] = access;
                    }
                }
                if (access is null) { await Json(ctx, 400, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Invalid code or refresh token" }); return; }
                var body = new JsonObject { ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = 1800 };
                if (refresh is not null) body["refresh_token"] = refresh;
                await Json(ctx, 200, body);
                return;
            }
            case "/auth/revoke" when ctx.Request.Method == "POST":
            {
                var f = await ctx.Request.ReadFormAsync();
                lock (_gate)
                    if (_refresh.Remove(f["token"].ToString(), out var access)) _access.Remove(access);
                    else if (f["token"].ToString() != LongLivedToken) _access.Remove(f["token"].ToString());
                ctx.Response.StatusCode = 200;
                return;
            }
        }

        if (!Authorized(ctx.Request.Headers.Authorization.ToString())) { await Json(ctx, 401, new JsonObject { ["message"] = "401: Unauthorized" }); return; }

        if (path == "/api/config") { await Json(ctx, 200, Config()); return; }
        if (path.StartsWith("/api/camera_proxy/") || path.StartsWith("/api/media_player_proxy/"))
        {
            var id = path[(path.LastIndexOf('/') + 1)..];
            if (State(id) is null) { ctx.Response.StatusCode = 404; return; }
            ctx.Response.ContentType = "image/jpeg";
            await ctx.Response.Body.WriteAsync(Picture(id));
            return;
        }
        if (path.StartsWith("/api/services/") && ctx.Request.Method == "POST")
        {
            var parts = path["/api/services/".Length..].Split('/');
            JsonObject data;
            try { data = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? new JsonObject(); }
            catch { await Json(ctx, 400, new JsonObject { ["message"] = "Invalid JSON specified." }); return; }
            ServiceCalls.Enqueue((JsonObject)data.DeepClone());
            var ids = data["entity_id"] switch
            {
                JsonArray a => a.Select(x => x?.ToString() ?? "").ToList(),
                JsonValue v => [v.ToString()],
                _ => new List<string>(),
            };
            data.Remove("entity_id");
            var (err, events) = Call(parts.Length == 2 ? parts[0] : "", parts.Length == 2 ? parts[1] : "", ids, data);
            if (err is not null) { await Json(ctx, 400, new JsonObject { ["message"] = err }); return; }
            foreach (var ev in events) await Publish(ev);
            var changed = new JsonArray(events.Select(e => e["data"]!["new_state"]!.DeepClone()).ToArray());
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(changed.ToJsonString());
            return;
        }
        await Json(ctx, 404, new JsonObject { ["message"] = "Not found" });
    }

    bool Authorized(string header)
    {
        var token = header.StartsWith("Bearer ") ? header[7..] : "";
        lock (_gate) return _access.Contains(token);
    }

    /// <summary>
    /// A short fixed config. The real /api/config and get_config also carry fields such as
    /// latitude, longitude and elevation, and list every loaded component rather than these three.
    /// </summary>
    static JsonObject Config() => new()
    {
        ["location_name"] = LocationName, ["version"] = Version, ["time_zone"] = "UTC",
        ["unit_system"] = new JsonObject { ["temperature"] = "°C" }, ["components"] = new JsonArray("light", "switch", "lock"),
    };

    int _frame;

    /// <summary>A small picture, different for each entity and each frame.</summary>
    byte[] Picture(string id)
    {
        var tag = Encoding.ASCII.GetBytes(id + "#" + Interlocked.Increment(ref _frame));
        // Unlike the real proxies, which send the camera's snapshot or the player's artwork, these
        // bytes hold no picture, only the id and a running frame number inside a few fixed header
        // bytes.
        return [0xFF, 0xD8, 0xFF, 0xE0, 0, (byte)(tag.Length + 2), .. tag, 0xFF, 0xD9];
    }

    // ---- services ----------------------------------------------------------

    /// <summary>Applies a service to its entities; an error text when Home Assistant would refuse it.</summary>
    (string? Error, List<JsonObject> Events) Call(string domain, string service, List<string> ids, JsonObject data)
    {
        var events = new List<JsonObject>();
        lock (_gate)
        {
            Action<JsonObject>? apply = (domain, service) switch
            {
                (_, "turn_on") when domain is "light" or "switch" or "fan" or "input_boolean" or "siren" => s =>
                {
                    s["state"] = "on";
                    if (domain == "light" && data["brightness_pct"] is JsonValue bp && bp.TryGetValue<double>(out var pct))
                        s["attributes"]!["brightness"] = (int)Math.Round(pct * 255 / 100);
                    else if (domain == "light") s["attributes"]!["brightness"] = 255;
                },
                (_, "turn_off") when domain is "light" or "switch" or "fan" or "input_boolean" or "siren" => s =>
                {
                    s["state"] = "off";
                    if (domain == "light") s["attributes"]!["brightness"] = null;
                },
                (_, "toggle") when domain is "light" or "switch" or "fan" or "input_boolean" or "siren" => s =>
                    s["state"] = s["state"]?.ToString() == "on" ? "off" : "on",
                ("lock", "lock") => s => s["state"] = "locked",
                ("lock", "unlock") or ("lock", "open") => s => s["state"] = "unlocked",
                ("cover", "open_cover") => s => { s["state"] = "open"; s["attributes"]!["current_position"] = 100; },
                ("cover", "close_cover") => s => { s["state"] = "closed"; s["attributes"]!["current_position"] = 0; },
                ("cover", "set_cover_position") => s =>
                {
                    var p = data["position"] is JsonValue pv && pv.TryGetValue<int>(out var pos) ? Math.Clamp(pos, 0, 100) : 0;
                    s["attributes"]!["current_position"] = p; s["state"] = p > 0 ? "open" : "closed";
                },
                ("climate", "set_temperature") => s => { if (data["temperature"] is JsonValue t) s["attributes"]!["temperature"] = t.DeepClone(); },
                ("climate", "set_hvac_mode") => s => s["state"] = data["hvac_mode"]?.ToString() ?? s["state"]!.ToString(),
                ("media_player", "media_play_pause") => s => s["state"] = s["state"]?.ToString() == "playing" ? "paused" : "playing",
                ("media_player", "media_pause") => s => s["state"] = "paused",
                ("media_player", "media_play") => s => s["state"] = "playing",
                ("scene", "turn_on") => s => s["attributes"]!["last_activated"] = DateTimeOffset.UtcNow.ToString("o"),
                _ => null,
            };
            if (apply is null) return ($"Service {domain}.{service} not found.", events);
            foreach (var id in ids)
            {
                if (!id.StartsWith(domain + ".")) continue;
                if (Change(id, apply) is { } ev) events.Add(ev);
            }
        }
        return (null, events);
    }

    /// <summary>Changes one entity under the lock and returns its state_changed event.</summary>
    JsonObject? Change(string id, Action<JsonObject> apply)
    {
        if (!_states.TryGetValue(id, out var cur)) return null;
        var old = (JsonObject)cur.DeepClone();
        var s = (JsonObject)cur.DeepClone();
        apply(s);
        var at = DateTimeOffset.UtcNow;
        s["last_updated"] = at.ToString("o");
        if (s["state"]?.ToString() != old["state"]?.ToString())
        {
            s["last_changed"] = at.ToString("o");
            if (!_history.TryGetValue(id, out var h)) _history[id] = h = [];
            h.Add((at, s["state"]!.ToString()));
        }
        _states[id] = s;
        return new JsonObject
        {
            ["event_type"] = "state_changed", ["time_fired"] = at.ToString("o"), ["origin"] = "LOCAL",
            ["data"] = new JsonObject { ["entity_id"] = id, ["old_state"] = old, ["new_state"] = s.DeepClone() },
        };
    }

    async Task Publish(JsonObject ev)
    {
        List<(WebSocket Ws, int Id, SemaphoreSlim Lock)> subs;
        lock (_gate) subs = _subscribers.ToList();
        foreach (var (ws, id, l) in subs)
            await Send(ws, l, new JsonObject { ["id"] = id, ["type"] = "event", ["event"] = ev.DeepClone() });
    }

    // ---- the websocket -----------------------------------------------------

    async Task Socket(WebSocket ws)
    {
        var l = new SemaphoreSlim(1, 1);
        try
        {
            await Send(ws, l, new JsonObject { ["type"] = "auth_required", ["ha_version"] = Version });
            var auth = await Read(ws);
            if (auth?["type"]?.ToString() != "auth" || !Authorized("Bearer " + auth["access_token"]))
            {
                Requests.Enqueue("ws auth_invalid");
                await Send(ws, l, new JsonObject { ["type"] = "auth_invalid", ["message"] = "Invalid access token or password" });
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                return;
            }
            await Send(ws, l, new JsonObject { ["type"] = "auth_ok", ["ha_version"] = Version });
            while (await Read(ws) is { } m)
            {
                var type = m["type"]?.ToString() ?? "";
                // The real server rejects an id that is not higher than the last one on the
                // connection. Here any id is taken, and a missing or non-integer id becomes 0.
                var id = m["id"] is JsonValue iv && iv.TryGetValue<int>(out var n) ? n : 0;
                Requests.Enqueue("ws " + type);
                JsonNode? result = null;
                string? error = null;
                List<JsonObject> events = [];
                lock (_gate)
                {
                    switch (type)
                    {
                        case "get_config": result = Config(); break;
                        case "get_states": result = new JsonArray(_states.Values.Select(s => s.DeepClone()).ToArray()); break;
                        // The real command limits the subscription to the event_type it is given.
                        // Here every subscriber gets every state_changed event, whatever it asked
                        // for.
                        case "subscribe_events": _subscribers.Add((ws, id, l)); break;
                        case "config/area_registry/list":
                            result = new JsonArray(
                                new JsonObject { ["area_id"] = "kitchen", ["name"] = "Kitchen" },
                                new JsonObject { ["area_id"] = "living_room", ["name"] = "Living room" });
                            break;
                        case "config/device_registry/list":
                            result = new JsonArray(new JsonObject { ["id"] = "dev_thermostat", ["name"] = "Thermostat", ["area_id"] = "living_room" });
                            break;
                        case "config/entity_registry/list":
                            result = new JsonArray(
                                new JsonObject { ["entity_id"] = "light.kitchen", ["area_id"] = "kitchen", ["device_id"] = null },
                                new JsonObject { ["entity_id"] = "climate.living_room", ["area_id"] = null, ["device_id"] = "dev_thermostat" },
                                new JsonObject { ["entity_id"] = "sensor.temperature", ["area_id"] = null, ["device_id"] = "dev_thermostat" });
                            break;
                        case "history/history_during_period":
                        {
                            // The real history command also takes end_time and other options. Here
                            // only start_time is read, and every kept change from then on is sent.
                            var since = DateTimeOffset.TryParse(m["start_time"]?.ToString(), out var st) ? st : DateTimeOffset.UtcNow.AddDays(-1);
                            var r = new JsonObject();
                            foreach (var e in (m["entity_ids"] as JsonArray ?? []).Select(x => x?.ToString() ?? ""))
                                if (_history.TryGetValue(e, out var h))
                                    r[e] = new JsonArray(h.Where(p => p.At >= since).Select(p => (JsonNode?)new JsonObject
                                        { ["s"] = p.State, ["lu"] = p.At.ToUnixTimeMilliseconds() / 1000.0 }).ToArray());
                            result = r;
                            break;
                        }
                        case "call_service":
                            break;
                        // Commands the real server answers, such as ping or unsubscribe_events,
                        // end here as unknown.
                        default:
                            error = "Unknown command.";
                            break;
                    }
                }
                if (type == "call_service")
                {
                    SocketCalls.Enqueue((JsonObject)m.DeepClone());
                    var ids = m["target"]?["entity_id"] switch
                    {
                        JsonArray a => a.Select(x => x?.ToString() ?? "").ToList(),
                        JsonValue v => [v.ToString()],
                        _ => new List<string>(),
                    };
                    (error, events) = Call(m["domain"]?.ToString() ?? "", m["service"]?.ToString() ?? "", ids, m["service_data"] as JsonObject ?? new JsonObject());
                    if (error is null) result = new JsonObject { ["context"] = new JsonObject { ["id"] = Token() } };
                }
                await Send(ws, l, error is null
                    ? new JsonObject { ["id"] = id, ["type"] = "result", ["success"] = true, ["result"] = result }
                    : new JsonObject { ["id"] = id, ["type"] = "result", ["success"] = false, ["error"] = new JsonObject { ["code"] = type == "call_service" ? "service_validation_error" : "unknown_command", ["message"] = error } });
                foreach (var ev in events) await Publish(ev);
            }
        }
        catch (WebSocketException) { }
        finally { lock (_gate) _subscribers.RemoveAll(s => s.Ws == ws); }
    }

    static async Task<JsonObject?> Read(WebSocket ws)
    {
        var buf = new byte[16384];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
            if (r.EndOfMessage) break;
        }
        try { return JsonNode.Parse(ms.ToArray()) as JsonObject; } catch { return new JsonObject(); }
    }

    static async Task Send(WebSocket ws, SemaphoreSlim l, JsonObject m)
    {
        await l.WaitAsync();
        try { if (ws.State == WebSocketState.Open) await ws.SendAsync(Encoding.UTF8.GetBytes(m.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch { }
        finally { l.Release(); }
    }

    static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    static async Task Json(HttpContext ctx, int status, JsonObject body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(body.ToJsonString());
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
