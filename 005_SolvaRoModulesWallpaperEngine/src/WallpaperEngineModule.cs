using System.Text.Json.Nodes;

namespace SolvaRo.Modules.WallpaperEngine;

/// <summary>
/// Wallpaper Engine Connect: the library, the monitors, and the few commands the widget needs.
///
/// The widget can't reach the filesystem, so it has to ask this module to change a wallpaper.
/// Every change goes through Wallpaper Engine's own command line; WE's files are only read.
/// </summary>
public sealed class WallpaperEngineModule : HubModule
{
    /// <summary>
    /// Prefix of every message type this module answers, e.g. "wallpaper-engine.apply"; messages
    /// without it are left for other modules.
    /// </summary>
    private const string P = "wallpaper-engine.";

    /// <summary>Guards the watchers, the debounce timers and the last state sent.</summary>
    private readonly object _gate = new();
    private readonly WeConfig _config = new();
    /// <summary>One scan at a time: Started and the config watcher can ask together on startup,
    /// and two deep scans of a full library is wasted I/O.</summary>
    private readonly SemaphoreSlim _scanOne = new(1, 1);
    private WeInstall _we;
    private volatile WeLibrary _library = WeLibrary.Empty;
    private volatile IReadOnlyList<Display> _displays = Array.Empty<Display>();
    /// <summary>
    /// Starts as "playing" and changes only after a playback command succeeds, so it reflects the
    /// last command sent from here.
    /// </summary>
    private volatile string _play = "playing";
    private Favorites _favorites;
    private Previews _previews;
    private Stills _stills;
    private WeCli _cli;
    private CancellationTokenSource _cts;
    private System.Threading.Timer _poll;
    private System.Threading.Timer _libraryLater;
    private System.Threading.Timer _stateLater;
    private readonly List<FileSystemWatcher> _watchers = new();
    private volatile bool _scanned;
    private volatile bool _running;
    private volatile bool _muted;
    /// <summary>
    /// Empty means nothing has been sent yet, so the next push always goes out.
    /// </summary>
    private string _lastState = "";

    protected override Task OnStartAsync()
    {
        _cts = new CancellationTokenSource();
        _favorites = new Favorites(Context.DataDir, Context.Log);
        _previews = new Previews(Context.DataDir, Context.Log);
        _stills = new Stills(Context.DataDir, _config, Context.Log);
        _cli = new WeCli(Context.Log);
        if (_cli.DryRun)
        {
            Context.Log("SOLVARO_WE_DRYRUN=1: Wallpaper Engine commands are logged, not run");
        }
        _we = WeInstall.Locate(Context.Log);
        _displays = Displays.List();
        _running = WeInstall.Running;
        if (OperatingSystem.IsWindows())
        {
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaysChanged;
        }

        if (!_we.Installed)
        {
            // The detail line says what to do about it.
            SetStatus(ModuleState.Idle, "Wallpaper Engine isn't installed", "Install it from Steam, then turn this module off and on.");
            return Task.CompletedTask;
        }
        SetStatus(ModuleState.Running, "Reading the library");
        Watch(_we);
        // A file watcher misses the odd change, so poll as well: it's what keeps the Playing
        // state right when WE quits without telling us.
        _poll = new System.Threading.Timer(_ => Poll(), null, 3000, 3000);
        // Not awaited, so startup doesn't wait on a deep scan of the library.
        _ = Task.Run(RescanAsync);
        return Task.CompletedTask;
    }

    protected override Task OnStopAsync()
    {
        if (OperatingSystem.IsWindows())
        {
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaysChanged;
        }
        // Cancelling first makes Later refuse new debounce timers while the ones below are
        // disposed.
        _cts?.Cancel();
        lock (_gate)
        {
            foreach (var w in _watchers)
            {
                w.Dispose();
            }
            _watchers.Clear();
            _poll?.Dispose();
            _libraryLater?.Dispose();
            // Disposed so a config change that was still waiting out its debounce doesn't
            // push state after the module has switched off.
            _stateLater?.Dispose();
            // Cleared so Later creates fresh timers after a restart instead of calling Change on a
            // disposed one.
            _poll = _libraryLater = _stateLater = null;
            // Reset so the first state push after a restart isn't suppressed as a duplicate.
            _lastState = "";
        }
        // Colours found so far are kept for the next start.
        _previews?.SaveColors();
        _library = WeLibrary.Empty;
        _scanned = false;
        // Forgotten so a stopped tile offers neither Start nor Rescan.
        _we = null;
        _running = false;
        return Task.CompletedTask;
    }

