/*
 * Hosts a window engine and connects it to the widget clients. Starting creates the engine and
 * subscribes to its change event, and each change becomes one JSON state message broadcast to
 * every client. Client messages go to engine actions, launches, pin updates or refreshes, and most
 * of them get a reply. Watching turns on when a client connects, and a one-shot timer turns it off
 * if no client is left after a grace delay. Each client keeps its own pins in its Tag, and the
 * union of all clients' pins is pushed to the engine whenever one list changes or a client leaves.
 */
using SolvaRo.Shared.Windows;
using System.Text.Json.Nodes;

namespace SolvaRo.Modules.Windows;

/// <summary>
/// The Windows module: the Taskbar widget's view of the open windows. Watches them with the
/// window engine, groups them by app, and switches, snaps, moves, closes and launches them.
/// The icons are served through /m/windows/icon/{id}.png.
/// </summary>
public sealed class WindowsModule : HubModule
{
    public override int ApiVersion => 1;
    public override ModuleInfo Info { get; } = new()
    {
        Id = "windows",
        Name = "Taskbar",
        Summary = "Your open windows on the XENEON EDGE: switch, snap, move and close them.",
        Description = "Lets the Taskbar widget see every open window with its app, icon and "
            + "monitor, and switch to it, minimize or maximize it, snap it left or right, move it "
            + "to another monitor, close it, or open a new one. It watches windows only while a "
            + "widget is showing them, and nothing leaves your PC.",
        Image = "windows.webp",
        UsedBy = ["Taskbar widget (iCUE)"],
        GuideUrl = "https://taskbar-guide.example/products/taskbar",
        Guide = new ModuleGuide
        {
            Title = "Set up Taskbar",
            Steps =
            [
                new()
                {
                    Title = "Before you start",
                    Text = "Taskbar shows the windows open on this PC on your XENEON EDGE. You need:",
                    Items =
                    [
                        "iCUE 5.45 or newer, with a XENEON EDGE.",
                        "The Taskbar widget from the Elgato Marketplace.",
                        "Taskbar switched on here in SolvaRo. There's nothing else to install."
                    ],
                    Bullets = true,
                    Tip = "SolvaRo watches windows only while a Taskbar widget is on screen."
                },
                new()
                {
                    Title = "Add the widget in iCUE",
                    Items =
                    [
                        "Double-click taskbar.icuewidget. iCUE imports it.",
                        "If nothing happens, open iCUE, select your XENEON EDGE, go to Widgets "
                            + "and import the file with +.",
                        "Drag Taskbar onto a screen area and pick a size."
                    ]
                },
                new()
                {
                    Title = "Let it reach SolvaRo",
                    Text = "iCUE 5.51 and newer ask which connections a widget may make.",
                    Items =
                    [
                        "When iCUE asks during the import, allow 127.0.0.1.",
                        "To change it later, open iCUE Settings, then Widget Access, and allow "
                            + "127.0.0.1 for Taskbar."
                    ],
                    Warning = "If the widget says SolvaRo isn't running while SolvaRo is open, "
                        + "check Widget Access."
                },
                new()
                {
                    Title = "Give each copy a job",
                    Text = "In iCUE's settings for the placed widget, pick a Widget type:",
                    Items =
                    [
                        "Everything: pinned apps and every open window, with a filter by monitor.",
                        "One monitor: only the windows on one monitor.",
                        "Pinned apps: only your pins.",
                        "Window in front: large buttons for the window you're using."
                    ],
                    Bullets = true,
                    Tip = "Add Taskbar more than once to give each copy its own job, for example "
                        + "one copy per monitor."
                },
                new()
                {
                    Title = "Use it",
                    Items =
                    [
                        "Tap a window to switch to it. Tap the one in front to minimize it.",
                        "Hold a window for Minimize, Maximize, Snap left or right, Move to "
                            + "another monitor, New window, Pin, Hide app and Close.",
                        "Pins, grouping and hidden apps are in the widget's own settings."
                    ],
                    Bullets = true,
                    Tip = "A window that runs as administrator can be moved or closed only when "
                        + "SolvaRo runs as administrator too."
                }
            ]
        }
    };

