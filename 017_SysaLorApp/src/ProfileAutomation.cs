using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace SysaLor.App;

/// <summary>
/// Picks which profile should be selected — off the foreground application, then the clock.
///
/// A profile may claim several applications by name, and may add a path to pin an executable
/// that happens to share one.
/// </summary>
internal sealed class ProfileAutomation
{
    /// <summary>
    /// "?" equals no profile id and not "" either. After a reset, the next decision is always
    /// reported.
    /// </summary>
    private string _lastTarget = "?";

    private static readonly Dictionary<string, string> Icons = new(StringComparer.OrdinalIgnoreCase);

    public string Foreground => _foreground;
    private string _foreground = "";
    private string _fgName = "";
    private string _fgPath = "";
    private uint _fgPid;

    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(nint h, uint flags, StringBuilder buf, ref int size);

    public string? Evaluate(Tier tier)
    {
        var s = Settings.Snapshot();
        var auto = s["automation"] as JsonObject;
        // Sampled before the enabled check, so Foreground stays current while automation is off.
        SampleForeground();

        if (tier < Tier.Light || auto?["enabled"]?.GetValue<bool>() != true)
        {
            // Resetting means the same profile is reported again once automation resumes.
            _lastTarget = "?";
            return null;
        }

        string? target = null;
        var profiles = s["profiles"] as JsonArray ?? new JsonArray();

        // App rules beat clock rules. Within each pass, the first matching profile in list order
        // wins.
        foreach (var node in profiles)
        {
            if (node is not JsonObject p) continue;
            if (p["automation"] is JsonObject pa && MatchesApp(pa["apps"] as JsonArray)) { target = p["id"]?.GetValue<string>(); break; }
        }

        if (target == null)
            foreach (var node in profiles)
            {
                if (node is not JsonObject p) continue;
                if (p["automation"] is JsonObject pa && MatchesTime(pa["times"] as JsonArray, DateTime.Now)) { target = p["id"]?.GetValue<string>(); break; }
            }

        if (target == null)
        {
            var fallback = auto?["fallback"]?.GetValue<string>();
            target = !string.IsNullOrEmpty(fallback) ? fallback : null;
        }

        // A profile is returned only when the choice changes. Null means nothing changed or
        // nothing matched.
        if (target == _lastTarget) return null;
        _lastTarget = target ?? "";
        return target;
    }

    /// <summary>
    /// The tokens may be given as {"name","path"} objects, and still are accepted as bare
    /// names from the older versions of this file.
    /// </summary>
    private bool MatchesApp(JsonArray? apps)
    {
        if (apps == null || _foreground.Length == 0) return false;

        // The sampled path belongs to _foreground only when this sample set it.
        var fgPath = _fgName == _foreground ? _fgPath : "";

        foreach (var a in apps)
        {
            string name = "", path = "";

            if (a is JsonObject o)
            {
                name = o["name"]?.GetValue<string>() ?? "";
                path = o["path"]?.GetValue<string>() ?? "";
            }
            else
            {
                // GetValue<string> throws for a non-string entry such as a number. The entry is
                // then left empty and matches nothing.
                try { name = a?.GetValue<string>() ?? ""; }
                catch { }
            }

            // the whole path is exact; a name may or may not carry its .exe
            if (path.Length > 0 && fgPath.Length > 0)
            {
                if (path.Equals(fgPath, StringComparison.OrdinalIgnoreCase)) return true;
                continue;
            }

            // A path-only entry still matches by file name when the foreground path is unreadable:
            // "C:\\x\\code.exe" matches "code".
            if (name.Length == 0 && path.Length > 0) name = Path.GetFileNameWithoutExtension(path);
            if (!string.IsNullOrWhiteSpace(name) && Same(name, _foreground)) return true;
        }
        return false;
    }

    private static bool Same(string a, string b)
        => Strip(a).Equals(Strip(b), StringComparison.OrdinalIgnoreCase);

