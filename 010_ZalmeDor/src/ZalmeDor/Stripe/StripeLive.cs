using System.Collections;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZalmeDor.Connect;

namespace ZalmeDor.Stripe;

/// <summary>
/// Watch the sales on Stripe accounts. The merchant makes a restricted
/// key (starts with rk_) that can only READ, pastes it here, and every
/// sale, payment, refund, dispute, subscription and payout lands on this
/// machine within minutes. There is no code below that can take any
/// money: a read only key can't, and the command surface has no way to
/// ask for more than that.
/// </summary>
public class StripeLive
{
    public event Action<JsonObject>? Changed;
    public Func<bool> Allowed = () => true;
    public Action<string> Open = _ => { };

    /// <summary>A sale, once, even when several accounts notice it.</summary>
    public event Action<JsonObject, JsonObject>? Sale;

    public string ApiBase { get; set; } = "https://api.stripe.com";
    public string Product { get; set; } = "SysaLor";

    // Every event type a merchant would want the desktop to know about.
    // The whole list costs one line per poll and saves a request each.
    static readonly string[] EventTypes =
    [
        "charge.succeeded", "charge.refunded", "charge.failed",
        "charge.dispute.created", "charge.dispute.closed",
        "customer.created",
        "customer.subscription.created", "customer.subscription.deleted",
        "payout.paid", "payout.failed",
    ];

    // The stable version pins every response shape this reads, so Stripe's
    // own release cadence can't change a field out from under us.
    const string StripeVersion = "2024-06-20";

