using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SysaLor.App.Football;

/// <summary>ESPN's public soccer surface, wrapped.</summary>
public sealed class FeedProvider : IFootballProvider
{
    private const string Site = "https://site.api.espn.com/apis/site/v2/sports/soccer/";
    private const string Web = "https://site.web.api.espn.com/apis/";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Every "kind/id" that <see cref="Pic"/> has handed out.</summary>
    private static readonly ConcurrentDictionary<string, byte> Known = new();

    // Slug/short-ref prefix → group/confederation label. ESPN gives the 3-letter continental code as the
    // slug prefix on international comps, so this is derivable; genuinely unmapped prefixes fall through
    // to the uppercased prefix rather than a wrong name.
    private static readonly Dictionary<string, string> Groups = new(StringComparer.OrdinalIgnoreCase)
    {
        ["fifa"] = "International", ["uefa"] = "Europe", ["conmebol"] = "South America",
        ["concacaf"] = "North & Central America", ["caf"] = "Africa", ["afc"] = "Asia", ["aff"] = "Asia",
        ["ofc"] = "Oceania", ["global"] = "International", ["club"] = "Friendlies", ["friendly"] = "Friendlies",
        ["nonfifa"] = "International", ["campeones"] = "North & Central America",
        ["eng"] = "England", ["esp"] = "Spain", ["ita"] = "Italy", ["ger"] = "Germany", ["fra"] = "France",
        ["ned"] = "Netherlands", ["por"] = "Portugal", ["sco"] = "Scotland", ["bel"] = "Belgium",
        ["tur"] = "Türkiye", ["gre"] = "Greece", ["aut"] = "Austria", ["sui"] = "Switzerland",
        ["den"] = "Denmark", ["swe"] = "Sweden", ["nor"] = "Norway", ["rus"] = "Russia", ["ukr"] = "Ukraine",
        ["usa"] = "United States", ["can"] = "Canada", ["mex"] = "Mexico", ["bra"] = "Brazil", ["arg"] = "Argentina",
        ["chi"] = "Chile", ["uru"] = "Uruguay", ["col"] = "Colombia", ["per"] = "Peru", ["par"] = "Paraguay",
        ["ecu"] = "Ecuador", ["ven"] = "Venezuela", ["bol"] = "Bolivia", ["hon"] = "Honduras", ["crc"] = "Costa Rica",
        ["gua"] = "Guatemala", ["slv"] = "El Salvador", ["ksa"] = "Saudi Arabia", ["jpn"] = "Japan", ["chn"] = "China",
        ["aus"] = "Australia", ["ind"] = "India", ["rsa"] = "South Africa", ["irl"] = "Ireland", ["wal"] = "Wales",
        ["nir"] = "Northern Ireland", ["kor"] = "South Korea", ["uae"] = "UAE", ["qat"] = "Qatar",
    };
    // Filled from the dropdown so an event's numeric league id can be resolved to the league that carries it.
    private readonly ConcurrentDictionary<string, JsonObject> _byNum = new();   // numeric league id → {id,name,…}
    private readonly ConcurrentDictionary<string, JsonObject> _bySlug = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>"https://a.espncdn.com/i/teamlogos/soccer/500/359.png" → "/m/football/art/t/359".
    /// Any other https href is handed through as it is; everything else yields "" (the page draws its placeholder).</summary>
    public static string Pic(string href)
    {
        if (string.IsNullOrEmpty(href)) return "";
        foreach (var (kind, at) in new[] { ("t", "/teamlogos/soccer/"), ("l", "/leaguelogos/soccer/") })
        {
            var i = href.IndexOf(at, StringComparison.Ordinal);
            if (i < 0) continue;
            var rest = href[(i + at.Length)..];             // "500/359.png" or "500-dark/359.png"
            var slash = rest.IndexOf('/');
            // A dark size folder skips this kind. If nothing matches, the href can still pass
            // through below as a plain https link.
            if (slash < 0 || rest[..slash].Contains("dark")) continue;  // dark variants are skipped
            var f = rest[(slash + 1)..];
            var dot = f.IndexOf('.');
            var id = dot < 0 ? f : f[..dot];
            // The same shape PicSource accepts (1–12 ASCII letters or digits), so every id
            // recorded in Known can be turned into a source URL.
            if (id is { Length: > 0 and <= 12 } && id.All(char.IsAsciiLetterOrDigit))
            { Known[kind + "/" + id] = 0; return "/m/football/art/" + kind + "/" + id; }
        }
        // Any other https href is handed through so a crest the layout
        // hasn't been taught about still renders rather than blanking.
        return href.StartsWith("https://", StringComparison.Ordinal) ? href : "";
    }

