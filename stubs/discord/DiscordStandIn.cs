// Stand-in for the Discord desktop app's local RPC, reached over its IPC pipe (discord-ipc-0, which .NET on
// Linux maps to the Unix socket $TMPDIR/CoreFxPipe_discord-ipc-0), and for Discord's OAuth2 token endpoint
// (POST /api/oauth2/token on 127.0.0.1). One signed-in user, one guild with voice and text channels, voice
// settings, per-user volumes and event subscriptions are kept in memory, so a SET shows in the next GET and
// in the events sent to subscribers. Only the commands Deckord Helper sends are served.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Discord;

public sealed class DiscordStandIn : IAsyncDisposable
{
    public const string MeId = "110000000000000001";
    public const string GuildId = "900000000000000001";
    public const string GeneralId = "700000000000000001";
    public const string GamingId = "700000000000000002";
    public const string TextId = "700000000000000003";

    static readonly string[] AllScopes =
        { "rpc", "identify", "rpc.voice.read", "rpc.voice.write", "rpc.video.write", "rpc.screenshare.write" };

    readonly object _gate = new();
    readonly List<Conn> _conns = new();
    readonly List<JsonObject> _received = new();
    Socket? _listener;
    HttpListener? _http;
    int _next;

    // --- what Discord holds ---------------------------------------------------------------------------------
    readonly Dictionary<string, JsonObject> _users = new();
    readonly Dictionary<string, (string Name, int Type)> _channels = new()
    {
        [GeneralId] = ("General", 2),
        [GamingId] = ("Gaming", 2),
        [TextId] = ("chat", 0),
    };
    /// <summary>Voice channel id to the user ids in it, in join order.</summary>
    readonly Dictionary<string, List<string>> _voice = new() { [GeneralId] = new(), [GamingId] = new() };
    readonly Dictionary<string, (bool SelfMute, bool SelfDeaf)> _selfStates = new();
    /// <summary>This user's own settings for other users: volume (0-200) and local mute.</summary>
    readonly Dictionary<string, (double Volume, bool Mute)> _userSettings = new();
    JsonObject _settings;
    readonly Dictionary<string, (string ClientId, string[] Scopes)> _tokens = new();
    readonly Dictionary<string, (string ClientId, string[] Scopes)> _refresh = new();
    readonly Dictionary<string, (string ClientId, string[] Scopes)> _codes = new();

    public string SocketPath { get; }
    public int HttpPort { get; }
    public string BaseUrl => $"http://127.0.0.1:{HttpPort}";

    /// <summary>The registered application. The handshake and AUTHORIZE must name it; the token exchange must prove it.</summary>
    public string ClientId { get; set; } = "123456789012345678";
    public string ClientSecret { get; set; } = "stand-in-secret";
    /// <summary>The scopes this application may be granted; AUTHORIZE for any other fails with an invalid-scope error.</summary>
    public HashSet<string> GrantableScopes { get; } = new(AllScopes);

    public bool Camera { get; private set; }
    public bool Streaming { get; private set; }
    public string? SelectedTextChannel { get; private set; }

    public DiscordStandIn(string socketPath, int httpPort)
    {
        SocketPath = socketPath;
        HttpPort = httpPort;
        AddUser(MeId, "tester");
        _settings = new JsonObject
        {
            ["input"] = new JsonObject
            {
                ["device_id"] = "default",
                ["volume"] = 100,
                ["available_devices"] = new JsonArray(Device("default", "Default"), Device("mic-usb", "USB Microphone")),
            },
            ["output"] = new JsonObject
            {
                ["device_id"] = "default",
                ["volume"] = 100,
                ["available_devices"] = new JsonArray(Device("default", "Default"), Device("headphones", "Headphones")),
            },
            ["mode"] = new JsonObject { ["type"] = "VOICE_ACTIVITY", ["auto_threshold"] = true, ["threshold"] = -60, ["delay"] = 20 },
            ["automatic_gain_control"] = true,
            ["echo_cancellation"] = true,
            ["noise_suppression"] = true,
            ["qos"] = false,
            ["silence_warning"] = true,
            ["deaf"] = false,
            ["mute"] = false,
        };
    }

