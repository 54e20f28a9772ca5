namespace SolvaRo.Modules.Helpers;

/// <summary>
/// Where a helper's standalone installer from before it was a module put things, and how that
/// installer undoes itself.
/// </summary>
public sealed record LegacyFootprint
{
    /// <summary>The name of the installer's own entry under Apps &amp; features.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Usually under <c>%LocalAppData%\Programs</c>.</summary>
    public required string Dir { get; init; }

    /// <summary>
    /// The executable the standalone install ran from Dir.
    /// </summary>
    public required string Exe { get; init; }

    /// <summary>The standalone installer's setup executable, if it had one.</summary>
    public string? SetupExe { get; init; }

    /// <summary>
    /// The name its process runs under, kept apart from Exe.
    /// </summary>
    public required string ProcessName { get; init; }

    /// <summary>Per-user Run value: a name belonging to that product, pointing inside <see cref="Dir"/>.</summary>
    public string? RunValue { get; init; }

    /// <summary>The installer's uninstall registry key, if any.</summary>
    public string? UninstallKey { get; init; }

    /// <summary>Other files it left behind.</summary>
    public string[] ExtraFiles { get; init; } = Array.Empty<string>();
}
