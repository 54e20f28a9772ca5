using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolvaRo.Core;

/// <summary>
/// One browser window's bounds, so the next window opens where the user last put it.
/// </summary>
public sealed class WindowBounds
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Maximized { get; set; }
}

/// <summary>
/// Everything persisted for the Hub. Defaults here apply both to a new file and to any property
/// absent from an older file.
/// </summary>
public sealed class HubSettings
{
    /// <summary>
    /// Whether the Hub starts when the user logs in (default on). identification.md.
    /// </summary>
    public bool Autostart { get; set; } = true;
    /// <summary>
    /// On logon, hide to the tray instead of showing the window. identification.md.
    /// </summary>
    public bool StartMinimized { get; set; } = true;

    /// <summary>
    /// Download and apply Hub updates automatically. Default ON. identification.md.
    /// </summary>
    public bool AutoUpdate { get; set; } = true;

    /// <summary>
    /// Installed modules and their current values, keyed by module id.
    /// </summary>
    public Dictionary<string, ModuleSettings> Modules { get; set; } = [];

    public List<Notice> Notices { get; set; } = [];
    /// <summary>
    /// "source:key" ids the user marked "don't show this anymore".
    /// </summary>
    public List<string> NoticesGone { get; set; } = [];

    /// <summary>
    /// Files from uninstalled modules the OS wouldn't let us delete (still locked).
    /// </summary>
    public List<string> PendingDeletes { get; set; } = [];

    /// <summary>
    /// Widgets the user confirmed as expected. identification.md.
    /// </summary>
    public List<ApprovedWidget> Approvals { get; set; } = [];
    /// <summary>
    /// Widgets the user decided NOT to trust. identification.md.
    /// </summary>
    public List<DeniedWidget> Denied { get; set; } = [];

    /// <summary>
    /// Whether the hub shows module news at all. Default ON. identification.md.
    /// </summary>
    public bool NewsEnabled { get; set; } = true;

    /// <summary>
    /// Ids of news items the user has already seen. identification.md.
    /// </summary>
    public List<string> NewsSeen { get; set; } = [];

    public WindowBounds? Window { get; set; }

    public bool SysaLorDismissed { get; set; }

    public string? InstallId { get; set; }
}

/// <summary>
/// One module's saved state and output values.
/// </summary>
public sealed class ModuleSettings
{
    public bool Installed { get; set; }

    public bool Enabled { get; set; }

    /// <summary>
    /// The user declined this module. forced-modules.md.
    /// </summary>
    public bool Declined { get; set; }

    /// <summary>
    /// When the user installed it. Null on modules that predate this field.
    /// </summary>
    public System.DateTime? AddedAt { get; set; }

    /// <summary>
    /// Keyword -&gt; value string. common.md.
    /// </summary>
    public Dictionary<string, string> Values { get; set; } = [];
}

public sealed class Notice
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public DateTime At { get; set; } = DateTime.Now;
    /// <summary>
    /// "info" (blue) or "error" (red). identification.md.
    /// </summary>
    public string Kind { get; set; } = "info";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? LinkLabel { get; set; }
    public string? LinkUrl { get; set; }
    /// <summary>
    /// Links the body points at. Empty on a plain body. identification.md.
    /// </summary>
    public List<string> Items { get; set; } = [];
    /// <summary>
    /// Whether the user has read the notice.
    /// </summary>
    public bool Read { get; set; }
    /// <summary>
    /// The module id that raised it, so a source's dismissal can delete its notice.
    /// </summary>
    public string? Source { get; set; }
    /// <summary>
    /// A source's notice key, so a re-gauge can find it and "don't show this
    /// anymore" can remember it. admin-module.md.
    /// </summary>
    public string? Key { get; set; }
    /// <summary>
    /// What clicking the notice does: "notification-center" or "activity-log". Null
    /// is today's behaviour (open the toast's own link). identification.md.
    /// </summary>
    public string? Open { get; set; }
    /// <summary>
    /// "system" (every user gets it) or "me" (this user only). admin-module.md.
    /// </summary>
    public string? Audience { get; set; }
}

public static class Settings
{
    private static readonly object Gate = new();
    /// <summary>
    /// Load, Save and StoredAutostart share these options. Renaming a property means existing files
    /// no longer match it, and that value reads back as its default.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Load replaces this object wholesale, so a reference taken earlier keeps pointing at the old
    /// state.
    /// </summary>
    public static HubSettings Current { get; private set; } = new();

    public static void Load()
    {
        lock (Gate)
        {
            try
            {
                // A file holding the JSON literal null deserializes to null and is replaced with
                // defaults.
                if (File.Exists(Paths.SettingsFile))
                    Current = JsonSerializer.Deserialize<HubSettings>(File.ReadAllText(Paths.SettingsFile), Json) ?? new();
            }
            catch (Exception ex)
            {
                Log.Write($"settings: unreadable, starting fresh ({ex.Message})");
                // Keep a copy of the unreadable file.
                try { File.Copy(Paths.SettingsFile, Paths.SettingsFile + ".bad", true); } catch { }
                Current = new();
            }
        }
    }

    public static void Update(Action<HubSettings> change)
    {
        lock (Gate)
        {
            // The change runs under the lock, and the lock is re-entrant, so Save inside it works.
            // If the change throws, Save is skipped, and anything it already modified stays in
            // memory unsaved.
            change(Current);
            Save();
        }
    }

    public static ModuleSettings Module(string id)
    {
        lock (Gate)
        {
            // A new entry exists only in memory until something calls Save. The returned object is
            // the live entry, not a copy.
            if (!Current.Modules.TryGetValue(id, out var s))
                Current.Modules[id] = s = new();
            return s;
        }
    }

    public static void Save()
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Paths.DataDir);
                var tmp = Paths.SettingsFile + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(Current, Json));
                // Writing a temp file and then moving it over the original means an interrupted
                // write leaves the previous file whole instead of truncated.
                File.Move(tmp, Paths.SettingsFile, true);
            }
            catch (Exception ex)
            {
                // A failed save is only logged. Current still holds the changes, so a later Save
                // can write them.
                Log.Write($"settings: save failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Reads the autostart flag straight from disk WITHOUT going through Load()/Current.
    /// Self-contained -- takes no locks, touches no shared state.
    /// </summary>
    public static bool StoredAutostart()
    {
        try
        {
            // A missing or unreadable file reads as true, which matches the Autostart default.
            if (!File.Exists(Paths.SettingsFile)) return true;
            return JsonSerializer.Deserialize<HubSettings>(File.ReadAllText(Paths.SettingsFile), Json)?.Autostart ?? true;
        }
        catch { return true; }
    }
}
