using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace SysaLor.App;

/// <summary>
/// Notices when the running app is a game, and says so for as long as it runs.
///
/// Entering is automatic: a full-screen window whose process is not on the list of
/// things that merely look like that, or a process Steam knows as a game. The session
/// ends when the process exits, when it has no usable window left while it is in the
/// background, or when the hub goes idle or stops.
/// </summary>
internal sealed class GameMode
{
    /// <summary>
    /// The detection is exe-shaped, and the shape fits a great many things that are
    /// full-screen and not games: video players, chat clients, screen recorders,
    /// overlay shells. These names, together with anything that runs out of the
    /// Windows folder, are never taken for a game.
    /// </summary>
    private static readonly HashSet<string> NotGames = new(StringComparer.OrdinalIgnoreCase)
    {
        // browsers
        "chrome", "msedge", "firefox", "brave", "opera", "opera_gx", "vivaldi", "iexplore", "arc", "zen",
        "librewolf", "waterfox", "msedgewebview2",
        // players
        "vlc", "mpc-hc64", "mpc-hc", "mpc-be64", "mpc-be", "mpv", "potplayermini64", "potplayermini",
        "wmplayer", "video.ui", "microsoft.media.player", "kodi", "plex", "netflix",
        // shells that draw their own full-screen surfaces
        "explorer", "applicationframehost", "textinputhost", "lockapp", "searchhost",
        "startmenuexperiencehost", "shellexperiencehost", "systemsettings",
        // our own windows
        "sysalor",
        // overlays and recorders
        "icue", "obs64", "obs32", "discord", "slack", "teams", "ms-teams", "zoom", "powerpnt", "winword",
        "excel", "acrord32", "acrobat", "mstsc", "vmconnect", "virtualboxvm", "vmware-vmx", "vmware",
        // editors and terminals
        "code", "devenv", "windowsterminal", "cmd", "powershell", "pwsh",
        // launchers and wallpaper engines
        "steamwebhelper", "steam", "epicgameslauncher", "eadesktop", "galaxyclient", "battle.net",
        "ubisoftconnect", "wallpaper32", "wallpaper64", "lively",
        // capture tools
        "lightshot", "sharex", "greenshot", "flameshot", "snippingtool", "screenclippinghost", "screentogif",
        "picpick", "snagit32", "snagiteditor",
        // overlays, which fill the screen while a game is the thing underneath them
        "gamebar", "gamebarftserver", "xboxgamebar", "nvidia overlay", "nvcontainer", "rtss", "msiafterburner",
        "powertoys", "powertoys.screenruler", "magnify", "osk", "displayfusion",
        // hardware monitors
        "fancontrol", "hwinfo64", "hwinfo32"
    };

    private Game? _game;
    /// <summary>The foreground process already examined, so each process is looked at
    /// once; what it is could only change by becoming another process.</summary>
    private int _checkedPid;
    private bool _checkedAllowed;
    private string _checkedPath = "";
    private string _checkedName = "";
    /// <summary>The Steam game the process turned out to be, resolved from its path.
    /// A Steam game is taken without waiting for the placement test. Found once per
    /// process, like the rest of this.</summary>
    private (string appId, string name)? _checkedSteam;
    /// <summary>
    /// Revision of the running/ended state sent as "rev".
    /// </summary>
    private int _rev;
    /// <summary>The process waiting out the placement test, and how many detections have
    /// agreed on it. Both reset when it changes, so a program has to hold the screen for
    /// the whole window — switching to whatever is fullscreen next is not enough.</summary>
    private int _candPid;
    private int _candN;
    /// <summary>
    /// The window scan walks every top-level window, so while the game is in the
    /// background it runs only on every fifth detection.
    /// </summary>
    private int _winCheck;

