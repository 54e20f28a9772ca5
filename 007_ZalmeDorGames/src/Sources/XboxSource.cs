/*
 * Finds games among the current user's app packages, using WinRT's PackageManager and the files in
 * each package folder. Scan keeps non-framework, non-resource, non-bundle packages that have
 * MicrosoftGame.config or xboxservices.config plus an Application Id in AppxManifest.xml. It
 * builds a GameInfo launched by AUMID, with name, store id, title id, process names and small
 * icons read by GameConfig and BestScale. Stamp hashes the package full names as a change marker,
 * and Watch yields the XboxGames folder on each fixed drive. Each WinRT call is guarded by an OS
 * check and try/catch, so failures yield empty results rather than exceptions.
 */
using System.Text;
using System.Xml.Linq;
using Windows.Management.Deployment;

namespace ZalmeDor.Games.Sources;

/// <summary>
/// Xbox / UWP: enumerates packages via the WinRT PackageManager, then reads
/// each package's MicrosoftGame.config / AppxManifest.xml from the package
/// directory - plain files, no Xbox process involved beyond the launch itself.
/// </summary>
internal sealed class XboxSource : IGameSource
{
    public string Id => "xbox";
    public string Name => "Xbox";
    public string[] ClientProcesses { get; } =
        ["XboxPcApp.exe", "XboxPcAppFT.exe", "GamingServices.exe",
         "GamingServicesNet.exe", "gamelaunchhelper.exe", "XboxAppServices.exe"];

    /// <summary>
    /// Always reported present; off Windows Scan simply returns no games.
    /// </summary>
    public bool Present => true;

