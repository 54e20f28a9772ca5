// Stand-in for GitHub's device sign-in (github.com/login/device/code, /login/oauth/access_token) and the parts
// of its REST and GraphQL API (api.github.com) the GitHub module reads and writes: the user, notifications,
// issues, repositories, Actions runs, the latest release, pull requests and contributions. Answers carry
// ETags (304 on If-None-Match), rate-limit headers counted down per answer, x-poll-interval on notifications;
// marking read and re-running change what the next read shows.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs.Connect;

public sealed class GitHubStandIn : IStandInRoutes
{
    public const string Login = "mona-standin";
    public const string OtherLogin = "other-standin";
    /// <summary>Personal tokens that sign in as Login and OtherLogin.</summary>
    public const string Pat = "ghp_standin_pat";
    public const string OtherPat = "ghp_standin_other";

    const string Api = "/api.github.com";
    static readonly string[] Participating = ["mention", "review_requested", "assign", "author", "comment", "team_mention"];

    ConnectStandIn _s = null!;
    readonly object _gate = new();

    sealed class Device
    {
        public required string UserCode;
        public required string[] Scopes;
        public DateTimeOffset Expires;
        public DateTimeOffset LastPoll;
        public int Interval;
        public int Pending;
    }
    readonly ConcurrentDictionary<string, Device> _devices = new();

    /// <summary>Polls of a device code answered authorization_pending before it counts as approved.</summary>
    public int PendingAnswers { get; set; } = 1;
    /// <summary>The interval handed out with a device code, in seconds.</summary>
    public int Interval { get; set; } = 1;
    /// <summary>Calls left this hour; every answer but a 304 takes one, and at 0 the API answers 403.</summary>
    public int Remaining { get; set; } = 5000;
    /// <summary>When above 0, the next API answer is a 429 with this retry-after.</summary>
    public int RetryAfter { get; set; }
    /// <summary>GraphQL answers with a RATE_LIMITED error while set.</summary>
    public bool GraphqlLimited { get; set; }
    public int PollInterval { get; set; } = 60;

    readonly Dictionary<string, JsonObject> _users = new()
    {
        [Login] = new() { ["login"] = Login, ["id"] = 1001, ["name"] = "Mona Standin", ["avatar_url"] = "https://avatars.example/1001", ["html_url"] = "https://github.com/" + Login, ["public_repos"] = 2, ["followers"] = 12, ["following"] = 3 },
        [OtherLogin] = new() { ["login"] = OtherLogin, ["id"] = 1002, ["name"] = "", ["avatar_url"] = "https://avatars.example/1002", ["html_url"] = "https://github.com/" + OtherLogin, ["public_repos"] = 0, ["followers"] = 0, ["following"] = 0 },
    };

    sealed record Thread(string Id, string Repo, string Title, string Type, string Reason, DateTimeOffset Updated) { public bool Unread = true; }
    readonly List<Thread> _threads;

    sealed record Repo(string FullName, string Owner, bool Private, string Description, DateTimeOffset Pushed, int Stars);
    readonly List<Repo> _repos;

    sealed class Run
    {
        public required long Id; public required string Repo; public required string Name; public required string Branch;
        public string Status = "completed"; public string? Conclusion = "success"; public int Attempt = 1; public DateTimeOffset Updated;
    }
    readonly List<Run> _runs;

    sealed record Issue(int Number, string Repo, string Title, string Author, string Assignee, string[] Mentions, DateTimeOffset Updated);
    readonly List<Issue> _issues;

    sealed record Pull(int Number, string Repo, string Title, string Author, string[] Reviewers, bool Draft, string Decision, DateTimeOffset Updated);
    readonly List<Pull> _pulls;

    /// <summary>Contributions per day, by login.</summary>
    readonly Dictionary<string, Dictionary<DateOnly, int>> _contrib = new();

