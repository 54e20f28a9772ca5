/*
 * Finds Steam games under a root taken from a developer override or the current user's registry,
 * and builds GameInfo records from each library's appmanifest ACF files and from the user's added
 * shortcuts. Scan resolves the root and picks one user config folder. It reads play data from
 * localconfig.vdf once and keeps one manifest per appid. A single pass over appinfo.vdf then
 * supplies type, name, icon hash and launch executable for every kept appid before non-games are
 * filtered out. Watch and Stamp cover the manifests, config .vdf files and grid folder that Scan
 * reads. Root is re-resolved on every access, so no state is cached between calls.
 */
using Microsoft.Win32;

namespace ZalmeDor.Games.Sources;

/// <summary>Steam: installed via appmanifest ACF files, play-time/last-played from localconfig.vdf, cover art from the library cache.</summary>
internal sealed class SteamSource : IGameSource
{
    public string Id => "steam";
    public string Name => "Steam";

    public string? Root
    {
        // An override that names a missing folder yields null and does not fall through to the
        // registry. The registry value may use forward slashes, so they become backslashes before
        // GetFullPath.
        get
        {
            // A developer copy may point at a Steam folder (SOLVARO_GAMES_STEAM_ROOT) instead of the registry.
            if (SolvaRo.Core.Paths.DevEnv("SOLVARO_GAMES_STEAM_ROOT") is { } dev) return Directory.Exists(dev) ? Path.GetFullPath(dev) : null;
            try
            {
                var p = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")?.GetValue("SteamPath") as string;
                if (!string.IsNullOrEmpty(p)) { p = System.IO.Path.GetFullPath(p.Replace('/', '\\')); if (Directory.Exists(p)) return p; }
            }
            catch { }
            return null;
        }
    }

    /// <summary>
    /// Re-evaluates Root on each read, including the registry lookup.
    /// </summary>
    public bool Present => Root is not null;

    public string[] ClientProcesses { get; } = ["steam.exe", "steamwebhelper.exe", "steamservice.exe", "gameoverlayui.exe"];

    public IEnumerable<WatchSpec> Watch
    {
        get
        {
            // Because this is an iterator, Root and the library list are read when enumeration
            // starts, and again on every later enumeration.
            var root = Root;
            if (root is null) yield break;
            // Libraries always starts with the root, so root\steamapps is the first spec whenever
            // Steam is found.
            foreach (var lib in Libraries(root))
                yield return new WatchSpec(Path.Combine(lib, "steamapps"), "appmanifest_*.acf", false);
            var cfg = UserConfigDir(root);
            if (cfg is not null)
            {
                yield return new WatchSpec(cfg, "*.vdf", false);           // localconfig.vdf (play time) + shortcuts.vdf
                // The grid folder is watched only if it already exists at enumeration time.
                if (Directory.Exists(Path.Combine(cfg, "grid")))
                    yield return new WatchSpec(Path.Combine(cfg, "grid"), "*", false);  // custom artwork
            }
        }
    }

    /// <summary>
    /// Produces a change-detection string that differs whenever a manifest is added, removed or
    /// rewritten, or when a watched config file changes. Manifests are sorted case-insensitively
    /// within each library so that enumeration order cannot change the string. Returns "" when no
    /// root is found.
    /// </summary>
    public string Stamp()
    {
        var root = Root;
        if (root is null) return "";
        var sb = new System.Text.StringBuilder();
        foreach (var lib in Libraries(root))
        {
            var sa = Path.Combine(lib, "steamapps");
            // Each manifest contributes its full path, its last-write UTC ticks and '|'. A library
            // whose steamapps folder cannot be listed contributes nothing.
            try { foreach (var f in Directory.EnumerateFiles(sa, "appmanifest_*.acf").Order(StringComparer.OrdinalIgnoreCase)) sb.Append(f).Append(File.GetLastWriteTimeUtc(f).Ticks).Append('|'); } catch { }
        }
        // play-time / last-played live in localconfig.vdf, added shortcuts in shortcuts.vdf, and custom
        // artwork (including shortcut icons) in <cfg>/grid.
        var cfg = UserConfigDir(root);
        // "grid" is a folder, not a file, but it is stamped the same way through Util.WriteTicks,
        // for example "grid" + ticks + "|".
        if (cfg is not null) foreach (var f in new[] { "localconfig.vdf", "shortcuts.vdf", "grid" }) sb.Append(f).Append(Util.WriteTicks(Path.Combine(cfg, f))).Append('|');
        return sb.ToString();
    }

