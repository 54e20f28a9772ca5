/*
 * Polls a football feed on a timer and posts alerts for kick-off, goals, red cards and full time
 * in followed matches and teams' matches, fetching through a shared HTTP cache. The watcher's
 * timer runs Tick, which reads the follow settings, collects matches whose kick-off is near, looks
 * each one up through the provider and FbCache, and hands it to Check. Check compares the match
 * with the state it saw last time and calls the post callback for each change. FbCache shares one
 * in-flight request per URL, allows four fetches at once, and keeps serving the last good body for
 * up to a day when a refetch fails.
 */
using System.Text.Json.Nodes;

namespace SysaLor.App.Football;

public sealed class FbWatcher
{
    private readonly IFootballProvider _feed;
    private readonly FbCache _cache;
    private readonly Func<JsonObject> _follows;
    private readonly Func<bool> _enabled;
    private readonly Action<string, string, string> _post;
    /// <summary>
    /// Last snapshot per match id; Check posts only on differences from it.
    /// </summary>
    private readonly Dictionary<string, Seen> _last = new();
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Flag set through Interlocked: 1 while a Tick runs, so an overlapping timer callback returns
    /// instead of running a second Tick.
    /// </summary>
    private int _busy;
    private int _n;

    /// <summary>
    /// Status, home score, away score, and the count of rc or ycrc events.
    /// </summary>
    private sealed record Seen(string St, int H, int A, int Cards);

    public FbWatcher(IFootballProvider feed, FbCache cache, Func<JsonObject> follows,
        Func<bool> enabled, Action<string, string, string> post)
    {
        _feed = feed;
        _cache = cache;
        _follows = follows;
        _enabled = enabled;
        _post = post;
    }

