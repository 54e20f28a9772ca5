using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SysaLor.App;

/// <summary>
/// This game's real frame timings, from ETW, with no window hook. Our own real-time
/// trace session receives DXGI and D3D9 present events from the process being
/// watched, and optionally DxgKrnl GPU events. The presents are grouped by the
/// swap chain they come from; the chain with the most presents is the one measured.
/// </summary>
internal sealed class FrameTrace : IDisposable
{
    public const string SessionName = "SysaLor-GameMode";

    static readonly Guid Dxgi = Guid.Parse("ca11c036-0102-4a2d-a6ad-f03cfed5d3c9");
    static readonly Guid D3d9 = Guid.Parse("783aca0a-790e-4d7f-8451-aa850511c6b9");
    static readonly Guid DxgKrnl = Guid.Parse("802ec45a-1e99-4b83-9920-87c98277ba9d");
    static readonly (long, long) KDxgi = Halves(Dxgi), KD3d9 = Halves(D3d9), KKrnl = Halves(DxgKrnl);
    // DxgKrnl event ids recorded while the kernel provider is on, one buffer each.
    static readonly ushort[] KernelIds = { 0xA8, 0xAB, 0xB8, 0xD7, 0xFC };

    const int LogfileSize = 448;

    /// <summary>
    /// _trace at ulong.MaxValue means no open trace handle; _session 0 means no session.
    /// </summary>
    ulong _session, _trace = ulong.MaxValue;
    nint _props;
    Thread? _thread;
    readonly EventRecordCallback _callback;
    volatile int _pid;

    /// <summary>"off", "on", "denied" or "error".</summary>
    public string Status { get; private set; } = "off";
    public string Error { get; private set; } = "";

    bool _kernelOn;
    readonly object _lock = new();

    // Present timestamps of the current chain, and kernel event timestamps per id.
    // Presents from up to four other chains are only counted, so that Take can
    // switch to the chain that presents the most.
    long[] _rt = new long[1 << 12];
    long[][] _kt = KernelIds.Select(_ => new long[1 << 12]).ToArray();
    readonly int[] _ktN = new int[KernelIds.Length];
    int _rtN;
    long _chain;
    int _chainN;
    readonly long[] _otherKey = new long[4];
    readonly int[] _otherN = new int[4];
    public long Events;

    public FrameTrace()
    {
        // The delegate is held in a field so it stays alive while native code calls through the
        // pointer written at offset 424. A collected delegate would leave that pointer dangling.
        _callback = OnEvent;
    }

    public bool Start(int pid)
    {
        if (Status == "on") { Watch(pid); return true; }
        _pid = pid;
        // Session names are system-wide, so a session with this name left running would make
        // StartTraceW fail.
        StopStale();
        // The extra 1024 bytes after the struct hold the logger name, which LoggerNameOffset
        // points to.
        int size = Marshal.SizeOf<EVENT_TRACE_PROPERTIES>() + 1024;
        _props = Marshal.AllocHGlobal(size);
        Props(size);
        uint r = StartTraceW(out _session, SessionName, _props);
        // 183 means a session with this name already exists. It is stopped, and the properties are
        // rebuilt, because the failed call may have written to them.
        if (r == 183) { StopStale(); Props(size); r = StartTraceW(out _session, SessionName, _props); }
        if (r != 0)
        {
            Marshal.FreeHGlobal(_props); _props = 0; _session = 0;
            Status = r == 5 ? "denied" : "error";
            Error = r == 5 ? "Access denied" : $"StartTrace error {r}";
            return false;
        }
        // Present events only, filtered to the watched process.
        EnableUser(Dxgi, new ushort[] { 42, 55 }, 0x8000_0000_0000_0002UL);
        EnableUser(D3d9, new ushort[] { 1 }, 0x8000_0000_0000_0002UL);

        nint log = Marshal.AllocHGlobal(LogfileSize);
        try
        {
            unsafe_zero(log, LogfileSize);
            nint name = Marshal.StringToHGlobalUni(SessionName);
            Marshal.WriteIntPtr(log, 8, name);          // LoggerName
            Marshal.WriteInt32(log, 28, 0x10001100);    // ProcessTraceMode: event-record | raw timestamp | real-time
            // These offsets and LogfileSize assume the 64-bit EVENT_TRACE_LOGFILEW layout.
            Marshal.WriteIntPtr(log, 424, Marshal.GetFunctionPointerForDelegate(_callback));
            _trace = OpenTraceW(log);
            Marshal.FreeHGlobal(name);
        }
        finally { Marshal.FreeHGlobal(log); }
        if (_trace == ulong.MaxValue) { Error = $"OpenTrace error {Marshal.GetLastWin32Error()}"; Status = "error"; Stop(); Status = "error"; return false; }
        ulong[] handles = { _trace };
        // ProcessTrace blocks until the session is stopped or closed. Exceptions are swallowed so
        // this background thread cannot bring the process down.
        _thread = new Thread(() => { try { ProcessTrace(handles, 1, 0, 0); } catch { } })
        {
            IsBackground = true, Name = "SysaLor frame trace", Priority = ThreadPriority.BelowNormal
        };
        _thread.Start();
        Status = "on"; Error = "";
        return true;
    }

