using SolvaRo.Core;

namespace SolvaRo.Modules.Helpers;

/// <summary>
/// Everything that makes one helper module differ from another, as data.
/// </summary>
/// <remarks>
/// A helper with no status port is watched by process liveness alone.
/// </remarks>
public sealed record HelperSpec
{
    /// <summary>
    /// Its Version is only a fallback: Info reports the runtime copy's version, then the bundled
    /// one, first. Id names the runtime folder, and Name appears in the error when this copy lacks
    /// the helper.
    /// </summary>
    public required ModuleInfo Info { get; init; }

    /// <summary>The helper's executable.</summary>
    public required string Exe { get; init; }

    /// <summary>
    /// Passed to the helper every time it is started or restarted. <c>--hosted</c> tells it the hub
    /// is running it.
    /// </summary>
    public string[] Args { get; init; } = { "--hosted" };

    /// <summary>Null for a helper with no status port; watched by process liveness alone.</summary>
    public int? StatusPort { get; init; }

    /// <summary>What the module shows when its window is closed while it keeps running.</summary>
    public string IdleMessage { get; init; } = "Waiting for iCUE";

    /// <summary>The only url scheme this module owns. Null for a helper the user opens itself.</summary>
    public string? Scheme { get; init; }

    /// <summary>Shown in front of the Windows app picker for <see cref="Scheme"/>.</summary>
    public string SchemeLabel { get; init; } = "";

    /// <summary>Under the runtime folder's logs. The helper writes it itself; the hub reads the tail.</summary>
    public string? LogFile { get; init; }

    /// <summary>Left in place on uninstall: settings the user could have set up by hand, not ours to delete.</summary>
    public string[] KeptData { get; init; } = Array.Empty<string>();

    /// <summary>What this helper used to leave behind before it became a module.</summary>
    public required LegacyFootprint Legacy { get; init; }
}