    private static string Strip(string s)
    {
        s = s.Trim();
        // " Code.EXE " becomes "Code".
        return s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? s[..^4] : s;
    }

    /// <summary>
    /// Clock rules:
    /// {"days":[1..5]} plus {"from","to"} is the range a person types ("09:00" – "17:00"),
    /// {"from":"20:00","to":"07:00"} wraps across midnight.
    /// </summary>
    public static bool MatchesTime(JsonArray? times, DateTime now)
    {
        if (times == null) return false;

        int minute = now.Hour * 60 + now.Minute;
        int today = (int)now.DayOfWeek;

        foreach (var t in times)
        {
            if (t is not JsonObject slot) continue;

            int from = Minutes(slot["from"]?.GetValue<string>(), 0);
            int to = Minutes(slot["to"]?.GetValue<string>(), 24 * 60);
            var days = slot["days"] as JsonArray;

            // from == to also wraps and covers the whole day. A slot with no times defaults to
            // 0–1440 and does not wrap.
            bool wraps = to <= from;
            // Take "20:00"–"07:00" at 02:30 on a Saturday. The minute is 150, below 1200, so the
            // day checked is Friday (5).
            int day = wraps && minute < from ? (today + 6) % 7 : today; // a stretch past midnight began yesterday

            // Days use DayOfWeek numbers, where 0 is Sunday. They are read as doubles, so 1 and
            // 1.0 both count. A missing or empty list means every day.
            if (days != null && days.Count > 0 && !days.Any(d => (int?)(double?)d?.GetValue<double>() == day)) continue;

            bool hit = wraps ? minute >= from || minute < to : minute >= from && minute < to;
            if (hit) return true;
        }
        return false;
    }

