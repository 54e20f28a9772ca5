/*
 * Finds installed EA app / Origin games by filtering the registry's uninstall entries and reading
 * each game folder's installerdata.xml. Entries() supplies both Stamp and Scan, so both see the
 * same folders in the same order. Stamp joins each folder, name and the XML's write ticks into one
 * string that changes whenever an entry or its XML does. Scan turns each entry into a GameInfo,
 * taking its id, title and launch target from InstallerData. Resolve expands the bracketed
 * registry macros that launcher paths in that XML can contain.
 */
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using Microsoft.Win32;

namespace ZalmeDor.Games.Sources;

/// <summary>
/// EA app / Origin. Each installed game is a registered uninstall entry whose cleanup is
/// <c>EAInstaller …\&lt;dir&gt;\__Installer\Cleanup.exe</c>; the game's own catalog offer ids live in
/// <c>__Installer\installerdata.xml</c> next to it. We launch via <c>origin2://game/launch</c>.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class EaSource : IGameSource
{
    public string Id => "ea";
    public string Name => "EA app";
    public bool Present
    {
        get
        {
            // True if the origin2 URI handler is registered or the EA Desktop InstallSuccessful
            // value exists; any registry exception counts as absent.
            try { return Registry.ClassesRoot.OpenSubKey(@"origin2\shell\open\command") != null || Util.LocalMachine(@"SOFTWARE\Electronic Arts\EA Desktop", "InstallSuccessful") != null; }
            catch { return false; }
        }
    }
    public IEnumerable<WatchSpec> Watch => Array.Empty<WatchSpec>();   // no per-game event, and the uninstall keys rarely change

    /// <summary>
    /// Groups are hive, key path, value name and remainder. The key path is greedy, so it runs up
    /// to the last backslash before the value name. Example:
    /// "[HKEY_LOCAL_MACHINE\SOFTWARE\Vendor\Game\Install Dir]\bin\g.exe" gives key
    /// "SOFTWARE\Vendor\Game", value "Install Dir" and remainder "\bin\g.exe".
    /// </summary>
    private static readonly Regex Macro = new(@"^\[(HKEY_[A-Z_]+)\\(.*)\\([^\\\]]*)\](.*)$", RegexOptions.IgnoreCase);

    public string Stamp()
    {
        var b = new System.Text.StringBuilder();
        foreach (var (dir, name, _) in Entries())
            b.Append(dir).Append(name).Append(Util.WriteTicks(Path.Combine(dir, "__Installer", "installerdata.xml"))).Append('|');
        return b.ToString();
    }

    public List<GameInfo> Scan()
    {
        var games = new List<GameInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (dir, displayName, icon) in Entries())
        {
            var data = InstallerData(dir);                       // offers + real title + launcher filePath
            // With no content ids, a hash of the folder keeps the id stable for as long as the
            // game stays in that folder.
            var id = data.offers.Length > 0 ? data.offers[0] : Util.Hash(dir);   // first offer is the game itself
            // Two folders whose XML lists the same first content id keep only the first one found.
            if (!seen.Add(id)) continue;

            // The XML title wins over the registry name. The exe is the resolved launcher if it
            // exists, else the registry icon file if it exists and ends in .exe, else null.
            var g = new GameInfo { Launcher = Id, Id = id, Name = data.title ?? displayName, InstallDir = dir,
                                   InstalledAt = Util.Unix(Directory.GetCreationTimeUtc(dir)),
                                   Exe = Util.FileExists(data.exe) ? data.exe : Util.FileExists(icon) && icon!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? icon : null,
                                   GamesDb = data.offers.Length > 0 ? ("origin", data.offers[0]) : null };
            // Every content id goes into the URI, comma-joined and escaped, e.g. ["A","B"] gives
            // offerIds=A,B&autoDownload=1. Without ids the exe is launched from its own folder,
            // and with neither no launch plan is set.
            if (data.offers.Length > 0)
                g.Launch = new LaunchPlan("uri", "origin2://game/launch?offerIds=" + string.Join(",", data.offers.Select(Uri.EscapeDataString)) + "&autoDownload=1");
            else if (g.Exe is not null)
                g.Launch = new LaunchPlan("exe", g.Exe, "", Path.GetDirectoryName(g.Exe));
            // The icon is added whatever its extension, unlike the exe fallback above.
            if (Util.FileExists(icon)) g.AddArt("icon", icon!);
            games.Add(g);
        }
        return games;
    }

    /// <summary>Registered EA installs: (folder, display name, shell icon file). The Origin Games
    /// folder and EA's own programs (which carry neither marker) fall out here.</summary>
    private static IEnumerable<(string dir, string name, string? icon)> Entries()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The using block disposes each key even when a filter below skips it with continue.
        foreach (var key in Util.UninstallKeys())
        using (key)
        {
            // A missing UninstallString becomes "" and so fails the marker test.
            var cleanup = Util.RegString(key, "UninstallString") ?? "";
            if (!cleanup.Contains("EAInstaller", StringComparison.OrdinalIgnoreCase)
                || !cleanup.Contains("Cleanup.exe", StringComparison.OrdinalIgnoreCase)) continue;
            var dir = Util.Dir(Util.RegString(key, "InstallLocation"));
            // The same install folder listed under several uninstall keys is yielded once.
            if (dir is null || !Util.DirExists(dir) || !seen.Add(dir)) continue;
            // With no DisplayName, the folder's last segment is used; the trailing backslash is
            // trimmed so "D:\Games\X\" gives "X".
            yield return (dir, Util.RegString(key, "DisplayName") ?? Path.GetFileName(dir.TrimEnd('\\')), Util.IconFile(Util.RegString(key, "DisplayIcon")));
        }
    }

    /// <summary>The catalog's <c>gameTitle</c>, its content ids in order (first is the game itself,
    /// the rest are DLC addons / bundled titles), and the non-trial launcher's <c>filePath</c>,
    /// macro-resolved.</summary>
    private static (string[] offers, string? title, string? exe) InstallerData(string dir)
    {
        var xml = Util.ReadText(Path.Combine(dir, "__Installer", "installerdata.xml"));
        if (xml is null) return (Array.Empty<string>(), null, null);
        // Malformed XML takes the catch and returns the same empty result as a missing file.
        try
        {
            var doc = XDocument.Parse(xml);
            // Matching on local name ignores XML namespaces. Blank ids are dropped and duplicates
            // removed, keeping first-seen order, so element 0 is still the first listed id.
            var offers = doc.Descendants().Where(e => e.Name.LocalName == "contentID").Select(e => e.Value.Trim()).Where(v => v.Length > 0).Distinct().ToArray();
            var title = doc.Descendants().Where(e => e.Name.LocalName == "gameTitle").Select(e => e.Value.Trim()).FirstOrDefault(v => v.Length > 0)
                     ?? doc.Descendants().Where(e => e.Name.LocalName == "title").Select(e => e.Value.Trim()).FirstOrDefault(v => v.Length > 0);
            string? exe = null;
            foreach (var l in doc.Descendants().Where(e => e.Name.LocalName == "launcher"))
            {
                // Launchers marked trial are skipped, and the first remaining one that resolves to
                // an existing file wins.
                if (l.Elements().FirstOrDefault(e => e.Name.LocalName == "trial")?.Value.Trim() == "1") continue;
                var fp = l.Elements().FirstOrDefault(e => e.Name.LocalName == "filePath")?.Value.Trim();
                if (string.IsNullOrEmpty(fp)) continue;
                exe = Resolve(fp, dir);
                if (exe is not null) break;
            }
            return (offers, title, exe);
        }
        catch { return (Array.Empty<string>(), null, null); }
    }

    /// <summary>
    /// Turns a launcher filePath into an existing file path, or null so InstallerData tries the
    /// next launcher.
    /// </summary>
    private static string? Resolve(string filePath, string dir)
    {
        var m = Macro.Match(filePath);
        string? path;
        if (m.Success)
        {
            string? hive = null;
            if (m.Groups[1].Value.Equals("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase)) hive = Util.LocalMachine(m.Groups[2].Value, m.Groups[3].Value) as string;
            else if (m.Groups[1].Value.Equals("HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase))
            {
                // Registry errors are swallowed and leave hive null, which sends the path back to
                // the install folder.
                try { hive = Registry.CurrentUser.OpenSubKey(m.Groups[2].Value)?.GetValue(m.Groups[3].Value) as string; }
                catch { }
            }
            // Leading backslashes are trimmed because Path.Combine drops the first argument when
            // the second is rooted. Example: hive "D:\Game" and remainder "\bin\g.exe" give
            // "D:\Game\bin\g.exe".
            path = Path.Combine(hive ?? dir, m.Groups[4].Value.TrimStart('\\'));
        }
        else if (filePath.Contains('[')) return null;
        else path = Path.IsPathRooted(filePath) ? filePath : Path.Combine(dir, filePath);
        return Util.FileExists(path) ? path : null;
    }

    /// <summary>
    /// Executable names of the EA client itself, as distinct from any game's processes.
    /// </summary>
    public string[] ClientProcesses { get; } = { "EADesktop.exe", "EABackgroundService.exe", "EALocalHostSvc.exe", "EALauncher.exe", "Link2EA.exe", "EAConnect_microsoft.exe" };
}
