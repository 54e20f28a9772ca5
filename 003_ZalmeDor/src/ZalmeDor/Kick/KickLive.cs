// The live link between the widget and Kick.
//
// Kick's public API is read only while a widget holds a lease: the own channel
// (title, category, live or not, viewers) and the KICKs leaderboard. Chat,
// follows, subs and KICKs as they happen come from Kick's webhooks, which only
// reach a public address, so this reports them as unavailable.

using System.Text.Json.Nodes;

namespace ZalmeDor.Kick;

/// <summary>
/// KickLive keeps a cached picture of the signed-in user's own Kick channel and KICKs leaderboard.
/// A background loop refreshes it, and the loop runs only while Watch calls keep renewing a
/// 60-second lease. Every request goes through the injected Api delegate via Call, which records
/// 429 back-off, while Failed and Set fold connection-wide failures into one status string (off,
/// connecting, signedOut, limited, error, on). State shared by the loop, widget commands and the
/// flush timer sits behind _gate, and any change sets _dirty so the 250 ms Flush raises Send with a
/// fresh Snapshot at most once per tick. Command runs widget requests straight against the API and
/// sets _poke when the cached channel should be re-read at once; Reconnect must be called on an
/// account change so the old channel is dropped.
/// </summary>
public class KickLive
{
    /// <summary>
    /// Raised from Flush on the timer thread with an object of type "KICK" that carries a full
    /// Snapshot.
    /// </summary>
    public event Action<JsonObject>? Send;
    private readonly Action<string> _log;

    /// <summary>
    /// Until this is replaced, every call answers 401, so the connection reads as signed out.
    /// </summary>
    public Func<string, string, JsonNode?, Task<JsonObject>> Api =
        (_, _, _) => Task.FromResult(new JsonObject { ["ok"] = false, ["status"] = 401 });
    /// <summary>The raw access token, for a stream outside the connect API.</summary>
    public Func<Task<string?>> Token = () => Task.FromResult<string?>(null);
    /// <summary>
    /// Checked at the start of every loop round; while it is false the loop reports signedOut and
    /// asks again every 2 s.
    /// </summary>
    public Func<bool> SignedIn = () => false;

    /// <summary>
    /// Every log line gets a "Kick: " prefix so it can be told apart in a shared log.
    /// </summary>
    public KickLive(Action<string> log) => _log = m => log("Kick: " + m);

    // ---- lifecycle ---------------------------------------------------------

    public JsonObject Watch()
    {
        lock (_gate)
        {
            // Each Watch keeps the loop alive for 60 s.
            _lease = DateTimeOffset.UtcNow.AddSeconds(60);
            if (_status == "off") { _status = "connecting"; _dirty = true; }
            // The null check under the gate keeps a single loop: a Watch while the loop runs only
            // moves the lease forward.
            if (_loopCts == null)
            {
                _loopCts = new CancellationTokenSource();
                var ct = _loopCts.Token;
                Task.Run(() => Loop(ct));
            }
            // Created on the first Watch and kept after Stop; Flush sends nothing while _dirty
            // stays false.
            _flush ??= new Timer(_ => Flush(), null, 250, 250);
        }
        // Returns the cached state at once, so the caller has something to show before the first
        // poll finishes.
        return Snapshot();
    }

    /// <summary>
    /// The loop sees the cancellation at its next while check, because Nap swallows the cancelled
    /// delay.
    /// </summary>
    public void Stop() { lock (_gate) { _loopCts?.Cancel(); _loopCts = null; _status = "off"; } }

    public void Reconnect()
    {
        lock (_gate)
        {
            // Another account means another channel: nothing of the old one is kept.
            _channel = null; _kicks = null; _categories.Clear();
            // MinValue makes both poll intervals count as expired, and _poke makes the next round
            // poll straight away anyway.
            _channelAt = _kicksAt = DateTimeOffset.MinValue;
            _message = ""; _poke = true; _dirty = true;
            // A stopped connection stays "off"; only a running one shows "connecting" until the
            // new channel arrives.
            if (_status != "off") _status = "connecting";
        }
    }

