using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SolvaRo.Modules.WallpaperEngine;

/// <summary>One installed Wallpaper Engine, and where its workshop keeps everything.</summary>
internal sealed class WeInstall
{
    public const int AppId = 431960;

    public string? Dir { get; }           // <steam>\steamapps\common\wallpaper_engine
    public string? Exe { get; }           // wallpaper64.exe
    public IReadOnlyList<string> Libraries { get; }

    private WeInstall(string? dir, string? exe, IReadOnlyList<string> libraries)
    { Dir = dir; Exe = exe; Libraries = libraries; }

    public bool Installed => Exe is not null;
    public string? ConfigFile => Dir is null ? null : Path.Combine(Dir, "config.json");
    public string? AssetsDir => Dir is null ? null : Path.Combine(Dir, "assets");

    /// <summary>Where to look for projects: the game's own folders plus every workshop.</summary>
    public IEnumerable<(string Source, string Dir)> ProjectRoots()
    {
        if (Dir is not null)
        {
            yield return ("default", Path.Combine(Dir, "projects", "defaultprojects"));
            yield return ("local", Path.Combine(Dir, "projects", "myprojects"));
        }
        foreach (var lib in Libraries)
            yield return ("workshop", Path.Combine(lib, "steamapps", "workshop", "content", AppId.ToString()));
    }

    public static bool Running
        => new[] { "wallpaper64", "wallpaper32" }.Any(n =>
        {
            var ps = Process.GetProcessesByName(n);
            bool any = ps.Length > 0;
            // The Process objects hold handles, so each one is disposed.
            foreach (var p in ps) p.Dispose();
            return any;
        });

    /// <summary>Find the install: registry → Steam's library list → the game's own uninstall entry.</summary>
    public static WeInstall Locate(Action<string> log)
    {
        var libs = new List<string>();
        // A developer copy may name a stand-in install folder; it is its own workshop library too.
        if (SolvaRo.Core.Paths.DevEnv("SOLVARO_WE_DIR") is { } devDir && Find(devDir) is { } devExe)
            return new(Path.GetDirectoryName(devExe), devExe, [Path.GetFullPath(devDir)]);
        void Add(string p)
        {
            try
            {
                p = Path.GetFullPath(p);
                // Windows paths compare without case, so this removes duplicates of the same
                // library.
                if (!libs.Contains(p, StringComparer.OrdinalIgnoreCase)) libs.Add(p);
            }
            catch { }
        }
        try
        {
            if (Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")?.GetValue("SteamPath") is string sp && sp.Length > 0)
            {
                // Steam stores this path with forward slashes.
                sp = sp.Replace('/', Path.DirectorySeparatorChar);
                Add(sp);
                string vdf = Path.Combine(sp, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                        Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            }
        }
        catch (Exception ex) { log("steam: " + ex.Message); }

        foreach (var l in libs)
        {
            var exe = Find(Path.Combine(l, "steamapps", "common", "wallpaper_engine"));
            if (exe is not null) return new(Path.GetDirectoryName(exe), exe, libs);
        }

        // The game writes its own uninstall entry with its real install folder.
        try
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = root.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App {AppId}");
                if (key?.GetValue("InstallLocation") is string inst)
                {
                    var exe = Find(inst);
                    if (exe is not null)
                    {
                        // The install folder is <library>\steamapps\common\wallpaper_engine. Three
                        // levels up is the library, so its workshop is searched too.
                        Add(Path.Combine(inst, "..", "..", ".."));
                        return new(Path.GetDirectoryName(exe), exe, libs);
                    }
                }
            }
        }
        catch (Exception ex) { log("uninstall entry: " + ex.Message); }

        // Not installed, but the libraries found still feed ProjectRoots.
        return new(null, null, libs);
    }

    private static string? Find(string dir)
    {
        // The 64-bit exe wins when both exist.
        foreach (var n in new[] { "wallpaper64.exe", "wallpaper32.exe" })
        {
            var p = Path.Combine(dir, n);
            if (File.Exists(p)) return p;
        }
        return null;
    }
}

/// <summary>
/// One workshop entry. A wallpaper is a folder that holds a project.json.
/// </summary>
internal sealed record WeItem
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Type { get; init; }        // video | web | scene
    public required string Source { get; init; }      // workshop | local | default
    public required string[] Tags { get; init; }
    public string Rating { get; init; } = "";
    public required string Dir { get; init; }
    public required string ProjectFile { get; init; }
    public string? Preview { get; init; }             // gif / jpg / png / mp4, in the folder
    public string EntryFile { get; init; } = "";
    public long Added { get; init; }                  // for sorting
    public string Stamp { get; init; } = "";

    /// <summary>
    /// Only a gif counts; an mp4 preview does not.
    /// </summary>
    public bool Animated => Preview is not null
        && Preview.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Wallpaper Engine's own config.json: which wallpaper runs on which monitor, the picked
/// wallpaper's property values, and the monitor map. Read-only here.
/// </summary>
internal sealed class WeConfig
{
    private readonly object _gate = new();
    private DateTime _stamp;
    /// <summary>
    /// -1 never matches a real length, so the first call always reads the file.
    /// </summary>
    private long _length = -1;
    private JsonObject? _user;

