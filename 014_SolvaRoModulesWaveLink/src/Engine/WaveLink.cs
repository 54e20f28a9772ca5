/*
 * Keeps a WebSocket JSON-RPC session open to a running Wave Link app and turns its state into one
 * uniform mixer snapshot. Watch renews a lease and starts Loop. Loop calls TryConnect, which
 * probes ports, learns the API version from getApplicationInfo, loads the raw state through
 * LoadAll and subscribes to meters. A Receive task per socket completes pending Call requests by
 * id and hands notifications to Notify. Notify merges changes into the raw state and calls
 * Rebuild, or schedules a full reload. Snapshots go out through Send after a 50 ms debounce,
 * meters through Levels on a 66 ms timer, and Command turns mixer operations into API-specific
 * requests.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using SolvaRo;

namespace SolvaRo.Modules.WaveLink.Engine;

/// <summary>
/// Elgato Wave Link as a Mixer core: the channel faders, the mixes ("Monitor Mix"/"Stream Mix"
/// on Wave Link 2, the app's own mixes on 3), the outputs and microphone, plus channel icons
/// and live meters. Wave Link 3 is reached on the port read from
/// %LOCALAPPDATA%\Packages\Elgato.WaveLink_*\LocalState\ws-info.json or on 1884-1893;
/// 2.x on ports 1824-1833. The running app is found by its process
/// (3 = Elgato.WaveLink, 2 = WaveLink).
/// </summary>
internal sealed class WaveLink
{
    /// <summary>Elgato's Wave Link package family.</summary>
    private const string Package = "Elgato.WaveLink_g54w8ztgkx496";

    /// <summary>Wave Link 2 mix ids.</summary>
    private const string Mix2Local = "com.elgato.mix.local";
    /// <summary>
    /// These two ids serve as the mix ids in the API 2 snapshot, as the mixerID sent back in API 2
    /// commands, and, prefixed with "m:", as the meter keys for the two mixes.
    /// </summary>
    private const string Mix2Stream = "com.elgato.mix.stream";

    /// <summary>
    /// Read only while the Wave Link 3 process runs; its "port" field becomes the first candidate
    /// port in TryConnect.
    /// </summary>
    private static string WsInfoPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Packages", Package, "LocalState", "ws-info.json");
    /// <summary>
    /// Used both to detect an installed Wave Link 2 (Installed) and to launch it (Open).
    /// </summary>
    private static string Exe2 => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "Elgato", "WaveLink", "WaveLink.exe");

    /// <summary>
    /// Guards the lease, the loop token source, the raw arrays, the snapshot, icons, subscriptions
    /// and levels; C# forbids await inside a lock, so every guarded section is synchronous.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Watch moves it 60 s ahead; Loop ends once the current time passes it, so a caller that stops
    /// calling Watch lets the session close within about a minute plus one loop delay.
    /// </summary>
    private DateTimeOffset _lease = DateTimeOffset.MinValue;     // Mixer-desired-state lease
    /// <summary>
    /// Non-null while a loop runs; Watch uses it to avoid starting a second loop, and Loop clears
    /// it on exit only if it still holds that loop's own token.
    /// </summary>
    private CancellationTokenSource? _loopCts;
    /// <summary>
    /// Current socket, published by TryConnect and cleared by Close; Receive compares against it so
    /// that an older reader ending does not close a newer session.
    /// </summary>
    private ClientWebSocket? _ws;
    /// <summary>
    /// ClientWebSocket allows only one send in progress at a time, so Call serializes SendAsync
    /// through this one-slot semaphore.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// JSON-RPC request id, incremented atomically by each Call; the first request uses id 1.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// Set by TryConnect from getApplicationInfo; every branch in LoadAll, Notify, Rebuild and
    /// Command that is not for 3 treats the session as API 2.
    /// </summary>
    private int _api;                                            // 3, 2, 0 = unknown
    /// <summary>
    /// Request id → waiting completion. Receive completes and removes entries, Call removes its own
    /// on send failure or timeout, and Close completes all of them with null.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode?>> _pending = new();
    private string _version = "";
    /// <summary>
    /// Last status set: "on", "off", "connecting" or "missing"; SetStatus skips repeats of any
    /// status except "on".
    /// </summary>
    private string _status = "off";
    // raw state per API
    private JsonArray _channels = [], _mixes = [], _outDevs = [], _inDevs = [];
    private JsonObject? _mainOut;                                // API 3
    private JsonObject? _out2, _outs2, _mic2;                    // API 2
    /// <summary>
    /// Normalized state handed out by Snapshot and pushed by PushSnapshot; it is always replaced
    /// whole and never edited in place, so a clone taken under the lock is consistent.
    /// </summary>
    private JsonObject _snap = Snapshot0("off");
    /// <summary>
    /// JSON text of the last pushed snapshot, letting PushSnapshot skip pushes that would repeat
    /// it.
    /// </summary>
    private string _snapText = "";
    private readonly Dictionary<string, string> _icons = [];     // icon key → data URI
    private readonly HashSet<string> _subscribed = [];           // "type:id"
    private readonly Dictionary<string, double[]> _levels = [];  // realtime meters: "c:"/"m:" + id → [L,R]
    /// <summary>
    /// Set by meter notifications and cleared by FlushLevels, so the meter timer emits only after
    /// new data has arrived.
    /// </summary>
    private bool _levelsDirty;
    /// <summary>
    /// Created on the first successful connection of a session and disposed by Close.
    /// </summary>
    private Timer? _levelTimer;
    /// <summary>
    /// One-shot debounce timer: each Rebuild re-arms it to 50 ms, so a burst of changes produces a
    /// single snapshot push.
    /// </summary>
    private Timer? _snapTimer;
    /// <summary>
    /// The pending delayed reload; Refetch starts a new one only after this one has completed.
    /// </summary>
    private Task? _refetch;

    /// <summary>
    /// Carries WAVELINK snapshot messages and WAVELINK_ICON messages; Emit logs any exception a
    /// handler throws.
    /// </summary>
    public event Action<JsonObject>? Send;
    /// <summary>Meter levels per channel and mix, 0-100.</summary>
    public event Action<JsonObject>? Levels;

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while Rebuild adds or
    /// replaces icons.
    /// </summary>
    public IReadOnlyDictionary<string, string> Icons { get { lock (_gate) return new Dictionary<string, string>(_icons); } }

    /// <summary>
    /// True when either the Wave Link 3 package folder or the Wave Link 2 executable exists; it
    /// decides between "off" and "missing".
    /// </summary>
    public static bool Installed() =>
        Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", Package))
        || File.Exists(Exe2);
    /// <summary>
    /// Matches by process name only and disposes each Process object it gets back.
    /// </summary>
    private static bool Running(string name)
    {
        Process[] p = Process.GetProcessesByName(name);
        bool any = p.Length > 0;
        foreach (Process x in p)
            x.Dispose();
        return any;
    }
    private static bool Running3() => Running("Elgato.WaveLink");
    private static bool Running2() => Running("WaveLink");

    /// <summary>
    /// Deep clone, so callers can neither change the shared snapshot nor see a half-built one.
    /// </summary>
    public JsonObject Snapshot() { lock (_gate) return (JsonObject)_snap.DeepClone(); }

    /// <summary>
    /// Empty snapshot for a status. Rebuild fills it under "on", and SetStatus uses it as the whole
    /// state for every other status; Installed() checks the file system on each call.
    /// </summary>
    private static JsonObject Snapshot0(string status) => new()
    {
        ["status"] = status, ["installed"] = Installed(), ["api"] = 0, ["version"] = "",
        ["mixes"] = new JsonArray(), ["channels"] = new JsonArray(), ["outputs"] = new JsonArray(),
        ["mic"] = null,
    };

    // ─── lifecycle ───
    // Watch renews a 60 s lease and starts the loop; the loop keeps the connection up
    // while the lease holds and Allowed() says yes.
    public void Watch()
    {
        // Renewing the lease and checking for a running loop share the lock, so two concurrent
        // Watch calls start only one loop.
        lock (_gate)
        {
            _lease = DateTimeOffset.UtcNow.AddSeconds(60);
            // A loop is already running: only the lease is renewed.
            if (_loopCts != null) return;
            _loopCts = new CancellationTokenSource();
            CancellationToken ct = _loopCts.Token;
            // Fire-and-forget; Loop catches and logs its own exceptions.
            _ = Task.Run(() => Loop(ct));
        }
    }

    public void Stop()
    {
        // Cancelling makes Loop's pending delay throw and exit. Close also runs here, so the
        // socket drops at once; the second Close from Loop's finally finds no socket.
        lock (_gate) { _loopCts?.Cancel(); _loopCts = null; }
        Close();
    }

    private bool Leased { get { lock (_gate) return DateTimeOffset.UtcNow < _lease; } }

    private async Task Loop(CancellationToken ct)
    {
        // On any exit the finally clears _loopCts only if it still belongs to this loop, because
        // Stop followed by Watch may already have installed a new one; it then closes the session.
        try
        {
            // Each pass re-checks cancellation, the lease and the Allowed hook, so turning off any
            // of them ends the session through the finally block.
            while (!ct.IsCancellationRequested && Leased && Allowed())
            {
                // Local copy, because Receive or Close can null the field at any time.
                ClientWebSocket? ws = _ws;
                if (ws == null || ws.State != WebSocketState.Open)
                {
                    // After a failed attempt the status shows what was found: a running process
                    // gives "connecting", otherwise an installed app gives "off", else "missing";
                    // the next attempt follows 3 s later.
                    if (!await TryConnect(ct))
                    {
                        SetStatus(Running3() || Running2() ? "connecting" : Installed() ? "off" : "missing");
                        await Task.Delay(3000, ct);
                        continue;
                    }
                }
                // While connected the loop only polls once a second; the data itself arrives
                // through Receive.
                await Task.Delay(1000, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Write("Wave Link: " + ex.Message); }
        finally { lock (_gate) if (_loopCts?.Token == ct) _loopCts = null; Close(); }
    }

    /// <summary>Try every candidate port for either API; return true once a session is open
    /// and subscribed (the socket then lives on while Wave Link lives).</summary>
    private async Task<bool> TryConnect(CancellationToken ct)
    {
        // candidate ports, most specific first
        List<int> ports = [];
        // Wave Link 3 candidates come first: the ws-info.json port, then 1884-1893 without
        // repeating it. Example: a file port of 1886 gives 1886, 1884, 1885, 1887…1893.
        if (Running3())
        {
            try
            {
                // The catch ignores a missing or unreadable file and a non-integer port, and the
                // pattern keeps only positive ports.
                JsonObject? info = JsonNode.Parse(File.ReadAllText(WsInfoPath))?.AsObject();
                if (info?["port"]?.GetValue<int>() is > 0 and int p) ports.Add(p);
            }
            catch { }
            for (int p = 1884; p <= 1893; p++) if (!ports.Contains(p)) ports.Add(p);
        }
        // Wave Link 2 ports follow any Wave Link 3 ports. If neither process runs, the list is
        // empty and the method returns false.
        if (Running2()) for (int p = 1824; p <= 1833; p++) ports.Add(p);
        foreach (int port in ports)
        {
            // Cancellation is checked between ports; each connect attempt is also bounded by an
            // 800 ms timeout linked to ct.
            if (ct.IsCancellationRequested) return false;
            // A fresh socket for each port, because a ClientWebSocket can only be connected once.
            var ws = new ClientWebSocket();
            ws.Options.Proxy = null; // a local app: don't let system proxy/TLS-inspection settings break ws://
            ws.Options.SetRequestHeader("Origin", "streamdeck://");
            try
            {
                using CancellationTokenSource to = CancellationTokenSource.CreateLinkedTokenSource(ct);
                to.CancelAfter(800);
                await ws.ConnectAsync(new($"ws://127.0.0.1:{port}"), to.Token);
            }
            catch { ws.Dispose(); continue; }
            // The socket is published and its reader started before the first request, since Call
            // sends through _ws and only Receive can complete the reply.
            _ws = ws;
            _ = Task.Run(() => Receive(ws));
            // No reply within 2 s gives null info, which leads to api 0 and the next port.
            JsonObject? info = await Call("getApplicationInfo", null, 2000) as JsonObject;
            string app = (string?)info?["appID"] ?? "";
            // appID "EWL" gives 3. appID "egwl" in any case, or appName "Elgato Wave Link", gives
            // 2. Anything else gives 0.
            int api = app == "EWL" ? 3 : app.Equals("egwl", StringComparison.OrdinalIgnoreCase) || (string?)info?["appName"] == "Elgato Wave Link" ? 2 : 0;
            // Close releases the socket and resets state before the next port is tried.
            if (api == 0) { Close(); continue; }
            // A new session drops the subscription keys and meters of any earlier one, so
            // Subscribe sends them again.
            lock (_gate) { _api = api; _version = (string?)info?["version"] ?? (api == 2 ? "2" : "3"); _subscribed.Clear(); _levels.Clear(); }
            Log.Write($"Wave Link {_version} (API {api}, revision {info?["interfaceRevision"]}) on port {port}");
            // If the first load fails, the remaining ports are not tried; Loop retries the whole
            // probe after its delay.
            if (!await LoadAll()) { Close(); return false; }
            SetStatus("on");
            // About 15 Hz meter refresh; ??= keeps an existing timer instead of stacking a second
            // one.
            _levelTimer ??= new Timer(_ => FlushLevels(), null, 66, 66); // meter refresh
            return true;
        }
        return false;
    }

    private void Close()
    {
        // The field is cleared before the abort, so Loop and Call see no socket while it is being
        // torn down.
        ClientWebSocket? ws = _ws; _ws = null;
        if (ws != null) { try { ws.Abort(); } catch { } ws.Dispose(); }
        // Waiting Calls resolve with null at once instead of running out their timeout.
        foreach (KeyValuePair<int, TaskCompletionSource<JsonNode?>> p in _pending) p.Value.TrySetResult(null);
        _pending.Clear();
        _levelTimer?.Dispose(); _levelTimer = null;
        // Only the raw state is cleared here; the snapshot is replaced by SetStatus below when a
        // live session ends, and _icons is kept across sessions.
        lock (_gate)
        {
            _channels = []; _mixes = []; _outDevs = []; _inDevs = [];
            _mainOut = null; _out2 = _outs2 = _mic2 = null;
            _subscribed.Clear(); _levels.Clear();
        }
        // Status changes here only for a session that was "on"; during probing Loop sets the
        // status itself. The new status also replaces the snapshot with an empty one.
        if (_status == "on") SetStatus(Installed() ? "off" : "missing");
    }

    // ─── transport ───
    private async Task<JsonNode?> Call(string method, JsonObject? args = null, int timeoutMs = 4000)
    {
        // Returns the reply's result. It returns null when there is no open socket, the send
        // fails, the timeout passes, the reply is an error or Close runs, and callers cannot tell
        // these cases apart.
        ClientWebSocket? ws = _ws;
        if (ws == null || ws.State != WebSocketState.Open) return null;
        int id = Interlocked.Increment(ref _nextId);
        // RunContinuationsAsynchronously stops Receive's loop from running the caller's
        // continuation inline when it completes the request.
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a reply that arrives quickly still finds its entry.
        _pending[id] = tcs;
        var msg = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
        if (args != null) msg["params"] = args;
        await _sendLock.WaitAsync();
        try { await ws.SendAsync(Encoding.UTF8.GetBytes(msg.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch { _pending.TryRemove(id, out _); return null; }
        finally { _sendLock.Release(); }
        // After a timeout the entry is removed; a late reply then finds no entry and Receive drops
        // it.
        Task win = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
        _pending.TryRemove(id, out _);
        return ReferenceEquals(win, tcs.Task) ? tcs.Task.Result : null;
    }

    private async Task Receive(ClientWebSocket ws)
    {
        // 64 KiB chunk buffer. The fragments of one message collect in ms until EndOfMessage, so
        // larger messages are still parsed whole.
        byte[] buf = new byte[65536];
        var ms = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                ms.SetLength(0);
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buf, CancellationToken.None);
                    // A close frame ends the reader; the finally then closes the session if this
                    // socket is still the current one.
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                JsonObject? msg;
                // Parses straight from the stream's buffer without a copy; a message that fails to
                // parse is skipped.
                try { msg = JsonNode.Parse(ms.GetBuffer().AsSpan(0, (int)ms.Length)) as JsonObject; }
                catch { continue; }
                if (msg == null) continue;
                // A message carrying an id plus a result or error is a reply; otherwise a message
                // with a method is a notification, and anything else is ignored.
                if (msg["id"] is JsonValue jv && jv.TryGetValue(out int mid) && (msg.ContainsKey("result") || msg.ContainsKey("error")))
                {
                    if (!_pending.TryRemove(mid, out TaskCompletionSource<JsonNode?>? c)) continue;
                    // An error reply completes the call with null, the same as a timeout.
                    c.TrySetResult(msg["error"] == null ? msg["result"] : null);
                    continue;
                }
                string? method = (string?)msg["method"];
                if (method == null) continue;
                // Missing params become an empty object, and an exception in Notify is logged
                // without ending the reader.
                try { Notify(method, msg["params"] as JsonObject ?? new()); }
                catch (Exception ex) { Log.Write($"Wave Link {method}: {ex.Message}"); }
            }
        }
        catch { }
        finally { if (ReferenceEquals(_ws, ws)) Close(); }
    }

    // ─── data ───
    private async Task<bool> LoadAll()
    {
        // API 3 sends four requests one after another. Channels and mixes are required; missing
        // device lists become empty, and a missing main output becomes null.
        if (_api == 3)
        {
            JsonObject? ch = await Call("getChannels") as JsonObject;
            JsonObject? mx = await Call("getMixes") as JsonObject;
            JsonObject? outs = await Call("getOutputDevices") as JsonObject;
            JsonObject? ins = await Call("getInputDevices") as JsonObject;
            if (ch == null || mx == null) return false;
            lock (_gate)
            {
                // The deep clones detach the nodes from the reply tree, because a JsonNode can
                // belong to only one parent.
                _channels = ch["channels"]?.DeepClone() as JsonArray ?? [];
                _mixes = mx["mixes"]?.DeepClone() as JsonArray ?? [];
                _outDevs = outs?["outputDevices"]?.DeepClone() as JsonArray ?? [];
                _mainOut = outs?["mainOutput"]?.DeepClone() as JsonObject;
                _inDevs = ins?["inputDevices"]?.DeepClone() as JsonArray ?? [];
            }
        }
        else
        {
            // API 2 needs only the input configs, as an array; the output config, the outputs and
            // the microphone are optional.
            JsonNode? inp = await Call("getInputConfigs");
            JsonObject? outc = await Call("getOutputConfig") as JsonObject;
            JsonObject? outs = await Call("getOutputs") as JsonObject;
            JsonNode? mic = await Call("getMicrophoneConfig");
            if (inp is not JsonArray arr) return false;
            lock (_gate)
            {
                _channels = (JsonArray)arr.DeepClone();
                _out2 = outc?.DeepClone() as JsonObject;
                _outs2 = outs?.DeepClone() as JsonObject;
                // Only the first microphone config is kept.
                _mic2 = (mic is JsonArray ia ? ia.FirstOrDefault()?.DeepClone() : null) as JsonObject;
            }
        }
        Rebuild();
        // Rebuild also starts a Subscribe on API 3; the _subscribed set stops the two runs from
        // sending the same subscription twice.
        await Subscribe();
        return true;
    }

    /// <summary>Tell Wave Link what to push: Wave Link 3 needs explicit meter
    /// subscriptions, one per channel and mix, each sent once per session.
    /// Wave Link 2 has no subscriptions.</summary>
    private async Task Subscribe()
    {
        if (_api != 3) return;
        // Ids are gathered under the lock, and requests are sent outside it because Call awaits.
        var wants = new List<(string Type, string Id)>();
        lock (_gate)
        {
            foreach (JsonNode? c in _channels) { string? id = (string?)c?["id"]; if (id != null) wants.Add(("channel", id)); }
            foreach (JsonNode? mx in _mixes) { string? id = (string?)mx?["id"]; if (id != null) wants.Add(("mix", id)); }
        }
        foreach ((string type, string id) in wants)
        {
            // The key is recorded before the request is sent, and the request's result is not
            // checked.
            lock (_gate) { if (!_subscribed.Add(type + ":" + id)) continue; }
            await Call("setSubscription", new JsonObject { ["levelMeterChanged"] = new JsonObject { ["type"] = type, ["id"] = id, ["isEnabled"] = true } }, 2000);
        }
    }

    /// <summary>
    /// While a reload is pending or running, further requests are dropped. The 120 ms delay lets a
    /// burst of change notifications settle before a single LoadAll.
    /// </summary>
    private void Refetch()
    {
        Task? rt = _refetch;
        if (rt is { IsCompleted: false }) return;
        _refetch = Task.Run(async () => { await Task.Delay(120); await LoadAll(); });
    }

    // ─── notifications ───
    private void Notify(string method, JsonObject p)
    {
        // API 3 notifications carry the changed objects, so most are merged in place; API 2
        // notifications are handled after this block.
        if (_api == 3)
        {
            switch (method)
            {
                case "levelMeterChanged":
                    lock (_gate)
                    {
                        // Channels and mixes share _levels and are kept apart by the c:/m: prefix.
                        // Example: channel "x" with left 0.5 and right 0.25 is stored as c:x →
                        // [50, 25].
                        foreach ((JsonArray? arr, string tag) in new[] { (p["channels"] as JsonArray, "c:"), (p["mixes"] as JsonArray, "m:") })
                        {
                            if (arr == null) continue;
                            foreach (JsonNode? n in arr)
                            {
                                string? id = (string?)n?["id"];
                                if (id != null) _levels[tag + id] = [Pct(n!["levelLeftPercentage"]), Pct(n!["levelRightPercentage"])];
                            }
                        }
                        _levelsDirty = true;
                    }
                    return; // meters go out through the level timer, not through snapshots
                // Single-object changes are merged field by field into the raw entry with the same
                // id, then the snapshot is rebuilt.
                case "channelChanged": MergeById(_channels, p); break;
                case "mixChanged": MergeById(_mixes, p); break;
                case "outputDeviceChanged": MergeDevice(_outDevs, p, "outputs"); break;
                case "inputDeviceChanged": MergeDevice(_inDevs, p, "inputs"); break;
                // Replaces the whole device list, and the main output only when the notification
                // includes one.
                case "outputDevicesChanged":
                    lock (_gate) { if (p["outputDevices"] is JsonArray a) _outDevs = (JsonArray)a.DeepClone(); if (p["mainOutput"] is JsonObject o) _mainOut = (JsonObject)o.DeepClone(); }
                    break;
                case "mainOutputDeviceChanged":
                    lock (_gate) { if (p["mainOutput"] is JsonObject o) _mainOut = (JsonObject)o.DeepClone(); }
                    break;
                // Changes to the set of channels, mixes or input devices need a full reload rather
                // than a merge.
                case "inputDevicesChanged": case "channelsChanged": case "mixesChanged":
                    Refetch(); return;
                // Unknown notifications are ignored without a rebuild.
                default: return;
            }
            Rebuild();
            return;
        }
        // API 2
        if (method == "realTimeChanges")
        {
            lock (_gate)
            {
                // Accepts both key casings for the mixer list.
                JsonArray? list = p["mixerList"] as JsonArray ?? p["MixerList"] as JsonArray;
                if (list != null)
                    foreach (JsonNode? ch in list)
                    {
                        string? id = (string?)ch?["identifier"];
                        // Per channel only the monitor ("localMixer") meter is stored.
                        if (id != null && ch?["localMixer"] is JsonObject lm)
                            _levels["c:" + id] = [Pct(lm["levelLeft"]), Pct(lm["levelRight"])];
                    }
                // The two mix meters are keyed by the fixed Wave Link 2 mix ids.
                if (p["localMixer"] is JsonObject lx) _levels["m:" + Mix2Local] = [Pct(lx["levelLeft"]), Pct(lx["levelRight"])];
                if (p["streamMixer"] is JsonObject sx) _levels["m:" + Mix2Stream] = [Pct(sx["levelLeft"]), Pct(sx["levelRight"])];
                _levelsDirty = true;
            }
            return; // meters go out through the level timer, not through snapshots
        }
        // foreground-app notifications are ignored; any other notification triggers a refetch
        if (method is "foregroundAppNameChanged" or "foregroundAppIdentifierChanged") return;
        // API 2 changes are not merged; each one schedules a full reload, which Refetch coalesces.
        Refetch();
    }

    /// <summary>Meter from 0-1 to a 0-100 percentage.</summary>
    private static double Pct(JsonNode? n) { try { return Math.Round(Math.Clamp(n?.GetValue<double>() ?? 0, 0, 1) * 100.0, 1); } catch { return 0; } }

    /// <summary>
    /// Copies each field of the notification onto the entry with the same id, replacing nested
    /// values whole. An unknown id means the list is out of date, so a full reload is scheduled.
    /// </summary>
    private void MergeById(JsonArray list, JsonObject p)
    {
        lock (_gate)
        {
            string? id = (string?)p["id"];
            if (id == null) return;
            JsonObject? target = list.OfType<JsonObject>().FirstOrDefault(x => (string?)x["id"] == id);
            if (target == null) { Refetch(); return; }
            // Each value is cloned, because the notification's nodes already have a parent.
            foreach (KeyValuePair<string, JsonNode?> kv in p) target[kv.Key] = kv.Value?.DeepClone();
        }
    }
    /// <summary>
    /// Same as MergeById, except that the sub array (outputs or inputs) is merged entry by entry by
    /// id, so a notification naming one changed output keeps its siblings.
    /// </summary>
    private void MergeDevice(JsonArray list, JsonObject p, string sub)
    {
        lock (_gate)
        {
            string? id = (string?)p["id"];
            if (id == null) return;
            JsonObject? target = list.OfType<JsonObject>().FirstOrDefault(x => (string?)x["id"] == id);
            if (target == null) { Refetch(); return; }
            foreach (KeyValuePair<string, JsonNode?> kv in p)
            {
                // The element-wise merge applies only when both sides hold an array; otherwise the
                // value replaces the old one whole.
                if (kv.Key == sub && kv.Value is JsonArray incoming && target[sub] is JsonArray current)
                {
                    foreach (JsonObject part in incoming.OfType<JsonObject>())
                    {
                        JsonObject? c = current.OfType<JsonObject>().FirstOrDefault(x => (string?)x["id"] == (string?)part["id"]);
                        // Sub-entries with an id not yet known are skipped, without a reload.
                        if (c != null) foreach (KeyValuePair<string, JsonNode?> f in part) c[f.Key] = f.Value?.DeepClone();
                    }
                    continue;
                }
                target[kv.Key] = kv.Value?.DeepClone();
            }
        }
    }

    // ─── snapshot building ───
    private static double Lvl(JsonNode? n, double scale) { try { return Math.Round(Math.Clamp((n?.GetValue<double>() ?? 0) * scale, 0, 100)); } catch { return 0; } }
    /// <summary>
    /// Missing or non-boolean values read as false.
    /// </summary>
    private static bool B(JsonNode? n) { try { return n?.GetValue<bool>() ?? false; } catch { return false; } }
    /// <summary>
    /// Missing or non-string values read as "".
    /// </summary>
    private static string S(JsonNode? n) { try { return n?.GetValue<string>() ?? ""; } catch { return ""; } }
    /// <summary>Wave Link 2 sends a mixer as an array: the mute flag first, the level second.</summary>
    internal static bool Mute(JsonNode? a) => a is JsonArray x && x.Count > 0 && B(x[0]);
    /// <summary>
    /// The level is the second element, already on 0-100 (scale 1), clamped and rounded; e.g.
    /// [false, 42.3] → 42, and an array shorter than two → 0.
    /// </summary>
    internal static double Lvl2(JsonNode? a) => a is JsonArray x && x.Count > 1 ? Lvl(x[1], 1) : 0;

    /// <summary>
    /// Builds a new snapshot from the raw state under the lock. Icon changes are collected there
    /// and emitted after the lock is released, followed by a debounced snapshot push.
    /// </summary>
    private void Rebuild()
    {
        var emit = new List<(string, string)>();
        lock (_gate)
        {
            var s = Snapshot0("on");
            s["api"] = _api; s["version"] = _version;
            var mixes = (JsonArray)s["mixes"]!;
            var channels = (JsonArray)s["channels"]!;
            var outputs = (JsonArray)s["outputs"]!;
            if (_api == 3)
            {
                // API 3 levels are 0-1 and become whole percentages, e.g. 0.42 → 42.
                foreach (JsonObject m in _mixes.OfType<JsonObject>())
                    mixes.Add(new JsonObject
                    {
                        ["id"] = S(m["id"]), ["name"] = S(m["name"]), ["level"] = Lvl(m["level"], 100), ["muted"] = B(m["isMuted"]),
                        ["icon"] = S(m["image"]?["name"]),
                    });
                foreach (JsonObject ch in _channels.OfType<JsonObject>())
                {
                    string id = S(ch["id"]);
                    // A channel's sends into each mix, keyed by mix id.
                    var targets = new JsonObject();
                    foreach (JsonObject mx in (ch["mixes"] as JsonArray ?? []).OfType<JsonObject>())
                        targets[S(mx["id"])] = new JsonObject { ["level"] = Lvl(mx["level"], 100), ["muted"] = B(mx["isMuted"]) };
                    var apps = new JsonArray();
                    foreach (JsonObject a in (ch["apps"] as JsonArray ?? []).OfType<JsonObject>()) apps.Add(S(a["name"]));
                    string b64 = S(ch["image"]?["imgData"]), icon = "";
                    // Icons are keyed "wl:" + channel id. Only new or changed data URIs are
                    // emitted, so repeated rebuilds do not resend images.
                    if (b64.Length > 0)
                    {
                        icon = "wl:" + id;
                        string uri = "data:image/png;base64," + b64;
                        if (!_icons.TryGetValue(icon, out string? old) || old != uri) { _icons[icon] = uri; emit.Add((icon, uri)); }
                    }
                    channels.Add(new JsonObject
                    {
                        ["id"] = id, ["name"] = S(ch["name"]), ["kind"] = S(ch["type"]).ToLowerInvariant(),
                        ["level"] = Lvl(ch["level"], 100), ["muted"] = B(ch["isMuted"]),
                        ["mixes"] = targets, ["apps"] = apps, ["icon"] = icon,
                    });
                }
                // An output is marked main only when both its device id and its output id match
                // the main output.
                string curDev = S(_mainOut?["outputDeviceId"]), curOut = S(_mainOut?["outputId"]);
                foreach (JsonObject dev in _outDevs.OfType<JsonObject>())
                    foreach (JsonObject o in (dev["outputs"] as JsonArray ?? []).OfType<JsonObject>())
                        outputs.Add(new JsonObject
                        {
                            ["id"] = S(o["id"]), ["dev"] = S(dev["id"]),
                            ["name"] = S(o["name"]) is { Length: > 0 } n ? n : S(dev["name"]),
                            ["mix"] = S(o["mixId"]), ["level"] = Lvl(o["level"], 100),
                            ["muted"] = B(o["isMuted"]), ["main"] = S(dev["id"]) == curDev && S(o["id"]) == curOut,
                            ["wave"] = S(dev["deviceType"]) == "commonWave",
                        });
                // The microphone is the first input of the first "commonWave" input device, else
                // of the first input device at all; without inputs, mic stays null.
                JsonObject? mdev = _inDevs.OfType<JsonObject>().FirstOrDefault(d => S(d["deviceType"]) == "commonWave") ?? _inDevs.OfType<JsonObject>().FirstOrDefault();
                if (mdev?["inputs"] is JsonArray ins && ins.FirstOrDefault() is JsonObject mic)
                    s["mic"] = new JsonObject { ["id"] = S(mic["id"]), ["dev"] = S(mdev["id"]), ["name"] = S(mic["name"]), ["muted"] = B(mic["isMuted"]) };
            }
            else
            {
                // API 2 always lists the same two mixes; their level and mute come from the output
                // config's mixer arrays.
                mixes.Add(new JsonObject { ["id"] = Mix2Local, ["name"] = "Monitor Mix", ["level"] = Lvl2(_out2?["localMixer"]), ["muted"] = Mute(_out2?["localMixer"]), ["icon"] = "headphones" });
                mixes.Add(new JsonObject { ["id"] = Mix2Stream, ["name"] = "Stream Mix", ["level"] = Lvl2(_out2?["streamMixer"]), ["muted"] = Mute(_out2?["streamMixer"]), ["icon"] = "stream" });
                foreach (JsonObject ch in _channels.OfType<JsonObject>())
                {
                    // Only an explicit false isAvailable hides a channel; a channel with no flag
                    // is kept.
                    if (ch["isAvailable"] is { } v && !B(v)) continue;
                    string id = S(ch["identifier"]);
                    var targets = new JsonObject
                    {
                        [Mix2Local] = new JsonObject { ["level"] = Lvl2(ch["localMixer"]), ["muted"] = Mute(ch["localMixer"]) },
                        [Mix2Stream] = new JsonObject { ["level"] = Lvl2(ch["streamMixer"]), ["muted"] = Mute(ch["streamMixer"]) },
                    };
                    // API 2 icon data may already be a full data URI; bare base64 gets the PNG
                    // prefix.
                    string b64 = S(ch["iconData"]), icon = "";
                    if (b64.Length > 0)
                    {
                        icon = "wl:" + id;
                        string uri = b64.StartsWith("data:") ? b64 : "data:image/png;base64," + b64;
                        if (!_icons.TryGetValue(icon, out string? old) || old != uri) { _icons[icon] = uri; emit.Add((icon, uri)); }
                    }
                    // On API 2 a channel's own level and mute are its monitor-mix values.
                    channels.Add(new JsonObject
                    {
                        ["id"] = id, ["name"] = S(ch["name"]), ["kind"] = S(ch["inputType"]) == "1" || B(ch["isWaveMicInput"]) ? "hardware" : "software",
                        ["level"] = Lvl2(ch["localMixer"]), ["muted"] = Mute(ch["localMixer"]),
                        ["mixes"] = targets, ["apps"] = new JsonArray(), ["icon"] = icon,
                    });
                }
                // Only monitor-mix outputs are listed, with a fixed level of 100 and unmuted; main
                // marks the selected one by identifier.
                string cur = S(_outs2?["selectedOutput"]?["localMixer"]);
                foreach (JsonObject o in ((_outs2?["outputs"]?["localMixer"]) as JsonArray ?? []).OfType<JsonObject>())
                    outputs.Add(new JsonObject { ["id"] = S(o["identifier"]), ["dev"] = S(o["identifier"]), ["name"] = S(o["name"]), ["mix"] = Mix2Local, ["level"] = 100, ["muted"] = false, ["main"] = S(o["identifier"]) == cur, ["wave"] = false });
                // An empty microphone name falls back to "Microphone".
                if (_mic2 != null) s["mic"] = new JsonObject { ["id"] = S(_mic2["identifier"]), ["dev"] = S(_mic2["identifier"]), ["name"] = S(_mic2["name"]) is { Length: > 0 } mn ? mn : "Microphone", ["muted"] = B(_mic2["isMicMuted"]) };
            }
            _snap = s;
        }
        foreach ((string key, string uri) in emit)
            Emit(new JsonObject { ["type"] = "WAVELINK_ICON", ["key"] = key, ["dataUri"] = uri });
        // The debounce timer is created once and only re-armed afterwards.
        _snapTimer ??= new Timer(_ => PushSnapshot(), null, Timeout.Infinite, Timeout.Infinite);
        // Re-arming pushes the send back to 50 ms after the latest Rebuild.
        _snapTimer.Change(50, Timeout.Infinite);
        // Fire-and-forget, so channels or mixes that arrive by merge get meters without waiting
        // for a reload.
        if (_api == 3) _ = Subscribe(); // new mixes/channels need their meter subscription
    }

    /// <summary>
    /// Runs on the debounce timer and from SetStatus; it emits only when the JSON text differs from
    /// the last push.
    /// </summary>
    private void PushSnapshot()
    {
        JsonObject copy;
        lock (_gate) copy = (JsonObject)_snap.DeepClone();
        string text = copy.ToJsonString();
        if (text == _snapText) return;
        _snapText = text;
        Emit(new() { ["type"] = "WAVELINK", ["wavelink"] = copy });
    }

    private void SetStatus(string status)
    {
        // "On" is never skipped, but this method leaves the snapshot alone for it; Rebuild
        // supplies that snapshot.
        if (_status == status && status != "on") return;
        _status = status;
        // Every status other than "on" empties the snapshot and pushes it at once.
        if (status != "on") { lock (_gate) _snap = Snapshot0(status); PushSnapshot(); }
    }

    /// <summary>Meter refresh ~15 Hz: pushes the changed levels through the Levels event.</summary>
    private void FlushLevels()
    {
        // Sends every stored level, not only those that changed; e.g. {"c:x":[50,25]} for one
        // channel.
        JsonObject m;
        lock (_gate)
        {
            if (!_levelsDirty) return;
            _levelsDirty = false;
            m = [];
            foreach (KeyValuePair<string, double[]> n in _levels)
                m[n.Key] = new JsonArray(n.Value[0], n.Value[1]);
        }
        // Exceptions from Levels handlers are swallowed, so the timer keeps running.
        try { Levels?.Invoke(new() { ["type"] = "WAVELINK_LEVELS", ["levels"] = m }); } catch { }
    }

    /// <summary>
    /// Handler exceptions are logged rather than passed up into Rebuild or the timer.
    /// </summary>
    private void Emit(JsonObject m) { try { Send?.Invoke(m); } catch (Exception e) { Log.Write("Wave Link send: " + e.Message); } }

    // ─── commands ───
    public Func<bool> Allowed = () => true;

    /// <summary>op: channel {id, mix?, level?, mute?}, where mix is a mix id (empty = the
    /// channel itself on Wave Link 3, the monitor mix on Wave Link 2); mix {id, level?, mute?};
    /// output {id, dev?}; mic {mute?}; open.</summary>
    public async Task<(bool, string)> Command(string op, JsonObject msg)
    {
        // "open" works without a connection; every other op needs an open socket.
        if (op == "open") return Open();
        if (_ws?.State != WebSocketState.Open) return (false, "Wave Link is not running.");
        string id = S(msg["id"]), mix = S(msg["mix"]);
        // Level is clamped to 0-100; a missing or non-numeric level or mute is null and leaves
        // that property unchanged.
        double? level = msg["level"] is JsonValue lv && lv.TryGetValue(out double lf) ? Math.Clamp(lf, 0, 100) : null;
        bool? mute = msg["mute"] is JsonValue mv && mv.TryGetValue(out bool mb) ? mb : null;
        JsonNode? result = null;
        // API 3 takes levels as 0-1 with two decimals, e.g. 73 → 0.73.
        if (_api == 3)
        {
            switch (op)
            {
                case "channel":
                {
                    var args = new JsonObject { ["id"] = id };
                    // With a mix id the request changes the channel's send into that mix; without
                    // one it changes the channel itself.
                    if (mix.Length > 0)
                    {
                        var mixArgs = new JsonObject { ["id"] = mix };
                        if (level != null) mixArgs["level"] = Math.Round(level.Value / 100, 2);
                        if (mute != null) mixArgs["isMuted"] = mute.Value;
                        args["mixes"] = new JsonArray(mixArgs);
                    }
                    else
                    {
                        if (level != null) args["level"] = Math.Round(level.Value / 100, 2);
                        if (mute != null) args["isMuted"] = mute.Value;
                    }
                    result = await Call("setChannel", args);
                    break;
                }
                case "mix":
                {
                    var args = new JsonObject { ["id"] = id };
                    if (level != null) args["level"] = Math.Round(level.Value / 100, 2);
                    if (mute != null) args["isMuted"] = mute.Value;
                    result = await Call("setMix", args);
                    break;
                }
                case "output":
                    // The main output is chosen by device id ("dev") and output id.
                    result = await Call("setOutputDevice", new JsonObject { ["mainOutput"] = new JsonObject { ["outputDeviceId"] = S(msg["dev"]), ["outputId"] = id } });
                    break;
                case "mic":
                {
                    JsonObject? mc;
                    // The microphone comes from the snapshot, so it must have been built with a
                    // mic before this op can work.
                    lock (_gate) mc = _snap["mic"]?.DeepClone() as JsonObject;
                    if (mc == null) return (false, "No microphone in Wave Link.");
                    // Without a mute value the op toggles the current state.
                    bool m = mute ?? !B(mc["muted"]);
                    result = await Call("setInputDevice", new JsonObject { ["id"] = S(mc["dev"]), ["inputs"] = new JsonArray(new JsonObject { ["id"] = S(mc["id"]), ["isMuted"] = m }) });
                    break;
                }
                default: return (false, "Unknown Wave Link command.");
            }
        }
        else
        {
            // An empty mix means the monitor mix.
            string mixer = mix.Length > 0 ? mix : Mix2Local;
            switch (op)
            {
                case "channel":
                    // Level and mute go as separate requests with whole-number levels; result
                    // holds the last reply.
                    if (level != null) result = await Call("setInputConfig", new JsonObject { ["property"] = "Volume", ["identifier"] = id, ["mixerID"] = mixer, ["value"] = (int)Math.Round(level.Value), ["forceLink"] = false });
                    if (mute != null) result = await Call("setInputConfig", new JsonObject { ["property"] = "Mute", ["identifier"] = id, ["mixerID"] = mixer, ["value"] = mute.Value, ["forceLink"] = false });
                    break;
                case "mix":
                    if (level != null) result = await Call("setOutputConfig", new JsonObject { ["property"] = "Output Level", ["mixerID"] = id, ["value"] = (int)Math.Round(level.Value), ["forceLink"] = false });
                    if (mute != null) result = await Call("setOutputConfig", new JsonObject { ["property"] = "Output Mute", ["mixerID"] = id, ["value"] = mute.Value, ["forceLink"] = false });
                    break;
                case "output":
                {
                    string name;
                    lock (_gate)
                    {
                        // The output's name is looked up in the snapshot; an unknown id sends an
                        // empty name.
                        JsonObject? o = ((JsonArray)_snap["outputs"]!).OfType<JsonObject>().FirstOrDefault(x => S(x["id"]) == id);
                        name = o != null ? S(o["name"]) : "";
                    }
                    result = await Call("setSelectedOutput", new JsonObject { ["name"] = name, ["mixerID"] = Mix2Local, ["identifier"] = id });
                    break;
                }
                case "mic":
                {
                    JsonObject? mc;
                    lock (_gate) mc = _snap["mic"]?.DeepClone() as JsonObject;
                    if (mc == null) return (false, "No microphone in Wave Link.");
                    // Toggles when no mute value is given, as on API 3.
                    result = await Call("setMicrophoneConfig", new JsonObject { ["identifier"] = S(mc["id"]), ["property"] = "Microphone Mute", ["boolValue"] = mute ?? !B(mc["muted"]) });
                    break;
                }
                default: return (false, "Unknown Wave Link command.");
            }
            // Schedules a reload, so the snapshot picks up the change the command made.
            Refetch();
        }
        // Counts as success when a reply arrived or the socket is still open, so a timed-out
        // request on a live socket still returns true.
        return result != null || _ws?.State == WebSocketState.Open ? (true, "") : (false, "Wave Link is not running.");
    }

    /// <summary>Starts Wave Link: the packaged app (3) through its app id, else the
    /// desktop executable (2).</summary>
    private static (bool, string) Open()
    {
        // Launch failures come back as the exception message rather than being thrown.
        try
        {
            if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Packages", Package)))
            {
                // The packaged app is preferred and launched through the shell's apps folder by
                // its package app id.
                Process.Start(new ProcessStartInfo("explorer.exe", @"shell:AppsFolder\Elgato.WaveLink_g54w8ztgkx496!App") { UseShellExecute = true })?.Dispose();
                return (true, "");
            }
            if (File.Exists(Exe2))
            {
                // The working directory is set to the executable's own folder.
                Process.Start(new ProcessStartInfo(Exe2) { WorkingDirectory = Path.GetDirectoryName(Exe2), UseShellExecute = true })?.Dispose();
                return (true, "");
            }
            // Neither the package nor the executable exists.
            return (false, "Wave Link is not installed.");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
