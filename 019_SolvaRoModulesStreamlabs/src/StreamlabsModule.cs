using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SolvaRo.Modules.Streamlabs;

// SolvaRo's side of Labify: the widget reaches Streamlabs Desktop through SolvaRo instead of holding its own connection.
//
// Streamlabs Desktop listens for whoever runs on this PC; there's no token to copy and nothing to turn on, because the machine is the permission. Everything the widget does there travels down that same pipe: scenes, audio, going live, and a
// live picture, which comes from a projector window. Nothing of Streamlabs' own: no stream key, no settings; only what the widget asks for is passed on, and an outgoing request can only be one it identified itself by.
public sealed class StreamlabsModule : HubModule
{
    public override ModuleInfo Info { get; } = new()
    {
        Id = "streamlabs",
        Name = "Streamlabs Desktop",
        Summary = "Scenes, audio, the live picture and going live in Streamlabs Desktop, for the Labify widget.",
        Description = "Lets the Labify widget control Streamlabs Desktop on this PC over its local connection, so there's no token to copy and nothing to turn on in Streamlabs. It passes on only what the widget uses: scenes, sources, audio, streaming, recording, the replay buffer and studio mode. Streamlabs' settings and stream keys never leave it. With a projector window open in Streamlabs, it also sends the widget a live preview.",
        Image = "streamlabs.webp",
        UsedBy = ["Labify (iCUE)"],
        Guide = new ModuleGuide
        {
            Title = "Set up Labify",
            Steps =
            [
                new GuideStep
                {
                    Title = "Before you start",
                    Text = "Labify puts Streamlabs Desktop on your XENEON EDGE: the live picture, scenes, the audio mixer, buttons and the stream's health. You need:",
                    Items =
                    [
                        "Streamlabs Desktop on this PC.",
                        "iCUE 5.51 or newer, and the Labify widget from the Elgato Marketplace.",
                        "Streamlabs Desktop switched on here in SolvaRo. There's nothing else to install.",
                    ],
                    Bullets = true,
                    Links = [new GuideLink("Get Streamlabs Desktop", "https://streamlabs.com/streamlabs-live-streaming-software")],
                    Tip = "There's no token to copy and nothing to turn on in Streamlabs: this module talks to it directly.",
                },
                new GuideStep
                {
                    Title = "Add the widget in iCUE",
                    Items =
                    [
                        "Double-click labify.icuewidget, or in iCUE select your XENEON EDGE, go to Widgets and import it with +.",
                        "When iCUE asks what Labify may reach, allow it: SolvaRo and Streamlabs, both on this PC.",
                        "Drag Labify onto a screen area and size it however you like.",
                    ],
                    Tip = "Missed a permission? iCUE Settings → Widget Access changes it later.",
                },
                new GuideStep
                {
                    Title = "Allow Labify here",
                    Text = "The first time, Labify asks SolvaRo to control Streamlabs Desktop. SolvaRo shows the request with a 4-digit code, and the widget shows the same code.",
                    Items =
                    [
                        "Check that the code here matches the one on the XENEON EDGE.",
                        "Click Allow.",
                    ],
                    Tip = "Placed Labify more than once? One request covers every copy. Pressed Deny by mistake? Reset in this module's details asks again.",
                    Warning = "Only allow a widget showing the same code. An allowed widget can start your stream.",
                },
                new GuideStep
                {
                    Title = "Give each copy a job",
                    Text = "Add Labify more than once and pick each copy's Widget type in iCUE: Everything, Preview, Scenes, Buttons, Mixer or Status.",
                    Tip = "Everything else is in the widget's own settings: tap the gear.",
                },
                new GuideStep
                {
                    Title = "Add the preview (optional)",
                    Text = "Streamlabs Desktop can't send a picture on its own, so the preview comes from one of its projector windows.",
                    Items =
                    [
                        "On a Preview or Everything copy, tap Open a projector. Streamlabs opens its Output projector.",
                        "Leave that window open. It can sit behind other windows, but not minimized.",
                    ],
                    Tip = "A bigger projector window gives a sharper preview.",
                },
            ],
        },
    };

    public override bool RequiresApproval => true;

    private readonly object _gate = new();
    private readonly List<Session> _sessions = [];

