namespace SolvaRo.Modules;

/// <summary>
/// One button in a module's control panel. Pure data: the panel draws it, <see cref="HubModule.RunActionAsync"/>
/// runs it.
/// </summary>
public sealed record ModuleAction(string Id, string Label, string Icon = "", bool Primary = false, bool Danger = false);
