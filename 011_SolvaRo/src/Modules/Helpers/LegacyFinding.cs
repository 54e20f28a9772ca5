namespace SolvaRo.Modules.Helpers;

/// <summary>One pre-SolvaRo helper found on this PC, with the evidence that proved it ours.</summary>
public sealed record LegacyFinding(string ModuleId, string Name, string Version, string Dir,
    string ExePath, bool Running, IReadOnlyList<string> Traces);