    public GitHubStandIn()
    {
        var now = DateTimeOffset.UtcNow;
        string widgets = Login + "/widgets", dots = Login + "/dotfiles";
        _repos =
        [
            new(widgets, Login, false, "Desk widgets", now.AddHours(-2), 42),
            new(dots, Login, true, "", now.AddDays(-3), 0),
        ];
        _threads =
        [
            new("11", widgets, "Add a dark theme", "PullRequest", "review_requested", now.AddMinutes(-30)),
            new("12", widgets, "Crash on start", "Issue", "mention", now.AddHours(-1)),
            new("13", dots, "v0.3.0", "Release", "subscribed", now.AddDays(-1)) { Unread = false },
        ];
        _runs =
        [
            new() { Id = 501, Repo = widgets, Name = "CI", Branch = "main", Updated = now.AddHours(-2) },
            new() { Id = 502, Repo = widgets, Name = "CI", Branch = "dark-theme", Conclusion = "failure", Updated = now.AddMinutes(-40) },
        ];
        _issues =
        [
            new(7, widgets, "Crash on start", OtherLogin, Login, [Login], now.AddHours(-1)),
            new(8, widgets, "Clock drifts", Login, "", [], now.AddDays(-2)),
        ];
        _pulls =
        [
            new(9, widgets, "Add a dark theme", OtherLogin, [Login], false, "REVIEW_REQUIRED", now.AddMinutes(-30)),
            new(10, widgets, "Faster start", Login, [OtherLogin], true, "", now.AddHours(-5)),
        ];
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        _contrib[Login] = new() { [today] = 3, [today.AddDays(-1)] = 1, [today.AddDays(-4)] = 7, [today.AddDays(-9)] = 12 };
    }

    public void Map(IEndpointRouteBuilder app, ConnectStandIn s)
    {
        _s = s;
        s.Tokens[Pat] = new Grant("github", Login, ["repo", "notifications", "read:user"], DateTimeOffset.MaxValue);
        s.Tokens[OtherPat] = new Grant("github", OtherLogin, ["repo", "notifications", "read:user"], DateTimeOffset.MaxValue);

        app.MapPost("/github.com/login/device/code", DeviceCode);
        app.MapPost("/github.com/login/oauth/access_token", AccessToken);

        app.MapGet(Api + "/user", ctx => Read(ctx, (g, _) => Ok(_users[g.User].DeepClone())));
        app.MapGet(Api + "/user/repos", ctx => Read(ctx, (g, q) => Ok(new JsonArray(_repos.Where(r => r.Owner == g.User)
            .OrderByDescending(r => r.Pushed).Take(PerPage(q)).Select(RepoJson).ToArray()))));
        app.MapGet(Api + "/notifications", ctx => Read(ctx, (g, q) => Ok(Notifications(g, q)), notifications: true));
        app.MapGet(Api + "/issues", ctx => Read(ctx, (g, q) => Ok(Issues(g, q))));
        app.MapGet(Api + "/repos/{owner}/{repo}", (HttpContext ctx, string owner, string repo) =>
            Read(ctx, (g, _) => FindRepo(owner, repo) is { } r ? Ok(RepoJson(r)) : NotFound()));
        app.MapGet(Api + "/repos/{owner}/{repo}/actions/runs", (HttpContext ctx, string owner, string repo) =>
            Read(ctx, (g, q) => FindRepo(owner, repo) is { } r ? Ok(Runs(r, q)) : NotFound()));
        // The latest release is a fixed v1.2.0 and exists only for repos whose name ends in
        // /widgets. Any other repo answers 404, as if it had no release.
        app.MapGet(Api + "/repos/{owner}/{repo}/releases/latest", (HttpContext ctx, string owner, string repo) =>
            Read(ctx, (g, _) => FindRepo(owner, repo) is { } r && r.FullName.EndsWith("/widgets")
                ? Ok(new JsonObject { ["tag_name"] = "v1.2.0", ["name"] = "1.2.0", ["html_url"] = $"https://github.com/{r.FullName}/releases/tag/v1.2.0", ["published_at"] = Iso(DateTimeOffset.UtcNow.AddDays(-6)) })
                : NotFound()));

        app.MapMethods(Api + "/notifications/threads/{id}", ["PATCH"], (HttpContext ctx, string id) => Write(ctx, g =>
        {
            var t = _threads.FirstOrDefault(t => t.Id == id && Owns(g, t.Repo));
            if (t is null) return NotFound();
            t.Unread = false;
            return (205, null);
        }));
        app.MapPut(Api + "/notifications", ctx => Write(ctx, g =>
        {
            foreach (var t in _threads.Where(t => Owns(g, t.Repo))) t.Unread = false;
            return (205, null);
        }));
        app.MapPost(Api + "/repos/{owner}/{repo}/actions/runs/{run}/{what}", (HttpContext ctx, string owner, string repo, long run, string what) => Write(ctx, g =>
        {
            // Runs are found in any repo, whether the grant owns it or not. A rerun only sets the
            // run to queued and never moves it on to completed, unlike GitHub, where a queued run
            // proceeds and finishes.
            var r = _runs.FirstOrDefault(r => r.Id == run && r.Repo == owner + "/" + repo);
            if (r is null || what is not ("rerun" or "rerun-failed-jobs")) return NotFound();
            if (r.Status != "completed") return (403, new JsonObject { ["message"] = "This workflow is already running" });
            if (what == "rerun-failed-jobs" && r.Conclusion != "failure") return (403, new JsonObject { ["message"] = "There are no failed jobs to re-run" });
            r.Status = "queued";
            r.Conclusion = null;
            r.Attempt++;
            r.Updated = DateTimeOffset.UtcNow;
            return (201, new JsonObject());
        }));
        app.MapPost(Api + "/graphql", GraphQl);
    }

