using System.Text.Json.Nodes;
using SolvaRo.Core;

namespace SolvaRo.Modules;

/// <summary>
/// Downloadable module packages. A package is a folder with a <c>module.json</c>.
/// <para/>
/// Packages sit at <c>[data]\packages\{id}\{version}\</c>. The Single edition never uses downloaded packages.
/// </summary>
public static class Packages
{
    public static string Root => System.IO.Path.Combine(Paths.DataDir, "packages");

    public static string DirFor(string id) => System.IO.Path.Combine(Root, id);

    /// <summary>The package that ships in this copy of the hub.</summary>
    public static ModulePackage? Shipped(string id)
    {
        // Outside the Single edition the shipped copy sits under PayloadDir. In Single,
        // PayloadDirFor may return null, and then there is no shipped package.
        if (!Edition.IsSingle) return Read(System.IO.Path.Combine(Paths.PayloadDir, id), false);

        var shipped = Edition.PayloadDirFor(id);
        return shipped is null ? null : Read(System.IO.Path.Combine(shipped, id), false);
    }

    public static IEnumerable<ModulePackage> Downloaded(string id)
    {
        if (Edition.IsSingle) yield break;

        var dir = DirFor(id);
        if (!System.IO.Directory.Exists(dir)) yield break;

        // Skipped: folders ending in .partial, folders holding the bad marker, folders without a
        // readable module.json, and manifests whose id is not this module's id.
        foreach (var version in System.IO.Directory.EnumerateDirectories(dir))
            if (!System.IO.Path.GetFileName(version).EndsWith(".partial", StringComparison.OrdinalIgnoreCase)
                && !System.IO.File.Exists(System.IO.Path.Combine(version, BadMarker))
                && Read(version, true) is { } p
                && p.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            {
                yield return p;
            }
    }

    /// <summary>A module's marker file saying a just-installed version would not load.</summary>
    public const string BadMarker = ".bad";

    /// <summary>
    /// The highest known version of a module this copy of the hub can use: the shipped one or any
    /// downloaded one whose MinHub it meets.
    /// </summary>
    public static ModulePackage? Best(string id)
    {
        var best = Shipped(id);
        // Shipped is the starting point and its MinHub is not checked. A download replaces it only
        // if it is strictly newer and its MinHub is at most the hub version. For example, hub 2.0
        // skips a 1.3.0 that needs 2.1.
        foreach (var p in Downloaded(id))
            if (!SemVer.Newer(p.MinHub, HubInfo.Version) && (best is null || SemVer.Newer(p.Version, best.Version)))
                best = p;
        return best;
    }

    /// <summary>
    /// Marks a downloaded version as one this copy of the hub could not load, so that it is no longer
    /// listed. The reason is written in the marker file.
    /// </summary>
    public static void MarkBad(ModulePackage p, string why)
    {
        // Shipped packages are never marked. A failed marker write is ignored, but the failure is
        // still logged.
        if (!p.Downloaded) return;
        try { System.IO.File.WriteAllText(System.IO.Path.Combine(p.Dir, BadMarker), why); } catch { }

        Log.Write($"[{p.Id}] module update {p.Version} failed and is set aside: {why}");
    }

    public static bool IsBad(string id, string version)
        => System.IO.File.Exists(System.IO.Path.Combine(DirFor(id), version, BadMarker));

    /// <summary>
    /// Removes downloaded versions of a module other than the one in use and the previous one kept
    /// for rollback.
    /// </summary>
    public static void Prune(string id, string inUse)
    {
        try
        {
            // Keeps the single highest listed version below inUse. With inUse 1.4.0 and 1.1.0,
            // 1.2.0 and 1.3.0 on disk, only 1.3.0 survives beside 1.4.0. Bad and .partial folders
            // are not listed, so they are deleted.
            var keep = Downloaded(id)
                .Where(p => SemVer.Compare(p.Version, inUse) < 0)
                .OrderByDescending(p => p.Version, Comparer<string>.Create(SemVer.Compare))
                .Take(KeepPrevious)
                .Select(p => p.Dir)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var d in System.IO.Directory.Exists(DirFor(id)) ? System.IO.Directory.GetDirectories(DirFor(id)) : Array.Empty<string>())
            {
                if (System.IO.Path.GetFileName(d).Equals(inUse, StringComparison.OrdinalIgnoreCase) || keep.Contains(d)) continue;
                try { System.IO.Directory.Delete(d, true); } catch { }
            }
        }
        catch (Exception ex) { Log.Write($"[{id}] prune: " + ex.Message); }
    }

    /// <summary>The previous version is kept on disk so a bad update rolls back without a download.</summary>
    private const int KeepPrevious = 1;

    private static ModulePackage? Read(string dir, bool downloaded)
    {
        try
        {
            var f = System.IO.Path.Combine(dir, "module.json");
            if (!System.IO.File.Exists(f)) return null;
            if (JsonNode.Parse(System.IO.File.ReadAllText(f)) is not JsonObject m) return null;

            // A non-string id or version throws, is caught below, and gives null.
            var id = m["id"]?.GetValue<string>();
            var version = m["version"]?.GetValue<string>();
            return id is { Length: > 0 } && version is { Length: > 0 } ? new ModulePackage(id, version, dir, downloaded, m) : null;
        }
        catch { return null; }
    }
}
