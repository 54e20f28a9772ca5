/*
 * Talks to one networked device over UDP. Each request is zero-padded to 16-byte blocks and
 * AES-CBC encrypted under the current key. It is then placed behind a 56-byte header carrying two
 * checksums, sent up to three times with a 1.2-second wait each, and its reply is matched by
 * sender address and counter before being decrypted. Auth runs a handshake under the default key
 * and installs the session id and key from the reply. Call runs Auth when needed and repeats it
 * once on codes -1, -2 or -7. The plug, remote and sensor methods build family-specific payloads
 * on top of Call, and a single-permit semaphore serialises every exchange on the shared socket.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZalmeDor.Broadlink;

/// <summary>
/// One Wi-Fi smart-home device. Owns an encrypted UDP session; per-packet timeouts with a few
/// retries; answers are matched to the request (source address + counter) and everything else
/// read off the socket is discarded.
/// </summary>
public sealed class Device : IDisposable
{
    /// <summary>
    /// Replaced by Moved; the header never carries it, it is only the send target and the address
    /// replies must come from.
    /// </summary>
    public IPEndPoint Host { get; private set; }
    /// <summary>
    /// Copied as-is into each header starting at offset 42, ahead of the session id at 48.
    /// </summary>
    public byte[] MacRaw { get; }
    /// <summary>
    /// Written little-endian into header bytes 36–37 and used to pick Model.
    /// </summary>
    public int Type { get; }
    public DeviceModel Model { get; }
    public string Name { get; set; }
    /// <summary>
    /// When set, Auth throws before any traffic is sent.
    /// </summary>
    public bool Locked { get; set; }

    /// <summary>MAC hex, reversed — stays stable when the device picks up a new IP.</summary>
    public string Id => Convert.ToHexString(MacRaw.Reverse().ToArray()).ToLowerInvariant();

    /// <summary>
    /// Set only after a successful handshake; cleared by Moved and by Call on stale-key errors.
    /// </summary>
    public bool Authed { get; private set; }

    private UdpClient? _udp;
    /// <summary>
    /// Starts as the default key, is reset to it at the start of every Auth, and is replaced by the
    /// 16 bytes the handshake returns.
    /// </summary>
    private byte[] _key = DefaultKey;
    /// <summary>
    /// All zero until Auth succeeds; sent at header offset 48.
    /// </summary>
    private byte[] _sessionId = new byte[4];
    /// <summary>
    /// Random start, incremented before every packet and wrapped to 16 bits, so 0xffff becomes 0;
    /// its two bytes at 0x28–0x29 tie a reply to its request.
    /// </summary>
    private int _count = Random.Shared.Next(0, 0xffff);
    /// <summary>
    /// One permit, held across a whole send/receive so concurrent callers cannot consume each
    /// other's replies; it is not re-entrant.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public Device(IPEndPoint host, byte[] macRaw, int type, string name, bool locked)
    {
        Host = host; MacRaw = macRaw; Type = type; Model = Models.Of(type);
        Name = name; Locked = locked;
    }

    /// <summary>
    /// Only a different endpoint drops the session, so the next Call re-authenticates against the
    /// new address.
    /// </summary>
    public void Moved(IPEndPoint host)
    {
        if (!host.Equals(Host)) { Host = host; Authed = false; }
    }

    // ---- AES-128-CBC, no padding (buffers are zero-filled to 16) ----
    private byte[] Crypt(byte[] data, bool encrypt)
    {
        // Builds a new cipher per call from the current key and the fixed IV, so every message
        // starts its CBC chain from the same IV.
        using var aes = Aes.Create();
        aes.Key = _key; aes.IV = Iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.None;
        using var t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
        // Only whole blocks are transformed: a 37-byte reply body decrypts its first 32 bytes and
        // drops the rest; outgoing data is already padded.
        return t.TransformFinalBlock(data, 0, data.Length - data.Length % 16);
    }

    private static int Sum(ReadOnlySpan<byte> b)
    {
        // Seeds with 0xbeaf, adds every byte and keeps 16 bits: {1, 2} gives 0xbeb2, and an empty
        // span gives 0xbeaf.
        int s = 0xbeaf;
        foreach (byte x in b) s += x;
        return s & 0xffff;
    }

    /// <summary>One exchange, serialised per device.</summary>
    public async Task<byte[]> Exchange(byte[] payload, int command = 0x6a, CancellationToken ct = default)
    {
        // If the wait is cancelled, the exception is thrown before the try, so the unacquired
        // permit is not released.
        await _lock.WaitAsync(ct);
        try { return await ExchangeLocked(payload, command, ct); }
        finally { _lock.Release(); }
    }

    private async Task<byte[]> ExchangeLocked(byte[] payload, int command, CancellationToken ct)
    {
        _count = (_count + 1) & 0xffff;
        // Rounds up to whole blocks: 20 bytes become 32, and 0 stays 0.
        byte[] data = new byte[(payload.Length + 15) / 16 * 16];
        payload.CopyTo(data, 0);

        // 56-byte header; checksum over the padded payload, then over the finished packet
        byte[] h = new byte[56];
        new byte[] { 0x5a, 0xa5, 0xaa, 0x55, 0x5a, 0xa5, 0xaa, 0x55 }.CopyTo(h, 0);
        h[36] = (byte)(Type & 0xff); h[37] = (byte)(Type >> 8);
        h[38] = (byte)command;
        h[40] = (byte)(_count & 0xff); h[41] = (byte)(_count >> 8);
        MacRaw.CopyTo(h, 42);
        _sessionId.CopyTo(h, 48);
        // The inner checksum covers the plaintext padded payload, so it is taken before
        // encryption.
        int c = Sum(data);
        h[52] = (byte)(c & 0xff); h[53] = (byte)(c >> 8);
        byte[] pkt = h.Concat(Crypt(data, true)).ToArray();
        // Computed over the whole packet while bytes 32–33 are still zero, then stored there;
        // storing first would change the sum.
        int pc = Sum(pkt);
        pkt[32] = (byte)(pc & 0xff); pkt[33] = (byte)(pc >> 8);

        // The socket is created once on any free local port and reused; draining first discards
        // datagrams left from earlier timed-out exchanges.
        _udp ??= new UdpClient(new IPEndPoint(IPAddress.Any, 0)); Drain();

        // Every attempt resends the identical packet with the same counter, so a late answer to an
        // earlier attempt still matches.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            await _udp.SendAsync(pkt, Host, ct);
            // Ends the wait on either the caller's token or a 1200 ms timeout; only the timeout
            // case is caught below and retried.
            using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            waitCts.CancelAfter(1200);
            try
            {
                while (true)
                {
                    var res = await _udp.ReceiveAsync(waitCts.Token);
                    byte[] r = res.Buffer;
                    // Skips datagrams shorter than the 56-byte header or from another address; the
                    // sender's port is not compared.
                    if (r.Length < 0x38 || !res.RemoteEndPoint.Address.Equals(Host.Address)) continue;
                    // The counter bytes must equal the ones this request sent.
                    if (r[0x28] != h[0x28] || r[0x29] != h[0x29]) continue;
                    // Signed little-endian status at 0x22; any nonzero value throws at once
                    // without further attempts.
                    short err = BinaryPrimitives.ReadInt16LittleEndian(r.AsSpan(0x22));
                    if (err != 0) throw new BroadlinkException(ErrorText(err), err);
                    // Decrypts the body after the header; a header-only reply yields an empty
                    // array.
                    return r.Length > 0x38 ? Crypt(r[0x38..], false) : Array.Empty<byte>();
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* retry */ }
        }
        // Reached only after three timeouts; the caller's own cancellation propagates instead.
        throw new BroadlinkException("didn't answer", 0);
    }

    private void Drain()
    {
        // Reads synchronously only while data is already queued; any receive error stops draining.
        while (_udp!.Available > 0)
            try { _udp.Client.Receive(new byte[2048]); } catch { break; }
    }

    /// <summary>
    /// Maps the device's negative status codes to text; any other value becomes "error N".
    /// </summary>
    public static string ErrorText(int e) => e switch
    {
        -1 => "authentication failed", -2 => "you've been logged out", -3 => "device offline",
        -4 => "command not supported", -5 => "storage full", -6 => "structure error",
        -7 => "control key expired", -8 => "send error", -9 => "write error", -10 => "read error",
        -11 => "SSID not found", _ => "error " + e,
    };

    // ---------------- session ----------------

    public async Task Auth(CancellationToken ct = default)
    {
        // Checked before taking the lock, so a locked device never causes traffic.
        if (Locked) throw new BroadlinkException("locked in the Broadlink app: unlock it there (device settings → Lock device off)", 0);
        await _lock.WaitAsync(ct);
        try
        {
            // The handshake must go out under the default key with a zero session id.
            _key = DefaultKey; _sessionId = new byte[4];
            // Fixed 0x50-byte handshake payload: bytes 4–19 set to 0x31, single flags at 0x1e and
            // 0x2d, an ASCII label at 0x30.
            byte[] pl = new byte[0x50];
            for (int i = 4; i < 20; i++) pl[i] = 0x31;
            pl[0x1e] = 0x01; pl[0x2d] = 0x01;
            Encoding.ASCII.GetBytes("Test 1").CopyTo(pl, 0x30);
            // Calls ExchangeLocked because the lock is already held; Exchange would wait on it
            // forever.
            byte[] resp = await ExchangeLocked(pl, 0x65, ct);
            if (resp.Length < 0x14) throw new BroadlinkException("authentication failed", 0);
            // Reply bytes 0–3 become the session id and 4–19 the key, used by every later packet.
            _sessionId = resp[0..4];
            _key = resp[4..0x14];
            Authed = true;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Authenticates when needed; a stale-key status gets one fresh handshake and one resend, and a
    /// second failure propagates.
    /// </summary>
    private async Task<byte[]> Call(byte[] payload, int command = 0x6a, CancellationToken ct = default)
    {
        if (!Authed) await Auth(ct);
        try { return await Exchange(payload, command, ct); }
        catch (BroadlinkException e) when (e.Code is -0x7 or -0x1 or -0x2)
        {                                             // control key went stale → redo the handshake once
            Authed = false;
            await Auth(ct);
            return await Exchange(payload, command, ct);
        }
    }

    /// <summary>The RM commands layer: wraps data and strips the reply framing.</summary>
    private async Task<byte[]> Rm(int cmd, byte[]? data = null, CancellationToken ct = default)
    {
        data ??= Array.Empty<byte>();
        byte[] pl;
        // For Rm4 the frame is a 2-byte length of data+4, a 4-byte command, then data: a 10-byte
        // code gives a 16-byte payload with length 14.
        if (Model.Family == Family.Rm4)
        {
            pl = new byte[6 + data.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(pl.AsSpan(0, 2), (ushort)(data.Length + 4));
            BinaryPrimitives.WriteInt32LittleEndian(pl.AsSpan(2, 4), cmd);
            data.CopyTo(pl, 6);
            byte[] rp = await Call(pl, 0x6a, ct);
            if (rp.Length < 6) return Array.Empty<byte>();
            // Keeps bytes 6 up to want+2, clamped to the reply: want 10 on a 32-byte reply gives
            // rp[6..12]; want below 4 gives an empty result.
            int want = rp[0] | rp[1] << 8;
            return rp[6..Math.Clamp(want + 2, 6, rp.Length)];
        }
        // Other families send the 4-byte command then data, and the first 4 reply bytes are
        // stripped.
        pl = new byte[4 + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(pl.AsSpan(0, 4), cmd);
        data.CopyTo(pl, 4);
        byte[] rr = await Call(pl, 0x6a, ct);
        return rr.Length > 4 ? rr[4..] : Array.Empty<byte>();
    }

    public Task SendCode(byte[] code, CancellationToken ct = default) => Rm(2, code, ct);
    public Task EnterLearning(CancellationToken ct = default) => Rm(3, null, ct);
    public Task CancelLearning(CancellationToken ct = default) => Rm(0x1e, null, ct);
    public Task SweepFrequency(CancellationToken ct = default) => Rm(0x19, null, ct);
    /// <summary>
    /// True only when the first stripped byte is 1.
    /// </summary>
    public async Task<bool> CheckFrequency(CancellationToken ct = default) { var r = await Rm(0x1a, null, ct); return r.Length > 0 && r[0] == 1; }
    public Task FindRfPacket(CancellationToken ct = default) => Rm(0x1b, null, ct);

    /// <summary>The captured code, or null while the device has nothing yet.</summary>
    public async Task<byte[]?> CheckData(CancellationToken ct = default)
    {
        // Codes -10, -5 and -6 are treated as "nothing captured yet" and give null; other errors
        // propagate.
        try
        {
            var r = await Rm(4, null, ct);
            // A reply of at most 4 bytes, or one that is all zeros, counts as no capture.
            if (r.Length <= 4 || !r.Any(b => b != 0)) return null;
            return TrimCode(r);
        }
        catch (BroadlinkException e) when (e.Code is -10 or -5 or -6) { return null; }
    }

    private static byte[] TrimCode(byte[] r)
    {
        if (r.Length >= 4)
        {
            // Bytes 2–3 hold a little-endian length, and len+4 bytes are kept: 0x0100 keeps 260
            // bytes if present; otherwise the whole reply is returned.
            int len = r[2] | r[3] << 8;
            if (len > 0 && len + 4 <= r.Length) return r[..(len + 4)];
        }
        return r;
    }

    // ---------------- RM sensors ----------------

    /// <summary>Temperature and humidity, in whatever the device reported on its own rail; null where the model doesn't have it.</summary>
    public async Task<(double temp, double? humidity)?> RemoteSensors(CancellationToken ct = default)
    {
        if (Model.Family == Family.Rm4)
        {
            var r = await Rm(0x24, null, ct);
            if (r.Length < 4) return null;
            // Signed whole degrees plus hundredths: r[0]=0xFE, r[1]=50 gives -2 + 0.5 = -1.5.
            return ((sbyte)r[0] + r[1] / 100d, r[2] + r[3] / 100d);
        }
        // Rm models whose name contains "pro" report temperature in tenths and no humidity.
        if (Model.Family == Family.Rm && Model.Model.Contains("pro", StringComparison.OrdinalIgnoreCase))
        {
            var r = await Rm(0x1, null, ct);
            if (r.Length < 2) return null;
            return ((sbyte)r[0] + r[1] / 10d, null);
        }
        return null;
    }

    // ---------------- smart plugs ----------------

    public async Task SetPower(bool on, int socket = 1, CancellationToken ct = default)
    {
        switch (Model.Family)
        {
            case Family.Sp1:
            {
                // Sp1 uses its own command 0x66 with the state in byte 0.
                byte[] b = new byte[4]; b[0] = (byte)(on ? 1 : 0);
                await Call(b, 0x66, ct);
                break;
            }
            case Family.Sp3:
            {
                // Reads the current state first so the write keeps the night-light bit (value 2);
                // this costs an extra exchange.
                bool nl = (await Sp3State(ct)).nightLight;
                byte[] b = new byte[16]; b[0] = 2; b[4] = (byte)((nl ? 2 : 0) | (on ? 1 : 0));
                await Call(b, 0x6a, ct);
                break;
            }
            case Family.Sp2: case Family.Sp2s: case Family.Sp3s:
            {
                byte[] b = new byte[16]; b[0] = 2; b[4] = (byte)(on ? 1 : 0);
                await Call(b, 0x6a, ct);
                break;
            }
            case Family.Sp4: case Family.Sp4b:
                await Sp4(2, "{\"pwr\":" + (on ? 1 : 0) + "}", ct);
                break;
            case Family.Mp1:
            {
                // The shift binds after the subtraction, so socket 3 gives mask 4; out-of-range
                // sockets clamp to 1 or 4.
                int m = 1 << Math.Clamp(socket, 1, 4) - 1;     // socket n → 1,2,4,8
                byte[] b = new byte[16];
                b[0] = 13; b[2] = 0xa5; b[3] = 0xa5; b[4] = 0x5a; b[5] = 0x5a;
                // Socket 3 on gives 178+8=186 and b[14]=4; off gives 182 and b[14]=0.
                b[6] = (byte)(178 + (on ? m << 1 : m));
                b[7] = 0xc0; b[8] = 2; b[10] = 3;
                b[13] = (byte)m; b[14] = (byte)(on ? m : 0);
                await Call(b, 0x6a, ct);
                break;
            }
            default: throw new BroadlinkException("isn't a plug", 0);
        }
    }

    /// <summary>Switch states: one per socket, plus night light / led where the model has one.</summary>
    public async Task<(bool[] states, bool? aux)> GetPower(CancellationToken ct = default)
    {
        switch (Model.Family)
        {
            case Family.Sp1:
                // No query is made; Sp1 always reports off.
                return (new[] { false }, null);
            case Family.Sp2: case Family.Sp2s: case Family.Sp3s:
            {
                byte[] b = new byte[16]; b[0] = 1;
                var r = await Call(b, 0x6a, ct);
                return (new[] { r.Length > 4 && r[4] != 0 }, null);
            }
            case Family.Sp3:
            {
                var (on, nl) = await Sp3State(ct);
                return (new[] { on }, nl);
            }
            case Family.Sp4: case Family.Sp4b:
            {
                var j = await Sp4(1, "{}", ct);
                // Accepts 1 or true; a missing key reads as off and a missing "ntlight" as null.
                bool on = j?["pwr"] is JsonValue p && (p.ToString() is "1" or "true");
                bool? aux = j?["ntlight"] is JsonValue l ? l.ToString() is "1" or "true" : null;
                return (new[] { on }, aux);
            }
            case Family.Mp1:
            {
                byte[] b = new byte[16]; b[0] = 10; b[2] = 0xa5; b[3] = 0xa5; b[4] = 0x5a; b[5] = 0x5a;
                b[6] = 0xae; b[7] = 0xc0; b[8] = 1;
                var r = await Call(b, 0x6a, ct);
                // Bits 0–3 of reply byte 14 are sockets 1–4; a short reply reads as all off.
                int mask = r.Length > 14 ? r[14] : 0;
                return (new[] { (mask & 1) != 0, (mask & 2) != 0, (mask & 4) != 0, (mask & 8) != 0 }, null);
            }
            default: throw new BroadlinkException("isn't a plug", 0);
        }
    }

    private async Task<(bool on, bool nightLight)> Sp3State(CancellationToken ct)
    {
        byte[] b = new byte[16]; b[0] = 1;
        var r = await Call(b, 0x6a, ct);
        int v = r.Length > 4 ? r[4] : 0;
        // 0xff reads as on without night light; otherwise bit 0 is power and bit 1 is night light,
        // so 3 gives (true, true).
        return (v == 0xff || (v & 1) != 0, v != 0xff && (v & 2) != 0);
    }

    /// <summary>Accumulated watt-hours, or null for models without monitoring.</summary>
    public async Task<double?> GetEnergy(CancellationToken ct = default)
    {
        if (Model.Family == Family.Sp2s)
        {
            byte[] b = new byte[16]; b[0] = 4;
            var r = await Call(b, 0x6a, ct);
            // 24-bit little-endian value over 1000: bytes 0x10, 0x27, 0x00 give 10000, which is
            // 10.0.
            return r.Length < 7 ? null : (r[4] | r[5] << 8 | r[6] << 16) / 1000d;
        }
        if (Model.Family == Family.Sp3s)
        {
            byte[] b = { 8, 0, 254, 1, 5, 1, 0, 0, 0, 45 };
            var r = await Call(b, 0x6a, ct);
            if (r.Length < 8) return null;
            // The three bytes are printed as hex digits and parsed as decimal: 0x00, 0x12, 0x34
            // give 1234, which is 12.34; a digit a–f makes the parse fail and returns null.
            return int.TryParse($"{r[7]:x2}{r[6]:x2}{r[5]:x2}", out int wh) ? wh / 100d : null;
        }
        return null;
    }

    // SP4 commands ride inside a JSON envelope with its own checksum
    private async Task<JsonNode?> Sp4(int flag, string json, CancellationToken ct)
    {
        byte[] j = Encoding.UTF8.GetBytes(json);
        byte[] pl;
        // Sp4b prefixes a 2-byte length of 12 + JSON size, and its checksum covers everything
        // after that prefix, taken while checksum bytes 6–7 are still zero.
        if (Model.Family == Family.Sp4b)
        {
            pl = new byte[14 + j.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(pl.AsSpan(0, 2), (ushort)(12 + j.Length));
            pl[2] = 0xa5; pl[3] = 0xa5; pl[4] = 0x5a; pl[5] = 0x5a;
            pl[8] = (byte)flag; pl[9] = 11;
            BinaryPrimitives.WriteInt32LittleEndian(pl.AsSpan(10, 4), j.Length);
            j.CopyTo(pl, 14);
            int cs = Sum(pl.AsSpan(2));
            pl[6] = (byte)(cs & 0xff); pl[7] = (byte)(cs >> 8);
        }
        else
        {
            // Sp4 has no prefix; the checksum covers the whole payload while bytes 4–5 are zero.
            pl = new byte[12 + j.Length];
            pl[0] = 0xa5; pl[1] = 0xa5; pl[2] = 0x5a; pl[3] = 0x5a;
            pl[6] = (byte)flag; pl[7] = 11;
            BinaryPrimitives.WriteInt32LittleEndian(pl.AsSpan(8, 4), j.Length);
            j.CopyTo(pl, 12);
            int cs = Sum(pl);
            pl[4] = (byte)(cs & 0xff); pl[5] = (byte)(cs >> 8);
        }
        var r = await Call(pl, 0x6a, ct);
        int hdr = Model.Family == Family.Sp4b ? 14 : 12;
        int lpos = Model.Family == Family.Sp4b ? 10 : 8;
        // The JSON length sits at the family's offset and must fit inside the reply; a short
        // reply, bad length or unparsable JSON all give null.
        if (r.Length < hdr) return null;
        int len = BinaryPrimitives.ReadInt32LittleEndian(r.AsSpan(lpos));
        if (len <= 0 || hdr + len > r.Length) return null;
        try { return JsonNode.Parse(Encoding.UTF8.GetString(r, hdr, len)); } catch { return null; }
    }

    // ---------------- A1 environment monitor ----------------

    public async Task<JsonObject> A1Sensors(CancellationToken ct = default)
    {
        var r = await Call(new byte[] { 1 }, 0x6a, ct);
        // Thirteen bytes leave nine after stripping 4, enough for indexes 0–8 below.
        if (r.Length < 13) throw new BroadlinkException("no reading", 0);
        var d = r[4..];
        // An index past a table's end becomes an empty string.
        var light = new[] { "dark", "dim", "normal", "bright" };
        var air = new[] { "excellent", "good", "normal", "bad" };
        var noise = new[] { "quiet", "normal", "noisy" };
        return new JsonObject
        {
            ["temp"] = Math.Round((sbyte)d[0] + d[1] / 10d, 1),
            ["hum"] = Math.Round(d[2] + d[3] / 10d, 1),
            ["light"] = d[4] < light.Length ? light[d[4]] : "",
            ["air"] = d[6] < air.Length ? air[d[6]] : "",
            ["noise"] = d[8] < noise.Length ? noise[d[8]] : "",
        };
    }

    public void Dispose()
    {
        // Exceptions are swallowed and the field cleared, so a later exchange would create a new
        // socket.
        try { _udp?.Dispose(); } catch { }
        _udp = null;
    }

    /// <summary>
    /// Used until Auth installs a session key, and restored at the start of every handshake.
    /// </summary>
    private static readonly byte[] DefaultKey = { 0x43, 0x1A, 0x0C, 0x5F, 0x75, 0xa7, 0xe8, 0x74, 0x64, 0x1a, 0x66, 0x32, 0xbf, 0x8d, 0xab, 0x03 };
    /// <summary>
    /// The same IV serves both directions in every exchange.
    /// </summary>
    private static readonly byte[] Iv = { 0x56, 0x2e, 0x17, 0x99, 0x6d, 0x09, 0x3d, 0x28, 0xdd, 0xb3, 0xba, 0x69, 0x5a, 0x2e, 0x6f, 0x58 };
}
