using System.Text.Json.Nodes;
using Stubs.Football;
using SysaLor.App.Football;

namespace SolvaRo.Tests;

/// <summary>The football module through the hub, against the feed stand-in.</summary>
public class FootballTests
{
    /// <summary>
    /// Every test gets a fresh feed and hub, so follows, crests and cached feed bodies never carry
    /// over between tests.
    /// </summary>
    static async Task<(FootballStandIn feed, HubHarness hub, Widget w)> StartAsync(TimeSpan? goalAfter = null)
    {
        var feed = await FootballStandIn.StartAsync(0, goalAfter);
        var hub = await HubHarness.StartAsync(new() { ["SOLVARO_FOOTBALL_BASE"] = feed.BaseUrl });
        await hub.AddModuleAsync("football");
        return (feed, hub, await Widgets.OpenAsync(hub, "football", "football.follows"));
    }

    /// <summary>
    /// Matches reads take from and to as Unix milliseconds.
    /// </summary>
    static long Ms(DateTimeOffset t) => t.ToUnixTimeMilliseconds();

    /// <summary>A read request; the answer carries its req back.</summary>
    static async Task<JsonObject> Read(Widget w, string op, JsonObject? body = null)
    {
        // Reads are answered by req, not id; a fresh value per read keeps one read's answer from
        // being taken for another's.
        var req = Guid.NewGuid().ToString("n");
        var msg = body ?? new JsonObject();
        msg["type"] = "football." + op; msg["req"] = req;
        await w.SendAsync(msg);
        return await w.WaitAsync(m => m["type"]?.ToString() == "football.result" && m["req"]?.ToString() == req, 30);
    }

    [Fact]
    public async Task Leagues_matches_table_teams_and_search_come_from_the_feed()
    {
        var (feed, hub, w) = await StartAsync();
        // The discards are disposed in reverse order at the end of the test: widget, then hub,
        // then feed.
        await using var _ = feed; await using var __ = hub; await using var ___ = w;

        var leagues = Widgets.Ok(await Read(w, "leagues"))["leagues"]!.AsArray();
        var league = leagues.Single()!;
        // The league's logo is a path served by the module, not the feed's own image URL.
        Assert.Equal(("eng.1", "England", "/m/football/art/l/23", true),
            (league["id"]!.ToString(), league["group"]!.ToString(), league["logo"]!.ToString(), (bool)league["table"]!));

        var now = DateTimeOffset.UtcNow;
        var matches = Widgets.Ok(await Read(w, "matches", new() { ["leagues"] = new JsonArray("eng.1"), ["from"] = Ms(now.AddDays(-2)), ["to"] = Ms(now.AddDays(2)) }))["matches"]!.AsArray();
        // The played match comes first and the live one second, as the two lines below rely on.
        Assert.Equal(new[] { "9002", "9001", "9003" }, matches.Select(m => m!["id"]!.ToString()));
        var live = matches[1]!;
        Assert.Equal(("live", true, 0, "/m/football/art/t/101"), (live["st"]!.ToString(), (bool)live["live"]!, (int)live["h"]!["score"]!, live["h"]!["logo"]!.ToString()));
        var played = matches[0]!;
        // The played match's events come in the order given: three goals, then a yellow card.
        Assert.Equal(new[] { "goal", "goal", "goal", "yc" }, played["ev"]!.AsArray().Select(e => e!["k"]!.ToString()));
        // The board of every league names none: the event's uid leads to its league.
        var all = Widgets.Ok(await Read(w, "matches", new() { ["leagues"] = new JsonArray("all"), ["from"] = Ms(now.AddHours(-1)), ["to"] = Ms(now.AddHours(1)) }))["matches"]!.AsArray();
        // An hour either side of now holds only the live match; it still gets eng.1 and the league
        // name, although the request named "all".
        Assert.Equal(("9001", "eng.1", FootballStandIn.LeagueName), (all.Single()!["id"]!.ToString(), all.Single()!["lg"]!.ToString(), all.Single()!["lgName"]!.ToString()));

        var table = Widgets.Ok(await Read(w, "table", new() { ["league"] = "eng.1" }))["table"]!;
        var rows = table["groups"]![0]!["rows"]!.AsArray();
        // Rows are in table order; team 103 leads with 3 points and a goal difference of 1.
        Assert.Equal(new[] { "103", "102", "101", "104" }, rows.Select(r => r!["team"]!["id"]!.ToString()));
        Assert.Equal((3, 1), ((int)rows[0]!["pts"]!, (int)rows[0]!["gd"]!));

        var teams = Widgets.Ok(await Read(w, "teams", new() { ["league"] = "eng.1" }))["teams"]!.AsArray();
        // The teams come back sorted by name.
        Assert.Equal(new[] { "Eastport United", "Northbridge FC", "Southmere Rovers", "Westvale City" }, teams.Select(t => t!["name"]!.ToString()));

        // "premier" matches the league but no team, while "port" matches team 102, which comes
        // with its league's name.
        var found = Widgets.Ok(await Read(w, "search", new() { ["query"] = "premier" }));
        Assert.Empty(found["teams"]!.AsArray());
        Assert.Equal("eng.1", found["leagues"]![0]!["id"]!.ToString());
        found = Widgets.Ok(await Read(w, "search", new() { ["query"] = "port" }));
        Assert.Equal(("102", FootballStandIn.LeagueName), (found["teams"]![0]!["id"]!.ToString(), found["teams"]![0]!["leagueName"]!.ToString()));

        // A league id like "../x" is answered as missing, and the check on Requests shows no feed
        // request was built from it.
        var missing = await Read(w, "table", new() { ["league"] = "../x" });
        Assert.Equal((false, true), ((bool)missing["ok"]!, (bool)missing["missing"]!));
        Assert.DoesNotContain(feed.Requests, r => r.Contains("../x") || r.Contains("/x/"));
    }

