using SolvaRo.Core;

namespace SolvaRo.Modules;

/// <summary>What the hub hands a module when it starts it: where to keep data and how to log.</summary>
public sealed class ModuleContext
{
    public string Id { get; }

    /// <summary>Developer mode for this hub run.</summary>
    public bool DeveloperMode => HubInfo.DeveloperMode;
    /// <summary>
    /// The folder is created on every read, so a module can write into it at once.
    /// </summary>
    public string DataDir
    {
        get
        {
            var dir = Path.Combine(Paths.ModuleDataDir, Id);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// The bracketed Id prefix tells apart the lines of different modules in the shared log.
    /// </summary>
    public void Log(string message) => SolvaRo.Core.Log.Write("[" + Id + "] " + message);

    /// <summary>A desktop notification.</summary>
    public void Notify(string title, string text) => _notify(title, text);

    private readonly Action<string, string> _notify;

    internal ModuleContext(string id, Action<string, string> notify) { Id = id; _notify = notify; }
}
