/*
 * Tests drive a widget connection through the rig and check both the module's direct answers and
 * the github.data messages it pushes afterwards. Each test starts its own rig and widget and signs
 * in before asking anything. Pushed data is awaited by scanning the widget's Seen list from a
 * mark, the count of messages seen at some moment, so a later wait cannot be met by an older push.
 * Request counts read from the rig show whether a call reached the rig's GitHub at all, which is
 * how a refusal or a pause is told apart from a failed call.
 */
using System.Text.Json.Nodes;
using Stubs.Connect;
using static SolvaRo.Tests.Rig;

namespace SolvaRo.Tests;

/// <summary>The GitHub widget's reads and writes through the module.</summary>
public class FeedTests
{
    /// <summary>
    /// Repo-scoped feeds and paths use this "owner/name" form built from GitHubStandIn's login, and
    /// it becomes the suffix of their feed keys, as in "repo:" plus this value.
    /// </summary>
    const string Widgets = GitHubStandIn.Login + "/widgets";

    /// <summary>
    /// Builds a github.watch request from feed specs; the later tests send it again to keep those
    /// feeds alive.
    /// </summary>
    static JsonObject Watch(params JsonObject[] feeds) => new() { ["type"] = "github.watch", ["feeds"] = new JsonArray(feeds) };

    /// <summary>The next pushed answer for a feed key.</summary>
    static Task<JsonObject> Data(Widget w, int mark, string key, Func<JsonObject, bool>? match = null) =>
        SinceAsync(w, mark, m => Type(m) == "github.data" && m["entry"]!["key"]!.ToString() == key && (match?.Invoke((JsonObject)m["entry"]!) ?? true));

    /// <summary>
    /// Ten specs go in but only nine keys come back, in request order, because the runs spec whose
    /// repo is "../x" gets no entry at all. Each key joins the feed with its scope, such as
    /// "pulls:" plus the login, "issues:mentioned", or "runs:" plus repo, "@" and branch. Every
    /// entry is first answered as "loading", and its body only arrives later as a push.
    /// </summary>
    [Fact]
    public async Task Watch_reads_every_feed_kind()
    {
        await using var rig = await Rig.StartAsync();
        await using var w = await rig.WidgetAsync();
        await SignInAsync(w);

        var r = await AskAsync(w, Watch(
            new() { ["feed"] = "notifications" },
            new() { ["feed"] = "pulls" },
            new() { ["feed"] = "issues", ["filter"] = "mentioned" },
            new() { ["feed"] = "runs", ["repo"] = Widgets, ["branch"] = "dark-theme" },
            new() { ["feed"] = "repos" },
            new() { ["feed"] = "repo", ["repo"] = Widgets },
            new() { ["feed"] = "release", ["repo"] = Widgets },
            new() { ["feed"] = "contributions" },
            new() { ["feed"] = "profile" },
            new() { ["feed"] = "runs", ["repo"] = "../x" }));
        var keys = r["feeds"]!.AsArray().Select(e => e!["key"]!.ToString()).ToList();
        Assert.Equal(["notifications:a", "pulls:" + GitHubStandIn.Login, "issues:mentioned", "runs:" + Widgets + "@dark-theme",
            "repos", "repo:" + Widgets, "release:" + Widgets, "contributions", "profile"], keys);
        Assert.All(r["feeds"]!.AsArray(), e => Assert.Equal("loading", e!["status"]!.ToString()));

        var got = new Dictionary<string, JsonNode?>();
        foreach (var key in keys)
        {
            // Mark 0 searches every message seen, so a push that came before this wait still
            // counts.
            var d = await Data(w, 0, key);
            Assert.Equal("ok", d["entry"]!["status"]!.ToString());
            got[key] = d["entry"]!["body"];
        }
        // These are the values GitHubStandIn serves, so each check shows that the right body
        // arrived under the right feed key.
        Assert.Equal(["11", "12"], got["notifications:a"]!.AsArray().Select(n => n!["id"]!.ToString()));
        Assert.Equal("Add a dark theme", got["pulls:" + GitHubStandIn.Login]!["rr"]!["nodes"]![0]!["title"]!.ToString());
        Assert.Equal(7, (int)got["issues:mentioned"]![0]!["number"]!);
        Assert.Equal(502, (long)got["runs:" + Widgets + "@dark-theme"]!["workflow_runs"]!.AsArray().Single()!["id"]!);
        Assert.Equal(2, got["repos"]!.AsArray().Count);
        Assert.Equal(42, (int)got["repo:" + Widgets]!["stargazers_count"]!);
        Assert.Equal("v1.2.0", got["release:" + Widgets]!["tag_name"]!.ToString());
        Assert.Equal(23, (int)got["contributions"]!["viewer"]!["contributionsCollection"]!["contributionCalendar"]!["totalContributions"]!);
        Assert.Equal(GitHubStandIn.Login, got["profile"]!["login"]!.ToString());
    }

