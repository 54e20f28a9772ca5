using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace SolvaRo.Shared.Windows;

/// The application behind a window. Key is "a:" plus the AppUserModelID, or "p:"
/// plus the exe path when there is none; Aumid is empty when no AppsFolder entry
/// knows the app.
public readonly record struct AppId(string Key, string Label, string Path, string Aumid);

/// <summary>
/// Resolves a window to an AppId from the window's stamp, the process's package identity, or the
/// exe itself, in that order.
/// </summary>
internal static class AppIdentity
{
    /// The relaunch identity some apps stamp on their windows: RelaunchDisplayNameResource
    /// may be an @-prefixed indirect string, names are kept only when short enough
    /// to be a name rather than a sentence.
    private readonly record struct Props(string Aumid, string RelaunchName, string RelaunchExe)
    {
        public static readonly Props None = new("", "", "");
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHLoadIndirectString(string source, StringBuilder buffer, int size, nint reserved);

    /// settled: the identity came from somewhere more reliable than the frame host's
    /// own process (a package identity or a window stamp), so the caller may cache it.
    /// A frame host with neither reports itself until the app under it exists, and
    /// must not be pinned to that host's identity.
    public static AppId Identify(nint hWnd, uint pid, string path, string app, out bool settled)
    {
        var props = WindowProps(hWnd);
        var aumid = props.Aumid;
        // the frame host has no identity of its own: the app lives in a child window
        var framedElsewhere = app.Equals("ApplicationFrameHost", StringComparison.OrdinalIgnoreCase);
        // An AUMID stamped on the window wins over the process's package identity.
        if (aumid.Length == 0)
            aumid = PackageAumid(pid);
        // explorer windows carry no package identity
        if (aumid.Length == 0 && app.Equals("explorer", StringComparison.OrdinalIgnoreCase))
            aumid = "Microsoft.Windows.Explorer";
        // UWP and Store apps run inside ApplicationFrameHost, which owns the visible
        // HWND: the AUMID and the real exe live in the child CoreWindow's process
        if (framedElsewhere && FramedPid(hWnd) is { } framed and not 0)
        {
            if (aumid.Length == 0)
                aumid = PackageAumid(framed);
            if (WinApi.ProcessPath(framed) is { Length: > 0 } inner)
            {
                path = inner;
                app = Path.GetFileNameWithoutExtension(inner);
            }
        }
        var shell = aumid.Length > 0 ? Shell.App(aumid) : null;
        var name = shell?.Name ?? "";
        // Relaunch details are used only when the AUMID has no AppsFolder entry.
        if (shell is null && aumid.Length > 0)
        {
            // relaunch identity is the app's own voice; it names the app only when
            // the shell did not give a canonical name above
            if (props.RelaunchName.Length > 0)
                name = props.RelaunchName;
            if (props.RelaunchExe.Length > 0)
                path = props.RelaunchExe;
        }
        // no canonical name: the exe's description usually beats a lowercase process name
        if (name.Length == 0)
            name = LabelFor(path, app);
        settled = !framedElsewhere || aumid.Length > 0;
        // Keys are lowercased, so paths or AUMIDs that differ only in case share one key. Aumid
        // stays empty unless the shell knows the app.
        return new AppId(aumid.Length > 0 ? "a:" + aumid.ToLowerInvariant() : "p:" + (path.Length > 0 ? path : app).ToLowerInvariant(),
            name, path, shell is null ? "" : aumid);
    }

    /// The exe's own name for itself. Descriptions over 44 characters read as
    /// sentences and give way to the fallback, then to the exe's file name.
    public static string LabelFor(string path, string fallback)
    {
        if (path.Length > 0)
        {
            try
            {
                var desc = FileVersionInfo.GetVersionInfo(path).FileDescription;
                if (!string.IsNullOrWhiteSpace(desc) && desc.Trim().Length <= 44)
                    return desc.Trim();
            }
            catch { }
        }
        // With an empty fallback and an empty path, this yields an empty label.
        return fallback.Length > 0 ? fallback : Path.GetFileNameWithoutExtension(path);
    }

    private static uint FramedPid(nint frame)
    {
        WinApi.GetWindowThreadProcessId(frame, out var own);
        var found = 0u;
        // a CoreWindow in the frame host's own process is not the hosted app
        WinApi.EnumChildWindows(frame, (c, _) =>
        {
            WinApi.GetWindowThreadProcessId(c, out var p);
            // Returning true continues the enumeration; the first foreign CoreWindow ends it.
            if (p == own || WinApi.ClassName(c) != "Windows.UI.Core.CoreWindow")
                return true;
            found = p;
            return false;
        }, 0);
        return found;
    }

    private static Props WindowProps(nint hWnd)
    {
        WinApi.IPropertyStore? ps = null;
        string? Get(uint pid)
        {
            // Read in this file as pid 5 for the AUMID, 4 for the relaunch name and 2 for the
            // relaunch command.
            var key = new WinApi.PROPERTYKEY { fmtid = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3"), pid = pid };
            if (ps!.GetValue(ref key, out var v) != 0)
                return "";
            try
            {
                // Only VT_LPWSTR (31) values are read; any other type counts as absent.
                return v.vt == 31 && v.ptr != 0 ? Marshal.PtrToStringUni(v.ptr)?.Trim() ?? "" : "";
            }
            finally
            {
                WinApi.PropVariantClear(ref v);
            }
        }
        try
        {
            var iid = typeof(WinApi.IPropertyStore).GUID;
            if (WinApi.SHGetPropertyStoreForWindow(hWnd, ref iid, out ps) != 0 || ps is null)
                return Props.None;
            var aumid = Get(5);
            // Without an AUMID stamp, a relaunch name or command is ignored.
            if (aumid is null or "")
                return Props.None;
            var name = Get(4);
            if (name is { Length: > 0 } n && n[0] == '@')
                name = Indirect(n);
            // the RelaunchCommand's exe, when it names one
            var exe = ExeOf(Get(2));
            // Names over 60 characters are dropped as sentences rather than names.
            return new Props(aumid, name is { Length: <= 60 } ? name : "", exe);
        }
        catch { return Props.None; }
        finally
        {
            if (ps is not null)
                Marshal.ReleaseComObject(ps);
        }
    }

    /// A command line's program, if it names an existing exe; anything else gives
    /// an empty string.
    private static string ExeOf(string? command)
    {
        command = (command ?? "").Trim();
        if (command.Length == 0)
            return "";
        // A quoted command is cut at its closing quote; with no closing quote, Math.Max keeps the
        // range at 1..1, giving "". An unquoted command is cut at the first space.
        var exe = command[0] == '"' ? command[1..Math.Max(1, command.IndexOf('"', 1))] : command.Split(' ')[0];
        try { return exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(exe) ? exe : ""; } catch { return ""; }
    }

    private static string Indirect(string source)
    {
        var buf = new StringBuilder(260);
        return SHLoadIndirectString(source, buf, buf.Capacity, 0) == 0 ? buf.ToString().Trim() : "";
    }

    private static string PackageAumid(uint pid)
    {
        // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION, enough for the identity query.
        var proc = WinApi.OpenProcess(0x1000, false, pid);
        if (proc == 0)
            return "";
        try
        {
            // len is in/out. A process without package identity makes the call fail, which yields
            // "".
            uint len = 256;
            var sb = new StringBuilder((int)len);
            return WinApi.GetApplicationUserModelId(proc, ref len, sb) == 0 ? sb.ToString() : "";
        }
        finally
        {
            WinApi.CloseHandle(proc);
        }
    }
}

/// AppsFolder lookups through the shell's COM interfaces, memoized per AUMID.
internal static class Shell
{
    public sealed record Entry(string Name, byte[]? Icon);

    private static readonly Dictionary<string, Entry?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// The AppsFolder entry for an AUMID: its display name and a 96px icon, the
    /// icon arriving as a premultiplied 32bpp HBITMAP. A name that merely echoes
    /// the AUMID counts as not found, and misses are cached too.
    public static Entry? App(string aumid)
    {
        // The lock is not held during the shell lookup, so two threads may resolve the same AUMID
        // at once; both store the same result.
        lock (Cache)
        {
            if (Cache.TryGetValue(aumid, out var hit))
                return hit;
        }
        Entry? found = null;
        WinApi.IShellItem? item = null;
        try
        {
            var iid = typeof(WinApi.IShellItem).GUID;
            if (WinApi.SHCreateItemFromParsingName("shell:AppsFolder\\" + aumid, 0, ref iid, out item) == 0 && item is not null)
            {
                var name = "";
                if (item.GetDisplayName(0, out var p) == 0 && p != 0)
                {
                    name = Marshal.PtrToStringUni(p) ?? "";
                    Marshal.FreeCoTaskMem(p);
                }
                byte[]? png = null;
                // 4: icon only, no thumbnail
                if (item is WinApi.IShellItemImageFactory factory &&
                    factory.GetImage(new WinApi.SIZE { cx = 96, cy = 96 }, 4, out var hbm) == 0 && hbm != 0)
                {
                    try
                    { png = IconImages.FromPremultipliedBitmap(hbm); }
                    finally
                    { WinApi.DeleteObject(hbm); }
                }
                // A display name equal to the AUMID means the shell only echoed the parse name.
                if (name.Length > 0 && !name.Equals(aumid, StringComparison.OrdinalIgnoreCase))
                    found = new Entry(name, png);
            }
        }
        catch { }
        finally
        {
            if (item is not null)
                Marshal.ReleaseComObject(item);
        }
        // Misses are stored as null, so later calls return null without retrying the shell.
        lock (Cache)
            Cache[aumid] = found;
        return found;
    }
}

/// Identity knowledge that outlives processes: which app a key belongs to is a
/// property of the app, not of any one instance, so it survives restarts.
internal sealed class AppRegistry
{
    public sealed record Entry(string Path, string Aumid, string Label);

    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _apps = new(StringComparer.Ordinal);
    private readonly string _file;
    private bool _dirty;
    private long _savedAt;

    public AppRegistry(string dataDir, Action<string> log)
    {
        _file = Path.Combine(dataDir, "apps.json");
        try
        {
            if (File.Exists(_file))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_file));
                if (loaded is not null)
                    foreach (var (key, entry) in loaded)
                        if (key.Length > 2 && entry is not null)
                            _apps[key] = entry;
            }
        }
        catch (Exception e)
        {
            log($"apps.json: {e.Message}");
        }
    }

    public bool TryGet(string key, out Entry entry)
    {
        lock (_gate)
            return _apps.TryGetValue(key, out entry!);
    }

    /// Remembers what an app resolved to; marks the registry dirty only on change.
    public void Note(AppId app)
    {
        lock (_gate)
        {
            if (_apps.TryGetValue(app.Key, out var prior) && prior.Path == app.Path && prior.Aumid == app.Aumid && prior.Label == app.Label)
                return;
            _apps[app.Key] = new Entry(app.Path, app.Aumid, app.Label);
            _dirty = true;
        }
    }

    /// Throttled: at most every 30s unless forced. A failed write leaves the
    /// registry dirty for the next attempt.
    public void Save(bool now = false)
    {
        Dictionary<string, Entry> copy;
        lock (_gate)
        {
            if (!_dirty || (!now && Environment.TickCount64 - _savedAt < 30_000))
                return;
            // The snapshot is taken under the lock so that serializing and writing run outside it.
            copy = new Dictionary<string, Entry>(_apps);
            // Dirty is cleared before the write; a Note during the write sets it again, and a
            // failed write restores it.
            _dirty = false;
            _savedAt = Environment.TickCount64;
        }
        try
        {
            // Writing to a temp file and then moving it over apps.json means an interrupted write
            // leaves the previous file whole.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(copy));
            File.Move(tmp, _file, true);
        }
        catch
        {
            lock (_gate)
                _dirty = true;
        }
    }
}

/// A display with its full and work-area rectangles.
public sealed class Monitor
{
    public string Name { get; init; } = "";
    public string Device { get; init; } = "";
    public int Id { get; init; }
    public bool Primary { get; init; }
    public bool Edge { get; init; }

    internal nint Handle { get; init; }
    internal WinApi.RECT Bounds { get; init; }
    internal WinApi.RECT Work { get; init; }
}