    // Samples, reset together with the history, so a restarted session does not
    // average against the previous one.
    private readonly FrameTrace _trace = new();
    private long _frames;
    private double _sumMs;
    /// <summary>
    /// 2001 bins of 0.1 ms each, covering 0 to 200 ms.
    /// </summary>
    private readonly int[] _hist = new int[2001];
    private long _lastTs;
    /// <summary>Deltas that arrived since the last poll, cut down for the wire.</summary>
    private float[] _recent = System.Array.Empty<float>();
    /// <summary>One of off, idle, on, denied, error. `idle` means it is watching but the app
    /// drew nothing this second. The client keys its appearance on them, so they have to
    /// stay distinguishable.</summary>
    private string _frameState = "off";
    /// <summary>Polls in a row with no frames. The display only goes when that is more than
    /// one, so one quiet second between scenes is not a black instant.</summary>
    private int _quiet;
    private double _fpsNow;
    /// <summary>
    /// Polls in a row without runtime events and without frames.
    /// </summary>
    private int _noRuntime;

    private readonly object _gate = new();
    private JsonObject _snap = new() { ["running"] = false };
    /// <summary>How long the last Tick took.</summary>
    private double _ms;
    /// <summary>Set by the client when it starts the graph again, so a fresh
    /// session does not average against frames that arrived while it was off.</summary>
    private volatile bool _reset;
    private DateTime _refusedAt;

    // Load, sampled while the graph is wanted.
    private long _pIdle, _pKernel, _pUser;
    private double _cpu;
    private int _ram;
    private double? _gpu;
    private readonly GpuEngines _gpuEngines = new();

