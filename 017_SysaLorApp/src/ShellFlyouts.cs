namespace SysaLor.App;

/// <summary>The shell flyouts (notifications, quick settings) as the tray presses see them.</summary>
internal static class ShellFlyouts
{
    /// <summary>TickCount64 of the last flyout closed by a tap; 0 while none was.</summary>
    public static long ClosedByTapAt;
}
