using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace SolvaRo.Core;

/// <summary>
/// Maps a loopback TCP endpoint to the PID that owns it, trusting the kernel rather than
/// anything the peer says. identification.md.
/// </summary>
public static class TcpTable
{
    private const int AF_INET = 2;
    private const int AF_INET6 = 23;
    private const int TCP_TABLE_OWNER_PID_LISTENER = 3;
    private const int TCP_TABLE_OWNER_PID_ALL = 5;
    private const uint ERROR_INSUFFICIENT_BUFFER = 122;

    private readonly record struct Row(int LocalPort, int RemotePort, int Pid, int State);

    /// <summary>
    /// PID of the connection whose local port is <paramref name="client"/>'s and whose remote
    /// port is <paramref name="server"/>'s, or 0. Both address families are asked, the client's
    /// own first, since a v4-mapped client can appear in either table.
    /// </summary>
    public static int ClientPid(IPEndPoint client, IPEndPoint server)
    {
        // A v4-mapped client is checked against the IPv4 table first.
        var first = client.AddressFamily == AddressFamily.InterNetworkV6 && !client.Address.IsIPv4MappedToIPv6
            ? AF_INET6
            : AF_INET;
        foreach (var af in new[] { first, first == AF_INET ? AF_INET6 : AF_INET })
        {
            foreach (var row in Rows(af, TCP_TABLE_OWNER_PID_ALL))
            {
                // Only ports are compared. This row is the client's end of the connection; the
                // server's end has the two ports reversed. Connection state is not checked.
                if (row.LocalPort == client.Port && row.RemotePort == server.Port) return row.Pid;
            }
        }
        // Zero also comes back when the tables cannot be read, so it means "not found", not proof
        // that no connection exists.
        return 0;
    }

    /// <summary>
    /// PID owning a listener on <paramref name="port"/>, or 0. Used to check whether another
    /// process already holds the port.
    /// </summary>
    public static int ListenerPid(int port)
    {
        foreach (var af in new[] { AF_INET, AF_INET6 })
        {
            foreach (var row in Rows(af, TCP_TABLE_OWNER_PID_LISTENER))
            {
                if (row.LocalPort == port) return row.Pid;
            }
        }
        return 0;
    }

    private static List<Row> Rows(int af, int tableClass)
    {
        var rows = new List<Row>();
        var size = 0;
        // This probe call only reports the required size. If it fails some other way, size stays
        // 0, the loop is skipped, and the result is empty.
        Native.GetExtendedTcpTable(IntPtr.Zero, ref size, false, af, tableClass, 0);
        // The table can grow between the size probe and the fill; retry a bounded few times.
        for (var attempt = 0; attempt < 4 && size > 0; attempt++)
        {
            var buf = Marshal.AllocHGlobal(size);
            try
            {
                var rc = Native.GetExtendedTcpTable(buf, ref size, false, af, tableClass, 0);
                // The failed call has already updated size to the new requirement, so the next
                // attempt allocates that much. The finally block frees the old buffer before the
                // loop continues.
                if (rc == ERROR_INSUFFICIENT_BUFFER) continue;
                if (rc != 0) return rows;
                var count = Marshal.ReadInt32(buf);
                // IPv4 rows are six DWORDs: state, local address, local port, remote address,
                // remote port, PID. IPv6 rows hold two 16-byte addresses with scope ids, then the
                // ports, state and PID, at the offsets read below.
                var rowSize = af == AF_INET ? 24 : 56;
                // The table starts with a DWORD entry count, and rows begin right after it.
                var p = buf + 4;
                for (var i = 0; i < count; i++, p += rowSize)
                {
                    if (af == AF_INET)
                    {
                        rows.Add(new Row(
                            Port(Marshal.ReadInt32(p, 8)),
                            Port(Marshal.ReadInt32(p, 16)),
                            Marshal.ReadInt32(p, 20),
                            Marshal.ReadInt32(p, 0)));
                    }
                    else
                    {
                        rows.Add(new Row(
                            Port(Marshal.ReadInt32(p, 20)),
                            Port(Marshal.ReadInt32(p, 44)),
                            Marshal.ReadInt32(p, 52),
                            Marshal.ReadInt32(p, 48)));
                    }
                }
                return rows;
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
        // If all four attempts come back too small, the list is empty and callers report 0.
        return rows;
    }

    /// <summary>
    /// Ports are stored in network byte order in the low 16 bits. Swapping the two bytes turns raw
    /// 0x5000 into 0x0050, which is 80. The upper bits are ignored.
    /// </summary>
    private static int Port(int raw) => ((raw & 0xff) << 8) | ((raw >> 8) & 0xff);
}
