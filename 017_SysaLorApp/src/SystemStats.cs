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
    private Dictionary<string, CounterSample> _gpuPrev = new();
    private PerformanceCounterCategory? _gpuCat;
    private bool _gpuCatOff, _namesRead;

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
        try { SampleGpu(); } catch { _gpuCatOff = true; GpuAvailable = false; Gpu = 0; }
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

    /// <summary>The 3D engines' utilisation summed over every adapter, as Task Manager shows it.</summary>
    private void SampleGpu()
    {
        if (_gpuCatOff) return;
        _gpuCat ??= new PerformanceCounterCategory("GPU Engine");
        var inst = _gpuCat.ReadCategory()["utilization percentage"];
        var next = new Dictionary<string, CounterSample>();
        double sum = 0; bool any = false;
        if (inst != null)
            foreach (InstanceData d in inst.Values)
            {
                if (!d.InstanceName.Contains("engtype_3D")) continue;
                next[d.InstanceName] = d.Sample;
                if (_gpuPrev.TryGetValue(d.InstanceName, out var prev))
                {
                    sum += CounterSample.Calculate(prev, d.Sample);
                    any = true;
                }
            }
        _gpuPrev = next;
        GpuAvailable = any;
        Gpu = any ? Math.Clamp(sum, 0, 100) : 0;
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
