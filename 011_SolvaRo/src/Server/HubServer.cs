/*
 * Runs a loopback-only HTTP and WebSocket server that lets allowed local callers list modules,
 * reach each module's HTTP and WebSocket handlers and, when enabled, load the UI pages and their
 * socket. Listeners on IPv4 and IPv6 loopback feed an accept loop that gives each connection its
 * own task. That task reads requests one after another with an HttpReader, answers the health
 * check before any gate, checks the caller once per connection with ClientGate, then answers
 * preflights, upgrades WebSockets or routes plain requests. One cancellation source, cancelled by
 * Dispose, ends the accept loops, pending reads and module sockets.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using SolvaRo.Core;
using SolvaRo.Modules;

namespace SolvaRo.Server;

/// <summary>
/// The local server on 127.0.0.1, port HubInfo.ListenPort.
///
/// It starts on the user's own initiative (opening SolvaRo) and always binds
/// loopback only. A request that does not come from an allowed caller is refused.
/// </summary>
public sealed class HubServer : IDisposable
{
    /// <summary>
    /// "starting", "listening" or "error"; Set updates it together with Message and then raises
    /// Changed.
    /// </summary>
    public string State { get; private set; } = "starting";
    public string Message { get; private set; } = "";
    public event Action? Changed;

    /// <summary>
    /// When true, "/", "/ui", "/ui/..." and "/api/ui" skip the process gate, though a UI WebSocket
    /// still needs a local web Origin.
    /// </summary>
    public bool ServeUi { get; set; }
    /// <summary>
    /// Handler for the "/api/ui" socket; if it is null, that path gets a 404 instead of an upgrade.
    /// </summary>
    public Func<System.Net.WebSockets.WebSocket, CancellationToken, Task>? UiSocket { get; set; }

    private readonly CancellationTokenSource _cts = new();
    private readonly ModuleHost _modules;
    /// <summary>
    /// Holds every listener that started, so Dispose and a failed attempt can stop them.
    /// </summary>
    private readonly List<TcpListener> _listeners = [];
    /// <summary>
    /// Set only while the port is unavailable; it calls TryListen every 15 s until binding
    /// succeeds.
    /// </summary>
    private System.Threading.Timer? _retry;
    /// <summary>
    /// Last time each denial reason was logged, read and written under a lock because connections
    /// run on separate tasks.
    /// </summary>
    private readonly Dictionary<string, DateTime> _deniedLogged = [];

    public HubServer(ModuleHost modules) => _modules = modules;

    public void Start() => TryListen();

    private void TryListen()
    {
        // Makes timer-driven retries do nothing once a bind has succeeded.
        if (State == "listening") return;
        try
        {
            // ExclusiveAddressUse keeps another socket from binding the same address and port
            // while this one holds it; 128 is the pending-connection backlog.
            var v4 = new TcpListener(IPAddress.Loopback, HubInfo.ListenPort) { ExclusiveAddressUse = true };
            v4.Start(128);
            _listeners.Add(v4);
            _ = AcceptLoop(v4);

            // Also ::1, because localhost may resolve to ::1 first and a v4-only listener
            // behind a v6 attempt can look like the hub is simply not running.
            try
            {
                var v6 = new TcpListener(IPAddress.IPv6Loopback, HubInfo.ListenPort) { ExclusiveAddressUse = true };
                v6.Start(128);
                _listeners.Add(v6);
                _ = AcceptLoop(v6);
            }
            catch
            {
                // No IPv6 on this machine is fine. IPv4 still works.
            }

            // Once listening, the retry timer is no longer needed.
            _retry?.Dispose();
            _retry = null;
            Set("listening", $"");
            Log.Write($"server: listening on 127.0.0.1:{HubInfo.ListenPort}");
        }
        catch (SocketException ex)
        {
            // Clearing the list keeps Dispose and the next attempt from touching listeners from a
            // failed try.
            foreach (var l in _listeners)
                try { l.Stop(); } catch { }
            _listeners.Clear();

            // Usually a stale copy of the hub is still running. Say which process holds the port,
            // so the user knows what to close rather than seeing a download fail silently.
            var holder = TcpTable.ListenerPid(HubInfo.ListenPort);
            // Uses the first entry of the holder's process chain, the same entry ClientGate
            // reports as the caller.
            var who = holder > 0
                ? ProcessTree.Chain(holder).Select(p => p.Name).FirstOrDefault()
                : null;
            Set("error", who is null
                ? $"Port {HubInfo.ListenPort} is not available ({ex.SocketErrorCode})."
                : $"Port {HubInfo.ListenPort} is in use by {who}. Built-in modules can't serve widgets until it's free.");
            // After logging, a 15 s repeating timer is created once (??= keeps a single timer
            // across repeated failures), and it calls TryListen until it succeeds.
            Log.Write($"server: {Message}");

            // The other SolvaRo may exit a moment later. Keep trying instead of coming back only
            // on the next launch.
            _retry ??= new System.Threading.Timer(_ => TryListen(), null, 15000, 15000);
        }
    }

    private void Set(string state, string message)
    {
        State = state;
        Message = message;
        // A throwing subscriber is swallowed so it cannot break the listen or retry path.
        try { Changed?.Invoke(); } catch { }
    }

    private async Task AcceptLoop(TcpListener listener)
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation or a disposed listener ends the loop; a socket error on one accept only
            // skips that connection.
            try { client = await listener.AcceptTcpClientAsync(_cts.Token); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            // Each connection gets its own task, so a slow client never holds up accepting the
            // next one.
            _ = Task.Run(() => HandleConnectionAsync(client));
        }
    }

    private async Task HandleConnectionAsync(TcpClient tcp)
    {
        // Disposes the TcpClient on every exit path, including breaks out of the request loop.
        using var _ = tcp;
        try
        {
            tcp.NoDelay = true;
            var stream = tcp.GetStream();
            var remote = (IPEndPoint)tcp.Client.RemoteEndPoint!;
            var local = (IPEndPoint)tcp.Client.LocalEndPoint!;
            var reader = new HttpReader(stream);
            // Filled lazily, so a health request never triggers a process lookup, and reused for
            // every later request on this connection.
            ClientGate.Decision? gate = null;
            var count = 0;

            for (; ; )
            {
                // The first request must arrive within 15 s and each later one within 30 s. A
                // timeout, close or malformed request gives null and ends the connection.
                var req = await reader.ReadAsync(TimeSpan.FromSeconds(count == 0 ? 15 : 30), _cts.Token);
                if (req is null) break; // closed or idle
                // Health is answered before the gate so any local caller can see whether the hub
                // runs and which version it is.
                if (req.Path == "/api/health")
                {
                    var h = new JsonObject
                    {
                        ["ok"] = true,
                        ["app"] = "SolvaRo",
                        ["version"] = HubInfo.Version,
                        ["edition"] = Edition.Current?.Stem,
                    };
                    await Http.WriteAsync(stream, req, 200, Encoding.UTF8.GetBytes(h.ToJsonString()),
                        "application/json; charset=utf-8");
                    if (!req.KeepAlive) break;
                    count++;
                    continue;
                }

                gate ??= ClientGate.CheckProcess(remote, local, HubInfo.DeveloperMode);
                // UI paths skip the process gate entirely; only the Origin check below still
                // applies to them, and only for WebSockets.
                var ui = ServeUi && (req.Path == "/" || req.Path.StartsWith("/ui", StringComparison.Ordinal) || req.Path == "/api/ui");
                // A browser opens a WebSocket from any page without asking, so the UI socket is only
                // open without the process gate to pages from this machine (the same rules a
                // developer-mode caller gets: no "null" or non-web origins).
                if (ui && req.IsWebSocket && !ClientGate.OriginAllowed(req.Header("Origin"), viaDeveloperMode: true))
                    ui = false;
                // A non-UI request needs both an allowed process and an Origin that passes under
                // that decision's developer-mode rules.
                if (!ui && (!gate.Allowed || !ClientGate.OriginAllowed(req.Header("Origin"), gate.ViaDeveloperMode)))
                {
                    // If the process passed, the refusal can only have come from the Origin check,
                    // so the log names the origin.
                    var reason = gate.Allowed
                        ? $"a web page's origin ({req.Header("Origin")})"
                        : gate.Reason!;
                    LogDenied(reason, req.Path);

                    if (req.IsWebSocket)
                    {
                        // A refused WebSocket is accepted and then closed with 4403, so the client
                        // receives a close code and reason.
                        var denied = await Http.AcceptWebSocketAsync(stream, req);
                        if (denied is not null) await CloseWith(denied, 4403, "Not allowed");
                        break;
                    }
                    var body = new JsonObject
                    {
                        ["error"] = "forbidden",
                        ["reason"] = "Only iCUE, SysaLor and SolvaRo may connect. To preview a widget in a browser, " +
                                     "start SolvaRo with --developer and open the widget from localhost.",
                    };
                    // Clearing KeepAlive before the write matches the break below: the connection
                    // ends after the 403.
                    req.KeepAlive = false;
                    await Http.WriteAsync(stream, req, 403, Encoding.UTF8.GetBytes(body.ToJsonString()),
                        "application/json; charset=utf-8");
                    break;
                }

                // CORS preflight: the widget page can be served from another origin while calling
                // localhost, which is cross-origin. The actual walled content is still decided by
                // the gate above; this only answers the browser's permission question.
                if (req.Method == "OPTIONS")
                {
                    // Preflights are answered only after the gate, so a refused caller gets a 403
                    // even for OPTIONS. Allow-Headers echoes the requested headers and falls back
                    // to Content-Type.
                    await Http.WriteAsync(stream, req, 204, Array.Empty<byte>(), "text/plain",
                        new Dictionary<string, string>
                        {
                            ["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS",
                            ["Access-Control-Allow-Headers"] = req.Header("Access-Control-Request-Headers") ?? "Content-Type",
                            // Chrome's Private Network Access: a public page calling localhost
                            // needs this answer in the pre-flight, or the request is blocked.
                            ["Access-Control-Allow-Private-Network"] = "true",
                            ["Access-Control-Max-Age"] = "600",
                        });
                    if (!req.KeepAlive) break;
                    count++;
                    continue;
                }

                // An upgraded socket takes over the stream, so the request loop ends after it.
                if (req.IsWebSocket)
                {
                    await UpgradeAsync(stream, req, gate);
                    break;
                }

                await RouteAsync(stream, req, gate);
                if (!req.KeepAlive) break;
                count++;
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Write($"server: {ex}");
        }
    }

    /// <summary>
    /// Tries in order the module list, module paths under "/m/", the UI redirect and UI files, and
    /// otherwise answers 404.
    /// </summary>
    private async Task RouteAsync(Stream stream, HttpRequestData req, ClientGate.Decision gate)
    {
        var path = req.Path;

        if (path == "/api/modules" && req.Method == "GET")
        {
            var list = new JsonArray();
            foreach (var m in _modules.All)
            {
                // Joins each module's stored settings (installed, enabled) with its live status.
                var s = Settings.Module(m.Info.Id);
                list.Add(new JsonObject
                {
                    ["id"] = m.Info.Id,
                    ["name"] = m.Info.Name,
                    ["version"] = ModuleHost.VersionOf(m),
                    ["installed"] = s.Installed,
                    ["enabled"] = s.Enabled,
                    ["state"] = m.Status.State.ToString().ToLowerInvariant(),
                    ["message"] = m.Status.Message,
                });
            }
            await Http.WriteAsync(stream, req, 200,
                Encoding.UTF8.GetBytes(new JsonObject { ["modules"] = list }.ToJsonString()),
                "application/json; charset=utf-8");
            return;
        }

        if (path.StartsWith("/m/", StringComparison.Ordinal))
        {
            // Splits "/m/clock/api/x" into id "clock" and sub "/api/x"; "/m/clock" gives id
            // "clock" and sub "/".
            var rest = path[3..];
            var slash = rest.IndexOf('/');
            var id = slash < 0 ? rest : rest[..slash];
            var sub = slash < 0 ? "/" : rest[slash..];
            if (_modules.Find(id) is not HubModule m)
            {
                await Http.WriteJsonAsync(stream, req, 404, new JsonObject { ["error"] = "no module '" + id + "'" });
                return;
            }
            if (!m.IsRunning)
            {
                await Http.WriteJsonAsync(stream, req, 503,
                    new JsonObject { ["error"] = "module is off", ["module"] = id, ["open"] = "solvaro://module/" + id });
                return;
            }

            // The module answers through a callback bound to this stream and request; gate.Host
            // tells it which host is calling.
            var hr = new HubRequest(req.Method, sub, req.Query, req.Headers, req.Body, gate.Host,
                (status, body, type, headers) => Http.WriteAsync(stream, req, status, body, type, headers));
            try
            {
                await m.HandleHttpAsync(hr);
            }
            catch (Exception ex)
            {
                Log.Write($"[{id}] http {sub}: {ex}");
                // A 500 is written only if the module had not already responded, so the stream
                // never carries two responses.
                if (!hr.Responded)
                    await Http.WriteJsonAsync(stream, req, 500, new JsonObject { ["error"] = ex.Message });
                return;
            }
            // A module that returns without responding leads to a 404.
            if (!hr.Responded)
                await Http.WriteJsonAsync(stream, req, 404, new JsonObject { ["error"] = "not found" });
            return;
        }

        if (ServeUi)
        {
            if (path == "/" || path == "/ui")
            {
                // Redirects to "/ui/" so relative links in index.html resolve under /ui/.
                await Http.WriteAsync(stream, req, 302, [], "text/plain",
                    new Dictionary<string, string> { ["Location"] = "/ui/" }, keepAlive: false);
                return;
            }
        }
        if (ServeUi && path.StartsWith("/ui/", StringComparison.Ordinal))
        {
            // Unescaping before the containment check means encoded separators or dots are
            // resolved too. "/ui/css/app.css" gives "css/app.css", and "/ui/" gives index.html.
            var rel = Uri.UnescapeDataString(path[4..]);
            if (rel.Length == 0) rel = "index.html";
            var root = Path.GetFullPath(Paths.UiDir) + Path.DirectorySeparatorChar;
            var file = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            // Never let a page read a file outside the UI directory.
            if (file.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(file))
            {
                await Http.WriteAsync(stream, req, 200, await File.ReadAllBytesAsync(file),
                    MimeTypes.For(file),
                    new Dictionary<string, string> { ["Cache-Control"] = "no-cache" }, keepAlive: false);
                return;
            }
        }

        await Http.WriteJsonAsync(stream, req, 404, new JsonObject { ["error"] = "not found" });
    }

    private async Task UpgradeAsync(Stream stream, HttpRequestData req, ClientGate.Decision gate)
    {
        // Trimming lets "/api/ui/" and "/m/clock/" match like their unslashed forms.
        var path = req.Path.TrimEnd('/');
        if (ServeUi && path == "/api/ui" && UiSocket is not null)
        {
            // The socket used by the UI pages served from here.
            if (await Http.AcceptWebSocketAsync(stream, req) is { } su)
                await UiSocket(su, _cts.Token);
            return;
        }

        if (path.StartsWith("/m/", StringComparison.Ordinal))
        {
            var ws = await Http.AcceptWebSocketAsync(stream, req);
            if (ws is null) return;
            // The whole rest of the path is the module id, so "/m/clock" looks up "clock", while
            // "/m/clock/x" looks up "clock/x".
            if (_modules.Find(path[3..]) is not HubModule m)
            {
                await CloseWith(ws, 4404, "No such module in this SolvaRo");
                return;
            }
            if (!m.IsRunning)
            {
                await CloseWith(ws, 4409, "Module is off in SolvaRo");
                return;
            }
            // When the module finishes with the client, the socket is closed with 1001 (going
            // away).
            var client = new HubClient(ws, gate.Host, req.Query, gate.ViaDeveloperMode);
            await m.RunClientAsync(client, _cts.Token);
            await client.CloseAsync(1001, "");
            return;
        }

        await Http.WriteJsonAsync(stream, req, 404,
            new JsonObject { ["error"] = "no WebSocket at " + req.Path });
    }

    /// <summary>
    /// Gives the close handshake at most 3 s and always disposes the socket. Codes 4403, 4404 and
    /// 4409 sit in the 4000–4999 range WebSocket reserves for applications.
    /// </summary>
    private static async Task CloseWith(System.Net.WebSockets.WebSocket ws, int code, string reason)
    {
        try
        {
            using var t = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await ws.CloseAsync((System.Net.WebSockets.WebSocketCloseStatus)code, reason, t.Token);
        }
        catch { }
        finally { ws.Dispose(); }
    }

    private void LogDenied(string reason, string path)
    {
        // Avoid one log line per poll when something keeps trying.
        lock (_deniedLogged)
        {
            // Keyed by reason only, so different paths refused for the same reason share one
            // 10-minute window.
            if (_deniedLogged.TryGetValue(reason, out var at) && DateTime.Now - at < TimeSpan.FromMinutes(10))
                return;
            _deniedLogged[reason] = DateTime.Now;
        }
        Log.Write($"server: refused {path}: {reason}");
    }

    public void Dispose()
    {
        // Cancelling first ends the accept loops, pending reads and module sockets; stopping the
        // listeners releases the port.
        _cts.Cancel();
        _retry?.Dispose();
        foreach (var l in _listeners)
            try { l.Stop(); } catch { }
    }
}

/// <summary>
/// One parsed request. Path is the target without its query, and KeepAlive stays settable so the
/// deny path can end the connection.
/// </summary>
public sealed class HttpRequestData
{
    public string Method { get; init; } = "GET";
    public string Target { get; init; } = "/";
    public string Path { get; init; } = "/";
    public IReadOnlyDictionary<string, string> Query { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();
    public byte[] Body { get; init; } = [];
    public bool KeepAlive { get; set; }

    public string? Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;
    /// <summary>
    /// Both headers are matched by substring, so "Connection: keep-alive, Upgrade" counts.
    /// </summary>
    public bool IsWebSocket =>
        (Header("Upgrade") ?? "").Contains("websocket", StringComparison.OrdinalIgnoreCase) &&
        (Header("Connection") ?? "").Contains("upgrade", StringComparison.OrdinalIgnoreCase);
}

/// <summary>A small HTTP/1.1 reader, just enough for a local API. No dependency on an
/// HTTP server framework.</summary>
internal sealed class HttpReader
{
    /// <summary>
    /// Caps the header block at 32 KiB and a body at 4 MiB; a larger one makes ReadAsync return
    /// null.
    /// </summary>
    private const int MaxHeader = 32 * 1024;
    private const int MaxBody = 4 * 1024 * 1024;
    private readonly Stream _stream;
    private byte[] _buf = new byte[16 * 1024];
    /// <summary>
    /// _start.._end marks the unread bytes. They survive between calls, so bytes of a pipelined
    /// next request are kept.
    /// </summary>
    private int _start, _end;

    public HttpReader(Stream stream) => _stream = stream;

    public async Task<HttpRequestData?> ReadAsync(TimeSpan timeout, CancellationToken ct)
    {
        // The linked source ends the read on either the server's shutdown or this request's
        // timeout.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            int headerEnd;
            // Searches only the unread region; the index is relative to _start, so it is shifted
            // back afterwards.
            while ((headerEnd = _buf.AsSpan(_start, _end - _start).IndexOf("\r\n\r\n"u8)) < 0)
            {
                // An unterminated header block of 32 KiB or more is given up on.
                if (_end - _start >= MaxHeader) return null;
                if (!await FillAsync(cts.Token)) return null;
            }
            headerEnd += _start;
            var head = Encoding.ASCII.GetString(_buf, _start, headerEnd - _start);
            _start = headerEnd + 4;

            var lines = head.Split("\r\n");
            // "GET /m/clock?x=1 HTTP/1.1" splits into method, target and version.
            var first = lines[0].Split(' ');
            if (first.Length < 3) return null;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon <= 0) continue;
                var k = lines[i][..colon].Trim();
                var v = lines[i][(colon + 1)..].Trim();
                // Repeated headers are joined with ", "; names match case-insensitively.
                headers[k] = headers.TryGetValue(k, out var prev) ? prev + ", " + v : v;
            }
            var length = 0;
            // The body length comes only from Content-Length: absent means an empty body, and an
            // unparsable, negative or oversized value ends the connection.
            if (headers.TryGetValue("Content-Length", out var cl) &&
                (!int.TryParse(cl, out length) || length < 0 || length > MaxBody))
                return null;

            while (_end - _start < length)
                if (!await FillAsync(cts.Token)) return null;
            // Copied out, because the buffer is compacted and reused by later reads.
            var body = _buf.AsSpan(_start, length).ToArray();
            _start += length;

            var target = first[1];
            var q = target.IndexOf('?');
            var path = q < 0 ? target : target[..q];
            var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (q >= 0)
                foreach (var pair in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var eq = pair.IndexOf('=');
                    // '+' becomes a space before unescaping, so "a+b%2B" gives "a b+"; a repeated
                    // key keeps its last value.
                    var k = Uri.UnescapeDataString((eq < 0 ? pair : pair[..eq]).Replace('+', ' '));
                    var v = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
                    query[k] = v;
                }

            var version = first[2];
            var conn = headers.TryGetValue("Connection", out var c) ? c : "";
            // HTTP/1.1 stays open unless Connection says close; other versions stay open only with
            // keep-alive.
            var keep = version == "HTTP/1.1"
                ? !conn.Contains("close", StringComparison.OrdinalIgnoreCase)
                : conn.Contains("keep-alive", StringComparison.OrdinalIgnoreCase);

            return new HttpRequestData
            {
                Method = first[0].ToUpperInvariant(),
                Target = target,
                Path = path,
                Query = query,
                Headers = headers,
                Body = body,
                KeepAlive = keep,
            };
        }
        catch (OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Reads more bytes into the buffer. When the buffer is full, consumed bytes are moved out
    /// first and it doubles only if nothing can be moved: with 16 KiB, _start 10000 and _end 16384,
    /// 6384 bytes move to the front. It returns false when the peer has closed.
    /// </summary>
    private async Task<bool> FillAsync(CancellationToken ct)
    {
        // If everything has been consumed, starting over at zero avoids a copy.
        if (_start > 0 && _start == _end) _start = _end = 0;
        if (_end == _buf.Length)
        {
            if (_start > 0)
            {
                Buffer.BlockCopy(_buf, _start, _buf, 0, _end - _start);
                _end -= _start;
                _start = 0;
            }
            else Array.Resize(ref _buf, _buf.Length * 2);
        }
        var n = await _stream.ReadAsync(_buf.AsMemory(_end), ct);
        if (n <= 0) return false;
        _end += n;
        return true;
    }
}
