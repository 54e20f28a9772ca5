namespace SolvaRo.Modules.Playnite.Engine;

/// <summary>One library entry. It comes either from Playnite's own database files or from
/// the bridge.</summary>
public sealed class PlGame
{
    /// <summary>
    /// Never Guid.Empty, because both readers drop entries without a valid id.
    /// </summary>
    public System.Guid Id { get; init; }
    public string Name { get; init; } = "";
    public string? Sort { get; init; }

    // Absolute paths where the source gives them.
    public string? Cover { get; init; }
    public string? Background { get; init; }
    public string? Icon { get; init; }

    /// <summary>
    /// Never negative. Both readers turn negative values into zero.
    /// </summary>
    public ulong Playtime { get; init; }
    public ulong PlayCount { get; init; }

    /// <summary>Playnite's <c>LastActivity</c> — the last time the game ran.</summary>
    public System.DateTime? LastPlayed { get; init; }
    /// <summary>
    /// UTC on both paths.
    /// </summary>
    public System.DateTime? Added { get; init; }
    public bool Favorite { get; init; }
    public bool Hidden { get; init; }
    public bool Installed { get; init; }

    /// <summary>
    /// Settable and never set by the database read, so games from that path always start as false.
    /// </summary>
    public bool Running { get; set; }

    public bool Launching { get; set; }
    public string? InstallDir { get; init; }

    /// <summary>Foreign keys into the library-level collections.</summary>
    public System.Guid[] PlatformIds { get; init; } = [];
    /// <summary>
    /// Null when absent or all-zero. PluginId has no such case and stays Guid.Empty.
    /// </summary>
    public System.Guid? SourceId { get; init; }
    public System.Guid PluginId { get; init; }
    public System.Guid[] CategoryIds { get; init; } = [];
    public System.Guid[] TagIds { get; init; } = [];
    public System.Guid[] GenreIds { get; init; } = [];

    /// <summary>A reference into the library's completion statuses.</summary>
    public System.Guid? CompletionId { get; init; }
    /// <summary>
    /// From the database, the first four characters of the release date string.
    /// </summary>
    public int? Year { get; init; }

    /// <summary>Critic score where the game has one, else community.</summary>
    public int? Score { get; init; }
}