    /// <summary>Point the trace at another process. The session stays up; the
    /// user providers are enabled again so that their process filter follows the
    /// new target.</summary>
    public void Watch(int pid)
    {
        if (pid == _pid) return;
        _pid = pid;
        // Counts are reset under the lock so the callback never mixes timestamps from the old and
        // new process.
        lock (_lock) { _rtN = 0; Array.Clear(_ktN); _chain = 0; _chainN = 0; Array.Clear(_otherN); }
        if (_session == 0) return;
        EnableUser(Dxgi, new ushort[] { 42, 55 }, 0x8000_0000_0000_0002UL);
        EnableUser(D3d9, new ushort[] { 1 }, 0x8000_0000_0000_0002UL);
    }

    /// <summary>Turns the DxgKrnl provider on or off. It is not filtered by process
    /// and produces many events, so it is only on when asked for.</summary>
    public void Kernel(bool on)
    {
        if (_session == 0 || on == _kernelOn) return;
        _kernelOn = on;
        if (on) Enable(DxgKrnl, KernelIds, 0x4000_0000_0800_0001UL, 0);
        // EVENT_CONTROL_CODE_DISABLE_PROVIDER removes it from the session.
        else EnableTraceEx2(_session, in DxgKrnl, 0, 0, 0, 0, 0, 0);
    }

    public bool KernelOn => _kernelOn;

    void EnableUser(Guid provider, ushort[] ids, ulong keywords) => Enable(provider, ids, keywords, _pid);

