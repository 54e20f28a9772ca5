/*
 * Lets hub clients read a fixed set of GitHub REST and GraphQL resources, and make a few changes
 * there, through the signed-in account, without ever seeing it. Widgets send "watch" lists of feed
 * specs; each spec becomes a shared Feed keyed by what it reads, and a two-second timer calls
 * Pump, which starts at most two loads at a time. Load reads GitHub, Take folds the answer and the
 * rate-limit headers into the feed, and Push sends the changed entry to every client that watched
 * it within the last minute. All feed and limit state is guarded by one lock, and each client's
 * Watcher has its own lock.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZalmeDor.Connect;
using SolvaRo.Modules.Connect;

namespace SolvaRo.Modules.GitHub;

/// <summary>
/// Github Connect, served to widgets the same way the other connect modules are.
///
/// Widgets never reach GitHub themselves, so they ask the hub instead. The hub holds a short lease on
/// what they asked for: as long as one is still asking, GitHub is polled and the answer pushed to it, and
/// reads stay at a couple of in-flight calls so a busy dashboard never queues up behind itself. GitHub sets
/// the pace, read off its own x-poll-interval and rate-limit answers, so a quiet afternoon costs nothing.
/// </summary>
public sealed class GitHubModule : ConnectModule
{
    protected override ProviderSpec Provider => Providers.GitHub;

    /// <summary>
    /// Guards _feeds, _busy, _pauseUntil and the rate fields, and every Feed's mutable state, so
    /// Pump, Load and Watch can run on different threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, Feed> _feeds = new();

    // A poll every two seconds decides what is due, so a widget's whole dashboard can share one tick.
    // Per-feed timers would fire in their own time, and concurrent calls have to share one limit.
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Count of Load calls started by Pump and not yet finished; Pump adds and Load subtracts, both
    /// under _gate.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Module-wide counter, so every visible change to any feed gets a Rev larger than all before
    /// it.
    /// </summary>
    private long _rev;
    private DateTime _pauseUntil;
    /// <summary>
    /// Stays -1 until a response carries x-ratelimit-remaining, and Limit reports it as null until
    /// then.
    /// </summary>
    private int _remaining = -1;
    /// <summary>
    /// Reset time in Unix milliseconds, converted by Rate from the header's seconds; 0 means none
    /// seen yet.
    /// </summary>
    private long _reset;
    /// <summary>
    /// Login the cached feeds were read under: "" when signed out, "?" when ready but no login was
    /// given.
    /// </summary>
    private string _who = "";

    /// <summary>
    /// Seconds a watch keeps a feed polled and a client receiving its pushes; a quarter of it, 15
    /// seconds, is also the shortest gap between polls of one feed.
    /// </summary>
    private const int Lease = 60;
    /// <summary>
    /// At most this many feed loads run at once across all clients.
    /// </summary>
    private const int Parallel = 2;

    private const string Contributions =
        "query { viewer { login contributionsCollection { contributionCalendar { totalContributions " +
        "weeks { contributionDays { date contributionCount contributionLevel } } } } } }";

    public override ModuleInfo Info { get; } = new()
    {
        Id = "github",
        Name = "Github Connect",
        Summary = "Your GitHub for the Github Connect widget: notifications, pull requests, Actions and more.",
        Description =
            "Signs you in to GitHub with a code you approve on github.com, then brings the widget your " +
            "notifications, pull requests and review requests, Actions runs, issues, repositories and " +
            "contributions. The sign-in stays encrypted on this PC; widgets never see it, and only widgets " +
            "you allow can use it.",
        Image = "github.webp",
        UsedBy = new[] { "Github Connect (iCUE)" },
        GuideUrl = "https://hub.example/guides/github-connect-setup",
        Guide = new ModuleGuide
        {
            Title = "Set up Github Connect",
            Steps = new[]
            {
                new GuideStep
                {
                    Title = "Connect GitHub",
                    Items = new[]
                    {
                        "Choose Connect GitHub here, or Connect on the widget.",
                        "GitHub opens in your browser with a code. Check it matches, then approve ZalmeDor.",
                        "Or scan the QR code on the widget with your phone and approve there.",
                    },
                    Tip = "SolvaRo never sees your password. Disconnect here any time.",
                },
                new GuideStep
                {
                    Title = "Allow the widget",
                    Text = "The first time the widget connects, SolvaRo asks you to allow it, with a code the " +
                           "widget shows too.",
                },
                new GuideStep
                {
                    Title = "Pick what it shows",
                    Items = new[]
                    {
                        "In the widget's settings, pick notifications, pull requests, Actions runs, issues, a " +
                        "repository, contributions or your profile.",
                        "Private repositories show too: GitHub asks for that access when you connect.",
                    },
                    Bullets = true,
                },
            },
        },
    };

    // What is read from GitHub is built from these checked names, never from a widget's raw text.
    private static readonly Regex RepoRx = new(@"^[\w.-]+/[\w.-]+\z", RegexOptions.Compiled);

    /// <summary>
    /// Only these endpoints, with an optional query string of up to 300 listed characters, can be
    /// read by a "get"; "/repos/a/b/actions/runs?per_page=5" passes, "/repos/a/b/issues" does not.
    /// </summary>
    private static readonly Regex PathRx = new(
        @"^/(user|user/repos|notifications|issues|repos/[\w.-]+/[\w.-]+" +
        @"(/releases/latest|/actions/runs)?)(\?[\w=&%.,:+-]{0,300})?\z",
        RegexOptions.Compiled);

    // My own open pull requests, and those I'm requested to review.
    // `reviewDecision` is whether each one is approved or still waiting on a review, and `updatedAt` is
    // last activity, so the widget can order and mark them without asking anyone else.
    private static string PullsQuery(string login) =>
        "query { viewer { pullRequests(first: 20, states: OPEN, orderBy: {field: UPDATED_AT, direction: DESC}) " +
        "{ totalCount nodes { ...P } } } rr: search(query: \"is:open is:pr archived:false review-requested:" +
        login + "\", type: ISSUE, first: 20) { issueCount nodes { ... on PullRequest { ...P } } } } " +
        "fragment P on PullRequest { id number title url isDraft updatedAt author { login avatarUrl } " +
        "repository { nameWithOwner owner { avatarUrl } } reviewDecision comments { totalCount } " +
        "commits(last: 1) { nodes { commit { statusCheckRollup { state } } } } }";

    /// <summary>One cached answer that somebody is still asking for, shared by every watcher of it.</summary>
    private sealed class Feed
    {
        /// <summary>
        /// Encodes the kind and its parameters, so every widget asking for the same thing shares
        /// one Feed.
        /// </summary>
        public required string Key;
        public required string Kind;
        public string? Path;
        public string? Gql;
        /// <summary>
        /// Set from the floor passed to ce in Spec.
        /// </summary>
        public int Min;
        /// <summary>
        /// Seconds wanted between polls; Watch lowers it at once when a client asks faster, and
        /// raises it only after a minute without a change.
        /// </summary>
        public int Every;
        /// <summary>
        /// Last time any client watched this feed; Pump stops polling it after 60 seconds and drops
        /// it after 180.
        /// </summary>
        public DateTime Wanted;
        public DateTime EveryAt;
        /// <summary>
        /// Earliest time Pump may load it again; "refresh" and Soon move it forward.
        /// </summary>
        public DateTime Next;
        public JsonNode? Body;

        /// <summary>
        /// True only for a runs feed holding a run whose status is anything but "completed", which
        /// makes Take poll it at least every 20 seconds.
        /// </summary>
        public bool Live
        {
            get
            {
                if (Kind == "runs" && Body?["workflow_runs"] is JsonArray rs)
                {
                    return rs.Any(r => r?["status"]?.GetValue<string>() != "completed");
                }

                return false;
            }
        }

        /// <summary>
        /// Sent back as If-None-Match on the next GET, so an unchanged resource answers 304; only
        /// REST feeds use it.
        /// </summary>
        public string Etag = "";
        /// <summary>
        /// Unix milliseconds of the last fresh body or 404; 0 reports as null.
        /// </summary>
        public long At;
        /// <summary>
        /// Copied from _rev on each visible change; Watcher.Sent compares against it to decide
        /// whether a body must be resent.
        /// </summary>
        public long Rev;
        public string Status = "loading";
        public string Message = "";
        /// <summary>
        /// Seconds from GitHub's x-poll-interval, used as a floor for the next poll.
        /// </summary>
        public int Poll;
        /// <summary>
        /// Set while a Load is in flight, so Pump never starts a second load of the same feed.
        /// </summary>
        public bool Loading;
    }

    /// <summary>Which feeds one client last heard about, so a change reaches it and nothing more.</summary>
    private sealed class Watcher
    {
        /// <summary>
        /// Feed key to the last time this client watched it; Push skips keys older than Lease.
        /// </summary>
        public readonly Dictionary<string, DateTime> Keys = new();
        /// <summary>
        /// Feed key to the Rev this client last received, so Watch can leave the body out when
        /// nothing changed.
        /// </summary>
        public readonly Dictionary<string, long> Sent = new();
    }

    /// <summary>
    /// Captures the current login before the first tick, then calls Pump every two seconds,
    /// starting after two.
    /// </summary>
    protected override Task OnConnectStartAsync()
    {
        _who = SignedIn ? Login : "";
        _timer = new System.Threading.Timer(_ => Pump(), null, 2000, 2000);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the tick and drops all cached feeds, so a restart reads everything fresh.
    /// </summary>
    protected override Task OnConnectStopAsync()
    {
        _timer?.Dispose();
        _timer = null;
        lock (_gate)
        {
            _feeds.Clear();
        }

        return Task.CompletedTask;
    }

    // Cached answers belong to the account they were read under. Signing in as somebody else must not leave
    // the old repositories answering, and a fresh answer has to reach every watcher even if the feed was
    // asked for with last poll's ETag.
    protected override void OnAccountChanged(JsonObject? account)
    {
        // An account object with status "ready" yields its login, or "?" if none is given; any
        // other status or null yields "", so a sign-out also counts as a change.
        var who = account?["status"]?.GetValue<string>() == "ready" ? account["user"]?["login"]?.GetValue<string>() ?? "?" : "";
        if (who == _who)
        {
            return;
        }

        _who = who;
        lock (_gate)
        {
            _feeds.Clear();
            _pauseUntil = default; // earned by the last account's requests, not this one's
        }

        foreach (var c in Clients)
        {
            if (c.Tag is Watcher w)
            {
                lock (w)
                {
                    // Clearing Sent makes the next watch for each key carry the full body,
                    // whatever Rev it had.
                    w.Keys.Clear();
                    w.Sent.Clear();
                }
            }
        }

        // Tells every client to discard what it shows and watch again.
        BroadcastAsync(new JsonObject { ["type"] = "github.reset" });
    }

    protected override async Task OnModuleMessageAsync(HubClient client, string what, JsonNode msg, Reply reply)
    {
        switch (what)
        {
            // Replies with entries for the feeds asked for, then lets Pump start due loads.
            case "watch":
                await reply(true, "", Watch(client, msg));
                return;

            case "refresh":
                // Asks again now (retrying after the limit lifted, or the account changed).
                lock (_gate)
                {
                    foreach (var f in _feeds.Values)
                    {
                        // A default Next sorts first and is already due, so the next Pump reloads
                        // every feed, still limited to two at a time.
                        f.Next = default;
                    }
                }

                Pump();
                await reply(true, "", null);
                return;

            case "get":
            case "graphql":
                break;

            // Any other message name goes to WriteAsync, which acts only on the three write names.
            default:
                await WriteAsync(client, what, msg, reply);
                return;
        }

        if (!SignedIn || Accounts is not { } acc)
        {
            await reply(false, "Connect GitHub first.", new JsonObject { ["status"] = 401 });
            return;
        }

        // The limit is GitHub's to lift, not this PC's. Until then there is nothing to be gained by
        // asking again, and asking again is exactly how the pause keeps extending itself.
        if (DateTime.UtcNow < _pauseUntil)
        {
            // Retry-after is the remaining pause in whole seconds plus one, so 42.7 seconds left
            // is sent as 43.
            await reply(false, "GitHub's limit is reached for now.", new JsonObject
            {
                ["status"] = 429,
                ["headers"] = new JsonObject { ["retry-after"] = ((int)(_pauseUntil - DateTime.UtcNow).TotalSeconds + 1).ToString() },
            });
            return;
        }

        JsonObject r;
        if (what == "get")
        {
            var path = Str(msg, "path");
            var etag = Str(msg, "etag");
            // The regex allows dots in owner and repo names, so ".." is refused separately to keep
            // the path from climbing out.
            if (!PathRx.IsMatch(path) || path.Contains(".."))
            {
                await reply(false, "That isn't something Github Connect reads.", new JsonObject { ["status"] = 0 });
                return;
            }

            // An ETag is forwarded only when it is 1 to 199 characters long; otherwise the GET is
            // unconditional.
            r = await acc.Request(P, "GET", path, null, null, etag.Length is > 0 and < 200
                ? new JsonObject { ["If-None-Match"] = etag }
                : null);
        }
        else
        {
            // Only the two built-in queries run; "prs" also needs a login made of word characters
            // and hyphens, since it is pasted into the search string.
            var query = Str(msg, "name") switch
            {
                "prs" when Login.Length > 0 && Regex.IsMatch(Login, @"^[\w-]+\z") => PullsQuery(Login),
                "contrib" => Contributions,
                _ => null,
            };
            if (query == null)
            {
                await reply(false, "That isn't a query Github Connect runs.", new JsonObject { ["status"] = 0 });
                return;
            }

            r = await acc.Request(P, "POST", "/graphql", null, new JsonObject { ["query"] = query });
        }

        // Direct reads update the shared limit too, so the feeds' pacing reflects them.
        lock (_gate)
        {
            Rate(r["headers"] as JsonObject);
        }

        var ok = r["ok"]?.GetValue<bool>() ?? false;
        var m = r["message"]?.GetValue<string>() ?? "";
        // ok and message travel as the reply's own arguments, so they are taken out of the body
        // passed along with them.
        r.Remove("ok");
        r.Remove("message");
        await reply(ok, m, r);
    }

    // Everything here changes something on GitHub, on the strength of an account the widget asked
    // for. Write access has to be turned on where the user signs in: GitHub draws the line.
    private async Task WriteAsync(HubClient client, string what, JsonNode msg, Reply reply)
    {
        // Any other message name returns here without a reply.
        if (what is not ("markRead" or "markAllRead" or "rerun"))
        {
            return;
        }

        // Clients connected through developer mode may read but never write.
        if (client.ViaDeveloperMode)
        {
            await reply(false, "A browser preview can't change anything on GitHub.", null);
            return;
        }

        if (!SignedIn || Accounts is not { } wacc)
        {
            await reply(false, "Connect GitHub first.", null);
            return;
        }

        JsonObject wr;
        switch (what)
        {
            case "markRead":
            {
                var thread = Str(msg, "thread");
                // A thread id must be 1 to 20 digits, as it is appended to the path.
                if (!Regex.IsMatch(thread, @"^\d{1,20}\z"))
                {
                    await reply(false, "That isn't a notification.", null);
                    return;
                }

                wr = await wacc.Request(P, "PATCH", "/notifications/threads/" + thread);
                // Reloads every notifications feed shortly afterwards without an ETag, so the read
                // state shows up.
                Soon("notifications");
                break;
            }

            case "markAllRead":
                wr = await wacc.Request(P, "PUT", "/notifications", null, new JsonObject { ["read"] = true });
                Soon("notifications");
                break;

            default:
                var repo = Str(msg, "repo");
                var run = Str(msg, "run");
                if (!RepoRx.IsMatch(repo) || repo.Contains("..") || !Regex.IsMatch(run, @"^\d{1,20}\z"))
                {
                    await reply(false, "That isn't an Actions run.", null);
                    return;
                }

                // A "failed" flag that is exactly true reruns only the failed jobs; anything else
                // reruns the whole run.
                var failed = msg["failed"] is JsonValue fv && fv.TryGetValue<bool>(out var fb) && fb;
                wr = await wacc.Request(P, "POST",
                    $"/repos/{repo}/actions/runs/{run}/" + (failed ? "rerun-failed-jobs" : "rerun"));
                // Matched as a prefix, so feeds for any branch of this repository reload too.
                Soon("runs:" + repo);
                break;
        }

        // The message falls back from the reply's own message to the body's message, then to a 403
        // text, then a generic retry text; success always sends an empty message.
        var wok = wr["ok"]?.GetValue<bool>() ?? false;
        var wstatus = wr["status"]?.GetValue<int>() ?? 0;
        var wm = wok ? "" :
            wr["message"]?.GetValue<string>() is { Length: > 0 } ? wr["message"]!.GetValue<string>()
            : wr["body"]?["message"]?.GetValue<string>() is { Length: > 0 } bm ? bm
            : wstatus == 403 ? "GitHub didn't allow that."
            : "GitHub didn't do it. Try again.";
        await reply(wok, wm, new JsonObject { ["status"] = wstatus });
    }

    private JsonObject Watch(HubClient client, JsonNode msg)
    {
        // The first watch from a client attaches a Watcher to its Tag, reused on later watches.
        var w = client.Tag as Watcher ?? (Watcher)(client.Tag = new Watcher());
        var now = DateTime.UtcNow;
        var outp = new JsonArray();
        var seen = new HashSet<string>();

        if (msg["feeds"] is JsonArray arr)
        {
            // Only the first 24 objects in the list are read; other entries and specs Spec rejects
            // are skipped.
            foreach (var it in arr.OfType<JsonObject>().Take(24))
            {
                var spec = Spec(it);
                if (spec == null)
                {
                    continue;
                }

                Feed f;
                lock (_gate)
                {
                    // A new key stores the freshly built spec; an existing key keeps its cached
                    // body, ETag and Rev.
                    if (!_feeds.TryGetValue(spec.Key, out var cur))
                    {
                        _feeds[spec.Key] = cur = spec;
                    }

                    cur.Wanted = now;

                    // The element asks faster when something on screen is still moving.
                    if (spec.Every < cur.Every || (now - cur.EveryAt).TotalSeconds > 60)
                    {
                        // The fastest rate asked within the last minute wins; a slower rate takes
                        // over only once a minute has passed since the rate last changed.
                        cur.Every = spec.Every;
                        cur.EveryAt = now;
                    }

                    f = cur;
                }

                // A key listed twice in one message yields one entry.
                if (seen.Add(f.Key))
                {
                    lock (w)
                    {
                        w.Keys[f.Key] = now;
                        // The body is included when this client never got this key or got an older
                        // Rev; a client already up to date gets only status.
                        var changed = !w.Sent.TryGetValue(f.Key, out var sent) || sent != f.Rev;
                        w.Sent[f.Key] = f.Rev;
                        outp.Add(Entry(f, changed));
                    }
                }
            }
        }

        // Starts loads for any feeds just added, rather than waiting for the next tick.
        Pump();
        return new JsonObject { ["feeds"] = outp, ["limit"] = Limit() };
    }

    /// <summary>
    /// Each field is null when unknown or not in force; pausedUntil is in Unix milliseconds.
    /// </summary>
    private JsonObject Limit() => new()
    {
        ["remaining"] = _remaining < 0 ? null : _remaining,
        ["reset"] = _reset == 0 ? null : _reset,
        ["pausedUntil"] = _pauseUntil > DateTime.UtcNow ? new DateTimeOffset(_pauseUntil).ToUnixTimeMilliseconds() : null,
    };

    /// <summary>
    /// The body is deep-cloned so the entry can be serialized while Take replaces the feed's body
    /// under the lock.
    /// </summary>
    private static JsonObject Entry(Feed f, bool body)
    {
        var e = new JsonObject
        {
            ["key"] = f.Key,
            ["feed"] = f.Kind,
            ["status"] = f.Status,
            ["message"] = f.Message,
            ["at"] = f.At == 0 ? null : f.At,
            ["live"] = f.Live,
        };
        if (body)
        {
            e["body"] = f.Body?.DeepClone();
        }

        return e;
    }

    /// <summary>
    /// Returns the trimmed string, or "" when the key is missing or not a string, so callers only
    /// check the text.
    /// </summary>
    private static string Str(JsonNode msg, string key) => msg[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";
    private static bool Flag(JsonNode msg, string key) => msg[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>A feed name, read only ever into data built here, so this is the whole of what's asked.</summary>
    private Feed? Spec(JsonObject p)
    {
        // Every read is built from the kind, a few flags and the checked repo and branch below;
        // other fields in the spec are ignored.
        var kind = Str(p, "feed");
        var login = Login;
        // Seconds between polls asked by the widget, 120 when absent or not an integer.
        var asked = p["every"] is JsonValue e && e.TryGetValue<int>(out var n) ? n : 120;

        var repo = Str(p, "repo");
        // A repo name is "owner/name" of word characters, dots and hyphens, without "..", at most
        // 140 characters.
        var okRepo = RepoRx.IsMatch(repo) && !repo.Contains("..") && repo.Length <= 140;

        // Clamps the asked rate between the kind's floor and an hour: asked 10 with floor 20 gives
        // 20, asked 5000 gives 3600, and the default 120 stays 120.
        Feed ce(string key, int min, string? path = null, string? gql = null) => new()
        {
            Key = key,
            Kind = kind,
            Path = path,
            Gql = gql,
            Min = min,
            Every = Math.Clamp(Math.Max(asked, min), min, 3600),
            EveryAt = DateTime.UtcNow,
        };

        switch (kind)
        {
            case "notifications":
            {
                var mine = Flag(p, "participating");
                var all = Flag(p, "all");
                // Participating-only with all set gives key "notifications:p+", so each flag
                // combination is its own feed.
                return ce("notifications:" + (mine ? "p" : "a") + (all ? "+" : ""), Lease,
                    "/notifications?per_page=50" + (mine ? "&participating=true" : "") + (all ? "&all=true" : ""));
            }

            case "pulls":
                // The login is pasted into the search query, so pulls are refused until the login
                // is known and plain.
                return login.Length > 0 && Regex.IsMatch(login, @"^[\w-]+\z")
                    ? ce("pulls:" + login, Lease, gql: PullsQuery(login))
                    : null;

            case "issues":
            {
                var flt = Str(p, "filter");
                // Only "created" and "mentioned" pass through; any other filter becomes
                // "assigned".
                var kept = flt is "created" or "mentioned" ? Str(p, "filter") : "assigned";
                return ce("issues:" + kept, 30,
                    "/issues?filter=" + kept + "&state=open&sort=updated&per_page=50");
            }

            case "runs":
            {
                if (!okRepo)
                {
                    return null;
                }

                var branch = Str(p, "branch");
                // The branch is escaped into the query string, but control characters and very
                // long names are refused outright.
                if (branch.Length > 200 || branch.Any(char.IsControl))
                {
                    return null;
                }

                // Branch "main" on "a/b" gives key "runs:a/b@main" and path
                // "/repos/a/b/actions/runs?per_page=20&branch=main".
                return ce("runs:" + repo + (branch.Length > 0 ? "@" + branch : ""), 20,
                    "/repos/" + repo + "/actions/runs?per_page=20" +
                    (branch.Length > 0 ? "&branch=" + Uri.EscapeDataString(branch) : ""));
            }

            case "repos":
                return ce("repos", 300, "/user/repos?sort=pushed&per_page=100");

            case "repo":
                return okRepo ? ce("repo:" + repo, 30, "/repos/" + repo) : null;

            case "release":
                return okRepo ? ce("release:" + repo, 600, "/repos/" + repo + "/releases/latest") : null;

            case "contributions":
                return ce("contributions", 300, gql: Contributions);

            case "profile":
                return ce("profile", 300, "/user");

            default:
                return null;
        }
    }

    /// <summary>
    /// Makes matching feeds due in 2.5 seconds and drops their ETags, so the next read returns a
    /// full body instead of a 304.
    /// </summary>
    private void Soon(string prefix)
    {
        lock (_gate)
        {
            foreach (var f in _feeds.Values)
            {
                if (f.Key.StartsWith(prefix))
                {
                    f.Next = DateTime.UtcNow.AddSeconds(2.5);
                    f.Etag = "";
                }
            }
        }
    }

    /// <summary>
    /// Does nothing while signed out or paused; otherwise expires idle feeds and claims due ones
    /// under the lock, then starts their loads outside it.
    /// </summary>
    private void Pump()
    {
        if (!SignedIn || Accounts == null)
        {
            return;
        }

        var now = DateTime.UtcNow;
        if (now < _pauseUntil)
        {
            return;
        }

        var starts = new List<Feed>();
        lock (_gate)
        {
            // Feeds no client has watched for three minutes are dropped, so their cached bodies go
            // too.
            foreach (var k in _feeds.Where(x => (now - x.Value.Wanted).TotalSeconds > 180).Select(x => x.Key).ToList())
            {
                _feeds.Remove(k);
            }

            // Visiting in Next order lets the most overdue feeds take the two slots first.
            foreach (var f in _feeds.Values.OrderBy(f => f.Next))
            {
                // Counts loads already running plus those claimed in this pass, so two ticks
                // together never exceed Parallel.
                if (_busy + starts.Count >= Parallel)
                {
                    break;
                }

                // Feeds watched 60 to 180 seconds ago stay cached but are not polled until watched
                // again.
                if (f.Loading || (now - f.Wanted).TotalSeconds > Lease || now < f.Next)
                {
                    continue;
                }

                f.Loading = true;
                starts.Add(f);
            }

            _busy += starts.Count;
        }

        foreach (var f in starts)
        {
            // Not awaited: each load runs on its own, and Load releases its slot and its Loading
            // flag when done.
            _ = Load(f);
        }
    }

    /// <summary>
    /// Reads one feed and pushes the result; it must release the slot Pump claimed whatever
    /// happens, which is why a failed request becomes an offline result rather than an exception.
    /// </summary>
    private async Task Load(Feed f)
    {
        // Captured before the request, so an answer read under a previous account is discarded.
        var who = _who;
        JsonObject r;
        try
        {
            // GraphQL feeds always POST their query; REST feeds GET their path, conditionally when
            // an ETag is held.
            r = Accounts is not { } acc ? new JsonObject { ["ok"] = false, ["status"] = 0 }
                : f.Gql != null
                    ? await acc.Request(P, "POST", "/graphql", null, new JsonObject { ["query"] = f.Gql })
                    : await acc.Request(P, "GET", f.Path!, null, null, f.Etag.Length > 0
                        ? new JsonObject { ["If-None-Match"] = f.Etag }
                        : null);
        }
        catch (Exception ex)
        {
            // An exception becomes status 0, which Take treats as offline and retries within 30
            // seconds.
            r = new JsonObject { ["ok"] = false, ["status"] = 0, ["message"] = ex.Message };
        }

        bool changed;
        lock (_gate)
        {
            // Released before the early return, so a dropped or stale feed still frees its slot.
            _busy--;
            f.Loading = false;
            if (who != _who || !_feeds.ContainsKey(f.Key))
            {
                return; // the account changed under it, or somebody stopped asking
            }

            // Push runs outside the lock, since it awaits network sends to each client.
            changed = Take(f, r);
        }

        if (changed)
        {
            await Push(f);
        }
    }

    /// <summary>Reads one answer into the feed. Returns whether anything a widget sees has changed.</summary>
    private bool Take(Feed f, JsonObject r)
    {
        // Decides a status from the answer in order: 304, success, a GraphQL rate-limit error,
        // unreachable, 401, a rate-limit 403 or 429, 404, then any other error; then it schedules
        // the next poll.
        var now = DateTime.UtcNow;
        var h = r["headers"] as JsonObject ?? new JsonObject();
        string H(string n) => h[n]?.GetValue<string>() ?? "";

        var status = r["status"]?.GetValue<int>() ?? 0;
        var ok = r["ok"]?.GetValue<bool>() ?? false;
        var body = r["body"];
        // Rate-limit headers are recorded for every answer, failures included.
        Rate(h);

        var prevStatus = f.Status;
        var prevMsg = f.Message;
        var changed = false;
        var every = f.Every;

        // Only the first GraphQL error is considered, and only for GraphQL feeds.
        var err = f.Gql != null && body?["errors"] is JsonArray ea && ea.Count > 0 ? ea[0] : null;

        if (status == 304)
        {
            // Nothing has changed, which counts as an answer: it holds the limit and keeps the last one.
            f.Status = "ok";
            f.Message = "";
        }
        else if (ok && (err == null || body?["data"] != null))
        {
            // A body that is a bare value rather than an object or array is reported as unexpected
            // instead of being cached.
            if (body is JsonValue)
            {
                f.Status = "error";
                f.Message = "GitHub sent something unexpected.";
            }
            else
            {
                // GraphQL feeds keep only the data part; REST feeds keep the whole body.
                f.Body = f.Gql == null ? body?.DeepClone() : body?["data"]?.DeepClone();
                f.Etag = H("etag");
                f.Status = "ok";
                f.Message = "";
                f.At = Ms(now);
                changed = true;
            }
        }
        else if (err?["type"]?.GetValue<string>() is { } qt && qt.Contains("RATE_LIMITED"))
        {
            // GitHub's own proof inside a graphql 200: the quota is gone until it refills.
            f.Status = "limited";
            f.Message = "GitHub's limit is reached for now.";
            // Pauses every request from this module for at least ten minutes, keeping any longer
            // pause already set.
            _pauseUntil = Max(_pauseUntil, now.AddMinutes(10));
        }
        else if (status == 0)
        {
            // GitHub couldn't be reached at all. Honest about it, and quick to retry, while the last
            // fetched data stays in place.
            f.Status = "offline";
            f.Message = r["message"]?.GetValue<string>() ?? "";
            every = Math.Min(every, 30);
        }
        else if (status == 401)
        {
            f.Status = "auth";
            f.Message = r["message"]?.GetValue<string>() ?? "Connect GitHub again.";
        }
        else if (status is 403 or 429 && (H("x-ratelimit-remaining") == "0" || H("retry-after").Length > 0))
        {
            f.Status = "limited";
            f.Message = "GitHub's limit is reached for now.";
            // A retry-after of "30" pauses 30 seconds, a non-numeric one 60; without it the known
            // reset time is used, else one minute; a time already past becomes one minute from
            // now.
            var until = H("retry-after").Length > 0 ? now.AddSeconds(int.TryParse(H("retry-after"), out var s) ? s : Lease)
                : _reset > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(_reset).UtcDateTime
                : now.AddMinutes(1);
            _pauseUntil = Max(_pauseUntil, until > now ? until : now.AddMinutes(1));
        }
        else if (status == 404)
        {
            // The repository was deleted or went private, which isn't an error the widget fixes.
            f.Status = "missing";
            f.Message = "";
            // Clearing a body a widget holds is a visible change; a feed that never had one
            // changes only through its status.
            if (f.Body != null)
            {
                changed = true;
            }

            f.Body = null;
            f.At = Ms(now);
        }
        else
        {
            f.Status = status == 403 ? "forbidden" : "error";
            f.Message = err?["message"]?.GetValue<string>() ?? body?["message"]?.GetValue<string>() ?? r["message"]?.GetValue<string>() ?? "";
        }

        // Only a positive integer header replaces the stored interval; otherwise the previous one
        // keeps applying.
        if (int.TryParse(H("x-poll-interval"), out var pi) && pi > 0)
        {
            f.Poll = pi;
        }

        if (f.Live)
        {
            every = Math.Min(every, 20);
        }

        // Below 500 calls left, every feed polls half as often.
        if (_remaining >= 0 && _remaining < 500)
        {
            every *= 2;
        }

        // The next poll is the largest of the rate, GitHub's interval and 15 seconds: a live runs
        // feed at 20 with 300 calls left becomes 40, and a poll interval of 60 makes it 60.
        f.Next = now.AddSeconds(Math.Max(Math.Max(every, f.Poll), Lease >> 2));

        // A change of status or message alone, such as going offline, also counts, so watchers
        // hear about it without a new body.
        var outChanged = changed || f.Status != prevStatus || f.Message != prevMsg;
        if (outChanged)
        {
            f.Rev = ++_rev;
        }

        return outChanged;
    }

    private void Rate(JsonObject? h)
    {
        // Unparsable or missing headers leave the previous values in place.
        if (h?["x-ratelimit-remaining"]?.GetValue<string>() is { } rem && int.TryParse(rem, out var n))
        {
            _remaining = n;
        }

        if (h?["x-ratelimit-reset"]?.GetValue<string>() is { } rst && long.TryParse(rst, out var sec))
        {
            // The header is in seconds; it is stored in milliseconds to match the Unix times sent
            // to widgets.
            _reset = sec * 1000;
        }
    }

    private static long Ms(DateTime t) => new DateTimeOffset(t).ToUnixTimeMilliseconds();
    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    /// <summary>
    /// Sends the entry only to clients that watched this key within the last minute, recording its
    /// Rev so their next watch omits the body.
    /// </summary>
    private async Task Push(Feed f)
    {
        var now = DateTime.UtcNow;
        JsonObject? msg = null;
        foreach (var c in Clients)
        {
            if (c.Tag is not Watcher w)
            {
                continue;
            }

            lock (w)
            {
                if (!w.Keys.TryGetValue(f.Key, out var at) || (now - at).TotalSeconds > Lease)
                {
                    continue;
                }

                w.Sent[f.Key] = f.Rev;
            }

            // Built once on the first matching client and the same object sent to all of them.
            msg ??= new JsonObject { ["type"] = "github.data", ["entry"] = Entry(f, true), ["limit"] = Limit() };
            await c.SendAsync(msg);
        }
    }

    /// <summary>What's actually behind the widget's answers, so a report shows why something isn't.</summary>
    public override IReadOnlyList<KeyValuePair<string, string>> Details
    {
        get
        {
            var d = base.Details.ToList();
            if (SignedIn && _remaining >= 0)
            {
                // Shown only once a rate-limit header has been seen, formatted with group
                // separators such as 4,321.
                d.Add(KeyValuePair.Create("GitHub calls left this hour", _remaining.ToString("N0")));
            }

            if (_pauseUntil > DateTime.UtcNow)
            {
                // Shown in local time, and only while a pause is still in force.
                d.Add(KeyValuePair.Create("Paused until", _pauseUntil.ToLocalTime().ToString("t")));
            }

            return d;
        }
    }
}
