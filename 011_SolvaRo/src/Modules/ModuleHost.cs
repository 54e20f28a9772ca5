using System.Reflection;
using SolvaRo.Core;
using SolvaRo.Modules.Helpers;
using SolvaRo.Modules;

namespace SolvaRo.Modules;

/// <summary>
/// Owns every module: starts enabled ones, reacts to toggles, and gives the UI
/// a single place to read status. Nothing outside this class holds a module beyond UI rendering.
/// </summary>
public sealed class ModuleHost
{
    private sealed class Entry
    {
        /// <summary>It can be reloaded, so it is mutable.</summary>
        public required IHubModule Module { get; set; }
        public required ModuleContext Context { get; init; }
        /// <summary>Commands on one module never run at the same time.</summary>
        public SemaphoreSlim Lock { get; } = new(1, 1);
        public string? LastError { get; set; }
    }

    private readonly List<Entry> _entries = [];

    public IReadOnlyList<SolvaRo.Modules.Helpers.LegacyFinding> Legacy { get; private set; } = [];

    /// <summary>An old helper found under a name that means something today, like the retired Browser helper.</summary>
    public SolvaRo.Modules.Helpers.LegacyFinding? Retired { get; private set; }

    public ModuleHost(IEnumerable<IHubModule> modules, Action<string, string> notify)
    {
        foreach (var m in modules)
        {
            // The context is created once per id, and Entry keeps it init-only. A reloaded module
            // therefore receives the same context as the one it replaced.
            var entry = new Entry { Module = m, Context = new ModuleContext(m.Info.Id, notify) };
            m.StatusChanged += RaiseChanged;
            _entries.Add(entry);
        }
    }

    /// <summary>Something changed on some module. Subscribe from the UI thread.</summary>
    public event Action? Changed;

    public IEnumerable<IHubModule> All => _entries.Select(e => e.Module);

    public IHubModule? Find(string id) =>
        _entries.FirstOrDefault(e => e.Module.Info.Id.Equals(id, StringComparison.OrdinalIgnoreCase))?.Module;

    public string? LastError(string id) => EntryOf(id)?.LastError;