    static (int, JsonNode?) Ok(JsonNode body) => (200, body);
    static (int, JsonNode?) NotFound() => (404, new JsonObject { ["message"] = "Not Found", ["documentation_url"] = "https://docs.github.com/rest" });
    static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
    /// <summary>
    /// Only per_page is read. There is no page parameter and no Link header, so a list is always
    /// its first page, unlike GitHub, which pages with page and points to the next page in Link.
    /// </summary>
    static int PerPage(IQueryCollection q) => int.TryParse(q["per_page"], out var n) ? Math.Clamp(n, 1, 100) : 30;
    static bool Owns(Grant g, string repo) => repo.StartsWith(g.User + "/");
    /// <summary>
    /// Private repos are found for any signed-in user here, unlike GitHub, which answers 404 for a
    /// private repo the token can't see.
    /// </summary>
    Repo? FindRepo(string owner, string name) => _repos.FirstOrDefault(r => r.FullName.Equals(owner + "/" + name, StringComparison.OrdinalIgnoreCase));

    async Task DeviceCode(HttpContext ctx)
    {
        var f = await ctx.Request.ReadFormAsync();
        // Any non-empty client_id is accepted, unlike GitHub, which issues codes only to a
        // registered app's client id.
        if (string.IsNullOrEmpty(f["client_id"])) { await ConnectStandIn.Json(ctx, new JsonObject { ["error"] = "unauthorized_client" }, 400); return; }
        var device = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        const string letters = "BCDFGHJKLMNPQRSTVWXZ";
        var code = string.Concat(Enumerable.Range(0, 8).Select(i => letters[RandomNumberGenerator.GetInt32(letters.Length)])).Insert(4, "-");
        _devices[device] = new Device
        {
            UserCode = code,
            Scopes = f["scope"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries),
            Expires = DateTimeOffset.UtcNow.AddSeconds(900),
            Interval = Interval,
        };
        await ConnectStandIn.Json(ctx, new JsonObject
        {
            ["device_code"] = device,
            ["user_code"] = code,
            ["verification_uri"] = "https://github.com/login/device",
            ["expires_in"] = 900,
            ["interval"] = Interval,
        });
    }

    async Task AccessToken(HttpContext ctx)
    {
        var f = await ctx.Request.ReadFormAsync();
        string error;
        if (f["grant_type"] != "urn:ietf:params:oauth:grant-type:device_code") error = "unsupported_grant_type";
        else if (!_devices.TryGetValue(f["device_code"].ToString(), out var d)) error = "incorrect_device_code";
        else if (d.Expires < DateTimeOffset.UtcNow) { _devices.TryRemove(f["device_code"].ToString(), out _); error = "expired_token"; }
        else
        {
            lock (d)
            {
                var now = DateTimeOffset.UtcNow;
                // Asking again sooner than the interval earns slow_down and five seconds more.
                if ((now - d.LastPoll).TotalSeconds < d.Interval - 0.2) { d.Interval += 5; d.LastPoll = now; error = "slow_down"; }
                else if (d.Pending++ < PendingAnswers) { d.LastPoll = now; error = "authorization_pending"; }
                else error = "";
            }
            if (error == "")
            {
                _devices.TryRemove(f["device_code"].ToString(), out _);
                // The token always signs in as Login, whoever would have approved the code.
                var token = _s.Issue("gho_", new Grant("github", Login, d.Scopes, DateTimeOffset.MaxValue));
                await ConnectStandIn.Json(ctx, new JsonObject { ["access_token"] = token, ["token_type"] = "bearer", ["scope"] = string.Join(',', d.Scopes) });
                return;
            }
            if (error == "slow_down")
            {
                await ConnectStandIn.Json(ctx, new JsonObject { ["error"] = error, ["interval"] = d.Interval });
                return;
            }
        }
        // The device flow answers its errors with 200 and an error field.
        await ConnectStandIn.Json(ctx, new JsonObject { ["error"] = error });
    }

