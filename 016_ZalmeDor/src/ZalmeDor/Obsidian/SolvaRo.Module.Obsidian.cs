using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ZalmeDor.Obsidian;

/// <summary>
/// <para>
/// Reads Obsidian's vaults for the widgets: which vaults there are, their
/// folders, notes and tasks.
/// </para>
/// <para>
/// Edits single lines of a note on disk, creates notes from templates, and
/// hands opening and searching to Obsidian through its <c>obsidian://</c>
/// protocol.
/// </para>
/// </summary>
public class ObLive
{
    /// <summary>
    /// Folder that holds the widget config; Save creates it when it is missing.
    /// </summary>
    readonly string _dataDir;
    /// <summary>
    /// Every message is prefixed with "Obsidian: " before it reaches the supplied logger.
    /// </summary>
    readonly Action<string> _log;
    /// <summary>
    /// Checked by Watch, Expire, Snapshot and Command. While it returns false, Command refuses
    /// every request and Snapshot reports "off" with an empty data object.
    /// </summary>
    public Func<bool> Allowed = () => true;
    /// <summary>
    /// When set, "add" accepts only folders that already contain a .obsidian subfolder.
    /// </summary>
    public bool VaultsOnly;

    /// <summary>
    /// Guards _cfg, _vaults and both timers. Monitor locks are reentrant, so Watch and Changed1 can
    /// call Snapshot, which takes the same lock again.
    /// </summary>
    readonly object _gate = new();
    readonly string _file;
    /// <summary>
    /// The parsed widget config: an "added" array of hand-picked folders and, once anything is
    /// chosen, a "chosen" array of ids. Only valid after Load.
    /// </summary>
    JsonObject _cfg = [];
    /// <summary>
    /// Load reads the file at most once per instance, so later edits to the file on disk are not
    /// picked up.
    /// </summary>
    bool _loaded;
    /// <summary>
    /// One live ObVault per chosen vault id, added and removed only by Sync and cleared by Stop.
    /// </summary>
    readonly Dictionary<string, ObVault> _vaults = [];
    /// <summary>
    /// Time until which a watcher counts as present; MinValue means Watch has never been called.
    /// </summary>
    DateTimeOffset _lease = DateTimeOffset.MinValue;
    Timer? _leaseTimer;
    /// <summary>
    /// One-shot timer created lazily by Push and re-armed on every call.
    /// </summary>
    Timer? _push;
    /// <summary>
    /// JSON of the last snapshot raised through Changed, compared against so that identical
    /// snapshots are not sent twice.
    /// </summary>
    string _sent = "";

    /// <summary>
    /// Touches no files; the config is read later by Load.
    /// </summary>
    public ObLive(string dataDir, Action<string> log)
    {
        _dataDir = dataDir;
        _log = m => log("Obsidian: " + m);
        // The widget config lives beside the other data in _dataDir, not in Obsidian's own folder.
        _file = Path.Combine(_dataDir, "obsidian-widgets.json");
    }

    /// <summary>
    /// Obsidian's own registry of vaults, under the roaming AppData folder.
    /// </summary>
    static string ObsidianJson =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obsidian", "obsidian.json");

