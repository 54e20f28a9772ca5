namespace SolvaRo.Modules;

/// <summary>
/// What the host observed about a module, distinct from what it wants: the Hub decides which
/// state an operation leaves the module in, per <see cref="ModuleCategory"/>.
/// </summary>
public enum ModuleState
{
    /// <summary>
    /// Stopped is the zero value, so an unset state reads as Stopped.
    /// </summary>
    Stopped,
    Starting,
    Running,
    Idle,
    Error,
}
