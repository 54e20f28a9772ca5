/*
 * Lists the launcher's installed games from the registry and enriches them from its binary
 * configuration cache. Scan takes numeric ids with an existing install folder from the Installs
 * subkeys, then reads uninstall display names and the cache products for just those ids, and
 * builds one GameInfo per install with a uplay launch URI. Products walks the protobuf cache
 * files, and Parse turns each product's YAML into a name, art URLs and a relative executable.
 * Stamp joins the install list with the cache files' write times into a change marker, and no
 * folders are watched.
 */
using System.Text;
using Microsoft.Win32;

namespace ZalmeDor.Games.Sources;

/// <summary>
/// Ubisoft Connect: filesystem only. The launcher's global registry value, the
/// per-game Installs keys, and the `cache/configuration` protobuf that carries
/// each installed game's localized gamename/thumb_image/manifest paths.
/// </summary>
internal sealed class UbisoftSource : IGameSource
{
    const string InstallsKey = @"SOFTWARE\Ubisoft\Launcher\Installs";
    const string Assets = "https://ubistatic3-a.akamaihd.net/orbit/uplay_launcher_3_0/assets/";

    public string Id => "ubisoft";
    public string Name => "Ubisoft Connect";

    public string[] ClientProcesses { get; } =
        ["upc.exe", "UbisoftConnect.exe", "UplayWebCore.exe",
         "UbisoftGameLauncher.exe", "UbisoftGameLauncher64.exe", "UplayService.exe"];

    /// <summary>
    /// Null when the launcher's InstallDir value is missing or is not a string; otherwise the value
    /// passed through Util.Dir.
    /// </summary>
    static string? ClientDir => Util.Dir(Util.LocalMachine(@"SOFTWARE\Ubisoft\Launcher", "InstallDir") as string);

