using System.Text.Json;

namespace SolvaRo.Modules.WallpaperEngine;

/// <summary>Ids the user has starred, remembered between sessions. A small
/// JSON sidecar — the library itself never learns the list.</summary>
internal sealed class Favorites
{
    private readonly string _file;
    private readonly object _gate = new();
    private readonly HashSet<string> _ids = new(StringComparer.Ordinal);

    public Favorites(string dataDir, Action<string> log)
    {
        _file = Path.Combine(dataDir, "favorites.json");
        // Empty ids are dropped on load. An unreadable file is logged, and the set starts empty
        // instead of failing construction.
        try { if (File.Exists(_file)) foreach (var id in JsonSerializer.Deserialize<string[]>(File.ReadAllText(_file)) ?? []) if (!string.IsNullOrEmpty(id)) _ids.Add(id); }
        catch (Exception ex) { log($"favorites: {ex.Message}"); }
    }

    public string[] All() { lock (_gate) return [.. _ids.Order(StringComparer.Ordinal)]; }

    /// <summary>Star or unstar. Returns whether anything changed.</summary>
    public bool Set(string id, bool on)
    {
        lock (_gate)
        {
            // Adding a present id or removing an absent one changes nothing and skips the write.
            if (!(on ? _ids.Add(id) : _ids.Remove(id))) return false;
            // Writing a temp file and moving it over the old one leaves the previous list whole if
            // the write fails. The lock keeps two writers off the same temp name.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_ids.Order(StringComparer.Ordinal).ToArray()));
            File.Move(tmp, _file, overwrite: true);
            return true;
        }
    }
}