    /// <summary>
    /// Returns the list empty when Steam is missing. Otherwise the list holds the manifest games
    /// first and the shortcuts after them.
    /// </summary>
    public List<GameInfo> Scan()
    {
        var list = new List<GameInfo>();
        var root = Root;
        if (root is null) return list;

        var cfg = UserConfigDir(root);
        // Computed once and reused for both the manifest games and the shortcuts.
        var played = Played(cfg);

        var manifests = new List<string>();
        foreach (var lib in Libraries(root))
        {
            // Errors are caught per library, so one unreadable drive does not drop the games in
            // other libraries.
            try { manifests.AddRange(Directory.EnumerateFiles(Path.Combine(lib, "steamapps"), "appmanifest_*.acf")); }
            catch { }
        }
        var entries = new List<(string Appid, Dictionary<string, object> Node, string Manifest)>();
        var seen = new HashSet<string>();
        foreach (var mf in manifests)
        {
            // state is the AppState node. It stays null when the file is missing, cannot be parsed
            // or lacks that node.
            var state = Vdf.ParseFile(mf)?.TryGetValue("AppState", out var n) == true && n is Dictionary<string, object> d ? d : null;
            var appid = state is null ? null : Vdf.Str(state, "appid") ?? "";
            // The appid must be non-empty and all ASCII digits. seen.Add keeps the first manifest
            // for an appid, in library order then file order, and drops later copies of the same
            // app.
            if (state is null || appid is null or "" || !appid.All(char.IsAsciiDigit) || !seen.Add(appid)) continue;
            entries.Add((appid, state, mf));
        }
        // Per-app metadata (game type, display name, 32x32 client icon, launch executable) lives in
        // appcache/appinfo.vdf; one pass over that binary file instead of three lookups per app.
        var meta = AppInfo.Read(root, entries.Select(e => e.Appid).ToHashSet());

        foreach (var (appid, state, manifest) in entries)
        {
            // An appid absent from appinfo.vdf gets the default tuple, with every field null.
            var meta1 = meta.GetValueOrDefault(appid);
            // A non-empty type keeps the app only if IsGameType accepts it. With no type, the app
            // is dropped only when its id is in NotGames.
            var type = meta1.Type;
            // A manifest may describe Proton/Steamworks Common components — those aren't games.
            if (type is { Length: > 0 } ? !IsGameType(type) : NotGames.Contains(appid)) continue;
            // These name prefixes are checked after the type test, so they drop apps even when
            // their type counts as a game.
            var nameFromManifest = Vdf.Str(state, "name") ?? "";
            if (nameFromManifest.StartsWith("Steamworks Common", StringComparison.OrdinalIgnoreCase)
                || nameFromManifest.StartsWith("Proton ", StringComparison.OrdinalIgnoreCase)
                || nameFromManifest.StartsWith("Steam Linux Runtime", StringComparison.OrdinalIgnoreCase)) continue;

            var flags = Vdf.Long(state, "StateFlags");
            var bytesDl = Vdf.Long(state, "BytesToDownload");
            var bytesGot = Vdf.Long(state, "BytesDownloaded");
            // The tests run in order, so the first match wins: flags 516 (4 | 512) give "paused",
            // not "ready", and any bit from the first group gives "downloading".
            var st = (flags & (524288 | 1048576 | 2097152 | 4194304)) != 0 ? "downloading" : (flags & 512) != 0 ? "paused" : (flags & 2) != 0 ? "update" : (flags & 4) != 0 ? "ready" : "notready";

            // A missing appid leaves pl at its default (Last 0, Minutes null). LastPlayed then
            // falls back to the manifest value and Playtime stays null.
            played.TryGetValue(appid, out var pl);
            var g = new GameInfo
            {
                Launcher = Id, Id = appid,
                Name = nameFromManifest.Length > 0 ? nameFromManifest : meta1.Name ?? ("App " + appid),
                InstalledAt = Vdf.Long(state, "LastUpdated"), Size = Vdf.Long(state, "SizeOnDisk"), State = st,
                LastPlayed = Math.Max(pl.Last, Vdf.Long(state, "LastPlayed")),
                Playtime = pl.Minutes,
                SteamAppId = appid,
                GamesDb = ("steam", appid),
                Launch = new LaunchPlan("uri", "steam://rungameid/" + appid),
                Page = new LaunchPlan("uri", "steam://nav/games/details/" + appid),
            };
            // Progress is set only while downloading or paused, and only with a positive target.
            // For example, 750 of 1000 bytes gives 0.75. The clamp caps an over-reported count at
            // 1, and the value is rounded to three decimals.
            if ((st == "downloading" || st == "paused") && bytesDl > 0) g.Progress = Math.Round(Math.Clamp((double)bytesGot / bytesDl, 0, 1), 3);

            var inst = Vdf.Str(state, "installdir");
            // The path is built from the manifest's own folder, so a game in a secondary library
            // resolves to <library>\steamapps\common\<installdir>.
            if (!string.IsNullOrEmpty(inst)) g.InstallDir = Util.Dir(Path.Combine(Path.GetDirectoryName(manifest)!, "common", inst));
            // The launcher executable is declared by the app itself (appinfo.vdf → config → launch);
            // use it for reliable play-time detection instead of guessing from the folder layout.
            if (g.InstallDir is not null && meta1.Exe is { Length: > 0 } rel)
            {
                // Trimming leading backslashes stops Path.Combine from treating the relative path
                // as rooted and discarding InstallDir. For example, "/bin/game.exe" becomes
                // "bin\game.exe".
                var exe = Path.Combine(g.InstallDir, rel.Replace('/', '\\').TrimStart('\\'));
                // Exe and ProcessNames are set only when the file exists; otherwise both stay
                // unset.
                if (Util.FileExists(exe)) { g.Exe = exe; g.ProcessNames = [Path.GetFileName(exe)]; }
            }

            g.Achievements = Achievements(cfg, appid);
            AddArt(g, root, cfg, appid, meta1.Icon);
            list.Add(g);
        }

        // Shortcuts receive the same play-time map, keyed by their decimal appid.
        list.AddRange(Shortcuts(root, cfg, played));
        return list;
    }

