using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SolvaRo.Server;

/// <summary>Writes answers and upgrades WebSockets on a connection HttpReader reads.</summary>
public static class Http
{
    public static async Task WriteAsync(Stream stream, HttpRequestData req, int status, byte[] body, string contentType,
        IReadOnlyDictionary<string, string>? headers = null, bool keepAlive = true)
    {
        if (!keepAlive) req.KeepAlive = false;
        var sb = new StringBuilder();
        sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(Reason(status)).Append("\r\n");
        sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
        sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
        sb.Append("Connection: ").Append(req.KeepAlive ? "keep-alive" : "close").Append("\r\n");
        // The gate has already judged the caller; this only lets the widget page read the answer.
        sb.Append("Access-Control-Allow-Origin: ").Append(req.Header("Origin") ?? "*").Append("\r\n");
        sb.Append("Vary: Origin\r\n");
        if (headers is not null)
            foreach (var (k, v) in headers) sb.Append(k).Append(": ").Append(v).Append("\r\n");
        sb.Append("\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(sb.ToString()));
        if (body.Length > 0 && req.Method != "HEAD") await stream.WriteAsync(body);
        await stream.FlushAsync();
    }

    public static Task WriteJsonAsync(Stream stream, HttpRequestData req, int status, JsonNode json)
        => WriteAsync(stream, req, status, Encoding.UTF8.GetBytes(json.ToJsonString()), "application/json; charset=utf-8");

    /// <summary>The RFC 6455 handshake; a bad one gets 400 and null.</summary>
    public static async Task<WebSocket?> AcceptWebSocketAsync(Stream stream, HttpRequestData req)
    {
        var key = req.Header("Sec-WebSocket-Key");
        if (req.Method != "GET" || !req.IsWebSocket || string.IsNullOrWhiteSpace(key) || req.Header("Sec-WebSocket-Version") != "13")
        {
            req.KeepAlive = false;
            await WriteAsync(stream, req, 400, Encoding.UTF8.GetBytes("Bad WebSocket handshake"), "text/plain");
            return null;
        }
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        var head = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                   $"Sec-WebSocket-Accept: {accept}\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.FlushAsync();
        return WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) });
    }

    private static string Reason(int status) => status switch
    {
        101 => "Switching Protocols",
        200 => "OK",
        204 => "No Content",
        206 => "Partial Content",
        302 => "Found",
        304 => "Not Modified",
        400 => "Bad Request",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        409 => "Conflict",
        429 => "Too Many Requests",
        500 => "Internal Server Error",
        502 => "Bad Gateway",
        503 => "Service Unavailable",
        _ => "Status",
    };
}
