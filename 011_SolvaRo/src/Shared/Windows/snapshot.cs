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
