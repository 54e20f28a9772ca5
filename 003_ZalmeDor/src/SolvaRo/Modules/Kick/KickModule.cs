/*
 * Bridges a Kick channel to widget clients through the shared connector. Starting the connection
 * builds a KickLive object wired to the account request helper, the stored token and the sign-in
 * state, then listens to its Send event. Each "KICK" message from it is rebroadcast to every
 * client as "kick.state" and also turns into the module's status line. A widget that becomes ready
 * gets the current snapshot straight away. Its requests are dispatched to KickLive as watch calls
 * or commands. Stopping unhooks the handler and drops the live object.
 */
namespace SolvaRo.Modules.Kick;

using System.Text.Json.Nodes;
using ZalmeDor.Connect;
using ZalmeDor.Kick;
using SolvaRo.Modules.Connect;

/// <summary>
/// Kickify: your Kick channel for the widget. The widget readies this hub module, then messages it for
/// the live snapshot ("kick.state") and to run commands (title, category, chat). The hub answers through
/// the shared connector.
/// </summary>
public sealed class KickModule : ConnectModule
{
    /// <summary>
    /// Null before the connection starts and after it stops; every handler checks it before use.
    /// </summary>
    private KickLive? _live;

    protected override ProviderSpec Provider => Providers.Kick;

    public override ModuleInfo Info { get; } = new()
    {
        Id = "kick",
        Name = "Kickify",
        Summary = "Your Kick channel for the Kickify widget: live status, chat, follows, subs and KICKs.",
        Description = "Signs you in to Kick in your browser, then brings the widget your channel: live or offline, viewers and uptime, chat you can answer, follows, subs, gifted subs, KICKs and channel rewards as they happen, and your title and category to change. "
            + "The sign-in stays encrypted on this PC; widgets never see it, and only widgets you allow can use it.",
        Image = "kick.webp",
        UsedBy = new[] { "Kickify (iCUE)" },
        GuideUrl = "https://zalmedor.com/guides/kickify-setup",
        Guide = new ModuleGuide
        {
            Title = "Set up Kickify",
            Steps = new[]
            {
                new GuideStep
                {
                    Title = "Connect Kick",
                    Items = new[] { "Choose Connect Kick here, or Connect on the widget.", "Kick opens in your browser. Sign in if it asks, then allow ZalmeDor.", "The tab says you're connected; you can close it." },
                    Tip = "SolvaRo never sees your password. Disconnect here any time.",
                },
                new GuideStep { Title = "Allow the widget", Text = "The first time the widget connects, SolvaRo asks you to allow it, with a code the widget shows too." },
                new GuideStep
                {
                    Title = "Pick what it shows",
                    Items = new[] { "In the widget's settings, pick live status, chat, activity, the Go live card or the KICKs leaderboard, and a design.", "Tap a chat line to answer it; tap the stream title to change it and the category." },
                    Bullets = true,
                },
            },
        },
    };

    protected override Task OnConnectStartAsync()
    {
        var accounts = Accounts;
        // The lambdas capture the local accounts value, not the property. Token yields the second
        // item of the credentials tuple, or null when there are none. SignedIn reads the module's
        // state at each call.
        _live = new KickLive(Context.Log)
        {
            // Absolute URLs go to the address itself; everything else goes to the connect API.
            Api = (method, target, body) => target.StartsWith("https://") ? accounts.Request(P, method, null, target, body) : accounts.Request(P, method, target, null, body),
            Token = async () => (await accounts.Credentials(P))?.Item2,
            SignedIn = () => SignedIn,
        };
        // Removed again in OnConnectStopAsync, which keeps the subscription paired with this
        // instance of KickLive.
        _live.Send += OnSend;
        return Task.CompletedTask;
    }

    protected override Task OnConnectStopAsync()
    {
        // The handler comes off before Stop, so no message raised synchronously by Stop reaches
        // OnSend.
        if (_live is not null) { _live.Send -= OnSend; _live.Stop(); }
        _live = null;
        return Task.CompletedTask;
    }

    protected override void OnAccountChanged(JsonObject account)
    {
        // Clearing the remembered text makes the next PaintLive call SetStatus even if the new
        // account yields the same line, such as "Can't reach Kick".
        _shown = "";
        _live?.Reconnect();
    }

