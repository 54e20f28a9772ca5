/*
 * Accepts TCP connections on the loopback interface, performs the WebSocket opening handshake by
 * hand, and wraps each upgraded socket in a WsConn. TryStart binds the port and starts an accept
 * loop that never ends. Each client is served on its own task: the request head is read, the
 * origin is checked, a 403 or 426 reply is sent on refusal, and otherwise the 101 reply is sent.
 * The connection and request path are then handed to the onConnect callback, and the connection
 * runs until it closes. WsConn separates the two directions: any thread may queue text on a
 * channel that one send loop drains, while Run reads frames and rebuilds whole messages.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace DeckordHelper;

/// <summary>
/// The widget relay's listener: a WebSocket server on 127.0.0.1 only. Each upgrade request passes
/// <see cref="HubHosting.Allows"/> first. Shared by the helpers (linked into LaunchifyHelper).
/// </summary>
sealed class WsServer
{
    readonly TcpListener _listener;
    readonly Action<WsConn, string> _onConnect;

    /// <summary>
    /// Private, so TryStart is the only way to create a server.
    /// </summary>
    WsServer(TcpListener listener, Action<WsConn, string> onConnect)
    {
        _listener = listener;
        _onConnect = onConnect;
    }

    /// <summary>Binds the port, or returns null while something else holds it.</summary>
    public static WsServer? TryStart(int port, Action<WsConn, string> onConnect)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
        }
        catch (SocketException ex)
        {
            Log.Write($"Port {port} busy: {ex.Message}");
            return null;
        }
        var server = new WsServer(listener, onConnect);
        // The accept loop is not awaited; it runs for as long as the process does.
        _ = server.AcceptLoop();
        return server;
    }

    async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception ex)
            {
                Log.Write("Accept failed: " + ex.Message);
                // After a failed accept it waits a second, so a listener that keeps failing
                // doesn't spin the loop.
                await Task.Delay(1000);
                continue;
            }
            // Serve is not awaited, so one slow client never holds up accepting the next; Serve
            // catches its own exceptions.
            _ = Serve(client);
        }
    }

    async Task Serve(TcpClient client)
    {
        // Disposing the client when Serve ends also closes the stream under the WebSocket.
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var request = await ReadRequest(stream);
                if (request == null) return;
                var (path, headers) = request.Value;

                headers.TryGetValue("origin", out var origin);
                // The origin check comes before the upgrade check, so a refused origin always gets
                // 403, even for a request that isn't an upgrade. A missing Origin header is
                // checked as an empty string.
                if (!HubHosting.Allows(client.Client.LocalEndPoint!, client.Client.RemoteEndPoint!, origin ?? ""))
                {
                    Log.Write($"Refused a connection (origin {origin ?? "none"})");
                    await Reply(stream, "403 Forbidden");
                    return;
                }
                // Both a Sec-WebSocket-Key header and "Upgrade: websocket" (in any letter case)
                // are required; otherwise the reply is 426.
                if (!headers.TryGetValue("sec-websocket-key", out var key)
                    || !(headers.TryGetValue("upgrade", out var upgrade) && upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase)))
                {
                    await Reply(stream, "426 Upgrade Required");
                    return;
                }

                // As the WebSocket protocol requires, the accept value is the Base64 of a SHA-1
                // hash over the trimmed client key followed by the protocol's fixed GUID.
                var accept = Convert.ToBase64String(SHA1.HashData(
                    Encoding.ASCII.GetBytes(key.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                var head = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                           + $"Sec-WebSocket-Accept: {accept}\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head));

                // The WebSocket reuses the same stream. This works only because ReadRequest
                // stopped exactly at the blank line. The 30-second keep-alive sends periodic
                // pings.
                using var ws = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions
                {
                    IsServer = true,
                    KeepAliveInterval = TimeSpan.FromSeconds(30)
                });
                var conn = new WsConn(ws);
                // onConnect runs before Run, so it can set OnText and OnClosed before the first
                // message is read.
                _onConnect(conn, path);
                // Returns only after the socket has closed and the send loop has finished.
                await conn.Run();
            }
            catch (Exception ex)
            {
                Log.Write("Connection error: " + ex.Message);
            }
        }
    }

    static async Task Reply(NetworkStream stream, string status)
    {
        // The header says Connection: close, and Serve's using statement closes the socket once
        // this returns.
        var text = $"HTTP/1.1 {status}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(text));
    }

    /// <summary>The request line's path and the headers (names lower-cased), or null on a broken request.</summary>
    static async Task<(string Path, Dictionary<string, string> Headers)?> ReadRequest(NetworkStream stream)
    {
        // The head may be at most 16 KiB. The result is null when the peer closes early, the limit
        // is reached, or the first line isn't a GET with at least three parts. For "GET /widget
        // HTTP/1.1" the path is "/widget".
        var buffer = new List<byte>();
        var one = new byte[1];
        // Read byte by byte up to the blank line, so no WebSocket frame bytes are consumed here.
        while (buffer.Count < 16 * 1024)
        {
            if (await stream.ReadAsync(one) == 0) return null;
            buffer.Add(one[0]);
            var n = buffer.Count;
            // The head ends at the first CR LF CR LF, found by checking the last four bytes read.
            if (n >= 4 && buffer[n - 4] == '\r' && buffer[n - 3] == '\n' && buffer[n - 2] == '\r' && buffer[n - 1] == '\n')
            {
                var lines = Encoding.ASCII.GetString(buffer.ToArray()).Split("\r\n");
                var parts = lines[0].Split(' ');
                if (parts.Length < 3 || parts[0] != "GET") return null;
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in lines.Skip(1))
                {
                    var colon = line.IndexOf(':');
                    // Lines without a colon, or with one at the very start, are skipped; a
                    // repeated header keeps its last value.
                    if (colon > 0) headers[line[..colon].Trim().ToLowerInvariant()] = line[(colon + 1)..].Trim();
                }
                return (parts[1], headers);
            }
        }
        return null;
    }
}

/// <summary>
/// One widget connection. SendText may be called from any thread: messages queue and go out in
/// order; after the socket closes they are dropped.
/// </summary>
sealed class WsConn
{
    readonly WebSocket _ws;
    /// <summary>
    /// SingleReader holds because SendLoop is the channel's only reader.
    /// </summary>
    readonly Channel<string> _outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

    public Action<string>? OnText { get; set; }
    public Action? OnClosed { get; set; }

    public WsConn(WebSocket ws) => _ws = ws;

    /// <summary>
    /// On an unbounded channel, TryWrite fails only after the writer has been completed, so text
    /// sent after the close is dropped silently.
    /// </summary>
    public void SendText(string text) => _outbox.Writer.TryWrite(text);

    internal async Task Run()
    {
        // The send loop starts before the first read and runs alongside receiving.
        var sender = SendLoop();
        try
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            while (_ws.State == WebSocketState.Open)
            {
                var result = await _ws.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // The close frame is answered before leaving the loop; a failure to answer is
                    // ignored.
                    try { await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
                    break;
                }
                // Fragments build up in message until EndOfMessage. A binary message is assembled
                // too, but then discarded.
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    // GetBuffer avoids a copy; the length limits decoding to the bytes actually
                    // written.
                    var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    try { OnText?.Invoke(text); }
                    catch (Exception ex) { Log.Write("Message handler failed: " + ex.Message); }
                }
                message.SetLength(0);
            }
        }
        catch (Exception)
        {
            // The peer went away without a close frame.
        }
        finally
        {
            // Completing the writer ends ReadAllAsync, so the send loop can finish. OnClosed runs
            // next, and awaiting sender makes Run return only after the send loop has stopped.
            _outbox.Writer.TryComplete();
            try { OnClosed?.Invoke(); } catch { }
            await sender;
        }
    }

    async Task SendLoop()
    {
        try
        {
            await foreach (var text in _outbox.Reader.ReadAllAsync())
            {
                // Once the socket is no longer open, the remaining messages are drained and
                // skipped, so the loop still ends when the writer completes.
                if (_ws.State != WebSocketState.Open) continue;
                await _ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
        catch
        {
            // Socket closed under a send: the rest is dropped.
        }
    }
}
