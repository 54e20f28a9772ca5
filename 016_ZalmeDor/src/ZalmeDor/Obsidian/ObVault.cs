/*
 * Keeps an in-memory index of the Markdown notes under one vault folder and turns it into a JSON
 * snapshot for display. Start attaches a recursive file watcher whose relevant events call Kick,
 * which restarts a single debounce timer. When the timer fires, Scan runs on the thread pool,
 * rereads the vault's .obsidian settings, walks the tree and rereads only notes whose modification
 * time or size changed. Read extracts each note's frontmatter and inline tags, word count and task
 * lines through ParseTask. The index, watcher, timer and scan flags are guarded by one lock, and
 * Notes, Get and Snapshot read copies taken under it.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZalmeDor.Obsidian;

internal sealed class ObVault : IDisposable
{
    /// <summary>
    /// Guards _notes, _fsw, _debounce and the two scan flags; the watcher, the timer callback and
    /// callers touch them from different threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by the note's path relative to Root with forward slashes, compared case-insensitively,
    /// so "A/b.md" and "a/B.md" are one entry.
    /// </summary>
    private readonly Dictionary<string, Note> _notes = new(StringComparer.OrdinalIgnoreCase);
    private FileSystemWatcher? _fsw;
    private Timer? _debounce;
    /// <summary>
    /// _scanning marks a scan in progress; _again records that another scan was requested
    /// meanwhile, so requests collapse into one follow-up scan instead of running in parallel.
    /// </summary>
    private bool _scanning, _again;

    public readonly string Id, Root;
    public string Name;
    public string Error { get; private set; } = "";
    public bool Scanned { get; private set; }
    /// <summary>
    /// Count of non-.md files seen by the last completed walk; files after the 20,000-note cutoff
    /// are not counted.
    /// </summary>
    public int Attachments;

    // settings read from the vault's own .obsidian folder
    public DailyCfg Daily = new("", "YYYY-MM-DD", "");
    public string TemplatesFolder = "";
    public List<JsonObject> Pins = new();

    private readonly Action<string> _log;
    private readonly Action _changed;

    /// <summary>
    /// The changed callback runs after every scan attempt, including failed or missing-folder ones.
    /// </summary>
    public ObVault(string id, string root, string name, Action<string> log, Action changed)
    {
        // Root is stored absolute and without a trailing separator, which the Root + separator
        // prefix test in Full depends on.
        Id = id; Root = Path.GetFullPath(root).TrimEnd('\\', '/'); Name = name;
        _log = log; _changed = changed;
    }

    public bool Exists => Directory.Exists(Root);

    // ---- lifecycle ------------------------------------------------------

    public void Start()
    {
        // Calling Start again while already watching, or on a missing folder, only queues a first
        // scan if none has finished yet.
        lock (_gate)
        {
            if (_fsw is not null || !Exists) { if (!Scanned) Kick(0); return; }
            try
            {
                _fsw = new FileSystemWatcher(Root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024,
                };
                // Each relevant change pushes the pending scan 700 ms further out, so a burst of
                // saves yields a single rescan.
                FileSystemEventHandler on = (_, e) => { if (Relevant(e.FullPath)) Kick(700); };
                _fsw.Changed += on; _fsw.Created += on; _fsw.Deleted += on;
                // A rename counts if either the old or the new name is relevant, so moving a note
                // into a hidden folder still removes it from the index.
                _fsw.Renamed += (_, e) => { if (Relevant(e.FullPath) || Relevant(e.OldFullPath)) Kick(700); };
                // Errors are logged and followed by a full rescan after 1.5 s, since a lost event
                // would otherwise leave the index stale.
                _fsw.Error += (_, e) => { _log("watcher: " + e.GetException().Message); Kick(1500); };
                _fsw.EnableRaisingEvents = true;
            }
            catch (Exception ex) { _log("couldn't watch " + Name + ": " + ex.Message); _fsw?.Dispose(); _fsw = null; }
        }
        Kick(0);
    }

    public void StopWatching()
    {
        // Disposing the timer also drops any pending scan; a later Kick recreates it through ??=.
        lock (_gate) { _fsw?.Dispose(); _fsw = null; _debounce?.Dispose(); _debounce = null; }
    }

    public void Dispose() => StopWatching();

    private bool Relevant(string full)
    {
        // Files ending in .sysalor-tmp never trigger a rescan.
        if (full.EndsWith(".sysalor-tmp", StringComparison.OrdinalIgnoreCase)) return false;
        // A path outside Root comes back starting with "..", so the dot-segment test below rejects
        // it.
        var rel = Rel(full);
        // Inside .obsidian only JSON settings matter, e.g. ".obsidian/bookmarks.json" triggers a
        // rescan but ".obsidian/workspace.json" does not.
        if (rel.StartsWith(".obsidian/", StringComparison.OrdinalIgnoreCase))
            return rel.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                && !rel.Contains("/workspace");   // workspace.json churns on every file switch
        // Any hidden segment excludes the path, e.g. "notes/.trash/a.md", matching what Files
        // skips during the walk.
        return !rel.Split('/').Any(p => p.StartsWith('.'));
    }

    private string Rel(string full) => Path.GetRelativePath(Root, full).Replace('\\', '/');

    public void Kick(int ms = 0)
    {
        lock (_gate)
        {
            // One timer is created lazily and reused; Change with a period of Infinite makes it
            // fire once after ms milliseconds, and each call resets that countdown.
            _debounce ??= new Timer(_ => _ = Task.Run(Scan));
            _debounce.Change(ms, Timeout.Infinite);
        }
    }

    // ---- scanning -------------------------------------------------------

    private void Scan()
    {
        // If a scan is already running, this call only sets _again and the running scan requeues
        // itself when it finishes.
        lock (_gate) { if (_scanning) { _again = true; return; } _scanning = true; }
        try
        {
            // A missing folder empties the index but still sets Scanned and notifies, so Snapshot
            // reports "missing" rather than "scanning".
            if (!Exists) { Error = "missing"; lock (_gate) _notes.Clear(); Scanned = true; _changed(); return; }
            Error = "";
            ReadSettings();

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int files = 0, attach = 0;
            foreach (var full in Files(Root))
            {
                // Every non-Markdown file counts as an attachment and is not read.
                if (!full.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) { attach++; continue; }
                // Notes past the 20,000th are never added to seen, so the pruning step removes any
                // that were indexed before.
                if (++files > 20_000) break;
                FileInfo fi; try { fi = new FileInfo(full); } catch { continue; }
                var rel = Rel(full);
                seen.Add(rel);
                var mt = Ms(fi.LastWriteTimeUtc); var len = fi.Length;
                // An entry whose modification time and size both match is reused unread; that
                // cheap test keeps rescans of a large vault fast.
                lock (_gate) if (_notes.TryGetValue(rel, out var cur) && cur.MTime == mt && cur.Size == len) continue;
                var n = Read(fi, rel, mt);
                // A null result keeps whatever entry was already there; its path was added to
                // seen, so it is not pruned and is retried on the next scan.
                if (n is not null) lock (_gate) _notes[rel] = n;
            }
            // Entries for files that vanished or were renamed are removed; ToList copies the keys
            // first so the dictionary is not changed while being enumerated.
            lock (_gate) foreach (var k in _notes.Keys.Where(k => !seen.Contains(k)).ToList()) _notes.Remove(k);
            Attachments = attach;
            Scanned = true;
        }
        catch (Exception ex) { Error = ex.Message; _log("scan " + Name + ": " + ex.Message); }
        finally
        {
            bool again;
            // Flags are cleared under the lock before notifying, so a Kick arriving now starts a
            // fresh scan instead of being swallowed.
            lock (_gate) { _scanning = false; again = _again; _again = false; }
            _changed();
            // A request made during this scan is honoured with a short 300 ms delay.
            if (again) Kick(300);
        }
    }

    private static IEnumerable<string> Files(string root)
    {
        // Depth-first walk with an explicit stack, yielding files lazily so Scan can stop at its
        // cap without listing the whole tree.
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var d = stack.Pop();
            string[] files = Array.Empty<string>(), dirs = Array.Empty<string>();
            // An unreadable directory contributes nothing instead of aborting the walk.
            try { files = Directory.GetFiles(d); dirs = Directory.GetDirectories(d); } catch { }
            foreach (var f in files) if (!Path.GetFileName(f).StartsWith('.')) yield return f;
            foreach (var dir in dirs)
            {
                var nm = Path.GetFileName(dir);
                if (nm.StartsWith('.') || nm.Equals("node_modules", StringComparison.OrdinalIgnoreCase)) continue;
                // Symbolic links and junctions are not followed, which keeps a link loop from
                // walking forever; a folder whose attributes cannot be read is skipped.
                try { if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
                stack.Push(dir);
            }
        }
    }

    /// <summary>
    /// Treats the DateTime as UTC and converts to Unix milliseconds, the unit stored in Note.MTime
    /// and CTime and compared by Scan.
    /// </summary>
    private static long Ms(DateTime utc) => new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeMilliseconds();

    private JsonNode? Cfg(string rel)
    {
        try
        {
            var p = Path.Combine(Root, ".obsidian", rel);
            // A missing or unparsable settings file yields null, so every reader falls back to its
            // defaults.
            return File.Exists(p) ? JsonNode.Parse(File.ReadAllText(p)) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the node's string value, or "" for null, non-string or non-value nodes, letting
    /// callers chain optional lookups.
    /// </summary>
    private static string S(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// Normalizes a configured folder, e.g. " \\Journal\\Daily/ " becomes "Journal/Daily"; null
    /// becomes "".
    /// </summary>
    private static string Folder(string? f) => (f ?? "").Replace('\\', '/').Trim().Trim('/');

    private void ReadSettings()
    {
        // daily notes: the core plugin's settings, overridden by periodic-notes when it is enabled
        var dn = Cfg("daily-notes.json");
        var d = new DailyCfg(Folder(S(dn?["folder"])), Moment.Clean(S(dn?["format"])), S(dn?["template"]).Trim());
        var pn = (Cfg("plugins/periodic-notes/data.json")?["daily"] as JsonObject);
        // The plugin's daily settings replace the core ones only when "enabled" is the JSON
        // boolean true.
        if (pn?["enabled"] is JsonValue pe && pe.TryGetValue<bool>(out var on) && on)
            d = new DailyCfg(Folder(S(pn["folder"])), Moment.Clean(S(pn["format"])), S(pn["template"]).Trim());
        Daily = d;

        TemplatesFolder = Folder(S(Cfg("templates.json")?["folder"]));

        // pinned items — bookmarks.json, or the older starred.json
        var pins = new List<JsonObject>();
        Bookmarks(Cfg("bookmarks.json")?["items"] as JsonArray, "", 0, pins);
        // starred.json is read only when bookmarks.json yields no pins.
        if (pins.Count == 0) Bookmarks(Cfg("starred.json")?["items"] as JsonArray, "", 0, pins);
        Pins = pins;
    }

    private static void Bookmarks(JsonArray? items, string group, int depth, List<JsonObject> pins)
    {
        // Groups nested deeper than five levels are ignored.
        if (items is null || depth > 4) return;
        foreach (var it in items.OfType<JsonObject>())
        {
            var type = S(it["type"]);
            // Items inside a group carry only the innermost group's title in "g".
            if (type == "group") { Bookmarks(it["items"] as JsonArray, S(it["title"]), depth + 1, pins); continue; }
            var path = S(it["path"]);
            var pin = new JsonObject
            {
                ["k"] = type, ["p"] = path, ["t"] = S(it["title"]), ["g"] = group,
            };
            if (type == "search") pin["q"] = S(it["query"]);
            if (type == "url") pin["u"] = S(it["url"]);
            if (type is "heading" or "block") pin["sub"] = S(it["subpath"]);
            // Only these kinds are kept; other item types are dropped, though a search or url pin
            // still had its extra field filled.
            if (type is "file" or "folder" or "search" or "heading" or "block" or "url") pins.Add(pin);
            // Checked after each kept or dropped item; returning from a nested group skips this
            // check via continue.
            if (pins.Count >= 60) return;
        }
    }

    public static int PriorityOf(string line)
    {
        // Emoji markers are tested from highest to lowest, so a line carrying both the highest and
        // low markers scores 5.
        if (line.Contains("🔺")) return 5;
        if (line.Contains("⏫")) return 4;
        if (line.Contains("🔼")) return 3;
        if (line.Contains("🔽")) return 1;
        if (line.Contains("⏬")) return 0;
        // Without an emoji, a priority:: inline field is used; "lowest" falls to the default
        // branch and also scores 0.
        var m = PrioRx.Match(line);
        if (m.Success) return m.Groups[1].Value.ToLowerInvariant() switch
        {
            "highest" => 5, "high" => 4, "medium" => 3, "low" => 1, _ => 0,
        };
        // No marker at all scores 2, placing unmarked tasks between low (1) and medium (3).
        return 2;
    }

    // compiled once — they run on every line of every note
    private static readonly Regex TaskRx = new(@"^\s*(?:[-*+]|\d+[.)])\s+\[(.)\]\s?(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// The lookbehind rejects a # right after a letter, digit, _, &amp;, #, ] or (, so "a#b",
    /// "&amp;#123;" and "](#x)" are not tags; the body must contain a non-digit, so "#123" is
    /// skipped while "#project/alpha" matches.
    /// </summary>
    private static readonly Regex TagRx = new(@"(?<![\p{L}\p{N}_&/#\]\(])#([\p{L}\p{N}_\-/]*[\p{L}_\-/][\p{L}\p{N}_\-/]*)", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 holds the emoji form's date and group 2 the inline-field form's, for example "due::
    /// YYYY-MM-DD" in brackets or parentheses.
    /// </summary>
    private static readonly Regex DueRx = new(@"(?:📅|📆|🗓️?)\s*(\d{4}-\d{2}-\d{2})|\[?\(?due::\s*(\d{4}-\d{2}-\d{2})\]?\)?", RegexOptions.Compiled);
    private static readonly Regex SchedRx = new(@"(?:⏳|⌛)\s*(\d{4}-\d{2}-\d{2})|\[?\(?scheduled::\s*(\d{4}-\d{2}-\d{2})\]?\)?", RegexOptions.Compiled);
    private static readonly Regex DoneRx = new(@"✅\s*(\d{4}-\d{2}-\d{2})|\[?\(?completion::\s*(\d{4}-\d{2}-\d{2})\]?\)?", RegexOptions.Compiled);
    private static readonly Regex PrioRx = new(@"\[?\(?priority::\s*(highest|high|medium|low|lowest)\]?\)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Removes task metadata so only display text remains: dated emoji markers, recurrence text up
    /// to the next marker, priority emoji, [key:: value] and (key:: value) fields, a trailing
    /// ^block-id, and id and dependency markers.
    /// </summary>
    private static readonly Regex StripRx = new(@"(?:📅|📆|🗓️?|⏳|⌛|🛫|➕|✅|❌)\s*\d{4}-\d{2}-\d{2}|🔁.*?(?=📅|⏳|🛫|➕|✅|❌|🔺|⏫|🔼|🔽|⏬|$)|🔺|⏫|🔼|🔽|⏬|\[[\w\s-]+::[^\]]*\]|\([\w\s-]+::[^)]*\)|\s\^[\w-]+\s*$|🆔\s*\w+|⛔\s*[\w,]+", RegexOptions.Compiled);

    // Tasks-plugin emoji and Dataview inline fields, both syntaxes
    public static TaskItem? ParseTask(string line, int no)
    {
        // Matches a list item ("-", "*", "+", "1." or "1)") followed by a one-character checkbox
        // such as "[ ]" or "[x]"; group 1 is that status character and group 2 the rest of the
        // line.
        var m = TaskRx.Match(line);
        if (!m.Success) return null;
        var body = m.Groups[2].Value;
        // Returns whichever of the two date groups matched, or "" when the pattern did not match
        // at all.
        string G(Match x) => x.Success ? (x.Groups[1].Success ? x.Groups[1].Value : x.Groups[2].Value) : "";
        // Stripping leaves gaps, so runs of whitespace collapse to one space before trimming; the
        // resulting text is capped at 300 characters.
        var text = Regex.Replace(StripRx.Replace(body, " "), @"\s{2,}", " ").Trim();
        // Tags come from the unstripped body, lowercased, deduplicated and limited to the first
        // eight.
        var tags = TagRx.Matches(body).Select(t => t.Groups[1].Value.ToLowerInvariant()).Distinct().Take(8).ToArray();
        return new TaskItem(no, line, text.Length > 300 ? text[..300] : text, m.Groups[1].Value[0],
            G(DueRx.Match(body)), G(SchedRx.Match(body)), G(DoneRx.Match(body)), PriorityOf(body), tags);
    }

    // one note — only the title, tags, tasks and word count are kept
    private Note? Read(FileInfo fi, string rel, long mt)
    {
        // Metadata is filled before the file is read, so a note too large or undecodable to parse
        // is still listed with its title, folder and times.
        var n = new Note { Path = rel, Title = Path.GetFileNameWithoutExtension(rel),
            Folder = rel.Contains('/') ? rel[..rel.LastIndexOf('/')] : "",
            Size = fi.Length, MTime = mt, CTime = Ms(fi.CreationTimeUtc) };
        // Notes above 4 MiB keep zero words and no tags or tasks.
        if (fi.Length > 4 * 1024 * 1024) return n;          // huge notes: listed, not read

        string text;
        // IO and permission errors return null so Scan keeps the previous entry; any other
        // failure, such as decoding, lists the note with no content.
        try { text = ObWrite.Decode(File.ReadAllBytes(fi.FullName), out _); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        catch { return n; }

        var lines = text.Split('\n');
        var tags = new HashSet<string>();
        int i = 0, words = 0;
        // Frontmatter is recognised only when the very first line is exactly "---".
        if (lines.Length > 1 && lines[0].TrimEnd('\r') == "---")
        {
            bool inTags = false;
            for (i = 1; i < lines.Length; i++)
            {
                var l = lines[i].TrimEnd('\r');
                if (l == "---" || l == "...") break;
                // Accepts inline forms such as "tags: [a, b]" or "tags: a b"; a following run of
                // indented "- a" lines is read as a YAML list, and any other line ends list mode.
                var fm = Regex.Match(l, @"^(tags|tag)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
                if (fm.Success)
                {
                    inTags = true;
                    foreach (var t in fm.Groups[2].Value.Trim('[', ']', ' ').Split(',', ' '))
                        AddTag(tags, t);
                }
                else if (inTags && Regex.Match(l, @"^\s+-\s*(.+)$") is { Success: true } li)
                    AddTag(tags, li.Groups[1].Value);
                else inTags = false;
            }
            // i sits on the closing delimiter, so i + 1 starts the body after it; with no closing
            // line i already equals lines.Length and the whole file counts as frontmatter.
            i = Math.Min(lines.Length, i + 1);
        }

        bool fence = false; string fenceMark = "";
        for (; i < lines.Length; i++)
        {
            var raw = lines[i].TrimEnd('\r');
            var t = raw.TrimStart();
            if (t.StartsWith("```") || t.StartsWith("~~~"))
            {
                // A fence closes only on the same marker type, so "~~~" inside a "```" block does
                // not end it.
                var mark = t[..3];
                if (!fence) { fence = true; fenceMark = mark; }
                else if (mark == fenceMark) fence = false;
                continue;                                   // code is neither words nor tags
            }
            if (fence) continue;
            // Words and tags are gathered before the task cap below, so a note with over 500 tasks
            // still gets full counts.
            words += CountWords(raw);
            // The IndexOf test skips the regex for the many lines with no '#'.
            if (raw.IndexOf('#') >= 0)
                foreach (Match tm in TagRx.Matches(raw)) AddTag(tags, tm.Groups[1].Value);
            if (n.Tasks.Count >= 500) continue;     // still count words and tags, stop keeping thousands of tasks
            // A cheap first-character filter; ParseTask confirms the real list-and-checkbox shape.
            if (t.StartsWith('-') || t.StartsWith('*') || t.StartsWith('+')
                || (t.Length > 0 && char.IsDigit(t[0])))
            {
                // i is the zero-based index into the split lines, frontmatter included.
                var task = ParseTask(raw, i);
                if (task is not null) n.Tasks.Add(task);
            }
        }
        n.Words = words;
        // Taken from a HashSet, so which tags survive when there are more than 40 is not defined.
        n.Tags = tags.Take(40).ToArray();
        return n;
    }

    private static void AddTag(HashSet<string> tags, string t)
    {
        // Normalizes e.g. "\"#Work\"" to "work"; empty results, ones longer than 60 characters and
        // all-digit ones such as "123" are dropped.
        t = t.Trim().Trim('"', '\'').TrimStart('#').ToLowerInvariant();
        if (t.Length > 0 && t.Length <= 60 && !t.All(char.IsDigit)) tags.Add(t);
    }

    private static int CountWords(string line)
    {
        int c = 0;
        bool inWord = false;
        foreach (var ch in line)
        {
            // Apostrophes join words while any other symbol splits them, so "don't stop-now"
            // counts as 3.
            bool w = char.IsLetterOrDigit(ch) || ch == '\'' || ch == '’';
            if (w && !inWord) c++;
            inWord = w;
        }
        return c;
    }

    // ---- queries --------------------------------------------------------

    // The watcher rescans on its own thread, so the index is read under the
    // same lock that rebuilds it.
    public List<Note> Notes() { lock (_gate) return _notes.Values.ToList(); }
    /// <summary>
    /// Returns the stored Note itself rather than a copy, so callers share objects that Scan may
    /// replace but does not modify.
    /// </summary>
    public Note? Get(string rel) { lock (_gate) return _notes.TryGetValue(rel, out var n) ? n : null; }

    public string? Full(string rel, bool isNote = true)
    {
        // Backslashes and leading slashes are normalized, so "\\a\\b.md" and "/a/b.md" both become
        // "a/b.md".
        rel = (rel ?? "").Replace('\\', '/').Trim().TrimStart('/');
        if (rel.Length == 0 || rel.Length > 400) return null;
        if (isNote && !rel.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) return null;
        string full;
        try { full = Path.GetFullPath(Path.Combine(Root, rel)); } catch { return null; }
        // The resolved path must lie strictly below Root, so "../x.md" and Root itself are
        // rejected.
        if (!full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
        // Hidden segments, .obsidian included, are refused just as the scan ignores them; whether
        // the file exists is not checked.
        if (Rel(full).Split('/').Any(p => p.StartsWith('.'))) return null;
        return full;
    }

    public string DailyPath(DateTime day)
    {
        // Backslashes become '/', so a format may produce subfolders inside the daily folder.
        var name = Moment.Format(day, Daily.Format).Replace('\\', '/');
        // Invalid file-name characters other than '/' are removed, keeping any subfolder
        // separators the format produced.
        foreach (var c in Path.GetInvalidFileNameChars()) if (c != '/') name = name.Replace(c.ToString(), "");
        return (Daily.Folder.Length > 0 ? Daily.Folder + "/" : "") + name.Trim('/') + ".md";
    }

    public JsonObject Snapshot()
    {
        // Works on a copy taken once under the lock, so a concurrent scan cannot change the lists
        // mid-build.
        var notes = Notes();
        var today = DateTime.Now.Date;
        var snap = new JsonObject { ["id"] = Id, ["name"] = Name, ["path"] = Root };
        // Status precedence is missing, then scanning, then empty or ok; the first two return only
        // id, name and path.
        if (!Exists) { snap["status"] = "missing"; return snap; }
        if (!Scanned) { snap["status"] = "scanning"; return snap; }
        snap["status"] = notes.Count == 0 ? "empty" : "ok";

        snap["notes"] = notes.Count;
        snap["words"] = notes.Sum(n => (long)n.Words);
        snap["attachments"] = Attachments;
        // every folder in the vault
        snap["folders"] = new JsonArray(notes.Select(n => n.Folder).Where(f => f.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .Take(400).Select(f => (JsonNode?)f).ToArray());

        // the most recently modified notes
        snap["recent"] = new JsonArray(notes.OrderByDescending(n => n.MTime).Take(60).Select(n => (JsonNode?)Summary(n)).ToArray());

        // pinned: bookmarks, filled in from the index where the note is known
        var pins = new JsonArray();
        foreach (var raw in Pins)
        {
            // Pins are deep-cloned so the enrichment below never alters the stored Pins list.
            var pin = (JsonObject)raw.DeepClone();
            var path = S(pin["p"]);
            // File, heading and block pins whose path is in the index gain its modification time,
            // word count and folder, and its title when the bookmark has none.
            if (S(pin["k"]) is "file" or "heading" or "block" && Get(path) is { } nn)
            {
                pin["m"] = nn.MTime; pin["w"] = nn.Words; pin["f"] = nn.Folder;
                if (S(pin["t"]).Length == 0) pin["t"] = nn.Title;
            }
            else if (S(pin["t"]).Length == 0)
                pin["t"] = S(pin["k"]) == "search" ? S(pin["q"]) : path.Length > 0 ? Path.GetFileNameWithoutExtension(path) : S(pin["u"]);
            // Marks file pins whose note is no longer indexed.
            if (S(pin["k"]) == "file" && Get(path) is null) pin["gone"] = true;
            pins.Add(pin);
        }
        snap["pins"] = pins;

        // tags — frontmatter and inline both, counted per note
        var tagCount = new Dictionary<string, int>();
        foreach (var n in notes)
        {
            // nested tags also count their parents, which is what Obsidian does
            foreach (var anc in n.Tags.SelectMany(t => t.Split('/').Select((_, i) => string.Join('/', t.Split('/').Take(i + 1)))).Distinct())
                tagCount[anc] = tagCount.GetValueOrDefault(anc) + 1;
        }
        // Each entry is a [name, count] pair, most used first, ties by name, up to 400.
        snap["tags"] = new JsonArray(tagCount.OrderByDescending(k => k.Value).ThenBy(k => k.Key).Take(400)
            .Select(k => (JsonNode?)new JsonArray { k.Key, k.Value }).ToArray());

        // tasks, newest-touched file first, with a hard cap so a pathological vault can't blow the payload
        var open = new JsonArray(); var done = new JsonArray();
        int nOpen = 0, nDone = 0;
        foreach (var n in notes.OrderByDescending(n => n.MTime))
        {
            foreach (var tk in n.Tasks)
            {
                // Statuses '-', 'X' and 'x' count as closed; every other checkbox character is
                // open.
                var isDone = tk.Status is '-' or 'X' or 'x';
                if (isDone) nDone++; else nOpen++;
                var arr = isDone ? done : open;
                // The totals count every task, while the lists stop at 1500 open and 300 done;
                // with newest notes first, older notes' tasks are the ones dropped.
                if (arr.Count >= (isDone ? 300 : 1500)) continue;
                arr.Add(new JsonObject
                {
                    ["p"] = n.Path, ["n"] = n.Title, ["l"] = tk.Line, ["raw"] = tk.Raw,
                    ["t"] = tk.Text, ["s"] = tk.Status.ToString(), ["d"] = tk.Due, ["sc"] = tk.Scheduled,
                    ["dd"] = tk.DoneOn, ["pr"] = tk.Priority,
                    ["tg"] = new JsonArray(tk.Tags.Select(x => (JsonNode?)x).ToArray()),
                    ["m"] = n.MTime,
                });
            }
        }
        snap["tasks"] = open; snap["done"] = done; snap["open"] = nOpen; snap["closed"] = nDone;

        // daily notes: which day, whether it exists, what's near it, and the streak
        var notePath = DailyPath(today);
        var daily = Get(notePath);
        var dates = new SortedSet<DateTime>();
        var dir = Daily.Folder.Length > 0 ? Daily.Folder + "/" : "";
        foreach (var n in notes)
        {
            // With no configured folder every note is tried as a daily note.
            if (dir.Length > 0 && !n.Path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue;
            var body = n.Path[dir.Length..];
            // [..^3] strips ".md" before parsing the name with the configured format; only dates
            // within the last 800 days up to today are kept.
            if (Moment.Parse(body[..^3], Daily.Format) is { } d && d <= today && d > today.AddDays(-800)) dates.Add(d);
        }
        int streak = 0, best = 0, run = 0;
        DateTime? prev = null;
        // Counting starts from yesterday when today's note is missing, so the streak holds until
        // the day ends; notes for yesterday and the day before but not today give 2.
        for (var d = dates.Contains(today) ? today : today.AddDays(-1); dates.Contains(d); d = d.AddDays(-1)) streak++;
        foreach (var d in dates)
        {
            // The run restarts at 1 whenever the gap from the previous date in sorted order is not
            // exactly one day.
            run = prev is { } p && (d - p).TotalDays == 1 ? run + 1 : 1;
            best = Math.Max(best, run); prev = d;
        }
        snap["daily"] = new JsonObject
        {
            ["folder"] = Daily.Folder, ["format"] = Daily.Format, ["template"] = Daily.Template,
            ["path"] = notePath, ["exists"] = daily is not null, ["title"] = Path.GetFileNameWithoutExtension(notePath),
            ["w"] = daily?.Words ?? 0, ["m"] = daily?.MTime ?? 0,
            ["dates"] = new JsonArray(dates.Reverse().Take(400).Select(d => (JsonNode?)d.ToString("yyyy-MM-dd")).ToArray()),
        };
        snap["streak"] = streak;
        snap["longest"] = best;

        // the contribution chart: per-day created/edited counts for a year,
        // both dates taken in local time
        var days = new Dictionary<string, int[]>();
        // 371 days covers 53 weeks of chart.
        var chartFrom = today.AddDays(-371);
        foreach (var n in notes)
        {
            var made = DateTimeOffset.FromUnixTimeMilliseconds(n.CTime).LocalDateTime.Date;
            var moved = DateTimeOffset.FromUnixTimeMilliseconds(n.MTime).LocalDateTime.Date;
            // Each note adds one to index 0 on its creation day and one to index 1 on its
            // modification day; the expression fetches the day's array or stores a new one first.
            if (made >= chartFrom && made <= today) (days.TryGetValue(made.ToString("yyyy-MM-dd"), out var dm) ? dm : days[made.ToString("yyyy-MM-dd")] = new int[2])[0]++;
            if (moved >= chartFrom && moved <= today) (days.TryGetValue(moved.ToString("yyyy-MM-dd"), out var dm) ? dm : days[moved.ToString("yyyy-MM-dd")] = new int[2])[1]++;
        }
        var byDay = new JsonObject();
        // ISO keys sort lexically in date order.
        foreach (var k in days.OrderBy(k => k.Key)) byDay[k.Key] = new JsonArray { k.Value[0], k.Value[1] };
        snap["days"] = byDay;

        // this streak counts any day with activity; the one above is daily notes only
        bool Active(DateTime d) => days.TryGetValue(d.ToString("yyyy-MM-dd"), out var v) && (v[0] > 0 || v[1] > 0) || dates.Contains(d);
        int any = 0;
        // Same rule as the daily streak, but bounded below by the chart's first day.
        for (var d = Active(today) ? today : today.AddDays(-1); d >= chartFrom && Active(d); d = d.AddDays(-1)) any++;
        snap["streakAny"] = any;
        // what was written today
        snap["today"] = new JsonObject
        {
            ["created"] = days.TryGetValue(today.ToString("yyyy-MM-dd"), out var td) ? td[0] : 0,
            ["edited"] = td is null ? 0 : td[1],
            ["words"] = notes.Where(n => DateTimeOffset.FromUnixTimeMilliseconds(n.MTime).LocalDateTime.Date == today).Sum(n => n.Words),
        };

        snap["templates"] = TemplatesFolder;
        return snap;
    }

    // ---- small records --------------------------------------------------

    public sealed record DailyCfg(string Folder, string Format, string Template);

    /// <summary>
    /// Line is the zero-based line index within the note, Raw the full line, and Text the line
    /// stripped of task metadata.
    /// </summary>
    public sealed record TaskItem(int Line, string Raw, string Text, char Status,
        string Due, string Scheduled, string DoneOn, int Priority, string[] Tags);

    public sealed class Note
    {
        public string Path = "";
        public string Title = "";
        public string Folder = "";
        public long Size, MTime, CTime;
        public int Words;
        public string[] Tags = Array.Empty<string>();
        public List<TaskItem> Tasks = new();
    }

    /// <summary>
    /// Compact per-note entry: up to six tags and the number of open tasks, using the same closed
    /// statuses as Snapshot.
    /// </summary>
    internal static JsonObject Summary(Note n) => new()
    {
        ["p"] = n.Path, ["t"] = n.Title, ["f"] = n.Folder,
        ["m"] = n.MTime, ["c"] = n.CTime, ["w"] = n.Words,
        ["tg"] = new JsonArray(n.Tags.Take(6).Select(t => (JsonNode?)t).ToArray()),
        ["tk"] = n.Tasks.Count(t => t.Status is not ('-' or 'X' or 'x')),
    };
}
