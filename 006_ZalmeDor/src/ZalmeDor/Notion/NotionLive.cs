// The live link between the widget and Notion.
//
// The provider layer talks to Notion only when the app opens a view. This
// keeps the logged-in view current without polling Notion for every possible
// table, and writes immediately refresh the part of the screen that changed.

using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ZalmeDor.Notion;

public class NotionLive
{
    /// <summary>
    /// Raised from the flush timer with a message of type "NOTION" that carries a full Snapshot;
    /// handlers receive a deep copy, so changing it does not touch the cached state.
    /// </summary>
    public event Action<JsonObject>? Send;
    private readonly Action<string> _log;

    /// <summary>
    /// Host hooks. Allowed pauses the whole link and SignedIn gates every request except opening
    /// links and refreshing. Api performs one HTTP call and must answer with an object holding
    /// "ok", "status", "body" and optionally "headers", which are the only fields read here. Until
    /// it is replaced, Api answers not-ok with status 401.
    /// </summary>
    public Func<bool> Allowed = () => true;
    public Func<string, string, JsonNode?, Task<JsonObject>> Api =
        (_, _, _) => Task.FromResult(new JsonObject { ["ok"] = false, ["status"] = 401 });
    public Func<bool> SignedIn = () => false;

    /// <summary>
    /// Every log line is prefixed with "Notion: " so the host log can tell these messages apart.
    /// </summary>
    public NotionLive(Action<string> log) => _log = m => log("Notion: " + m);

    // ---- lifecycle ---------------------------------------------------------

    public JsonObject Watch(JsonNode? msg)
    {
        // Each Watch renews a 60-second lease. The loop ends on its own once the lease runs out,
        // so the widget has to keep calling Watch while a view is open.
        lock (_gate)
        {
            _lease = DateTimeOffset.UtcNow.AddSeconds(60);
            // A stopped link is only marked "connecting" when the host allows it. Otherwise the
            // loop sets the status to "off" on its first round.
            if (_status == "off" && Allowed()) _status = "connecting";
            // At most MaxWants entries are read from one message. Extra entries are ignored rather
            // than rejected, and non-object entries are skipped.
            if (msg?["wants"] is JsonArray wanted)
                foreach (var w in wanted.OfType<JsonObject>().Take(MaxWants))
                    AddWant(w);
            // Only one loop runs at a time. The loop clears _loopCts itself when the lease
            // expires, and Stop clears it too, so the next Watch after either one starts a fresh
            // loop with a new token.
            if (_loopCts == null)
            {
                _loopCts = new CancellationTokenSource();
                var ct = _loopCts.Token;
                Task.Run(() => Loop(ct));
            }
            // The flush timer is created once and never replaced. It ticks every 250 ms, and Flush
            // sends only when something marked the state dirty.
            _flush ??= new Timer(_ => Flush(), null, 250, 250);
        }
        // The reply already reflects the new wants, although none of them has been fetched yet.
        // Their views appear in later NOTION messages.
        return Snapshot();
    }

    /// <summary>
    /// Registers or refreshes one view the widget wants kept current, keyed by the widget's own
    /// key. Any call, new or repeated, bumps Asked, which keeps the want alive past WantLife.
    /// </summary>
    void AddWant(JsonObject w)
    {
        var key = Str(w, "key");
        var kind = Str(w, "k");
        // A key that is empty or longer than 200 characters (the MaxBlocks value is reused as the
        // limit) is dropped. So is any kind other than a database list, a page, or the due-dates
        // view.
        if (key.Length is > MaxBlocks or 0 || kind is not ("db" or "page" or "due")) return;
        var spec = (JsonObject)w.DeepClone();
        spec.Remove("key");
        // The signature is the spec's JSON without its key. For example, a database view whose "n"
        // changes from 25 to 40 gets a new signature, which resets Fetched to MinValue so the loop
        // refetches it at once instead of waiting out DbEvery.
        var sig = spec.ToJsonString();
        if (_wants.TryGetValue(key, out var old))
        {
            old.Asked = DateTimeOffset.UtcNow;
            if (old.Sig != sig) { old.Spec = spec; old.Sig = sig; old.Fetched = DateTimeOffset.MinValue; _poke = true; }
            return;
        }
        // New wants are capped at 48 (twice MaxWants) in total. Beyond that a new key is ignored
        // until older wants expire, while existing keys can still be refreshed.
        if (_wants.Count >= MaxWants * 2) return;
        _wants[key] = new() { Key = key, Spec = spec, Sig = sig, Asked = DateTimeOffset.UtcNow };
        _poke = true;
    }

    /// <summary>
    /// Cancels the loop and shows "off". Cached sources, schemas, wants and views are kept, so a
    /// later Watch resumes with what was known.
    /// </summary>
    public void Stop() { lock (_gate) { _loopCts?.Cancel(); _loopCts = null; _status = "off"; } }

    /// <summary>
    /// Drops every cached source, schema and view and marks all wants stale, for use after the
    /// account or connection changed. The loop keeps running, and the next round re-polls sources
    /// before fetching any want.
    /// </summary>
    public void Reconnect()
    {
        lock (_gate)
        {
            _sources = new(); _recent = new(); _sourcesKnown = false; _sourcesAt = DateTimeOffset.MinValue;
            _schemas.Clear(); _views.Clear();
            foreach (var w in _wants.Values) w.Fetched = DateTimeOffset.MinValue;
            _message = ""; _poke = true; _dirty = true;
            // A stopped link stays "off", so reconnecting never starts activity on its own.
            if (_status != "off") _status = "connecting";
        }
    }

    readonly object _gate = new();
    /// <summary>
    /// Expiry of the Watch lease. MinValue means no lease, so a loop started without Watch would
    /// stop on its first round.
    /// </summary>
    DateTimeOffset _lease = DateTimeOffset.MinValue;
    CancellationTokenSource? _loopCts;
    string _status = "off", _message = "";
    /// <summary>
    /// _retryAt is the time before which the loop makes no requests after a 429. _sourcesAt is when
    /// the shared-items list was last polled.
    /// </summary>
    DateTimeOffset _retryAt = DateTimeOffset.MinValue, _sourcesAt = DateTimeOffset.MinValue;
    JsonArray _sources = new(), _recent = new();
    bool _sourcesKnown;
    /// <summary>
    /// Per data source: the schema built by Schema and when it was stored. Entries are used for
    /// SchemaEvery (10 minutes) unless a caller asks for a fresh copy.
    /// </summary>
    readonly Dictionary<string, (JsonObject s, DateTimeOffset at)> _schemas = new();
    readonly Dictionary<string, Want> _wants = new();
    /// <summary>
    /// Latest fetched data per want key. These are the objects that Patch, PatchPage and the block
    /// commands edit in place after a successful write.
    /// </summary>
    readonly Dictionary<string, JsonObject> _views = new();
    /// <summary>
    /// _dirty asks Flush to send a snapshot. _poke asks the loop to skip its one-second nap and
    /// re-check the wants at once.
    /// </summary>
    bool _dirty, _poke;
    Timer? _flush;
    /// <summary>
    /// Serializes every Notion request, from the loop and from widget commands alike, so the 350 ms
    /// spacing in Call holds across both.
    /// </summary>
    readonly SemaphoreSlim _one = new(1, 1);
    DateTimeOffset _lastCall = DateTimeOffset.MinValue;

    bool Leased => DateTimeOffset.UtcNow < _lease;

    // ---- the loop ----------------------------------------------------------

