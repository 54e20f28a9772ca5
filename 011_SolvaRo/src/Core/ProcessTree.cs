using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace SolvaRo.Core;

/// <summary>
/// Walks a PID up to its root parent and reads a process's image path, straight from the kernel.
/// </summary>
public static class ProcessTree
{
    /// <summary>
    /// One process in a parent chain: its id and executable name.
    /// </summary>
    public readonly record struct Entry(int Pid, string Name);

    /// <summary>
    /// Walks <paramref name="pid"/> up through its parents until the trail ends, a PID
    /// repeats, or <paramref name="maxDepth"/> entries have been collected.
    /// </summary>
    public static List<Entry> Chain(int pid, int maxDepth = 12)
    {
        // One snapshot is taken up front so every parent link in the walk comes from the same
        // moment, rather than from processes that start and exit mid-walk.
        var all = Snapshot();

        var chain = new List<Entry>();
        var seen = new HashSet<int>();
        // The seen set stops loops that PID reuse can create. The walk also ends when a parent is
        // not in the snapshot (it has exited) or when the PID reaches 0.
        while (pid > 0 && chain.Count < maxDepth && seen.Add(pid) && all.TryGetValue(pid, out var node))
        {
            chain.Add(new Entry(pid, node.Name));
            pid = node.Parent;
        }
        return chain;
    }

    /// <summary>
    /// Full image path of a process, or null when it cannot be opened (protected or gone).
    /// </summary>
    public static string? ImagePath(int pid)
    {
        var handle = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return null;
        try
        {
            var buf = new System.Text.StringBuilder(1024);
            var size = buf.Capacity;
            // On input, size is the buffer capacity in characters. On return, it is the number of
            // characters written without the terminator, hence ToString(0, size).
            return Native.QueryFullProcessImageNameW(handle, 0, buf, ref size) ? buf.ToString(0, size) : null;
        }
        finally
        {
            Native.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Every process id mapped to its parent id and executable name, captured in one view.
    /// </summary>
    private static Dictionary<int, (int Parent, string Name)> Snapshot()
    {
        var all = new Dictionary<int, (int Parent, string Name)>();
        var snap = Native.CreateToolhelp32Snapshot(Native.TH32CS_SNAPPROCESS, 0);
        // A failed snapshot comes back as -1 (invalid handle) and is checked alongside zero. An
        // empty map makes Chain return an empty list.
        if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return all;
        try
        {
            // dwSize must be filled in before Process32FirstW, or the call fails.
            var entry = new Native.PROCESSENTRY32W
            {
                dwSize = (uint)Marshal.SizeOf<Native.PROCESSENTRY32W>()
            };
            if (!Native.Process32FirstW(snap, ref entry)) return all;
            do
            {
                // The indexer overwrites rather than throws if a PID shows up twice.
                all[(int)entry.th32ProcessID] = ((int)entry.th32ParentProcessID, entry.szExeFile);
            } while (Native.Process32NextW(snap, ref entry));
        }
        finally
        {
            Native.CloseHandle(snap);
        }
        return all;
    }
}
