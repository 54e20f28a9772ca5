/*
 * Runs the hub side of the Home Assistant link. An AccountManager owns the sign-in and an HaLive
 * owns the live server connection; both are created in OnStartAsync and torn down in OnStopAsync.
 * HaLive reads credentials through Creds, which asks the AccountManager at call time. Account
 * changes and HaLive's outgoing messages are broadcast to widgets. Widget requests arrive in
 * OnMessageAsync and are answered with a homeassistant.result that carries the request's id. Paint
 * runs on every event and on a three-second timer, and folds both snapshots into one status line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ZalmeDor.Connect;
using ZalmeDor.HomeAssistant;
using SolvaRo.Core;

namespace SolvaRo.Modules.HomeAssistant;

/// <summary>
/// Keeps one live connection to Home Assistant for all widgets; the widget never talks to the
/// server itself. Only widgets allowed in with this hub can connect.
/// </summary>
public sealed class HomeAssistantModule : HubModule
{
    /// <summary>
    /// These three are null before start and after stop, and OnMessageAsync treats a null link or
    /// account as the module being off.
    /// </summary>
    private HaLive? _live;
    private AccountManager? _acct;
    private Timer? _timer;

    public override ModuleInfo Info { get; } = new()
    {
        Id = "homeassistant",
        Name = "Home Assistant",
        Summary = "Your Home Assistant, live, for the Home Assistance widget.",
        Description = "Keeps a live connection to your Home Assistant while the widget is on screen: lights, climate, blinds, media, scenes, locks, sensors and cameras, and the controls for them. You approve it once on your Home Assistant; the sign-in stays encrypted on this PC, and only widgets you allow can use it.",
        Image = "homeassistant.webp",
        UsedBy = new[] { "Home Assistance (iCUE)" },
        GuideUrl = "https://docs.example/guides/home-assistance-setup",
        Guide = new()
        {
            Title = "Set up Home Assistance",
            Steps = new GuideStep[]
            {
                new() { Title = "Before you start", Bullets = true, Text = "Home Assistance puts your Home Assistant on the XENEON EDGE. You need:", Items = new[] { "Home Assistant running on your network (or reachable from this PC).", "iCUE 5.45 or newer and the Home Assistance widget.", "Home Assistant switched on here in SolvaRo." } },
                new() { Title = "Connect", Items = new[] { "Tap Connect on the widget. It looks for Home Assistant on your network; pick it, or type its address (like http://homeassistant.local:8123).", "Approve in the browser tab that opens on this PC, with your Home Assistant login.", "Or use a long-lived access token: in Home Assistant, your profile → Security → Create token, and paste it into the widget." }, Tip = "SolvaRo asks you once to allow the widget, with a code the widget shows too." },
                new() { Title = "Pick what it shows", Bullets = true, Items = new[] { "In the widget's settings, pick a design (Tiles, Control, Room, Sensors, Scenes, Camera) and your entities.", "Locks, alarms and garage doors open from the Edge only after you allow each one, and always with a second tap." } },
            },
        },
    };

    /// <summary>
    /// Credentials are looked up on each call rather than captured, so HaLive sees a new sign-in
    /// without being rebuilt; with no AccountManager the result is null.
    /// </summary>
    private Task<(string, string)?> Creds() => _acct?.Credentials(Providers.HomeAssistant.Id) ?? Task.FromResult<(string, string)?>(null);

    public override int ApiVersion => 1;
    public override bool RequiresApproval => true;

    /// <summary>What the expander shows while Home Assistant is on: who's signed in, the server, and
    /// the Home Assistant version, once a connection's up.</summary>
    public override IReadOnlyList<KeyValuePair<string, string>> Details
    {
        get
        {
            // Anything other than a ready account, including no AccountManager at all, shows a
            // single Not connected row.
            JsonObject? a = _acct?.Snapshot(P);
            if (a?["status"]?.GetValue<string>() != "ready") return [KeyValuePair.Create("Home Assistant", "Not connected")];
            JsonObject? l = _live?.Snapshot();
            // The version comes from the live link, so it stays a dash until HaLive reports a
            // non-empty one, even while the account is ready.
            return
            [
                KeyValuePair.Create("Home Assistant", a["user"]?["name"]?.GetValue<string>() ?? "Connected"),
                KeyValuePair.Create("Address", a["server"]?.GetValue<string>() ?? ""),
                KeyValuePair.Create("Version", l?["version"]?.GetValue<string>() is { Length: > 0 } v ? v : "–"),
            ];
        }
    }

    /// <summary>
    /// This is the last status key painted; Paint compares against it so SetStatus runs only when
    /// the account status, link status or server name changes.
    /// </summary>
    private string _shown = "";

    private static string P => Providers.HomeAssistant.Id;

    protected override Task OnStartAsync()
    {
        // Creds reads _acct lazily, so building HaLive before the AccountManager works.
        _live = new HaLive(Context.Log) { Creds = Creds };
        _live.Send += OnSend;
        _acct = new AccountManager(Path.Combine(Context.DataDir, "signin"), "SolvaRo", HubInfo.Version, Context.Log, [Providers.HomeAssistant]);
        // Subscribing before Start lets any Changed raised while starting still reach OnAccount.
        _acct.Changed += OnAccount;
        _acct.Start();
        // The first tick comes after 3 s, then one every 3 s; Tick catches exceptions because an
        // unhandled one in a Timer thread-pool callback would end the process.
        _timer = new Timer(_ => Tick(), null, 3000, 3000);
        // Painting now sets the status at once instead of after the first tick.
        Paint();
        return Task.CompletedTask;
    }

    protected override Task OnStopAsync()
    {
        // Disposing the timer first stops further ticks from being scheduled while the rest is
        // torn down.
        _timer?.Dispose();
        _timer = null;
        // Handlers are detached so a late Send or Changed doesn't broadcast after stop, and the
        // provider's sign-in is cancelled too.
        if (_live is not null) { _live.Send -= OnSend; _live.Stop(); }
        if (_acct is not null) { _acct.Cancel(P); _acct.Changed -= OnAccount; }
        // Clearing the fields makes later requests answer that Home Assistant is off.
        _live = null;
        _acct = null;
        return Task.CompletedTask;
    }

    /// <summary>The sign-in changed (from the hub window or here): restart the link, tell the widgets,
    /// refresh the box.</summary>
    private void OnAccount(string id)
    {
        // The link is reconnected on every account change so it picks up new or removed
        // credentials through Creds.
        _live?.Reconnect();
        JsonObject? a = _acct?.Snapshot(P);
        // Widgets get the account broadcast only when a snapshot exists.
        if (a is not null) BroadcastAsync(new JsonObject { ["type"] = "homeassistant.account", ["account"] = a });
        Paint();
    }

    private void Tick()
    {
        try { Paint(); } catch (Exception ex) { Context.Log("tick: " + ex.Message); }
    }

    /// <summary>One line in the Details box: the module isn't signed in (or the sign-in is on its way
    /// out), working but nothing's using it, or it's connected and serving, or it can't reach Home
    /// Assistant. It only changes when what you'd see changes.</summary>
    private void Paint()
    {
        // Example: an account that is ready, a link that is on and the name Kitchen give the key
        // ready|on|Kitchen and Running "Connected to Kitchen"; the same key again returns at once.
        JsonObject? a = _acct?.Snapshot(Providers.HomeAssistant.Id);
        JsonObject? l = _live?.Snapshot();
        string s = l?["status"]?.GetValue<string>() ?? "off";
        string name = l?["name"]?.GetValue<string>() ?? "";
        string key = a?["status"]?.GetValue<string>() + "|" + s + "|" + name;
        if (key == _shown) return;
        _shown = key;
        // Account status is checked before link status, so a pending or missing sign-in shows as
        // Idle whatever the link reports.
        if (a?["status"]?.GetValue<string>() == "pending") { SetStatus(ModuleState.Idle, "Waiting for you to approve in the browser"); return; }
        if (a?["status"]?.GetValue<string>() != "ready") { SetStatus(ModuleState.Idle, "Connect Home Assistant from the widget"); return; }
        if (s == "on") { SetStatus(ModuleState.Running, "Connected to " + name); return; }
        // unreachable and auth are the only link states shown as Error, using HaLive's own message
        // when it has one.
        if (s is "unreachable" or "auth") { SetStatus(ModuleState.Error, l?["message"]?.GetValue<string>() ?? "Home Assistant isn't reachable"); return; }
        // This line is reached with a ready account and a link that is neither on nor failing,
        // such as off; a is non-null here because its status was ready.
        SetStatus(ModuleState.Idle, "Connected to " + (a["user"]?["name"]?.GetValue<string>() ?? "Home Assistant") + ", waiting for a widget");
    }

    private void OnSend(JsonObject m)
    {
        // Only HA and HA_PIC messages are forwarded. Values are deep-cloned because a JsonNode can
        // belong to just one parent and m still holds them.
        string kind = m["type"]?.GetValue<string>() ?? "";
        if (kind == "HA") BroadcastAsync(new JsonObject { ["type"] = "homeassistant.state", ["ha"] = m["ha"]?.DeepClone() });
        else if (kind == "HA_PIC") BroadcastAsync(new JsonObject { ["type"] = "homeassistant.pic", ["key"] = m["key"]?.DeepClone(), ["dataUri"] = m["dataUri"]?.DeepClone() });
        // Paint runs for every message, including kinds that aren't forwarded; its key check keeps
        // SetStatus from repeating.
        Paint();
    }

    protected override async Task OnConnectedAsync(HubClient client)
    {
        // A newly connected widget gets the current account and link state at once instead of
        // waiting for the next change; with no HaLive the state is reported as off.
        await client.SendAsync(new JsonObject { ["type"] = "homeassistant.account", ["account"] = _acct?.Snapshot(P) });
        await client.SendAsync(new JsonObject { ["type"] = "homeassistant.state", ["ha"] = _live?.Snapshot() ?? new JsonObject { ["status"] = "off" } });
    }

    /// <summary>
    /// Returns the value only when it is a JSON string; a number, object or missing key gives null
    /// rather than the exception GetValue would throw.
    /// </summary>
    private static string? Str(JsonNode? msg, string key) => msg?[key] is JsonValue jv && jv.TryGetValue(out string? s) ? s : null;

    protected override async Task OnMessageAsync(HubClient client, JsonNode msg)
    {
        string type = msg["type"]?.GetValue<string>() ?? "";
        // The id is cloned so it can be attached to the reply without being taken out of msg.
        JsonNode? id = msg["id"]?.DeepClone();
        // Local copies keep one request on the same objects even if OnStopAsync clears the fields
        // meanwhile.
        HaLive? live = _live;
        AccountManager? acct = _acct;
        // While the module is stopped, every request of any type gets a failure reply.
        if (live is null || acct is null) { await Respond(false, "Home Assistant is off in SolvaRo."); return; }

        // Signing in takes a browser this PC can open; a preview can't act for the person at the PC.
        if (type is "homeassistant.connect" or "homeassistant.cancel" or "homeassistant.disconnect" or "homeassistant.open" or "homeassistant.discover" && client.ViaDeveloperMode)
        { await Respond(false, "A browser preview can't sign in to Home Assistant."); return; }

        // Before this switch, connect, cancel, disconnect, open and discover are refused for
        // developer-mode clients; the && applies to the whole or-pattern.
        switch (type)
        {
            case "homeassistant.watch":
                await Respond(true, "", new JsonObject { ["ha"] = live.Watch(msg) });
                break;
            case "homeassistant.discover":
                await Respond(true, "", new JsonObject { ["servers"] = await acct.Discover(P) });
                break;
            case "homeassistant.connect":
                // open defaults to true when missing; server and token are passed only when they
                // are JSON strings, otherwise null.
                var (ok, err, detail) = await acct.Connect(P, msg["open"]?.GetValue<bool>() ?? true, Str(msg, "server"), Str(msg, "token"));
                await Respond(ok, err, new JsonObject { ["account"] = detail });
                break;
            case "homeassistant.cancel":
                acct.Cancel(P);
                await Respond(true);
                break;
            case "homeassistant.disconnect":
                await acct.Disconnect(P);
                await Respond(true);
                break;
            case "homeassistant.open":
                // The URL comes from the pending sign-in in the account snapshot, and only http or
                // https addresses are opened, so an empty value or any other scheme is refused.
                string url = acct.Snapshot(P)?["code"]?["url"]?.GetValue<string>() ?? "";
                if (!url.StartsWith("http://") && !url.StartsWith("https://")) { await Respond(false, "There's no sign-in waiting."); break; }
                acct.OpenBrowser(url);
                await Respond(true);
                break;
            case "homeassistant.camera":
            case "homeassistant.list":
            case "homeassistant.call":
            case "homeassistant.service":
                // Developer-mode clients may still use camera and list; only call and service,
                // which act on devices, are refused.
                if (type is "homeassistant.call" or "homeassistant.service" && client.ViaDeveloperMode) { await Respond(false, "A browser preview can't control Home Assistant."); break; }
                // type[14..] strips the 14-character homeassistant. prefix, so
                // homeassistant.camera becomes camera.
                var (cok, cmsg, cextra) = await live.Command(type[14..], msg);
                await Respond(cok, cmsg, cextra);
                break;
            default:
                // Types without the homeassistant. prefix get no reply at all.
                if (type.StartsWith("homeassistant.")) await Respond(false, "Unknown request.");
                break;
        }

        Task Respond(bool ok, string message = "", JsonObject? extra = null)
        {
            // Keys in extra are kept, but type, id, ok and message are always overwritten here.
            JsonObject reply = extra ?? new JsonObject();
            reply["type"] = "homeassistant.result";
            reply["id"] = id;
            reply["ok"] = ok;
            reply["message"] = message;
            return client.SendAsync(reply);
        }
    }
}
