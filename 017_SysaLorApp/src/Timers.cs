using System.Text.Json;
using System.Text.Json.Nodes;

namespace SysaLor.App;

/// <summary>
/// Timers are clock alarms keyed by id and kept in timers.json. When two copies of the same
/// timer meet, the one with the later "at" wins, and every accepted change is announced to
/// all devices.
/// </summary>
public sealed class Timers
{
    private static readonly string FilePath = Path.Combine(Log.DataDir, "timers.json");
    private const int MaxEntries = 200;
    private const int MaxBytes = 16384;

    private readonly Dictionary<string, JsonObject> _all = new();
    private readonly object _lock = new();
    private Timer? _save;

    public event Action<JsonObject>? Send;

    public Timers()
    {
        try
        {
            if (File.Exists(FilePath) && JsonNode.Parse(File.ReadAllText(FilePath)) is JsonObject j)
                foreach (var (k, v) in j)
                    if (v is JsonObject o) _all[k] = o;
        }
        catch (Exception e) { Log.Write($"timers: could not read timers.json — {e.Message}"); }
    }

    private static bool ValidId(string id) => id.Length is > 0 and <= 100;
    private static double At(JsonObject? t)
    {
        // A missing or non-numeric "at" counts as 0, so such a timer loses every comparison and is
        // evicted first.
        try { return t?["at"]?.GetValue<double>() ?? 0; } catch { return 0; }
    }

    /// <summary>The timer parked under the id (or null), wrapped as { timer }.</summary>
    public JsonObject Get(string id)
    {
        lock (_lock)
            return new JsonObject { ["timer"] = ValidId(id) && _all.TryGetValue(id, out var t) ? t.DeepClone() : null };
    }

    /// <summary>Store a timer under its id unless a later one is already parked, and say so to every device.</summary>
    public (bool ok, string reason, JsonObject response) Set(string id, JsonNode? node)
    {
        if (!ValidId(id)) return (false, "No timer id.", null!);
        if (node is not JsonObject t) return (false, "No timer state.", null!);
        if (t.ToJsonString().Length > MaxBytes) return (false, "Timer state too large.", null!);

        JsonObject stored;
        lock (_lock)
        {
            // An equal "at" lets the incoming copy replace the stored one. An older copy is
            // refused yet still reports ok, returning the stored winner instead.
            if (_all.TryGetValue(id, out var cur) && At(cur) > At(t))
                return (true, "", new JsonObject { ["timer"] = cur.DeepClone() });
            stored = (JsonObject)t.DeepClone();
            _all[id] = stored;
            // Drops the entries with the lowest "at", which may include the one just stored.
            // ToList is needed because entries are removed while enumerating.
            if (_all.Count > MaxEntries)
                foreach (var k in _all.OrderBy(kv => At(kv.Value)).Take(_all.Count - MaxEntries).Select(kv => kv.Key).ToList())
                    _all.Remove(k);
            _save ??= new Timer(_ => Save(), null, Timeout.Infinite, Timeout.Infinite);
            // Each change pushes the save back to one second after the latest change, so bursts
            // are written once.
            _save.Change(1000, Timeout.Infinite);
        }
        // Raised outside the lock, so handlers never run while holding it.
        Send?.Invoke(new JsonObject { ["type"] = "TIMER", ["id"] = id, ["timer"] = stored.DeepClone() });
        return (true, "", new JsonObject { ["timer"] = stored.DeepClone() });
    }

    /// <summary>Writes a save still waiting on its one-second delay, so a stop does not lose it.</summary>
    public void Flush()
    {
        Timer? pending;
        lock (_lock) { pending = _save; _save = null; }
        if (pending is null) return;
        pending.Dispose();
        Save();
    }

    private void Save()
    {
        string json;
        lock (_lock)
        {
            var o = new JsonObject();
            foreach (var (k, v) in _all) o[k] = v.DeepClone();
            json = o.ToJsonString();
        }
        try
        {
            Directory.CreateDirectory(Log.DataDir);
            var tmp = FilePath + ".tmp";
            // Writing to a temporary file and then moving it means an interrupted save never
            // leaves a partial timers.json.
            File.WriteAllText(tmp, json);
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception e) { Log.Write($"timers: could not save — {e.Message}"); }
    }
}