    /// <summary>
    /// The first profile read reports the remaining call count. A refresh makes the module read
    /// /user again, this time with a weak etag (the W/ prefix) in If-None-Match; the answer is
    /// unchanged, so after 1.5 s the widget has still seen just one github.data.
    /// </summary>
    [Fact]
    public async Task The_pump_sends_the_etag_and_an_unchanged_answer_pushes_nothing()
    {
        await using var rig = await Rig.StartAsync();
        await using var w = await rig.WidgetAsync();
        await SignInAsync(w);
        await AskAsync(w, Watch(new JsonObject { ["feed"] = "profile" }));
        var first = await Data(w, 0, "profile");
        var remaining = (int)first["limit"]!["remaining"]!;
        Assert.Equal(rig.Connect.GitHub.Remaining, remaining);

        await AskAsync(w, new JsonObject { ["type"] = "github.refresh" });
        await SignInTests.Until(() => rig.Count("GET", "/api.github.com/user") == 3);
        var again = rig.Connect.Requests.Last(q => q.Path == "/api.github.com/user");
        Assert.StartsWith("W/\"", again.Headers["if-none-match"]);
        await Task.Delay(1500);
        Assert.Single(w.Seen, m => Type(m) == "github.data");
        // The calls left this hour show under the module.
        var mod = await rig.ModuleAsync(m => m["details"]!.AsArray().Any(d => d!["label"]!.ToString() == "GitHub calls left this hour"));
        // N0 groups thousands by the current culture, so 4999 reads "4,999" under en-US; the test
        // formats the number the same way rather than fixing the string.
        Assert.Equal(remaining.ToString("N0"), mod["details"]!.AsArray().First(d => d!["label"]!.ToString() == "GitHub calls left this hour")!["value"]!.ToString());
    }

    /// <summary>
    /// RetryAfter is set before the first read, so the repos feed's very first answer is already a
    /// limit answer that carries pausedUntil.
    /// </summary>
    [Fact]
    public async Task A_limit_answer_pauses_every_read_until_retry_after()
    {
        await using var rig = await Rig.StartAsync();
        await using var w = await rig.WidgetAsync();
        await SignInAsync(w);
        rig.Connect.GitHub.RetryAfter = 30;

        await AskAsync(w, Watch(new JsonObject { ["feed"] = "repos" }));
        var limited = await Data(w, 0, "repos");
        Assert.Equal("limited", limited["entry"]!["status"]!.ToString());
        Assert.NotNull(limited["limit"]!["pausedUntil"]);
        var asked = rig.Connect.Requests.Count;

        // Until then the module answers for GitHub instead of asking again.
        var get = await AskAsync(w, new JsonObject { ["type"] = "github.get", ["path"] = "/user" });
        // The 429 and its retry-after come from the module itself, counting down from the 30 s
        // asked for; the range 25 to 31 leaves room for time already spent and for rounding.
        Assert.Equal(429, (int)get["status"]!);
        Assert.InRange(int.Parse(get["headers"]!["retry-after"]!.ToString()), 25, 31);
        await AskAsync(w, new JsonObject { ["type"] = "github.refresh" });
        await Task.Delay(2500);
        // Neither the get nor the refresh may go out during the pause, so 2.5 s later the count is
        // still the one taken right after the limited read.
        Assert.Equal(asked, rig.Connect.Requests.Count);
        // Waits for the module's details to show a "Paused until" line.
        var mod = await rig.ModuleAsync(m => m["details"]!.AsArray().Any(d => d!["label"]!.ToString() == "Paused until"));
    }

