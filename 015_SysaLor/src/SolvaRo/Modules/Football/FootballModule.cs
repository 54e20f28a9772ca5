using System.Text.Json;
using System.Text.Json.Nodes;
using SysaLor.App.Football;

namespace SolvaRo.Modules.Football;

// The Football widget module.
//
// Read requests (football.leagues, football.matches, ...) go to the feed through
// FbOps and are answered with a football.result that repeats the request's req.
// Follows (your teams, your bookmarked matches) and widget preferences live
// here in the module, are kept in follows.json and are sent to every client
// whenever they change. A watcher uses them to raise alerts.
public sealed class FootballModule : HubModule
{
    public override ModuleInfo Info { get; } = new()
    {
        Id = "football",
        Name = "Football",
        Summary = "Live scores, fixtures and tables from leagues around the world.",
        Description = "Gets the Football widget its scores, results, fixtures, league tables, teams " +
                      "and match details from a public sports feed, with no account. Follow teams and " +
                      "bookmark matches, and SolvaRo tells you about goals, kick-offs, full time and " +
                      "red cards, even when the widget isn't on screen.",
        Image            = "football.webp",
        UsedBy           = ["Football widget (iCUE)"],
        GuideUrl         = "https://guides.example/hub-setup",
        Guide = new ModuleGuide
        {
            Title = "Set up the Football widget",
            Steps =
            [
                new GuideStep
                {
                    Title  = "Before you start",
                    Text   = "The Football widget shows live football on the XENEON EDGE. You need:",
                    Items  = ["iCUE 5.45 or newer and the Football widget.",
                              "Football switched on here in SolvaRo. No account and no key."],
                    Bullets = true,
                },
                new GuideStep
                {
                    Title = "Pick what to show",
                    Items = ["In iCUE's widget settings, give each copy of the widget a type: Matches, My teams, Table, Team, Match or Bookmarks.",
                             "Choose the competitions and teams in the widget's own settings.",
                             "Tap a match for its line-ups, stats and events; tap the star to bookmark it."],
                    Bullets = true,
                },
                new GuideStep
                {
                    Title = "Goal alerts",
                    Text  = "Follow a team or bookmark a match, and SolvaRo shows a Windows notification for its goals and full time.",
                    Tip   = "Kick-off and red-card alerts can be switched on in the widget's settings.",
                },
            ],
        },
    };

    public override int ApiVersion => 1;

    // The read operations FbOps answers.
    static readonly string[] Ops = { "leagues", "matches", "table", "team", "match", "teams", "search" };

    private FbCache? _cache;
    private IFootballProvider? _feed;
    private FbArt? _art;                      // local copies of team
                                              // logos and crests, so a widget
                                              // full of bookmarked teams doesn't
                                              // pull every image off the internet
                                              // each time it loads
    private FbWatcher? _watch;

    private readonly object _lock = new();
    private JsonObject _follows = new();        // { teams: [ids], matches: [ids] }

    string FollowsFile => Path.Combine(Context.DataDir, "follows.json");

    protected override Task OnStartAsync()
    {
        // One feed connection for every Football widget the hub serves.
        string v = typeof(FootballModule).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        // The version is cut to three parts, for example 1.4.2, giving "SolvaRo/1.4.2". An
        // assembly without a version falls back to "1.0.0".
        _cache = new FbCache($"SolvaRo/{v}") { Log = Context.Log };
        var base0 = Environment.GetEnvironmentVariable("SOLVARO_FOOTBALL_BASE");
        // The override is taken only for a loopback address with a port, like the Stripe module's.
        if (!string.IsNullOrEmpty(base0) && base0.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
        {
            _cache.Origin = base0.TrimEnd('/');
            Context.Log($"using the stand-in feed at {_cache.Origin}");
        }

        _feed = new FeedProvider();
        _art  = new FbArt(Path.Combine(Context.DataDir, "art"), _cache);
        // Loaded before the watcher starts, so the watcher's first snapshot already holds the
        // saved follows.
        _follows = Load();

        // The watcher gets a deep copy taken under the lock, so it never reads _follows while a
        // message is changing it.
        _watch = new FbWatcher(_feed, _cache,
            () => { lock (_lock) return (JsonObject)_follows.DeepClone(); },
            () => true,
            (title, text, _) => Context.Notify(title, text));
        _watch.Start();

        // The Football pieces ship with the app, so running is Ready.
        SetStatus(ModuleState.Running, "Ready");
        return Task.CompletedTask;
    }

    protected override Task OnStopAsync()
    {
        // Stop the watcher before disposing the cache's HttpClient, because the watcher was handed
        // that cache.
        _watch?.Stop(); _watch = null;
        _cache?.Http.Dispose(); _cache = null;
        _feed = null;
        _art = null;
        return Task.CompletedTask;
    }

    JsonObject Load()
    {
        try
        {
            // A missing file, bad JSON or a top level that isn't an object all give an empty
            // object, so startup never fails on follows.json.
            if (File.Exists(FollowsFile)
                && JsonNode.Parse(File.ReadAllText(FollowsFile)) is JsonObject obj)
                return obj;
        }
        catch (Exception ex) { Context.Log("follows.json unreadable: " + ex.Message); }
        return new JsonObject();
    }

    void Save()
    {
        string json;
        // Serialize under the lock, but do the disk work outside it so readers don't wait on the
        // file.
        lock (_lock) json = _follows.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        Directory.CreateDirectory(Context.DataDir);
        // write-then-rename, so a power cut can't leave a half-written file
        var tmp = FollowsFile + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, FollowsFile, overwrite: true);
    }

