using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace SysaLor.App;

/// <summary>Readings from every available source (HWiNFO shared memory, NVML, Windows performance data), cached so consumers of the values RPC never touch hardware.
/// A source that disappears is dropped rather than left frozen, and a source that isn't present is re-probed on a timer so it is picked up later without
/// restarting this app.</summary>
internal sealed class Sensors
{
    /// <summary>
    /// _sampleGate serialises sampling against Stop. _lock only guards the published snapshot, so
    /// RPC readers never wait on hardware reads.
    /// </summary>
    private readonly object _lock = new(), _sampleGate = new();
    private List<Reading> _list = new();
    private Dictionary<string, Reading> _byId = new();
    private bool _hwLive, _nvLive;
    private bool _stopped;

    // ------------------------------- sampling ---------------------------------

    public void Sample()
    {
        if (!Monitor.TryEnter(_sampleGate)) return; // skip a tick that overlaps one still running
        try
        {
            // Checked inside the gate, so once Stop has run no tick can repopulate the caches.
            if (_stopped) return;
            // Readings are gathered into a fresh list and swapped in under _lock, so readers never
            // see a half-filled list.
            var into = new List<Reading>(256);
            bool hw = false, nv = false;
            // Each source is independent and optional: NVML is often absent simply because there's no NVIDIA GPU,
            // and HWiNFO absent because it isn't installed, so a failure there is the common case, not something
            // to surface loudly.
            try { nv = SampleNvml(into); } catch (Exception e) { NvFail(e); }
            try { hw = SampleHwinfo(into); } catch (Exception e) { HwFail(e); }
            try { SampleWindows(into); } catch (Exception e) { WinFail(e); }
            var dict = new Dictionary<string, Reading>(into.Count);
            // TryAdd keeps the first reading for a duplicate id. Because NVML is sampled first,
            // its entries win over later ones.
            foreach (var r in into) dict.TryAdd(r.Id, r);
            // A source that failed or went away contributes nothing and its flag goes false, so
            // its old values vanish instead of freezing.
            lock (_lock) { _list = into; _byId = dict; _hwLive = hw; _nvLive = nv; }
        }
        finally { Monitor.Exit(_sampleGate); }
    }

    // ------------------------------- RPC outputs ------------------------------

    public JsonObject Catalog()
    {
        lock (_lock)
        {
            var list = new JsonArray();
            foreach (var r in _list)
                list.Add(new JsonObject { ["id"] = r.Id, ["group"] = r.Group, ["label"] = r.Label, ["unit"] = r.Unit, ["kind"] = r.Kind, ["value"] = Round(r.Value) });
            return new JsonObject
            {
                ["sources"] = new JsonObject { ["hwinfo"] = _hwLive, ["nvml"] = _nvLive },
                ["list"] = list,
            };
        }
    }

    /// <summary>
    /// Null ids are skipped, a repeated id is written once, and unknown ids are simply absent from
    /// the result.
    /// </summary>
    public JsonObject Values(IEnumerable<string> ids)
    {
        var o = new JsonObject();
        lock (_lock)
            foreach (var id in ids)
                if (id is not null && !o.ContainsKey(id) && _byId.TryGetValue(id, out var r))
                    o[id] = Round(r.Value);
        return o;
    }

