using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolvaRo.Modules.WallpaperEngine;

/// <summary>
/// Every wallpaper on the machine, enumerated from the player's own project folders.
///
/// The folders come from the install, each with the name of its source. Every subfolder with a
/// readable project.json is one wallpaper; its id is the source and the folder name.
/// </summary>
internal sealed class WeLibrary
{
    public static readonly WeLibrary Empty = new([]);

    /// <summary>project.json in the wild is JSON with C-style comments and the odd trailing comma.</summary>
    internal static readonly JsonDocumentOptions Loose = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    private readonly Dictionary<string, WeItem> _byId;
    private readonly Dictionary<string, WeItem> _byDir;

    private WeLibrary(List<WeItem> items)
    {
        Items = items;
        _byId = new Dictionary<string, WeItem>(StringComparer.Ordinal);
        _byDir = new Dictionary<string, WeItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            // On a duplicate id or folder the first item is kept; folders match case-insensitively
            // after full-path normalisation.
            _byId.TryAdd(item.Id, item);
            _byDir.TryAdd(Normal(item.Dir), item);
        }
        Rev = DateTime.UtcNow.Ticks.ToString("x");
    }

    public IReadOnlyList<WeItem> Items { get; }
    /// <summary>Opaque identity of this scan. A new scan is a new rev; nothing else changes it.</summary>
    public string Rev { get; }

    public WeItem? Find(string? id) => id is not null && _byId.TryGetValue(id, out var i) ? i : null;

    /// <summary>The item whose folder holds the given file.</summary>
    public WeItem? FromFile(string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;
        try
        {
            // Forward slashes are turned into backslashes first (both into '/' off Windows); a path
            // that cannot be parsed finds no item.
            var dir = Path.GetDirectoryName(file.Replace('/', '\\').Replace('\\', Path.DirectorySeparatorChar));
            return dir is not null && _byDir.TryGetValue(Normal(dir), out var i) ? i : null;
        }
        catch
        {
            return null;
        }
    }

    public static WeLibrary Scan(WeInstall we, Action<string> log, CancellationToken ct)
    {
        var items = new List<WeItem>();
        var seen = new HashSet<string>(StringComparer.Ordinal);            // one per id
        foreach (var (source, root) in we.ProjectRoots())
        {
            if (!Directory.Exists(root)) continue;
            string[] dirs;
            try { dirs = Directory.GetDirectories(root); }
            catch (Exception ex) { log("scan " + root + ": " + ex.Message); continue; }

            foreach (var dir in dirs)
            {
                ct.ThrowIfCancellationRequested();
                var id = source + ":" + Path.GetFileName(dir);
                // An id is marked seen only after its folder reads, so an unreadable folder does
                // not block a later one with the same id.
                if (seen.Contains(id)) continue;
                var item = Read(dir, id, source);
                if (item is null) continue;
                seen.Add(id);
                items.Add(item);
            }
        }
        return new WeLibrary(items);
    }

    private static WeItem? Read(string dir, string id, string source)
    {
        var pj = Path.Combine(dir, "project.json");
        try
        {
            var fi = new FileInfo(pj);
            if (!fi.Exists || fi.Length > 4 * 1024 * 1024) return null;     // a project file that large is not one

            var bytes = File.ReadAllBytes(pj);
            ReadOnlySpan<byte> s = bytes;
            // The parser gets raw bytes, so a leading UTF-8 byte order mark is cut off first.
            if (s.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) s = s[3..];
            if (JsonNode.Parse(s, documentOptions: Loose) is not JsonObject o) return null;

            var preview = Inside(dir, Str(o["preview"]));
            var stamp = "";
            if (preview is not null)
            {
                var pfi = new FileInfo(preview);
                // The stamp changes when the preview's write time or size changes; it stays empty
                // when there is no preview.
                stamp = (pfi.LastWriteTimeUtc.Ticks ^ pfi.Length).ToString("x");
            }

            var title = (Str(o["title"]) ?? "").Trim();
            return new WeItem
            {
                Id = id,
                Title = title.Length > 0 ? title : Path.GetFileName(dir),
                Type = (Str(o["type"]) ?? "").Trim().ToLowerInvariant(),
                Source = source,
                Tags = Tags(o["tags"]),
                Rating = Str(o["contentrating"]) ?? "",
                Dir = dir,
                ProjectFile = pj,
                Preview = preview,
                EntryFile = Str(o["file"]) ?? "",
                Added = new DateTimeOffset(Directory.GetCreationTimeUtc(dir)).ToUnixTimeSeconds(),
                Stamp = stamp,
            };
        }
        catch
        {
            return null;        // an unreadable folder is not a wallpaper
        }
    }

    /// <summary>A path relative to the folder: it must exist and is never allowed to leave the folder.</summary>
    internal static string? Inside(string dir, string? rel)
    {
        // Any "..", even inside a name like "a..b.jpg", is rejected, as are rooted paths; a blank
        // path also gives null.
        if (string.IsNullOrWhiteSpace(rel) || rel.Contains("..") || Path.IsPathRooted(rel)) return null;
        try
        {
            // The trailing separator keeps a sibling from matching as a prefix: base "C:\w\12\"
            // does not match "C:\w\123\a.jpg".
            var baseDir = Path.GetFullPath(dir).TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(baseDir, rel.Replace('/', '\\').Replace('\\', Path.DirectorySeparatorChar)));
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) && File.Exists(full) ? full : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>"tags" is an array of strings, occasionally a single comma separated string.</summary>
    private static string[] Tags(JsonNode? n)
    {
        if (n is JsonArray a)
            return a.Select(Str).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!.Trim()).Take(12).ToArray();
        var s = Str(n);
        return s is null ? [] : s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(12).ToArray();
    }

    /// <summary>
    /// Only string values count; numbers, booleans, arrays and objects give null.
    /// </summary>
    internal static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static string Normal(string dir)
    {
        try { return Path.GetFullPath(dir).TrimEnd('\\', Path.DirectorySeparatorChar); }
        catch { return dir.TrimEnd('\\', Path.DirectorySeparatorChar); }
    }
}