    /// <summary>
    /// Time between the last client leaving and watching stopping, so a widget that reconnects
    /// within it finds watching still on.
    /// </summary>
    private const int GraceDelayMs = 10000;

    /// <summary>
    /// Null while stopped. Handlers copy it to a local first, so one that runs while a stop clears
    /// the field keeps using the engine it started with.
    /// </summary>
    private WindowEngine? _engine;
    /// <summary>
    /// The last state, text and detail joined together, so an unchanged status isn't set again. It
    /// is cleared on stop so the next start sets its status afresh.
    /// </summary>
    private string _statusText = "";
    /// <summary>
    /// One-shot grace timer. It is created on the first disconnect that leaves no clients and
    /// reused after that.
    /// </summary>
    private Timer? _idle;

    protected override Task OnStartAsync()
    {
        var engine = new WindowEngine(Context.DataDir, m => Context.Log(m));
        // The subscription comes before Start, so changes raised once the engine runs reach
        // OnChanged.
        engine.Changed += OnChanged;
        engine.Start();
        _engine = engine;
        ShowStatus();
        return Task.CompletedTask;
    }

    protected override Task OnStopAsync()
    {
        // Disposing the timer and clearing the field keeps a pending countdown from calling
        // Watch(false) on an engine created by a later start.
        _idle?.Dispose();
        _idle = null;
        var engine = _engine;
        _engine = null;
        if (engine is not null)
        {
            // Unsubscribing before Dispose means OnChanged is no longer reached once the module
            // has stopped.
            engine.Changed -= OnChanged;
            engine.Dispose();
        }
        _statusText = "";
        return Task.CompletedTask;
    }

    protected override async Task OnConnectedAsync(HubClient client)
    {
        // Every client starts with an empty pin array, so UpdatePins can read each Tag before the
        // client sends windows.pins. This runs before the engine check, so it also holds while
        // stopped.
        client.Tag = Array.Empty<PinRef>();
        var engine = _engine;
        if (engine is null) return;
        // Pauses a running grace countdown without disposing the timer, so watching stays on
        // across a quick reconnect.
        _idle?.Change(Timeout.Infinite, Timeout.Infinite);
        engine.Watch(true);
        ShowStatus();
        // If the refresh yields no snapshot, this client is sent nothing now and gets its state
        // only from a later broadcast.
        var snap = await engine.RefreshAsync(2500);
        if (snap is not null) await client.SendAsync(StateJson(snap));
    }

    protected override Task OnDisconnectedAsync(HubClient client)
    {
        // Recomputes the pin union without the departed client. While stopped, _engine?.SetPins
        // does nothing.
        UpdatePins();
        // A widget closed by the module's stop leaves the stopped status and starts no countdown.
        if (_engine is null) return Task.CompletedTask;
        if (Clients.Count == 0)
        {
            // The callback checks Clients.Count again because a client may connect after the
            // countdown starts. It reads the field, so it does nothing once the engine is gone.
            _idle ??= new Timer(_ =>
            {
                if (Clients.Count > 0) return;
                _engine?.Watch(false);
                ShowStatus();
            });
            // Each disconnect that leaves zero clients restarts the full period. For example, if
            // the last client leaves at 0 s, watching stops at 10 s unless a client connects
            // first.
            _idle.Change(GraceDelayMs, Timeout.Infinite);
        }
        // The status shows waiting as soon as the count reaches zero, while watching itself goes
        // on until the timer fires.
        ShowStatus();
        return Task.CompletedTask;
    }

