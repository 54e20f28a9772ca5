/*
 * Keeps a JSON library of devices, learned codes and macros on disk, and a separate in-memory
 * table of live device objects and their polled state, all guarded by one lock. Watch takes out a
 * 60-second lease and starts a background loop: a full scan at most every five minutes, a poll of
 * every online unlocked device, then a push to Changed when the panel snapshot differs from the
 * last one sent. Command is the single entry for panel actions. Those actions edit the library,
 * drive plugs, send codes, run macros on background tasks and import another app's command file.
 * Learning runs on its own cancellable task, reports through Learn, and leaves the caught code in
 * _captured until a save or a new learning run clears it.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalmeDor.Broadlink;

/// <summary>
/// Broadlink devices on the local network: discovery, polling, the library of learned codes
/// and macros, and the panel's commands. Every touch of the library or the device table
/// holds _gate. Nothing awaits while holding _gate.
/// </summary>
public class BlLive
{
    /// <summary>
    /// Every message is prefixed with the device-family name by the constructor before it reaches
    /// the host's logger.
    /// </summary>
    private readonly Action<string> _log;
    private readonly object _gate = new();
    /// <summary>Ask each time: the poll stops the moment the host pauses.</summary>
    public Func<bool> Allowed = () => true;
    /// <summary>
    /// The library path: broadlink.json under the data directory. Save writes through a .tmp file
    /// beside it.
    /// </summary>
    private readonly string _file;
    private JsonObject _lib = new();//the library on disk: devices, buttons, macros

    //_devices is every Broadlink discovered or remembered. _state is what is live and lost
    //on restart, kept outside the library so that saving the library never writes it.
    private readonly Dictionary<string, Device> _devices = new();
    private readonly Dictionary<string, JsonObject> _state = new();
    private readonly HashSet<string> _running = new();//macros mid-run
    /// <summary>
    /// Polling continues only while now is before this instant; each Watch call pushes it 60
    /// seconds ahead.
    /// </summary>
    private DateTimeOffset _lease = DateTimeOffset.MinValue;
    /// <summary>
    /// Time of the last completed full scan; MinValue means no full scan has finished yet, which
    /// Snapshot reports as "scanning".
    /// </summary>
    private DateTimeOffset _scanned = DateTimeOffset.MinValue;
    /// <summary>
    /// True while a broadcast is out. Snapshot reports it, and Scan pushes at both ends so the
    /// panel sees it change.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// Load runs its body at most once; every later call returns at once.
    /// </summary>
    private bool _loaded;
    private bool _readFailed;//the file exists but couldn't be read: it is kept aside before the first save
    /// <summary>
    /// Non-null while a polling loop owns the slot; Loop clears it on exit only if the slot still
    /// holds that loop's token.
    /// </summary>
    private CancellationTokenSource? _loopCts;
    private string _sent = "";//the last thing anyone was shown: no push when nothing changed
    /// <summary>The learning dialog's state: what it is doing, for which device, and what it caught.</summary>
    private JsonObject _learn = new() { ["state"] = "idle" };
    /// <summary>
    /// Raw bytes of the last caught code, held until learn.save stores them or a new StartLearn
    /// resets them.
    /// </summary>
    private byte[]? _captured;
    /// <summary>
    /// The running learning task's token source; learn.cancel empties the slot before cancelling so
    /// the unwinding run can tell a cancel from its 75-second timeout.
    /// </summary>
    private CancellationTokenSource? _learnCts;
    /// <summary>
    /// Lets only one scan run at a time, so a panel "scan" and the loop's periodic scan wait for
    /// each other instead of broadcasting together.
    /// </summary>
    private readonly SemaphoreSlim _scanLock = new(1, 1);

    public BlLive(string dataDir, Action<string> log)
    {
        _log = m => log("Broadlink: " + m);
        _file = Path.Combine(dataDir, "broadlink.json");
    }

    public event Action<JsonObject>? Changed;
    public event Action<JsonObject>? Learn;
    /// <summary>
    /// Reads the library on first use and rebuilds the device table from remembered entries. It
    /// must run under _gate; Watch, Snapshot and Command call it before touching _lib.
    /// </summary>
    private void Load()
    {
        if (_loaded)
        {
            return;
        }
        _loaded = true;
        try
        {
            if (File.Exists(_file))
            {
                // A file whose root is not a JSON object (an array, say) yields an empty library
                // without setting _readFailed, so the next Save overwrites it.
                _lib = JsonNode.Parse(File.ReadAllText(_file)) as JsonObject ?? new JsonObject();
            }
        }
        catch (Exception e)
        {
            _log("couldn't read the library: " + e.Message);
            _lib = new JsonObject();
            _readFailed = true;
        }
        // Each of the three lists is guaranteed to be an array afterwards, so Arr's cast cannot
        // fail on a missing or mistyped key.
        foreach (var k in new[] { "devices", "buttons", "macros" })
        {
            if (_lib[k] is not JsonArray)
            {
                _lib[k] = new JsonArray();
            }
        }
        //Remembered devices wait for a scan to prove they are still there.
        foreach (var node in Arr("devices").OfType<JsonObject>())
        {
            var id = Str(node["id"]);
            var host = Str(node["host"]);
            // Only a 12-hex-digit id with a parseable host makes a table entry. Other entries stay
            // in the library and still show in Snapshot, but no device object exists for them.
            if (id.Length == 12 && IPAddress.TryParse(host, out var ip))
            {
                // Ids are the MAC bytes reversed and hex-encoded, so reversing again restores the
                // raw order Scan stored: id "665544332211" gives bytes 11 22 33 44 55 66.
                var mac = Convert.FromHexString(id).Reverse().ToArray();
                _devices[id] = new Device(new IPEndPoint(ip, 80), mac, Int(node["type"]), Str(node["name"]), false);
                _state[id] = new JsonObject { ["online"] = false };
            }
        }
    }

    /// <summary>
    /// Writes the whole library as indented JSON. Callers hold _gate. Any failure is only logged,
    /// so the in-memory library stays ahead of the disk until the next successful save.
    /// </summary>
    private void Save()
    {
        try
        {
            if (_readFailed)
            {
                // The unreadable file is kept beside the new one rather than written over.
                File.Copy(_file, _file + ".bad", true);
                _readFailed = false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, _lib.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // Writing to .tmp first and then moving over the target with overwrite replaces the
            // file in one step, so a crash mid-write leaves the old library intact.
            File.Move(tmp, _file, true);
        }
        catch (Exception e)
        {
            _log("couldn't save the library: " + e.Message);
        }
    }

    private JsonArray Arr(string k) => (JsonArray)_lib[k]!;
    /// <summary>
    /// Only a JSON string yields a value; numbers, booleans, objects and null all become "".
    /// </summary>
    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    /// <summary>
    /// Lenient integer read: a JSON int as is, a double truncated (3.7 gives 3), a numeric string
    /// parsed ("12" gives 12), anything else 0.
    /// </summary>
    private static int Int(JsonNode? n)
    {
        if (n is not JsonValue v)
        {
            return 0;
        }
        return v.TryGetValue<int>(out var i) ? i : v.TryGetValue<double>(out var d) ? (int)d : int.TryParse(v.ToString(), out var j) ? j : 0;
    }
    private static string Clip(string s, int n) => s.Length <= n ? s : s[..n];
    /// <summary>
    /// Five random bytes become ten lowercase hex digits, so ids look like "b" or "m" followed by
    /// ten characters.
    /// </summary>
    private static string NewId(string prefix) =>
        prefix + Convert.ToHexString(Guid.NewGuid().ToByteArray()[..5]).ToLowerInvariant();
    /// <summary>
    /// Linear search; the first entry whose "id" string matches wins. Callers that later edit the
    /// result take _gate themselves.
    /// </summary>
    private JsonObject? Find(string list, string id) => Arr(list).OfType<JsonObject>().FirstOrDefault(x => Str(x["id"]) == id);
    private JsonObject? DevEntry(string id) => Find("devices", id);

    // ───────── polling ─────────

    public JsonObject Watch()
    {
        lock (_gate)
        {
            Load();
            _lease = DateTimeOffset.UtcNow.AddSeconds(60);
            // No loop starts while paused, and an existing loop is left running rather than
            // replaced.
            if (_loopCts == null && Allowed())
            {
                _loopCts = new CancellationTokenSource();
                var ct = _loopCts.Token;
                Task.Run(() => Loop(ct));
            }
            return Snapshot();
        }
    }

    /// <summary>
    /// Cancels polling and any learning run, then disposes every device object. The device table
    /// itself is left populated.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            _loopCts?.Cancel();
            _loopCts = null;
            _learnCts?.Cancel();
            foreach (var d in _devices.Values)
            {
                d.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs until cancelled, the lease lapses or Allowed turns false; each round waits 12 seconds,
    /// so one Watch lease covers about five rounds.
    /// </summary>
    private async Task Loop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && DateTimeOffset.UtcNow < _lease && Allowed())
            {
                // The first round always scans, since _scanned starts at MinValue.
                if (DateTimeOffset.UtcNow - _scanned > TimeSpan.FromMinutes(5))
                {
                    await Scan(null, ct);
                }
                await Poll(ct);
                Push();
                // Cancelling during this wait throws OperationCanceledException, which ends the
                // loop quietly.
                await Task.Delay(12000, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            _log("loop: " + e.Message);
        }
        lock (_gate)
        {
            if (_loopCts?.Token == ct)
            {
                _loopCts = null;
            }
        }
    }

    /// <summary>One broadcast, everything it answers. A targeted scan (the exact host typed in
    /// the add dialog) does not touch the time of the last full scan.</summary>
    private async Task Scan(IPAddress? only, CancellationToken ct)
    {
        await _scanLock.WaitAsync(ct);
        try
        {
            _scanning = true;
            Push();

            var found = await Discovery.Scan(only == null ? 2500 : 1500, only, ct);
            lock (_gate)
            {
                foreach (var f in found)
                {
                    // The id is the reversed MAC in lowercase hex, the same form Load reverses
                    // back.
                    var id = Convert.ToHexString(f.MacRaw.Reverse().ToArray()).ToLowerInvariant();
                    //The device keeps its table entry across address changes: the same object
                    //serves whichever way the address went.
                    if (!_devices.TryGetValue(id, out var dev) || dev.Type != f.Type)
                    {
                        dev?.Dispose();
                        dev = new Device(f.Host, f.MacRaw, f.Type, f.Name, f.Locked);
                        _devices[id] = dev;
                        _log($"found {dev.Model.Model} \"{f.Name}\" at {f.Host.Address}");
                    }
                    else
                    {
                        dev.Moved(f.Host);
                        dev.Locked = f.Locked;
                    }
                    // Only online, locked and seen are written, so polled fields already in the
                    // state survive until the next PollOne replaces the whole entry.
                    var state = _state.TryGetValue(id, out var st) ? st : _state[id] = new JsonObject();
                    state["online"] = true;
                    state["locked"] = f.Locked;
                    state["seen"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    //Remember it, so it is back after a restart before it has answered anything.
                    var node = DevEntry(id);
                    if (node == null)
                    {
                        node = new JsonObject { ["id"] = id };
                        Arr("devices").Add(node);
                    }
                    node["host"] = f.Host.Address.ToString();
                    node["type"] = f.Type;
                    node["name"] = f.Name;
                }
                //Just this host: silence from anywhere else says nothing about it.
                if (only == null)
                {
                    foreach (var (id, state) in _state)
                    {
                        // Ids are compared case-insensitively because ToHexString gives upper case
                        // while _state keys are lower case.
                        if (!found.Any(f => Convert.ToHexString(f.MacRaw.Reverse().ToArray()).Equals(id, StringComparison.OrdinalIgnoreCase)))
                        {
                            state["online"] = false;
                        }
                    }
                }
                // Saved while still holding _gate; this is file I/O, not an await, so the lock
                // rule holds.
                Save();
            }
            // Set outside _gate and only for full scans, so a typed-host add never delays the next
            // periodic broadcast.
            if (only == null)
            {
                _scanned = DateTimeOffset.UtcNow;
            }
        }
        finally
        {
            _scanning = false;
            _scanLock.Release();
            Push();
        }
    }

    /// <summary>Reads every online, unlocked device at once.</summary>
    private async Task Poll(CancellationToken ct)
    {
        //One pull per device, racing the others.
        List<(string Key, Device Value)> todo;
        lock (_gate)
        {
            todo = _devices.Where(kv => _state.TryGetValue(kv.Key, out var st)
                && st["online"]?.GetValue<bool>() == true && !kv.Value.Locked)
                .Select(kv => (kv.Key, kv.Value)).ToList();
        }
        await Task.WhenAll(todo.Select(x => PollOne(x.Key, x.Value, ct)));
    }

    /// <summary>
    /// Builds a fresh state object and swaps it in whole, so a field not produced this round
    /// disappears from the panel. Plugs give power, an optional night light and watts where the
    /// model reports energy; sensor units give their readings; remotes give temperature and
    /// humidity once proven to have a sensor.
    /// </summary>
    private async Task PollOne(string id, Device d, CancellationToken ct)
    {
        var st = new JsonObject();
        try
        {
            if (d.Model.Plug)
            {
                var (power, night) = await d.GetPower(ct);
                // One boolean per socket, in socket order; PowerOf reads it 1-based.
                st["power"] = new JsonArray(power.Select(b => (JsonNode)b).ToArray());
                if (night != null)
                {
                    st["night"] = night;
                }
                if (d.Model.Energy && await d.GetEnergy(ct) is { } w)
                {
                    // Watts rounded to one decimal, e.g. 12.345 becomes 12.3.
                    st["watts"] = Math.Round(w, 1);
                }
            }
            else if (d.Model.Family == Family.A1)
            {
                foreach (var (k, v) in await d.A1Sensors(ct))
                {
                    st[k] = v?.DeepClone();
                }
            }
            else if (d.Model.Remote)
            {
                //Once a remote has shown it has no sensor, it isn't asked again.
                var skip = false;
                lock (_gate)
                {
                    skip = _state.TryGetValue(id, out var s) && s["nosensor"] != null;
                }
                if (!skip)
                {
                    try
                    {
                        var r = await d.RemoteSensors(ct);
                        // A reading counts only if it is not all zeros and the temperature lies
                        // strictly between -40 and 80. For example (22.46, 40.0) stores temp 22.5
                        // and hum 40; (0, 0) or (95, 30) marks nosensor instead.
                        if (r is { } rr && (rr.Item1 != 0 || rr.Item2.GetValueOrDefault() != 0) && rr.Item1 is > -40 and < 80)
                        {
                            st["temp"] = Math.Round(rr.Item1, 1);
                            if (rr.Item2 is { } h and > 0)
                            {
                                st["hum"] = Math.Round(h, 1);
                            }
                        }
                        else
                        {
                            st["nosensor"] = true;
                        }
                    }
                    catch (BroadlinkException b) when (b.Code != 0)
                    {
                        st["nosensor"] = true;
                    }
                }
                else
                {
                    // Re-set every round because st starts empty; without it the flag would be
                    // lost on the first replace and the remote asked again.
                    st["nosensor"] = true;
                }
                // Remotes still get authenticated even when sensors are skipped, so sending codes
                // later finds an authed device.
                if (!d.Authed)
                {
                    await d.Auth(ct);
                }
            }
            else if (!d.Authed)
            {
                await d.Auth(ct);
            }
            st["online"] = true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            // Online stays true only for a device error with a non-zero code; a timeout, a socket
            // failure or code 0 marks it offline until the next scan answers.
            st["online"] = e is BroadlinkException { Code: not 0 };//a refused pull is not a device gone
            st["error"] = e.Message;
        }
        // Writing back takes _gate again because other device tasks and Scan touch _state
        // meanwhile.
        lock (_gate)
        {
            //Carry over what the scan decided: locked and last seen.
            if (_state.TryGetValue(id, out var cur) && cur["locked"] is { } locked)
            {
                st["locked"] = locked.DeepClone();
            }
            if (_state.TryGetValue(id, out cur) && cur["seen"] is { } seen)
            {
                st["seen"] = seen.DeepClone();
            }
            _state[id] = st;
        }
    }

    // ───────── what's shown ─────────

    /// <summary>What the panel is shown: every remembered device with its live state, the
    /// buttons without their codes, the macros and the groups.</summary>
    public JsonObject Snapshot()
    {
        lock (_gate)
        {
            Load();
            var devices = new JsonArray();
            //Remembered devices too, so a restart shows the list before the first scan.
            foreach (var node in Arr("devices").OfType<JsonObject>())
            {
                var id = Str(node["id"]);
                _devices.TryGetValue(id, out var live);
                // The model comes from the stored type number, so a remembered device still shows
                // its model before any scan.
                var model = Models.Of(Int(node["type"]));
                var row = new JsonObject
                {
                    ["id"] = id,
                    ["name"] = Str(node["alias"]) is { Length: > 0 } a ? a : Str(node["name"]) is { Length: > 0 } n ? n : model.Model,
                    ["devname"] = Str(node["name"]),
                    ["model"] = model.Model,
                    ["maker"] = model.Maker,
                    ["kind"] = model.Kind,
                    ["host"] = Str(node["host"]),
                    ["ir"] = model.Remote,
                    ["rf"] = model.Rf(Int(node["type"])),
                    ["sockets"] = model.Sockets,
                    ["energy"] = model.Energy,
                    ["night"] = model.NightLight,
                    ["supported"] = model.Family is not (Family.Unknown or Family.Other)
                };
                if (_state.TryGetValue(id, out var s))
                {
                    foreach (var (k, v) in s)
                    {
                        if (k is not ("nosensor" or "seen"))//nosensor is the bridge's own note
                        {
                            // Live state is copied under an "s_" prefix, so "power" becomes
                            // "s_power" and cannot clash with the row's own keys.
                            row["s_" + k] = v?.DeepClone();
                        }
                    }
                }
                // Online is lifted back out of the prefixed keys and defaults to false when no
                // state exists yet.
                row["online"] = row["s_online"]?.DeepClone() ?? false;
                row.Remove("s_online");
                row["sensor"] = row["s_temp"] != null;
                devices.Add(row);
            }
            var buttons = new JsonArray();
            foreach (var b in Arr("buttons").OfType<JsonObject>())
            {
                var view = (JsonObject)b.DeepClone();
                view.Remove("code");
                // Codes are hex, two characters per byte, so "len" is the byte count: a
                // 16-character code shows 8.
                view["len"] = Str(b["code"]).Length / 2;
                buttons.Add(view);
            }
            // Groups come from buttons and macros together, empty names dropped, duplicates
            // removed and sorted.
            var groups = Arr("buttons").Concat(Arr("macros")).OfType<JsonObject>()
                .Select(x => Str(x["group"])).Where(g => g.Length > 0).Distinct()
                .OrderBy(g => g).Select(g => (JsonNode)g).ToArray();
            return new JsonObject
            {
                ["status"] = !Allowed() ? "off"
                    : _scanning && _scanned == DateTimeOffset.MinValue ? "scanning"
                    : _devices.Count == 0 ? (_scanned == DateTimeOffset.MinValue ? "scanning" : "none")
                    : "on",
                ["scanning"] = _scanning,
                ["scanned"] = _scanned == DateTimeOffset.MinValue ? 0L : _scanned.ToUnixTimeSeconds(),
                ["devices"] = devices,
                ["buttons"] = buttons,
                ["macros"] = Arr("macros").DeepClone(),
                ["groups"] = new JsonArray(groups),
                ["running"] = new JsonArray(_running.Select(x => (JsonNode)x).ToArray()),
                ["imported"] = Int(_lib["imported"]) > 0,
                ["canImport"] = File.Exists(ConnectFile)
            };
        }
    }

    /// <summary>Push only when the snapshot changed: the poll tick must not become a resend.</summary>
    private void Push()
    {
        // The snapshot is built first, which takes and releases _gate, and the comparison takes it
        // again. The handler then runs with no lock held, so subscriber code never runs under
        // _gate.
        var snap = Snapshot();
        var json = snap.ToJsonString();
        lock (_gate)
        {
            if (json == _sent)
            {
                return;
            }
            _sent = json;
        }
        Changed?.Invoke(snap);
    }

    /// <summary>
    /// Updates the learning state under _gate and raises Learn with a copy outside the lock. Device
    /// and rf in _learn are kept from StartLearn.
    /// </summary>
    private void SetLearn(string state, string message = "", int len = 0)
    {
        JsonObject snap;
        lock (_gate)
        {
            _learn["state"] = state;
            _learn["message"] = message;
            _learn["len"] = len;
            snap = (JsonObject)_learn.DeepClone();
        }
        Learn?.Invoke(snap);
    }

    private JsonObject Snap() => new() { ["broadlink"] = Snapshot() };

    /// <summary>Macros and buttons: name, icon, colour, group, each clipped to its length.</summary>
    private static void Meta(JsonObject x, JsonNode? msg, bool fresh)
    {
        foreach (var (k, max) in new[] { ("name", 40), ("icon", 40), ("color", 20), ("group", 30) })
        {
            if (msg?[k] is { } n)
            {
                x[k] = Clip(Str(n).Trim(), max);
            }
            else if (fresh && x[k] == null)
            {
                x[k] = "";
            }
        }
        if (Str(x["name"]).Length == 0)
        {
            x["name"] = "Button";
        }
    }

    /// <summary>
    /// Resolves a device for a command. Unknown and locked devices come back null with the message
    /// to show. Every other known device, offline ones included, comes back with an empty message.
    /// </summary>
    private (Device? dev, string message) Live(string id)
    {
        lock (_gate)
        {
            if (!_devices.TryGetValue(id, out var d))
            {
                return (null, "That Broadlink device isn't known. Look for devices first.");
            }
            if (d.Locked)
            {
                return (null, DevName(id) + " is locked in the Broadlink app: unlock it there (device settings → Lock device off).");
            }
            //Offline is not refused here.
            if (_state.TryGetValue(id, out var state) && state["online"] is JsonValue v && v.TryGetValue<bool>(out var up) && !up)
            {
                return (d, "");
            }
            return (d, "");
        }
    }

    /// <summary>
    /// Same preference as Snapshot's row name: alias, reported name, model. "The device" is used
    /// when the id is not in the library.
    /// </summary>
    private string DevName(string id)
    {
        var node = DevEntry(id);
        return node != null ? (Str(node["alias"]) is { Length: > 0 } a ? a : Str(node["name"]) is { Length: > 0 } n ? n : Models.Of(Int(node["type"])).Model) : "The device";
    }

    /// <summary>
    /// Reads the last polled state, not the device. Socket numbers are 1-based: socket 2 needs at
    /// least two entries and reads index 1. Any missing data counts as off.
    /// </summary>
    private bool PowerOf(string id, int socket)
    {
        lock (_gate)
        {
            return _state.TryGetValue(id, out var s) && s["power"] is JsonArray a && a.Count >= socket
                && a[socket - 1] is JsonValue v && v.GetValue<bool>();
        }
    }

    // ───────── commands ─────────

    public async Task<(bool ok, string message, JsonObject? data)> Command(string op, JsonNode? msg)
    {
        Load();
        if (!Allowed())
        {
            return (false, "Broadlink is paused.", null);
        }
        try
        {
            switch (op)
            {
            case "scan":
                // The full scan comes first so newly found devices are online before the poll
                // picks its list.
                await Scan(null, CancellationToken.None);
                await Poll(CancellationToken.None);
                Push();
                return (true, "", Snap());

            case "add"://a device the broadcast didn't reach: type the address
                // Only IPv4 is accepted; an IPv6 address or a hostname gets the hint message.
                if (!IPAddress.TryParse(Str(msg?["host"]).Trim(), out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return (false, "Type the device's IPv4 address, like 192.168.1.40.", null);
                }
                await Scan(ip, CancellationToken.None);
                // Success means some device in the table, old or new, now has this address.
                if (!_devices.Values.Any(d => d.Host.Address.Equals(ip)))
                {
                    return (false, "No Broadlink device answered at " + ip + ".", null);
                }
                await Poll(CancellationToken.None);
                Push();
                return (true, "", Snap());

            case "device"://rename, or forget: a forgotten device comes back with the next scan
                var id = Str(msg?["id"]);
                var node = DevEntry(id);
                if (node == null)
                {
                    return (false, "That device isn't known.", null);
                }
                lock (_gate)
                {
                    // Forget wins over rename when both are sent; the device returns at the next
                    // scan that hears it.
                    if (msg?["forget"] is JsonValue fv && fv.TryGetValue<bool>(out var forget) && forget)
                    {
                        Arr("devices").Remove(node);
                        if (_devices.Remove(id, out var gone))
                        {
                            gone.Dispose();
                        }
                        _state.Remove(id);
                    }
                    else if (msg?["name"] is { } name)
                    {
                        // The alias is kept apart from the reported name, which each scan
                        // overwrites.
                        node["alias"] = Clip(Str(name).Trim(), 40);
                    }
                    Save();
                }
                Push();
                return (true, "", Snap());

            case "send":
                return await SendItem(Str(msg?["id"]));

            case "power":
            {
                var (d, devMsg) = Live(Str(msg?["device"]));
                if (d == null)
                {
                    return (false, devMsg, null);
                }
                if (!d.Model.Plug)
                {
                    return (false, d.Name + " isn't a plug.", null);
                }
                var socketArg = Int(msg?["socket"]);
                // Socket defaults to 1 and is clamped to the model's count: 5 on a three-socket
                // plug becomes 3, and a model reporting 0 sockets still allows socket 1.
                var socket = Math.Clamp(socketArg > 0 ? socketArg : 1, 1, Math.Max(1, d.Model.Sockets));
                // Without an explicit "on", the command toggles from the last polled state.
                var on = msg?["on"] is JsonValue jv && jv.TryGetValue<bool>(out var b) ? b : !PowerOf(d.Id, socket);
                await d.SetPower(on, socket);
                // The plug is polled right away so the reply and the panel show the real new
                // state, not the requested one.
                await PollOne(d.Id, d, CancellationToken.None);
                Push();
                return (true, "", new JsonObject { ["on"] = PowerOf(d.Id, socket) });
            }

            case "learn":
            {
                var devId = Str(msg?["device"]);
                var rf = msg?["rf"] is JsonValue jv && jv.TryGetValue<bool>(out var b) && b;
                return await StartLearn(devId, rf);
            }

            case "learn.cancel":
                // Only cancels. The learning run reports its own state when it unwinds: idle, since
                // the slot no longer holds its token (a run still in the slot timed out).
                var cancel = _learnCts;
                _learnCts = null;
                cancel?.Cancel();
                return (true, "", null);

            case "learn.test":
            {
                var code = _captured;
                // Tests through the device the learning run used, read from _learn rather than
                // from the message.
                var (d, m) = Live(Str(_learn["device"]));
                if (code == null)
                {
                    return (false, "Nothing learned yet.", null);
                }
                if (d == null)
                {
                    return (false, m, null);
                }
                await d.SendCode(code);
                return (true, "", null);
            }

            case "learn.save":
            {
                if (_captured == null)
                {
                    return (false, "Nothing learned yet.", null);
                }
                // A known id overwrites that button's code and device; an unknown or empty id
                // makes a new button.
                var was = Str(msg?["id"]);
                JsonObject b;
                lock (_gate)
                {
                    var existing = was.Length > 0 ? Find("buttons", was) : null;
                    if (existing == null)
                    {
                        existing = new JsonObject { ["id"] = NewId("b") };
                    }
                    b = existing;
                    if (!Arr("buttons").Contains(b))
                    {
                        Arr("buttons").Add(b);
                    }
                    b["code"] = Convert.ToHexString(_captured).ToLowerInvariant();
                    b["device"] = Str(_learn["device"]);
                    b["rf"] = _learn["rf"]?.DeepClone() ?? (JsonNode)false;
                    Meta(b, msg, true);
                    // Clearing the capture means a second save without a new learn returns
                    // "Nothing learned yet."
                    _captured = null;
                    Save();
                }
                SetLearn("idle");
                Push();
                return (true, "", new JsonObject { ["id"] = b["id"]!.DeepClone(), ["broadlink"] = Snapshot() });
            }

            case "button":
            {
                var b = Find("buttons", Str(msg?["id"]));
                if (b == null)
                {
                    return (false, "That button isn't in the library.", null);
                }
                lock (_gate)
                {
                    Meta(b, msg, false);
                    // The button moves to another device only when that device is in the library;
                    // other ids are ignored.
                    if (msg?["device"] is { } dv && DevEntry(Str(dv)) != null)
                    {
                        b["device"] = Str(dv);
                    }
                    Save();
                }
                Push();
                return (true, "", Snap());
            }

            case "macro.delete":
            case "button.delete":
            {
                // Both delete ops share this path, choosing the list by the op's prefix.
                var list = op.StartsWith("button") ? "buttons" : "macros";
                var b = Find(list, Str(msg?["id"]));
                if (b == null)
                {
                    return (false, "Already gone.", null);
                }
                lock (_gate)
                {
                    Arr(list).Remove(b);
                    Save();
                }
                Push();
                return (true, "", Snap());
            }

            case "button.move":
            {
                var b = Find("buttons", Str(msg?["id"]));
                if (b == null)
                {
                    return (false, "That button isn't in the library.", null);
                }
                lock (_gate)
                {
                    var l = Arr("buttons");
                    // The target is clamped to the list: with five buttons, "to" 9 becomes 4, and
                    // a missing "to" reads 0 and moves the button to the top.
                    var to = Math.Clamp(Int(msg?["to"]), 0, l.Count - 1);
                    l.Remove(b);
                    l.Insert(to, b);
                    Save();
                }
                Push();
                return (true, "", Snap());
            }

            case "macro":
            {
                var was = Str(msg?["id"]);
                var steps = new JsonArray();
                if (msg?["steps"] is JsonArray l0)
                {
                    // At most 20 step objects are read before empty "run" values are dropped, so
                    // fewer may remain. Each wait is clamped to 0–60000 ms.
                    foreach (var s in l0.OfType<JsonObject>().Take(20))
                    {
                        var run = Clip(Str(s["run"]), 80);
                        if (run.Length > 0)
                        {
                            steps.Add(new JsonObject { ["run"] = run, ["wait"] = Math.Clamp(Int(s["wait"]), 0, 60000) });
                        }
                    }
                }
                if (steps.Count == 0)
                {
                    return (false, "Add a step first.", null);
                }
                JsonObject m;
                lock (_gate)
                {
                    var existing = was.Length > 0 ? Find("macros", was) : null;
                    if (existing == null)
                    {
                        existing = new JsonObject { ["id"] = NewId("m") };
                    }
                    m = existing;
                    if (!Arr("macros").Contains(m))
                    {
                        Arr("macros").Add(m);
                    }
                    Meta(m, msg, true);
                    // Steps are replaced as a whole; the steps array is built fresh above, so it
                    // has no parent.
                    m["steps"] = steps;
                    Save();
                }
                Push();
                return (true, "", new JsonObject { ["id"] = m["id"]!.DeepClone(), ["broadlink"] = Snapshot() });
            }

            case "import":
                return Import();

            default:
                return (false, "Unknown Broadlink command.", null);
            }
        }
        catch (BroadlinkException e)
        {
            return (false, "The Broadlink device " + e.Message + ".", null);
        }
        catch (Exception e)
        {
            _log(op + ": " + e.Message);
            return (false, "Broadlink: " + e.Message, null);
        }
    }

    /// <summary>
    /// A button sends its code once. A macro starts on a background task and the call returns at
    /// once. An id matching neither gets the "not in the library" reply.
    /// </summary>
    private async Task<(bool ok, string message, JsonObject? data)> SendItem(string id)
    {
        var b = Find("buttons", id);
        if (b != null)
        {
            var (d, msg) = Live(Str(b["device"]));
            if (d == null)
            {
                return (false, msg, null);
            }
            var hex = Str(b["code"]);
            // Fewer than eight hex characters, four bytes, is treated as no code.
            if (hex.Length < 8)
            {
                return (false, Str(b["name"]) + " has no code: learn it again.", null);
            }
            await d.SendCode(Convert.FromHexString(hex));
            return (true, "", null);
        }
        var m = Find("macros", id);
        if (m != null)
        {
            lock (_gate)
            {
                // Adding to the running set is the guard: a macro already mid-run returns success
                // without starting again.
                if (!_running.Add(id))
                {
                    return (true, "", null);//already running: a second tap is not a second run
                }
            }
            Push();//the button lights up for the whole run
            // Steps are copied out before the run starts, so editing the macro meanwhile does not
            // change this run.
            var steps = (m["steps"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(s => (run: Str(s["run"]), wait: Int(s["wait"]))).ToList();
            _ = Task.Run(async () =>
            {
                try
                {
                    foreach (var (run, wait) in steps)
                    {
                        try
                        {
                            // A failing step is logged and the run goes on to the next one; its
                            // wait still applies.
                            await Step(run);
                        }
                        catch (Exception e)
                        {
                            _log($"macro {Str(m["name"])}: {run}: {e.Message}");
                        }
                        if (wait > 0)
                        {
                            await Task.Delay(wait);
                        }
                    }
                }
                finally
                {
                    // Removal in finally means the panel's running mark clears even if the task
                    // ends early.
                    lock (_gate)
                    {
                        _running.Remove(id);
                    }
                    Push();
                }
            });
            return (true, "", null);
        }
        return (false, "That button isn't in the library any more.", null);
    }

    /// <summary>plug:DEVICE:SOCKET:on|off|toggle | a button's id (anything the panel's
    /// dropdown offered).</summary>
    private async Task Step(string run)
    {
        if (run.StartsWith("plug:"))
        {
            var p = run.Split(':');
            if (p.Length < 3)
            {
                return;
            }
            // The socket is read only with four parts. "plug:x:2:on" targets socket 2 and turns it
            // on; "plug:x:off" uses socket 1; "plug:x:toggle" uses socket 1 and toggles.
            var socket = p.Length >= 4 && int.TryParse(p[2], out var s) ? s : 1;
            var cmd = new JsonObject { ["device"] = p[1], ["socket"] = socket };
            if (p[^1] is "on" or "off")
            {
                cmd["on"] = p[^1] == "on";
            }
            // The returned result is not looked at, so a refused power command does not stop the
            // macro.
            await Command("power", cmd);
            return;
        }
        var b = Find("buttons", run);
        if (b != null)
        {
            var (d, _) = Live(Str(b["device"]));
            if (d != null && Str(b["code"]).Length >= 8)
            {
                await d.SendCode(Convert.FromHexString(Str(b["code"])));
            }
        }
    }

    // ───────── learning ─────────

    /// <summary>Enter IR learning at once; for RF the sweep is the wait (up to 30s of the 75),
    /// then the press gets the rest.</summary>
    private async Task<(bool ok, string message, JsonObject? data)> StartLearn(string devId, bool rf)
    {
        var (d, message) = Live(devId);
        if (d == null)
        {
            return (false, message, null);
        }
        if (!d.Model.Remote)
        {
            return (false, DevName(devId) + " can't learn codes: pick a Broadlink remote (RM).", null);
        }
        if (rf && !d.Model.Rf(d.Type))
        {
            return (false, DevName(devId) + " learns IR only (RF needs an RM pro or RM4 pro).", null);
        }
        // Cancelling the earlier run before replacing the slot makes that run see itself as no
        // longer current, so it reports idle.
        _learnCts?.Cancel();
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(75));
        _learnCts = cts;
        _captured = null;
        lock (_gate)
        {
            // A new learn state is set under _gate so device and rf are recorded before the first
            // Learn event.
            _learn = new JsonObject { ["state"] = "starting", ["device"] = devId, ["rf"] = rf, ["message"] = "", ["len"] = 0 };
        }
        SetLearn("starting");
        _ = Task.Run(async () =>
        {
            var ct = cts.Token;
            try
            {
                if (!rf)
                {
                    await d.EnterLearning(ct);
                    SetLearn("waiting");
                    // Checks once a second for up to 30 seconds, inside the 75-second limit.
                    var code = await PollCode(d, 30, ct);
                    if (code != null)
                    {
                        Captured(code);
                    }
                    else
                    {
                        SetLearn("timeout", "Nothing came in. Point the remote at the Broadlink and press the button again.");
                    }
                    return;
                }
                //RF: sweep the carrier first
                await d.SweepFrequency(ct);
                SetLearn("sweep");
                var found = false;
                // Checks the carrier once a second, at most 30 times, before giving up.
                for (var i = 0; i < 30 && !found; i++)
                {
                    await Task.Delay(1000, ct);
                    found = await d.CheckFrequency(ct);
                }
                if (!found)
                {
                    try
                    {
                        // Failures here are ignored; the timeout message below must still reach
                        // the panel.
                        await d.CancelLearning();
                    }
                    catch
                    {
                    }
                    SetLearn("timeout", "No RF signal found. Hold the remote's button close to the Broadlink until it's found.");
                    return;
                }
                await d.FindRfPacket(ct);
                SetLearn("rfpress");
                var packet = await PollCode(d, 30, ct);
                if (packet != null)
                {
                    Captured(packet);
                }
                else
                {
                    SetLearn("timeout", "Nothing came in. Press the remote's button once, briefly.");
                }
            }
            catch (OperationCanceledException)
            {
                try
                {
                    await d.CancelLearning();
                }
                catch
                {
                }
                // Timeout only when this run's own token fired while it still owns the slot,
                // meaning the 75 seconds ran out. A learn.cancel or a newer learn has already
                // emptied or replaced the slot, so this shows idle.
                SetLearn(cts.IsCancellationRequested && _learnCts == cts ? "timeout" : "idle",
                    cts.IsCancellationRequested && _learnCts == cts ? "Learning took too long." : "");
            }
            catch (Exception e)
            {
                SetLearn("error", e is BroadlinkException b ? "The Broadlink device " + b.Message + "." : e.Message);
            }
        });
        return (true, "", null);
    }

    /// <summary>
    /// Waits a second before each check, so 30 gives up to 30 checks over about 30 seconds. Returns
    /// the first code the device reports, or null.
    /// </summary>
    private async Task<byte[]?> PollCode(Device d, int seconds, CancellationToken ct)
    {
        for (var i = 0; i < seconds; i++)
        {
            await Task.Delay(1000, ct);
            if (await d.CheckData(ct) is { } code)
            {
                return code;
            }
        }
        return null;
    }

    private void Captured(byte[] code)
    {
        _captured = code;
        SetLearn("captured", "", code.Length);
    }

    // ───────── import from Broadlink Connect ─────────

    private static string ConnectFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Elgato", "StreamDeck", "Plugins", "com.sybedor.broadlink-connect.sdPlugin", "bin", "commands.json");

    /// <summary>Brings Broadlink Connect's devices and codes in, skipping codes already in the
    /// library, then scans for the devices.</summary>
    private (bool ok, string message, JsonObject? data) Import()
    {
        JsonObject? doc;
        try
        {
            doc = JsonNode.Parse(File.ReadAllText(ConnectFile)) as JsonObject;
        }
        catch
        {
            return (false, "Broadlink Connect's codes weren't found on this PC.", null);
        }
        var added = 0;
        lock (_gate)
        {
            foreach (var d in (doc?["devices"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var mac = Str(d["mac"]).ToLowerInvariant();
                // A device is added only with a 12-character MAC not already in the library and a
                // parseable host; its MAC string is used directly as the id.
                if (mac.Length == 12 && DevEntry(mac) == null && IPAddress.TryParse(Str(d["host"]), out var ip))
                {
                    Arr("devices").Add(new JsonObject
                    {
                        ["id"] = mac,
                        ["host"] = ip.ToString(),
                        ["type"] = 0x2737,//corrected by the first scan
                        ["name"] = Str(d["name"])
                    });
                }
            }
            foreach (var c in (doc?["commands"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var code = Str(c["data"]).ToLowerInvariant();
                // A code must be at least eight hex digits of even length and not already stored.
                // Codes added earlier in this same import count as stored, so duplicates in the
                // file are added once.
                if (code.Length >= 8 && code.Length % 2 == 0 && code.All(Uri.IsHexDigit)
                    && !Arr("buttons").OfType<JsonObject>().Any(b => Str(b["code"]) == code))
                {
                    Arr("buttons").Add(new JsonObject
                    {
                        ["id"] = NewId("b"),
                        ["name"] = Clip(Str(c["name"]), 40) is { Length: > 0 } n ? n : "Button",
                        ["icon"] = "",
                        ["color"] = "",
                        ["group"] = "",
                        ["device"] = Str(c["deviceId"]).ToLowerInvariant(),
                        ["rf"] = code.StartsWith("b2") || code.StartsWith("d7"),
                        ["code"] = code
                    });
                    added++;
                }
            }
            // Set even when nothing new was added, so Snapshot reports the import as done.
            _lib["imported"] = 1;
            Save();
        }
        //Puts library devices into the table where they aren't yet; the scan finds them as they answer.
        lock (_gate)
        {
            foreach (var node in Arr("devices").OfType<JsonObject>())
            {
                var id = Str(node["id"]);
                // Only devices not yet in the table get an object, each marked offline until the
                // scan hears it.
                if (!_devices.ContainsKey(id) && IPAddress.TryParse(Str(node["host"]), out var ip))
                {
                    _devices[id] = new Device(new IPEndPoint(ip, 80), Convert.FromHexString(id).Reverse().ToArray(), Int(node["type"]), Str(node["name"]), false);
                    _state[id] = new JsonObject { ["online"] = false };
                }
            }
        }
        Push();
        // The scan is not awaited; the reply goes out with the snapshot taken now, and later
        // changes arrive through Changed.
        _ = Task.Run(() => Scan(null, CancellationToken.None));
        return (true, added switch { 0 => "Everything from Broadlink Connect is already here.", 1 => "1 button imported.", _ => added + " buttons imported." }, Snap());
    }
}
