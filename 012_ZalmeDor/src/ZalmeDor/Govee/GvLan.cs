using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ZalmeDor.Govee;

/// <summary>
/// Govee's LAN control over UDP. Scans go out to the multicast group 239.255.255.250:4001 (and optionally to one
/// extra address), replies and status answers arrive on port 4002, and commands go to the device on port 4003.
/// </summary>
internal sealed class GvLan : IDisposable
{
    public record Found(string Id, string Sku, IPAddress Ip);
    public record Status(bool On, int Brightness, int R, int G, int B, int Kelvin);

    private const int ScanPort = 4001, ListenPort = 4002, DevicePort = 4003;
    private static readonly IPAddress Group = IPAddress.Parse("239.255.255.250");

    private readonly Action<string> _log;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private readonly object _gate = new();

    /// <summary>When the scan went out. Scan replies arriving more than a few seconds later are ignored.</summary>
    private DateTimeOffset _scanAt = DateTimeOffset.MinValue;

    public event Action<Found>? Seen;
    /// <summary>Answers to devStatus, from a device on this machine's local network.</summary>
    public event Action<IPAddress, Status>? StatusOf;

    /// <summary>Somebody else already has the LAN port.</summary>
    public bool Busy { get; private set; }

    /// <summary>Why listening couldn't start, or empty.</summary>
    public string Problem { get; private set; } = "";

    public GvLan(Action<string> log) => _log = log;

    /// <summary>Where else to send the scan besides the multicast group. IPv4, like everything else here.</summary>
    public IPAddress? ExtraScan { get; set; }

    /// <summary>Join the group and start listening. Safe to call repeatedly, and cheap when already running.</summary>
    public bool Start()
    {
        lock (_gate)
        {
            if (_udp is not null) return true;
            try
            {
                var u = new UdpClient(AddressFamily.InterNetwork);
                u.Client.ExclusiveAddressUse = true; // on Windows means exactly one
                // ExclusiveAddressUse must be set before Bind, so this order is needed.
                u.Client.Bind(new IPEndPoint(IPAddress.Any, ListenPort));
                try { u.JoinMulticastGroup(Group); } catch { /* no multicast-capable adapter */ }

                // SIO_UDP_CONNRESET: an ICMP port-unreachable from the last query would otherwise turn the next
                // ReceiveAsync into a WSAECONNRESET.
                try { u.Client.IOControl(unchecked((int)0x9800000C), new byte[] { 0, 0, 0, 0 }, null); } catch { }

                _udp = u;
                Busy = false;
                Problem = "";
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                _ = Task.Run(() => Receive(u, ct));
                return true;
            }
            catch (SocketException e)
            {
                // Only these two errors count as another program holding the port; anything else
                // is reported through Problem with Busy left false.
                Busy = e.SocketErrorCode is SocketError.AccessDenied or SocketError.AddressAlreadyInUse;
                Problem = Busy ? "Another program on this PC is using Govee's LAN port (4002)." : e.Message;
                _log("LAN: " + Problem);
                return false;
            }
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            // Cancelling before disposing lets Receive end through either its cancellation catch
            // or its ObjectDisposedException catch.
            _cts?.Cancel(); _cts = null;
            try { _udp?.Dispose(); } catch { }
            _udp = null;
        }
    }
    public void Dispose() => Stop();

    private async Task Receive(UdpClient u, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await u.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; /* a stray ICMP we couldn't fully suppress; just keep listening */ }