    protected override async Task OnMessageAsync(HubClient client, JsonNode msg)
    {
        var engine = _engine;
        if (engine is null) return;

        // A missing or unknown type reads as "" or matches no case, so it is ignored and gets no
        // reply.
        switch (Str(msg, "type"))
        {
            case "windows.pins":
                // Replaces this client's pins rather than merging them, then rebuilds the union
                // across all clients.
                client.Tag = ParsePins(msg["pins"]);
                UpdatePins();
                break;

            case "windows.act":
            {
                var act = Str(msg, "act");
                var id = Str(msg, "id");
                var side = Str(msg, "side");
                var mon = Int(msg, "mon");
                // Act and Launch run on the thread pool so the handler doesn't block on them. The
                // reply echoes the request's req value so the client can match it.
                var res = await Task.Run(() => engine.Act(act, id, side, mon));
                await client.SendAsync(Result(msg, res));
                break;
            }

            case "windows.launch":
            {
                // The limits of 600 and 512 characters match those ParsePins uses for pin keys and
                // aumids.
                var key = Str(msg, "key", 600);
                var aumid = Str(msg, "aumid", 512);
                var res = await Task.Run(() => engine.Launch(key, aumid));
                await client.SendAsync(Result(msg, res));
                break;
            }

            case "windows.refresh":
            {
                // Replies only to the client that asked, and sends nothing when the refresh yields
                // no snapshot.
                var snap = await engine.RefreshAsync(2500);
                if (snap is not null) await client.SendAsync(StateJson(snap));
                break;
            }
        }
    }

    protected override async Task OnHttpAsync(HubRequest request)
    {
        var path = request.Path;
        if (path.StartsWith("/icon/", StringComparison.Ordinal)
            && path.EndsWith(".png", StringComparison.Ordinal))
        {
            // The range strips "/icon/" and ".png", so "/icon/abc.png" gives the id "abc". Other
            // paths get no response from this handler.
            var png = _engine?.IconPng(path[6..^4]);
            if (png is null) { await request.RespondTextAsync("Not found", 404); return; }
            // Lets clients cache each icon for a day (86400 s).
            await request.RespondAsync(200, png, "image/png",
                new Dictionary<string, string> { ["Cache-Control"] = "max-age=86400" });
        }
    }

    // ---------- Details ----------

    public override IReadOnlyList<KeyValuePair<string, string>> Details
    {
        get
        {
            var rows = new List<KeyValuePair<string, string>>
            {
                new("Widgets", Clients.Count.ToString())
            };
            var engine = _engine;
            // Monitors are listed only while watching and once a snapshot exists. An Edge monitor
            // is shown by a fixed label in place of its name.
            if (engine is not null && engine.Watching)
            {
                var snap = engine.Current;
                if (snap is not null)
                {
                    rows.Add(new KeyValuePair<string, string>("Monitors",
                        string.Join(", ", snap.Monitors.Select(
                            m => m.Edge ? "XENEON EDGE" : m.Name))));
                }
            }
            return rows;
        }
    }

    // ---------- Helpers ----------

    private void OnChanged(Snapshot snap)
    {
        // The message is built once and broadcast on the thread pool without being awaited, so the
        // engine's event doesn't wait on slow clients.
        var json = StateJson(snap);
        Task.Run(() => BroadcastAsync(json));
        ShowStatus(snap);
    }

    private void ShowStatus(Snapshot? snap = null)
    {
        var clients = Clients.Count;
        // Uses the engine's Current snapshot when no snapshot is passed in.
        snap ??= _engine?.Current;
        string text;
        var state = ModuleState.Running;
        string? detail = null;
        // An engine failure outranks the client count, so the error shows even while widgets are
        // connected.
        if (_engine?.Failure is { } failure)
        {
            // Without its message window the engine sees no windows, so watching isn't claimed.
            state = ModuleState.Error;
            text = "Can't watch windows";
            detail = failure;
        }
        else if (clients == 0)
        {
            state = ModuleState.Idle;
            text = "Waiting for the Taskbar widget";
        }
        else
        {
            text = snap is null
                ? "Watching windows"
                : $"Watching {snap.Windows.Count} windows";
            // For example, 3 clients and 12 windows give "Watching 12 windows" with "for 3
            // widgets".
            detail = clients == 1 ? "for 1 widget" : $"for {clients} widgets";
        }
        // A null detail adds nothing to the key, so "Waiting" with no detail compares equal each
        // time.
        var key = state + text + detail;
        if (key == _statusText) return;
        _statusText = key;
        SetStatus(state, text, detail);
    }

