namespace SolvaRo.Modules;

/// <summary>How a module's window behaves, and whether starting the Hub opens it.</summary>
public enum ModuleCategory
{
    /// <summary>
    /// May open its window on its own the first time the Hub comes up, so a widget shows up
    /// without anyone hunting for it. Once you close it, it stays closed.
    /// </summary>
    Widget,

    /// <summary>
    /// Something that takes attention when it opens. Starting the Hub never opens one by itself;
    /// it waits in Off until you ask for it. Choosing a Tool by hand still opens its window.
    /// </summary>
    Tool,
}