    [Fact]
    public async Task Team_and_match_give_form_fixtures_lineups_stats_and_events()
    {
        var (feed, hub, w) = await StartAsync();
        await using var _ = feed; await using var __ = hub; await using var ___ = w;

        var team = Widgets.Ok(await Read(w, "team", new() { ["team"] = "103" }));
        // Form is a string of results; team 103 has one win.
        Assert.Equal(("Westvale City", "W"), (team["team"]!["name"]!.ToString(), team["form"]!.ToString()));
        Assert.Equal("9002", team["last"]![0]!["id"]!.ToString());
        // last holds played matches and next holds upcoming ones, each newest or nearest first.
        Assert.Equal("9003", team["next"]![0]!["id"]!.ToString());

        var match = Widgets.Ok(await Read(w, "match", new() { ["league"] = "eng.1", ["id"] = "9002" }));
        var xi = match["lineups"]!["h"]!["xi"]!.AsArray();
        Assert.Equal(11, xi.Count);
        // The starting eleven come with places 1 to 11 in order.
        Assert.Equal(Enumerable.Range(1, 11), xi.Select(p => (int)p!["place"]!));
        Assert.Contains(match["stats"]!.AsArray(), s => s!["k"]!.ToString() == "passPct" && s["h"]!.ToString() == "81%");
        Assert.Contains(match["events"]!.AsArray(), e => e!["k"]!.ToString() == "sub");
        // Substitutions are listed in the full events but left out of the match summary's ev list.
        Assert.DoesNotContain(match["match"]!["ev"]!.AsArray(), e => e!["k"]!.ToString() == "sub");
    }