    /// <summary>Best-effort mapping onto roles the island's sensor widgets ask for. Roles with no matching reading
    /// are left out rather than filled with, say, a CPU core when the role asks for the package.</summary>
    public JsonObject Suggested()
    {
        lock (_lock)
        {
            var o = new JsonObject();
            void put(string key, Reading? r)
            {
                if (r is not null)
                    o[key] = new JsonObject { ["id"] = r.Id, ["label"] = r.Label, ["unit"] = r.Unit, ["value"] = Round(r.Value) };
            }
            // An exact HWiNFO label is preferred; the vendor-label heuristic is used only when
            // none matches.
            put("cpuTemp", Hw("temp", "CPU (Tctl/Tdie)", "CPU Package", "CPU Die (average)", "Core Max") ?? CpuTempFallback());
            put("gpuTemp", Nv("temp") ?? Hw("temp", "GPU Temperature"));
            put("gpuHotspot", Hw("temp", "GPU Hot Spot Temperature", "GPU Hotspot Temperature") ?? Hw("temp").FirstOrDefault(r => IsGpu(r) && r.Label.Contains("Hot Spot", StringComparison.OrdinalIgnoreCase)));
            put("cpuPower", Hw("power", "CPU Package Power"));
            put("gpuPower", Nv("power") ?? Hw("power", "GPU Power", "Total Board Power (TBP)", "GPU Power (Total)"));
            put("cpuFan", Hw("fan").FirstOrDefault(r => r.Label.Contains("CPU", StringComparison.OrdinalIgnoreCase)));
            put("gpuFan", Nv("fan") ?? Hw("fan").FirstOrDefault(IsGpu) ?? Hw("usage").FirstOrDefault(r => IsGpu(r) && r.Label.StartsWith("GPU Fan", StringComparison.OrdinalIgnoreCase)));
            put("cpuClock", Hw("clock").FirstOrDefault(r => r.Label.Contains("Average Effective Clock", StringComparison.OrdinalIgnoreCase))
                            ?? Hw("clock").FirstOrDefault(r => r.Label.StartsWith("Core 0 Clock", StringComparison.OrdinalIgnoreCase))
                            ?? _byId.GetValueOrDefault(WinClockId));
            put("gpuClock", Nv("clock") ?? Hw("clock", "GPU Clock"));
            return o;
        }
    }

