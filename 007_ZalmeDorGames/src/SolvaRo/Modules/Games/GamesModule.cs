/*
 * Runs the hub side of the game-shelf widget. It keeps a library of installed games, watches which
 * of them are running, and turns widget messages into launch, close, open, preference and rescan
 * requests. OnStartAsync wires the library, running watcher, session log, preferences, art cache
 * and actions together. Library changes flow through OnLibraryChanged into a hashed library
 * snapshot, and a three-second timer drives Tick, which scans processes, expires pending starts
 * and pushes a state message. Both snapshots are skipped when their JSON hash matches the last one
 * sent, and _gate guards those hashes, the cached library message, the status text and the
 * starting map.
 */
using System.Text.Json.Nodes;
using ZalmeDor.Games;

namespace SolvaRo.Modules.Games;

/// GameShelf (gameshelf.icuewidget): every game this PC has from every launcher on it, with
/// art, when you last played it, and what is running now. Tapping one starts it the way its
/// launcher wants; CLOSE ends it again.
///
/// Widget to hub:
///   { type: "games.launch",   req?, key }             -> "games.result"
///   { type: "games.close",    req?, key, force?:bool } -> "games.result"   polite by default
///   { type: "games.open",     req?, key }             -> "games.result"
///   { type: "games.pref",     req?, op, key?, name?, on?, cat?, keys? }
///                                                     -> "games.result", and games.prefs back
///   { type: "games.rescan",   req? }                   -> "games.result"
///
/// Hub to widget:
///   { type: "games.library",  rev, since, launchers: [...], games: [ ... ] }
///   { type: "games.state",    running: [ { key, since } ], starting: [keys], downloads: [ ... ] }
///   { type: "games.prefs",    ... }                    favorites, categories, hidden
///   { type: "games.result",   req?, ok, error?, dryRun? }
///
/// GET /m/games/art/{token}/{kind}                     artwork, cached under the data dir.
public sealed class GamesModule : HubModule
{
    /// <summary>
    /// Static text for the dashboard and setup guide. Each step has a title and may add text,
    /// items, a bullets flag and a tip; nothing else in this class reads these values.
    /// </summary>
    public override ModuleInfo Info { get; } = new()
    {
        Id = "games",
        Name = "Games",
        Summary = "Every installed game from every launcher, one tap to play.",
        Description =
            "Lets the GameShelf widget show the games installed from Steam, Epic Games, GOG, " +
            "Battle.net, the EA app, Ubisoft Connect, the Xbox app and Riot, with their art, " +
            "when you last played them and for how long, and what's running now. It starts a " +
            "game through its own launcher and can close the one you're playing. It reads the " +
            "launchers' files and never changes them, and nothing leaves your PC except " +
            "requests for game art.",
        Image = "games.webp",
        UsedBy = [ "GameShelf widget (iCUE)" ],
        Guide = new ModuleGuide
        {
            Title = "Set up GameShelf",
            Steps =
            [
                new GuideStep
                {
                    Title = "Before you start",
                    Text = "GameShelf shows the games installed on this PC on the XENEON EDGE, " +
                           "from Steam, Epic Games, GOG, Battle.net, the EA app, Ubisoft " +
                           "Connect, the Xbox app and Riot. You need:",
                    Items =
                    [
                        "iCUE 5.45 or newer.",
                        "The GameShelf widget (gameshelf.icuewidget).",
                        "At least one of those launchers, with a game installed.",
                        "Games switched on here in SolvaRo. No account, and nothing else to " +
                        "install.",
                    ],
                    Bullets = true,
                },
                new GuideStep
                {
                    Title = "Add the widget in iCUE",
                    Items =
                    [
                        "Double-click gameshelf.icuewidget. iCUE imports it.",
                        "If nothing happens, open iCUE, select your XENEON EDGE, go to " +
                        "Widgets and import the file with +.",
                        "Drag GameShelf onto a screen area and size it however you like.",
                    ],
                    Tip = "On iCUE 5.51 and newer, allow the widget to reach 127.0.0.1 if " +
                          "iCUE asks. You can change it later in iCUE Settings > Widget " +
                          "Access.",
                },
                new GuideStep
                {
                    Title = "Give each copy a job",
                    Text = "Add GameShelf more than once and set each copy in iCUE's widget " +
                           "settings:",
                    Items =
                    [
                        "Widget type: Everything, Recently played, Favorites or Now playing.",
                        "Library: all launchers, or one.",
                        "Text size.",
                    ],
                    Bullets = true,
                    Tip = "Layout, sort and cover size are in the widget's own settings, " +
                          "behind the sliders button.",
                },
                new GuideStep
                {
                    Title = "Play and organize",
                    Items =
                    [
                        "Tap a game to play it. It starts through its own launcher.",
                        "Hold a game to star it, hide it, add it to a category or open it " +
                        "in its launcher.",
                        "Close the game you're playing from the banner or from Now playing. " +
                        "Closing asks twice.",
                    ],
                    Bullets = true,
                    Tip = "Favorites, categories and hidden games are shared by every copy.",
                },
                new GuideStep
                {
                    Title = "If something's missing",
                    Items =
                    [
                        "A game appears once its launcher has finished installing it. To " +
                        "look again now, use Look for games again in the widget's settings " +
                        "or here.",
                        "Battle.net starts a game in one tap once its app is signed in.",
                        "VALORANT and League of Legends close from inside the game only.",
                    ],
                    Bullets = true,
                },
            ],
        },
    };