    // IDs of runtimes, redistributables and tools rather than playable titles.
    private static readonly HashSet<string> NotGames = new() { "228980", "1070560", "1391110", "1628350", "1493710", "1826330", "2180100", "2348590", "2805730", "3658110", "250820", "431960", "1905180", "1161040", "1113280" };

    /// <summary>
    /// Lowercasing makes the match case-insensitive: "Game" is accepted and "Tool" is rejected.
    /// </summary>
    private static bool IsGameType(string type)
        => type.ToLowerInvariant() is "game" or "demo" or "mod" or "beta";   // "beta" = playtest builds

    public static string? UserConfigDir(string root)
    {
        try
        {
            var users = Path.Combine(root, "userdata");
            if (!Directory.Exists(users)) return null;
            // Uses the signed-in user's folder when the registry names one that has
            // localconfig.vdf. Otherwise it takes the user whose localconfig.vdf was written most
            // recently.
            // The registry read has its own try, so a failing read still leaves the fallback.
            int au = 0;
            // Only an integer registry value counts. Anything else, or a failed read, leaves au at
            // 0 so the fallback is used.
            try { au = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess")?.GetValue("ActiveUser") is int v ? v : 0; } catch { }
            if (au > 0)
            {
                var d = Path.Combine(users, ((uint)au).ToString(), "config");
                if (File.Exists(Path.Combine(d, "localconfig.vdf"))) return d;
            }
            // Uses the config folder whose localconfig.vdf has the newest write time.
            // FirstOrDefault gives null when none has that file.
            return Directory.EnumerateDirectories(users)
                .Select(d => Path.Combine(d, "config"))
                .Where(d => File.Exists(Path.Combine(d, "localconfig.vdf")))
                .OrderByDescending(d => File.GetLastWriteTimeUtc(Path.Combine(d, "localconfig.vdf")))
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the root first, then every existing path listed in libraryfolders.vdf. Paths are
    /// compared case-insensitively after GetFullPath, so a path already present (often the root
    /// itself) is not added twice. If the file is missing or unparseable, the list holds only the
    /// root.
    /// </summary>
    public static List<string> Libraries(string root)
    {
        var libs = new List<string> { root };
        var lf = Vdf.ParseFile(Path.Combine(root, "steamapps", "libraryfolders.vdf"))?.TryGetValue("libraryfolders", out var n) == true && n is Dictionary<string, object> d ? d : null;
        if (lf is not null)
            foreach (var entry in lf.Values.OfType<Dictionary<string, object>>())
            {
                var p = Vdf.Str(entry, "path");
                if (p is { Length: > 0 })
                    try { var full = Path.GetFullPath(p); if (Directory.Exists(full) && !libs.Any(l => string.Equals(l, full, StringComparison.OrdinalIgnoreCase))) libs.Add(full); } catch { }
            }
        return libs;
    }

    /// <summary>
    /// Maps appid to (LastPlayed, Playtime minutes) from the nested apps node of localconfig.vdf.
    /// The map is empty when the config folder is null or any step of the node chain is missing or
    /// not an object.
    /// </summary>
    private static Dictionary<string, (long Last, long? Minutes)> Played(string? cfg)
    {
        var result = new Dictionary<string, (long, long?)>();
        if (cfg is null) return result;
        var cfgFile = Vdf.ParseFile(Path.Combine(cfg, "localconfig.vdf"));
        var apps = cfgFile?.TryGetValue("UserLocalConfigStore", out var n) == true && n is Dictionary<string, object> root
            && root.TryGetValue("Software", out var sw) && sw is Dictionary<string, object> sw1
            && sw1.TryGetValue("Valve", out var valve) && valve is Dictionary<string, object> valve1
            && valve1.TryGetValue("Steam", out var steam) && steam is Dictionary<string, object> steam1
            && steam1.TryGetValue("apps", out var apps1) ? apps1 as Dictionary<string, object> : null;
        if (apps is null) return result;
        foreach (var (appid, node) in apps)
            if (node is Dictionary<string, object> a)
                result[appid] = (Vdf.Long(a, "LastPlayed"), Vdf.Str(a, "Playtime") is null ? null : Vdf.Long(a, "Playtime"));
        return result;
    }

    /// <summary>From the signed-in user's library cache (<c>&lt;cfg&gt;/librarycache/&lt;appid&gt;.json</c>):
    /// [unlocked, total] steam achievements, or null when the game has none.</summary>
    private static int[]? Achievements(string? cfg, string id)
    {
        // Returns null for a null config folder or an unreadable file.
        if (cfg is null) return null;
        var txt = Util.ReadText(Path.Combine(cfg, "librarycache", id + ".json"));
        if (txt is null) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(txt);
            // The document is expected to be an array of [name, object] pairs, and the first
            // "achievements" pair decides the result. Parse or shape errors throw and are caught,
            // which gives null.
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                if (e.ValueKind != System.Text.Json.JsonValueKind.Array || e.GetArrayLength() < 2 || e[0].GetString() != "achievements") continue;
                var data = e[1].GetProperty("data");                               // Steam ships it either as a string or inline
                if (data.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    // When data is a string, it holds a second JSON document that must be parsed
                    // on its own.
                    using var inner = System.Text.Json.JsonDocument.Parse(data.GetString()!);
                    return AchievementCounts(inner.RootElement);
                }
                return AchievementCounts(data);
            }
        }
        catch { }
        return null;
    }

    internal static int[]? AchievementCounts(System.Text.Json.JsonElement d)
    {
        // nTotal must be a positive int32, and nAchieved any int32. For example, nTotal 50 and
        // nAchieved 12 give [12, 50], while nTotal 0 gives null.
        if (!d.TryGetProperty("nTotal", out var t) || !t.TryGetInt32(out var tot) || tot <= 0) return null;
        if (!d.TryGetProperty("nAchieved", out var a) || !a.TryGetInt32(out var got)) return null;
        return [got, tot];
    }

    /// <summary>
    /// Maps each art kind to cache file names, in the order they are offered to GameInfo.AddArt.
    /// </summary>
    private static readonly Dictionary<string, string[]> CacheNames = new()
    {
        ["cover"] = ["library_600x900_2x.jpg", "library_600x900.jpg", "library_capsule.jpg"],
        ["hero"] = ["library_hero.jpg"],
        ["logo"] = ["logo.png"],
        ["wide"] = ["library_header.jpg", "header.jpg"],
    };

    /// <summary>
    /// Offers art in a fixed order: user grid images, the per-app cache folder, flat cache files,
    /// the client .ico, and last a hash-named small icon. For grid images with appid 440, the cover
    /// is looked up as 440p.png, then 440p.jpg and so on; the first extension found wins because of
    /// the break.
    /// </summary>
    private static void AddArt(GameInfo g, string root, string? cfg, string id, string? clientIcon)
    {
        if (cfg is not null)
        {
            var grid = Path.Combine(cfg, "grid");
            foreach (var (kind, name) in new[] { ("cover", id + "p"), ("wide", id), ("hero", id + "_hero"), ("logo", id + "_logo"), ("icon", id + "_icon") })
                foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".webp" })
                {
                    var f = Path.Combine(grid, name + ext);
                    if (Util.FileExists(f)) { g.AddArt(kind, f); break; }
                }
        }
        var lib = Path.Combine(root, "appcache", "librarycache");
        var dir = Path.Combine(lib, id);
        // Modern Steam caches art at appcache/librarycache/<appid>/<library file name> (e.g. library_600x900_2x.jpg).
        try
        {
            if (Directory.Exists(dir))
            {
                // Searches subfolders too. Every file whose name matches, in any subfolder, is
                // added under its kind.
                var files = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).ToList();
                foreach (var (kind, names) in CacheNames)
                    foreach (var name in names)
                        foreach (var f in files.Where(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)))
                            g.AddArt(kind, f);
            }
            // Older caches kept flat <appid>_<kind>.jpg files directly in the library cache folder.
            foreach (var (kind, names) in CacheNames)
                foreach (var name in names)
                    if (Util.FileExists(Path.Combine(lib, id + "_" + name)))
                        g.AddArt(kind, Path.Combine(lib, id + "_" + name));
        }
        catch { }
        // Uses the hash from appinfo's clienticon as a file name under <root>\steam\games.
        if (clientIcon is { Length: > 0 } && Util.FileExists(Path.Combine(root, "steam", "games", clientIcon + ".ico")))
            g.AddArt("icon", Path.Combine(root, "steam", "games", clientIcon + ".ico"));
        // Fallback: a .jpg named by a 40-character hash in the app's cache folder is used as the small icon.
        try
        {
            if (Directory.Exists(dir))
            {
                // Looks only at top-level .jpg files and takes the first one, in enumeration
                // order, whose base name is 40 characters long.
                var fallback = Directory.EnumerateFiles(dir, "*.jpg").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Length == 40);
                if (fallback is not null) g.AddArt("icon-small", fallback);
            }
        }
        catch { }
    }

    /// <summary>
    /// Reads the binary shortcuts.vdf. Entries are skipped when they lack a name or executable, are
    /// marked IsHidden, or have a zero appid. Both capitalizations of each key are accepted.
    /// </summary>
    private List<GameInfo> Shortcuts(string root, string? cfg, Dictionary<string, (long Last, long? Minutes)> played)
    {
        var list = new List<GameInfo>();
        if (cfg is null) return list;
        var bytes = Util.ReadBytes(Path.Combine(cfg, "shortcuts.vdf"));
        if (bytes is null) return list;
        var root0 = BinaryVdf.Parse(bytes);
        var shortcuts = Vdf.Obj(root0, "shortcuts");
        if (shortcuts is null) return list;
        foreach (var sc in shortcuts.Values.OfType<Dictionary<string, object>>())
        {
            var name = Vdf.Str(sc, "AppName") ?? Vdf.Str(sc, "appname") ?? "";
            var exeLine = (Vdf.Str(sc, "Exe") ?? Vdf.Str(sc, "exe") ?? "").Trim('"');
            if (name.Length == 0 || exeLine.Length == 0) continue;
            if (sc.TryGetValue("IsHidden", out var hidden) && hidden is long h && h != 0) continue;
            // The stored long is cast unchecked to uint, so only its low 32 bits are kept; for
            // example, -1 becomes 4294967295.
            uint appid = sc.TryGetValue("appid", out var a) && a is long l ? (uint)l : 0;
            if (appid == 0) continue;
            // Places the appid in the high 32 bits of the launch id. For appid 1 this gives
            // 4294967296 + 33554432 = 4328521728.
            ulong og = ((ulong)appid << 32) | 0x02000000;
            // Play data is looked up by the decimal appid string, the same form used as keys in
            // localconfig.vdf.
            played.TryGetValue(appid.ToString(), out var pl);
            var last = sc.TryGetValue("LastPlayTime", out var lp) && lp is long ll ? ll : 0;
            var g = new GameInfo
            {
                Launcher = Id,
                Id = "s" + appid,                                       // "s" keeps shortcut ids apart from Steam app ids
                Name = name,
                Exe = Util.FileExists(exeLine) ? exeLine : null,
                InstallDir = Util.Dir(Vdf.Str(sc, "StartDir") ?? Vdf.Str(sc, "startdir")) ?? Util.Dir(Path.GetDirectoryName(exeLine)),
                LastPlayed = Math.Max(last, pl.Last),
                Playtime = pl.Minutes,
                Launch = new LaunchPlan("uri", "steam://rungameid/" + og),
            };
            // Drops folders of three characters or fewer, such as "D:\", and paths ending in
            // \Windows\, so a drive root or system folder is never used as the install folder.
            if (g.InstallDir is { Length: <= 3 } || (g.InstallDir?.EndsWith(@"\Windows\", StringComparison.OrdinalIgnoreCase) ?? false)) g.InstallDir = null;
            var grid = Path.Combine(cfg, "grid");
            foreach (var (kind, name2) in new[] { ("cover", appid + "p"), ("wide", appid.ToString()), ("hero", appid + "_hero"), ("logo", appid + "_logo"), ("icon", appid + "_icon") })
                foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".webp" })
                {
                    var f = Path.Combine(grid, name2 + ext);
                    if (Util.FileExists(f)) { g.AddArt(kind, f); break; }
                }
            var icon = Util.IconFile(Vdf.Str(sc, "icon"));
            if (icon is not null && Util.FileExists(icon)) g.AddArt("icon", icon);
            list.Add(g);
        }
        return list;
    }

    /// <summary>Binary reader for Steam's <c>appcache/appinfo.vdf</c> "app cache" (v27–v29):
    /// one pass over the file yields, per requested appid, its game type, display name, 32-pixel
    /// client icon hash and the launch executable declared by the app itself.</summary>
    private static class AppInfo
    {
        /// <summary>
        /// Reads the u32 magic at offset 0 to pick the format version; any unrecognised value
        /// returns an empty map. Records start at offset 8, or at 16 for v29, after its 8-byte
        /// string-table offset. Each record is a u32 appid, an i32 size and size bytes of payload.
        /// Only wanted appids are parsed; the others are skipped by size. Entries added before an
        /// exception are still returned.
        /// </summary>
        public static Dictionary<string, (string? Type, string? Name, string? Icon, string? Exe)> Read(string root, HashSet<string> want)
        {
            var result = new Dictionary<string, (string?, string?, string?, string?)>();
            // An empty request returns at once without reading the file.
            if (want.Count == 0) return result;
            var d = Util.ReadBytes(Path.Combine(root, "appcache", "appinfo.vdf"));
            if (d is null || d.Length < 16) return result;
            try
            {
                var magic = BitConverter.ToUInt32(d, 0);
                int ver = magic switch { 0x07564427 => 27, 0x07564428 => 28, 0x07564429 => 29, _ => 0 };
                if (ver == 0) return result;
                int p = 8;
                string[]? shared = null;
                if (ver >= 29)
                {
                    long tableOff = BitConverter.ToInt64(d, p); p += 8;
                    shared = StringTable(d, tableOff);
                    if (shared is null) return result;                       // unexpected layout
                }
                int headerLen = ver >= 28 ? 60 : 40;                         // bytes between the size field and the binary data
                while (p + 8 <= d.Length)
                {
                    uint appid = BitConverter.ToUInt32(d, p);
                    // An appid of 0 ends the record list.
                    if (appid == 0) break;
                    int size = BitConverter.ToInt32(d, p + 4);
                    int data = p + 8, next = data + size;
                    // Stops when a record is too small to hold the header or would run past the
                    // end of the data.
                    if (size <= headerLen || next > d.Length) break;
                    var key = appid.ToString();
                    if (want.Contains(key))
                    {
                        // Parses the payload after its header, together with the shared key table,
                        // which is null before v29.
                        var node = Vdf.Obj(BinaryVdf.Parse(d.AsSpan(data + headerLen, size - headerLen), shared), "appinfo");
                        var common = node is null ? null : Vdf.Obj(node, "common");
                        result[key] = (
                            common is null ? null : Vdf.Str(common, "type"),
                            common is null ? null : Vdf.Str(common, "name"),
                            common is null ? null : Vdf.Str(common, "clienticon"),
                            LaunchExe(node is null ? null : Vdf.Obj(node, "config") is { } config ? Vdf.Obj(config, "launch") : null));
                    }
                    p = next;
                }
            }
            catch { }
            return result;
        }

        /// <summary>Relative executable path of the first launch entry (in key order) that has no OS list or
        /// mentions 'windows'; executables only, never scripts.</summary>
        private static string? LaunchExe(Dictionary<string, object>? launch)
        {
            if (launch is null) return null;
            // Numeric keys sort by value and other keys sort as 999. For example, "1", "0", "x"
            // are tried as "0", "1", "x". OrderBy is stable, so ties keep their original order.
            foreach (var k in launch.Keys.OrderBy(k => int.TryParse(k, out var i) ? i : 999))
            {
                var e = Vdf.Obj(launch, k);
                var exe = e is null ? null : Vdf.Str(e, "executable");
                if (exe is not { Length: > 0 }) continue;
                var os = (e is null ? null : Vdf.Obj(e, "config") is { } cfg ? Vdf.Str(cfg, "oslist") : null) ?? "";
                if (os.Length > 0 && !os.Contains("windows", StringComparison.OrdinalIgnoreCase)) continue;   // entries for other OSes don't apply
                // A non-.exe entry, such as a script, does not end the search; later entries are
                // still tried.
                if (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return exe;
            }
            return null;
        }

        /// <summary>appinfo.vdf >= v29: deduplicated key table at the end of the file (u32 count + NUL strings).</summary>
        private static string[]? StringTable(byte[] d, long at)
        {
            // The offset must be positive and leave room for the u32 count. Counts above 2,000,000
            // are refused, and the loop stops early at the end of the data.
            if (at <= 0 || at + 4 > d.Length) return null;
            int p = (int)at;
            uint n = BitConverter.ToUInt32(d, p); p += 4;
            if (n > 2_000_000) return null;
            var arr = new string[n];
            for (uint i = 0; i < n && p < d.Length; i++) arr[i] = BinaryVdf.CString(d, ref p);
            return arr;
        }
    }
}
