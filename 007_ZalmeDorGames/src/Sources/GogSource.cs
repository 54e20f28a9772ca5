/*
 * Discovers installed GOG games from the registry, picks a way to launch each one, then adds
 * playtime, dates and art from the Galaxy SQLite database. Scan walks the Games subkeys and builds
 * one GameInfo per qualifying key. AddGalaxy runs only after that list exists and matches database
 * rows to games by release key, so rows for titles absent from the registry are ignored. Stamp
 * condenses the registry fields Scan reads, plus the database write time, into one string, and
 * Watch covers the database folder.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace ZalmeDor.Games.Sources;

/// <summary>
/// GOG titles, found in the registry (Games\&lt;id&gt; for each installed game, GalaxyClient\Paths for the client).
///
/// With Galaxy installed Play runs GalaxyClient.exe /command=runGame; without it, the primary play task
/// of goggame-&lt;id&gt;.info, failing that the exe the registry names.
/// Per-title playtime, last-played dates and art come from
/// &lt;programdata&gt;\GOG.com\Galaxy\storage\galaxy-2.0.db, keyed by release key.
/// </summary>
sealed class GogSource : IGameSource
{
    const string GamesKey = "SOFTWARE\\GOG.com\\Games";

    public string Id => "gog";
    public string Name => "GOG";

    /// <summary>
    /// Rebuilt from CommonApplicationData on every access. Stamp, Watch, Scan and AddGalaxy all
    /// read this same path.
    /// </summary>
    static string Db => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GOG.com", "Galaxy", "storage", "galaxy-2.0.db");
    /// <summary>
    /// Null when the registry value is missing or the exe is not on disk. It re-reads the registry
    /// on every access, so Scan copies it to a local once.
    /// </summary>
    static string? GalaxyExe => Util.LocalMachine("SOFTWARE\\GOG.com\\GalaxyClient\\paths", "client") is string dir
                              ? Path.Combine(dir, "GalaxyClient.exe") is var exe && Util.FileExists(exe) ? exe : null : null;

    public string[] ClientProcesses { get; } = [
        "GalaxyClient.exe", "GalaxyClient Helper.exe", "GOG Galaxy Notifications Renderer.exe",
        "GalaxyCommunication.exe", "GalaxyPeer.exe",
    ];

    /// <summary>
    /// True with only the client installed, or with only game keys and no client.
    /// </summary>
    public bool Present => GalaxyExe != null || Util.LocalMachineSubKeys(GamesKey).Any();

    public IEnumerable<WatchSpec> Watch
    {
        get
        {
            var dir = Path.GetDirectoryName(Db)!;
            // The wildcard also matches SQLite sidecar files such as galaxy-2.0.db-wal, which
            // change while Galaxy writes.
            if (Directory.Exists(dir)) yield return new(dir, "galaxy-2.0.db*", false);
        }
    }

    public string Stamp()
    {
        var sb = new StringBuilder();
        // Each key adds id, path and buildId followed by '|', and the database write ticks come
        // last. Any changed install path, build or database write therefore changes the string.
        foreach (var (id, key) in Util.LocalMachineSubKeys(GamesKey))
            using (key) sb.Append(id).Append(Util.RegString(key, "path")).Append(Util.RegString(key, "buildId")).Append('|');
        sb.Append(Util.WriteTicks(Db));
        return sb.ToString();
    }

    public List<GameInfo> Scan()
    {
        var games = new List<GameInfo>();
        var exe = GalaxyExe;
        foreach (var (id, key) in Util.LocalMachineSubKeys(GamesKey))
        using (key)
        {
            // Keys that carry a dependsOn value are skipped, so only entries without one become
            // games.
            if (Util.RegString(key, "dependsOn") != null) continue;
            var dir = Util.Dir(Util.RegString(key, "path"));
            if (!Util.DirExists(dir)) continue;
            // Both value-name casings are tried. If neither exists, id 123 becomes "GOG 123".
            var name = Util.RegString(key, "gameName") ?? Util.RegString(key, "GAMENAME") ?? "GOG " + id;
            // A registry exe is kept only if the file exists. Otherwise Exe stays null and may be
            // filled from the play task below.
            var instExe = Util.RegString(key, "exe") ?? Util.RegString(key, "EXE");
            var g = new GameInfo
            {
                Launcher = Id, Id = id, Name = name, InstallDir = dir!,
                Exe = instExe != null && Util.FileExists(instExe) ? instExe : null,
                GamesDb = ("gog", id),
            };
            // Computed even when Galaxy is present, because it also supplies Exe further down.
            var task = PrimaryTask(dir!, id);
            if (exe != null)
                g.Launch = new LaunchPlan("exe", exe, $"/command=runGame /gameId={id} /path=\"{dir!.TrimEnd('\\')}\"", Path.GetDirectoryName(exe));
            else if (task != null)
                g.Launch = task;
            else if (g.Exe != null)
                g.Launch = new LaunchPlan("exe", g.Exe, Util.RegString(key, "launchParam") ?? "", Util.Dir(Util.RegString(key, "workingDir")) ?? dir);
            if (exe != null) g.Page = new LaunchPlan("uri", "goggalaxy://openGameView/" + id, "", "");
            // Exe is taken from the task only for exe-kind plans, and only when the registry gave
            // none.
            if (g.Exe == null && task is { Kind: "exe" }) g.Exe = task.Target;
            games.Add(g);
        }
        // The database is opened only when there are games to enrich and the file exists.
        if (games.Count > 0 && File.Exists(Db)) AddGalaxy(games);
        return games;
    }

    /// <summary>
    /// goggame-&lt;id&gt;.info: the first primary FileTask whose file exists, with its arguments and
    /// working dir (relative paths resolve under the install dir).
    /// </summary>
    static LaunchPlan? PrimaryTask(string dir, string id)
    {
        var json = Util.ReadText(Path.Combine(dir, $"goggame-{id}.info"));
        if (json != null)
        {
            // Malformed JSON, or a non-string value where GetString is called, throws. The catch
            // then abandons any remaining tasks and the method returns null.
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("playTasks", out var tasks) && tasks.ValueKind == JsonValueKind.Array)
                    foreach (var t in tasks.EnumerateArray())
                    {
                        // isPrimary must be the JSON literal true. A string "true" does not
                        // qualify.
                        if (!t.TryGetProperty("isPrimary", out var p) || p.ValueKind != JsonValueKind.True ||
                            !t.TryGetProperty("type", out var ty) || ty.GetString() != "FileTask") continue;
                        var path = t.TryGetProperty("path", out var pp) ? pp.GetString() ?? "" : "";
                        if (path.Length == 0) continue;
                        // A relative path such as "bin\game.exe" resolves to "<dir>\bin\game.exe".
                        var target = Path.IsPathRooted(path) ? path : Path.Combine(dir, path);
                        if (!Util.FileExists(target)) continue;
                        var args = t.TryGetProperty("arguments", out var a) ? a.GetString() ?? "" : "";
                        var wd = t.TryGetProperty("workingDir", out var w) ? w.GetString() ?? "" : "";
                        // An empty workingDir means the exe's own folder. A relative one resolves
                        // under the install dir, and a nonexistent result falls back to the exe's
                        // folder.
                        var cwd = wd.Length == 0 ? Path.GetDirectoryName(target)! : Path.IsPathRooted(wd) ? wd : Path.Combine(dir, wd);
                        if (!Directory.Exists(cwd)) cwd = Path.GetDirectoryName(target)!;
                        return new LaunchPlan("exe", target, args, cwd);
                    }
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Per-title playtime, last-played dates and the art URLs from Galaxy's database;
    /// every read is optional — a failing query or row simply yields nothing.
    /// </summary>
    static void AddGalaxy(List<GameInfo> games)
    {
        // The database keys titles as "gog_" plus the id, compared case-insensitively. Id 123 is
        // looked up as "gog_123".
        var byKey = games.ToDictionary(g => "gog_" + g.Id, StringComparer.OrdinalIgnoreCase);
        try
        {
            // The database is opened read-only with a private cache, so Galaxy's file is never
            // written.
            using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Db, Mode = SqliteOpenMode.ReadOnly, Cache = SqliteCacheMode.Private }.ToString());
            db.Open();
            Query(db, "SELECT releaseKey, minutesInGame FROM GameTimes", r =>
            {
                // minutesInGame is copied into Playtime as is, and NULL leaves Playtime untouched.
                if (byKey.TryGetValue(r.GetString(0), out var g) && !r.IsDBNull(1)) g.Playtime = r.GetInt64(1);
            });
            Query(db, "SELECT gameReleaseKey, lastPlayedDate FROM LastPlayedDates", r =>
            {
                // The text date is parsed as UTC when it carries no offset, then converted by
                // Util.Unix. Unparseable dates are skipped.
                if (byKey.TryGetValue(r.GetString(0), out var g) && !r.IsDBNull(1) &&
                    DateTime.TryParse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)) g.LastPlayed = Util.Unix(t);
            });
            Query(db, "SELECT gp.releaseKey, gp.value FROM GamePieces gp JOIN GamePieceTypes t ON t.id = gp.gamePieceTypeId WHERE t.type = 'originalImages'", r =>
            {
                if (!byKey.TryGetValue(r.GetString(0), out var g) || r.IsDBNull(1)) return;
                using var doc = JsonDocument.Parse(r.GetString(1));
                var e = doc.RootElement;
                // Each of the three JSON fields is offered separately, so a missing one costs only
                // that art kind.
                AddUrl(g, "cover", e, "verticalCover"); AddUrl(g, "hero", e, "background"); AddUrl(g, "icon", e, "squareIcon");
            });
            Query(db, "SELECT productId, images FROM LimitedDetails", r =>
            {
                // LimitedDetails stores a numeric productId, so the prefix is added to match: 123
                // becomes "gog_123".
                if (!byKey.TryGetValue("gog_" + r.GetInt64(0), out var g) || r.IsDBNull(1)) return;
                using var doc = JsonDocument.Parse(r.GetString(1));
                // logo2x is offered before logo, and this hero comes after the one from
                // GamePieces. AddArt decides what repeated kinds do.
                AddUrl(g, "logo", doc.RootElement, "logo2x"); AddUrl(g, "logo", doc.RootElement, "logo"); AddUrl(g, "hero", doc.RootElement, "background");
            });
        }
        catch { }
    }

    /// <summary>
    /// Runs one query and hands each row to the callback. Each row gets its own try, so a bad row
    /// skips only itself, and a failing query, such as a missing table, skips only that query.
    /// </summary>
    static void Query(SqliteConnection db, string sql, Action<SqliteDataReader> row)
    {
        try
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            using var r = cmd.ExecuteReader();
            while (r.Read()) try { row(r); } catch { }
        }
        catch { }
    }

    static void AddUrl(GameInfo g, string kind, JsonElement e, string name)
    {
        // Only a string property on a JSON object is read. Anything else adds nothing.
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String)
        {
            var url = v.GetString() ?? "";
            if (url.StartsWith("//")) url = "https:" + url;
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) g.AddArt(kind, url);
        }
    }
}