    public override int ApiVersion => 1;

    /// <summary>
    /// Created in OnStartAsync and set back to null in OnStopAsync. Readers copy or pattern-match a
    /// field before using it and return early on null, so a request that arrives around a stop does
    /// nothing.
    /// </summary>
    private GameLibrary? _library;
    private RunningWatcher? _running;
    private SessionLog? _sessions;
    private Prefs? _prefs;
    private ArtCache? _art;
    private GameActions? _actions;

    /// <summary>
    /// Cancelled on stop and passed to launch, close and art prefetch. Where the field is already
    /// null, callers pass default, a token that never cancels.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Fires Tick on a thread-pool thread. Each call to Tick sets _ticking to 1 with
    /// Interlocked.Exchange and clears it when done. _ticks counts ticks for the idle throttle and
    /// the session heartbeat.
    /// </summary>
    private Timer? _tick;
    private int _ticking;
    private int _ticks;

    /// <summary>
    /// Guards _libraryRev, _stateRev, _statusText, _libraryMsg and _starting. It is held only
    /// around short reads and writes and never across an await.
    /// </summary>
    private readonly object _gate = new();
    private string _libraryRev = "";
    private string _stateRev = "";
    private string _statusText = "";
    /// <summary>
    /// The last library message built, kept so each widget that connects gets it without waiting
    /// for a rebuild.
    /// </summary>
    private JsonObject? _libraryMsg;
    // Games we have started: key -> when. Cleared once they show up running, or after a while.
    private readonly Dictionary<string, DateTime> _starting = new(StringComparer.OrdinalIgnoreCase);

    // ---- Lifecycle ------------------------------------------------------------------------

    protected override Task OnStartAsync()
    {
        _cts = new CancellationTokenSource();
        _sessions = new SessionLog(Context.DataDir, Context.Log);
        _prefs = new Prefs(Context.DataDir, Context.Log);
        _art = new ArtCache(Context.DataDir, Context.Log);
        _actions = new GameActions(Context.Log);
        _running = new RunningWatcher();
        _library = new GameLibrary(Context.Log);
        // Changed is hooked before Start, so a change raised by the first scan still reaches
        // OnLibraryChanged.
        _library.Changed += OnLibraryChanged;
        _library.Start();

        // The first tick comes after one second, then one every three seconds.
        _tick = new Timer(_ => Tick(), null, 1000, 3000);

        if (GameActions.DryRun) Context.Log("dry run: launch and close are logged, not done");
        // Until the library reports Ready, this shows "Looking for games".
        ShowStatus();
        return Task.CompletedTask;
    }