    /// <summary>The two things the tile says: how many wallpapers there are, and whether WE is
    /// running. "Running" is the one that matters, so it wins.</summary>
    private void UpdateStatus()
    {
        if (_we is not { Installed: true })
        {
            return;
        }
        if (!_scanned)
        {
            SetStatus(ModuleState.Running, "Reading the library");
            return;
        }
        var count = $"{_library.Items.Count} wallpapers";
        if (_running)
        {
            SetStatus(ModuleState.Running, "Running", count);
        }
        else
        {
            SetStatus(ModuleState.Idle, "Wallpaper Engine isn't running", $"{count}. The widget can start it.");
        }
    }

    /// <summary>Rescans and tells every client. Every trigger (a file watcher, the poll's
    /// colour refill, a request from the widget) runs through one semaphore, so two rescans
    /// can never finish out of order and announce an older library.</summary>
    private async Task<string> RescanAsync()
    {
        var we = _we;
        // Before the first start there is no token, so the scan can't be cancelled.
        var ct = _cts?.Token ?? CancellationToken.None;
        if (we is not { Installed: true })
        {
            return "Wallpaper Engine isn't installed.";
        }
        // Waited for outside the try, so the finally only releases a slot this call actually took.
        await _scanOne.WaitAsync(ct);
        try
        {
            // The scan runs on the thread pool so a slow disk doesn't hold up the caller.
            var library = await Task.Run(() => WeLibrary.Scan(we, Context.Log, ct), ct);
            _library = library;
            _scanned = true;
            Context.Log($"library: {library.Items.Count} wallpapers");
            UpdateStatus();
            await BroadcastAsync(LibraryMessage());
            // Forced so clients get state right after the new library, even when it matches the
            // last state sent, because the state's wallpaper ids are looked up in that library.
            await PushStateAsync(force: true);
            // A colour pulled from a wallpaper's own image takes reading several MB of file,
            // so it's found after the library above is already on screen, then announced.
            if (await _previews.FillColorsAsync(library.Items, ct) && ReferenceEquals(library, _library))
            {
                await BroadcastAsync(LibraryMessage());
            }
            return null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception e)
        {
            Context.Log("scan: " + e);
            SetStatus(ModuleState.Error, "Couldn't read the Wallpaper Engine library", e.Message);
            return "Couldn't read the Wallpaper Engine library.";
        }
        finally
        {
            _scanOne.Release();
        }
    }

