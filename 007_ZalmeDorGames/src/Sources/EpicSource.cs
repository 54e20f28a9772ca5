/*
 * Lists installed Epic Games titles from the launcher's JSON .item manifests under ProgramData.
 * Scan drops manifests for DLC, engine installs and incomplete installs, and takes a missing
 * folder from LauncherInstalled.dat. It builds a launch URI, exe and process names for each game,
 * plus artwork URLs from the base64 catalog cache. Watch and Stamp cover the same three sources:
 * manifests, LauncherInstalled.dat and the catalog cache. The S, B, L and Strings helpers read
 * typed JSON fields with empty defaults, so a wrong-typed field counts as absent.
 */
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

using Microsoft.Win32;

namespace ZalmeDor.Games.Sources;

/// <summary>
/// Epic Games. Manifests (the ".item" JSON under ProgramData) say what is installed and where; launch
/// via <c>com.epicgames.launcher://apps/…</c>. Artwork is NOT in those manifests (only on-disk paths,
/// offer ids and language packs) — it lives in the launcher's own catalog cache,
/// <c>Data\Catalog\catcache.bin</c>: base64 text of a JSON array of raw Epic catalog items. We keep
/// each item's keyImages (image type → url), keyed by catalog item id.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class EpicSource : IGameSource
{
    public string Id => "epic";
    public string Name => "Epic Games";

    /// <summary>
    /// These paths are rebuilt from the common application data folder on every access.
    /// </summary>
    private static string Data => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic");
    private static string Manifests => Path.Combine(Data, "EpicGamesLauncher", "Data", "Manifests");
    private static string Installed => Path.Combine(Data, "UnrealEngineLauncher", "LauncherInstalled.dat");
    private static string CatCache => Path.Combine(Data, "EpicGamesLauncher", "Data", "Catalog", "catcache.bin");

    /// <summary>
    /// The launcher counts as present if the manifest folder exists or its URI handler is
    /// registered.
    /// </summary>
    public bool Present => Directory.Exists(Manifests) || Registered;
    private static bool Registered
    {
        get
        {
            try { return Registry.ClassesRoot.OpenSubKey(@"com.epicgames.launcher\shell\open\command") != null; }
            catch { return false; }
        }
    }

    public IEnumerable<WatchSpec> Watch
    {
        get
        {
            // Only folders that exist are yielded; the .dat watch covers LauncherInstalled.dat's
            // own folder.
            if (Directory.Exists(Manifests)) yield return new WatchSpec(Manifests, "*.item");
            if (Directory.Exists(Path.GetDirectoryName(Installed)!)) yield return new WatchSpec(Path.GetDirectoryName(Installed)!, "*.dat");
        }
    }

    public string Stamp()
    {
        var b = new System.Text.StringBuilder();
        try
        {
            // Sorting the paths keeps the stamp the same when the file system lists them in
            // another order. A listing error leaves the manifest part short but still adds the two
            // file stamps.
            if (Directory.Exists(Manifests))
                foreach (var f in Directory.EnumerateFiles(Manifests, "*.item").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                    b.Append(f).Append(File.GetLastWriteTimeUtc(f).Ticks).Append('|');
        }
        catch { }
        b.Append(Util.WriteTicks(Installed)).Append('|').Append(Util.WriteTicks(CatCache));
        return b.ToString();
    }

    public List<GameInfo> Scan()
    {
        var games = new List<GameInfo>();
        // Without the manifest folder no games are returned, even if the URI handler is
        // registered.
        if (!Directory.Exists(Manifests)) return games;
        var inst = InstalledFolders();
        var catalog = Catalog();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        IEnumerable<string> files;
        // ToList forces the listing now, so listing errors are caught here and not thrown during
        // the loop.
        try { files = Directory.EnumerateFiles(Manifests, "*.item").ToList(); }
        catch { return games; }

        foreach (var file in files)
        {
            var text = Util.ReadText(file);
            // Unreadable files and texts of two characters or fewer, too short to hold a JSON
            // property, are skipped.
            if (text is null || text.Length <= 2) continue;
            JsonElement m;
            try { m = JsonDocument.Parse(text).RootElement; } catch { continue; }

            var appName = S(m, "AppName");                       // the game's CreateProcess handle
            var ns = S(m, "CatalogNamespace");
            var item = S(m, "CatalogItemId");
            var name = S(m, "DisplayName");
            if (appName.Length == 0 || B(m, "bIsIncompleteInstall")) continue;   // mid-install / uninstalling
            var cats = Strings(m, "AppCategories");
            if (cats.Contains("addons") && !cats.Contains("addons/launchable")) continue;   // DLC
            if (cats.Contains("plugins") || cats.Contains("plugins/engine") || S(m, "TechnicalType").Contains("plugins/engine")) continue;   // Unreal Engine manager
            if (Strings(m, "CompatibleApps").Any(c => c.StartsWith("UE_", StringComparison.Ordinal))) continue;   // a UE engine install (manager records sometimes aren't AppCategories plugins/engine)
            var mainApp = S(m, "MainGameAppName");
            if (mainApp.Length > 0 && !string.Equals(mainApp, appName, StringComparison.OrdinalIgnoreCase)) continue;   // DLC that shipped as its own "game" (e.g. Fortnite's FortniteCreativeStarterContent, MainGameAppName=Fortnite); the manifest carries no addon flag, but it does name its parent
            // The first manifest per app name wins, in file system order.
            if (!seen.Add(appName)) continue;

            var dir = Util.Dir(S(m, "InstallLocation"));
            // LauncherInstalled.dat is consulted only when the manifest's own folder is missing.
            if (!Util.DirExists(dir) && inst.TryGetValue(appName, out var byInst)) dir = byInst;
            if (!Util.DirExists(dir)) continue;

            // Size is 0 and InstalledAt is the manifest's write time when the manifest has no
            // size. The URI joins namespace, item and app with escaped colons, e.g. "n", "i", "A"
            // give apps/n%3Ai%3AA?action=launch&silent=true; if either id is missing, the app name
            // is used alone.
            var g = new GameInfo { Launcher = Id, Id = appName, Name = name.Length > 0 ? name : appName, InstallDir = dir,
                                   Size = L(m, "InstallSize"), InstalledAt = Util.Unix(File.GetLastWriteTimeUtc(file)),
                                   GamesDb = ("epic", appName),
                                   Launch = ns.Length > 0 && item.Length > 0
                                       ? new LaunchPlan("uri", $"com.epicgames.launcher://apps/{Uri.EscapeDataString(ns)}%3A{Uri.EscapeDataString(item)}%3A{Uri.EscapeDataString(appName)}?action=launch&silent=true")
                                       : new LaunchPlan("uri", "com.epicgames.launcher://apps/" + Uri.EscapeDataString(appName) + "?action=launch&silent=true") };
            var le = S(m, "LaunchExecutable");
            // LaunchExecutable is relative to the install folder and is used only if the file
            // exists.
            if (le.Length > 0 && Util.FileExists(Path.Combine(dir, le))) g.Exe = Path.Combine(dir, le);
            // Names lacking .exe gain it, so "Game" becomes "Game.exe". MainWindowProcessName
            // joins the list and duplicates are dropped without regard to case.
            var procs = Strings(m, "ProcessNames").Concat(new[] { S(m, "MainWindowProcessName") }).Where(n => n.Length > 0).Select(n => n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n : n + ".exe").Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (procs.Length > 0) g.ProcessNames = procs;

            // Catalog never stores an empty id, so manifests with no CatalogItemId get no art.
            if (catalog.TryGetValue(item, out var img))
            {
                // The tall box image is offered as cover first and Thumbnail as a second cover.
                // Hero and wide come from the same DieselGameBox image at different sizes, and the
                // logo gets no resize query.
                Add(g, "cover", img, "DieselGameBoxTall", "?w=600&h=900&resize=1&quality=medium");
                Add(g, "hero", img, "DieselGameBox", "?w=1920&h=1080&resize=1&quality=medium");
                Add(g, "wide", img, "DieselGameBox", "?w=920&h=518&resize=1&quality=medium");
                Add(g, "logo", img, "DieselGameBoxLogo", "");
                Add(g, "cover", img, "Thumbnail", "?w=600&h=900&resize=1&quality=medium");
            }
            games.Add(g);
        }
        return games;
    }

    /// <summary>Add a keyed image from the catalog cache, appending Epic's resize query only when the
    /// URL doesn't already carry one.</summary>
    private static void Add(GameInfo g, string kind, Dictionary<string, string> images, string type, string query)
    {
        if (!images.TryGetValue(type, out var url)) return;
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;   // an image can come back as a bare file name, none of which are otherwise addressable
        g.AddArt(kind, url.Contains('?') ? url : url + query);
    }

    /// <summary>LauncherInstalled.dat → { app name → install folder } (belts and braces for manifests
    /// whose InstallLocation points somewhere tidied up).</summary>
    private static Dictionary<string, string> InstalledFolders()
    {
        // App names match without regard to case, the same as in Scan.
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var text = Util.ReadText(Installed);
        if (text is null) return d;
        // A parse error keeps the folders already collected.
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("InstallationList", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var e in list.EnumerateArray())
                {
                    var an = S(e, "AppName");
                    if (an is null || an.Length == 0) continue;
                    var dir = Util.Dir(S(e, "InstallLocation"));
                    // Only folders that exist are stored; a repeated app name takes the later
                    // entry's folder.
                    if (dir is not null && Util.DirExists(dir)) d[an] = dir;
                }
        }
        catch { }
        return d;
    }

    /// <summary>catcache.bin → { offer id → { imageType → url } }.</summary>
    private static Dictionary<string, Dictionary<string, string>> Catalog()
    {
        var d = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var text = Util.ReadText(CatCache);
        if (text is null || text.Length == 0) return d;
        try
        {
            // Bad base64 or JSON throws into the catch, which returns whatever was collected so
            // far.
            using var doc = JsonDocument.Parse(Convert.FromBase64String(text.Trim()));   // decoded payload is plain JSON, not a binary container
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return d;   // newer Epic launchers ship a bare array of items in the same base64 form
            var root = doc.RootElement;
            foreach (var e in root.EnumerateArray())
            {
                var id = S(e, "id");
                // Items without an id or without a keyImages array add nothing.
                if (id.Length == 0 || !e.TryGetProperty("keyImages", out var imgs) || imgs.ValueKind != JsonValueKind.Array) continue;
                var per = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var im in imgs.EnumerateArray())
                {
                    var t = S(im, "type");
                    if (t.Length == 0) continue;
                    var u = S(im, "url");
                    // For each image type, the first URL listed is kept.
                    if (u.Length > 0) per.TryAdd(t, u);
                }
                // A repeated item id replaces the earlier image set.
                d[id] = per;
            }
        }
        catch { }
        return d;
    }

    /// <summary>
    /// S returns "" for a non-object, a missing field or a non-string, never null. B is true only
    /// for a JSON true, and L is 0 unless the value is an integer that fits in a long.
    /// </summary>
    private static string S(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static bool B(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    private static long L(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;
    /// <summary>
    /// Non-string and empty entries are dropped, and the set ignores case, so Scan's category
    /// checks do too.
    /// </summary>
    private static HashSet<string> Strings(JsonElement e, string name)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var v in a.EnumerateArray()) if (v.ValueKind == JsonValueKind.String) { var s = v.GetString(); if (s is not null && s.Length > 0) set.Add(s); }
        return set;
    }

    /// <summary>
    /// Executable names of the Epic launcher and its helper services, as distinct from any game's
    /// processes.
    /// </summary>
    public string[] ClientProcesses { get; } = { "EpicGamesLauncher.exe", "EpicWebHelper.exe", "EpicOnlineServicesHost.exe", "EpicOnlineServicesUserHelper.exe" };
}
