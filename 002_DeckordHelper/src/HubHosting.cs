/*
 * Decides whether the helper runs under the hub and, if so, ties its lifetime to the hub process
 * and vets each widget connection. Init sets Hosted once and starts the watcher; Allows maps a
 * loopback connection to the client's pid through the TCP owner table, walks that process's
 * parents from a snapshot, and accepts only when a known launcher appears in the chain and the
 * origin passes. Standalone, every connection is accepted.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;

namespace DeckordHelper;

/// <summary>
/// Cooperation with Sybedor Hub: when the hub hosts us we exit together with it, and we
/// gate widget connections on the client's process chain and origin.
/// </summary>
static class HubHosting
{
    /// <summary>Started by Sybedor Hub as a module.</summary>
    public static bool Hosted { get; private set; }

    /// <summary>SOLVARO_DEV=1: lets loopback pages connect from clients outside the known launchers.</summary>
    static bool DeveloperMode => Environment.GetEnvironmentVariable("SOLVARO_DEV") == "1";

    public static void Init(string[] args)
    {
        // Either the --hosted argument, in any case, or a solvaro.module file beside the
        // executable marks the run as hosted.
        Hosted = args.Any(a => a.Equals("--hosted", StringComparison.OrdinalIgnoreCase))
                 || File.Exists(Path.Combine(AppContext.BaseDirectory, "solvaro.module"));
        if (!Hosted)
        {
            return;
        }
        WatchHub();
    }

    /// <summary>
    /// Hub owns our lifetime: when it goes, we go.
    /// </summary>
    static void WatchHub()
    {
        // Without a parsable hub pid in the environment nothing is watched, and the helper
        // outlives the hub.
        if (!int.TryParse(Environment.GetEnvironmentVariable("SOLVARO_PID"), out var pid))
        {
            return;
        }

        Process hub;
        try
        {
            hub = Process.GetProcessById(pid);
        }
        catch
        {
            // A pid that names no process means the hub is already gone, so the helper exits at
            // once.
            Environment.Exit(0);
            return;
        }

        // A background thread blocks until the hub exits and then ends the whole process; being
        // background, it never keeps the process alive by itself.
        new System.Threading.Thread(() =>
        {
            try
            {
                hub.WaitForExit();
            }
            catch
            {
            }
            Environment.Exit(0);
        })
        { IsBackground = true, Name = "Sybedor Hub watch" }.Start();
    }

    /// <summary>Whether Hub itself launches with Windows.</summary>
    public static bool HubStartsWithWindows()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return (key?.GetValue("SolvaRo") as string) is { Length: > 0 };
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Whether a connection may join. Under hub every connection must come from a process
    /// chain containing one of the known launchers and carry an origin we approve;
    /// standalone accepts anything.
    /// </summary>
    public static bool Allows(EndPoint local, EndPoint remote, string origin)
    {
        if (!Hosted)
        {
            return true;
        }
        if (local is not IPEndPoint server || remote is not IPEndPoint client)
        {
            return false;
        }

        // The client's pid is found by its port pair; when nothing matches, pid 0 gives an empty
        // chain, which no launcher check passes.
        var chain = ProcessChain(ClientPid(client.Port, server.Port));
        if (chain.Any(n =>
            n.Equals("iCUE.exe", StringComparison.OrdinalIgnoreCase)
            || n.Equals("SysaLor.exe", StringComparison.OrdinalIgnoreCase)
            || n.Equals("Spacedash.exe", StringComparison.OrdinalIgnoreCase)
            || n.Equals("SolvaRo.exe", StringComparison.OrdinalIgnoreCase)))
        {
            return OriginOk(origin, false);
        }
        // Outside a launcher chain only developer mode lets a client in, and then under the
        // stricter origin rules.
        return DeveloperMode && OriginOk(origin, true);
    }

    static bool OriginOk(string origin, bool developer)
    {
        if (string.IsNullOrEmpty(origin))
        {
            return true;
        }
        if (origin == "null")
        {
            return !developer;
        }
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
        {
            return false;
        }
        if (uri.Scheme != "http" && uri.Scheme != "https")
        {
            return !developer;
        }
        var loopback = uri.Host is "127.0.0.1" or "localhost" or "[::1]" or "::1"
                       || uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase);
        return loopback;
    }

    /// <summary>The pid owning the client's side of a loopback connection, via the extended TCP table.</summary>
    static int ClientPid(int clientPort, int serverPort)
    {
        // (address family, row size, local port offset, remote port offset, pid offset)
        // for MIB_TCPROW_OWNER_PID and MIB_TCP6ROW_OWNER_PID.
        foreach (var fam in new[] { (2, 24, 8, 16, 20),
                                    (23, 56, 20, 44, 52) })
        {
            // The first tuple is the IPv4 row layout, the second IPv6; this call with no buffer
            // only reports the size needed.
            var size = 0;
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, fam.Item1, 5, 0);
            // If the table grew between calls, the API returns 122 with the new size and the loop
            // retries with a bigger buffer, up to three times; any other error or a finished scan
            // moves on to the next family.
            for (var attempt = 0; attempt < 3 && size > 0; attempt++)
            {
                var buf = Marshal.AllocHGlobal(size);
                try
                {
                    var res = GetExtendedTcpTable(buf, ref size, false, fam.Item1, 5, 0);
                    if (res == 122) // ERROR_INSUFFICIENT_BUFFER
                    {
                        continue;
                    }
                    if (res != 0)
                    {
                        break;
                    }
                    // The buffer holds a 4-byte row count followed by fixed-size rows at the
                    // offsets in the tuple.
                    var count = Marshal.ReadInt32(buf);
                    for (var i = 0; i < count; i++)
                    {
                        // A row matches when its local port is the client's and its remote port
                        // the server's, which is the client's end of the connection; that row's
                        // pid is returned.
                        var row = buf + 4 + i * fam.Item2;
                        // Ports are stored in network byte order in the low 16 bits.
                        if (Port(Marshal.ReadInt32(row, fam.Item3)) == clientPort
                            && Port(Marshal.ReadInt32(row, fam.Item4)) == serverPort)
                        {
                            return Marshal.ReadInt32(row, fam.Item5);
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buf);
                }
                break;
            }
        }
        return 0;
    }

    /// <summary>
    /// Executable names from the process up through its parents, at most twelve.
    /// </summary>
    static List<string> ProcessChain(int pid)
    {
        var names = new List<string>();
        if (pid <= 0)
        {
            return names;
        }
        var parents = new Dictionary<int, (int parent, string name)>();
        var snap = CreateToolhelp32Snapshot(2u, 0);
        if (snap == IntPtr.Zero || snap == new IntPtr(-1))
        {
            return names;
        }
        try
        {
            var pe = new PROCESSENTRY32W
            {
                dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>()
            };
            if (Process32FirstW(snap, ref pe))
            {
                do
                {
                    // Maps every process id to its parent id and executable name, so the walk
                    // below needs no more system calls.
                    parents[(int)pe.th32ProcessID] = ((int)pe.th32ParentProcessID, pe.szExeFile);
                } while (Process32NextW(snap, ref pe));
            }
        }
        finally
        {
            CloseHandle(snap);
        }
        var seen = new HashSet<int>();
        // The seen set stops loops through reused pids; the walk also ends at twelve names or at a
        // parent missing from the snapshot.
        while (pid > 0 && names.Count < 12 && seen.Add(pid) && parents.TryGetValue(pid, out var entry))
        {
            names.Add(entry.name);
            pid = entry.parent;
        }
        return names;
    }

    [DllImport("kernel32.dll")]
    static extern IntPtr CreateToolhelp32Snapshot(uint f, uint pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool Process32FirstW(IntPtr snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool Process32NextW(IntPtr snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PROCESSENTRY32W
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    [DllImport("iphlpapi.dll")]
    static extern uint GetExtendedTcpTable(IntPtr buffer, ref int size, bool order, int family, int table, int reserved);

    /// <summary>
    /// Swaps the two low bytes into host order. Example: port 57117 is 0xDF1D; stored in network
    /// order it reads as 0x1DDF, and Port returns 0xDF1D.
    /// </summary>
    static int Port(int v) => ((v & 0xFF) << 8) | ((v >> 8) & 0xFF);
}