    protected override Task OnStopAsync()
    {
        // Cancelling first lets in-flight launches, closes and prefetches see the stop. Disposing
        // the timer next means no new ticks start.
        _cts?.Cancel();
        _tick?.Dispose();
        _tick = null;

        // Unhooking before Dispose keeps anything the library raises while shutting down away from
        // OnLibraryChanged.
        if (_library is { } lib) { lib.Changed -= OnLibraryChanged; lib.Dispose(); }
        _art?.Dispose();

        _library = null;
        _running = null;
        _sessions = null;
        _prefs = null;
        _art = null;
        _actions = null;

        // The revisions are cleared together with the cached message, so the first snapshots after
        // a restart are built and sent fresh.
        lock (_gate)
        {
            _libraryMsg = null;
            _libraryRev = _stateRev = _statusText = "";
            _starting.Clear();
        }
        return Task.CompletedTask;
    }

    protected override async Task OnConnectedAsync(HubClient client)
    {
        JsonObject? library;
        // The snapshot is read under the lock, but the sends happen outside it, because C# does
        // not allow await inside a lock.
        lock (_gate) library = _libraryMsg;

        // The library snapshot first, then running / starting / downloads, then the user's own
        // star, category and hide lists.
        if (library is not null) await client.SendAsync(library);
        await client.SendAsync(StateMsg());
        if (_prefs is { } prefs) await client.SendAsync(PrefsMsg(prefs));
        // Refreshes the tile so the widget count in the status line stays current.
        ShowStatus();
    }

    protected override Task OnDisconnectedAsync(HubClient client)
    {
        ShowStatus();
        return Task.CompletedTask;
    }

    // ---- Widget requests ------------------------------------------------------------------