    private string _access = "";
    private DateTime _accessAt;

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint h, uint ms);
    [DllImport("kernel32.dll")]
    private static extern bool GetProcessTimes(nint h,
        out long created, out long exited, out long kernel, out long user);
    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);
    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hWnd, uint flags);
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserGetLocalGroups(string? server, string user, int level, int flags,
        out nint buf, int max, out int read, out int total);
    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buf);

    /// <summary>
    /// What each connection wants: whether it is a device (`edge`), how many frame
    /// tiles it shows (`tiles`), and whether its game rule cares that a game runs (`rule`).
    /// </summary>
    private readonly Dictionary<object, (bool edge, int tiles, bool rule)> _watch = new();

    /// <summary>
    /// Records what a connection wants. A connection that wants neither tiles nor the
    /// rule is dropped.
    /// </summary>
    public void Watch(object conn, bool edge, int tiles, bool rule)
    {
        lock (_watch)
        {
            // A connection is kept only if it wants tiles or the rule. Being a device alone does
            // not keep it.
            if (tiles <= 0 && !rule) _watch.Remove(conn); else _watch[conn] = (edge, tiles, rule);
        }
    }

    public void Forget(object conn)
    {
        lock (_watch) _watch.Remove(conn);
    }

    public bool Watching(object conn)
    {
        lock (_watch) return _watch.ContainsKey(conn);
    }

    /// <summary>Somebody asked, at some point, and is still registered.</summary>
    public bool Wanted
    {
        get
        {
            lock (_watch) return _watch.Count > 0;
        }
    }

    /// <summary>Is there a device among the watchers.</summary>
    public bool OnEdge
    {
        get
        {
            lock (_watch) return _watch.Values.Any(w => w.edge);
        }
    }

    /// <summary>Somebody is here to receive frame data. What the trace runs for.</summary>
    private bool TilesWanted
    {
        get
        {
            lock (_watch) return _watch.Values.Any(w => w.tiles > 0);
        }
    }
    /// <summary>Whether a session is open.</summary>
    public bool Running => _game != null;
    /// <summary>Whether a session is open or a process is waiting out the placement test.</summary>
    public bool Holding => _game != null || _candPid != 0;

    private void Detect(Native.RECT? edge)
    {
        // 258 is WAIT_TIMEOUT, meaning the process is still alive. Exited and failed waits both
        // end the session.
        if (_game is { Handle: not 0 } g && WaitForSingleObject(g.Handle, 0) is not 258U) End();

        var fg = Native.GetForegroundWindow();
        uint pid = 0;
        if (fg != 0) Native.GetWindowThreadProcessId(fg, out pid);
        if (_game != null)
        {
            _game.Front = (uint)pid == _game.Pid;
            // Steam games are never ended for lacking a window. _winCheck is not reset between
            // sessions, so the first check can come sooner than the fifth detection.
            if (!_game.Front && _game.SteamId.Length == 0 && ++_winCheck % 5 == 0 && !HasWindow(_game.Pid)) End();
        }
        // Returning on the game's own pid leaves the candidate untouched. Our own process is never
        // considered.
        if (pid == 0 || (int)pid == Environment.ProcessId || _game?.Pid == (int)pid) return;
        // A pid of 0 can never match, because Detect returns on pid 0 before this. After End sets
        // _checkedPid to 0, the next foreground process is examined afresh, even one with the same
        // pid.
        if ((int)pid != _checkedPid)
        {
            _checkedPid = (int)pid;
            _checkedAllowed = false;
            _checkedSteam = null;
            _checkedPath = _checkedName = "";
            try
            {
                using var p = Process.GetProcessById((int)pid);
                _checkedName = p.ProcessName;
                _checkedPath = ProfileAutomation.PathOf(p);
                _checkedAllowed = !NotGames.Contains(_checkedName)
                    && !_checkedPath.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase);
                // Resolved once, so a game that won't place clean is still found by its path.
                if (_checkedAllowed && _checkedPath.Length > 0) _checkedSteam = Steam.GameFor(_checkedPath);
            }
            catch { /* gone, or not ours to look at */ }
        }
        // A process ruled out also clears any candidate, so the three-detection count has to start
        // over.
        if (!_checkedAllowed) { _candPid = 0; return; }
        // A Steam game is taken whether or not its window fills the screen yet.
        if (!_checkedSteam.HasValue) {
        if (!FillsScreen(fg, edge)) { _candPid = 0; return; }
        // Held for three detections running before it is called, because a window
        // measured in the middle of creating itself is measured wrong. The count
        // resets when the process does, so two games in a row still each have to
        // hold.
        if (_candPid != (int)pid) { _candPid = (int)pid; _candN = 0; }
        if (++_candN < 3) return;
        }
        // The candidate is cleared before Begin. If OpenProcess then fails, the same process has
        // to hold for three more detections before another try. A Steam process is tried again on
        // every detection.
        _candPid = 0;
        Begin((int)pid, _checkedName, _checkedPath, _checkedSteam);
    }

    /// <summary>
    /// Whether the process still shows a visible window of at least 320×240, or a
    /// minimized one.
    /// </summary>
    private bool HasWindow(int pid)
    {
        bool found = false;
        Native.EnumWindows((h, _) =>
        {
            if (!Native.IsWindowVisible(h)) return true;
            Native.GetWindowThreadProcessId(h, out var wp);
            if ((int)wp != pid) return true;
            // Minimized counts as one: the rectangle of a minimized window is a
            // meaningless icon-sized thing.
            if (Native.IsIconic(h) || (Native.GetWindowRect(h, out var r) && r.Width >= 320 && r.Height >= 240))
            {
                found = true;
                return false;
            }
            return true;
        }, 0);
        return found;
    }

    /// <summary>Whether the window covers its whole monitor. A monitor whose rectangle is
    /// the one given as `edge` is never a game's; while the shell reports a full-screen
    /// Direct3D app, the window counts as filling the screen.</summary>
    private static bool FillsScreen(nint hWnd, Native.RECT? edge)
    {
        if (hWnd == 0 || !Native.IsWindowVisible(hWnd) || Native.IsIconic(hWnd)) return false;
        // The shell's own surfaces and browser windows.
        switch (Native.ClassName(hWnd))
        {
            case "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or
                 "Windows.UI.Core.CoreWindow" or "Chrome_WidgetWin_1" or "MozillaWindowClass":
                return false;
        }
        var monitor = MonitorFromWindow(hWnd, 2); // MONITOR_DEFAULTTONEAREST
        var mi = new Native.MONITORINFOEX { cbSize = Marshal.SizeOf<Native.MONITORINFOEX>() };
        if (monitor == 0 || !Native.GetMonitorInfoW(monitor, ref mi)) return false;
        var m = mi.rcMonitor;
        // The monitor given as edge is skipped even when a window fills it exactly.
        if (edge is { } e && e.Left == m.Left && e.Top == m.Top && e.Width == m.Width && e.Height == m.Height) return false;
        try
        {
            // QUNS_RUNNING_D3D_FULL_SCREEN
            if (SHQueryUserNotificationState(out var qns) == 0 && qns == 3) return true;
        }
        catch { /* fall through to the comparison below */ }
        // Edges beyond the monitor still count, so windows larger than the monitor qualify.
        return Native.GetWindowRect(hWnd, out var r)
            && r.Left <= m.Left && r.Top <= m.Top && r.Right >= m.Right && r.Bottom >= m.Bottom;
    }

    private void Begin(int pid, string exe, string path, (string appId, string name)? steam)
    {
        // Any earlier session is closed first, so its handle is released and its stats go with it.
        End();
        // SYNCHRONIZE is what WaitForSingleObject needs to see the exit. The limited query right
        // is enough for GetProcessTimes.
        var h = OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION | Native.SYNCHRONIZE, false, pid);
        if (h == 0) return;
        _game = new Game
        {
            Pid = pid, Handle = h, Exe = exe, Path = path, Front = true,
            SteamId = steam?.appId ?? "", Name = steam?.name is { Length: > 0 } sname ? sname : ProfileAutomation.LabelFor(path, exe)
        };
        // The session's seconds count from process creation rather than detection, so a game
        // noticed late shows its true running time.
        _game.Since = h != 0 && GetProcessTimes(h, out var created, out _, out _, out _) && created > 0
            ? DateTime.FromFileTimeUtc(created) : DateTime.UtcNow;
        // _rev moves on every Begin and End, so a client can tell a new session from the old one
        // even when the name is the same.
        _rev++;
        ResetStats();
        Log.Write($"game mode: {_game.Name} ({exe}, pid {pid}){(_game.SteamId.Length > 0 ? " steam " + _game.SteamId : "")}");
    }

    private void End()
    {
        if (_game is not { } g) return;
        Log.Write($"game mode: {g.Name} ended");
        if (g.Handle != 0) CloseHandle(g.Handle);
        _game = null;
        _rev++;
        _checkedPid = 0;
        ResetStats();
    }

    public void RequestReset() => _reset = true;

    private void ResetStats()
    {
        System.Array.Clear(_hist);
        _frames = 0;
        _sumMs = 0;
        _lastTs = 0;
        _fpsNow = 0;
        _recent = System.Array.Empty<float>();
        _quiet = 0;
        _noRuntime = 0;
    }

    private void Frames()
    {
        // The trace runs only while a session is open and somebody wants frame data.
        if (_game is not null && TilesWanted)
        {
            if (_trace.Status != "on")
            {
                // Refused is said once and not again for half a minute, which is how
                // "you are not an administrator" otherwise becomes a line every
                // second for as long as that remains true. Anything that is not a
                // refusal retries at once.
                if (_trace.Status is "denied" or "error" && (DateTime.UtcNow - _refusedAt).TotalSeconds < 30)
                {
                    _frameState = _trace.Status;
                    return;
                }
                if (!_trace.Start(_game.Pid))
                {
                    _refusedAt = DateTime.UtcNow;
                    _frameState = _trace.Status;
                    Log.Write("game mode: frame trace " + _trace.Error);
                    return;
                }
                Log.Write("game mode: frame trace started");
            }
            _trace.Watch(_game.Pid);
        }
        else
        {
            if (_trace.Status == "on")
            {
                // Somebody asked and is no longer asking — their trace ends rather than
                // runs while nothing is reading it.
                _trace.Stop();
                Log.Write("game mode: frame trace stopped");
            }
            // A refusal stays visible after the watchers leave, so the client can still show why
            // there is no frame data.
            _frameState = _trace.Status is "denied" or "error" ? _trace.Status : "off";
            return;
        }
        var (stamps, taken, raw) = _trace.Take();
        // Only non-raw polls move the silence count. A non-raw poll with frames clears it; a raw
        // poll leaves it as it was.
        if (!raw) _noRuntime = taken > 0 ? 0 : _noRuntime + 1;
        var front = _game.Front;
        // The kernel fallback goes on once the runtime has stayed silent for a few polls
        // while the game is in front, and off again when it is behind or the runtime
        // delivers frames.
        if (_noRuntime >= 3 && front && !_trace.KernelOn) _trace.Kernel(true);
        else if (_trace.KernelOn && (!front || (!raw && taken > 0))) _trace.Kernel(false);
        var raw_ = new List<float>(taken);
        double windowMs = 0;
        int windowFrames = 0;
        for (int i = 0; i < taken; i++)
        {
            var ts = stamps[i];
            // The first stamp after a reset only seeds _lastTs, so the gap back to the previous
            // session is never counted. A stamp that is not later still becomes the new reference.
            if (_lastTs != 0 && ts > _lastTs)
            {
                // Stamps are QPC ticks. With a Qpc of 10,000,000 ticks per second, a gap of
                // 166,667 ticks is 16.67 ms.
                var ms = (ts - _lastTs) * 1000.0 / FrameTrace.Qpc;
                raw_.Add((float)ms);
                // Blocking calls say nothing about how fast the game renders
                // while it is not rendering.
                if (ms <= 1000)
                {
                    // Bins are 0.1 ms wide, so 16.67 ms lands in bin 166. Anything at or above 200
                    // ms shares the last bin, since deltas up to 1000 ms get this far.
                    _hist[Math.Min(_hist.Length - 1, (int)(ms * 10))]++;
                    _frames++;
                    _sumMs += ms;
                    windowMs += ms;
                    windowFrames++;
                }
            }
            _lastTs = ts;
        }
        // The rate over the window just delivered rather than since the session
        // began, so the fall that happens while a level loads is not diluted by
        // every good minute before it. After a single quiet poll the previous
        // rate is carried instead of showing zero.
        if (windowFrames > 0) { _fpsNow = windowFrames * 1000.0 / windowMs; _quiet = 0; }
        else if (++_quiet >= 2) _fpsNow = 0;
        // More than 240 deltas are cut to 240, keeping the slowest of each bucket,
        // so peaks survive and troughs do not.
        if (raw_.Count > 240)
        {
            var sampled = new float[240];
            // With 600 deltas the ratio is 2.5, so bucket i spans indices floor(2.5i) to
            // floor(2.5(i+1)). b is at least a+1, so no bucket is empty.
            double ratio = raw_.Count / 240.0;
            for (int i = 0; i < 240; i++)
            {
                int a = (int)(i * ratio), b = System.Math.Max(a + 1, (int)((i + 1) * ratio));
                float m = 0f;
                for (int j = a; j < b && j < raw_.Count; j++) m = System.Math.Max(m, raw_[j]);
                sampled[i] = m;
            }
            _recent = sampled;
        }
        else _recent = raw_.ToArray();
        // "on" stays once any frame has been counted this session, even on a poll that brought
        // none. That is what lets the carried or zeroed rate be shown.
        _frameState = _frames > 0 || taken > 0 ? "on" : "idle";
    }

    // ---------- derived numbers ----------

    private double Avg => _sumMs > 0 ? _frames * 1000.0 / _sumMs : 0;

    private double Low1
    {
        get
        {
            // Under 100 frames, 1% would be less than one frame, so no figure is given.
            if (_frames < 100) return 0;
            // The 1% low is the slowest 1% of frames read from the histogram. With 1000 frames,
            // need is 10. Walking down from the slowest bin, if the tenth frame is reached at bin
            // 333, the result is 1000 / 33.35 ≈ 29.98 fps.
            long need = (long)Math.Ceiling(_frames * 0.01), seen = 0;
            for (int b = _hist.Length - 1; b >= 0; b--)
            {
                seen += _hist[b];
                if (seen >= need) return 1000.0 / System.Math.Max(0.05, (b + 0.5) / 10.0);
            }
            return 0;
        }
    }

    // ---------- load ----------

    /// <summary>CPU and memory from the OS, the GPU from the sensors when they report a
    /// load and otherwise from the render-engine counters. Anything unavailable is
    /// omitted rather than reported as zero.</summary>
    private void SampleLoad(JsonObject sensors)
    {
        if (Native.GetSystemTimes(out var idle, out var kernel, out var user))
        {
            // Kernel time from GetSystemTimes includes idle time, so busy is kernel + user − idle.
            // A sys of 1000 with 250 idle gives 75%. The first call only seeds the previous
            // values.
            var sys = (kernel - _pKernel) + (user - _pUser);
            if (_pIdle != 0 && sys > 0) _cpu = Math.Clamp(100.0 * (sys - (idle - _pIdle)) / sys, 0, 100);
            _pIdle = idle; _pKernel = kernel; _pUser = user;
        }
        var ms = new Native.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<Native.MEMORYSTATUSEX>() };
        if (Native.GlobalMemoryStatusEx(ref ms)) _ram = (int)ms.dwMemoryLoad;

        // A measured GPU load from the sensors wins over the OS render-engine counter.
        if (sensors["gpuLoad"] is JsonValue gl && gl.TryGetValue<double>(out var gv)) { _gpu = gv; return; }
        _gpu = _gpuEngines.Sample();
    }

    // ---------- access ----------

    /// <summary>
    /// The one thing the frame feed needs that a normal process cannot have. Tells
    /// every state apart because the fix for each is different: "admin" or "group"
    /// (already allowed), "pending" (awaiting a sign-out) or "none" (needing the grant).
    /// The answer is kept for 30 seconds.
    /// </summary>
    public string Access()
    {
        // Membership is read from the token, so it cannot answer for a group added
        // after the token was made; that gap is "pending".
        if (_access.Length > 0 && (DateTime.UtcNow - _accessAt).TotalSeconds < 30) return _access;
        // The time is stamped before the check, so a thrown "none" is also kept for 30 seconds.
        _accessAt = DateTime.UtcNow;
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            if (new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                return _access = "admin";
            // S-1-5-32-559 is the well-known SID of the builtin Performance Log Users group, so it
            // is language-independent.
            var perfLog = new System.Security.Principal.SecurityIdentifier("S-1-5-32-559");
            if (id.Groups?.Contains(perfLog) == true) return _access = "group";
            return _access = InGroupAccount(id.Name) ? "pending" : "none";
        }
        catch { return _access = "none"; }
    }

    /// <summary>
    /// Whether the account is listed in the Performance Log Users group on this machine,
    /// directly or indirectly, whatever the current token says.
    /// </summary>
    private static bool InGroupAccount(string user)
    {
        try
        {
            // Only the bare account name is passed, with the domain part removed.
            var a = user.Contains('\\') ? user[(user.IndexOf('\\') + 1)..] : user;
            var sid = new System.Security.Principal.SecurityIdentifier("S-1-5-32-559");
            var name = sid.Translate(typeof(System.Security.Principal.NTAccount)).Value;
            var n = name.Contains('\\') ? name[(name.IndexOf('\\') + 1)..] : name;
            // The group is compared by its local name, which differs between languages.
            if (NetUserGetLocalGroups(null, a, 0, 1, out var buf, -1, out var read, out _) != 0) return false;
            try
            {
                // Each level-0 entry is a single string pointer, hence the pointer-sized stride.
                for (int i = 0; i < read; i++)
                    if (string.Equals(Marshal.PtrToStringUni(Marshal.ReadIntPtr(buf, i * IntPtr.Size)), n, StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            finally { NetApiBufferFree(buf); }
        }
        catch { /* cannot say — the caller treats this as not a member, not as pending */ }
        return false;
    }

    /// <summary>
    /// Gives the account the right to read a process's frame data, through Windows' own
    /// consent screen. The new group is not visible to the token that already exists,
    /// so the stored answer is dropped and asked again.
    /// </summary>
    public (bool ok, string message) Allow()
    {
        var current = Access();
        if (current is "admin" or "group") return (true, "Frame timing is already allowed.");
        if (current is "pending") return (true, "Sign out of Windows and back in to finish.");
        try
        {
            var account = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? "";
            var psi = new ProcessStartInfo("powershell.exe",
                $"-NoProfile -NonInteractive -WindowStyle Hidden -Command \"Add-LocalGroupMember -SID 'S-1-5-32-559' -Member '{account}'\"")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi);
            // If PowerShell takes longer than 30 seconds, the re-check below can still say "none"
            // even when the change later succeeds.
            p?.WaitForExit(30_000);
            // The cache is cleared so the check below reads the state after the change instead of
            // the cached one.
            _access = "";
            var now = Access();
            return now is "pending" or "group"
                ? (true, "Done. Sign out of Windows and back in, and FPS appears.")
                : (false, "Windows did not add you to the group.");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return (false, "Cancelled."); }
        catch (Exception ex) { return (false, ex.Message); }
    }

    // ---------- snapshot ----------

    public void Tick(PcControls pc, Native.RECT? edge)
    {
        var start = Stopwatch.GetTimestamp();

        // The reset is consumed before detection, so this tick's frames start the new averages.
        if (_reset) { _reset = false; ResetStats(); }

        // Detection runs before Frames, so the trace follows the session as it stands this tick.
        Detect(edge);
        Frames();

        var j = new JsonObject
        {
            ["running"] = _game != null, ["rev"] = _rev
        };
        if (_game is { } g)
        {
            j["name"] = g.Name;
            j["exe"] = g.Exe;
            j["steamId"] = g.SteamId;
            j["pid"] = g.Pid;
            j["front"] = g.Front;
            // A creation time later than now is clamped to zero.
            j["seconds"] = Math.Max(0, (long)(DateTime.UtcNow - g.Since).TotalSeconds);
        }

        j["frames"] = _frameState;
        // Frame figures are sent only while state is "on", so the client never receives a stale
        // rate under another state.
        if (_frameState == "on")
        {
            j["fps"] = Math.Round(_fpsNow, 1);
            j["avg"] = Math.Round(Avg, 1);
            j["low1"] = Math.Round(Low1, 1);
            j["ft"] = new JsonArray(_recent.Select(v => (JsonNode)Math.Round(v, 2)).ToArray());
            j["api"] = _trace.KernelOn ? "kernel" : "d3d";
        }

        // Load is sampled only while tiles are wanted. The first CPU figure after a gap averages
        // over the whole gap, and GPU engines have to be seen twice before they report.
        if (TilesWanted)
        {
            var sensors = pc.GameSensors();
            SampleLoad(sensors);
            j["cpu"] = Math.Round(_cpu);
            // Null rather than zero when no GPU source answered.
            j["gpu"] = _gpu is { } gv ? Math.Round(gv) : null;
            j["ram"] = _ram;
            // Only the summaries the tiles show, not the whole sensor catalogue.
            j["cpuTemp"] = sensors["cpuTemp"]?["value"]?.DeepClone();
            j["gpuTemp"] = sensors["gpuTemp"]?["value"]?.DeepClone();
            j["hwinfo"] = sensors["hwinfo"]?.DeepClone();
            j["nvml"] = sensors["nvml"]?.DeepClone();
        }
        j["access"] = Access();
        _ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        j["costMs"] = Math.Round(_ms, 2);
        j["events"] = _trace.Events;
        // The snapshot is swapped whole under the lock, and readers only ever get a copy.
        lock (_gate) _snap = j;
    }

    /// <summary>
    /// A copy of the last snapshot.
    /// </summary>
    public JsonObject Snapshot() { lock (_gate) return (JsonObject)_snap.DeepClone(); }

    /// <summary>
    /// The few facts the miniature needs: whether a game runs, and its name and exe.
    /// </summary>
    public JsonObject Brief()
    {
        // Brief reads the snapshot, not _game, so it agrees with the last Tick.
        lock (_gate) return new JsonObject
        { ["running"] = _snap["running"]?.DeepClone(), ["name"] = _snap["name"]?.DeepClone(), ["exe"] = _snap["exe"]?.DeepClone() };
    }

    public void Idle()
    {
        if (_trace.Status == "on") { _trace.Stop(); Log.Write("game mode: frame trace stopped"); }
        if (_game != null) End();
        // The idle snapshot is written at once rather than waiting for a tick that may not come.
        lock (_gate) _snap = new JsonObject { ["running"] = false };
    }

    public void Stop()
    {
        _trace.Stop();
        if (_game != null) End();
    }

    /// <summary>For the taskbar miniature — the game's own icon, when it is still
    /// running, because which one is running can change between a snapshot being
    /// taken and the icon being asked for.</summary>
    public string Icon() => _game is { } g ? ProfileAutomation.IconFor(g.Path) : "";

    private sealed class Game
    {
        public int Pid;
        public nint Handle;
        public string Name = "", Exe = "", Path = "", SteamId = "";
        public DateTime Since;
        public bool Front;
    }
}
