/*
 * Connects to the local Discord client over its IPC named pipe and keeps a live copy of the user's
 * voice state for the widget. A background thread runs ConnectionLoop: it finds the pipe, sends
 * the handshake, waits for READY, authenticates with a cached, refreshed or freshly authorized
 * OAuth token, then Bootstrap takes a voice-settings snapshot and subscribes to events. A second
 * thread per connection runs ReadLoop, which splits frames and passes JSON to HandleMessage;
 * replies complete the matching Request by nonce, and dispatches go to OnEvent. Events update the
 * static state and call Relay.Broadcast, and StateJson serializes that state. HandleCommand turns
 * widget commands into RPC requests once authentication has succeeded, and ClearState plus
 * FailAllPending reset the state whenever a session ends.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeckordHelper;

/// <summary>Minimal Discord IPC (RPC) client: handshake over the local pipe, OAuth
/// with the configured Discord application, then SUBSCRIBE voice events and proxy
/// commands for Deckord.</summary>
internal static class Discord
{
    /// <summary>Full scope set, requested first. If Discord rejects it, AUTHORIZE
    /// is retried with <see cref="BaseScopes"/>.</summary>
    private static readonly string[] Scopes =
    {
        "rpc.voice.read", "rpc.voice.write", "rpc", "identify",
        "rpc.video.write", "rpc.screenshare.write"
    };

    /// <summary>Fallback scope set when the extended scopes are rejected.</summary>
    private static readonly string[] BaseScopes =
    {
        "rpc.voice.read", "rpc.voice.write", "rpc", "identify"
    };

    /// <summary>
    /// The current connection. ConnectionLoop writes it, SendFrame reads it under SendLock, and
    /// Reconfigure disposes it from another thread, which is how a reconfigure breaks an open
    /// session.
    /// </summary>
    private static NamedPipeClientStream? _pipe;
    /// <summary>
    /// Serializes whole frames, so a header and body from one thread never interleave with another
    /// thread's write.
    /// </summary>
    private static readonly object SendLock = new();
    /// <summary>
    /// Requests awaiting a reply, keyed by nonce. Whichever removes the entry first completes the
    /// task: the matching reply, the timeout, a failed send or FailAllPending.
    /// </summary>
    private static readonly Dictionary<string, TaskCompletionSource<JsonObject?>> Pending = new();
    /// <summary>
    /// One shared client serves both the code exchange and the refresh grant.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>The OAuth2 token endpoint. SOLVARO_DISCORD_BASE points it at a stand-in, taken only
    /// for a loopback address with a port.</summary>
    private static readonly string TokenUrl =
        (Environment.GetEnvironmentVariable("SOLVARO_DISCORD_BASE") is { } b && b.StartsWith("http://127.0.0.1:", StringComparison.Ordinal)
            ? b.TrimEnd('/') : "https://discord.com") + "/api/oauth2/token";

    /// <summary>User ids currently speaking in our channel.</summary>
    private static readonly HashSet<string> Speaking = new();
    /// <summary>
    /// Channel whose VOICE_STATE_* and SPEAKING_* events are currently subscribed; null means none.
    /// ClearState resets it, so each new session subscribes afresh.
    /// </summary>
    private static string? _subscribedChannelId;
    /// <summary>
    /// The reader thread sets this on READY and ConnectionLoop polls it; _authed gates
    /// HandleCommand.
    /// </summary>
    private static bool _ready;
    private static bool _authed;
    /// <summary>
    /// Id from the READY payload, used to pick the stored token bound to that user before any
    /// authentication happens.
    /// </summary>
    private static string _readyUserId = "";

    public static readonly HashSet<string> RpcAllowed = new();
    public static readonly HashSet<string> EventAllowed = new();

    /// <summary>Channel events the host needs regardless of what plugins want.</summary>
    private static readonly string[] ChannelEvents = { "VOICE_STATE_CREATE", "VOICE_STATE_UPDATE", "VOICE_STATE_DELETE", "SPEAKING_START", "SPEAKING_STOP" };

    // Connection machinery. Phase tracks where we are in the
    // connect -> authorize -> connected lifecycle so Deckord can show it.
    public static string Phase { get; private set; } = "idle";
    public static string Message { get; private set; } = "";
    public static JsonObject? User { get; private set; }
    public static JsonObject? VoiceSettings { get; private set; }
    public static JsonObject? Channel { get; private set; }
    /// <summary>
    /// Unix milliseconds at which this helper first saw the current channel; it resets only when
    /// the channel id changes.
    /// </summary>
    public static long ChannelSince { get; private set; }
    /// <summary>
    /// Each refresh replaces this list with a new one rather than editing it; the one exception is
    /// the speaking flag, which ApplySpeaking writes into the rows.
    /// </summary>
    public static List<JsonObject> Participants { get; private set; } = new();
    /// <summary>
    /// Camera and screen-share flags. The video and screenshare events set them, and leaving the
    /// channel or disconnecting clears them.
    /// </summary>
    public static bool Camera { get; private set; }
    public static bool Stream { get; private set; }
    public static string StreamApp { get; private set; } = "";

    /// <summary>Event subscriptions registered by relay clients, keyed as the event
    /// name plus its channel id (e.g. "SPEAKING_START|channelId"). Bootstrap
    /// re-subscribes exactly this list after every reconnect.</summary>
    private static readonly HashSet<string> ExtSubs = new();

    /// <summary>
    /// Registers a relay client's subscription once. A key already in ExtSubs returns without
    /// sending, so two clients asking for the same event and channel share one Discord
    /// subscription. The key is added before the request, so if the SUBSCRIBE fails (which is only
    /// logged) it stays registered and Bootstrap retries it on the next connection.
    /// </summary>
    public static async Task SubscribeExt(string evt, JsonObject? args)
    {
        // Without a channel_id the key ends in a bare separator, e.g. "SPEAKING_START|". Bootstrap
        // turns such a key back into a subscribe with no args.
        string key = evt + "|" + args?["channel_id"]?.ToString();
        lock (ExtSubs)
            if (!ExtSubs.Add(key)) return;      // already registered
        try { await Subscribe(evt, args); }
        catch (Exception e) { Log.Write($"ext SUBSCRIBE {key}: {e.Message}"); }
    }

    /// <summary>
    /// Mirror of SubscribeExt: only a registered key sends UNSUBSCRIBE. The key is removed first,
    /// so Bootstrap stops replaying it even when Discord's reply fails, and that failure is
    /// ignored.
    /// </summary>
    public static async Task UnsubscribeExt(string evt, JsonObject? args)
    {
        string key = evt + "|" + args?["channel_id"]?.ToString();
        lock (ExtSubs)
            if (!ExtSubs.Remove(key)) return;   // not registered
        try { await Unsubscribe(evt, args); } catch { }
    }

    /// <summary>Discord RPC user volume (0-200) -> perceived percent (0-200):
    /// a power curve (exponent 1/2.8) below RPC 100, logarithmic above it.
    /// <see cref="UserPercentToRpc"/> is the inverse.</summary>
    public static int RpcToUserPercent(double rpc)
    {
        // Zero and negative volumes map to 0.
        if (rpc <= 0) return 0;
        // Input above 200 is capped first, then scaled so that RPC 100 becomes t = 1.
        double t = Math.Min(rpc, 200) / 100.0;
        // Worked values: RPC 50 gives t = 0.5 and 0.5^(1/2.8) ≈ 0.781, so 78%. RPC 100 gives
        // exactly 100%. RPC 200 gives 20·log10(2)/6 + 1 ≈ 2.003, which becomes 200 after the
        // clamp.
        double raw = t < 1 ? Math.Pow(t, 0.35714285714285715) : 20.0 * Math.Log10(t) / 6.0 + 1;
        raw *= 100;
        return (int)Math.Clamp(Math.Round(raw), 0, 200);
    }

    /// <summary>
    /// Inverse curve, used when the widget sets a participant's volume. Example: 50% gives 0.5^2.8
    /// ≈ 0.1436, so RPC ≈ 14.36, and RpcToUserPercent(14.36) returns 50 again. 150% gives
    /// 10^(0.5·6/20) ≈ 1.413, so RPC ≈ 141.25.
    /// </summary>
    public static double UserPercentToRpc(double user)
    {
        user = Math.Clamp(user, 0, 200);
        if (user <= 0) return 0;
        double t = user / 100.0;
        double raw = (t < 1 ? Math.Pow(t, 2.8) : Math.Pow(10, (t - 1) * 6.0 / 20.0)) * 100;
        // Caps at RPC 200 and rounds to six decimal places; 200% itself comes out at about 199.53.
        return Math.Round(Math.Min(raw, 200) * 1e6) / 1e6;
    }

    public static void Start()
    {
        // A background thread, so the loop never keeps the process alive. ConnectionLoop never
        // returns, so the thread lasts as long as the process.
        var t = new Thread(ConnectionLoop) { IsBackground = true, Name = "discord-ipc" };
        t.Start();
    }

    /// <summary>Config changed: drop the bound pipe so the connection loop
    /// renegotiates immediately.</summary>
    public static void Reconfigure()
    {
        // The flag is set first. ConnectionLoop reads it after the pipe dies to tell a reconfigure
        // apart from Discord closing, and the auth-failed wait polls it.
        _reauthRequested = true;
        // Disposing ends ReadLoop and makes the connected wait loop exit. When no pipe exists yet,
        // this does nothing.
        try { _pipe?.Dispose(); } catch { }
    }

    private static void SetPhase(string phase, string message = "")
    {
        // The idle and no-creds loops repeat the same phase and message on every cycle; those
        // repeats neither log nor broadcast.
        if (Phase == phase && Message == message) return;
        Phase = phase;
        Message = message;
        Log.Write($"Phase: {phase}" + (message != "" ? $" — {message}" : ""));
        Relay.Broadcast();
    }

    /// <summary>
    /// Reconfigure writes this from another thread and ConnectionLoop's wait loops poll it, hence
    /// volatile.
    /// </summary>
    private static volatile bool _reauthRequested;

    /// <summary>
    /// Runs forever on the discord-ipc thread. Each pass either waits in a pre-connect phase and
    /// retries, or runs one full session from opening the pipe to teardown. Any exception tears the
    /// session down and retries after three seconds.
    /// </summary>
    private static void ConnectionLoop()
    {
        while (true)
        {
            try
            {
                // Without a client id and secret nothing else can run; the check repeats every 1.5
                // s.
                if (!HelperConfig.HasCreds)
                {
                    SetPhase("no-creds", "Enter your Discord application's Client ID and Client Secret.");
                    Thread.Sleep(1500);
                    continue;
                }
                // Cleared only once credentials exist. A Reconfigure made during no-creds or idle
                // is therefore consumed here instead of ending the next session.
                _reauthRequested = false;

                // Idle mode: with no widget attached and iCUE not running there is
                // no Discord connection at all.
                if (!Activity.ShouldBeActive())
                {
                    // ShouldBeActive is polled every two seconds, and no pipe is opened meanwhile.
                    SetPhase("idle", "Waiting for iCUE…");
                    Thread.Sleep(2000);
                    continue;
                }

                SetPhase("connecting", "Looking for Discord…");
                // Blocks for up to about four seconds while it probes the ten pipe names.
                var pipe = OpenPipe();
                if (pipe == null)
                {
                    SetPhase("discord-offline", "Discord isn't running — waiting…");
                    Thread.Sleep(4000);
                    continue;
                }
                // Session state is reset before the reader thread starts, so only this pipe's
                // READY can set _ready.
                _pipe = pipe;
                _ready = false;
                _authed = false;
                ClearState();
                // The reader captures its own pipe reference, so it keeps reading this session's
                // pipe even if _pipe is later replaced.
                var reader = new Thread(() => ReadLoop(pipe)) { IsBackground = true };
                reader.Start();

                // Handshake (op 0) carrying protocol version 1 and the application's client id.
                // Discord answers with a READY dispatch, which HandleMessage turns into _ready.
                SendFrame(0, new JsonObject { ["v"] = 1, ["client_id"] = HelperConfig.ClientId }.ToJsonString());
                // Waits up to 8 s for READY. On timeout the pipe is dropped and the whole pass
                // retries after 3 s.
                if (!WaitFor(() => _ready, 8000))
                {
                    Log.Write("No READY from Discord after handshake");
                    try { pipe.Dispose(); } catch { }
                    Thread.Sleep(3000);
                    continue;
                }

                SetPhase("authorizing", "Authorizing… check Discord if prompted");
                // Blocks this thread until Authenticate finishes; meanwhile the reader thread
                // completes its requests. AUTHORIZE alone may wait up to two minutes for the
                // user's consent.
                var (ok, errorMessage) = Authenticate().GetAwaiter().GetResult();
                if (!ok)
                {
                    // Authenticate's message is shown as it is, and the pipe is closed before the
                    // wait below.
                    SetPhase("auth-failed", errorMessage);
                    try { pipe.Dispose(); } catch { }
                    // Hold until credentials change (Reconfigure) before retrying.
                    while (!_reauthRequested && HelperConfig.HasCreds) Thread.Sleep(500);
                    continue;
                }
                // Set before Bootstrap, so widget commands are accepted as soon as authentication
                // succeeds.
                _authed = true;
                // Bootstrap logs its own request failures, so the connected phase is reached even
                // if some subscriptions failed.
                Bootstrap().GetAwaiter().GetResult();
                SetPhase("connected");

                // Stay connected while the pipe is open and iCUE is running or a
                // widget is attached; re-checked every half second.
                while (pipe.IsConnected && !_reauthRequested && Activity.ShouldBeActive())
                    Thread.Sleep(500);
                // A pipe that is still connected with no reconfigure pending means the loop exited
                // because activity ended, so this helper is closing the pipe by its own choice.
                bool ourChoice = pipe.IsConnected && !_reauthRequested;
                Log.Write(_reauthRequested ? "Reconfigure requested — reconnecting"
                    : (ourChoice ? "Idle (no widget, iCUE not running) — disconnecting from Discord"
                                   : "Discord pipe closed"));
                try { pipe.Dispose(); } catch { }
                // Clears cached state and faults every in-flight request, so awaiting code gets a
                // Disconnected error instead of waiting for its timeout.
                ClearState();
                FailAllPending();
                // No sleep here, because the next pass goes straight to the idle check, which
                // sleeps. After a reconfigure neither branch runs, and the next pass reconnects at
                // once.
                if (ourChoice) SetPhase("idle", "Waiting for iCUE…");
                else if (!_reauthRequested)
                {
                    SetPhase("discord-offline", "Discord closed — reconnecting…");
                    Thread.Sleep(2000);
                }
            }
            catch (Exception e)
            {
                Log.Write($"Connection loop error: {e.Message}");
                // Uses _pipe because the exception may have happened before the local pipe
                // existed.
                try { _pipe?.Dispose(); } catch { }
                ClearState();
                FailAllPending();
                Thread.Sleep(3000);
            }
        }
    }

    /// <summary>
    /// Tries discord-ipc-0 through discord-ipc-9 in order and returns the first that accepts within
    /// 400 ms. If none does, it returns null after roughly four seconds.
    /// </summary>
    private static NamedPipeClientStream? OpenPipe()
    {
        for (int i = 0; i < 10; i++)
        {
            var p = new NamedPipeClientStream(".", $"discord-ipc-{i}",
                PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                p.Connect(400);
                Log.Write($"Connected to \\\\.\\pipe\\discord-ipc-{i}");
                return p;
            }
            catch
            {
                // Each candidate that fails is disposed before the next name is tried.
                try { p.Dispose(); } catch { }
            }
        }
        return null;
    }

    /// <summary>
    /// Polls cond every 20 ms until the deadline, then checks once more, so a condition that turns
    /// true right at the deadline still counts.
    /// </summary>
    private static bool WaitFor(Func<bool> cond, int timeoutMs)
    {
        long deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            if (cond()) return true;
            Thread.Sleep(20);
        }
        return cond();
    }

    /// <summary>
    /// Resets everything a session learned; it runs at session start and at every teardown.
    /// JoinOrder, ChannelSince, GrantedScopes, ExtSubs and the READY user id are left alone.
    /// Because Channel becomes null, the next RefreshChannel still resets the join order and the
    /// call clock.
    /// </summary>
    private static void ClearState()
    {
        User = null;
        VoiceSettings = null;
        Channel = null;
        Participants = new();
        Speaking.Clear();
        _subscribedChannelId = null;
        Camera = false;
        Stream = false;
        StreamApp = "";
    }

    // ---------------------------------------------------------------- framing --

    private static void SendFrame(int op, string json)
    {
        // Frame layout: a 4-byte opcode, then a 4-byte payload length, both in the machine's byte
        // order through BitConverter, then the UTF-8 JSON. For example, a 30-byte payload makes a
        // 38-byte frame.
        byte[] payload = Encoding.UTF8.GetBytes(json);
        byte[] frame = new byte[8 + payload.Length];
        BitConverter.GetBytes(op).CopyTo(frame, 0);
        BitConverter.GetBytes(payload.Length).CopyTo(frame, 4);
        payload.CopyTo(frame, 8);
        // The frame is built outside the lock and written inside it, so each frame goes out as one
        // uninterrupted write.
        lock (SendLock)
        {
            var p = _pipe;
            // Throws instead of dropping the frame. Request turns the exception into a faulted
            // task, and ReadLoop's PONG send swallows it.
            if (p == null || !p.IsConnected) throw new IOException("Discord pipe not connected");
            p.Write(frame, 0, frame.Length);
            p.Flush();
        }
    }

    /// <summary>
    /// Runs on its own thread for a single pipe. It stops on a short read, an out-of-range length,
    /// a CLOSE or an exception, and always disposes the pipe at the end, which ConnectionLoop
    /// notices through IsConnected.
    /// </summary>
    private static void ReadLoop(NamedPipeClientStream pipe)
    {
        var header = new byte[8];
        try
        {
            while (pipe.IsConnected)
            {
                if (!ReadExactly(pipe, header, 8)) break;
                int op = BitConverter.ToInt32(header, 0);
                int length = BitConverter.ToInt32(header, 4);
                // A length outside 0 to 16 MiB (16,777,216 bytes) ends the session without
                // allocating a buffer.
                if (length < 0 || length > 16 * 1024 * 1024) break;
                var body = new byte[length];
                if (!ReadExactly(pipe, body, length)) break;
                if (op == 3) // PING -> PONG
                {
                    // The PONG echoes the PING body unchanged. A failed send is ignored, and the
                    // next read decides whether the pipe is gone.
                    try { SendFrame(4, Encoding.UTF8.GetString(body)); } catch { }
                    continue;
                }
                if (op == 2) // CLOSE
                {
                    Log.Write($"Discord CLOSE: {Encoding.UTF8.GetString(body)}");
                    break;
                }
                // Only op 1 and op 0 are parsed. Any other opcode is skipped after its body has
                // been read, which keeps the stream aligned on frame boundaries.
                if (op != 1 && op != 0) continue;
                JsonObject? msg;
                // A body that is not valid JSON, or not an object, is dropped without ending the
                // session.
                try { msg = JsonNode.Parse(Encoding.UTF8.GetString(body)) as JsonObject; }
                catch { continue; }
                if (msg != null) HandleMessage(msg);
            }
        }
        catch (Exception e) { Log.Write($"Read loop ended: {e.Message}"); }
        finally { try { pipe.Dispose(); } catch { } }
    }

    /// <summary>
    /// Loops because a pipe read may return fewer bytes than asked for. A zero-byte read or an
    /// exception returns false, and that stops ReadLoop.
    /// </summary>
    private static bool ReadExactly(Stream s, byte[] buf, int len)
    {
        int read = 0;
        while (read < len)
        {
            int n;
            try { n = s.Read(buf, read, len - read); }
            catch { return false; }
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    /// <summary>
    /// Runs on the reader thread. DISPATCH frames go to OnEvent; any other frame is treated as a
    /// reply and matched by nonce.
    /// </summary>
    private static void HandleMessage(JsonObject msg)
    {
        var cmd = msg["cmd"]?.GetValue<string>();
        var evt = msg["evt"]?.GetValue<string>();
        var nonce = msg["nonce"]?.GetValue<string>();
        // Cloned so the data node has no parent. It can then be stored or attached inside other
        // JSON trees, such as VoiceSettings or relayed messages.
        JsonNode? data = msg["data"]?.DeepClone();
        // Promote array-shaped data to an object under "items" so values
        // serialize as `{"items":[...]}` instead of a top-level array.
        var dataObj = data as JsonObject ?? (data as JsonArray is { } arr
            ? new JsonObject { ["items"] = arr }
            : null);

        if (cmd == "DISPATCH")
        {
            if (evt == "READY")
            {
                // The id is stored before the flag that ConnectionLoop polls, so Authenticate can
                // look up the token bound to this user.
                _readyUserId = dataObj?["user"]?["id"]?.ToString() ?? "";
                _ready = true;
                return;
            }
            // evt may be null here; OnEvent still relays it, and it matches no case in the switch.
            OnEvent(evt, dataObj);
            return;
        }
        if (!string.IsNullOrEmpty(nonce))
        {
            TaskCompletionSource<JsonObject?>? tcs;
            // A reply whose nonce is unknown is dropped, for example one that arrives after its
            // timeout already fired.
            lock (Pending) { if (!Pending.Remove(nonce, out tcs)) return; }
            // An ERROR reply faults the request with Discord's message text. Callers search that
            // text for words such as "scope" or "does not match".
            if (evt == "ERROR") tcs.TrySetException(new Exception(dataObj?["message"]?.GetValue<string>() ?? "RPC error"));
            else tcs.TrySetResult(dataObj);
        }
    }

    /// <summary>
    /// Faults every in-flight request with an IOException and empties the table, so awaiting code
    /// resumes at once after a disconnect.
    /// </summary>
    private static void FailAllPending()
    {
        lock (Pending)
        {
            foreach (var tcs in Pending.Values)
                tcs.TrySetException(new IOException("Disconnected"));
            Pending.Clear();
        }
    }

    // --------------------------------------------------------------- requests --

    public static Task<JsonObject?> Request(string cmd, JsonObject? args = null, int timeoutMs = 15000, string? evt = null)
    {
        // Sends one RPC command and returns a task. The reply with the same nonce completes it; an
        // ERROR reply, a failed send, a disconnect or the timeout (15 s unless given) faults it.
        var nonce = Guid.NewGuid().ToString();
        // Continuations run asynchronously, so awaiting code does not run inline on the reader
        // thread and ReadLoop stays free to receive the next frame.
        var tcs = new TaskCompletionSource<JsonObject?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a fast reply cannot arrive before its entry exists.
        lock (Pending) Pending[nonce] = tcs;
        var msg = new JsonObject { ["cmd"] = cmd, ["args"] = args ?? new JsonObject(), ["nonce"] = nonce };
        // Only SUBSCRIBE and UNSUBSCRIBE pass evt here.
        if (evt != null) msg["evt"] = evt;
        try { SendFrame(1, msg.ToJsonString()); }
        catch (Exception e) { lock (Pending) Pending.Remove(nonce); tcs.TrySetException(e); }
        // The timeout wins only if the entry is still pending; if a reply already removed it, this
        // does nothing.
        _ = Task.Delay(timeoutMs).ContinueWith(_ =>
        {
            lock (Pending)
                if (Pending.Remove(nonce))
                    tcs.TrySetException(new TimeoutException($"{cmd} timed out"));
        });
        return tcs.Task;
    }

    // SUBSCRIBE and UNSUBSCRIBE name their event beside the args; they pair and time out like any request.
    private static Task<JsonObject?> Subscribe(string evt, JsonObject? args = null) => Request("SUBSCRIBE", args, evt: evt);

    private static Task<JsonObject?> Unsubscribe(string evt, JsonObject? args = null) => Request("UNSUBSCRIBE", args, evt: evt);

    // ---------------------------------------------------------------- auth/boot --

    /// <summary>Tries the cached access tokens first (renewing through a stored
    /// refresh token when one is rejected), otherwise runs the AUTHORIZE +
    /// code-exchange flow.</summary>
    private static async Task<(bool Ok, string Error)> Authenticate()
    {
        // The token bound to the READY user comes first, then the last-used one.
        var candidates = new List<(string token, string? owner)>();
        // An empty result means no token is bound to the READY user, and then no candidate is
        // added.
        string bound = HelperConfig.TokenFor(_readyUserId);
        if (bound != "") candidates.Add((bound, _readyUserId));
        // The last-used token becomes a second candidate only when it differs from the bound one,
        // so the same token is never sent twice.
        if (HelperConfig.AccessToken != "" && HelperConfig.AccessToken != bound)
            candidates.Add((HelperConfig.AccessToken, null));

        // Tried in order, and the first token AUTHENTICATE accepts ends the method. A rejected
        // token falls through to the refresh attempt below.
        foreach (var (cachedToken, owner) in candidates)
        {
            try
            {
                var auth = await Request("AUTHENTICATE", new JsonObject
                {
                    ["access_token"] = cachedToken
                });
                OnAuthenticated(auth);
                // Records the accepted token together with the user id from the AUTHENTICATE
                // reply.
                HelperConfig.SetToken(cachedToken, User?["id"]?.ToString());
                return (true, "");
            }
            catch (Exception e)
            {
                Log.Write($"Cached token rejected ({owner ?? "last-used"}): {e.Message}");
                // On a ClientID/token mismatch the stored token is left as it is.
                if (!e.Message.Contains("does not match", StringComparison.OrdinalIgnoreCase))
                {
                    // An expired access token with a valid refresh token renews in
                    // one silent round trip; only when that fails too does the
                    // AUTHORIZE prompt follow.
                    string refresh = HelperConfig.RefreshFor(owner);
                    // A refresh is tried only when a refresh token is stored for this owner; owner
                    // is null for the last-used candidate.
                    if (refresh != "")
                    {
                        // Null when the grant fails for any reason. The flow then blanks this
                        // token and moves on to the next candidate or to AUTHORIZE.
                        var renewed = await TryRefresh(refresh);
                        if (renewed != null)
                        {
                            try
                            {
                                var auth = await Request("AUTHENTICATE", new JsonObject
                                {
                                    ["access_token"] = renewed.Value.AccessToken
                                });
                                OnAuthenticated(auth);
                                // Both tokens are saved, including a rotated refresh token when
                                // Discord issued one.
                                HelperConfig.SetToken(renewed.Value.AccessToken, User?["id"]?.ToString(), renewed.Value.RefreshToken);
                                Log.Write("Access token renewed via refresh token — no prompt needed");
                                return (true, "");
                            }
                            catch (Exception e2)
                            {
                                Log.Write($"Renewed token still rejected: {e2.Message}");
                            }
                        }
                    }
                    // Blank the rejected token for this owner.
                    HelperConfig.SetToken("", owner);
                }
            }
        }

        // Set only when an AUTHORIZE returns a code. Every failure path returns, so code is
        // non-null after the loop.
        string? code = null;
        // The full scope set is requested first; if Discord rejects the
        // extended scopes, fall back to the base set so voice still works.
        foreach (var scopeSet in new[] { Scopes, BaseScopes })
        {
            try
            {
                // AUTHORIZE waits on Discord's consent prompt, hence the two-minute timeout
                // instead of 15 s. The scopes array is built as text, e.g. ["rpc","identify"] for
                // a two-scope set.
                var authorize = await Request("AUTHORIZE", new JsonObject
                {
                    ["client_id"] = HelperConfig.ClientId,
                    ["scopes"] = JsonNode.Parse("[\"" + string.Join("\",\"", scopeSet) + "\"]")
                }, timeoutMs: 120000);
                // A reply without a code is treated as a failure and goes through the catch below.
                code = authorize?["code"]?.GetValue<string>();
                if (string.IsNullOrEmpty(code)) throw new Exception("no code returned");
                if (scopeSet == BaseScopes)
                    Log.Write("Authorized with base scopes only (extended scopes rejected)");
            }
            catch (Exception e)
            {
                Log.Write($"AUTHORIZE ({scopeSet.Length} scopes) failed: {e.Message}");
                // Only a full-set failure whose message mentions "scope" earns a second try. Any
                // other failure, including "no code returned", and any failure with the base set
                // ends authentication.
                bool scopeRejected = e.Message.Contains("scope", StringComparison.OrdinalIgnoreCase);
                if (scopeSet == BaseScopes || !scopeRejected)
                    return (false, "Authorization was declined or timed out. Make sure your Discord account is listed under App Testers, then try again.");
                continue; // retry with the base-only set
            }
            // Reached only after a code has arrived.
            break;
        }

        string token, refreshTok;
        try
        {
            // Standard authorization_code exchange. The redirect_uri must equal the one registered
            // on the application, which is what the error message below tells the user.
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = HelperConfig.ClientId,
                ["client_secret"] = HelperConfig.ClientSecret,
                ["grant_type"] = "authorization_code",
                ["code"] = code!,
                ["redirect_uri"] = "http://localhost:57116",
            });
            var resp = await Http.PostAsync(TokenUrl, form);
            var body = await resp.Content.ReadAsStringAsync();
            // A status outside 2xx becomes an exception carrying the response body, and the catch
            // below logs it.
            if (!resp.IsSuccessStatusCode) throw new Exception($"HTTP {(int)resp.StatusCode}: {body}");
            var doc = JsonNode.Parse(body) as JsonObject;
            token = doc?["access_token"]?.GetValue<string>() ?? "";
            // The refresh token lets an expired access token renew without a
            // prompt; it is stored next to the access token.
            refreshTok = doc?["refresh_token"]?.GetValue<string>() ?? "";
            // An empty refresh token is allowed; only a missing access token fails the exchange.
            if (string.IsNullOrEmpty(token)) throw new Exception("no access_token in response");
        }
        catch (Exception e)
        {
            Log.Write($"Token exchange failed: {e.Message}");
            return (false, "Token exchange failed. Check the Client Secret and that http://localhost:57116 is saved as a redirect on your Discord application.");
        }

        try
        {
            // The fresh token goes through the same AUTHENTICATE as cached ones, and both tokens
            // are saved only after it succeeds.
            var auth = await Request("AUTHENTICATE", new JsonObject { ["access_token"] = token });
            OnAuthenticated(auth);
            HelperConfig.SetToken(token, User?["id"]?.ToString(), refreshTok);
            return (true, "");
        }
        catch (Exception e)
        {
            Log.Write($"AUTHENTICATE failed: {e.Message}");
            return (false, $"Authentication failed: {e.Message}");
        }
    }

    /// <summary>OAuth2 refresh grant with the stored client credentials. Discord may
    /// rotate the refresh token; returns null when the grant is rejected, which
    /// signals the caller to fall through to the interactive consent.</summary>
    private static async Task<(string AccessToken, string RefreshToken)?> TryRefresh(string refreshToken)
    {
        // Same client credentials as the code exchange, but with the refresh_token grant.
        try
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = HelperConfig.ClientId,
                ["client_secret"] = HelperConfig.ClientSecret,
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
            });
            var resp = await Http.PostAsync(TokenUrl, form);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                Log.Write($"Refresh grant rejected: HTTP {(int)resp.StatusCode}");
                return null;
            }
            var doc = JsonNode.Parse(body) as JsonObject;
            var access = doc?["access_token"]?.GetValue<string>();
            // A success status without an access token also counts as rejected.
            if (string.IsNullOrEmpty(access)) return null;
            // When Discord sends no new refresh token the old one is kept; a reply carrying only
            // access_token returns (that access token, refreshToken).
            var refresh = doc?["refresh_token"]?.GetValue<string>() ?? refreshToken;
            return (access, refresh);
        }
        catch (Exception e)
        {
            // Network and JSON parse errors alike become null after logging.
            Log.Write($"Refresh grant error: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Scopes from the most recent AUTHENTICATE reply that reported them; null until one does.
    /// StateJson derives the camera and screen-share flags from this.
    /// </summary>
    public static string[]? GrantedScopes { get; private set; }

    private static void OnAuthenticated(JsonObject? auth)
    {
        // User always follows the reply, even when it is null. VoiceSettings is replaced only when
        // the reply includes voice settings.
        User = auth?["user"] as JsonObject;
        if (auth?["voice_settings"] is JsonObject vs)
            VoiceSettings = vs;
        // Compare against what the service actually granted: a new helper build
        // may add scopes that an older cached token lacks.
        if (auth?["scopes"] is JsonArray granted)
        {
            // If this reply has no scopes array, the previous value is kept. Blank entries are
            // dropped.
            GrantedScopes = granted.Select(s => s?.ToString() ?? "")
                .Where(s => s != "").ToArray();
        }
        Log.Write($"Authenticated as {User?["username"]?.GetValue<string>() ?? "?"} — scopes: {string.Join(" ", GrantedScopes ?? [])}");
        // Compared against the full Scopes list, so a token from the base-only fallback logs
        // rpc.video.write and rpc.screenshare.write as missing.
        var missing = Scopes.Where(s => GrantedScopes?.Contains(s) != true).ToArray();
        if (missing.Length > 0)
            Log.Write("Token lacks scopes (re-authorize to add): " + string.Join(" ", missing));
    }

    private static async Task Bootstrap()
    {
        // Snapshot first, then subscribe.
        try { VoiceSettings = await Request("GET_VOICE_SETTINGS"); }
        catch (Exception e) { Log.Write($"GET_VOICE_SETTINGS: {e.Message}"); }

        // These four subscriptions are global, not tied to a channel. Each failure is logged, and
        // the rest still go ahead.
        foreach (var evt in new[] { "VOICE_SETTINGS_UPDATE", "VOICE_CHANNEL_SELECT",
                                    "VIDEO_STATE_UPDATE", "SCREENSHARE_STATE_UPDATE" })
        {
            try { await Subscribe(evt); }
            catch (Exception e) { Log.Write($"SUBSCRIBE {evt}: {e.Message}"); }
        }

        // Fills Channel and Participants. Because ClearState reset _subscribedChannelId, it also
        // subscribes the channel events anew.
        await RefreshChannel();

        string[] keys;
        // Copied under the lock, so SubscribeExt and UnsubscribeExt can run while the replay
        // awaits.
        lock (ExtSubs) keys = ExtSubs.ToArray();
        foreach (var key in keys)
        {
            int sep = key.IndexOf('|');
            // A key without a separator, or with an empty event name, is skipped.
            if (sep <= 0) continue;
            var evt = key[..sep];
            string channelId = key[(sep + 1)..];
            // An empty channel part means the original subscription had no channel_id, so no args
            // are sent.
            var args = channelId == "" ? null : new JsonObject { ["channel_id"] = channelId };
            try { await Subscribe(evt, args); }
            catch (Exception e) { Log.Write($"re-SUBSCRIBE {key}: {e.Message}"); }
        }
    }

    // ----------------------------------------------------------------- events --

    private static void OnEvent(string? evt, JsonObject? data)
    {
        // Cross-process relay: forward the raw event to subscribed host
        // backends — SPEAKING_* and the noisy voice-settings stream stay local
        // to this helper.
        if (evt != "SPEAKING_START" && evt != "SPEAKING_STOP"
            && evt != "VOICE_SETTINGS_UPDATE")
            Relay.Forward(evt, data);

        switch (evt)
        {
            case "VOICE_SETTINGS_UPDATE":
            {
                if (data != null)
                {
                    // Updates may come without device lists: keep the last known
                    // lists for the widget.
                    foreach (var key in new[] { "input", "output" })
                    {
                        // Example: an update whose input holds only volume gets the previous
                        // input.available_devices copied in. The clone is needed because that
                        // array still belongs to the old VoiceSettings tree.
                        if (data[key] is JsonObject section && section["available_devices"] == null)
                            if (VoiceSettings?[key]?["available_devices"] is JsonArray lastDevs)
                                section["available_devices"] = lastDevs.DeepClone();
                    }
                    // The whole update replaces VoiceSettings, so fields missing from an update
                    // disappear, apart from the device lists restored above.
                    VoiceSettings = data;
                }
                // Broadcasts even when data is null.
                Relay.Broadcast();
                break;
            }
            case "VOICE_CHANNEL_SELECT":
            case "VOICE_STATE_CREATE":
            case "VOICE_STATE_UPDATE":
            case "VOICE_STATE_DELETE":
                // All four only schedule a debounced snapshot; their payloads are not read.
                QueueChannelRefresh();
                break;
            case "VIDEO_STATE_UPDATE":
            case "SCREENSHARE_STATE_UPDATE":
            {
                // The payload shape varies: the raw dispatch is logged, then the
                // common flag keys and a "state" string are tried.
                Log.Write($"{evt}: {data?.ToJsonString()}");
                bool? on = null;
                foreach (var key in new[] { "active", "enabled", "streaming",
                                            "self_video", "self_stream", "video", "on" })
                {
                    // The first key holding a boolean decides, in the order listed. For example,
                    // {"enabled": false, "active": true} gives true, because active is checked
                    // first.
                    if (data?[key] is JsonValue jv && jv.TryGetValue<bool>(out bool b))
                    { on = b; break; }
                }
                // Used only when no flag key matched. Any state string other than off or stopped,
                // in any letter case, counts as on: "ACTIVE" gives true and "Stopped" gives false.
                if (on == null && data?["state"] is JsonValue s
                    && s.TryGetValue<string>(out string? st))
                    on = !string.Equals(st, "off", StringComparison.OrdinalIgnoreCase)
                      && !string.Equals(st, "stopped", StringComparison.OrdinalIgnoreCase);
                // A payload with neither a flag nor a state leaves the flags unchanged and sends
                // no broadcast.
                if (on == null) break;
                if (evt == "VIDEO_STATE_UPDATE")
                    Camera = on.Value;
                else
                {
                    Stream = on.Value;
                    var app = data?["application"];
                    // The app name comes from application.name, else application.title, else the
                    // application value as text. It is cleared whenever sharing is off.
                    StreamApp = on.Value
                        ? (app is JsonObject ao
                            ? ao["name"]?.ToString() ?? ao["title"]?.ToString() ?? ""
                            : app?.ToString() ?? "")
                        : "";
                }
                Relay.Broadcast();
                break;
            }
            case "SPEAKING_START":
            case "SPEAKING_STOP":
            {
                // Not relayed to host backends; tracked for the participant list.
                string? userId = data?["user_id"]?.GetValue<string>();
                // A payload without a user_id is ignored.
                if (string.IsNullOrEmpty(userId)) break;
                lock (Speaking)
                {
                    if (evt == "SPEAKING_START") Speaking.Add(userId);
                    else Speaking.Remove(userId);
                }
                // Writes the new flag into the existing participant rows at once, without waiting
                // for a channel refresh.
                ApplySpeaking();
                Relay.Broadcast();
                break;
            }
        }
    }

    // --- Channel snapshot: participants with volume, mute, speaking --

    /// <summary>State changes arrive in bursts (joining a channel fires several
    /// VOICE_STATE_* events at once); one refresh shortly after the burst settles
    /// beats a refetch per event. Triggers while a refresh is queued join it.</summary>
    private static readonly object RefreshLock = new();
    private static bool _refreshQueued;

    /// <summary>
    /// Debounce: the first trigger starts a 150 ms timer, and later triggers return until that
    /// timer fires.
    /// </summary>
    private static void QueueChannelRefresh()
    {
        lock (RefreshLock)
        {
            if (_refreshQueued) return;
            _refreshQueued = true;
        }
        _ = Task.Run(async () =>
        {
            await Task.Delay(150);
            // The flag clears before the fetch, so events that arrive while RefreshChannel runs
            // queue another refresh instead of being lost.
            lock (RefreshLock) _refreshQueued = false;
            await RefreshChannel();
            Relay.Broadcast();
        });
    }

    /// <summary>Participant rows keep first-join order across refreshes, so new
    /// joiners append in the order this listener saw them and existing rows keep
    /// their positions when someone joins or leaves.</summary>
    private static readonly Dictionary<string, int> JoinOrder = new();

    /// <summary>
    /// Rebuilds Channel and Participants from GET_SELECTED_VOICE_CHANNEL and moves the channel
    /// subscriptions to match. Bootstrap and the debounced refresh call it, and it does not
    /// broadcast by itself.
    /// </summary>
    private static async Task RefreshChannel()
    {
        JsonObject? ch = null;
        // Any failure, including a timeout or a disconnect, is handled the same as being in no
        // channel.
        try { ch = await Request("GET_SELECTED_VOICE_CHANNEL"); }
        catch { /* not in a channel */ }

        // Not in a channel: all channel state is cleared and the channel subscriptions are
        // dropped.
        if (ch == null || ch["id"] == null)
        {
            Channel = null;
            Participants = new();
            lock (Speaking) Speaking.Clear();
            Camera = false;
            Stream = false;
            StreamApp = "";
            await FollowChannel(null);
            return;
        }

        // The authenticated user's id marks the isSelf row; it is "" while no user is known.
        string myId = User?["id"]?.GetValue<string>() ?? "";
        string id = ch["id"]!.ToString();
        // A different (or re-joined) channel restarts the call clock so every
        // attached Deckord counts from the same moment.
        if (Channel?["id"]?.GetValue<string>() != id)
        {
            // The first snapshot after connecting always lands here, because ClearState set
            // Channel to null. A reconnect therefore restarts the clock and the join order even in
            // the same channel.
            lock (JoinOrder) JoinOrder.Clear();
            ChannelSince = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        Channel = new JsonObject
        {
            ["id"] = id,
            ["name"] = ch["name"]?.GetValue<string>() ?? "Voice",
            ["guildId"] = ch["guild_id"]?.ToString() ?? "",
        };

        var participants = new List<JsonObject>();
        if (ch["voice_states"] is JsonArray states)
        {
            foreach (var node in states)
            {
                if (node is not JsonObject state) continue;
                // Entries may nest their flags under voice_state or carry them at the top level,
                // so the entry itself is the fallback.
                var vs = state["voice_state"] as JsonObject ?? state;
                var user = state["user"] as JsonObject ?? new JsonObject();
                // A row with neither user.id nor user_id gets an empty id. That id matches no
                // speaker and shares a single JoinOrder slot.
                string uid = user["id"]?.ToString() ?? state["user_id"]?.ToString() ?? "";
                bool isSelf = uid == myId;
                bool speaking;
                lock (Speaking) speaking = Speaking.Contains(uid);
                double vol = 100;
                // A missing or non-numeric volume counts as RPC 100, which shows as 100%.
                if (state["volume"] is JsonValue vv && vv.TryGetValue<double>(out var d)) vol = d;
                // mute at the entry level is this machine's per-user mute, separate from the
                // server mute inside voice_state.
                bool localMute = Bool(state, "mute");
                participants.Add(new JsonObject
                {
                    ["id"] = uid,
                    ["name"] = state["nick"]?.GetValue<string>() ?? user["username"]?.GetValue<string>() ?? "User",
                    ["avatarUrl"] = AvatarUrl(user),
                    ["mute"] = Bool(vs, "mute"),                 // server mute only
                    ["deaf"] = Bool(vs, "deaf"),
                    ["selfMute"] = Bool(vs, "self_mute"),
                    ["selfDeaf"] = Bool(vs, "self_deaf"),
                    ["speaking"] = speaking,
                    ["isSelf"] = isSelf,
                    // Percent of perceived volume (the slider's unit).
                    ["volume"] = RpcToUserPercent(vol),
                    ["localMute"] = localMute,                   // per-user mute (own machine)
                });
            }
        }
        // Stable order: first join keeps first place, so rows never jump.
        lock (JoinOrder)
        {
            // Each id gets the next index the first time it is seen. Ids of people who left stay
            // in JoinOrder until the channel changes.
            foreach (var p in participants)
            {
                string pid = p["id"]?.ToString() ?? "";
                if (!JoinOrder.ContainsKey(pid))
                    JoinOrder[pid] = JoinOrder.Count;
            }
            // Example: A and B join (indexes 0 and 1), B leaves, then C joins (index 2), so the
            // list reads A, C. If B returns he regains index 1 and sits between A and C.
            participants.Sort((a, b) =>
            {
                int ia = JoinOrder[a["id"]?.ToString() ?? ""], ib = JoinOrder[b["id"]?.ToString() ?? ""];
                return ia.CompareTo(ib);
            });
        }
        Participants = participants;
        // Channel was assigned above, so its id is present here.
        await FollowChannel(Channel["id"]!.GetValue<string>());
    }

    /// <summary>Move the channel-scoped subscriptions to the given channel. The
    /// previous scope is unsubscribed first so repeated visits don't stack
    /// listeners. Errors are swallowed per call.</summary>
    private static async Task FollowChannel(string? channelId)
    {
        // Staying in the same channel, or staying out of any channel, sends nothing.
        if (_subscribedChannelId == channelId) return;
        if (_subscribedChannelId != null)
        {
            foreach (var evt in ChannelEvents)
            {
                try { await Unsubscribe(evt, new JsonObject { ["channel_id"] = _subscribedChannelId }); }
                catch { /* already unsubscribed */ }
            }
        }
        // Updated before subscribing, so a second call for the same channel made during the awaits
        // returns early.
        _subscribedChannelId = channelId;
        if (channelId != null)
            foreach (var evt in ChannelEvents)
            {
                try { await Subscribe(evt, new JsonObject { ["channel_id"] = channelId }); }
                catch { /* not fatal: snapshot refresh still surfaces state */ }
            }
    }

    /// <summary>
    /// Runs under the Speaking lock so the set cannot change mid-pass. Rows whose id is not in the
    /// set are marked false.
    /// </summary>
    private static void ApplySpeaking()
    {
        lock (Speaking)
            foreach (var p in Participants)
                p["speaking"] = Speaking.Contains(p["id"]?.ToString() ?? "");
    }

    /// <summary>
    /// False unless the key holds a boolean true. A missing key, a null, or a non-boolean value all
    /// count as false.
    /// </summary>
    private static bool Bool(JsonObject o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<bool>(out bool b) && b;

    /// <summary>
    /// Like Bool, but keeps "not reported" apart as null, and StateJson passes that null through.
    /// </summary>
    private static bool? OptBool(JsonObject o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>
    /// Normalizes Discord device lists to {id, name}. Entries without an id are dropped, a missing
    /// name falls back to the id, and a null list gives an empty array.
    /// </summary>
    private static JsonArray Devices(JsonArray? raw)
    {
        var arr = new JsonArray();
        if (raw == null) return arr;
        foreach (var node in raw)
        {
            if (node is not JsonObject dev) continue;
            string? id = dev["id"]?.ToString();
            if (string.IsNullOrEmpty(id)) continue;
            arr.Add(new JsonObject { ["id"] = id, ["name"] = dev["name"]?.ToString() ?? id });
        }
        return arr;
    }

    /// <summary>
    /// Uses the user's avatar hash at 64 px when there is one. Otherwise it picks one of five
    /// default avatars by id modulo 5: id 12 gives 2, and an unparsable id gives 0. No id at all
    /// gives an empty string.
    /// </summary>
    private static string AvatarUrl(JsonObject user)
    {
        string? id = user?["id"]?.ToString();
        if (string.IsNullOrEmpty(id)) return "";
        string? hash = user!["avatar"]?.GetValue<string>();
        return string.IsNullOrEmpty(hash)
            ? $"https://cdn.discordapp.com/embed/avatars/{(long.TryParse(id, out long n) ? n % 5 : 0)}.png"
            : $"https://cdn.discordapp.com/avatars/{id}/{hash}.png?size=64";
    }

    // -------------------------------------------------------------- commands --

    public static async Task HandleCommand(string cmd, JsonNode? value, JsonObject? msg = null)
    {
        // Commands are dropped silently until this session has authenticated.
        if (!_authed) return;
        // Toggles read the last known voice settings. With none, every flag reads false and the
        // input mode reads as voice activity.
        var voice = VoiceSettings ?? new JsonObject();
        try
        {
            switch (cmd)
            {
                case "SET_USER_MUTE":
                {
                    var userId = msg?["userId"]?.ToString();
                    if (string.IsNullOrEmpty(userId)) break;
                    // A missing or non-boolean value unmutes.
                    bool on = false; if (value is JsonValue jv && jv.TryGetValue<bool>(out bool b)) on = b;
                    await Request("SET_USER_VOICE_SETTINGS", new JsonObject { ["user_id"] = userId, ["mute"] = on });
                    // Refreshes through a snapshot, because the per-user mute appears only in the
                    // channel data.
                    QueueChannelRefresh();
                    break;
                }
                case "SET_USER_VOLUME":
                {
                    var userId = msg?["userId"]?.ToString();
                    if (string.IsNullOrEmpty(userId)) break;
                    // Percent on the perceived scale, defaulting to 100 when value is null. A
                    // non-numeric value throws and is reported by the outer catch.
                    double pct = Math.Clamp(value?.GetValue<double>() ?? 100, 0, 200);
                    // Converted back to Discord's RPC scale; for example, 50% is sent as about
                    // 14.36.
                    await Request("SET_USER_VOICE_SETTINGS", new JsonObject { ["user_id"] = userId, ["volume"] = UserPercentToRpc(pct) });
                    QueueChannelRefresh();
                    break;
                }
                case "JOIN_VOICE":
                {
                    var channelId = msg?["channelId"]?.ToString();
                    if (string.IsNullOrEmpty(channelId)) break;
                    await Request("SELECT_VOICE_CHANNEL", new JsonObject { ["channel_id"] = channelId, ["force"] = true });
                    // A snapshot is queued so the new channel shows up without waiting for
                    // voice-state events.
                    QueueChannelRefresh();
                    break;
                }
                case "OPEN_TEXT":
                {
                    // Opens the given text channel (DM, group, ...) in Discord's client.
                    var channelId = msg?["channelId"]?.ToString();
                    if (string.IsNullOrEmpty(channelId)) break;
                    await Request("SELECT_TEXT_CHANNEL", new JsonObject { ["channel_id"] = channelId });
                    break;
                }
                case "TOGGLE_MUTE":
                {
                    // Being deafened counts as muted, so pressing mute while deafened sends
                    // mute=false. For example, self_deaf true and self_mute false sends false.
                    bool muted = Bool(voice, "mute") || Bool(voice, "self_mute")
                        || Bool(voice, "deaf") || Bool(voice, "self_deaf");
                    await Request("SET_VOICE_SETTINGS", new JsonObject { ["mute"] = !muted });
                    break; // VOICE_SETTINGS_UPDATE refreshes the widget
                }
                case "TOGGLE_DEAFEN":
                {
                    bool deaf = Bool(voice, "deaf") || Bool(voice, "self_deaf");
                    await Request("SET_VOICE_SETTINGS", new JsonObject { ["deaf"] = !deaf });
                    break;
                }
                case "TOGGLE_INPUT_MODE":
                {
                    // A missing mode counts as voice activity, so the first toggle selects
                    // push-to-talk.
                    string current = voice["mode"]?["type"]?.GetValue<string>() ?? "VOICE_ACTIVITY";
                    string next = current == "PUSH_TO_TALK" ? "VOICE_ACTIVITY" : "PUSH_TO_TALK";
                    await Request("SET_VOICE_SETTINGS", new JsonObject { ["mode"] = new JsonObject { ["type"] = next } });
                    break;
                }
                case "SET_INPUT_VOLUME":
                {
                    // Input volume is sent as a plain 0–100 integer; the perceived-volume curve
                    // applies only to per-user volume.
                    int pct = Math.Clamp((int)Math.Round(value?.GetValue<double>() ?? 100), 0, 100);
                    await Request("SET_VOICE_SETTINGS", new JsonObject { ["input"] = new JsonObject { ["volume"] = pct } });
                    break;
                }
                case "SET_OUTPUT_VOLUME":
                {
                    // Output allows 0–200 in the same raw units; for example, 150.4 is sent as
                    // 150.
                    int pct = Math.Clamp((int)Math.Round(value?.GetValue<double>() ?? 100), 0, 200);
                    await Request("SET_VOICE_SETTINGS", new JsonObject { ["output"] = new JsonObject { ["volume"] = pct } });
                    break;
                }
                case "TOGGLE_VIDEO":
                case "TOGGLE_STREAM":
                {
                    // TOGGLE_STREAM maps to Discord's TOGGLE_SCREENSHARE, while the video command
                    // keeps its name.
                    string onCmd = cmd == "TOGGLE_VIDEO" ? "TOGGLE_VIDEO" : "TOGGLE_SCREENSHARE";
                    // Caught here so the outcome is always reported back, success included; the
                    // outer catch never sees these errors.
                    try
                    {
                        await Request(onCmd);
                        Relay.SendCommandResult(cmd, true, "");
                    }
                    catch (Exception e)
                    {
                        Log.Write($"{onCmd}: {e.Message}");
                        // An error that mentions scope gets a re-authorization hint; any other
                        // error is passed on as Discord worded it.
                        Relay.SendCommandResult(cmd, false, e.Message.Contains("scope", StringComparison.OrdinalIgnoreCase)
                            ? "Discord needs re-authorization for camera/screen share — use “Re-authorize” in Preferences."
                            : e.Message);
                    }
                    break;
                }
                case "LEAVE_CHANNEL":
                {
                    // A null channel_id leaves the current voice channel.
                    await Request("SELECT_VOICE_CHANNEL", new JsonObject { ["channel_id"] = null });
                    QueueChannelRefresh();
                    break;
                }
                case "SET_VOICE_PROCESSING":
                {
                    // Discord's native audio processing switches on VOICE_SETTINGS
                    // (noise suppression / echo cancellation / automatic gain control).
                    string? key = msg?["key"]?.ToString();
                    // Any other key is ignored without a reply, so this command can write only
                    // these three settings.
                    if (key != "noise_suppression" && key != "echo_cancellation"
                        && key != "automatic_gain_control") break;
                    bool on = value is JsonValue jv && jv.TryGetValue<bool>(out bool b) && b;
                    await Request("SET_VOICE_SETTINGS", new JsonObject { [key!] = on });
                    break;                     // VOICE_SETTINGS_UPDATE refreshes the widget
                }
                case "SET_INPUT_DEVICE":
                case "SET_OUTPUT_DEVICE":
                {
                    string? deviceId = msg?["deviceId"]?.ToString();
                    if (string.IsNullOrEmpty(deviceId)) break;
                    // Both device commands share this body; only the section name differs.
                    string side = cmd == "SET_INPUT_DEVICE" ? "input" : "output";
                    await Request("SET_VOICE_SETTINGS", new JsonObject
                    {
                        [side] = new JsonObject { ["device_id"] = deviceId }
                    });
                    break; // VOICE_SETTINGS_UPDATE refreshes the widget
                }
                // Unknown commands are only logged; no result is sent back.
                default:
                    Log.Write($"Unknown command: {cmd}");
                    break;
            }
        }
        catch (Exception e)
        {
            // Failures in the remaining commands, including timeouts and disconnects, are logged
            // and reported as a failed result.
            Log.Write($"Command {cmd} failed: {e.Message}");
            Relay.SendCommandResult(cmd, false, e.Message);
        }
    }

    /// <summary>Forget the token and run the full AUTHORIZE handshake again — the
    /// fix when the user declines, times out, or the token has gone stale.</summary>
    public static void Reauthorize()
    {
        // Wipe only the token bound to the current user (or the READY user).
        HelperConfig.SetToken("", User?["id"]?.ToString() ?? _readyUserId);
        // Reconfigure drops the pipe, so the connection loop starts a new session and
        // authenticates again.
        Reconfigure();  // drop the pipe so the loop authorizes for real
    }

    /// <summary>Snapshot of connection, user, voice, video and channel state sent
    /// to the widget plugin.</summary>
    public static string StateJson()
    {
        // Built fresh on each call from the cached state. Without voice settings the defaults are
        // unmuted, voice activity and volumes of 100.
        var voice = VoiceSettings ?? new JsonObject();
        string myId = User?["id"]?.GetValue<string>() ?? "";
        // The mute and deaf flags combine server and self flags. Participants are deep-cloned
        // because a JsonNode can have only one parent: adding the shared rows directly would bind
        // them to this tree, and the next call would fail to add them again.
        var state = new JsonObject
        {
            ["type"] = "STATE",
            ["autostart"] = Autostart.IsEnabled(),
            ["helperVersion"] = "1.3.0",
            ["phase"] = Phase,
            ["message"] = Message,
            ["user"] = User == null ? null : new JsonObject
            {
                ["id"] = User["id"]?.ToString(),
                ["username"] = User["username"]?.GetValue<string>(),
                ["avatarUrl"] = AvatarUrl(User),
            },
            ["voice"] = new JsonObject
            {
                ["mute"] = Bool(voice, "mute") || Bool(voice, "self_mute"),
                ["deaf"] = Bool(voice, "deaf") || Bool(voice, "self_deaf"),
                ["inputMode"] = voice["mode"]?["type"]?.GetValue<string>() == "PUSH_TO_TALK"
                    ? "PUSH_TO_TALK" : "VOICE_ACTIVITY",
                ["inputVolume"] = (int)Math.Round(voice["input"]?["volume"]?.GetValue<double>() ?? 100),
                // 0-200, the same scale as per-participant volume.
                ["outputVolume"] = (int)Math.Round(voice["output"]?["volume"]?.GetValue<double>() ?? 100),
                // Input processing: null when Discord doesn't report it.
                ["noiseSuppression"] = OptBool(voice, "noise_suppression"),
                ["echoCancellation"] = OptBool(voice, "echo_cancellation"),
                ["automaticGainControl"] = OptBool(voice, "automatic_gain_control"),
                // Selected device ids + available lists (id/name) as Discord
                // reports them.
                ["inputDeviceId"] = voice["input"]?["device_id"]?.ToString() ?? "",
                ["outputDeviceId"] = voice["output"]?["device_id"]?.ToString() ?? "",
                ["inputDevices"] = Devices(voice["input"]?["available_devices"] as JsonArray),
                ["outputDevices"] = Devices(voice["output"]?["available_devices"] as JsonArray),
            },
            ["video"] = new JsonObject
            {
                ["camera"] = Camera,
                ["stream"] = Stream,
                ["streamApp"] = StreamApp,
                // Whether the granted scopes allow the camera / screen share.
                ["cameraOk"] = GrantedScopes?.Contains("rpc.video.write") == true,
                ["streamOk"] = GrantedScopes?.Contains("rpc.screenshare.write") == true,
            },
            ["channel"] = Channel == null ? null : new JsonObject
            {
                ["id"] = Channel["id"]!.GetValue<string>(),
                ["name"] = Channel["name"]!.GetValue<string>(),
                ["guildId"] = Channel["guildId"]?.GetValue<string>() ?? "",
                // When this call started (first seen in the current channel):
                // every widget measures against this one clock.
                ["since"] = ChannelSince,
                ["participants"] = new JsonArray(
                    Participants.Select(p => (JsonNode)p.DeepClone()).ToArray()),
            },
        };
        return state.ToJsonString();
    }
}
