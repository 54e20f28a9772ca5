using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace LaunchifyHelper;

/// <summary>
/// The monitors, numbered from 1 in the order Windows enumerates them: the number a widget
/// picks for "open on display N".
/// </summary>
internal static class Displays
{
    internal sealed class Display
    {
        public int Number { get; init; }
        public IntPtr Handle { get; init; }
        public bool Primary { get; init; }
        public Native.RECT Bounds { get; init; }
        /// <summary>The monitor minus the taskbar: where windows are placed.</summary>
        public Native.RECT Work { get; init; }
    }

    /// <summary>Empty when the monitors can't be read.</summary>
    public static List<Display> List()
    {
        var list = new List<Display>();
        try
        {
            Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr h, IntPtr hdc, ref Native.RECT clip, IntPtr data) =>
            {
                var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
                if (Native.GetMonitorInfoW(h, ref info))
                {
                    list.Add(new Display
                    {
                        Number = list.Count + 1,
                        Handle = h,
                        Primary = (info.dwFlags & Native.MONITORINFOF_PRIMARY) != 0,
                        Bounds = info.rcMonitor,
                        Work = info.rcWork
                    });
                }
                return true;
            }, IntPtr.Zero);
        }
        catch (Exception e)
        {
            Log.Write("Display list failed: " + e.Message);
        }
        return list;
    }

    public static Display? ByNumber(int number) => List().FirstOrDefault(d => d.Number == number);

    /// <summary>The display a window is on, or 0 when unknown.</summary>
    public static int NumberOf(IntPtr hWnd)
    {
        var monitor = Native.MonitorFromWindow(hWnd, Native.MONITOR_DEFAULTTONULL);
        if (monitor == IntPtr.Zero) return 0;
        return List().FirstOrDefault(d => d.Handle == monitor)?.Number ?? 0;
    }

    public static JsonArray Json()
    {
        var array = new JsonArray();
        foreach (var d in List())
        {
            array.Add(new JsonObject
            {
                ["number"] = d.Number,
                ["primary"] = d.Primary,
                ["x"] = d.Bounds.Left,
                ["y"] = d.Bounds.Top,
                ["width"] = d.Bounds.W,
                ["height"] = d.Bounds.H
            });
        }
        return array;
    }
}