    /// <summary>
    /// Suggestions only ever use the first NVML device.
    /// </summary>
    private Reading? Nv(string what) => _byId.GetValueOrDefault($"nv:0:{what}");
    private IEnumerable<Reading> Hw(string kind) => _list.Where(r => r.Kind == kind && r.Id.StartsWith("hw:"));
    /// <summary>
    /// Labels are tried in the order given, so label priority beats list order; the match is exact
    /// and case-insensitive.
    /// </summary>
    private Reading? Hw(string kind, params string[] labels)
        => labels.Select(l => Hw(kind).FirstOrDefault(r => r.Label.Equals(l, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(r => r is not null);

    private static bool IsGpu(Reading r) => r.Group.StartsWith("GPU", StringComparison.OrdinalIgnoreCase);

    private static bool HasAny(Reading r, string s) => r.Label.Contains(s, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// JSON has no representation for NaN or infinity, so those become 0. Finite values are rounded
    /// to one decimal, e.g. 45.67 becomes 45.7.
    /// </summary>
    private static double Round(double v) => double.IsFinite(v) ? Math.Round(v, 1) : 0;

    /// <summary>CPU package temperature fallback for hwinfo sources that only expose it under vendor labels (Tctl/Tdie on AMD, "Package"/"Core" on Intel).</summary>
    private Reading? CpuTempFallback()
    {
        // Only values strictly between 0 and 150 qualify as CPU temperatures.
        var hits = Hw("temp").Where(r => !IsGpu(r) && r.Value is > 0 and < 150
                                         && (r.Group.Contains("CPU", StringComparison.OrdinalIgnoreCase)
                                             || r.Group.Contains("Ryzen", StringComparison.OrdinalIgnoreCase)
                                             || r.Group.Contains("Intel", StringComparison.OrdinalIgnoreCase)
                                             || HasAny(r, "CPU"))).ToList();
        // MaxBy returns null on an empty set, so each tier falls through to the next. The hottest
        // sensor in the first non-empty tier wins.
        return hits.Where(r => HasAny(r, "Tctl") || HasAny(r, "Tdie") || HasAny(r, "CCD")).MaxBy(r => r.Value)
               ?? hits.Where(r => HasAny(r, "Package") || HasAny(r, "Die")).MaxBy(r => r.Value)
               ?? hits.Where(r => HasAny(r, "Core")).MaxBy(r => r.Value)
               ?? hits.Where(r => HasAny(r, "CPU")).MaxBy(r => r.Value);
    }

    // ------------------------------- lifecycle --------------------------------

    public void Stop()
    {
        // Taking the gate waits for an in-flight Sample to finish before sources are torn down.
        lock (_sampleGate)
        {
            CloseHwinfo();
            if (_nvInit) { try { nvmlShutdown(); } catch { } _nvInit = false; }
            try { _perf?.Dispose(); } catch { }
            _perf = null;
            _nvDevices = [];
            _stopped = true;
            // Cleared so the RPC outputs return empty after stopping.
            lock (_lock) { _list = new(); _byId = new(); _hwLive = _nvLive = false; }
        }
    }

    // =========================== HWiNFO shared memory ==========================

    private MemoryMappedFile? _hwMap;
    private MemoryMappedViewAccessor? _hwView;
    private byte[] _hwBuf = [];
    // Per-reading identity, built on a full scan and rebuilt when the layout header changes or every 30 seconds.
    private (string? Id, int GroupIdx, string? Label, string? Unit, string Kind)[] _hwMeta = [];
    private string[] _hwGroups = [];
    private DateTime _hwRetry;
    private string _hwLastErr = "";
    // The poll timestamp in the header stops moving when HWiNFO stops updating; the layout tuple detects
    // added, removed or renamed sensors.
    private long _hwPoll = long.MinValue;
    private DateTime _hwPollChanged;
    private (uint s, uint rs, uint rn, uint er, uint re, uint t) _hwLayout;
    private DateTime _hwMetaAt;
    private const uint SigLive = 0x53697748; // "HwiS"
    private static readonly Encoding Ansi = Encoding.Latin1; // stands in for cp1252 without the codepage machinery

    /// <summary>Reads the HWiNFO shared-memory instance when present. The poll timestamp in the header is compared
    /// across ticks; once it hasn't moved for 30 seconds the instance is treated as stale and closed, so a HWiNFO that
    /// stopped updating doesn't keep its last sensor values visible forever.</summary>
    private bool SampleHwinfo(List<Reading> into)
    {
        var now = DateTime.UtcNow;
        if (_hwView is null)
        {
            if (now < _hwRetry) return false; // avoid opening the instance every tick while it's absent
            _hwRetry = now.AddSeconds(10);
            if (!OpenHwinfo()) return false;
            // Resetting the poll makes the first read count as a change, so a reopened instance
            // gets a full 30 seconds before it can be judged stale.
            _hwPoll = long.MinValue;
        }
        var v = _hwView!;
        if (v.ReadUInt32(0) != SigLive) { CloseHwinfo(); return false; }
        long poll = v.ReadInt64(12);
        if (poll != _hwPoll) { _hwPoll = poll; _hwPollChanged = now; }
        else if (now - _hwPollChanged > TimeSpan.FromSeconds(30)) { CloseHwinfo(); return false; }
        uint rsAt = v.ReadUInt32(20), rs = v.ReadUInt32(24), rn = v.ReadUInt32(28), erAt = v.ReadUInt32(32), re = v.ReadUInt32(36), t = v.ReadUInt32(40);
        // Each row must reach 264 bytes for the label slice ending there, and each element 316
        // bytes for the value at 284..292. Counts above 4096 rows or 65536 elements are rejected
        // without closing, so the next tick checks again.
        if (rs < 0x108 || re < 0x13C || rn > 4096 || t > 65536) return false;
        // The sums are computed in 64 bits because offset plus size times count can exceed uint
        // range; with t up to 65536, an element size of 70000 would already wrap a 32-bit product.
        if ((ulong)rsAt + (ulong)rs * rn > (ulong)v.Capacity || (long)erAt + (long)re * t > v.Capacity)
        {
            // Declared geometry doesn't fit the mapping; reopen on the next tick.
            CloseHwinfo(); _hwRetry = now; return false;
        }
        var layout = (rsAt, rs, rn, erAt, re, t);
        int need = (int)(re * (uint)t);
        // The buffer only grows and is reused across ticks. For example, re=460 and t=200 need
        // 92000 bytes.
        if (_hwBuf.Length < need) _hwBuf = new byte[need];
        // A rename keeps the same layout tuple, so the 30-second rescan is what picks up new
        // labels.
        if ((layout != _hwLayout) || now - _hwMetaAt > TimeSpan.FromSeconds(30))
        {
            // Label/identity layout only changes if a sensor is added, removed or renamed.
            var rbuf = new byte[(int)(rs * rn)];
            v.ReadArray<byte>(rsAt, rbuf, 0, rbuf.Length);
            var groups = new string[rn];
            var keys = new string[rn];
            for (uint i = 0; i < rn; i++)
            {
                var row = rbuf.AsSpan((int)(i * rs), (int)rs);
                uint ss = BinaryPrimitives.ReadUInt32LittleEndian(row), sid = BinaryPrimitives.ReadUInt32LittleEndian(row[4..]);
                // Identity is built from the two leading fields, not the row index, so reading ids
                // survive rows being reordered.
                keys[i] = ss + ":" + sid;
                // Group name preference: the UTF-8 name when the row reaches 392 bytes, then the
                // slice at 136, then the one at 8.
                groups[i] = Pick(row.Length >= 264 + 128 ? Utf8(row.Slice(264, 128)) : "", Str(row.Slice(136, 128)), Str(row.Slice(8, 128)));
            }
            v.ReadArray<byte>(erAt, _hwBuf, 0, need);
            var meta = new (string? id, int gi, string? label, string? unit, string kind)[t];
            for (uint i = 0; i < t; i++)
            {
                var e = _hwBuf.AsSpan((int)(i * re), (int)re);
                uint rt = BinaryPrimitives.ReadUInt32LittleEndian(e), ri = BinaryPrimitives.ReadUInt32LittleEndian(e[4..]), gi = BinaryPrimitives.ReadUInt32LittleEndian(e[8..]);
                // Unknown kinds or out-of-range rows leave a default entry whose null Id makes the
                // read loop skip it.
                if (rt is 0 || rt >= (uint)Kinds.Length || ri >= rn) { meta[i] = default; continue; }
                // The UTF-8 label and unit end at 316+128+16 = 460 bytes.
                bool major2 = e.Length >= 316 + 128 + 16; // UTF-8 label and unit sit past the legacy fields; read them only when the element size covers them
                string key = Pick(major2 ? Utf8(e.Slice(316, 128)) : "", Str(e.Slice(140, 128)), Str(e.Slice(12, 128)));
                string unit = Pick(major2 ? Utf8(e.Slice(444, 16)) : "", Str(e.Slice(268, 16)));
                // The id has the form hw:{ss}:{sid}:{gi}. GroupIdx indexes _hwGroups from the same
                // scan.
                meta[i] = ($"hw:{keys[ri]}:{gi}", (int)ri, key, unit, Kinds[rt]);
            }
            _hwGroups = groups; _hwMeta = meta; _hwLayout = layout; _hwMetaAt = now;
        }
        else
        {
            v.ReadArray<byte>(erAt, _hwBuf, 0, need);
        }
        for (int i = 0; i < _hwMeta.Length; i++)
        {
            var m = _hwMeta[i];
            if (m.Id is null) continue;
            // Values are read fresh every tick from offset 284 of each element, while identities
            // come from the last scan; this pairing holds only while the layout tuple is
            // unchanged.
            double val = BinaryPrimitives.ReadDoubleLittleEndian(_hwBuf.AsSpan(i * (int)re + 284, 8));
            into.Add(new Reading(m.Id, _hwGroups[m.GroupIdx], m.Label!, m.Unit!, m.Kind, val));
        }
        return true;
    }

    private static readonly string[] Kinds = ["", "temp", "volt", "fan", "current", "power", "clock", "usage", "other"];

    /// <summary>Tries the Global and the session-local name of the mapping.</summary>
    private bool OpenHwinfo()
    {
        // The Global name is tried first, then the session-local one.
        foreach (string name in new[] { @"Global\" + "HWiNFO_SENS_SM2", "HWiNFO_SENS_SM2" })
            try
            {
                var f = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
                try
                {
                    var view = f.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                    // 44 bytes covers every header field read, the last being at offset 40.
                    if (view.Capacity >= 44 && view.ReadUInt32(0) == SigLive)
                    {
                        _hwMap = f; _hwView = view;
                        _hwLayout = default; // force a fresh metadata scan on first read
                        Log.Write($"sensors: HWiNFO shared memory open ({name}, v{view.ReadUInt32(4)}.{view.ReadUInt32(8)})");
                        return true;
                    }
                    // The signature isn't live, so this name's handles are released and the next
                    // name is tried.
                    view.Dispose(); f.Dispose();
                }
                catch { f.Dispose(); throw; }
            }
            catch (FileNotFoundException) { }
            catch (Exception e) when (e is not FileNotFoundException) { HwFail(e); }
        return false;
    }

    private void CloseHwinfo()
    {
        // Returning early keeps repeated failures from logging "closed" every tick.
        if (_hwView is null && _hwMap is null) return;
        // Always dispose both halves even if one throws, otherwise a failure disposing the accessor would leak the mapping.
        try { _hwView?.Dispose(); } catch { }
        try { _hwMap?.Dispose(); } catch { }
        _hwView = null; _hwMap = null; _hwMeta = [];
        Log.Write("sensors: HWiNFO shared memory closed");
    }

    private void HwFail(Exception e)
    {
        CloseHwinfo();
        _hwRetry = DateTime.UtcNow.AddSeconds(10);
        // The message is logged only when it changes, so a persistent failure doesn't flood the
        // log each tick.
        if (e.Message != _hwLastErr) { _hwLastErr = e.Message; Log.Write("sensors hwinfo: " + e.Message); }
    }

    /// <summary>NUL-terminated Latin-1 label/unit; anything after the terminator is ignored.</summary>
    private static string Str(ReadOnlySpan<byte> b)
    {
        int nul = b.IndexOf((byte)0);
        return Ansi.GetString(nul < 0 ? b : b[..nul]).Trim();
    }

    /// <summary>Labels written as UTF-8, which must not pass through Latin-1 or a degree sign would come out as
    /// mojibake.</summary>
    private static string Utf8(ReadOnlySpan<byte> b)
    {
        int nul = b.IndexOf((byte)0);
        return Encoding.UTF8.GetString(nul < 0 ? b : b[..nul]).Trim();
    }

    private static string Pick(params string[] s) => s.FirstOrDefault(x => x.Length > 0) ?? "";

    // ========================== Windows Performance Data ========================

    private PerformanceCounter? _perf;
    private double _baseMhz, _winMhz;
    private long _winAt;
    private DateTime _winRetry;
    private string _winLastErr = "";
    private const string WinClockId = "win:cpu:clock";

    /// <summary>The "% Processor Performance" counter times the nominal frequency from the registry gives an effective clock.
    /// Only emitted when the nominal frequency is nonzero; otherwise no reading is produced rather than a wrong one.</summary>
    private void SampleWindows(List<Reading> into)
    {
        if (_perf is null)
        {
            if (DateTime.UtcNow < _winRetry) return;
            _winRetry = DateTime.UtcNow.AddMinutes(5);
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            // A missing key or a non-int value leaves 0, so no counter is created until the
            // 5-minute retry.
            _baseMhz = key?.GetValue("~MHz") is int v ? v : 0;
            if (_baseMhz <= 0) return;
            _perf = new PerformanceCounter("Processor Information", "% Processor Performance", "_Total", true);
            _perf.NextValue(); // first read is always 0
            _winAt = Environment.TickCount64; _winMhz = 0;
            return;
        }
        // The counter is re-read at most every 2 seconds and the result cached in between. For
        // example, 3600 MHz nominal at 125% gives 4500 MHz.
        if (Environment.TickCount64 - _winAt >= 2000) { _winAt = Environment.TickCount64; _winMhz = _baseMhz * _perf.NextValue() / 100; }
        // Nothing is emitted until the first 2-second read yields a positive clock.
        if (_winMhz > 0) into.Add(new Reading(WinClockId, "CPU", "CPU Clock", "MHz", "clock", _winMhz));
    }

    private void WinFail(Exception e)
    {
        try { _perf?.Dispose(); } catch { }
        _perf = null; _winMhz = 0; _winRetry = DateTime.UtcNow.AddMinutes(5);
        if (e.Message != _winLastErr) { _winLastErr = e.Message; Log.Write("sensors windows: " + e.Message); }
    }

    // ================================= NVML ====================================

    private nint[] _nvDevices = [];
    private string[] _nvNames = [];
    private bool _nvInit;
    private DateTime _nvRetry;
    private string _nvLastErr = "";

    private const string Nvml = "nvml.dll"; // loaded from System32 only, see the search-path attributes below

    [DllImport(Nvml), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlInit_v2();
    [DllImport(Nvml), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlShutdown();
    [DllImport(Nvml), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetCount_v2(out uint count);
    [DllImport(Nvml), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out nint device);
    [DllImport(Nvml), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetName(nint device, byte[] name, uint length);
    [DllImport(Nvml), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetTemperature(nint device, int sensor, out uint temp);
    [DllImport(Nvml), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetFanSpeed(nint device, out uint speed);
    [DllImport(Nvml), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetPowerUsage(nint device, out uint milliwatts);
    [DllImport(Nvml), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetClockInfo(nint device, int type, out uint mhz);
    [DllImport(Nvml), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetUtilizationRates(nint device, out NvUtil util);
    [DllImport(Nvml), DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int nvmlDeviceGetMemoryInfo(nint device, out NvMem mem);
    [StructLayout(LayoutKind.Sequential)] private struct NvUtil { public uint gpu; public uint memory; }
    [StructLayout(LayoutKind.Sequential)] private struct NvMem { public ulong total, free, used; }

    /// <summary>Reads NVIDIA GPU telemetry through NVML. A failed init is retried once a minute; a missing DLL or
    /// entry point stops further attempts.</summary>
    private bool SampleNvml(List<Reading> into)
    {
        if (!_nvInit)
        {
            if (DateTime.UtcNow < _nvRetry) return false;
            _nvRetry = DateTime.UtcNow.AddMinutes(1);
            // A nonzero status is an NVML error; init is retried a minute later.
            try { if (nvmlInit_v2() != 0) return false; }
            catch (DllNotFoundException) { _nvRetry = DateTime.MaxValue; return false; }
            catch (EntryPointNotFoundException) { _nvRetry = DateTime.MaxValue; return false; }
            _nvInit = true;
            // GPUs are enumerated only once per successful init, and a failed count leaves the
            // device list empty.
            if (nvmlDeviceGetCount_v2(out uint n) != 0) n = 0;
            var devs = new List<nint>(); var names = new List<string>();
            for (uint i = 0; i < n; i++)
            {
                if (nvmlDeviceGetHandleByIndex_v2(i, out var d) != 0) continue;
                // The name is read up to the first NUL in this 96-byte buffer.
                var buf = new byte[96];
                string name = nvmlDeviceGetName(d, buf, (uint)buf.Length) == 0 ? Utf8(buf) : "NVIDIA GPU";
                devs.Add(d); names.Add(name);
            }
            _nvDevices = devs.ToArray(); _nvNames = names.ToArray();
            Log.Write($"sensors: NVML ready, {_nvDevices.Length} GPU(s) {string.Join(", ", _nvNames)}");
        }
        if (_nvDevices.Length == 0) return false;
        for (int d = 0; d < _nvDevices.Length; d++)
        {
            var dev = _nvDevices[d];
            // d is the position in this device list, which skips handles that failed, so it can
            // differ from the NVML index.
            string name = _nvNames[d], pre = "nv:" + d + ":";
            void Add(string id, string label, string unit, string kind, double value) => into.Add(new Reading(pre + id, name, label, unit, kind, value));
            if (nvmlDeviceGetTemperature(dev, 0, out uint t) == 0) Add("temp", "GPU Temperature", "°C", "temp", t);
            if (nvmlDeviceGetFanSpeed(dev, out uint f) == 0) Add("fan", "GPU Fan", "%", "fan", f);
            // Milliwatts to watts, e.g. 215000 becomes 215.0.
            if (nvmlDeviceGetPowerUsage(dev, out uint mw) == 0) Add("power", "GPU Power", "W", "power", mw / 1000.0);
            if (nvmlDeviceGetClockInfo(dev, 0, out uint ck) == 0) Add("clock", "GPU Clock", "MHz", "clock", ck);
            if (nvmlDeviceGetClockInfo(dev, 2, out uint mk) == 0) Add("memclock", "GPU Memory Clock", "MHz", "clock", mk);
            if (nvmlDeviceGetUtilizationRates(dev, out var u) == 0) { Add("load", "GPU Load", "%", "usage", u.gpu); Add("memload", "GPU Memory Controller Load", "%", "usage", u.memory); }
            // Bytes to GiB, e.g. 8589934592 becomes 8.0.
            if (nvmlDeviceGetMemoryInfo(dev, out var m) == 0) { Add("memused", "GPU Memory Used", "GB", "other", m.used / 1073741824.0); Add("memtotal", "GPU Memory Total", "GB", "other", m.total / 1073741824.0); }
        }
        return true;
    }

    private void NvFail(Exception e)
    {
        if (e.Message != _nvLastErr) { _nvLastErr = e.Message; Log.Write("sensors nvml: " + e.Message); }
    }

    private sealed record Reading(string Id, string Group, string Label, string Unit, string Kind, double Value);
}
