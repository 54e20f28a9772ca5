using System.Text;
using System.Text.RegularExpressions;

namespace ZalmeDor.Games;

/// <summary>
/// يطابق العمليات الجارية بالألعاب المعروفة ويجمعها في جلسات استخدام.
///
/// ترتيب المطابقة لكلّ عملية:
///   1) سجلّ عمليات Steam (gameprocess_log.txt): عملية يتتبّعها Steam تحت appid معروف.
///   2) عائلة الحزمة (ألعاب المتجر المُحزَّمة).
///   3) مسار الملف التنفيذي تحت جذر تثبيت لعبة (الأطول أولاً).
///   4) اسم العملية، حين لا يُعرف مسارها.
/// </summary>
sealed class RunningWatcher
{
    readonly Dictionary<int, ProcInfo> _cache = new();
    readonly SteamProcessLog _steamLog = new();

    public IReadOnlyDictionary<string, Session> Current => _current;
    Dictionary<string, Session> _current = new();

    public bool Scan(IReadOnlyList<GameInfo> games, IReadOnlySet<string> clientNames, string? steamRoot)
    {
        var procs = Win32.Processes();
        var alive = new HashSet<int>();
        foreach (var p in procs)
        {
            // PIDs 0 and 4 are the Windows idle and System processes, which are never games.
            if (p.Pid <= 4) continue;
            alive.Add(p.Pid);
            // A cached entry is reused only while the PID keeps its name, so a reused PID under a
            // new name is described again.
            if (_cache.TryGetValue(p.Pid, out var cached) && cached.Name == p.Name) continue;

            var (path, start, family) = Win32.Describe(p.Pid);
            // When no start time is available, the first time the process is seen is used and then
            // kept while it stays cached.
            _cache[p.Pid] = new ProcInfo(p.Name, path, start == default ? DateTime.UtcNow : start, family);
        }
        foreach (var k in _cache.Keys.Where(k => !alive.Contains(k)).ToList()) _cache.Remove(k);

        // نرتّب المسارات من الأطول (الأدقّ): نحو فرعٍ ضمن فرعٍ لا يطابق عمليات الأبوين.
        var dirs = games.Where(g => g.InstallDir?.Length > 3)
                           .Select(g => (Dir: g.InstallDir!, g.Key))
                           .OrderByDescending(d => d.Dir.Length).ToList();
        var byFamily = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A family claimed by several games goes to the last game in the list.
        foreach (var g in games) if (g.PackageFamily is { } f) byFamily[f] = g.Key;

        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in games)
            foreach (var pn in g.ProcessNames)
                byName.TryAdd(pn, g.Key);          // أول مَن يدّعيه

        var knownKeys = games.Select(g => g.Key).ToHashSet();
        var steamPids = steamRoot is null ? new Dictionary<int, (string AppId, DateTime Start)>()
                                          : _steamLog.Tracked(steamRoot, alive);

        // الجلسة تبدأ عند أقدم عملية مطابقة وتضمّ كلّ عملياتها.
        // عملية يتتبّعها Steam تُنسب إلى appid ما لم تبدأ بعد تسجيل تتبّعها بأكثر من دقيقتين.
        var running = new Dictionary<string, (DateTime Since, List<int> Pids)>();
        foreach (var (pid, p) in _cache)
        {
            if (Ignore.Contains(p.Name) || clientNames.Contains(p.Name)) continue;

            string? key = null;
            // The two-minute window keeps a process that started well after Steam logged its PID
            // from being credited to that appid.
            if (steamPids.TryGetValue(pid, out var s) && p.Start <= s.Start.AddMinutes(2)
                && knownKeys.Contains($"steam:{s.AppId}"))
                key = $"steam:{s.AppId}";
            if (key is null
                && p.Family is { } f && byFamily.TryGetValue(f, out var pkg))
            {
                key = pkg;
            }
            if (key is null && p.Path is { } path)
            {
                // مطابقة بجذر التثبيت.
                foreach (var (dir, k) in dirs)
                {
                    if (path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) { key = k; break; }
                }
            }
            // لا مسار معروف → نطابق بالاسم.
            if (key is null && p.Path is null && byName.TryGetValue(p.Name, out var n)) key = n;
            if (key is null) continue;

            if (!running.TryGetValue(key, out var acc)) running[key] = acc = (p.Start, new());
            acc.Pids.Add(pid);
            if (p.Start < acc.Since) running[key] = (p.Start, acc.Pids);
        }

        // Sorting makes the PID comparison below independent of the cache's iteration order.
        var next = running.ToDictionary(kv => kv.Key,
            kv => new Session(kv.Key, kv.Value.Since, kv.Value.Pids.Order().ToArray()));

