using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolvaRo;

namespace SysaLor.App.Football;

// ──────────────────────────────────────────────────────────────────────────
//  Football module core: dispatches the UI's football requests (leagues,
//  matches, tables, teams, search) to the feed provider and stamps each
//  reply with the server time.
// ──────────────────────────────────────────────────────────────
public static class FbOps {
    /// <summary>
    /// Returns the string value, or the node's JSON text when it holds something else; null gives
    /// "".
    /// </summary>
    private static string Str(JsonNode? n)
    {
        try
        {
            return n?.GetValue<string>() ?? "";
        }
        catch
        {
            return n?.ToString() ?? "";
        }
    }
    /// <summary>
    /// Reads as double first, so a fractional value truncates toward zero (1.9 → 1), then as long,
    /// then as int (a score the feed built in memory); null or a non-numeric value gives 0.
    /// </summary>
    public static long Num(JsonNode? n)
    {
        try
        {
            return n == null ? 0 : (long)n.GetValue<double>();
        }
        catch
        {
            try
            {
                return n!.GetValue<long>();
            }
            catch
            {
                return n is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;
            }
        }
    }

    /// <summary>Run one football op and stamp the reply with the server
    /// time ("at").</summary>
    public static async Task<JsonObject> Run(IFootballProvider feed, FbCache c, string op, JsonObject msg)
    {
        JsonObject o;
        switch (op)
        {
            case "leagues":
                o = new JsonObject { ["leagues"] = await feed.Leagues(c) };
                break;
            case "matches":
            {
                var ids = (msg["leagues"] as JsonArray ?? new JsonArray()).Select(Str).Where(s => s != "").ToList();
                long from = Num(msg["from"]), to = Num(msg["to"]);
                // A missing or non-positive "from" means today: local midnight to 86,400,000 ms
                // (one day) later, replacing any "to" that was sent.
                if (from <= 0)
                {
                    from = new DateTimeOffset(DateTimeOffset.Now.Date).ToUnixTimeMilliseconds();
                    to = from + 86400000;
                }
                // Caps the window at 8 days (691,200,000 ms); a "to" earlier than "from" is passed
                // through unchanged.
                if (to - from > 8L * 86400000)
                    to = from + 8L * 86400000;    // bound an over-wide pull
                o = new JsonObject { ["matches"] = await feed.Matches(c, ids, from, to) };
                break;
            }

            case "table":
                o = new JsonObject { ["table"] = await feed.Table(c, Str(msg["league"])) };
                break;
            case "match":
                o = await feed.Match(c, Str(msg["league"]), Str(msg["id"]));
                break;
            case "team":
                o = await feed.Team(c, Str(msg["team"]));
                break;

            case "teams":
                o = new JsonObject { ["teams"] = await feed.Teams(c, Str(msg["league"])) };
                break;
            case "search":
            {
                var q = Str(msg["query"]).Trim();
                var leagues = new JsonArray();
                // An empty query matches no league, and at most 20 are returned. Each match is
                // cloned because a JsonNode can belong to only one parent.
                foreach (var l in (await feed.Leagues(c)).OfType<JsonObject>())
                    if (q.Length > 0
                        && leagues.Count < 20
                        && (Str(l["name"]).Contains(q, StringComparison.CurrentCultureIgnoreCase)
                            || Str(l["group"]).Contains(q, StringComparison.CurrentCultureIgnoreCase)))
                        leagues.Add(l.DeepClone());
                o = new JsonObject { ["teams"] = await feed.SearchTeams(c, q), ["leagues"] = leagues };
                break;
            }

            // An unknown op throws, so no reply gets stamped.
            default:
                throw new ArgumentException("Unknown football request.");
        }
        // Overwrites any "at" already present in a match or team object from the feed.
        o["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return o;
    }
}

/// <summary>Football bookmark lists and notification preferences,
/// bounded server-side.</summary>
public static class FbFollows
{
    // kind → (store field, server cap)
    private static readonly Dictionary<string, (string List, int Cap)> Lists =
        new()
        {
            ["team"] = ("teams", 40),
            ["match"] = ("matches", 60),
            ["league"] = ("leagues", 40),
        };

    private static string Str(JsonNode? n)
    {
        try
        {
            return n?.GetValue<string>() ?? "";
        }
        catch
        {
            return n?.ToString() ?? "";
        }
    }

    /// <summary>Keep only the fields the UI/notifier read, all short scalars.</summary>
    private static JsonObject Clean(JsonObject src)
    {
        // Only string fields of at most 300 characters are copied; other types are dropped.
        var dst = new JsonObject();
        foreach (var f in new[]
        {
            "id", "name", "short", "abbr", "logo", "color",
            "league", "leagueName", "lg", "lgName", "lgLogo", "group",
        })
            if (src[f] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length <= 300)
                dst[f] = s;
        if (src["t"] is JsonValue jt)
            dst["t"] = FbOps.Num(jt);
        // The recursion follows the input's nesting of "h" and "a" objects.
        foreach (var side in new[] { "h", "a" })
            if (src[side] is JsonObject so)
                dst[side] = Clean(so);    // a followed match carries its sides
        return dst;
    }

    /// <summary>Add/remove one bookmark; `msg.item` is the brief to keep.
    /// Bookmarked matches older than 14 days are dropped.</summary>
    public static string? Follow(JsonObject fb, JsonObject msg)
    {
        // Returns the message to show, or null on success.
        var kind = Str(msg["kind"]);
        if (!Lists.TryGetValue(kind, out var lm))
            return "Unknown bookmark.";
        var item = msg["item"] as JsonObject;
        var id = Str(item?["id"]);
        if (id == "" || id.Length > 60)
            return "Nothing to bookmark.";
        // A missing or non-bool "on" means add.
        var on = msg["on"] is JsonValue ov && ov.TryGetValue<bool>(out var ob) ? ob : true;
        var arr = fb[lm.List] as JsonArray ?? new JsonArray();
        fb[lm.List] = arr;
        // Any entry with the same id is removed first. Re-saving a bookmark therefore replaces its
        // brief, moves it to the end, and still fits when the list is at its cap.
        foreach (var x in arr.Where(x => Str(x?["id"]) == id).ToList())
            arr.Remove(x);
        if (kind == "match")
        {
            // Entries with no time (t ≤ 0) are never pruned.
            var cut = DateTimeOffset.UtcNow.AddDays(-14).ToUnixTimeMilliseconds();
            foreach (var x in arr.Where(x => FbOps.Num(x?["t"]) is var t && t > 0 && t < cut).ToList())
                arr.Remove(x);
        }
        if (!on)
            return null;
        // The cap is checked only after the old entry and expired matches are gone.
        if (arr.Count >= lm.Cap)
            return $"You can keep {lm.Cap} at most.";
        // item is non-null here, because a non-empty id could only come from it.
        arr.Add(Clean(item!));
        return null;
    }

    /// <summary>Save the per-kind notify flags (goals/kickoff/final/cards).</summary>
    public static void Prefs(JsonObject fb, JsonObject msg)
    {
        if (msg["notify"] is not JsonObject n)
            return;
        // Merges into the existing flags. Only the four known keys with boolean values are saved.
        var cur = fb["notify"] as JsonObject ?? new JsonObject();
        fb["notify"] = cur;
        foreach (var k in new[] { "goals", "kickoff", "final", "cards" })
            if (n[k] is JsonValue v && v.TryGetValue<bool>(out var b))
                cur[k] = b;
    }
}