    void Enable(Guid provider, ushort[] ids, ulong keywords, int pid)
    {
        // Event-id filter layout: FilterIn byte, reserved byte, count, then the ids. Two ids take
        // 4 + 2·2 = 8 bytes.
        var ev = Marshal.AllocHGlobal(4 + 2 * ids.Length);
        var pidp = Marshal.AllocHGlobal(4);
        // This is room for two 16-byte filter descriptors: event ids, plus pid when pid > 0.
        var descs = Marshal.AllocHGlobal(32);
        var ep = Marshal.AllocHGlobal(48);
        try
        {
            Marshal.WriteByte(ev, 0, 1);                 // FilterIn
            Marshal.WriteByte(ev, 1, 0);                 // Reserved
            Marshal.WriteInt16(ev, 2, (short)ids.Length);
            for (int i = 0; i < ids.Length; i++) Marshal.WriteInt16(ev, 4 + 2 * i, (short)ids[i]);
            Marshal.WriteInt32(pidp, pid);
            int n = 0;
            void Desc(nint data, int size, uint type)
            {
                Marshal.WriteInt64(descs, n * 16, data); Marshal.WriteInt32(descs, n * 16 + 8, size);
                Marshal.WriteInt32(descs, n * 16 + 12, (int)type); n++;
            }
            Desc(ev, 4 + 2 * ids.Length, 0x80000200 /*EVENT_FILTER_TYPE_EVENT_ID*/);
            if (pid > 0) Desc(pidp, 4, 0x80000004 /*PID*/);
            for (int i = 0; i < 48; i += 8) Marshal.WriteInt64(ep, i, 0);
            Marshal.WriteInt32(ep, 0, 2);                // Version
            Marshal.WriteIntPtr(ep, 32, descs);
            Marshal.WriteInt32(ep, 40, n);
            // Control 1 enables the provider, and level 5 is verbose.
            uint r = EnableTraceEx2(_session, in provider, 1, 5, keywords, 0, 0, ep);
            if (r != 0) Log.Write($"game mode: EnableTraceEx2 {provider} error {r}");
        }
        finally { Marshal.FreeHGlobal(ev); Marshal.FreeHGlobal(pidp); Marshal.FreeHGlobal(descs); Marshal.FreeHGlobal(ep); }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    delegate void EventRecordCallback(nint record);

    void OnEvent(nint r)
    {
        Events++;
        // The event header's process id is checked here for every provider. This is the only
        // process filter the kernel events get, since they are enabled with pid 0.
        if (Marshal.ReadInt32(r, 12) != _pid) return;
        long ts = Marshal.ReadInt64(r, 16);
        // The provider GUID is compared as two 64-bit halves, so no Guid is built per event.
        // Halves uses ToByteArray, which gives the same byte order the GUID has in the record.
        var guid = ((long)Marshal.ReadInt64(r, 24), (long)Marshal.ReadInt64(r, 32));

        if (guid == KKrnl)
        {
            // Kernel events are kept per event id.
            var id = (ushort)Marshal.ReadInt16(r, 40);
            int k = Array.IndexOf(KernelIds, id);
            if (k >= 0)
                lock (_lock) { if (_ktN[k] < _kt[k].Length) _kt[k][_ktN[k]++] = ts; }
            return;
        }

        if (guid != KDxgi && guid != KD3d9) return;
        long gpu = 0;
        int ptype = (ushort)Marshal.ReadInt16(r, 86);
        nint pdata = Marshal.ReadIntPtr(r, 96);
        // The event data leads with the swap chain pointer; a 32-bit process logs
        // it as 32 bits.
        bool gdi = (Marshal.ReadInt16(r, 4) & 0x20 /*EVENT_HEADER_FLAG_32_BIT_HEADER*/) != 0;
        // The pointer is read only when the user data (length at offset 86) is long enough to hold
        // it. Otherwise gpu stays 0, so such presents group under chain key 0.
        if (pdata != 0 && ptype >= (gdi ? 4 : 8))
            gpu = gdi ? (uint)Marshal.ReadInt32(pdata) : Marshal.ReadInt64(pdata);

        lock (_lock)
        {
            // After a reset, the first present seen picks the chain.
            if (_chain == 0) _chain = gpu;
            if (gpu == _chain)
            {
                _chainN++;
                // Only 4096 timestamps fit per window. Later presents still count towards _chainN,
                // but their timestamps are dropped.
                if (_rtN < _rt.Length) _rt[_rtN++] = ts;
                return;
            }
            int slot = -1;
            // A slot is free while its count is 0. When all four are taken, a fifth chain is
            // ignored until Take clears the counts.
            for (int i = 0; i < 4; i++)
            {
                if (_otherN[i] > 0 && _otherKey[i] == gpu) { _otherN[i]++; return; }
                if (slot < 0 && _otherN[i] == 0) slot = i;
            }
            if (slot >= 0) { _otherKey[slot] = gpu; _otherN[slot] = 1; }
        }
    }

    /// <summary>The timestamps collected since the last call: the current chain's
    /// presents, or the busiest kernel event id when there are no presents and the
    /// kernel provider is on.</summary>
    public (long[] ts, int n, bool kernel) Take()
    {
        lock (_lock)
        {
            // Another chain that presented more than the current one becomes the
            // chain for the next window.
            int best = -1;
            // A chain must present strictly more to take over. With the current chain at 50 and
            // another at 80, the switch happens; at 50 each, the current chain stays.
            for (int i = 0; i < 4; i++) if (_otherN[i] > _chainN && (best < 0 || _otherN[i] > _otherN[best])) best = i;
            if (best >= 0) _chain = _otherKey[best];
            _chainN = 0; Array.Clear(_otherN);
            // Present events when there are any, kernel events only when there are
            // none. Never both.
            if (_rtN > 0 || !_kernelOn)
            {
                var count = _rtN;
                // The range copy means later events cannot overwrite the returned array. Kernel
                // counts are cleared too, so both start the next window empty.
                var o = _rt[..count]; _rtN = 0; Array.Clear(_ktN);
                return (o, count, false);
            }
            // On equal counts, the lower index wins.
            int bk = 0; for (int i = 1; i < _ktN.Length; i++) if (_ktN[i] > _ktN[bk]) bk = i;
            var m = _ktN[bk];
            var ev = _kt[bk][..m];
            Array.Clear(_ktN);
            return (ev, m, true);
        }
    }

    public void Stop()
    {
        // The session is stopped first so ProcessTrace returns, then the handle is closed. The
        // join waits at most two seconds.
        if (_session != 0 && _props != 0) try { ControlTraceW(_session, null, _props, 1); } catch { }
        if (_trace != ulong.MaxValue) { try { CloseTrace(_trace); } catch { } _trace = ulong.MaxValue; }
        _thread?.Join(2000); _thread = null;
        // _props is freed only after ControlTraceW has used it.
        if (_props != 0) { Marshal.FreeHGlobal(_props); _props = 0; }
        _session = 0; _kernelOn = false;
        if (Status == "on") Status = "off";
        lock (_lock) { _rtN = 0; Array.Clear(_ktN); _chain = 0; }
    }

    public void Dispose() => Stop();

    static void StopStale()
    {
        int size = Marshal.SizeOf<EVENT_TRACE_PROPERTIES>() + 1024;
        nint p = Marshal.AllocHGlobal(size);
        // Only the size and name offset are needed to stop a session by name. Failure, such as no
        // session existing, is ignored.
        try { unsafe_zero(p, size); Marshal.StructureToPtr(new EVENT_TRACE_PROPERTIES { Wnode = { BufferSize = (uint)size }, LoggerNameOffset = (uint)Marshal.SizeOf<EVENT_TRACE_PROPERTIES>() }, p, false); ControlTraceW(0, SessionName, p, 1); }
        catch { } finally { Marshal.FreeHGlobal(p); }
    }

    void Props(int size)
    {
        unsafe_zero(_props, size);
        Marshal.StructureToPtr(new EVENT_TRACE_PROPERTIES
        {
            Wnode = { BufferSize = (uint)size, Guid = Guid.NewGuid(), ClientContext = 1, Flags = 0x00020000 /*WNODE_FLAG_TRACED_GUID*/ },
            BufferSize = 16, MinimumBuffers = 2, MaximumBuffers = 8, LogFileMode = 0x0100 /*REAL_TIME_MODE*/, FlushTimer = 1,
            LoggerNameOffset = (uint)Marshal.SizeOf<EVENT_TRACE_PROPERTIES>()
        }, _props, false);
    }

    /// <summary>
    /// The buffer is zeroed in 8-byte steps, with any tail done bytewise. For n = 12 that is one
    /// 8-byte write, then bytes 8 to 11.
    /// </summary>
    static void unsafe_zero(nint p, int n) { for (int i = 0; i < n; i += 8) if (n - i >= 8) Marshal.WriteInt64(p, i, 0); else for (int j = i; j < n; j++) Marshal.WriteByte(p, j, 0); }
    static (long, long) Halves(Guid g) { var b = g.ToByteArray(); return (BitConverter.ToInt64(b, 0), BitConverter.ToInt64(b, 8)); }

    // The event timestamps are raw QueryPerformanceCounter ticks.
    public static readonly long Qpc = Stopwatch.Frequency;

    struct WNODE_HEADER
    {
        public uint BufferSize, ProviderId;
        public ulong HistoricalContext;
        public long TimeStamp;
        public Guid Guid;
        public uint ClientContext, Flags;
    }

    struct EVENT_TRACE_PROPERTIES
    {
        public WNODE_HEADER Wnode;
        public uint BufferSize, MinimumBuffers, MaximumBuffers, MaximumFileSize, LogFileMode, FlushTimer,
                    EnableFlags;
        public int AgeLimit;
        public uint NumberOfBuffers, FreeBuffers, EventsLost, BuffersWritten,
                    LogBuffersLost, RealTimeBuffersLost;
        public nint LoggerThreadId;
        public uint LogFileNameOffset, LoggerNameOffset;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern uint StartTraceW(out ulong handle, string name, nint props);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern uint ControlTraceW(ulong handle, string? name, nint props, uint code);
    [DllImport("advapi32.dll")]
    static extern uint EnableTraceEx2(ulong handle, in Guid provider, uint control, byte level, ulong any, ulong all, uint timeout, nint parameters);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern ulong OpenTraceW(nint logfile);
    [DllImport("advapi32.dll")]
    static extern uint ProcessTrace(ulong[] handles, uint count, nint start, nint end);
    [DllImport("advapi32.dll")]
    static extern uint CloseTrace(ulong handle);
}
