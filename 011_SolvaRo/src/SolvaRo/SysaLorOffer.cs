using System.Diagnostics;
using System.Text.Json.Nodes;
using SolvaRo.Core;

namespace SolvaRo;

/// <summary>The hub's offer of the SysaLor (Spacedash) app, shown until dismissed.</summary>
public sealed class SysaLorOffer
{
    private static readonly string[] Names = ["SysaLor", "Spacedash"];

    public JsonNode ToJson()
    {
        var running = Running() is not null;
        return new JsonObject
        {
            ["dismissed"] = Settings.Current.SysaLorDismissed,
            ["installed"] = running,
            ["running"] = running,
        };
    }

    /// <summary>Hands the user to the app's page, where it is got.</summary>
    public Task InstallAsync()
    {
        Ui.Bridge.OpenUrl("https://getspacedash.com");
        return Task.CompletedTask;
    }

    /// <summary>True when the app is already open; false leaves the user to open it.</summary>
    public bool Open() => Running() is not null;

    public void Dismiss() => Settings.Update(s => s.SysaLorDismissed = true);

    private static Process? Running()
    {
        foreach (var n in Names)
            try { if (Process.GetProcessesByName(n).FirstOrDefault() is { } p) return p; }
            catch { }
        return null;
    }
}