    /// <summary>Watches the library while the module is on, so a wallpaper added in WE appears
    /// without anyone having to tap Refresh.</summary>
    private void Watch(WeInstall we)
    {
        foreach (var (_, root) in we.ProjectRoots())
        {
            if (!Directory.Exists(root))
            {
                continue;
            }
            try
            {
                // One level down catches wallpapers arriving and leaving.
                Track(new FileSystemWatcher(root) { NotifyFilter = NotifyFilters.DirectoryName }, OnLibraryChanged);
                // Every project.json below catches edits to a wallpaper that's already there.
                Track(new FileSystemWatcher(root, "project.json")
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                }, OnLibraryChanged);
            }
            catch (Exception e)
            {
                Context.Log($"watch {root}: {e.Message}");
            }
        }
        // config.json changes when WE does, and "playback" and the monitors are part of the
        // page's state.
        if (we.Dir is { } dir)
        {
            try
            {
                Track(new FileSystemWatcher(dir, "config.json")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                }, OnConfigChanged);
            }
            catch (Exception e)
            {
                Context.Log("watch config.json: " + e.Message);
            }
        }

        void Track(FileSystemWatcher w, FileSystemEventHandler changed)
        {
            w.Created += changed;
            w.Changed += changed;
            w.Deleted += changed;
            // Renamed takes a different delegate type, so it is wrapped; its arguments are still
            // FileSystemEventArgs.
            w.Renamed += (s, h) => changed(s, h);
            w.Error += (_, n) => Context.Log("watcher: " + n.GetException().Message);
            w.EnableRaisingEvents = true;
            // Under the gate because OnStopAsync disposes and clears this list under it.
            lock (_gate)
            {
                _watchers.Add(w);
            }
        }
    }

    private void OnLibraryChanged(object sender, FileSystemEventArgs e)
        => Later(ref _libraryLater, 2500, () => _ = RescanAsync());

    private void OnConfigChanged(object sender, FileSystemEventArgs e)
        => Later(ref _stateLater, 300, () => _ = PushStateAsync());

    private void OnDisplaysChanged(object sender, EventArgs e)
    {
        _displays = Displays.List();
        _ = PushStateAsync();
    }

    /// <summary>(Re)starts a debounce timer under the gate, unless the module has stopped.</summary>
    private void Later(ref System.Threading.Timer timer, int ms, Action run)
    {
        lock (_gate)
        {
            // No timers before the first start or after stop, so nothing fires into a stopped
            // module.
            if (_cts is null || _cts.IsCancellationRequested)
            {
                return;
            }
            // Created dormant; every later event just moves the single due time 'ms' ahead again.
            timer ??= new System.Threading.Timer(_ => run(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            timer.Change(ms, System.Threading.Timeout.Infinite);
        }
    }

    private void Poll()
    {
        var running = WeInstall.Running;
        if (running == _running)
        {
            return;
        }
        _running = running;
        UpdateStatus();
        _ = PushStateAsync();
    }

    protected override async Task OnConnectedAsync(HubClient client)
    {
        // State always goes first; the library only once a scan has finished, so a new client
        // never gets an empty library before the first scan.
        await client.SendAsync(StateMessage());
        if (_scanned)
        {
            await client.SendAsync(LibraryMessage());
        }
    }

    protected override async Task OnMessageAsync(HubClient client, JsonNode message)
    {
        // A missing or non-string type becomes empty and is ignored below.
        var type = WeLibrary.Str(message["type"]) ?? "";
        if (!type.StartsWith(P, StringComparison.Ordinal))
        {
            return;
        }
        string error;
        try
        {
            // Strips the prefix, e.g. "wallpaper-engine.next" becomes "next". Each handler returns
            // null on success or the error text for the widget.
            error = type[P.Length..] switch
            {
                "apply" => await ApplyAsync(message["items"] as JsonArray),
                "next" => await NextAsync(message["monitor"]),
                "playback" => await PlaybackAsync(WeLibrary.Str(message["action"])),
                "favorite" => await FavoriteAsync(WeLibrary.Str(message["id"]), message["on"]),
                "refresh" => await RescanAsync(),
                "start" => Start(),
                _ => "Unknown request.",
            };
        }
        catch (Exception e)
        {
            Context.Log(type + ": " + e.Message);
            // The exception text is only logged; the widget gets a fixed message.
            error = "Something went wrong in SolvaRo.";
        }
        var reply = new JsonObject
        {
            ["type"] = "wallpaper-engine.result",
            ["req"] = message["req"]?.DeepClone(),
            ["ok"] = error is null,
        };
        if (error is not null)
        {
            reply["error"] = error;
        }
        await client.SendAsync(reply);
    }

    /// <summary>Monitors WE has used: the only ones its commands accept.</summary>
    private List<int> KnownMonitors()
        => _we is { Installed: true } we
            ? _displays.Select(d => _config.MonitorOf(we, d)).OfType<int>().Distinct().ToList()
            : new List<int>();

    /// <summary>The value as an integer, or null when it isn't one.</summary>
    private static int? Int(JsonNode n)
        => n is JsonValue j && j.TryGetValue(out int v) ? v : null;

    /// <summary>An item without a monitor goes to every monitor WE knows.</summary>
    private async Task<string> ApplyAsync(JsonArray items)
    {
        if (_we?.Exe is not { } exe)
        {
            return "Wallpaper Engine isn't installed.";
        }
        // One to sixteen entries; a missing, non-array or empty list is rejected.
        if (items is not { Count: > 0 and <= 16 })
        {
            return "Nothing to apply.";
        }
        var known = KnownMonitors();
        // Resolved and checked for every pair before any command is sent, so a bad monitor
        // or an unknown wallpaper changes nothing.
        var work = new List<(WeItem Item, int Monitor)>();
        foreach (var n in items)
        {
            // Every id must still be in the current library before anything runs.
            var item = _library.Find(WeLibrary.Str(n?["id"]));
            if (item is null)
            {
                return "That wallpaper is no longer in the library.";
            }
            // True for both a missing monitor and an explicit JSON null.
            if (n?["monitor"] is null)
            {
                if (known.Count == 0)
                {
                    return "Wallpaper Engine hasn't used these monitors yet.";
                }
                // Fans out to every known monitor, e.g. known [0, 2] gives two commands for this
                // item.
                work.AddRange(known.Select(m => (item, m)));
            }
            else if (Int(n["monitor"]) is { } m && known.Contains(m))
            {
                work.Add((item, m));
            }
            else
            {
                return "Wallpaper Engine doesn't know that monitor.";
            }
        }
        // Sent one at a time in list order. The first failure stops the rest; the ones already
        // sent stay applied.
        foreach (var (item, m) in work)
        {
            if (await _cli.OpenAsync(exe, item.ProjectFile, m) is { } error)
            {
                return error;
            }
        }
        return null;
    }

    private async Task<string> NextAsync(JsonNode monitor)
    {
        if (_we?.Exe is not { } exe)
        {
            return "Wallpaper Engine isn't installed.";
        }
        // The widget only ever offers monitors it got from our state, but a stale page or a
        // tampered request can still name one that isn't there.
        if (Int(monitor) is not { } m || !KnownMonitors().Contains(m))
        {
            return "Wallpaper Engine doesn't know that monitor.";
        }
        return await _cli.NextAsync(exe, m);
    }

    private async Task<string> PlaybackAsync(string action)
    {
        if (_we?.Exe is not { } exe)
        {
            return "Wallpaper Engine isn't installed.";
        }
        if (action is not ("play" or "pause" or "stop" or "mute" or "unmute"))
        {
            return "Unknown command.";
        }
        // Local playback state changes only after the command went through; in dry run that counts
        // as success too.
        if (await _cli.PlaybackAsync(exe, action) is { } error)
        {
            return error;
        }
        switch (action)
        {
            case "play": _play = "playing"; break;
            case "pause": _play = "paused"; break;
            case "stop": _play = "stopped"; break;
            case "mute": _muted = true; break;
            case "unmute": _muted = false; break;
        }
        await PushStateAsync();
        return null;
    }

    /// <summary>Accepts only an id the library already holds, so the favourite list stays a
    /// list of files that exist rather than a free-form store.</summary>
    private async Task<string> FavoriteAsync(string id, JsonNode on)
    {
        if (string.IsNullOrEmpty(id) || id.Length > 200)
        {
            return "Unknown wallpaper.";
        }
        // Anything but JSON true means "off".
        var value = on is JsonValue j && j.TryGetValue(out bool b) && b;
        // Only adding needs the wallpaper to exist, so a favourite of a wallpaper since removed
        // can still be cleared.
        if (value && _library.Find(id) is null)
        {
            return "That wallpaper is no longer in the library.";
        }
        if (_favorites.Set(id, value))
        {
            await PushStateAsync();
        }
        return null;
    }

    private string Start()
    {
        if (_we?.Exe is not { } exe)
        {
            return "Wallpaper Engine isn't installed.";
        }
        // Already running counts as success, so a second tap doesn't launch another copy.
        if (WeInstall.Running)
        {
            return null;
        }
        var error = _cli.Start(exe);
        if (error is null)
        {
            // WE takes a couple of seconds to create its monitor windows; checking straight away
            // told the widget "not running" while it was still starting.
            _ = Task.Delay(2000).ContinueWith(_ => Poll());
        }
        return error;
    }

    private JsonObject StateMessage()
    {
        var we = _we;
        var library = _library;
        var monitors = new JsonArray();
        foreach (var d in _displays)
        {
            // Null index for a display WE hasn't used yet; such a display also gets no wallpaper
            // and no playlist.
            var monitor = we is { Installed: true } ? _config.MonitorOf(we, d) : null;
            monitors.Add(new JsonObject
            {
                ["key"] = d.Key,
                ["index"] = monitor,
                ["name"] = d.Name.Length > 0 ? d.Name : (d.IsEdge ? "XENEON EDGE" : "Display " + d.Device.TrimStart('\\', '.').Replace("DISPLAY", "")),
                ["x"] = d.X,
                ["y"] = d.Y,
                ["w"] = d.Width,
                ["h"] = d.Height,
                ["primary"] = d.Primary,
                ["edge"] = d.IsEdge,
                ["wallpaper"] = monitor is { } m && we is not null
                    ? library.FromFile(_config.SelectedFile(we, m))?.Id : null,
                ["playlist"] = monitor is { } mm && we is not null && _config.IsPlaylist(we, mm),
            });
        }
        var favorites = new JsonArray();
        foreach (var id in _favorites?.All() ?? Array.Empty<string>())
        {
            favorites.Add(id);
        }
        return new JsonObject
        {
            ["type"] = P + "state",
            ["api"] = ApiVersion,
            ["we"] = new JsonObject { ["installed"] = we?.Installed ?? false, ["running"] = _running },
            ["monitors"] = monitors,
            ["favorites"] = favorites,
            ["playback"] = new JsonObject { ["state"] = _play, ["muted"] = _muted },
        };
    }

    /// <summary>Pushed whenever the state changes, so every open channel sees it at once. The
    /// poll sends it on WE starting or quitting.</summary>
    private async Task PushStateAsync(bool force = false)
    {
        var state = StateMessage();
        // Compared as serialized JSON, so only a real change is broadcast unless forced.
        var json = state.ToJsonString();
        lock (_gate)
        {
            if (!force && json == _lastState)
            {
                return;
            }
            _lastState = json;
        }
        // Broadcast outside the gate; the lock only covers the compare-and-set of the last state.
        await BroadcastAsync(state);
    }

    private JsonObject LibraryMessage()
    {
        var library = _library;
        var items = new JsonArray();
        foreach (var i in library.Items)
        {
            var tags = new JsonArray();
            foreach (var t in i.Tags)
            {
                tags.Add(t);
            }
            items.Add(new JsonObject
            {
                ["id"] = i.Id,
                ["title"] = i.Title,
                ["type"] = i.Type,
                ["source"] = i.Source,
                ["tags"] = tags,
                ["rating"] = i.Rating,
                ["animated"] = i.Animated,
                ["color"] = _previews?.Color(i) ?? "",
                ["added"] = i.Added,
                ["v"] = i.Stamp,
            });
        }
        return new JsonObject
        {
            ["type"] = P + "library",
            ["rev"] = library.Rev,
            ["items"] = items,
        };
    }

    /// <summary>
    /// Thumbnails, previews and stills of the library's wallpapers.
    /// </summary>
    protected override async Task OnHttpAsync(HubRequest request)
    {
        if (request.Method != "GET")
        {
            return;
        }
        // Paths have exactly two segments, e.g. "thumb/<escaped id>"; anything else gets no
        // response here.
        var segs = request.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segs.Length != 2)
        {
            return;
        }
        string id;
        try
        {
            id = Uri.UnescapeDataString(segs[1]);
        }
        catch
        {
            return;
        }
        // Only ids in the current library are served, so a request can't name an arbitrary file.
        if (_library.Find(id) is not { } item)
        {
            return;
        }
        switch (segs[0])
        {
            case "thumb":
                // Width defaults to 320 when missing or not a number.
                var w = request.Query.TryGetValue("w", out var raw) && int.TryParse(raw, out var width) ? width : 320;
                if (await _previews.ThumbAsync(item, w) is { } thumb)
                {
                    // 604800 s is seven days; previews below are cached for one day, stills for
                    // one hour.
                    await request.RespondFileAsync(thumb, "image/jpeg", cacheSeconds: 604800);
                }
                break;
            case "preview":
                // The original preview file.
                if (item.Preview is { } file)
                {
                    await request.RespondFileAsync(file, cacheSeconds: 86400);
                }
                break;
            case "still":
                // A frame of a video or animated wallpaper.
                if (_we is { } we && await _stills.GetAsync(we, item) is { } frame)
                {
                    await request.RespondFileAsync(frame, cacheSeconds: 3600);
                }
                break;
        }
    }

    // ---- The tile -------------------------

    public override IReadOnlyList<KeyValuePair<string, string>> Details
    {
        get
        {
            var we = _we;
            var rows = new List<KeyValuePair<string, string>>
            {
                new("Wallpaper Engine", we is null ? "Not checked" : !we.Installed ? "Not installed" : _running ? "Running" : "Not running"),
            };
            if (_scanned)
            {
                rows.Add(new("Library", $"{_library.Items.Count} wallpapers"));
            }
            if (_cli?.DryRun == true)
            {
                rows.Add(new("Commands", "Dry run: logged, not run"));
            }
            return rows;
        }
    }

    public override IReadOnlyList<ModuleAction> Actions
    {
        get
        {
            var a = new List<ModuleAction>();
            // Start is offered only while installed and not running; rescan whenever installed.
            if (_we is { Installed: true } && !_running)
            {
                a.Add(new("start", "Start Wallpaper Engine", Icon: "power", Primary: true));
            }
            if (_we is { Installed: true })
            {
                a.Add(new("rescan", "Rescan the library", Icon: "refresh-cw"));
            }
            return a;
        }
    }

    public override async Task RunActionAsync(string actionId, ModuleContext context)
    {
        if (actionId == "start")
        {
            // Thrown so the hub shows the reason beside the module.
            if (Start() is { } error)
            {
                throw new InvalidOperationException(error);
            }
        }
        else if (actionId == "rescan")
        {
            await RescanAsync();
        }
    }

    // ---- The how-to -----------------------

    public override ModuleInfo Info { get; } = new()
    {
        Id = "wallpaper-engine",
        Name = "Wallpaper Engine",
        Summary = "Your Wallpaper Engine library and monitors, for the Wallpaper Engine Connect widget.",
        Description = "Reads Wallpaper Engine's library, previews and monitor layout, and runs its command line when the widget asks: show a wallpaper on a monitor, next, pause, mute and stop. It never changes Wallpaper Engine's own files.",
        Image = "wallpaper-engine.webp",
        UsedBy = ["Wallpaper Engine Connect widget (iCUE)"],
        Guide = new()
        {
            Title = "Set up Wallpaper Engine Connect",
            Steps =
            [
                new()
                {
                    Title = "Before you start",
                    Text = "Wallpaper Engine Connect shows your Wallpaper Engine library on the XENEON EDGE and changes what plays on each monitor. You need:",
                    Items = [
                        "Wallpaper Engine from Steam, installed on this PC.",
                        "The Wallpaper Engine Connect widget from the Elgato Marketplace.",
                        "This module switched on here in SolvaRo. There's nothing else to install.",
                    ],
                    Bullets = true,
                    Links = [new("Wallpaper Engine on Steam", "https://store.steampowered.com/app/431960/")],
                    Tip = "Wallpaper Engine doesn't have to be running. The widget can start it.",
                },
                new()
                {
                    Title = "Add the widget in iCUE",
                    Items = [
                        "Open iCUE and select your XENEON EDGE.",
                        "Add Wallpaper Engine Connect to a screen, at any size.",
                        "If iCUE asks, allow the widget to reach 127.0.0.1. You can change this later in iCUE Settings, under Widget Access.",
                    ],
                    Tip = "Add it more than once to give each copy a job. In the widget's iCUE settings, set Widget type to Everything, Library, Now showing or Controls.",
                },
                new()
                {
                    Title = "Use it",
                    Items = [
                        "Tap a wallpaper, pick monitors under Show on, then tap Apply. Undo puts the previous one back.",
                        "Random gives each monitor a different wallpaper. Next moves on through the list, or through a Wallpaper Engine playlist.",
                        "Star wallpapers to keep them as favorites. Every copy of the widget shares them.",
                    ],
                    Bullets = true,
                    Tip = "A monitor shows greyed out until Wallpaper Engine has used it. Open Wallpaper Engine with that monitor connected, and it becomes available.",
                },
            ],
        },
    };
}
