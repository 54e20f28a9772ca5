/*
 * Tracks a Playnite installation and its game library, and picks a mode on each tick from three
 * facts: whether the bridge is connected, whether an install was found, and whether Playnite's
 * process is running. A 4-second timer drives Tick, and bridge events feed the same state: library
 * pushes, game events and connection changes. Every published change goes through Publish, which
 * bumps Rev and raises Changed. The library comes from the bridge when connected or from the
 * database files when Playnite is closed, and each new library is written to a JSON cache that the
 * constructor reloads.
 */
using System.Diagnostics;
using System.Text.Json;

namespace SolvaRo.Modules.Playnite.Engine;

public enum PlMode
{
    /// <summary>
    /// Chosen when the bridge is not connected and no install was located.
    /// </summary>
    Missing,
    /// <summary>
    /// Initial mode before the first tick; the hold-back in Tick never keeps this value, so a
    /// running Playnite without a bridge goes straight to NeedsBridge.
    /// </summary>
    Starting,
    /// <summary>Playnite's UI is running: the bridge answered. Full control.</summary>
    Live,
    /// <summary>Playnite is closed: library read from its files.</summary>
    Files,
    /// <summary>Playnite is open but the bridge isn't active.</summary>
    NeedsBridge
}

/// <summary>
/// Owns Playnite integration state. Two sources, chosen by what's actually running:
/// the live bridge (when Playnite's UI is open) and the database files (when it isn't).
/// </summary>
public sealed class PlService : IDisposable
{
    private readonly string _dataDir;
    private readonly Action<string> _log;
    private readonly PlBridgeClient _bridge;
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Set to 1 while a Tick runs; timer callbacks and connection events that overlap return at
    /// once instead of running concurrently.
    /// </summary>
    private int _ticking;
    private bool _disposed;
    private readonly object _gate = new();
    /// <summary>
    /// Game id to UTC start time, guarded by _gate.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _running = [];
    private readonly HashSet<Guid> _launching = [];
    /// <summary>
    /// Pid to image path, with null kept for paths that could not be read; used only from
    /// ScanProcesses and pruned of dead pids each scan.
    /// </summary>
    private readonly Dictionary<int, string?> _pathCache = [];
    /// <summary>
    /// Stamp of the database files last read successfully, compared with PlDbReader.Stamp so
    /// unchanged files are not re-read.
    /// </summary>
    private string _stamp = "";
    /// <summary>
    /// MinValue forces PlLocator.Find on the next tick.
    /// </summary>
    private DateTime _lastLocate = DateTime.MinValue;
    /// <summary>
    /// When PlayniteRunning last flipped; feeds the 12-second hold-back before NeedsBridge.
    /// </summary>
    private DateTime _playniteSince = DateTime.MinValue;

    public event Action? Changed;

    public PlInstall? Install { get; private set; }
    public PlMode Mode { get; private set; } = PlMode.Starting;
    public PlLibrary? Library { get; private set; }
    public bool PlayniteRunning { get; private set; }
    public string? BridgeVersion => _bridge.BridgeVersion;
    /// <summary>Increases on every published change. The UI polls this cheaply.</summary>
    public int Rev { get; private set; }

    /// <summary>
    /// Returns a copy so callers can enumerate while ticks and bridge events mutate the set.
    /// </summary>
    public IReadOnlyDictionary<Guid, DateTime> Running
    {
        get { lock (_gate) return new Dictionary<Guid, DateTime>(_running); }
    }
    public IReadOnlyCollection<Guid> Launching
    {
        get { lock (_gate) return _launching.ToList(); }
    }

    private string CachePath => Path.Combine(_dataDir, "library-cache.json");

    /// <summary>
    /// The cache is loaded before the bridge is wired, so Library shows the last known data until
    /// fresh data arrives; the timer's zero due time runs the first Tick immediately.
    /// </summary>
    public PlService(string dataDir, Action<string> log)
    {
        _dataDir = dataDir;
        _log = log;
        Directory.CreateDirectory(dataDir);
        LoadCache();
        _bridge = new PlBridgeClient(log, () => PlayniteRunning);
        _bridge.Library += lib =>
        {
            lock (_gate) Library = lib;
            SyncRunningFromBridge(lib);
            Publish();
            // Saved with an empty stamp because this library did not come from the database files.
            SaveCache(lib, "");
        };
        _bridge.GameEvent += OnGameEvent;
        // A connect or disconnect triggers a tick at once, so Mode changes without waiting up to 4
        // seconds.
        _bridge.ConnectedChanged += _ => Tick();
        _timer = new System.Threading.Timer(_ => Tick(), null, 0, 4000);
    }

