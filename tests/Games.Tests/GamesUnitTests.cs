/*
 * Tests the parsers and rules that the games module's scans and actions rest on, each on its own:
 * text and binary VDF, Steam's appinfo file, MiniYaml, protobuf fields, Prefs, SessionLog,
 * GameActions and Util. The file tests build their input in a fresh temporary folder and point the
 * code at it, through a constructor or an environment variable. Until is shared with the module
 * tests for polling.
 */
using System.Text;
using ZalmeDor.Games;

namespace SolvaRo.Tests;

/// <summary>The parsers and rules the Games module's jobs rest on.</summary>
public class GamesUnitTests
{
    /// <summary>
    /// Checks every 100 ms for up to the given number of seconds, then checks once more, so a
    /// timeout fails the test instead of passing silently.
    /// </summary>
    internal static async Task Until(Func<bool> condition, int seconds = 15)
    {
        for (var i = 0; i < seconds * 10 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    private static string TempDir() => Directory.CreateTempSubdirectory("solvaro-games-").FullName;

    [Fact]
    public void Vdf_reads_escapes_comments_and_stops_at_broken_input()
    {
        // Escaped quotes, tabs and backslashes are decoded, // comments are skipped and the
        // unquoted v is read as a value.
        var d = Vdf.Parse("// header\n\"AppState\" { \"name\" \"Say \\\"hi\\\"\\tnow\" \"path\" \"C:\\\\Games\" // tail\n \"n\" { \"k\" v } }")!;
        var app = d.Obj("AppState")!;
        Assert.Equal("Say \"hi\"\tnow", app.Str("name"));
        Assert.Equal("C:\\Games", app.Str("path"));
        Assert.Equal("v", app.Obj("n")!.Str("k"));
        // Input cut off mid-object still keeps the pairs read before the break.
        Assert.Equal("1", Vdf.Parse("\"a\" { \"b\" \"1\" \"c\"")!.Obj("a")!.Str("b"));
        // A value that is not a number reads as 0 through Long.
        Assert.Equal(0, Vdf.Parse("\"a\" { \"b\" \"x\" }")!.Obj("a")!.Long("b"));
    }

    [Fact]
    public void BinaryVdf_reads_negative_ids_as_unsigned_and_gives_up_past_32_levels()
    {
        var bytes = new List<byte>();
        void Str(string s) { bytes.AddRange(Encoding.UTF8.GetBytes(s)); bytes.Add(0); }
        // In the bytes built here, 0 opens a nested object, 1 holds a string, 2 a 32-bit integer
        // and 8 closes an object; each name and string ends with a zero byte.
        bytes.Add(0); Str("shortcuts");
        bytes.Add(0); Str("0");
        // 3000000001 does not fit an int, so it is written as its negative int32 bit pattern,
        // which the parser must give back as the unsigned value.
        bytes.Add(2); Str("appid"); bytes.AddRange(BitConverter.GetBytes(unchecked((int)3000000001u)));
        bytes.Add(1); Str("AppName"); Str("Emu");
        bytes.Add(8); bytes.Add(8); bytes.Add(8);
        var sc = Vdf.Obj(BinaryVdf.Parse(bytes.ToArray())!, "shortcuts")!.Obj("0")!;
        Assert.Equal(3000000001u, (uint)(long)sc["appid"]);
        Assert.Equal("Emu", sc.Str("AppName"));

        var deep = new List<byte>();
        // Forty nested opens with no closes; the parser stops nesting after 32 levels, so the 33rd
        // step down lands on an empty object.
        for (var i = 0; i < 40; i++) { deep.Add(0); deep.AddRange("k\0"u8.ToArray()); }
        var node = BinaryVdf.Parse(deep.ToArray());
        for (var i = 0; i < 33; i++) node = (Dictionary<string, object?>)node["k"]!;
        Assert.Empty(node);
    }

    [Fact]
    public void Steam_reads_appinfo_shortcut_ids_and_skips_runtimes()
    {
        var root = TempDir();
        var apps = Path.Combine(root, "steamapps");
        Directory.CreateDirectory(Path.Combine(apps, "common", "Game"));
        // A manifest with no name, so the name and executable must come from appinfo.vdf;
        // StateFlags "6" is expected to read as "update".
        File.WriteAllText(Path.Combine(apps, "appmanifest_10.acf"), "\"AppState\" { \"appid\" \"10\" \"installdir\" \"Game\" \"StateFlags\" \"6\" }");
        // This manifest must be left out; Single below would fail if it were listed.
        File.WriteAllText(Path.Combine(apps, "appmanifest_228980.acf"), "\"AppState\" { \"appid\" \"228980\" \"name\" \"Redist\" \"StateFlags\" \"4\" }");
        File.WriteAllBytes(Path.Combine(apps, "common", "Game", "game.exe"), [0x4d, 0x5a]);
        // appinfo.vdf v28: magic, universe, then [appid][size][60-byte header][binary KeyValues], then appid 0.
        var kv = new List<byte>();
        void Str(string s) { kv.AddRange(Encoding.UTF8.GetBytes(s)); kv.Add(0); }
        kv.Add(0); Str("appinfo");
        kv.Add(0); Str("common"); kv.Add(1); Str("type"); Str("Game"); kv.Add(1); Str("name"); Str("Counter-Strike"); kv.Add(8);
        kv.Add(0); Str("config"); kv.Add(0); Str("launch"); kv.Add(0); Str("0");
        kv.Add(1); Str("executable"); Str("game.exe"); kv.Add(8); kv.Add(8); kv.Add(8);
        // The last two closes end appinfo and the outer object.
        kv.Add(8); kv.Add(8);
        var file = new List<byte>();
        file.AddRange(BitConverter.GetBytes(0x07564428u)); file.AddRange(BitConverter.GetBytes(1));
        // The size covers the 60-byte header plus the KeyValues bytes.
        file.AddRange(BitConverter.GetBytes(10u)); file.AddRange(BitConverter.GetBytes(60 + kv.Count));
        file.AddRange(new byte[60]); file.AddRange(kv);
        file.AddRange(BitConverter.GetBytes(0u));
        Directory.CreateDirectory(Path.Combine(root, "appcache"));
        File.WriteAllBytes(Path.Combine(root, "appcache", "appinfo.vdf"), file.ToArray());

        // Points SteamSource at the temporary root; it is cleared in finally so later tests read
        // the fixture again.
        Environment.SetEnvironmentVariable("SOLVARO_GAMES_STEAM_ROOT", root);
        try
        {
            var g = Assert.Single(new ZalmeDor.Games.Sources.SteamSource().Scan());
            Assert.Equal("Counter-Strike", g.Name);
            Assert.Equal("update", g.State);
            Assert.Equal(Path.Combine(apps, "common", "Game", "game.exe"), g.Exe);
            // The executable is joined onto the install folder, and InstallDir ends with a
            // separator.
            Assert.Equal(Path.Combine(apps, "common", "Game") + Path.DirectorySeparatorChar, g.InstallDir);
        }
        finally { Environment.SetEnvironmentVariable("SOLVARO_GAMES_STEAM_ROOT", null); Directory.Delete(root, true); }
    }

    [Fact]
    public void MiniYaml_reads_lists_beside_their_key_quoted_keys_and_comments()
    {
        // Covers a quoted key holding a colon, a single-quoted value with a doubled quote, list
        // items at the key's own indent and a # inside quotes that is not a comment.
        var y = MiniYaml.Parse("# settings\n\"product: name\": 'It''s'\npaths:\n- \"C:/a\"  # first\n- b\nnested:\n  deep: \"x # not a comment\"\n");
        Assert.Equal("It's", y.Text("product: name"));
        Assert.Equal(["C:/a", "b"], ((List<object?>)y.At("paths")!).Cast<string>());
        Assert.Equal("x # not a comment", y.Text("nested", "deep"));
    }

    [Fact]
    public void Protobuf_reads_varints_and_keeps_what_came_before_a_bad_length()
    {
        // Field 1 is the varint 0xAC 0x02, which is 0x2C + (2 << 7) = 300; field 2 holds the two
        // bytes "hi"; field 3 claims 9 bytes where only 1 is left, so it is dropped and the first
        // two are kept.
        var f = Proto.Fields(new byte[] { 0x08, 0xAC, 0x02, 0x12, 0x02, (byte)'h', (byte)'i', 0x1A, 0x09, 0x01 });
        Assert.Equal(2, f.Count);
        Assert.Equal(300UL, f.First(1)!.Value.Value);
        Assert.Equal("hi", f.First(2)!.Value.Text);
    }

    [Fact]
    public void Prefs_keep_favourite_order_category_limits_and_refuse_bad_input()
    {
        var dir = TempDir();
        var prefs = new Prefs(dir, _ => { });
        // Every change below is applied with on set to true; the out id is thrown away.
        string? err(string op, string? key = null, string? cat = null, string? name = null, params string[] keys) =>
            prefs.Apply(op, key, true, cat, name, keys, out _);
        foreach (var k in new[] { "x:cc", "x:bb", "x:aa" }) Assert.Null(err("favorite", k));
        // From cc, xx, aa, cc, the unknown "y:xx" and the second "x:cc" are dropped, and bb, left
        // out of the list, goes after the rest: cc, aa, bb.
        Assert.Null(err("favorites.order", keys: ["x:cc", "y:xx", "x:aa", "x:cc"]));
        Assert.Equal("""["x:cc","x:aa","x:bb"]""", prefs.ToJson()["favorites"]!.ToJsonString());

        Assert.Equal("Unknown game.", err("hide", "a:b"));
        Assert.Equal("Unknown change.", err("star", "x:aa"));
        // A 50-letter name is cut to 40, and the next line shows the cut name taking part in the
        // case-blind clash check.
        Assert.Null(prefs.Apply("category.create", null, false, null, new string('n', 50), [], out var id));
        Assert.Equal(new string('n', 40), (string?)prefs.ToJson()["categories"]![0]!["name"]);
        Assert.Equal("There's already a category with that name.", err("category.create", name: new string('N', 40)));
        // With the first category, 39 more make 40, which is the limit.
        for (var i = 1; i < 40; i++) Assert.Null(err("category.create", name: "c" + i));
        Assert.Equal("That's the most categories there can be.", err("category.create", name: "one more"));
        Assert.Equal("That category is gone.", err("category.add", "x:aa", "nope"));

        // On reload, a favourite that fails the key check and a category key that is not a string
        // are dropped, while valid entries are kept.
        File.WriteAllText(Path.Combine(dir, "prefs.json"), """{"favorites":["x:aa","bad"],"hidden":["x:hh"],"categories":[{"id":"1","name":"A","keys":[5]}]}""");
        var reread = new Prefs(dir, _ => { }).ToJson();
        Assert.Equal("""["x:aa"]""", reread["favorites"]!.ToJsonString());
        Assert.Equal("""["x:hh"]""", reread["hidden"]!.ToJsonString());
    }

    [Fact]
    public void SessionLog_carries_open_sessions_over_a_restart_and_drops_short_runs()
    {
        var dir = TempDir();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var file = Path.Combine(dir, "sessions.json");
        // a:1 opened 600 seconds ago and a:2 30 seconds ago; the file is then dated 300 seconds
        // back, as if the hub stopped then.
        File.WriteAllText(file, $$$"""{"since":100,"games":{},"open":{"a:1":{{{now - 600}}},"a:2":{{{now - 30}}}}}""");
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(-300));

        var log = new SessionLog(dir, _ => { });
        var running = new Dictionary<string, RunningWatcher.Session> { ["a:3"] = new("a:3", DateTime.UtcNow.AddSeconds(-90), [1]) };
        // Loading closes the sessions that were open, at the file's write time; a:3 is still
        // running, so it is not recorded yet.
        Assert.True(log.Update(running));
        var a1 = log.For("a:1")!;
        Assert.InRange(a1.Seconds, 295, 305);                 // closed at the file's last write, not now
        Assert.Equal(1, a1.Count);
        Assert.Null(log.For("a:2"));                          // still within a minute of its start at that time
        Assert.Null(log.For("a:3"));

        // An empty running set closes a:3 at about 90 seconds.
        Assert.True(log.Update(new Dictionary<string, RunningWatcher.Session>()));
        Assert.InRange(log.For("a:3")!.Seconds, 89, 95);
        // A fresh log read from the saved file keeps the original since.
        Assert.Equal(100, new SessionLog(dir, _ => { }).Since);
    }

    [Fact]
    public async Task A_game_that_closes_only_from_inside_is_never_force_closed()
    {
        var riot = new GameInfo { Launcher = "riot", Id = "valorant", Name = "VALORANT", PoliteCloseOnly = true };
        // The static override forces real actions here and is reset in finally, so other tests see
        // the default again.
        GameActions.DryRunOverride = false;
        try
        {
            // Force is refused for a game that can only be closed from inside, even though a
            // process is given.
            var r = await new GameActions(_ => { }).CloseAsync(riot, [1], force: true, default);
            Assert.Equal("VALORANT has to be closed from inside the game.", r.Error);
            // A launch through a Riot client that does not exist here fails.
            Assert.False((await new GameActions(_ => { }).LaunchAsync(riot, default)).Ok);
        }
        finally { GameActions.DryRunOverride = null; }
    }

    [Fact]
    public void Util_finds_programs_icons_and_folders()
    {
        // A quoted program path is taken whole; an unquoted one with spaces is cut after ".exe",
        // before its arguments.
        Assert.Equal(@"C:\a b\x.exe", Util.ProgramOf("\"C:\\a b\\x.exe\" -y"));
        Assert.Equal(@"C:\Program Files\x.exe", Util.ProgramOf(@"C:\Program Files\x.exe -y"));
        // A comma is cut only when an icon index like -1 follows it, so a comma inside a file name
        // stays.
        Assert.Equal(@"a.exe", Util.IconFile("a.exe,-1"));
        Assert.Equal(@"C:\a,b.ico", Util.IconFile(@"C:\a,b.ico"));
        var sep = Path.DirectorySeparatorChar;
        // Quotes are dropped, doubled separators merged, platform separators used and exactly one
        // separator left at the end.
        Assert.Equal($"{sep}tmp{sep}games{sep}", Util.Dir("\"/tmp/games//\""));
    }
}