    // The feed keeps the newest this many items per account.
    const int FeedMax = 40;
    // Two months and a change of the daily totals: the current month, and
    // the previous one with its full comparison run for as long.
    const int DaysKept = 62;

    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(25) };
    readonly Action<string> _log;
    readonly TokenStore _keys;
    readonly object _gate = new();

    readonly List<Acct> _accts = [];
    JsonObject _prefs = [];
    readonly string _dir, _prefsFile, _cacheDir;
    CancellationTokenSource? _loopCts;
    DateTimeOffset _lease = DateTimeOffset.MinValue;
    bool _loaded, _dirty;
    Timer? _flush;
    string _sent = "";

    /// <summary>One Stripe account the merchant has connected.</summary>
    sealed class Acct
    {
        public string Id = "", Key = "", Name = "", Custom = "", Currency = "", AcctId = "";
        public bool Live, EventsOk = true, OtherCur, Loaded;
        public string Status = "connecting", Message = "";
        public DateTimeOffset Checked = DateTimeOffset.MinValue, RetryAt = DateTimeOffset.MinValue;
        public int Backoff;

        public DateTimeOffset DueEvents = DateTimeOffset.MinValue, DueHour = DateTimeOffset.MinValue;
        public DateTimeOffset DueSlow = DateTimeOffset.MinValue, DueFull = DateTimeOffset.MinValue;
        /// <summary>
        /// MaxValue means "not scheduled": only an event, a charge or the first full read brings
        /// these due.
        /// </summary>
        public DateTimeOffset DueToday = DateTimeOffset.MaxValue;   // nothing today until the first full load
        public DateTimeOffset DueSubs = DateTimeOffset.MaxValue;    // the customer.subscription.* events wake these
        public DateTimeOffset DueDisputes = DateTimeOffset.MaxValue;

        public readonly LinkedList<string> Seen = new();            // ids already handled, newest first
        public readonly HashSet<string> SeenSet = [];
        public readonly List<JsonObject> Feed = [];
        public readonly SortedDictionary<string, Day> Days = new(StringComparer.Ordinal);
        /// <summary>
        /// Only failures that happened since this machine began watching are here. Entries older
        /// than 67 days are dropped.
        /// </summary>
        public readonly Dictionary<string, string> Failed = [];     // charge id -> day: only counts since install are known
        public readonly HashSet<string> Missing = [];
        /// <summary>
        /// Both are Stripe unix seconds. Zero means polling has never started, which is how the
        /// cache tells an unloaded account.
        /// </summary>
        public long LastEvent, LastCharge;                          // unix seconds, where polling picks up from
        public bool Partial;                                        // the analysis ran out of pages
        /// <summary>
        /// -1 means not known yet or not readable with this key. Amounts are in the smallest unit
        /// of the account's currency.
        /// </summary>
        public long Avail = -1, Pending = -1, Mrr = -1;               // cents
        public int Subs = -1, Trialing = -1, DisputesOpen = -1;
        public JsonObject? NextPayout, LastPayout;
        public int Reads;                                           // requests this month
        public string ReadsMonth = "";
    }

    /// <summary>One local calendar day: charges, refunds and what actually arrived.</summary>
    sealed class Day
    {
        /// <summary>
        /// All money is in the account's one currency. R and Dp are stored as positive amounts.
        /// </summary>
        public long G, N, R, Dp;                                    // cents: gross, net, refunded, disputed away
        public int C, Rn, Cu, F;                                    // counts: charges, refunds, new customers, failures
    }

    public StripeLive(string dataDir, Action<string> log)
    {
        _log = m => log("Stripe: " + m);
        _dir = Path.Combine(dataDir, "stripe");
        _prefsFile = Path.Combine(_dir, "stripe.json");
        _cacheDir = Path.Combine(_dir, "cache");
        _keys = new TokenStore(Path.Combine(_dir, "keys"), _log);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZalmeDor-StripeConnect/1.0");
    }

    void Load()
    {
        if (_loaded) return;
        // Set before reading, so a settings file that fails to parse isn't read again. Its
        // accounts start from an empty list.
        _loaded = true;
        try
        {
            if (File.Exists(_prefsFile))
                _prefs = JsonNode.Parse(File.ReadAllText(_prefsFile)) as JsonObject ?? [];
        }
        catch (Exception e)
        {
            _log("couldn't read the settings: " + e.Message);
            _prefs = [];
        }
        if (_prefs["accounts"] is not JsonArray) _prefs["accounts"] = new JsonArray();

        foreach (var e in ((JsonArray)_prefs["accounts"]!).OfType<JsonObject>().ToList())
        {
            var id = Str(e["id"]);
            if (!IdOk(id)) continue;
            var t = _keys.Load(id);
            // An account whose key file is gone is left out of the list, so the next save drops it
            // from the settings.
            if (t is null) continue;     // a deleted file, removed without telling this app
            var a = new Acct
            {
                Id = id,
                Key = t.Access,
                Live = t.User?.Login == "live",
                AcctId = t.User?.Id ?? "",
                Name = t.User?.Name ?? "Stripe",
                Custom = Str(e["name"]),
            };
            if (e["reads"] is JsonObject r)
            {
                a.ReadsMonth = Str(r["m"]);
                a.Reads = Int(r["n"]);
            }
            LoadCache(a);
            _accts.Add(a);
        }
    }

    void SavePrefs()
    {
        try
        {
            lock (_gate)
            {
                _prefs["accounts"] = new JsonArray(_accts.Select(a => (JsonNode?)new JsonObject
                {
                    ["id"] = a.Id,
                    ["name"] = a.Custom.Length > 0 ? a.Custom : null,
                    ["reads"] = new JsonObject { ["m"] = a.ReadsMonth, ["n"] = a.Reads },
                }).ToArray());
                Directory.CreateDirectory(_dir);
                var tmp = _prefsFile + ".tmp";
                File.WriteAllText(tmp, _prefs.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                // The file is written beside the real one, then moved over it, so an interrupted
                // save leaves the previous settings whole.
                File.Move(tmp, _prefsFile, true);
            }
        }
        catch (Exception e) { _log("couldn't save the settings: " + e.Message); }
    }

    // The cache holds money figures, names and emails, so it's encrypted
    // at rest for the current user.
    static byte[] CacheEntropy(string id) => Encoding.UTF8.GetBytes("ZalmeDor.Stripe.cache.v1." + id);

    string CachePath(string id) => Path.Combine(_cacheDir, id + ".dat");

    void SaveCache(Acct a)
    {
        try
        {
            JsonObject o;
            // Only the copy into JSON happens under the lock. Encryption and file writes happen
            // outside it.
            lock (_gate)
            {
                o = new JsonObject
                {
                    ["currency"] = a.Currency,
                    ["other"] = a.OtherCur,
                    ["partial"] = a.Partial,
                    ["eventsOk"] = a.EventsOk,
                    ["lastEvent"] = a.LastEvent,
                    ["lastCharge"] = a.LastCharge,
                    ["checked"] = a.Checked.ToString("o"),
                    ["dueHour"] = a.DueHour.ToString("o"),
                    ["dueSlow"] = a.DueSlow.ToString("o"),
                    ["dueFull"] = a.DueFull.ToString("o"),
                    ["seen"] = new JsonArray(a.Seen.Take(400).Select(s => (JsonNode?)s).ToArray()),
                    ["feed"] = new JsonArray(a.Feed.Select(f => f.DeepClone()).ToArray()),
                    ["days"] = DaysJson(a),
                    ["failed"] = new JsonObject(a.Failed.Select(kv => KeyValuePair.Create<string, JsonNode?>(kv.Key, kv.Value))),
                    ["missing"] = new JsonArray(a.Missing.Select(s => (JsonNode?)s).ToArray()),
                    ["avail"] = a.Avail,
                    ["pending"] = a.Pending,
                    ["mrr"] = a.Mrr,
                    ["subs"] = a.Subs,
                    ["trialing"] = a.Trialing,
                    ["disputesOpen"] = a.DisputesOpen,
                    ["next"] = a.NextPayout?.DeepClone(),
                    ["last"] = a.LastPayout?.DeepClone(),
                };
            }
            Directory.CreateDirectory(_cacheDir);
            var raw = Encoding.UTF8.GetBytes(o.ToJsonString());
            var entropy = CacheEntropy(a.Id);
            // Encrypted for the current Windows user, with the account id as extra entropy, so a
            // cache file renamed to another account's id won't decrypt.
            var secret = ProtectedData.Protect(raw, entropy, DataProtectionScope.CurrentUser);
            var p = CachePath(a.Id);
            var tmp = p + ".tmp";
            File.WriteAllBytes(tmp, secret);
            File.Move(tmp, p, true);
        }
        catch (Exception e) { _log("couldn't save the cache: " + e.Message); }
    }

    void LoadCache(Acct a)
    {
        try
        {
            var p = CachePath(a.Id);
            if (!File.Exists(p)) return;
            var o = JsonNode.Parse(Encoding.UTF8.GetString(
                        ProtectedData.Unprotect(File.ReadAllBytes(p), CacheEntropy(a.Id), DataProtectionScope.CurrentUser)))
                    as JsonObject;
            if (o is null) return;

            a.Currency = Str(o["currency"]);
            a.OtherCur = Bool(o["other"]);
            a.Partial = Bool(o["partial"]);
            // Older caches without this field are treated as able to read events.
            a.EventsOk = o["eventsOk"] == null || Bool(o["eventsOk"]);
            a.LastEvent = Long(o["lastEvent"]);
            a.LastCharge = Long(o["lastCharge"]);
            // A missing or unreadable time loads as MinValue, so that step is due on the first
            // pass.
            a.Checked = Date(o["checked"]);
            a.DueHour = Date(o["dueHour"]);
            a.DueSlow = Date(o["dueSlow"]);
            a.DueFull = Date(o["dueFull"]);
            if (o["seen"] is not JsonArray) o["seen"] = new JsonArray();
            if (o["feed"] is not JsonArray) o["feed"] = new JsonArray();
            if (o["days"] is not JsonArray) o["days"] = new JsonArray();
            // Oldest first, so the head of the list is always the most recent.
            foreach (var s in ((JsonArray)o["seen"]!).Select(x => Str(x)).Where(x => x.Length > 0))
                Remember(a, s, front: false);
            foreach (var f in ((JsonArray)o["feed"]!).OfType<JsonObject>())
                a.Feed.Add((JsonObject)f.DeepClone());
            foreach (var d in ((JsonArray)o["days"]!).OfType<JsonObject>())
                a.Days[Str(d["d"])] = new Day
                {
                    G = Long(d["g"]),
                    N = Long(d["n"]),
                    C = Int(d["c"]),
                    R = Long(d["r"]),
                    Rn = Int(d["rn"]),
                    Cu = Int(d["cu"]),
                    F = Int(d["f"]),
                    Dp = Long(d["dp"]),
                };
            if (o["failed"] is JsonObject f2)
                foreach (var (charge, day) in f2)
                    a.Failed[charge] = Str(day);
            if (o["missing"] is not JsonArray) o["missing"] = new JsonArray();
            foreach (var s in ((JsonArray)o["missing"]!)) a.Missing.Add(Str(s));
            // A missing figure loads as -1, meaning unknown. The snapshot shows no balance in that
            // case.
            a.Avail = Long(o["avail"], -1);
            a.Pending = Long(o["pending"], -1);
            a.Mrr = Long(o["mrr"], -1);
            a.Subs = Int(o["subs"], -1);
            a.Trialing = Int(o["trialing"], -1);
            a.DisputesOpen = Int(o["disputesOpen"], -1);
            a.NextPayout = o["next"]?.DeepClone() as JsonObject;
            a.LastPayout = o["last"]?.DeepClone() as JsonObject;
            // A cache with no cursor runs FirstLoad() again.
            a.Loaded = a.LastEvent > 0 || a.LastCharge > 0;
            if (a.Loaded) a.Status = "ok";
        }
        catch (Exception e) { _log("couldn't read the cache: " + e.Message); }
    }

    // --- panel

    /// <summary>
    /// Leased while the panel is open: close it and within a minute the
    /// lease runs out and polling stops.
    /// </summary>
    public JsonObject Watch(JsonNode? msg)
    {
        lock (_gate)
        {
            Load();
            // The lease lasts 60 seconds from the last Watch. The panel has to call again within
            // that time to keep polling.
            _lease = DateTimeOffset.UtcNow.AddSeconds(60);
            // Only one loop ever runs. Loop() sets this back to null when the lease runs out, and
            // the next Watch starts a new one.
            if (_loopCts is null)
            {
                _loopCts = new();
                var ct = _loopCts.Token;
                _ = Task.Run(() => Loop(ct));
            }
            // The timer checks for changes every 300 ms. Flush() sends nothing unless something is
            // marked dirty.
            _flush ??= new Timer(_ => Flush(), null, 300, 300);
        }
        return Snapshot();
    }

    public void Stop()
    {
        lock (_gate)
        {
            _loopCts?.Cancel();
            _loopCts = null;
        }
        foreach (var a in Accts())
            if (a.Loaded) SaveCache(a);
    }

    bool Leased => DateTimeOffset.UtcNow < _lease;

    // Minutes from the settings. The panel offers 2, 5, 15 and 30; a file
    // that says something else is never believed.
    int PollMin => Math.Clamp(Int(_prefs["poll"], 5), 2, 30);

    async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            lock (_gate)
            {
                // The lease check runs under the same lock Watch() takes, so a Watch arriving now
                // either renews the lease first or finds _loopCts null and starts a new loop.
                if (!Leased)
                {
                    _loopCts?.Cancel();
                    _loopCts = null;
                    // Marked dirty so the panel sees the status change to "off".
                    _dirty = true;
                    break;
                }
            }
            try
            {
                if (!Allowed())
                {
                    // While not allowed, every account shows "off" and the check repeats every 3
                    // seconds without any reads.
                    foreach (var a in Accts()) SetSt(a, "off", "");
                    await Nap(ct, 3000);
                    continue;
                }
                foreach (var a in Accts())
                {
                    if (ct.IsCancellationRequested) break;
                    if (a.Status == "revoked") continue;
                    if (a.Status == "off") SetSt(a, a.Loaded ? "ok" : "connecting", "");
                    // An account backing off is passed over until its retry time.
                    if (DateTimeOffset.UtcNow < a.RetryAt) continue;
                    await Cycle(a);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { _log("loop: " + e.Message); }

            await Nap(ct, 1500);
        }
    }

    List<Acct> Accts()
    {
        lock (_gate) return [.. _accts];
    }

    static async Task Nap(CancellationToken ct, int ms)
    {
        try { await Task.Delay(ms, ct); } catch { }
    }

    /// <summary>One pass over an account, doing only what has come due.</summary>
    async Task Cycle(Acct a)
    {
        var now = DateTimeOffset.UtcNow;
        var did = false;

        try
        {
            if (!a.Loaded)
            {
                if (!await FirstLoad(a)) return;
                did = true;
            }

            if (now >= a.DueFull)
            {
                // A day changes and a charge refunded, disputed or backdated
                // moves money days back, so both months are read again.
                if (!await Money(a, MonthStart(-1))) return;
                a.DueFull = now.AddHours(24);
                // Only today is cancelled here; a later event can set it again.
                a.DueToday = DateTimeOffset.MaxValue; // Money() above already banked it
                did = true;
            }
            if (now >= a.DueEvents)
            {
                // Set up front, so a failed read doesn't bring it round
                // again on the very next pass.
                a.DueEvents = now.AddMinutes(PollMin);
                // An account whose key can't read events polls charges instead, on the same clock.
                if (!(a.EventsOk ? await Events(a) : await ChargesPoll(a))) return;
                did = true;
            }
            if (now >= a.DueToday)
            {
                // It is cleared before the read so a failure doesn't repeat it. It only comes back
                // when new money moves.
                a.DueToday = DateTimeOffset.MaxValue;
                if (!await Money(a, DayStart(0))) return;
                did = true;
            }
            // Balance and payouts share the slow clock: what has landed and
            // what's already on its way change a few times a day at most.
            if (now >= a.DueHour)
            {
                // Also due at once after a payout event or a refresh. The hour step re-reads
                // yesterday, so sales from late the previous evening settle into the right day.
                a.DueHour = now.AddHours(2);
                if (!await Balance(a) || !await Payouts(a) ||
                    !await Money(a, DayStart(-1))) return;
                did = true;
            }
            if (now >= a.DueSlow)
            {
                a.DueSlow = now.AddHours(6);
                if (!await Subscriptions(a) ||
                    !await Customers(a, a.Days.Values.Any(d => d.Cu > 0) ? DayStart(-1) : MonthStart(-1)) ||
                    !await Disputes(a)) return;
                did = true;
            }
            if (now >= a.DueSubs)
            {
                // Only the customer.subscription.* events bring this due.
                a.DueSubs = DateTimeOffset.MaxValue;
                if (!await Subscriptions(a)) return;
                did = true;
            }
            if (now >= a.DueDisputes)
            {
                a.DueDisputes = DateTimeOffset.MaxValue;
                if (!await Disputes(a)) return;
                did = true;
            }
        }
        finally
        {
            // `did` stays true even when a later step fails, so work finished before the failure
            // is still saved and the backoff reset.
            if (did)
            {
                lock (_gate)
                {
                    a.Checked = DateTimeOffset.UtcNow;
                    // "revoked" and "off" are never cleared here: a revoked key needs a new one,
                    // and "off" belongs to Loop().
                    if (a.Status is "connecting" or "limited" or "offline" or "error") { a.Status = "ok"; a.Message = ""; }
                    a.Backoff = 0;
                    _dirty = true;
                }
                SaveCache(a);
                SavePrefs();
            }
        }
    }

    /// <summary>Who the key belongs to, and the last day's money to build on.</summary>
    async Task<bool> FirstLoad(Acct a)
    {
        var (st, j) = await Get(a, "/v1/account");
        // On a 403, Handled() returns true and the load goes on without the account's name or
        // currency.
        if (st == 200 && j is not null) ReadAccount(a, j);
        else if (!Handled(a, st, j, "Account")) return false;

        if (!await Money(a, MonthStart(-1))) return false;
        a.DueFull = DateTimeOffset.UtcNow.AddHours(24);

        var (es, ej) = await Get(a, "/v1/events", Types(("limit", "40")));
        if (es == 403)
        {
            // Events can be switched off on a key like any other resource.
            // Fall back to reading charges directly.
            a.EventsOk = false;
            a.Missing.Add("Events");
        }
        else if (es == 200 && ej is not null)
        {
            var rows = Data(ej);
            // Oldest first, so the feed reads down in the order things happened.
            foreach (var e in rows.AsEnumerable().Reverse()) Ingest(a, e, alert: false);
            // With no events at all, polling starts from now instead of zero. A zero cursor would
            // also leave the account unloaded on the next start, because LoadCache() tests for a
            // cursor above zero.
            a.LastEvent = rows.Select(e => Long(e["created"])).DefaultIfEmpty(Unix(DateTimeOffset.UtcNow)).Max();
            // The failures of the same window come from their own events.
            await FailedSince(a, MonthStart(-1));
        }
        else if (!Handled(a, es, ej, "Events")) return false;

        if (!a.EventsOk)
        {
            var (cs, cj) = await Get(a, "/v1/charges", new[] { ("limit", "40") });
            if (cs == 200 && cj is not null)
            {
                var rows = Data(cj);
                foreach (var c in rows.AsEnumerable().Reverse()) IngestCharge(a, c, alert: false);
                a.LastCharge = rows.Select(c => Long(c["created"])).DefaultIfEmpty(Unix(DateTimeOffset.UtcNow)).Max();
            }
            else if (!Handled(a, cs, cj, "Charges")) return false;
        }

        a.DueEvents = DateTimeOffset.UtcNow.AddMinutes(PollMin);
        a.Loaded = true;
        return true;
    }

    void ReadAccount(Acct a, JsonNode j)
    {
        // Standard Stripe accounts put the storefront's name in the
        // dashboard settings, so that is what the merchant recognises.
        var name = Str(j["settings"]?["dashboard"]?["display_name"]);
        if (name.Length == 0) name = Str(j["business_profile"]?["name"]);
        if (name.Length == 0) name = Str(j["email"]);
        lock (_gate)
        {
            if (name.Length > 0) a.Name = name;
            var cur = Str(j["default_currency"]);
            // A currency already set is never replaced, so the first one found stays for all
            // figures.
            if (cur is { Length: 3 } && a.Currency.Length == 0) a.Currency = cur;
            _dirty = true;
        }
    }

    static List<(string, string)> Types(params (string, string)[] more)
    {
        var q = new List<(string, string)>(more);
        foreach (var t in EventTypes) q.Add(("types[]", t));
        return q;
    }

    /// <summary>Reads the events since the last pass, oldest first.</summary>
    async Task<bool> Events(Acct a)
    {
        var last = "";
        var got = new List<JsonObject>();

        // Generous pages, but bounded. A store that sells around the clock
        // still gets caught up within a poll or two.
        for (var page = 0; page < 5; page++)
        {
            // created[gte] is inclusive, so events from the second of the last cursor come back
            // again. The seen ids drop them. Stripe lists newest first, and starting_after walks
            // to older pages.
            var q = Types(("limit", "100"), ("created[gte]", a.LastEvent.ToString(CultureInfo.InvariantCulture)));
            if (last.Length > 0) q.Add(("starting_after", last));
            var (st, j) = await Get(a, "/v1/events", q);
            if (st == 403) // events switched off partway through; fall back
            {
                a.EventsOk = false;
                a.Missing.Add("Events");
                // Charges pick up from the last event read, so the switch neither replays the
                // window nor skips it.
                a.LastCharge = a.LastEvent;
                return await ChargesPoll(a);
            }
            if (st != 200 || j is null) return Handled(a, st, j, "Events");

            var batch = Data(j);
            got.AddRange(batch);
            if (!Bool(j["has_more"]) || batch.Count == 0) break;
            last = Str(batch[^1]["id"]);
        }

        var dayChanged = false;
        foreach (var e in got.AsEnumerable().Reverse())
        {
            if (Ingest(a, e, alert: true))
            {
                var t = Str(e["type"]);
                // Today's summary only changes when some money moves.
                if (t is "charge.succeeded" or "charge.refunded" or "charge.dispute.created" or "charge.dispute.closed")
                    dayChanged = true;
                if (t.StartsWith("customer.subscription."))
                    a.DueSubs = DateTimeOffset.UtcNow.AddMinutes(1);
                if (t.StartsWith("charge.dispute."))
                    a.DueDisputes = DateTimeOffset.UtcNow.AddMinutes(1);
                if (t.StartsWith("payout."))
                    a.DueHour = DateTimeOffset.UtcNow;
            }
            // The cursor advances even for events already seen or of no interest.
            a.LastEvent = Math.Max(a.LastEvent, Long(e["created"]));
        }
        if (dayChanged) a.DueToday = DateTimeOffset.UtcNow;     // next pass, not now: a sale and its fee can land in the same poll
        return true;
    }

    /// <summary>The fallback when events aren't readable: charges alone.</summary>
    async Task<bool> ChargesPoll(Acct a)
    {
        // One page of 100 charges per pass. created[gte] re-reads the charges from the cursor's
        // second, and the status key in IngestCharge() drops them.
        var (st, j) = await Get(a, "/v1/charges", new[]
        {
            ("limit", "100"),
            ("created[gte]", a.LastCharge.ToString(CultureInfo.InvariantCulture)),
        });
        if (st != 200 || j is null) return Handled(a, st, j, "Charges");

        var changed = false;
        foreach (var c in Data(j).AsEnumerable().Reverse())
        {
            if (IngestCharge(a, c, alert: true)) changed = true;
            a.LastCharge = Math.Max(a.LastCharge, Long(c["created"]));
        }
        if (changed) a.DueToday = DateTimeOffset.UtcNow;
        return true;
    }

    /// <summary>The charges that failed since install, which daily money doesn't carry.</summary>
    async Task FailedSince(Acct a, long from)
    {
        // Failed charges aren't a balance transaction, so they come from
        // their charge.failed events.
        var last = "";
        // Up to 3 pages of 100 failures. A failed read returns without Recount(), so the counts
        // stay as they were.
        for (var page = 0; page < 3; page++)
        {
            var q = new List<(string, string)>
            {
                ("type", "charge.failed"),
                ("limit", "100"),
                ("created[gte]", from.ToString(CultureInfo.InvariantCulture)),
            };
            if (last.Length > 0) q.Add(("starting_after", last));
            var (st, j) = await Get(a, "/v1/events", q);
            if (st != 200 || j is null) return;
            var batch = Data(j);
            foreach (var e in batch)
                if (e["data"]?["object"] is JsonObject c)
                    a.Failed[Str(c["id"])] = DayOf(Long(c["created"]));
            if (!Bool(j["has_more"]) || batch.Count == 0) break;
            last = Str(batch[^1]["id"]);
        }
        Recount(a);
    }

    /// <summary>
    /// Reads every balance transaction since <paramref name="from"/> and
    /// builds the per-day summary from it. This is the whole accounting
    /// model: everything Stripe counted as money, whether it was a charge,
    /// a refund or a dispute, lands on the day it settled.
    /// </summary>
    async Task<bool> Money(Acct a, long from)
    {
        var fresh = new Dictionary<string, Day>();           // every day in the window, built whole
        var cur = new Dictionary<string, long>();            // gross per currency, to red-line the odd one out
        var last = "";
        var partial = false;
        var rows = new List<JsonObject>();

        for (var page = 0; ; page++)
        {
            // FeedMax doubles as the page bound here: 40 pages of 100 rows, so at most 4,000
            // transactions per read before the figures are marked partial.
            if (page >= FeedMax)
            {
                // Four thousand transactions: say the figures are from part
                // of the window rather than spend the rate limit on them.
                partial = true;
                break;
            }
            var q = new List<(string, string)>
            {
                ("limit", "100"),
                ("created[gte]", from.ToString(CultureInfo.InvariantCulture)),
            };
            if (last.Length > 0) q.Add(("starting_after", last));
            var (st, j) = await Get(a, "/v1/balance_transactions", q);
            if (st != 200 || j is null) return Handled(a, st, j, "Balance");

            var batch = Data(j);
            rows.AddRange(batch);
            if (!Bool(j["has_more"]) || batch.Count == 0) break;
            last = Str(batch[^1]["id"]);
        }

        foreach (var t in rows)
        {
            var cur1 = Str(t["currency"]);
            cur[cur1] = cur.GetValueOrDefault(cur1) + Math.Abs(Long(t["amount"]));
        }
        // Money is a single currency. Take the one with the most activity
        // rather than mixing figures that can't be added; the panel says
        // when there was more than one.
        var currency = a.Currency is { Length: 3 } ? a.Currency
            : cur.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault() ?? "";
        var other = cur.Keys.Any(c => c != currency);

        foreach (var t in rows)
        {
            if (Str(t["currency"]) != currency) continue;
            var type = Str(t["type"]);
            var day = DayOf(Long(t["created"]));
            var amt = Long(t["amount"]);
            var net = Long(t["net"]);
            if (!fresh.TryGetValue(day, out var b)) fresh[day] = b = new();

            switch (type)
            {
                case "charge":
                case "payment":
                    b.G += amt;
                    b.N += net;
                    b.C++;
                    break;
                case "refund":
                case "payment_refund":
                case "payment_failure_refund":
                    // Refund amounts arrive negative, so negating stores a positive figure. A
                    // refund of -1500 adds 1500 to R, and its net lowers N.
                    b.R += -amt;
                    b.Rn++;
                    b.N += net;
                    break;
                case "dispute":
                case "adjustment":
                case "payment_reversal":
                    // Only money taken away counts as disputed. A positive row, such as funds
                    // returned after a won dispute, adds nothing to Dp but still raises the net.
                    b.Dp += -Math.Min(0, amt);
                    b.N += net;
                    break;
                case "tax_fee":
                case "stripe_fee":
                    b.N += net;
                    break;
            }
        }

        lock (_gate)
        {
            if (a.Currency.Length == 0) a.Currency = currency;
            // A narrow re-read (today or yesterday) can set the flag but never clear it. Only a
            // read from the start of last month, where from equals MonthStart(-1), replaces the
            // flag with what it saw.
            a.OtherCur = other || (a.OtherCur && from > MonthStart(-1));
            a.Partial = partial || (a.Partial && from > MonthStart(-1));
            // Replace rather than merge: the window is re-read from scratch
            // each time, so a charge refunded today is already counted in its
            // own day. Days older than the window keep what the cache had
            // until they age out of the next full read.
            var oldest = DayOf(from);
            // Every day from `oldest` on is zeroed first, so a day that had money but has no rows
            // this time ends at zero instead of keeping stale figures. Cu and F are left alone:
            // Customers() and Recount() own them.
            foreach (var (d, b) in a.Days)
                if (string.CompareOrdinal(d, oldest) >= 0) b.G = b.N = b.R = b.Dp = 0;
            foreach (var (d, b) in a.Days)
                if (string.CompareOrdinal(d, oldest) >= 0) b.Rn = b.C = 0;
            // Days before `oldest` are untouched, so a today-only read leaves yesterday and the
            // rest of the month as the last wider read built them.
            foreach (var (d, b) in fresh)
            {
                if (!a.Days.TryGetValue(d, out var to)) a.Days[d] = to = new();
                to.G = b.G; to.N = b.N; to.C = b.C; to.R = b.R; to.Rn = b.Rn; to.Dp = b.Dp;
            }
            Trim(a);
            a.Missing.Remove("Balance");
            _dirty = true;
        }
        return true;
    }

    /// <summary>What's available to pay out, and what's still settling.</summary>
    async Task<bool> Balance(Acct a)
    {
        var (st, j) = await Get(a, "/v1/balance");
        if (st != 200 || j is null) return Handled(a, st, j, "Balance");

        long Sum(string k) =>
            (j[k] as JsonArray ?? []).OfType<JsonObject>()
                .Where(x => Str(x["currency"]) == a.Currency)
                .Sum(x => Long(x["amount"]));

        lock (_gate)
        {
            a.Avail = Sum("available");
            a.Pending = Sum("pending");
            _dirty = true;
        }
        return true;
    }

    async Task<bool> Payouts(Acct a)
    {
        var (st, j) = await Get(a, "/v1/payouts", new[] { ("limit", "10") });
        if (st != 200 || j is null) return Handled(a, st, j, "Payouts");

        var rows = Data(j);
        var next = rows.Where(p => Str(p["status"]) is "pending" or "in_transit")
                       .OrderBy(p => Long(p["arrival_date"])).FirstOrDefault();
        var last = rows.Where(p => Str(p["status"]) == "paid")
                       .OrderByDescending(p => Long(p["arrival_date"])).FirstOrDefault();
        lock (_gate)
        {
            a.NextPayout = Cp(next);
            a.LastPayout = Cp(last);
            a.Missing.Remove("Payouts");
            _dirty = true;
        }
        return true;
    }

    /// <summary>Active subscriptions, and what they're worth a month.</summary>
    async Task<bool> Subscriptions(Acct a)
    {
        long mrr = 0;
        var subs = 0;
        var trialing = 0;
        // Active and trialing are read separately; only the active ones
        // count toward the monthly figure.
        foreach (var status in new[] { "active", "trialing" })
        {
            var last = "";
            // Up to 30 pages of 100 for each status.
            for (var page = 0; page < 30; page++)
            {
                var q = new List<(string, string)> { ("status", status), ("limit", "100") };
                if (last.Length > 0) q.Add(("starting_after", last));
                var (st, j) = await Get(a, "/v1/subscriptions", q);
                // A 403 on either status clears all three figures to -1, meaning unknown, instead
                // of leaving half of them.
                if (st == 403)
                {
                    lock (_gate) { a.Missing.Add("Subscriptions"); a.Mrr = a.Trialing = a.Subs = -1; _dirty = true; }
                    return true;
                }
                if (st != 200 || j is null) return Handled(a, st, j, "Subscriptions");

                var batch = Data(j);
                foreach (var s in batch)
                {
                    if (status == "trialing") { trialing++; continue; }
                    subs++;
                    foreach (var item in (s["items"]?["data"] as JsonArray ?? []).OfType<JsonObject>())
                    {
                        var price = item["price"] as JsonObject;
                        // Prices in another currency are left out, so MRR stays in the account's
                        // one currency.
                        if (price is null || Str(price["currency"]) != a.Currency) continue;
                        var rec = price["recurring"] as JsonObject;
                        if (rec is null) continue;   // most prices are one off goods
                        // unit_amount_decimal is used only when unit_amount is absent or null. It
                        // is parsed with the invariant culture and may carry fractions of a cent.
                        var amount = price["unit_amount"] is JsonValue ? Long(price["unit_amount"])
                                   : double.TryParse(Str(price["unit_amount_decimal"]),
                                                     NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0.0;
                        var perMonth = Str(rec["interval"]) switch
                        {
                            "day" => 365 / 12.0,
                            "week" => 52 / 12.0,
                            "month" => 1,
                            "year" => 1 / 12.0,
                            _ => 0.0,
                        };
                        // Monthly value = unit amount × quantity × months factor ÷ interval_count,
                        // rounded to cents. Examples: 1200 a year gives 100; 500 a week gives 500
                        // × 52/12 = 2166.67, rounded to 2167; 3000 every 3 months gives 1000.
                        // Quantity and interval_count are never below 1.
                        mrr += (long)Math.Round(amount * Math.Max(1, Long(item["quantity"], 1)) * perMonth / Math.Max(1, Long(rec["interval_count"], 1)));
                    }
                }
                if (!Bool(j["has_more"]) || batch.Count == 0) break;
                last = Str(batch[^1]["id"]);
            }
        }

        lock (_gate)
        {
            a.Mrr = mrr;
            a.Subs = subs;
            a.Trialing = trialing;
            a.Missing.Remove("Subscriptions");
            _dirty = true;
        }
        return true;
    }

    /// <summary>
    /// Counts the customers created per local day since
    /// <paramref name="from"/>, replacing what those days held.
    /// </summary>
    async Task<bool> Customers(Acct a, long from)
    {
        var count = new Dictionary<string, int>();
        var last = "";
        // At most 10 pages, so 1,000 customers per read.
        for (var page = 0; page < 10; page++)
        {
            var q = new List<(string, string)>
            {
                ("limit", "100"),
                ("created[gte]", from.ToString(CultureInfo.InvariantCulture)),
            };
            if (last.Length > 0) q.Add(("starting_after", last));
            var (st, j) = await Get(a, "/v1/customers", q);
            if (st == 403)
            {
                lock (_gate) { a.Missing.Add("Customers"); _dirty = true; }
                return true;
            }
            if (st != 200 || j is null) return Handled(a, st, j, "Customers");
            var batch = Data(j);
            foreach (var c in batch)
            {
                var day = DayOf(Long(c["created"]));
                count[day] = count.GetValueOrDefault(day) + 1;
            }
            if (!Bool(j["has_more"]) || batch.Count == 0) break;
            last = Str(batch[^1]["id"]);
        }
        lock (_gate)
        {
            // A re-read covering this window replaces the old figure, so
            // zero the window first and let whatever is in `count` set it.
            var oldest = DayOf(from);
            // Every day in the window is zeroed first, so a day whose customers are all gone ends
            // at zero.
            foreach (var (d, b) in a.Days)
                if (string.CompareOrdinal(d, oldest) >= 0) b.Cu = 0;
            foreach (var (d, n) in count)
            {
                if (!a.Days.TryGetValue(d, out var b)) a.Days[d] = b = new();
                b.Cu = n;
            }
            Trim(a);
            a.Missing.Remove("Customers");
            _dirty = true;
        }
        return true;
    }

    async Task<bool> Disputes(Acct a)
    {
        var (st, j) = await Get(a, "/v1/disputes", new[] { ("limit", "100") });
        if (st == 403) { lock (_gate) { a.Missing.Add("Disputes"); a.DisputesOpen = -1; _dirty = true; } return true; }
        if (st != 200 || j is null) return Handled(a, st, j, "Disputes");
        // Only the newest 100 disputes are read, and only those still waiting for an answer or
        // under review count as open.
        var open = Data(j).Count(d => Str(d["status"]) is "needs_response" or "warning_needs_response" or "under_review" or "warning_under_review");
        lock (_gate) { a.DisputesOpen = open; a.Missing.Remove("Disputes"); _dirty = true; }
        return true;
    }

    // --- events into the feed

    /// <summary>Returns false once this event has already been handled.</summary>
    bool Ingest(Acct a, JsonObject e, bool alert)
    {
        var id = Str(e["id"]);
        var type = Str(e["type"]);
        // Ids are remembered before the object is read, so an event without a usable object or of
        // an unknown type is still handled only once.
        if (id.Length == 0 || a.SeenSet.Contains(id)) return false;
        Remember(a, id, front: true);

        var o = e["data"]?["object"] as JsonObject;
        if (o is null) return true;

        JsonObject? item = type switch
        {
            "charge.succeeded"            => ChargeItem(o, "sale"),
            "charge.refunded"             => ChargeItem(o, "refund"),
            "charge.failed"               => ChargeItem(o, "failed"),
            "charge.dispute.created"      => DisputeItem(o, "dispute"),
            "charge.dispute.closed"       => DisputeItem(o, Str(o["status"]) == "won" ? "disputeWon" : "disputeLost"),
            "customer.created"            => new JsonObject { ["kind"] = "customer", ["who"] = Str(o["name"]), ["email"] = Str(o["email"]), ["path"] = $"customers/{Str(o["id"])}" },
            "customer.subscription.created" => SubItem(o, "subscription"),
            "customer.subscription.deleted" => SubItem(o, "cancel"),
            "payout.paid"                 => new JsonObject { ["kind"] = "payout", ["amount"] = Long(o["amount"]), ["currency"] = Str(o["currency"]), ["path"] = $"payouts/{Str(o["id"])}" },
            "payout.failed"               => new JsonObject { ["kind"] = "payoutFailed", ["amount"] = Long(o["amount"]), ["currency"] = Str(o["currency"]), ["reason"] = Str(o["failure_message"]), ["path"] = $"payouts/{Str(o["id"])}" },
            _                             => null,
        };
        if (item is null) return true;

        item["id"] = id;
        item["at"] = Iso(Long(e["created"]));

        if (type == "charge.failed") a.Failed[Str(o["id"])] = DayOf(Long(o["created"]));
        // Live events add to the day's count between Customers() re-reads. The next re-read over
        // that day replaces the sum.
        if (type == "customer.created" && alert)
            lock (_gate)
            {
                var d = DayOf(Long(o["created"]));
                if (!a.Days.TryGetValue(d, out var day)) a.Days[d] = day = new();
                day.Cu++;
            }

        AddFeed(a, item);
        if (type == "charge.failed") Recount(a);

        if (alert && type == "charge.succeeded") FireSale(a, item);
        return true;
    }

    /// <summary>
    /// Events aren't always readable, so this reads charges directly,
    /// keyed on the charge and its status so each state shows once.
    /// </summary>
    bool IngestCharge(Acct a, JsonObject c, bool alert)
    {
        var o = Str(c["id"]);
        var status = Str(c["status"]);
        // A pending charge isn't remembered, so it is looked at again on every poll until it
        // settles.
        if (o.Length == 0 || status == "pending") return false;
        // The key holds the status, so one charge can appear once as a sale and again if it later
        // shows as failed.
        var key = "ch:" + o + ":" + status;
        if (a.SeenSet.Contains(key)) return false;
        Remember(a, key, front: true);

        var item = ChargeItem(c, status == "failed" ? "failed" : "sale");
        item["id"] = key;
        item["at"] = Iso(Long(c["created"]));

        if (status == "failed") { a.Failed[o] = DayOf(Long(c["created"])); Recount(a); }
        AddFeed(a, item);
        if (alert && status == "succeeded") FireSale(a, item);
        // Only a new success counts as money moving. A new failure is counted by Recount().
        return status == "succeeded";
    }

    static JsonObject ChargeItem(JsonObject c, string kind)
    {
        var bill = c["billing_details"] as JsonObject;
        var card = c["payment_method_details"]?["card"] as JsonObject;
        var intent = Str(c["payment_intent"]);
        return new JsonObject
        {
            ["kind"] = kind,
            ["amount"] = kind == "refund" ? Long(c["amount_refunded"]) : Long(c["amount"]),
            ["currency"] = Str(c["currency"]),
            ["who"] = Str(bill?["name"]),
            ["email"] = Str(bill?["email"]) is { Length: > 0 } em ? em : Str(c["receipt_email"]),
            ["desc"] = Str(c["description"]) is { Length: > 0 } d ? d : Str(c["calculated_statement_descriptor"]),
            ["card"] = card is null ? Str(c["payment_method_details"]?["type"]).Replace('_', ' ')
                                    : $"{Cap(Str(card["brand"]))} ···· {Str(card["last4"])}",
            ["country"] = Str(card?["country"]) is { Length: > 0 } cc ? cc : Str(bill?["address"]?["country"]),
            ["status"] = Str(c["status"]),
            ["reason"] = kind == "failed" ? Str(c["failure_message"]) : "",
            ["path"] = "payments/" + (intent.Length > 0 ? intent : Str(c["id"])),
        };
    }

    static JsonObject DisputeItem(JsonObject d, string kind) => new()
    {
        ["kind"] = kind,
        ["amount"] = Long(d["amount"]),
        ["currency"] = Str(d["currency"]),
        ["reason"] = Str(d["reason"]).Replace('_', ' '),
        ["status"] = Str(d["status"]).Replace('_', ' '),
        ["path"] = "disputes/" + Str(d["id"]),
    };

    static JsonObject SubItem(JsonObject s, string kind)
    {
        var item = (s["items"]?["data"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault()?["price"] as JsonObject;
        return new JsonObject
        {
            ["kind"] = kind,
            ["amount"] = item is null ? 0 : Long(item["unit_amount"]),
            ["currency"] = Str(item?["currency"]),
            ["desc"] = Str(item?["nickname"]) is { Length: > 0 } n ? n : Str(item?["recurring"]?["interval"]) is { Length: > 0 } iv ? "every " + iv : "",
            ["status"] = Str(s["status"]),
            ["path"] = "subscriptions/" + Str(s["id"]),
        };
    }

    void AddFeed(Acct a, JsonObject item)
    {
        lock (_gate)
        {
            a.Feed.Insert(0, item);
            // ISO times from unix seconds all carry a +00:00 offset, so ordinal order is time
            // order, newest first. Items with no time sort to the end.
            a.Feed.Sort((x, y) => string.CompareOrdinal(Str(y["at"]), Str(x["at"])));
            // The feed keeps at most 40 items per account; older ones drop off the end.
            if (a.Feed.Count > FeedMax) a.Feed.RemoveRange(FeedMax, a.Feed.Count - FeedMax);
            _dirty = true;
        }
    }

    void FireSale(Acct a, JsonObject item)
    {
        var who = new JsonObject
        {
            ["id"] = a.Id,
            ["name"] = a.Custom.Length > 0 ? a.Custom : a.Name,
            ["live"] = a.Live,
        };
        // The handler gets a copy, so changes it makes never reach the feed.
        try { Sale?.Invoke(who, (JsonObject)item.DeepClone()); }
        catch (Exception e) { _log("sale: " + e.Message); }
    }

    static void Remember(Acct a, string id, bool front)
    {
        // A duplicate is ignored without moving its position.
        if (!a.SeenSet.Add(id)) return;
        if (front) a.Seen.AddFirst(id); else a.Seen.AddLast(id);
        // At most 600 ids are remembered, dropping from the tail. Kept newest first, the oldest go
        // first. The cache stores only the newest 400.
        while (a.Seen.Count > 600) { a.SeenSet.Remove(a.Seen.Last!.Value); a.Seen.RemoveLast(); }
    }

    void Recount(Acct a)
    {
        lock (_gate)
        {
            // Only the charges that could still have landed in the window.
            var oldest = DayOf(DayStart(-(DaysKept + 5)));
            foreach (var d in a.Failed.Where(kv => string.CompareOrdinal(kv.Value, oldest) < 0).Select(kv => kv.Key).ToList())
                a.Failed.Remove(d);
            // F is rebuilt from scratch every time, so removing a failure or a whole day can't
            // leave a stale count.
            foreach (var d in a.Days.Values) d.F = 0;
            foreach (var day in a.Failed.Values)
            {
                if (!a.Days.TryGetValue(day, out var d)) a.Days[day] = d = new();
                d.F++;
            }
            _dirty = true;
        }
    }

    /// <summary>Keeps only what the two month window can still show.</summary>
    static void Trim(Acct a)
    {
        // Days before local midnight 67 days ago are dropped. The panel only shows the last 62,
        // and the extra five leave a margin.
        var oldest = DayOf(DayStart(-(DaysKept + 5)));
        foreach (var d in a.Days.Keys.Where(k => string.CompareOrdinal(k, oldest) < 0).ToList())
            a.Days.Remove(d);
    }

    // --- stripe over https

    /// <summary>
    /// A read, with the query escaped but for the brackets Stripe's
    /// parameters use, counted against the month.
    /// </summary>
    async Task<(int, JsonObject?)> Get(Acct a, string path, IEnumerable<(string, string)>? query = null)
    {
        var q = query is null ? "" : string.Join("&", query.Select(x =>
            Uri.EscapeDataString(x.Item1).Replace("%5B", "[").Replace("%5D", "]") + "=" + Uri.EscapeDataString(x.Item2)));
        // Counted before sending, so a failed request still counts as a read.
        CountRead(a);
        return await Send(a.Key, HttpMethod.Get, path + (q.Length > 0 ? "?" + q : ""));
    }

    async Task<(int, JsonObject?)> Send(string key, HttpMethod method, string pathAndQuery)
    {
        var r = await SendOnce(key, method, pathAndQuery);
        // Only a failure with no HTTP answer (status 0: timeout or no connection) is tried once
        // more. Any HTTP status, errors included, is returned as it came.
        return r.Item1 == 0 ? await SendOnce(key, method, pathAndQuery) : r;
    }

    // Every request carries the key in a header, never the URL, and asks
    // for a pinned API version so a Stripe release can't change the
    // response shapes this reads.
    async Task<(int, JsonObject?)> SendOnce(string key, HttpMethod method, string pathAndQuery)
    {
        using var req = new HttpRequestMessage(method, ApiBase + pathAndQuery);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        req.Headers.TryAddWithoutValidation("Stripe-Version", StripeVersion);
        if (method == HttpMethod.Post) req.Content = new FormUrlEncodedContent([]);
        try
        {
            using var r = await _http.SendAsync(req);
            var body = await r.Content.ReadAsStringAsync();
            JsonObject? j = null;
            try { j = body.Length > 0 ? JsonNode.Parse(body) as JsonObject : null; } catch { }
            return ((int)r.StatusCode, j);
        }
        catch (Exception e)
        {
            _log("request failed: " + e.GetType().Name + " " + (e.InnerException?.Message ?? e.Message));
            return (0, null);
        }
    }

    void CountRead(Acct a)
    {
        // The month uses this machine's local date, matching the day keys.
        var m = DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        lock (_gate)
        {
            if (a.ReadsMonth != m) { a.ReadsMonth = m; a.Reads = 0; }
            a.Reads++;
        }
    }

    /// <summary>What a failed read means for the account. True for "keep polling".</summary>
    bool Handled(Acct a, int st, JsonObject? j, string what)
    {
        var msg = Str(j?["error"]?["message"]);
        // A resource the key can't read returns true, so the caller's step counts as done and the
        // cycle goes on.
        if (st == 403 || (st == 400 && msg.Contains("permission", StringComparison.OrdinalIgnoreCase)))
        {
            // A resource the key can't see. Keep everything already known
            // and just keep it live: if the permission is added, the next
            // load picks it up without asking.
            lock (_gate) { a.Missing.Add(what); _dirty = true; }
            return true;
        }
        if (st == 401)
        {
            // Deleted, rolled or expired. Retrying is the only thing left
            // to do wrong, so stop and say so once.
            lock (_gate) { a.Status = "revoked"; a.Message = "Stripe doesn't accept this key any more. It was deleted, rolled or expired: paste a new one."; _dirty = true; }
            _log(a.Id + ": the key was refused");
            return false;
        }

        // The wait doubles from 30 seconds per consecutive failure: 30, 60, 120, 240, then 480
        // seconds at the most. A cycle that completes any step resets it.
        a.Backoff = Math.Min(a.Backoff + 1, 5);
        var wait = TimeSpan.FromSeconds(30 * Math.Pow(2, a.Backoff - 1));
        a.RetryAt = DateTimeOffset.UtcNow + wait;
        if (st == 429)
        {
            SetSt(a, "limited", "Stripe asked to slow down.");
            _log(a.Id + ": rate limited (" + what + ")");
        }
        else if (st == 0) SetSt(a, "offline", "Can't reach Stripe.");
        else
        {
            SetSt(a, "error", $"Stripe answered {st}.");
            _log($"{a.Id}: {what} answered {st}");
        }
        return false;
    }

    void SetSt(Acct a, string status, string message)
    {
        lock (_gate)
        {
            if (a.Status == status && a.Message == message) return;
            a.Status = status;
            a.Message = message;
            _dirty = true;
        }
    }

    // --- commands

    public async Task<(bool ok, string error, JsonObject? payload)> Command(string op, JsonNode? msg)
    {
        lock (_gate) Load();
        switch (op)
        {
            case "watch":
                return (true, "", new JsonObject { ["stripe"] = Watch(msg) });

            case "add":
                return await Add(Str(msg?["key"]));

            case "remove":
            {
                var a = Find(Str(msg?["id"]));
                if (a is null) return (false, "That account isn't here.", null);
                // Removed from the list under the lock before the key and cache are deleted, so
                // the loop's next copy of the list no longer sees it.
                lock (_gate) { _accts.Remove(a); _dirty = true; }
                _keys.Delete(a.Id);
                try { File.Delete(CachePath(a.Id)); } catch { }
                SavePrefs();
                _log(a.Id + ": removed");
                return (true, "", null);
            }

            case "rename":
            {
                var a = Find(Str(msg?["id"]));
                if (a is null) return (false, "That account isn't here.", null);
                // Names are trimmed and cut to 40 characters. An empty name brings back the Stripe
                // name.
                lock (_gate) { a.Custom = Clip(Str(msg?["name"]).Trim(), 40); _dirty = true; }
                SavePrefs();
                return (true, "", null);
            }

            case "refresh":
            {
                var id = Str(msg?["id"]);
                lock (_gate)
                {
                    // An empty id refreshes every account.
                    foreach (var a in _accts.Where(x => id.Length == 0 || x.Id == id))
                    {
                        a.DueEvents = DateTimeOffset.MinValue;
                        a.RetryAt = DateTimeOffset.MinValue;
                        a.Backoff = 0;
                        // A prompt refresh is worth the slow reads too, once
                        // every ten minutes, so balance and payouts are
                        // current rather than a couple of hours old.
                        if (DateTimeOffset.UtcNow - a.Checked > TimeSpan.FromMinutes(10))
                            a.DueHour = DateTimeOffset.MinValue;
                    }
                }
                Watch(null);
                return (true, "", null);
            }

            case "prefs":
            {
                lock (_gate)
                {
                    if (msg?["poll"] is JsonValue pv && pv.TryGetValue<int>(out var n))
                        _prefs["poll"] = Math.Clamp(n, 2, 30);
                    if (msg?["alerts"] is JsonObject al)
                    {
                        var cur = Alerts;
                        foreach (var k in new[] { "bell", "windows", "sound" })
                            if (al[k] is JsonValue v && v.TryGetValue<bool>(out var b)) cur[k] = b;
                        // The alert threshold is kept between 0 and 1,000,000. Only keys given as
                        // the right JSON type change a setting; the rest keep their stored values.
                        if (al["min"] is JsonValue mv && mv.TryGetValue<double>(out var m)) cur["min"] = Math.Clamp(m, 0.0, 1_000_000);
                        _prefs["alerts"] = cur;
                    }
                    // No account waits longer than the new rate for its
                    // next poll.
                    foreach (var a in _accts)
                        a.DueEvents = DateTimeOffset.UtcNow.AddMinutes(Math.Min(PollMin, Math.Max(0, (a.DueEvents - DateTimeOffset.UtcNow).TotalMinutes)));
                    _dirty = true;
                }
                SavePrefs();
                return (true, "", null);
            }
            case "open":
            {
                // The panel asks the desktop to open a Stripe page in the
                // browser: a payment, a customer or a subscription. Only
                // those paths, and only a path Stripe would know.
                var a = Find(Str(msg?["id"]));
                var path = Str(msg?["path"]);
                // The section must be one of these seven, and the optional id is 1 to 80 letters,
                // digits or underscores. Nothing else reaches the browser.
                if (path.Length > 0 && !Regex.IsMatch(path, @"^(payments|customers|subscriptions|disputes|payouts|balance|apikeys)(/[A-Za-z0-9_]{1,80})?$"))
                    return (false, "That isn't a Stripe page.", null);
                // Test-mode accounts open under the dashboard's test/ prefix. An unknown id opens
                // the live dashboard, and an empty path opens the dashboard's home.
                var url = "https://dashboard.stripe.com/" + (a is not null && !a.Live ? "test/" : "") + path;
                Open(url);
                return (true, "", null);
            }
            default:
                return (false, "Unknown Stripe command.", null);
        }
    }

    public JsonObject Alerts
    {
        get
        {
            var a = _prefs["alerts"] as JsonObject;
            return new JsonObject
            {
                ["bell"] = a is null || a["bell"] is null || Bool(a["bell"]),
                ["windows"] = Bool(a?["windows"]),
                ["sound"] = Bool(a?["sound"]),
                ["min"] = a?["min"] is JsonValue v && v.TryGetValue<double>(out var m) ? m : 0,
            };
        }
    }

    Acct? Find(string id)
    {
        lock (_gate) return _accts.FirstOrDefault(a => a.Id == id);
    }

    async Task<(bool, string, JsonObject?)> Add(string key)
    {
        key = key.Trim();
        if (key.Length == 0) return (false, "Paste the key first.", null);
        if (key.StartsWith("sk_"))
            return (false, "That's a secret key: it can do anything in your Stripe account. Make a restricted key with Read permissions instead (it starts with rk_).", null);
        if (key.StartsWith("pk_"))
            return (false, "That's a publishable key, which can't read your sales. Make a restricted key with Read permissions (it starts with rk_).", null);
        // The key must be rk_live_ or rk_test_ followed by 16 to 247 letters or digits. The sk_
        // and pk_ checks above come first so the merchant gets a reason, not just a refusal.
        if (!Regex.IsMatch(key, @"^rk_(live|test)_[A-Za-z0-9]{16,247}$"))
            return (false, "Paste a restricted key. It starts with rk_live_ or rk_test_.", null);

        var live = key.StartsWith("rk_live_");
        // Send() is used directly here and below, so the reads made while adding a key are not
        // counted in the monthly figure.
        var (st, j) = await Send(key, HttpMethod.Get, "/v1/balance");
        if (st == 401) return (false, "Stripe didn't accept that key. Check you copied all of it, and that it hasn't been deleted.", null);
        if (st == 0) return (false, "Can't reach Stripe. Check the connection and try again.", null);
        if (st == 429) return (false, "Stripe asked to slow down. Try again in a minute.", null);
        if (st == 403)
            return (false, "This key can't read your balance. In Stripe, edit the key and set Balance to Read (the setup guide lists every permission).", null);
        if (st != 200) return (false, $"Stripe answered {st}. Try again in a minute.", null);

        // A restricted key can carry Write permissions, and this app has no
        // use for them. Each probe POSTs nothing to an id that doesn't
        // exist: only a refusal of permission shows the key can't write
        // there.
        var writes = new List<string>();
        // The random suffix makes every probe id unique to this attempt, so no probe can ever name
        // a real object. Each POST carries an empty form body.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
        foreach (var (path, what) in Probes)
        {
            var (w0, wj) = await Send(key, HttpMethod.Post, path + nonce);
            // A network failure, rate limit or server error says nothing about the key's
            // permissions, so the whole add is refused rather than the probe being guessed at.
            if (w0 is 0 or 429 or >= 500)
                return (false, "Couldn't check the key's permissions. Try again in a minute.", null);
            // 401 and 403 mean Stripe refused the write before looking for the object. Any other
            // answer, such as the 404 for an id that doesn't exist, means the permission check
            // passed, and the resource is listed as writable.
            if (w0 == 401 || w0 == 403) continue;
            // Some permission refusals come back as 400 with the word "permission" in the message.
            // The same test appears in Handled().
            if (w0 == 400 && Str(wj?["error"]?["message"]).Contains("permission", StringComparison.OrdinalIgnoreCase)) continue;
            writes.Add(what);
        }
        if (writes.Count > 0)
            return (false, "This key can change things in your Stripe account (" + string.Join(", ", writes.Take(4)) + (writes.Count > 4 ? "…" : "") +
                           " set to Write). For your safety Stripe Connect only takes a key whose permissions are Read or None. Edit the key in Stripe or make a new one.", null);

        // Charges is what everything else needs, so its absence is a refusal.
        var (cs, cj) = await Send(key, HttpMethod.Get, "/v1/charges?limit=1");
        if (cs == 403) return (false, "This key can't read charges. In Stripe, edit the key and set Charges to Read.", null);

        var (ast, aj) = await Send(key, HttpMethod.Get, "/v1/account");
        var acctId = Str(aj?["id"]);
        var name = "";
        if (ast == 200 && aj is not null)
        {
            name = Str(aj["settings"]?["dashboard"]?["display_name"]);
            if (name.Length == 0) name = Str(aj["business_profile"]?["name"]);
            if (name.Length == 0) name = Str(aj["email"]);
        }
        if (acctId.Length == 0)
        {
            // Without the account object, an error message may still carry
            // the account's id.
            var fromError = Regex.Match(Str(aj?["error"]?["message"]) + " " + Str(cj?["error"]?["message"]), @"acct_[A-Za-z0-9]+");
            if (fromError.Success) acctId = fromError.Value;
        }
        if (name.Length == 0) name = live ? "Stripe account" : "Stripe test account";

        // One entry per account and mode; without an account id, the key's
        // hash stands in.
        var id = acctId.Length > 0 ? acctId + "_" + (live ? "live" : "test")
            : "key_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..12].ToLowerInvariant() + "_" + (live ? "live" : "test");

        // The login field carries the account's mode ("live"/"test").
        _keys.Save(id, new Token
        {
            Access = key,
            User = new AccountUser(acctId, live ? "live" : "test", name, "", ""),
        });

        Acct a;
        lock (_gate)
        {
            var found = _accts.FirstOrDefault(x => x.Id == id);
            // Pasting a new key for an account already here replaces the key and clears any
            // "revoked" state. The cached figures and feed are kept.
            if (found is not null)
            {
                found.Key = key;
                found.Name = name;
                found.Status = found.Loaded ? "ok" : "connecting";
                found.Message = "";
                found.RetryAt = DateTimeOffset.MinValue;
                a = found;
            }
            else
            {
                a = new Acct { Id = id, Key = key, Live = live, AcctId = acctId, Name = name };
                _accts.Add(a);
            }
            if (aj is not null && ast == 200)
            {
                var cur = Str(aj["default_currency"]);
                if (cur is { Length: 3 } && a.Currency.Length == 0) a.Currency = cur;
            }
            _dirty = true;
        }
        SavePrefs();
        _log(id + ": connected");
        Watch(null);
        return (true, "", new JsonObject { ["account"] = AcctSnap(a) });
    }

    // --- snapshot

    public JsonObject Snapshot()
    {
        lock (_gate)
        {
            Load();
            // An estimate of the reads a day at the chosen rate, shown
            // beside the rate so the choice is made knowing the cost.
            var poll = PollMin;
            // Worked figures: at 5 minutes this is 8,640 + 1,440 + 480 + 90 = 10,650 reads a day;
            // at 2 minutes, 21,600 + 2,010 = 23,610.
            var perDay = 43_200 / poll + 1440 + 480 + 90;
            return new JsonObject
            {
                ["status"] = _accts.Count == 0 ? "none" : Leased && Allowed() ? "on" : "off",
                ["poll"] = poll,
                ["estimate"] = perDay,
                ["alerts"] = Alerts,
                ["accounts"] = new JsonArray(_accts.Select(a => (JsonNode?)AcctSnap(a)).ToArray()),
            };
        }
    }

    JsonObject AcctSnap(Acct a)
    {
        var days = new JsonArray();
        // Local days, so a late-night sale lands on this machine's day
        // rather than UTC's.
        for (var back = 61; back >= 0; back--)
        {
            var d = DayOf(DayStart(-back));
            var b = a.Days.GetValueOrDefault(d);
            days.Add(new JsonObject
            {
                ["d"] = d,
                ["g"] = b?.G ?? 0,
                ["n"] = b?.N ?? 0,
                ["c"] = b?.C ?? 0,
                ["r"] = b?.R ?? 0,
                ["rn"] = b?.Rn ?? 0,
                ["cu"] = b?.Cu ?? 0,
                ["f"] = b?.F ?? 0,
                ["dp"] = b?.Dp ?? 0,
            });
        }
        return new JsonObject
        {
            ["id"] = a.Id,
            ["name"] = a.Custom.Length > 0 ? a.Custom : a.Name,
            ["stripeName"] = a.Name,
            ["live"] = a.Live,
            ["currency"] = a.Currency,
            ["otherCurrencies"] = a.OtherCur,
            ["partial"] = a.Partial,
            ["status"] = a.Status,
            ["message"] = a.Message,
            ["checkedAt"] = a.Checked == DateTimeOffset.MinValue ? null : a.Checked.ToString("o"),
            ["missing"] = new JsonArray(a.Missing.Select(s => (JsonNode?)s).ToArray()),
            ["days"] = days,
            ["feed"] = new JsonArray(a.Feed.Select(f => f.DeepClone()).ToArray()),
            ["balance"] = a.Avail >= 0 ? new JsonObject { ["available"] = a.Avail, ["pending"] = a.Pending } : null,
            ["payout"] = new JsonObject { ["next"] = a.NextPayout?.DeepClone(), ["last"] = a.LastPayout?.DeepClone() },
            ["mrr"] = a.Mrr,
            ["subs"] = a.Subs,
            ["trialing"] = a.Trialing,
            ["disputesOpen"] = a.DisputesOpen,
            ["reads"] = a.Reads,
            ["readsMonth"] = a.ReadsMonth,
        };
    }

    JsonArray DaysJson(Acct a) => new(a.Days.Select(kv => (JsonNode?)new JsonObject
    {
        ["d"] = kv.Key,
        ["g"] = kv.Value.G,
        ["n"] = kv.Value.N,
        ["c"] = kv.Value.C,
        ["r"] = kv.Value.R,
        ["rn"] = kv.Value.Rn,
        ["cu"] = kv.Value.Cu,
        ["f"] = kv.Value.F,
        ["dp"] = kv.Value.Dp,
    }).ToArray());

    void Flush()
    {
        JsonObject snap;
        lock (_gate)
        {
            // A snapshot identical to the last one sent is dropped even when something was marked
            // dirty.
            if (!_dirty) return;
            _dirty = false;
            snap = Snapshot();
        }
        var s = snap.ToJsonString();
        if (s == _sent) return;
        _sent = s;
        // A handler that throws is logged and never stops the timer.
        try { Changed?.Invoke(snap); } catch (Exception e) { _log("changed: " + e.Message); }
    }

    // --- time: one place, because "today" only means something in a
    // timezone. Stripe reports unix seconds; the app measures a day in
    // this machine's local midnight, matching the cache file's dates.

    static long DayStart(int offset) =>
        new DateTimeOffset(DateTime.Today.AddDays(offset)).ToUnixTimeSeconds();

    static long MonthStart(int offset)
    {
        var d = DateTime.Today;
        // The first of the month at local midnight, moved by offset. On 15 March, MonthStart(-1)
        // is 1 February 00:00 local time.
        return new DateTimeOffset(new DateTime(d.Year, d.Month, 1).AddMonths(offset)).ToUnixTimeSeconds();
    }

    static string DayOf(long unix) =>
        DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    static long Unix(DateTimeOffset t) => t.ToUnixTimeSeconds();

    /// <summary>
    /// A zero or negative time gives an empty string rather than 1970.
    /// </summary>
    static string Iso(long unix) => unix > 0 ? DateTimeOffset.FromUnixTimeSeconds(unix).ToString("o") : "";

    // --- small helpers

    static List<JsonObject> Data(JsonObject j) =>
        ((j["data"] as JsonArray) ?? []).OfType<JsonObject>().ToList();

    /// <summary>
    /// The write paths probed with an id that doesn't exist: only a
    /// refusal of permission shows the key can't write there.
    /// </summary>
    static readonly (string Path, string What)[] Probes =
    [
        ("/v1/charges/ch_SysaLorProbe", "Charges"),
        ("/v1/refunds/re_SysaLorProbe", "Refunds"),
        ("/v1/payment_intents/pi_SysaLorProbe", "PaymentIntents"),
        ("/v1/payouts/po_SysaLorProbe", "Payouts"),
        ("/v1/customers/cus_SysaLorProbe", "Customers"),
        ("/v1/subscriptions/sub_SysaLorProbe", "Subscriptions"),
        ("/v1/invoices/in_SysaLorProbe", "Invoices"),
        ("/v1/products/prod_SysaLorProbe", "Products"),
        ("/v1/prices/price_SysaLorProbe", "Prices"),
        ("/v1/transfers/tr_SysaLorProbe", "Transfers"),
        ("/v1/coupons/SysaLorProbe", "Coupons"),
        ("/v1/webhook_endpoints/we_SysaLorProbe", "Webhook endpoints"),
    ];

    /// <summary>
    /// Ids may only hold letters, digits and underscores, 4 to 80 of them, because they are used as
    /// file names.
    /// </summary>
    static bool IdOk(string id) => Regex.IsMatch(id, @"^[A-Za-z0-9_]{4,80}$");
    static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
    static string Clip(string s, int n) => s.Length <= n ? s : s[..n];

    static string Str(JsonNode? n)
    {
        if (n is not JsonValue v) return "";
        // A non-string value becomes its JSON text: the number 42 gives "42", and true gives
        // "true".
        return v.TryGetValue<string>(out var s) ? s : v.ToJsonString().Trim('"');
    }

    static bool Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    static long Long(JsonNode? n, long fallback = 0)
    {
        if (n is not JsonValue v) return fallback;
        if (v.TryGetValue<long>(out var l)) return l;
        // A fractional number is cut toward zero, so 12.9 becomes 12.
        if (v.TryGetValue<double>(out var d)) return (long)d;
        return long.TryParse(v.ToString(), out l) ? l : fallback;
    }

    /// <summary>
    /// Values outside the int range are clamped, not wrapped.
    /// </summary>
    static int Int(JsonNode? n, int fallback = 0) => (int)Math.Clamp(Long(n, fallback), int.MinValue, int.MaxValue);

    static DateTimeOffset Date(JsonNode? n) =>
        DateTimeOffset.TryParse(Str(n), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTimeOffset.MinValue;

    /// <summary>
    /// Only these fields of a payout are kept, in the cache and in the snapshot.
    /// </summary>
    static JsonObject? Cp(JsonObject? p) => p is null ? null : new JsonObject
    {
        ["amount"] = Long(p["amount"]),
        ["currency"] = Str(p["currency"]),
        ["at"] = Iso(Long(p["arrival_date"])),
        ["status"] = Str(p["status"]),
        ["id"] = Str(p["id"]),
    };
}
