using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SysaLor.App;

/// <summary>
/// CPU, GPU and memory for the island's system line, sampled once a tick. A source that is not
/// there leaves its figures at zero rather than failing the sample.
/// </summary>
internal sealed class SystemStats
{
    private const double Gb = 1024d * 1024 * 1024;

    public double Cpu { get; private set; }
    public double Gpu { get; private set; }
    public bool GpuAvailable { get; private set; }
    public double RamUsedGb { get; private set; }
    public double RamTotalGb { get; private set; }
    public double RamAvailGb { get; private set; }
    public double CommitGb { get; private set; }
    public double CommitLimitGb { get; private set; }
    public double CachedGb { get; private set; }
    public int RamPct { get; private set; }
    public int Cores { get; } = Environment.ProcessorCount;
    public string CpuName { get; private set; } = "";
    public string GpuName { get; private set; } = "";

    private long _pIdle, _pKernel, _pUser;
    private readonly GpuEngines _gpu = new();
    private bool _namesRead;

    [StructLayout(LayoutKind.Sequential)]
    private struct PERFORMANCE_INFORMATION
    {
        public uint cb;
        public nuint CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable, SystemCache,
            KernelTotal, KernelPaged, KernelNonpaged, PageSize;
        public uint HandleCount, ProcessCount, ThreadCount;
    }

    [DllImport("psapi.dll")]
    private static extern bool GetPerformanceInfo(out PERFORMANCE_INFORMATION info, uint size);

    public void Sample()
    {
        if (!_namesRead) { _namesRead = true; ReadNames(); }
        try { SampleCpu(); } catch { Cpu = 0; }
        try { SampleMemory(); } catch { }
        var gpu = _gpu.Sample();
        GpuAvailable = gpu.HasValue;
        Gpu = gpu ?? 0;
    }

    private void SampleCpu()
    {
        if (!Native.GetSystemTimes(out var idle, out var kernel, out var user)) return;
        // Kernel time includes idle time, so busy is kernel + user − idle; the first call only seeds.
        var sys = (kernel - _pKernel) + (user - _pUser);
        if (_pIdle != 0 && sys > 0) Cpu = Math.Clamp(100.0 * (sys - (idle - _pIdle)) / sys, 0, 100);
        _pIdle = idle; _pKernel = kernel; _pUser = user;
    }

    private void SampleMemory()
    {
        var ms = new Native.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<Native.MEMORYSTATUSEX>() };
        if (Native.GlobalMemoryStatusEx(ref ms))
        {
            RamPct = (int)ms.dwMemoryLoad;
            RamTotalGb = ms.ullTotalPhys / Gb;
            RamAvailGb = ms.ullAvailPhys / Gb;
            RamUsedGb = (ms.ullTotalPhys - ms.ullAvailPhys) / Gb;
            CommitLimitGb = ms.ullTotalPageFile / Gb;
            CommitGb = (ms.ullTotalPageFile - ms.ullAvailPageFile) / Gb;
        }
        if (GetPerformanceInfo(out var pi, (uint)Marshal.SizeOf<PERFORMANCE_INFORMATION>()))
            CachedGb = (double)pi.SystemCache * pi.PageSize / Gb;
    }

    private void ReadNames()
    {
        try
        {
            using var cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            CpuName = (cpu?.GetValue("ProcessorNameString") as string ?? "").Trim();
            // The display adapters' class key; the first one with a description names the GPU.
            using var cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (var sub in cls?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                if (!sub.All(char.IsAsciiDigit)) continue;
                using var k = cls!.OpenSubKey(sub);
                if (k?.GetValue("DriverDesc") is string d && d.Trim().Length > 0) { GpuName = d.Trim(); break; }
            }
        }
        catch { /* not on Windows, or not readable: the names stay empty */ }
    }
}

/// <summary>
/// The 3D engines' utilisation summed over every adapter, from the render-engine counters, as Task
/// Manager shows it. Each reader keeps its own, since a sample is the change since its last one.
/// </summary>
internal sealed class GpuEngines
{
    private Dictionary<string, CounterSample> _prev = new();
    private PerformanceCounterCategory? _cat;
    private bool _off;

    /// <summary>The load in percent; null when the counters are missing or have no earlier sample yet.</summary>
    public double? Sample()
    {
        // Once the category has thrown, it is never tried again for the life of this object.
        if (_off) return null;
        try
        {
            _cat ??= new PerformanceCounterCategory("GPU Engine");
            var inst = _cat.ReadCategory()["utilization percentage"];
            var next = new Dictionary<string, CounterSample>();
            double sum = 0; bool any = false;
            if (inst != null)
                foreach (InstanceData d in inst.Values)
                {
                    // Only the 3D engines count; copy and other engines are not part of it.
                    if (!d.InstanceName.Contains("engtype_3D")) continue;
                    // next holds only the engines present now, so engines that vanish drop out. An
                    // engine seen for the first time has no previous sample and adds nothing until
                    // the next poll.
                    next[d.InstanceName] = d.Sample;
                    if (_prev.TryGetValue(d.InstanceName, out var prev))
                    {
                        sum += CounterSample.Calculate(prev, d.Sample);
                        any = true;
                    }
                }
            _prev = next;
            return any ? Math.Clamp(sum, 0, 100) : null;
        }
        catch { _off = true; return null; }
    }
}
