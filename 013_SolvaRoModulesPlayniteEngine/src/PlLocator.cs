using System.Diagnostics;
using Microsoft.Win32;

namespace SolvaRo.Modules.Playnite.Engine;

/// <summary>Where a Playnite install keeps its library, and the executable it runs from when known.
///
/// A portable install keeps its library next to the executable. Otherwise the library is the one
/// under the user's application data.</summary>
public sealed record PlInstall(string? ExePath, string LibraryDir, bool Portable)
{
    public string FilesDir => Path.Combine(LibraryDir, "files");
    public string GamesDb => Path.Combine(LibraryDir, "games.db");
    public bool HasLibrary => File.Exists(GamesDb);
}

public static class PlLocator
{
    // Desktop and fullscreen mode are separate executables sharing one library.
    static readonly string[] ProcessNames = ["Playnite.DesktopApp", "Playnite.FullscreenApp"];

    /// <summary>Null when there's no Playnite to find at all.</summary>
    public static PlInstall? Find()
    {
        // A running process is trusted over the registry because it names the executable actually
        // in use.
        var exe = RunningExe();
        if (exe == null)
            // No running process: the playnite:// handler still names the executable.
            exe = UriHandlerExe();

        if (exe != null)
        {
            var lib = Path.Combine(Path.GetDirectoryName(exe)!, "library");
            // A portable install is recognised only when games.db sits beside the executable.
            // Otherwise the application data library is used even when the executable is known.
            if (File.Exists(Path.Combine(lib, "games.db"))) return new PlInstall(exe, lib, true);
        }

        var normal = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Playnite", "library");
        // A known executable still yields an install without the folder. HasLibrary is then false,
        // and Read returns null.
        return Directory.Exists(normal) || exe != null ? new PlInstall(exe, normal, false) : null;
    }

    public static bool IsRunning()
    {
        foreach (var name in ProcessNames)
        {
            var procs = Process.GetProcessesByName(name);
            bool any = procs.Length > 0;
            // Every Process handle is disposed, not just the first.
            foreach (var p in procs) p.Dispose();
            if (any) return true;
        }
        return false;
    }

    static string? RunningExe()
    {
        foreach (var name in ProcessNames)
            foreach (var p in Process.GetProcessesByName(name))
                using (p)
                {
                    var exe = PlWin32.ImagePath(p.Id);
                    // A path that no longer exists is skipped, and the next process is tried.
                    if (exe != null && File.Exists(exe)) return exe;
                }
        return null;
    }

    // The command is either a quoted path or one that ends at the first space.
    static string? UriHandlerExe()
    {
        try
        {
            // The per-user registration wins over the machine-wide one.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\playnite\shell\open\command")
                         ?? Registry.ClassesRoot.OpenSubKey(@"playnite\shell\open\command");
            if (key?.GetValue(null) is not string cmd) return null;
            cmd = cmd.Trim();
            // An unquoted path with a space gets cut short and fails File.Exists. A missing
            // closing quote throws and ends in null.
            string path = cmd.StartsWith('"') ? cmd.Substring(1, cmd.IndexOf('"', 1) - 1) : cmd.Split(' ')[0];
            return File.Exists(path) ? path : null;
        }
        catch { return null; }
    }
}