    // Watches the XboxGames folder at the root of each ready fixed drive.
    public IEnumerable<WatchSpec> Watch
    {
        get
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                string x;
                try
                {
                    // The drive queries can throw for a single drive, which is then skipped. The
                    // yield stays outside the try because C# forbids yield return inside a try
                    // that has a catch.
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    x = Path.Combine(d.RootDirectory.FullName, "XboxGames");
                }
                catch { continue; }
                if (Directory.Exists(x)) yield return new(x, "*", false);
            }
        }
    }

    public string Stamp()
    {
        var sb = new StringBuilder();
        // Off Windows there is no WinRT: a failed PackageManager leaves a module whose finalizer ends the process.
        if (!OperatingSystem.IsWindows()) return Util.Hash("");
        try
        {
            foreach (var p in new PackageManager().FindPackagesForUser(""))
            {
                try
                {
                    // Bundles are not filtered here as they are in Scan, so a bundle change alters
                    // the stamp without changing Scan's result.
                    if (p.IsFramework || p.IsResourcePackage) continue;
                    sb.Append(p.Id.FullName).Append('|');
                }
                catch { }
            }
        }
        catch { }
        // If enumeration fails early, the hash covers whatever names were appended up to that
        // point.
        return Util.Hash(sb.ToString());
    }

    public List<GameInfo> Scan()
    {
        var games = new List<GameInfo>();
        IEnumerable<Windows.ApplicationModel.Package> pkgs;
        if (!OperatingSystem.IsWindows()) return games;
        // ToList forces the whole enumeration inside the try, so a failure part way through is
        // caught here and Scan returns no games.
        try { pkgs = new PackageManager().FindPackagesForUser("").ToList(); }
        catch { return games; }

        foreach (var p in pkgs)
        {
            try
            {
                if (p.IsFramework || p.IsResourcePackage || p.IsBundle) continue;
                var dir = Util.Dir(p.InstalledPath);
                if (dir == null) continue;

                // MicrosoftGame.config marks a game; a package with only
                // xboxservices.config is accepted too. The AppxManifest
                // application Id is the launch target either way.
                var game = Path.Combine(dir, "MicrosoftGame.config");
                var isGame = Util.FileExists(game);
                if (!isGame && !Util.FileExists(Path.Combine(dir, "xboxservices.config"))) continue;
                var fam = p.Id.FamilyName;
                var aumidId = AppId(dir);
                // Without an Application Id there is no AUMID to launch, so the package is
                // skipped.
                if (aumidId == null) continue;

                // For a package with only xboxservices.config, default leaves every field null,
                // Exes included, which the pattern checks below allow for.
                var cfg = isGame ? GameConfig(game) : default;
                // An "ms-resource:" name is an unresolved resource reference, so the package's
                // DisplayName is used instead.
                var name = cfg.Name is { Length: > 0 } n && !n.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase) ? n : p.DisplayName;

                var g = new GameInfo
                {
                    Launcher = Id,
                    Id = fam,
                    Name = name,
                    InstallDir = dir,
                    PackageFamily = fam,
                    InstalledAt = p.InstalledDate.ToUnixTimeSeconds(),
                    StoreId = cfg.StoreId,
                    Launch = new("aumid", fam + "!" + aumidId),
                };
                // TitleId is hex and stored in decimal: "1A2B" becomes "6699"; text that is not
                // hex or overflows a uint gives no GamesDb entry.
                if (cfg.TitleId is { } ti && uint.TryParse(ti, System.Globalization.NumberStyles.HexNumber, null, out var t))
                    g.GamesDb = ("xboxone", t.ToString());
                if (cfg.StoreId is { Length: > 0 } sid)
                    g.Page = new("uri", "msxbox://game/?productId=" + sid);
                // Process names come from the config's <Executable> list.
                if (cfg.Exes is { Length: > 0 })
                    g.ProcessNames = cfg.Exes.Select(Path.GetFileName).OfType<string>().Where(e => e.Length > 0).ToArray();

                // Each logo that resolves to a file is added as icon-small, in the order 150, 44,
                // then store logo.
                foreach (var logo in new[] { cfg.Logo150, cfg.Logo44, cfg.StoreLogo })
                    if (BestScale(dir, logo) is { } asset)
                        g.AddArt("icon-small", asset);

                games.Add(g);
            }
            catch { /* one package shouldn't abort the enumeration */ }
        }
        return games;
    }

    readonly record struct Config(string? Name, string? StoreId, string? TitleId, string[] Exes, string? Logo150, string? Logo44, string? StoreLogo);

    static string? AppId(string dir)
    {
        var x = Util.ReadText(Path.Combine(dir, "AppxManifest.xml"));
        if (x == null) return null;
        // Uses the Id of the first Application element in document order; unreadable or malformed
        // XML gives null.
        try { var e = XDocument.Parse(x).Descendants().FirstOrDefault(d => d.Name.LocalName == "Application"); var v = e?.Attribute("Id")?.Value; return v is { Length: > 0 } && v.Length > 0 ? v : null; }
        catch { return null; }
    }

    /// <summary>
    /// Reads the display name from the ShellVisuals DefaultDisplayName attribute, the trimmed text
    /// of the first StoreId and TitleId elements, the .exe names of Executable elements, and three
    /// ShellVisuals logo paths. A missing file or a parse failure returns the all-null config with
    /// an empty Exes array.
    /// </summary>
    static Config GameConfig(string path)
    {
        var x = Util.ReadText(path);
        if (x == null) return new(null, null, null, [], null, null, null);
        try
        {
            var doc = XDocument.Parse(x);
            var shell = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "ShellVisuals");
            string? Logo(string a) => shell?.Attribute(a)?.Value is { Length: > 0 } v ? v : null;

            // <Executable Name="..."/>
            var exes = doc.Descendants()
                .Where(e => e.Name.LocalName == "Executable")
                .Select(e => e.Attribute("Name")?.Value ?? "")
                .Where(v => v.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            return new(Logo("DefaultDisplayName"), doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "StoreId")?.Value.Trim(),
                doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "TitleId")?.Value.Trim(), exes,
                Logo("Square150x150Logo"), Logo("Square44x44Logo"), Logo("StoreLogo"));
        }
        catch { return new(null, null, null, [], null, null, null); }
    }

    // Store logos ship as scaled variants (foo.scale-100.png ...). Accept files
    // whose name is the stem exactly or the stem followed by '.', skip the
    // `contrast-` variants, and take the largest file.
    static string? BestScale(string dir, string? logo)
    {
        if (string.IsNullOrEmpty(logo)) return null;
        try
        {
            // For "Assets/Logo.png" the search covers the Assets folder: "Logo.scale-100.png" and
            // "Logo.scale-200.png" pass, "LogoWide.png" matches the pattern but fails the stem
            // check, and "Logo.contrast-white_scale-100.png" is excluded. The largest file by byte
            // size wins, and any IO error gives null.
            var full = Path.Combine(dir, logo.Replace('/', '\\'));
            var folder = Path.GetDirectoryName(full);
            var stem = Path.GetFileNameWithoutExtension(full);
            var ext = Path.GetExtension(full);
            if (!Directory.Exists(folder)) return null;
            return Directory.EnumerateFiles(folder, stem + "*" + ext)
                .Where(f => Path.GetFileNameWithoutExtension(f).Equals(stem, StringComparison.OrdinalIgnoreCase)
                         || Path.GetFileNameWithoutExtension(f).StartsWith(stem + ".", StringComparison.OrdinalIgnoreCase))
                .Where(f => !f.Contains("contrast-", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault();
        }
        catch { return null; }
    }
}
