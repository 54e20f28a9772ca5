namespace SolvaRo.Modules;

/// <summary>What a module is, as the hub's page, tray and widgets show it.</summary>
public sealed record ModuleInfo
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Summary { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>File name under the page's img/modules folder; empty for none.</summary>
    public string Image { get; init; } = "";
    /// <summary>A fallback: the hub reports the package's version first (ModuleHost.VersionOf).</summary>
    public string Version { get; init; } = "1.0.0";
    public ModuleCategory Category { get; init; } = ModuleCategory.Widget;
    /// <summary>The widgets that use this module.</summary>
    public string[] UsedBy { get; init; } = [];
    public string? GuideUrl { get; init; }
    /// <summary>Local ports the module or its helper listens on.</summary>
    public int[] Ports { get; init; } = [];
    public ModuleGuide? Guide { get; init; }
    /// <summary>Kept out of the add list.</summary>
    public bool Unlisted { get; init; }
}

/// <summary>A module's state with the line shown beside it.</summary>
public sealed record ModuleStatus(ModuleState State, string Message, string? Detail = null)
{
    public static readonly ModuleStatus Off = new(ModuleState.Stopped, "Off");
}

/// <summary>The set-up steps shown on a module's page.</summary>
public sealed class ModuleGuide
{
    public string Title { get; init; } = "";
    public GuideStep[] Steps { get; init; } = [];
}

public sealed class GuideStep
{
    public string Title { get; init; } = "";
    public string? Text { get; init; }
    public string[] Items { get; init; } = [];
    /// <summary>Items as bullets rather than numbered.</summary>
    public bool Bullets { get; init; }
    /// <summary>A value shown with a copy button.</summary>
    public string? Copy { get; init; }
    public GuideLink[] Links { get; init; } = [];
    public string? Tip { get; init; }
    public string? Warning { get; init; }
}

public sealed record GuideLink(string Label, string Url);
