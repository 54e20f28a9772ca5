/*
 * Finds installed Riot titles from the Riot Games folder under ProgramData. ClientExe resolves the
 * Riot client from the installs JSON, and Scan returns nothing if it can't. SettingsFiles yields
 * each Metadata product.patchline folder that has a settings YAML. Scan keeps known products whose
 * install path exists and has an exe, and routes every launch through the client. Stamp mixes file
 * write times with whether each install folder exists.
 */
using System.Text;
using System.Text.Json;

namespace ZalmeDor.Games.Sources;

/// <summary>
/// Riot Games (League, Valorant, TFT, LoR, 2XKO).
///
/// RiotClientInstalls.json (%ProgramData%\Riot Games) names the Riot client exe.
/// Metadata\{product}.{patchline}\{product}.{patchline}.product_settings.yaml carries the
/// install path; an .ico beside it becomes the icon. Play runs the Riot client with
/// --launch-product and --launch-patchline. The install date is the install folder's creation time.
/// </summary>
sealed class RiotSource : IGameSource
{
    /// <summary>
    /// Keyed by the product half of the Metadata folder name. Rel lists exe paths relative to the
    /// install dir, tried in order. Products not listed here are skipped.
    /// </summary>
    static readonly Dictionary<string, (string Name, string[] Rel)> Products = new(StringComparer.OrdinalIgnoreCase)
    {
        ["league_of_legends"] = ("League of Legends", ["LeagueClient.exe", "League of Legends.exe", "Game\\League of Legends.exe"]),
        ["valorant"] = ("VALORANT", ["live\\VALORANT.exe", "VALORANT.exe", "live\\ShooterGame\\Binaries\\Win64\\VALORANT-Win64-Shipping.exe"]),
        ["teamfighttactics"] = ("Teamfight Tactics", ["TeamfightTactics.exe", "LeagueClient.exe", "League of Legends.exe"]),
        ["bacon"] = ("Legends of Runeterra", ["live\\LoR.exe", "LoR.exe"]),
        ["lion"] = ("2XKO", ["live\\Lion.exe", "Lion.exe", "2XKO.exe"]),
    };