    private void OnSend(JsonObject m)
    {
        // A missing type reads as null, so it is dropped just like any other type.
        if (m["type"]?.GetValue<string>() != "KICK") return;

        // The payload is cloned because a JsonNode can have only one parent, and m["kick"] already
        // belongs to m. The broadcast is not awaited.
        _ = BroadcastAsync(new JsonObject { ["type"] = "kick.state", ["kick"] = m["kick"]?.DeepClone() });
        PaintLive(m["kick"] as JsonObject);
    }

    private void PaintLive(JsonObject? k)
    {
        // Nothing is painted while signed out, or when the message carries no "kick" object.
        if (!SignedIn || k is null) return;

        var ch = k["channel"];
        var live = ch?["live"]?.GetValue<bool>() == true;
        var status = k["status"]?.GetValue<string>() ?? "";

        // Example: status "ok", Login "abc", live true with 1234 viewers gives "@abc · Live ·
        // 1,234 watching" (N0 groups digits by the current culture). An error with an empty
        // message gives "Can't reach Kick".
        var text = status switch
        {
            "error" => k["message"]?.GetValue<string>() is { Length: > 0 } reason ? reason : "Can't reach Kick",
            // A rate limit is reported plainly rather than as the module being broken.
            "limited" => "Kick asked to slow down",
            _ => (Login.Length > 0 ? $"@{Login} · " : "") + (!live ? "Offline" : $"Live · {ch?["viewers"]?.GetValue<int>() ?? 0:N0} watching"),
        };
        // SetStatus runs only when the text differs from the last one shown.
        if (text == _shown) return;
        _shown = text;
        // "limited" and every other non-error status keep the module Running.
        SetStatus(status == "error" ? ModuleState.Error : ModuleState.Running, text);
    }

    /// <summary>
    /// Sends status "off" when no live object exists, so the widget is never left without a first
    /// state.
    /// </summary>
    protected override Task OnClientReadyAsync(HubClient client) => client.SendAsync(new JsonObject
    {
        ["type"] = "kick.state",
        ["kick"] = _live?.Snapshot() ?? new JsonObject { ["status"] = "off" },
    });

    protected override async Task OnModuleMessageAsync(HubClient client, string what, JsonNode? msg, Reply reply)
    {
        // A local copy keeps this call on one instance even if a stop clears _live during an
        // await.
        var live = _live;
        if (live is null) { await reply(false, "Kickify is off in SolvaRo."); return; }

        switch (what)
        {
            case "watch": await reply(true, "", new JsonObject { ["kick"] = live.Watch() }); break;

            case "categories":
            case "refresh":
                // Both read-only requests pass the message through unchanged and are allowed from
                // a browser preview.
                var listed = await live.Command(what, msg);
                await reply(listed.Ok, listed.Error, listed.Data);
                break;

            // Changing the channel has no place in a browser preview.
            case "title" or "reset" or "say" or "ban" or "category" or "delete":
                if (client.ViaDeveloperMode) { await reply(false, "A browser preview can't change your Kick channel."); break; }
                // Working on a clone leaves the incoming message unchanged. AsObject requires the
                // message to be a JSON object.
                var asked = msg!.DeepClone().AsObject();
                // Example: {"category": 42} is sent as {"category": 42, "id": 42}.
                if (what == "category") asked["id"] = msg["category"]?.DeepClone();
                // "delete" rides as "message"; the message id is what the delete takes.
                if (what == "delete") asked["id"] = msg["message"]?.DeepClone();
                var did = await live.Command(what, asked);
                await reply(did.Ok, did.Error, did.Data);
                break;

            default: await reply(false, "Unknown request."); break;
        }
    }

    /// <summary>
    /// Last status text set by PaintLive; empty means none yet.
    /// </summary>
    private string _shown = "";

    public override IReadOnlyList<KeyValuePair<string, string>> Details
    {
        get
        {
            var pairs = base.Details.ToList();
            // The two extra rows appear only while signed in and while the snapshot holds a
            // "channel" object.
            if (SignedIn && _live?.Snapshot() is { } ch && ch["channel"] is JsonObject c)
            {
                pairs.Add(new KeyValuePair<string, string>("Channel", c["live"]?.GetValue<bool>() == true ? $"Live · {c["viewers"]?.GetValue<int>() ?? 0:N0} watching" : "Offline"));
                // A missing or unrecognised events value shows as "Starting".
                pairs.Add(new KeyValuePair<string, string>("Chat and alerts", ch["events"]?.GetValue<string>() switch
                {
                    "on" => "On",
                    "unavailable" => "Not switched on yet",
                    "noscope" => "Connect again to allow them",
                    "error" => "Reconnecting",
                    _ => "Starting",
                }));
            }
            return pairs;
        }
    }
}
