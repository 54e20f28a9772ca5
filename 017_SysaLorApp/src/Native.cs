/*
 * Declares the Win32 window, monitor and system-counter calls and the structs they fill, each laid
 * out to match its native form. ClassName is the one wrapper, hiding GetClassNameW's buffer and
 * its 0-on-failure result.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SysaLor.App;

/// <summary>The user32/kernel32 calls the game detection and profile automation share.</summary>
internal static class Native
{
    /// <summary>
    /// Access rights for opening a process: a limited query of its details, and waiting on it to
    /// exit.
    /// </summary>
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    public const uint SYNCHRONIZE = 0x100000;

    public delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        /// <summary>
        /// Right and Bottom are exclusive edges, so a rect from 0 to 1920 is 1920 wide.
        /// </summary>
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf&lt;MONITORINFOEX&gt;() before GetMonitorInfoW, which reads
        /// it to tell this extended form from MONITORINFO.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        /// <summary>
        /// Must hold the struct's size before GlobalMemoryStatusEx is called, or the call fails.
        /// </summary>
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc proc, nint lParam);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hWnd, out RECT rect);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextW(nint hWnd, StringBuilder text, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassNameW(nint hWnd, StringBuilder cls, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool GetMonitorInfoW(nint monitor, ref MONITORINFOEX info);
    /// <summary>
    /// The three totals are FILETIME counts of 100-ns ticks; a load figure needs the differences
    /// between two calls, and kernel time already includes idle.
    /// </summary>
    [DllImport("kernel32.dll")] public static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32.dll")] public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

    /// <summary>The window's class name, "" when it has none or is gone.</summary>
    public static string ClassName(nint hWnd)
    {
        // 256 covers the longest class name Windows allows.
        var sb = new StringBuilder(256);
        return GetClassNameW(hWnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }
}
