/*
 * Lists the monitors Windows reports, each with its GDI device name, hardware and instance parts,
 * friendly name, bounds and primary flag. List first calls FriendlyNames, which walks the active
 * display-config paths and maps each source's GDI name to its target's friendly name.
 * EnumDisplayMonitors then drives a callback for each monitor. The callback reads MONITORINFOEX,
 * splits the device interface path from EnumDisplayDevicesW on '#', and adds a Display.
 * Per-monitor failures are swallowed so enumeration continues, and off Windows a single fixed
 * 1920x1080 primary display is returned.
 */
using System.Runtime.InteropServices;

namespace SolvaRo.Modules.WallpaperEngine;

/// <summary>A physical monitor, from Windows' point of view.</summary>
internal sealed record Display(
    string Device,     // \\.\DISPLAY1
    string HardwareId, // the vendor encoding part of the PnP id
    string Instance,
    string Name,
    int X, int Y, int Width, int Height,
    bool Primary)
{
    /// <summary>
    /// A case-insensitive prefix match on the hardware part, so a display whose HardwareId is empty
    /// is never an edge display.
    /// </summary>
    public bool IsEdge => HardwareId.StartsWith("CRXED", StringComparison.OrdinalIgnoreCase);

    /// <summary>Stable identity: the vendor encoding plus instance stays the same when a screen is
    /// plugged into a different port, and differs between identical panels. The device node does
    /// not.</summary>
    public string Key => HardwareId.Length > 0 && Instance.Length > 0 ? $"{HardwareId}#{Instance}" : (HardwareId.Length > 0 ? HardwareId : Device);
}

/// <summary>Enumerates monitors with their real names and positions.</summary>
internal static class Displays
{
    /// <summary>
    /// Bit in MONITORINFOEX.dwFlags that marks the primary monitor.
    /// </summary>
    private const uint MONITORINFOF_PRIMARY = 1;
    /// <summary>
    /// Passed to EnumDisplayDevicesW so DeviceID holds the device interface path, which is what
    /// gets split on '#'.
    /// </summary>
    private const uint EDD_GET_DEVICE_INTERFACE_NAME = 1;

    /// <summary>
    /// The callback returns true to ask Windows to continue to the next monitor.
    /// </summary>
    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, ref RECT rect, IntPtr data);

    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfoW(IntPtr hMonitor, ref MONITORINFOEX info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplayDevicesW(string device, uint index, ref DISPLAY_DEVICE dd, uint flags);
    [DllImport("user32.dll")] private static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
    [DllImport("user32.dll")] private static extern int QueryDisplayConfig(uint flags, ref uint numPaths, [Out] DC_PATH[] paths, ref uint numModes, [Out] DC_MODE[] modes, IntPtr topology);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref DC_SOURCE_NAME req);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref DC_TARGET_NAME req);

    /// <summary>Monitors in the order Windows enumerates them.</summary>
    public static List<Display> List()
    {
        // Off Windows there is no user32: one stand-in display, so the jobs can run on a stand-in.
        if (!OperatingSystem.IsWindows()) return [new Display(@"\\.\DISPLAY1", "", "", "", 0, 0, 1920, 1080, true)];
        var names = FriendlyNames();
        var list = new List<Display>();
        // The lambda is only used during this synchronous call, so nothing else needs to keep it
        // alive.
        EnumDisplayMonitors(0, 0, (IntPtr h, IntPtr hdc, ref RECT clip, IntPtr data) => {
            try {
                // cbSize must be set to the extended struct's size, or the call won't fill
                // szDevice.
                var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                // A monitor whose info can't be read is skipped, but enumeration carries on.
                if (!GetMonitorInfoW(h, ref mi)) return true;
                var display = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
                string hardware = "", instance = "";
                // Index 0 asks for the first device on this output. If the call fails, hardware
                // and instance stay empty and Key falls back to the device name.
                if (EnumDisplayDevicesW(mi.szDevice, 0, ref display, EDD_GET_DEVICE_INTERFACE_NAME))
                {
                    // For a path shaped a#b#c#d, part 1 is b (hardware) and part 2 is c
                    // (instance). Shorter paths leave the missing parts empty.
                    var part = display.DeviceID.Split('#');
                    hardware = part.Length > 1 ? part[1] : "";
                    instance = part.Length > 2 ? part[2] : "";
                }
                // rcMonitor is in virtual-screen coordinates, so X and Y can be negative. Left
                // -1920 and Right 0 give a width of 1920.
                var r = mi.rcMonitor;
                list.Add(new Display(mi.szDevice, hardware, instance, names.TryGetValue(mi.szDevice, out var n) ? n : "",
                    r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
                    (mi.dwFlags & MONITORINFOF_PRIMARY) != 0));
            } catch { }
            // Returning true even after a caught exception keeps the remaining monitors in the
            // list.
            return true;
        }, 0);
        return list;
    }

    /// <summary>Friendly names keyed by GDI device name; empty when the query fails.</summary>
    private static Dictionary<string, string> FriendlyNames()
    {
        // Case-insensitive, so a GDI name looked up with different casing still matches.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Any nonzero return is an error code. The map stays empty and every Display gets an
            // empty Name.
            if (GetDisplayConfigBufferSizes(2 /* QDC_ONLY_ACTIVE_PATHS */, out var pn, out var mn) != 0) return names;
            var paths = new DC_PATH[pn];
            var modes = new DC_MODE[mn];
            // The call may lower pn to the number of paths actually written, and the loop uses
            // that updated count.
            if (QueryDisplayConfig(2, ref pn, paths, ref mn, modes, 0) != 0) return names;
            for (var i = 0; i < pn; i++)
            {
                // Each request's header needs its type and its own struct size. The source request
                // yields the GDI name and the target request yields the friendly name.
                var src = new DC_SOURCE_NAME { header = new DC_HEADER { type = 1 /* SOURCE_NAME */, size = Marshal.SizeOf<DC_SOURCE_NAME>(), adapterId = paths[i].source.adapterId, id = paths[i].source.id } };
                var tgt = new DC_TARGET_NAME { header = new DC_HEADER { type = 2 /* TARGET_NAME */, size = Marshal.SizeOf<DC_TARGET_NAME>(), adapterId = paths[i].target.adapterId, id = paths[i].target.id } };
                // TryAdd keeps the first path's name when several targets share one source.
                if (DisplayConfigGetDeviceInfo(ref src) == 0 && DisplayConfigGetDeviceInfo(ref tgt) == 0 && !string.IsNullOrWhiteSpace(tgt.friendlyName))
                    names.TryAdd(src.gdiName, tgt.friendlyName.Trim());
            }
        }
        catch { }
        return names;
    }

    /// <summary>
    /// Sequential Unicode layout lets the ByValTStr fields marshal as fixed UTF-16 buffers,
    /// matching the W entry points.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice; }
    private struct RECT { public int Left, Top, Right, Bottom; }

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

    /// <summary>
    /// The mode union is kept as raw bytes. It only has to fill the buffer QueryDisplayConfig
    /// writes into and is never read here.
    /// </summary>
    private struct DC_MODE { public int infoType; public uint id; public LUID adapterId; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public byte[] data; }
}