    /// <summary>Force a full re-read of files and process state (manual "Refresh" path).</summary>
    public void Refresh()
    {
        // Forces PlLocator.Find on this tick and clears the stored stamp so the file comparison is
        // redone.
        _lastLocate = DateTime.MinValue;
        _stamp = "";
        Tick();
    }

    private void Tick()
    {
        if (_disposed || Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            bool changed = false;
            bool pnRunning = PlLocator.IsRunning();
            if (pnRunning != PlayniteRunning)
            {
                PlayniteRunning = pnRunning;
                _playniteSince = DateTime.UtcNow;
                changed = true;
                if (pnRunning) _lastLocate = DateTime.MinValue; // installed after startup
            }
            // Re-locates the install when none is known, or at most every 30 seconds.
            if (Install is null || DateTime.UtcNow - _lastLocate > TimeSpan.FromSeconds(30))
            {
                var found = PlLocator.Find();
                _lastLocate = DateTime.UtcNow;
                if (found != Install) { Install = found; changed = true; }
            }

            PlMode mode;
            // Precedence: a connected bridge means Live regardless of install or process state,
            // then Missing, then Files when Playnite is closed, else NeedsBridge after the
            // hold-back.
            if (_bridge.Connected)
            {
                mode = PlMode.Live;
            }
            else if (Install is null)
            {
                mode = PlMode.Missing;
            }
            else if (!pnRunning)
            {
                // If Read returns null, _stamp keeps its old value, so the next tick tries again.
                string stamp = PlDbReader.Stamp(Install);
                if (stamp != _stamp)
                {
                    var lib = PlDbReader.Read(Install, Path.Combine(_dataDir, "scratch"), _log);
                    if (lib is not null)
                    {
                        _stamp = stamp;
                        lock (_gate) Library = lib;
                        SaveCache(lib, stamp);
                        changed = true;
                    }
                }
                mode = PlMode.Files;
            }
            else
            {
                // Playnite just started: the bridge may stay down for a while.
                // Hold the warning back briefly and keep the current mode.
                mode = DateTime.UtcNow - _playniteSince < TimeSpan.FromSeconds(12) && Mode != PlMode.Starting
                    ? Mode : PlMode.NeedsBridge;
            }

            // Hold-back example: Playnite starts while Mode is Files; ticks at 4 s and 8 s keep
            // Files, and the first tick at 12 s or later switches to NeedsBridge.
            if (mode != Mode) { Mode = mode; changed = true; }

            // In Live mode the bridge reports running games, so processes are scanned only in the
            // other modes.
            if (mode != PlMode.Live && ScanProcesses()) changed = true;

            if (changed) Publish();
        }
        catch (Exception ex)
        {
            _log("playnite: " + ex.Message);
        }
        finally
        {
            // Releases the reentrancy guard even when the tick threw.
            Volatile.Write(ref _ticking, 0);
        }
    }

    /// <summary>
    /// Runs on whichever thread called it: the timer thread or a bridge event.
    /// </summary>
    private void Publish()
    {
        Rev++;
        Changed?.Invoke();
    }

    /// <summary>
    /// Unrecognised event names change nothing but still publish.
    /// </summary>
    private void OnGameEvent(Guid id, string ev)
    {
        lock (_gate)
        {
            switch (ev)
            {
                case "starting": _launching.Add(id); break;
                // TryAdd keeps the earlier start time if the game is already listed.
                case "started": _launching.Remove(id); _running.TryAdd(id, DateTime.UtcNow); break;
                case "stopped": _launching.Remove(id); _running.Remove(id); break;
            }
        }
        Publish();
    }

