/*
 * Keeps the favourites list, the hidden game keys and named categories of game keys in memory,
 * loading them once from prefs.json in the data folder when constructed. Apply checks and performs
 * one named change under a lock, caps every list at MaxKeys, then rewrites the whole file. A
 * change that fails its checks returns a message and leaves both memory and file as they were.
 * ToJson builds the same shape that Load reads, and Save writes it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalmeDor.Games;

/// <summary>
/// The window's own choices -- favourites, the order they are shown in, hidden games and
/// categories.  Stored on the machine running the plugin.
/// </summary>
internal sealed class Prefs
{
    /// <summary>
    /// Cap applied by Trim to the favourites, the hidden keys and each category's keys.
    /// </summary>
    private const int MaxKeys = 5000;
    private const int MaxCategories = 40;
    private const int MaxName = 40;

    /// <summary>
    /// Keys is a mutable list, and the with-copy made on rename shares the same list, so a
    /// category's keys survive a rename.
    /// </summary>
    public sealed record Category(string Id, string Name, List<string> Keys);

    private readonly string _file;
    private readonly Action<string> _log;
    /// <summary>
    /// Guards all three collections. Save calls ToJson while Apply already holds this lock, which
    /// works because a C# lock can be re-entered by the same thread.
    /// </summary>
    private readonly object _gate = new();
    private List<string> _favorites = new();
    private HashSet<string> _hidden = new(StringComparer.OrdinalIgnoreCase);
    private List<Category> _categories = new();

    public Prefs(string dataDir, Action<string> log)
    {
        _file = Path.Combine(dataDir, "prefs.json");
        _log = log;
        Load();
    }

    public JsonObject ToJson()
    {
        lock (_gate)
        {
            var cats = new JsonArray();
            foreach (var c in _categories)
                cats.Add(new JsonObject
                {
                    ["id"] = c.Id, ["name"] = c.Name,
                    ["keys"] = new JsonArray(c.Keys.Select(k => (JsonNode)k).ToArray()),
                });

            // Hidden keys are sorted, so the output order does not depend on how the hash set
            // enumerates.
            return new JsonObject
            {
                ["favorites"] = new JsonArray(_favorites.Select(k => (JsonNode)k).ToArray()),
                ["hidden"] = new JsonArray(_hidden.Order().Select(k => (JsonNode)k).ToArray()),
                ["categories"] = cats,
            };
        }
    }

    /// <summary>
    /// Apply one change.  Returns an error message, or null when applied (and, for
    /// category.create, the id of the new category in created).
    /// </summary>
    public string? Apply(string op, string? key, bool on, string? cat, string? name,
                         IReadOnlyList<string> keys, out string? created)
    {
        created = null;
        lock (_gate)
        {
            switch (op)
            {
                case "favorite":
                    if (!ValidKey(key)) return "Unknown game.";
                    // Removing first, ignoring case, means favouriting a game that is already a
                    // favourite moves it to the front rather than duplicating it; on=false just
                    // removes it.
                    _favorites.RemoveAll(k => k.Equals(key, StringComparison.OrdinalIgnoreCase));
                    if (on) _favorites.Insert(0, key!);
                    break;

                case "favorites.order":
                    {
                        // Trace: favourites [A,B,C] and keys [C,X,C,A] give [C,A], since X is not
                        // a favourite and the repeated C is dropped. B, absent from keys, is then
                        // appended in its old relative order, giving [C,A,B].
                        var set = new HashSet<string>(_favorites, StringComparer.OrdinalIgnoreCase);
                        var ordered = keys.Where(set.Contains)
                                          .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        ordered.AddRange(_favorites.Where(k => !ordered.Contains(k, StringComparer.OrdinalIgnoreCase)));
                        _favorites = ordered;
                    }
                    break;

                case "hide":
                    if (!ValidKey(key)) return "Unknown game.";
                    if (on) _hidden.Add(key!); else _hidden.Remove(key!);
                    break;

                case "category.create":
                    name = Clean(name);
                    if (name.Length == 0) return "Give the category a name.";
                    // The name is checked first, then the count, then for a duplicate name
                    // ignoring case.
                    if (_categories.Count >= MaxCategories) return "That's the most categories there can be.";
                    if (_categories.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                        return "There's already a category with that name.";
                    // The id is the first 8 hex digits of a new GUID. A key that fails ValidKey
                    // does not fail the call; the category is simply created empty.
                    created = Guid.NewGuid().ToString("N")[..8];
                    _categories.Add(new Category(created, name, ValidKey(key) ? new List<string> { key! } : new()));
                    break;

                case "category.rename":
                    {
                        var c = Cat(cat);
                        name = Clean(name);
                        if (c is null) return "That category is gone.";
                        if (name.Length == 0) return "Give the category a name.";
                        // Replaced at the same index, so the order of categories is kept.
                        _categories[_categories.IndexOf(c)] = c with { Name = name };
                    }
                    break;

                case "category.delete":
                    {
                        var c = Cat(cat);
                        if (c is null) return "That category is gone.";
                        _categories.Remove(c);
                    }
                    break;

                case "category.add":
                case "category.remove":
                    {
                        var c = Cat(cat);
                        if (c is null) return "That category is gone.";
                        if (!ValidKey(key)) return "Unknown game.";
                        // As with favourites, removing first makes add move an existing key to the
                        // end instead of repeating it. Removing a key that is not there still
                        // succeeds and saves.
                        c.Keys.RemoveAll(k => k.Equals(key, StringComparison.OrdinalIgnoreCase));
                        if (op == "category.add") c.Keys.Add(key!);
                    }
                    break;

                default:
                    return "Unknown change.";
            }

            // Reached only on success. Each error return above exits before anything is changed,
            // so nothing is saved.
            Trim();
            Save();
            return null;
        }
    }

    private Category? Cat(string? id) => _categories.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// For example "a:b" is only 3 characters and is rejected, while "x:ab" passes.
    /// </summary>
    private static bool ValidKey(string? key) =>
        key is { Length: > 3 and <= 200 } && key.Contains(':');

    /// <summary>
    /// Control characters are removed and the result is trimmed. Over 40 characters it is cut to 40
    /// and trimmed again, so a 45-character name whose 40th character is a space ends up 39
    /// characters long.
    /// </summary>
    private static string Clean(string? name) =>
        new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim() is { Length: > MaxName } s
            ? s[..MaxName].Trim() : (new string((name ?? "").Where(c => !char.IsControl(c)).ToArray())).Trim();

    private void Trim()
    {
        if (_favorites.Count > MaxKeys) _favorites = _favorites.Take(MaxKeys).ToList();
        // Take on a hash set keeps whichever MaxKeys entries its enumeration yields first.
        if (_hidden.Count > MaxKeys) _hidden = _hidden.Take(MaxKeys).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var c in _categories)
            if (c.Keys.Count > MaxKeys) c.Keys.RemoveRange(MaxKeys, c.Keys.Count - MaxKeys);
    }

    private void Load()
    {
        var text = Util.ReadText(_file);
        // With no text, all collections stay empty.
        if (text == null) return;
        try
        {
            // Entries are filtered through ValidKey and de-duplicated ignoring case, and
            // categories lacking an id or a cleaned name are skipped. A value of the wrong type
            // throws and is logged; fields assigned before that point keep what was loaded.
            var j = JsonNode.Parse(text) as JsonObject;
            if (j?["favorites"] is JsonArray fav)
                _favorites = fav.Select(n => n?.GetValue<string>() ?? "").Where(ValidKey)
                                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (j?["hidden"] is JsonArray hid)
                _hidden = hid.Select(n => n?.GetValue<string>() ?? "").Where(ValidKey)
                             .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (j?["categories"] is JsonArray cats)
                foreach (var n in cats.OfType<JsonObject>())
                {
                    var id = n["id"]?.GetValue<string>() ?? "";
                    var name = Clean(n["name"]?.GetValue<string>());
                    if (id.Length == 0 || name.Length == 0) continue;
                    var keys = (n["keys"] as JsonArray)?.Select(k => k?.GetValue<string>() ?? "")
                               .Where(ValidKey).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new();
                    _categories.Add(new Category(id, name, keys));
                }
            Trim();
        }
        catch (Exception e) { _log("prefs.json: " + e.Message); }
    }

    /// <summary>
    /// Goes through a .tmp file that is then moved over prefs.json. Write errors are only logged,
    /// so Apply still returns null.
    /// </summary>
    private void Save() =>
        Store.WriteAtomic(_file, ToJson().ToJsonString(new JsonSerializerOptions { WriteIndented = true }), _log);
}
