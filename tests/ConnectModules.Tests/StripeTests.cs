/*
 * Drives the stripe module against a StripeStandIn server with restricted API keys, checking key
 * vetting, the watched account state, sale alerts, preferences and what happens when a key stops
 * working. StripeFixture starts the server, launches the module in developer mode with
 * SOLVARO_STRIPE_BASE set, and adds one key during setup. It keeps the reply in Added, and the
 * other StripeTests share that account. StateAsync and Acct are static so StripeAccountTests,
 * which build their own rigs for removal and revocation, can reuse them. The server records each
 * call as "METHOD path", and tests search that list to prove what the module did or didn't send.
 */
using System.Text.Json.Nodes;
using Stubs.Stripe;

namespace SolvaRo.Tests;

/// <summary>The hub in developer mode, pointed at the Stripe stand-in, with one restricted key added.</summary>
public sealed class StripeFixture : IAsyncLifetime
{
    /// <summary>
    /// A test-mode restricted key long enough to pass the module's format check; the shorter
    /// "rk_test_short" further down is refused.
    /// </summary>
    public const string Key = "rk_test_StandInKey0123456789abcd";
    /// <summary>
    /// The id the module reports for the account this key reaches; tests use it to address that
    /// account.
    /// </summary>
    public const string Account = StripeStandIn.AccountId + "_test";
    public StripeStandIn Stripe { get; private set; } = null!;
    public ModRig Rig { get; private set; } = null!;
    public Widget W { get; private set; } = null!;
    public JsonObject Added { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Stripe = await StripeStandIn.StartAsync();
        Rig = await ModRig.StartAsync("stripe", new() { ["SOLVARO_STRIPE_BASE"] = Stripe.BaseUrl }, "--developer");
        W = await Rig.WidgetAsync();
        // Because the key is added during setup, the probes checked in the first test have already
        // run before any test starts.
        Added = await Ask("add", new JsonObject { ["key"] = Key });
    }

    public Task<JsonObject> Ask(string what, JsonObject? args = null) => Rig.AskAsync(W, what, args);

    /// <summary>Keeps the account read and waits for a pushed state that matches.</summary>
    public static Task<JsonObject> StateAsync(ModRig rig, Widget w, Func<JsonObject, bool> match) => rig.StateAsync(w, "stripe", match);

    public Task<JsonObject> StateAsync(Func<JsonObject, bool> match) => StateAsync(Rig, W, match);

