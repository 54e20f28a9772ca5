using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolvaRo.Modules.WaveLink.Engine;

namespace SolvaRo.Modules.WaveLink;

/// <summary>Puts Elgato Wave Link on the XENEON EDGE: a Wave Link Connect widget that shows and changes
/// its mixer. Wave Link's own app plugins (WebSocket/JSON-RPC, macOS and Windows) are what we talk to;
/// everything here is that protocol on this PC.</summary>
public sealed class WaveLinkModule : HubModule
{
    private string _shown = "";   // the status line currently on screen, so it is only rewritten when it changes

    public override ModuleInfo Info { get; } = new()
    {
        Id = "wavelink",
        Name = "Wave Link Connect",
        Summary = "Elgato Wave Link's mixer on the XENEON EDGE.",
        Description = "Lets the Wave Link Connect widget show and change Elgato Wave Link's mixer: a fader, mute and live meter for every channel, both mixes, the microphone and the output you listen on. It talks to Wave Link on this PC only, and only while the widget is on screen.",
        Image = "wavelink.webp",
        UsedBy = ["Wave Link Connect widget (iCUE)"],
        GuideUrl = "https://zalmedor.com/guides/solvaro-setup",
        Guide = new()
        {
            Title = "Set up Wave Link Connect",
            Steps =
            [
                new() { Title = "Before you start",
                    Text = "Wave Link Connect puts Elgato Wave Link's mixer on the XENEON EDGE. You need:",
                    Items = ["Elgato Wave Link 3 (or Wave Link 2), running.", "iCUE 5.45 or newer and the Wave Link Connect widget.", "Wave Link Connect switched on here in SolvaRo. No account."],
                    Bullets = true,
                    Links = [new("Get Wave Link", "https://www.elgato.com/wave-link")] },
                new() { Title = "Mix",
                    Items = ["Drag a fader to set a channel's level; tap its mute button to mute it.",
                             "In the widget's settings, pick the mix the faders set (Personal or Stream) and which channels show.",
                             "Monitor shows both mixes, the outputs to listen on and the microphone."],
                    Bullets = true,
                    Tip = "Show only, in the widget's settings, keeps a stray touch from changing a level." },
            ],
        },
    };

    public override int ApiVersion => 1;

    private Engine.WaveLink? _wl;
    private Timer? _lease;

    /// <summary>SOLVARO_WAVELINK_DRYRUN=1 logs every change this module would make instead of making it.</summary>
    private static bool DryRun => Environment.GetEnvironmentVariable("SOLVARO_WAVELINK_DRYRUN") == "1";

