using System.Runtime.InteropServices;

namespace SolvaRo.Shared.Windows;

/// <summary>
/// The monitors, with their friendly names and work areas. Read once and kept until a display
/// change invalidates them; every snapshot carries the list.
/// </summary>
internal static class Monitors
{
    private const uint MONITORINFOF_PRIMARY = 1;
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const uint EDD_GET_DEVICE_INTERFACE_NAME = 1;

    private static readonly object Gate = new();
    private static IReadOnlyList<Monitor>? _all;

    private delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref WinApi.RECT rect, nint data);

    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfoW(nint hMonitor, ref MONITORINFOEX info);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hWnd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplayDevicesW(string device, uint index, ref DISPLAY_DEVICE dd, uint flags);
    [DllImport("user32.dll")] private static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
    [DllImport("user32.dll")] private static extern int QueryDisplayConfig(uint flags, ref uint numPaths, [Out] DC_PATH[] paths, ref uint numModes, [Out] DC_MODE[] modes, nint topology);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref DC_SOURCE_NAME req);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref DC_TARGET_NAME req);

    /// <summary>Monitors in the order Windows enumerates them.</summary>
    public static IReadOnlyList<Monitor> All()
    {
        lock (Gate) return _all ??= Read();
    }

    /// <summary>The monitor a window is on; a minimized window counts where it was.</summary>
    public static Monitor? Of(nint hWnd)
    {
        var h = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST);
        return h == 0 ? null : All().FirstOrDefault(m => m.Handle == h);
    }

    public static Monitor? ById(int id) => All().FirstOrDefault(m => m.Id == id);

    /// <summary>A monitor came, went or changed mode: the next call reads them again.</summary>
    public static void Invalidate()
    {
        lock (Gate) _all = null;
    }

    private static List<Monitor> Read()
    {
        var names = FriendlyNames();
        var list = new List<Monitor>();
        EnumDisplayMonitors(0, 0, (nint h, nint hdc, ref WinApi.RECT clip, nint data) =>
        {
            try
            {
                var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                if (!GetMonitorInfoW(h, ref mi)) return true;
                // The hardware id is the second '#' part of the device interface name; the
                // XENEON EDGE's begins with CRXED.
                var display = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
                var hardware = "";
                if (EnumDisplayDevicesW(mi.szDevice, 0, ref display, EDD_GET_DEVICE_INTERFACE_NAME))
                {
                    var part = display.DeviceID.Split('#');
                    hardware = part.Length > 1 ? part[1] : "";
                }
                // \\.\DISPLAY2 is monitor 2; a device name without a number takes its place in
                // the list. 0 stays free for "unknown".
                var digits = mi.szDevice.TrimStart('\\', '.').Replace("DISPLAY", "");
                var id = int.TryParse(digits, out var n) && n > 0 ? n : list.Count + 1;
                list.Add(new Monitor
                {
                    Name = names.TryGetValue(mi.szDevice, out var name) ? name : "Display " + id,
                    Device = mi.szDevice,
                    Id = id,
                    Primary = (mi.dwFlags & MONITORINFOF_PRIMARY) != 0,
                    Edge = hardware.StartsWith("CRXED", StringComparison.OrdinalIgnoreCase),
                    Handle = h,
                    Bounds = mi.rcMonitor,
                    Work = mi.rcWork,
                });
            }
            catch { }
            // One bad monitor never hides the rest.
            return true;
        }, 0);
        return list;
    }

    /// <summary>Friendly names keyed by GDI device name; empty when the query fails.</summary>
    private static Dictionary<string, string> FriendlyNames()
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (GetDisplayConfigBufferSizes(2 /* QDC_ONLY_ACTIVE_PATHS */, out var pn, out var mn) != 0) return names;
            var paths = new DC_PATH[pn];
            var modes = new DC_MODE[mn];
            if (QueryDisplayConfig(2, ref pn, paths, ref mn, modes, 0) != 0) return names;
            for (var i = 0; i < pn; i++)
            {
                var src = new DC_SOURCE_NAME { header = new DC_HEADER { type = 1 /* SOURCE_NAME */, size = Marshal.SizeOf<DC_SOURCE_NAME>(), adapterId = paths[i].source.adapterId, id = paths[i].source.id } };
                var tgt = new DC_TARGET_NAME { header = new DC_HEADER { type = 2 /* TARGET_NAME */, size = Marshal.SizeOf<DC_TARGET_NAME>(), adapterId = paths[i].target.adapterId, id = paths[i].target.id } };
                if (DisplayConfigGetDeviceInfo(ref src) == 0 && DisplayConfigGetDeviceInfo(ref tgt) == 0 && !string.IsNullOrWhiteSpace(tgt.friendlyName))
                    names.TryAdd(src.gdiName, tgt.friendlyName.Trim());
            }
        }
        catch { }
        return names;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX { public int cbSize; public WinApi.RECT rcMonitor; public WinApi.RECT rcWork; public uint dwFlags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE { public int cb; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString; public int StateFlags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey; }

    private struct LUID { public uint Low; public int High; }
    private struct DC_RATIONAL { public uint n, d; }

    private struct DC_PATH_SOURCE { public LUID adapterId; public uint id; public uint modeInfoIdx; public uint statusFlags; }
    private struct DC_PATH_TARGET { public LUID adapterId; public uint id; public uint modeInfoIdx; public int outputTechnology; public int rotation; public int scaling; public DC_RATIONAL refreshRate; public int scanLineOrdering; public int targetAvailable; public uint statusFlags; }
    private struct DC_PATH { public DC_PATH_SOURCE source; public DC_PATH_TARGET target; public uint flags; }

    private struct DC_HEADER { public int type; public int size; public LUID adapterId; public uint id; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DC_SOURCE_NAME { public DC_HEADER header; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string gdiName; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DC_TARGET_NAME { public DC_HEADER header; public uint flags; public int outputTechnology; public ushort edidManufactureId; public ushort edidProductCodeId; public uint connectorInstance; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string friendlyName; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string devicePath; }

    /// <summary>Each element is as large as the native mode union QueryDisplayConfig writes; its contents are never read.</summary>
    private struct DC_MODE { public int infoType; public uint id; public LUID adapterId; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public byte[] data; }
}
