/*
 * Finds running processes whose executable path or file name is in a watched set, leaving out any
 * the caller already covers. Snapshot lists all process ids, groups them by executable path, and
 * caches that map for two seconds under a lock.
 */
namespace LaunchifyHelper;

internal static class Processes
{
    private static readonly object Lock = new();
    private static Dictionary<string, List<int>> _cache = new(StringComparer.OrdinalIgnoreCase);
    private static long _scannedAt;

    /// <summary>
    /// With nothing watched, returns an empty map without scanning. Skip entries exclude by path
    /// and by file name alike, so skipping C:\A\x.exe also drops D:\B\x.exe.
    /// </summary>
    public static Dictionary<string, List<int>> Matching(HashSet<string> watched, IEnumerable<string> skip)
    {
        var matched = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        if (watched.Count == 0) return matched;
        var skipPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var skipNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in skip) { skipPaths.Add(path); skipNames.Add(Path.GetFileName(path)); }
        foreach (var entry in Snapshot())
        {
            if (skipPaths.Contains(entry.Key) || skipNames.Contains(Path.GetFileName(entry.Key))) continue;
            if (watched.Contains(entry.Key) || watched.Contains(Path.GetFileName(entry.Key))) matched[entry.Key] = entry.Value;
        }
        return matched;
    }

    private static Dictionary<string, List<int>> Snapshot()
    {
        lock (Lock)
        {
            // Within 2000 ms of the last scan, the shared cached dictionary itself is returned;
            // Matching only reads it.
            if (Environment.TickCount64 - _scannedAt < 2000) return _cache;
        }

        var map = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // At most 2048 ids are read. bytes tells how much of the buffer was filled, and
            // dividing by four gives the id count.
            var pids = new uint[2048];
            if (Native.EnumProcesses(pids, pids.Length * sizeof(uint), out var bytes))
            {
                var count = bytes / sizeof(uint);
                for (var i = 0; i < count; i++)
                {
                    var pid = pids[i];
                    if (pid == 0) continue;
                    var path = Native.ProcessPath(pid);
                    // Processes whose path cannot be read are left out.
                    if (path.Length == 0) continue;
                    if (!map.TryGetValue(path, out var list)) map[path] = list = new List<int>();
                    list.Add((int)pid);
                }
            }
        }
        catch (Exception e) { Log.Write("Process scan failed: " + e.Message); }

        // A scan that threw still stores whatever was gathered and resets the timer, so no new
        // scan happens for two seconds.
        lock (Lock) { _cache = map; _scannedAt = Environment.TickCount64; }
        return map;
    }
}
