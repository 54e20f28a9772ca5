using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalmeDor.Games;

/// <summary>
/// Play-time per game, kept in a file in the data folder.
///
/// It counts the games as well as the time, because minutes alone don't say what was
/// played.
///
/// A session often ends between two passes of the check, so the sessions still open are
/// remembered too, and a run is counted from when the game was first seen running.  A
/// session carried over from the file that is no longer running at start-up is closed,
/// backdated to the file's last write, so the time it was open isn't thrown away.
/// </summary>
internal sealed class SessionLog
{
    public sealed record Totals(long Seconds, long Last, int Count);

    private readonly string _file;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private readonly Dictionary<string, Totals> _games = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _open = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only the first pass can find entries in _open from before a restart, so the start-up check
    /// runs once.
    /// </summary>
    private bool _firstTick = true;

    public SessionLog(string dataDir, Action<string> log)
    {
        _file = Path.Combine(dataDir, "sessions.json");
        _log = log;
        Load();
    }

    /// <summary>When the times began.</summary>
    public long Since { get; private set; }

    public Totals? For(string key)
    {
        lock (_gate)
            return _games.TryGetValue(key, out var t) ? t : null;
    }

    /// <summary>Fold one pass into the record.  Returns true if a period ended.</summary>
    public bool Update(IReadOnlyDictionary<string, RunningWatcher.Session> running)
    {
        lock (_gate)
        {
            var now = Util.Now;
            // Save follows dirty, while the caller is told only when totals moved, so a new
            // opening is written but doesn't count as an ended period.
            var changed = false;                   // visible now: a period ended
            var dirty = false;                     // anything at all, including new opens

            if (_firstTick)
            {
                // Starting up.  A session carried over from the file may already be over --
                // the machine rebooted -- and if so it is closed, backdated to the file's
                // last write, which is its last proof of life.
                _firstTick = false;
                var lastSeen = Util.Unix(Util.FileExists(_file)
                    ? File.GetLastWriteTimeUtc(_file) : DateTime.UtcNow);

                // ToList copies the entries because Close removes from _open while this loop runs.
                foreach (var (key, start) in _open.ToList())
                    if (!running.ContainsKey(key))
                    {
                        // If the file was last written before this session began, the end is held
                        // at the start, so the session counts zero seconds and is dropped rather
                        // than going negative.
                        Close(key, start, Math.Max(start, lastSeen));
                        changed = dirty = true;
                    }
            }

            foreach (var (key, s) in running)
                if (!_open.ContainsKey(key))
                {
                    // A session can start between two passes.  Backdating the opening to
                    // when the game was actually seen appearing keeps that time.
                    _open[key] = Math.Min(now, Util.Unix(s.Since));
                    dirty = true;
                }

            // This runs after the openings above, so a game that just appeared is in running and
            // is never closed in the same pass.
            foreach (var (key, start) in _open.ToList())
                if (!running.ContainsKey(key))
                {
                    Close(key, start, now);
                    changed = dirty = true;
                }

            if (dirty) Save();
            return changed;
        }
    }

    private void Close(string key, long start, long end)
    {
        _open.Remove(key);
        var seconds = Math.Max(0, end - start);
        // The key has already left _open, so a run shorter than a minute is forgotten entirely,
        // neither counted nor kept open; e.g. 45 seconds adds nothing.
        if (seconds < 60) return;                  // a start-up test, not a game

        var t = _games.TryGetValue(key, out var old) ? old : new Totals(0, 0, 0);
        // Last takes the later end, so a backdated close never moves the last-played time
        // backwards.
        _games[key] = new Totals(t.Seconds + seconds, Math.Max(t.Last, end), t.Count + 1);
    }

    // --- file ---

    private void Load()
    {
        Since = Util.Now;
        var text = Util.ReadText(_file);
        if (text == null) return;
        try
        {
            var j = JsonNode.Parse(text) as JsonObject;
            // A missing or non-positive since leaves the load time in place.
            if (j?["since"]?.GetValue<long>() is { } since and > 0) Since = since;

            if (j?["games"] is JsonObject games)
                foreach (var (key, node) in games)
                    if (node is JsonObject g)
                        _games[key] = new Totals(g["seconds"]?.GetValue<long>() ?? 0,
                                                 g["last"]?.GetValue<long>() ?? 0,
                                                 g["count"]?.GetValue<int>() ?? 0);

            if (j?["open"] is JsonObject open)
                foreach (var (key, node) in open)
                    if (node?.GetValue<long>() is { } start and > 0)
                        _open[key] = start;
        }
        catch (Exception e) { _log("sessions.json: " + e.Message); }
    }

    private void Save()
    {
        var games = new JsonObject();
        foreach (var (key, t) in _games)
            games[key] = new JsonObject { ["seconds"] = t.Seconds, ["last"] = t.Last, ["count"] = t.Count };

        var open = new JsonObject();
        foreach (var (key, start) in _open) open[key] = start;

        var root = new JsonObject { ["since"] = Since, ["games"] = games, ["open"] = open };
        Store.WriteAtomic(_file, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), _log);
    }

    /// <summary>
    /// Write an open session down as proof of life, whether or not anything changed, so a
    /// machine that crashed or lost power doesn't throw it away on restart.
    /// </summary>
    public void Heartbeat()
    {
        lock (_gate)
            if (_open.Count > 0) Save();
    }
}