    private const string P = "streamlabs.";

    private CancellationTokenSource? _cts;
    private Timer? _poll;
    /// <summary>
    /// 1 while a poll tick runs, 0 otherwise.
    /// </summary>
    private int _polling;

    // \\.\pipe\slobs is Streamlabs' own. SOLVARO_SLOBS_PIPE points it somewhere else; SolvaRo's own test mode depends on that.
    private string _pipe = "slobs";

    // What this computer has, and when it was last looked for. A Streamlabs install can begin underneath SolvaRo while it's running, so the absence of it is only a fact for so long.
    private volatile SlInstall _install = SlInstall.None;
    private bool _dryRun;
    private long _locatedAt;

    // Whether Streamlabs' pipe is there, and Streamlabs' process ids with the time they were looked up.
    private volatile bool _running;
    private HashSet<int> _pids = [];
    private long _pidsAt;

    // Streamlabs publishes no preview, so the picture is captured from a projector window. Windows captures one behind other windows just as well, but not one that's minimized.
    private volatile Preview.Projector? _projector;
    private Preview _preview;
    /// <summary>
    /// The window handle of the projector SolvaRo opened; 0 when there is none.
    /// </summary>
    private nint _opened;
    private readonly SemaphoreSlim _opening = new(1, 1);

    // The shape of Streamlabs' base canvas, asked for at most every 15 seconds while a projector is open; the preview is fitted to it.
    private double _aspect;
    private long _aspectAt;

    // Query values arrive as text: a missing or unreadable one takes the fallback, the rest are clamped.
    private static int Int(IReadOnlyDictionary<string, string> q, string key, int fallback, int min, int max)
    {
        if (!q.TryGetValue(key, out var text) || !int.TryParse(text, out var number)) return fallback;
        return Math.Clamp(number, min, max);
    }

    // Only a /preview.jpg request carrying this key gets a picture; widgets learn it from the status message.
    private readonly string _previewKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    // What the detail panel shows; test and dry-run mode are said in words, the way the install states are.
    public override IReadOnlyList<KeyValuePair<string, string>> Details
    {
        get
        {
            var install = _install;
            var projector = _projector;
            var line = new List<KeyValuePair<string, string>>();
            line.Add(new("Streamlabs Desktop", install.Installed ? (_running ? "Running" : "Not running") + (install.Version is { } v ? " · " + v : "") : "Not installed"));
            line.Add(new("Preview", !Preview.Supported ? "Not available on this version of Windows" : projector is null ? "Open a projector in Streamlabs to see it on the widget" : projector.Minimized ? "The projector is minimized" : _preview?.Capturing == true ? "Showing the projector" : "Projector ready"));
            List<KeyValuePair<string, string>> extra = line;
            if (_pipe != "slobs") extra.Add(new("Test mode", "Talking to a stand-in, not to Streamlabs Desktop"));
            if (_dryRun) extra.Add(new("Commands", "Dry run: logged, not sent to Streamlabs"));
            return extra;
        }
    }

    // Starting Streamlabs when it's installed but not running, and opening a projector when there's none.
    public override IReadOnlyList<ModuleAction> Actions
    {
        get
        {
            var actions = new List<ModuleAction>();
            if (_install.Installed && !_running) actions.Add(new ModuleAction("start", "Start Streamlabs Desktop", "power", true));
            // A projector window is what the preview is taken from. SolvaRo opens one itself rather than sending the player to the menu.
            if (_running && _projector is null && Preview.Supported) actions.Add(new ModuleAction("projector", "Open a projector for the preview", "monitor"));
            return actions;
        }
    }

    public override async Task RunActionAsync(string actionId, ModuleContext context)
    {
        if (actionId == "start") Start();
        else if (actionId == "projector") await ProjectorAsync("open");
    }

