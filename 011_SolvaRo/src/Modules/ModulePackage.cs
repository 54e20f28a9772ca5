using System.Text.Json.Nodes;
using SolvaRo.Core;

namespace SolvaRo.Modules;

/// <summary>
/// One module package as it comes from the store. The package is the source of truth for
/// a module's name, so a store entry changing or disappearing never leaves an installed
/// module unnamed.
/// </summary>
public sealed record ModulePackage(string Id, string Version, string Dir, bool Downloaded, JsonObject Meta)
{
    public string Kind => Str("kind") ?? "helper";
    public string MinHub => Str("minHub") ?? "1.0.0";
    public string? Name => Str("name");
    public string? Assembly => Str("assembly");
    public string? Type => Str("type");

    /// <summary>
    /// Missing, non-string or empty values count as absent, so the defaults above apply. For
    /// example, "kind": "" gives "helper".
    /// </summary>
    private string? Str(string key) => Meta[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
}
