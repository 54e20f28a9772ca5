/*
 * Contract the hub uses to drive a module. Only Info, Status, StatusChanged, StartAsync and
 * StopAsync lack defaults; the others do nothing or return empty lists.
 */
namespace SolvaRo.Modules;

public interface IHubModule
{
    ModuleInfo Info { get; }
    ModuleStatus Status { get; }
    event Action? StatusChanged;
    Task StartAsync(ModuleContext context);
    Task StopAsync();
    Task InstallAsync(ModuleContext context) => Task.CompletedTask;
    Task UninstallAsync(ModuleContext context) => Task.CompletedTask;
    IReadOnlyList<KeyValuePair<string, string>> Details => [];
    IReadOnlyList<ModuleAction> Actions => [];
    Task RunActionAsync(string actionId, ModuleContext context) => Task.CompletedTask;
    IReadOnlyList<string> Schemes => [];
    Task OnUrlAsync(string url, ModuleContext context) => Task.CompletedTask;
}