        // Equal counts plus every new key present in the old set mean the key sets are identical.
        bool changed = next.Count != _current.Count
            || next.Any(kv => !_current.TryGetValue(kv.Key, out var o)
                              || o.Since != kv.Value.Since
                              || !o.Pids.SequenceEqual(kv.Value.Pids));
        _current = next;
        return changed;
    }

    /// <summary>عمليات الجلسة الجارية للعبة، أو قائمة فارغة.</summary>
    public IReadOnlyCollection<int> PidsOf(string key)
        => _current.TryGetValue(key, out var s) ? s.Pids : Array.Empty<int>();

    // عمليات ليست ألعاباً — تُقصى قبل أيّ مطابقة.
    static readonly HashSet<string> Ignore = new(StringComparer.OrdinalIgnoreCase)
    {
        // مُبلّغات الأعطال
        "UnityCrashHandler64.exe", "UnityCrashHandler32.exe", "CrashReportClient.exe", "CrashSender.exe",
        "BsSndRpt.exe", "BsSndRpt64.exe",
        // مضادات الغش
        "EasyAntiCheat.exe", "EasyAntiCheat_EOS.exe", "EasyAntiCheat_EOS_Setup.exe",
        "BEService.exe", "BEService_x64.exe",
        // مثبّتات المتطلبات
        "vc_redist.x64.exe", "vc_redist.x86.exe", "DXSETUP.exe",
        "UE4PrereqSetup_x64.exe", "UEPrereqSetup_x64.exe", "dotNetFx40_Full_setup.exe",
        // غلافات + تشغيل النظام
        "explorer.exe", "conhost.exe", "cmd.exe", "WerFault.exe",
        "ApplicationFrameHost.exe", "RuntimeBroker.exe",
    };

    public sealed record Session(string Key, DateTime Since, int[] Pids);
    readonly record struct ProcInfo(string Name, string? Path, DateTime Start, string? Family);
}

/// <summary>
/// يقرأ سجلّ عمليات Steam تدريجياً من آخر موضع: سطر الإضافة يربط PID بـ appid،
/// وسطر الإسقاط يلغيه. تُحذف العمليات التي لم تعد حيّة.
/// </summary>
sealed class SteamProcessLog
{
    static readonly Regex Add  = new(@"^\[(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d)\] AppID (\d+) adding PID (\d+) as a tracked process",
                                     RegexOptions.Compiled);
    static readonly Regex Drop = new(@"AppID (\d+) no longer tracking PID (\d+)", RegexOptions.Compiled);

    readonly Dictionary<int, (string AppId, DateTime Start)> _pids = new();
    string _file = "";
    long _offset = -1;

    public Dictionary<int, (string AppId, DateTime Start)> Tracked(string steamRoot,
                                                                   IReadOnlySet<int> alive)
    {
        var path = Path.Combine(steamRoot, "logs", "gameprocess_log.txt");
        try
        {
            if (!File.Exists(path)) { _pids.Clear(); return new(); }
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
            // A different file, the first read or a file shorter than the saved offset all restart
            // parsing and drop known PIDs.
            if (_file != path || _offset < 0 || fs.Length < _offset)
            {
                _pids.Clear();                                       // ملف جديد أو قُصّ
                _file = path;
                // For example, a 1,048,576-byte log starts at offset 786,432, the last 262,144
                // bytes.
                _offset = Math.Max(0, fs.Length - 256 * 1024);       // أولاً: ذيلٌ فقط
            }
            if (fs.Length > _offset)
            {
                fs.Position = _offset;
                using var r = new StreamReader(fs);
                var chunk = r.ReadToEnd();
                // The text after the last newline may be a line still being written, so it is read
                // again next call.
                var cut = chunk.LastIndexOf('\n');                   // غير ناجزٍ ← لاحقاً
                if (cut >= 0)
                {
                    foreach (var line in chunk[..cut].Split('\n'))
                    {
                        var l = line.TrimEnd('\r');
                        Match m;
                        if ((m = Add.Match(l)).Success)
                        {
                            // Log times are read as local time and stored in UTC, and an
                            // unreadable time becomes the current time.
                            var t = DateTime.TryParse(m.Groups[1].Value,
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.AssumeLocal, out var dt)
                                    ? dt.ToUniversalTime() : DateTime.UtcNow;
                            // A later add line for the same PID replaces the earlier appid and
                            // time.
                            _pids[int.Parse(m.Groups[3].Value)] = (m.Groups[2].Value, t);
                        }
                        else if ((m = Drop.Match(l)).Success)
                            _pids.Remove(int.Parse(m.Groups[2].Value));
                    }
                    _offset += Encoding.UTF8.GetByteCount(chunk[..(cut + 1)]);
                }
            }
        }
        catch { }

        // Pruning runs even when reading the log failed, so only live PIDs are returned.
        foreach (var p in _pids.Keys.Where(p => !alive.Contains(p)).ToList())
            _pids.Remove(p);
        // Callers get a copy, so changing it leaves the tracked set untouched.
        return new(_pids);
    }
}