    [Fact]
    public async Task Follow_and_prefs_are_kept_and_pushed_to_every_widget()
    {
        var (feed, hub, w) = await StartAsync();
        await using var _ = feed; await using var __ = hub; await using var ___ = w;
        await using var other = await Widgets.OpenAsync(hub, "football", "football.follows");

        // "extra" is sent to show it is dropped; the push to the other widget keeps only id and
        // name.
        var item = new JsonObject { ["id"] = "101", ["name"] = "Northbridge FC", ["extra"] = new JsonObject() };
        Widgets.Ok(await Read(w, "follow", new() { ["kind"] = "team", ["item"] = item, ["on"] = "yes" }));
        // The second widget was opened before the follow, so this push shows follows reach every
        // widget, not just the one that asked.
        var push = await other.WaitTypeAsync("football.follows");
        Assert.Equal(new JsonArray(new JsonObject { ["id"] = "101", ["name"] = "Northbridge FC" }).ToJsonString(), push["follows"]!["teams"]!.ToJsonString());
        // notify keeps only boolean flags: goals "no" is left out and cards true stays.
        Widgets.Ok(await Read(w, "prefs", new() { ["notify"] = new JsonObject { ["cards"] = true, ["goals"] = "no" } }));
        push = await other.WaitTypeAsync("football.follows");
        Assert.Equal("{\"cards\":true}", push["follows"]!["notify"]!.ToJsonString());
        // Follows are written to data/football/follows.json under the hub's data folder.
        var file = JsonNode.Parse(File.ReadAllText(Path.Combine(hub.DataDir, "data", "football", "follows.json")))!;
        Assert.Equal("101", file["teams"]![0]!["id"]!.ToString());

        var bad = await Read(w, "follow", new() { ["kind"] = "player", ["item"] = item.DeepClone() });
        // Only known kinds can be followed; "player" gets an error answer.
        Assert.Equal((false, "Unknown bookmark."), ((bool)bad["ok"]!, bad["message"]!.ToString()));
    }

    [Fact]
    public async Task Crests_are_fetched_once_for_ids_the_feed_handed_out_and_served_from_the_module()
    {
        var (feed, hub, w) = await StartAsync();
        await using var _ = feed; await using var __ = hub; await using var ___ = w;
        // Reading teams first makes the feed hand out crest ids, and only those can be fetched.
        Widgets.Ok(await Read(w, "teams", new() { ["league"] = "eng.1" }));

        var (status, type, body) = await hub.GetAsync("football", "art/t/101");
        Assert.Equal((200, "image/png"), (status, type));
        // 0x89 is the first byte of the PNG signature.
        Assert.Equal((byte)0x89, body[0]);
        Assert.True(File.Exists(Path.Combine(hub.DataDir, "data", "football", "art", "t-101.png")));
        Assert.Equal(200, (await hub.GetAsync("football", "art/t/101")).Status);
        // The second GET is served from the saved file, so the feed sees one image request in all.
        Assert.Single(feed.Requests, r => r.StartsWith("/combiner/i"));

        // Team 555 was never handed out, so it is a 404, and the image request count stays at one.
        Assert.Equal(404, (await hub.GetAsync("football", "art/t/555")).Status);
        Assert.Single(feed.Requests, r => r.StartsWith("/combiner/i"));
    }

    [Fact]
    public async Task A_goal_for_a_followed_team_reaches_the_hubs_notifier()
    {
        var (feed, hub, w) = await StartAsync(TimeSpan.FromHours(1));
        await using var _ = feed; await using var __ = hub; await using var ___ = w;
        // Team 101 is the home side of match 9001, whose goal the test scores.
        Widgets.Ok(await Read(w, "follow", new() { ["kind"] = "team", ["item"] = new JsonObject { ["id"] = "101" } }));

        // The goal is scored once the watcher has read its first scoreboard, which only sets the baseline.
        for (var i = 0; i < 60 && !feed.Requests.Any(r => r.Contains("/scoreboard")); i++) await Task.Delay(1000);
        // The extra second lets the first scoreboard read finish, so the goal lands in a later
        // read and not in the baseline.
        await Task.Delay(1000);
        // A home goal by L. Marsh in the 38th minute; the expected log line reads 1–0 to the home
        // side.
        feed.Score("9001", "h", "L. Marsh", 38);
        for (var i = 0; i < 90 && !hub.Log.Contains("notify: Goal!"); i++) await Task.Delay(1000);
        Assert.Contains("notify: Goal! Northbridge 1–0 Eastport: L. Marsh 38'", hub.Log);
    }
}

