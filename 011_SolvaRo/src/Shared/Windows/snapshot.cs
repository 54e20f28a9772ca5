using System.Collections.Generic;

namespace SolvaRo.Shared.Windows;

public sealed record AppEntry(string Label, string Path, string Aumid, string Icon);

public sealed record WindowEntry(
    string Id,
    string App,
    string Title,
    int Mon,
    string State,
    bool Flash,
    bool Admin);

public sealed record PinEntry(string Label, string Icon);

/// <summary>
/// Record equality compares these collections by reference, so separately built lists with
/// identical items are unequal.
/// </summary>
public sealed record Snapshot(
    string Fg,
    IReadOnlyList<Monitor> Monitors,
    IReadOnlyDictionary<string, AppEntry> Apps,
    IReadOnlyList<WindowEntry> Windows,
    IReadOnlyDictionary<string, PinEntry> Pins);

/// <summary>A pin as a widget sends it. The engine resolves it by Key, or by Aumid for a packaged
/// app that has never run.</summary>
public sealed record PinRef(string Key, string Label, string Path, string Aumid);

/// <summary>The outcome of an action or a launch, as the widget is told it.</summary>
public sealed record ActResult(bool Ok, string Message)
{
    public static readonly ActResult Done = new(true, "");
    public static ActResult Fail(string message) => new(false, message);
}