    async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The lease is checked outside the lock first, so a live loop does not lock on every
            // round. It is checked again inside the lock because Watch may have renewed it in
            // between. On expiry the loop cancels its own token and clears _loopCts before
            // breaking out.
            if (!Leased) lock (_gate) { try
            {
                if (!Leased)
                {
                    _loopCts?.Cancel(); _loopCts = null;
                    _status = "off"; _dirty = true;
                    break;
                }
            } finally { } }
            try
            {
                // These gates are checked in order: paused host, no sign-in, then a rate-limit
                // wait. Each one sets a status, waits briefly and starts the round again without
                // touching the wants.
                if (!Allowed()) { Set("off", ""); await Nap(ct, 3000); continue; }
                if (!SignedIn()) { Set("signedOut", ""); await Nap(ct, 2000); continue; }
                var now = DateTimeOffset.UtcNow;
                if (now < _retryAt) { await Nap(ct, 1000); continue; }

                bool poke;

                lock (_gate) { try
                {
                    // The poke flag is taken and cleared under the lock. A write that pokes again
                    // during this round is then seen on the next round rather than lost.
                    poke = _poke;
                    _poke = false;
                } finally { } }

                // Sources are re-polled when never known or older than two minutes. Wants are not
                // fetched until a poll has succeeded, because views use the schemas that polling
                // caches.
                if (!_sourcesKnown || now - _sourcesAt > SourcesEvery)
                    await PollSources();

                Want? next;
                lock (_gate) { try
                {
                    // Wants the widget stopped asking for within 75 seconds are dropped together
                    // with their views. The stalest due want is then chosen: database and due
                    // views are due after 45 s, page views after 90 s.
                    foreach (var k in _wants.Where(x => now - x.Value.Asked > WantLife).Select(x => x.Key).ToList()) { _wants.Remove(k); _views.Remove(k); }
                    next = _wants.Values.Where(w => now - w.Fetched > Every(w)).OrderBy(w => w.Fetched).FirstOrDefault();
                } finally { } }
                // After a fetch the loop continues without napping while the link is healthy, so a
                // backlog of due wants drains back to back, spaced only by Call. After an error or
                // a rate limit it falls through to the nap.
                if (next != null && _sourcesKnown) { await Fetch(next); if (_status is "on" or "connecting") continue; }
                if (!poke) await Nap(ct, 1000);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { _log("loop: " + e.Message); await Nap(ct, 2000); }
        }
    }

    /// <summary>
    /// Only page views use the slower 90-second period. Database lists and the due-dates view both
    /// use DbEvery.
    /// </summary>
    static TimeSpan Every(Want w) => Str(w.Spec, "k") == "page" ? PageEvery : DbEvery;

    /// <summary>
    /// Cancellation is swallowed here, so the loop ends through its while condition rather than
    /// through an exception.
    /// </summary>
    static async Task Nap(CancellationToken ct, int ms) { try { await Task.Delay(ms, ct); } catch { } }

    /// <summary>
    /// Changes the status and message only when either differs. This keeps Flush from resending an
    /// unchanged snapshot every round.
    /// </summary>
    void Set(string status, string message)
    {
        lock (_gate) { try
        {
            if (_status == status && _message == message) return;
            _status = status; _message = message; _dirty = true;
        } finally { } }
    }

    // Notion allows about three requests a second, so calls are spaced
    // 350 ms apart.
    async Task<JsonObject> Call(string method, string path, JsonNode? body)
    {
        await _one.WaitAsync();
        try
        {
            // The spacing is measured from the end of the previous response. For example, if the
            // last reply arrived 100 ms ago, this call waits a further 250 ms first; after 400 ms
            // it goes straight out.
            var wait = _lastCall.AddMilliseconds(350) - DateTimeOffset.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait);
            var r = await Api(method, path, body);
            _lastCall = DateTimeOffset.UtcNow;
            if ((r["status"]?.GetValue<int>() ?? 0) == 429)
            {
                // Retry-After is read in seconds and clamped to between 2 and 600. If it is
                // missing or unparsable, 30 seconds is used. For example, "1" becomes a 2-second
                // wait and "900" a 10-minute one.
                var after = int.TryParse(r["headers"]?["retry-after"]?.GetValue<string>(), out var s) ? Math.Clamp(s, 2, 600) : 30;
                lock (_gate) { try
                {
                    // The rate-limit status is set here for every caller, loop or command. The
                    // loop then waits until _retryAt, and On refuses to clear "limited" before
                    // that time.
                    _retryAt = DateTimeOffset.UtcNow.AddSeconds(after); _status = "limited";
                    _message = "Notion asked to slow down."; _dirty = true;
                } finally { } }
            }
            return r;
        }
        finally { _one.Release(); }
    }

    // Handles the failures that concern the whole connection and reports
    // whether the caller should give up on this round.
    bool Failed(JsonObject r, string what)
    {
        // A missing status counts as 0, which is read as "could not reach". Statuses from 400 to
        // 499 other than 401 and 429 are only logged; the caller decides, for example, to report a
        // page as gone on 403 or 404.
        var s = r["status"]?.GetValue<int>() ?? 0;
        // Call already recorded the 429 and its retry time, so nothing is set here beyond giving
        // up on the round.
        if (s == 429) return true;
        if (s == 401) { Set("signedOut", Msg(r)); return true; }
        if (s == 0) { Set("error", "Could not reach Notion."); return true; }
        if (s >= 500) { Set("error", $"Notion answered {s}."); return true; }
        _log($"{what}: {s} {Msg(r)}");
        return false;
    }

    /// <summary>
    /// Marks the link healthy after a successful request and clears any message. It leaves
    /// "limited" in place while the retry window is still open, so one late success cannot hide a
    /// pending wait.
    /// </summary>
    void On()
    {
        lock (_gate)
        {
            if (_status == "limited" && DateTimeOffset.UtcNow < _retryAt) return;
            if (_status != "on" || _message.Length > 0)
            {
                _status = "on"; _message = ""; _dirty = true;
            }
        }
    }

    // ---- polling -----------------------------------------------------------

    async Task PollSources()
    {
        // The poll time is stamped before the requests, so a failed poll still counts toward the
        // two-minute interval. Because _sourcesKnown stays false after a failure, the loop still
        // retries on its next round.
        lock (_gate) _sourcesAt = DateTimeOffset.UtcNow;
        var list = new List<JsonObject>();
        string? cursor = null;
        // At most three pages of 100 results are read, newest edits first. Items edited longest
        // ago beyond the first 300 never appear in the shared list.
        for (var i = 0; i < 3; i++)
        {
            var body = new JsonObject { ["page_size"] = 100, ["sort"] = new JsonObject { ["direction"] = "descending", ["timestamp"] = "last_edited_time" } };
            if (cursor != null) body["start_cursor"] = cursor;
            var r = await Call("POST", "/search", body);
            // On failure the previous shared and recent lists stay as they were. A per-item error
            // such as 400 becomes a generic search error, while connection-wide failures keep the
            // status Failed set.
            if (!Ok(r)) { if (!Failed(r, "search")) Set("error", "Notion didn't answer the search."); return; }
            if (r["body"]?["results"] is JsonArray res) list.AddRange(res.OfType<JsonObject>());
            if (r["body"]?["has_more"]?.GetValue<bool>() != true) break;
            cursor = Str(r["body"] as JsonObject, "next_cursor");
            if (cursor.Length == 0) break;
        }
        var shared = new JsonArray();
        var recent = new JsonArray();
        foreach (var o in list)
        {
            var kind = Str(o, "object");
            // Archived and trashed items are skipped in both lists.
            if (o["archived"]?.GetValue<bool>() == true || o["in_trash"]?.GetValue<bool>() == true) continue;
            if (kind is "data_source" or "database")
            {
                var id = Str(o, "id");
                var t = new JsonObject
                {
                    ["id"] = id, ["kind"] = "db",
                    ["title"] = (Plain(o["title"]) is { Length: > 0 } tt ? tt : "Untitled database"),
                    ["icon"] = Icon(o["icon"]), ["url"] = DbUrl(o),
                    ["edited"] = Str(o, "last_edited_time"),
                    ["parent"] = Str(o["database_parent"] as JsonObject, "page_id") is { Length: > 0 } pp ? pp
                        : Str(o["parent"] as JsonObject, "page_id"),
                };
                shared.Add(t);
                // The recent list holds the first 30 items of any kind in edit order, with
                // databases and rows mixed. Database entries carry an empty parent.
                if (recent.Count < 30)
                    recent.Add(new JsonObject { ["id"] = id, ["kind"] = "db", ["title"] = t["title"]!.GetValue<string>(), ["icon"] = t["icon"]!.GetValue<string>(), ["url"] = t["url"]!.GetValue<string>(), ["edited"] = t["edited"]!.GetValue<string>(), ["parent"] = "" });
                // A search result that includes the data source's properties fills the schema
                // cache for free. This is what lets FetchDue pick default databases and lets views
                // load without a separate schema request.
                if (o["properties"] is JsonObject ps) lock (_gate) { try { _schemas[id] = (Schema(o, ps), DateTimeOffset.UtcNow); } finally { } }
            }
            else if (kind == "page")
            {
                // A page whose parent is a data source or database is a row. Rows go only into the
                // recent list, never into the shared list.
                var row = Str(o["parent"] as JsonObject, "type") is "data_source_id" or "database_id";
                var t = PageTitle(o);
                if (!row) shared.Add(new JsonObject { ["id"] = Str(o, "id"), ["kind"] = "page", ["title"] = t, ["icon"] = Icon(o["icon"]), ["url"] = Str(o, "url"), ["edited"] = Str(o, "last_edited_time"), ["parent"] = Str(o["parent"] as JsonObject, "page_id") });
                // For a row, the recent entry's parent is the name of its database. It is looked
                // up by the id stored under the parent key named by the parent's own "type", which
                // can be either a data source id or a database id.
                if (recent.Count < 30)
                    recent.Add(new JsonObject { ["id"] = Str(o, "id"), ["kind"] = row ? "row" : "page", ["title"] = t, ["icon"] = Icon(o["icon"]), ["url"] = Str(o, "url"), ["edited"] = Str(o, "last_edited_time"), ["parent"] = row ? SourceTitle(Str(o["parent"] as JsonObject, Str(o["parent"] as JsonObject, "type"))) : "" });
            }
        }
        // Both lists are swapped in whole under the lock, so a snapshot never shows a half-built
        // list.
        lock (_gate) { try { _sources = shared; _recent = recent; _sourcesKnown = true; _dirty = true; } finally { } }
        On();
    }

    /// <summary>
    /// Finds a display name by id, ignoring dashes and letter case. The shared list is checked
    /// first, then the schema cache, and an empty string is returned when neither knows the id.
    /// During a poll, the shared list it reads is still the previous one.
    /// </summary>
    string SourceTitle(string id)
    {
        lock (_gate)
        {
            foreach (var o in _sources.OfType<JsonObject>()) if (SameId(Str(o, "id"), id)) return Str(o, "title");
            foreach (var (k, (s, _)) in _schemas) if (SameId(k, id)) return Str(s, "title");
        }
        return "";
    }

    async Task<JsonObject?> SchemaOf(string id, bool fresh = false)
    {
        lock (_gate) { try
        {
            // The cached schema is returned if younger than 10 minutes, unless fresh is set. For
            // example, a schema cached 9 minutes ago is reused, and one cached 11 minutes ago
            // triggers a request.
            if (!fresh && _schemas.TryGetValue(id, out var e) && DateTimeOffset.UtcNow - e.at < SchemaEvery) return e.s;
        } finally { } }
        var r = await Call("GET", "/data_sources/" + Uri.EscapeDataString(id), null);
        // A failed request, or a reply without a properties object, falls back to whatever stale
        // schema is cached. Only when nothing is cached does the caller get null.
        if (!Ok(r) || r["body"] is not JsonObject src || r["body"]?["properties"] is not JsonObject props)
        {
            if (!Ok(r)) Failed(r, "data source");
            lock (_gate) { try { return _schemas.TryGetValue(id, out var e) ? e.s : null; } finally { } }
        }
        var s = Schema(src, props);
        lock (_gate) { try { _schemas[id] = (s, DateTimeOffset.UtcNow); _dirty = true; } finally { } }
        return s;
    }

    /// <summary>
    /// Condenses a data source into the schema the widget renders from: every column with its type
    /// and options, the title column's name, the column that marks a row done and the column used
    /// for due dates.
    /// </summary>
    static JsonObject Schema(JsonObject src, JsonObject props)
    {
        var cols = new JsonArray();
        var title = "";
        var date = "";
        JsonObject? done = null;

        foreach (var (name, node) in props)
        {
            if (node is not JsonObject p) continue;
            var type = Str(p, "type");
            var col = new JsonObject { ["name"] = name, ["type"] = type };
            // Select-like columns keep their option names and colors in Notion's order. The
            // pickers and SetDone's fallback take options from this list.
            if (type is "select" or "status" or "multi_select" && p[type]?["options"] is JsonArray opts)
                col["options"] = new JsonArray(opts.OfType<JsonObject>().Select(o =>
                    new JsonObject { ["name"] = Str(o, "name"), ["color"] = Str(o, "color") }).ToArray());
            if (type == "status" && p["status"]?["groups"] is JsonArray grps && p["status"]?["options"] is JsonArray allo)
            {
                // Status groups are matched by name, ignoring case. The option ids listed in the
                // "Complete" group are turned into option names, because row cells and filters use
                // names. A status column without such a group gets an empty "complete" list.
                var comp = grps.OfType<JsonObject>().FirstOrDefault(g => Str(g, "name").Equals("Complete", StringComparison.OrdinalIgnoreCase));
                var set = (comp?["option_ids"] as JsonArray)?.Select(x => x?.ToString() ?? "").ToHashSet() ?? new HashSet<string>();
                col["complete"] = new JsonArray(allo.OfType<JsonObject>().Where(o => set.Contains(Str(o, "id"))).Select(o =>
                    JsonValue.Create(Str(o, "name"))).ToArray());
                // The "To-do" group is collected the same way. SetDone uses its first option when
                // reopening a row.
                var todo = grps.OfType<JsonObject>().FirstOrDefault(g => Str(g, "name").Equals("To-do", StringComparison.OrdinalIgnoreCase));
                var tset = (todo?["option_ids"] as JsonArray)?.Select(x => x?.ToString() ?? "").ToHashSet() ?? new HashSet<string>();
                col["todo"] = new JsonArray(allo.OfType<JsonObject>().Where(o => tset.Contains(Str(o, "id"))).Select(o =>
                    JsonValue.Create(Str(o, "name"))).ToArray());
            }
            // If several columns were of type title, the last one would win. Notion sends one per
            // data source.
            if (type == "title") title = name;
            cols.Add(col);
        }
        var cols2 = cols.OfType<JsonObject>().ToList();
        // A status counts only when a **Complete** group exists, so a plain
        // status table reads as one with no done column.
        var status = cols2.FirstOrDefault(x => Str(x, "type") == "status" && (x["complete"] as JsonArray)?.Count > 0);
        // A checkbox whose name contains done, complete, finished or checked is preferred.
        // Otherwise the first checkbox is used. For example, with checkboxes "Pinned" and
        // "Finished", "Finished" becomes the done column.
        var check = cols2.FirstOrDefault(x => Str(x, "type") == "checkbox" && Regex.IsMatch(Str(x, "name"), "done|complete|finished|checked", RegexOptions.IgnoreCase))
                 ?? cols2.FirstOrDefault(x => Str(x, "type") == "checkbox");
        // A qualifying status column takes precedence over any checkbox. Without either, "done"
        // stays null: rows never show as done, NotDone adds no conditions, and SetDone refuses.
        if (status != null) done = new JsonObject { ["p"] = Str(status, "name"), ["type"] = "status" };
        else if (check != null) done = new JsonObject { ["p"] = Str(check, "name"), ["type"] = "checkbox" };
        // Date columns are chosen the same way: a name containing due, deadline, date, when or day
        // is preferred, otherwise the first date column. An empty "date" leaves the database out
        // of the due-dates view.
        var dated = cols2.FirstOrDefault(x => Str(x, "type") == "date" && Regex.IsMatch(Str(x, "name"), "due|deadline|date|when|day", RegexOptions.IgnoreCase))
                 ?? cols2.FirstOrDefault(x => Str(x, "type") == "date");
        if (dated != null) date = Str(dated, "name");

        return new JsonObject
        {
            ["id"] = Str(src, "id"),
            ["title"] = Plain(src["title"]) is { Length: > 0 } k ? k : "Untitled database",
            ["icon"] = Icon(src["icon"]),
            ["url"] = DbUrl(src),
            ["titleProp"] = title,
            ["done"] = done,
            ["date"] = date,
            ["props"] = cols,
        };
    }

    // ---- fetching ----------------------------------------------------------

    async Task Fetch(Want w)
    {
        // Fetched is stamped before the request. A failing fetch then waits a full period before
        // the next try instead of being chosen again at once.
        w.Fetched = DateTimeOffset.UtcNow;
        var spec = w.Spec;
        var data = Str(spec, "k") switch
        {
            "db" => await FetchDb(spec),
            "page" => await FetchPage(spec),
            "due" => await FetchDue(spec),
            _ => null
        };
        // A null result means a connection-wide failure. The previous view is kept unchanged
        // rather than replaced with an error.
        if (data == null) return;
        data["at"] = DateTimeOffset.UtcNow.ToString("o");
        // The result is stored only if the want still exists. A want that expired or was removed
        // while its request was in flight leaves no orphan view.
        lock (_gate) { try { if (_wants.ContainsKey(w.Key)) { _views[w.Key] = data; _dirty = true; } } finally { } }
    }

    static JsonObject Err(string message) => new() { ["error"] = message };

    async Task<JsonObject?> FetchDb(JsonObject spec)
    {
        var id = Str(spec, "id");
        // Error views use the same "error" shape as Gone, so the widget can show the message in
        // place of the rows.
        if (!IsId(id)) return Err("Pick a database");
        var schema = await SchemaOf(id);
        if (schema == null) return Gone("database");
        // The row count defaults to 25 and is clamped to between 1 and 50. For example, "n": 100
        // asks for 50 rows and "n": 0 asks for 1.
        var n = Math.Clamp((int)Num(spec, "n", 25), 1, MaxRows);
        var body = new JsonObject { ["page_size"] = n };
        // The widget's filter and its "open" flag (hide done rows) are merged into one Notion
        // filter. Conditions that don't fit the schema are dropped rather than sent.
        var f = Filter(schema, spec["f"] as JsonObject, spec["open"]?.GetValue<bool>() == true);
        if (f != null) body["filter"] = f;
        var so = Sort(schema, spec["sort"] as JsonObject);
        if (so != null) body["sorts"] = new JsonArray(so);
        var r = await Call("POST", "/data_sources/" + Uri.EscapeDataString(id) + "/query", body);
        if (!Ok(r))
        {
            if (Failed(r, "query")) return null;
            var s = r["status"]?.GetValue<int>() ?? 0;
            // 403/404 mean it was unshared. A bad filter is a 400, shown as-is.
            return s is 403 or 404 ? Gone("database") : Err(Msg(r) is { Length: > 0 } mm ? mm : "Notion didn't send the rows.");
        }
        On();
        var rows = new JsonArray();
        if (r["body"]?["results"] is JsonArray items)
            foreach (var p in items.OfType<JsonObject>())
                rows.Add(Row(p, schema));
        // "more" tells the widget that Notion has further rows beyond the page size. Those rows
        // are never fetched here.
        return new JsonObject { ["id"] = id, ["rows"] = rows, ["more"] = r["body"]?["has_more"]?.GetValue<bool>() == true };
    }

    // What the widget reports for an item whose home was unshared: the same
    // "gone" shape, so settings can drop it instead of sitting in a loading state.
    JsonObject Gone(string what) => new() { ["error"] = "This " + what + " isn't shared with SysaLor any more", ["gone"] = true };

    // The day view's one fetch: query each chosen database that has a date
    // property and merge. Databases without a date property are skipped
    // rather than listed empty.
    async Task<JsonObject?> FetchDue(JsonObject spec)
    {
        // At most six distinct valid ids are used, in the order given. Anything that fails IsId is
        // ignored.
        var ids = (spec["ids"] as JsonArray)?.Select(x => x?.ToString() ?? "").Where(IsId).Distinct().Take(6).ToList() ?? new();
        if (ids.Count == 0)
            lock (_gate) { try
            {
                // Nothing chosen: the shared databases the widget already knows about.
                ids = _schemas.Where(s => Str(s.Value.s, "date").Length > 0).Select(s => s.Key).Take(6).ToList();
            } finally { } }
        // "nodates" tells the widget that no chosen or known database has a date column, which
        // differs from there being nothing due.
        if (ids.Count == 0) return new() { ["rows"] = new JsonArray(), ["nodates"] = true };
        // The window defaults to 7 days, clamped to between 0 and 60. With 0, only rows dated
        // today or earlier are listed, since the filter has no lower bound and overdue rows are
        // always included.
        var days = Math.Clamp((int)Num(spec, "days", 7), 0, 60);
        var n = Math.Clamp((int)Num(spec, "n", 25), 1, MaxRows);
        // The cut-off is computed from the local calendar day plus the window, formatted as
        // yyyy-MM-dd independently of the user's culture.
        var until = DateTime.Today.AddDays(days).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var rows = new List<JsonObject>();
        var error = "";
        // Sequential: Call paces the API and keeps 429 handling in one place.
        foreach (var id in ids)
        {
            var schema = await SchemaOf(id);
            if (schema == null) continue;
            var dp = Str(schema, "date");
            if (dp.Length == 0) continue;
            // Not-complete, not not-empty: a done task with no date is noise,
            // and an open one without a date has no home on this view.
            var and = new JsonArray(new JsonObject { ["property"] = dp, ["date"] = new JsonObject { ["on_or_before"] = until } });
            foreach (var c in NotDone(schema)) and.Add(c);
            var body = new JsonObject { ["page_size"] = n, ["filter"] = new JsonObject { ["and"] = and },
                ["sorts"] = new JsonArray(new JsonObject { ["property"] = dp, ["direction"] = "ascending" }) };
            var r = await Call("POST", "/data_sources/" + Uri.EscapeDataString(id) + "/query", body);
            // Connection-wide failures abort the whole view so the previous one is kept. Any other
            // failure skips that database and remembers its message, which is shown only if no
            // rows were found at all.
            if (!Ok(r)) { if (Failed(r, "due")) return null; error = Msg(r); continue; }
            if (r["body"]?["results"] is JsonArray items)
                foreach (var p in items.OfType<JsonObject>())
                {
                    var row = Row(p, schema);
                    var dv = row["props"]?[dp];
                    // Each row records which database it came from and that database's name. Patch
                    // later uses "db" to find the schema when it rewrites this row.
                    row["db"] = id;
                    row["dbTitle"] = Str(schema, "title");
                    row["date"] = dv?["d"]?.GetValue<string>() ?? "";
                    row["end"] = dv?["e"]?.GetValue<string>() ?? "";
                    // Dates are "yyyy-MM-dd" or a full timestamp, so this
                    // sorts correctly in code as well as in the query above.
                    if (row["date"]!.GetValue<string>().Length > 0) rows.Add(row);
                }
        }
        On();
        // Each database contributes up to n rows, and the merged list is cut back to n overall.
        // For example, three databases with 25 rows each and n = 25 give the 25 earliest dates
        // among the 75.
        var arr = new JsonArray(rows.OrderBy(x => Str(x, "date"), StringComparer.Ordinal).Take(n).Select(x => (JsonNode?)x).ToArray());
        var o = new JsonObject { ["rows"] = arr };
        if (arr.Count == 0 && error.Length > 0) o["error"] = error;
        return o;
    }

    async Task<JsonObject?> FetchPage(JsonObject spec)
    {
        var id = Str(spec, "id");
        // A page view needs a page id. Without one the widget shows a prompt instead of content.
        if (!IsId(id)) return Err("Pick a page");
        var title = ""; var icon = ""; var url = "";
        // "full" asks for the page's properties as well, which requires fetching the page itself
        // even when its title is already known.
        var full = spec["full"]?.GetValue<bool>() == true;
        // The page's properties, filled in when this is a page card: exactly
        // the cells its row holds under its database's schema, so edits use
        // the same names what opening the row shows.
        JsonObject? props = null; JsonObject? parent = null; var db = ""; var titleProp = "title";
        lock (_gate) { try
        {
            foreach (var o in _sources.OfType<JsonObject>())
                if (SameId(Str(o, "id"), id)) { title = Str(o, "title"); icon = Str(o, "icon"); url = Str(o, "url"); }
        } finally { } }
        // A page found in the shared list skips the GET when properties aren't wanted, because
        // title, icon and link are already cached. Rows never appear there, so a row's page is
        // always fetched.
        if (title.Length == 0 || full)
        {
            var g = await Call("GET", "/pages/" + Uri.EscapeDataString(id), null);
            if (!Ok(g))
            {
                if (Failed(g, "page")) return null;
                var s = g["status"]?.GetValue<int>() ?? 0;
                return s is 403 or 404 ? Gone("page") : Err(Msg(g));
            }
            if (g["body"] is JsonObject o)
            {
                title = PageTitle(o); icon = Icon(o["icon"]); url = Str(o, "url");
                var par = o["parent"] as JsonObject;
                var pt = Str(par, "type");
                // The parent is reported with its type and the id stored under that type's own
                // key. For example, a parent of type "page_id" yields that page's id.
                parent = new JsonObject { ["type"] = pt, ["id"] = pt.Length > 0 ? Str(par, pt) : "" };
                if (pt is "data_source_id" or "database_id")
                {
                    var ds = Str(par, "data_source_id");
                    // A data source id is preferred over a database id, because schemas, queries
                    // and writes here are all keyed by data source.
                    db = ds is { Length: > 0 } ? ds : Str(par, "database_id");
                }
                props = new JsonObject();
                if (o["properties"] is JsonObject ps)
                    foreach (var (name, nd) in ps)
                        if (nd is JsonObject c)
                        {
                            props[name] = Prop(c);
                            if (Str(c, "type") == "title") titleProp = name;
                        }
                // The database's schema, so the widget can render the pickers with
                // the database's own options rather than whatever the page happens
                // to have used. Best-effort: the page's own cells already carry
                // names, booleans and names, which is enough to act on.
                if (db.Length > 0) await SchemaOf(db);
            }
        }
        var blocks = new JsonArray();
        var more = false;
        // Two pages of top-level blocks, then one level of children under
        // list items, to-dos, toggles, callouts and quotes.
        const int level = 2;
        // Reading top-level blocks is capped at two pages of 100. A connection-wide failure (null)
        // keeps the previous view, and 403 or 404 marks the page as gone.
        var all = await Children(id, level);
        if (all == null) return null;
        if (all.Value.err != null) return all.Value.status is 403 or 404 ? Gone("page") : Err(all.Value.err);
        more = all.Value.more;
        var nested = 0;
        var nums = 0;
        foreach (var b in all.Value.blocks)
        {
            if (blocks.Count >= MaxBlocks) { more = true; break; }
            var type = Str(b, "t");
            // Consecutive numbered items are numbered 1, 2, 3 and any other block restarts the
            // count. For example, numbered, numbered, paragraph, numbered gives 1, 2, nothing, 1.
            nums = type == "numbered_list_item" ? nums + 1 : 0;
            if (nums > 0) b["n"] = nums;
            blocks.Add(b);
            // Children are loaded for at most 8 parent blocks, one page of 100 each and only one
            // level deep, and only under list items, to-dos, toggles, callouts and quotes. Other
            // blocks with children, such as headings, show without them.
            if (b["kids"]?.GetValue<bool>() == true && nested < 8 &&
                type is "bulleted_list_item" or "numbered_list_item" or "to_do" or "toggle" or "callout" or "quote")
            {
                nested++;
                // A connection-wide failure abandons the whole view. Any other error returns no
                // blocks, so that parent simply shows without children.
                var kids = await Children(Str(b, "id"), 1);
                if (kids == null) return null;
                var kn = 0;
                foreach (var k in kids.Value.blocks)
                {
                    if (blocks.Count >= MaxBlocks) break;
                    kn = Str(k, "t") == "numbered_list_item" ? kn + 1 : 0;
                    if (kn > 0) k["n"] = kn;
                    // d = 1 marks children as indented one level under the block just added. Their
                    // numbering runs separately from the top level's.
                    k["d"] = 1;
                    blocks.Add(k);
                }
            }
            b.Remove("kids");
        }
        // The "kids" marker was only needed for deciding on children and is stripped from every
        // block, nested ones included, before the view goes out.
        foreach (var b in blocks.OfType<JsonObject>()) b.Remove("kids");
        On();
        var res = new JsonObject
        {
            ["id"] = id,
            ["title"] = title.Length > 0 ? title : "Untitled",
            ["icon"] = icon, ["url"] = url,
            ["blocks"] = blocks, ["more"] = more,
        };
        // Properties, parent and database are added only when the page was fetched. The widget can
        // use the presence of "props" to tell a page card from a plain page view.
        if (props != null) { res["props"] = props; res["db"] = db; res["parent"] = parent; res["titleProp"] = titleProp; }
        return res;
    }

    /// <summary>
    /// Caps: rows per query, blocks per page view (also the longest want key accepted) and wants
    /// read per Watch message.
    /// </summary>
    const int MaxRows = 50;
    const int MaxBlocks = 200;
    const int MaxWants = 24;
    static readonly TimeSpan SourcesEvery = TimeSpan.FromMinutes(2);
    static readonly TimeSpan DbEvery      = TimeSpan.FromSeconds(45);
    static readonly TimeSpan PageEvery    = TimeSpan.FromSeconds(90);
    static readonly TimeSpan SchemaEvery  = TimeSpan.FromMinutes(10);
    /// <summary>
    /// A want lives 75 seconds after its last Watch, longer than the 60-second lease, so a view
    /// survives a slightly late Watch.
    /// </summary>
    static readonly TimeSpan WantLife     = TimeSpan.FromSeconds(75);
    /// <summary>
    /// Block kinds whose text can be edited or appended from the widget. Each of them stores its
    /// text in "rich_text".
    /// </summary>
    static readonly HashSet<string> TextBlocks = new()
    {
        "paragraph", "heading_1", "heading_2", "heading_3", "bulleted_list_item",
        "numbered_list_item", "to_do", "quote", "callout", "toggle",
    };

    // The blocks one level down from `id`, shaped the way the widget renders
    // them: bare text and an outline depth where Notion nests children.
    async Task<(List<JsonObject> blocks, bool more, string? err, int status)?> Children(string id, int pages)
    {
        // Returns null only for connection-wide failures. Other errors return the blocks gathered
        // so far with the message and HTTP status, and success reports status 200.
        var blocks = new List<JsonObject>();
        string? cursor = null;
        var more = false;
        for (var i = 0; i < pages; i++)
        {
            // The cursor is escaped because it is sent as a query string value on a GET.
            var path = "/blocks/" + Uri.EscapeDataString(id) + "/children?page_size=100"
                     + (cursor == null ? "" : "&start_cursor=" + Uri.EscapeDataString(cursor));
            var r = await Call("GET", path, null);
            if (!Ok(r)) return Failed(r, "blocks") ? null : (blocks, false, Msg(r) is { Length: > 0 } mm ? mm : "Notion didn't send the page.", r["status"]?.GetValue<int>() ?? 0);
            foreach (var b in (r["body"]?["results"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                if (Block(b) is { } blk) blocks.Add(blk);
            more = r["body"]?["has_more"]?.GetValue<bool>() == true;
            cursor = Str(r["body"] as JsonObject, "next_cursor");
            // Paging stops early when Notion reports no more or sends no cursor. "more" stays true
            // when the page limit is reached first.
            if (!more || cursor.Length == 0) break;
        }
        return (blocks, more, null, 200);
    }

    /// <summary>
    /// Flattens one Notion block into the widget's shape: id, type "t", depth "d", "kids" when it
    /// has children, plus its text and a few type-specific fields. A null result means the block is
    /// left out.
    /// </summary>
    static JsonObject? Block(JsonObject b)
    {
        var type = Str(b, "type");
        var v = b[type] as JsonObject;
        var text = Plain(v?["rich_text"]);
        var o = new JsonObject { ["id"] = Str(b, "id"), ["t"] = type, ["d"] = 0, ["kids"] = b["has_children"]?.GetValue<bool>() == true };
        switch (type)
        {
            case "paragraph": case "heading_1": case "heading_2": case "heading_3":
            case "bulleted_list_item": case "numbered_list_item": case "quote": case "toggle":
                o["text"] = text; break;
            case "to_do":
                o["text"] = text; o["checked"] = v?["checked"]?.GetValue<bool>() == true; break;
            case "callout":
                o["text"] = text; o["icon"] = Icon(v?["icon"]); break;
            case "code":
                o["text"] = text; o["lang"] = Str(v, "language"); break;
            case "divider":
                o["text"] = ""; break;
            case "child_page":
                o["text"] = Str(v, "title"); break;
            case "child_database":
                o["text"] = Str(v, "title"); break;
            case "embed": case "bookmark": case "link_preview":
                // Embeds and bookmarks show their caption, falling back to the URL. Media blocks
                // show only their caption and may be empty.
                o["text"] = Plain(v?["caption"]) is { Length: > 0 } c ? c : Str(v, "url"); break;
            case "image": case "video": case "audio": case "file": case "pdf":
                o["text"] = Plain(v?["caption"]); break;
            case "equation":
                o["text"] = Str(v, "expression"); break;
            // Rows and structural wrappers are reached through their parent.
            case "table_row": case "table": case "column": case "breadcrumb":
            case "template": case "synced_block": case "link_to_page":
            case "table_of_contents": case "column_list":
                return null;
            default:
                // Any type not listed above is shown as a paragraph of its rich text, which is
                // empty when that type has none.
                o["t"] = "paragraph"; o["text"] = text; break;
        }
        return o;
    }

    /// <summary>
    /// Turns a query result page into a widget row. Every property becomes a cell through Prop, the
    /// title comes from the title-type cell, and "done" is judged by the schema's done column.
    /// </summary>
    static JsonObject Row(JsonObject p, JsonObject schema)
    {
        var props = new JsonObject();
        var title = "";
        if (p["properties"] is JsonObject ps)
            foreach (var (k, node) in ps)
            {
                if (node is not JsonObject v) continue;
                var pc = Prop(v);
                if (Str(v, "type") == "title") title = Str(pc, "s");
                props[k] = pc;
            }
        var done = false;
        // If the schema has no done column or the row lacks that cell, the row counts as not done.
        // For a status column, the row is done when its option name is listed in the column's
        // "complete" names. For example, with complete ["Done"], a row whose status is "Done" is
        // done and "In progress" is not.
        if (schema["done"] is JsonObject d && props[Str(d, "p")] is JsonObject cell)
        {
            done = Str(d, "type") == "checkbox" ? cell["b"]?.GetValue<bool>() == true
                : ((schema["props"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => Str(x, "name") == Str(d, "p"))?["complete"] is JsonArray compl
                   && compl.Any(c => (c?.ToString() ?? "") == Str(cell, "o")));
        }
        return new JsonObject
        {
            ["id"] = Str(p, "id"), ["url"] = Str(p, "url"),
            ["title"] = title.Length > 0 ? title : "Untitled",
            ["icon"] = Icon(p["icon"]), ["done"] = done,
            ["edited"] = Str(p, "last_edited_time"), ["props"] = props,
        };
    }

    /// <summary>
    /// Reduces one Notion property value to a cell. "s" is always the display text, and typed
    /// extras are added where known: "n" number, "o" option name, "c" color, "d"/"e" date start and
    /// end, and "b" boolean. Unlisted types get an empty "s".
    /// </summary>
    static JsonObject Prop(JsonObject v)
    {
        var type = Str(v, "type");
        var p = new JsonObject { ["t"] = type };
        var val = v[type];
        var s = "";
        switch (type)
        {
            case "title": case "rich_text": s = Plain(val); break;
            case "number":
                if (val is JsonValue n && n.TryGetValue<double>(out var num))
                { s = num.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture); p["n"] = num; }
                break;
            case "select": case "status": {
                if (val is not JsonObject o) break; s = Str(o, "name"); p["o"] = s; p["c"] = Str(o, "color"); break; }
            case "multi_select":
                if (val is not JsonArray ms) break;
                s = string.Join(", ", ms.OfType<JsonObject>().Select(x => Str(x, "name")));
                // A multi-select cell carries only the color of its first option, or an empty
                // color when it has none.
                p["c"] = ms.OfType<JsonObject>().Select(x => Str(x, "color")).FirstOrDefault() ?? "";
                break;
            case "people":
                if (val is not JsonArray pp) break;
                s = string.Join(", ", pp.OfType<JsonObject>().Select(x => Str(x, "name")).Where(x => x.Length > 0));
                break;
            case "date": {
                if (val is not JsonObject d) break;
                p["d"] = Str(d, "start"); p["e"] = Str(d, "end");
                s = Str(d, "start"); break; }
            case "checkbox": { bool b = val?.GetValue<bool>() == true; p["b"] = b; s = b ? "Yes" : "No"; break; }
            case "url": case "email": case "phone_number": s = val?.ToString() ?? ""; break;
            case "last_edited_time": case "created_time": s = val?.ToString() ?? ""; p["d"] = s; break;
            case "last_edited_by": case "created_by": s = Str(val as JsonObject, "name"); break;
            // Relations and files are shown as counts only. For example, 0 gives "", 1 gives "1
            // link" and 3 gives "3 links".
            case "relation": if (val is not JsonArray r) break; s = r.Count == 0 ? "" : r.Count == 1 ? "1 link" : r.Count + " links"; break;
            case "files": if (val is not JsonArray fs) break; s = fs.Count == 0 ? "" : fs.Count == 1 ? "1 file" : fs.Count + " files"; break;
            // A unique id shows as prefix-number when a prefix is set and as the bare number
            // otherwise. For example, prefix "T" with number 12 gives "T-12".
            case "unique_id": if (val is not JsonObject u) break; {var min = Str(u, "prefix"); s = (min.Length > 0 ? min + "-" : "") + Str(u, "number");} break;
            case "formula": {
                if (val is not JsonObject f) break;
                var t2 = Str(f, "type");
                if (t2 == "date" && f["date"] is JsonObject fd) { p["d"] = Str(fd, "start"); s = Str(fd, "start"); break; }
                if (t2 == "boolean") { bool b = f["boolean"]?.GetValue<bool>() == true; p["b"] = b; s = b ? "Yes" : "No"; break; }
                if (t2 == "number" && f["number"] is JsonValue nv && nv.TryGetValue<double>(out var fn)) { s = fn.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture); p["n"] = fn; break; }
                // Any other formula result type shows the raw value under its type key, through
                // Str.
                s = Str(f, t2); break; }
            case "rollup": {
                if (val is not JsonObject o) break;
                var t2 = Str(o, "type");
                if (t2 == "number" && o["number"] is JsonValue nv && nv.TryGetValue<double>(out var rn)) { s = rn.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture); break; }
                if (t2 == "date" && o["date"] is JsonObject rd) { p["d"] = Str(rd, "start"); s = Str(rd, "start"); break; }
                // An array rollup shows only its item count. Other rollup kinds not handled above
                // leave the text empty.
                if (t2 == "array" && o["array"] is JsonArray a) s = a.Count + " items";
                break; }
        }
        // "s" is set on every path, including types that failed their shape check, so the widget
        // can always render some text.
        p["s"] = s;
        return p;
    }

    /// <summary>
    /// Columns are looked up by exact, case-sensitive name. A miss returns null, which callers
    /// treat as an unknown column.
    /// </summary>
    static JsonObject? PropOf(JsonObject schema, string name) =>
        (schema["props"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => Str(x, "name") == name);

    // The filter that means "not done" in whichever form the database uses.
    static List<JsonObject> NotDone(JsonObject schema)
    {
        // Without a done column there are no conditions, so "open" views and the due view show
        // every row.
        var done = schema["done"] as JsonObject;
        if (done == null) return new();
        var p = Str(done, "p");
        if (Str(done, "type") == "checkbox")
            return new() { new JsonObject { ["property"] = p, ["checkbox"] = new JsonObject { ["equals"] = false } } };
        var compl = PropOf(schema, p)?["complete"] as JsonArray;
        var r = new List<JsonObject>();
        // A status needs one "does not equal" condition per complete option, all joined with
        // "and". For example, complete ["Done", "Shipped"] gives two conditions. A column without
        // a complete list yields none.
        if (compl != null) foreach (var n in compl)
            r.Add(new() { ["property"] = p, ["status"] = new JsonObject { ["does_not_equal"] = n?.ToString() ?? "" } });
        return r;
    }

    // Notion requires the filter object to match the property's type, so every
    // operator is checked against the schema's type before it is sent.
    static JsonObject? Filter(JsonObject schema, JsonObject? f, bool open)
    {
        var parts = new List<JsonObject>();
        if (open) parts.AddRange(NotDone(schema));
        // A filter naming a column the schema doesn't have is ignored, leaving only the "open"
        // conditions if any.
        if (f != null && PropOf(schema, Str(f, "p")) is { } prop)
        {
            var name = Str(prop, "name");
            var type = Str(prop, "type");
            JsonObject Cond(string kind, JsonNode? val) =>
                new() { ["property"] = name, [type] = new JsonObject { [kind] = val } };
            var op = Str(f, "op");
            var v = Str(f, "v");
            var today = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            JsonObject? c = null;
            switch (op)
            {
                // Empty and not-empty are accepted for any column type, keyed by the column's own
                // type.
                case "empty": c = new JsonObject { ["property"] = name, [type] = new JsonObject { ["is_empty"] = true } }; break;
                case "notempty": c = new JsonObject { ["property"] = name, [type] = new JsonObject { ["is_not_empty"] = true } }; break;
                case "checked": if (type == "checkbox") c = Cond("equals", true); break;
                case "unchecked": if (type == "checkbox") c = Cond("equals", false); break;
                case "is":
                    // For text-like columns "is" means "contains", so a partial match counts. A
                    // number value must parse in invariant form, so "1.5" works and "1,5" is
                    // dropped.
                    if (type is "select" or "status") c = Cond("equals", v);
                    else if (type == "multi_select") c = Cond("contains", v);
                    else if (type is "title" or "rich_text" or "url" or "email" or "phone_number") c = Cond("contains", v);
                    else if (type == "number" && double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var num)) c = Cond("equals", num);
                    break;
                case "isnot":
                    if (type is "select" or "status") c = Cond("does_not_equal", v);
                    else if (type == "multi_select") c = Cond("does_not_contain", v);
                    else if (type is "title" or "rich_text") c = Cond("does_not_contain", v);
                    break;
                case "today": if (type == "date") c = Cond("equals", today); break;
                case "overdue": if (type == "date") c = Cond("before", today); break;
                // "week" adds its lower bound directly to the list and its upper bound as the
                // condition, giving today through seven days ahead.
                case "week": if (type == "date") { parts.Add(Cond("on_or_after", today)); c = Cond("on_or_before", DateTime.Today.AddDays(7).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)); } break;
                case "upcoming": if (type == "date") c = Cond("on_or_after", today); break;
            }
            if (c != null) parts.Add(c);
        }
        if (parts.Count == 0) return null;
        // One condition is sent as is. Several are wrapped in a single "and", since Notion's
        // top-level filter takes one object.
        return parts.Count == 1 ? parts[0]
            : new JsonObject { ["and"] = new JsonArray(parts.Select(x => (JsonNode?)x).ToArray()) };
    }

    static JsonObject? Sort(JsonObject schema, JsonObject? s)
    {
        if (s == null) return null;
        var prop = Str(s, "p");
        // Anything other than "desc" sorts ascending.
        var dir = Str(s, "dir") == "desc" ? "descending" : "ascending";
        // Timestamps sort by their own name, the rest by a property of that name.
        if (prop is "edited" or "created")
            return new JsonObject { ["timestamp"] = prop == "edited" ? "last_edited_time" : "created_time", ["direction"] = dir };
        if (PropOf(schema, prop) != null)
            return new JsonObject { ["property"] = prop, ["direction"] = dir };
        // A sort on an unknown column is dropped, and Notion's default order is used.
        return null;
    }

    // ---- from the widget ---------------------------------------------------

    // What the widget is allowed to ask for.
    public async Task<(bool ok, string error, JsonObject? reply)> Command(string what, JsonNode? msg)
    {
        // Every command is refused while paused. Only "open" and "refresh" work before a sign-in.
        if (!Allowed()) return (false, "Notion is paused.", null);
        // Opening a link and refreshing work without a sign-in.
        if (what is not ("open" or "refresh") && !SignedIn()) return (false, "Connect Notion first.", null);
        switch (what)
        {
            case "refresh":
                lock (_gate) {  try
                {
                    // Refresh makes sources and every want due at once and lifts any rate-limit
                    // wait, so the next loop round refetches everything.
                    _sourcesAt = DateTimeOffset.MinValue;
                    foreach (var w in _wants.Values) w.Fetched = DateTimeOffset.MinValue;
                    _poke = true; _retryAt = DateTimeOffset.MinValue;
                } finally { } }
                return (true, "", null);
            case "sources":
                // The list is polled right away rather than by the loop. On failure the previous
                // list is returned with ok still true.
                await PollSources();
                lock (_gate) { try
                {
                    return (true, "", new JsonObject { ["sources"] = _sources.DeepClone() });
                } finally { } }
            case "schema":
            {
                var id = Str(msg as JsonObject, "id");
                if (!IsId(id)) return (false, "No database.", null);
                // The schema is always refetched here, bypassing the 10-minute cache. A failed
                // request may still return a stale cached copy.
                var s = await SchemaOf(id, fresh: true);
                return s == null ? (false, "Notion didn't send the database.", null)
                    : (true, "", new JsonObject { ["schema"] = s.DeepClone() });
            }
            case "open":
                return Open(Str(msg as JsonObject, "url"), msg?["app"]?.GetValue<bool>() == true);
            case "set":
                return await SetProp(msg);
            case "done":
                return await SetDone(msg);
            case "check":
                return await Check(msg);
            case "add":
                return await Add(msg);
            case "append":
                return await Append(msg);
            case "search":
                return await Search(Str(msg as JsonObject, "q"));
            case "resolve":
                return await Resolve(Str(msg as JsonObject, "database"));
            case "editblock":
                return await EditBlock(msg);
            case "delblock":
                return await DelBlock(Str(msg as JsonObject, "block"));
            case "newpage":
                return await NewPage(Str(msg as JsonObject, "parent"), Str(msg as JsonObject, "title"));
            case "trash":
                return await Trash(Str(msg as JsonObject, "page"));
            default:
                return (false, "Unknown request.", null);
        }
    }

    /// <summary>
    /// Turns a write's reply into the command result. Well-known statuses get fixed messages,
    /// anything else uses Notion's own message or the fallback. Success never carries a reply
    /// object here.
    /// </summary>
    static (bool, string, JsonObject?) Answer(JsonObject r, string fallback)
    {
        if (Ok(r)) return (true, "", null);
        var s = r["status"]?.GetValue<int>() ?? 0;
        var m = s switch
        {
            401 => "Notion signed SysaLor out. Connect again.",
            403 => "SysaLor can't change this. Allow editing for the Notion connection.",
            404 => "That isn't shared with SysaLor any more.",
            429 => "Notion asked to slow down. Try again in a moment.",
            0 => "Could not reach Notion.",
            _ => Msg(r) is { Length: > 0 } mm ? mm : fallback
        };
        return (false, m, null);
    }

    // The value Notion takes for a property of each type the widget can fill
    // in, or null for a type it leaves to the host app.
    static JsonObject? Payload(string type, JsonNode? value)
    {
        switch (type)
        {
            case "checkbox":
                // A value that isn't a JSON boolean is sent as false. For example, the string
                // "true" unticks the box.
                return new JsonObject { ["checkbox"] = value is JsonValue cv && cv.TryGetValue<bool>(out var cb) && cb };
            case "status":
                var st = value?.ToString();
                // An empty status is refused (null), because Notion's status cannot be cleared. An
                // empty select, in contrast, sends null and clears the choice.
                return st is { Length: > 0 } ? new JsonObject { ["status"] = new JsonObject { ["name"] = st } } : null;
            case "select":
                var se = value?.ToString();
                return new JsonObject { ["select"] = se is { Length: > 0 } ? new JsonObject { ["name"] = se } : null };
            case "date":
                var dt = value?.ToString();
                if (dt is null or "") return new JsonObject { ["date"] = null };  // clears the date
                // "today" is replaced by the local date. Any other text is passed through as the
                // start, so its format is left for Notion to check.
                return new JsonObject { ["date"] = new JsonObject { ["start"] = dt == "today" ? DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : dt } };
            case "title": case "rich_text":
                var t = value?.ToString() ?? "";
                return new JsonObject { [type] = Rich(t) };
            case "number":
                return new JsonObject { ["number"] = value is JsonValue nv && nv.TryGetValue<double>(out var nn) ? nn
                    : double.TryParse(value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var nd) ? nd : null };
            case "email": case "url": case "phone_number":
                var e = value?.ToString();
                return new JsonObject { [type] = e is { Length: > 0 } ? e : null };
            case "multi_select":
                // From an array, or a comma-separated list of names.
                var items = value is JsonArray arr ? arr.Select(x => x?.ToString() ?? "")
                    : (value?.ToString() ?? "").Split(',');
                // Names are trimmed, empties dropped, duplicates removed and at most 20 kept. For
                // example, "a, b,,a" becomes the options "a" and "b".
                return new JsonObject { ["multi_select"] = new JsonArray(items.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().Take(20).Select(x => (JsonNode?)new JsonObject { ["name"] = x }).ToArray()) };
            default:
                return null;
        }
    }

    async Task<(bool, string, JsonObject?)> SetProp(JsonNode? msg)
    {
        var page = Str(msg as JsonObject, "page");
        var prop = Str(msg as JsonObject, "prop");
        var db = Str(msg as JsonObject, "db");
        // Needs a page id and a column name. The database id is optional and is used only to look
        // up the column's type.
        if (!IsId(page) || prop.Length == 0) return (false, "Nothing to change.", null);
        // The database's schema gives the property its type by name, which is
        // what Notion wants; the widget's own cells are used when the database
        // is not otherwise known to this connection. An unknown name falls back
        // to the widget's type too, so a property the schema doesn't list still
        // goes through.
        var type = "";
        if (IsId(db) && await SchemaOf(db) is { } schema) type = Str(PropOf(schema, prop), "type");
        if (type.Length == 0) type = Str(msg as JsonObject, "ptype");
        // Types that Payload doesn't handle, such as people, relations or files, are refused
        // before any request is made.
        var val = Payload(type, msg?["value"]);
        if (val == null) return (false, "That property can't be changed from the widget.", null);
        var r = await Call("PATCH", "/pages/" + Uri.EscapeDataString(page),
            new JsonObject { ["properties"] = new JsonObject { [prop] = val } });
        // On success the reply is written into both database rows and open page cards, then a
        // refetch is scheduled so the lists reflect any re-sorting.
        if (Ok(r)) { Patch(page, r["body"] as JsonObject); PatchPage(page, r["body"] as JsonObject); Soon(); }
        return Answer(r, "Notion didn't take the change.");
    }

    // The same pages' own cells, from Notion's page response (the same shape Row
    // reads), so the open inspector shows what was just saved without a refetch.
    void PatchPage(string page, JsonObject? body)
    {
        // Only views with "props" and the same page id are touched; those are page cards fetched
        // with "full". All of their cells are rebuilt from the reply.
        if (body?["properties"] is not JsonObject gs) return;
        lock (_gate) { try
        {
            foreach (var v in _views.Values)
                if (v["props"] is JsonObject &&
                    SameId(Str(v, "id"), page))
                {
                    var nc = new JsonObject();
                    foreach (var (k, n) in gs)
                        if (n is JsonObject c) nc[k] = Prop(c);
                    v["props"] = nc; v["title"] = PageTitle(body);
                }
            _dirty = true;
        } finally { } }
    }

    static JsonArray Rich(string text)
    {
        // Text is cut to 2000 characters, and empty text gives an empty array, which clears the
        // field in Notion. For example, 2500 characters keep the first 2000.
        text = text.Length > 2000 ? text[..2000] : text;
        return text.Length == 0 ? new JsonArray()
            : new JsonArray(new JsonObject { ["type"] = "text", ["text"] = new JsonObject { ["content"] = text } });
    }

    async Task<(bool ok, string error, JsonObject? reply)> Search(string q)
    {
        // The query is trimmed and cut to 100 characters, and 30 results are returned, newest
        // edits first.
        q = q.Trim();
        if (q.Length > 100) q = q[..100];
        var r = await Call("POST", "/search", new JsonObject
        {
            ["query"] = q, ["page_size"] = 30,
            ["sort"] = new JsonObject { ["direction"] = "descending", ["timestamp"] = "last_edited_time" },
        });
        if (!Ok(r)) return Answer(r, "Notion didn't answer the search.");
        var list = new JsonArray();
        foreach (var o in (r["body"]?["results"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            if (o["archived"]?.GetValue<bool>() == true || o["in_trash"]?.GetValue<bool>() == true) continue;
            var kind = Str(o, "object");
            if (kind is "data_source" or "database")
                list.Add(new JsonObject { ["id"] = Str(o, "id"), ["kind"] = "db", ["title"] = Plain(o["title"]) is { Length: > 0 } t ? t : "Untitled database",
                    ["icon"] = Icon(o["icon"]), ["url"] = DbUrl(o), ["parent"] = "", ["parentTitle"] = "" });
            else if (kind == "page")
            {
                var par = Str(o["parent"] as JsonObject, "type");
                var row = par is "data_source_id" or "database_id";
                // The parent id is read from the key named by the parent's type. Its name comes
                // from the cached sources, so parents not seen yet show an empty title.
                var parent = par.Length > 0 ? Str(o["parent"] as JsonObject, par) : "";
                list.Add(new JsonObject { ["id"] = Str(o, "id"), ["kind"] = row ? "row" : "page", ["title"] = PageTitle(o),
                    ["icon"] = Icon(o["icon"]), ["url"] = Str(o, "url"),
                    ["parent"] = parent, ["parentTitle"] = SourceTitle(parent) });
            }
        }
        On();
        return (true, "", new JsonObject { ["results"] = list });
    }

    // The data source behind a database id, with its name.
    async Task<(bool ok, string error, JsonObject? reply)> Resolve(string database)
    {
        if (!IsId(database)) return (false, "No database.", null);
        // Already shared: answered from the cached schema, no request at all.
        lock (_gate) {  try
        {
            // Matching ignores dashes and case. The id returned is the cached data source key, not
            // the database id that was passed in.
            var hit = _schemas.Keys.FirstOrDefault(k => SameId(k, database));
            if (hit != null) return (true, "", new JsonObject { ["id"] = hit, ["title"] = Str(_schemas[hit].s, "title") });
        } finally { } }
        var r = await Call("GET", "/databases/" + Uri.EscapeDataString(database), null);
        if (!Ok(r)) return Answer(r, "Notion didn't send the database.");
        // Only the first data source of the database is used. A database with none is reported as
        // unusable.
        if (r["body"]?["data_sources"] is not JsonArray ds
            || ds.OfType<JsonObject>().FirstOrDefault() is not { } d)
            return (false, "This database has no data source the widget can show.", null);
        return (true, "", new JsonObject { ["id"] = Str(d, "id"), ["title"] = Str(d, "name") });
    }

    async Task<(bool ok, string error, JsonObject? reply)> EditBlock(JsonNode? msg)
    {
        var block = Str(msg as JsonObject, "block");
        var kind = Str(msg as JsonObject, "kind");
        var text = Str(msg as JsonObject, "text");
        if (!IsId(block) || !TextBlocks.Contains(kind)) return (false, "That block can't be edited from the widget.", null);
        var body = new JsonObject { ["rich_text"] = Rich(text) };
        // The checked state is sent only for to-dos and only when the widget passed a boolean.
        // Otherwise Notion keeps the current state.
        if (kind == "to_do" && msg?["checked"] is JsonValue cv && cv.TryGetValue<bool>(out var c)) body["checked"] = c;
        var r = await Call("PATCH", "/blocks/" + Uri.EscapeDataString(block), new JsonObject { [kind] = body });
        // On success the new text is written into every cached view holding that block, so each
        // open page updates on the next flush without a refetch.
        if (Ok(r)) lock (_gate) { try
        {
            foreach (var v in _views.Values)
                if (v["blocks"] is JsonArray blocks)
                    foreach (var b in blocks.OfType<JsonObject>())
                        if (SameId(Str(b, "id"), block)) b["text"] = text;
            _dirty = true;
        } finally { } }
        return Answer(r, "Notion didn't take the change.");
    }

    async Task<(bool ok, string error, JsonObject? reply)> DelBlock(string block)
    {
        if (!IsId(block)) return (false, "Nothing to remove.", null);
        var r = await Call("DELETE", "/blocks/" + Uri.EscapeDataString(block), null);
        if (Ok(r)) lock (_gate) { try
        {
            foreach (var v in _views.Values)
                if (v["blocks"] is JsonArray blocks)
                    for (var i = blocks.Count - 1; i >= 0; i--)
                        if (blocks[i] is JsonObject b && SameId(Str(b, "id"), block)) blocks.RemoveAt(i);
            _dirty = true;
        } finally { } }
        return Answer(r, "Notion didn't remove it.");
    }

    async Task<(bool ok, string error, JsonObject? reply)> NewPage(string parent, string title)
    {
        title = title.Trim();
        if (!IsId(parent)) return (false, "Pick where the page goes.", null);
        if (title.Length == 0) return (false, "Give the page a name.", null);
        // The new page is created under a page, never in a database, with the title as its only
        // property.
        var r = await Call("POST", "/pages", new JsonObject
        {
            ["parent"] = new JsonObject { ["type"] = "page_id", ["page_id"] = parent },
            ["properties"] = new JsonObject { ["title"] = new JsonObject { ["title"] = Rich(title) } },
        });
        // Soon is called with the parent's id, so views of the parent page and the due view
        // refetch shortly.
        if (Ok(r)) Soon(parent);
        var (ok, e, _) = Answer(r, "Notion didn't add the page.");
        return ok ? (true, "", new JsonObject { ["id"] = Str(r["body"] as JsonObject, "id"), ["url"] = Str(r["body"] as JsonObject, "url") }) : (false, e, null);
    }

    async Task<(bool ok, string error, JsonObject? reply)> Trash(string page)
    {
        if (!IsId(page)) return (false, "Nothing to remove.", null);
        // The page is moved to the trash rather than deleted outright. On success its row
        // disappears from every cached list.
        var r = await Call("PATCH", "/pages/" + Uri.EscapeDataString(page), new JsonObject { ["in_trash"] = true });
        if (Ok(r))
        {
            lock (_gate) { try
            {
                foreach (var v in _views.Values)
                    if (v["rows"] is JsonArray rows)
                        for (var i = rows.Count - 1; i >= 0; i--)
                            if (rows[i] is JsonObject row && SameId(Str(row, "id"), page)) rows.RemoveAt(i);
            } finally { } }
            Soon();
        }
        return Answer(r, "Notion didn't move it to the trash.");
    }

    async Task<(bool ok, string error, JsonObject? reply)> SetDone(JsonNode? msg)
    {
        var page = Str(msg as JsonObject, "page");
        var db = Str(msg as JsonObject, "db");
        // A missing "done" flag means ticking, so the message only needs to say when a row is
        // being reopened.
        var done = msg?["done"]?.GetValue<bool>() ?? true;
        if (!IsId(page) || !IsId(db)) return (false, "Nothing to change.", null);
        var schema = await SchemaOf(db);
        // Works only when the schema found a done column. For status columns, the tick is
        // translated into an option name below.
        if (schema?["done"] is not JsonObject d) return (false, "This database has no checkbox or status to tick.", null);
        var name = Str(d, "p");
        JsonObject val;
        if (Str(d, "type") == "checkbox")
            val = new JsonObject { ["checkbox"] = done };
        else
        {
            // A status takes an option name, so this goes by the database's
            // own groups: the first complete option when ticking, the first
            // to-do option when reopening, or the first option there is when
            // the database has no to-do group.
            var p = PropOf(schema, name);
            // The fallback to the first option applies only when reopening. Ticking with no
            // complete option gives null and is refused.
            var opt = done
                ? (p?["complete"] as JsonArray)?.FirstOrDefault()?.ToString()
                : (p?["todo"] as JsonArray)?.FirstOrDefault()?.ToString()
                 ?? (p?["options"] as JsonArray)?.OfType<JsonObject>().Select(o => Str(o, "name")).FirstOrDefault();
            if (string.IsNullOrEmpty(opt)) return (false, "The status has no option to switch to.", null);
            val = new JsonObject { ["status"] = new JsonObject { ["name"] = opt } };
        }
        var r = await Call("PATCH", "/pages/" + Uri.EscapeDataString(page),
            new JsonObject { ["properties"] = new JsonObject { [name] = val } });
        if (Ok(r)) { Patch(page, r["body"] as JsonObject); Soon(); }
        return Answer(r, "Notion didn't take the change.");
    }

    async Task<(bool ok, string error, JsonObject? reply)> Check(JsonNode? msg)
    {
        var block = Str(msg as JsonObject, "block");
        // Anything other than a boolean true unticks the to-do.
        var cbValue = msg?["checked"]?.GetValue<bool>() == true;
        if (!IsId(block)) return (false, "Nothing to tick.", null);
        var r = await Call("PATCH", "/blocks/" + Uri.EscapeDataString(block),
            new JsonObject { ["to_do"] = new JsonObject { ["checked"] = cbValue } });
        if (Ok(r)) lock (_gate) { try
        {
            foreach (var v in _views.Values)
                if (v["blocks"] is JsonArray blocks)
                    foreach (var b in blocks.OfType<JsonObject>())
                        if (SameId(Str(b, "id"), block)) b["checked"] = cbValue;
            _dirty = true;
        } finally { } }
        return Answer(r, "Notion didn't tick it.");
    }

    async Task<(bool ok, string error, JsonObject? reply)> Add(JsonNode? msg)
    {
        var db = Str(msg as JsonObject, "db");
        var title = Str(msg as JsonObject, "title").Trim();
        // Rows are created in a data source, so the id must be one. Titles are trimmed and cut to
        // 2000 characters.
        if (!IsId(db)) return (false, "Pick a database for new rows.", null);
        if (title.Length == 0) return (false, "Write something first.", null);
        if (title.Length > 2000) title = title[..2000];
        // Extra properties are taken by the names the schema uses; names it
        // doesn't list are skipped.
        var schema = await SchemaOf(db);
        if (schema == null) return (false, "This database isn't shared with SysaLor any more.", null);
        var tp = Str(schema, "titleProp");
        // The title column's name comes from the schema, since each database names it differently.
        if (tp.Length == 0) return (false, "This database has no title column.", null);
        var props = new JsonObject { [tp] = new JsonObject { ["title"] = Rich(title) } };
        if (msg?["props"] is JsonObject extra)
            foreach (var (k, n) in extra)
            {
                var c = PropOf(schema, k);
                if (c == null) continue;
                // Extra values use the schema's type for their name. Unsupported types, and values
                // Payload refuses such as an empty status, are skipped silently.
                var val = Payload(Str(c, "type"), n);
                if (val != null) props[k] = val;
            }
        var r = await Call("POST", "/pages", new JsonObject
        {
            ["parent"] = new JsonObject { ["type"] = "data_source_id", ["data_source_id"] = db },
            ["properties"] = props,
        });
        if (Ok(r)) Soon(db);
        var (ok, e, _) = Answer(r, "Notion didn't add it.");
        return ok ? (true, "", new JsonObject { ["url"] = Str(r["body"] as JsonObject, "url") }) : (false, e, null);
    }

    async Task<(bool ok, string error, JsonObject? reply)> Append(JsonNode? msg)
    {
        var page = Str(msg as JsonObject, "page");
        var text = Str(msg as JsonObject, "text").Trim();
        var kind = Str(msg as JsonObject, "kind");
        if (!IsId(page)) return (false, "Pick a page to add to.", null);
        if (text.Length == 0) return (false, "Write something first.", null);
        if (text.Length > 2000) text = text[..2000];
        // Unknown kinds fall back to a to-do. New to-dos start unticked.
        if (!TextBlocks.Contains(kind)) kind = "to_do";
        var body = new JsonObject { ["rich_text"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = new JsonObject { ["content"] = text } }) };
        if (kind == "to_do") body["checked"] = false;
        // Notion appends new children after the page's existing blocks, so the new line appears at
        // the end.
        var r = await Call("PATCH", "/blocks/" + Uri.EscapeDataString(page) + "/children",
            new JsonObject { ["children"] = new JsonArray(new JsonObject { ["object"] = "block", ["type"] = kind, [kind] = body }) });
        if (Ok(r)) Soon(page);
        return Answer(r, "Notion didn't add it.");
    }

    /// <summary>
    /// Schedules a refetch about two seconds from now instead of at once. With no id every want is
    /// affected; otherwise the wants for that id plus every due view. For example, a database want
    /// (45 s period) gets Fetched = now − 43 s. Sources become due in about four seconds.
    /// </summary>
    void Soon(string? id = null)
    {
        lock (_gate) { try
        {
            foreach (var w in _wants.Values)
                if (id == null || SameId(Str(w.Spec, "id"), id) || Str(w.Spec, "k") == "due") w.Fetched = DateTimeOffset.UtcNow - Every(w) + TimeSpan.FromSeconds(2);
            _sourcesAt = DateTimeOffset.UtcNow - SourcesEvery + TimeSpan.FromSeconds(4);
            // The poke keeps the loop from napping, so the due wants are noticed promptly.
            _poke = true;
        } finally { } }
    }

    // The write's reply is the page as Notion now stands, so the open view can
    // update on the next paint instead of waiting for a refetch.
    void Patch(string page, JsonObject? body)
    {
        if (body?["properties"] is not JsonObject) return;
        lock (_gate) { try
        {
            // Each matching row is rebuilt from Notion's reply with the schema of its view's
            // database, or of the row's own "db" in the due view. Rows whose schema is not cached
            // are left as they were.
            foreach (var v in _views.Values)
                if (v["rows"] is JsonArray rows)
                    for (var i = 0; i < rows.Count; i++)
                        if (rows[i] is JsonObject row && SameId(Str(row, "id"), page)
                            && _schemas.TryGetValue(Str(v, "id").Length > 0 ? Str(v, "id") : Str(row, "db"), out var e))
                        {
                            var fresh = Row(body, e.s);
                            // Fields that only the due view adds are kept from the old row. A due
                            // row therefore keeps its old date until the scheduled refetch.
                            foreach (var k in new[] { "db", "dbTitle", "date", "end" })
                                if (row[k] is { } x) fresh[k] = x.DeepClone();
                            rows[i] = fresh;
                        }
            _dirty = true;
        } finally { } }
    }

    static (bool, string, JsonObject?) Open(string url, bool app)
    {
        // Only https links on Notion's own hosts or on a notion.site subdomain are opened.
        // Everything else is refused before anything is started.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != "https"
            || u.Host is not ("www.notion.so" or "notion.so" or "app.notion.com" or "www.notion.com" or "notion.com")
               && !u.Host.EndsWith(".notion.site"))
            return (false, "That isn't a Notion link.", null);
        try
        {
            // With the desktop app installed, a notion:// address opens the
            // page in the app instead of the browser.
            var id = Regex.Match(u.AbsolutePath, "[0-9a-fA-F]{32}(?=$|[/?#])");
            var target = app && AppInstalled() && id.Success && !u.Host.EndsWith(".notion.site")
                ? "notion://www.notion.so/" + id.Value : u.ToString();
            // The target is handed to the shell, which opens it with the registered handler for
            // its scheme.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return (true, "", null);
        }
        catch (Exception e) { return (false, "Couldn't open it: " + e.Message, null); }
    }

    // Whether the Notion desktop app is registered to handle its protocol:
    // the check that decides between opening the app and the site.
    static bool? _app;
    public static bool AppInstalled()
    {
        // The registry is read once per process, and the answer, including "not installed", is
        // cached from then on.
        if (_app.HasValue) return _app.Value;
        try
        {
            using var k = Registry.ClassesRoot.OpenSubKey(@"notion\shell\open\command");
            return (_app = k != null).Value;
        }
        catch { return (_app = false).Value; }
    }

    // ---- output ------------------------------------------------------------

    public JsonObject Snapshot()
    {
        // Everything is deep-copied under the lock, so handlers of Send or Watch's reply never
        // share nodes with the cached state the loop edits.
        lock (_gate) { try
        {
            var s = new JsonObject();
            foreach (var (k, (v, _)) in _schemas) s[k] = v.DeepClone();
            var views = new JsonObject();
            foreach (var (k, v) in _views) views[k] = v.DeepClone();
            return new JsonObject
            {
                ["status"] = _status, ["message"] = _message,
                ["retryAt"] = _retryAt > DateTimeOffset.UtcNow ? _retryAt.ToString("o") : "",
                ["app"] = AppInstalled(),
                ["shared"] = _sourcesKnown ? _sources.Count : -1, ["sourcesAt"] = _sourcesKnown ? _sourcesAt.ToString("o") : "",
                ["sources"] = _sources.DeepClone(), ["recent"] = _recent.DeepClone(),
                ["schemas"] = s, ["views"] = views,
            };
        } finally { } }
    }

    /// <summary>
    /// Runs on the timer thread. The dirty flag is cleared before sending, so a change made while
    /// the snapshot is being built is sent on the next tick.
    /// </summary>
    void Flush()
    {
        bool go;
        lock (_gate) { go = _dirty; _dirty = false; }
        if (go) Send?.Invoke(new JsonObject { ["type"] = "NOTION", ["notion"] = Snapshot() });
    }

    /// <summary>
    /// Anything other than a JSON true under "ok", including a missing reply, counts as failure.
    /// </summary>
    static bool Ok(JsonObject? r) => r?["ok"]?.GetValue<bool>() == true;

    static string Msg(JsonObject? r) =>
        r?["body"]?["message"]?.ToString() ?? r?["message"]?.ToString() ?? "";

    /// <summary>
    /// Returns a string value as is. Any other JSON is returned as its text with quotes trimmed,
    /// and missing keys give "". For example, 12 gives "12", true gives "true", and an object gives
    /// its JSON text.
    /// </summary>
    static string Str(JsonObject? j, string key)
    {
        var v = j?[key];
        if (v == null) return "";
        return v is JsonValue jv && jv.TryGetValue<string>(out var t) ? t : v.ToJsonString().Trim('"');
    }

    /// <summary>
    /// Accepts a JSON number or a number in text, parsed in invariant form, and uses the default
    /// otherwise. For example, "30" gives 30 and "abc" gives the default.
    /// </summary>
    static double Num(JsonObject? j, string key, double dflt)
    {
        var v = j?[key];
        if (v is JsonValue jv && jv.TryGetValue<double>(out var d)) return d;
        return double.TryParse(v?.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : dflt;
    }

    static string Plain(JsonNode? rich)
    {
        if (rich is not JsonArray a) return "";
        // Rich text is joined from its plain_text parts without separators. Anything that isn't an
        // array gives "".
        return string.Concat(a.OfType<JsonObject>().Select(x => Str(x, "plain_text")));
    }

    static string PageTitle(JsonObject page)
    {
        // The first title-type property names the page. An empty or missing title shows as
        // "Untitled".
        if (page["properties"] is JsonObject props)
            foreach (var (_, node) in props)
                if (node is JsonObject p && Str(p, "type") == "title")
                {
                    var t = Plain(p["title"]);
                    return t is { Length: > 0 } ? t : "Untitled";
                }
        return "Untitled";
    }

    static string Icon(JsonNode? icon)
    {
        if (icon is not JsonObject o) return "";
        var type = Str(o, "type");
        if (type == "emoji") return Str(o, "emoji");
        // Only https icon URLs are passed on.
        var url = type switch { "external" => Str(o["external"] as JsonObject, "url"),
            "file" => Str(o["file"] as JsonObject, "url"), _ => "" };
        return url.StartsWith("https://") ? url : "";
    }

    static string DbUrl(JsonObject o)
    {
        // Notion's own URL is preferred. Without one, a link is built from the parent database id,
        // or failing that the item's own id, with dashes removed.
        var u = Str(o, "url");
        if (u.Length > 0) return u;
        var id = Str(o["parent"] as JsonObject, "database_id");
        if (id.Length == 0) id = Str(o, "id");
        return "https://www.notion.so/" + id.Replace("-", "");
    }

    /// <summary>
    /// Accepts 32 to 36 characters of hex digits and dashes, which covers both the bare 32-digit
    /// form and the dashed 36-character form of a Notion id.
    /// </summary>
    static bool IsId(string id) => id.Length is >= 32 and <= 36 && id.All(c => char.IsAsciiHexDigit(c) || c == '-');

    /// <summary>
    /// Compares ids without dashes and case, so the dashed and bare forms of the same id match.
    /// </summary>
    static bool SameId(string a, string b) => a.Replace("-", "").Equals(b.Replace("-", ""), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One view the widget keeps open. Spec is its request without the key, Sig that request's
    /// JSON, Asked the last Watch that named it, and Fetched the last fetch attempt, which the loop
    /// uses for scheduling.
    /// </summary>
    sealed class Want { public required string Key; public required JsonObject Spec; public DateTimeOffset Asked; public string Sig = ""; public DateTimeOffset Fetched = DateTimeOffset.MinValue; }
}
