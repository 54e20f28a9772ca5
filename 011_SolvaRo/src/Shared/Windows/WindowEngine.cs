/*
 * Keeps a live list of the desktop's top-level app windows and carries out actions on them. Start
 * runs a dedicated STA thread that owns a hidden window and its message loop. Watch, Poke and
 * RefreshAsync post messages to that window, so hooks, timers and the per-window caches are only
 * touched on that thread. Window events and shell notifications arm a debounce timer through Soon,
 * and its expiry runs Refresh, which builds a snapshot, publishes it and completes pending
 * waiters. Act and Launch run on the caller's thread, serialize on a lock, read only the published
 * snapshot, then poke for a follow-up refresh.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace SolvaRo.Shared.Windows;

/// <summary>
/// The desktop side of the window strip.
///
/// Event driven. A message window on its own STA thread receives WinEvents (delivered to the
/// installing thread), shell hook messages (HSHELL_WINDOWCREATED, WINDOWDESTROYED, ACTIVATED,
/// RUDEAPPACTIVATED, FLASH) and display changes. A fifteen second safety timer refreshes as well,
/// in case an event is dropped.
///
/// Every refresh runs through the same place (Refresh). Windows are ordered by when they were
/// first seen, and the snapshot is only broadcast when its signature actually changed.
/// </summary>
public sealed class WindowEngine : IDisposable
{
    /// <summary>
    /// Private message ids posted from other threads; WndProc handles them on the engine thread.
    /// </summary>
    private const uint WM_APP_WATCH = 0x0401;
    private const uint WM_APP_POKE = 0x0402;
    private const uint WM_APP_REFRESH = 0x0403;
    /// <summary>
    /// Timer ids come back in WM_TIMER's wParam, which lets WndProc tell the one-shot debounce
    /// timer from the periodic safety timer.
    /// </summary>
    private const nint TIMER_DEBOUNCE = 1;
    private const nint TIMER_SAFETY = 2;

    private const int HSHELL_WINDOWCREATED = WinApi.HSHELL_WINDOWCREATED;
    private const int HSHELL_WINDOWDESTROYED = WinApi.HSHELL_WINDOWDESTROYED;
    private const int HSHELL_WINDOWACTIVATED = WinApi.HSHELL_WINDOWACTIVATED;
    private const int HSHELL_RUDEAPPACTIVATED = 0x8004;
    private const int HSHELL_FLASH = 0x8006;
    private const uint EVENT_SYSTEM_MOVESIZEEND = 0x000B;

    /// <summary>
    /// Returned when a change is refused on a window flagged as elevated, or when posting to it
    /// fails with access denied.
    /// </summary>
    private const string AdminWhy =
        "That window runs as administrator, so Windows won't let SolvaRo change it.";

    private readonly Action<string> _log;
    private readonly AppIcons _icons;
    private readonly AppRegistry _registry;
    /// <summary>
    /// When this process is elevated itself, no window is flagged Admin, because the flag marks
    /// windows this process cannot change.
    /// </summary>
    private readonly bool _selfElevated;
    /// <summary>
    /// Serializes Act and Launch so that foreground and input sequences from different caller
    /// threads don't interleave.
    /// </summary>
    private readonly object _actGate = new();
    private Thread? _thread;
    private volatile bool _watching;
    private nint _hwnd;
    private uint _shellMsg;
    /// <summary>
    /// An eight-character random suffix gives each instance its own class name, so RegisterClassExW
    /// doesn't fail on a name already registered.
    /// </summary>
    private readonly string _class = "SolvaRo.WindowsFeed." + Guid.NewGuid().ToString("N")[..8];
    private Snapshot? _current;
    /// <summary>
    /// Increments once per newly seen window; _seen stores the value each handle got, which fixes
    /// the strip order.
    /// </summary>
    private long _seq;
    /// <summary>
    /// Tick deadline of the armed debounce timer, or 0 when none is armed; Soon compares new
    /// requests against it.
    /// </summary>
    private long _due;

    private readonly List<nint> _hooks = new();
    private WinApi.WndProc? _wndProc;
    private WinApi.WinEventProc? _eventProc;
    /// <summary>
    /// Only filled when AppIdentity reports the result cacheable; entries go when their window
    /// leaves the enumeration.
    /// </summary>
    private readonly Dictionary<nint, long> _seen = new();
    private readonly Dictionary<nint, AppId> _ident = new();
    /// <summary>
    /// Windows that flashed while not in front; cleared on activation, foreground, destruction or
    /// disappearance.
    /// </summary>
    private readonly HashSet<nint> _flash = new();
    /// <summary>
    /// Elevation per process id, so IsElevated runs once per process; pruned in Build when a pid
    /// has no listed window.
    /// </summary>
    private readonly Dictionary<uint, bool> _admin = new();
    /// <summary>
    /// Swapped as a whole array by SetPins on a caller thread and read by Build on the engine
    /// thread.
    /// </summary>
    private volatile PinRef[] _pins = Array.Empty<PinRef>();
    /// <summary>
    /// JSON of the last published snapshot; Unhook empties it, so the first snapshot after
    /// re-watching always counts as changed.
    /// </summary>
    private string _sig = "";

    public event Action<Snapshot>? Changed;
    /// <summary>
    /// Null until the first Refresh publishes, so callers such as Act use ?. on it.
    /// </summary>
    public Snapshot Current => Volatile.Read(ref _current)!;
    public bool Watching => _watching;
    /// <summary>Why the engine could not set up its message window; null once it has one.</summary>
    public string? Failure { get; private set; }
    private readonly object _waitGate = new();
    /// <summary>
    /// RefreshAsync callers waiting for the next Refresh; guarded by _waitGate because they are
    /// added from other threads.
    /// </summary>
    private readonly List<TaskCompletionSource<Snapshot>> _waiters = new();
    /// <summary>
    /// Set once Run finishes setup, whether it succeeded or failed.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new(false);

    public WindowEngine(string dataDir, Action<string> log)
    {
        _log = log;
        _icons = new AppIcons(dataDir, log);
        _registry = new AppRegistry(dataDir, log);
        _selfElevated = WinApi.IsElevated((uint)Environment.ProcessId);
    }

    /// <summary>Call once. Owns the engine thread and its message pump.</summary>
    public void Start()
    {
        // A second call is ignored while a thread object exists.
        if (_thread != null) return;
        _thread = new Thread(Run) { IsBackground = true, Name = "windows engine" };
        try { _thread.SetApartmentState(ApartmentState.STA); }
        catch (Exception ex)
        {
            // Without an STA thread there is no message window: the engine stays idle, as after a
            // failed setup, and says why.
            _thread = null;
            Failed(ex.Message);
            return;
        }
        _thread.Start();
        // Waits up to 3 s for setup; until _hwnd is set, Watch, Poke and RefreshAsync find no
        // window and do nothing beyond returning Current.
        _ready.Wait(3000);
    }

    public void Dispose()
    {
        var h = _hwnd;
        // WM_CLOSE makes WndProc unhook and destroy the window, whose WM_DESTROY posts the quit
        // message that ends Run's loop.
        if (h != 0) WinApi.PostMessageW(h, WinApi.WM_CLOSE, 0, 0);
        _thread?.Join(3000);
        _registry.Save(true);
        // Any caller still in RefreshAsync gets the last snapshot instead of waiting out its
        // timeout.
        CompleteWaiters(Current);
    }

    /// <summary>Turns the event hooks and the shell hook on or off.</summary>
    public void Watch(bool on)
    {
        var h = _hwnd;
        // Posted rather than called directly, so the hooks are installed on the engine thread,
        // where out-of-context WinEvents are then delivered.
        if (h != 0) WinApi.PostMessageW(h, WM_APP_WATCH, on ? 1 : 0, 0);
    }

    /// <summary>Ask for a refresh. Bursts coalesce into one, quick gestures stay snappy.</summary>
    public void Poke(int ms = 40)
    {
        var h = _hwnd;
        // The delay travels in wParam; WndProc hands it to Soon.
        if (h != 0) WinApi.PostMessageW(h, WM_APP_POKE, ms, 0);
    }

    /// <summary>Refresh now and return the result. For startup and for clients that just
    /// connected and need the windows that already exist.</summary>
    public async Task<Snapshot> RefreshAsync(int timeoutMs = 2500)
    {
        // Continuations run asynchronously so that completing this source in CompleteWaiters does
        // not run awaiting code on the message pump.
        var tcs = new TaskCompletionSource<Snapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before posting, so a Refresh that runs right after the post cannot miss this
        // waiter.
        lock (_waitGate) _waiters.Add(tcs);
        var h = _hwnd;
        if (h == 0 || !WinApi.PostMessageW(h, WM_APP_REFRESH, 0, 0))
        {
            lock (_waitGate) _waiters.Remove(tcs);
            // Without a window, or if the post fails, the caller gets the published snapshot,
            // which is null before any refresh.
            return Current;
        }
        try
        {
            return await tcs.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs));
        }
        catch (TimeoutException)
        {
            // On timeout the waiter is removed; a later Refresh would otherwise still hold it in
            // the list.
            lock (_waitGate) _waiters.Remove(tcs);
            return Current;
        }
    }

    /// <summary>The pinned apps, in order, without duplicates.</summary>
    public void SetPins(IEnumerable<PinRef> pins)
    {
        // The first pin with each Key wins and order of first appearance is kept, capped at 200:
        // keys A, B, A, C give A, B, C.
        _pins = pins.GroupBy(p => p.Key).Select(g => g.First()).Take(200).ToArray();
        Poke(30);
    }

    public byte[]? IconPng(string id) => _icons.Png(id);

    /// <summary>Act on a window. Callers handle not-found; actions stay advisory.</summary>
    public ActResult Act(string act, string id, string side = "", int mon = 0)
    {
        // The id is the decimal handle string Build wrote; the window must be in the published
        // snapshot and still exist.
        if (!long.TryParse(id, out var lv)) return ActResult.Fail("No window.");
        var h = (nint)lv;
        var win = Current?.Windows.FirstOrDefault(x => x.Id == id);
        if (win == null || !WinApi.IsWindow(h))
        {
            // A short poke so the closed window drops out of the strip quickly.
            Poke(10);
            return ActResult.Fail("That window has closed.");
        }

        ActResult r;
        lock (_actGate)
        {
            // "toggle" minimizes a window that is already in front and not minimized, and
            // otherwise brings it forward.
            r = act switch
            {
                "toggle" => WinApi.GetForegroundWindow() == h && !WinApi.IsIconic(h)
                    ? Minimize(h)
                    : Bring(h),
                "switch" => Bring(h),
                "minimize" => Minimize(h),
                "maximize" => Maximize(h, win.Admin),
                "restore" => Restore(h),
                "close" => Close(h, win.Admin),
                "snap" => Snap(h, side == "right", win.Admin),
                "move" => MoveTo(h, mon, win.Admin),
                _ => ActResult.Fail("Unknown action."),
            };
        }
        // Default 40 ms delay so the strip reflects the window's new state.
        Poke();
        return r;
    }

    /// <summary>Open an app the strip has seen before. Packaged apps open through
    /// shell:AppsFolder, everything else from the executable that was seen running.</summary>
    public ActResult Launch(string key, string aumid)
    {
        var target = "";
        var dir = "";
        // A known registry entry is tried first: its AUMID when the shell still resolves it, else
        // the executable path seen running.
        if (key.Length > 0 && _registry.TryGet(key, out var e))
        {
            if (e.Aumid.Length > 0 && Shell.App(e.Aumid) != null)
                target = "shell:AppsFolder\\" + e.Aumid;
            else if (e.Path.Length > 0)
            {
                target = e.Path;
                dir = Path.GetDirectoryName(e.Path) ?? "";
            }
        }
        // The caller's AUMID is the fallback when the registry gives nothing usable.
        if (target.Length == 0 && aumid.Length > 0 && Shell.App(aumid) != null)
            target = "shell:AppsFolder\\" + aumid;
        if (target.Length == 0)
            return ActResult.Fail("Taskbar can open an app after it has seen it running. Open it from Windows this once.");
        // Anything not opened through shell: must be an existing file ending in .exe.
        if (!target.StartsWith("shell:", StringComparison.Ordinal)
            && (!File.Exists(target) || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
            return ActResult.Fail("That app isn't installed any more.");

        try
        {
            lock (_actGate)
            {
                Nudge();
                // After Nudge, -1 lets any process take the foreground, so the launched app can
                // come to the front.
                WinApi.AllowSetForegroundWindow(-1);
                var psi = new ProcessStartInfo(target) { UseShellExecute = true, WorkingDirectory = dir };
                // The Process object is released at once; only the launch itself matters here.
                Process.Start(psi)?.Dispose();
            }
            // A longer delay gives the new app time to create its first window before the refresh.
            Poke(400);
            return ActResult.Done;
        }
        catch (Exception ex)
        {
            // Only the first line of the exception message goes back to the caller.
            return ActResult.Fail("Couldn't open it: " + ex.Message.Split('\n')[0]);
        }
    }

    private void Run()
    {
        try
        {
            // The delegate is kept in a field so the collector doesn't reclaim it while native
            // code holds its function pointer.
            _wndProc = WndProc;
            var wc = new WinApi.WNDCLASSEX
            {
                cbSize = Marshal.SizeOf<WinApi.WNDCLASSEX>(),
                lpfnWndProc = _wndProc,
                hInstance = WinApi.GetModuleHandleW(null),
                lpszClassName = _class,
            };
            if (WinApi.RegisterClassExW(ref wc) == 0)
            {
                Failed("no window class (" + Marshal.GetLastWin32Error() + ")");
                return;
            }
            // A hidden, zero-size top-level window; unlike a message-only window, a top-level one
            // receives broadcasts such as WM_DISPLAYCHANGE.
            _hwnd = WinApi.CreateWindowExW(0, _class, "SolvaRo windows feed", 0,
                0, 0, 0, 0, 0, 0, wc.hInstance, 0);
            if (_hwnd == 0)
            {
                Failed("no feed window (" + Marshal.GetLastWin32Error() + ")");
                return;
            }
            // The shell hook message id is assigned at run time; 0 means it failed, which WndProc
            // checks before comparing.
            _shellMsg = WinApi.RegisterWindowMessageW("SHELLHOOK");
        }
        catch (Exception ex)
        {
            // An exception on this thread would end the process; a missing entry point is a
            // failed setup like any other.
            _hwnd = 0;
            Failed(ex.Message);
            return;
        }
        finally { _ready.Set(); }

        // GetMessageW returns 0 for WM_QUIT and -1 on error; either ends the loop.
        while (WinApi.GetMessageW(out var msg, 0, 0, 0) > 0)
        {
            WinApi.TranslateMessage(ref msg);
            WinApi.DispatchMessageW(ref msg);
        }
        // Clearing the handle turns Watch, Poke and RefreshAsync into no-ops after shutdown.
        _hwnd = 0;
        WinApi.UnregisterClassW(_class, WinApi.GetModuleHandleW(null));
    }

    private void Failed(string why)
    {
        Failure = why;
        _log("windows: " + why);
    }

    private nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        // Exceptions are logged and the message falls through to DefWindowProcW, so no managed
        // exception unwinds into the native caller.
        try
        {
            // The shell message id is not a constant, so it is tested before the switch instead of
            // as a case label.
            if (msg == _shellMsg && _shellMsg != 0)
            {
                OnShell((int)wParam, lParam);
                return 0;
            }
            switch (msg)
            {
                case WinApi.WM_TIMER:
                    if (wParam == TIMER_DEBOUNCE)
                    {
                        // Killing the timer makes the debounce one-shot; resetting _due lets the
                        // next Soon arm a fresh one.
                        WinApi.KillTimer(hWnd, TIMER_DEBOUNCE);
                        _due = 0;
                        Refresh(false);
                    }
                    else if (wParam == TIMER_SAFETY) Refresh(false);
                    return 0;

                case WM_APP_POKE:
                    Soon((int)wParam);
                    return 0;
                case WM_APP_WATCH:
                    if (wParam != 0) Hook(); else Unhook();
                    return 0;
                case WM_APP_REFRESH:
                    Refresh(true);
                    return 0;

                // Uses break, not return, so DefWindowProcW also handles the message after the
                // monitor cache is dropped and a refresh is scheduled.
                case WinApi.WM_DISPLAYCHANGE:        // a monitor came, went, or changed mode
                    Monitors.Invalidate();
                    Soon(300);
                    break;

                case WinApi.WM_CLOSE:
                    // Unhooks while the window still exists, because shell hook deregistration and
                    // KillTimer need its handle.
                    Unhook();
                    WinApi.DestroyWindow(hWnd);
                    return 0;
                case WinApi.WM_DESTROY:
                    WinApi.PostQuitMessage(0);
                    return 0;
            }
        }
        catch (Exception ex) { _log("windows: " + ex.Message); }
        return WinApi.DefWindowProcW(hWnd, msg, wParam, lParam);
    }

    // ---------------- watching ----------------

    private void Hook()
    {
        // Idempotent; it also does nothing without a message window.
        if (_watching || _hwnd == 0) return;
        _watching = true;
        // Kept in a field for the same lifetime reason as _wndProc, and reused across re-watching.
        _eventProc ??= OnWinEvent;
        var ranges = new (uint lo, uint hi)[]
        {
            (WinApi.EVENT_SYSTEM_FOREGROUND, WinApi.EVENT_SYSTEM_FOREGROUND),
            (EVENT_SYSTEM_MOVESIZEEND, EVENT_SYSTEM_MOVESIZEEND),
            (0x0016, 0x0017),                // minimize start / end
            (WinApi.EVENT_OBJECT_CLOAKED, WinApi.EVENT_OBJECT_UNCLOAKED),
        };
        // One hook per event range; a range whose hook fails is skipped and the others still work.
        foreach (var set in ranges)
        {
            // Global, out of context
            var h = WinApi.SetWinEventHook(set.lo, set.hi, 0, _eventProc, 0, 0,
                WinApi.WINEVENT_OUTOFCONTEXT);
            if (h != 0) _hooks.Add(h);
        }
        if (!WinApi.RegisterShellHookWindow(_hwnd))
            _log("windows: Windows refused the shell hook; relying on window events");

        // Fifteen-second periodic refresh, independent of any events.
        WinApi.SetTimer(_hwnd, TIMER_SAFETY, 15000, 0);
        _log("windows: watching windows");
        // Forced, so the snapshot is republished and waiters complete even when nothing changed.
        Refresh(true);
    }

    private void Unhook()
    {
        if (!_watching) return;
        _watching = false;
        foreach (var h in _hooks) WinApi.UnhookWinEvent(h);
        _hooks.Clear();
        if (_hwnd != 0)
        {
            WinApi.DeregisterShellHookWindow(_hwnd);
            WinApi.KillTimer(_hwnd, TIMER_SAFETY);
            WinApi.KillTimer(_hwnd, TIMER_DEBOUNCE);
        }
        _due = 0;
        // With the signature empty, the first snapshot after watching again raises Changed.
        _sig = "";
        _registry.Save(true);
        _log("windows: stopped watching windows");
    }

    /// <summary>Debounce: a burst of events (flashing taskbar, cascading creation) becomes
    /// one refresh. Closing/moving/activation update sooner.</summary>
    private void Soon(int ms)
    {
        // Keeps the earliest deadline. At t=1000, Soon(120) arms 1120; Soon(25) at 1010 re-arms to
        // 1035, since SetTimer with the same id replaces it; Soon(80) at 1020 gives 1100, later
        // than 1035, and is ignored.
        if (!_watching || _hwnd == 0) return;
        var due = Environment.TickCount64 + ms;
        if (_due != 0 && _due <= due) return;
        _due = due;
        // Math.Max keeps a zero or negative delay at 1 ms.
        WinApi.SetTimer(_hwnd, TIMER_DEBOUNCE, (uint)Math.Max(1, ms), 0);
    }

    private void OnWinEvent(nint hook, uint ev, nint hWnd, int idObject, int idChild,
        uint thread, uint time)
    {
        try
        {
            // Object-level events (idObject != OBJID_WINDOW) are cursors, carets and accessible
            // objects; React only to whole windows.
            if (idObject != 0 || idChild != 0 || hWnd == 0) return;
            // Activation clears a window's flash mark and refreshes sooner than other events.
            if (ev == WinApi.EVENT_SYSTEM_FOREGROUND)
            {
                _flash.Remove(hWnd);
                Soon(25);
            }
            else Soon(80);
        }
        catch { }
    }

    private void OnShell(int code, nint hWnd)
    {
        switch (code)
        {
            case HSHELL_WINDOWACTIVATED:
            case HSHELL_RUDEAPPACTIVATED:
                _flash.Remove(hWnd);
                Soon(25);
                return;
            case HSHELL_WINDOWDESTROYED:
                _flash.Remove(hWnd);
                Soon(40);
                return;
            case HSHELL_WINDOWCREATED:
                Soon(60);
                return;
            case HSHELL_FLASH:
                // For shell hooks lParam carries the window; a flash from the window already in
                // front is not marked.
                if (hWnd != 0 && hWnd != WinApi.GetForegroundWindow()) _flash.Add(hWnd);
                Soon(25);
                return;
            // Anything else, a redrawn title for one
            default: Soon(120); return;
        }
    }

    // ---------------- building and publishing ----------------

    /// <summary>One diff, everything else reads the published snapshot.</summary>
    private void Refresh(bool force)
    {
        Snapshot snap;
        // If building fails, waiters get the previous snapshot and nothing is published.
        try { snap = Build(); }
        catch (Exception ex)
        {
            _log("windows: refresh: " + ex.Message);
            CompleteWaiters(Current);
            return;
        }

        // The signature is the whole snapshot serialized, so a change to any title, state,
        // monitor, app or pin counts.
        var sig = JsonSerializer.Serialize(snap);
        var changed = sig != _sig;
        // Forced refreshes republish an unchanged snapshot, but only a real change raises Changed.
        if (changed || force)
        {
            _sig = sig;
            Volatile.Write(ref _current, snap);
        }
        CompleteWaiters(snap);

        if (changed)
        {
            try { Changed?.Invoke(snap); }
            catch (Exception ex) { _log("windows: " + ex.Message); }
        }
        _registry.Save(false);
    }

    private void CompleteWaiters(Snapshot? snap)
    {
        List<TaskCompletionSource<Snapshot>> done;
        lock (_waitGate)
        {
            // Copied and cleared under the lock, then completed outside it, so continuations never
            // run while the lock is held.
            done = new List<TaskCompletionSource<Snapshot>>(_waiters);
            _waiters.Clear();
        }
        foreach (var w in done) w.TrySetResult(snap!);
    }

    private Snapshot Build()
    {
        var fg = WinApi.GetForegroundWindow();
        var raws = new List<Raw>();
        var title = new StringBuilder(512);

        WinApi.EnumWindows((h, _) =>
        {
            // Top-level, real windows
            if (!WinApi.IsWindowVisible(h) || WinApi.GetWindow(h, WinApi.GW_OWNER) != 0) return true;
            var ex = WinApi.GetWindowLongPtrW(h, WinApi.GWL_EXSTYLE);
            // Tool windows are skipped unless they also carry WS_EX_APPWINDOW.
            if ((ex & WinApi.WS_EX_APPWINDOW) == 0 && (ex & WinApi.WS_EX_TOOLWINDOW) != 0) return true;

            if (WinApi.IsCloaked(h)) return true; // another desktop, or suspended on purpose

            title.Clear();
            // Titles are read into a 512-character buffer; windows with no title, or only
            // whitespace, are not listed.
            if (WinApi.GetWindowTextW(h, title, title.Capacity) <= 0) return true;
            var name = title.ToString().Trim();
            if (name.Length == 0) return true;

            var cls = WinApi.ClassName(h);
            if (cls is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") return true;

            var min = WinApi.IsIconic(h);
            // Restored or maximized windows smaller than 80×60 are skipped; minimized windows skip
            // this size check.
            if (!min && WinApi.GetWindowRect(h, out var wr) && (wr.Width < 80 || wr.Height < 60)) return true;

            WinApi.GetWindowThreadProcessId(h, out var pid);
            if (pid == 0) return true;

            raws.Add(new Raw(h, pid, name, min, !min && WinApi.IsZoomed(h)));
            return true;
        }, 0);

        // Each new handle gets the next sequence number; handles no longer enumerated leave every
        // per-window cache, so a reused handle value starts fresh.
        var present = new HashSet<nint>(raws.Select(r => r.Hwnd));
        foreach (var r in raws)
            if (!_seen.ContainsKey(r.Hwnd)) _seen[r.Hwnd] = ++_seq;
        foreach (var h in _seen.Keys.Where(h => !present.Contains(h)).ToList())
        {
            _seen.Remove(h);
            _ident.Remove(h);
            _flash.Remove(h);
        }

        // Oldest first: the strip keeps its order no matter what window is in front
        raws.Sort((a, b) => _seen[a.Hwnd].CompareTo(_seen[b.Hwnd]));

        // Per-build cache of path and name by process id, so several windows of one process look
        // them up once.
        var procInfo = new Dictionary<uint, (string path, string name)>();
        var apps = new Dictionary<string, AppEntry>();
        var wins = new List<WindowEntry>();
        var pids = new HashSet<uint>();

        foreach (var r in raws)
        {
            if (!_ident.TryGetValue(r.Hwnd, out var ai))
            {
                if (!procInfo.TryGetValue(r.Pid, out var info))
                {
                    var file = WinApi.ProcessPath(r.Pid);
                    var procName = file.Length > 0
                        ? Path.GetFileNameWithoutExtension(file)
                        : "";
                    if (procName.Length == 0)
                    {
                        // When the image path yields no name, the process name from
                        // System.Diagnostics is the fallback; an exited process leaves it empty.
                        try { using var p = Process.GetProcessById((int)r.Pid); procName = p.ProcessName; }
                        catch { }
                    }
                    procInfo[r.Pid] = info = (file, procName);
                }
                var (path, exe) = info;

                // Unnamed processes and the shell's own experience host are not apps.
                if (exe.Length == 0 ||
                    exe.Equals("ApplicationFrameHost", StringComparison.OrdinalIgnoreCase)
                        && r.Title == "Windows Shell Experience Host")
                    continue;

                // Identities that are not cacheable are worked out again on every refresh.
                ai = AppIdentity.Identify(r.Hwnd, r.Pid, path, exe, out var cacheable);
                if (cacheable) _ident[r.Hwnd] = ai;
            }

            // One AppEntry per app key, and the registry notes each key once per build.
            if (!apps.ContainsKey(ai.Key))
            {
                apps[ai.Key] = new AppEntry(ai.Label, ai.Path, ai.Aumid, _icons.IdFor(ai.Key, ai.Path, ai.Aumid));
                _registry.Note(ai);
            }
            pids.Add(r.Pid);
            if (r.Hwnd == fg) _flash.Remove(r.Hwnd);

            // The window id is the decimal handle that Act parses back; the monitor id is 0 when
            // the monitor is unknown.
            wins.Add(new WindowEntry(
                r.Hwnd.ToString(), ai.Key, r.Title,
                Monitors.Of(r.Hwnd)?.Id ?? 0,
                r.Min ? "min" : r.Max ? "max" : "normal",
                _flash.Contains(r.Hwnd),
                !_selfElevated && Admin(r.Pid)));
        }
        // Drops elevation results for processes that have no listed window this time.
        foreach (var p in _admin.Keys.Where(p => !pids.Contains(p)).ToList()) _admin.Remove(p);

        // Pins: live ones refer to their running button; the rest resolve from the registry
        // (or the shell, for an app that has never run). A pin with nothing to open is dropped
        // now; the instant it has something, the strip gets it back.
        var pins = new Dictionary<string, PinEntry>();
        // Each pin resolves from its running app, else from the registry, else from the shell by
        // AUMID; a pin none of these resolves is left out.
        foreach (var p in _pins)
        {
            if (pins.ContainsKey(p.Key)) continue;
            if (apps.TryGetValue(p.Key, out var a))
                pins[p.Key] = new PinEntry(a.Label, a.Icon);
            else if (_registry.TryGet(p.Key, out var e))
                pins[p.Key] = new PinEntry(e.Label, _icons.IdFor(p.Key, e.Path, e.Aumid));
            else if (p.Aumid.Length > 0)
            {
                var app = Shell.App(p.Aumid);
                if (app != null) pins[p.Key] = new PinEntry(app.Name, _icons.IdFor(p.Key, "", p.Aumid));
            }
        }

        return new Snapshot(
            present.Contains(fg) && wins.Any(w => w.Id == fg.ToString()) ? fg.ToString() : "",
            Monitors.All(),
            apps,
            wins,
            pins);
    }

    private bool Admin(uint pid)
    {
        if (!_admin.TryGetValue(pid, out var v)) _admin[pid] = v = WinApi.IsElevated(pid);
        return v;
    }

    // ---------------- actions ----------------

    private static ActResult Bring(nint h)
    {
        // A minimized window is restored first so that bringing it forward also shows it.
        if (WinApi.IsIconic(h)) WinApi.ShowWindowAsync(h, WinApi.SW_RESTORE);
        Nudge();
        if (WinApi.SetForegroundWindow(h) && InFront(h)) return ActResult.Done;

        // An Alt tap counts as our input, which lets us take the foreground.
        WinApi.keybd_event(0x12, 0, 1, 0);
        WinApi.SetForegroundWindow(h);
        WinApi.keybd_event(0x12, 0, 3, 0);
        if (InFront(h)) return ActResult.Done;

        // Last resort: share input state with whoever is in front.
        var front = WinApi.GetForegroundWindow();
        // Attaches this thread's input to the foreground window's thread, unless there is none or
        // it is this thread, and detaches in the finally block.
        var frontThread = front == 0 ? 0u : WinApi.GetWindowThreadProcessId(front, out _);
        var me = WinApi.GetCurrentThreadId();
        var attached = frontThread != 0 && frontThread != me && WinApi.AttachThreadInput(me, frontThread, true);
        try
        {
            WinApi.BringWindowToTop(h);
            if (!WinApi.SetForegroundWindow(h)) WinApi.SwitchToThisWindow(h, true);
        }
        finally
        {
            if (attached) WinApi.AttachThreadInput(me, frontThread, false);
        }
        return InFront(h) ? ActResult.Done
            : ActResult.Fail("Windows wouldn't bring that window to the front.");
    }

    /// <summary>An empty mouse input: Windows then treats this process as the one the user
    /// last interacted with and lets it change the foreground.</summary>
    private static void Nudge()
    {
        var input = default(WinApi.MOUSEINPUT64);
        WinApi.SendInput(1, ref input, Marshal.SizeOf<WinApi.MOUSEINPUT64>());
    }

    private static bool InFront(nint h)
    {
        // Checks up to ten times, 20 ms apart, so it gives up after roughly 200 ms.
        for (var i = 0; i < 10; i++)
        {
            if (WinApi.GetForegroundWindow() == h) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    private static bool Until(Func<bool> done, int ms)
    {
        // Polls every 20 ms and checks once more at the end; with ms = 300 that is 15 checks in
        // the loop plus the final one.
        for (var waited = 0; waited < ms; waited += 20)
        {
            if (done()) return true;
            Thread.Sleep(20);
        }
        return done();
    }

    private static ActResult Minimize(nint h)
    {
        // ShowWindowAsync does not wait for the target window, so Done means the request was
        // accepted.
        return WinApi.ShowWindowAsync(h, WinApi.SW_MINIMIZE) ? ActResult.Done : ActResult.Fail("Windows didn't minimize that window.");
    }

    private static ActResult Maximize(nint h, bool admin)
    {
        if (!WinApi.ShowWindowAsync(h, WinApi.SW_MAXIMIZE))
            return ActResult.Fail(admin ? AdminWhy : "Windows didn't maximize that window.");
        // Waits up to 300 ms for the maximize to take effect before bringing the window forward.
        Until(() => WinApi.IsZoomed(h), 300);
        Bring(h);
        return ActResult.Done;
    }

    private static ActResult Restore(nint h)
    {
        WinApi.ShowWindowAsync(h, WinApi.SW_RESTORE);
        Until(() => !WinApi.IsIconic(h) && !WinApi.IsZoomed(h), 300);
        return Bring(h);
    }

    private static ActResult Close(nint h, bool admin)
    {
        // Posts the same close command the window menu sends, so the app can still prompt or
        // refuse; Done only means it was posted.
        return WinApi.PostMessageW(h, WinApi.WM_SYSCOMMAND, WinApi.SC_CLOSE, 0)
            ? ActResult.Done
            : ActResult.Fail(admin || Marshal.GetLastWin32Error() == WinApi.ERROR_ACCESS_DENIED
                ? AdminWhy
                : "That window didn't take the request.");
    }

    private static ActResult Snap(nint h, bool right, bool admin)
    {
        var mon = Monitors.Of(h);
        if (mon == null) return ActResult.Fail("Windows didn't say which monitor that window is on.");
        if (WinApi.IsIconic(h) || WinApi.IsZoomed(h))
        {
            WinApi.ShowWindowAsync(h, WinApi.SW_RESTORE);
            Until(() => !WinApi.IsIconic(h) && !WinApi.IsZoomed(h), 400);
        }
        var wa = mon.Work;
        // Halves the work area: width 1921 at left 0 gives the left half x 0, w 960 and the right
        // half x 960, w 961.
        var half = wa.Width / 2;
        int x = right ? wa.Left + half : wa.Left;
        int y = wa.Top;
        int w = right ? wa.Width - half : half;
        int hgt = wa.Height;

        // Extended frame bounds include the invisible resize borders, so the frames themselves
        // land on the work area's pixels instead of bleeding off the monitor.
        if (WinApi.GetWindowRect(h, out var outer) &&
            WinApi.DwmGetWindowAttribute(h, WinApi.DWMWA_EXTENDED_FRAME_BOUNDS,
                out WinApi.RECT inner, Marshal.SizeOf<WinApi.RECT>()) == 0)
        {
            // For an outer rect of 100..900 and a visible frame of 107..893, l and r are 7, so x
            // moves left 7 and w grows by 14.
            var l = inner.Left - outer.Left;
            var t = inner.Top - outer.Top;
            var r = outer.Right - inner.Right;
            var b = outer.Bottom - inner.Bottom;
            x -= l; y -= t; w += l + r; hgt += t + b;
        }

        // Moves without activating or changing z-order; Bring then activates the window
        // separately.
        var ok = WinApi.SetWindowPos(h, 0, x, y, w, hgt, WinApi.SWP_NOZORDER | WinApi.SWP_NOACTIVATE);
        Bring(h);
        return ok ? ActResult.Done
            : ActResult.Fail(admin ? AdminWhy : "Windows didn't move that window.");
    }

    private static ActResult MoveTo(nint h, int monId, bool admin)
    {
        var to = Monitors.ById(monId);
        if (to == null) return ActResult.Fail("That monitor isn't connected any more.");

        var from = Monitors.Of(h);
        // Moving a window to the monitor it is already on only brings it forward.
        if (from != null && from.Id == to.Id) return Bring(h);

        var wp = new WinApi.WINDOWPLACEMENT { length = Marshal.SizeOf<WinApi.WINDOWPLACEMENT>() };
        // A window also counts as maximized when its stored placement says so, and it is maximized
        // again once it reaches the new monitor.
        var zoomed = WinApi.IsZoomed(h) || (WinApi.GetWindowPlacement(h, ref wp) && wp.showCmd == WinApi.SW_MAXIMIZE);
        if (WinApi.IsIconic(h) | zoomed)
        {
            WinApi.ShowWindowAsync(h, WinApi.SW_RESTORE);
            Until(() => !WinApi.IsIconic(h) && !WinApi.IsZoomed(h), 400);
        }

        if (!WinApi.GetWindowRect(h, out var r)) return ActResult.Fail("That window has closed.");

        // With no known source monitor, the target's work area stands in, so the scale is 1.
        var src = from?.Work ?? to.Work;
        var dst = to.Work;
        // Work area 1920×1040 at 0,0 to 2560×1400 at 1920,0: window 800×600 at 100,50 becomes
        // 1067×808 at 2053,67.
        double sx = (double)dst.Width / Math.Max(1, src.Width);
        double sy = (double)dst.Height / Math.Max(1, src.Height);
        int w = (int)Math.Round(Math.Min((r.Width) * sx, dst.Width));
        int hgt = (int)Math.Round(Math.Min((r.Height) * sy, dst.Height));
        var x = dst.Left + (int)Math.Round((r.Left - src.Left) * sx);
        var y = dst.Top + (int)Math.Round((r.Top - src.Top) * sy);
        // Clamps so the scaled window starts inside the target work area and, when it fits, ends
        // inside it too.
        x = Math.Max(dst.Left, Math.Min(x, dst.Right - w));
        y = Math.Max(dst.Top, Math.Min(y, dst.Bottom - hgt));

        var ok = WinApi.SetWindowPos(h, 0, x, y, w, hgt, WinApi.SWP_NOZORDER | WinApi.SWP_NOACTIVATE);
        if (zoomed) WinApi.ShowWindowAsync(h, WinApi.SW_MAXIMIZE);
        Bring(h);
        return ok ? ActResult.Done
            : ActResult.Fail(admin ? AdminWhy : "Windows didn't move that window.");
    }

    /// <summary>
    /// One enumerated window before app identification; Max is only set when the window is not
    /// minimized.
    /// </summary>
    private readonly record struct Raw(nint Hwnd, uint Pid, string Title, bool Min, bool Max);
}