    [Fact]
    public async Task Get_reads_only_allowed_paths_and_graphql_runs_only_known_queries()
    {
        await using var rig = await Rig.StartAsync();
        await using var w = await rig.WidgetAsync();
        await SignInAsync(w);

        // A plain get returns ok with the body and an etag; sending that etag back gives 304, and
        // a repo that isn't there gives 404 with GitHub's "Not Found" message.
        var user = await AskAsync(w, new JsonObject { ["type"] = "github.get", ["path"] = "/repos/" + Widgets });
        Assert.True((bool)user["ok"]!);
        Assert.Equal(Widgets, user["body"]!["full_name"]!.ToString());
        var etag = user["headers"]!["etag"]!.ToString();
        var same = await AskAsync(w, new JsonObject { ["type"] = "github.get", ["path"] = "/repos/" + Widgets, ["etag"] = etag });
        Assert.Equal(304, (int)same["status"]!);
        var missing = await AskAsync(w, new JsonObject { ["type"] = "github.get", ["path"] = "/repos/nobody/nothing" });
        Assert.Equal(404, (int)missing["status"]!);
        Assert.Equal("Not Found", missing["message"]!.ToString());

        // The path climbing with "..", the one under /orgs, the one with markup in its query and
        // the unnamed GraphQL query are all refused by the module itself, as the unchanged request
        // count proves.
        var asked = rig.Connect.Requests.Count;
        foreach (var path in new[] { "/repos/a/../b", "/orgs/x", "/user?x=<y>" })
        {
            var no = await AskAsync(w, new JsonObject { ["type"] = "github.get", ["path"] = path });
            Assert.Equal("That isn't something Github Connect reads.", no["message"]!.ToString());
        }
        var nq = await AskAsync(w, new JsonObject { ["type"] = "github.graphql", ["name"] = "anything" });
        Assert.Equal("That isn't a query Github Connect runs.", nq["message"]!.ToString());
        Assert.Equal(asked, rig.Connect.Requests.Count);

        // Only named queries run; contrib and prs both go out and their bodies come back under
        // data.viewer.
        var contrib = await AskAsync(w, new JsonObject { ["type"] = "github.graphql", ["name"] = "contrib" });
        Assert.True((bool)contrib["ok"]!);
        Assert.Equal(GitHubStandIn.Login, contrib["body"]!["data"]!["viewer"]!["login"]!.ToString());
        var prs = await AskAsync(w, new JsonObject { ["type"] = "github.graphql", ["name"] = "prs" });
        Assert.Equal(1, (int)prs["body"]!["data"]!["viewer"]!["pullRequests"]!["totalCount"]!);
    }

    [Fact]
    public async Task Writes_change_github_and_the_next_read_shows_it()
    {
        await using var rig = await Rig.StartAsync();
        await using var w = await rig.WidgetAsync();
        await SignInAsync(w);
        await AskAsync(w, Watch(new JsonObject { ["feed"] = "notifications" }, new() { ["feed"] = "runs", ["repo"] = Widgets }));
        // Waiting for two notifications fixes the starting state that the writes below then
        // change.
        await Data(w, 0, "notifications:a", e => e["body"]!.AsArray().Count == 2);
        await Data(w, 0, "runs:" + Widgets);
        // From here each wait starts at a fresh mark, so the two-item body pushed earlier cannot
        // satisfy the check for one.
        var mark = w.Seen.Count;

        var read = await AskAsync(w, new JsonObject { ["type"] = "github.markRead", ["thread"] = "12" });
        Assert.True((bool)read["ok"]!, read.ToJsonString());
        // The module passes GitHub's 205 status through, and exactly one PATCH went to thread 12.
        Assert.Equal(205, (int)read["status"]!);
        Assert.Equal(1, rig.Count("PATCH", "/api.github.com/notifications/threads/12"));
        // Kept alive, the feed is read again soon after a write and shows what it changed.
        await AskAsync(w, Watch(new JsonObject { ["feed"] = "notifications" }, new() { ["feed"] = "runs", ["repo"] = Widgets }));
        await Data(w, mark, "notifications:a", e => e["body"]!.AsArray().Count == 1);
        mark = w.Seen.Count;

        Assert.True((bool)(await AskAsync(w, new JsonObject { ["type"] = "github.markAllRead" }))["ok"]!);
        // Marking all read sends a PUT whose body sets "read" to true, after which the
        // notifications feed comes back empty.
        Assert.Contains("\"read\":true", rig.Connect.Requests.Last(q => q.Method == "PUT").Body);
        await AskAsync(w, Watch(new JsonObject { ["feed"] = "notifications" }, new() { ["feed"] = "runs", ["repo"] = Widgets }));
        await Data(w, mark, "notifications:a", e => e["body"]!.AsArray().Count == 0);
        mark = w.Seen.Count;

        // A run id that isn't a plain number gets the module's own message; for run 501, GitHub's
        // refusal comes back word for word; run 502 is re-run, and the next runs read shows it
        // queued.
        var bad = await AskAsync(w, new JsonObject { ["type"] = "github.rerun", ["repo"] = Widgets, ["run"] = "1;x" });
        Assert.Equal("That isn't an Actions run.", bad["message"]!.ToString());
        var refused = await AskAsync(w, new JsonObject { ["type"] = "github.rerun", ["repo"] = Widgets, ["run"] = "501", ["failed"] = true });
        Assert.Equal("There are no failed jobs to re-run", refused["message"]!.ToString());
        var rerun = await AskAsync(w, new JsonObject { ["type"] = "github.rerun", ["repo"] = Widgets, ["run"] = "502", ["failed"] = true });
        Assert.True((bool)rerun["ok"]!, rerun.ToJsonString());
        Assert.Equal(1, rig.Count("POST", $"/api.github.com/repos/{Widgets}/actions/runs/502/rerun-failed-jobs"));
        await AskAsync(w, Watch(new JsonObject { ["feed"] = "runs", ["repo"] = Widgets }));
        var runs = await Data(w, mark, "runs:" + Widgets, e => e["body"]!["workflow_runs"]![0]!["status"]!.ToString() == "queued");
        // A run that isn't finished keeps the feed live.
        Assert.True((bool)runs["entry"]!["live"]!);
    }