    /// <summary>Where .NET on Linux puts the pipe named discord-ipc-0.</summary>
    public static string DefaultSocketPath() => Path.Combine(Path.GetTempPath(), "CoreFxPipe_discord-ipc-0");

    static JsonObject Device(string id, string name) => new() { ["id"] = id, ["name"] = name };

    // --- control, for a test or a person driving the stand-in --------------------------------------------------

    public void Start()
    {
        if (_listener == null)
        {
            if (File.Exists(SocketPath)) File.Delete(SocketPath);
            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
            listener.Listen(8);
            _listener = listener;
            _ = AcceptLoop(listener);
        }
        if (_http == null && HttpPort > 0)
        {
            _http = new HttpListener();
            _http.Prefixes.Add($"http://127.0.0.1:{HttpPort}/");
            _http.Start();
            _ = HttpLoop(_http);
        }
    }

    /// <summary>Discord quits: the pipe goes away with every connection on it. Start brings it back.</summary>
    public void StopPipe()
    {
        var listener = _listener;
        _listener = null;
        try { listener?.Dispose(); } catch { }
        try { File.Delete(SocketPath); } catch { }
        Conn[] conns;
        lock (_gate) { conns = _conns.ToArray(); _conns.Clear(); }
        foreach (var c in conns) c.Close();
    }

    public async ValueTask DisposeAsync()
    {
        StopPipe();
        try { _http?.Close(); } catch { }
        _http = null;
        await Task.CompletedTask;
    }

    /// <summary>An access token issued earlier to the registered application, as a helper would have cached it.</summary>
    public void AddToken(string accessToken, params string[] scopes)
    {
        lock (_gate) _tokens[accessToken] = (ClientId, scopes.Length == 0 ? AllScopes : scopes);
    }

    public void AddRefreshToken(string refreshToken, params string[] scopes)
    {
        lock (_gate) _refresh[refreshToken] = (ClientId, scopes.Length == 0 ? AllScopes : scopes);
    }

    /// <summary>Another user joins a voice channel; subscribers of that channel see VOICE_STATE_CREATE.</summary>
    public void Join(string userId, string username, string channelId)
    {
        lock (_gate) AddUser(userId, username);
        MoveTo(userId, channelId);
    }

    public void Leave(string userId) => MoveTo(userId, null);

    public void Speak(string userId, bool speaking)
    {
        var channel = ChannelOf(userId);
        if (channel == null) return;
        Dispatch(speaking ? "SPEAKING_START" : "SPEAKING_STOP",
            new JsonObject { ["user_id"] = userId, ["channel_id"] = channel }, channel);
    }

    /// <summary>Any other event, to the connections subscribed to it (scope: the channel or guild id it was subscribed with).</summary>
    public void Push(string evt, JsonObject data, string scope = "") => Dispatch(evt, data, scope);

    public string? ChannelOf(string userId)
    {
        lock (_gate) return _voice.FirstOrDefault(kv => kv.Value.Contains(userId)).Key;
    }

    public JsonObject VoiceSettings()
    {
        lock (_gate) return (JsonObject)_settings.DeepClone();
    }

    public (double Volume, bool Mute) UserSettings(string userId)
    {
        lock (_gate) return _userSettings.TryGetValue(userId, out var s) ? s : (100, false);
    }

    /// <summary>Every frame received, oldest first, as {op, ...payload}.</summary>
    public List<JsonObject> Received()
    {
        lock (_gate) return _received.Select(f => (JsonObject)f.DeepClone()).ToList();
    }