    /// <summary>
    /// Sets _loaded before reading, so a failed read is logged once and not retried. A missing
    /// file, a parse error or a root that isn't a JSON object all leave an empty config.
    /// </summary>
    void Load()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (File.Exists(_file))
                _cfg = JsonNode.Parse(File.ReadAllText(_file)) as JsonObject ?? [];
        }
        catch (Exception ex)
        {
            _log($"couldn't read {_file}: {ex.Message}");
            _cfg = [];
        }
        // List and the "remove" case cast "added" to JsonArray without checking, so it must exist
        // after Load.
        if (_cfg["added"] is not JsonArray) _cfg["added"] = new JsonArray();
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the real one, so an interrupted write cannot
    /// leave a half-written config. Failures are only logged, and the in-memory _cfg keeps the
    /// change.
    /// </summary>
    void Save()
    {
        try
        {
            Directory.CreateDirectory(_dataDir);
            string t = _file + ".tmp";
            File.WriteAllText(t, _cfg.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(t, _file, overwrite: true);
        }
        catch (Exception ex) { _log("couldn't save: " + ex.Message); }
    }

    // --- reading JSON values ---------------------------------------------------

    static string S(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out string? s) ? s : "";
    /// <summary>
    /// Accepts integers or doubles, truncating the latter; anything else reads as 0.
    /// </summary>
    static long L(JsonNode? n) => n is not JsonValue v ? 0
        : v.TryGetValue<long>(out long i) ? i : v.TryGetValue<double>(out double d) ? (long)d : 0;
    /// <summary>
    /// Returns dflt (-1 unless given) when the value is missing or not numeric; a line of 12.0
    /// reads as 12.
    /// </summary>
    static int I(JsonNode? n, int dflt = -1) => n is not JsonValue v ? dflt
        : v.TryGetValue<int>(out int i) ? i : v.TryGetValue<double>(out double d) ? (int)d : dflt;
    /// <summary>
    /// True only for a JSON true; the string "true" reads as false.
    /// </summary>
    static bool B(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out bool b) && b;

    /// <summary>Where the app registers itself.</summary>
    public static bool Installed()
    {
        try
        {
            using RegistryKey? k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\obsidian\shell\open\command")
                ?? Registry.ClassesRoot.OpenSubKey(@"obsidian\shell\open\command");
            if (k?.GetValue("") is string c && c.Length > 0) return true;
        }
        catch { }
        // Fallback: the default per-user install location of the executable.
        return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "obsidian", "Obsidian.exe"));
    }

    // Several vaults can share a folder name, so each is keyed by its id.
    sealed record Found(string Id, string Path, string Name, bool Known, long Last, bool Open);

    /// <summary>
    /// Everything that could be a vault. Obsidian's own list first, then the ones
    /// added here with the folder picker.
    /// </summary>
    List<Found> List(out bool found)
    {
        // found reports whether obsidian.json had a "vaults" object, even an empty one, so the
        // settings can tell "no Obsidian data" apart from "no vaults".
        var all = new List<Found>();
        found = false;
        try
        {
            if (File.Exists(ObsidianJson)
                && JsonNode.Parse(File.ReadAllText(ObsidianJson))?["vaults"] is JsonObject vs)
            {
                found = true;
                // Ids are obsidian.json's own keys. Entries without a path are skipped, and the
                // name is the last path segment after trailing separators are trimmed, so
                // "C:\Notes\Work\" becomes "Work".
                foreach (var (id, v) in vs)
                {
                    string p = S(v?["path"]);
                    if (p.Length == 0) continue;
                    all.Add(new Found(id, p, System.IO.Path.GetFileName(p.TrimEnd('\\', '/')),
                        true, L(v?["ts"]), B(v?["open"])));
                }
            }
        }
        catch (Exception ex) { _log("couldn't read obsidian.json: " + ex.Message); }

        // Added folders come second and are dropped when SamePath matches one already listed, so a
        // folder Obsidian also knows keeps Obsidian's id and Known = true. Added entries are never
        // Open.
        foreach (var a in ((JsonArray)_cfg["added"]!).OfType<JsonObject>())
        {
            string id = S(a["id"]), p = S(a["path"]);
            if (p.Length == 0 || all.Any(f => SamePath(f.Path, p))) continue;
            all.Add(new Found(id, p, S(a["name"]).Length > 0 ? S(a["name"]) : System.IO.Path.GetFileName(p.TrimEnd('\\', '/')),
                false, L(a["ts"]), false));
        }
        return all;
    }

    static bool SamePath(string a, string b)
    {
        // Compares full paths case-insensitively with trailing separators removed. A path that
        // GetFullPath rejects makes the comparison false rather than throwing.
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    HashSet<string> Chosen(List<Found> all)
    {
        // Once a "chosen" array exists it decides, even when it is empty, and the default below
        // only applies while the key is missing. A new set is returned each time, and callers
        // change it freely.
        if (_cfg["chosen"] is JsonArray a)
            return a.Select(S).Where(s => s.Length > 0).ToHashSet();
        // First run: follow the vault that was open last, so the add-on isn't
        // blank for whoever just installed it.
        Found? f = all.Where(f => Directory.Exists(f.Path))
            .OrderByDescending(f => f.Open).ThenByDescending(f => f.Last).FirstOrDefault();
        // Among existing folders an open vault wins whatever its ts; with none open, the highest
        // ts wins. No existing folder means nothing is chosen.
        return f != null ? [f.Id] : [];
    }

    // =========================================================== the widgets ===

    public JsonObject Watch()
    {
        // The lease is extended to 60 s from now and the timer checks it every 15 s, so watching
        // stops between 60 and 75 s after the last call unless the caller calls Watch again.
        lock (_gate)
        {
            Load();
            _lease = DateTimeOffset.UtcNow.AddSeconds(60);
            _leaseTimer ??= new Timer(_ => Expire(), null, 15_000, 15_000);
            // While not allowed, the existing vault objects are left as they are, and Snapshot
            // leaves out their data.
            if (Allowed()) Sync();
            return Snapshot();
        }
    }

    void Expire()
    {
        lock (_gate)
        {
            // While the lease is live and the add-on allowed, nothing changes. Otherwise every
            // vault stops watching but stays in _vaults, and the timer is disposed so the next
            // Watch creates a new one and its Sync starts the vaults again.
            if (DateTimeOffset.UtcNow < _lease && Allowed()) return;
            foreach (var v in _vaults.Values) v.StopWatching();
            _leaseTimer?.Dispose();
            _leaseTimer = null;
        }
    }

    public void Stop()
    {
        // Tears everything down, vault objects included. _loaded stays true, so a later Watch
        // reuses the config already in memory.
        lock (_gate)
        {
            _leaseTimer?.Dispose(); _leaseTimer = null;
            _push?.Dispose(); _push = null;
            foreach (var v in _vaults.Values) v.Dispose();
            _vaults.Clear();
        }
    }

    /// <summary>
    /// Callers hold _gate. obsidian.json is read again on each call, so vaults added or moved in
    /// Obsidian show up here.
    /// </summary>
    void Sync()
    {
        var all = List(out _);
        var chosen = Chosen(all);

        foreach (var f in all.Where(f => chosen.Contains(f.Id)))
        {
            // An id whose folder has changed is disposed and rebuilt, because an ObVault is
            // constructed with one root.
            if (_vaults.TryGetValue(f.Id, out var v) && !SamePath(v.Root, f.Path))
            { v.Dispose(); _vaults.Remove(f.Id); }

            if (!_vaults.TryGetValue(f.Id, out v))
                _vaults[f.Id] = v = new ObVault(f.Id, f.Path, f.Name, _log, Push);
            v.Name = f.Name;
            // Start is called on every Sync, including for vaults that already exist and after
            // Expire stopped them.
            v.Start();
        }

        // Drops ids that are no longer chosen or no longer listed at all. ToList copies the keys
        // first because the dictionary is changed inside the loop.
        foreach (string id in _vaults.Keys.Where(k => !chosen.Contains(k)
            || !all.Any(f => f.Id == k)).ToList())
        { _vaults[id].Dispose(); _vaults.Remove(id); }
    }

    void Push()
    {
        lock (_gate)
        {
            // Debounce: every call pushes the single timer back to 400 ms from now, so a burst of
            // changes raises Changed once, after the burst goes quiet.
            _push ??= new Timer(_ =>
            {
                // Only the snapshot is taken under the lock; the event is raised outside it.
                JsonObject s; lock (_gate) s = Snapshot();
                string j = s.ToJsonString();
                // Nothing is sent when the JSON is identical to the last snapshot sent.
                if (j == _sent) return;
                _sent = j;
                Changed?.Invoke(s);
            });
            _push.Change(400, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Carries a full snapshot. It is raised from the Push timer's thread or, through Changed1,
    /// from the thread running a request.
    /// </summary>
    public event Action<JsonObject>? Changed;

    public JsonObject Snapshot()
    {
        lock (_gate)
        {
            // Both vault sources are read again on every call, so "vaults" reflects the disk even
            // for vaults that are not watched.
            Load();
            var all = List(out bool found);
            var chosen = Chosen(all);

            var o = new JsonObject
            {
                // "off" is an answer here: the add-on being down is normal and
                // worth saying so in the settings next to the thing still being
                // installed and picked.
                ["status"] = Allowed() ? "on" : "off",
                ["installed"] = Installed(),
                ["found"] = found,
                ["vaults"] = new JsonArray(all.OrderByDescending(f => chosen.Contains(f.Id))
                    .ThenByDescending(f => f.Last)
                    .Select(f => (JsonNode?)new JsonObject
                    {
                        ["id"] = f.Id,
                        ["name"] = f.Name,
                        ["path"] = f.Path,
                        ["known"] = f.Known,
                        ["missing"] = !Directory.Exists(f.Path),
                        ["chosen"] = chosen.Contains(f.Id),
                        ["last"] = f.Last,
                        ["open"] = f.Open,
                    }).ToArray()),
                ["data"] = new JsonObject(),
            };
            var data = (JsonObject)o["data"]!;
            if (Allowed())
                foreach (var (id, v) in _vaults) data[id] = v.Snapshot();
            return o;
        }
    }

    // ====================================================== talking to them ===

    /// <summary>One request from the page. Never throws: a failure is an answer.</summary>
    public async Task<(bool ok, string? error, JsonObject? obsidian)> Command(string op, JsonNode msg)
    {
        // Checked before the config is loaded or any work is done.
        if (!Allowed())
            return (false, "Obsidian is paused.", null);
        // The same gate Watch() uses. Command() isn't behind it on its own, so a
        // caller that hasn't subscribed yet would find _loaded false here and fall
        // through to the default vault set.
        lock (_gate) Load();

        try
        {
            // Run does its disk work on the thread pool. The catches below turn each kind of
            // failure into a reply: ObException messages go to the page as they are, IO errors are
            // logged and reported as busy, and anything else is logged in full.
            return await Task.Run(() => Run(op, msg));
        }
        catch (ObException ex) { return (false, ex.Message, null); }
        catch (UnauthorizedAccessException) { return (false, "Windows didn't allow changing that note.", null); }
        catch (IOException ex) { _log(op + ": " + ex.Message); return (false, "The note is busy. Try again.", null); }
        // Thrown from ObWrite.Decode's own strict UTF-8, not by any file access:
        // a note that isn't UTF-8 is left alone rather than rewritten.
        catch (DecoderFallbackException)
        { return (false, "That note isn't plain UTF-8 text, so it's left alone.", null); }
        catch (Exception ex) { _log(op + ": " + ex); return (false, "Something went wrong.", null); }
    }

    /// <summary>
    /// The id comes from "vault". An id not yet in _vaults, such as one chosen before any Watch,
    /// gets one Sync before the request is refused.
    /// </summary>
    ObVault V(JsonNode? msg)
    {
        string id = S(msg?["vault"]);
        lock (_gate)
        {
            if (!_vaults.TryGetValue(id, out var v))
            { Sync(); _vaults.TryGetValue(id, out v); }
            if (v == null) throw new ObException("That vault isn't chosen for the widgets.");
            if (!v.Exists) throw new ObException("The vault's folder isn't there any more.");
            return v;
        }
    }

    /// <summary>
    /// "path" is relative to the vault, and a null from Full ends the request with an ObException.
    /// </summary>
    string NotePath(ObVault v, JsonNode? msg) =>
        v.Full(S(msg?["path"]), isNote: true) ?? throw new ObException("That isn't a note in the vault.");

    (bool, string?, JsonObject?) Changed1()
    {
        // Forces a Sync and a snapshot, records it as _sent so a pending Push won't raise the same
        // JSON again, and notifies subscribers. The reply gets a deep clone because a JsonNode can
        // have only one parent, and the original is the one handed to Changed.
        lock (_gate)
        {
            Sync();
            var s = Snapshot();
            _sent = s.ToJsonString();
            Changed?.Invoke(s);
            return (true, "", new JsonObject { ["obsidian"] = s.DeepClone() });
        }
    }

    /// <summary>One request from the page. Off the gate, because it walks a disk.</summary>
    (bool ok, string? error, JsonObject? obsidian) Run(string op, JsonNode msg)
    {
        switch (op)
        {
            // Reloads both vault sources and replies with a fresh snapshot.
            case "vaults":
                return Changed1();

            case "choose":
            {
                string id = S(msg?["id"]);
                lock (_gate)
                {
                    var all = List(out _);
                    // An id that neither source lists is refused before anything is saved.
                    if (all.All(f => f.Id != id))
                        return (false, "That vault isn't there.", null);
                    var chosen = Chosen(all);
                    if (B(msg?["on"])) chosen.Add(id);
                    else chosen.Remove(id);
                    // Chosen ids that are no longer listed are dropped. Writing the array also
                    // ends the first-run default in Chosen from now on.
                    _cfg["chosen"] = new JsonArray([.. chosen.Where(s => all.Any(f => f.Id == s)).Select(s => (JsonNode?)s)]);
                    Save();
                }
                return Changed1();
            }

            case "add":
            {
                string p = S(msg?["path"]).Trim();
                // Only absolute paths to folders that exist are accepted.
                if (p.Length == 0 || !Path.IsPathFullyQualified(p) || !Directory.Exists(p))
                    return (false, "Pick a folder that's there.", null);
                // Normalized before comparing or storing, so "D:\Notes\" becomes "D:\Notes".
                p = Path.TrimEndingDirectorySeparator(Path.GetFullPath(p)).TrimEnd('\\');
                // "D:\" normalizes to "D:", which equals its trimmed root, so a whole drive is
                // refused.
                if (Path.GetPathRoot(p)?.TrimEnd('\\') == p)
                    return (false, "Pick a vault's folder, not a whole drive.", null);
                if (VaultsOnly && !Directory.Exists(Path.Combine(p, ".obsidian")))
                    return (false, "That folder isn't an Obsidian vault. Open it in Obsidian once, then add it.", null);
                lock (_gate)
                {
                    var all = List(out _);
                    Found? had = all.FirstOrDefault(f => SamePath(f.Path, p));
                    // A folder already listed keeps its id. A new one gets "f" plus the first 15
                    // hex digits of the SHA-256 of its lower-cased path, 16 characters in all, so
                    // the same folder typed in another case gets the same id.
                    string id = had?.Id ?? "f" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(p.ToLowerInvariant())))[..15].ToLowerInvariant();
                    if (had == null)
                        ((JsonArray)_cfg["added"]!).Add(new JsonObject
                        {
                            ["id"] = id,
                            ["path"] = p,
                            ["name"] = Path.GetFileName(p),
                            ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        });
                    // Chosen is computed before the new id is written. On a first run it returns
                    // the default vault, which is then saved as chosen along with the new folder.
                    var chosen = Chosen(all);
                    chosen.Add(id);
                    _cfg["chosen"] = new JsonArray([.. chosen.Select(s => (JsonNode?)s)]);
                    Save();
                }
                return Changed1();
            }

            case "remove":
            {
                string id = S(msg?["id"]);
                lock (_gate)
                {
                    var added = (JsonArray)_cfg["added"]!;
                    // Only entries in "added" can be removed; a vault from obsidian.json has no
                    // entry here and gets the refusal.
                    JsonObject? entry = added.OfType<JsonObject>().FirstOrDefault(o => S(o["id"]) == id);
                    if (entry == null)
                        return (false, "Only folders added here can be removed. Obsidian's own vaults can be switched off.", null);
                    added.Remove(entry);
                    // The id is also taken out of "chosen" when that array exists; without it,
                    // Chosen's default applies as before.
                    if (_cfg["chosen"] is JsonArray c)
                    {
                        string[] keep = c.Select(S).Where(s => s != id).ToArray();
                        _cfg["chosen"] = new JsonArray([.. keep.Select(s => (JsonNode?)s)]);
                    }
                    Save();
                }
                return Changed1();
            }

            case "rescan":
                // Replies at once with no snapshot.
                V(msg).Kick(0);
                return (true, "", null);

            case "note":
            {
                var v = V(msg);
                string full = NotePath(v, msg);
                if (!File.Exists(full)) return (false, "That note isn't there any more.", null);
                var fi = new FileInfo(full);
                // A shared read with the delete-friendly flags, same as the rest of
                // the reads, so reading a note never stops Obsidian saving it.
                // Capped along with the page's own copy of the text.
                byte[] buf;
                using (var fs = new FileStream(full, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    // The buffer holds the file's length, capped at 200,008 bytes, so a huge note
                    // is never read whole.
                    buf = new byte[Math.Min(fs.Length, 200_008)];
                    // Read can return fewer bytes than asked, so it loops until the buffer is full
                    // or the stream ends.
                    for (int o = 0, r; o < buf.Length && (r = fs.Read(buf, o, buf.Length - o)) > 0; o += r) { }
                }
                string text;
                // A strict decode is tried first. If it fails, a lenient UTF-8 decode still shows
                // the text, with replacement characters for the bad bytes.
                try { text = ObWrite.Decode(buf, out _); }
                catch { text = new UTF8Encoding(false, false).GetString(buf); }
                // truncated is judged on the file's size in bytes, while the text itself is cut to
                // 200,000 characters.
                bool cut = fi.Length > 200_000;
                if (text.Length > 200_000) text = text[..200_000];
                // "m" is the note's last write time in Unix milliseconds.
                return (true, "", new JsonObject { ["text"] = text, ["truncated"] = cut,
                    ["m"] = new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
                    ["path"] = S(msg?["path"]) });
            }

            case "open":
            {
                var v = V(msg);
                // An empty path opens the vault itself. Otherwise the path is checked with isNote:
                // false, so folders and other files are accepted as well as notes.
                string rel = S(msg?["path"]).Replace('\\', '/').Trim('/');
                if (rel.Length > 0 && v.Full(rel, isNote: false) == null)
                    return (false, "That isn't in the vault.", null);
                return Open(v, rel.Length > 0 ? rel : null, null);
            }

            case "search":
            {
                var v = V(msg);
                string q = S(msg?["query"]);
                // The query is capped at 300 characters before it goes into the URI.
                if (q.Length > 300) q = q[..300];
                return OpenUri($"obsidian://search?vault={Esc(VaultArg(v))}&query={Esc(q)}");
            }

            case "new":
            {
                // Name and folder go into `obsidian://new`, which creates the note
                // and opens it in Obsidian.
                var v = V(msg);
                // Characters not allowed in a file name are removed, so "a/b:c" becomes "abc", and
                // an empty result becomes "Untitled".
                string name = S(msg?["name"]).Trim();
                foreach (char c in Path.GetInvalidFileNameChars())
                    name = name.Replace(c.ToString(), "");
                if (name.Length == 0) name = "Untitled";
                string folder = S(msg?["folder"]).Replace('\\', '/').Trim('/');
                string file = (folder.Length > 0 ? folder + "/" : "") + name;
                // Checked with ".md" so the check covers the file that will be created, but the
                // URI's file is passed without the extension.
                if (v.Full(file + ".md", isNote: true) == null)
                    return (false, "That isn't in the vault.", null);
                return OpenUri($"obsidian://new?vault={Esc(VaultArg(v))}&file={Esc(file)}");
            }

            case "daily":
            {
                var v = V(msg);
                // Creates today's note first if needed, so the path returned always refers to an
                // existing file.
                string rel = EnsureDaily(v);
                // The widget's tick takes "open it too" so it doesn't have to open
                // the same note twice, once to know the path and again to show it.
                if (B(msg?["open"]))
                {
                    var (ok, err, _) = Open(v, rel, null);
                    if (!ok) return (ok, err, null);
                }
                return (true, "", new JsonObject { ["path"] = rel });
            }

            case "task":
            {
                var v = V(msg);
                string full = NotePath(v, msg);
                if (!File.Exists(full)) return (false, "That note isn't there any more.", null);
                bool done = B(msg?["done"]);
                bool stamp = B(msg?["stamp"]);
                // The line index comes from I, -1 when it is missing, and "raw" is the text the
                // page saw there. The lambda gets the current line and returns its replacement,
                // and the reply carries the raw value EditLine returns.
                string raw = ObWrite.EditLine(full, I(msg?["line"]), S(msg?["raw"]),
                    old => Tick(old, done, stamp));
                // Kick is called after every change to a note, in this case and in capture,
                // create, edit, due and delete.
                v.Kick();
                return (true, "", new JsonObject { ["raw"] = raw });
            }

            case "capture":
            {
                var v = V(msg);
                // Line breaks become spaces so a capture is always a single line.
                string text = S(msg?["text"]).Replace("\r", " ").Replace("\n", " ").Trim();
                if (text.Length == 0)
                    return (false, "Write something first.", null);
                if (text.Length > 2000) text = text[..2000];
                string kind = S(msg?["kind"]);
                if (B(msg?["time"]))
                {
                    var stamp = DateTime.Now;
                    // Local time, so "buy milk" becomes "09:05 buy milk".
                    text = stamp.ToString("HH:mm") + " " + text;
                }
                // "task" gives "- [ ] text", "plain" gives the text alone, and any other kind
                // gives a "- " bullet.
                string line = kind switch { "task" => "- [ ] " + text, "plain" => text, _ => "- " + text };

                string rel;
                if (S(msg?["to"]) == "note")
                {
                    rel = S(msg?["path"]).Replace('\\', '/').Trim('/');
                    // An inbox named "Inbox" is taken as "Inbox.md". An empty path makes Full
                    // return null, which throws the settings hint.
                    if (rel.Length > 0 && !rel.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) rel += ".md";
                    string inbox = v.Full(rel, isNote: true)
                        ?? throw new ObException("Pick the inbox note in the widget's settings.");
                    // A missing inbox note is created empty before the append.
                    if (!File.Exists(inbox)) ObWrite.Create(inbox, "");
                }
                else rel = EnsureDaily(v);

                // The text goes under the optional heading, and the line number returned goes back
                // to the page.
                int lineNo = ObWrite.Append(v.Full(rel, isNote: true)!, line, S(msg?["heading"]));
                v.Kick();
                return (true, "", new JsonObject { ["path"] = rel, ["line"] = lineNo });
            }

            default:
            {
                // Requests Run doesn't handle go to More; a null from it means the op is unknown.
                var more = More(op, msg);
                return more ?? (false, "Unknown request.", null);
            }
        }
    }

    /// <summary>The page's browsing and line edits; null for a request it doesn't know.</summary>
    (bool ok, string? error, JsonObject? obsidian)? More(string op, JsonNode? msg)
    {
        switch (op)
        {
            case "list":
            {
                // The folders open the same way the notes do—by `path`, never by
                // guess—so a name shared between two folders can't be mixed up.
                string folder = S(msg?["folder"]).Replace('\\', '/').Trim('/');
                var v = V(msg);
                // An empty folder means the vault root; any other folder is checked with isNote:
                // false.
                string root = folder.Length == 0 ? v.Root : v.Full(folder, false)
                    ?? throw new ObException("That folder isn't in the vault.");
                if (!Directory.Exists(root))
                    return (false, "That folder isn't there any more.", null);

                var all = v.Notes();
                string prefix = folder.Length > 0 ? folder + "/" : "";

                // One level at a time.
                var folders = new JsonArray();
                try
                {
                    // Subfolders are sorted case-insensitively and listed one level deep.
                    foreach (string d in Directory.GetDirectories(root).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
                    {
                        string name = Path.GetFileName(d);
                        // Hidden folders (leading dot), .obsidian among them, and node_modules are
                        // left out.
                        if (name.StartsWith('.') || name.Equals("node_modules", StringComparison.OrdinalIgnoreCase))
                            continue;
                        string rel = prefix + name;
                        folders.Add(new JsonObject
                        {
                            ["name"] = name,
                            ["path"] = rel,
                            ["n"] = all.Count(n => n.Path.StartsWith(rel + "/", StringComparison.OrdinalIgnoreCase)),
                        });
                        // At most 300 subfolders are listed.
                        if (folders.Count >= 300) break;
                    }
                }
                catch (Exception ex) { _log("list: " + ex.Message); }

                // Only notes directly in this folder, matched on the note's Folder.
                var here = all.Where(n => string.Equals(n.Folder, folder, StringComparison.OrdinalIgnoreCase));
                // "sort": "name" orders by title; any other value puts the newest first.
                here = S(msg?["sort"]) == "name"
                    ? here.OrderBy(n => n.Title, StringComparer.OrdinalIgnoreCase)
                    : here.OrderByDescending(n => n.MTime);
                // The badge counts open tasks from the vault's summary, so the
                // note doesn't need to be read first.
                var notes = new JsonArray([.. here.Take(500).Select(n => (JsonNode?)new JsonObject
                {
                    ["p"] = n.Path,
                    ["t"] = n.Title,
                    ["m"] = n.MTime,
                    ["w"] = n.Words,
                    ["tk"] = n.Tasks.Count(t => t.Status is not ('-' or 'X' or 'x')),
                })]);
                return (true, "", new JsonObject { ["folder"] = folder, ["folders"] = folders, ["notes"] = notes });
            }

            case "find":
            {
                var v = V(msg);
                string q = S(msg?["q"]).Trim();
                // An empty query is a success with no hits, not an error.
                if (q.Length == 0)
                    return (true, "", new JsonObject { ["hits"] = new JsonArray() });
                // The query is capped at 100 characters.
                if (q.Length > 100) q = q[..100];

                // Newest first: the note just written is the one wanted.
                var all = v.Notes().OrderByDescending(n => n.MTime).ToList();
                var hits = new JsonArray();
                var named = new HashSet<string>();

                // Names first: notes whose title or path holds the words.
                foreach (var n in all.Where(n => n.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                                              || n.Path.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(30))
                {
                    hits.Add(new JsonObject { ["p"] = n.Path, ["t"] = n.Title, ["f"] = n.Folder, ["m"] = n.MTime });
                    named.Add(n.Path);
                }

                // The second half answers "we wrote that somewhere, where was it".
                // The page only opens files it was given, so this can't become a way
                // to read arbitrary ones.
                var sw = Stopwatch.StartNew();
                // Content scan, newest first. It stops at 40 hits in total or after 1.5 s, and
                // skips notes over 2 MiB, notes outside the vault and files that don't decode as
                // strict UTF-8. Only the first match in each note is reported.
                foreach (var n in all)
                {
                    if (hits.Count >= 40) break;
                    if (sw.ElapsedMilliseconds > 1500) break; // partial results beat a frozen widget
                    if (named.Contains(n.Path)) continue;
                    if (n.Size > 2 * 1024 * 1024) continue;
                    string? full = v.Full(n.Path, isNote: true);
                    if (full == null) continue;
                    string text;
                    try { text = ObWrite.Decode(File.ReadAllBytes(full), out _); } catch { continue; }
                    int i = text.IndexOf(q, StringComparison.OrdinalIgnoreCase);
                    if (i < 0) continue;

                    // ls is the start of the line holding the match. With "ab\ncd" and query "cd",
                    // i is 3 and the newline at 2 gives ls = 3; a match at 0 gives ls = 0.
                    int ls = text.LastIndexOf('\n', Math.Max(0, i - 1)) + 1;
                    int le = text.IndexOf('\n', i);
                    string line = text[ls..(le < 0 ? text.Length : le)].Trim();
                    if (line.Length > 160)
                    {
                        int o = Math.Max(0, i - ls - 60);
                        // Long lines are cut to a window of up to 140 characters, starting 60
                        // characters before the match, with ellipses marking the cuts. A match at
                        // offset 300 in the line gives the window 240 to 380, with "…" on both
                        // ends.
                        line = (o > 0 ? "…" : "") + line.Substring(Math.Min(o, line.Length), Math.Min(140, line.Length - Math.Min(o, line.Length))) + "…";
                    }
                    hits.Add(new JsonObject { ["p"] = n.Path, ["t"] = n.Title, ["f"] = n.Folder,
                        ["m"] = n.MTime, ["line"] = line, ["l"] = text[..ls].Count(ch => ch == '\n') });
                }
                return (true, "", new JsonObject { ["hits"] = hits });
            }

            case "resolve":
            {
                var v = V(msg);
                string link = S(msg?["link"]).Trim();
                // Everything from '#' on, a heading or block reference, and everything from '|'
                // on, an alias, is dropped, so "Plan#Goals|the plan" becomes "Plan".
                int h = link.IndexOf('#');     if (h >= 0) link = link[..h];
                int pipe = link.IndexOf('|');  if (pipe >= 0) link = link[..pipe];
                link = link.Replace('\\', '/').Trim().Trim('/');
                if (link.Length == 0) return (false, "That link is empty.", null);

                string from = S(msg?["from"]).Replace('\\', '/');
                // The linking note's folder: "Work/Today.md" gives "Work", and a note at the root
                // gives "".
                string fromDir = from.Contains('/') ? from[..from.LastIndexOf('/')] : "";

                var bare = link.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
                    ? link[..^3] : link;
                var notes = v.Notes();
                // A path names a note exactly; beside it, matching from the page's
                // own folder. Only then does the title settle it, the page's own
                // folder first, then the shortest path.
                var hit = notes.FirstOrDefault(n => n.Path.Equals(bare + ".md", StringComparison.OrdinalIgnoreCase))
                       ?? notes.FirstOrDefault(n => fromDir.Length > 0
                             && n.Path.Equals(fromDir + "/" + bare + ".md", StringComparison.OrdinalIgnoreCase));
                string name = bare.Contains('/') ? bare[(bare.LastIndexOf('/') + 1)..] : bare;
                hit ??= notes.Where(n => n.Title.Equals(name, StringComparison.OrdinalIgnoreCase))
                          .OrderByDescending(n => string.Equals(n.Folder, fromDir, StringComparison.OrdinalIgnoreCase))
                          .ThenBy(n => n.Path.Length).FirstOrDefault();
                // The missing name is returned alongside the error so the page can offer to create
                // that note.
                if (hit == null)
                    return (false, "There's no note called \"" + name + "\" yet.",
                        new JsonObject { ["missing"] = name });
                return (true, "", new JsonObject { ["path"] = hit.Path });
            }

            case "templates":
            {
                var v = V(msg);
                // No templates folder set gives an empty list; otherwise up to 100 notes under it,
                // sorted by title.
                string tf = v.TemplatesFolder;
                var list = tf.Length == 0 ? new List<ObVault.Note>()
                    : v.Notes().Where(n => n.Path.StartsWith(tf + "/", StringComparison.OrdinalIgnoreCase))
                       .OrderBy(n => n.Title, StringComparer.OrdinalIgnoreCase).Take(100).ToList();
                return (true, "", new JsonObject { ["folder"] = tf,
                    ["templates"] = new JsonArray([.. list.Select(n => (JsonNode?)new JsonObject { ["p"] = n.Path, ["t"] = n.Title })]) });
            }

            // ------------------------------------------------------ the pages --

            case "create":
            {
                var v = V(msg);
                string name = S(msg?["name"]).Trim();
                foreach (char c in Path.GetInvalidFileNameChars())
                    name = name.Replace(c.ToString(), "");
                // No ^ or [[ in a file's name.
                name = name.Replace("#", "").Replace("^", "").Replace("[", "").Replace("]", "").Replace("|", "")
                           .Trim().TrimEnd('.');
                if (name.Length == 0) return (false, "Give the note a name.", null);
                // Names are capped at 120 characters.
                if (name.Length > 120) name = name[..120];
                string folder = S(msg?["folder"]).Replace('\\', '/').Trim('/');
                string rel = (folder.Length > 0 ? folder + "/" : "") + name + ".md";
                string full = v.Full(rel, isNote: true)
                    ?? throw new ObException("That folder isn't in the vault.");
                // An existing note is not overwritten. The reply carries its path and exists =
                // true so the page can open it instead.
                if (File.Exists(full))
                    return (false, "\"" + name + "\" is already there.",
                        new JsonObject { ["path"] = rel, ["exists"] = true });

                // An empty or unreadable template gives an empty note.
                string text = FromTemplate(v, S(msg?["template"]), name, DateTime.Now);
                ObWrite.Create(full, text);
                v.Kick();
                return (true, "", new JsonObject { ["path"] = rel });
            }

            case "edit":
            {
                var v = V(msg);
                string full = NotePath(v, msg);
                if (!File.Exists(full)) return (false, "That note isn't there any more.", null);
                string text = S(msg?["text"]);
                // The new text must stay a single line.
                if (text.Contains('\n') || text.Contains('\r'))
                    return (false, "A line can't hold a line break.", null);
                if (text.Length > 4000) return (false, "That line is too long.", null);
                // The whole line is replaced with the given text, whatever it held before.
                string raw = ObWrite.EditLine(full, I(msg?["line"]), S(msg?["raw"]), _ => text);
                v.Kick();
                return (true, "", new JsonObject { ["raw"] = raw });
            }

            case "due":
            {
                var v = V(msg);
                string full = NotePath(v, msg);
                if (!File.Exists(full)) return (false, "That note isn't there any more.", null);
                string date = S(msg?["date"]).Trim();
                // Only the YYYY-MM-DD shape is checked, not whether the date exists. An empty date
                // clears the due date.
                if (date.Length > 0 && !Regex.IsMatch(date, @"^\d{4}-\d{2}-\d{2}$"))
                    return (false, "That isn't a date.", null);
                string raw = ObWrite.EditLine(full, I(msg?["line"]), S(msg?["raw"]),
                    old => SetDue(old, date));
                v.Kick();
                return (true, "", new JsonObject { ["raw"] = raw });
            }

            case "delete":
            {
                var v = V(msg);
                string full = NotePath(v, msg);
                if (!File.Exists(full)) return (false, "That note isn't there any more.", null);
                // Removes the line that the index and raw text identify.
                ObWrite.RemoveLine(full, I(msg?["line"]), S(msg?["raw"]));
                v.Kick();
                return (true, "", null);
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// Flip a task's checkbox and, if asked, set or clear its ✅ done date,
    /// which is kept before any block id at the end of the line.
    /// </summary>
    static string Tick(string line, bool done, bool stamp)
    {
        // Group 1 is the indent, the marker ("-", "*", "+", "1." or "2)") and "["; group 2 is the
        // status character; group 3 is "]" and the rest of the line.
        var m = Regex.Match(line, @"^(\s*(?:[-*+]|\d+[.)])\s+\[)(.)(\].*)$");
        if (!m.Success) throw new ObException("That line isn't a task any more.");
        string rest = m.Groups[3].Value;
        if (stamp)
        {
            // Any existing ✅ date is removed first, so ticking again never leaves two dates.
            // Without stamp, an existing date is kept as it is.
            rest = Regex.Replace(rest, @"\s*✅\s*\d{4}-\d{2}-\d{2}", "");
            if (done)
            {
                var id = Regex.Match(rest, @"\s\^[\w-]+\s*$");
                string mark = " ✅ " + DateTime.Now.ToString("yyyy-MM-dd");
                // "- [ ] Call ^t1" ticked with a stamp becomes "- [x] Call ✅ YYYY-MM-DD ^t1", with
                // today's local date.
                rest = id.Success ? rest[..id.Index].TrimEnd() + mark + id.Value : rest.TrimEnd() + mark;
            }
        }
        // Done writes 'x' and undone writes a space, so any other status, such as '-' or '/', is
        // replaced either way.
        return m.Groups[1].Value + (done ? "x" : " ") + rest;
    }

    /// <summary>
    /// Set or clear a task's due date. A calendar glyph's date or a
    /// [due:: ] field already on the line is changed in place; otherwise a
    /// 📅 date is added, before any block id.
    /// </summary>
    static string SetDue(string line, string date)
    {
        if (!Regex.IsMatch(line, @"^\s*(?:[-*+]|\d+[.)])\s+\[.\]"))
            throw new ObException("That line isn't a task.");

        // 🗓 may carry a variation selector, so the glyph and its optional
        // selector are matched as one unit.
        var day = new Regex(@"(?:📅|📆|🗓\uFE0F?)\s*\d{4}-\d{2}-\d{2}");
        var bracket = new Regex(@"\[due::\s*\d{4}-\d{2}-\d{2}\s*\]");

        // Only the first calendar date is changed, and its glyph becomes 📅. Clearing it folds the
        // double spaces left behind after text into one and trims the end.
        if (day.IsMatch(line))
            return date.Length == 0
                ? Regex.Replace(day.Replace(line, "", 1), @"(?<=\S)\s{2,}", " ").TrimEnd()
                : day.Replace(line, "📅 " + date, 1);

        // A line written in the [due:: ] syntax keeps it, rather than getting a
        // second date beside the old one.
        if (bracket.IsMatch(line))
            return date.Length == 0
                ? Regex.Replace(bracket.Replace(line, "", 1), @"(?<=\S)\s{2,}", " ").TrimEnd()
                : bracket.Replace(line, "[due:: " + date + "]", 1);

        // With no date on the line, clearing leaves it unchanged.
        if (date.Length == 0) return line;

        // A block id stays last on the line, after the new date.
        var id = Regex.Match(line, @"\s\^[\w-]+\s*$");
        return id.Success
            ? line[..id.Index].TrimEnd() + " 📅 " + date + id.Value
            : line.TrimEnd() + " 📅 " + date;
    }

    /// <summary>
    /// A new note's text from its template, the way the Templates core plugin
    /// would produce it: its {{date}}, {{time}} and {{title}} filled in.
    /// Unknown {{tokens}} are left exactly as they are, so a template this
    /// doesn't recognise comes out as itself rather than as an empty gap.
    /// </summary>
    static string FromTemplate(ObVault v, string template, string title, DateTime now)
    {
        // An empty template name gives an empty note.
        string rel = (template ?? "").Replace('\\', '/').Trim().Trim('/');
        if (rel.Length == 0) return "";
        string? full = v.Full(rel.EndsWith(".md", StringComparison.OrdinalIgnoreCase) ? rel : rel + ".md",
            isNote: true);
        // A template path outside the vault, or one that doesn't exist, also gives an empty note,
        // and so does a template that doesn't decode.
        if (full == null || !File.Exists(full)) return "";
        string t;
        try { t = ObWrite.Decode(File.ReadAllBytes(full), out _); }
        catch { return ""; }
        // Tokens match case-insensitively, with an optional ":format" passed to Moment.Format, so
        // "{{date:DD/MM}}" uses "DD/MM". The defaults are "YYYY-MM-DD" and "HH:mm". If the 200 ms
        // timeout is exceeded, Regex throws, and that reaches Command's general catch.
        return Regex.Replace(t, @"\{\{\s*(date|time|title)\s*(?::([^}]*))?\}\}", m =>
        {
            string fmt = m.Groups[2].Success ? m.Groups[2].Value.Trim() : "";
            return m.Groups[1].Value.ToLowerInvariant() switch
            {
                "title" => title,
                "date" => Moment.Format(now, fmt.Length > 0 ? fmt : "YYYY-MM-DD"),
                _ => Moment.Format(now, fmt.Length > 0 ? fmt : "HH:mm"),
            };
        }, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
    }

    /// <summary>
    /// Today's daily note, made the way Obsidian's Daily notes plugin would:
    /// its folder, its date format, its template.
    /// </summary>
    string EnsureDaily(ObVault v)
    {
        // The path comes from the vault's daily-note settings for today's local date.
        var now = DateTime.Now;
        string rel = v.DailyPath(now.Date);
        string full = v.Full(rel, isNote: true)
            ?? throw new ObException("The daily notes folder isn't inside the vault.");
        // An existing daily note is returned untouched; only a new one gets the template, with its
        // file name as the title.
        if (File.Exists(full)) return rel;
        string text = FromTemplate(v, v.Daily.Template, Path.GetFileNameWithoutExtension(rel), now);
        ObWrite.Create(full, text);
        v.Kick();
        return rel;
    }

    /// <summary>
    /// Percent-encodes everything outside the unreserved set: a space becomes %20 and "/" becomes
    /// %2F.
    /// </summary>
    static string Esc(string s) => Uri.EscapeDataString(s);

    /// <summary>By id when Obsidian's own list has it, by name when it doesn't.</summary>
    string VaultArg(ObVault v)
    {
        // Obsidian resolves vaults it knows by id; for a hand-added one the folder name is passed.
        lock (_gate)
        {
            var f = List(out _).FirstOrDefault(f => f.Id == v.Id);
            return f is { Known: true } ? v.Id : v.Name;
        }
    }

    (bool, string?, JsonObject?) Open(ObVault v, string? rel, int? line)
    {
        // Whether Obsidian knows the vault is read under the lock, and the launch happens after
        // the lock is released.
        bool known;
        lock (_gate)
        {
            var f = List(out _).FirstOrDefault(f => f.Id == v.Id);
            known = f is { Known: true };
        }
        // Hand-added vaults are opened by absolute path, with the system's separators.
        if (!known)
            // Chosen by hand, so Obsidian doesn't know this vault's name.
            return OpenUri("obsidian://open?path=" + Esc(rel == null ? v.Root
                : Path.Combine(v.Root, rel.Replace('/', Path.DirectorySeparatorChar))));

        // Known vaults open by id, with the file given relative and without ".md".
        string uri = "obsidian://open?vault=" + Esc(v.Id);
        if (rel != null) uri += "&file=" + Esc(rel.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
            ? rel[..^3] : rel);
        return OpenUri(uri);
    }

    (bool, string?, JsonObject?) OpenUri(string uri)
    {
        // Each launch checks Installed first, so the page gets a clear message instead of a shell
        // error.
        if (!Installed())
            return (false, "Obsidian isn't installed. Get it free at obsidian.md.", null);
        try
        {
            // UseShellExecute so the registered obsidian:// protocol owns the
            // launch, which is also what brings an already-running Obsidian
            // forward instead of opening a second copy.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            // Success only means the URI was handed to the shell, not that Obsidian found the
            // vault or note.
            return (true, "", null);
        }
        catch (Exception ex)
        {
            _log("open: " + ex.Message);
            return (false, "Obsidian didn't open.", null);
        }
    }
}
