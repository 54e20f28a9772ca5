namespace SolvaRo.Shared.Windows;

/// <summary>
/// Keeps a PNG icon per program, on disk and in memory, under a short id derived from its key and path.
/// </summary>
sealed class AppIcons
{
    private readonly string _dir;
    private readonly Action<string> _log;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> _png = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _ids = new();

    public AppIcons(string dataDir, Action<string> log)
    {
        _dir = Path.Combine(dataDir, "icons");
        _log = log;
        try { Directory.CreateDirectory(_dir); } catch { }
    }

    /// <summary>Register an icon for this program and return its id, or "" when none could be found.</summary>
    public string IdFor(string key, string path, string aumid)
    {
        // With an aumid, the stamp is fixed and the id depends on the key alone. For a path, the
        // stamp is the file's write time, so a changed file gets a new id; a missing file stamps
        // "0".
        var pathStamp = aumid.Length > 0 ? "aumid" : Stamp(path);
        var subject = key + "|" + pathStamp;
        // Results are remembered per subject for the life of this object, including failures.
        if (_ids.TryGetValue(subject, out var done)) return done;
        // The id is the first 16 hex characters, or 64 bits, of the SHA-1 hash.
        var id = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            System.Text.Encoding.UTF8.GetBytes(subject)))[..16].ToLowerInvariant();
        var cache = Path.Combine(_dir, id + ".png");
        byte[]? png = null;
        try
        {
            // A path's cache is keyed by the file's timestamp; a packaged app's is taken afresh after three days.
            if (File.Exists(cache) &&
                (aumid.Length == 0 || DateTime.UtcNow - File.GetLastWriteTimeUtc(cache) < TimeSpan.FromDays(3)))
            {
                png = File.ReadAllBytes(cache);
            }
            else
            {
                byte[]? fresh = aumid.Length > 0 ? Shell.App(aumid)?.Icon : null;
                png = fresh ?? (path.Length > 0 ? IconImages.FromExe(path) : null);
                if (png != null) File.WriteAllBytes(cache, png);
            }
        }
        catch (Exception e) { _log("icon for " + key + ": " + e.Message); }
        // A failure is remembered as "", so this subject is not looked up again.
        if (png is not { Length: > 0 }) { _ids[subject] = ""; return ""; }
        _png[id] = png;
        _ids[subject] = id;
        return id;
    }

    public byte[]? Png(string id)
    {
        if (_png.TryGetValue(id, out var cached)) return cached;
        // Only ids this class could have minted are looked up on disk.
        if (id.Length != 16 || !id.All(Uri.IsHexDigit)) return null;
        try
        {
            var path = Path.Combine(_dir, id + ".png");
            if (!File.Exists(path)) return null;
            var png = File.ReadAllBytes(path);
            _png[id] = png;
            return png;
        }
        catch { return null; }
    }

    private static string Stamp(string path)
    {
        try { return path.Length > 0 && File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks.ToString() : "0"; }
        catch { return "0"; }
    }
}
