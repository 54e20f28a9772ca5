// Stand-in for the public sports feed the football module reads: the league dropdown, day scoreboards, match
// summaries, standings, team lists, team schedules, team search and crest images, at the paths and in the shapes
// the module asks for. One league of four teams with a match played yesterday, one live now and one tomorrow, all
// placed relative to the start time. The live match gains a home goal once GoalAfter has passed (or when Goal is
// called); the standings are worked out from the finished matches.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Stubs.Football;

public sealed class FootballStandIn : IAsyncDisposable
{
    public const string League = "eng.1";
    public const string LeagueId = "700";
    public const string LeagueName = "Stand-in Premier Division";

    public sealed record Team(string Id, string Name, string Short, string Abbr, string Color);
    public sealed record Goal(string Side, string Player, int Minute, DateTimeOffset At);
    public sealed class Match
    {
        public required string Id;
        public required Team Home, Away;
        public DateTimeOffset KickOff;
        public string State = "pre";                         // pre, in, post
        public readonly List<Goal> Goals = [];
        public readonly List<(string Side, string Player, int Minute, bool Red)> Cards = [];
    }

    public static readonly Team[] Teams =
    [
        new("101", "Northbridge FC", "Northbridge", "NOR", "c8102e"),
        new("102", "Eastport United", "Eastport", "EAS", "034694"),
        new("103", "Westvale City", "Westvale", "WES", "6cabdd"),
        new("104", "Southmere Rovers", "Southmere", "SOU", "fdb913"),
    ];

    static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
    static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");

    readonly WebApplication _app;
    readonly object _gate = new();
    public List<Match> Matches { get; } = [];
    public string BaseUrl { get; private set; } = "";
    /// <summary>"/path?query" of every request, in order.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();
    /// <summary>Answers every request with this status while set (e.g. 500).</summary>
    public int FailWith { get; set; }

    FootballStandIn(WebApplication app) => _app = app;

