using System.Diagnostics;
using System.Text.Json.Nodes;
using ZalmeDor.Connect;
using ZalmeDor.Stripe;

namespace SolvaRo.Modules.Stripe;

/// The Stripe side of a Stripe Connect widget.
///
/// The key stays here, encrypted with Windows for this account. The widget can
/// only read what the key can read, and the key can be switched off in Stripe at
/// any time.
public sealed class StripeModule : HubModule
{
    /// <summary>
    /// This is the last signature painted. A real signature always contains "|", so the first Paint
    /// never matches it.
    /// </summary>
    private string _shown = "";

    public override int ApiVersion => 1;

    /// It reads money out of someone's Stripe account, and they bring the key.
    public override bool RequiresApproval => true;

    private StripeLive? _live;
    private System.Threading.Timer? _timer;

    /// <summary>
    /// These are the only commands a developer-mode client may send.
    /// </summary>
    static readonly HashSet<string> ReadOnly = new() { "watch", "refresh" };

    protected override Task OnStartAsync()
    {
        _live = new StripeLive(Context.DataDir, Context.Log) { Product = "SolvaRo" };
        _live.Open = u =>
        {
            // A failure to open the browser is ignored.
            try { Process.Start(new ProcessStartInfo(u) { UseShellExecute = true }); } catch { }
        };

        var base0 = Environment.GetEnvironmentVariable("SOLVARO_STRIPE_BASE");
        // The override is taken only for a loopback address with a port. Any other value leaves
        // the default base.
        if (!string.IsNullOrEmpty(base0) && base0.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
        {
            _live.ApiBase = base0.TrimEnd('/');
            Context.Log($"using the stand-in Stripe at {_live.ApiBase}");
        }

        _live.Changed += OnChanged;
        _live.Sale += OnSale;

        // A slow clock for the little sales state, so a new sale shows up even with no
        // widget open. The widget gets the real thing over the wire.
        _timer = new System.Threading.Timer(_ => Paint(), null, 2000, 10000);

        // No status of its own: the account, and any key being refused, speak for it.
        SetStatus(ModuleState.Idle, "Waiting for a widget");
        return Task.CompletedTask;
    }

    /// The accounts, with their reads this month, and how often new sales are checked.
    public override IReadOnlyList<KeyValuePair<string, string>> Details
    {
        get
        {
            var snap = _live?.Snapshot();
            var accounts = (snap?["accounts"] as JsonArray) ?? new JsonArray();
            var all = accounts.OfType<JsonObject>().ToList();
            if (all.Count == 0)
                return new List<KeyValuePair<string, string>> { new("Accounts", "None yet") };

            // At most six accounts are listed.
            var rows = all.Take(6).Select(a =>
            {
                // " (test)" is added only when live is explicitly false. A missing flag shows no
                // suffix.
                var name = (a["name"]?.GetValue<string>() ?? "Stripe") + (a["live"]?.GetValue<bool>() == false ? " (test)" : "");
                var state = a["status"]?.GetValue<string>() == "revoked"
                    ? "key refused"
                    : (a["reads"]?.GetValue<int>() ?? 0).ToString("N0") + " reads this month";
                return new KeyValuePair<string, string>(name, state);
            }).ToList();
            // If the snapshot has no poll value, 5 is shown.
            rows.Add(new("New sales checked", "every " + (snap?["poll"]?.GetValue<int>() ?? 5) + " minutes"));
            return rows;
        }
    }

    public override ModuleInfo Info { get; } = new()
    {
        Id = "stripe",
        Name = "Stripe Connect",
        Summary = "Your Stripe sales, for the Stripe Connect widget.",
        Description =
            "Reads your Stripe account with a restricted, read-only key that you make in Stripe: revenue, sales as they happen, subscriptions, customers, your balance and payouts. The key stays on this PC, encrypted for your Windows account; nothing goes to ZalmeDor, and only widgets you allow can see your figures.",
        Image = "stripe.webp",
        UsedBy = new[] { "Stripe Connect (iCUE)" },
        GuideUrl = "https://zalmedor.com/guides/stripe-connect-setup",
        Guide = new ModuleGuide
        {
            Title = "Set up Stripe Connect",
            Steps =
            [
                new GuideStep
                {
                    Title = "Before you start",
                    Text = "Stripe Connect puts your Stripe sales on the XENEON EDGE. You need:",
                    Items = ["A Stripe account you can make API keys in (an owner, administrator or developer).", "iCUE 5.45 or newer and the Stripe Connect widget."],
                    Bullets = true,
                },
                new GuideStep
                {
                    Title = "Make a read-only key",
                    Items = ["On the widget, tap Add key, then Create key in Stripe. Stripe opens with the name and the Read permissions filled in.", "Check every permission is Read or None, then Create key.", "Copy the key (it starts with rk_live_)."],
                    Tip = "The full guide, with every permission: zalmedor.com/guides/stripe-connect-setup",
                },
                new GuideStep
                {
                    Title = "Paste it in the widget",
                    Items = ["Paste the key on the widget's Add key screen and press Connect.", "It shows \"Connected to\" your account's name. Add more accounts the same way."],
                    Warning = "Keys that can change anything in Stripe (Write) are refused. Never paste your secret key (sk_).",
                },
            ],
        },
    };

    protected override Task OnStopAsync()
    {
        // The timer goes first. A tick that still lands finds _live null, and Paint treats that as
        // no accounts.
        _timer?.Dispose(); _timer = null;
        // Handlers come off before Stop, so nothing this instance raises while stopping is
        // broadcast.
        if (_live != null) { _live.Changed -= OnChanged; _live.Sale -= OnSale; _live.Stop(); }
        _live = null;
        return Task.CompletedTask;
    }

    // === The console you're looking at ===

    /// State changed on its own (a background read, or a sale): show the newest state
    /// to anything open right now.
    private void OnChanged(JsonObject state)
    {
        // The broadcast is not awaited, so a slow client does not hold up the event.
        _ = BroadcastAsync(new JsonObject { ["type"] = "stripe.state", ["stripe"] = state });
        Paint();
    }

    private void OnSale(JsonObject account, JsonObject item) =>
        _ = BroadcastAsync(new JsonObject { ["type"] = "stripe.sale", ["account"] = account, ["item"] = item });

    /// The module list's line in the Hub: the accounts, and any that stopped
    /// working. Only repaints on a change.
    private void Paint()
    {
        try
        {
            var snap = _live?.Snapshot();
            var leds = snap?["accounts"] as JsonArray ?? new JsonArray();
            var accts = leds.OfType<JsonObject>().ToList();
            var refused = accts.Count(a => a["status"]?.GetValue<string>() == "revoked");
            // Only status, account count and refused count trigger a repaint, e.g. "on|2|0". A
            // renamed account alone does not.
            var sig = snap?["status"]?.GetValue<string>() + "|" + accts.Count + "|" + refused;
            if (sig == _shown) return;
            _shown = sig;

            if (accts.Count == 0)
            {
                SetStatus(ModuleState.Idle, "No Stripe account yet: add a key from the widget");
                return;
            }
            // A refused key outranks a running state. One bad key is enough to show Error.
            if (refused > 0)
            {
                // The important one. Say it here, loudly, where nobody has to be looking at the widget.
                SetStatus(ModuleState.Error, "Stripe doesn't accept a key any more: paste a new one in the widget");
                return;
            }
            // Running is shown only when the status is exactly "on".
            SetStatus(
                snap?["status"]?.GetValue<string>() == "on" ? ModuleState.Running : ModuleState.Idle,
                accts.Count == 1
                    ? "Connected to " + (accts[0]["name"]?.GetValue<string>() ?? "Stripe")
                    : accts.Count + " Stripe accounts");
        }
        catch (Exception ex) { Context.Log($"paint: {ex.Message}"); }
    }

    /// A Hub window's first load pulls the state, so it doesn't start blank.
    protected override async Task OnConnectedAsync(HubClient client)
    {
        await client.SendAsync(new JsonObject
        {
            ["type"] = "stripe.state",
            ["stripe"] = _live?.Snapshot() ?? new JsonObject { ["status"] = "off" },
        });
    }

    protected override async Task OnMessageAsync(HubClient client, JsonNode msg)
    {
        var type = msg["type"]?.GetValue<string>() ?? "";
        // Messages for other modules get no reply.
        if (!type.StartsWith("stripe.", StringComparison.Ordinal)) return;
        // A JsonNode can belong to only one parent, so the id is cloned before it goes into the
        // reply.
        var id = msg["id"]?.DeepClone();
        var live = _live;
        // A stopped module rejects every command rather than staying silent.
        if (live == null) { await Reply(false, "Stripe Connect is off in SolvaRo.", null); return; }

        // This strips the 7-character "stripe." prefix, so "stripe.watch" becomes "watch".
        var cmd = type[7..];
        // Reading a state is fine from a browser preview; changing the key is not.
        if (client.ViaDeveloperMode && !ReadOnly.Contains(cmd))
        {
            await Reply(false, "A browser preview can't add keys or change Stripe Connect.", null);
            return;
        }

        // Watch is answered from live.Watch directly and never goes through Command.
        if (cmd == "watch")
        {
            await Reply(true, "", new JsonObject { ["stripe"] = live.Watch(msg) });
            return;
        }

        var (ok, message, extra) = await live.Command(cmd, msg);
        await Reply(ok, message, extra);

        async Task Reply(bool ok, string message, JsonObject? extra)
        {
            // The extra object itself becomes the reply. Type, id, ok and message overwrite any
            // keys of the same name in it.
            var o = extra ?? new JsonObject();
            o["type"] = "stripe.result";
            o["id"] = id;
            o["ok"] = ok;
            o["message"] = message;
            await client.SendAsync(o);
        }
    }
}
