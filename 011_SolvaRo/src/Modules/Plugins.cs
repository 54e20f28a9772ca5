using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using SolvaRo.Core;

namespace SolvaRo.Modules;

/// <summary>
/// Loads module plugins, either from the shipped package or from a downloaded version folder
/// under <c>[data]\packages</c>.
/// <para/>
/// Each plugin is loaded into its own collectible context, so a module can be unloaded without
/// restarting the hub.
/// </summary>
public static class Plugins
{
    public static ModulePackage? PackageOf(IHubModule module)
        => LoadedModules.TryGetValue(module, out var l) ? l.Package : null;

    /// <summary>
    /// The keys are weak: an entry lasts only while its module instance is alive, and it does not
    /// keep that instance alive.
    /// </summary>
    private static readonly ConditionalWeakTable<IHubModule, Loaded> LoadedModules = new();

    private sealed class Loaded
    {
        public required ModulePackage Package { get; init; }
        public required AssemblyLoadContext Context { get; init; }
    }

    public static IHubModule Load(string id, string name)
    {
        // The best copy we know of first, so a download that will not load falls back to the
        // shipped copy rather than to a "files are missing" module.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pkg in (ModulePackage?[])[Packages.Best(id), Packages.Shipped(id)])
        {
            // Dedupes by folder, so the shipped copy is not tried twice when it is also the best.
            if (pkg is null || !seen.Add(pkg.Dir)) continue;

            var module = TryLoad(pkg, out var why);
            if (module is not null) return module;

            // Marking a download bad keeps Best from picking it next time. A shipped copy that
            // fails is only logged.
            if (pkg.Downloaded) Packages.MarkBad(pkg, why ?? "it did not load");
            else Log.Write($"[{id}] could not load {pkg.Version}: {why}");
        }

        return new MissingModule(id, Packages.Shipped(id)?.Name ?? name);
    }

    public static IHubModule? TryLoad(ModulePackage p, out string? error)
    {
        error = null;
        if (p.Kind != "plugin" || p.Assembly is null || p.Type is null)
        {
            error = "not a built-in module";
            return null;
        }

        var path = System.IO.Path.Combine(p.Dir, p.Assembly);
        if (!System.IO.File.Exists(path))
        {
            error = p.Assembly + " is missing";
            return null;
        }

        // Each attempt gets a fresh collectible context, which is unloaded below if anything
        // fails.
        var context = new ModuleLoadContext(p.Dir, $"{p.Id} {p.Version}");
        try
        {
            var asm = context.LoadFromAssemblyPath(path);
            var type = asm.GetType(p.Type, throwOnError: true)!;
            if (!typeof(IHubModule).IsAssignableFrom(type))
                throw new InvalidOperationException($"{p.Type} is not a SolvaRo module");

            var module = (IHubModule)Activator.CreateInstance(type)!;
            if (!module.Info.Id.Equals(p.Id, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"{p.Type} is the '{module.Info.Id}' module, not '{p.Id}'");

            LoadedModules.AddOrUpdate(module, new Loaded { Package = p, Context = context });
            Log.Write($"[{p.Id}] loaded {p.Version}{(p.Downloaded ? " (a module update)" : "")}");
            return module;
        }
        catch (Exception ex)
        {
            try { context.Unload(); } catch { }
            // Errors thrown by the module's constructor arrive wrapped in
            // TargetInvocationException, so the inner message is shown.
            error = (ex is TargetInvocationException { InnerException: { } inner } ? inner : ex).Message;
            return null;
        }
    }

    /// <summary>Releases a module's load context.</summary>
    public static void Unload(IHubModule module)
    {
        if (!LoadedModules.TryGetValue(module, out var l)) return;

        // Unload only starts the release. The assemblies go once nothing still references them,
        // including the module instance.
        LoadedModules.Remove(module);
        try { l.Context.Unload(); } catch { }
    }

    /// <summary>
    /// Resolves a plugin's dependencies. A library the hub can load (the shared framework, WinForms)
    /// is reused from the default context, which stops two copies of the framework fighting over
    /// static state; anything else comes from the plugin's own folder.
    /// </summary>
    private sealed class ModuleLoadContext(string dir, string name) : AssemblyLoadContext(name, isCollectible: true)
    {
        protected override Assembly? Load(AssemblyName assembly)
        {
            // The default context wins, so a plugin's bundled copy of any assembly the hub can
            // resolve is never used.
            try { return Default.LoadFromAssemblyName(assembly); }
            catch { /* not in the default context */ }

            var path = System.IO.Path.Combine(dir, assembly.Name + ".dll");
            return System.IO.File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }

        protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
        {
            // "foo" becomes "foo.dll". Returning IntPtr.Zero hands the search back to the default
            // probing.
            var file = unmanagedDllName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                ? unmanagedDllName
                : unmanagedDllName + ".dll";

            var path = System.IO.Path.Combine(dir, file);
            return System.IO.File.Exists(path) ? LoadUnmanagedDllFromPath(path) : IntPtr.Zero;
        }
    }
}

/// <summary>Shown where a module's program files should be but are not.</summary>
public sealed class MissingModule(string id, string name) : IHubModule
{
    public ModuleInfo Info { get; } = new()
    {
        Id = id,
        Name = name,
        Summary = "This module's files are missing or damaged.",
        Description = "Reinstall SolvaRo to bring it back: download it again from hub-downloads.example and run the installer.",
    };

    public ModuleStatus Status { get; } = new(ModuleState.Error, "Files are missing", "Reinstall SolvaRo to repair it.");

    /// <summary>
    /// Status never changes, so handlers are not stored.
    /// </summary>
    public event Action? StatusChanged { add { } remove { } }

    public Task StartAsync(ModuleContext context) => Task.CompletedTask;
    public Task StopAsync() => Task.CompletedTask;
}