    [Fact]
    public async Task A_browser_preview_reads_but_neither_signs_in_nor_writes()
    {
        // --developer lets the hub admit the test process as a preview. Sign-in happens first
        // through a real widget, disposed at the end of its own using, so the preview meets a
        // module that is already signed in.
        await using var rig = await Rig.StartAsync("--developer");
        await using (var w = await rig.WidgetAsync()) await SignInAsync(w);

        // The test process is no widget host: developer mode lets it in as a preview.
        await using var preview = await rig.Hub.PreviewAsync("github", rig.ApproveAsync);
        var connect = await Rig.AskAsync(preview, new JsonObject { ["type"] = "github.connect", ["token"] = GitHubStandIn.OtherPat });
        Assert.Equal("A browser preview can't sign in to GitHub.", connect["message"]!.ToString());
        var write = await Rig.AskAsync(preview, new JsonObject { ["type"] = "github.markAllRead" });
        Assert.Equal("A browser preview can't change anything on GitHub.", write["message"]!.ToString());
        // No PUT to notifications proves that the refused write never went out, while a read
        // through the preview still succeeds.
        Assert.Equal(0, rig.Count("PUT", "/api.github.com/notifications"));
        var read = await Rig.AskAsync(preview, new JsonObject { ["type"] = "github.get", ["path"] = "/user" });
        Assert.True((bool)read["ok"]!);
    }
}

/// <summary>GitHub's x-poll-interval, which can ask for a longer wait than a feed's own.</summary>
public class PollIntervalTests
{
    [Fact]
    public async Task The_pump_waits_as_long_as_github_asks_before_reading_notifications_again()
    {
        await using var rig = await Rig.StartAsync();
        // Set before the widget signs in, so the 90 s interval applies from the first
        // notifications answer.
        rig.Connect.GitHub.PollInterval = 90;
        await using var w = await rig.WidgetAsync();
        await SignInAsync(w);
        var watch = new JsonObject
        {
            ["type"] = "github.watch",
            ["feeds"] = new JsonArray(new JsonObject { ["feed"] = "notifications", ["every"] = 60 },
                new JsonObject { ["feed"] = "runs", ["repo"] = GitHubStandIn.Login + "/widgets", ["every"] = 20 }),
        };
        await AskAsync(w, (JsonObject)watch.DeepClone());
        await SinceAsync(w, 0, m => Type(m) == "github.data" && m["entry"]!["key"]!.ToString() == "notifications:a");
        // The clock starts at the first notifications push. The loop sends watch again every 12 s
        // and ends after six rounds, at about 72 s. That is past the widget's 60 s, so a second
        // notifications read would have come by then had the 60 s been kept, but short of GitHub's
        // 90 s. Runs asked every 20 s give at least three reads in the same span, which shows that
        // the pump kept going.
        var first = DateTime.UtcNow;

        // The widget asks for notifications every minute and GitHub for 90 s. The runs feed shows the pump going on.
        while (DateTime.UtcNow - first < TimeSpan.FromSeconds(72))
        {
            await Task.Delay(12_000);
            await AskAsync(w, (JsonObject)watch.DeepClone());
        }
        Assert.Equal(1, rig.Count("GET", "/api.github.com/notifications"));
        Assert.True(rig.Count("GET", $"/api.github.com/repos/{GitHubStandIn.Login}/widgets/actions/runs") >= 3);
    }
}
