/*
 * Keeps a JSON library of lights, groups, presets, swatches and cached scene lists on disk, plus
 * an unsaved per-light state map, and hands both out as snapshots and Changed events. Watch renews
 * a 60-second lease and starts a background loop that sweeps the LAN, asks known addresses for
 * status, lists devices and polls state from the cloud, and pushes each changed snapshot; the loop
 * ends once the lease lapses. Command checks browser messages and resolves targets to device ids.
 * Each action goes over the LAN when the light answered there within two minutes, otherwise
 * through a per-device cloud queue spaced 550 ms apart. The library and state map are read and
 * written under the _gate lock, and Watch, Snapshot and Command all call Load first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ZalmeDor.Govee;

/// <summary>The brain. Keeps the library on disk, sweeps the LAN while someone is
/// watching, polls the cloud for the lights the LAN cannot reach, and runs commands -
/// over the LAN when the light answers there, through Govee's cloud otherwise.
///
/// The loop only runs while a browser keeps renewing its lease; close the tab and
/// it stops on its own.</summary>
public class GvLive
{
    /// <summary>
    /// Wraps the logger given to the constructor; every message gets the module prefix.
    /// </summary>
    private readonly System.Action<string> _log;
    /// <summary>
    /// Folder, library file and key file, all built from the data directory in the constructor and
    /// never changed afterwards.
    /// </summary>
    private readonly string _dir, _file, _keyFile;
    /// <summary>
    /// Library root. After Load it always holds devices, groups, presets and swatches arrays and a
    /// scenes object, so the casts in Arr and Scenes hold.
    /// </summary>
    private JsonObject _lib = new();
    /// <summary>
    /// An empty key means no cloud. Loop, List, PollCloud, CloudDev and Snapshot all test its
    /// length rather than null.
    /// </summary>
    private string _key = "";
    /// <summary>
    /// One lock shared by the library, _state, _lanes, _running, _loopCts and _sent; Monitor locks
    /// are re-entrant, so helpers that lock can be called from inside locked blocks.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Makes Load one-shot for the life of the object.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Runtime state per device id, never saved: online, on, brightness, color as a packed RGB int,
    /// kelvin, mode, scene, lanAt and cloudAt in Unix seconds, and the toggles, modes, ranges and
    /// readings objects.
    /// </summary>
    private readonly Dictionary<string, JsonObject> _state = new();
    /// <summary>
    /// One command queue per device id, created on the first cloud call for that device and kept
    /// from then on.
    /// </summary>
    private readonly Dictionary<string, Lane> _lanes = new();
    /// <summary>
    /// Ids of presets currently playing; RunPreset refuses a second run of the same id, and
    /// Snapshot reports the set to the browser.
    /// </summary>
    private readonly HashSet<string> _running = new();
    /// <summary>
    /// Deadline the loop compares against on every pass; Watch moves it to 60 s ahead.
    /// </summary>
    private DateTimeOffset _lease = DateTimeOffset.MinValue;
    /// <summary>
    /// Time of the last cloud listing. MinValue forces a listing on the next pass, and a 401 also
    /// sets it to now so the bad key is not retried for ten minutes.
    /// </summary>
    private DateTimeOffset _listedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Time of the last full sweep. While it is still MinValue and a loop runs, Snapshot reports
    /// "scanning".
    /// </summary>
    private DateTimeOffset _scannedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// One of "off", "ok", "error" or "limited". Snapshot reports "off" without a key and "limited"
    /// while the cloud client's LimitedUntil is still ahead, whatever this holds.
    /// </summary>
    private string _cloudStatus = "off";
    private string _cloudMsg = "";
    /// <summary>
    /// True only while Scan is running; it drives the "scanning" flag and status in Snapshot.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// Non-null while a loop runs. Watch starts a loop only when this is null, and Stop or the
    /// loop's own exit clears it.
    /// </summary>
    private CancellationTokenSource? _loopCts;

    /// <summary>Whether the module may run at all.</summary>
    public System.Func<bool> Allowed = () => true;

    /// <summary>
    /// Cloud client; its LimitedUntil gates PollCloud and feeds the snapshot.
    /// </summary>
    private readonly GvCloud _cloud = new();
    /// <summary>
    /// LAN client; its Seen and StatusOf events feed OnLanSeen and OnLanStatus.
    /// </summary>
    private readonly GvLan _lan;

    /// <summary>
    /// Pass-through to the cloud client's base address.
    /// </summary>
    public string CloudBase { get => _cloud.Base; set => _cloud.Base = value; }
    /// <summary>
    /// Pass-through to an extra address the LAN client scans.
    /// </summary>
    public IPAddress? LanExtraScan { get => _lan.ExtraScan; set => _lan.ExtraScan = value; }

    /// <summary>
    /// Only builds paths and wires events; nothing is read from disk until the first Load.
    /// </summary>
    public GvLive(string dataDir, System.Action<string> log)
    {
        _log = m => log("Govee: " + m);
        _dir = Path.Combine(dataDir, "govee");
        _file = Path.Combine(_dir, "govee.json");
        _keyFile = Path.Combine(_dir, "key.dat");
        _lan = new GvLan(_log);
        // Handlers are attached once, here, so starting and stopping the LAN side again and again
        // never adds duplicate subscriptions.
        _lan.Seen += OnLanSeen;
        _lan.StatusOf += OnLanStatus;
    }

    // ---- the library on disk -------------------------------------------

    private void Load()
    {
        // Runs once; every later call returns at once.
        lock (_gate)
        {
            if (_loaded) return;
            // The flag is set before the read, so a corrupt file is not retried: it is logged and
            // an empty library is used for the rest of the run.
            _loaded = true;
            try
            {
                if (File.Exists(_file))
                {
                    // A root that parses but is not an object, such as an array, becomes null
                    // through the as-cast and falls back to an empty library.
                    var j = JsonNode.Parse(File.ReadAllText(_file)) as JsonObject;
                    _lib = j ?? new JsonObject();
                }
            }
            catch (System.Exception ex) { _log("couldn't read the library: " + ex.Message); _lib = new JsonObject(); }
            // Any list that is missing or of the wrong JSON kind is replaced by an empty array, so
            // later code can cast without checks.
            foreach (var k in new[] { "devices", "groups", "presets" })
                if (_lib[k] is not JsonArray) _lib[k] = new JsonArray();
            // The default palette fills in only when swatches is missing or not an array; a saved
            // empty array stays empty.
            if (_lib["swatches"] is not JsonArray) _lib["swatches"] = new JsonArray(DefaultSwatches.Select(s => (JsonNode)s).ToArray());
            // Scene lists are cached here per device id by Scenes.
            if (_lib["scenes"] is not JsonObject) _lib["scenes"] = new JsonObject();

            // Everything known is offline until something answers.
            foreach (var d in Arr("devices").OfType<JsonObject>())
                _state[Str(d["id"])] = new() { ["online"] = false };

            try
            {
                // The key file only exists where SaveKey could wrap it. Any failure to read or
                // unwrap it leaves the key empty, so the module runs LAN-only.
                if (File.Exists(_keyFile))
                    _key = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_keyFile), Entropy,
                        DataProtectionScope.CurrentUser));
            }
            catch (System.Exception ex) { _log("couldn't read the API key: " + ex.Message); _key = ""; }
            // A stored key counts as working until a cloud call reports otherwise.
            if (_key.Length > 0) _cloudStatus = "ok";
        }
    }

    /// <summary>
    /// Writes the whole library. Every caller in this class holds _gate, so the JSON is not changed
    /// while it is being serialised. Errors are logged and dropped, and the copy in memory stays
    /// authoritative.
    /// </summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(_dir);
            // Writing to a temporary file and then moving it over the real one means an
            // interrupted write leaves the previous library in place rather than a truncated file.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, _lib.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, _file, overwrite: true);
        }
        catch (System.Exception ex) { _log("couldn't save the library: " + ex.Message); }
    }

    /// <summary>The key is a secret, so it is stored DPAPI-wrapped and bound to the
    /// Windows account.</summary>
    private bool SaveKey(string key)
    {
        // An empty key means removal: a failed delete is ignored and the result still counts as
        // stored.
        Directory.CreateDirectory(_dir);
        if (key.Length == 0) { try { File.Delete(_keyFile); } catch { } return true; }
        // Off Windows there is no DPAPI: the key is kept in memory only, until the hub stops.
        if (!OperatingSystem.IsWindows()) { _log("the API key can't be stored on this system; it lasts until SolvaRo stops."); return false; }
        var tmp = _keyFile + ".tmp";
        // CurrentUser scope means only the same OS account can unwrap the file. Protect and
        // Unprotect must get the same Entropy bytes, or Load fails to read the key and clears it.
        File.WriteAllBytes(tmp, ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Entropy, DataProtectionScope.CurrentUser));
        File.Move(tmp, _keyFile, overwrite: true);
        return true;
    }

    /// <summary>
    /// Extra input bound into the wrapped key; changing it makes existing key files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZalmeDor.Govee.v1");
    /// <summary>
    /// Palette used when the library has none, and whenever the swatches command is given no valid
    /// colour.
    /// </summary>
    private static readonly string[] DefaultSwatches = { "#ff3b30", "#ff9500", "#ffcc00", "#34c759", "#00c7be", "#007aff", "#5856d6", "#af52de", "#ff2d55", "#ffffff" };

    /// <summary>
    /// Relies on Load having created the list; the null-forgiving cast assumes that.
    /// </summary>
    private JsonArray Arr(string k) => (JsonArray)_lib[k]!;

    /// <summary>
    /// Strings come back without quotes and other values as their text, so 42 gives "42". Objects,
    /// arrays and null give "".
    /// </summary>
    private static string Str(JsonNode? n) => n is JsonValue v ? (v.TryGetValue(out string? s) ? s : v.ToString()) : "";
    /// <summary>
    /// Tries int, then double rounded (2.6 gives 3, and 2.5 gives 2 under banker's rounding), then
    /// bool as 1 or 0, then parses the text ("17" gives 17). Anything else, or a non-value, is 0.
    /// </summary>
    private static int Int(JsonNode? n) => n is JsonValue v ? (v.TryGetValue(out int i) ? i : v.TryGetValue(out double d) ? (int)Math.Round(d) : v.TryGetValue(out bool b) ? (b ? 1 : 0) : int.TryParse(v.ToString(), out i) ? i : 0) : 0;
    /// <summary>
    /// Accepts true or false, or an int read as non-zero. Anything else is null, so callers can
    /// tell "not given" apart from false, as the power toggle does.
    /// </summary>
    private static bool? Bool(JsonNode? n) => n is JsonValue v ? (v.TryGetValue(out bool b) ? b : v.TryGetValue(out int i) ? i != 0 : (bool?)null) : null;
    private static string Clip(string s, int n) => s.Length <= n ? s : s[..n];
    /// <summary>
    /// The prefix followed by ten lowercase hex characters from the first five bytes of a new Guid.
    /// </summary>
    private static string NewId(string prefix) => prefix + Convert.ToHexString(Guid.NewGuid().ToByteArray()[..5]).ToLowerInvariant();

    /// <summary>
    /// Linear search by id string; ids are compared case-sensitively.
    /// </summary>
    private JsonObject? Find(string list, string id) =>
        Arr(list).OfType<JsonObject>().FirstOrDefault(x => Str(x["id"]) == id);
    private JsonObject? Dev(string id) => Find("devices", id);
    /// <summary>
    /// Gets or creates a device's state; new entries start offline. It writes to the dictionary, so
    /// it must run under _gate.
    /// </summary>
    private JsonObject St(string id) => _state.TryGetValue(id, out var s) ? s : _state[id] = new() { ["online"] = false };

    /// <summary>
    /// Masks to 24 bits and pads to six digits, so 255 becomes "#0000ff".
    /// </summary>
    private static string Hex(int rgb) => "#" + (rgb & 0xffffff).ToString("x6");
    /// <summary>
    /// Only the exact "#rrggbb" form is accepted, and -1 means invalid. "#abc" or "ff0000" give -1,
    /// while "#ff8000" gives 16744448.
    /// </summary>
    private static int Rgb(string hex) => hex.Length == 7 && hex[0] == '#' && int.TryParse(hex[1..], System.Globalization.NumberStyles.HexNumber, null, out var v) ? v : -1;

    // ---- lifecycle -----------------------------------------------------

    /// <summary>A browser is rendering this module. Starts the loop, and renews
    /// its lease on every frame - the frame IS the heartbeat.</summary>
    public JsonObject Watch()
    {
        // The frame that calls Watch is the heartbeat: each call moves the lease 60 s ahead.
        Load();
        lock (_gate)
        {
            _lease = DateTimeOffset.UtcNow.AddSeconds(60);
            // A new loop starts only if none is running and the module is allowed.
            if (_loopCts is null && Allowed())
            {
                _loopCts = new CancellationTokenSource();
                // The token is captured so that the loop's finally clears _loopCts only if it
                // still belongs to that same loop.
                var ct = _loopCts.Token;
                // Fire and forget; Loop catches its own errors.
                _ = Task.Run(() => Loop(ct));
            }
        }
        // Built after the lock is released; Snapshot takes the lock itself.
        return Snapshot();
    }

    public void Stop()
    {
        // Cancels and forgets the current loop, so the next Watch starts a fresh one.
        lock (_gate) { _loopCts?.Cancel(); _loopCts = null; }
        // The LAN side is stopped even when no loop was running.
        _lan.Stop();
    }

    private async Task Loop(CancellationToken ct)
    {
        int tick = 0;
        try
        {
            // All three exit conditions are tested at the top of each pass, so a lease renewed by
            // Watch during a pass keeps the loop going.
            while (!ct.IsCancellationRequested && DateTimeOffset.UtcNow < _lease && Allowed())
            {
                try
                {
                    // Lists the cloud account only with a key and at most every ten minutes.
                    if (_key.Length > 0 && DateTimeOffset.UtcNow - _listedAt > TimeSpan.FromMinutes(10)) await List();
                    // A full LAN sweep at most once a minute; a sweep that cannot start leaves the
                    // timer alone and is tried again next pass.
                    if (DateTimeOffset.UtcNow - _scannedAt > TimeSpan.FromSeconds(60)) await Scan(null);
                    // Asks every known address for status. The answers arrive later through
                    // OnLanStatus.
                    await AskLan();
                    // tick starts at 0, so the cloud is polled on passes 0, 3, 6 and so on. With
                    // passes of about ten seconds, that is roughly every 30 s.
                    if (tick++ % 3 == 0) await PollCloud();
                    // Gives the LAN status answers time to land before the snapshot is pushed.
                    await Task.Delay(1500, ct);
                    Push();
                    // Together with the 1500 ms above, a pass waits 10 s plus the time its work
                    // took.
                    await Task.Delay(8500, ct);
                }
                catch (OperationCanceledException) { break; }
                catch (System.Exception ex) { _log("loop: " + ex.Message); }
            }
        }
        finally
        {
            // Stop followed by Watch can install a newer source while this loop is still
            // finishing; the token check leaves that one alone.
            lock (_gate)
                if (_loopCts?.Token == ct)
                    _loopCts = null;
            // The LAN side stops with the loop; LanIp starts it again for commands to lights still
            // counted live.
            _lan.Stop();
        }
    }

    /// <summary>Sweeps the LAN, or asks one address, and gives the answers a moment to arrive.</summary>
    private async Task Scan(IPAddress? only)
    {
        // The flag is pushed before the work and cleared and pushed again in finally, even when
        // Start fails and the method returns early.
        _scanning = true;
        Push();
        try
        {
            if (!_lan.Start()) return;
            await _lan.Scan(only);
            // A full sweep waits 1.5 s and a single address 1.2 s, for replies that arrive through
            // OnLanSeen.
            await Task.Delay(only is null ? 1500 : 1200);
            // Only full sweeps reset the one-minute timer, so probing one address from "add" does
            // not delay the next sweep.
            if (only is null) _scannedAt = DateTimeOffset.UtcNow;
        }
        finally { _scanning = false; Push(); }
    }

    /// <summary>Re-asks every light on our list for its status. A light switched off at
    /// the wall sends nothing at all, so the only way to know is to ask.
    ///
    /// Sweeping for *new* lights is the expensive half, so that runs on its own, at most
    /// once a minute.</summary>
    private async Task AskLan()
    {
        List<IPAddress> ips;
        // Addresses are copied under the lock and asked outside it, because C# does not allow
        // await inside a lock block.
        lock (_gate)
            ips = Arr("devices").OfType<JsonObject>().Select(d => IPAddress.TryParse(Str(d["ip"]), out var ip) ? ip : null)
                .OfType<IPAddress>().ToList();
        // With no stored addresses the LAN side is not started at all.
        if (ips.Count == 0 || !_lan.Start()) return;
        foreach (var ip in ips)
            try { await _lan.AskStatus(ip); } catch { }
    }

    /// <summary>
    /// Runs on the LAN client's event for each light that answers a sweep.
    /// </summary>
    private void OnLanSeen(GvLan.Found f)
    {
        lock (_gate)
        {
            // Matched by the id the light reports, not by address, so a light that moved keeps its
            // entry.
            var d = Dev(f.Id);
            if (d is null)
            {
                // New lights stop being added at 200 entries; lights already known still get their
                // address and state updated.
                if (Arr("devices").Count >= 200) return;
                // The sku stands in for the name until a cloud listing or an alias replaces it.
                d = new JsonObject { ["id"] = f.Id, ["sku"] = f.Sku, ["name"] = f.Sku };
                Arr("devices").Add(d);
                _log($"found {f.Sku} at {f.Ip} (LAN)");
            }
            // A brand-new entry has no ip yet, so it counts as moved and is saved too. An
            // unchanged address causes no disk write.
            var moved = Str(d["ip"]) != f.Ip.ToString();
            d["ip"] = f.Ip.ToString();
            if (Str(d["sku"]).Length == 0) d["sku"] = f.Sku;
            var s = St(f.Id);
            // Unix seconds, read by LanLive's two-minute window.
            s["lanAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            s["online"] = true;
            if (moved) Save();
        }
        // Asks for full status at once, outside the lock, so power, brightness and colour fill in
        // without waiting for the next pass.
        _ = Task.Run(async () => { try { await _lan.AskStatus(f.Ip); } catch { } });
    }

    /// <summary>
    /// Runs on the LAN client's status event for each reply.
    /// </summary>
    private void OnLanStatus(IPAddress ip, GvLan.Status s)
    {
        lock (_gate)
        {
            // A status reply carries only its address, so the device is found by stored ip. A
            // reply from an address not in the library is dropped, and if two entries share an
            // address the first one wins.
            var d = Arr("devices").OfType<JsonObject>().FirstOrDefault(x => Str(x["ip"]) == ip.ToString());
            if (d is null) return;
            var st = St(Str(d["id"]));
            st["online"] = true; st["lanAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            st["on"] = s.On;
            st["brightness"] = s.Brightness;
            // A kelvin above zero means white, otherwise RGB is packed as 0xRRGGBB (255, 128, 0
            // gives 16744448). A mode of scene or music is kept; any other mode becomes white or
            // color.
            if (s.Kelvin > 0) { st["kelvin"] = s.Kelvin; if (Str(st["mode"]) is not ("scene" or "music")) st["mode"] = "white"; }
            else { st["color"] = (s.R << 16) | (s.G << 8) | s.B; if (Str(st["mode"]) is not ("scene" or "music")) st["mode"] = "color"; }
        }
        // A sweep brings many replies at once; PushSoon folds them into one push.
        PushSoon();
    }

    /// <summary>
    /// A light counts as LAN-live only if the LAN client is not busy, it answered within the last
    /// 120 s, and it has a parseable address. A missing lanAt reads as 0 and fails the time test.
    /// </summary>
    private bool LanLive(string id)
    {
        lock (_gate)
            return !_lan.Busy
                && _state.TryGetValue(id, out var s)
                && Int(s["lanAt"]) > DateTimeOffset.UtcNow.AddMinutes(-2).ToUnixTimeSeconds()
                && IPAddress.TryParse(Str(Dev(id)?["ip"]), out _);
    }

    // ---- the cloud, off the request path -------------------------------

    private async Task List()
    {
        // Loop and the "key" and "refresh" commands all call this; without a key there is nothing
        // to list.
        if (_key.Length == 0) return;
        try
        {
            // The network call runs outside the lock; only merging the results takes it.
            var found = await _cloud.Devices(_key);
            lock (_gate)
            {
                foreach (var f in found.OfType<JsonObject>())
                {
                    // Cloud ids are upper-cased before matching, so they find an entry only if the
                    // stored id is in the same case; entries without an id are skipped.
                    var id = Str(f["device"]).ToUpperInvariant();
                    if (id.Length == 0) continue;
                    var d = Dev(id);
                    // A light found only in the cloud gets an entry without an ip.
                    if (d is null) { d = new JsonObject { ["id"] = id }; Arr("devices").Add(d); }
                    d["sku"] = Str(f["sku"]);
                    // The cloud name is stored as name, and the user's alias stays in its own
                    // field; an empty cloud name falls back to the sku.
                    d["name"] = Str(f["deviceName"]) is { Length: > 0 } n ? n : Str(f["sku"]);
                    // The type prefix is stripped, so "devices.types.light" becomes "light", which
                    // Targets("all") looks for.
                    d["type"] = Str(f["type"]).Replace("devices.types.", "");
                    // Cloned because a JsonNode can belong to only one parent in System.Text.Json.
                    d["caps"] = f["capabilities"]?.DeepClone() ?? new JsonArray();
                    // Marks the entry as reachable through the cloud; CloudDev and PollCloud both
                    // require this.
                    d["cloud"] = true;
                    // Makes sure a state entry exists, starting offline.
                    St(id);
                }
                Save();
            }
            // Only a successful listing moves the ten-minute timer, so a network failure is
            // retried on the next pass.
            _listedAt = DateTimeOffset.UtcNow;
            _cloudStatus = "ok"; _cloudMsg = "";
        }
        catch (GvCloud.GoveeException e)
        {
            CloudFailed(e);
        }
        catch (System.Exception ex)
        {
            // Any failure other than a Govee error code gets one general message; the detail goes
            // to the log.
            _cloudStatus = "error"; _cloudMsg = "Govee's cloud isn't reachable."; _log("list: " + ex.Message);
        }
        // Pushed in every outcome so the browser sees the new cloud status.
        Push();
    }

    private void CloudFailed(GvCloud.GoveeException e)
    {
        // 429 reads as "limited" and any other code as "error"; the exception message is what the
        // snapshot shows.
        _cloudStatus = e.Code == 429 ? "limited" : "error";
        _cloudMsg = e.Message;
        // 401 is a bad key and nothing about the network changes between tries.
        if (e.Code == 401) _listedAt = DateTimeOffset.UtcNow;
        _log(e.Message);
    }

    /// <summary>Keeps the cloud-owned state honest for the lights the LAN cannot reach.
    /// Each light is re-read no more often than every 15 s per such light - at least a
    /// minute, at most five - and never more than four in one pass, so a pass can never
    /// become a burst of outbound requests.</summary>
    private async Task PollCloud()
    {
        // Skipped entirely while the cloud client reports a rate limit.
        if (_key.Length == 0 || DateTimeOffset.UtcNow < _cloud.LimitedUntil) return;
        List<(string Id, string Sku)> due;
        lock (_gate)
        {
            // Only cloud lights that are not LAN-live are polled; the LAN keeps the others
            // current.
            var cloud = Arr("devices").OfType<JsonObject>().Where(d => Bool(d["cloud"]) == true && !LanLive(Str(d["id"]))).ToList();
            // 15 s per such light, clamped to between 60 and 300 s: 3 lights give 60, 10 give 150,
            // 30 give 300.
            var every = Math.Clamp(cloud.Count * 15, 60, 300);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Lights never read have cloudAt 0, so they are due first. The oldest are taken first,
            // at most four per pass, and read one after another below.
            due = cloud.Where(d => now - Int(St(Str(d["id"]))["cloudAt"]) >= every)
                .OrderBy(d => Int(St(Str(d["id"]))["cloudAt"]))
                .Take(4)
                .Select(d => (Str(d["id"]), Str(d["sku"]))).ToList();
        }
        // One at a time, never all at once.
        foreach (var (id, sku) in due) await ReadCloud(id, sku);
    }

    private async Task ReadCloud(string id, string sku)
    {
        try
        {
            // The network call runs outside the lock.
            var state = await _cloud.State(_key, sku, id);
            lock (_gate)
            {
                var s = St(id);
                // Stamped before parsing, so a reply that parses oddly still counts as asked.
                s["cloudAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // These four objects are rebuilt from each reply and replace the old ones whole,
                // so a capability missing from a reply drops out of the state.
                var toggles = new JsonObject(); var readings = new JsonObject(); var modes = new JsonObject(); var ranges = new JsonObject();
                foreach (var c in state.OfType<JsonObject>())
                {
                    // Both prefixes are stripped, so "devices.capabilities.on_off" becomes
                    // "on_off".
                    var type = Str(c["type"]).Replace("devices.capabilities.", "").Replace("device.capabilities.", "");
                    var inst = Str(c["instance"]);
                    var val = c["state"]?["value"];
                    // Missing values and empty text are skipped, and the state field they would
                    // set keeps its last value.
                    if (val is null || (val is JsonValue jv && jv.ToString().Length == 0)) continue;
                    switch (type)
                    {
                        case "online":
                            // The LAN answered recently; a slow answer from the cloud must not undo that.
                            if (LanLive(id)) continue;
                            // A value that is neither bool nor int reads as offline.
                            s["online"] = Bool(val) ?? false;
                            break;
                        // Only 1 means on.
                        case "on_off": s["on"] = Int(val) == 1; break;
                        case "range":
                            // Brightness has its own field; any other range is kept under its
                            // instance name.
                            if (inst == "brightness") s["brightness"] = Int(val); else ranges[inst] = Int(val);
                            break;
                        case "color_setting":
                            if (inst == "colorRgb")
                            {
                                // 0 is "no colour" for a white bulb - never paint it black over a white swatch.
                                if (Int(val) > 0) { s["color"] = Int(val); if (Str(s["mode"]) is "" or "white") s["mode"] = "color"; }
                            }
                            else if (inst == "colorTemperatureK")
                            {
                                // A real colour temperature switches the mode to white, even over
                                // a scene.
                                if (Int(val) > 0) { s["kelvin"] = Int(val); s["mode"] = "white"; }
                            }
                            // Any other colour instance is ignored.
                            break;
                        case "toggle": toggles[inst] = Int(val) == 1; break;
                        case "mode": modes[inst] = val.DeepClone(); break;
                        // Plain modes and work modes share one object, keyed by instance.
                        case "work_mode": modes[inst] = val.DeepClone(); break;
                        // For an object value, the currentTemperature member is used when present,
                        // otherwise the whole object.
                        case "property": readings[inst] = val is JsonObject po ? po["currentTemperature"]?.DeepClone() ?? po.DeepClone() : val.DeepClone(); break;
                        // For an object value, the targetTemperature member is used when present,
                        // otherwise the whole object.
                        case "temperature_setting": ranges[inst] = val is JsonObject to ? to["targetTemperature"]?.DeepClone() ?? to.DeepClone() : val.DeepClone(); break;
                        case "dynamic_scene":
                            // Only a light-scene value that carries a name sets the scene and
                            // switches the mode.
                            if (inst == "lightScene" && val is JsonObject lv && lv["name"] is { } ln) { s["scene"] = Str(ln); s["mode"] = "scene"; }
                            break;
                    }
                }
                s["toggles"] = toggles; s["readings"] = readings; s["modes"] = modes; s["ranges"] = ranges;
            }
            // A successful read clears an earlier error or limit status.
            if (_cloudStatus != "ok") { _cloudStatus = "ok"; _cloudMsg = ""; }
        }
        catch (GvCloud.GoveeException e)
        {
            CloudFailed(e);
            // Marked as asked even on a Govee error, so the light waits a full interval before it
            // is retried.
            lock (_gate) St(id)["cloudAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        catch (System.Exception ex)
        {
            _log("state: " + ex.Message);
            // Still mark it asked, or one dead light gets re-asked every single pass and starves the rest.
            lock (_gate) St(id)["cloudAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        // Pushed a moment later so a pass over several lights ends in one push.
        PushSoon();
    }


    // ---- public shape --------------------------------------------------

    public JsonObject Snapshot()
    {
        // The library may not be loaded yet when Snapshot is the first call.
        Load();
        lock (_gate)
        {
            // Every nested value below is built fresh or cloned, so callers never hold nodes that
            // belong to the library.
            var devs = new JsonArray();
            foreach (var d in Arr("devices").OfType<JsonObject>())
            {
                var id = Str(d["id"]);
                // St creates a state entry for any device that lacks one.
                var s = St(id);
                // Capabilities are worked out again on every snapshot from the stored cloud list.
                var caps = Caps(d);
                // The name is the alias, else the cloud name, else the sku. online is true when
                // the state says so or the light is LAN-live. Brightness, color and kelvin stay
                // JSON null until known, so the browser can tell unknown apart from 0.
                devs.Add(new JsonObject
                {
                    ["id"] = id, ["sku"] = Str(d["sku"]),
                    // The user's alias wins over the name Govee reports; that name travels
                    // as its own field.
                    ["name"] = Str(d["alias"]) is { Length: > 0 } alias ? alias : (Str(d["name"]) is { Length: > 0 } nm ? nm : Str(d["sku"])),
                    ["devname"] = Str(d["name"]),
                    ["type"] = Str(d["type"]) is { Length: > 0 } t ? t : "light",
                    ["ip"] = Str(d["ip"]),
                    ["lan"] = LanLive(id),
                    ["cloud"] = Bool(d["cloud"]) == true,
                    ["online"] = Bool(s["online"]) == true || LanLive(id),
                    ["on"] = Bool(s["on"]) == true,
                    ["brightness"] = s["brightness"] is null ? null : (JsonNode)Int(s["brightness"]),
                    ["color"] = s["color"] is null ? null : Hex(Int(s["color"])),
                    ["kelvin"] = s["kelvin"] is null ? null : (JsonNode)Int(s["kelvin"]),
                    ["mode"] = Str(s["mode"]),
                    ["scene"] = Str(s["scene"]),
                    ["toggles"] = s["toggles"]?.DeepClone() ?? new JsonObject(),
                    ["modes"] = s["modes"]?.DeepClone() ?? new JsonObject(),
                    ["ranges"] = s["ranges"]?.DeepClone() ?? new JsonObject(),
                    ["readings"] = s["readings"]?.DeepClone() ?? new JsonObject(),
                    ["caps"] = caps,
                });
            }
            // Status is "off" when not allowed and "on" when any device is known. With no devices
            // it is "scanning" during a sweep, or before the first sweep finishes while a loop
            // runs; otherwise it is "none".
            var have = devs.Count > 0;
            // keyHint shows an ellipsis and the last four characters, or "" for shorter keys.
            // Cloud status reads "off" without a key and "limited" while the client's limit window
            // is open.
            return new JsonObject
            {
                ["status"] = !Allowed() ? "off" : have ? "on" : _scanning || (_scannedAt == DateTimeOffset.MinValue && _loopCts is not null) ? "scanning" : "none",
                ["scanning"] = _scanning,
                // Presence and a hint of the key only - the value never leaves this process.
                ["hasKey"] = _key.Length > 0,
                ["keyHint"] = _key.Length < 4 ? "" : "…" + _key[^4..],
                ["cloud"] = new JsonObject { ["status"] = _key.Length == 0 ? "off" : DateTimeOffset.UtcNow < _cloud.LimitedUntil ? "limited" : _cloudStatus, ["message"] = _cloudMsg },
                ["lan"] = new JsonObject { ["status"] = _lan.Busy ? "busy" : "ok", ["message"] = _lan.Problem },
                ["devices"] = devs,
                ["groups"] = Arr("groups").DeepClone(),
                ["presets"] = Arr("presets").DeepClone(),
                ["swatches"] = Arr("swatches").DeepClone(),
                ["running"] = new JsonArray(_running.Select(x => (JsonNode)x).ToArray()),
            };
        }
    }

    /// <summary>Only broadcast when something changed - a still room costs nothing.</summary>
    private string _sent = "";
    private void Push()
    {
        // Snapshot takes the lock itself, so it is built before the comparison below.
        var snap = Snapshot();
        var json = snap.ToJsonString();
        // Compared as compact JSON text with the last one sent; identical text raises nothing. The
        // check and the update share the lock, so two pushes of the same content raise the event
        // once.
        lock (_gate) { if (json == _sent) return; _sent = json; }
        // Raised outside the lock, on whichever thread called Push.
        Changed?.Invoke(snap);
    }

    public event System.Action<JsonObject>? Changed;

    /// <summary>
    /// 1 while a delayed push is scheduled, 0 otherwise; changed only through Interlocked.
    /// </summary>
    private int _pushSoon;
    private void PushSoon()
    {
        // The first call in a burst schedules the push, and calls while one is pending return at
        // once.
        if (Interlocked.Exchange(ref _pushSoon, 1) == 1) return;
        // The flag is cleared just before Push, so a change made after that point schedules
        // another push.
        _ = Task.Run(async () => { await Task.Delay(250); Interlocked.Exchange(ref _pushSoon, 0); Push(); });
    }

    // ---- capability graph ----------------------------------------------

    /// <summary>What a light can do, read from the capability list Govee's cloud reported
    /// for it. A light known only from the LAN gets the basic set: power, brightness,
    /// colour and white.</summary>
    private static JsonObject Caps(JsonObject? d)
    {
        var o = new JsonObject();
        // Without a cloud capability list, a light with an address gets power, brightness, colour
        // and 2000–9000 K. One with neither a list nor an address gets an empty object.
        if (d?["caps"] is not JsonArray caps || caps.Count == 0)
        {
            if (Str(d?["ip"]).Length > 0)
            {
                o["power"] = true; o["brightness"] = true; o["color"] = true;
                o["kelvin"] = new JsonArray(2000, 9000);
            }
            return o;
        }
        // Collected across all capabilities and added to the result at the end, only when not
        // empty.
        var modes = new JsonArray(); var toggles = new JsonArray(); var ranges = new JsonArray(); var readings = new JsonArray();
        foreach (var c in caps.OfType<JsonObject>())
        {
            // The same prefix stripping as ReadCloud, so the type names match in both places.
            var type = Str(c["type"]).Replace("devices.capabilities.", "").Replace("device.capabilities.", "");
            var inst = Str(c["instance"]);
            // May be null; every read below goes through null-conditional access and takes a
            // default.
            var p = c["parameters"] as JsonObject;
            switch (type)
            {
                case "on_off": o["power"] = true; break;
                case "range":
                    // A range other than brightness has min 0 when missing, max 100 when missing,
                    // and a step of at least 1 (precision 0 gives 1).
                    if (inst == "brightness") o["brightness"] = true;
                    else ranges.Add(new JsonObject { ["instance"] = inst, ["name"] = Words(inst), ["min"] = Int(p?["range"]?["min"]), ["max"] = p?["range"]?["max"] is null ? 100 : Int(p?["range"]?["max"]), ["step"] = Math.Max(1, Int(p?["range"]?["precision"])), ["unit"] = Unit(Str(p?["unit"])) });
                    break;
                case "color_setting":
                    // The colour-temperature range falls back to 2000 and 9000 for each missing
                    // end.
                    if (inst == "colorRgb") o["color"] = true;
                    else if (inst == "colorTemperatureK") o["kelvin"] = new JsonArray(p?["range"]?["min"] is null ? 2000 : Int(p?["range"]?["min"]), p?["range"]?["max"] is null ? 9000 : Int(p?["range"]?["max"]));
                    break;
                case "segment_color_setting":
                    // The model says how many segments it has; 15 when it doesn't.
                    if (inst == "segmentedColorRgb")
                    {
                        var fields = p?["fields"] as JsonArray ?? new JsonArray();
                        var seg = fields.OfType<JsonObject>().FirstOrDefault(f => Str(f["fieldName"]) == "segment");
                        // elementRange max is the last index, so the count is max + 1: a max of 14
                        // gives 15.
                        o["segments"] = seg?["elementRange"]?["max"] is { } mx ? Int(mx) + 1 : 15;
                    }
                    else if (inst == "segmentedBrightness") o["segBrightness"] = true;
                    break;
                case "dynamic_scene":
                case "diy_color_setting":
                case "dynamic_setting":
                    // The three instances can come under any of the three capability types;
                    // snapshots keep their name and value pairs.
                    if (inst == "lightScene") o["scenes"] = true;
                    else if (inst == "diyScene") o["diy"] = true;
                    else if (inst == "snapshot") o["snapshots"] = new JsonArray(((p?["options"] as JsonArray) ?? new()).OfType<JsonObject>().Select(x => (JsonNode)new JsonObject { ["name"] = Str(x["name"]), ["value"] = x["value"]?.DeepClone() }).ToArray());
                    break;
                case "music_setting":
                    {
                        var fields = p?["fields"] as JsonArray ?? new JsonArray();
                        var mode = fields.OfType<JsonObject>().FirstOrDefault(x => Str(x["fieldName"]) == "musicMode");
                        // The musicMode field's options become name and value pairs; without that
                        // field the list is empty.
                        o["music"] = Pairs(mode?["options"] as JsonArray ?? new JsonArray());
                    }
                    break;
                // The word Toggle is dropped before naming, so "gradientToggle" becomes
                // "Gradient".
                case "toggle": toggles.Add(new JsonObject { ["instance"] = inst, ["name"] = Words(inst.Replace("Toggle", "")) }); break;
                case "mode":
                    // The options are copied as name and value pairs.
                    modes.Add(new JsonObject { ["instance"] = inst, ["name"] = Words(inst), ["options"] = new JsonArray(((p?["options"] as JsonArray) ?? new()).OfType<JsonObject>().Select(x => (JsonNode)new JsonObject { ["name"] = Str(x["name"]), ["value"] = x["value"]?.DeepClone() }).ToArray()) }); break;
                case "work_mode":
                    // A work mode lists its own values; each work mode / value pair becomes
                    // one option, and a work mode without values sends its default.
                    {
                        // Two fields matter: workMode lists the modes, and modeValue lists the
                        // values each mode allows, matched by name.
                        var fields = (p?["fields"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
                        var work = fields.FirstOrDefault(x => Str(x["fieldName"]) == "workMode");
                        var values = fields.FirstOrDefault(x => Str(x["fieldName"]) == "modeValue");
                        var opts = new JsonArray();
                        foreach (var w in (work?["options"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                        {
                            var match = (values?["options"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().FirstOrDefault(x => Str(x["name"]) == Str(w["name"]));
                            // A mode "Fan" with values "Low" and "High" gives the options "Fan ·
                            // Low" and "Fan · High". Without values it gives one "Fan" option
                            // carrying the default value, or 0.
                            if (match?["options"] is JsonArray sub && sub.Count > 0)
                            {
                                foreach (var sv in sub.OfType<JsonObject>())
                                    opts.Add(new JsonObject { ["name"] = Str(w["name"]) + " · " + Str(sv["name"]), ["value"] = new JsonObject { ["workMode"] = w["value"]?.DeepClone(), ["modeValue"] = sv["value"]?.DeepClone() } });
                            }
                            else
                                opts.Add(new JsonObject { ["name"] = Str(w["name"]), ["value"] = new JsonObject { ["workMode"] = w["value"]?.DeepClone(), ["modeValue"] = match?["defaultValue"]?.DeepClone() ?? (JsonNode)0 } });
                        }
                        // The work flag lets the browser tell this apart; the "mode" command sends
                        // the stored value object as is.
                        modes.Add(new JsonObject { ["instance"] = inst, ["name"] = "Mode", ["options"] = opts, ["work"] = true });
                    }
                    break;
                case "temperature_setting":
                    {
                        // The target temperature defaults to 16–30 in steps of 1 when its field or
                        // range is missing.
                        var field = (p?["fields"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().FirstOrDefault(x => Str(x["fieldName"]) == "temperature");
                        ranges.Add(new JsonObject
                        {
                            ["instance"] = inst, ["name"] = "Target temperature",
                            ["min"] = field?["range"]?["min"] is null ? 16 : Int(field?["range"]?["min"]),
                            ["max"] = field?["range"]?["max"] is null ? 30 : Int(field?["range"]?["max"]),
                            ["step"] = 1, ["unit"] = "°", ["temp"] = true,
                        });
                    }
                    break;
                // The word sensor is dropped before naming, so "sensorTemperature" becomes
                // "Temperature".
                case "property": readings.Add(new JsonObject { ["instance"] = inst, ["name"] = Words(inst.Replace("sensor", "")) }); break;
            }
        }
        if (toggles.Count > 0) o["toggles"] = toggles;
        if (modes.Count > 0) o["modes"] = modes;
        if (ranges.Count > 0) o["ranges"] = ranges;
        if (readings.Count > 0) o["readings"] = readings;
        return o;
    }

    /// <summary>
    /// Splits camelCase: the first letter is upper-cased, and each later capital becomes a space
    /// plus its lowercase form. "airDeflector" becomes "Air deflector".
    /// </summary>
    private static string Words(string inst) =>
        string.Concat(inst.SelectMany((ch, i) => i > 0 && char.IsUpper(ch) ? new[] { ' ', char.ToLowerInvariant(ch) } : new[] { i == 0 ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch) })).Trim();

    /// <summary>
    /// Unknown units show nothing.
    /// </summary>
    private static string Unit(string u) => u switch { "unit.percent" => "%", "unit.celsius" => "°C", "unit.fahrenheit" => "°F", _ => "" };

    /// <summary>
    /// Keeps only object entries, each as name plus a cloned value.
    /// </summary>
    private static System.Text.Json.Nodes.JsonArray Pairs(JsonArray a) =>
        new(a.OfType<JsonObject>().Select(x => (JsonNode)new JsonObject { ["name"] = Str(x["name"]), ["value"] = x["value"]?.DeepClone() }).ToArray());

    // ---- commands --------------------------------------------------------

    public async Task<(bool Ok, string Error, JsonObject? Extra)> Command(string op, JsonNode? msg)
    {
        Load();
        // A paused module refuses every command before doing any work.
        if (!Allowed()) return (false, "Govee is paused.", null);
        // A Govee error updates the cloud status, pushes, and returns its message.
        // InvalidOperationException messages go to the user as written. Anything else is logged
        // and returned with the module prefix.
        try
        {
            switch (op)
            {
                case "key":
                {
                    // Check it against Govee BEFORE saving it - a typo must not silently
                    // replace a key that was working.
                    var k = Str(msg?["key"]).Trim();
                    // A shape check only: 8 to 100 characters, no whitespace.
                    if (k.Length < 8 || k.Length > 100 || k.Any(char.IsWhiteSpace))
                        return (false, "Paste the API key Govee emailed you.", null);
                    // A rejected key throws here and goes to the Govee catch below, so the old key
                    // and file are left untouched.
                    await _cloud.Devices(k);
                    bool stored;
                    // The key is used in memory even when it cannot be saved.
                    lock (_gate) { stored = SaveKey(k); _key = k; }
                    // Clearing the listing time makes List, and the next loop pass, fetch at once.
                    _listedAt = DateTimeOffset.MinValue; _cloudStatus = "ok"; _cloudMsg = "";
                    await List();
                    // The snapshot goes back in both cases; only the message differs.
                    return stored ? (true, "", Snap())
                        : (false, "Govee accepted the API key, but it can't be stored on this system; it lasts until SolvaRo stops.", Snap());
                }
                case "key.remove":
                    lock (_gate)
                    {
                        // Clears the key in memory and deletes its file.
                        _key = ""; SaveKey("");
                        // Keep what was found on the LAN - that still works. Cloud-only ones cannot.
                        foreach (var d in Arr("devices").OfType<JsonObject>().ToList())
                        {
                            // Cloud data is dropped from every entry; entries without an address
                            // are removed along with their state.
                            d.Remove("cloud"); d.Remove("caps");
                            if (Str(d["ip"]).Length == 0) { Arr("devices").Remove(d); _state.Remove(Str(d["id"])); }
                        }
                        Save();
                    }
                    // The key is gone, so the cloud status is reset to off.
                    _cloudStatus = "off"; _cloudMsg = "";
                    Push();
                    return (true, "", Snap());

                case "refresh":
                    _listedAt = DateTimeOffset.MinValue;
                    // The cloud listing and the full sweep run in parallel, and then the known
                    // addresses are asked for status.
                    await Task.WhenAll(List(), Scan(null));
                    await AskLan();
                    // Let the answers land and push them before the tile's wait ends.
                    await Task.Delay(400);
                    Push();
                    return (true, "", Snap());

                case "add":
                {
                    // A specific address, for a light on another subnet or one the sweep missed.
                    if (!IPAddress.TryParse(Str(msg?["host"]).Trim(), out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                        return (false, "Type the light's IPv4 address, like 192.168.1.40.", null);
                    // If the LAN side cannot start, its problem text is the error.
                    if (!_lan.Start()) return (false, _lan.Problem, null);
                    // A single-address probe; any light that answers is added through OnLanSeen.
                    await Scan(ip);
                    lock (_gate)
                        if (!Arr("devices").OfType<JsonObject>().Any(d => Str(d["ip"]) == ip.ToString()))
                            return (false, "No Govee light answered at " + ip + ". Is LAN Control on for it in the Govee Home app?", null);
                    Push();
                    return (true, "", Snap());
                }

                case "device":
                {
                    var id = Str(msg?["id"]);
                    lock (_gate)
                    {
                        // Unknown ids throw, and the catch below turns that into the reply.
                        var d = Dev(id) ?? throw new System.InvalidOperationException("That device isn't known.");
                        // Forgetting removes the entry and its state. Otherwise a given name
                        // becomes the alias, clipped to 40, and an empty one makes Snapshot fall
                        // back to the cloud name.
                        if (Bool(msg?["forget"]) == true) { Arr("devices").Remove(d); _state.Remove(id); }
                        else if (msg?["name"] is { } n) d["alias"] = Clip(Str(n).Trim(), 40);
                        Save();
                    }
                    Push();
                    return (true, "", Snap());
                }

                case "power":
                {
                    var ids = Targets(Str(msg?["target"]));
                    // Unknown targets, empty groups and an "all" with no lights all end here.
                    if (ids.Count == 0) return (false, "Nothing to switch.", null);
                    bool? on = Bool(msg?["on"]);
                    // With no on given, the command toggles: everything turns on unless any target
                    // is on, so one of three on turns all three off.
                    if (on is null) lock (_gate) on = !ids.Any(i => Bool(St(i)["on"]) == true);
                    // Every target is switched concurrently, and the command fails only if all of
                    // them fail.
                    await Each(ids, id => Power(id, on == true));
                    return (true, "", new() { ["on"] = on.Value });
                }
                case "brightness":
                {
                    // The value is clamped to 0–100, and 0 means power off rather than brightness
                    // zero.
                    int v = Math.Clamp(Int(msg?["value"]), 0, 100);
                    await Each(Targets(Str(msg?["target"])), id => v == 0 ? Power(id, false) : Brightness(id, v));
                    return (true, "", null);
                }
                case "color":
                {
                    // Lowercased before checking, so "#FF8000" is accepted.
                    int rgb = Rgb(Str(msg?["color"]).ToLowerInvariant());
                    if (rgb < 0) return (false, "Pick a colour.", null);
                    await Each(Targets(Str(msg?["target"])), id => Color(id, rgb));
                    return (true, "", null);
                }
                case "kelvin":
                {
                    // Clamped to 2000–9000, so 1500 becomes 2000.
                    int k = Math.Clamp(Int(msg?["value"]), 2000, 9000);
                    await Each(Targets(Str(msg?["target"])), id => Kelvin(id, k));
                    return (true, "", null);
                }
                case "scene":
                {
                    // Scenes, toggles, modes and ranges belong to ONE light's own skill
                    // set - another device may not even be a light. Never fanned out to a
                    // whole group the way on/brightness/colour are.
                    var id = Str(msg?["device"]);
                    var kind = Str(msg?["kind"]);
                    // The value is cloned because it is sent and may be stored elsewhere.
                    await Scene(id, kind, msg?["value"]?.DeepClone(), Str(msg?["name"]));
                    return (true, "", null);
                }
                case "scenes":
                    // refresh skips the one-day cache.
                    return (true, "", await Scenes(Str(msg?["device"]), Bool(msg?["refresh"]) == true));

                case "segment":
                {
                    var (id, sku) = CloudDev(Str(msg?["device"]));
                    // Indexes are clamped to 0–63 and de-duplicated, so [3, 3, 70] becomes [3,
                    // 63].
                    var segs = new JsonArray((msg?["segments"] as JsonArray ?? new()).Select(x => Math.Clamp(Int(x), 0, 63)).Distinct().Select(x => (JsonNode)x).ToArray());
                    if (segs.Count == 0) return (false, "Pick the segments first.", null);
                    int rgb = Rgb(Str(msg?["color"]).ToLowerInvariant());
                    // Colour and brightness are two separate queued calls, each sent only when
                    // given; each waits for its own 550 ms slot.
                    if (rgb >= 0) await Queue(id, sku, "devices.capabilities.segment_color_setting", "segmentedColorRgb", new JsonObject { ["segment"] = segs.DeepClone(), ["rgb"] = rgb });
                    if (msg?["brightness"] is { } sb) await Queue(id, sku, "devices.capabilities.segment_color_setting", "segmentedBrightness", new JsonObject { ["segment"] = segs.DeepClone(), ["brightness"] = Math.Clamp(Int(sb), 0, 100) });
                    // Local state is set right away, without waiting for a read-back.
                    lock (_gate) { var s = St(id); s["on"] = true; s["mode"] = "segments"; s["scene"] = ""; }
                    PushSoon();
                    return (true, "", null);
                }

                case "music":
                {
                    var (id, sku) = CloudDev(Str(msg?["device"]));
                    // The music mode defaults to 1 and sensitivity to 80, clamped to 0–100.
                    var v = new JsonObject { ["musicMode"] = msg?["mode"]?.DeepClone() ?? 1, ["sensitivity"] = msg?["sensitivity"] is null ? 80 : Math.Clamp(Int(msg["sensitivity"]), 0, 100) };
                    int rgb = Rgb(Str(msg?["color"]).ToLowerInvariant());
                    // A valid colour fixes the colour with autoColor 0; without one, autoColor is
                    // 1.
                    if (rgb >= 0) { v["autoColor"] = 0; v["rgb"] = rgb; } else v["autoColor"] = 1;
                    await Queue(id, sku, "devices.capabilities.music_setting", "musicMode", v);
                    lock (_gate) { var s = St(id); s["on"] = true; s["mode"] = "music"; s["scene"] = Str(msg?["name"]); }
                    PushSoon();
                    return (true, "", null);
                }

                case "toggle":
                {
                    var (id, sku) = CloudDev(Str(msg?["device"]));
                    var inst = Clip(Str(msg?["instance"]), 60);
                    bool? t = Bool(msg?["on"]);
                    // With no on given, the toggle flips the last known value, and an unknown
                    // value counts as off.
                    bool on = t ?? !(Bool(St(id)["toggles"]?[inst]) == true);
                    await Queue(id, sku, "devices.capabilities.toggle", inst, on ? 1 : 0);
                    // Creates the toggles object if no cloud read has made one yet.
                    lock (_gate) { var tg = St(id)["toggles"] as JsonObject ?? (JsonObject)(St(id)["toggles"] = new JsonObject()); tg[inst] = on; }
                    PushSoon();
                    return (true, "", new() { ["on"] = on });
                }
                case "mode":
                {
                    var (id, sku) = CloudDev(Str(msg?["device"]));
                    var inst = Clip(Str(msg?["instance"]), 60);
                    // The workMode instance goes through the work_mode capability, and every other
                    // instance through mode.
                    var type = inst == "workMode" ? "devices.capabilities.work_mode" : "devices.capabilities.mode";
                    await Queue(id, sku, type, inst, msg?["value"]?.DeepClone());
                    // The value stored locally is the same value that was sent.
                    lock (_gate) { var md = St(id)["modes"] as JsonObject ?? (JsonObject)(St(id)["modes"] = new JsonObject()); md[inst] = msg?["value"]?.DeepClone(); }
                    PushSoon();
                    return (true, "", null);
                }
                case "range":
                {
                    var (id, sku) = CloudDev(Str(msg?["device"]));
                    var inst = Clip(Str(msg?["instance"]), 60);
                    // Two instance names count as temperatures, and their value is sent as an
                    // object with a unit: "f" means Fahrenheit, anything else Celsius.
                    var temp = (inst is "targetTemperature" or "sliderTemperature");
                    JsonNode? v = temp
                        ? new JsonObject { ["temperature"] = Int(msg?["value"]), ["unit"] = Str(msg?["unit"]) == "f" ? "Fahrenheit" : "Celsius" }
                        : Int(msg?["value"]);
                    await Queue(id, sku, temp ? "devices.capabilities.temperature_setting" : "devices.capabilities.range", inst, v);
                    // The local state keeps the plain number, whatever shape was sent.
                    lock (_gate) { var r = St(id)["ranges"] as JsonObject ?? (JsonObject)(St(id)["ranges"] = new JsonObject()); r[inst] = Int(msg?["value"]); }
                    PushSoon();
                    return (true, "", null);
                }

                case "group":
                {
                    // Only known device ids are kept, de-duplicated and capped at 40.
                    var members = new JsonArray((msg?["members"] as JsonArray ?? new()).Select(x => Str(x)).Where(x => Dev(x) is not null).Distinct().Take(40).Select(x => (JsonNode)x).ToArray());
                    var name = Clip(Str(msg?["name"]).Trim(), 40);
                    if (name.Length == 0) return (false, "Give the group a name.", null);
                    if (members.Count == 0) return (false, "Pick its lights.", null);
                    JsonObject g;
                    lock (_gate)
                    {
                        var id = Str(msg?["id"]);
                        // A group found by id is edited in place; a missing or unknown id creates
                        // a new group with a fresh id.
                        g = id.Length > 0 ? Find("groups", id) ?? new JsonObject { ["id"] = NewId("g") } : new JsonObject { ["id"] = NewId("g") };
                        // Contains compares by reference, so an existing group is not added twice.
                        if (!Arr("groups").Contains(g)) Arr("groups").Add(g);
                        g["name"] = name; g["members"] = members; g["icon"] = Clip(Str(msg?["icon"]), 40);
                        Save();
                    }
                    Push();
                    // Returns the group id along with the updated snapshot.
                    return (true, "", new() { ["id"] = g["id"]!.DeepClone(), ["govee"] = Snapshot() });
                }
                case "group.delete":
                case "preset.delete":
                {
                    // One case serves both lists, chosen by the prefix of op.
                    var list = op.StartsWith("group") ? "groups" : "presets";
                    lock (_gate)
                    {
                        // A missing id throws, and the reply carries the message.
                        var g = Find(list, Str(msg?["id"])) ?? throw new System.InvalidOperationException("Already gone.");
                        Arr(list).Remove(g);
                        Save();
                    }
                    Push();
                    return (true, "", Snap());
                }

                // A preset is a list of steps, each with its own target - group or single
                // light - and clamped like every other command, because user input stops here.
                case "preset":
                {
                    // Steps are cleaned before anything is stored.
                    var steps = CleanSteps(msg?["steps"] as JsonArray);
                    if (steps.Count == 0) return (false, "Add a light to the preset first.", null);
                    // An existing preset is edited in place when the id matches.
                    var p = SavePreset(Str(msg?["id"]), msg, steps); Push();
                    return (true, "", new() { ["id"] = p["id"]!.DeepClone(), ["govee"] = Snapshot() });
                }
                case "preset.capture":
                {
                    // Save what the lights are doing NOW - you light the room by hand first.
                    var targets = (msg?["targets"] as JsonArray ?? new()).SelectMany(t => Targets(Str(t))).Distinct().ToList();
                    // The targets are expanded to device ids, with groups and "all" resolved and
                    // duplicates removed; nothing known means nothing to save.
                    if (targets.Count == 0) return (false, "Pick the lights to save.", null);
                    var steps = new JsonArray();
                    lock (_gate) foreach (var id in targets)
                    {
                        // Each captured step comes from the last known state, which may lag behind
                        // the light itself.
                        var s = St(id);
                        var step = new JsonObject { ["target"] = id, ["on"] = Bool(s["on"]) == true };
                        // A light that is off gets a step with only on set to false.
                        if (Bool(s["on"]) == true)
                        {
                            if (s["brightness"] is not null) step["brightness"] = Int(s["brightness"]);
                            // White mode with a known kelvin stores kelvin, and otherwise a known
                            // colour is stored, so a step gets at most one of the two.
                            if (Str(s["mode"]) == "white" && s["kelvin"] is not null) step["kelvin"] = Int(s["kelvin"]);
                            else if (s["color"] is not null) step["color"] = Hex(Int(s["color"]));
                        }
                        steps.Add(step);
                    }
                    var p = SavePreset(Str(msg?["id"]), msg, steps); Push();
                    return (true, "", new() { ["id"] = p["id"]!.DeepClone(), ["govee"] = Snapshot() });
                }
                // Returns at once; the preset plays in the background.
                case "preset.run": return RunPreset(Str(msg?["id"]));

                case "swatches":
                {
                    // Entries are lowercased and kept only when they are valid "#rrggbb",
                    // de-duplicated and capped at 16.
                    var list = new JsonArray((msg?["list"] as JsonArray ?? new()).Select(x => Str(x).ToLowerInvariant()).Where(x => Rgb(x) >= 0).Distinct().Take(16).Select(x => (JsonNode)x).ToArray());
                    // An empty result puts the default palette back.
                    lock (_gate) { _lib["swatches"] = list.Count > 0 ? list : new JsonArray(DefaultSwatches.Select(s => (JsonNode)s).ToArray()); Save(); }
                    Push();
                    return (true, "", Snap());
                }

                default:
                    // Unrecognised operations change nothing.
                    return (false, "Unknown Govee command.", null);
            }
        }
        catch (GvCloud.GoveeException e) { CloudFailed(e); Push(); return (false, e.Message, null); }
        catch (System.InvalidOperationException e) { return (false, e.Message, null); }
        catch (System.Exception ex) { _log(op + ": " + ex.Message); return (false, "Govee: " + ex.Message, null); }
    }

    /// <summary>
    /// Wraps the snapshot under a govee key for replies.
    /// </summary>
    private JsonObject Snap() => new() { ["govee"] = Snapshot() };

    // ---- targets -------------------------------------------------------

    /// <summary>A target is a light, a group of lights, or the whole system.
    /// Resolved HERE, for every command - the browser only ever says which.</summary>
    private List<string> Targets(string t)
    {
        // Resolved under the lock against the current library, so a group or device removed since
        // the browser rendered yields fewer ids.
        lock (_gate)
        {
            // "all" covers only lights: type "light", or no type, as with lights known only from
            // the LAN.
            if (t == "all") return Arr("devices").OfType<JsonObject>().Where(d => Str(d["type"]) is "" or "light").Select(d => Str(d["id"])).ToList();
            if (t.StartsWith("g:"))
            {
                // "g:" is followed by a group id; members no longer in the library are dropped.
                var g = Find("groups", t[2..]);
                return (g?["members"] as JsonArray ?? new JsonArray())
                    .Select(x => Str(x)).Where(x => Dev(x) is not null).ToList();
            }
            // The "d:" prefix is optional; an unknown id gives an empty list.
            var id = t.StartsWith("d:") ? t[2..] : t;
            return Dev(id) is not null ? new() { id } : new();
        }
    }

    /// <summary>Runs on every target, lets them all finish, and gives up ONLY if every
    /// one failed. One bulb dropping off the wall must not abort the others.</summary>
    private static async Task Each(List<string> ids, System.Func<string, Task> f)
    {
        // The lambdas run concurrently, so the error list is locked when added to.
        var errs = new List<System.Exception>();
        await Task.WhenAll(ids.Select(async id => { try { await f(id); } catch (System.Exception e) { lock (errs) errs.Add(e); } }));
        // Throws the first error recorded only when every target failed; an empty id list never
        // throws.
        if (errs.Count == ids.Count && errs.Count > 0) throw errs[0];
    }

    private (string Id, string Sku) CloudDev(string id)
    {
        // The checks run in this order: the device is known, a key exists, and the device is on
        // the cloud account. Each failure throws a message for the user.
        lock (_gate)
        {
            // Accepts an id with or without the "d:" prefix.
            if (id.StartsWith("d:")) id = id[2..];
            var d = Dev(id) ?? throw new System.InvalidOperationException("That Govee device isn't known.");
            if (_key.Length == 0) throw new System.InvalidOperationException("Scenes and the rest need your Govee API key (Settings → Integrations → Govee).");
            if (Bool(d["cloud"]) != true) throw new System.InvalidOperationException(Str(d["name"]) + " isn't on your Govee account.");
            return (id, Str(d["sku"]));
        }
    }

    /// <summary>
    /// Returns an address only for a LAN-live light.
    /// </summary>
    private IPAddress? LanIp(string id)
    {
        IPAddress? found;
        lock (_gate)
            found = LanLive(id) && IPAddress.TryParse(Str(Dev(id)?["ip"]), out var ip) ? ip : null;
        // The watch loop stops the LAN side when it ends; a light still counted live needs it back.
        if (found is not null) _lan.Start();
        // Null sends the caller to the cloud path.
        return found;
    }

    // ---- transports ----------------------------------------------------

    private async Task Power(string id, bool on)
    {
        // The LAN is used when live, otherwise the cloud queue, where CloudDev throws for a light
        // that is not on the account.
        var ip = LanIp(id);
        if (ip is not null) await _lan.Power(ip, on);
        else { var (did, sku) = CloudDev(id); await Queue(did, sku, "devices.capabilities.on_off", "powerSwitch", on ? 1 : 0); }
        // The local state changes only after the send succeeded; a throw skips this and the push.
        lock (_gate) St(id)["on"] = on;
        // Only LAN-live lights get the quick status read; cloud lights are read back by Drain.
        AfterLan(id);
        PushSoon();
    }

    private async Task Brightness(string id, int v)
    {
        var ip = LanIp(id);
        if (ip is not null)
        {
            // Over the LAN the light is switched on first, so setting brightness also turns it on.
            await _lan.Power(ip, true);
            await _lan.Brightness(ip, v);
        }
        else
        {
            var (did, sku) = CloudDev(id);
            // The cloud is never sent 0; anything below 1 is raised to 1.
            await Queue(did, sku, "devices.capabilities.range", "brightness", Math.Max(1, v));
        }
        // Brightness also marks the light as on.
        lock (_gate) { St(id)["brightness"] = v; St(id)["on"] = true; }
        AfterLan(id);
        PushSoon();
    }

    private async Task Color(string id, int rgb)
    {
        var ip = LanIp(id);
        if (ip is not null)
        {
            await _lan.Power(ip, true);
            // Splits the packed value, so 0xFF8000 gives 255, 128, 0.
            await _lan.Color(ip, (rgb >> 16) & 0xff, (rgb >> 8) & 0xff, rgb & 0xff);
        }
        else { var (did, sku) = CloudDev(id); await Queue(did, sku, "devices.capabilities.color_setting", "colorRgb", rgb); }
        // A colour clears the scene and sets the mode to color.
        lock (_gate) { var s = St(id); s["color"] = rgb; s["mode"] = "color"; s["scene"] = ""; s["on"] = true; }
        AfterLan(id);
        PushSoon();
    }

    private async Task Kelvin(string id, int k)
    {
        var ip = LanIp(id);
        if (ip is not null)
        {
            await _lan.Power(ip, true);
            await _lan.Kelvin(ip, k);
        }
        else { var (did, sku) = CloudDev(id); await Queue(did, sku, "devices.capabilities.color_setting", "colorTemperatureK", k); }
        // A colour temperature clears the scene and sets the mode to white.
        lock (_gate) { var s = St(id); s["kelvin"] = k; s["mode"] = "white"; s["scene"] = ""; s["on"] = true; }
        AfterLan(id);
        PushSoon();
    }

    private async Task Scene(string id, string kind, JsonNode? value, string name)
    {
        var (did, sku) = CloudDev(id);
        // diy and snapshot map to their own instances; any other kind, "light" included, means
        // lightScene.
        var (type, inst) = kind switch
        {
            "diy" => ("devices.capabilities.diy_color_setting", "diyScene"),
            "snapshot" => ("devices.capabilities.dynamic_scene", "snapshot"),
            _ => ("devices.capabilities.dynamic_scene", "lightScene"),
        };
        // Govee tells us the real capability type - prefer it over the guess.
        lock (_gate)
        {
            // The first stored capability with a matching instance supplies the real type.
            if ((Dev(did)?["caps"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(c => Str(c["instance"]) == inst) is { } cap)
                type = Str(cap["type"]);
        }
        // Scenes always go through the cloud queue, never the LAN.
        await Queue(did, sku, type, inst, value);
        // The scene name is clipped to 60 characters.
        lock (_gate) { var s = St(did); s["on"] = true; s["mode"] = "scene"; s["scene"] = Clip(name, 60); }
        PushSoon();
    }

    /// <summary>Asks a LAN light for its state shortly after a command, instead of
    /// waiting for the next pass, so the tile shows what the light actually did.</summary>
    private void AfterLan(string id)
    {
        var ip = LanIp(id);
        // Waits 350 ms so the light has applied the command, then asks; errors are ignored.
        if (ip is not null) _ = Task.Run(async () => { await Task.Delay(350); try { await _lan.AskStatus(ip); } catch { } });
    }

    // ---- ranges and readings -------------------------------------------

    /// <summary>Lists the scenes a light can show, off Govee's own cloud, cached for a
    /// day unless a refresh is asked for.</summary>
    private async Task<JsonObject> Scenes(string id, bool refresh)
    {
        // Cloud-only, so unknown or non-account devices throw here.
        var (did, sku) = CloudDev(id);
        // Decides which of the two lists to fetch and supplies snapshot options from the
        // capability data.
        Caps0(did, out bool scenes, out bool diy, out var snaps);
        JsonObject? cached;
        lock (_gate) cached = _lib["scenes"]?[did] as JsonObject;
        // The cache is fetched again when it is missing, when a refresh is asked for, or when it
        // is older than 86400 s (one day); a missing "at" reads as 0 and counts as stale.
        if (cached is null || refresh || DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Int(cached["at"]) > 86400)
        {
            var fetched = new JsonObject
            {
                ["at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["light"] = scenes ? Pairs(await _cloud.Scenes(_key, sku, did, false)) : new JsonArray(),
                ["diy"] = diy ? Pairs(await _cloud.Scenes(_key, sku, did, true)) : new JsonArray(),
            };
            // The fetched lists are saved into the library, so the cache survives a restart.
            lock (_gate) { ((JsonObject)_lib["scenes"]!)[did] = fetched; Save(); }
            cached = fetched;
        }
        // Snapshots come from capabilities on every call and are never cached.
        return new() { ["device"] = did, ["light"] = cached["light"]?.DeepClone() ?? new JsonArray(), ["diy"] = cached["diy"]?.DeepClone() ?? new JsonArray(), ["snapshot"] = snaps };
    }

    private void Caps0(string id, out bool scenes, out bool diy, out JsonArray snaps)
    {
        lock (_gate)
        {
            // Computed from the stored capability list under the lock.
            var c = Caps(Dev(id));
            scenes = Bool(c["scenes"]) == true;
            diy = Bool(c["diy"]) == true;
            snaps = c["snapshots"]?.DeepClone() as JsonArray ?? new JsonArray();
        }
    }

    /// <summary>Keeps only fully-formed steps that name a known device or group -
    /// anything else stops here, it never reaches Govee or a running preset.</summary>
    private JsonArray CleanSteps(JsonArray? a)
    {
        var steps = new JsonArray();
        // Only object entries count, and at most 40 of them.
        foreach (var s in (a ?? new()).OfType<JsonObject>().Take(40))
        {
            var target = Clip(Str(s["target"]), 80);
            // A step whose target resolves to nothing is dropped.
            if (Targets(target).Count == 0) continue;
            var clean = new JsonObject { ["target"] = target };
            // A step is on unless it says false explicitly.
            clean["on"] = !(Bool(s["on"]) == false);
            // Brightness is clamped to 1–100, so a step never turns a light off this way.
            if (s["brightness"] is { } b) clean["brightness"] = Math.Clamp(Int(b), 1, 100);
            // Exactly ONE of colour/kelvin - a colour step must not secretly carry a kelvin.
            if (Rgb(Str(s["color"]).ToLowerInvariant()) >= 0) clean["color"] = Str(s["color"]).ToLowerInvariant();
            else if (s["kelvin"] is { } k && Int(k) > 0) clean["kelvin"] = Math.Clamp(Int(k), 2000, 9000);
            // A scene step keeps its kind, value and name. Only these three kinds exist.
            if (s["scene"] is JsonObject sc && Str(sc["kind"]) is "light" or "diy" or "snapshot")
                clean["scene"] = new JsonObject { ["kind"] = Str(sc["kind"]), ["value"] = sc["value"]?.DeepClone(), ["name"] = Clip(Str(sc["name"]), 60) };
            // A kept step has a target and on flag, and may have brightness, colour or kelvin
            // (colour wins when both are valid), and a scene of one of the three kinds.
            steps.Add(clean);
        }
        return steps;
    }

    private JsonObject SavePreset(string id, JsonNode? msg, JsonArray steps)
    {
        lock (_gate)
        {
            // An existing preset is edited in place, and a missing or unknown id creates a new
            // one.
            var p = id.Length > 0 ? Find("presets", id) ?? new JsonObject { ["id"] = NewId("p") } : new JsonObject { ["id"] = NewId("p") };
            if (!Arr("presets").Contains(p)) Arr("presets").Add(p);
            // A blank name becomes "Preset".
            p["name"] = Clip(Str(msg?["name"]).Trim(), 40) is { Length: > 0 } n ? n : "Preset";
            p["icon"] = Clip(Str(msg?["icon"]), 40);
            // The tile colour is kept only when valid; otherwise it is "".
            p["color"] = Rgb(Str(msg?["color"]).ToLowerInvariant()) >= 0 ? Str(msg?["color"]).ToLowerInvariant() : "";
            p["steps"] = steps;
            Save();
            return p;
        }
    }

    private (bool Ok, string Error, JsonObject? Extra) RunPreset(string id)
    {
        JsonObject? p;
        lock (_gate) p = Find("presets", id);
        if (p is null) return (false, "That preset isn't there any more.", null);
        lock (_gate)
            if (!_running.Add(id)) return (true, "", null); // already playing - don't start a second stampede
        // Pushed so the browser shows the preset as running.
        Push();
        // Steps are cloned, so edits to the preset during the run do not change the steps being
        // played.
        var steps = ((p["steps"] as JsonArray) ?? new()).OfType<JsonObject>().Select(s => (JsonObject)s.DeepClone()).ToList();
        _ = Task.Run(async () =>
        {
            try
            {
                // Steps run in order - a preset usually lights the room, THEN kills a bulb.
                // Each step goes to every one of its targets at once, like a real command does.
                foreach (var s in steps)
                {
                    // Targets are resolved when the step runs, so group edits made since saving
                    // take effect.
                    var ids = Targets(Str(s["target"]));
                    try
                    {
                        // An off step powers its targets off and skips the rest of the step.
                        if (Bool(s["on"]) == false) { await Each(ids, x => Power(x, false)); continue; }
                        // A scene comes first, else a colour, else kelvin.
                        if (s["scene"] is JsonObject sc)
                            await Each(ids, x => Scene(x, Str(sc["kind"]), sc["value"]?.DeepClone(), Str(sc["name"])));
                        else if (Rgb(Str(s["color"])) is var rgb and >= 0) await Each(ids, x => Color(x, rgb));
                        else if (s["kelvin"] is { } k) await Each(ids, x => Kelvin(x, Int(k)));
                        // Brightness is applied after the scene or colour. A step with none of
                        // scene, colour, kelvin or brightness just powers on.
                        if (s["brightness"] is { } b) await Each(ids, x => Brightness(x, Int(b)));
                        else if (s["scene"] is null && s["color"] is null && s["kelvin"] is null) await Each(ids, x => Power(x, true));
                    }
                    catch (System.Exception ex) { _log("preset " + Str(p["name"]) + ": " + ex.Message); }
                }
            }
            finally
            {
                // Cleared whatever happens, so the preset can be run again.
                lock (_gate) _running.Remove(id);
                Push();
            }
        });
        return (true, "", null);
    }

    // ---- the per-device serial queue -----------------------------------

    /// <summary>Govee throttles per device with no header telling us when to retry, so every
    /// command for a device goes through ONE queue: the 550 ms floor applies to each
    /// individual control call, never to a group of them together - a scene plus its
    /// end brightness is two calls, not one. LAN bypasses it.</summary>
    private Task Queue(string id, string sku, string type, string inst, JsonNode? value)
    {
        Lane lane;
        // The lane for a device is created under _gate and reused for every later call.
        lock (_gate) if (!_lanes.TryGetValue(id, out lane!)) _lanes[id] = lane = new Lane();
        // Continuations run asynchronously, so completing waiters inside Drain does not run their
        // code inline on the drain task.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        bool start;
        lock (lane.Gate)
        {
            // Same control, different payload -> only the latest is worth sending: a
            // drag on a cloud-only bulb must not queue up dozens of stale values.
            var key = type + "/" + inst;
            // A pending call for the same capability and instance takes the new value and keeps
            // its place. Dragging brightness to 20 and then 30 while another call is in flight
            // sends only 30, and both waiters complete with it.
            var i = lane.Pending.FindIndex(p => p.Item1 == key);
            if (i >= 0)
            {
                var (k, ty, ins, _, w) = lane.Pending[i];
                w.Add(tcs);
                lane.Pending[i] = (k, ty, ins, value, w);
            }
            else lane.Pending.Add((key, type, inst, value, new() { tcs }));
            // Only one drain runs per lane; later calls just add to Pending.
            start = !lane.Running;
            if (start) lane.Running = true;
        }
        if (start) _ = Task.Run(() => Drain(id, sku, lane));
        // Completes when the call carrying this value, or a newer value that replaced it, finishes
        // or fails.
        return tcs.Task;
    }

    /// <summary>
    /// Sends pending calls one at a time, oldest first, then schedules a cloud read-back.
    /// </summary>
    private async Task Drain(string id, string sku, Lane lane)
    {
        while (true)
        {
            (string Key, string Type, string Inst, JsonNode? Value, List<TaskCompletionSource> Waiters) job;
            lock (lane.Gate)
            {
                // Running is cleared in the same lock as the empty check, so a concurrent Queue
                // either sees Running and is picked up here, or starts a new drain.
                if (lane.Pending.Count == 0) { lane.Running = false; break; }
                job = lane.Pending[0];
                lane.Pending.RemoveAt(0);
            }
            // Keeps 550 ms between the end of one call and the start of the next; a call that
            // finished 200 ms ago means waiting 350 ms.
            var wait = lane.Last.AddMilliseconds(550) - DateTimeOffset.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait);
            try
            {
                await _cloud.Control(_key, sku, id, job.Type, job.Inst, job.Value);
                // Every waiter merged into this call shares its outcome.
                foreach (var w in job.Waiters) w.TrySetResult();
            }
            catch (System.Exception ex)
            {
                foreach (var w in job.Waiters) w.TrySetException(ex);
            }
            // Updated after failures too, so errors keep the same spacing.
            lane.Last = DateTimeOffset.UtcNow;
        }
        // A light answering on the LAN needs no read-back; the rest are read back from
        // the cloud once the commands have settled.
        if (LanLive(id)) return;
        CancellationTokenSource cts;
        lock (lane.Gate)
        {
            // Each drain that ends cancels the read-back already waiting, so a burst of commands
            // ends in one read.
            lane.ReadBack?.Cancel();
            lane.ReadBack = cts = new CancellationTokenSource();
        }
        // The read comes 4 s after the last drain; ReadCloud catches its own errors.
        try { await Task.Delay(4000, cts.Token); await ReadCloud(id, sku); } catch (OperationCanceledException) { }
    }

    private sealed class Lane
    {
        /// <summary>
        /// Guards Pending, Running and ReadBack; it is separate from _gate so the queue can be
        /// worked without the library lock.
        /// </summary>
        public readonly object Gate = new();
        /// <summary>
        /// Waiting calls in order; Queue allows at most one entry per capability and instance key.
        /// </summary>
        public readonly List<(string Key, string Type, string Inst, JsonNode? Value, List<TaskCompletionSource> Waiters)> Pending = new();
        /// <summary>
        /// True while a Drain task owns the lane.
        /// </summary>
        public bool Running;
        /// <summary>
        /// When the last call finished; MinValue lets the first call go at once.
        /// </summary>
        public DateTimeOffset Last = DateTimeOffset.MinValue;
        /// <summary>
        /// The pending delayed read-back, cancelled when a newer one is scheduled.
        /// </summary>
        public CancellationTokenSource? ReadBack;
    }
}
