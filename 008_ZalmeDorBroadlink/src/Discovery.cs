using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZalmeDor.Broadlink;

/// <summary>
/// Finds Broadlink devices: the 0x30-byte hello on UDP port 80, sent to one address or to the
/// broadcast address about once a second, and every answer collected once per MAC. Network errors
/// end the scan with what was found; they never throw.
/// </summary>
public static class Discovery
{
    public sealed record Found(IPEndPoint Host, byte[] MacRaw, int Type, string Name, bool Locked);

    /// <summary>Where a full scan is sent: the broadcast address unless the host points it elsewhere.</summary>
    public static IPAddress Target { get; set; } = IPAddress.Broadcast;

    public static async Task<IReadOnlyList<Found>> Scan(int timeoutMs, IPAddress? only, CancellationToken ct)
    {
        var found = new List<Found>();
        var to = new IPEndPoint(only ?? Target, 80);
        UdpClient udp;
        try
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        }
        catch (Exception) { return found; }
        using (udp)
        {
            var hello = Hello(LocalFor(to), ((IPEndPoint)udp.Client.LocalEndPoint!).Port);
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            var next = DateTime.MinValue;
            while (DateTime.UtcNow < end)
            {
                ct.ThrowIfCancellationRequested();
                if (DateTime.UtcNow >= next)
                {
                    // A failed send (no route, no adapter) still lets answers to earlier hellos in.
                    try { await udp.SendAsync(hello, to, ct); } catch (SocketException) { }
                    next = DateTime.UtcNow.AddSeconds(1);
                }
                var wait = Math.Min((end - DateTime.UtcNow).TotalMilliseconds, (next - DateTime.UtcNow).TotalMilliseconds);
                if (wait <= 0) continue;
                using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                waitCts.CancelAfter(TimeSpan.FromMilliseconds(wait));
                UdpReceiveResult r;
                try { r = await udp.ReceiveAsync(waitCts.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }
                catch (SocketException) { continue; }
                var b = r.Buffer;
                if (b.Length < 0x80) continue;
                var mac = b[0x3a..0x40];
                if (found.Any(f => f.MacRaw.AsSpan().SequenceEqual(mac))) continue;
                int nul = Array.IndexOf(b, (byte)0, 0x40);
                var name = Encoding.UTF8.GetString(b, 0x40, (nul < 0 ? b.Length : nul) - 0x40);
                found.Add(new Found(r.RemoteEndPoint, mac, b[0x34] | b[0x35] << 8, name, b[0x7f] != 0));
            }
        }
        return found;
    }

    /// <summary>The address this machine would send from to reach the target; 0.0.0.0 when it has none.</summary>
    private static IPAddress LocalFor(IPEndPoint to)
    {
        try
        {
            // Connecting a UDP socket only picks a route; nothing is sent.
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true };
            s.Connect(to);
            return ((IPEndPoint)s.LocalEndPoint!).Address;
        }
        catch (Exception) { return IPAddress.Any; }
    }

    private static byte[] Hello(IPAddress local, int port)
    {
        var p = new byte[0x30];
        var now = DateTimeOffset.Now;
        BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(0x08), (int)(now.Offset.TotalHours));
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(0x0c), (ushort)now.Year);
        p[0x0e] = (byte)now.Minute;
        p[0x0f] = (byte)now.Hour;
        p[0x10] = (byte)(now.Year % 100);
        p[0x11] = (byte)(now.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)now.DayOfWeek);
        p[0x12] = (byte)now.Day;
        p[0x13] = (byte)now.Month;
        var ip = local.GetAddressBytes();
        for (int i = 0; i < 4; i++) p[0x18 + i] = ip[3 - i];
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(0x1c), (ushort)port);
        p[0x26] = 6;
        int sum = 0xbeaf;
        foreach (var x in p) sum += x;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(0x20), (ushort)(sum & 0xffff));
        return p;
    }
}