    JsonObject FollowsMsg()
    {
        // DeepClone is needed because a JsonNode can only have one parent; attaching _follows
        // itself would throw.
        lock (_lock) return new JsonObject { ["type"] = "football.follows", ["follows"] = _follows.DeepClone() };
    }

    public override IReadOnlyList<KeyValuePair<string, string>> Details
    {
        get
        {
            int teams, matches;
            lock (_lock)
            {
                // A missing key, or one that isn't an array, counts as zero.
                teams   = (_follows["teams"] as JsonArray)?.Count ?? 0;
                matches = (_follows["matches"] as JsonArray)?.Count ?? 0;
            }
            var list = new List<KeyValuePair<string, string>>
            {
                new("Following", teams == 1 ? "1 team" : $"{teams} teams"),
                new("Bookmarked", matches == 1 ? "1 match" : $"{matches} matches"),
            };
            // Only complain while it actually can't get through: one bad
            // response doesn't outlive a good one by ten minutes.
            if (_cache?.LastError is not null && _cache.LastOk < DateTime.UtcNow.AddMinutes(-10))
                list.Add(new("Feed", "Not answering right now"));
            return list;
        }
    }

    protected override async Task OnConnectedAsync(HubClient client)
    {
        await client.SendAsync(FollowsMsg());
    }

    protected override async Task OnMessageAsync(HubClient client, JsonNode msg)
    {
        // Messages that arrive before start or after stop, and messages that aren't objects, are
        // dropped with no reply.
        if (_feed is null || _cache is null || msg is not JsonObject obj) return;

        // A missing or non-string type becomes "", which fails the prefix check below.
        string type = obj["type"] is JsonValue t && t.TryGetValue<string>(out var ty) ? ty : "";
        if (!type.StartsWith("football.")) return;
        string op = type["football.".Length..];
        // Cloned because it is attached to the reply later. Any shape is echoed back unchanged,
        // and it is null when absent.
        var req = obj["req"]?.DeepClone();

        JsonObject reply;
        bool changed = false;
        try
        {
            if (op == "follow")
            {
                string? why;
                // Follow returns null on success or a reason otherwise. Only a success is saved
                // and broadcast.
                lock (_lock) why = FbFollows.Follow(_follows, obj);
                reply   = Answer(why is null, why);
                changed = why is null;
            }
            else if (op == "prefs")
            {
                lock (_lock) FbFollows.Prefs(_follows, obj);
                reply   = Answer(true);
                changed = true;
            }
            else
            {
                // The read operations share one path: FbOps.
                if (!Ops.Contains(op)) return;

                reply = await FbOps.Run(_feed, _cache, op, obj);
                reply["ok"] = true;
                // A good read clears the Error status that Down set.
                if (Status.State != ModuleState.Running) SetStatus(ModuleState.Running, "Ready"); // the feed answers after all
            }
        }
        catch (ArgumentException)   { reply = Answer(false, "Unknown football request."); }
        catch (FbNotFound)          { reply = Answer(false, "Not found."); reply["missing"] = true; }
        catch (FbDown ex)           { reply = Answer(false, "The football feed is not answering right now."); reply["down"] = true; Down(ex.Message); }
        catch (Exception ex)        { Context.Log($"{op} failed: {ex}"); reply = Answer(false, "Football data could not be read."); reply["down"] = true; }

        // Set after the catches, so error replies also carry the type and the caller's req.
        reply["type"] = "football.result";
        reply["req"] = req;
        // The requester is answered before the disk write. It also receives the broadcast below.
        await client.SendAsync(reply);

        if (changed)
        {
            // A failed save is only logged. The change stays in memory and is still broadcast.
            try { Save(); }
            catch (Exception ex) { Context.Log("follows.json not saved: " + ex.Message); }
            await BroadcastAsync(FollowsMsg());
        }
    }

    static JsonObject Answer(bool ok, string? why = null)
        => why is null ? new JsonObject { ["ok"] = ok } : new JsonObject { ["ok"] = ok, ["message"] = why };

    void Down(string why)
    {
        Context.Log("feed: " + why);
        SetStatus(ModuleState.Error, "The football feed isn't answering. Scores come back on their own.");
    }

    // Team logos and crests, from the module's own folder (see FbArt).
    protected override async Task OnHttpAsync(HubRequest request)
    {
        // "/art/a/b" splits into ["art","a","b"]. Any other shape gets no response here.
        string[] seg = request.Path.Trim('/').Split('/');
        if (_art is not null && seg.Length == 3 && seg[0] == "art")
        {
            string? file = await _art.File(seg[1], seg[2]);
            // Clients may cache the image for 86400 seconds, one day. An unknown file gets no
            // response.
            if (file is not null) await request.RespondFileAsync(file, "image/png", 86400);
        }
    }
}
