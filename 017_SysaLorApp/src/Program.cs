/*
 * Keeps a JSON picture of the Windows taskbar while callers keep asking for it, and presses its
 * buttons on request. Watch starts a 3 s timer whose Tick walks the taskbar's UI Automation tree
 * through Buttons and then publishes Read's snapshot, which Json hands out as a copy. Tray icons
 * are tied to programs by finding a running process's description, product or process name as a
 * whole word in the icon's tooltip. Registry tray records and process lists are cached for 10 s
 * and tooltip matches for 30 s, in static state shared by every instance. Press looks the buttons
 * up again and invokes one, falling back to the hidden-icons flyout, the program's window or a key
 * combination.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace SysaLor.App;

/// <summary>Reads the taskbar's buttons and tray icons through UI Automation
/// while someone is watching, and presses them on request.</summary>
internal sealed partial class ShellTray : IDisposable
{
    /// <summary>
    /// Deadline in Environment.TickCount64 milliseconds. Polling runs and Json returns data only
    /// while the clock is below it. Watch and the timer thread both touch it, hence Interlocked.
    /// </summary>
    private long _until;
    /// <summary>
    /// Set to 1 while a Tick is reading. A timer callback that fires during a slow read returns at
    /// once instead of running a second UI Automation walk alongside it.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Created stopped. Watch starts it, Poke reschedules it and Tick stops it once _until has
    /// passed.
    /// </summary>
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Created on first use and set back to null after any failure, so the next call builds a fresh
    /// automation object.
    /// </summary>
    private IUIAutomation? _uia;
    /// <summary>
    /// Time of the last registry scan; Records rescans at most once every 10 s.
    /// </summary>
    private static long _recordsAt;
    /// <summary>
    /// Each subkey under this HKCU path is one tray icon record; Icons only accepts all-digit names
    /// for these subkeys.
    /// </summary>
    private const string RecordsKey = "Control Panel\\NotifyIconSettings";
    /// <summary>
    /// Time of the last process scan; RefreshPrograms runs at most once every 10 s.
    /// </summary>
    private static long _progsAt;

    /// <summary>
    /// Win32 imports used to find the taskbar and flyout windows, restore and enumerate windows,
    /// expand known-folder paths and read process image paths.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowW(string cls, string? title);

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumProc proc, nint l);

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(nint h, StringBuilder s, int n);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(nint h);

    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(nint h);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(nint h, int cmd);

    [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess")]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(nint h);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(nint h, uint flags, StringBuilder buf, ref int size);

    /// <summary>
    /// Guards only the swap of _json in Tick and its clone in Json.
    /// </summary>
    private readonly object _lock = new object();
    private JsonObject _json = new JsonObject();

    /// <summary>
    /// Replaced whole by Records and not changed after being published, so callers can keep the
    /// returned list.
    /// </summary>
    private static List<Record> _records = new List<Record>();
    private static readonly string WinDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    /// <summary>
    /// Process id to program info. A null value marks a process whose image could not be read or is
    /// svchost, so RefreshPrograms does not probe that id again while it lives.
    /// </summary>
    private static readonly Dictionary<int, Prog?> Progs = new Dictionary<int, Prog?>();
    /// <summary>
    /// Generic words that never count as a program name when matching tooltips, so a tip saying
    /// "Windows" does not pick an arbitrary process.
    /// </summary>
    private static readonly HashSet<string> Common = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "microsoft", "windows", "microsoft windows", "service", "host", "helper",
        "update", "updater", "app", "application", "runtime", "broker",
    };
    /// <summary>
    /// Lowercased tooltip to (matched path, time). Entries are trusted for 30 s, and the whole map
    /// is cleared once it passes 200 entries.
    /// </summary>
    private static readonly Dictionary<string, (string path, long at)> Matched = new Dictionary<string, (string path, long at)>();

    public ShellTray()
    {
        // Infinite due time and period: nothing runs until Watch.
        _timer = new System.Threading.Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>Keeps the tray polled for the next minute.</summary>
    public void Watch()
    {
        // Checked before the deadline is extended. Only a change from idle to watching restarts
        // the timer, so repeated calls do not keep resetting its phase.
        bool watching = Environment.TickCount64 < Interlocked.Read(ref _until);
        Interlocked.Exchange(ref _until, Environment.TickCount64 + 60000L);
        if (!watching)
        {
            // Due time 0 gives an immediate first read, then one every 3000 ms. A Watch racing
            // Dispose is ignored.
            try { _timer.Change(0, 3000); }
            catch (ObjectDisposedException) { }
        }
    }

    public JsonObject Json()
    {
        // After the deadline, an empty object is returned rather than an old snapshot.
        if (Environment.TickCount64 > Interlocked.Read(ref _until))
            return new JsonObject();
        // The caller gets a deep copy, so editing it cannot change the shared snapshot.
        lock (_lock)
            return (JsonObject)_json.DeepClone();
    }

    private void Tick()
    {
        // The timer stops itself once no one has called Watch for a minute; the next Watch starts
        // it again.
        if (Environment.TickCount64 > Interlocked.Read(ref _until))
        {
            try { _timer.Change(Timeout.Infinite, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
            return;
        }
        // Exchange returns the previous value, so a 1 means another Tick is still inside Read.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            // The slow UI Automation walk runs outside the lock, so Json only waits for the
            // reference swap.
            JsonObject state = Read();
            lock (_lock)
                _json = state;
        }
        catch (Exception e)
        {
            Log.Write("tray: " + e.Message);
            // The previous snapshot stays published. Clearing _uia makes the next read start from
            // a new automation object.
            _uia = null;
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>
    /// Tags the taskbar's elements with roles. An empty list means no taskbar window or a failed UI
    /// Automation call, and Read reports this as taskbar false.
    /// </summary>
    private List<Btn> Buttons()
    {
        var list = new List<Btn>();
        nint tray = FindWindowW("Shell_TrayWnd", null);
        if (tray == 0) return list;
        IUIAutomation uia = _uia ??= (IUIAutomation)new CUIAutomation();
        if (uia.ElementFromHandle(tray, out IUIAutomationElement root) != 0 || root == null) return list;
        if (uia.CreateTrueCondition(out IUIAutomationCondition all) != 0 || all == null) return list;
        // Scope 4 is TreeScope_Descendants, so the whole subtree is returned in one flat array, in
        // tree order.
        if (root.FindAll(4, all, out IUIAutomationElementArray found) != 0 || found == null) return list;
        found.get_Length(out int count);
        bool sawClock = false;
        bool sawItem = false;
        // At most 600 elements are examined.
        for (int index = 0; index < Math.Min(count, 600); index++)
        {
            if (found.GetElement(index, out IUIAutomationElement element) != 0 || element == null) continue;
            element.get_CurrentClassName(out string cls);
            element.get_CurrentAutomationId(out string id);
            cls ??= "";
            id ??= "";
            string role = id switch
            {
                "StartButton" => "start",
                "SearchButton" => "search",
                "TaskViewButton" => "taskview",
                _ => "",
            };
            // Tray classes are only looked at when the automation id gave no role.
            if (role.Length == 0 && cls.StartsWith("SystemTray.", StringComparison.Ordinal))
            {
                if (id == "NotifyItemIcon")
                {
                    role = "item";
                    sawItem = true;
                }
                else if (cls == "SystemTray.ShowDesktopButton")
                    role = "desktop";
                else if (cls == "SystemTray.OmniButtonLeft")
                {
                    role = "clock";
                    sawClock = true;
                }
                else if (cls == "SystemTray.OmniButtonRight")
                    role = sawClock ? "notifications" : "volume";
                else if (cls == "SystemTray.AccentButton")
                    role = "network";
                else if (cls == "SystemTray.NormalButton" && id == "SystemTrayIcon")
                    role = sawItem ? "lang" : "hidden";
            }
            if (role.Length != 0)
            {
                element.get_CurrentName(out string name);
                list.Add(new Btn(role, name ?? "", element));
            }
        }
        // Second pass that corrects the order guess by name, for example a "hidden" button named
        // "Input Indicator" becomes lang. It iterates a copy because slots of the list are
        // replaced. IndexOf finds the slot by record value equality.
        foreach (Btn button in list.ToList())
        {
            if (button.Role == "hidden" && Regex.IsMatch(button.Name, "input|keyboard|\\bIME\\b", RegexOptions.IgnoreCase))
                list[list.IndexOf(button)] = button with { Role = "lang" };
            else if (button.Role == "lang" && Regex.IsMatch(button.Name, "hidden icons", RegexOptions.IgnoreCase))
                list[list.IndexOf(button)] = button with { Role = "hidden" };
        }
        return list;
    }

    /// <summary>
    /// Builds the snapshot that Json serves. Visible icons come from UI Automation; hidden ones are
    /// inferred from registry records of running programs.
    /// </summary>
    private JsonObject Read()
    {
        List<Btn> buttons = Buttons();
        if (buttons.Count == 0)
            return new JsonObject { ["taskbar"] = false };

        Btn? notifications = buttons.FirstOrDefault(b => b.Role == "notifications");

        // Tooltips are capped at 300 characters.
        string Cut(string text) => text.Length <= 300 ? text : text.Substring(0, 300);

        int count = 0;
        JsonNode? dnd = null;
        if (notifications != null)
        {
            // The first run of digits in the button name is the notification count, e.g. "3 new
            // notifications" gives 3. With no digits, or a run too long for an int, the count
            // stays 0.
            Match number = Regex.Match(notifications.Name, "\\d+");
            if (number.Success) int.TryParse(number.Value, out count);
            // dnd stays null, written as JSON null, when the name mentions neither state.
            if (Regex.IsMatch(notifications.Name, "do not disturb on", RegexOptions.IgnoreCase))
                dnd = true;
            else if (Regex.IsMatch(notifications.Name, "do not disturb off", RegexOptions.IgnoreCase))
                dnd = false;
        }

        var items = new JsonArray();
        // Both come from caches that may be up to 10 s old.
        List<Record> records = Records();
        HashSet<string> running = RunningPaths();
        var onBar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Btn button in buttons.Where(b => b.Role == "item"))
        {
            string tip = button.Name.Trim();
            // The tooltip's first line is the display name; icons with an empty tooltip are left
            // out.
            string name = tip.Split('\n')[0].Trim();
            if (name.Length == 0) continue;
            // Empty when no running program's name appears in the tooltip; then no record is
            // looked up and key is "".
            string path = ProgramFor(name);
            if (path.Length > 0) onBar.Add(path);
            // Several records can share a path. Sorting descending puts one with a snapshot first,
            // so the key returned can fetch an icon.
            Record? record = path.Length > 0
                ? records.Where(r => r.Path.Equals(path, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(r => r.Picture).FirstOrDefault()
                : null;
            items.Add(new JsonObject
            {
                ["name"] = name,
                ["tip"] = Cut(tip),
                ["path"] = path,
                ["key"] = record?.Key ?? "",
                ["shown"] = true,
            });
        }

        // Running programs that own a tray record but have no icon on the bar
        // sit in the hidden-icons flyout.
        foreach (IGrouping<string, Record> group in records
                     .Where(r => running.Contains(r.Path) && !onBar.Contains(r.Path))
                     .GroupBy(r => r.Path, StringComparer.OrdinalIgnoreCase))
        {
            // Best record: one with a snapshot first, then the longest tooltip.
            Record best = group.OrderByDescending(r => r.Picture).ThenByDescending(r => r.Tip.Length).First();
            string name = best.Tip.Split('\n')[0].Trim();
            // Untitled records under the Windows directory are dropped. Other untitled ones are
            // named from the file's version info.
            if (name.Length == 0 && best.Path.StartsWith(WinDir, StringComparison.OrdinalIgnoreCase)) continue;
            if (name.Length == 0) name = Describe(best.Path);
            items.Add(new JsonObject
            {
                ["name"] = name,
                ["tip"] = Cut(best.Tip.Length > 0 ? best.Tip.Trim() : name),
                ["path"] = best.Path,
                ["key"] = best.Key,
                ["shown"] = false,
            });
        }

        Btn? lang = buttons.FirstOrDefault(b => b.Role == "lang");
        return new JsonObject
        {
            ["taskbar"] = true,
            ["notifications"] = count,
            ["dnd"] = dnd,
            ["hidden"] = buttons.Any(b => b.Role == "hidden")
                || items.Any(item => item != null && item["shown"]?.GetValue<bool>() == false),
            ["items"] = items,
            ["lang"] = lang == null ? "" : lang.Name.Replace("\r", "").Trim(),
        };
    }

    /// <summary>
    /// Returns the cached list for 10 s. The timestamp is stored before scanning, so callers
    /// arriving during a scan get the previous list.
    /// </summary>
    private static List<Record> Records()
    {
        long now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _recordsAt) < 10000L) return _records;
        Interlocked.Exchange(ref _recordsAt, now);
        var list = new List<Record>();
        try
        {
            using RegistryKey? settings = Registry.CurrentUser.OpenSubKey(RecordsKey);
            // At most 1000 records are read. A failure on one entry skips just that entry.
            foreach (string key in (settings?.GetSubKeyNames() ?? Array.Empty<string>()).Take(1000))
            {
                try
                {
                    using RegistryKey? entry = settings!.OpenSubKey(key);
                    // Records whose path is missing or cannot be expanded are skipped. A malformed
                    // GUID throws in Resolve and lands in the per-entry catch.
                    string path = Resolve(entry?.GetValue("ExecutablePath") as string ?? "");
                    if (path.Length == 0) continue;
                    string tip = (entry!.GetValue("InitialTooltip") as string ?? "").Replace("\r", "").Trim();
                    // Anything of 8 bytes or less does not count as a snapshot.
                    bool picture = entry.GetValue("IconSnapShot") is byte[] snapshot && snapshot.Length > 8;
                    list.Add(new Record(key, path, tip, picture));
                }
                catch
                {
                }
            }
        }
        catch (Exception e)
        {
            Log.Write("tray: records: " + e.Message);
        }
        // Published even if the scan failed partway, so a failure yields an empty or partial list
        // for the next 10 s.
        return _records = list;
    }

    /// <summary>Expands a "{known-folder-guid}rest" path as the tray settings store it.</summary>
    private static string Resolve(string path)
    {
        // Example: "{<36-character GUID>}\Tool\tool.exe" becomes the folder's path followed by
        // "\Tool\tool.exe". A path without that prefix is returned unchanged, and a failed lookup
        // gives "".
        Match match = Regex.Match(path, "^\\{([0-9A-Fa-f-]{36})\\}(.*)$");
        if (!match.Success) return path;
        if (SHGetKnownFolderPath(new Guid(match.Groups[1].Value), 0u, 0, out nint folder) != 0) return "";
        try
        {
            return Marshal.PtrToStringUni(folder) + match.Groups[2].Value;
        }
        finally
        {
            // SHGetKnownFolderPath's string is allocated with CoTaskMemAlloc and must be freed
            // this way.
            Marshal.FreeCoTaskMem(folder);
        }
    }

    /// <summary>
    /// Image paths of all cached live processes, compared case-insensitively.
    /// </summary>
    private static HashSet<string> RunningPaths()
    {
        RefreshPrograms();
        lock (Progs)
            return new HashSet<string>(Progs.Values.Where(p => p != null).Select(p => p!.Path), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the file description, then the product name, then the bare file name when version info
    /// is missing or unreadable.
    /// </summary>
    private static string Describe(string path)
    {
        try
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            if (!string.IsNullOrWhiteSpace(info.FileDescription)) return info.FileDescription.Trim();
            if (!string.IsNullOrWhiteSpace(info.ProductName)) return info.ProductName.Trim();
        }
        catch
        {
        }
        return Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>The PNG snapshots Windows keeps for the given tray records.</summary>
    public static JsonObject Icons(JsonNode? keys)
    {
        var icons = new JsonObject();
        JsonArray list = keys as JsonArray ?? new JsonArray();
        foreach (JsonNode? node in list.Take(64))
        {
            string key = "";
            try
            {
                key = node?.GetValue<string>() ?? "";
            }
            catch
            {
            }
            if (!Regex.IsMatch(key, "^[0-9]{1,24}$")) continue;
            try
            {
                using RegistryKey? entry = Registry.CurrentUser.OpenSubKey("Control Panel\\NotifyIconSettings\\" + key);
                if (entry?.GetValue("IconSnapShot") is byte[] png && png.Length > 8 && png.Length < 256000
                    && png[0] == 137 && png[1] == 80 && png[2] == 78 && png[3] == 71)
                    icons[key] = "data:image/png;base64," + Convert.ToBase64String(png);
            }
            catch
            {
            }
        }
        return new JsonObject { ["icons"] = icons };
    }

    /// <summary>
    /// Returns success and a message for the user. Items and the language button are pressed
    /// directly; other targets can fall back to key combinations.
    /// </summary>
    public (bool, string) Press(string target, string name, string path = "")
    {
        bool direct = target == "item" || target == "lang";
        // Within 900 ms of ShellFlyouts.ClosedByTapAt, a press on a shell button is reported as
        // done without doing anything.
        if (!direct && Environment.TickCount64 - ShellFlyouts.ClosedByTapAt < 900L)
            return (true, "");
        try
        {
            List<Btn> buttons = Buttons();
            if (target == "item")
            {
                // Matches by tooltip name or by resolved program path.
                Btn? item = buttons.FirstOrDefault(x => x.Role == "item" && SameIcon(x.Name, name, path));
                if (item != null && Invoke(item.El))
                {
                    Poke();
                    return (true, "");
                }
                // Not on the bar, or the invoke failed: try the hidden-icons flyout.
                return PressHidden(buttons, name, path);
            }
            Btn? button = buttons.FirstOrDefault(x => x.Role == target);
            if (button != null && Invoke(button.El))
            {
                Poke();
                return (true, "");
            }
        }
        catch (Exception e)
        {
            Log.Write("tray: press " + target + ": " + e.Message);
            _uia = null;
            if (target == "item")
                return (false, "Windows' tray did not answer.");
        }

        // Used when the button was not found or would not invoke.
        string combo = target switch
        {
            "network" or "volume" => "Win+A",
            "clock" or "notifications" => "Win+N",
            "start" => "Win",
            "search" => "Win+S",
            "taskview" => "Win+Tab",
            "desktop" => "Win+D",
            _ => "",
        };
        // The language button switches input language itself, and the chevron has no key
        // combination.
        if (target == "lang")
            return InputLanguage.Switch(false);
        if (target == "hidden")
            return (false, "Every tray icon is on the taskbar already.");
        if (combo.Length == 0)
            return (false, "Unknown tray button " + target + ".");
        return Input.SendCombo(combo);
    }

    /// <summary>
    /// While watching, the next read is pulled to 700 ms from now, so the snapshot soon shows the
    /// press's effect.
    /// </summary>
    private void Poke()
    {
        if (Environment.TickCount64 < Interlocked.Read(ref _until))
        {
            try { _timer.Change(700, 3000); }
            catch (ObjectDisposedException) { }
        }
    }

    private static bool Invoke(IUIAutomationElement element)
    {
        // 10000 is UIA_InvokePatternId. Elements without that pattern, or a failing Invoke
        // HRESULT, give false.
        if (element.GetCurrentPattern(10000, out object pattern) == 0 && pattern is IUIAutomationInvokePattern invoke)
            return invoke.Invoke() == 0;
        return false;
    }

    /// <summary>
    /// Compares the tooltip's first line with the caller's name case-insensitively. Failing that,
    /// it compares the program found for that line with the given path; an empty path never
    /// matches.
    /// </summary>
    private static bool SameIcon(string uiaName, string name, string path)
    {
        string first = uiaName.Split('\n')[0].Trim();
        if (first.Length == 0) return false;
        if (name.Trim().Length > 0 && first.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
        return path.Length > 0 && ProgramFor(first).Equals(path, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Opens the hidden-icons flyout and presses the icon there; failing
    /// that, brings the program's own window to the front.</summary>
    private (bool, string) PressHidden(List<Btn> list, string name, string path)
    {
        Btn? chevron = list.FirstOrDefault(x => x.Role == "hidden");
        if (chevron != null && Invoke(chevron.El))
        {
            nint overflow = 0;
            var icons = new List<Btn>();
            // Polls up to 30 times at 50 ms, about 1.5 s: first until the flyout window appears,
            // then until it lists icons.
            for (int attempt = 0; attempt < 30 && icons.Count == 0; attempt++)
            {
                Thread.Sleep(50);
                if (overflow == 0) overflow = Overflow();
                if (overflow != 0) icons = OverflowIcons(overflow);
            }
            Btn? icon = icons.FirstOrDefault(x => SameIcon(x.Name, name, path));
            if (icon != null && Invoke(icon.El))
            {
                // After 400 ms, if the same flyout is still open, pressing the chevron again
                // closes it.
                Thread.Sleep(400);
                if (overflow != 0 && IsWindowVisible(overflow) && Overflow() == overflow)
                    Invoke(chevron.El);
                Poke();
                return (true, "");
            }
            // Icon not found: close the flyout if it opened.
            if (overflow != 0 && IsWindowVisible(overflow))
                Invoke(chevron.El);
        }
        // Last resort: the first open window whose image path matches. 9 is SW_RESTORE, which
        // brings a minimized window back before KeyboardGrant.Front.
        if (path.Length > 0)
        {
            WindowMirror.OpenWindow window = WindowMirror.OpenWindows(false)
                .FirstOrDefault(x => x.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (window.Hwnd != 0)
            {
                if (IsIconic(window.Hwnd)) ShowWindow(window.Hwnd, 9);
                if (KeyboardGrant.Front(window.Hwnd)) return (true, "");
            }
        }
        return (false, (name.Trim().Length > 0 ? name.Trim() : "That icon") + " is not in the tray now.");
    }

    /// <summary>
    /// Returns the first visible top-level window of the flyout's class in EnumWindows order, or 0.
    /// The callback returns false to stop enumerating once it is found.
    /// </summary>
    private static nint Overflow()
    {
        nint found = 0;
        var sb = new StringBuilder(64);
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h)) return true;
            sb.Clear();
            GetClassNameW(h, sb, sb.Capacity);
            if (sb.ToString() == "TopLevelWindowForOverflowXamlIsland")
            {
                found = h;
                return false;
            }
            return true;
        }, 0);
        return found;
    }

    /// <summary>
    /// Same walk as Buttons, but on the flyout window, capped at 400 elements and keeping only tray
    /// icons.
    /// </summary>
    private List<Btn> OverflowIcons(nint over)
    {
        var list = new List<Btn>();
        IUIAutomation uia = _uia ??= (IUIAutomation)new CUIAutomation();
        if (uia.ElementFromHandle(over, out IUIAutomationElement root) != 0 || root == null) return list;
        if (uia.CreateTrueCondition(out IUIAutomationCondition all) != 0 || all == null) return list;
        if (root.FindAll(4, all, out IUIAutomationElementArray found) != 0 || found == null) return list;
        found.get_Length(out int count);
        for (int index = 0; index < Math.Min(count, 400); index++)
        {
            if (found.GetElement(index, out IUIAutomationElement element) != 0 || element == null) continue;
            element.get_CurrentAutomationId(out string id);
            if (id != "NotifyItemIcon") continue;
            element.get_CurrentName(out string name);
            list.Add(new Btn("item", name ?? "", element));
        }
        return list;
    }

    /// <summary>The running program whose name appears as a whole word in a tray tip.</summary>
    private static string ProgramFor(string tip)
    {
        string lower = tip.ToLowerInvariant();
        long now = Environment.TickCount64;
        lock (Matched)
        {
            if (Matched.TryGetValue(lower, out var hit) && now - hit.at < 30000L)
                return hit.path;
        }
        RefreshPrograms();
        string best = "";
        int bestLength = 0;
        lock (Progs)
        {
            foreach (Prog? prog in Progs.Values)
            {
                if (prog == null) continue;
                foreach (string name in prog.Names)
                {
                    if (name.Length > bestLength && name.Length >= 3 && !Common.Contains(name) && HasWord(lower, name))
                    {
                        best = prog.Path;
                        bestLength = name.Length;
                    }
                }
            }
        }
        lock (Matched)
        {
            // The whole cache is dropped rather than evicting entries one by one.
            if (Matched.Count > 200) Matched.Clear();
            Matched[lower] = (best, now);
        }
        return best;
    }

    private static bool HasWord(string text, string word)
    {
        // Checks every occurrence, since an early one may sit inside a longer word. A boundary is
        // any character that is not a letter or digit, so "notepad" matches in "notepad++ saved"
        // but "pad" does not match in "notepad".
        for (int at = text.IndexOf(word, StringComparison.Ordinal); at >= 0; at = text.IndexOf(word, at + 1, StringComparison.Ordinal))
        {
            bool startsWord = at == 0 || !char.IsLetterOrDigit(text[at - 1]);
            bool endsWord = at + word.Length >= text.Length || !char.IsLetterOrDigit(text[at + word.Length]);
            if (startsWord & endsWord) return true;
        }
        return false;
    }

    /// <summary>
    /// Every 10 s, only process ids not yet in Progs are probed, and ids of exited processes are
    /// removed.
    /// </summary>
    private static void RefreshPrograms()
    {
        long now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _progsAt) < 10000L) return;
        Interlocked.Exchange(ref _progsAt, now);
        var alive = new HashSet<int>();
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                alive.Add(process.Id);
                lock (Progs)
                {
                    if (Progs.ContainsKey(process.Id)) continue;
                }
                Prog? prog = null;
                try
                {
                    string image = ImagePath(process.Id);
                    // svchost images are skipped; they stay null entries and never match.
                    if (image.Length > 0 && !image.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\System32\\svchost", StringComparison.OrdinalIgnoreCase))
                    {
                        FileVersionInfo info = FileVersionInfo.GetVersionInfo(image);
                        var names = new List<string>();

                        // Lowercases and strips ® and ™. Names of three or more words also add
                        // their first two words, e.g. "photo tool background service" adds "photo
                        // tool".
                        void AddName(string? text)
                        {
                            text = (text ?? "").Replace("®", "").Replace("™", "").Trim().ToLowerInvariant();
                            if (text.Length == 0) return;
                            names.Add(text);
                            string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            if (words.Length > 2) names.Add(words[0] + " " + words[1]);
                        }

                        AddName(info.FileDescription);
                        AddName(info.ProductName);
                        AddName(process.ProcessName);
                        prog = new Prog(image, names.Distinct().ToArray());
                    }
                }
                catch
                {
                }
                // Failures are stored as null too, so the process is not probed again.
                lock (Progs)
                    Progs[process.Id] = prog;
            }
        }
        lock (Progs)
        {
            // Keys are copied with ToList first, because removing from a Dictionary while
            // enumerating it throws.
            foreach (int id in Progs.Keys.Where(k => !alive.Contains(k)).ToList())
                Progs.Remove(id);
        }
    }

    private static string ImagePath(int pid)
    {
        // 4096 is PROCESS_QUERY_LIMITED_INFORMATION. Processes that refuse it give "".
        nint handle = OpenProcess(4096u, false, pid);
        if (handle == 0) return "";
        try
        {
            var buffer = new StringBuilder(1024);
            int size = buffer.Capacity;
            // size goes in as the buffer capacity and comes back as the number of characters
            // written; flags 0 asks for a Win32 path.
            return QueryFullProcessImageNameW(handle, 0u, buffer, ref size) ? buffer.ToString(0, size) : "";
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Only the timer is released; errors during disposal are ignored.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _timer.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// A taskbar element with its assigned role and automation name, kept so it can be invoked
    /// later.
    /// </summary>
    private sealed record Btn(string Role, string Name, IUIAutomationElement El);

    /// <summary>
    /// One tray settings record: subkey name, expanded executable path, tooltip without carriage
    /// returns, and whether a snapshot longer than 8 bytes exists.
    /// </summary>
    private sealed record Record(string Key, string Path, string Tip, bool Picture);

    /// <summary>
    /// A process's image path and its lowercased candidate names for tooltip matching.
    /// </summary>
    private sealed record Prog(string Path, string[] Names);

    private delegate bool EnumProc(nint h, nint l);

    /// <summary>
    /// Members are declared in vtable order because COM interop calls by slot position. Only the
    /// PreserveSig members are called, and they return the HRESULT, with 0 meaning success.
    /// </summary>
    [ComImport]
    [Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomation
    {
        void CompareElements();
        void CompareRuntimeIds();
        void GetRootElement();
        [PreserveSig]
        int ElementFromHandle(nint hwnd, out IUIAutomationElement element);
        void ElementFromPoint();
        void GetFocusedElement();
        void GetRootElementBuildCache();
        void ElementFromHandleBuildCache();
        void ElementFromPointBuildCache();
        void GetFocusedElementBuildCache();
        void CreateTreeWalker();
        void get_ControlViewWalker();
        void get_ContentViewWalker();
        void get_RawViewWalker();
        void get_RawViewCondition();
        void get_ControlViewCondition();
        void get_ContentViewCondition();
        void CreateCacheRequest();
        [PreserveSig]
        int CreateTrueCondition(out IUIAutomationCondition condition);
    }

    [ComImport]
    [Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationElement
    {
        void SetFocus();
        void GetRuntimeId();
        void FindFirst();
        [PreserveSig]
        int FindAll(int scope, IUIAutomationCondition condition, out IUIAutomationElementArray found);
        void FindFirstBuildCache();
        void FindAllBuildCache();
        void BuildUpdatedCache();
        void GetCurrentPropertyValue();
        void GetCurrentPropertyValueEx();
        void GetCachedPropertyValue();
        void GetCachedPropertyValueEx();
        void GetCurrentPatternAs();
        void GetCachedPatternAs();
        [PreserveSig]
        int GetCurrentPattern(int patternId, [MarshalAs(UnmanagedType.IUnknown)] out object pattern);
        void GetCachedPattern();
        void GetCachedParent();
        void GetCachedChildren();
        void get_CurrentProcessId();
        void get_CurrentControlType();
        void get_CurrentLocalizedControlType();
        [PreserveSig]
        int get_CurrentName([MarshalAs(UnmanagedType.BStr)] out string name);
        void get_CurrentAcceleratorKey();
        void get_CurrentAccessKey();
        void get_CurrentHasKeyboardFocus();
        void get_CurrentIsKeyboardFocusable();
        void get_CurrentIsEnabled();
        [PreserveSig]
        int get_CurrentAutomationId([MarshalAs(UnmanagedType.BStr)] out string id);
        [PreserveSig]
        int get_CurrentClassName([MarshalAs(UnmanagedType.BStr)] out string cls);
    }

    [ComImport]
    [Guid("14314595-b4bc-4055-95f2-58f2e42c9855")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationElementArray
    {
        [PreserveSig]
        int get_Length(out int length);
        [PreserveSig]
        int GetElement(int index, out IUIAutomationElement element);
    }

    [ComImport]
    [Guid("fb377fbe-8ea6-46d5-9c73-6499642d3059")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationInvokePattern
    {
        [PreserveSig]
        int Invoke();
    }
}
