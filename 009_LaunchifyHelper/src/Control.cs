/*
 * Carries out user actions on apps: starting them, bringing a window to the front, minimizing,
 * asking to close, force-killing and moving windows between displays. The per-app actions take a
 * RunningApp snapshot and work on the top-level windows of its Pid, which WindowsOf collects.
 * LaunchOnDisplay notes the exe's existing windows, starts it, then polls in the background for a
 * new window and repositions it with MoveWindow. Errors are logged and reported as a false result
 * or a message instead of being thrown.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LaunchifyHelper;

internal static class Control
{
    /// <summary>
    /// Returns (true, "") once the process is started. UseShellExecute passes the path to the
    /// shell. An empty working directory defaults to the exe's own folder.
    /// </summary>
    public static (bool ok, string message) Launch(string path, string arguments, string workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(path)) return (false, "No app set");
        try
        {
            var info = new ProcessStartInfo
            {
                FileName = path,
                Arguments = string.IsNullOrWhiteSpace(arguments) ? "" : arguments,
                UseShellExecute = true,
                WorkingDirectory = string.IsNullOrWhiteSpace(workingDirectory)
                    ? (Path.GetDirectoryName(path) ?? "")
                    : workingDirectory
            };
            Process.Start(info);
            Log.Write("Launched " + path);
            return (true, "");
        }
        catch (Exception e)
        {
            Log.Write("Launch failed (" + path + "): " + e.Message);
            // Only the first line of the exception message is returned, so the caller always gets
            // a single-line message.
            return (false, e.Message.Split('\n')[0]);
        }
    }

    /// <summary>
    /// Returns true as soon as MainWindow becomes the foreground window. If it does not within 12
    /// checks 25 ms apart (about 300 ms), the result is whether the window is no longer minimized.
    /// </summary>
    public static bool Focus(RunningApp? app)
    {
        if (app == null) return false;
        var hWnd = app.MainWindow;
        if (hWnd == IntPtr.Zero || !Native.IsWindow(hWnd)) return false;
        uint previousLock = 0;
        var hadLock = false;
        try
        {
            // The foreground lock timeout is set to zero for the duration of the call. hadLock
            // records whether that succeeded, so the outer finally restores the saved value only
            // when it was actually changed.
            if (Native.SystemParametersInfoW(Native.SPI_GETFOREGROUNDLOCKTIMEOUT, 0, ref previousLock, 0))
            {
                uint zero = 0;
                hadLock = Native.SystemParametersInfoW(Native.SPI_SETFOREGROUNDLOCKTIMEOUT, 0, ref zero, Native.SPIF_SENDCHANGE);
            }

            var current = Native.GetForegroundWindow();
            var remote = current == IntPtr.Zero ? 0u : Native.GetWindowThreadProcessId(current, out _);
            var local = Native.GetCurrentThreadId();
            // Input is attached to the current foreground thread only when there is one and it is
            // a different thread. Attaching lets this thread's focus calls act as that thread.
            var attached = remote != 0 && remote != local && Native.AttachThreadInput(local, remote, true);
            try
            {
                if (Native.IsIconic(hWnd)) Native.ShowWindow(hWnd, Native.SW_RESTORE);
                Native.BringWindowToTop(hWnd);
                // SwitchToThisWindow is only tried when SetForegroundWindow reports failure.
                if (!Native.SetForegroundWindow(hWnd)) Native.SwitchToThisWindow(hWnd, true);
            }
            finally
            {
                // Detaching in its own finally keeps the two input queues from staying joined if a
                // call above throws.
                if (attached) Native.AttachThreadInput(local, remote, false);
            }

            for (var attempt = 0; attempt < 12; attempt++)
            {
                if (Native.GetForegroundWindow() == hWnd) return true;
                Thread.Sleep(25);
            }
            return !Native.IsIconic(hWnd);
        }
        catch (Exception e)
        {
            Log.Write("Focus failed: " + e.Message);
            return false;
        }
        finally
        {
            if (hadLock) Native.SystemParametersInfoW(Native.SPI_SETFOREGROUNDLOCKTIMEOUT, 0, ref previousLock, Native.SPIF_SENDCHANGE);
        }
    }

    public static bool Minimize(RunningApp? app)
    {
        if (app == null) return false;
        var sent = false;
        // ShowWindowAsync does not wait for the window to react. True only means at least one
        // visible, unowned window of Pid was found.
        foreach (var hWnd in WindowsOf(app.Pid)) { Native.ShowWindowAsync(hWnd, Native.SW_MINIMIZE); sent = true; }
        return sent;
    }

    public static bool Close(RunningApp? app)
    {
        if (app == null) return false;
        var sent = false;
        // WM_CLOSE is posted, not sent, so the app closes in its own time and can still prompt the
        // user. True means only that a message was posted.
        foreach (var hWnd in WindowsOf(app.Pid)) { Native.PostMessageW(hWnd, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); sent = true; }
        if (sent) Log.Write("Close requested for " + app.Exe);
        return sent;
    }

    /// <summary>
    /// Every pid in Pids is tried with its whole process tree. A failing pid is logged and the loop
    /// moves on. The result is true if any kill succeeded.
    /// </summary>
    public static bool Kill(RunningApp? app)
    {
        if (app == null || app.Pids.Count == 0) return false;
        var killed = false;
        foreach (var pid in app.Pids)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                process.Kill(entireProcessTree: true);
                killed = true;
            }
            catch (Exception e)
            {
                Log.Write($"Kill {pid} failed: {e.Message}");
            }
        }
        if (killed) Log.Write("Force closed " + app.Exe);
        return killed;
    }

    public static bool MoveToDisplay(RunningApp? app, int display)
    {
        var target = Displays.ByNumber(display);
        if (app == null || target == null) return false;
        var moved = false;
        foreach (var hWnd in WindowsOf(app.Pid))
        {
            try { if (MoveWindow(hWnd, target)) moved = true; }
            catch (Exception e) { Log.Write("Move failed: " + e.Message); }
        }
        if (moved) Log.Write($"Moved {app.Exe} to display {display}");
        return moved;
    }

    /// <summary>
    /// Maps the window's position and size proportionally from its current display's work area to
    /// the target's. Example: source work area 1920x1040 at (0,0), target 2560x1400 at (1920,0),
    /// window 960x520 at (100,50). Then ratioX≈1.333 and ratioY≈1.346, giving width 1280, height
    /// 700, left 1920+133=2053 and top 67.
    /// </summary>
    private static bool MoveWindow(IntPtr hWnd, Displays.Display target)
    {
        if (!Native.GetWindowRect(hWnd, out var rect)) return false;
        var source = Displays.ByNumber(Displays.NumberOf(hWnd));
        // Returns false when the window's display can't be resolved or it is already on the
        // target, so no move is attempted.
        if (source == null || source.Number == target.Number) return false;

        var placement = new Native.WINDOWPLACEMENT { length = Marshal.SizeOf<Native.WINDOWPLACEMENT>() };
        // A maximized window is restored first so its normal bounds are measured and moved. It is
        // maximized again afterwards, on the new display.
        var wasMaximized = Native.GetWindowPlacement(hWnd, ref placement) && placement.showCmd == Native.SW_SHOWMAXIMIZED;
        if (wasMaximized) Native.ShowWindow(hWnd, Native.SW_RESTORE);
        if (Native.IsIconic(hWnd)) Native.ShowWindow(hWnd, Native.SW_RESTORE);

        // The rectangle is read again because restoring may have changed it.
        if (!Native.GetWindowRect(hWnd, out rect)) return false;
        var from = source.Work;
        var to = target.Work;
        // Math.Max(1, …) prevents division by zero for an empty source work area.
        var ratioX = (double)to.W / Math.Max(1, from.W);
        var ratioY = (double)to.H / Math.Max(1, from.H);
        // Size is capped at the target work area; the clamps below then keep the whole window
        // inside it. A window as wide as the area gets left = to.Left.
        var width = (int)Math.Round(Math.Min(rect.W * ratioX, to.W));
        var height = (int)Math.Round(Math.Min(rect.H * ratioY, to.H));
        var left = to.Left + (int)Math.Round((rect.Left - from.Left) * ratioX);
        var top = to.Top + (int)Math.Round((rect.Top - from.Top) * ratioY);
        left = Math.Max(to.Left, Math.Min(left, to.Right - width));
        top = Math.Max(to.Top, Math.Min(top, to.Bottom - height));

        // These are the SWP_NOZORDER and SWP_NOACTIVATE flags: the window keeps its stacking order
        // and is not activated by the move.
        const uint noZOrder = 0x0004, noActivate = 0x0010;
        var placed = Native.SetWindowPos(hWnd, IntPtr.Zero, left, top, width, height, noZOrder | noActivate);
        if (wasMaximized) Native.ShowWindow(hWnd, Native.SW_MAXIMIZE);
        return placed;
    }

    public static void LaunchOnDisplay(string path, string arguments, string workingDirectory, int display)
    {
        // Windows that already exist for this exe are recorded before launch, so they are not
        // mistaken for the new app's window.
        var before = new HashSet<IntPtr>(WindowsOfPath(path));
        var (ok, _) = Launch(path, arguments, workingDirectory);
        // A display number of zero or less means launch only, with no placement.
        if (!ok || display <= 0) return;
        _ = Task.Run(async () =>
        {
            var target = Displays.ByNumber(display);
            if (target == null) return;
            // Polls every 300 ms for up to 40 tries (about 12 s). The first new window found gets
            // another 400 ms to settle, is moved, and then the task ends whether or not the move
            // worked. If no new window appears in time, the task ends without logging.
            for (var attempt = 0; attempt < 40; attempt++)
            {
                await Task.Delay(300);
                foreach (var hWnd in WindowsOfPath(path))
                {
                    if (before.Contains(hWnd)) continue;
                    await Task.Delay(400);
                    try { if (MoveWindow(hWnd, target)) Log.Write($"Opened {Path.GetFileName(path)} on display {display}"); }
                    catch (Exception e) { Log.Write("Place failed: " + e.Message); }
                    return;
                }
            }
        });
    }

    /// <summary>
    /// Matches on full path or on bare file name, so a same-named exe in another folder also
    /// counts. Only visible, unowned windows with a title are collected.
    /// </summary>
    private static List<IntPtr> WindowsOfPath(string path)
    {
        var result = new List<IntPtr>();
        var exe = Path.GetFileName(path);
        Native.EnumWindows((hWnd, _) =>
        {
            if (!Native.IsWindowVisible(hWnd)) return true;
            if (Native.GetWindow(hWnd, Native.GW_OWNER) != IntPtr.Zero) return true;
            if (Native.WindowText(hWnd).Length == 0) return true;
            Native.GetWindowThreadProcessId(hWnd, out var pid);
            if (pid == 0) return true;
            var windowPath = Native.ProcessPath(pid);
            if (windowPath.Length == 0) return true;
            if (windowPath.Equals(path, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(windowPath).Equals(exe, StringComparison.OrdinalIgnoreCase)) result.Add(hWnd);
            return true;
        }, IntPtr.Zero);
        return result;
    }

    /// <summary>
    /// Only windows of this exact pid are collected, not those of the app's other Pids. Untitled
    /// windows are included, unlike in WindowsOfPath.
    /// </summary>
    private static List<IntPtr> WindowsOf(int pid)
    {
        var result = new List<IntPtr>();
        Native.EnumWindows((hWnd, _) =>
        {
            if (!Native.IsWindowVisible(hWnd)) return true;
            if (Native.GetWindow(hWnd, Native.GW_OWNER) != IntPtr.Zero) return true;
            Native.GetWindowThreadProcessId(hWnd, out var windowPid);
            if (windowPid == pid) result.Add(hWnd);
            return true;
        }, IntPtr.Zero);
        return result;
    }
}
