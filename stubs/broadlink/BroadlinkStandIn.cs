// Stand-in for a Broadlink Wi-Fi device (RM remotes, SP/MP plugs, the A1 sensor) on its own loopback address, UDP
// port 80: it answers the discovery hello, the encrypted login (command 0x65) and the encrypted device commands
// (0x6a, 0x66) the way the real devices frame them: 0x38-byte header, 0xbeaf checksums, AES-128-CBC with the
// published initial key until login hands out a session key. A remote learns a fixed code a moment after learning
// starts (RF after its sweep finds a carrier), remembers every code it is told to send, and plugs keep their sockets.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Stubs.Broadlink;

public sealed class BroadlinkDevice : IDisposable
{
    public static readonly byte[] InitialKey = { 0x43, 0x1A, 0x0C, 0x5F, 0x75, 0xa7, 0xe8, 0x74, 0x64, 0x1a, 0x66, 0x32, 0xbf, 0x8d, 0xab, 0x03 };
    static readonly byte[] Iv = { 0x56, 0x2e, 0x17, 0x99, 0x6d, 0x09, 0x3d, 0x28, 0xdd, 0xb3, 0xba, 0x69, 0x5a, 0x2e, 0x6f, 0x58 };

    /// <summary>Kind → device type id as the device reports it.</summary>
    public static readonly Dictionary<string, int> Types = new()
    {
        ["rm"] = 10039, ["rmpro"] = 10026, ["rm4"] = 20954, ["rm4pro"] = 24614, ["sp2"] = 10016, ["mp1"] = 20149, ["a1"] = 10004,
    };

    public IPEndPoint EndPoint { get; }
    public string Kind { get; }
    public int Type { get; }
    /// <summary>The MAC as it travels (byte order of the hello answer).</summary>
    public byte[] Mac { get; }
    public string Name { get; set; }
    public bool Locked { get; set; }
    /// <summary>Answers nothing at all while set.</summary>
    public bool Silent { get; set; }
    /// <summary>The next device command is refused with this error code (e.g. -7), once.</summary>
    public int FailNext { get; set; }
    /// <summary>What a remote learns, IR or RF.</summary>
    public byte[] LearnCode { get; set; } = { 0x26, 0x00, 0x08, 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };
    public byte[] RfCode { get; set; } = { 0xb2, 0x00, 0x06, 0x00, 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0xff };
    /// <summary>How long after learning starts (or the sweep starts) something is caught.</summary>
    public int LearnDelayMs { get; set; } = 1500;
    public bool[] Sockets { get; } = new bool[4];

    /// <summary>Codes the device was told to send, trimmed to their own length.</summary>
    public ConcurrentQueue<byte[]> SentCodes { get; } = new();
    /// <summary>(command, decrypted payload) of every accepted device command, logins included.</summary>
    public ConcurrentQueue<(int Cmd, byte[] Payload)> Commands { get; } = new();
    public int Logins => _logins;

    readonly UdpClient _udp;
    readonly CancellationTokenSource _cts = new();
    readonly object _gate = new();
    byte[] _key = InitialKey;
    byte[] _session = new byte[4];
    bool _authed;
    int _logins;
    DateTime _learnAt = DateTime.MaxValue, _sweepAt = DateTime.MaxValue;
    bool _rf;

    BroadlinkDevice(IPAddress address, string kind, string name, byte[] mac)
    {
        Kind = kind; Type = Types[kind]; Name = name; Mac = mac;
        _udp = new UdpClient(new IPEndPoint(address, 80));
        EndPoint = (IPEndPoint)_udp.Client.LocalEndPoint!;
        _ = Task.Run(Loop);
    }

    public static BroadlinkDevice Start(IPAddress address, string kind, string? name = null)
    {
        var b = address.GetAddressBytes();
        var mac = new byte[] { 0x34, 0xea, 0x34, b[1], b[2], b[3] };
        return new BroadlinkDevice(address, kind, name ?? kind.ToUpperInvariant() + " stand-in", mac);
    }