    /// <summary>Has <see cref="Pic"/> ever vouched for this id?</summary>
    public static bool IsKnown(string kind, string id) => Known.ContainsKey(kind + "/" + id);

    /// <summary>The upstream logo URL for a validated kind and id; null for anything else.</summary>
    public static string? PicSource(string kind, string id)
    {
        // Only kinds "t" and "l" with ids of that shape produce a URL. Anything else gives null.
        if ((kind is not ("t" or "l")) || id.Length is 0 or > 12 || !id.All(char.IsAsciiLetterOrDigit)) return null;
        var p = kind == "t" ? "teamlogos" : "leaguelogos";
        return $"https://a.espncdn.com/combiner/i?img=/i/{p}/soccer/500/{id}.png&h=128&w=128";
    }

    // ———— /football/leagues ————
    public async Task<JsonArray> Leagues(FbCache c)
    {
        // The league list changes rarely, hence the 3-day lifetime.
        var d = await c.Get(Web + "site/v2/leagues/dropdown?lang=en&region=us&calendartype=whitelist&limit=500&sport=soccer",
            _ => TimeSpan.FromDays(3));
        var arr = new JsonArray();
        foreach (var l in (d?["leagues"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var slug = S(l["slug"]);
            if (slug == "") continue;
            var num = S(l["id"]);
            // The part before the first dot is the Groups key. An unmapped stem is shown
            // uppercased.
            var stem = slug.Split('.')[0];  // "eng" from "eng.1"
            var o = new JsonObject { ["id"] = slug, ["name"] = S(l["name"]), ["short"] = S(l["shortName"]) is { Length: > 0 } sn ? sn : S(l["abbreviation"]),
                ["group"] = Groups.TryGetValue(stem, out var g) ? g : stem.ToUpperInvariant(),
                ["logo"] = Pic(FirstLogo(l["logos"])),
                ["table"] = l["hasStandings"]?.GetValue<bool>() == true };
            // Both maps are overwritten on every load, so the last entry with a given id or slug
            // wins.
            _byNum[num] = o; _bySlug[slug] = o;
            arr.Add(o);
        }
        return arr;
    }

    /// <summary>Numeric league id → league, loading the dropdown first if it hasn't been read yet.</summary>
    private async Task<JsonObject?> LeagueOf(FbCache c, string num)
    {
        // The dropdown is loaded lazily, once the map is empty. A feed outage leaves it empty, so
        // the result is null and the next call tries again.
        if (_byNum.IsEmpty) try { await Leagues(c); } catch (FbDown) { }
        return _byNum.TryGetValue(num, out var o) ? o : null;
    }

    // ———— /football/scores ————
    /// <summary>US Eastern (Windows or IANA id; UTC when neither is available).</summary>
    private static readonly TimeZoneInfo Eastern = FindEastern();
    private static TimeZoneInfo FindEastern()
    {
        // The Windows id is tried first, then the IANA id, then UTC.
        try { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
        catch { try { return TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); } catch { return TimeZoneInfo.Utc; } }
    }

    public async Task<JsonArray> Matches(FbCache c, IReadOnlyList<string> leagues, long from, long to)
    {
        // An empty or reversed window becomes one day (86400000 ms) starting at from.
        if (to <= from) to = from + 86400000;
        // Cover every Eastern day the window touches (capped at 9), then cut to [from, to) in ms.
        var days = new List<string>();
        // The end uses to - 1 because the window is half-open, so a window ending exactly at
        // Eastern midnight does not pull in the next day's board.
        var d0 = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(from), Eastern).Date;
        var d1 = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(to - 1), Eastern).Date;
        // Days are Eastern calendar dates in yyyyMMdd form, at most 9. For example, from = 00:00
        // Eastern and to = from + 86400000 gives exactly one date.
        for (var x = d0; x <= d1 && days.Count < 9; x = x.AddDays(1)) days.Add(x.ToString("yyyyMMdd", Inv));
        // "all" answers in one call and tags every event with its own league. Named slugs are validated
        // against ESPN's slug grammar first; junk is dropped, not guessed.
        var slugs = leagues.Count == 0 || leagues.Any(l => l == "all")
            ? new List<string> { "all" }
            : leagues.Where(ValidSlug).Distinct(StringComparer.OrdinalIgnoreCase).Take(40).ToList();
        // One request per (slug, day), all started before any is awaited so they run concurrently.
        // Each gets its own TTL from DayTtl for that day.
        var reqs = new List<Task<JsonNode?>>();
        foreach (var slug in slugs) foreach (var day in days)
            reqs.Add(c.Get($"{Site}{slug}/scoreboard?dates={day}&limit={(slug == "all" ? 1000 : 300)}",
                j => DayTtl(j, day)));
        var results = await Task.WhenAll(reqs);

        var seen = new HashSet<string>();
        var matches = new List<JsonObject>();
        foreach (var sb in results)
        {
            if (sb == null) continue;
            var lg = sb["leagues"] is JsonArray { Count: 1 } la ? la[0] as JsonObject : null;
            foreach (var ev in (sb["events"] as JsonArray)?.OfType<JsonObject>() ?? [])
            {
                var m = await FromEvent(c, ev, lg);
                // The same event can sit on two day boards or two league boards, so ids are
                // deduplicated first. Then only kick-offs inside [from, to) are kept. An event
                // whose date failed to parse has t = 0 and is dropped unless from <= 0.
                if (m != null && seen.Add(S(m["id"])) && m["t"]!.GetValue<long>() is var tt && tt >= from && tt < to)
                    matches.Add(m);
            }
        }
        var arr = new JsonArray();
        foreach (var m in matches.OrderBy(mt => mt["t"]!.GetValue<long>()).ThenBy(mt => S(mt["lgName"]))) arr.Add(m);
        return arr;
    }

