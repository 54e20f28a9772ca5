using System.Diagnostics;

namespace SysaLor.App;

/// <summary>The desktop's open windows, as the tray's fallback looks for a program's own window.</summary>
internal static class WindowMirror
{
    public struct OpenWindow
    {
        public nint Hwnd;
        public string Path;
    }

    /// <summary>Visible top-level windows with their executables, in z-order; minimized ones
    /// are left out unless <paramref name="minimized"/> is set.</summary>
    public static IEnumerable<OpenWindow> OpenWindows(bool minimized)
    {
        var list = new List<OpenWindow>();
        var paths = new Dictionary<uint, string>();
        Native.EnumWindows((h, _) =>
        {
            if (!Native.IsWindowVisible(h) || (!minimized && Native.IsIconic(h))) return true;
            Native.GetWindowThreadProcessId(h, out uint pid);
            if (pid == 0) return true;
            if (!paths.TryGetValue(pid, out var path))
            {
                try { using var p = Process.GetProcessById((int)pid); path = ProfileAutomation.PathOf(p); }
                catch { path = ""; }
                paths[pid] = path;
            }
            if (path.Length > 0) list.Add(new OpenWindow { Hwnd = h, Path = path });
            return true;
        }, 0);
        return list;
    }
}