    protected override Task OnStartAsync()
    {
        // The sink is set before the engine exists, so its diagnostics reach the module log from
        // the start.
        Log.Sink = Context.Log;
        // The engine may act only while at least one widget is connected.
        _wl = new Engine.WaveLink { Allowed = () => Clients.Count > 0 };
        _wl.Send += OnEngine;
        // Meters skip OnEngine, so frequent level updates never trigger a status rewrite.
        _wl.Levels += msg => { if (Clients.Count > 0) BroadcastAsync(Rename(msg)); };
        // Both the first tick and the period are 20 seconds.
        _lease = new Timer(_ =>
        {
            if (Clients.Count > 0) _wl?.Watch();    // the connection and its subscriptions lapse unwatched
            else ShowStatus();                      // notice Wave Link going away or coming back
        }, null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
        if (DryRun) Context.Log("dry run: changes to Wave Link are logged, not made");
        ShowStatus();
        return Task.CompletedTask;
    }

    protected override Task OnStopAsync()
    {
        // The lease timer goes first and the log sink last, so anything written while the engine
        // stops still reaches the module log.
        _lease?.Dispose();
        _lease = null;
        _wl?.Stop();
        _wl = null;
        Log.Sink = null;
        return Task.CompletedTask;
    }

    /// <summary>The engine reports state and icons as type "WAVELINK"/"WAVELINK_ICON"; widgets answer to
    /// "wavelink.state"/"wavelink.icon", so levels get their own name too.</summary>
    private void OnEngine(JsonObject m)
    {
        if ((string?)m["type"] == "WAVELINK") ShowStatus();      // the tile's status line follows Wave Link
        BroadcastAsync(Rename(m));
    }

    private static JsonObject Rename(JsonObject m)
    {
        // The type is renamed on a copy, so the engine's own message keeps its original type.
        var o = (JsonObject)m.DeepClone();
        // Everything but icons and levels, including plain "WAVELINK", goes out as state.
        o["type"] = (string?)m["type"] switch
        {
            "WAVELINK_ICON" => "wavelink.icon",
            "WAVELINK_LEVELS" => "wavelink.levels",
            _ => "wavelink.state",
        };
        return o;
    }

    /// <summary>States: up; Wave Link not running; not installed at all; not being watched (no widget).</summary>
    private void ShowStatus()
    {
        var s = _wl?.Snapshot();
        // Before start or after stop there is no engine, so the status reads "off".
        var status = (string?)s?["status"] ?? "off";
        var version = (string?)s?["version"] ?? "";
        // The client count is part of the key, so "on" + "3.0.1" + 1 widget gives "on3.0.11", and
        // a second widget changes it to "on3.0.12".
        var key = status + version + Clients.Count;     // on top of changes to Wave Link, so the counts show
        if (key == _shown) return;
        _shown = key;
        // With no widget, only the installed check decides the line; the engine's status is not
        // used.
        if (Clients.Count == 0) { SetStatus(ModuleState.Idle, Engine.WaveLink.Installed() ? "Waiting for the widget" : "Wave Link isn't installed"); return; }
        switch (status)
        {
            case "on":         SetStatus(ModuleState.Running, "Connected to Wave Link " + string.Join('.', version.Split('.').Take(2))); break;
            case "connecting": SetStatus(ModuleState.Starting, "Connecting to Wave Link"); break;
            case "missing":    SetStatus(ModuleState.Idle, "Wave Link isn't installed"); break;
            default:           SetStatus(ModuleState.Idle, "Wave Link isn't running"); break;
        }
    }

    /// <summary>The running details, for the Modules tab.</summary>
    public override IReadOnlyList<KeyValuePair<string, string>> Details
    {
        get
        {
            var s = _wl?.Snapshot();
            var rows = new List<KeyValuePair<string, string>>();
            var status = (string?)s?["status"] ?? "off";
            rows.Add(new("Wave Link", status switch { "on" => (string?)s?["version"] ?? "Running", "missing" => "Not installed", "connecting" => "Connecting", _ => Engine.WaveLink.Installed() ? "Not running" : "Not installed" }));
            if (status == "on")
            {
                rows.Add(new("Channels", ((s?["channels"] as JsonArray)?.Count ?? 0).ToString()));
                // Shows "—" when no output is marked main.
                rows.Add(new("Listening on", (s?["outputs"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(o => (bool?)o["main"] == true)?["name"]?.GetValue<string>() ?? "—"));
            }
            return rows;
        }
    }

    /// <summary>Open stays offered unless Wave Link is already up (there is nothing to open then).</summary>
    public override IReadOnlyList<ModuleAction> Actions =>
        (string?)_wl?.Snapshot()["status"] == "on" ? [] :
        [new("open", "Open Wave Link", "external-link", true)];

    public override async Task RunActionAsync(string actionId, ModuleContext context)
    {
        if (actionId != "open" || _wl is not { } wl) return;
        // Thrown so the hub shows the reason beside the module.
        var (ok, error) = await wl.Command("open", new JsonObject());
        if (!ok) throw new InvalidOperationException(error);
    }

    // ---- widget traffic -------------------------------------------------------------------------

    protected override async Task OnConnectedAsync(HubClient client)
    {
        if (_wl is not { } wl) return;
        wl.Watch();                                     // the full snapshot this sends is what a new widget wants
        await client.SendAsync(new JsonObject { ["type"] = "wavelink.state", ["wavelink"] = wl.Snapshot() });
        foreach (var kv in wl.Icons) await client.SendAsync(new JsonObject { ["type"] = "wavelink.icon", ["key"] = kv.Key, ["dataUri"] = kv.Value });
        _shown = "";                                    // connect/disconnect both rewrite the count on the tile
        ShowStatus();
    }

    protected override Task OnDisconnectedAsync(HubClient client) { _shown = ""; ShowStatus(); return Task.CompletedTask; }

    protected override async Task OnMessageAsync(HubClient client, JsonNode msg)
    {
        if (_wl is not { } wl) return;
        var type = (string?)msg["type"] ?? "";
        if (!type.StartsWith("wavelink.")) return;
        // "wavelink." is nine characters, so "wavelink.channel" leaves the command "channel".
        var cmd = type[9..];
        // Any other command is dropped without a result message, so the widget gets no reply for
        // it.
        if (cmd is not ("channel" or "mix" or "output" or "mic" or "open")) return;
        // Watching comes before the dry-run check, so even logged-only requests keep the engine's
        // lease alive.
        wl.Watch();
        if (DryRun)
        {
            Context.Log("dry run: " + msg.ToJsonString());
            await client.SendAsync(Result(msg, true, "", dryRun: true));
            return;
        }
        // A message that is not a JSON object is sent on with empty arguments.
        var (ok, error) = await wl.Command(cmd, msg as JsonObject ?? new JsonObject());
        await client.SendAsync(Result(msg, ok, error));
    }

    private static JsonObject Result(JsonNode msg, bool ok, string error, bool dryRun = false)
    {
        // The request's "req" is copied back so the widget can match the result, and it is null
        // when absent.
        var r = new JsonObject { ["type"] = "wavelink.result", ["req"] = msg["req"]?.DeepClone(), ["ok"] = ok };
        if (!ok) r["error"] = error;
        if (dryRun) r["dryRun"] = true;
        return r;
    }
}
