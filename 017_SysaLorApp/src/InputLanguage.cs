using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace SysaLor.App;

/// <summary>
/// Which keyboard layout the foreground window is typing with.
///
/// The layout is read as GetKeyboardLayout(GetWindowThreadProcessId(hwnd)), because one thread has
/// no single input language: each window remembers its own. GetKeyboardLayout(0) would only report
/// this thread's choice. The switch goes through the window too, as
/// PostMessage(WM_INPUTLANGCHANGEREQUEST), so each place switches as it would on its own.
///
/// Elevated targets take no message from us and the call just fails.
/// </summary>
internal static class InputLanguage
{
    /// <summary>
    /// Keyed by the whole HKL value and never emptied, so each layout is described once. The lock
    /// covers callers on different threads.
    /// </summary>
    private static readonly Dictionary<long, Info> Cache = new();

    /// HKL high word (f0nn = Keyboard Layout Preload, e0nn = IME) → Keyboard Layouts registry key.
    private static Dictionary<string, string>? _layoutIds;

    /// <summary>Short chips, like the ones Windows paints on the taskbar.</summary>
    private static readonly Dictionary<string, string> Short = new(StringComparer.OrdinalIgnoreCase)
    {
        ["00000409"] = "US", ["00020409"] = "INTL", ["00010409"] = "DVORAK",
        ["00030409"] = "DVORAK L", ["00040409"] = "DVORAK R",
        ["00000809"] = "UK", ["00001809"] = "IE", ["00001009"] = "CA",
        ["00011009"] = "CMS",
        ["0000040c"] = "FR", ["0000080c"] = "BE", ["0000100c"] = "CH",
        ["00000407"] = "DE", ["00000807"] = "CH", ["00000410"] = "IT",
        ["0000040a"] = "ES", ["0000080a"] = "LA", ["00000416"] = "BR",
        ["00000816"] = "PT", ["00000419"] = "RU",
        ["00000401"] = "101", ["00010401"] = "102", ["00020401"] = "AZERTY",
    };

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);
    [DllImport("user32.dll")] private static extern nint GetKeyboardLayout(uint thread);
    [DllImport("user32.dll")] private static extern int GetKeyboardLayoutList(int n, nint[]? list);
    [DllImport("user32.dll")] private static extern bool PostMessageW(nint hWnd, uint msg, nint wParam, nint lParam);

    public static JsonObject Now()
    {
        try
        {
            var hwnd = GetForegroundWindow();
            // With no foreground window, thread 0 makes GetKeyboardLayout report this thread's own
            // layout.
            var hkl = GetKeyboardLayout(hwnd == 0 ? 0 : GetWindowThreadProcessId(hwnd, out _));
            var info = Describe(hkl);
            return new JsonObject
            {
                ["tag"] = info.Tag,
                ["abbr"] = info.Abbr,
                ["layout"] = info.Layout,
                ["name"] = info.Name,
                ["layoutName"] = info.LayoutName,
                ["count"] = Count(),
            };
        }
        catch (Exception ex)
        {
            Log.Write("lang: " + ex.Message);
            return new JsonObject();
        }
    }

    private static int Count()
    {
        // With a null buffer the call returns how many layouts are installed. Max keeps a failure
        // from going negative.
        try { return Math.Max(0, GetKeyboardLayoutList(0, null)); }
        catch { return 0; }
    }

    private static Info Describe(nint hkl)
    {
        var h = hkl.ToInt64();
        lock (Cache) if (Cache.TryGetValue(h, out var hit)) return hit;

        // low word is the language, high word a layout (f...) or a whole different input method (e...)
        var lcid = (int)(h & 0xFFFF);
        // For HKL 0x04090409: lcid 0x0409, high 0x0409, so id is "00000409" and the chip is "US".
        // For 0xF0C10409: high 0xF0C1 gives Layout Id "00c1".
        var high = (int)((h >> 16) & 0xFFFF);

        var tag = "";
        var igt = "";
        var name = "";
        var abbr = "";
        try
        {
            var c = System.Globalization.CultureInfo.GetCultureInfo(lcid);
            tag = c.Name;
            name = c.DisplayName;
            igt = c.ThreeLetterISOLanguageName.ToUpperInvariant();
            // Some cultures have no region, and RegionInfo throws for them. Abbr then stays "".
            try { abbr = new System.Globalization.RegionInfo(c.Name).TwoLetterISORegionName.ToUpperInvariant(); }
            catch { }
        }
        catch { igt = lcid.ToString("X4"); }

        string id;
        if ((high & 0xF000) == 0xF000)
            id = LayoutById((high & 0x0FFF).ToString("x4")) ?? "";
        else
            id = (high & 0xF000) == 0xE000 ? ((uint)h).ToString("x8") : high.ToString("x8");

        var layout = "";
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts\" + id);
            layout = k?.GetValue("Layout Text") as string ?? "";
        }
        catch { }

        // A known chip in Short wins over the region code.
        var info = new Info(tag, igt, Short.TryGetValue(id, out var s) ? s : abbr, name, layout);
        lock (Cache) Cache[h] = info;
        return info;
    }

    /// <summary>
    /// The registry names layouts by a four digit number ("Layout Id": "00c1") — what comes out
    /// of the high word above. Scan once and aim the key name at it.
    /// </summary>
    private static string? LayoutById(string id)
    {
        // The map is built on first use only, so layouts installed later are not seen until
        // restart.
        if (_layoutIds == null)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var keys = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts");
                foreach (var sub in keys?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using var k = keys!.OpenSubKey(sub);
                    // If two subkeys share a Layout Id, the one enumerated last wins.
                    if (k?.GetValue("Layout Id") is string n && n.Length > 0) map[n] = sub;
                }
            }
            catch { }
            _layoutIds = map;
        }
        return _layoutIds.TryGetValue(id, out var key) ? key : null;
    }

    /// <summary>
    /// Asks the foreground window to switch to the next or previous input language.
    /// Some windows refuse a message they get from another process; that is said, not hidden.
    /// </summary>
    public static (bool ok, string why) Switch(bool back)
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == 0) return (false, "There is no window to type in.");
        // With one layout there is nothing to switch to, so the message is not sent.
        if (Count() < 2)
            return (false, "Only one input language is installed. Add another under Windows Settings → Time & language.");

        // wParam 2 and 4 are the forward and backward flags. lParam carries the HKL slot, 1
        // forward and 0 back. True means only that the message was queued, not that the window
        // switched.
        return PostMessageW(hwnd, 0x50 /* WM_INPUTLANGCHANGEREQUEST */, back ? 4 : 2, back ? 0 : 0x0001)
            ? (true, "")
            : (false, "That window did not take the request (it may be running as administrator).");
    }

    private sealed record Info(string Tag, string Abbr, string Layout, string Name, string LayoutName);
}