    /// <summary>Checks the token and the limits, answers, and adds ETag, rate-limit and poll headers.</summary>
    async Task Read(HttpContext ctx, Func<Grant, IQueryCollection, (int Status, JsonNode? Body)> answer, bool notifications = false)
    {
        if (await Gate(ctx) is not { } g) return;
        (int status, JsonNode? body) a;
        lock (_gate) a = answer(g, ctx.Request.Query);
        var text = a.body?.ToJsonString() ?? "";
        var etag = "W/\"" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant() + "\"";
        if (notifications) ctx.Response.Headers["X-Poll-Interval"] = PollInterval.ToString();
        if (a.status == 200 && ctx.Request.Headers.IfNoneMatch.ToString() == etag)
        {
            // A conditional answer that hasn't changed costs nothing.
            Limits(ctx, g, spend: false);
            ctx.Response.Headers.ETag = etag;
            ctx.Response.StatusCode = 304;
            return;
        }
        Limits(ctx, g, spend: true);
        if (a.status == 200) ctx.Response.Headers.ETag = etag;
        await ConnectStandIn.Json(ctx, a.body, a.status);
    }

    async Task Write(HttpContext ctx, Func<Grant, (int Status, JsonNode? Body)> change)
    {
        if (await Gate(ctx) is not { } g) return;
        // Actions need repo; notifications take notifications or repo.
        if (!g.Scopes.Contains("repo") && (ctx.Request.Path.Value!.Contains("/actions/") || !g.Scopes.Contains("notifications")))
        {
            await ConnectStandIn.Json(ctx, new JsonObject { ["message"] = "Resource not accessible by integration" }, 403);
            return;
        }
        (int status, JsonNode? body) a;
        lock (_gate) a = change(g);
        Limits(ctx, g, spend: true);
        if (a.body is null) ctx.Response.StatusCode = a.status;
        else await ConnectStandIn.Json(ctx, a.body, a.status);
    }

    /// <summary>The signed-in grant, or null after answering 401, 403 (limit spent) or 429.</summary>
    async Task<Grant?> Gate(HttpContext ctx)
    {
        if (_s.Bearer(ctx, "github") is not { } g)
        {
            await ConnectStandIn.Json(ctx, new JsonObject { ["message"] = "Bad credentials", ["status"] = "401" }, 401);
            return null;
        }
        // RetryAfter stays set until it is changed, so every call keeps answering 429, unlike
        // GitHub, which lifts a secondary limit once the wait is over.
        if (RetryAfter > 0)
        {
            ctx.Response.Headers.RetryAfter = RetryAfter.ToString();
            Limits(ctx, g, spend: false);
            await ConnectStandIn.Json(ctx, new JsonObject { ["message"] = "You have exceeded a secondary rate limit." }, 429);
            return null;
        }
        if (Remaining <= 0)
        {
            Limits(ctx, g, spend: false);
            await ConnectStandIn.Json(ctx, new JsonObject { ["message"] = "API rate limit exceeded." }, 403);
            return null;
        }
        return g;
    }

