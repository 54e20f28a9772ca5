using System.Text.Json.Nodes;

namespace LaunchifyHelper;

/// <summary>One running program as the watcher sees it: all windows and processes of one exe path.</summary>
internal sealed class RunningApp
{
    public string Path { get; set; } = "";
    public string Exe { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>The process of <see cref="MainWindow"/>.</summary>
    public int Pid { get; set; }
    public List<int> Pids { get; } = new();
    public IntPtr MainWindow { get; set; }
    public int Windows { get; set; }
    public int Instances { get; set; }
    public int Display { get; set; }
    public bool Minimized { get; set; }
    public bool Focused { get; set; }

    public JsonObject ToJson() => new()
    {
        ["path"] = Path,
        ["exe"] = Exe,
        ["title"] = Title,
        ["pid"] = Pid,
        ["windows"] = Windows,
        ["instances"] = Instances,
        ["minimized"] = Minimized,
        ["focused"] = Focused,
        ["display"] = Display
    };
}
