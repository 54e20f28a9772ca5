/*
 * A background loop lists visible top-level app windows, groups them into one RunningApp per
 * executable path, and adds watched processes that have no such window. The result is stored under
 * a lock. A text signature of the result is compared with the previous one, and Relay.Broadcast is
 * called only when it differs. Find and StateJson read the stored state, and SetWatched replaces
 * the watched set that later sweeps use.
 */
using System.Text.Json.Nodes;

namespace LaunchifyHelper;

internal static class Watcher
{
    private static readonly object Lock = new();
    private static Dictionary<string, RunningApp> _apps = new(StringComparer.OrdinalIgnoreCase);
    private static string _foreground = "";
    private static string _signature = "";
    private static HashSet<string> _watched = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both the trimmed path and its bare file name are added, so a process can match either way;
    /// blank entries are ignored. The set is replaced whole rather than edited, so a set already
    /// handed out by Watched() never changes underneath its reader.
    /// </summary>
    public static void SetWatched(IEnumerable<string> paths)
    {
        var next = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in paths)
        {
            if (string.IsNullOrWhiteSpace(p)) continue;
            next.Add(p.Trim());
            next.Add(Path.GetFileName(p.Trim()));
        }

        lock (Lock) _watched = next;
    }

    private static HashSet<string> Watched() { lock (Lock) return _watched; }

    public static void Start()
    {
        var thread = new Thread(Loop) { IsBackground = true, Name = "watcher" };
        thread.Start();
    }

    /// <summary>
    /// Sweeps every 700 ms while Activity.ShouldBeActive() is true; otherwise it sleeps 4 s between
    /// checks without sweeping. A failed sweep is logged and the loop continues.
    /// </summary>
    private static void Loop()
    {
        while (true)
        {
            var visible = Activity.ShouldBeActive();
            try { if (visible) Sweep(); }
            catch (Exception e) { Log.Write("Sweep failed: " + e.Message); }
            Thread.Sleep(visible ? 700 : 4000);
        }
    }

    private static void Sweep()
    {
        var found = new Dictionary<string, RunningApp>(StringComparer.OrdinalIgnoreCase);
        var pids = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        var foreground = Native.GetForegroundWindow();
        var shell = Native.GetShellWindow();
        var foregroundPath = "";

        Native.EnumWindows((hWnd, _) =>
        {
            // Skips the shell's desktop window, hidden, owned, tool and cloaked windows, untitled
            // windows, and the frame-host window with that shell title.
            if (hWnd == shell) return true;
            if (!Native.IsWindowVisible(hWnd)) return true;
            if (Native.GetWindow(hWnd, Native.GW_OWNER) != IntPtr.Zero) return true;
            if ((Native.GetWindowLongPtr64(hWnd, Native.GWL_EXSTYLE).ToInt64() & Native.WS_EX_TOOLWINDOW) != 0) return true;
            if (Native.IsCloaked(hWnd)) return true;
            var title = Native.WindowText(hWnd);
            if (title.Length == 0) return true;
            Native.GetWindowThreadProcessId(hWnd, out var pid);
            if (pid == 0) return true;
            var path = Native.ProcessPath(pid);
            if (path.Length == 0) return true;
            var exe = Path.GetFileName(path);
            if (exe.Equals("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase)
                && title.Equals("Windows Shell Experience Host", StringComparison.OrdinalIgnoreCase)) return true;
            var minimized = Native.IsIconic(hWnd);
            var focused = hWnd == foreground;
            if (focused) foregroundPath = path;
            if (!found.TryGetValue(path, out var app))
            {
                // A new entry starts as Minimized. Any non-minimized window clears the flag, so an
                // app counts as minimized only when all of its windows are.
                app = new RunningApp { Path = path, Exe = exe, Pid = (int)pid, MainWindow = hWnd, Title = title, Minimized = true };
                found[path] = app;
                pids[path] = new HashSet<int>();
            }
            pids[path].Add((int)pid);
            app.Windows++;
            if (!minimized) app.Minimized = false;
            // Choosing MainWindow: the focused window always wins. Otherwise the first window seen
            // is kept until a non-minimized one replaces a minimized main window. Display is
            // recomputed whenever the current window is the main one.
            if (focused)
            {
                app.Focused = true;
                app.MainWindow = hWnd;
                app.Title = title;
                app.Pid = (int)pid;
            }
            else if (!minimized && Native.IsIconic(app.MainWindow))
            {
                app.MainWindow = hWnd;
                app.Title = title;
                app.Pid = (int)pid;
            }
            if (app.MainWindow == hWnd) app.Display = Displays.NumberOf(hWnd);
            return true;
        }, IntPtr.Zero);

        // Instances is the number of distinct pids that own qualifying windows.
        foreach (var kv in found) { kv.Value.Instances = pids[kv.Key].Count; kv.Value.Pids.AddRange(pids[kv.Key]); }
        // Passing found.Keys as the skip list keeps apps already found by window from being
        // duplicated. These entries have no window and an empty title, and Pid is the first id in
        // the scanned list.
        foreach (var kv in Processes.Matching(Watched(), found.Keys))
        {
            var app = new RunningApp { Path = kv.Key, Exe = Path.GetFileName(kv.Key), Title = "", Pid = kv.Value[0], Instances = kv.Value.Count };
            app.Pids.AddRange(kv.Value);
            found[kv.Key] = app;
        }

        // The signature covers path, window and instance counts, minimized and focused flags,
        // display and title, ordered by path. Any change in these triggers a broadcast.
        var sig = new System.Text.StringBuilder();
        foreach (var a in found.Values.OrderBy(a => a.Path, StringComparer.OrdinalIgnoreCase))
            sig.Append(a.Path).Append('|').Append(a.Windows).Append('/').Append(a.Instances)
               .Append(a.Minimized ? 'm' : '-').Append(a.Focused ? 'f' : '-').Append(a.Display).Append(a.Title).Append(';');
        var signature = sig.ToString();

        bool changed;
        lock (Lock)
        {
            changed = signature != _signature;
            _apps = found;
            _foreground = foregroundPath;
            _signature = signature;
        }
        if (changed) Relay.Broadcast();
    }

    /// <summary>
    /// Tries an exact path match first, then falls back to the first app with the same file name.
    /// Each sweep builds new objects, so a returned RunningApp is not updated by later sweeps.
    /// </summary>
    public static RunningApp? Find(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var exe = Path.GetFileName(path);
        lock (Lock)
        {
            if (_apps.TryGetValue(path, out var a)) return a;
            foreach (var app in _apps.Values) if (app.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase)) return app;
        }
        return null;
    }

    /// <summary>
    /// Apps sorted by exe name and the foreground path are read together under the lock; autostart
    /// and display data are gathered outside it.
    /// </summary>
    public static string StateJson()
    {
        var appsArray = new JsonArray();
        string foreground;
        lock (Lock)
        {
            foreach (var a in _apps.Values.OrderBy(a => a.Exe, StringComparer.OrdinalIgnoreCase)) appsArray.Add(a.ToJson());
            foreground = _foreground;
        }
        return new JsonObject
        {
            ["type"] = "STATE",
            ["phase"] = "ready",
            ["autostart"] = Autostart.IsEnabled(),
            ["foreground"] = foreground,
            ["displays"] = Displays.Json(),
            ["apps"] = appsArray
        }.ToJsonString();
    }
}