    void Limits(HttpContext ctx, Grant g, bool spend)
    {
        // One counter serves every token, and it never refills: the reset header names the next
        // full hour, but Remaining stays as it is, unlike GitHub, which counts per user and
        // restores the limit at the reset time.
        lock (_gate) if (spend && Remaining > 0) Remaining--;
        var now = DateTimeOffset.UtcNow;
        var reset = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, TimeSpan.Zero).AddHours(1);
        var h = ctx.Response.Headers;
        h["X-RateLimit-Limit"] = "5000";
        h["X-RateLimit-Remaining"] = Remaining.ToString();
        h["X-RateLimit-Used"] = (5000 - Remaining).ToString();
        h["X-RateLimit-Reset"] = reset.ToUnixTimeSeconds().ToString();
        h["X-RateLimit-Resource"] = "core";
        h["X-OAuth-Scopes"] = string.Join(", ", g.Scopes);
    }

    JsonArray Notifications(Grant g, IQueryCollection q)
    {
        bool all = q["all"] == "true", mine = q["participating"] == "true";
        return new JsonArray(_threads
            .Where(t => Owns(g, t.Repo) && (all || t.Unread) && (!mine || Participating.Contains(t.Reason)))
            .OrderByDescending(t => t.Updated).Take(PerPage(q))
            .Select(t => (JsonNode)new JsonObject
            {
                // Subject urls are built from the lowercased type and always end in 1, so a pull
                // request gets .../pullrequests/1, unlike GitHub, whose urls use /pulls/ and
                // /issues/ with the real number.
                ["id"] = t.Id,
                ["unread"] = t.Unread,
                ["reason"] = t.Reason,
                ["updated_at"] = Iso(t.Updated),
                ["subject"] = new JsonObject { ["title"] = t.Title, ["type"] = t.Type, ["url"] = $"https://api.github.com/repos/{t.Repo}/{t.Type.ToLowerInvariant()}s/1" },
                ["repository"] = new JsonObject { ["full_name"] = t.Repo, ["owner"] = new JsonObject { ["login"] = t.Repo.Split('/')[0] } },
            }).ToArray());
    }

    JsonArray Issues(Grant g, IQueryCollection q)
    {
        // Every issue is open, and the state, labels and sort parameters are ignored. Filters
        // other than created and mentioned fall back to assigned, unlike GitHub, whose all,
        // subscribed and repos filters widen the list.
        var filter = q["filter"].ToString() is { Length: > 0 } fl ? fl : "assigned";
        return new JsonArray(_issues
            .Where(i => filter switch
            {
                "created" => i.Author == g.User,
                "mentioned" => i.Mentions.Contains(g.User),
                _ => i.Assignee == g.User,
            })
            .OrderByDescending(i => i.Updated).Take(PerPage(q))
            .Select(i => (JsonNode)new JsonObject
            {
                ["number"] = i.Number,
                ["title"] = i.Title,
                ["state"] = "open",
                ["html_url"] = $"https://github.com/{i.Repo}/issues/{i.Number}",
                ["updated_at"] = Iso(i.Updated),
                ["user"] = new JsonObject { ["login"] = i.Author },
                ["repository"] = new JsonObject { ["full_name"] = i.Repo },
            }).ToArray());
    }

    static JsonNode RepoJson(Repo r) => new JsonObject
    {
        ["full_name"] = r.FullName,
        ["name"] = r.FullName.Split('/')[1],
        ["private"] = r.Private,
        ["description"] = r.Description,
        ["html_url"] = "https://github.com/" + r.FullName,
        ["pushed_at"] = Iso(r.Pushed),
        ["stargazers_count"] = r.Stars,
        ["default_branch"] = "main",
        ["owner"] = new JsonObject { ["login"] = r.Owner },
    };

    JsonObject Runs(Repo r, IQueryCollection q)
    {
        var branch = q["branch"].ToString();
        var runs = _runs.Where(x => x.Repo == r.FullName && (branch.Length == 0 || x.Branch == branch)).OrderByDescending(x => x.Id).ToList();
        return new JsonObject
        {
            ["total_count"] = runs.Count,
            ["workflow_runs"] = new JsonArray(runs.Take(PerPage(q)).Select(x => (JsonNode)new JsonObject
            {
                ["id"] = x.Id,
                ["name"] = x.Name,
                ["head_branch"] = x.Branch,
                ["status"] = x.Status,
                ["conclusion"] = x.Conclusion,
                ["run_attempt"] = x.Attempt,
                ["updated_at"] = Iso(x.Updated),
                ["html_url"] = $"https://github.com/{x.Repo}/actions/runs/{x.Id}",
            }).ToArray()),
        };
    }

    /// <summary>Answers the two queries the module sends, told apart by what they select.</summary>
    async Task GraphQl(HttpContext ctx)
    {
        if (await Gate(ctx) is not { } g) return;
        var query = (await JsonNode.ParseAsync(ctx.Request.Body))?["query"]?.GetValue<string>() ?? "";
        // GraphQL calls spend nothing and report the core REST counters, unlike GitHub, which
        // keeps a separate points-based graphql limit.
        Limits(ctx, g, spend: false);
        if (GraphqlLimited)
        {
            await ConnectStandIn.Json(ctx, new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["type"] = "RATE_LIMITED", ["message"] = "API rate limit exceeded" }) });
            return;
        }
        JsonObject data;
        lock (_gate)
        {
            if (query.Contains("contributionCalendar")) data = new JsonObject { ["viewer"] = Contributions(g.User) };
            else if (query.Contains("pullRequests(") && Regex.Match(query, @"review-requested:([\w-]+)") is { Success: true } m)
            {
                var mine = _pulls.Where(p => p.Author == g.User).OrderByDescending(p => p.Updated).ToList();
                var asked = _pulls.Where(p => p.Reviewers.Contains(m.Groups[1].Value)).OrderByDescending(p => p.Updated).ToList();
                data = new JsonObject
                {
                    ["viewer"] = new JsonObject { ["pullRequests"] = new JsonObject { ["totalCount"] = mine.Count, ["nodes"] = new JsonArray(mine.Select(PullJson).ToArray()) } },
                    ["rr"] = new JsonObject { ["issueCount"] = asked.Count, ["nodes"] = new JsonArray(asked.Select(PullJson).ToArray()) },
                };
            }
            else
            {
                data = null!;
            }
        }
        // Any query other than the two recognised ones gets an errors answer, unlike GitHub, which
        // runs any valid query.
        if (data is null)
        {
            await ConnectStandIn.Json(ctx, new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = "This stand-in answers the viewer's pull requests and contributions only." }) });
            return;
        }
        await ConnectStandIn.Json(ctx, new JsonObject { ["data"] = data });
    }

    /// <summary>
    /// The comment count is always 0 and the check rollup always SUCCESS, whatever the pull
    /// request.
    /// </summary>
    JsonNode PullJson(Pull p) => new JsonObject
    {
        ["id"] = "PR_" + p.Number,
        ["number"] = p.Number,
        ["title"] = p.Title,
        ["url"] = $"https://github.com/{p.Repo}/pull/{p.Number}",
        ["isDraft"] = p.Draft,
        ["updatedAt"] = Iso(p.Updated),
        ["author"] = new JsonObject { ["login"] = p.Author, ["avatarUrl"] = _users.GetValueOrDefault(p.Author)?["avatar_url"]?.DeepClone() },
        ["repository"] = new JsonObject { ["nameWithOwner"] = p.Repo, ["owner"] = new JsonObject { ["avatarUrl"] = _users.GetValueOrDefault(p.Repo.Split('/')[0])?["avatar_url"]?.DeepClone() } },
        ["reviewDecision"] = p.Decision.Length > 0 ? p.Decision : null,
        ["comments"] = new JsonObject { ["totalCount"] = 0 },
        ["commits"] = new JsonObject { ["nodes"] = new JsonArray(new JsonObject { ["commit"] = new JsonObject { ["statusCheckRollup"] = new JsonObject { ["state"] = "SUCCESS" } } }) },
    };

    /// <summary>The last 53 weeks, Sunday-first, each day's level by quartile of the busiest day.</summary>
    JsonObject Contributions(string login)
    {
        var days = _contrib.GetValueOrDefault(login) ?? new();
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var start = today.AddDays(-(int)today.DayOfWeek - 52 * 7);
        int max = days.Values.DefaultIfEmpty(0).Max(), total = 0;
        var weeks = new JsonArray();
        for (var w = start; w <= today; w = w.AddDays(7))
        {
            var list = new JsonArray();
            for (var d = w; d < w.AddDays(7) && d <= today; d = d.AddDays(1))
            {
                var n = days.GetValueOrDefault(d);
                total += n;
                var level = n == 0 ? "NONE" : ((n * 4 + max - 1) / max) switch { 1 => "FIRST_QUARTILE", 2 => "SECOND_QUARTILE", 3 => "THIRD_QUARTILE", _ => "FOURTH_QUARTILE" };
                list.Add(new JsonObject { ["date"] = d.ToString("yyyy-MM-dd"), ["contributionCount"] = n, ["contributionLevel"] = level });
            }
            weeks.Add(new JsonObject { ["contributionDays"] = list });
        }
        return new JsonObject
        {
            ["login"] = login,
            ["contributionsCollection"] = new JsonObject
            {
                ["contributionCalendar"] = new JsonObject { ["totalContributions"] = total, ["weeks"] = weeks },
            },
        };
    }
}