    /// <summary>Cache lifetime for one (league, day) scoreboard: 20s while a match is live or close to
    /// kickoff, 5 minutes while fixtures are still to come, 6 hours for days more than a day past,
    /// 15 minutes otherwise.</summary>
    private static TimeSpan DayTtl(JsonNode? j, string day)
    {
        var live = false; var soon = false; var upcoming = false;
        var now = DateTimeOffset.UtcNow;
        foreach (var ev in (j?["events"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            // The state is read from the event status, falling back to the first competition's
            // status.
            var st = S(ev["status"]?["type"]?["state"] ?? ev["competitions"]?[0]?["status"]?["type"]?["state"]);
            if (st == "in") live = true;
            else if (st == "pre" && DateTimeOffset.TryParse(S(ev["date"]), Inv, DateTimeStyles.AssumeUniversal, out var when))
            { upcoming = true;
                // "Soon" means kick-off is less than 20 minutes away, or it was due up to 3 hours
                // ago and the state still reads "pre".
                if (when - now < TimeSpan.FromMinutes(20) && now - when < TimeSpan.FromHours(3)) soon = true; }
        }
        if (live || soon) return TimeSpan.FromSeconds(20);
        if (upcoming) return TimeSpan.FromMinutes(5);
        // A day entirely behind us will not change any more.
        if (DateTime.ParseExact(day, "yyyyMMdd", Inv) < DateTime.UtcNow.Date.AddDays(-1))
            return TimeSpan.FromHours(6);
        return TimeSpan.FromMinutes(15);
    }

    /// <summary>One ESPN event → the board's match shape. <paramref name="lg"/> is the wrapping league
    /// object from a day scoreboard, or null (the league is then resolved via the id maps).</summary>
    private async Task<JsonObject?> FromEvent(FbCache c, JsonObject e, JsonObject? lg)
    {
        // An event with no competition cannot become a row. Callers skip the null.
        if (e["competitions"] is not JsonArray { Count: > 0 } c0 || c0[0] is not JsonObject comp) return null;
        var slug = S(lg?["slug"]); var name = S(lg?["name"]); var logo = Pic(FirstLogo(lg?["logos"]));
        if (slug == "") if (e["league"] is JsonObject liv) { slug = S(liv["slug"]); name = S(liv["name"]); }
        if (slug == "" || name == "" || logo == "")
        {
            // ESPN's event "uid" carries ~l:<numeric league id>~ — map that to the league.
            var uid = S(e["uid"]);
            var i = uid.IndexOf("~l:", StringComparison.Ordinal);
            // Example: a uid of "s:1~l:23~e:456" yields "23". Without "~l:", the wrapping league's
            // own id is used.
            var num = i < 0 ? S(lg?["id"]) : uid[(i + 3)..].Split('~')[0];
            if (num == "") if (e["league"] is JsonObject lv) num = S(lv["id"]); // some payloads DO carry one
            // LeagueOf may trigger a dropdown load. The slug branch below also runs when the
            // numeric id is unknown.
            if (num != "" && await LeagueOf(c, num) is JsonObject rev)
            {
                if (slug == "") slug = S(rev["id"]);
                if (name == "") name = S(rev["name"]);
                if (logo == "") logo = S(rev["logo"]);
            }
            else if (slug != "" && _bySlug.TryGetValue(slug, out var same))   // a known slug: inherit its league's name and logo
            {
                if (name == "") name = S(same["name"]);
                if (logo == "") logo = S(same["logo"]);
            }
        }
        // The season's display name is the last resort for the league name.
        if (name == "") name = S(e["season"]?["displayName"]);

        // The competition's status wins over the event's.
        var st = comp["status"] as JsonObject ?? e["status"] as JsonObject;
        var (phase, live, done) = Status(st);
        // t is 0 when the date cannot be parsed.
        var o = new JsonObject { ["id"] = S(e["id"]), ["lg"] = slug, ["lgName"] = name, ["lgLogo"] = logo,
            ["t"] = Ms(S(comp["date"] ?? e["date"])), ["st"] = phase, ["live"] = live, ["done"] = done,
            ["clock"] = live ? S(st?["displayClock"]) : "", ["note"] = S(st?["type"]?["shortDetail"]),
            ["venue"] = S(comp["venue"]?["fullName"]) };
        foreach (var cp in (comp["competitors"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            // Anything not "away" counts as home. Two home entries leave "a" unset, and the event
            // is then dropped below.
            var side = S(cp["homeAway"]) == "away" ? "a" : "h";
            o[side] = Side(cp, phase);
        }
        // A row needs both a home and an away side.
        if (o["h"] == null || o["a"] == null) return null;
        var home = S(o["h"]!["id"]);
        var ev = new JsonArray();
        // Only goals and cards reach the row; Kind drops everything else.
        foreach (var d in (comp["details"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var k = Kind(d);
            if (k == "") continue;
            // Any detail whose team id is not the home id, including a missing one, is put on the
            // away side.
            ev.Add(new JsonObject { ["k"] = k, ["m"] = S(d["clock"]?["displayValue"]), ["s"] = S(d["team"]?["id"]) == home ? "h" : "a",
                ["p"] = S((d["athletesInvolved"] as JsonArray)?.FirstOrDefault()?["shortName"] ?? (d["athletesInvolved"] as JsonArray)?.FirstOrDefault()?["displayName"]) });
        }
        o["ev"] = ev;
        return o;
    }

    /// <summary>
    /// The order of checks matters. Shootout kicks are removed before anything else. An own goal is
    /// reported as "og" even if it is also flagged as a scoring play. A red card whose type text
    /// mentions Yellow is a second booking ("ycrc") and is checked before the plain yellow.
    /// </summary>
    private static string Kind(JsonObject d)
    {
        bool B(string k) => d[k]?.GetValue<bool>() == true;
        if (B("shootout")) return "";   // shootout kicks stay out of the feed
        if (B("ownGoal")) return "og";
        if (B("scoringPlay")) return B("penaltyKick") ? "pen" : "goal";
        if (B("redCard")) return S(d["type"]?["text"]).Contains("Yellow", StringComparison.OrdinalIgnoreCase) ? "ycrc" : "rc";
        if (B("yellowCard")) return "yc";
        return "";
    }

    private static JsonObject Side(JsonObject cp, string st)
    {
        var t = cp["team"] as JsonObject ?? [];
        var o = TeamOf(t);
        // ESPN's `score` is a plain value on most payloads but an object with a displayValue on some.
        var sv = cp["score"];
        var sRaw = sv is JsonObject so ? S(so["displayValue"]) : S(sv);
        // No score before kick-off or for postponed or cancelled games. A score that is present
        // but not numeric becomes 0.
        o["score"] = st is "pre" or "ppd" or "can" || sRaw == "" ? null
            : (int.TryParse(sRaw, out var sn) ? sn : 0);
        // Parsed as a double and truncated, so "4" and "4.0" both give 4.
        if (cp["shootoutScore"] is { } so2 && double.TryParse(S(so2), Inv, out var sp)) o["pens"] = (int)sp;
        o["form"] = S(cp["form"]);   // ESPN's own recent W/L/D run for this team
        o["win"] = cp["winner"]?.GetValue<bool>() == true;
        return o;
    }

    private static JsonObject TeamOf(JsonObject t) => new()
    {
        ["id"] = S(t["id"]),
        ["name"] = S(t["displayName"]) is { Length: > 0 } dn ? dn : S(t["name"]),
        ["short"] = S(t["shortDisplayName"]) is { Length: > 0 } sd ? sd : S(t["displayName"]),
        ["abbr"] = S(t["abbreviation"]), ["logo"] = Pic(S(t["logo"]) is { Length: > 0 } lo ? lo : FirstLogo(t["logos"])),
        ["color"] = S(t["color"]),
    };

    /// <returns>(phase the board renders, live, final).</returns>
    private static (string, bool, bool) Status(JsonObject? st)
    {
        // Known status names take precedence. Anything else falls back to the generic state, where
        // "in" is live, "post" is final and everything else is pre-match. Postponed, cancelled and
        // abandoned all count as done.
        var n = S(st?["type"]?["name"]); var state = S(st?["type"]?["state"]);
        return n switch
        {
            "STATUS_HALFTIME" => ("ht", true, false),
            "STATUS_END_OF_REGULATION" or "STATUS_END_OF_EXTRATIME" => ("et", true, false),
            "STATUS_OVERTIME" or "STATUS_EXTRA_TIME" or "STATUS_FIRST_HALF_EXTRA_TIME" or "STATUS_SECOND_HALF_EXTRA_TIME" or "STATUS_HALFTIME_ET" => ("et", true, false),
            "STATUS_SHOOTOUT" => ("so", true, false),
            "STATUS_FINAL_AET" => ("aet", false, true),
            "STATUS_FINAL_PEN" => ("pen", false, true),
            "STATUS_POSTPONED" => ("ppd", false, true),
            "STATUS_CANCELED" or "STATUS_CANCELLED" or "STATUS_FORFEIT" => ("can", false, true),
            "STATUS_ABANDONED" => ("aband", false, true),
            "STATUS_RAIN_DELAY" or "STATUS_SUSPENDED" or "STATUS_DELAYED" => ("susp", state == "in", false),
            _ => state switch { "in" => ("live", true, false), "post" => ("ft", false, true), _ => ("pre", false, false) },
        };
    }

    // ———— /football/league/<slug> ————
    public async Task<JsonObject> Table(FbCache c, string league)
    {
        // The slug is checked before it is joined into the URL. A bad slug is a 404.
        if (!ValidSlug(league)) throw new FbNotFound();
        var ws = await c.Get("https://site.api.espn.com/apis/v2/sports/soccer/" + league + "/standings",
            _ => TimeSpan.FromMinutes(10)) ?? throw new FbNotFound();
        var groups = new JsonArray();
        // Competitions with stages or groups list them under children, and each one becomes a
        // group. Groups with no rows are dropped.
        if (ws["children"] is JsonArray { Count: > 0 } ch)
            foreach (var ph in ch.OfType<JsonObject>()) Table(S(ph["name"]), ph["standings"] as JsonObject, groups);
        else Table(S(ws["name"]), ws["standings"] as JsonObject, groups);
        return new JsonObject { ["league"] = league, ["name"] = S(ws["name"]), ["groups"] = groups };
    }

    private static void Table(string gname, JsonObject? standings, JsonArray groups)
    {
        var rows = new JsonArray();
        foreach (var en in (standings?["entries"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var st = new Dictionary<string, string>();
            foreach (var s in (en["stats"] as JsonArray)?.OfType<JsonObject>() ?? [])
                st[S(s["name"])] = S(s["displayValue"]);
            rows.Add(new JsonObject
            {
                ["rank"] = I("rank"), ["team"] = TeamOf(en["team"] as JsonObject ?? []),
                ["p"] = I("gamesPlayed"), ["w"] = I("wins"), ["d"] = I("ties"), ["l"] = I("losses"), ["gf"] = I("pointsFor"), ["ga"] = I("pointsAgainst"),
                ["gd"] = I("pointDifferential"), ["pts"] = I("points"),
                ["note"] = S(en["note"]?["description"]), ["noteColor"] = S(en["note"]?["color"]),
            });
            // The leading '+' is trimmed so a goal difference like "+12" parses. Missing or
            // unparsable stats become 0.
            int I(string k) => int.TryParse(st.GetValueOrDefault(k, "").TrimStart('+'), out var n) ? n : 0;
        }
        // A row without a rank (0) sinks to the bottom instead of sorting ahead of rank 1.
        var sorted = rows.OfType<JsonObject>().OrderBy(r => r["rank"]!.GetValue<int>() is 0 ? 999 : r["rank"]!.GetValue<int>()).ToList();
        var arr = new JsonArray();
        // A JsonNode can have only one parent, so each row is removed from rows before it is added
        // to arr.
        foreach (var r in sorted) { rows.Remove(r); arr.Add(r); }
        if (arr.Count > 0) groups.Add(new JsonObject { ["name"] = gname, ["rows"] = arr });
    }

    // ———— /football/team/<id> ————
    public async Task<JsonObject> Team(FbCache c, string team)
    {
        if (!ValidId(team)) throw new FbNotFound();
        // The plain schedule and its `?fixture=true` upcoming twin, fetched side by side.
        var past = c.Get("https://site.api.espn.com/apis/site/v2/sports/soccer/all/teams/" + team + "/schedule", TeamTtl);
        var next = c.Get("https://site.api.espn.com/apis/site/v2/sports/soccer/all/teams/" + team + "/schedule?fixture=true", TeamTtl);
        var p = await past; var n = await next;
        // Only the absence of both schedules is a 404. One alone is enough.
        if (p == null && n == null) throw new FbNotFound();   // a team with no schedule is a 404, not an empty page
        var tj = p?["team"] ?? n?["team"];
        var info = TeamOf(tj as JsonObject ?? []);

        var all = new List<JsonObject>(); var seen = new HashSet<string>();
        // The past schedule is read first, so its copy wins when both carry the same event id.
        foreach (var sc in new[] { p, n })   // past + the dedicated upcoming refresh
            foreach (var ev in (sc?["events"] as JsonArray)?.OfType<JsonObject>() ?? [])
                if (await FromEvent(c, ev, null) is { } m && seen.Add(S(m["id"]))) all.Add(m);
        all.Sort((a, b) => a["t"]!.GetValue<long>().CompareTo(b["t"]!.GetValue<long>()));

        // Live matches are listed under "last" with finished ones. Postponed and cancelled games
        // also land there, because Status marks them done.
        var done = all.Where(m => m["done"]!.GetValue<bool>() || m["live"]!.GetValue<bool>()).ToList();
        var up = all.Where(m => !m["done"]!.GetValue<bool>() && !m["live"]!.GetValue<bool>()).ToList();
        // Form uses only completed results (ft, aet, pen), the last 5 oldest first, e.g. "WWDLW".
        // The winner flag decides first, so a level score settled on penalties is still W or L.
        // Otherwise the scores decide. The team is taken as away whenever it is not the home id.
        var form = string.Concat(done.Where(m => S(m["st"]) is "ft" or "aet" or "pen")
            .TakeLast(5).Select(m => { var mine = S(m["h"]!["id"]) == team; var me = m[mine ? "h" : "a"]!; var op = m[mine ? "a" : "h"]!;
                var my = me["score"]?.GetValue<int>() ?? 0; var opp = op["score"]?.GetValue<int>() ?? 0;
                return me["win"]!.GetValue<bool>() ? 'W' : op["win"]!.GetValue<bool>() ? 'L' : my > opp ? 'W' : my < opp ? 'L' : 'D'; }));
        // "last" is the 10 most recent, newest first. "next" is the 10 soonest, earliest first.
        var last = new JsonArray(); foreach (var m in done.TakeLast(10).Reverse()) last.Add(m.DeepClone());
        var next10 = new JsonArray(); foreach (var m in up.Take(10)) next10.Add(m.DeepClone());
        return new JsonObject { ["team"] = info, ["last"] = last, ["next"] = next10, ["form"] = form };
    }

    /// <summary>
    /// Only competitions[0]'s state is read here, unlike DayTtl, which also looks at the event
    /// status.
    /// </summary>
    private static TimeSpan TeamTtl(JsonNode? j)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var ev in (j?["events"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var st = S(ev["competitions"]?[0]?["status"]?["type"]?["state"]);
            if (st == "in") return TimeSpan.FromSeconds(30);
            // Uses the same near-kick-off window as DayTtl: less than 20 minutes ahead, up to 3
            // hours behind.
            if (st == "pre" && DateTimeOffset.TryParse(S(ev["date"]), Inv, DateTimeStyles.AssumeUniversal, out var w) && w - now < TimeSpan.FromMinutes(20) && now - w < TimeSpan.FromHours(3)) return TimeSpan.FromSeconds(30);
        }
        return TimeSpan.FromMinutes(10);
    }

    // ———— /football/match/<id> ————
    public async Task<JsonObject> Match(FbCache c, string league, string id)
    {
        if (!ValidId(id)) throw new FbNotFound();
        // An unusable league slug falls back to the "all" summary rather than failing.
        var sum = ValidSlug(league) ? league : "all";
        var j = await c.Get($"{Site}{sum}/summary?event={id}", MatchTtl) ?? throw new FbNotFound();

        var hdr = j["header"] as JsonObject ?? [];
        // The header is reshaped into an event so FromEvent can be reused. uid and league are
        // carried over for its league lookup.
        var ev = new JsonObject { ["id"] = id, ["uid"] = S(hdr["uid"]), ["date"] = S(hdr["competitions"]?[0]?["date"]),
            ["competitions"] = hdr["competitions"]?.DeepClone(), ["league"] = hdr["league"]?.DeepClone() };
        var m = await FromEvent(c, ev, hdr["league"] as JsonObject) ?? throw new FbNotFound();
        // The competition venue wins over gameInfo's venue.
        if (m["venue"]!.GetValue<string>() == "") m["venue"] = S(j["gameInfo"]?["venue"]?["fullName"]);
        var home = S(m["h"]!["id"]);

        // ———— lineups ————
        var lineups = new JsonObject();
        foreach (var r in (j["rosters"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var side = S(r["homeAway"]) == "away" ? "a" : "h";
            var xi = new JsonArray(); var subs = new JsonArray();
            foreach (var p in (r["roster"] as JsonArray)?.OfType<JsonObject>() ?? [])
            {
                var o = new JsonObject { ["n"] = S(p["jersey"]), ["name"] = S(p["athlete"]?["shortName"]) is { Length: > 0 } an ? an : S(p["athlete"]?["displayName"]),
                    ["pos"] = S(p["position"]?["abbreviation"]), ["off"] = p["subbedOut"]?.GetValue<bool>() == true, ["on"] = p["subbedIn"]?.GetValue<bool>() == true,
                    ["place"] = int.TryParse(S(p["formationPlace"]), out var n) ? n : 0 };
                (p["starter"]?.GetValue<bool>() == true ? xi : subs).Add(o);
            }
            // Formation place 0 means unknown and sorts after every real place. Each node is
            // removed from xi before being re-added, for the single-parent rule.
            var sorted = new JsonArray(); foreach (var p in xi.OfType<JsonObject>().OrderBy(o => o["place"]!.GetValue<int>() == 0 ? 99 : o["place"]!.GetValue<int>()).ToList()) { xi.Remove(p); sorted.Add(p); }
            lineups[side] = new JsonObject { ["formation"] = S(r["formation"]), ["xi"] = sorted, ["subs"] = subs };
        }

        // ———— comparison bars ————
        var stats = new JsonArray();
        var by = new Dictionary<string, Dictionary<string, string>>();
        foreach (var t in (j["boxscore"]?["teams"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var st = new Dictionary<string, string>();
            foreach (var s in (t["statistics"] as JsonArray)?.OfType<JsonObject>() ?? [])
                st[S(s["name"])] = S(s["displayValue"]);
            by[S(t["team"]?["id"]) == home ? "h" : "a"] = st;
        }
        // Bars appear only when both sides have stats. A key missing on either side is skipped.
        if (by.TryGetValue("h", out var hs) && by.TryGetValue("a", out var ass))
        {
            foreach (var (key, label) in StatKeys)
            {
                if (!hs.TryGetValue(key, out var hv) || !ass.TryGetValue(key, out var av)) continue;
                if (hv == "" && av == "") continue;
                // pass% may come as a 0..1 decimal; possession comes as a plain number — mark both as %
                if (key == "passPct") { hv = Pct(hv); av = Pct(av); }
                else if (key == "possessionPct") { hv += "%"; av += "%"; }
                stats.Add(new JsonObject { ["k"] = key, ["label"] = label, ["h"] = hv, ["a"] = av });
            }
        }

        // ———— timeline ————
        var evs = new JsonArray();
        foreach (var d in (j["keyEvents"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var type = S(d["type"]?["type"]);
            // Unknown event types still count as a goal when flagged as a scoring play. Everything
            // else unmapped is dropped.
            var k = type switch { "goal" or "goal---header" or "goal---volley" or "goal---free-kick" => "goal",
                "penalty---scored" => "pen", "own-goal" => "og", "yellow-card" => "yc", "red-card" => "rc",
                "yellow-red-card" or "second-yellow-card" => "ycrc", "substitution" => "sub",
                _ => d["scoringPlay"]?.GetValue<bool>() == true ? "goal" : "" };
            if (k == "") continue;
            // p = the first participant (the scorer, the booked player), p2 = the second one
            // (the set-up pass, the player coming on)
            var pt = d["participants"] as JsonArray;
            evs.Add(new JsonObject { ["k"] = k, ["m"] = S(d["clock"]?["displayValue"]), ["s"] = S(d["team"]?["id"]) == home ? "h" : "a",
                ["p"] = S(pt?.ElementAtOrDefault(0)?["athlete"]?["displayName"]), ["p2"] = S(pt?.ElementAtOrDefault(1)?["athlete"]?["displayName"]) });
        }
        // the match row gets every goal and card but no subs; the full timeline goes out as "events"
        if (evs.Count > 0) m["ev"] = new JsonArray(evs.Where(e => S(e["k"]) != "sub").Select(e => e.DeepClone()).ToArray());
        return new JsonObject { ["match"] = m, ["lineups"] = lineups, ["stats"] = stats, ["events"] = evs };
    }

    /// <summary>
    /// A value up to 1 is read as a fraction: 0.84 gives "84%" and 1 gives "100%". 84 gives "84%".
    /// A non-numeric value passes through unchanged.
    /// </summary>
    private static string Pct(string v) => double.TryParse(v, Inv, out var n)
        ? (n <= 1 ? Math.Round(n * 100) : Math.Round(n)).ToString(Inv) + "%" : v;

    /// <summary>20s while the game runs, 2 hours once it is over, 5 minutes otherwise.</summary>
    private static TimeSpan MatchTtl(JsonNode? j) => S(j?["header"]?["competitions"]?[0]?["status"]?["type"]?["state"]) switch
    {
        "in" => TimeSpan.FromSeconds(20), "post" => TimeSpan.FromHours(2), _ => TimeSpan.FromMinutes(5),
    };

    // ———— /football/teams/<league> ————
    public async Task<JsonArray> Teams(FbCache c, string league)
    {
        if (!ValidSlug(league)) throw new FbNotFound();
        // The team list only moves with signings, hence the day-long TTL
        var j = await c.Get($"{Site}{league}/teams", _ => TimeSpan.FromDays(1)) ?? throw new FbNotFound();
        var all = new List<JsonObject>();
        foreach (var tn in (j["sports"]?[0]?["leagues"]?[0]?["teams"] as JsonArray)?.OfType<JsonObject>() ?? [])
            if (tn["team"] is JsonObject t) { var o = TeamOf(t); o["league"] = league; all.Add(o); }
        // Sorted by name using the current culture, ignoring case.
        var arr = new JsonArray(); foreach (var o in all.OrderBy(o => S(o["name"]), StringComparer.CurrentCultureIgnoreCase)) arr.Add(o);
        return arr;
    }

    public async Task<JsonArray> SearchTeams(FbCache c, string query)
    {
        // Queries shorter than 2 characters, after trimming, return an empty list without a
        // request.
        query = query.Trim(); if (query.Length < 2) return new JsonArray();
        var j = await c.Get($"{Web}common/v3/search?query={Uri.EscapeDataString(query)}&type=team&sport=soccer&limit=20", _ => TimeSpan.FromHours(6));
        var arr = new JsonArray();
        // Zero hits is an empty list, never a 404
        foreach (var r in (j?["items"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            // A result with no sport is kept.
            if (S(r["sport"]) is { Length: > 0 } sp && sp != "soccer") continue;   // the search is global; keep only soccer
            var t = TeamOf(r); t["logo"] = Pic(FirstLogo(r["logos"]));
            var lg = S(r["defaultLeagueSlug"]); t["league"] = lg.Length > 0 ? lg : S(r["league"]);
            // The league name is filled in only once the dropdown has been loaded into _bySlug.
            if (_bySlug.TryGetValue(S(t["league"]), out var li)) t["leagueName"] = S(li["name"]);
            arr.Add(t);
        }
        return arr;
    }

    private static string S(JsonNode? n)
    {
        if (n == null) return "";
        // Strings come back as they are. Numbers and booleans come back as their JSON text, so 12
        // gives "12". Objects and arrays give "".
        try { return n is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString().Trim('"')) : ""; }
        catch { return ""; }   // a malformed value throws at the field reader, not the fetch
    }
    private static string FirstLogo(JsonNode? logos)
    {
        if (logos is not JsonArray a) return "";
        // prefer a logo that isn't the dark variant
        foreach (var l in a.OfType<JsonObject>())
            if (S(l["href"]) is { } h && !h.Contains("dark", StringComparison.OrdinalIgnoreCase)) return h;
        // When every logo is a dark variant, the first one is used.
        return S(a.FirstOrDefault()?["href"]);
    }
    /// <summary>
    /// A time with no offset is taken as UTC. An unparsable time gives 0.
    /// </summary>
    private static long Ms(string iso) => DateTimeOffset.TryParse(iso, Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d.ToUnixTimeMilliseconds() : 0;

    // ———— stat comparison bars ————
    private static readonly (string, string)[] StatKeys =
    [
        ("possessionPct", "Possession"), ("totalShots", "Shots"), ("shotsOnTarget", "On target"),
        ("wonCorners", "Corners"), ("foulsCommitted", "Fouls"), ("yellowCards", "Yellow cards"),
        ("redCards", "Red cards"), ("offsides", "Offsides"), ("saves", "Saves"), ("totalPasses", "Passes"), ("passPct", "Pass accuracy"),
    ];

    /// <summary>A path segment straight from a URL: refuse anything that isn't a normal id/slug.</summary>
    public static bool ValidSlug(string s) => s.Length is > 0 and <= 60 && s.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_');
    /// <summary>
    /// Ids are 1–20 ASCII digits only.
    /// </summary>
    public static bool ValidId(string s) => s.Length is > 0 and <= 20 && s.All(char.IsAsciiDigit);
}
