using System.Text.Json.Nodes;

namespace SysaLor.App;

/// <summary>
/// The app's settings as ProfileAutomation reads them: automation{enabled,fallback} and profiles[].
/// The island keeps no profiles, so the snapshot is empty and automation stays off.
/// </summary>
internal static class Settings
{
    public static JsonObject Snapshot() => new();
}