    /// <summary>
    /// The per-user cache file comes first, so Products keeps its entry for an id over the one
    /// under the client folder.
    /// </summary>
    static IEnumerable<string> CacheFiles()
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ubisoft Game Launcher", "cache", "configuration", "configurations");
        if (ClientDir is { } dir)
            yield return Path.Combine(dir, "cache", "configuration", "configurations");
    }

    /// <summary>
    /// True if either the client folder is registered or at least one Installs subkey exists, even
    /// with no usable game.
    /// </summary>
    public bool Present => ClientDir != null || Util.LocalMachineSubKeys(InstallsKey).Any();

    public IEnumerable<WatchSpec> Watch => [];

    /// <summary>
    /// Plain text, not hashed: each install id and folder, then each cache file's write ticks, so
    /// an install, uninstall, move or cache rewrite changes the result.
    /// </summary>
    public string Stamp()
    {
        var sb = new StringBuilder();
        foreach (var (id, k) in Util.LocalMachineSubKeys(InstallsKey))
            using (k) sb.Append(id).Append(Util.RegString(k, "InstallDir")).Append('|');
        foreach (var f in CacheFiles()) sb.Append(Util.WriteTicks(f)).Append('|');
        return sb.ToString();
    }

    public List<GameInfo> Scan()
    {
        var games = new List<GameInfo>();
        var installed = new List<(string Id, string Dir)>();
        foreach (var (id, k) in Util.LocalMachineSubKeys(InstallsKey))
        using (k)
        {
            var dir = Util.Dir(Util.RegString(k, "InstallDir"));
            // Ids must be all ASCII digits, the form matched against the cache's varint product
            // ids and put into the launch URI.
            if (dir != null && Util.DirExists(dir) && id.All(char.IsAsciiDigit))
                installed.Add((id, dir));
        }
        // With nothing installed, the uninstall keys and cache files are never read.
        if (installed.Count == 0) return games;

        var names = UninstallNames();
        var products = Products(installed.Select(i => i.Id).ToHashSet());

        foreach (var (id, dir) in installed)
        {
            products.TryGetValue(id, out var p);
            // The uninstall DisplayName wins over the cache name, and a generic title built from
            // the id is the last resort.
            var name = names.GetValueOrDefault(id) ?? p?.Name ?? $"Ubisoft game {id}";

            var g = new GameInfo
            {
                Launcher = Id,
                Id = id,
                Name = name,
                InstallDir = dir,
                InstalledAt = Util.Unix(Directory.GetCreationTimeUtc(dir)),
                GamesDb = ("uplay", id),
                Launch = new("uri", $"uplay://launch/{id}/0"),
            };
            if (p != null)
            {
                g.AddArt("cover", p.Thumb);
                g.AddArt("hero", p.Background);
                g.AddArt("logo", p.Logo);
                g.AddArt("icon", p.Icon);

                // Only use the manifest's launch target when it resolves. The
                // path is relative to the install dir and, for games with no
                // executable, `uplay://launch/N/0` is what starts the game.
                if (p.Exe is { } rel && Util.FileExists(Path.Combine(dir, rel)))
                    g.Exe = Path.Combine(dir, rel);
            }
            games.Add(g);
        }
        return games;
    }

    /// Parses `cache/configuration`: field 1 is one entry per product
    /// (varint product id), field 3 is that product's YAML blob.
    static Dictionary<string, Product> Products(HashSet<string> want)
    {
        var found = new Dictionary<string, Product>();
        foreach (var file in CacheFiles())
        {
            var buf = Util.ReadBytes(file);
            if (buf is not { Length: > 0 }) continue;

            // Only length-delimited field 1 entries are product records; others at the top level
            // are ignored.
            foreach (var p in Proto.Fields(buf).Where(f => f.Number == 1 && f.Wire == 2))
            {
                var sub = Proto.Fields(p.Bytes);
                var pid = Proto.First(sub, 1) is { Wire: 0 } id ? id.Value.ToString() : "";
                // Only wanted ids are parsed, and the first file to supply an id keeps it, so a
                // later duplicate is skipped.
                if (!want.Contains(pid) || found.ContainsKey(pid)) continue;
                if (Proto.First(sub, 3) is not { Wire: 2 } blob) continue;
                try { found[pid] = Parse(MiniYaml.Parse(blob.Text)); }
                catch { /* one broken blob shouldn't lose the others */ }
            }
        }
        return found;
    }

    sealed record Product(string? Name, string? Thumb, string? Background, string? Logo, string? Icon, string? Exe);

    /// <summary>
    /// Builds a Product from one YAML blob, resolving each text value through the default
    /// localization table first.
    /// </summary>
    static Product Parse(Dictionary<string, object?> yaml)
    {
        var loc = MiniYaml.At(yaml, "localizations", "default") as Dictionary<string, object?>;
        // Looks v up as a key in the localization table: with {"l1": "Some Game"}, "l1" yields
        // "Some Game"; unmatched keys or non-string entries return v unchanged.
        string? L(string? v) => v != null && loc != null && loc.TryGetValue(v, out var t) && t is string s ? s : v;
        string? Res(string key)
        {
            var v = L(MiniYaml.Text(yaml, "root", key));
            // Empty values and values with a space give no art; full http(s) URLs stay as they
            // are, and bare names such as "abc.jpg" get the asset base prepended.
            return v is { Length: > 0 } && !v.Contains(' ')
                ? v.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? v : Assets + v
                : null;
        }

        var name = L(MiniYaml.Text(yaml, "root", "name"));
        // Names shorter than three characters or equal to the two placeholders are dropped, so
        // Scan falls back to the generic title.
        if (name is { Length: < 3 } || name?.Equals("gamename", StringComparison.OrdinalIgnoreCase) == true || name?.Equals("ubisoft game", StringComparison.OrdinalIgnoreCase) == true)
            name = null;

        string? exe = null;
        // Online is tried before offline and only the first .exe path is kept, because the exe ==
        // null check blocks later matches after the inner break.
        foreach (var mode in new[] { "online", "offline" })
        {
            var execs = MiniYaml.At(yaml, "root", "start_game", mode, "executables") as List<object?>;
            if (execs == null) continue;
            foreach (var e in execs.OfType<Dictionary<string, object?>>())
            {
                var p = MiniYaml.Text(e, "path", "relative");
                if (p?.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == true && exe == null)
                { exe = p.Replace('/', '\\'); break; }
            }
        }

        return new(name, Res("thumb_image"), Res("background_image"),
            Res("logo_image"), Res("icon_image"), exe);
    }

    /// <summary>
    /// The per-game uninstall entry carries the display title, keyed by the
    /// numeric game id after the "Uplay Install " prefix.
    /// </summary>
    static Dictionary<string, string> UninstallNames()
    {
        var names = new Dictionary<string, string>();
        // For a leaf "Uplay Install 123" the name is stored under "123"; a later leaf with the
        // same trimmed id overwrites it.
        foreach (var (leaf, k) in Util.LocalMachineSubKeys(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
        using (k)
        {
            if (!leaf.StartsWith("Uplay Install ", StringComparison.OrdinalIgnoreCase)) continue;
            if (Util.RegString(k, "DisplayName") is { } dn)
                names[leaf["Uplay Install ".Length..].Trim()] = dn;
        }
        return names;
    }
}