    protected override Task OnStartAsync()
    {
        _cts = new CancellationTokenSource();
        _pipe = SlobsPipe.ConfiguredName;
        // A test stands in for Streamlabs by naming another pipe.
        if (_pipe != "slobs") Context.Log($"SOLVARO_SLOBS_PIPE: talking to \\\\.\\pipe\\{_pipe}, not to Streamlabs");
        _dryRun = Environment.GetEnvironmentVariable("SOLVARO_SLOBS_DRYRUN") == "1";
        if (_dryRun) Context.Log("SOLVARO_SLOBS_DRYRUN=1: calls that change Streamlabs are logged, not sent");
        _install = SlInstall.Locate(Context.Log);
        _locatedAt = Environment.TickCount64;
        _preview = new Preview(Context.Log);
        _running = SlobsPipe.Exists(_pipe);
        // Reset so the first UpdateStatus after a restart always sets the status.
        _shown = default;
        UpdateStatus();
        // First tick after two seconds, then every two; the returned task is discarded, and
        // PollAsync catches its own exceptions.
        _poll = new Timer(a => _ = PollAsync(), null, 2000, 2000);
        return Task.CompletedTask;
    }

    protected override Task OnStopAsync()
    {
        // Cancelled first so pipe connects and Streamlabs calls still in flight stop.
        _cts?.Cancel();
        _poll?.Dispose();
        _poll = null;
        // Closing each session's pipe ends its link to Streamlabs.
        List<Session> sessions;
        lock (_gate)
        {
            // Copied and cleared under the lock, then closed outside it, so no pipe is closed
            // while _gate is held.
            sessions = new List<Session>(_sessions);
            _sessions.Clear();
        }
        foreach (var s in sessions) s.Pipe?.Close();
        _preview?.Dispose();
        _preview = null;
        _projector = null;
        _opened = 0;
        _shown = default;
        return Task.CompletedTask;
    }

    private List<Session> Sessions()
    {
        // A copy, so callers can await per session without holding _gate.
        lock (_gate) return new List<Session>(_sessions);
    }

    // The status last shown, so it's only set again when it changes.
    private (ModuleState State, string Status, string Detail) _shown;

    private void UpdateStatus()
    {
        int count;
        lock (_gate) count = _sessions.Count;
        (ModuleState State, string Status, string Detail) shown = _running
            ? (ModuleState.Running, "Running", count == 1 ? "1 widget connected" : $"{count} widgets connected")
            : _install.Installed
                ? (ModuleState.Idle, "Streamlabs Desktop isn't running", "The widget can start it.")
                : (ModuleState.Idle, "Streamlabs Desktop isn't installed", "Get it from streamlabs.com; SolvaRo finds it once it's installed.");
        // Only interesting when the state changes: the user page shows it.
        if (shown == _shown) return;
        _shown = shown;
        SetStatus(shown.State, shown.Status, shown.Detail);
    }

