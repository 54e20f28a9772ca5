using SolvaRo.Core;
using SolvaRo.Modules;

namespace SolvaRo;

/// <summary>
/// Newer module packages under <c>[data]/packages/&lt;id&gt;/&lt;version&gt;/</c>. No module feed is named
/// anywhere, so a check only looks at the packages already on disk.
/// </summary>
public sealed class ModuleUpdates(ModuleHost host)
{
    public Task CheckAsync()
    {
        try { host.RaiseChanged(); }
        catch (Exception ex) { Log.Write($"module updates: {ex.Message}"); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Switches the module to its best package, then drops the packages no longer needed. False when
    /// the package could not be switched to.
    /// </summary>
    public async Task<bool> ApplyAsync(string id)
    {
        var ok = await host.ReloadAsync(id);
        if (host.Find(id) is { } m) Packages.Prune(id, ModuleHost.VersionOf(m));
        return ok;
    }
}
