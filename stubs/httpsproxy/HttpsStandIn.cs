// Stand-in for the internet as the hub reaches it through an https proxy: an HTTP CONNECT proxy on
// 127.0.0.1 (give the hub process HTTPS_PROXY=http://127.0.0.1:<port>) that answers, itself, for the
// weather and calendar servers (stubs/weather, stubs/calendar) and refuses every other host, so nothing
// leaves the machine. It speaks TLS with a throwaway test CA made at start, written as PEM to the file
// given; give the hub process that file as SSL_CERT_FILE so it trusts the stand-in.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Stubs.Calendar;
using Stubs.Weather;

namespace Stubs.HttpsProxy;

public sealed class HttpsStandIn : IAsyncDisposable
{
    public WeatherServer Weather { get; } = new();
    public CalendarServer Calendar { get; }
    public int Port { get; private set; }
    public string CaFile { get; }
    /// <summary>Every CONNECT target asked for, answered or refused.</summary>
    public List<string> Connects { get; } = new();

    static readonly string[] Names = [WeatherServer.MetHost, WeatherServer.NominatimHost];

    readonly CancellationTokenSource _stop = new();
    TcpListener? _listener;
    WebApplication? _app;
    int _tlsPort;

    public HttpsStandIn(string caFile, string? calendarFolder = null)
    {
        CaFile = caFile;
        Calendar = new CalendarServer(calendarFolder);
    }

    /// <summary>Starts on the given port (0 picks a free one).</summary>
    public async Task StartAsync(int port = 0)
    {
        var (ca, leaf) = MakeCertificates();
        File.WriteAllText(CaFile, ca.ExportCertificatePem() + "\n");

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, o => o.UseHttps(leaf)));
        _app = builder.Build();
        Weather.Map(_app);
        Calendar.Map(_app);
        await _app.StartAsync();
        _tlsPort = new Uri(_app.Urls.First()).Port;

        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoop);
    }

    async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener!.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    /// <summary>One proxied connection: the CONNECT head, then bytes both ways to the TLS endpoint.</summary>
    async Task Serve(TcpClient client)
    {
        using (client)
        {
            var s = client.GetStream();
            var head = await ReadHead(s);
            var first = head?.Split("\r\n")[0].Split(' ') ?? [];
            if (first.Length < 2 || first[0] != "CONNECT")
            {
                await Reply(s, "405 Method Not Allowed");
                return;
            }
            var target = first[1];
            lock (Connects) Connects.Add(target);
            var host = target.Contains(':') ? target[..target.LastIndexOf(':')] : target;
            if (!Names.Contains(host, StringComparer.OrdinalIgnoreCase) && host != CalendarServer.Host)
            {
                await Reply(s, "403 Forbidden");
                return;
            }
            using var upstream = new TcpClient();
            await upstream.ConnectAsync(IPAddress.Loopback, _tlsPort);
            await Reply(s, "200 Connection established");
            var u = upstream.GetStream();
            var a = s.CopyToAsync(u);
            var b = u.CopyToAsync(s);
            await Task.WhenAny(a, b);
        }
    }

    /// <summary>A tunnel's 200 carries no length: what follows it is the tunnel.</summary>
    static Task Reply(Stream s, string status) =>
        s.WriteAsync(Encoding.ASCII.GetBytes(status.StartsWith("200") ? $"HTTP/1.1 {status}\r\n\r\n" : $"HTTP/1.1 {status}\r\nContent-Length: 0\r\n\r\n")).AsTask();

    /// <summary>The request head up to the blank line, read a byte at a time so no tunnel bytes are taken.</summary>
    static async Task<string?> ReadHead(Stream s)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        while (sb.Length < 8192)
        {
            if (await s.ReadAsync(one) == 0) return null;
            sb.Append((char)one[0]);
            if (sb.Length >= 4 && sb[^1] == '\n' && sb[^2] == '\r' && sb[^3] == '\n' && sb[^4] == '\r') return sb.ToString();
        }
        return null;
    }

    /// <summary>A CA for this run, and one server certificate it signs for every host answered here.</summary>
    static (X509Certificate2 Ca, X509Certificate2 Leaf) MakeCertificates()
    {
        var now = DateTimeOffset.UtcNow;
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caReq = new CertificateRequest("CN=SolvaRo test CA (throwaway)", caKey, HashAlgorithmName.SHA256);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
        var ca = caReq.CreateSelfSigned(now.AddDays(-1), now.AddDays(7));

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=" + WeatherServer.MetHost, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var n in Names) san.AddDnsName(n);
        san.AddIpAddress(IPAddress.Parse(CalendarServer.Host));
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(12);
        using var signed = req.Create(ca, now.AddDays(-1), now.AddDays(6), serial);
        using var withKey = signed.CopyWithPrivateKey(key);
        var leaf = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
        return (ca, leaf);
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try { _listener?.Stop(); } catch { }
        if (_app is not null) await _app.DisposeAsync();
    }
}