    /// <summary>
    /// Returns the first account, or null when "accounts" is missing or not an array, so wait
    /// predicates stay null-safe.
    /// </summary>
    public static JsonObject? Acct(JsonObject state) => (state["accounts"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault();

    public async Task DisposeAsync()
    {
        await Rig.DisposeAsync();
        await Stripe.DisposeAsync();
    }
}

public sealed class StripeTests(StripeFixture f) : IClassFixture<StripeFixture>
{
    static void Ok(JsonObject r) => Assert.True((bool)r["ok"]!, r.ToJsonString());

    [Fact]
    public void Add_checks_the_key_then_takes_the_account()
    {
        Ok(f.Added);
        Assert.Equal(StripeFixture.Account, f.Added["account"]!["id"]!.ToString());
        Assert.Equal(StripeStandIn.ShopName, f.Added["account"]!["name"]!.ToString());
        Assert.False(f.Added["account"]!["live"]!.GetValue<bool>());
        // Every write probe was refused before the key was taken.
        foreach (var probe in new[] { "charges", "refunds", "payment_intents", "payouts", "customers", "subscriptions", "invoices", "products", "prices", "transfers", "coupons", "webhook_endpoints" })
            Assert.Contains(f.Stripe.Requests, r => r.StartsWith("POST /v1/" + probe + "/"));
        // Besides the write probes, a one-item charge list is read to confirm the key can read.
        Assert.Contains("GET /v1/charges?limit=1", f.Stripe.Requests);
    }

    [Fact]
    public async Task Watch_pushes_balance_feed_and_todays_money()
    {
        // Waits until the first account has a balance and reads as ok, so the checks below aren't
        // racing the first poll.
        var s = await f.StateAsync(s => StripeFixture.Acct(s) is { } a && a["balance"] is JsonObject && a["status"]?.ToString() == "ok");
        Assert.Equal("on", s["status"]!.ToString());
        var a = StripeFixture.Acct(s)!;
        // Amounts are whole numbers in the currency's smallest unit, as Stripe reports them.
        Assert.Equal(1500, a["balance"]!["available"]!.GetValue<long>());
        Assert.Contains(a["feed"]!.AsArray(), i => i!["kind"]!.ToString() == "sale" && i["amount"]!.GetValue<long>() == 1000);
        // The last entry in days is the current day, and its gross includes the 1000 sale.
        Assert.True(a["days"]!.AsArray().Last()!["g"]!.GetValue<long>() >= 1000);
        Assert.Equal(500, a["mrr"]!.GetValue<long>());
    }

    [Fact]
    public async Task A_new_sale_is_announced_once_after_a_refresh()
    {
        await f.StateAsync(s => StripeFixture.Acct(s)?["status"]?.ToString() == "ok");
        // AddSale returns the new charge, whose payment_intent forms the dashboard path checked
        // below.
        var charge = f.Stripe.AddSale(2500, "Lin Late");
        Ok(await f.Ask("refresh", new JsonObject { ["id"] = StripeFixture.Account }));
        var sale = await f.W.WaitAsync(m => ModRig.Type(m) == "stripe.sale" && m["item"]?["amount"]?.GetValue<long>() == 2500);
        Assert.Equal("Lin Late", sale["item"]!["who"]!.ToString());
        Assert.Equal(StripeFixture.Account, sale["account"]!["id"]!.ToString());
        Assert.Equal("payments/" + charge["payment_intent"], sale["item"]!["path"]!.ToString());
        // A second refresh must not announce the same sale again; after 3 s the widget has still
        // seen it only once.
        Ok(await f.Ask("refresh", new JsonObject { ["id"] = StripeFixture.Account }));
        await Task.Delay(3000);
        Assert.Single(f.W.Seen, m => ModRig.Type(m) == "stripe.sale" && m["item"]?["amount"]?.GetValue<long>() == 2500);
    }

    [Fact]
    public async Task Rename_names_the_account_and_keeps_it()
    {
        // The name is trimmed before it is stored and pushed.
        Ok(await f.Ask("rename", new JsonObject { ["id"] = StripeFixture.Account, ["name"] = "  The corner shop  " }));
        await f.StateAsync(s => StripeFixture.Acct(s)?["name"]?.ToString() == "The corner shop");
        // The name is saved in stripe.json under the hub's data folder, so it lasts past a
        // restart.
        var prefs = JsonNode.Parse(File.ReadAllText(Path.Combine(f.Rig.Hub.DataDir, "data", "stripe", "stripe", "stripe.json")))!;
        Assert.Equal("The corner shop", prefs["accounts"]![0]!["name"]!.ToString());
        // An empty name drops the chosen name, and the account's own name shows again.
        Ok(await f.Ask("rename", new JsonObject { ["id"] = StripeFixture.Account, ["name"] = "" }));
        await f.StateAsync(s => StripeFixture.Acct(s)?["name"]?.ToString() == StripeStandIn.ShopName);
    }

    [Fact]
    public async Task Prefs_set_the_poll_and_the_alerts()
    {
        // Out-of-range values are clamped: a poll of 99 is stored as 30 and a minimum of -5 as 0.
        Ok(await f.Ask("prefs", new JsonObject { ["poll"] = 99, ["alerts"] = new JsonObject { ["sound"] = true, ["min"] = -5 } }));
        var s = await f.StateAsync(s => s["alerts"]?["sound"]?.GetValue<bool>() == true);
        Assert.Equal(30, s["poll"]!.GetValue<int>());
        Assert.Equal(0, s["alerts"]!["min"]!.GetValue<double>());
        // Setting the poll back to 5 keeps a 30 s poll from slowing the other tests that share
        // this rig.
        Ok(await f.Ask("prefs", new JsonObject { ["poll"] = 5 }));
    }

    [Fact]
    public async Task Open_takes_Stripe_dashboard_paths_only()
    {
        // A path that climbs out with ".." is refused.
        var bad = await f.Ask("open", new JsonObject { ["id"] = StripeFixture.Account, ["path"] = "../settings/keys" });
        Assert.Equal("That isn't a Stripe page.", bad["message"]!.ToString());
        Ok(await f.Ask("open", new JsonObject { ["id"] = StripeFixture.Account, ["path"] = "payments/pi_Stub1" }));
        for (var i = 0; i < 50 && !f.Rig.Hub.Opened.Any(); i++) await Task.Delay(100);
        // A test-mode account opens under the dashboard's test section.
        Assert.Equal(["https://dashboard.stripe.com/test/payments/pi_Stub1"], f.Rig.Hub.Opened);
    }

    [Fact]
    public async Task The_status_line_and_details_show_the_account()
    {
        await f.StateAsync(s => s["status"]?.ToString() == "on");
        // Either name may show, since the rename test can run before this one.
        var m = await f.Rig.ModuleAsync(m => m["message"]?.ToString() is "Connected to Stub Shop" or "Connected to The corner shop");
        Assert.Equal("running", m["state"]!.ToString());
        // The detail for a test-mode account is labelled " (test)" and counts this month's reads.
        Assert.Contains(m["details"]!.AsArray(), d => d!["label"]!.ToString().EndsWith(" (test)") && d["value"]!.ToString().EndsWith(" reads this month"));
    }

    [Fact]
    public async Task Keys_that_could_do_more_than_read_are_refused()
    {
        async Task<string> Add(string key) => (await f.Ask("add", new JsonObject { ["key"] = key }))["message"]!.ToString();
        // Secret and publishable keys are refused by their prefix, and a restricted key that is
        // too short by its length.
        Assert.StartsWith("That's a secret key", await Add("sk_test_abcdefghijklmnopqrstuvwxyz"));
        Assert.StartsWith("That's a publishable key", await Add("pk_test_abcdefghijklmnopqrstuvwxyz"));
        Assert.Equal("Paste a restricted key. It starts with rk_live_ or rk_test_.", await Add("rk_test_short"));
        const string writer = "rk_test_StandInWriter0123456789";
        // The server now accepts write probes for this key, so the module sees it can change
        // things and refuses it.
        f.Stripe.AllowWrites(writer);
        var m = await Add(writer);
        Assert.StartsWith("This key can change things in your Stripe account (Charges, Refunds, PaymentIntents, Payouts… set to Write).", m);
        // A preview may watch but never add a key.
        await using var p = await f.Rig.PreviewAsync();
        // A preview is refused even for the key the fixture already added.
        var r = await f.Rig.AskAsync(p, "add", new JsonObject { ["key"] = StripeFixture.Key });
        Assert.Equal("A browser preview can't add keys or change Stripe Connect.", r["message"]!.ToString());
    }
}

public sealed class StripeAccountTests
{
    [Fact]
    public async Task Remove_forgets_the_account()
    {
        await using var stripe = await StripeStandIn.StartAsync();
        await using var rig = await ModRig.StartAsync("stripe", new() { ["SOLVARO_STRIPE_BASE"] = stripe.BaseUrl });
        await using var w = await rig.WidgetAsync();
        var added = await rig.AskAsync(w, "add", new JsonObject { ["key"] = StripeFixture.Key });
        Assert.True((bool)added["ok"]!, added.ToJsonString());
        var removed = await rig.AskAsync(w, "remove", new JsonObject { ["id"] = StripeFixture.Account });
        Assert.True((bool)removed["ok"]!, removed.ToJsonString());
        // Removing the account also empties the saved list in stripe.json.
        var prefs = JsonNode.Parse(File.ReadAllText(Path.Combine(rig.Hub.DataDir, "data", "stripe", "stripe", "stripe.json")))!;
        Assert.Empty(prefs["accounts"]!.AsArray());
        // With no account left, the widget state turns "none" and the status line asks for a key.
        await StripeFixture.StateAsync(rig, w, s => s["status"]?.ToString() == "none");
        await rig.ModuleAsync(m => m["message"]?.ToString() == "No Stripe account yet: add a key from the widget");
    }

    [Fact]
    public async Task A_revoked_key_stops_the_reads_and_shows_as_an_error()
    {
        await using var stripe = await StripeStandIn.StartAsync();
        await using var rig = await ModRig.StartAsync("stripe", new() { ["SOLVARO_STRIPE_BASE"] = stripe.BaseUrl });
        await using var w = await rig.WidgetAsync();
        Assert.True((bool)(await rig.AskAsync(w, "add", new JsonObject { ["key"] = StripeFixture.Key }))["ok"]!);
        await StripeFixture.StateAsync(rig, w, s => StripeFixture.Acct(s)?["status"]?.ToString() == "ok");
        // From here on the server rejects this key, and the next read finds that out.
        stripe.Revoke(StripeFixture.Key);
        // The refresh is sent with a null id, and the account then shows as revoked.
        await rig.AskAsync(w, "refresh", new JsonObject { ["id"] = null });
        var s = await StripeFixture.StateAsync(rig, w, s => StripeFixture.Acct(s)?["status"]?.ToString() == "revoked");
        Assert.StartsWith("Stripe doesn't accept this key any more.", StripeFixture.Acct(s)!["message"]!.ToString());
        var m = await rig.ModuleAsync(m => m["state"]?.ToString() == "error");
        Assert.Equal("Stripe doesn't accept a key any more: paste a new one in the widget", m["message"]!.ToString());
        // Once revoked, the account is no longer read: a refresh and 3 s of waiting add no
        // requests.
        var reads = stripe.Requests.Count;
        await rig.AskAsync(w, "refresh", new JsonObject { ["id"] = null });
        await Task.Delay(3000);
        Assert.Equal(reads, stripe.Requests.Count);
    }
}