            try
            {
                var text = Encoding.UTF8.GetString(r.Buffer);
                var msg = JsonNode.Parse(text)?["msg"];
                var cmd = msg?["cmd"]?.GetValue<string>() ?? "";
                var data = msg?["data"] as JsonObject;
                // Packets without a data object are dropped, including any whose cmd is missing.
                if (data is null) continue;
                var from = r.RemoteEndPoint.Address;

                // Only trust a source address on a private or local network.
                if (!Local(from)) continue;

                if (cmd == "scan")
                {
                    // A scan reply that arrives long after the scan went out is ignored.
                    if (DateTimeOffset.UtcNow - _scanAt > TimeSpan.FromSeconds(5)) continue;
                    {
                        var id = (data["device"]?.GetValue<string>() ?? "").ToUpperInvariant();
                        var sku = data["sku"]?.GetValue<string>() ?? "";
                        if (!ValidId(id) || sku.Length > 16 || !sku.All(char.IsLetterOrDigit)) continue;
                        Seen?.Invoke(new Found(id, sku, from));
                    }
                    continue;
                }

                // Unlike scan replies, status answers have no time window. Missing fields become 0
                // through Int, and only onOff == 1 counts as on.
                if (cmd == "devStatus")
                {
                    var co = data["color"] as JsonObject;
                    StatusOf?.Invoke(r.RemoteEndPoint.Address, new Status(
                        Int(data["onOff"]) == 1, Int(data["brightness"]),
                        Int(co?["r"]), Int(co?["g"]), Int(co?["b"]), Int(data["colorTemInKelvin"])));
                }
            }
            catch { /* malformed packet */ }
        }
    }

    private static bool ValidId(string id) =>
        id.Length is >= 11 and <= 32 && id.All(c => c == ':' || Uri.IsHexDigit(c));

    internal static bool Local(IPAddress a)
    {
        // Unwraps the mapped form so the IPv4 checks below still apply.
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        if (a.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = a.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254) || b[0] == 127;
    }

    /// <summary>
    /// Missing, string or non-numeric values become 0. A double is truncated, so 99.7 gives 99.
    /// </summary>
    private static int Int(JsonNode? n) => n is JsonValue v
        ? (v.TryGetValue(out int i) ? i : v.TryGetValue(out double d) ? (int)d : 0) : 0;

    // ------------------------------------------------------- send side

    private async Task Send(IPEndPoint to, JsonObject msg)
    {
        UdpClient u;
        // The lock only guards reading _udp; the send itself runs outside it. Throws when Start
        // hasn't succeeded, so AskStatus and the commands fail, while Scan logs instead.
        lock (_gate) { u = _udp ?? throw new InvalidOperationException("LAN control isn't available."); }
        // A JsonNode can have only one parent, and Scan sends the same msg up to twice, so it is
        // cloned rather than attached directly.
        var json = new JsonObject { ["msg"] = msg.DeepClone() }.ToJsonString();
        var bytes = Encoding.UTF8.GetBytes(json);
        await u.SendAsync(bytes, bytes.Length, to);
    }

    private static JsonObject Cmd(string cmd, JsonObject data) => new() { ["cmd"] = cmd, ["data"] = data };

    public async Task Scan(IPAddress? only = null)
    {
        if (!Start()) return;
        var msg = Cmd("scan", new JsonObject { ["account_topic"] = "reserve" });
        // Set before sending so that fast replies fall inside the five-second window checked in
        // Receive.
        _scanAt = DateTimeOffset.UtcNow;

        try
        {
            // A targeted scan skips both the multicast group and ExtraScan.
            if (only != null)
            {
                await Send(new IPEndPoint(only, ScanPort), msg);
                return;
            }
            // Sent apart, so a group the network can't reach still lets the extra address be asked.
            try { await Send(new IPEndPoint(Group, ScanPort), msg); }
            catch (Exception e) { _log($"LAN scan: {e.Message}"); }
            if (ExtraScan is not null) await Send(new IPEndPoint(ExtraScan, ScanPort), msg);
        }
        catch (Exception e) { _log($"LAN scan: {e.Message}"); }
    }

    public Task AskStatus(IPAddress ip) =>
        Send(new IPEndPoint(ip, DevicePort), Cmd("devStatus", new JsonObject()));

    public Task Power(IPAddress ip, bool on) =>
        Send(new IPEndPoint(ip, DevicePort), Cmd("turn", new JsonObject { ["value"] = on ? 1 : 0 }));
    public Task Brightness(IPAddress ip, int v) =>
        Send(new IPEndPoint(ip, DevicePort), Cmd("brightness", new JsonObject { ["value"] = Math.Clamp(v, 1, 100) }));
    public Task Color(IPAddress ip, int r, int g, int b) =>
        Send(new IPEndPoint(ip, DevicePort), Cmd("colorwc", new JsonObject
        {
            ["color"] = new JsonObject { ["r"] = r, ["g"] = g, ["b"] = b }, ["colorTemInKelvin"] = 0
        }));
    public Task Kelvin(IPAddress ip, int k) =>
        Send(new IPEndPoint(ip, DevicePort), Cmd("colorwc", new JsonObject
        {
            ["color"] = new JsonObject { ["r"] = 255, ["g"] = 255, ["b"] = 255 }, ["colorTemInKelvin"] = Math.Clamp(k, 2000, 9000)
        }));
}