    public static async Task<FootballStandIn> StartAsync(int port = 0, TimeSpan? goalAfter = null)
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = b.Build();
        var s = new FootballStandIn(app);
        s.Seed(goalAfter ?? TimeSpan.FromSeconds(60));
        app.Run(s.Handle);
        await app.StartAsync();
        s.BaseUrl = app.Urls.First().TrimEnd('/');
        return s;
    }

    void Seed(TimeSpan goalAfter)
    {
        var now = DateTimeOffset.UtcNow;
        var played = new Match { Id = "9002", Home = Teams[2], Away = Teams[3], KickOff = now.AddDays(-1).AddHours(-2), State = "post" };
        played.Goals.Add(new("h", "A. Keeble", 12, played.KickOff));
        played.Goals.Add(new("a", "J. Ormsby", 55, played.KickOff));
        played.Goals.Add(new("h", "R. Dunmore", 81, played.KickOff));
        played.Cards.Add(("a", "T. Vance", 70, false));
        var live = new Match { Id = "9001", Home = Teams[0], Away = Teams[1], KickOff = now.AddMinutes(-30), State = "in" };
        live.Goals.Add(new("h", "L. Marsh", 38, now + goalAfter));
        var next = new Match { Id = "9003", Home = Teams[1], Away = Teams[2], KickOff = now.AddDays(1), State = "pre" };
        Matches.AddRange([played, live, next]);
    }

    /// <summary>Scores a goal in a match now.</summary>
    public void Score(string matchId, string side, string player, int minute)
    {
        lock (_gate) Matches.First(m => m.Id == matchId).Goals.Add(new(side, player, minute, DateTimeOffset.UtcNow));
    }

    async Task Handle(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "";
        Requests.Enqueue(path + ctx.Request.QueryString);
        if (FailWith != 0) { ctx.Response.StatusCode = FailWith; return; }
        var q = ctx.Request.Query;
        JsonNode? body;
        lock (_gate) body = Route(path, q.ToDictionary(k => k.Key, k => k.Value.ToString()));
        // Every crest request gets the same fixed PNG bytes, whatever team or league id it names
        // and whatever size it asks for, whereas the public image service returns each team's own
        // crest scaled to the requested width and height.
        if (path == "/combiner/i")
        {
            var img = q["img"].ToString();
            if (!img.StartsWith("/i/teamlogos/soccer/500/") && !img.StartsWith("/i/leaguelogos/soccer/500/")) { ctx.Response.StatusCode = 404; return; }
            ctx.Response.ContentType = "image/png";
            await ctx.Response.Body.WriteAsync(Png);
            return;
        }
        if (body is null) { ctx.Response.StatusCode = 404; return; }
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(body.ToJsonString());
    }

    JsonNode? Route(string path, Dictionary<string, string> q)
    {
        const string site = "/apis/site/v2/sports/soccer/";
        // The dropdown lists only this one league, where the public dropdown offers many leagues.
        if (path == "/apis/site/v2/leagues/dropdown") return new JsonObject { ["leagues"] = new JsonArray(LeagueJson(true)) };
        if (path == "/apis/common/v3/search")
        {
            // Search looks only at the full names of these four teams and returns teams alone,
            // whereas the public search also returns players, leagues and other kinds of items.
            var query = q.GetValueOrDefault("query", "");
            return new JsonObject
            {
                ["items"] = new JsonArray(Teams.Where(t => t.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).Select(t =>
                {
                    var o = TeamJson(t);
                    o["sport"] = "soccer"; o["defaultLeagueSlug"] = League;
                    o["logos"] = new JsonArray(new JsonObject { ["href"] = Logo("teamlogos", t.Id) });
                    return (JsonNode)o;
                }).ToArray()),
            };
        }
        if (path == $"/apis/v2/sports/soccer/{League}/standings") return Standings();
        if (!path.StartsWith(site)) return null;
        var rest = path[site.Length..].Split('/');
        if (rest is [var slug, "scoreboard"] && (slug == League || slug == "all"))
        {
            // A scoreboard request without dates matches no kick-off day and comes back with no
            // events, whereas the public scoreboard answers an undated request with the current
            // day's matches.
            var day = q.GetValueOrDefault("dates", "");
            var events = Matches.Where(m => TimeZoneInfo.ConvertTime(m.KickOff, Eastern).ToString("yyyyMMdd", CultureInfo.InvariantCulture) == day);
            return new JsonObject
            {
                // The board of every league lists the leagues it covers: each event carries its own league in its uid.
                ["leagues"] = slug == "all" ? new JsonArray(new JsonObject { ["id"] = "740", ["slug"] = "esp.1", ["name"] = "Stand-in Second Division" }, LeagueJson(false)) : new JsonArray(LeagueJson(false)),
                ["events"] = new JsonArray(events.Select(m => (JsonNode)EventJson(m)).ToArray()),
            };
        }
        if (rest is [var s2, "summary"] && (s2 == League || s2 == "all"))
        {
            var m = Matches.FirstOrDefault(x => x.Id == q.GetValueOrDefault("event"));
            return m is null ? null : Summary(m);
        }
        if (rest is [League, "teams"])
            return new JsonObject
            {
                ["sports"] = new JsonArray(new JsonObject
                {
                    ["leagues"] = new JsonArray(new JsonObject
                    {
                        ["teams"] = new JsonArray(Teams.Select(t => (JsonNode)new JsonObject { ["team"] = TeamJson(t) }).ToArray()),
                    }),
                }),
            };
        if (rest is ["all", "teams", var id, "schedule"] && Teams.FirstOrDefault(t => t.Id == id) is { } team)
        {
            var upcoming = q.GetValueOrDefault("fixture") == "true";
            var mine = Matches.Where(m => (m.Home == team || m.Away == team) && (m.State == "pre") == upcoming);
            return new JsonObject { ["team"] = TeamJson(team), ["events"] = new JsonArray(mine.Select(m => (JsonNode)EventJson(m)).ToArray()) };
        }
        return null;
    }

    static string Logo(string kind, string id) => $"https://a.espncdn.com/i/{kind}/soccer/500/{id}.png";

    static JsonObject LeagueJson(bool dropdown)
    {
        var o = new JsonObject
        {
            ["id"] = LeagueId, ["slug"] = League, ["name"] = LeagueName, ["abbreviation"] = "SPD",
            ["logos"] = new JsonArray(new JsonObject { ["href"] = Logo("leaguelogos", "23") }),
        };
        if (dropdown) { o["shortName"] = "Premier Division"; o["hasStandings"] = true; }
        return o;
    }

    static JsonObject TeamJson(Team t) => new()
    {
        ["id"] = t.Id, ["displayName"] = t.Name, ["shortDisplayName"] = t.Short, ["abbreviation"] = t.Abbr,
        ["color"] = t.Color, ["logo"] = Logo("teamlogos", t.Id),
    };

    static (int h, int a) Score(Match m, DateTimeOffset now) =>
        (m.Goals.Count(g => g.Side == "h" && g.At <= now), m.Goals.Count(g => g.Side == "a" && g.At <= now));

    static JsonObject Status(Match m, DateTimeOffset now)
    {
        // The live clock is the whole minutes since kick-off, held between 1 and 90, and a live
        // match always reports the first half, whereas the public feed moves through half-time and
        // second-half states and shows added time past 90.
        var minute = Math.Clamp((int)(now - m.KickOff).TotalMinutes, 1, 90);
        var (name, detail) = m.State switch
        {
            "in" => ("STATUS_FIRST_HALF", minute + "'"),
            "post" => ("STATUS_FULL_TIME", "FT"),
            _ => ("STATUS_SCHEDULED", m.KickOff.ToString("ddd, MMMM d", CultureInfo.InvariantCulture)),
        };
        return new JsonObject
        {
            ["displayClock"] = m.State == "in" ? minute + "'" : "0'",
            ["type"] = new JsonObject { ["name"] = name, ["state"] = m.State, ["shortDetail"] = detail },
        };
    }

    JsonObject Competition(Match m)
    {
        var now = DateTimeOffset.UtcNow;
        var (h, a) = Score(m, now);
        JsonObject Side(Team t, string side, int score, int other) => new()
        {
            ["homeAway"] = side == "h" ? "home" : "away",
            ["team"] = TeamJson(t),
            ["score"] = m.State == "pre" ? "" : score.ToString(CultureInfo.InvariantCulture),
            ["winner"] = m.State == "post" && score > other,
            ["form"] = "",
        };
        var details = new JsonArray();
        foreach (var g in m.Goals.Where(g => g.At <= now))
            details.Add(new JsonObject
            {
                ["type"] = new JsonObject { ["text"] = "Goal" }, ["clock"] = new JsonObject { ["displayValue"] = g.Minute + "'" },
                ["team"] = new JsonObject { ["id"] = (g.Side == "h" ? m.Home : m.Away).Id }, ["scoringPlay"] = true,
                ["athletesInvolved"] = new JsonArray(new JsonObject { ["displayName"] = g.Player, ["shortName"] = g.Player }),
            });
        foreach (var c in m.Cards)
            details.Add(new JsonObject
            {
                ["type"] = new JsonObject { ["text"] = c.Red ? "Red Card" : "Yellow Card" }, ["clock"] = new JsonObject { ["displayValue"] = c.Minute + "'" },
                ["team"] = new JsonObject { ["id"] = (c.Side == "h" ? m.Home : m.Away).Id }, ["redCard"] = c.Red, ["yellowCard"] = !c.Red,
                ["athletesInvolved"] = new JsonArray(new JsonObject { ["displayName"] = c.Player, ["shortName"] = c.Player }),
            });
        return new JsonObject
        {
            ["date"] = m.KickOff.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm'Z'", CultureInfo.InvariantCulture),
            ["venue"] = new JsonObject { ["fullName"] = m.Home.Short + " Park" },
            ["status"] = Status(m, now),
            ["competitors"] = new JsonArray(Side(m.Home, "h", h, a), Side(m.Away, "a", a, h)),
            ["details"] = details,
        };
    }

    /// <summary>
    /// The event name puts the home team first, as in "Northbridge FC at Eastport United" for the
    /// live match, whereas the public feed names the away side before "at" and the home side after
    /// it.
    /// </summary>
    JsonObject EventJson(Match m) => new()
    {
        ["id"] = m.Id,
        ["uid"] = $"s:600~l:{LeagueId}~e:{m.Id}",
        ["date"] = m.KickOff.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm'Z'", CultureInfo.InvariantCulture),
        ["name"] = m.Home.Name + " at " + m.Away.Name,
        ["season"] = new JsonObject { ["displayName"] = "Stand-in season" },
        ["status"] = Status(m, DateTimeOffset.UtcNow),
        ["competitions"] = new JsonArray(Competition(m)),
    };

    JsonObject Summary(Match m)
    {
        var now = DateTimeOffset.UtcNow;
        JsonObject Roster(Team t, string side) => new()
        {
            ["homeAway"] = side, ["formation"] = "4-4-2",
            ["roster"] = new JsonArray(Enumerable.Range(1, 13).Select(i => (JsonNode)new JsonObject
            {
                ["jersey"] = i.ToString(CultureInfo.InvariantCulture),
                ["athlete"] = new JsonObject { ["displayName"] = $"{t.Abbr} Player {i}", ["shortName"] = $"{t.Abbr[0]}. Player {i}" },
                ["position"] = new JsonObject { ["abbreviation"] = i == 1 ? "G" : i <= 5 ? "D" : i <= 9 ? "M" : "F" },
                ["starter"] = i <= 11, ["formationPlace"] = i <= 11 ? (12 - i).ToString(CultureInfo.InvariantCulture) : "0",
                ["subbedIn"] = false, ["subbedOut"] = false,
            }).ToArray()),
        };
        JsonObject Box(Team t, string poss) => new()
        {
            ["team"] = new JsonObject { ["id"] = t.Id },
            ["statistics"] = new JsonArray(
                new JsonObject { ["name"] = "possessionPct", ["displayValue"] = poss },
                new JsonObject { ["name"] = "totalShots", ["displayValue"] = "7" },
                new JsonObject { ["name"] = "passPct", ["displayValue"] = "0.81" }),
        };
        var keyEvents = new JsonArray();
        foreach (var g in m.Goals.Where(g => g.At <= now))
            keyEvents.Add(new JsonObject
            {
                ["type"] = new JsonObject { ["type"] = "goal" }, ["clock"] = new JsonObject { ["displayValue"] = g.Minute + "'" },
                ["team"] = new JsonObject { ["id"] = (g.Side == "h" ? m.Home : m.Away).Id }, ["scoringPlay"] = true,
                ["participants"] = new JsonArray(new JsonObject { ["athlete"] = new JsonObject { ["displayName"] = g.Player } }),
            });
        foreach (var c in m.Cards)
            keyEvents.Add(new JsonObject
            {
                ["type"] = new JsonObject { ["type"] = c.Red ? "red-card" : "yellow-card" }, ["clock"] = new JsonObject { ["displayValue"] = c.Minute + "'" },
                ["team"] = new JsonObject { ["id"] = (c.Side == "h" ? m.Home : m.Away).Id },
                ["participants"] = new JsonArray(new JsonObject { ["athlete"] = new JsonObject { ["displayName"] = c.Player } }),
            });
        keyEvents.Add(new JsonObject
        {
            ["type"] = new JsonObject { ["type"] = "substitution" }, ["clock"] = new JsonObject { ["displayValue"] = "60'" },
            ["team"] = new JsonObject { ["id"] = m.Home.Id },
            ["participants"] = new JsonArray(new JsonObject { ["athlete"] = new JsonObject { ["displayName"] = $"{m.Home.Abbr} Player 12" } },
                new JsonObject { ["athlete"] = new JsonObject { ["displayName"] = $"{m.Home.Abbr} Player 9" } }),
        });
        return new JsonObject
        {
            ["header"] = new JsonObject
            {
                ["uid"] = $"s:600~l:{LeagueId}~e:{m.Id}",
                ["league"] = LeagueJson(false),
                ["competitions"] = new JsonArray(Competition(m)),
            },
            ["rosters"] = m.State == "pre" ? new JsonArray() : new JsonArray(Roster(m.Home, "home"), Roster(m.Away, "away")),
            ["boxscore"] = new JsonObject { ["teams"] = m.State == "pre" ? new JsonArray() : new JsonArray(Box(m.Home, "55.0"), Box(m.Away, "45.0")) },
            ["keyEvents"] = keyEvents,
            ["gameInfo"] = new JsonObject { ["venue"] = new JsonObject { ["fullName"] = m.Home.Short + " Park" } },
        };
    }

    JsonObject Standings()
    {
        var now = DateTimeOffset.UtcNow;
        var rows = Teams.Select(t =>
        {
            int p = 0, w = 0, d = 0, l = 0, gf = 0, ga = 0;
            foreach (var m in Matches.Where(m => m.State == "post" && (m.Home == t || m.Away == t)))
            {
                var (h, a) = Score(m, now);
                var (mine, theirs) = m.Home == t ? (h, a) : (a, h);
                p++; gf += mine; ga += theirs;
                if (mine > theirs) w++; else if (mine == theirs) d++; else l++;
            }
            return (t, p, w, d, l, gf, ga, pts: w * 3 + d);
        }).OrderByDescending(r => r.pts).ThenByDescending(r => r.gf - r.ga).ThenBy(r => r.t.Name).ToList();
        var entries = new JsonArray();
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            JsonObject S(string name, int v) => new() { ["name"] = name, ["displayValue"] = (name == "pointDifferential" && v > 0 ? "+" : "") + v.ToString(CultureInfo.InvariantCulture) };
            // Listed in team order, not rank order: the rank is in the stats.
            entries.Add(new JsonObject
            {
                ["team"] = TeamJson(r.t),
                ["stats"] = new JsonArray(S("rank", i + 1), S("gamesPlayed", r.p), S("wins", r.w), S("ties", r.d), S("losses", r.l),
                    S("pointsFor", r.gf), S("pointsAgainst", r.ga), S("pointDifferential", r.gf - r.ga), S("points", r.pts)),
            });
        }
        var ordered = new JsonArray(entries.OfType<JsonObject>().OrderBy(e => e["team"]!["id"]!.ToString()).Select(e => { entries.Remove(e); return (JsonNode)e; }).ToList().ToArray());
        return new JsonObject
        {
            ["name"] = LeagueName,
            ["children"] = new JsonArray(new JsonObject { ["name"] = LeagueName, ["standings"] = new JsonObject { ["entries"] = ordered } }),
        };
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
