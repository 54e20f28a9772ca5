using System.Runtime.InteropServices;
using System.Text;

namespace ZalmeDor.Games;

/// <summary>
/// The handful of Win32 entry points the games module needs and nothing around them:
/// the process table, a process's image, start time and package, its top-level
/// windows, and closing or terminating it.
/// </summary>
internal static class Win32
{
    private const uint TH32CS_SNAPPROCESS = 0x2;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint PROCESS_TERMINATE = 0x1;
    private const uint SYNCHRONIZE = 0x00100000;
    private const uint WAIT_TIMEOUT = 0x102;
    private const int ERROR_INSUFFICIENT_BUFFER = 122;

    private const uint WM_CLOSE = 0x0010;
    private const uint GW_OWNER = 4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snap, ref PROCESSENTRY32W e);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snap, ref PROCESSENTRY32W e);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(nint h, uint flags, StringBuilder buf, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool GetProcessTimes(
        nint h,
        out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackageFamilyName(nint h, ref uint length, StringBuilder name);

    [DllImport("kernel32.dll")]
    private static extern bool TerminateProcess(nint h, uint exitCode);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint h, uint ms);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc cb, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint cmd);

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint hwnd, uint msg, nint w, nint l);

    /// <summary>
    /// The full process table, from a toolhelp snapshot: pid, parent pid and
    /// executable name of every process, whoever started it.
    /// </summary>
    public readonly record struct Proc(int Pid, int Parent, string Name);

    public static List<Proc> Processes()
    {
        var all = new List<Proc>(512);
        var snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        // CreateToolhelp32Snapshot signals failure with INVALID_HANDLE_VALUE (-1), not zero, so
        // both values are checked; either way the caller gets an empty list.
        if (snap == nint.Zero || snap == new nint(-1)) return all;
        try
        {
            // dwSize must hold the structure's size before the first Process32FirstW call, or the
            // call fails and nothing is listed.
            var e = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            if (!Process32FirstW(snap, ref e)) return all;
            do
            {
                all.Add(new Proc((int)e.th32ProcessID, (int)e.th32ParentProcessID, e.szExeFile));
            }
            while (Process32NextW(snap, ref e));
        }
        finally
        {
            // The snapshot handle is closed on every path, including the early return for an empty
            // snapshot.
            CloseHandle(snap);
        }
        return all;
    }

    /// <summary>
    /// What we need to adopt an external process and show it as running: its image
    /// path, its true start time, and the MSIX package family name of the app it
    /// belongs to, if any. A process that cannot be opened yields nothing.
    /// </summary>
    public static (string? Image, DateTime Started, string? Package) Describe(int pid)
    {
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        // A process that cannot be opened yields null image and package and a default start time,
        // not an exception.
        if (h == nint.Zero) return (null, default, null);
        try
        {
            string? image = null;
            var buf = new StringBuilder(1024);
            // size goes in as the buffer's capacity in characters and comes back as the length
            // written, without the terminator. An image path longer than 1024 characters fails the
            // call and leaves image null.
            var size = buf.Capacity;
            if (QueryFullProcessImageNameW(h, 0, buf, ref size)) image = buf.ToString(0, size);

            var started = default(DateTime);
            // A zero creation time is left as default rather than turned into the FILETIME epoch.
            if (GetProcessTimes(h, out var creation, out _, out _, out _) && creation > 0)
                started = DateTime.FromFileTimeUtc(creation);

            // The first call asks for the length; a process outside any package
            // reports no package and leaves it null.
            string? package = null;
            uint need = 0;
            // need counts characters including the terminator. The upper bound keeps an
            // implausible length from sizing the buffer.
            if (GetPackageFamilyName(h, ref need, null) == ERROR_INSUFFICIENT_BUFFER
                && need > 0 && need < 512)
            {
                var name = new StringBuilder((int)need);
                if (GetPackageFamilyName(h, ref need, name) == 0) package = name.ToString();
            }

            return (image, started, package);
        }
        finally
        {
            CloseHandle(h);
        }
    }

    /// <summary>
    /// Visible top-level windows owned by any of these processes — the same
    /// criterion the launch code uses to tell a game window from helper and
    /// console windows.
    /// </summary>
    public static List<nint> WindowsOf(IReadOnlySet<int> pids)
    {
        var found = new List<nint>();
        // Returning true keeps EnumWindows going over every top-level window; the callback only
        // collects.
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            // A window with an owner is a dialog or tool window of another window, so only
            // unowned, visible windows count.
            if (pids.Contains((int)pid) && IsWindowVisible(hwnd) && GetWindow(hwnd, GW_OWNER) == nint.Zero)
                found.Add(hwnd);
            return true;
        }, nint.Zero);
        return found;
    }

    /// <summary>
    /// PostMessageW returns at once without waiting for the window to close, and its result is
    /// ignored; callers must check separately whether the process is gone.
    /// </summary>
    public static void Close(nint hwnd) => PostMessageW(hwnd, WM_CLOSE, nint.Zero, nint.Zero);

    public static bool Terminate(int pid)
    {
        var h = OpenProcess(PROCESS_TERMINATE, false, pid);
        if (h == nint.Zero) return false;
        // The process ends with exit code 1; the handle is closed whether or not termination
        // succeeds.
        try { return TerminateProcess(h, 1); } finally { CloseHandle(h); }
    }

    /// <summary>Still running. A live process's handle is not signalled; an
    /// exited one is, and a process that cannot be opened counts as gone.</summary>
    public static bool Alive(int pid)
    {
        var h = OpenProcess(SYNCHRONIZE, false, pid);
        if (h == nint.Zero) return false;
        // A zero timeout polls the handle without blocking.
        try { return WaitForSingleObject(h, 0) == WAIT_TIMEOUT; } finally { CloseHandle(h); }
    }
}