    public async Task<JsonObject> WaitForAsync(Func<JsonObject, bool> match, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            var hit = Received().FirstOrDefault(match);
            if (hit != null) return hit;
            if (DateTime.UtcNow > until) throw new TimeoutException("The Discord stand-in received no such frame");
            await Task.Delay(50);
        }
    }

    // --- the pipe --------------------------------------------------------------------------------------------

    sealed class Conn
    {
        public required Socket Socket { get; init; }
        public readonly object SendLock = new();
        public string? ClientId;
        public string[]? Scopes;
        public readonly HashSet<string> Subs = new();

        public void Send(int op, JsonObject payload)
        {
            var body = Encoding.UTF8.GetBytes(payload.ToJsonString());
            var frame = new byte[8 + body.Length];
            BitConverter.GetBytes(op).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            lock (SendLock)
            {
                try { Socket.Send(frame); } catch { }
            }
        }

        public void Close()
        {
            try { Socket.Shutdown(SocketShutdown.Both); } catch { }
            try { Socket.Dispose(); } catch { }
        }
    }

    async Task AcceptLoop(Socket listener)
    {
        while (true)
        {
            Socket socket;
            try { socket = await listener.AcceptAsync(); }
            catch { return; }
            var conn = new Conn { Socket = socket };
            lock (_gate) _conns.Add(conn);
            _ = Task.Run(() => ReadLoop(conn));
        }
    }

    void ReadLoop(Conn conn)
    {
        try
        {
            var header = new byte[8];
            while (ReadExactly(conn.Socket, header))
            {
                var op = BitConverter.ToInt32(header, 0);
                var length = BitConverter.ToInt32(header, 4);
                if (length < 0 || length > 1024 * 1024) break;
                var body = new byte[length];
                if (!ReadExactly(conn.Socket, body)) break;
                var text = Encoding.UTF8.GetString(body);
                JsonObject payload;
                try { payload = JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
                catch { payload = new JsonObject { ["raw"] = text }; }
                var record = (JsonObject)payload.DeepClone();
                record["op"] = op;

                // Recorded once handled, so a test that sees a frame also sees what it did.
                switch (op)
                {
                    case 0: Handshake(conn, payload); break;
                    case 1: Command(conn, payload); break;
                    case 3: conn.Send(4, payload); break;
                }
                lock (_gate) _received.Add(record);
                if (op == 2) return;
            }
        }
        catch
        {
        }
        finally
        {
            lock (_gate) _conns.Remove(conn);
            conn.Close();
        }
    }

    static bool ReadExactly(Socket socket, byte[] buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = socket.Receive(buffer, read, buffer.Length - read, SocketFlags.None);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    void Handshake(Conn conn, JsonObject payload)
    {
        var clientId = payload["client_id"]?.ToString() ?? "";
        if (clientId != ClientId)
        {
            conn.Send(2, new JsonObject { ["code"] = 4000, ["message"] = "Invalid Client ID" });
            conn.Close();
            return;
        }
        conn.ClientId = clientId;
        JsonObject me;
        lock (_gate) me = (JsonObject)_users[MeId].DeepClone();
        conn.Send(1, new JsonObject
        {
            ["cmd"] = "DISPATCH",
            ["evt"] = "READY",
            ["data"] = new JsonObject
            {
                ["v"] = 1,
                ["config"] = new JsonObject { ["api_endpoint"] = BaseUrl + "/api", ["environment"] = "stand-in" },
                ["user"] = me,
            },
            ["nonce"] = null,
        });
    }

    sealed class RpcError(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    void Command(Conn conn, JsonObject payload)
    {
        var cmd = payload["cmd"]?.ToString() ?? "";
        var nonce = payload["nonce"]?.ToString();
        var args = payload["args"] as JsonObject ?? new JsonObject();
        var after = new List<Action>();
        JsonNode? data;
        try
        {
            if (conn.ClientId == null) throw new RpcError(4006, "Not authenticated or invalid scope");
            data = cmd switch
            {
                "AUTHORIZE" => Authorize(args),
                "AUTHENTICATE" => Authenticate(conn, args),
                _ => Authorized(conn, cmd, args, payload, after),
            };
        }
        catch (RpcError e)
        {
            conn.Send(1, new JsonObject
            {
                ["cmd"] = cmd,
                ["evt"] = "ERROR",
                ["data"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message },
                ["nonce"] = nonce,
            });
            return;
        }
        conn.Send(1, new JsonObject { ["cmd"] = cmd, ["data"] = data, ["evt"] = null, ["nonce"] = nonce });
        // Events caused by a command follow its reply, as they do from Discord.
        foreach (var a in after) a();
    }

    JsonNode? Authorize(JsonObject args)
    {
        if (args["client_id"]?.ToString() != ClientId) throw new RpcError(4007, "Invalid client id");
        var scopes = (args["scopes"] as JsonArray)?.Select(s => s?.ToString() ?? "").ToArray() ?? Array.Empty<string>();
        var bad = scopes.FirstOrDefault(s => !GrantableScopes.Contains(s));
        if (scopes.Length == 0 || bad != null) throw new RpcError(5000, $"OAuth2 Error: invalid_scope: {bad ?? "none"}");
        // The code is issued at once, whereas Discord shows the signed-in user a consent prompt
        // and replies only after they accept, or with an error if they decline.
        var code = "code-" + Interlocked.Increment(ref _next);
        lock (_gate) _codes[code] = (ClientId, scopes);
        return new JsonObject { ["code"] = code };
    }

    JsonNode? Authenticate(Conn conn, JsonObject args)
    {
        var token = args["access_token"]?.ToString() ?? "";
        (string ClientId, string[] Scopes) grant;
        JsonObject me;
        lock (_gate)
        {
            if (!_tokens.TryGetValue(token, out grant)) throw new RpcError(4009, "Invalid access token");
            me = (JsonObject)_users[MeId].DeepClone();
        }
        if (grant.ClientId != conn.ClientId) throw new RpcError(4009, "Access token does not match the client id of this connection");
        conn.Scopes = grant.Scopes;
        return new JsonObject
        {
            ["application"] = new JsonObject { ["id"] = grant.ClientId, ["name"] = "Deckord" },
            ["expires"] = DateTime.UtcNow.AddDays(7).ToString("o"),
            ["user"] = me,
            ["scopes"] = new JsonArray(grant.Scopes.Select(s => (JsonNode)s).ToArray()),
        };
    }

    void Need(Conn conn, string scope)
    {
        if (conn.Scopes == null || !conn.Scopes.Contains(scope))
            throw new RpcError(4006, "Not authenticated or invalid scope");
    }

    JsonNode? Authorized(Conn conn, string cmd, JsonObject args, JsonObject payload, List<Action> after)
    {
        if (conn.Scopes == null) throw new RpcError(4006, "Not authenticated or invalid scope");
        switch (cmd)
        {
            case "SUBSCRIBE":
            case "UNSUBSCRIBE":
            {
                // Any event name is accepted and stored here, whereas Discord answers a
                // subscription to an event it does not know with error 4004.
                var evt = payload["evt"]?.ToString() ?? "";
                var key = evt + "|" + Scope(args);
                lock (conn.Subs)
                    if (cmd == "SUBSCRIBE") conn.Subs.Add(key); else conn.Subs.Remove(key);
                return new JsonObject { ["evt"] = evt };
            }
            case "GET_VOICE_SETTINGS":
                Need(conn, "rpc.voice.read");
                return VoiceSettings();
            case "SET_VOICE_SETTINGS":
                Need(conn, "rpc.voice.write");
                return SetVoiceSettings(args, after);
            case "GET_SELECTED_VOICE_CHANNEL":
                Need(conn, "rpc.voice.read");
                lock (_gate) return ChannelOf(MeId) is { } mine ? ChannelJson(mine) : null;
            case "SELECT_VOICE_CHANNEL":
            {
                Need(conn, "rpc.voice.write");
                // The force and timeout arguments are ignored and the user is always moved,
                // whereas Discord refuses to move a user who is already in another voice channel
                // unless force is true, and answers with error 5003.
                var id = args["channel_id"]?.ToString();
                if (id != null)
                    lock (_gate)
                        if (!_voice.ContainsKey(id)) throw new RpcError(4005, "Invalid channel id: " + id);
                after.Add(() => MoveTo(MeId, id));
                if (id == null) return null;
                lock (_gate)
                {
                    var channel = ChannelJson(id);
                    if (!_voice[id].Contains(MeId)) ((JsonArray)channel["voice_states"]!).Add(VoiceStateJson(MeId));
                    return channel;
                }
            }
            case "SELECT_TEXT_CHANNEL":
            {
                var id = args["channel_id"]?.ToString();
                lock (_gate)
                {
                    if (id != null && !_channels.ContainsKey(id)) throw new RpcError(4005, "Invalid channel id: " + id);
                    SelectedTextChannel = id;
                    return id == null ? null : ChannelJson(id);
                }
            }
            case "SET_USER_VOICE_SETTINGS":
            {
                Need(conn, "rpc.voice.write");
                var userId = args["user_id"]?.ToString() ?? "";
                (double Volume, bool Mute) s;
                lock (_gate)
                {
                    if (!_users.ContainsKey(userId)) throw new RpcError(4010, "Invalid user id: " + userId);
                    s = _userSettings.TryGetValue(userId, out var old) ? old : (100, false);
                    // A pan argument is ignored and the reply always gives 1.0 for both sides,
                    // whereas Discord accepts a left and right pan and stores it with the volume
                    // and mute.
                    if (args["volume"] is JsonValue v && v.TryGetValue<double>(out var vol)) s.Volume = Math.Clamp(vol, 0, 200);
                    if (args["mute"] is JsonValue m && m.TryGetValue<bool>(out var mute)) s.Mute = mute;
                    _userSettings[userId] = s;
                }
                after.Add(() => VoiceStateChanged(userId));
                return new JsonObject { ["user_id"] = userId, ["volume"] = s.Volume, ["mute"] = s.Mute, ["pan"] = new JsonObject { ["left"] = 1.0, ["right"] = 1.0 } };
            }
            case "TOGGLE_VIDEO":
                Need(conn, "rpc.video.write");
                Camera = !Camera;
                after.Add(() => Dispatch("VIDEO_STATE_UPDATE", new JsonObject { ["active"] = Camera }, ""));
                return null;
            case "TOGGLE_SCREENSHARE":
                Need(conn, "rpc.screenshare.write");
                Streaming = !Streaming;
                after.Add(() => Dispatch("SCREENSHARE_STATE_UPDATE", new JsonObject
                {
                    ["active"] = Streaming,
                    ["application"] = Streaming ? new JsonObject { ["name"] = "Entire screen" } : null,
                }, ""));
                return null;
            case "GET_GUILDS":
                return new JsonObject { ["guilds"] = new JsonArray(new JsonObject { ["id"] = GuildId, ["name"] = "Stand-in Guild", ["icon_url"] = null }) };
            case "GET_GUILD":
                if (args["guild_id"]?.ToString() != GuildId) throw new RpcError(4003, "Invalid guild id");
                return new JsonObject { ["id"] = GuildId, ["name"] = "Stand-in Guild", ["icon_url"] = null, ["members"] = new JsonArray() };
            case "GET_CHANNELS":
                if (args["guild_id"]?.ToString() != GuildId) throw new RpcError(4003, "Invalid guild id");
                lock (_gate)
                    return new JsonObject
                    {
                        ["channels"] = new JsonArray(_channels.Select(kv =>
                            (JsonNode)new JsonObject { ["id"] = kv.Key, ["name"] = kv.Value.Name, ["type"] = kv.Value.Type }).ToArray())
                    };
            case "GET_CHANNEL":
            {
                var id = args["channel_id"]?.ToString() ?? "";
                lock (_gate)
                {
                    if (!_channels.ContainsKey(id)) throw new RpcError(4005, "Invalid channel id: " + id);
                    return ChannelJson(id);
                }
            }
            default:
                // Discord answers a command it does not know with error 4002 (invalid command),
                // not the 4000 given here.
                throw new RpcError(4000, "Unknown command: " + cmd);
        }
    }

    static string Scope(JsonObject args) => args["channel_id"]?.ToString() ?? args["guild_id"]?.ToString() ?? "";

    JsonObject SetVoiceSettings(JsonObject args, List<Action> after)
    {
        bool selfChanged;
        lock (_gate)
        {
            var next = (JsonObject)_settings.DeepClone();
            foreach (var side in new[] { "input", "output" })
            {
                if (args[side] is not JsonObject part) continue;
                var target = (JsonObject)next[side]!;
                if (part["device_id"]?.ToString() is { } device)
                {
                    var known = ((JsonArray)target["available_devices"]!).Any(d => d?["id"]?.ToString() == device);
                    if (!known) throw new RpcError(4000, "Invalid device id: " + device);
                    target["device_id"] = device;
                }
                if (part["volume"] is JsonValue v && v.TryGetValue<double>(out var volume))
                    target["volume"] = Math.Clamp(volume, 0, side == "input" ? 100 : 200);
            }
            if (args["mode"] is JsonObject mode)
                foreach (var kv in mode)
                    next["mode"]![kv.Key] = kv.Value?.DeepClone();
            foreach (var key in new[] { "mute", "deaf", "noise_suppression", "echo_cancellation", "automatic_gain_control", "qos", "silence_warning" })
                if (args[key] is JsonValue b && b.TryGetValue<bool>(out var on))
                    next[key] = on;
            selfChanged = Bool(next, "mute") != Bool(_settings, "mute") || Bool(next, "deaf") != Bool(_settings, "deaf");
            _settings = next;
            _selfStates[MeId] = (Bool(next, "mute"), Bool(next, "deaf"));
        }
        var update = VoiceSettings();
        after.Add(() => Dispatch("VOICE_SETTINGS_UPDATE", update, ""));
        if (selfChanged) after.Add(() => VoiceStateChanged(MeId));
        return VoiceSettings();
    }

    static bool Bool(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    // --- voice channels --------------------------------------------------------------------------------------

    void AddUser(string id, string username)
    {
        if (_users.ContainsKey(id)) return;
        _users[id] = new JsonObject { ["id"] = id, ["username"] = username, ["discriminator"] = "0", ["avatar"] = null, ["bot"] = false };
    }

    void MoveTo(string userId, string? channelId)
    {
        string? from;
        JsonObject? leaving;
        lock (_gate)
        {
            from = ChannelOf(userId);
            if (from == channelId) return;
            leaving = from == null ? null : VoiceStateJson(userId);
            if (from != null) _voice[from].Remove(userId);
            if (channelId != null) _voice[channelId].Add(userId);
        }
        if (from != null) Dispatch("VOICE_STATE_DELETE", leaving!, from);
        if (channelId != null)
        {
            JsonObject joined;
            lock (_gate) joined = VoiceStateJson(userId);
            Dispatch("VOICE_STATE_CREATE", joined, channelId);
        }
        if (userId == MeId)
            Dispatch("VOICE_CHANNEL_SELECT", new JsonObject
            {
                ["channel_id"] = channelId,
                ["guild_id"] = channelId == null ? null : GuildId,
            }, "");
    }

    void VoiceStateChanged(string userId)
    {
        var channel = ChannelOf(userId);
        if (channel == null) return;
        JsonObject state;
        lock (_gate) state = VoiceStateJson(userId);
        Dispatch("VOICE_STATE_UPDATE", state, channel);
    }

    /// <summary>Call under _gate.</summary>
    JsonObject ChannelJson(string id)
    {
        var (name, type) = _channels[id];
        var states = new JsonArray();
        if (_voice.TryGetValue(id, out var members))
            foreach (var uid in members) states.Add(VoiceStateJson(uid));
        return new JsonObject
        {
            ["id"] = id,
            ["name"] = name,
            ["type"] = type,
            ["guild_id"] = GuildId,
            ["topic"] = "",
            ["bitrate"] = type == 2 ? 64000 : 0,
            ["user_limit"] = 0,
            ["position"] = 0,
            ["voice_states"] = states,
            ["messages"] = new JsonArray(),
        };
    }

    /// <summary>Call under _gate. A user's entry as this user sees it: the local volume and mute are its own.</summary>
    JsonObject VoiceStateJson(string userId)
    {
        var self = _selfStates.TryGetValue(userId, out var s) ? s : (SelfMute: false, SelfDeaf: false);
        var local = _userSettings.TryGetValue(userId, out var u) ? u : (Volume: 100.0, Mute: false);
        return new JsonObject
        {
            ["nick"] = _users[userId]["username"]!.DeepClone(),
            ["mute"] = local.Mute,
            ["volume"] = local.Volume,
            ["pan"] = new JsonObject { ["left"] = 1.0, ["right"] = 1.0 },
            ["voice_state"] = new JsonObject
            {
                ["mute"] = false,
                ["deaf"] = false,
                ["self_mute"] = self.SelfMute,
                ["self_deaf"] = self.SelfDeaf,
                ["suppress"] = false,
            },
            ["user"] = _users[userId].DeepClone(),
        };
    }

    void Dispatch(string evt, JsonObject data, string scope)
    {
        Conn[] conns;
        lock (_gate) conns = _conns.ToArray();
        var key = evt + "|" + scope;
        foreach (var c in conns)
        {
            bool subscribed;
            lock (c.Subs) subscribed = c.Subs.Contains(key);
            if (!subscribed) continue;
            c.Send(1, new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = evt, ["data"] = data.DeepClone(), ["nonce"] = null });
        }
    }

    // --- the OAuth2 token endpoint ---------------------------------------------------------------------------

    async Task HttpLoop(HttpListener http)
    {
        while (http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await http.GetContextAsync(); }
            catch { return; }
            try { await Token(ctx); }
            catch { }
            finally { try { ctx.Response.Close(); } catch { } }
        }
    }

    async Task Token(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        async Task Reply(int status, JsonObject body)
        {
            res.StatusCode = status;
            res.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            await res.OutputStream.WriteAsync(bytes);
        }

        if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url?.AbsolutePath != "/api/oauth2/token")
        {
            await Reply(404, new JsonObject { ["message"] = "404: Not Found" });
            return;
        }
        string text;
        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) text = await reader.ReadToEndAsync();
        var form = text.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
        lock (_gate) _received.Add(new JsonObject { ["op"] = "http", ["path"] = "/api/oauth2/token", ["grant_type"] = form.GetValueOrDefault("grant_type") });

        // Client credentials are read only from the form body, so a request that sends them in an
        // HTTP Basic Authorization header gets 401 here, whereas Discord accepts either way.
        if (form.GetValueOrDefault("client_id") != ClientId || form.GetValueOrDefault("client_secret") != ClientSecret)
        {
            await Reply(401, new JsonObject { ["error"] = "invalid_client" });
            return;
        }
        (string ClientId, string[] Scopes) grant = default;
        var found = false;
        lock (_gate)
        {
            // A code is good once; a refresh token is replaced by the one issued with the new access token.
            if (form.GetValueOrDefault("grant_type") == "authorization_code")
                found = _codes.Remove(form.GetValueOrDefault("code") ?? "", out grant);
            else if (form.GetValueOrDefault("grant_type") == "refresh_token")
                found = _refresh.Remove(form.GetValueOrDefault("refresh_token") ?? "", out grant);
        }
        if (!found)
        {
            await Reply(400, new JsonObject { ["error"] = "invalid_grant" });
            return;
        }
        var n = Interlocked.Increment(ref _next);
        var access = $"access-{n}";
        var refresh = $"refresh-{n}";
        lock (_gate)
        {
            _tokens[access] = grant;
            _refresh[refresh] = grant;
        }
        await Reply(200, new JsonObject
        {
            ["access_token"] = access,
            ["token_type"] = "Bearer",
            ["expires_in"] = 604800,
            ["refresh_token"] = refresh,
            ["scope"] = string.Join(" ", grant.Scopes),
        });
    }
}
