// Stand-in for the Stripe API (api.stripe.com) as Stripe Connect reads it: one account with its balance, charges,
// events, balance transactions, payouts, subscriptions, customers and disputes, listed newest first with limit,
// starting_after, created[gte], types[]/type and status as Stripe takes them. Restricted keys (rk_live_/rk_test_) are
// read-only: every POST is refused for lack of permission, unless a key was made writable, when it answers as Stripe
// does for an id that doesn't exist. A key can be revoked, after which every call answers 401. A new sale adds its
// charge, balance transaction and charge.succeeded event together.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Stubs.Stripe;

public sealed class StripeStandIn : IAsyncDisposable
{
    public const string AccountId = "acct_1StubShop";
    public const string ShopName = "Stub Shop";

    readonly WebApplication _app;
    readonly object _gate = new();
    readonly List<JsonObject> _charges = [], _events = [], _txns = [], _payouts = [], _subs = [], _customers = [], _disputes = [];
    readonly HashSet<string> _revoked = [], _writable = [];
    long _available = 1500, _pending = 200;
    int _next;

    public string BaseUrl { get; private set; } = "";
    /// <summary>"METHOD /path?query" of every API call, in order.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    StripeStandIn(WebApplication app) => _app = app;

    public static async Task<StripeStandIn> StartAsync(int port = 0)
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = b.Build();
        var s = new StripeStandIn(app);
        s.Seed();
        app.Run(s.Handle);
        await app.StartAsync();
        s.BaseUrl = app.Urls.First().TrimEnd('/');
        return s;
    }

    public void Revoke(string key) { lock (_gate) _revoked.Add(key); }
    public void AllowWrites(string key) { lock (_gate) _writable.Add(key); }

    /// <summary>A card payment that just succeeded: the charge, its balance transaction and its event.</summary>
    public JsonObject AddSale(long amount, string who = "Ada Buyer", string email = "ada@buyer.test")
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var charge = Charge(amount, who, email, now);
            var fee = (long)Math.Round(amount * 0.029) + 30;
            _charges.Insert(0, charge);
            _txns.Insert(0, new JsonObject
            {
                ["id"] = Id("txn"), ["object"] = "balance_transaction", ["type"] = "charge", ["amount"] = amount,
                ["net"] = amount - fee, ["fee"] = fee, ["currency"] = "usd", ["created"] = now, ["source"] = charge["id"]!.GetValue<string>(),
            });
            _events.Insert(0, Event("charge.succeeded", charge, now));
            _pending += amount - fee;
            return (JsonObject)charge.DeepClone();
        }
    }

    void Seed()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var charge = Charge(1000, "Grace Early", "grace@buyer.test", now - 60);
        _charges.Add(charge);
        _txns.Add(new JsonObject
        {
            ["id"] = Id("txn"), ["object"] = "balance_transaction", ["type"] = "charge", ["amount"] = 1000, ["net"] = 941,
            ["fee"] = 59, ["currency"] = "usd", ["created"] = now - 60, ["source"] = charge["id"]!.GetValue<string>(),
        });
        _events.Add(Event("charge.succeeded", charge, now - 60));
        var customer = new JsonObject { ["id"] = Id("cus"), ["object"] = "customer", ["name"] = "Grace Early", ["email"] = "grace@buyer.test", ["created"] = now - 120 };
        _customers.Add(customer);
        _events.Add(Event("customer.created", customer, now - 120));
        _payouts.Add(new JsonObject { ["id"] = Id("po"), ["object"] = "payout", ["amount"] = 1500, ["currency"] = "usd", ["status"] = "in_transit", ["arrival_date"] = now + 2 * 86400, ["created"] = now - 3600 });
        _payouts.Add(new JsonObject { ["id"] = Id("po"), ["object"] = "payout", ["amount"] = 5000, ["currency"] = "usd", ["status"] = "paid", ["arrival_date"] = now - 2 * 86400, ["created"] = now - 4 * 86400 });
        _subs.Add(new JsonObject
        {
            ["id"] = Id("sub"), ["object"] = "subscription", ["status"] = "active", ["created"] = now - 10 * 86400,
            ["items"] = new JsonObject { ["data"] = new JsonArray(new JsonObject { ["quantity"] = 1, ["price"] = new JsonObject
            {
                ["id"] = Id("price"), ["currency"] = "usd", ["unit_amount"] = 500, ["nickname"] = "Monthly",
                ["recurring"] = new JsonObject { ["interval"] = "month", ["interval_count"] = 1 },
            } }) },
        });
    }

    string Id(string prefix) => prefix + "_Stub" + (++_next).ToString("D6");

    JsonObject Charge(long amount, string who, string email, long created) => new()
    {
        ["id"] = Id("ch"), ["object"] = "charge", ["amount"] = amount, ["amount_refunded"] = 0, ["currency"] = "usd",
        ["status"] = "succeeded", ["created"] = created, ["description"] = "Order " + _next, ["payment_intent"] = Id("pi"),
        ["billing_details"] = new JsonObject { ["name"] = who, ["email"] = email, ["address"] = new JsonObject { ["country"] = "US" } },
        ["payment_method_details"] = new JsonObject { ["type"] = "card", ["card"] = new JsonObject { ["brand"] = "visa", ["last4"] = "4242", ["country"] = "US" } },
    };

    JsonObject Event(string type, JsonObject obj, long created) => new()
    {
        ["id"] = Id("evt"), ["object"] = "event", ["type"] = type, ["created"] = created,
        ["data"] = new JsonObject { ["object"] = obj.DeepClone() },
    };

    async Task Handle(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "";
        var q = ctx.Request.Query;
        if (path.StartsWith("/_stub/"))
        {
            switch (path)
            {
                case "/_stub/sale": await Json(ctx, 200, AddSale(long.TryParse(q["amount"], out var a) ? a : 2500)); return;
                case "/_stub/revoke": Revoke(q["key"].ToString()); await Json(ctx, 200, new JsonObject { ["revoked"] = true }); return;
                case "/_stub/writable": AllowWrites(q["key"].ToString()); await Json(ctx, 200, new JsonObject { ["writable"] = true }); return;
            }
        }
        Requests.Enqueue(ctx.Request.Method + " " + path + ctx.Request.QueryString);

        var auth = ctx.Request.Headers.Authorization.ToString();
        var key = auth.StartsWith("Bearer ") ? auth[7..] : "";
        bool revoked, writable;
        lock (_gate) { revoked = _revoked.Contains(key); writable = _writable.Contains(key); }
        // Any restricted key of this shape passes here, and secret sk_ keys are refused. Stripe
        // accepts only keys issued for the account, and it accepts secret keys too.
        if (!Regex.IsMatch(key, "^rk_(live|test)_[A-Za-z0-9]{16,}$") || revoked)
        {
            await Error(ctx, 401, "Invalid API Key provided: " + (key.Length > 12 ? key[..12] + "…" : key));
            return;
        }

        if (ctx.Request.Method == "POST")
        {
            if (writable) await Error(ctx, 404, "No such object: '" + path.Split('/').Last() + "'");
            else await Error(ctx, 403, "The provided key '" + key[..12] + "…' does not have the required permissions for this endpoint on account '" + AccountId + "'.");
            return;
        }
        if (ctx.Request.Method != "GET") { await Error(ctx, 405, "Unrecognized request URL (" + ctx.Request.Method + ": " + path + ")."); return; }

        JsonObject body;
        lock (_gate)
        {
            switch (path)
            {
                case "/v1/account":
                    body = new JsonObject
                    {
                        ["id"] = AccountId, ["object"] = "account", ["email"] = "owner@shop.test", ["default_currency"] = "usd",
                        ["settings"] = new JsonObject { ["dashboard"] = new JsonObject { ["display_name"] = ShopName } },
                    };
                    break;
                case "/v1/balance":
                    body = new JsonObject
                    {
                        ["object"] = "balance",
                        ["available"] = new JsonArray(new JsonObject { ["amount"] = _available, ["currency"] = "usd" }),
                        ["pending"] = new JsonArray(new JsonObject { ["amount"] = _pending, ["currency"] = "usd" }),
                    };
                    break;
                case "/v1/charges": body = List(path, _charges, q); break;
                case "/v1/events": body = List(path, _events, q); break;
                case "/v1/balance_transactions": body = List(path, _txns, q); break;
                case "/v1/payouts": body = List(path, _payouts, q); break;
                case "/v1/subscriptions": body = List(path, _subs, q); break;
                case "/v1/customers": body = List(path, _customers, q); break;
                case "/v1/disputes": body = List(path, _disputes, q); break;
                default:
                    body = new JsonObject { ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["message"] = "Unrecognized request URL (GET: " + path + ")." } };
                    ctx.Response.StatusCode = 404;
                    break;
            }
        }
        await Json(ctx, ctx.Response.StatusCode, body);
    }

    /// <summary>
    /// Other query parameters, ending_before among them, are ignored here. Stripe pages backwards
    /// with ending_before and answers 400 for parameters it does not know.
    /// </summary>
    static JsonObject List(string url, List<JsonObject> all, IQueryCollection q)
    {
        IEnumerable<JsonObject> rows = all.OrderByDescending(o => o["created"]!.GetValue<long>());
        if (long.TryParse(q["created[gte]"], out var gte)) rows = rows.Where(o => o["created"]!.GetValue<long>() >= gte);
        var types = q["types[]"].Concat(q["type"]).Where(t => !string.IsNullOrEmpty(t)).ToHashSet();
        if (types.Count > 0) rows = rows.Where(o => types.Contains(o["type"]?.GetValue<string>() ?? ""));
        if (q["status"].ToString() is { Length: > 0 } status) rows = rows.Where(o => o["status"]?.GetValue<string>() == status);
        var list = rows.ToList();
        if (q["starting_after"].ToString() is { Length: > 0 } after)
        {
            var at = list.FindIndex(o => o["id"]?.GetValue<string>() == after);
            list = at < 0 ? [] : list[(at + 1)..];
        }
        // A limit outside 1 to 100 is clamped here, where Stripe rejects it with a 400 error.
        var limit = int.TryParse(q["limit"], out var l) ? Math.Clamp(l, 1, 100) : 10;
        return new JsonObject
        {
            ["object"] = "list", ["url"] = url, ["has_more"] = list.Count > limit,
            ["data"] = new JsonArray(list.Take(limit).Select(o => (JsonNode?)o.DeepClone()).ToArray()),
        };
    }

    static Task Error(HttpContext ctx, int status, string message) =>
        Json(ctx, status, new JsonObject { ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["message"] = message } });

    static async Task Json(HttpContext ctx, int status, JsonObject body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(body.ToJsonString());
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