    private static int Minutes(string? hhmm, int fallback)
    {
        if (hhmm == null) return fallback;
        var parts = hhmm.Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m)) return fallback;
        // "25:70" clamps to 1439. "24:00" becomes 1380, so only an absent "to" reaches 1440.
        return Math.Clamp(h, 0, 23) * 60 + Math.Clamp(m, 0, 59);
    }

    private void SampleForeground()
    {
        var hWnd = Native.GetForegroundWindow();
        if (hWnd == 0) return;

        Native.GetWindowThreadProcessId(hWnd, out uint pid);
        if (pid == 0) return;

        if (pid != _fgPid)
        {
            _fgPid = pid;
            _fgName = "";
            _fgPath = "";
            try
            {
                using var pr = Process.GetProcessById((int)pid);
                _fgName = pr.ProcessName;
                _fgPath = PathOf(pr);
            }
            catch { }
        }

        // The companion's own window and unreadable processes leave _foreground on the previous
        // app. Bringing this window forward therefore does not change the match.
        if (_fgName.Length == 0 || _fgName.Equals("SysaLor", StringComparison.OrdinalIgnoreCase)) return;
        _foreground = _fgName;
    }

    /// <summary>
    /// Every application with a visible, titled window — what the pickers draw from, since typing
    /// a process name by hand is exactly the chore these are meant to remove.
    ///
    /// Each process is listed once, with its executable behind it.
    /// </summary>
    public static JsonArray RunningApps()
    {
        // Keyed by process name, ignoring case. The first titled window of each name is kept, so
        // several instances show once.
        var seen = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        var sb = new StringBuilder(256);

        Native.EnumWindows((hWnd, _) =>
        {
            if (!Native.IsWindowVisible(hWnd)) return true;

            sb.Clear();
            if (Native.GetWindowTextW(hWnd, sb, sb.Capacity) <= 0) return true;
            var title = sb.ToString().Trim();
            if (title.Length == 0) return true;

            Native.GetWindowThreadProcessId(hWnd, out uint pid);
            if (pid == 0) return true;

            string name, path = "";
            try
            {
                using var pr = Process.GetProcessById((int)pid);
                name = pr.ProcessName;
                path = PathOf(pr);
            }
            catch { return true; }

            if (name.Length == 0 || name.Equals("SysaLor", StringComparison.OrdinalIgnoreCase)) return true;
            if (seen.ContainsKey(name)) return true;

            seen[name] = new JsonObject
            {
                ["name"] = name,
                ["label"] = LabelFor(path, name),
                ["path"] = path,
                ["title"] = title,
                ["icon"] = IconFor(path),
            };
            return true;
        }, 0);

        return new JsonArray(seen.OrderBy(kv => kv.Value["label"]?.GetValue<string>() ?? kv.Key, StringComparer.OrdinalIgnoreCase)
                                 .Select(kv => (JsonNode?)kv.Value).ToArray());
    }

    /// <summary>Describes one application the way the lists do, so a chosen one renders like the rest.</summary>
    public static JsonObject AppInfo(string name, string path)
    {
        if (path.Length == 0 && name.Length > 0)
        {
            // given only a name, the running instance is where its image can be found
            try
            {
                // GetProcessesByName takes the name without ".exe". Each Process is disposed as it
                // is read, and the first non-empty path wins.
                path = Process.GetProcessesByName(Strip(name))
                              .Select(pr => { using (pr) return PathOf(pr); })
                              .FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "";
            }
            catch { }
        }
        if (name.Length == 0 && path.Length > 0) name = Path.GetFileNameWithoutExtension(path);

        return new JsonObject
        {
            ["name"] = name,
            ["label"] = LabelFor(path, name),
            ["path"] = path,
            ["icon"] = IconFor(path),
        };
    }

    /// <summary>The program's own name for itself; the executable's, if it has none.</summary>
    public static string LabelFor(string path, string fallback)
    {
        if (path.Length > 0)
        {
            try
            {
                var d = FileVersionInfo.GetVersionInfo(path).FileDescription;
                // A description longer than 44 characters after trimming falls back to the process
                // name.
                if (!string.IsNullOrWhiteSpace(d) && d.Trim().Length <= 44) return d.Trim();
            }
            catch { }
        }
        return fallback;
    }

    /// <summary>
    /// The program's artwork, as a png data url — or "" where it will not give one.
    ///
    /// Icons cost a file read and a png, so they are kept by path; an icon changes rarely.
    /// </summary>
    public static string IconFor(string path)
    {
        if (path.Length == 0) return "";
        // Failures are cached as "", so a path that gave no icon is not tried again.
        lock (Icons) if (Icons.TryGetValue(path, out var hit)) return hit;

        var url = "";
        try
        {
            // the file's own artwork first; the shell's associated icon where that fails
            Icon? ico = null;
            // The file's first icon at 64 px is tried first. Where it throws or returns null, the
            // shell's associated icon is used.
            try { ico = Icon.ExtractIcon(path, 0, 64); } catch { }
            ico ??= Icon.ExtractAssociatedIcon(path);
            if (ico != null)
            {
                using (ico)
                using (var bmp = ico.ToBitmap())
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    url = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
        }
        catch { }

        lock (Icons) Icons[path] = url;
        return url;
    }

    /// <summary>
    /// The executable behind a process — the thing a profile names. Not every process will give
    /// it back: some keep theirs out of reach even from us.
    /// </summary>
    internal static string PathOf(Process pr)
    {
        try
        {
            var m = pr.MainModule?.FileName;
            if (!string.IsNullOrEmpty(m)) return m!;
        }
        catch { }

        // Process.MainModule asks for more access than many processes grant;
        // the image path alone is a far humbler question
        var h = OpenProcess(0x1000 /* QUERY_LIMITED_INFORMATION */, false, pr.Id);
        if (h == 0) return "";
        try
        {
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            // On success, size comes back as the number of characters written, without the
            // terminator.
            return QueryFullProcessImageNameW(h, 0, sb, ref size) ? sb.ToString(0, size) : "";
        }
        finally { CloseHandle(h); }
    }
}