    /// <summary>The data block Wallpaper Engine wrote for the logged-in user.</summary>
    public JsonObject? User(WeInstall we)
    {
        var file = we.ConfigFile;
        if (file is null) return null;
        try
        {
            var fi = new FileInfo(file);
            // Files over 64 MiB are skipped without touching the cache.
            if (!fi.Exists || fi.Length > 64 * 1024 * 1024) return null;
            lock (_gate) // hold the lock across the whole read
            {
                // Cached by last-write time and length together. A rewrite that keeps both
                // unchanged returns the old tree until one of them moves.
                if (fi.LastWriteTimeUtc == _stamp && fi.Length == _length) return _user;
                // The share flags let the read open while the program still holds the file for
                // writing or deleting.
                using var s = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                JsonObject? user = null;
                if (JsonNode.Parse(s) is JsonObject root)
                    user = root[Environment.UserName] as JsonObject
                        ?? root.Select(kv => kv.Value).OfType<JsonObject>().FirstOrDefault(o => o["general"] is JsonObject);
                _stamp = fi.LastWriteTimeUtc;
                _length = fi.Length;
                return _user = user;
            }
        }
        catch { return _user; }
    }

    /// <summary>Which workshop path a display is, taken from general.user.monitormap.</summary>
    public int? MonitorOf(WeInstall we, Display d)
    {
        if (User(we)?["general"]?["user"]?["monitormap"] is not JsonObject map) return null;
        // The keys are device paths like ##?#DISPLAY#AUS27C3#5&10e82c46&0&UID276000#{GUID}; match on
        // hardware id and instance. When that finds nothing, fall back to the plain device name.
        if (d.HardwareId.Length > 0 && d.Instance.Length > 0)
        {
            // The '#' on both sides stops an id from matching as a prefix of a longer one.
            string want = "#" + d.HardwareId + "#" + d.Instance + "#";
            foreach (var (key, entry) in map)
                if (key.Contains(want, StringComparison.OrdinalIgnoreCase) && Location(entry) is { } n)
                    return n;
        }
        // For example, \\.\DISPLAY1 becomes //./DISPLAY1, the form these keys use.
        string device = @"//./" + d.Device.TrimStart('\\', '.');
        foreach (var (key, entry) in map)
            if (string.Equals(key, device, StringComparison.OrdinalIgnoreCase) && Location(entry) is { } n)
                return n;
        return null;
    }

    private static int? Location(JsonNode? v)
    {
        if (v?["location"] is not JsonValue jv) return null;
        if (jv.TryGetValue<int>(out var n)) return n;
        // The location may be stored as a number or as a numeric string.
        if (jv.TryGetValue<string>(out var s) && int.TryParse(s, out n)) return n;
        return null;
    }

    private JsonObject? Selected(WeInstall we, int monitor)
        => User(we)?["general"]?["wallpaperconfig"]?["selectedwallpapers"]?["Monitor" + monitor] as JsonObject;

    public string SelectedFile(WeInstall we, int monitor) => WeLibrary.Str(Selected(we, monitor)?["file"]) ?? "";

    /// <summary>A monitor plays a playlist when its picked wallpaper is a playlist, not a wallpaper.</summary>
    public bool IsPlaylist(WeInstall we, int monitor)
    {
        var p = Selected(we, monitor)?["playlist"];
        return p switch
        {
            JsonObject o => o.Count > 0,
            JsonArray a => a.Count > 0,
            JsonValue v when v.TryGetValue(out bool b) => b,
            JsonValue v when v.TryGetValue(out string? s) => !string.IsNullOrEmpty(s),
            _ => false,
        };
    }

    /// <summary>The wallpaper's project.json general.properties (the editable knobs) with the user's
    /// saved values from config.json laid over the defaults. "wproperties" is keyed by the same path
    /// config.json uses for the wallpaper, matched case-insensitively on the directory part.</summary>
    public JsonObject Properties(WeInstall we, WeItem item)
    {
        var merged = new JsonObject();
        string want = "";
        try
        {
            if (JsonNode.Parse(File.ReadAllText(item.ProjectFile), documentOptions: WeLibrary.Loose) is JsonObject pj
                && pj["general"]?["properties"] is JsonObject defs)
                merged = (JsonObject)defs.DeepClone();
            if (User(we)?["wproperties"] is not JsonObject wp) return merged;
            want = Path.GetFullPath(item.Dir).TrimEnd('\\', Path.DirectorySeparatorChar);
            if (wp.FirstOrDefault(e => Same(e.Key)).Value is JsonObject entry
                && entry.OrderBy(m => m.Key, StringComparer.Ordinal).Select(m => m.Value).OfType<JsonObject>().FirstOrDefault() is JsonObject bag)
                foreach (var (key, val) in bag)
                {
                    var o = merged[key] as JsonObject;
                    // A saved key with no default gets a new object holding only "value". For
                    // existing knobs, only "value" is replaced and the other fields stay.
                    if (o is null) merged[key] = o = [];
                    // The value is cloned because it belongs to the cached user tree shared by
                    // every caller. A node that already has a parent cannot be added to another
                    // one.
                    o["value"] = val?.DeepClone();
                }
        }
        catch { }
        return merged;

        bool Same(string key)
        {
            // The key names a file inside the wallpaper folder and uses '/'. Its directory is
            // compared with the item's folder.
            try { return string.Equals(Path.GetDirectoryName(Path.GetFullPath(key.Replace('/', '\\').Replace('\\', Path.DirectorySeparatorChar)))?.TrimEnd('\\', Path.DirectorySeparatorChar), want, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }
}