    /// <summary>
    /// Process names for each product. A product missing here gets an empty array.
    /// </summary>
    static readonly Dictionary<string, string[]> Processes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["league_of_legends"] = ["LeagueClient.exe", "League of Legends.exe", "LeagueClientUx.exe"],
        ["valorant"] = ["VALORANT.exe", "VALORANT-Win64-Shipping.exe"],
        ["teamfighttactics"] = ["TeamfightTactics.exe"],
        ["bacon"] = ["LoR.exe"],
        ["lion"] = ["Lion.exe", "2XKO.exe"],
    };

    public string Id => "riot";
    public string Name => "Riot Games";

    static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Riot Games");
    static string Installs => Path.Combine(Root, "RiotClientInstalls.json");
    static string Metadata => Path.Combine(Root, "Metadata");

    public string[] ClientProcesses { get; } = [
        "RiotClientServices.exe", "Riot Client.exe", "RiotClientCrashHandler.exe",
        "RiotClientUx.exe", "RiotClientUxRender.exe", "vgc.exe", "vgtray.exe",
    ];

    /// <summary>
    /// rc_default is tried before rc_live, and forward slashes are converted before the existence
    /// check. The file is re-read on every access.
    /// </summary>
    static string? ClientExe
    {
        get
        {
            var json = Util.ReadText(Installs);
            if (json == null) return null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                foreach (var k in new[] { "rc_default", "rc_live" })
                    if (doc.RootElement.TryGetProperty(k, out var v) && v.GetString() is { } p &&
                        Util.FileExists(p.Replace('/', Path.DirectorySeparatorChar))) return p.Replace('/', Path.DirectorySeparatorChar);
            }
            catch { }
            return null;
        }
    }

    public bool Present => ClientExe != null;

    public IEnumerable<WatchSpec> Watch
    {
        get
        {
            if (Directory.Exists(Metadata)) yield return new(Metadata, "*.yaml", true);
            if (Directory.Exists(Root)) yield return new(Root, "RiotClientInstalls.json", false);
        }
    }

    public string Stamp()
    {
        // Appending 1 or 0 for each install folder changes the stamp when a game folder appears or
        // disappears, even if no YAML changed.
        var sb = new StringBuilder().Append(Util.WriteTicks(Installs)).Append('|');
        foreach (var (yaml, _, _) in SettingsFiles())
        {
            sb.Append(yaml).Append(Util.WriteTicks(yaml)).Append('|');
            var t = Util.ReadText(yaml);
            if (t != null && Setting(t, "product_install_full_path") is { } p) sb.Append(Util.DirExists(Util.Dir(p)) ? 1 : 0);
        }
        return sb.ToString();
    }

    public List<GameInfo> Scan()
    {
        var games = new List<GameInfo>();
        var client = ClientExe;
        if (client == null) return games;
        foreach (var (yaml, product, patch) in SettingsFiles())
        {
            if (!Products.TryGetValue(product, out var def)) continue;
            var text = Util.ReadText(yaml);
            if (text == null || Setting(text, "product_install_full_path") is not { } ip) continue;
            var dir = Util.Dir(ip);
            if (!Util.DirExists(dir)) continue;
            // The listed candidates are tried first, and AnyExe runs only when none exists.
            var exe = def.Rel.Select(r => Path.Combine(dir!, r)).FirstOrDefault(Util.FileExists) ?? AnyExe(dir!);
            if (exe == null) continue;
            // The live patchline keeps the plain id and name. Patchline "pbe" gives id
            // "valorant.pbe" and name "VALORANT (PBE)".
            var live = patch.Equals("live", StringComparison.OrdinalIgnoreCase);
            var g = new GameInfo
            {
                Launcher = Id, Id = live ? product : product + "." + patch,
                Name = live ? def.Name : def.Name + " (" + patch.ToUpperInvariant() + ")",
                InstallDir = dir!, Exe = exe, InstalledAt = Util.Unix(Directory.GetCreationTimeUtc(dir!)),
                ProcessNames = Processes.TryGetValue(product, out var p) ? p : [],
                GamesDb = ("riot", product), PoliteCloseOnly = true,
                Launch = new LaunchPlan("exe", client, "--launch-product=" + product + " --launch-patchline=" + patch, Path.GetDirectoryName(client)),
            };
            // "x.live.product_settings.yaml" maps to "x.live.ico" in the same folder.
            var ico = yaml.Replace(".product_settings.yaml", ".ico");
            if (Util.FileExists(ico)) g.AddArt("icon", ico);
            games.Add(g);
        }
        return games;
    }

    static IEnumerable<(string Yaml, string Product, string Patch)> SettingsFiles()
    {
        List<string> dirs;
        // The folder list is built before any yield. A failure while listing ends the sequence
        // empty.
        try { dirs = Directory.Exists(Metadata) ? [.. Directory.EnumerateDirectories(Metadata)] : []; }
        catch { yield break; }
        foreach (var d in dirs)
        {
            var name = Path.GetFileName(d);
            var i = name.IndexOf('.');
            // The name must have exactly one dot, with text before it. "league_of_legends.live"
            // splits into product "league_of_legends" and patch "live", while "a.b.c" and ".live"
            // are skipped.
            if (i <= 0 || name.Count(c => c == '.') != 1) continue;
            var yaml = Path.Combine(d, name + ".product_settings.yaml");
            if (File.Exists(yaml)) yield return (yaml, name[..i], name[(i + 1)..]);
        }
    }

    /// <summary>
    /// Searches the top folder, then one level of subfolders, and returns the first exe whose name
    /// contains neither "uninst" nor "crash". Any IO error yields null.
    /// </summary>
    static string? AnyExe(string dir)
    {
        try
        {
            return Directory.EnumerateFiles(dir, "*.exe", SearchOption.TopDirectoryOnly)
                .Concat(Directory.EnumerateDirectories(dir).SelectMany(d => Directory.EnumerateFiles(d, "*.exe", SearchOption.TopDirectoryOnly)))
                .FirstOrDefault(f => !Path.GetFileName(f).Contains("uninst", StringComparison.OrdinalIgnoreCase) &&
                                     !Path.GetFileName(f).Contains("crash", StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }

    /// <summary>
    /// An empty value counts as missing.
    /// </summary>
    static string? Setting(string yaml, string key) => MiniYaml.Text(MiniYaml.Parse(yaml), key) is { Length: > 0 } s ? s : null;
}