    public void Start()
    {
        // Calling Start again does nothing; the first tick comes after 20 seconds, then one every
        // 30 seconds. The returned task is discarded, so Tick catches and logs its own exceptions.
        if (_timer == null)
            _timer = new System.Threading.Timer(_ => _ = Tick(), null,
                TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Numbers and other non-string nodes fall back to their JSON text, so an id of 123 becomes
    /// "123"; null gives "".
    /// </summary>
    private static string Str(JsonNode? n)
    {
        try { return n?.GetValue<string>() ?? ""; }
        catch { return n?.ToString() ?? ""; }
    }

    private async Task Tick()
    {
        // Returns before the try, so a skipped tick leaves the running Tick's flag alone; the
        // finally clears it only for the Tick that set it.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            // Counted before the enabled check, so the cache is still trimmed on every 120th tick
            // that runs while alerts are off.
            if (++_n % 120 == 0) _cache.Trim();
            if (!_enabled()) return;
            var follows = _follows();
            var notify = follows?["notify"] as JsonObject;

            // A missing or non-boolean notify flag falls back to the default: goals and final on,
            // kickoff and cards off.
            bool On(string key, bool fallback)
            {
                try { return notify?[key]?.GetValue<bool>() ?? fallback; }
                catch { return fallback; }
            }

            var goals = On("goals", true);
            var kickoff = On("kickoff", false);
            var final = On("final", true);
            var cards = On("cards", false);
            if (!(goals | kickoff | final | cards)) return;

            // Up to 40 ids are taken before de-duplication, so repeated ids leave fewer than 40.
            var teams = (follows?["teams"] as JsonArray ?? new JsonArray())
                .Select(t => Str(t?["id"]))
                .Where(FeedProvider.ValidId)
                .Take(40)
                .ToHashSet();
            var matches = (follows?["matches"] as JsonArray ?? new JsonArray())
                .OfType<JsonObject>().ToList();
            if (teams.Count == 0 && matches.Count == 0) return;

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // kick-off within the next 20 minutes, or within the last four hours
            bool Near(long t) => t > 0 && t - now < 1_200_000 && now - t < 14_400_000;

            // Keyed by match id, so a match that is both followed and in a team's list is fetched
            // once. Near example: kick-off 15 minutes ahead gives t - now = 900000 < 1200000, so
            // it is kept; kick-off 5 hours ago gives now - t = 18000000, so it is dropped; t of 0
            // (missing) never qualifies.
            var want = new Dictionary<string, (string lg, long t)>();
            foreach (var r in matches)
                if (Near(FbOps.Num(r["t"])))
                    want[Str(r["id"])] = (Str(r["lg"]), FbOps.Num(r["t"]));

            foreach (var s in teams)
            {
                JsonObject team;
                // A team whose lookup fails is skipped for this tick only.
                try { team = await _feed.Team(_cache, s); }
                catch { continue; }
                var last = team["last"] as JsonArray ?? new JsonArray();
                var next = team["next"] as JsonArray ?? new JsonArray();
                foreach (var x in last.Concat(next).OfType<JsonObject>())
                    if (Near(FbOps.Num(x["t"])))
                        want[Str(x["id"])] = (Str(x["lg"]), FbOps.Num(x["t"]));
            }

            foreach (var (mid, (lg, t)) in want)
            {
                JsonArray list;
                // Asks for the match's league, or "all" when it has none, in a two-minute window
                // centred on kick-off, then picks the match out by id.
                try { list = await _feed.Matches(_cache, [lg == "" ? "all" : lg], t - 60_000, t + 60_000); }
                catch { continue; }
                var hit = list.OfType<JsonObject>().FirstOrDefault(x => Str(x["id"]) == mid);
                if (hit != null) Check(hit, goals, kickoff, final, cards);
            }
        }
        catch (Exception ex)
        {
            _cache.Log?.Invoke("Football: watch: " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>
    /// Compares the match with its last snapshot and posts; the third post argument is a per-event
    /// key, such as fb-42-2-1 for a goal that made it 2–1.
    /// </summary>
    internal void Check(JsonObject m, bool goals, bool kickoff, bool final, bool cards)
    {
        var id = Str(m["id"]);
        var st = Str(m["st"]);
        var home = (int)FbOps.Num(m["h"]?["score"]);
        var away = (int)FbOps.Num(m["a"]?["score"]);
        var ev = (m["ev"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        var reds = ev.Count(e => Str(e["k"]) is "rc" or "ycrc");
        var seen = new Seen(st, home, away, reds);

        // Uses the short team name when it is non-empty, else the full name.
        var homeName = Str(m["h"]?["short"]) is { Length: > 0 } hs ? hs : Str(m["h"]?["name"]);
        var awayName = Str(m["a"]?["short"]) is { Length: > 0 } aws ? aws : Str(m["a"]?["name"]);
        var line = $"{homeName} {home}–{away} {awayName}";

        // the first sighting only sets the baseline
        if (!_last.TryGetValue(id, out var was))
        {
            _last[id] = seen;
            return;
        }
        _last[id] = seen;

        if (kickoff && was.St == "pre" && (m["live"]?.GetValue<bool>() ?? false))
            _post("Kick-off", homeName + " v " + awayName, "fb-" + id + "-ko");

        if (goals && (home > was.H || away > was.A) && st != "pre")
        {
            // If both sides scored between ticks, only the home goal is announced. Example: 1–0
            // then 1–1 picks side "a" and its last goal, pen or og event.
            var side = home > was.H ? "h" : "a";
            var g = ev.LastOrDefault(e => Str(e["s"]) == side && Str(e["k"]) is "goal" or "pen" or "og");
            var who = g == null ? ""
                : (Str(g["p"]) + " " + Str(g["m"])).Trim()
                  + (Str(g["k"]) == "pen" ? " (pen)" : Str(g["k"]) == "og" ? " (og)" : "");
            // The score is part of the key, so each new score has its own key; the league name
            // stands in when no scorer is found.
            _post("Goal! " + line, who == "" ? Str(m["lgName"]) : who, $"fb-{id}-{home}-{away}");
        }

        if (cards && reds > was.Cards)
        {
            var rc = ev.LastOrDefault(e => Str(e["k"]) is "rc" or "ycrc");
            // The key carries the red-card count, so a second red card in the same match gets a
            // new key.
            _post("Red card · " + line, rc == null ? "" : (Str(rc["p"]) + " " + Str(rc["m"])).Trim(), $"fb-{id}-rc{reds}");
        }

        // Fires only on the change from a non-final status to ft, aet or pen, not on later ticks
        // that still show the final status.
        if (final && was.St is not ("ft" or "aet" or "pen") && st is "ft" or "aet" or "pen")
            _post("Full time · " + line, Str(m["lgName"]), "fb-" + id + "-ft");
    }
}

/// <summary>
/// Thrown when a fetch fails and no recent cached body can stand in; FbNotFound marks a 404 inside
/// Fetch and is turned into null.
/// </summary>
public sealed class FbDown(string why) : Exception(why);
public sealed class FbNotFound : Exception;

public sealed class FbCache
{
    private readonly HttpClient _http;
    public Action<string>? Log;
    public DateTime LastOk { get; private set; }   // most recent success
    public string? LastError { get; private set; }

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Entry> _map = new();
    /// <summary>
    /// Limits fetches across all URLs to four at a time.
    /// </summary>
    private readonly SemaphoreSlim _lanes = new(4);

    /// <summary>
    /// Data is the last good body, At when it arrived, Until when it goes stale, Running the
    /// in-flight fetch, Error the last failure text.
    /// </summary>
    private sealed class Entry
    {
        public JsonNode? Data;
        public DateTime At, Until;
        public Task<JsonNode?>? Running;
        public string? Error;
    }

    public FbCache(string userAgent)
    {
        _http = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
        })
        {
            // A timeout surfaces as TaskCanceledException, which Fetch reports as "timed out".
            Timeout = TimeSpan.FromSeconds(20),
        };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
        _http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
    }

    public HttpClient Http => _http;

    /// <summary>A stand-in feed's origin: every address keeps its path and query and goes there instead.</summary>
    public string? Origin;
    /// <summary>
    /// The cache key stays the original URL; only the request goes to Origin.
    /// </summary>
    public string At(string url) => Origin is null ? url : Origin + new Uri(url).PathAndQuery;

    // Cached GET → Task<parsed JSON> (null on 404). Concurrent callers for
    // the same URL share one request. ttl() is called with the parsed body
    // so callers can pick short or long freshness from the content.
    public async Task<JsonNode?> Get(string url, Func<JsonNode?, TimeSpan> ttl)
    {
        // One entry per URL, reused across fetches and locked on to guard its fields.
        var e = _map.GetOrAdd(url, _ => new());
        Task<JsonNode?> t;
        lock (e)
        {
            // A stale body is not returned here; once Until passes, callers wait for the refetch.
            if (e.Data != null && DateTime.UtcNow < e.Until) return e.Data;
            // Fetch clears Running under this same lock on both success and failure. Callers
            // arriving while a request is in flight await that one task, and the next caller after
            // it ends starts a fresh one. Fetch runs on the pool, so even one that ends without
            // waiting clears Running only after it is set here.
            t = e.Running ??= Task.Run(() => Fetch(url, e, ttl));
        }
        return await t;
    }

    private async Task<JsonNode?> Fetch(string url, Entry e, Func<JsonNode?, TimeSpan> ttl)
    {
        await _lanes.WaitAsync();
        try
        {
            using var r = await _http.GetAsync(At(url));
            if (r.StatusCode == System.Net.HttpStatusCode.NotFound)
                throw new FbNotFound();
            r.EnsureSuccessStatusCode();
            // A body of JSON null becomes an empty object, so only a 404 yields null.
            var j = JsonNode.Parse(await r.Content.ReadAsStringAsync()) ?? new JsonObject();
            // ttl runs outside the lock on the freshly parsed body.
            var life = ttl(j);
            lock (e)
            {
                e.Data = j;           // only on success, so a failed refetch keeps the last good body
                e.At = DateTime.UtcNow;
                e.Until = e.At + life;
                e.Error = null;
                e.Running = null;
            }
            LastOk = DateTime.UtcNow; LastError = null;
            return j;
        }
        catch (Exception ex)
        {
            var why = ex is FbNotFound ? "not found"
                : ex is TaskCanceledException ? "timed out"
                : ex.Message;
            Log?.Invoke($"Football: {Short(url)} failed: {why}");
            lock (e)
            {
                e.Running = null;
                e.Error = why;
                // A 404 is logged and stored on the entry but leaves the feed-wide LastError
                // alone.
                if (ex is not FbNotFound) LastError = why;
                // a page still open should not go and break because the source hiccupped
                if (e.Data != null && DateTime.UtcNow - e.At < TimeSpan.FromDays(1))
                { e.Until = DateTime.UtcNow.AddSeconds(30); return e.Data; }
            }
            // A body less than a day old is returned instead and held for 30 more seconds, so
            // retries come at most every 30 seconds; with none, a 404 gives null and other
            // failures throw FbDown.
            if (ex is FbNotFound) return null;
            throw new FbDown(why);
        }
        finally { _lanes.Release(); }
    }

    private static string Short(string url)
    {
        // Drops the query and keeps the path from "/sports/" on, for shorter log lines.
        var q = url.IndexOf('?');
        var p = q < 0 ? url : url[..q];
        var i = p.IndexOf("/sports/");
        return i < 0 ? p : p[i..];
    }

    // Entries are only replaced, never removed, so anything not fetched for
    // six hours is dropped. Running entries are skipped so a waiter is never
    // left holding a task nobody will complete.
    public void Trim()
    {
        // Entries never fetched successfully still have the default At, so any such entry with no
        // fetch running is removed too.
        var cut = DateTime.UtcNow.AddHours(-6);
        foreach (var kv in _map)
            if (kv.Value.At < cut && kv.Value.Running == null)
                _map.TryRemove(kv.Key, out _);
    }
}