    async Task Loop()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(_cts.Token); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            if (Silent) continue;
            byte[]? answer;
            try { answer = r.Buffer.Length == 0x30 ? Hello(r.Buffer) : Command(r.Buffer); }
            catch (Exception) { answer = null; }
            if (answer is not null)
                try { await _udp.SendAsync(answer, r.RemoteEndPoint); } catch (SocketException) { }
        }
    }

    static int Sum(ReadOnlySpan<byte> b)
    {
        int s = 0xbeaf;
        foreach (var x in b) s += x;
        return s & 0xffff;
    }

    static bool ChecksumOk(byte[] p, int at)
    {
        int want = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at));
        var copy = (byte[])p.Clone();
        copy[at] = 0; copy[at + 1] = 0;
        return Sum(copy) == want;
    }

    byte[]? Hello(byte[] p)
    {
        if (p[0x26] != 6 || !ChecksumOk(p, 0x20)) return null;
        var a = new byte[0x80];
        a[0x26] = 7;
        BinaryPrimitives.WriteUInt16LittleEndian(a.AsSpan(0x34), (ushort)Type);
        Mac.CopyTo(a, 0x3a);
        var name = Encoding.UTF8.GetBytes(Name);
        name.AsSpan(0, Math.Min(name.Length, 0x3e)).CopyTo(a.AsSpan(0x40));
        a[0x7f] = (byte)(Locked ? 1 : 0);
        BinaryPrimitives.WriteUInt16LittleEndian(a.AsSpan(0x20), (ushort)Sum(a));
        return a;
    }

    static byte[] Crypt(byte[] key, byte[] data, bool encrypt)
    {
        using var aes = Aes.Create();
        aes.Key = key; aes.IV = Iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.None;
        using var t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
        return t.TransformFinalBlock(data, 0, data.Length);
    }

    byte[]? Command(byte[] p)
    {
        if (p.Length < 0x38 || (p.Length - 0x38) % 16 != 0) return null;
        if (!p.AsSpan(0, 8).SequenceEqual(new byte[] { 0x5a, 0xa5, 0xaa, 0x55, 0x5a, 0xa5, 0xaa, 0x55 })) return null;
        if (!ChecksumOk(p, 0x20) || !p.AsSpan(0x2a, 6).SequenceEqual(Mac)) return null;
        int cmd = p[0x26];
        lock (_gate)
        {
            var login = cmd == 0x65;
            if (!login && (!_authed || !p.AsSpan(0x30, 4).SequenceEqual(_session)))
                return Answer(p, -7, InitialKey, Array.Empty<byte>());
            var key = login ? InitialKey : _key;
            var payload = Crypt(key, p[0x38..], false);
            if (Sum(payload) != BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(0x34))) return Answer(p, -6, key, Array.Empty<byte>());
            if (login)
            {
                Commands.Enqueue((cmd, payload));
                _session = RandomNumberGenerator.GetBytes(4);
                var fresh = RandomNumberGenerator.GetBytes(16);
                var a = Answer(p, 0, InitialKey, _session.Concat(fresh).Concat(new byte[12]).ToArray());
                _key = fresh; _authed = true; _logins++;
                return a;
            }
            if (FailNext != 0)
            {
                var err = FailNext; FailNext = 0;
                if (err == -7) _authed = false;
                return Answer(p, err, _key, Array.Empty<byte>());
            }
            Commands.Enqueue((cmd, payload));
            var (code, reply) = Handle(cmd, payload);
            return Answer(p, code, _key, reply);
        }
    }

    byte[] Answer(byte[] req, int err, byte[] key, byte[] payload)
    {
        var data = new byte[(payload.Length + 15) / 16 * 16];
        payload.CopyTo(data, 0);
        var h = new byte[0x38];
        req.AsSpan(0, 8).CopyTo(h);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(0x24), (ushort)Type);
        h[0x26] = req[0x26];
        h[0x28] = req[0x28]; h[0x29] = req[0x29];
        Mac.CopyTo(h, 0x2a);
        _session.CopyTo(h, 0x30);
        BinaryPrimitives.WriteInt16LittleEndian(h.AsSpan(0x22), (short)err);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(0x34), (ushort)Sum(data));
        var pkt = h.Concat(data.Length > 0 ? Crypt(key, data, true) : data).ToArray();
        BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(0x20), (ushort)Sum(pkt));
        return pkt;
    }

    static byte[] Trim(byte[] code)
    {
        if (code.Length < 4) return code;
        int len = code[2] | code[3] << 8;
        return len > 0 && len + 4 <= code.Length ? code[..(len + 4)] : code;
    }

    (int err, byte[] reply) Handle(int cmd, byte[] pl)
    {
        if (Kind.StartsWith("rm"))
        {
            bool rm4 = Kind.StartsWith("rm4");
            int op = rm4 ? BinaryPrimitives.ReadInt32LittleEndian(pl.AsSpan(2)) : BinaryPrimitives.ReadInt32LittleEndian(pl);
            var data = rm4 ? pl[6..Math.Min(pl.Length, BinaryPrimitives.ReadUInt16LittleEndian(pl) + 2)] : pl[4..];
            var (err, outData) = Remote(op, data);
            if (err != 0) return (err, Array.Empty<byte>());
            if (!rm4) return (0, BitConverter.GetBytes(op).Concat(outData).ToArray());
            var r = new byte[6 + outData.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(r, (ushort)(4 + outData.Length));
            BinaryPrimitives.WriteInt32LittleEndian(r.AsSpan(2), op);
            outData.CopyTo(r, 6);
            return (0, r);
        }
        switch (Kind)
        {
            case "sp2":
            {
                if (pl[0] == 2) Sockets[0] = (pl[4] & 1) != 0;
                else if (pl[0] != 1) return (-4, Array.Empty<byte>());
                var r = new byte[16]; r[0] = pl[0]; r[4] = (byte)(Sockets[0] ? 1 : 0);
                return (0, r);
            }
            case "mp1":
            {
                if (pl[0] == 13)
                {
                    int m = pl[13];
                    if (m is not (1 or 2 or 4 or 8) || pl[6] != (byte)(178 + (pl[14] != 0 ? m << 1 : m))) return (-6, Array.Empty<byte>());
                    int i = System.Numerics.BitOperations.Log2((uint)m);
                    Sockets[i] = pl[14] != 0;
                }
                else if (pl[0] != 10) return (-4, Array.Empty<byte>());
                var r = new byte[16]; r[0] = pl[0];
                r[14] = (byte)((Sockets[0] ? 1 : 0) | (Sockets[1] ? 2 : 0) | (Sockets[2] ? 4 : 0) | (Sockets[3] ? 8 : 0));
                return (0, r);
            }
            case "a1":
                // Every reading is the same fixed payload, unlike a real sensor, whose values
                // follow what it measures.
                if (pl[0] != 1) return (-4, Array.Empty<byte>());
                // 22.5 °C, 41.0 %, normal light, good air, quiet.
                return (0, new byte[] { 1, 0, 0, 0, 22, 5, 41, 0, 2, 0, 1, 0, 0, 0, 0, 0 });
        }
        return (-4, Array.Empty<byte>());
    }

    (int err, byte[] data) Remote(int op, byte[] data)
    {
        var now = DateTime.UtcNow;
        switch (op)
        {
            // These sensor reads answer fixed bytes whatever the room, unlike a real device, which
            // reports what it measures.
            case 1 when Kind == "rmpro": return (0, new byte[] { 21, 5 });
            case 0x24 when Kind.StartsWith("rm4"): return (0, new byte[] { 23, 40, 48, 20 });
            // The code is only queued in SentCodes and nothing is transmitted, unlike a real
            // remote, which sends the signal.
            case 2: SentCodes.Enqueue(Trim(data)); return (0, Array.Empty<byte>());
            case 3: _learnAt = now; _rf = false; return (0, Array.Empty<byte>());
            case 4:
                // Learning catches nothing from the air. Once LearnDelayMs has passed, it always
                // hands back the fixed LearnCode or RfCode, unlike a real remote, which returns
                // the signal it received.
                if (now - _learnAt < TimeSpan.FromMilliseconds(LearnDelayMs)) return (-10, Array.Empty<byte>());
                _learnAt = DateTime.MaxValue;
                return (0, _rf ? RfCode : LearnCode);
            case 0x19 when Kind.EndsWith("pro"): _sweepAt = now; return (0, Array.Empty<byte>());
            // The sweep reports a carrier once LearnDelayMs has passed, whatever is actually on
            // the air, unlike a real device, which reports only a carrier it detected.
            case 0x1a when Kind.EndsWith("pro"): return (0, new byte[] { (byte)(now - _sweepAt >= TimeSpan.FromMilliseconds(LearnDelayMs) ? 1 : 0) });
            case 0x1b when Kind.EndsWith("pro"): _learnAt = now; _rf = true; return (0, Array.Empty<byte>());
            case 0x1e: _learnAt = _sweepAt = DateTime.MaxValue; return (0, Array.Empty<byte>());
        }
        return (-4, Array.Empty<byte>());
    }

    public void Dispose()
    {
        _cts.Cancel();
        _udp.Dispose();
    }
}
