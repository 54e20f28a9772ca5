using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using System.Diagnostics;

namespace SolvaRo.Modules.Playnite.Engine;

/// <summary>
/// One library read: games point into the named lists by Guid, and Build resolves those Guids to
/// names, dropping any Guid that has no match.
/// </summary>
public sealed class PlLibrary
{
    public List<PlGame>  Games      { get; init; } = new();
    public List<PlNamed> Sources    { get; init; } = new();
    public List<PlNamed> Platforms  { get; init; } = new();
    public List<PlNamed> Categories { get; init; } = new();
    public List<PlNamed> Tags       { get; init; } = new();
    public List<PlNamed> Genres     { get; init; } = new();
    public List<PlNamed> Completions { get; init; } = new();
    /// <summary>
    /// Defaults to the moment the object is built unless it is set; Ms treats it as UTC whatever
    /// its Kind.
    /// </summary>
    public DateTime ReadAt { get; init; } = DateTime.UtcNow;
}

public sealed record PlNamed(Guid Id, string Name);

/// <summary>The library as JSON, plus serving art, opening games and installing the bridge extension.</summary>
public static class PlJson
{
    /// <summary>The Id of the Library Bridge extension, also its folder name under Extensions.</summary>
    public const string BridgeId = "ZalmeDor_PlayniteLibraryBridge";

    /// <summary>Where to start, when the extension isn't there at all.</summary>
    public const string DownloadUrl = "https://playnite.link/";

    // ---------------------------------------------------------------- library