/// <summary>The feed's rules, on FeedProvider and FbCache against the stand-in.</summary>
public class FootballRuleTests
{
    static async Task<(FootballStandIn feed, FbCache cache)> Start()
    {
        var feed = await FootballStandIn.StartAsync();
        return (feed, new FbCache("test") { Origin = feed.BaseUrl });
    }

    [Fact]
    public async Task A_kick_off_on_another_eastern_day_than_its_utc_day_is_still_found()
    {
        var (feed, cache) = await Start();
        await using var _ = feed;
        // 02:30 UTC is the evening before in New York.
        var t = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(3).AddHours(2.5), TimeSpan.Zero);
        feed.Matches.Add(new FootballStandIn.Match { Id = "9100", Home = FootballStandIn.Teams[3], Away = FootballStandIn.Teams[0], KickOff = t });

        var found = await new FeedProvider().Matches(cache, ["eng.1"], t.AddHours(-1).ToUnixTimeMilliseconds(), t.AddHours(1).ToUnixTimeMilliseconds());
        Assert.Equal("9100", found.Single()!["id"]!.ToString());
        // A kick-off at 02:30 UTC on one day makes the provider also ask for the day before; for
        // example, kick-off on the 10th brings a request with dates for the 9th.
        Assert.Contains(feed.Requests, r => r.Contains("dates=" + t.AddDays(-1).ToString("yyyyMMdd")));
    }

    [Fact]
    public async Task Concurrent_reads_share_a_request_a_failure_serves_the_last_body_and_a_404_is_not_found()
    {
        var (feed, cache) = await Start();
        await using var _ = feed;
        var url = "https://site.api.espn.com/apis/site/v2/sports/soccer/eng.1/teams";
        // Both reads start before either finishes and share one request and one body object, even
        // with a zero lifetime.
        var both = await Task.WhenAll(cache.Get(url, _ => TimeSpan.Zero), cache.Get(url, _ => TimeSpan.Zero));
        Assert.Same(both[0], both[1]);
        Assert.Single(feed.Requests);

        feed.FailWith = 500;
        // With the feed failing, a URL fetched before still gets its last body, a URL never
        // fetched throws FbDown, and LastError is set.
        Assert.Same(both[0], await cache.Get(url, _ => TimeSpan.Zero));
        await Assert.ThrowsAsync<FbDown>(() => cache.Get(url + "?other", _ => TimeSpan.Zero));
        Assert.NotNull(cache.LastError);

        feed.FailWith = 0;
        // A read that fails before it waits on anything is not kept as the one in flight.
        var origin = cache.Origin;
        // "no origin" is not a usable origin, so the read fails at once; the next read of the same
        // URL succeeds once the origin is restored.
        cache.Origin = "no origin";
        await Assert.ThrowsAsync<FbDown>(() => cache.Get(url + "?again", _ => TimeSpan.Zero));
        cache.Origin = origin;
        Assert.NotNull(await cache.Get(url + "?again", _ => TimeSpan.Zero));
        // A 404 from the feed reads as null rather than an error.
        Assert.Null(await cache.Get("https://site.api.espn.com/apis/site/v2/sports/soccer/eng.1/nothing", _ => TimeSpan.Zero));
        // A match id the feed doesn't know throws FbNotFound.
        await Assert.ThrowsAsync<FbNotFound>(() => new FeedProvider().Match(cache, "eng.1", "12345"));
    }

    [Fact]
    public void The_watcher_tells_kick_off_goals_red_cards_and_full_time_from_the_scoreboard_before()
    {
        var posts = new List<string>();
        // The last delegate records each post as title|text|tag, so the posts can be compared as
        // strings.
        var w = new FbWatcher(new FeedProvider(), new FbCache("test"), () => new JsonObject(), () => true, (t, x, tag) => posts.Add($"{t}|{x}|{tag}"));
        // Builds a scoreboard entry for match 77: the home side is named by its short name "NOR"
        // and the away side by its name "Eastport".
        JsonObject M(string st, bool live, int h, int a, params (string k, string s, string p, string m)[] ev) => new()
        {
            ["id"] = "77", ["st"] = st, ["live"] = live, ["lgName"] = "Test League",
            ["h"] = new JsonObject { ["short"] = "NOR", ["score"] = h }, ["a"] = new JsonObject { ["name"] = "Eastport", ["score"] = a },
            ["ev"] = new JsonArray(ev.Select(e => (JsonNode)new JsonObject { ["k"] = e.k, ["s"] = e.s, ["p"] = e.p, ["m"] = e.m }).ToArray()),
        };
        var goal = ("goal", "a", "J. Reed", "12'");
        var red = ("rc", "h", "K. Bell", "50'");

        // The first check only sets the baseline, so a match already live with a goal posts
        // nothing.
        w.Check(M("in", true, 0, 1, goal), true, true, true, true);
        Assert.Empty(posts);
        // Going from pre to in posts the kick-off and the goal that is new since pre.
        w.Check(M("pre", false, 0, 0), true, true, true, true);
        w.Check(M("in", true, 0, 1, goal), true, true, true, true);
        // With the second flag false, the red card still posts, but the penalty at 1–1 does not.
        w.Check(M("in", true, 0, 1, goal, red), false, true, true, true);
        w.Check(M("in", true, 1, 1, goal, red, ("pen", "h", "A. Cole", "70'")), false, true, true, true);
        // Full time posts once; the same scoreboard checked again posts nothing more.
        w.Check(M("ft", false, 1, 1, goal, red), true, true, true, true);
        w.Check(M("ft", false, 1, 1, goal, red), true, true, true, true);
        // Tags are built from the match id and either the event (ko, rc1, ft) or the score, as in
        // fb-77-0-1.
        Assert.Equal(new[]
        {
            "Kick-off|NOR v Eastport|fb-77-ko",
            "Goal! NOR 0–1 Eastport|J. Reed 12'|fb-77-0-1",
            "Red card · NOR 0–1 Eastport|K. Bell 50'|fb-77-rc1",
            "Full time · NOR 1–1 Eastport|Test League|fb-77-ft",
        }, posts);
    }

    [Fact]
    public void Follow_keeps_at_most_forty_teams_and_prunes_old_matches()
    {
        var fb = new JsonObject();
        for (var i = 0; i < 40; i++)
            Assert.Null(FbFollows.Follow(fb, new JsonObject { ["kind"] = "team", ["item"] = new JsonObject { ["id"] = "t" + i } }));
        // Forty teams are accepted, and the forty-first is refused with this message.
        Assert.Equal("You can keep 40 at most.", FbFollows.Follow(fb, new JsonObject { ["kind"] = "team", ["item"] = new JsonObject { ["id"] = "t40" } }));
        // Setting on to false removes t3, which leaves 39.
        Assert.Null(FbFollows.Follow(fb, new JsonObject { ["kind"] = "team", ["item"] = new JsonObject { ["id"] = "t3" }, ["on"] = false }));
        Assert.Equal(39, fb["teams"]!.AsArray().Count);

        var old = DateTimeOffset.UtcNow.AddDays(-15).ToUnixTimeMilliseconds();
        FbFollows.Follow(fb, new JsonObject { ["kind"] = "match", ["item"] = new JsonObject { ["id"] = "1", ["t"] = old } });
        FbFollows.Follow(fb, new JsonObject { ["kind"] = "match", ["item"] = new JsonObject { ["id"] = "2", ["t"] = 0 } });
        // After both follows, only match 2 is left: the one from fifteen days ago is gone, and the
        // one with t 0 is kept.
        Assert.Equal(new[] { "2" }, fb["matches"]!.AsArray().Select(m => m!["id"]!.ToString()));
    }
}
