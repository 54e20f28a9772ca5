using System.Runtime.InteropServices;

namespace SysaLor.App;

/// <summary>Bringing a window to the front, which Windows only grants a process that owns the last input.</summary>
internal static class KeyboardGrant
{
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(nint h);
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, nint extra);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint from, uint to, bool attach);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    public static bool Front(nint hwnd)
    {
        if (SetForegroundWindow(hwnd) && InFront(hwnd)) return true;

        // An Alt tap counts as our input, which lets us take the foreground.
        keybd_event(0x12, 0, 1, 0);
        SetForegroundWindow(hwnd);
        keybd_event(0x12, 0, 3, 0);
        if (InFront(hwnd)) return true;

        // Last resort: share input state with whoever is in front.
        var front = Native.GetForegroundWindow();
        var frontThread = front == 0 ? 0u : Native.GetWindowThreadProcessId(front, out _);
        var me = GetCurrentThreadId();
        var attached = frontThread != 0 && frontThread != me && AttachThreadInput(me, frontThread, true);
        try
        {
            BringWindowToTop(hwnd);
            SetForegroundWindow(hwnd);
        }
        finally
        {
            if (attached) AttachThreadInput(me, frontThread, false);
        }
        return InFront(hwnd);
    }

    /// <summary>Polls for about 200 ms.</summary>
    private static bool InFront(nint hwnd)
    {
        for (int i = 0; i < 10; i++)
        {
            if (Native.GetForegroundWindow() == hwnd) return true;
            Thread.Sleep(20);
        }
        return false;
    }
}
