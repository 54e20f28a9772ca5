using Microsoft.Win32;

namespace ZalmeDor.Games.Sources;

/// <summary>
/// Battle.net. Its offline record is not one record but three:
/// <c>product.db</c> (protobuf) says what is installed and where it lives,
/// <c>aggregate.json</c> says what it is called, its art and when it was last
/// played, <c>Battle.net.config</c> says when it was last played as well.
///
/// Launching goes through the Battle.net client when it is installed and the
/// title's internal code is known, otherwise through the <c>battlenet://</c> URI.
/// </summary>
internal sealed class BattleNetSource : IGameSource
{
    public string Id => "battlenet";
    public string Name => "Battle.net";

    public string[] ClientProcesses { get; } = ["Battle.net.exe", "Agent.exe", "Battle.net Helper.exe", "BlizzardError.exe"];

    /// <summary>
    /// Titles whose record in product.db is not a game record: the agent that
    /// installs everything else and the client itself.
    /// </summary>
    private static readonly HashSet<string> NotGames = new(StringComparer.OrdinalIgnoreCase)
    { "agent", "agent_beta", "bna", "battle.net", "battle_net" };

    /// <summary>
    /// Product code → (internal launch code, title, process names). product.db
    /// does not record an executable, so this table carries it. A code missing
    /// from it is not a miss: the title is still placed and launched, it simply
    /// has no process identity.
    /// </summary>
    private static readonly Dictionary<string, (string Code, string Title, string[] Processes)> Codes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["wow"] = ("WoW", "World of Warcraft", ["Wow.exe"]),
        ["wow_classic"] = ("WoWC", "World of Warcraft Classic", ["WowClassic.exe"]),
        ["wow_classic_era"] = ("WoWC", "World of Warcraft Classic Era", ["WowClassic.exe"]),
        ["pro"] = ("Pro", "Overwatch 2", ["Overwatch.exe"]),
        ["fenris"] = ("Fen", "Diablo IV", ["Diablo IV.exe"]),
        ["d3"] = ("D3", "Diablo III", ["Diablo III64.exe", "Diablo III.exe"]),
        ["osi"] = ("OSI", "Diablo II: Resurrected", ["D2R.exe"]),
        ["anbs"] = ("ANBS", "Diablo Immortal", ["DiabloImmortal.exe"]),
        ["drtl"] = ("D1", "Diablo", ["Diablo.exe"]),
        ["hsb"] = ("WTCG", "Hearthstone", ["Hearthstone.exe"]),
        ["hero"] = ("Hero", "Heroes of the Storm", ["HeroesOfTheStorm_x64.exe", "HeroesOfTheStorm.exe"]),
        ["s1"] = ("S1", "StarCraft", ["StarCraft.exe"]),
        ["s2"] = ("S2", "StarCraft II", ["SC2_x64.exe", "SC2.exe"]),
        ["w3"] = ("W3", "Warcraft III: Reforged", ["Warcraft III.exe"]),
        ["w1r"] = ("W1R", "Warcraft I: Remastered", []),
        ["w2r"] = ("W2R", "Warcraft II: Remastered", []),
        ["gryphon"] = ("GRY", "Warcraft Rumble", []),
        ["rtro"] = ("RTRO", "Blizzard Arcade Collection", []),
        ["auks"] = ("AUKS", "Call of Duty", ["cod.exe"]),
        ["nina"] = ("NINA", "Call of Duty: Modern Warfare II", []),
        ["pinta"] = ("PNTA", "Call of Duty: Modern Warfare III", []),
        ["odin"] = ("ODIN", "Call of Duty: Modern Warfare", ["ModernWarfare.exe"]),
        ["viper"] = ("VIPR", "Call of Duty: Black Ops 4", ["BlackOps4.exe"]),
        ["zeus"] = ("ZEUS", "Call of Duty: Black Ops Cold War", ["BlackOpsColdWar.exe"]),
        ["fore"] = ("FORE", "Call of Duty: Vanguard", ["Vanguard.exe"]),
        ["lazr"] = ("LAZR", "Call of Duty: Modern Warfare 2 Campaign Remastered", []),
        ["wlby"] = ("WLBY", "Crash Bandicoot 4: It's About Time", []),
        ["lbra"] = ("LBRA", "Tony Hawk's Pro Skater 3 + 4", []),
        ["aris"] = ("ARIS", "DOOM: The Dark Ages", []),
        ["scor"] = ("SCOR", "Sea of Thieves", []),
        ["ark"] = ("ARK", "The Outer Worlds 2", []),
        ["aqua"] = ("AQUA", "Avowed", []),
    };

    /// <summary>
    /// Battle.net keeps its cache in <c>%ProgramData%\Battle.net\Agent</c>.
    /// </summary>
    private static string AgentDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Battle.net", "Agent");

    private static string ProductDb => Path.Combine(AgentDir, "product.db");
    private static string Aggregate => Path.Combine(AgentDir, "aggregate.json");
    private static string Config => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Battle.net", "Battle.net.config");

    /// <summary>
    /// The Battle.net client: first from the <c>battlenet</c> URI handler's
    /// open command, then from the client's own uninstall entry.
    /// </summary>
    public static string? ClientExe
    {
        get
        {
            try
            {
                // The handler's command is reduced to its program by Util.ProgramOf, and the file
                // must exist, so a stale handler falls through to the uninstall entries. Registry
                // errors also fall through.
                if (Registry.ClassesRoot.OpenSubKey(@"battlenet\shell\open\command")?.GetValue(null) is string s
                    && Util.ProgramOf(s) is { } exe && Util.FileExists(exe)) return exe;
            }
            catch { }
            foreach (var k in Util.UninstallKeys())
            {
                using (k)
                {
                    // The client's own uninstall entry is the one whose uninstall command carries
                    // --uid=battle.net.
                    if ((Util.RegString(k, "UninstallString") ?? "").Contains("--uid=battle.net", StringComparison.OrdinalIgnoreCase)
                        && Util.RegString(k, "InstallLocation") is { } loc
                        && Util.FileExists(Path.Combine(loc, "Battle.net.exe")))
                        return Path.Combine(loc, "Battle.net.exe");
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Either source is enough, so titles are still found with the client missing or product.db
    /// absent.
    /// </summary>
    public bool Present => File.Exists(ProductDb) || ClientExe != null;

    public IEnumerable<WatchSpec> Watch
    {
        get
        {
            if (Directory.Exists(AgentDir)) yield return new(AgentDir, "*");
        }
    }

    /// <summary>
    /// Any write to one of the three files changes the stamp.
    /// </summary>
    public string Stamp() => $"{Util.WriteTicks(ProductDb)}|{Util.WriteTicks(Aggregate)}|{Util.WriteTicks(Config)}";

    public List<GameInfo> Scan()
    {
        var list = new List<GameInfo>();
        var titles = AggregateInfo();
        var lastPlayed = ConfigLastPlayed();
        var uninstall = UninstallNames();
        var client = ClientExe;

        foreach (var (product, code, loc) in Installs())
        {
            // The agent and client records are dropped whether the skip name appears as the code
            // or as the product.
            if (NotGames.Contains(code) || NotGames.Contains(product)) continue;
            var dir = Util.Dir(loc);
            // Records whose install folder no longer exists are skipped.
            if (!Util.DirExists(dir)) continue;

            titles.TryGetValue(code, out var info);
            Codes.TryGetValue(code, out var known);
            // Name order: aggregate name, uninstall DisplayName for the product, table title, and
            // finally the raw code, so a title always has a name.
            var name = info.Title ?? (uninstall.TryGetValue(product, out var u) ? u : null) ?? known.Title ?? code;

            var g = new GameInfo
            {
                Launcher = Id,
                Id = code,
                Name = name,
                InstallDir = dir,
                LastPlayed = Math.Max(info.Released, lastPlayed.TryGetValue(product, out var lp) ? lp : 0),
                InstalledAt = Util.Unix(Directory.GetCreationTimeUtc(dir)),
                GamesDb = ("battlenet", code),
                Page = new("uri", $"battlenet://game/{code}"),
            };
            g.Launch = known.Code is { Length: > 0 } x && client != null
                ? new("bnet", x, "", client)
                : new("uri", $"battlenet://game/{code}");
            // An existing icon_path stands as the executable, and the table's process names are
            // not searched for one.
            if (info.Icon is { } ic && Util.FileExists(ic)) g.Exe = ic;
            // For a code missing from the table, known is the default tuple and Processes is null.
            var processes = known.Processes ?? [];
            if (g.Exe == null)
                foreach (var p in processes)
                    foreach (var c in (ReadOnlySpan<string>)[Path.Combine(dir, p), Path.Combine(dir, "_retail_", p)])
                        if (g.Exe == null && Util.FileExists(c)) { g.Exe = c; break; }
            // Empty process lists leave ProcessNames unset, so the title has no process identity.
            if (processes.Length > 0) g.ProcessNames = processes;
            g.AddArt("logo", info.Logo);
            g.AddArt("cover-last", info.Cover);
            list.Add(g);
        }
        return list;
    }

    /// <summary>
    /// product.db holds one message per known product: field 1 the product
    /// code, field 2 the internal code, field 3.1 the install location, and
    /// field 4.1.1 a flag whose zero marks the title as not launchable. When no
    /// top-level field 1 message carries a field 2, the whole file is read as a
    /// single product message. Only complete, launchable installs come back.
    /// </summary>
    private static List<(string Product, string Code, string Location)> Installs()
    {
        var list = new List<(string, string, string)>();
        var db = Util.ReadBytes(ProductDb);
        // A missing or empty product.db yields no installs.
        if (db is not { Length: > 0 }) return list;

        // Only length-delimited field 1 entries can be product messages.
        var products = Proto.Fields(db).Where(f => f.Number == 1 && f.Wire == 2).Select(f => f.Bytes).ToList();
        // If no candidate has a field 2 code, the file itself is parsed as one product message.
        if (products.Count == 0 || products.All(b => Proto.First(Proto.Fields(b), 2) == null)) products = [db];

        foreach (var p in products)
        {
            var fields = Proto.Fields(p);
            // A field with any other wire type reads as an empty string.
            var product = Proto.First(fields, 1) is { Wire: 2 } a ? a.Text : "";
            var code = Proto.First(fields, 2) is { Wire: 2 } b ? b.Text : "";
            var loc = Proto.First(fields, 3) is { Wire: 2 } s && Proto.First(Proto.Fields(s.Bytes), 1) is { Wire: 2 } s1 ? s1.Text : "";
            var launchable = true;
            // Launchable stays true when field 4.1 is absent. Once 4.1 exists, a missing or
            // non-varint 4.1.1 counts as not launchable.
            if (Proto.First(fields, 4) is { Wire: 2 } v && Proto.First(Proto.Fields(v.Bytes), 1) is { Wire: 2 } v1)
                launchable = Proto.First(Proto.Fields(v1.Bytes), 1) is { Wire: 0 } f && f.Value != 0;
            // The product may be empty; code and location may not.
            if (code.Length > 0 && loc.Length > 0 && launchable) list.Add((product, code, loc));
        }
        return list;
    }

    /// <summary>
    /// aggregate.json, the launcher's own catalogue of installed products: per
    /// product its name, box and logo art (https only), icon_path, and
    /// last_played_timestamp in milliseconds, returned in seconds.
    /// </summary>
    private static Dictionary<string, (string? Title, string? Cover, string? Logo, string? Icon, long Released)> AggregateInfo()
    {
        var map = new Dictionary<string, (string?, string?, string?, string?, long)>(StringComparer.OrdinalIgnoreCase);
        var text = Util.ReadText(Aggregate);
        if (text == null) return map;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("installed", out var installed) || installed.ValueKind != System.Text.Json.JsonValueKind.Array) return map;
            foreach (var e in installed.EnumerateArray())
            {
                var code = Str(e, "product_id") ?? "";
                if (code.Length == 0) continue;
                // Integer division truncates: 1700000000999 ms becomes 1700000000 s. A missing or
                // non-integer timestamp gives 0.
                var released = e.TryGetProperty("last_played_timestamp", out var t) && t.TryGetInt64(out var ms) ? ms / 1000 : 0;
                // A repeated product_id overwrites the earlier entry.
                map[code] = (Str(e, "name"), Https(Str(e, "box_art_uri")), Https(Str(e, "logo_art_uri")),
                    Str(e, "icon_path")?.Replace('/', '\\'), released);
            }
        }
        catch { }
        // Malformed JSON stops parsing, but entries already read are kept.
        return map;
    }

    /// <summary>
    /// Battle.net.config, the client's own settings: <c>Games.&lt;product&gt;
    /// .LastPlayed</c> is the game's last launch.
    /// </summary>
    private static Dictionary<string, long> ConfigLastPlayed()
    {
        var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var text = Util.ReadText(Config);
        if (text == null) return map;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("Games", out var games) || games.ValueKind != System.Text.Json.JsonValueKind.Object) return map;
            // Only a LastPlayed stored as a numeric string is taken; a JSON number or unparsable
            // text is skipped.
            foreach (var p in games.EnumerateObject())
                if (p.Value.ValueKind == System.Text.Json.JsonValueKind.Object && Str(p.Value, "LastPlayed") is { } s && long.TryParse(s, out var t))
                    map[p.Name] = t;
        }
        catch { }
        return map;
    }

    /// <summary>
    /// Display name per product code out of the uninstall entries whose
    /// uninstall command carries <c>--uid=&lt;code&gt;</c> — the name of last
    /// resort for a title the aggregate no longer lists.
    /// </summary>
    private static Dictionary<string, string> UninstallNames()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var k in Util.UninstallKeys())
        {
            using (k)
            {
                var cmd = Util.RegString(k, "UninstallString") ?? "";
                var at = cmd.IndexOf("--uid=", StringComparison.OrdinalIgnoreCase);
                // Entries without a DisplayName contribute nothing.
                if (at < 0 || Util.RegString(k, "DisplayName") is not { } name) continue;
                // The code runs from after "--uid=" to the first space or quote: `--uid=s2
                // --lang=enUS` gives "s2".
                var code = cmd[(at + 6)..].Split([' ', '"'])[0];
                // With several entries for one code, the last one enumerated wins.
                if (code.Length > 0) map[code] = name;
            }
        }
        return map;
    }

    /// <summary>
    /// A missing, non-string or empty property all read as null.
    /// </summary>
    private static string? Str(System.Text.Json.JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;
    /// <summary>
    /// Anything that is not an https URL, including http, is dropped to null.
    /// </summary>
    private static string? Https(string? url) => url != null && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url : null;
}