    readonly object _gate = new();
    /// <summary>
    /// MinValue means no lease until the first Watch.
    /// </summary>
    DateTimeOffset _lease = DateTimeOffset.MinValue;
    CancellationTokenSource? _loopCts;
    string _status = "off", _message = "";
    /// <summary>
    /// _retryAt is the earliest time the loop may poll again after a 429; _channelAt and _kicksAt
    /// hold when the last poll of each kind began.
    /// </summary>
    DateTimeOffset _retryAt = DateTimeOffset.MinValue, _channelAt = DateTimeOffset.MinValue, _kicksAt = DateTimeOffset.MinValue;
    JsonObject? _channel, _kicks;
    /// <summary>
    /// Category id to name, filled by every Category call, so a category change can update the
    /// cached channel without another request.
    /// </summary>
    readonly Dictionary<int, string> _categories = new();
    /// <summary>
    /// _dirty means the snapshot changed since the last Flush; _poke makes the next round poll both
    /// channel and leaderboard regardless of their age.
    /// </summary>
    bool _dirty, _poke;
    Timer? _flush;

    static readonly TimeSpan ChannelEvery = TimeSpan.FromSeconds(30);
    static readonly TimeSpan KicksEvery = TimeSpan.FromMinutes(5);

    bool Leased => DateTimeOffset.UtcNow < _lease;

    // ---- the loop ----------------------------------------------------------