    /// <summary>
    /// Only games present in lib are touched; ids absent from it keep their entries.
    /// </summary>
    private void SyncRunningFromBridge(PlLibrary lib)
    {
        lock (_gate)
        {
            foreach (var g in lib.Games)
            {
                if (g.Running) _running.TryAdd(g.Id, DateTime.UtcNow);
                else _running.Remove(g.Id);
                if (g.Launching) _launching.Add(g.Id);
                else _launching.Remove(g.Id);
            }
        }
    }

    /// <summary>
    /// Finds which installed Playnite games have a process running, by matching each process's
    /// image path against the games' install directories.
    /// </summary>
    private bool ScanProcesses()
    {
        var lib = Library;
        // Length > 3 leaves out a bare drive root such as "C:\". The trailing separator stops
        // "C:\Games\Foo" from matching "C:\Games\FooBar\x.exe". Longest dirs come first, so the
        // first hit in the inner loop is the most nested install.
        var sep = Path.DirectorySeparatorChar;
        var dirs = lib?.Games
            .Where(g => g.Installed && g.InstallDir is { Length: > 3 } d && !d.StartsWith('{')
                        && Path.IsPathRooted(d))
            .Select(g => (Dir: g.InstallDir!.TrimEnd(sep) + sep, g.Id))
            .OrderByDescending(d => d.Dir.Length) // deepest match wins
            .ToList();
        var found = new Dictionary<Guid, DateTime>();
        // With no usable install dirs, found stays empty, so any running or launching entries are
        // cleared below.
        if (dirs is { Count: > 0 })
        {
            var alive = new HashSet<int>();
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                {
                    // Skips the lowest pids, 0 to 4.
                    if (p.Id <= 4) continue;
                    alive.Add(p.Id);
                    // The path is looked up once per pid while it stays alive, including failures
                    // cached as null.
                    if (!_pathCache.TryGetValue(p.Id, out var path))
                        _pathCache[p.Id] = path = PlWin32.ImagePath(p.Id);
                    if (path is null) continue;
                    foreach (var (dir, id) in dirs)
                    {
                        if (!path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue;
                        DateTime started;
                        // StartTime can throw for processes this one cannot inspect; the current
                        // time stands in.
                        try { started = p.StartTime.ToUniversalTime(); } catch { started = DateTime.UtcNow; }
                        // Several processes in one game's dir keep the earliest start: processes
                        // started at 10:00 and 10:05 give 10:00; the break stops at the first,
                        // deepest matching dir.
                        if (found.TryGetValue(id, out var have) && started >= have) break;
                        found[id] = started;
                        break;
                    }
                }
            }
            foreach (var k in _pathCache.Keys.Where(k => !alive.Contains(k)).ToList())
                _pathCache.Remove(k);
        }
        lock (_gate)
        {
            // Compares only which games are running, not their times; launching entries are
            // dropped because a scan cannot detect launches.
            if (found.Count == _running.Count && found.Keys.All(_running.ContainsKey)
                && _launching.Count == 0)
                return false;
            _running.Clear();
            foreach (var (id, t) in found) _running[id] = t;
            _launching.Clear();
            return true;
        }
    }

    /// <summary>
    /// Any failure is logged and leaves Library null and _stamp unchanged.
    /// </summary>
    private void LoadCache()
    {
        try
        {
            if (!File.Exists(CachePath)) return;
            var c = JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(CachePath));
            if (c?.Library is null) return;
            Library = c.Library;
            _stamp = c.Stamp ?? "";
        }
        catch (Exception ex)
        {
            _log("playnite: cache unreadable: " + ex.Message);
        }
    }

    private void SaveCache(PlLibrary lib, string stamp)
    {
        try
        {
            string tmp = CachePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new CacheFile(stamp, lib)));
            // Writing to a temp file then moving it over the target keeps readers from seeing a
            // half-written cache.
            File.Move(tmp, CachePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _log("playnite: cache not saved: " + ex.Message);
        }
    }

    public void Dispose()
    {
        // Ticks starting after this point return immediately.
        _disposed = true;
        _timer.Dispose();
        _bridge.Dispose();
    }

    private sealed record CacheFile(string Stamp, PlLibrary Library);
}