    private Entry? EntryOf(string id) =>
        _entries.FirstOrDefault(e => e.Module.Info.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    // One busy burst (an import starting a folder watch, a reload, a toggle) used to
    // fire this a dozen times in the same millisecond, and each one rebuilt the sidebar.
    // Now a burst is one rebuild, a lone event still lands within the window, and a rebuild
    // already coming is never cancelled by the next event.
    private readonly object _changeGate = new();
    private System.Threading.Timer? _changeTimer;

    public void RaiseChanged()
    {
        // Only the first event of a burst creates the one-shot timer, and later events find it
        // already set and do nothing. So a burst becomes one Changed call 150 ms after its first
        // event.
        lock (_changeGate) _changeTimer ??= new System.Threading.Timer(_ =>
        {
            // The timer clears itself under the gate before invoking. An event raised during or
            // after the handler then schedules a fresh rebuild instead of being lost.
            lock (_changeGate) { _changeTimer?.Dispose(); _changeTimer = null; }
            // This runs on a thread-pool timer thread, so handlers must marshal to the UI
            // themselves. An uncaught exception here would end the process.
            try { Changed?.Invoke(); }
            catch (Exception ex) { Log.Write("host: " + ex.Message); }
        }, null, 150, Timeout.Infinite);
    }

    public async Task StartupAsync(bool replaceOldHelpers)
    {
        LegacyHelpers.DeletePending();

        // First upgrade whatever is installed: a package may bring new data the module asks for.
        foreach (var e in _entries.Where(e => Settings.Module(e.Module.Info.Id).Installed))
            await Run(e, () => e.Module.InstallAsync(e.Context), "update");

        // Runs after the updates and before the takeover, which reads Legacy.
        Rescan();

        // The old helpers go before anything of ours starts. Doing it last left a startup task still
        // pointing at the folder being removed, so the next boot ran a missing path.
        if (replaceOldHelpers)
        {
            // Helpers whose module the user removed are marked Declined and are not taken over
            // again.
            var wanted = Legacy.Where(f => !Settings.Module(f.ModuleId).Declined).Select(f => f.ModuleId).ToList();
            if (wanted.Count > 0) await ReplaceOldHelpersAsync(wanted);
        }

        // ToList fixes the set to start before any start or reload changes settings.
        foreach (var e in _entries.Where(e => Settings.Module(e.Module.Info.Id) is { Installed: true, Enabled: true }).ToList())
        {
            await Run(e, () => e.Module.StartAsync(e.Context), "start");

            // A package that installs fine but won't start is worse than the one it replaced,
            // so a crashing version steps aside and the bundled one takes over again.
            if (e.LastError != null && Plugins.PackageOf(e.Module) is { Downloaded: true } package)
            {
                Packages.MarkBad(package, e.LastError);
                await ReloadAsync(e.Module.Info.Id);
            }
        }
        RaiseChanged();
    }

    /// <summary>The version that is actually loaded, which is what owns the files behind it.</summary>
    public static string VersionOf(IHubModule m) => Plugins.PackageOf(m)?.Version ?? m.Info.Version;

    /// <summary>Modules that have a newer downloaded package than the one loaded, restart to use it.</summary>
    public IReadOnlyList<(string Id, string Version)> PendingUpdates() =>
        _entries.Where(e => Settings.Module(e.Module.Info.Id).Installed)
            .Select(e => (e.Module.Info.Id, Best: Packages.Best(e.Module.Info.Id), Loaded: VersionOf(e.Module)))
            .Where(x => x.Best is { Downloaded: true } && SemVer.Newer(x.Best.Version, x.Loaded))
            .Select(x => (x.Id, x.Best!.Version)).ToList();

    /// <summary>
    /// Switch a module to the version on disk without restarting Hub. A helper's old
    /// executable may be running (importers go through its copy), so its package is already
    /// in place and Hub just stops talking to the old one. A module replaces its assembly:
    /// it is stopped, the old context is unloaded, and a failed install rolls back.
    /// </summary>
    public async Task<bool> ReloadAsync(string id)
    {
        var e = EntryOf(id);
        var best = Packages.Best(id);
        // An unknown id or an id with no package returns false and leaves the running module
        // untouched.
        if (e is null || best is null) return false;

        var ok = false;
        await Locked(e, async () =>
        {
            var settings = Settings.Module(id);

            // Helpers keep their assembly, so reloading one is only a reinstall, and it counts as
            // success even when not installed.
            if (e.Module is ILegacyHelper)
            {
                if (settings.Installed) await e.Module.InstallAsync(e.Context);
                ok = true;
                return;
            }

            if (Plugins.PackageOf(e.Module)?.Dir == best.Dir) { ok = true; return; } // already in use

            var next = Plugins.TryLoad(best, out var error);
            if (next is null)
            {
                // A package that fails to load is marked bad. The current module was never
                // stopped.
                Packages.MarkBad(best, error ?? "it did not load");
                return;
            }

            var running = settings is { Installed: true, Enabled: true };
            var old = e.Module;
            // Stop happens before the swap, so the old instance is never running once the entry
            // points elsewhere.
            if (running) await old.StopAsync();
            Swap(e, next);

            try
            {
                if (settings.Installed) await next.InstallAsync(e.Context);
                if (running) await next.StartAsync(e.Context);
            }
            catch (Exception ex)
            {
                Packages.MarkBad(best, ex.Message);
                // This stop is best-effort. Its failure must not block the rollback.
                try { await next.StopAsync(); } catch { }
                // The entry goes back to the old module before the new one is unloaded, so it
                // never points at unloaded code. The old module restarts only if it had been
                // running.
                Swap(e, old);
                Plugins.Unload(next);
                if (running) await old.StartAsync(e.Context);
                // Run records this as LastError, and ok stays false.
                throw; // shown under Run below, with the version that was restored
            }

            // The old assembly is unloaded only after the new one installed and started.
            Plugins.Unload(old);
            ok = true;
        }, "update");

        if (ok) Log.Write($"[{id}] now runs {VersionOf(e.Module)}");
        return ok;
    }

    private void Swap(Entry e, IHubModule next)
    {
        // The old instance is unsubscribed first, so late status events from it no longer reach
        // the host.
        e.Module.StatusChanged -= RaiseChanged;
        e.Module = next;
        next.StatusChanged += RaiseChanged;
    }

    /// <summary>Scan for old community helpers so the Store can offer to take them over.</summary>
    public void Rescan()
    {
        Legacy = LegacyHelpers.Scan(_entries.Select(e => e.Module).OfType<ILegacyHelper>());
        Retired = LegacyHelpers.ScanRetired();
        RaiseChanged();
    }

    /// <summary>Install modules the user just added from the Store.</summary>
    public async Task AddAsync(IEnumerable<string> ids)
    {
        foreach (var id in ids)
        {
            if (EntryOf(id) is not { } e) continue;
            // Run swallows failures. A failed install skips the settings update and the start, and
            // the loop moves on to the next id.
            await Locked(e, async () =>
            {
                await e.Module.InstallAsync(e.Context);
                Settings.Update(s =>
                {
                    var m = Settings.Module(id);
                    m.Installed = true; m.Enabled = true; m.Declined = false;
                    // A re-added module keeps its first AddedAt.
                    m.AddedAt ??= DateTime.Now;
                });
                await e.Module.StartAsync(e.Context);
            }, "add");
        }
        Rescan();
    }

    /// <summary>The per-module on/off switch.</summary>
    public async Task SetEnabledAsync(string id, bool on)
    {
        if (EntryOf(id) is not { } e || !Settings.Module(id).Installed) return;
        await Locked(e, async () =>
        {
            // Enabled is saved before starting, so a failed start leaves the module on with
            // LastError set.
            Settings.Update(s => Settings.Module(id).Enabled = on);
            if (on) await e.Module.StartAsync(e.Context);
            else await e.Module.StopAsync();
        }, on ? "switch on" : "switch off");
    }

    /// <summary>Restart just one integration without touching the rest.</summary>
    public async Task RestartAsync(string id)
    {
        if (EntryOf(id) is not { } e || !Settings.Module(id).Installed) return;
        await Locked(e, async () =>
        {
            await e.Module.StopAsync();
            // A restart switches the module on even if it was off.
            Settings.Update(_ => Settings.Module(id).Enabled = true);
            await e.Module.StartAsync(e.Context);
        }, "restart");
    }

    /// <summary>Remove a module, undoing whatever its package set up.</summary>
    public async Task RemoveAsync(string id)
    {
        if (EntryOf(id) is not { } e) return;
        await Locked(e, async () =>
        {
            await e.Module.StopAsync();
            await e.Module.UninstallAsync(e.Context);
            Settings.Update(_ =>
            {
                var s = Settings.Module(id);
                // Declined keeps startup from taking this helper over again.
                s.Installed = false; s.Enabled = false; s.Declined = true;
            });
        }, "remove");
        Rescan();
    }

    public async Task RunActionAsync(string id, string action)
    {
        if (EntryOf(id) is not { } e) return;
        await Locked(e, () => e.Module.RunActionAsync(action, e.Context), action);
    }

    /// <summary>
    /// Route a solvaro:// URL to the module that owns its scheme. Some of these
    /// come from the living internet, so this is the allowlist: a module that is not
    /// installed never receives one, and an installed one is switched on first.
    /// </summary>
    public async Task<bool> HandleUrlAsync(string url)
    {
        var colon = url.IndexOf(':');
        // This rejects a URL with no colon or with nothing before it. For "abc:open" the scheme is
        // "abc".
        if (colon <= 0) return false;
        var scheme = url[..colon].ToLowerInvariant();

        // The first module listing the scheme wins.
        var e = _entries.FirstOrDefault(x => x.Module.Schemes.Any(s => s.Equals(scheme, StringComparison.OrdinalIgnoreCase)));
        if (e is null) return false;

        var settings = Settings.Module(e.Module.Info.Id);
        if (!settings.Installed) return false;
        // This must finish before the Locked call below. SemaphoreSlim is not reentrant, so
        // enabling inside the lock would deadlock. A failed start is only recorded, and the URL is
        // still delivered.
        if (!settings.Enabled) await SetEnabledAsync(e.Module.Info.Id, true);

        await Locked(e, () => e.Module.OnUrlAsync(url, e.Context), "url");
        return true;
    }

    /// <summary>
    /// Replace old community helpers with the module, and clean up what they left.
    /// The old helper is stopped and uninstalled and the task that kept it alive is
    /// removed, then the module installs and comes up. Its data is reported exactly
    /// where it now lives: nothing is copied or deleted.
    /// Only modules that have a helper Hub can take over are in <paramref name="ids"/>.
    /// </summary>
    public async Task ReplaceOldHelpersAsync(IEnumerable<string> ids)
    {
        // Taking over the old helper means stopping and removing it, which writes into the user's
        // profile. Inside an MSIX container those writes are redirected, so the check "is anyone
        // else running" sees nobody and the removal floats off with it. The installed copy fixes this.
        if (Container.IsContained)
        {
            Log.Write($"takeover: refused, this copy runs inside a container ({Container.Description})");
            throw new InvalidOperationException(
                "This copy of SolvaRo runs inside another app's container, so Windows redirects its " +
                "changes. Start it from File Explorer to replace old helpers.");
        }

        var items = new List<string>();
        var kept = new List<string>();

        foreach (var id in ids.ToList())
        {
            var finding = Legacy.FirstOrDefault(f => f.ModuleId == id);
            var e = EntryOf(id);
            // Skips ids with no finding, no entry, or a module that is not an ILegacyHelper.
            if (finding is null || e?.Module is not ILegacyHelper helper
                || !e.Module.Info.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) continue;
            if (!helper.PayloadAvailable)
            {
                Log.Write($"takeover: {id}: this build has no payload for it, leaving the old helper alone");
                continue;
            }

            var ok = false;
            await Locked(e, async () =>
            {
                LegacyHelpers.Retire(helper.Spec, finding);   // stop it and remove its task before starting ours
                await e.Module.InstallAsync(e.Context);
                Settings.Update(_ =>
                {
                    var m = Settings.Module(id);
                    m.Installed = true; m.Enabled = true; m.Declined = false;
                    m.AddedAt ??= DateTime.Now;
                });
                await e.Module.StartAsync(e.Context);
                ok = true;
            }, "take over the old helper");
            // A failure in any step leaves ok false and keeps this helper out of the notice.
            if (!ok) continue;

            // Gives "Name 2.1", or just "Name" when the version is unknown.
            items.Add(finding.Name + (finding.Version is { } version ? " " + version : ""));
            kept.AddRange(helper.Spec.KeptData);
            Log.Write($"takeover: {finding.Name} {finding.Version} replaced by the {id} module");
        }

        if (items.Count > 0)
        {
            var icueRunning = System.Diagnostics.Process.GetProcessesByName("iCUE").Length > 0;
            // Put keeps the newest notice first and the list within its cap.
            Settings.Update(s => Notices.Put(s, new Notice
            {
                Kind = "replaced",
                Title = items.Count == 1 ? "Replaced and uninstalled an old helper"
                                         : $"Replaced and uninstalled {items.Count} old helpers",
                Body = "The old versions are gone from your installed apps and from startup. SolvaRo runs " +
                       "them now, so your widgets keep working without re-importing anything." +
                       (icueRunning ? " If a widget still says it's waiting, restart iCUE once." : "") +
                       (kept.Count > 0 ? " Kept: " + string.Join(", ", kept.Distinct()) + "." : ""),
                Items = items,
            }));
        }
        // The rescan drops the replaced helpers from Legacy.
        Rescan();
    }

    /// <summary>Finish undoing the old retired Browser helper.</summary>
    public void RemoveRetired()
    {
        if (Retired is { } f)
        {
            LegacyHelpers.Retire(LegacyHelpers.RetiredSpec, f);
            Log.Write("takeover: removed the old Browser helper");
        }
        Rescan();
    }

    /// <summary>Take a module back off and reinstall the old helper it replaced.</summary>
    public async Task RestoreOldHelperAsync(string id)
    {
        if (EntryOf(id)?.Module is not ILegacyHelper helper) return;
        // RemoveAsync marks the module Declined, so the restored helper is not taken over again at
        // startup.
        await RemoveAsync(id);
        LegacyHelpers.Restore(helper.Spec);
        Rescan();
    }

    /// <summary>Close everything for a clean shutdown.</summary>
    public async Task StopAllAsync()
    {
        foreach (var e in _entries)
        {
            // Modules are stopped one at a time, each allowed up to 5 seconds. A timeout is
            // logged, and shutdown moves on without waiting for that stop to finish.
            try { await e.Module.StopAsync().WaitAsync(TimeSpan.FromSeconds(5)); }
            catch (Exception ex) { Log.Write($"[{e.Module.Info.Id}] stop: {ex.Message}"); }
        }
    }

    // ---------------------------------------------------------------- core

    private async Task Locked(Entry e, Func<Task> work, string what)
    {
        // All commands on one entry queue here. The release and the change event happen even if
        // work throws.
        await e.Lock.WaitAsync();
        try { await Run(e, work, what); }
        finally { e.Lock.Release(); RaiseChanged(); }
    }

    /// <summary>
    /// Callers never see exceptions from work. Each failure is stored in LastError and logged.
    /// </summary>
    private static async Task Run(Entry e, Func<Task> work, string what)
    {
        try
        {
            await work();
            // This is cleared only after success, so the message from the last failed command
            // stays visible until one succeeds.
            e.LastError = null;
        }
        catch (Exception ex)
        {
            e.LastError = ex.Message;
            Log.Write($"[{e.Module.Info.Id}] {what} failed: {ex}");
        }
    }
}
