/*
 * Builds a list of launchable apps from the .exe targets of shortcuts in the per-user and common
 * Start Menu and desktop folders. Get serves a cached copy of that list and rebuilds it when asked
 * to or when the cache is stale. Build keeps one entry per target path and sorts the entries by
 * display name.
 */
using System.Text.Json.Nodes;

namespace LaunchifyHelper;

internal static class Catalog
{
    private static readonly object Lock = new();
    private static JsonArray? _cache;
    private static long _cachedAt;

    public static JsonArray Get(bool refresh)
    {
        lock (Lock)
        {
            // The cache is reused for 600,000 ms (ten minutes) on the monotonic tick count. The
            // lock is released before Build runs, so two callers can both rebuild; the later
            // result replaces the cache.
            if (!refresh && _cache != null && Environment.TickCount64 - _cachedAt < 600_000)
                return (_cache.DeepClone() as JsonArray)!;
        }
        var built = Build();
        lock (Lock) { _cache = built; _cachedAt = Environment.TickCount64; }
        return (built.DeepClone() as JsonArray)!;
    }

    /// <summary>
    /// These substrings are matched case-insensitively against the target's file name only, not its
    /// folder. For example, "MyAppSetup.exe" contains "setup.exe" and is skipped.
    /// </summary>
    private static readonly string[] Noise =
        { "unins", "uninstall", "setup.exe", "installer", "repair", "readme", "helpviewer", "vcredist" };

    private static JsonArray Build()
    {
        // Keys are target paths compared without case, so several shortcuts to one exe collapse
        // into a single entry.
        var candidates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string[] roots =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
        };
        foreach (var root in roots)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
            IEnumerable<string> shortcuts;
            // If starting the recursive enumeration throws, the whole root is skipped.
            try { shortcuts = Directory.EnumerateFiles(root, "*.lnk", SearchOption.AllDirectories); }
            catch { continue; }
            foreach (var shortcut in shortcuts)
            {
                string target;
                try { target = ShellLink.ResolveTarget(shortcut); }
                catch { continue; }
                if (string.IsNullOrEmpty(target) || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                if (IsNoise(target)) continue;
                // This drops shortcuts whose target file no longer exists.
                try { if (!File.Exists(target)) continue; } catch { continue; }
                var name = Path.GetFileNameWithoutExtension(shortcut);
                // The shortest shortcut name wins. With "Editor" and "Editor (x64)" pointing at
                // the same exe, the entry is named "Editor". On equal lengths, the name seen first
                // is kept.
                if (!candidates.TryGetValue(target, out var existing) || existing.Length > name.Length) candidates[target] = name;
            }
        }
        var array = new JsonArray();
        foreach (var kv in candidates.OrderBy(k => k.Value, StringComparer.OrdinalIgnoreCase))
            array.Add(new JsonObject { ["name"] = kv.Value, ["path"] = kv.Key, ["exe"] = Path.GetFileName(kv.Key) });
        Log.Write($"Catalog built: {array.Count} apps");
        return array;
    }

    private static bool IsNoise(string path)
    {
        var exe = Path.GetFileName(path);
        foreach (var word in Noise) if (exe.Contains(word, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