/// <summary>
/// A JPEG of a scene wallpaper, rendered rather than recorded.
///
/// The renderer in WeScene does the composite. The result is cached under a key made of the
/// properties and the scene files' sizes and times. A scene that fails to render keeps its project
/// preview, and the failure is remembered so it is never retried.
/// </summary>
internal sealed class Stills
{
    private readonly string _dir;
    private readonly WeConfig _config;
    private readonly Action<string> _log;
    private readonly SemaphoreSlim _one = new(1, 1);          // one render at a time

    public Stills(string dataDir, WeConfig config, Action<string> log)
    {
        _dir = Path.Combine(dataDir, "stills");
        _config = config;
        _log = log;
    }

    public async Task<string?> GetAsync(WeInstall we, WeItem item)
    {
        if (item.Type != "scene") return item.Preview;
        var scene = item.EntryFile.Length > 0 ? item.EntryFile : "scene.json";
        if (scene.Contains("..")) return item.Preview;

        var props = _config.Properties(we, item);
        // The renderer's version leads every key, so changing it gives all stills new keys.
        var seed = "v" + WeScene.Version + "|" + props.ToJsonString();
        foreach (var f in new[] { "scene.pkg", scene })
        {
            var fi = new FileInfo(Path.Combine(item.Dir, f));
            if (fi.Exists) seed += $"|{f}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
        }
        // The key is the first 12 hex characters (48 bits) of a SHA-256 of the seed, so any change
        // to the properties, scene.pkg or the scene file gives a new file name.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(seed)))[..12].ToLowerInvariant();
        // ':' cannot appear in a file name, so "source:folder" becomes "source_folder".
        var name = item.Id.Replace(':', '_');
        var jpg = Path.Combine(_dir, name + "-" + key + ".jpg");
        var none = Path.ChangeExtension(jpg, ".none");                                    // rendering failed, do not retry
        // This check runs without the semaphore, so cached results never wait behind a render.
        if (File.Exists(jpg)) return jpg;
        if (File.Exists(none)) return item.Preview;

        await _one.WaitAsync();
        try
        {
            // Checked again because another caller may have finished this item while this one
            // waited.
            if (File.Exists(jpg)) return jpg;                                              // the one that held this slot rendered it
            if (File.Exists(none)) return item.Preview;
            return await Task.Run(() => Render(we, item, scene, props, jpg, none, name));
        }
        finally
        {
            _one.Release();
        }
    }

    private string? Render(WeInstall we, WeItem item, string scene, JsonObject props, string jpg, string none, string name)
    {
        Directory.CreateDirectory(_dir);
        // Stills and .none markers under every older key for this item are removed before the new
        // render.
        foreach (var old in Directory.EnumerateFiles(_dir, name + "-*"))
            try { File.Delete(old); } catch { }

        // With no preview, or one that cannot be loaded, both stay 0.
        var target = 0; double threshold = 0;
        if (item.Preview is not null)
        {
            try
            {
                using var img = Image.FromFile(item.Preview);
                target = img.Width;
                // The threshold is 35% of the preview's contrast.
                threshold = WeScene.Contrast(img) * 0.35;
            }
            catch { }
        }

        var sw = Stopwatch.StartNew();
        bool ok;
        try { ok = WeScene.Render(item.Dir, scene, we.AssetsDir, props, target, threshold, jpg); }
        // A missing scene file or a truncated texture fails the same way every time, so it is
        // remembered below like any other failed render.
        catch (IOException ex) when (ex is not (FileNotFoundException or EndOfStreamException))
        {
            _log("still of " + item.Id + ": " + ex.Message);
            // No .none marker is written here, so the next request tries again.
            return item.Preview;                    // an I/O failure is not remembered as a failed render
        }
        catch (Exception ex)
        {
            _log($"still of {item.Id}: {ex.GetType().Name}: {ex.Message}");
            ok = false;
        }
        if (!ok)
        {
            // If the marker cannot be written, the render is tried again next time.
            try { File.WriteAllText(none, ""); } catch { }
            return item.Preview;
        }
        _log($"still of {item.Id} in {sw.ElapsedMilliseconds} ms");
        return jpg;
    }
}