    public static JsonObject Build(PlService svc, string artBase)
    {
        var lib = svc.Library;
        var running = svc.Running;
        // ToHashSet gives a new set, so each launching check per game below is a hash lookup
        // rather than a scan.
        var launching = svc.Launching.ToHashSet();

        // Map keeps the first name when an Id repeats, so duplicates don't make ToDictionary
        // throw. Names drops ids with no entry: ids [a, b] with only a mapped to "PC" give ["PC"].
        Dictionary<Guid, string> Map(List<PlNamed> ns) => ns.GroupBy(n => n.Id).ToDictionary(g => g.Key, g => g.First().Name);
        JsonArray Names(Guid[] ids, Dictionary<Guid, string> map) =>
            new(ids.Select(id => map.TryGetValue(id, out var s) ? (JsonNode?)s : null).Where(s => s != null).ToArray());

        // Any mode other than the four listed is reported as "starting".
        var o = new JsonObject
        {
            ["mode"]  = svc.Mode switch { PlMode.Missing => "missing", PlMode.Live => "live", PlMode.Files => "files",
                                          PlMode.NeedsBridge => "needs-bridge", _ => "starting" },
            ["rev"]   = svc.Rev,
            ["playnite"] = new JsonObject
            {
                ["running"]     = svc.PlayniteRunning,
                ["portable"]    = svc.Install?.Portable ?? false,
                ["bridge"]      = svc.BridgeVersion,
                ["bridgeFiles"] = BridgeOnDisk(svc),        // the extension is unpacked in Extensions/, see BridgeOnDisk
            },
            ["readAt"] = lib is null ? null : Ms(lib.ReadAt),
        };
        // With no library yet, the client still gets mode and Playnite state, a null readAt and an
        // empty games array, but no filter lists.
        if (lib is null) { o["games"] = new JsonArray(); return o; }

        var src  = Map(lib.Sources);   var plat = Map(lib.Platforms);
        var cats = Map(lib.Categories); var tags = Map(lib.Tags);
        var genr = Map(lib.Genres);     var comp = Map(lib.Completions);

        var games = new JsonArray();
        // Only these four lists get counts; genres and completion are sent per game but not
        // tallied.
        var counts = new Dictionary<string, Dictionary<string, int>>
        {
            ["sources"] = new(), ["platforms"] = new(),
            ["categories"] = new(), ["tags"] = new(),
        };

        foreach (var g in lib.Games)
        {
            var id = g.Id.ToString();
            // A game with no source, or with a source id missing from Sources, gets a null source
            // here but is counted under "Playnite" below.
            var src1 = g.SourceId is { } s && src.TryGetValue(s, out var sn) ? sn : null;
            // since is only read when the game is in the running map; otherwise the field is null.
            var playing = running.TryGetValue(g.Id, out var since);

            games.Add(new JsonObject
            {
                ["id"]         = id,
                ["name"]       = g.Name,
                ["sort"]       = string.IsNullOrWhiteSpace(g.Sort) ? null : g.Sort,
                ["cover"]      = ArtUrl(artBase, id, "cover", g.Cover),
                ["bg"]         = ArtUrl(artBase, id, "bg",    g.Background),
                ["icon"]       = ArtUrl(artBase, id, "icon",  g.Icon),
                ["playtime"]   = g.Playtime,
                ["plays"]      = g.PlayCount,
                ["lastPlayed"] = g.LastPlayed is { } lp ? Ms(lp) : null,
                ["added"]      = g.Added     is { } ad ? Ms(ad) : null,
                ["fav"]        = g.Favorite,
                ["hidden"]     = g.Hidden,
                ["installed"]  = g.Installed,
                ["running"]    = playing,
                ["launching"]  = launching.Contains(g.Id),
                ["since"]      = playing ? Ms(since) : null,
                ["source"]     = src1,
                ["platforms"]  = Names(g.PlatformIds, plat),
                ["categories"] = Names(g.CategoryIds, cats),
                ["tags"]       = Names(g.TagIds, tags),
                ["genres"]     = Names(g.GenreIds, genr),
                ["completion"] = g.CompletionId is { } cm && comp.TryGetValue(cm, out var cn) ? cn : null,
                ["year"]       = g.Year,
                ["score"]      = g.Score,
            });

            if (g.Hidden) continue;             // hidden games don't taint the filter lists either
            // Every visible game counts once per referenced id, so a game listing the same tag id
            // twice counts twice; ids with no name map to null and Bump skips them.
            Bump(counts, "sources",    src1 ?? "Playnite");
            foreach (var pid in g.PlatformIds) Bump(counts, "platforms",  plat.GetValueOrDefault(pid));
            foreach (var cid in g.CategoryIds) Bump(counts, "categories", cats.GetValueOrDefault(cid));
            foreach (var tid in g.TagIds)      Bump(counts, "tags",       tags.GetValueOrDefault(tid));
        }
        o["games"] = games;
        // Each list becomes a top-level array of {name, count}, ordered by name ignoring case, so
        // tags {"rpg": 2, "Action": 5} come out as Action, then rpg.
        foreach (var (kind, map) in counts)
            o[kind] = new JsonArray(map.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => (JsonNode?)new JsonObject { ["name"] = kv.Key, ["count"] = kv.Value }).ToArray());
        return o;
    }

    /// <summary>A versioned reference. The version changes when the picture file does.</summary>
    private static string? ArtUrl(string artBase, string id, string kind, string? path)
    {
        // With no path, a missing file, or any error reading the file, the field is null, and the
        // client gets no URL for that kind.
        if (path == null) return null;
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return null;
            // The version is the last-write time in ticks modulo 1,000,000,007, written in hex, so
            // a file rewritten with a new timestamp gets a different URL.
            return $"{artBase}/{id}/{kind}?v={fi.LastWriteTimeUtc.Ticks % 1_000_000_007L:x}";
        }
        catch { return null; }
    }

    /// <summary>
    /// The three kinds that ArtUrl is called with and that ArtFile accepts.
    /// </summary>
    public static readonly string[] ArtKinds = { "cover", "bg", "icon" };

    /// <summary>Resolve an art reference for serving — the path only, never anything else. Null when there's no such file.</summary>
    public static string? ArtFile(PlService svc, string id, string kind)
    {
        // A path is returned only for a parseable Guid that matches a game in the current library
        // and one of the three kinds. The path comes from the library entry, never from the
        // request.
        if (!Guid.TryParse(id, out var gid)) return null;
        var game = svc.Library?.Games.FirstOrDefault(x => x.Id == gid);
        var path = kind switch
        {
            "cover" => game?.Cover,
            "bg"    => game?.Background,
            "icon"  => game?.Icon,
            _       => null,
        };
        if (path == null || !File.Exists(path)) return null;
        // Compared lowercased, so ".PNG" passes as ".png".
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Only image types are served.
        if (ext is not (".jpg" or ".png" or ".gif" or ".bmp" or ".ico" or ".tga" or ".jpeg" or ".webp")) return null;
        return path;
    }

    /// <summary>
    /// Any extension not listed falls back to image/jpeg, which is how .jpg and .jpeg get their
    /// type.
    /// </summary>
    public static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png"  => "image/png",
        ".webp" => "image/webp",
        ".gif"  => "image/gif",
        ".bmp"  => "image/bmp",
        ".ico"  => "image/x-icon",
        _       => "image/jpeg",
    };

    // ---------------------------------------------------------------- actions

    /// <summary>Start a game through Playnite, or just put it up. Playnite does the launching itself.</summary>
    public static (bool ok, string error, bool dryRun) Open(PlService svc, string id, bool show, bool dryRun, Action<string> log)
    {
        // An unparsable id, a missing library and an unknown game all get the same message, and
        // nothing is launched.
        if (!Guid.TryParse(id, out var gid)
            || svc.Library is not { } lib || !lib.Games.Any(g => g.Id == gid))
            return (false, "That game isn't in your Playnite library.", false);
        if (svc.Mode == PlMode.Missing) return (false, "Playnite isn't installed.", false);

        var url = $"playnite://playnite/{(show ? "showgame" : "start")}/{gid}";
        // A dry run reports success with dryRun set and starts nothing.
        if (dryRun) { log($"playnite: dry run: would open {url}"); return (true, "", true); }
        try
        {
            var psi = new ProcessStartInfo(url) { UseShellExecute = true };
            // Only the handle is disposed. Start may return null when the shell starts no new
            // process, and that still counts as success.
            Process.Start(psi)?.Dispose();
            return (true, "", false);
        }
        catch (Exception ex)
        {
            log($"playnite: open failed: {ex.Message}");
            return (false, "Playnite didn't open.", false);
        }
    }

    /// <summary>Where the Playnite extensions live — next to the library folder.</summary>
    public static string? ExtensionsDir(PlService svc) =>
        svc.Install is { } i ? Path.Combine(Path.GetDirectoryName(i.LibraryDir.TrimEnd('\\', '/'))!, "Extensions") : null;

    /// <summary>Is Library Bridge there on disk — unpacked in its own folder, with its manifest?</summary>
    public static bool BridgeOnDisk(PlService svc)
    {
        var dir = ExtensionsDir(svc);
        return dir != null && File.Exists(Path.Combine(dir, BridgeId, "extension.yaml"));
    }

    /// <summary>
    /// Unpack the bridge straight into Extensions as an unpacked folder, so SolvaRo can install it into a Playnite that never had it.
    /// Folder name = the manifest Id. Playnite has to start, or restart, to pick it up.
    /// </summary>
    public static (bool ok, string error, string action) InstallBridge(PlService svc, string pextPath, bool dryRun, Action<string> log)
    {
        if (!File.Exists(pextPath))
            return (false, "The Playnite extension is missing from this install.", "");
        if (svc.Install is not { } inst || ExtensionsDir(svc) is not { } dir)
            return (false, "Playnite isn't installed.", "");

        // Decided before unpacking and returned, so the caller knows whether Playnite needs a
        // restart or a first start.
        var action = PlLocator.IsRunning() ? "restart" : "start";
        var dest = Path.Combine(dir, BridgeId);
        if (dryRun) { log($"playnite: dry run: would unpack the bridge into {dest}, then {action} Playnite"); return (true, "", "dry-run"); }

        // Unpack into a staging folder first and check the manifest before anything is copied over.
        var stage = Path.Combine(dir, ".ZalmeDor_PlayniteLibraryBridge.new");
        try
        {
            Directory.CreateDirectory(dir);
            // A staging folder left from an earlier attempt is removed first, because
            // ExtractToDirectory fails when a file it would write already exists.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            ZipFile.ExtractToDirectory(pextPath, stage);
            // Nothing in the destination is touched until the package shows a manifest at its
            // root.
            if (!File.Exists(Path.Combine(stage, "extension.yaml")))
                throw new InvalidDataException("no extension.yaml in the package");

            Directory.CreateDirectory(dest);
            // Files overwrite their counterparts in the destination and keep their relative paths.
            // Files already there that the package lacks are left in place.
            foreach (var src in Directory.GetFiles(stage, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(dest, Path.GetRelativePath(stage, src));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(src, to, true);
            }
            log($"playnite: bridge unpacked into {dest}; Playnite needs to {action}");
            return (true, "", action);
        }
        catch (IOException ex) when (PlLocator.IsRunning())
        {
            log($"playnite: installing the bridge failed (Playnite open): {ex.Message}");
            return (false, "Close Playnite, then install the extension again.", "");
        }
        catch (Exception ex)
        {
            log($"playnite: installing the bridge failed: {ex.Message}");
            return (false, "Couldn't install the Playnite extension.", "");
        }
        finally { try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { } }
    }

    /// <summary>
    /// Restart — or, when it wasn't running, start — Playnite.
    /// A running Playnite is asked to close with --shutdown first.
    /// </summary>
    public static async System.Threading.Tasks.Task<(bool ok, string error)> RestartPlaynite(PlService svc, bool dryRun, Action<string> log)
    {
        var exe = svc.Install?.ExePath;
        if (exe == null || !File.Exists(exe)) return (false, "Playnite isn't installed.");
        // Read once, so the dry-run text, the shutdown branch and the final log all agree even if
        // Playnite's state changes meanwhile.
        var running = PlLocator.IsRunning();
        if (dryRun) { log($"playnite: dry run: would {(running ? "restart" : "start")} Playnite"); return (true, ""); }
        try
        {
            if (running)
            {
                var shut = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
                // The shutdown request runs the same executable with --shutdown. The loop then
                // polls IsRunning every 200 ms for at most 100 rounds.
                shut.ArgumentList.Add("--shutdown");
                Process.Start(shut)?.Dispose();
                // Give it twenty seconds to close, then say so.
                for (var i = 0; i < 100 && PlLocator.IsRunning(); i++) await System.Threading.Tasks.Task.Delay(200);
                if (PlLocator.IsRunning())
                    return (false, $"Playnite didn't close. Close it, then start it again.");
                // Half a second more passes after the old process is gone, before the new one
                // starts.
                await System.Threading.Tasks.Task.Delay(500);
            }
            // Started without the shell and from its own folder, like the shutdown call.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            Process.Start(psi)?.Dispose();
            log($"playnite: {(running ? "restarted" : "started")} Playnite");
            return (true, "");
        }
        catch (Exception ex) { log($"playnite: starting Playnite failed: {ex.Message}"); return (false, "Couldn't start Playnite."); }
    }

    /// <summary>
    /// Kind is set to Utc without converting, so a local value would be read as if it were UTC; one
    /// second after the Unix epoch gives 1000.
    /// </summary>
    private static long Ms(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    private static void Bump(Dictionary<string, Dictionary<string, int>> counts, string list, string? name)
    {
        // Null or empty names are not counted. A new name starts from 0, so its first occurrence
        // gives 1. The list key must be one of the four set up in Build, or the lookup throws.
        if (string.IsNullOrEmpty(name)) return;
        var d = counts[list];
        d[name] = d.GetValueOrDefault(name) + 1;
    }
}
