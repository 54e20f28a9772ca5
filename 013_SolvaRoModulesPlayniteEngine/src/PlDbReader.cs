using LiteDB;

namespace SolvaRo.Modules.Playnite.Engine;

/// <summary>Reads Playnite's own LiteDB files.
///
/// Playnite keeps the database open for as long as it runs, so the files are copied to a
/// scratch folder first and read from there. The bson documents are read raw. The copies are
/// deleted after the read.</summary>
public static class PlDbReader
{
    /// <summary>
    /// Order matters to Stamp, so editing this list changes every stamp once.
    /// </summary>
    static readonly string[] Files =
        ["games.db", "sources.db", "platforms.db", "categories.db", "tags.db", "genres.db", "completionstatuses.db"];

    /// <summary>The library files' size+mtime. Moves on any write — Playnite's too.</summary>
    public static string Stamp(PlInstall install)
    {
        var parts = new List<string>();
        foreach (var f in Files)
        {
            var fi = new FileInfo(Path.Combine(install.LibraryDir, f));
            // A file that appears or vanishes also moves the stamp.
            parts.Add(fi.Exists ? $"{fi.Length}:{fi.LastWriteTimeUtc.Ticks}" : "-");
        }
        return string.Join("|", parts);
    }

    /// <summary>The whole library, copied off first. Null when a file won't copy.</summary>
    public static PlLibrary? Read(PlInstall install, string scratchDir, Action<string> log)
    {
        if (!install.HasLibrary) return null;
        // A fresh folder per read keeps overlapping reads from sharing copies.
        var tmp = Path.Combine(scratchDir, "db-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tmp);
        try
        {
            foreach (var f in Files)
            {
                var src = Path.Combine(install.LibraryDir, f);
                if (!File.Exists(src)) continue;
                try
                {
                    // Playnite holds these files open for writing, and opening them without
                    // ReadWrite|Delete sharing would fail while it runs.
                    using var inp = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var outp = File.Create(Path.Combine(tmp, f));
                    inp.CopyTo(outp);
                }
                catch (IOException) { return null; }             // mid-write
            }

            var docs = new Dictionary<string, List<BsonDocument>>();
            foreach (var f in Files)
            {
                var p = Path.Combine(tmp, f);
                // Missing and zero-length files give an empty list instead of being opened by
                // LiteDB, so docs always has a key for every file.
                docs[f] = File.Exists(p) && new FileInfo(p).Length > 0 ? ReadAll(p) : [];
            }

            var filesDir = install.FilesDir;
            var games = new List<PlGame>();
            foreach (var d in docs["games.db"])
            {
                // Documents without a usable _id are skipped.
                var id = Gid(d["_id"]);
                if (id == System.Guid.Empty) continue;

                games.Add(new PlGame
                {
                    Id = id,
                    Name = Str(d["Name"]) ?? "",
                    Sort = Str(d["SortingName"]),
                    // Relative image paths resolve against Playnite's own files dir, not the copy.
                    Cover = Image(d["CoverImage"], filesDir),
                    Background = Image(d["BackgroundImage"], filesDir),
                    Icon = Image(d["Icon"], filesDir),
                    Playtime = ULong(d["Playtime"]),
                    PlayCount = ULong(d["PlayCount"]),
                    LastPlayed = Date(d["LastActivity"]),
                    Added = Date(d["Added"]),
                    Favorite = d["Favorite"].IsBoolean && d["Favorite"].AsBoolean,
                    Hidden = d["Hidden"].IsBoolean && d["Hidden"].AsBoolean,
                    Installed = d["IsInstalled"].IsBoolean && d["IsInstalled"].AsBoolean,
                    InstallDir = Str(d["InstallDirectory"]),
                    SourceId = GidN(d["SourceId"]),
                    PluginId = Gid(d["PluginId"]),
                    PlatformIds = Gids(d["PlatformIds"]),
                    CategoryIds = Gids(d["CategoryIds"]),
                    TagIds = Gids(d["TagIds"]),
                    GenreIds = Gids(d["GenreIds"]),
                    CompletionId = GidN(d["CompletionStatusId"]),
                    Year = Year(d["ReleaseDate"]),
                    Score = Int(d["CriticScore"]) ?? Int(d["CommunityScore"])
                });
            }

            return new PlLibrary
            {
                Games = games,
                Sources = Named("sources.db", docs),
                Platforms = Named("platforms.db", docs),
                Categories = Named("categories.db", docs),
                Tags = Named("tags.db", docs),
                Genres = Named("genres.db", docs),
                Completions = Named("completionstatuses.db", docs)
            };
        }
        catch (Exception ex) { log("playnite: reading the library files failed: " + ex.Message); return null; }
        finally { try { Directory.Delete(tmp, true); } catch { } }
    }

    static List<BsonDocument> ReadAll(string path)
    {
        // Upgrade lets LiteDB convert an older file format. It only ever touches the scratch copy.
        using var db = new LiteDatabase(new ConnectionString { Filename = path, Upgrade = true });
        var all = new List<BsonDocument>();
        // Every collection in the file is merged. Each file is expected to hold one kind of
        // record.
        foreach (var c in db.GetCollectionNames()) all.AddRange(db.GetCollection(c).FindAll());
        return all;
    }

    // ---- bson value helpers -------------------------------------------------------------

    static string? Str(BsonValue v) => v.IsString ? v.AsString : null;

    // A bson guid, or a string that parses as one.
    static System.Guid Gid(BsonValue v)
        => v.IsGuid ? v.AsGuid : v.IsString && System.Guid.TryParse(v.AsString, out var g) ? g : System.Guid.Empty;

    /// <summary>
    /// Absent and all-zero references both come back null.
    /// </summary>
    static System.Guid? GidN(BsonValue v) => Gid(v) is { } g && g != System.Guid.Empty ? g : null;

    static System.Guid[] Gids(BsonValue v)
        => v.IsArray ? v.AsArray.Select(Gid).Where(g => g != System.Guid.Empty).ToArray() : [];

    // Any numeric kind; negatives clamp to zero.
    static ulong ULong(BsonValue v)
        => v.IsInt64 ? (ulong)System.Math.Max(0, v.AsInt64)
         : v.IsInt32 ? (ulong)System.Math.Max(0, v.AsInt32)
         : v.IsDouble ? (ulong)System.Math.Max(0, v.AsDouble) : 0UL;

    /// <summary>
    /// Doubles and other kinds give null.
    /// </summary>
    static int? Int(BsonValue v) => v.IsInt32 ? v.AsInt32 : v.IsInt64 ? (int)v.AsInt64 : null;

    // ToUniversalTime too (as the wire decoder does), so both paths produce the same values.
    static System.DateTime? Date(BsonValue v) => v.IsDateTime ? v.AsDateTime.ToUniversalTime() : null;

    // The year is the first four characters of the date string. It is either the value itself
    // or a document's own ReleaseDate field.
    static int? Year(BsonValue v)
    {
        var s = v.IsDocument ? Str(v.AsDocument["ReleaseDate"]) : Str(v);
        // A string starting "1998" gives 1998. Strings shorter than four characters or starting
        // with non-digits give null.
        return s is { Length: >= 4 } && int.TryParse(s[..4], out var y) ? y : null;
    }

    // A relative path resolves against Playnite's files dir. A URL is dropped.
    static string? Image(BsonValue v, string filesDir)
    {
        var s = Str(v);
        // The "http" prefix check also covers https.
        if (string.IsNullOrEmpty(s) || s.StartsWith("http", System.StringComparison.OrdinalIgnoreCase)) return null;
        // An absolute path is kept as it is.
        return Path.IsPathRooted(s) ? s : Path.Combine(filesDir, s);
    }

    static List<PlNamed> Named(string file, Dictionary<string, List<BsonDocument>> docs)
        => docs[file].Select(d => new PlNamed(Gid(d["_id"]), Str(d["Name"]) ?? ""))
                     .Where(n => n.Id != System.Guid.Empty).ToList();
}