    protected override async Task OnMessageAsync(HubClient client, JsonNode msg)
    {
        // Local copies stop a concurrent stop from nulling these fields halfway through a request.
        var library = _library;
        var actions = _actions;
        if (library is null || actions is null) return;

        // An unknown or missing type matches no case, and the widget gets no reply.
        switch (Str(msg, "type"))
        {
            case "games.launch":
            {
                // A missing key reads as an empty string through Str, and then Find decides the
                // outcome.
                var game = library.Find(Str(msg, "key"));
                if (game is null)
                {
                    await client.SendAsync(Result(msg, false, "That game isn't installed any more."));
                    break;
                }

                // Show it as starting straight away.
                lock (_gate) _starting[game.Key] = DateTime.UtcNow;
                // Forced so the update goes out even if this key was already marked starting and
                // the state hash would otherwise match.
                await BroadcastStateAsync(force: true);

                // After a successful launch, the starting entry stays until Tick sees the game
                // running or 60 seconds pass. Only a failure removes it here.
                var r = await actions.LaunchAsync(game, _cts?.Token ?? default);
                if (!r.Ok)
                {
                    lock (_gate) _starting.Remove(game.Key);
                    await BroadcastStateAsync(force: true);
                }

                // The result goes only to the widget that asked, with its req echoed back.
                await client.SendAsync(Result(msg, r.Ok, r.Error, r.DryRun));
                break;
            }

            case "games.close":
            {
                var game = library.Find(Str(msg, "key"));
                if (game is null || _running is null)
                {
                    await client.SendAsync(Result(msg, false, "That game isn't running."));
                    break;
                }

                // The process ids come from the watcher's current scan. A missing or non-boolean
                // force reads as false, so the close is the polite kind.
                var r = await actions.CloseAsync(game, _running.PidsOf(game.Key),
                    Bool(msg, "force"), _cts?.Token ?? default);
                await client.SendAsync(Result(msg, r.Ok, r.Error, r.DryRun));
                // Runs a scan at once so the exit shows without waiting for the timer. If a tick
                // is already in progress, this call returns immediately.
                Tick();
                break;
            }

            case "games.open":
            {
                var game = library.Find(Str(msg, "key"));
                if (game is null)
                {
                    await client.SendAsync(Result(msg, false, "That game isn't installed any more."));
                    break;
                }

                // Unlike launch and close, Open is synchronous and changes no starting or running
                // state.
                var r = actions.Open(game);
                await client.SendAsync(Result(msg, r.Ok, r.Error, r.DryRun));
                break;
            }

            case "games.pref":
            {
                if (_prefs is not { } prefs) break;
                // Non-string entries become empty strings and are dropped, and at most 5000 keys
                // are kept. Str caps op and cat at 40 characters, name at 80 and key at the
                // default 200.
                var ids = msg["keys"] as JsonArray;
                var keys = ids is null ? [] :
                    ids.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "")
                       .Where(s => s.Length > 0).Take(5000).ToList();

                // Apply returns null on success or an error text. When it sets newId, the reply
                // carries it as id.
                var error = prefs.Apply(Str(msg, "op", 40), Str(msg, "key"), Bool(msg, "on"),
                    Str(msg, "cat", 40), Str(msg, "name", 80), keys, out var newId);

                var reply = Result(msg, error is null, error ?? "");
                if (newId is not null) reply["id"] = newId;
                await client.SendAsync(reply);
                // A failed change is reported only to the sender, and the other widgets are left
                // as they were.
                if (error is not null) break;

                // Every widget shows the same favorites and categories.
                await BroadcastAsync(PrefsMsg(prefs));
                break;
            }

            case "games.rescan":
                // New games reach the widgets through the Changed event, not through this reply,
                // which always says ok once the scan returns.
                await library.ScanAsync(force: true);
                await client.SendAsync(Result(msg, true));
                break;
        }
    }

    // ---- Art ----------------------------------------------------------------------------------

    protected override async Task OnHttpAsync(HubRequest request)
    {
        // The path must have exactly three segments starting with art, such as "art/t1/k1" or
        // "/art/t1/k1/". Anything else returns without responding and leaves the request to the
        // caller.
        var parts = request.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 || parts[0] != "art" || _art is not { } art) return;

        var file = await art.ResolveAsync(parts[1], parts[2]);
        if (file is null) { await request.RespondTextAsync("Not found", 404); return; }
        // 24 × 3600 is 86400 seconds, so clients may reuse the file for one day.
        await request.RespondFileAsync(file, cacheSeconds: 24 * 3600);
    }

    // ---- Details and actions ----------------------------------------------------------------

    public override IReadOnlyList<KeyValuePair<string, string>> Details
    {
        // Rows for the dashboard. The Games row appears only once the library is ready, listing
        // launchers with games as name and count joined by " · ". It is followed by one Playing
        // row per running session, using the key when the game is no longer found.
        get
        {
            var rows = new List<KeyValuePair<string, string>>();
            var library = _library;
            if (library is { Ready: true })
            {
                var shown = library.Launchers.Where(l => l.Count > 0).Select(l => $"{l.Name} {l.Count}").ToList();
                rows.Add(new("Games", shown.Count > 0 ? string.Join(" · ", shown) : "None installed yet"));
            }

            if (_running is { } watcher && _library is { } lib)
                foreach (var session in watcher.Current.Values)
                    rows.Add(new("Playing", lib.Find(session.Key)?.Name ?? session.Key));

            rows.Add(new("Widgets", Clients.Count.ToString()));
            if (GameActions.DryRun) rows.Add(new("Dry run", "Starting and closing games is only logged"));
            return rows;
        }
    }

    /// <summary>
    /// The only action. RunActionAsync ignores any other id and does nothing while the library is
    /// null.
    /// </summary>
    public override IReadOnlyList<ModuleAction> Actions =>
        [ new("rescan", "Look for games again", "refresh-cw") ];

    public override async Task RunActionAsync(string actionId, ModuleContext context)
    {
        if (actionId == "rescan" && _library is { } library) await library.ScanAsync(force: true);
    }

    // ---- Game data to the widget -----------------------------------------------------------

    private void OnLibraryChanged()
    {
        // SetGames runs synchronously before the background work starts. Prefetch, library publish
        // and state broadcast are fire-and-forget, so the code that raised Changed is not held up.
        if (_library is not { } lib || _art is not { } art) return;

        art.SetGames(lib.Games);
        _ = Task.Run(() => art.PrefetchAsync(lib.Games, _cts?.Token ?? default));
        _ = Task.Run(() => PublishLibraryAsync());
        _ = Task.Run(() => BroadcastStateAsync(false));
        ShowStatus();
    }

    private async Task PublishLibraryAsync()
    {
        if (_library is not { } library || _sessions is not { } sessions) return;

        var games = new JsonArray();
        // Sorting by name case-insensitively gives a fixed order, so the hash below does not
        // change when a scan lists the same games in a different order.
        foreach (var g in library.Games.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase))
            games.Add(GameJson(g, sessions));

        var launchers = new JsonArray();
        foreach (var l in library.Launchers)
            launchers.Add(new JsonObject
            {
                ["id"] = l.Id, ["name"] = l.Name, ["present"] = l.Present, ["count"] = l.Count,
            });

        // The hash covers games and launchers but not sessions.Since, so a change to Since alone
        // does not trigger a resend.
        var rev = Util.Hash(games.ToJsonString() + launchers.ToJsonString());
        JsonObject msg;
        lock (_gate)
        {
            // A new message is built only when the revision differs, or when nothing has been
            // cached since the last stop.
            if (rev == _libraryRev && _libraryMsg is not null) return;   // same
            _libraryRev = rev;
            msg = _libraryMsg = new JsonObject
            {
                ["type"] = "games.library",
                ["rev"] = rev,
                ["since"] = sessions.Since,
                ["launchers"] = launchers,
                ["games"] = games,
            };
        }
        // Broadcast outside the lock. The same object stays cached for widgets that connect later.
        await BroadcastAsync(msg);
    }

    // One game as the widget shows it. Playtime comes from the launcher when it keeps a count,
    // otherwise from what this hub saw being played.
    private static JsonObject GameJson(GameInfo g, SessionLog sessions)
    {
        // Hub seconds become whole minutes by integer division, so 150 seconds gives 2. Zero
        // seconds or no record gives null unless the launcher has its own count.
        var local = sessions.For(g.Key);

        long? playtime = g.Playtime ?? (local?.Seconds > 0 ? local.Seconds / 60 : (long?)null);
        // Tells the widget which source the playtime came from, or null when neither has one.
        string? playtimeFrom = g.Playtime is not null ? "launcher"
            : local?.Seconds > 0 ? "hub" : null;

        // lastPlayed takes the later of the launcher's value and the hub's, and page only says
        // whether the launcher has a page for the game.
        var o = new JsonObject
        {
            ["key"] = g.Key,
            ["launcher"] = g.Launcher,
            ["name"] = Clean(g.Name),
            ["sort"] = SortName(Clean(g.Name)),
            ["art"] = ArtCache.Token(g),
            ["v"] = ArtCache.Version(g),
            ["installed"] = g.InstalledAt,
            ["size"] = g.Size,
            ["state"] = g.State,
            ["lastPlayed"] = Math.Max(g.LastPlayed, local?.Last ?? 0),
            ["playtime"] = playtime,
            ["playtimeFrom"] = playtimeFrom,
            ["page"] = g.Page is not null,
            ["close"] = g.PoliteCloseOnly ? "polite" : "any",
        };
        // Only the first two entries of the achievements array are sent, as a two-item array.
        if (g.Achievements is { } ach) o["ach"] = new JsonArray(ach[0], ach[1]);
        return o;
    }

    // Launcher titles carry trademark symbols nobody reads twice.
    private static string Clean(string name)
        => new string(name.Where(c => c is not ('©' or '®' or '™')).ToArray())
           .Replace("  ", " ").Trim();

    // Alphabetical order wants "The Witcher" under W and "A Plague Tale" under P.
    private static string SortName(string name)
    {
        // Lowercased, and a leading "the " or "a " is dropped only when at least two characters
        // remain. So "the witcher 3" becomes "witcher 3", but "a b" stays as it is, because 3 is
        // not more than 2 + 1.
        var lower = name.ToLowerInvariant();
        foreach (var article in new[] { "the ", "a " })
            if (lower.StartsWith(article) && lower.Length > article.Length + 1)
                return lower[article.Length..];
        return lower;
    }

    // ---- Running, starting, downloading -----------------------------------------------------

    // Every few seconds: scan for running games, keep a record of how long each one lasted,
    // and tell the widgets what changed.
    private void Tick()
    {
        // Both the timer and the close handler call Tick, so a second call while one is running
        // returns at once.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            // Nothing is scanned until the library is ready and every collaborator is present.
            if (_library is not { Ready: true } library || _running is not { } watcher
                || _sessions is not { } sessions) return;

            // Nothing on screen to update: look only now and then, and skip the rest.
            if (Clients.Count == 0 && ++_ticks % 4 != 0) return;
            if (Clients.Count > 0) _ticks++;

            // Scan reports whether the set of running games changed, and watcher.Current holds the
            // sessions afterwards.
            var changed = watcher.Scan(library.Games, library.ClientProcessNames, library.Steam.Root);

            // ToList copies the keys so entries can be removed while looping. A key is removed
            // once its game shows as running, or once 60 seconds have passed since the launch
            // request.
            lock (_gate)
                foreach (var key in _starting.Keys.ToList())
                    if (watcher.Current.ContainsKey(key)
                        || DateTime.UtcNow - _starting[key] > TimeSpan.FromSeconds(60))
                    {
                        _starting.Remove(key);   // up, or it never came up
                        changed = true;
                    }

            // The session totals changed: the library carries them, so send it again.
            if (sessions.Update(watcher.Current))
                _ = Task.Run(() => PublishLibraryAsync());

            // Because _ticks rises once per tick in both modes, this fires about every 100 ticks,
            // roughly 300 seconds, while something is running. 100 is a multiple of 4, so the idle
            // throttle does not skip it.
            if (watcher.Current.Count > 0 && _ticks % 100 == 0) sessions.Heartbeat();

            // Not forced, so an unchanged state hash still suppresses the send.
            if (changed)
            {
                _ = Task.Run(() => BroadcastStateAsync(false));
                ShowStatus();
            }
        }
        catch (Exception e) { Context.Log("tick: " + e.Message); }
        finally { Interlocked.Exchange(ref _ticking, 0); }
    }

    /// <summary>
    /// Running sessions are listed newest first with Unix start times. Only the starting map is
    /// read under the lock, and downloads are the games whose state is downloading or paused.
    /// </summary>
    private JsonObject StateMsg()
    {
        var running = new JsonArray();
        if (_running is { } watcher)
            foreach (var session in watcher.Current.Values.OrderByDescending(s => s.Since))
                running.Add(new JsonObject { ["key"] = session.Key, ["since"] = Util.Unix(session.Since) });

        var starting = new JsonArray();
        lock (_gate) foreach (var key in _starting.Keys) starting.Add(key);

        var downloads = new JsonArray();
        if (_library is { } library)
            foreach (var g in library.Games.Where(g => g.State is "downloading" or "paused"))
                downloads.Add(new JsonObject { ["key"] = g.Key, ["state"] = g.State, ["progress"] = g.Progress });

        return new JsonObject
        {
            ["type"] = "games.state",
            ["running"] = running,
            ["starting"] = starting,
            ["downloads"] = downloads,
        };
    }

    // force sends the state even when it matches the last one sent.
    private async Task BroadcastStateAsync(bool force)
    {
        // The revision is compared and stored inside one lock, so two callers with the same state
        // send it once. Forced calls still record their hash.
        var msg = StateMsg();
        var rev = Util.Hash(msg.ToJsonString());
        lock (_gate)
        {
            if (!force && rev == _stateRev) return;
            _stateRev = rev;
        }
        await BroadcastAsync(msg);
    }

    private static JsonObject PrefsMsg(Prefs prefs)
    {
        // Stamps the type onto whatever object prefs.ToJson returns.
        var msg = prefs.ToJson();
        msg["type"] = "games.prefs";
        return msg;
    }

    // The tile and the dashboard details: what the library holds, and what is running.
    private void ShowStatus()
    {
        // Three cases follow: a library not yet ready, no games, or a count with what is playing.
        ModuleState state;
        string detail;
        string? extra;
        if (_library is not { Ready: true })
        {
            state = ModuleState.Running;
            detail = "Looking for games";
            extra = null;
        }
        else if (_library!.Games.Count == 0)
        {
            // With no games, the hint depends on whether any launcher is present at all.
            extra = _library.Launchers.Any(l => l.Present)
                ? "Install a game and it appears here" : "No game launchers found";
            detail = "No games found";
            state = ModuleState.Idle;
        }
        else
        {
            // Counts only launchers that have games, so 5 games from one launcher reads "5 games
            // from 1 launcher", and a single game reads "1 game".
            var count = $"{_library.Games.Count} {(_library.Games.Count == 1 ? "game" : "games")}" +
                        $" from {_library.Launchers.Count(l => l.Count > 0)} " +
                        (_library.Launchers.Count(l => l.Count > 0) == 1 ? "launcher" : "launchers");

            string? playing = null;
            if (_running is { Current.Count: > 0 } watcher)
            {
                // Of several running games, the tile names the one started most recently. Without
                // one, it shows the widget count, or nothing when no widget is connected.
                var first = watcher.Current.Values.OrderByDescending(s => s.Since).First();
                if (_library.Find(first.Key) is { } g) playing = "Playing " + Clean(g.Name);
            }

            state = ModuleState.Running;
            detail = count;
            extra = playing ?? (Clients.Count switch
            {
                0 => null,
                1 => "for 1 widget",
                var n => $"for {n} widgets",
            });
        }

        // The three parts are joined into one text, and SetStatus is called only when that text
        // differs from the last one.
        var text = state + detail + extra;
        lock (_gate)
        {
            if (text == _statusText) return;
            _statusText = text;
        }
        SetStatus(state, detail, extra);
    }

    // ---- JSON helpers ------------------------------------------------------------------------

    private static JsonObject Result(JsonNode msg, bool ok, string error = "", bool dryRun = false)
    {
        // req is deep-cloned because a JsonNode can belong to only one parent, and attaching the
        // request's node here would throw. error is left out when empty, and dryRun is added only
        // when true.
        var o = new JsonObject { ["type"] = "games.result", ["req"] = msg["req"]?.DeepClone(), ["ok"] = ok };
        if (error.Length > 0) o["error"] = error;
        if (dryRun) o["dryRun"] = true;
        return o;
    }

    private static string Str(JsonNode node, string name, int max = 200)
    {
        try
        {
            // Indexing a node by name throws when the node is not an object, so the catch turns
            // that, like a missing or non-string value, into an empty string. Values are trimmed,
            // then cut to max, so a 45-character op keeps its first 40.
            if (node[name] is JsonValue v && v.TryGetValue<string>(out var s))
            {
                s = s.Trim();
                return s.Length > max ? s[..max] : s;
            }
        }
        catch { }
        return "";
    }

    private static bool Bool(JsonNode node, string name)
    {
        // Only a real JSON true counts, so the string "true", a number or a missing field all read
        // as false.
        try { return node[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b; }
        catch { return false; }
    }
}