    private void UpdatePins()
    {
        // Flattens the pins of every client in client order, passing duplicates across clients as
        // they are. A Tag that isn't a PinRef array counts as no pins.
        _engine?.SetPins(Clients.SelectMany(
            c => c.Tag as PinRef[] ?? Array.Empty<PinRef>()));
    }

    private static PinRef[] ParsePins(JsonNode? node)
    {
        if (node is not JsonArray arr) return Array.Empty<PinRef>();
        var list = new List<PinRef>();
        foreach (var p in arr)
        {
            if (p is not JsonObject o) continue;
            var key = Str(o, "key", 600);
            // Keys shorter than 3 characters after trimming are dropped. At most 60 pins are kept,
            // and later entries are ignored.
            if (key.Length < 3) continue;
            list.Add(new PinRef(key, Str(o, "label", 120), Str(o, "path", 1024),
                Str(o, "aumid", 512)));
            if (list.Count >= 60) break;
        }
        return list.ToArray();
    }

    /// <summary>
    /// Monitors and windows become arrays, while apps and pins become objects keyed by name and id.
    /// Icon ids are turned into icon URLs.
    /// </summary>
    private static JsonObject StateJson(Snapshot s)
    {
        var mons = new JsonArray();
        foreach (var m in s.Monitors)
        {
            mons.Add(new JsonObject { ["id"] = m.Id, ["name"] = m.Name,
                ["primary"] = m.Primary, ["edge"] = m.Edge });
        }
        var apps = new JsonObject();
        foreach (var (name, a) in s.Apps)
        {
            apps[name] = new JsonObject
            {
                ["label"] = a.Label, ["path"] = a.Path, ["aumid"] = a.Aumid,
                ["icon"] = IconUrl(a.Icon)
            };
        }
        var wins = new JsonArray();
        foreach (var w in s.Windows)
        {
            wins.Add(new JsonObject
            {
                ["id"] = w.Id, ["app"] = w.App, ["title"] = w.Title, ["mon"] = w.Mon,
                ["state"] = w.State, ["flash"] = w.Flash, ["admin"] = w.Admin
            });
        }
        var pins = new JsonObject();
        foreach (var (id, p) in s.Pins)
        {
            pins[id] = new JsonObject { ["label"] = p.Label, ["icon"] = IconUrl(p.Icon) };
        }
        return new JsonObject
        {
            ["type"] = "windows.state",
            ["fg"] = s.Fg,
            ["monitors"] = mons,
            ["apps"] = apps,
            ["windows"] = wins,
            ["pins"] = pins
        };
    }

    private static string IconUrl(string id)
        => id.Length > 0 ? "/m/windows/icon/" + id + ".png" : "";

    /// <summary>
    /// The req value is deep-cloned because a JsonNode can have only one parent and this one still
    /// belongs to msg. A missing req becomes null.
    /// </summary>
    private static JsonObject Result(JsonNode msg, ActResult r) => new()
    {
        ["type"] = "windows.result",
        ["req"] = msg["req"]?.DeepClone(),
        ["ok"] = r.Ok,
        ["message"] = r.Message
    };

    private static string Str(JsonNode node, string name, int max = 200)
    {
        try
        {
            // Only string values count, and anything else gives "". Indexing a node that isn't an
            // object throws, which the catch turns into "". The value is trimmed and then cut to
            // max characters, 200 by default.
            if (node[name] is JsonValue v && v.TryGetValue<string>(out var s))
            {
                s = s.Trim();
                return s.Length > max ? s[..max] : s;
            }
        }
        catch { }
        return "";
    }

    private static int Int(JsonNode node, string name)
    {
        try
        {
            if (node[name] is JsonValue v)
            {
                if (v.TryGetValue<int>(out var i)) return i;
                // A fractional number is truncated toward zero, so 2.7 gives 2. Values outside the
                // int range, NaN, non-numbers and missing fields give 0.
                if (v.TryGetValue<double>(out var d) && d is > int.MinValue and < int.MaxValue)
                    return (int)d;
            }
        }
        catch { }
        return 0;
    }
}