    // Every two seconds while the module runs: watches the pipe and the projector, and keeps each widget's link to Streamlabs and its status up to date.
    private async Task PollAsync()
    {
        // The timer fires every two seconds whether or not the last tick has finished; a tick
        // still awaiting Streamlabs makes the next one return at once instead of overlapping it.
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
        if (_cts?.Token.IsCancellationRequested == true) return;
        // Streamlabs is looked for again every ten seconds while it's missing and every minute once found, so an install or a removal is noticed.
        if (Environment.TickCount64 - _locatedAt > (_install.Installed ? 60_000 : 10_000))
        {
            _install = SlInstall.Locate(Context.Log);
            _locatedAt = Environment.TickCount64;
        }

        var running = SlobsPipe.Exists(_pipe);
        if (running != _running)
        {
            _running = running;
            _pidsAt = 0; // a new process: its windows aren't the old one's
            _aspect = 0; // or its canvas
            _aspectAt = 0;
            Context.Log(running ? "Streamlabs Desktop is running" : "Streamlabs Desktop quit");
        }

        // No other way to notice a projector appearing, disappearing or being minimized.
        RefreshProjector();
        // The canvas is only asked for while a projector is open, at most every 15 seconds.
        if (running && _projector is not null && Environment.TickCount64 - _aspectAt > 15_000)
        {
            await RefreshAspectAsync(_cts?.Token ?? CancellationToken.None);
        }

        UpdateStatus();

        foreach (var s in Sessions())
        {
            if (running)
            {
                var pipe = s.Pipe;
                if (pipe is null || !pipe.IsOpen) await OpenPipeAsync(s, _cts?.Token ?? CancellationToken.None);
            }
            await SendStatusAsync(s);
        }
        }
        catch (Exception e)
        {
            // Logged; the next tick carries on.
            Context.Log($"poll: {e.Message}");
        }
        finally
        {
            // Released in finally so an exception or early return never leaves polling stopped for
            // good.
            Volatile.Write(ref _polling, 0);
        }
    }

    // Streamlabs' process ids, looked up again at most every ten seconds unless a fresh list is asked for.
    private HashSet<int> Pids(bool fresh = false)
    {
        // Cached for ten seconds; fresh skips the cache.
        if (fresh || Environment.TickCount64 - _pidsAt > 10_000)
        {
            _pids = SlInstall.ProcessIds();
            _pidsAt = Environment.TickCount64;
        }
        return _pids;
    }

    private async Task RefreshAspectAsync(CancellationToken ct)
    {
        // Set before the call, so a failed or unreadable answer still waits 15 seconds before
        // asking again.
        _aspectAt = Environment.TickCount64;
        var answer = await SlobsPipe.CallAsync(_pipe, "VideoSettingsService", "baseResolutions", [], ct, 3000);
        // Missing, non-numeric, zero or negative sizes leave the previous aspect. A 1920 × 1080
        // canvas gives 1.777…
        if (answer?["result"]?["horizontal"] is not JsonObject canvas
            || canvas["baseWidth"] is not JsonValue w || !w.TryGetValue<double>(out var width)
            || canvas["baseHeight"] is not JsonValue h || !h.TryGetValue<double>(out var height)
            || width <= 0 || height <= 0) return;
        _aspect = width / height;
    }

    // Which projector window, if any, the preview comes from.
    private void RefreshProjector()
    {
        // Without Streamlabs or window capture there's no projector to keep.
        if (!_running || !Preview.Supported)
        {
            _projector = null;
            return;
        }

        // The projector SolvaRo opened is preferred. A fresh process list is only tried when nothing is found and the old one is more than 1.5 seconds old.
        var found = Preview.Find(Pids(), _opened);
        // Only when nothing was found and the cached list is over 1.5 seconds old, so a missing
        // projector doesn't cost a process lookup on every call.
        if (found is null && Environment.TickCount64 - _pidsAt > 1500) found = Preview.Find(Pids(fresh: true), _opened);
        // The preference for the opened window is dropped once that window is gone or another one
        // was found.
        if (found is null || found.Window != _opened) _opened = 0;
        _projector = found;
    }

    protected override async Task OnConnectedAsync(HubClient client)
    {
        var s = new Session { Client = client };
        client.Tag = s;
        // Added before the pipe opens, so the poll can also open it if this attempt fails.
        lock (_gate) _sessions.Add(s);
        UpdateStatus();

        // Forced so a widget always gets a status when it connects.
        await SendStatusAsync(s, force: true);
        if (_running) await OpenPipeAsync(s, _cts?.Token ?? CancellationToken.None);
    }

    protected override Task OnDisconnectedAsync(HubClient client)
    {
        if (client.Tag is Session s)
        {
            lock (_gate) _sessions.Remove(s);
            s.Pipe?.Close();
            UpdateStatus();
        }
        return Task.CompletedTask;
    }

    private async Task OpenPipeAsync(Session s, CancellationToken ct)
    {
        lock (s.Gate)
        {
            // The poll and OnConnectedAsync can both try to open a session's pipe; Opening lets
            // only one connect at a time, and a closed client gets none.
            if ((s.Pipe is { IsOpen: true }) || s.Opening || !s.Client.IsOpen) return;
            s.Opening = true;
        }

        try
        {
            var pipe = await SlobsPipe.ConnectAsync(_pipe, line => OnPipeLineAsync(s, line), p => OnPipeClosed(s, p), ct);
            // Connecting failed; the next poll tries again while Streamlabs runs.
            if (pipe is null) return;

            lock (_gate)
            {
                // A session no longer in the list must not keep a pipe.
                if (!_sessions.Contains(s)) { pipe.Close(); return; } // disconnected while connecting
            }

            lock (s.Gate)
            {
                // Checked again under the session's lock because the pipe may already have closed
                // while connecting. A pipe closed before it's stored here would never be cleared
                // by OnPipeClosed, so it's closed and dropped instead.
                if (!s.Client.IsOpen || !pipe.IsOpen) { pipe.Close(); return; }
                s.Pipe = pipe;
            }

            await SendStatusAsync(s);
        }
        finally
        {
            lock (s.Gate) s.Opening = false;
        }
    }

    private Task OnPipeLineAsync(Session s, string line)
    {
        // An answer to a request that asked for scrubbing is cleared before it reaches the widget; everything else passes through as it is.
        bool pending;
        // Lines are parsed only while some answer is waiting to be scrubbed; otherwise they pass
        // through unread.
        lock (s.Gate) pending = s.Scrub.Count > 0;
        if (pending)
        {
            try
            {
                // Ids are keyed as text, so a numeric 7 and a string "7" are the same entry.
                if (JsonNode.Parse(line) is JsonObject response && IdKey(response["id"]) is { } id)
                {
                    bool taken;
                    lock (s.Gate) taken = s.Scrub.Remove(id);
                    // Removing the id scrubs one answer per request; a later line with the same id
                    // passes through as it is.
                    if (taken) line = Allowlist.ScrubStreamingModel(response);
                }
            }
            catch
            {
                return Task.CompletedTask; // never forward a line we couldn't read and clear
            }
        }
        // The line is inserted unparsed as the value of msg, so it has to be one complete JSON
        // value.
        return s.Client.SendAsync("{\"type\":\"streamlabs.rpc\",\"msg\":" + line + "}");
    }

    private void OnPipeClosed(Session s, SlobsPipe pipe)
    {
        lock (s.Gate)
        {
            // A late close from an older pipe must not clear a newer one opened since; only the
            // pipe that closed is removed.
            if (ReferenceEquals(s.Pipe, pipe)) s.Pipe = null;
            // Ids still waiting for scrubbing belonged to the closed pipe, and their answers can
            // no longer arrive.
            s.Scrub.Clear();
        }
        _ = SendStatusAsync(s);
    }

    // From the widget: {type:"streamlabs.rpc", msg:{jsonrpc, id, method, params}} relayed to Streamlabs, or {type:"streamlabs.start"} / {type:"streamlabs.projector", action, req}.
    protected override async Task OnMessageAsync(HubClient client, JsonNode message)
    {
        if (client.Tag is not Session s || message is not JsonObject m) return;

        string? type = Allowlist.Str(m["type"]);
        // Messages without this module's prefix are ignored without an answer.
        if (type is null || !type.StartsWith(P, StringComparison.Ordinal)) return;

        try
        {
            switch (type[P.Length..])
            {
                case "rpc":
                    await RelayAsync(s, m["msg"]);
                    break;
                case "start":
                    // The widget may ask before Streamlabs is found on this machine; it's looked for again the moment they do.
                    await ResultAsync(s, m, Start());
                    break;
                case "projector":
                    await ResultAsync(s, m, await ProjectorAsync(Allowlist.Str(m["action"])));
                    break;
                default:
                    await ResultAsync(s, m, "Unknown request.");
                    break;
            }
        }
        catch (Exception e)
        {
            Context.Log($"{type}: {e.Message}");
            // The widget gets a general message; the detail goes only to the log.
            await ResultAsync(s, m, "Something went wrong in SolvaRo.");
        }
    }

    private async Task RelayAsync(Session s, JsonNode? msg)
    {
        if (!Allowlist.TryCheck(msg, out var request, out var error))
        {
            // -32601 is JSON-RPC's "method not found".
            await s.Client.SendAsync(RpcError(msg, -32601, error!));
            return;
        }

        // Dry run only holds back writes; reads still reach Streamlabs.
        if (_dryRun && request.Write)
        {
            Context.Log($"dry run: {request.Name} {request.Request["params"]?["args"]?.ToJsonString()} not sent");
            // -32000 lies in JSON-RPC's range for implementation-defined server errors.
            await s.Client.SendAsync(RpcError(msg, -32000, $"Dry run: SolvaRo logged {request.Name} instead of sending it."));
            return;
        }

        var pipe = s.Pipe;
        if (pipe is not { IsOpen: true })
        {
            await s.Client.SendAsync(RpcError(msg, -32000, _running ? "SolvaRo is still connecting to Streamlabs Desktop." : "Streamlabs Desktop isn't running."));
            return;
        }

        // A request whose answer is scrubbed notes its id first, so the answer is recognised when it comes back.
        if (request.Scrub) lock (s.Gate) s.Scrub.Add(request.Id);
        if (!await pipe.SendAsync(request.Request.ToJsonString()))
        {
            // A request that never went out will get no answer, so its id is dropped rather than
            // left waiting in Scrub.
            lock (s.Gate) s.Scrub.Remove(request.Id);
            await s.Client.SendAsync(RpcError(msg, -32000, "Streamlabs Desktop closed the connection."));
        }
    }

    /// <summary>
    /// The request's id is copied because a JSON node can belong to only one parent; a request that
    /// isn't an object gets a null id.
    /// </summary>
    private static JsonObject RpcError(JsonNode? request, int code, string message) => new()
    {
        ["type"] = "streamlabs.rpc",
        ["msg"] = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = (request as JsonObject)?["id"]?.DeepClone(),
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
        },
    };

    // A JSON-RPC id as text, whether it came as a number or as a string.
    private static string? IdKey(JsonNode? id) => id switch
    {
        JsonValue v when v.TryGetValue<long>(out var n) => n.ToString(),
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        _ => null,
    };

    /// <summary>
    /// req is echoed back so the widget can match the result to its request; ok is true exactly
    /// when there's no error.
    /// </summary>
    private static Task ResultAsync(Session s, JsonObject request, string? error)
    {
        var result = new JsonObject
        {
            ["type"] = "streamlabs.result",
            ["req"] = request["req"]?.DeepClone(),
            ["ok"] = error is null,
        };
        if (error is not null) result["error"] = error;
        return s.Client.SendAsync(result);
    }

    // What a widget is told: whether Streamlabs is installed and running, whether its own link is up, and the state of the preview.
    private JsonObject StatusMessage(Session s)
    {
        var p = _projector;
        return new JsonObject
        {
            ["type"] = "streamlabs.status",
            ["api"] = ApiVersion,
            ["installed"] = _install.Installed,
            ["version"] = _install.Version,
            ["running"] = _running,
            ["connected"] = s.Pipe is { IsOpen: true },
            ["preview"] = new JsonObject
            {
                ["supported"] = Preview.Supported,
                ["projector"] = p is null ? "none" : p.Minimized ? "minimized" : "open",
                ["width"] = p?.Width,
                ["height"] = p?.Height,
                ["path"] = "preview.jpg?k=" + _previewKey,
            },
        };
    }

    private async Task SendStatusAsync(Session s, bool force = false)
    {
        var status = StatusMessage(s).ToJsonString();
        lock (s.Gate)
        {
            // Compared under the session's lock so two senders don't both decide the same status
            // is new; force sends it even if unchanged.
            if (!force && status == s.LastStatus) return;
            s.LastStatus = status;
        }
        await s.Client.SendAsync(status);
    }

    private async Task PushStatusAsync()
    {
        foreach (var s in Sessions()) await SendStatusAsync(s);
    }

    // Starts an installed Streamlabs Desktop. Null when it's running already or has been started, otherwise the reason it couldn't be.
    private string? Start()
    {
        // Already running counts as success.
        if (_running) return null;
        // A widget may ask before the poll has looked; don't answer with an error for what this computer can already do.
        if (!_install.Installed)
        {
            _install = SlInstall.Locate(Context.Log);
            _locatedAt = Environment.TickCount64;
        }
        var error = _install.Start(Context.Log);
        if (error is null) Context.Log("started Streamlabs Desktop");
        return error;
    }

    // Brings the projector the preview comes from to the front, or opens one; either way the widgets get the new status.
    private async Task<string?> ProjectorAsync(string? action)
    {
        if (!Preview.Supported) return "This version of Windows can't capture a window.";
        if (!_running) return "Streamlabs Desktop isn't running.";

        // Refreshed first so show and open act on the windows as they are now, and again
        // afterwards so widgets hear of the window just restored or opened.
        RefreshProjector();
        switch (action)
        {
            case "show":
                if (_projector is { } projector) Preview.Restore(projector.Window);
                else return "No projector is open in Streamlabs Desktop.";
                break;
            case "open":
                // An open projector is brought forward rather than a second one created.
                if (_projector is { } open) Preview.Restore(open.Window);
                else if (await OpenProjectorAsync() is { } error) return error;
                break;
            default:
                return "Unknown request.";
        }

        RefreshProjector();
        await PushStatusAsync();
        return null;
    }

    // Streamlabs' own Output projector on display 0. Its window is found by process: the top-level window that wasn't there before and is a projector.
    private async Task<string?> OpenProjectorAsync()
    {
        var ct = _cts?.Token ?? CancellationToken.None;
        // Opens are serialized: two at once would share a before-snapshot and could each claim the
        // other's new window.
        await _opening.WaitAsync(ct);
        try
        {
            // Forces a fresh process list, so a Streamlabs that restarted since the last lookup
            // has its windows counted.
            _pidsAt = 0;
            // Taken before createProjector; the new projector is a top-level window missing from
            // this set.
            var before = Preview.TopWindows(Pids());
            var answer = await SlobsPipe.CallAsync(_pipe, "ProjectorService", "createProjector", [0], ct, 5000);
            // Null means no answer came, whether the pipe was missing or the call timed out.
            if (answer is null) return "Streamlabs Desktop didn't answer.";
            if (answer["error"] is JsonObject error)
            {
                Context.Log($"createProjector: {error.ToJsonString()}");
                return "Streamlabs Desktop couldn't open a projector.";
            }

            // 40 tries 100 ms apart: the window has about four seconds to appear.
            for (var i = 0; i < 40; i++)
            {
                await Task.Delay(100, ct);
                var pids = Pids();
                foreach (var hwnd in Preview.TopWindows(pids))
                    if (!before.Contains(hwnd) && Preview.Find(pids, hwnd) is { } projector && projector.Window == hwnd)
                    {
                        _opened = hwnd;
                        return null;
                    }
            }
            return "The projector didn't appear.";
        }
        finally { _opening.Release(); }
    }

    // The widget pulls at its own pace: fewer grabs is less GPU time and less screen lag.
    protected override async Task OnHttpAsync(HubRequest request)
    {
        if (request.Method != "GET" || request.Path != "/preview.jpg") return;

        // Compared in fixed time over equal lengths, so the answer doesn't depend on how much of
        // the key matches. A non-ASCII character turns into '?', which never matches a hex key.
        if (!request.Query.TryGetValue("k", out var token) ||
            token.Length != _previewKey.Length ||
            !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(token), Encoding.ASCII.GetBytes(_previewKey)))
        {
            await request.RespondTextAsync("Forbidden", 403);
            return;
        }

        var preview = _preview;
        // Without a preview, a projector, or with the projector minimized, nothing is captured and
        // nothing is written.
        if (preview is null || _projector is not { } projector || projector.Minimized) return;

        // Defaults 1280 × 720. w=5000 becomes 3840, w=10 becomes 64, and w=abc falls back to 1280.
        var maxWidth = Int(request.Query, "w", 1280, 64, 3840);
        var maxHeight = Int(request.Query, "h", 720, 64, 2160);
        var quality = request.Query.TryGetValue("q", out var q) ? q : "";
        var jpeg = await preview.JpegAsync(projector, maxWidth, maxHeight,
            quality == "low" ? 0 : quality == "high" ? 2 : 1, _aspect);
        if (jpeg is null) return; // no picture to send
        // no-store keeps every pull a fresh frame instead of a cached one.
        await request.RespondAsync(200, jpeg, "image/jpeg", new Dictionary<string, string> { ["Cache-Control"] = "no-store" });
    }

    // One widget's connection: its own pipe to Streamlabs Desktop, the request ids whose answers get scrubbed, and the status it was last sent.
    private sealed class Session
    {
        public required HubClient Client { get; init; }
        /// <summary>
        /// Gate guards Pipe, Scrub, LastStatus and Opening; _gate only guards the module's session
        /// list.
        /// </summary>
        public readonly object Gate = new();
        public SlobsPipe? Pipe;
        public readonly HashSet<string> Scrub = [];
        public string LastStatus = "";
        public bool Opening;
    }
}