    async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            lock (_gate)
            {
                // An expired lease ends the loop, and clearing _loopCts under the same lock lets
                // the next Watch start a new one.
                if (!Leased)
                {
                    _loopCts?.Cancel(); _loopCts = null;
                    _status = "off"; _dirty = true;
                    break;
                }
            }
            try
            {
                if (!SignedIn()) { Set("signedOut", ""); await Nap(ct, 2000); continue; }
                var now = DateTimeOffset.UtcNow;
                // During back-off the loop only wakes each second to check the time; a refresh
                // command clears _retryAt and ends the wait early.
                if (now < _retryAt) { await Nap(ct, 1000); continue; }
                bool poke;
                // Read-and-clear under the lock, so a poke set while this round polls is kept for
                // the next round.
                lock (_gate) { poke = _poke; _poke = false; }
                // With the 30 s interval and the 1 s nap, the channel is read about every 31 s
                // when nothing pokes.
                if (poke || now - _channelAt > ChannelEvery) await PollChannel();
                // The leaderboard waits for a channel, and otherwise is read every 5 minutes.
                if ((poke || now - _kicksAt > KicksEvery) && _channel != null) await PollKicks();
                await Nap(ct, 1000);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { _log("loop: " + e.Message); await Nap(ct, 2000); }
        }
    }

    /// <summary>
    /// The swallowed cancellation returns normally, so a cancelled loop leaves through its while
    /// condition.
    /// </summary>
    static async Task Nap(CancellationToken ct, int ms) { try { await Task.Delay(ms, ct); } catch { } }

    void Set(string status, string message)
    {
        lock (_gate)
        {
            // Unchanged status and message leave _dirty alone, so a repeated failure does not
            // resend the same state.
            if (_status == status && _message == message) return;
            _status = status; _message = message; _dirty = true;
        }
    }

    void On()
    {
        lock (_gate)
        {
            // A success during an open back-off window does not clear "limited" early.
            if (_status == "limited" && DateTimeOffset.UtcNow < _retryAt) return;
            if (_status != "on" || _message.Length > 0) { _status = "on"; _message = ""; _dirty = true; }
        }
    }

    async Task<JsonObject> Call(string method, string target, JsonNode? body)
    {
        var r = await Api(method, target, body);
        if ((r["status"]?.GetValue<int>() ?? 0) == 429)
        {
            // Retry-After in seconds, clamped to 2..600: "1" gives 2, "900" gives 600, and a
            // missing or non-numeric header gives 30.
            var after = int.TryParse(r["headers"]?["retry-after"]?.GetValue<string>(), out var s) ? Math.Clamp(s, 2, 600) : 30;
            lock (_gate) { _retryAt = DateTimeOffset.UtcNow.AddSeconds(after); _status = "limited"; _message = "Kick asked to slow down."; _dirty = true; }
        }
        return r;
    }

    // The failures that concern the whole connection; true ends the round.
    bool Failed(JsonObject r, string what)
    {
        var s = r["status"]?.GetValue<int>() ?? 0;
        // Call has already set "limited"; returning true ends the round without overwriting it.
        if (s == 429) return true;
        if (s == 401) { Set("signedOut", Msg(r)); return true; }
        if (s == 0) { Set("error", "Could not reach Kick."); return true; }
        if (s >= 500) { Set("error", $"Kick answered {s}."); return true; }
        // Other statuses, such as 403 or 404, are only logged, and the caller decides what to
        // show.
        _log($"{what}: {s} {Msg(r)}");
        return false;
    }

    // ---- polling -----------------------------------------------------------

    async Task PollChannel()
    {
        // Stamped before the request, so a failing poll also waits the full interval instead of
        // retrying every second.
        lock (_gate) _channelAt = DateTimeOffset.UtcNow;
        // Without a query this is the signed-in user's own channel.
        var r = await Call("GET", "/channels", null);
        // A failure that is not connection-wide still marks the status as error.
        if (!Ok(r)) { if (!Failed(r, "channel")) Set("error", "Kick didn't send your channel."); return; }
        if ((r["body"]?["data"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault() is not { } c)
        { Set("error", "Kick didn't send your channel."); return; }
        var id = Str(c, "broadcaster_user_id");
        var stream = c["stream"] as JsonObject;
        // A missing or null is_live counts as not live.
        var live = stream?["is_live"]?.GetValue<bool>() == true;
        var ch = new JsonObject
        {
            ["id"] = id,
            ["slug"] = Str(c, "slug"),
            ["url"] = Str(c, "slug") is { Length: > 0 } slug ? "https://kick.com/" + slug : "",
            ["title"] = Str(c, "stream_title"),
            ["description"] = Str(c, "channel_description"),
            ["banner"] = Https(Str(c, "banner_picture")),
            ["category"] = Category(c["category"] as JsonObject),
            ["live"] = live,
            ["viewers"] = live ? Int(stream, "viewer_count") : 0,
            ["startedAt"] = live ? Str(stream, "start_time") : "",
            ["thumbnail"] = live ? Https(Str(stream, "thumbnail")) : "",
        };
        if (live && id.Length > 0)
        {
            // The livestream carries the current count and start; a failure keeps the channel's.
            var l = await Call("GET", "/livestreams?broadcaster_user_id=" + Uri.EscapeDataString(id), null);
            if (Ok(l) && (l["body"]?["data"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault() is { } s)
            {
                ch["viewers"] = Int(s, "viewer_count");
                if (Str(s, "started_at") is { Length: > 0 } at) ch["startedAt"] = at;
                if (Https(Str(s, "thumbnail")) is { Length: > 0 } th) ch["thumbnail"] = th;
            }
            else if (!Ok(l) && Failed(l, "livestream")) return;
        }
        // Round-trip ISO 8601 time of this read.
        ch["at"] = DateTimeOffset.UtcNow.ToString("o");
        lock (_gate) { _channel = ch; _dirty = true; }
        // Storing a channel is what marks the connection as on, unless a back-off window is still
        // open.
        On();
    }

    async Task PollKicks()
    {
        // Stamped first, so a failed read also waits the full 5 minutes.
        lock (_gate) _kicksAt = DateTimeOffset.UtcNow;
        var r = await Call("GET", "/kicks/leaderboard?top=10", null);
        if (!Ok(r))
        {
            // A sign-in from before kicks:read was asked for can't read it; the rest still works.
            if (!Failed(r, "leaderboard")) lock (_gate) { _kicks = null; _dirty = true; }
            return;
        }
        var d = r["body"]?["data"] as JsonObject;
        // Copies rank, name, id and amount of each entry; a missing list gives an empty board.
        JsonArray Board(string k) => new((d?[k] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(x => (JsonNode?)new JsonObject
        {
            ["rank"] = Int(x, "rank"), ["user"] = Str(x, "username"), ["userId"] = Str(x, "user_id"), ["amount"] = Int(x, "gifted_amount"),
        }).ToArray());
        lock (_gate) { _kicks = new JsonObject { ["lifetime"] = Board("lifetime"), ["month"] = Board("month"), ["week"] = Board("week") }; _dirty = true; }
    }

    JsonObject? Category(JsonObject? c)
    {
        // No name means no category, and nothing is cached.
        if (c is null || Str(c, "name").Length == 0) return null;
        // A missing id becomes 0.
        var id = Int(c, "id");
        lock (_gate) _categories[id] = Str(c, "name");
        return new JsonObject { ["id"] = id, ["name"] = Str(c, "name"), ["thumbnail"] = Https(Str(c, "thumbnail")) };
    }

    // ---- from the widget ---------------------------------------------------

    public async Task<(bool Ok, string Error, JsonObject? Data)> Command(string what, JsonNode? msg)
    {
        // Only refresh works while signed out, since it only touches local state.
        if (what != "refresh" && !SignedIn()) return (false, "Connect Kick first.", null);
        switch (what)
        {
            case "refresh":
                // Clearing _retryAt lets the loop poll on its next wake even after a 429.
                lock (_gate) { _poke = true; _retryAt = DateTimeOffset.MinValue; }
                return (true, "", null);
            case "categories":
                return await Categories(Str(msg as JsonObject, "q").Trim());
            case "title":
            {
                var title = Str(msg as JsonObject, "title").Trim();
                if (title.Length == 0) return (false, "Write a title first.", null);
                // Cut to 140 UTF-16 characters before sending.
                if (title.Length > 140) title = title[..140];
                var r = await Call("PATCH", "/channels", new JsonObject { ["stream_title"] = title });
                // The cached title is only changed after Kick accepted it.
                if (Ok(r)) lock (_gate) { if (_channel != null) { _channel["title"] = title; _dirty = true; } }
                return Answer(r, "Kick didn't take the title.");
            }
            case "category":
            {
                var id = Int(msg as JsonObject, "id");
                if (id <= 0) return (false, "Pick a category.", null);
                var r = await Call("PATCH", "/channels", new JsonObject { ["category_id"] = id });
                if (Ok(r)) lock (_gate)
                {
                    if (_channel != null)
                    {
                        // The name comes from the category cache, or null if this id was never
                        // seen; the thumbnail stays empty until the poked poll fills it.
                        _channel["category"] = _categories.TryGetValue(id, out var name) ? new JsonObject { ["id"] = id, ["name"] = name, ["thumbnail"] = "" } : null;
                        _dirty = true;
                    }
                    _poke = true;
                }
                return Answer(r, "Kick didn't take the category.");
            }
            case "say":
            {
                var text = Str(msg as JsonObject, "text").Trim();
                if (text.Length == 0) return (false, "Write something first.", null);
                if (text.Length > 500) text = text[..500];
                // May poll the channel once if no channel is cached yet.
                if (await Broadcaster() is not { } me) return (false, "Kick didn't send your channel.", null);
                var body = new JsonObject { ["broadcaster_user_id"] = me, ["content"] = text, ["type"] = "user" };
                if (Str(msg as JsonObject, "reply") is { Length: > 0 } reply) body["reply_to_message_id"] = reply;
                var r = await Call("POST", "/chat", body);
                var (ok, e, _) = Answer(r, "Kick didn't send the message.");
                // An accepted request whose is_sent is false still counts as a failure.
                if (ok && r["body"]?["data"]?["is_sent"]?.GetValue<bool>() == false) return (false, "Kick didn't send the message.", null);
                return ok ? (true, "", new JsonObject { ["messageId"] = Str(r["body"]?["data"] as JsonObject, "message_id") }) : (false, e, null);
            }
            case "delete":
            {
                var id = Str(msg as JsonObject, "id");
                if (id.Length == 0) return (false, "Nothing to delete.", null);
                var r = await Call("DELETE", "/chat/" + Uri.EscapeDataString(id), null);
                return Answer(r, "Kick didn't delete the message.");
            }
            case "ban":
            {
                var user = Int(msg as JsonObject, "user");
                if (user <= 0) return (false, "Pick someone in chat.", null);
                if (await Broadcaster() is not { } me) return (false, "Kick didn't send your channel.", null);
                var body = new JsonObject { ["broadcaster_user_id"] = me, ["user_id"] = user };
                // A duration in minutes makes it a timeout; without one the ban stands.
                var minutes = Int(msg as JsonObject, "duration");
                // Timeouts are clamped to 1..10080 minutes, so 20000 becomes 10080.
                if (minutes > 0) body["duration"] = Math.Clamp(minutes, 1, 10080);
                // The reason is cut to 100 characters.
                if (Str(msg as JsonObject, "reason").Trim() is { Length: > 0 } why) body["reason"] = why.Length > 100 ? why[..100] : why;
                var r = await Call("POST", "/moderation/bans", body);
                return Answer(r, "Kick didn't take the ban.");
            }
            case "reset":
            {
                // Lifts a ban or a timeout.
                var user = Int(msg as JsonObject, "user");
                if (user <= 0) return (false, "Pick someone in chat.", null);
                if (await Broadcaster() is not { } me) return (false, "Kick didn't send your channel.", null);
                var r = await Call("DELETE", "/moderation/bans", new JsonObject { ["broadcaster_user_id"] = me, ["user_id"] = user });
                return Answer(r, "Kick didn't lift the ban.");
            }
            default:
                return (false, "Unknown request.", null);
        }
    }

    async Task<(bool Ok, string Error, JsonObject? Data)> Categories(string q)
    {
        // The query is cut to 100 characters; an empty one lists categories without a name filter.
        if (q.Length > 100) q = q[..100];
        // The v2 list searches by name; it sits beside the v1 base, so it goes by its full address.
        var r = await Call("GET", "https://api.kick.com/public/v2/categories?limit=25" + (q.Length > 0 ? "&name=" + Uri.EscapeDataString(q) : ""), null);
        if (!Ok(r)) return Answer(r, "Kick didn't send the categories.");
        var list = new JsonArray();
        // Each listed category is also added to the id-to-name cache.
        foreach (var c in (r["body"]?["data"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            if (Category(c) is { } cat) list.Add(cat);
        // A successful search also counts as a working connection.
        On();
        return (true, "", new JsonObject { ["categories"] = list });
    }

    async Task<int?> Broadcaster()
    {
        // Uses the cached channel id first; otherwise one channel poll, then null if there is
        // still no numeric id.
        lock (_gate) if (_channel != null && int.TryParse(Str(_channel, "id"), out var id)) return id;
        await PollChannel();
        lock (_gate) return _channel != null && int.TryParse(Str(_channel, "id"), out var id) ? id : null;
    }

    static (bool, string, JsonObject?) Answer(JsonObject r, string fallback)
    {
        if (Ok(r)) return (true, "", null);
        var s = r["status"]?.GetValue<int>() ?? 0;
        // Known statuses get fixed wording; other statuses use Kick's own message, or the fallback
        // when there is none.
        var m = s switch
        {
            401 => "Kick signed you out. Connect again.",
            403 => "Kick didn't allow that. Connect again to allow it.",
            404 => "Kick doesn't know that any more.",
            429 => "Kick asked to slow down. Try again in a moment.",
            0 => "Could not reach Kick.",
            _ => Msg(r) is { Length: > 0 } mm ? mm : fallback,
        };
        return (false, m, null);
    }

    // ---- output ------------------------------------------------------------

    public JsonObject Snapshot()
    {
        lock (_gate)
        {
            // A JsonNode can have only one parent, so the cached channel and board are cloned;
            // callers also cannot change the cache through them.
            return new JsonObject
            {
                ["status"] = _status, ["message"] = _message,
                ["retryAt"] = _retryAt > DateTimeOffset.UtcNow ? _retryAt.ToString("o") : "",
                ["channel"] = _channel?.DeepClone(),
                ["kicks"] = _kicks?.DeepClone(),
                ["events"] = "unavailable",
            };
        }
    }

    void Flush()
    {
        bool go;
        // Read-and-clear under the lock, so a change made during the send is flushed on the next
        // tick.
        lock (_gate) { go = _dirty; _dirty = false; }
        if (go) Send?.Invoke(new JsonObject { ["type"] = "KICK", ["kick"] = Snapshot() });
    }

    /// <summary>
    /// Only an explicit ok of true counts; a missing field is a failure.
    /// </summary>
    static bool Ok(JsonObject? r) => r?["ok"]?.GetValue<bool>() == true;

    /// <summary>
    /// Prefers the body's message, then the top-level one, else empty.
    /// </summary>
    static string Msg(JsonObject? r) =>
        r?["body"]?["message"]?.ToString() ?? r?["message"]?.ToString() ?? "";

    /// <summary>
    /// Any URL that is not https becomes empty.
    /// </summary>
    static string Https(string url) => url.StartsWith("https://") ? url : "";

    static string Str(JsonObject? j, string key)
    {
        var v = j?[key];
        if (v == null) return "";
        // String values are returned as they are; numbers and booleans become their JSON text, so
        // 123 becomes "123".
        return v is JsonValue jv && jv.TryGetValue<string>(out var t) ? t : v.ToJsonString().Trim('"');
    }

    static int Int(JsonObject? j, string key)
    {
        var v = j?[key];
        if (v is JsonValue jv && jv.TryGetValue<int>(out var i)) return i;
        // Takes an int or a numeric string, so "42" gives 42; anything else, including missing,
        // gives 0.
        return int.TryParse(v?.ToString(), out var n) ? n : 0;
    }
}
