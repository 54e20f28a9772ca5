/*
 * Receives the browser's OAuth redirect on a kernel-chosen loopback port and passes its query
 * parameters to the caller. The caller must set State before the browser arrives, or each callback
 * is answered as expired. WaitAsync starts an accept loop and awaits a shared completion source.
 * The first /callback GET with a matching state fills that source with its parsed query, whether
 * it holds a code or an error. Each connection is served on its own task and redirected to the
 * relay's done page.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ZalmeDor.Connect;

/// Single-shot 127.0.0.1 listener for the OAuth callback.
/// Loopback is the only redirect URI GitHub, Notion and Kick all accept
/// for a desktop client (RFC 8252).
///
/// The code_verifier never crosses this socket, so a stray request cannot
/// redeem anything.
internal sealed class Loopback : IDisposable
{
    readonly string _product, _provider, _id;

    public int Port { get; }

    readonly TcpListener _tcp = new(IPAddress.Loopback, 0);

    public string State { get; set; } = "";

    /// <summary>
    /// Completed once, by the first matching callback; asynchronous continuations keep WaitAsync's
    /// caller from resuming inline on the connection task that sets the result.
    /// </summary>
    readonly TaskCompletionSource<Dictionary<string, string>?> _done =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Loopback(string product, string provider, string id)
    {
        _product = product;
        _provider = provider;
        _id = id;

        // Listening starts here, so connections made before WaitAsync queue in the backlog and
        // RedirectUri can be handed out at once.
        _tcp.Start();     // port 0, the kernel picks a free one
        Port = ((IPEndPoint)_tcp.LocalEndpoint).Port;
    }

    public string RedirectUri => $"http://127.0.0.1:{Port}/callback";

    public async Task<Dictionary<string, string>?> WaitAsync(CancellationToken ct)
    {
        var loop = AcceptLoop(ct);
        // Cancelling the token cancels the completion source, which surfaces as
        // OperationCanceledException below and becomes a null result.
        using var reg = ct.Register(() => _done.TrySetCanceled());
        try { return await _done.Task; }
        catch (OperationCanceledException) { return null; }
    }

    async Task AcceptLoop(CancellationToken ct)
    {
        // Completion is only checked between accepts, so after a result the loop waits in the
        // pending accept until the token is cancelled or Dispose stops the listener; either throws
        // and breaks out.
        while (!ct.IsCancellationRequested && !_done.Task.IsCompleted)
        {
            TcpClient c;
            try { c = await _tcp.AcceptTcpClientAsync(ct); }
            catch { break; }

            // Not awaited, so a slow or silent client cannot hold up the next accept.
            _ = Serve(c);
        }
    }

    async Task Serve(TcpClient c)
    {
        using (c)
        {
            try
            {
                c.ReceiveTimeout = 5_000;
                var s = c.GetStream();

                var buf = new byte[8192];
                int n = 0;
                // Reads stop at end of stream, a full 8 KB buffer, or the blank line ending the
                // headers; after 5 seconds the read is cancelled and the catch below drops the
                // connection unanswered.
                using var cts = new CancellationTokenSource(5_000);
                while (n < buf.Length)
                {
                    int r = await s.ReadAsync(buf.AsMemory(n), cts.Token);
                    if (r == 0) break;
                    n += r;
                    if (Encoding.ASCII.GetString(buf, 0, n).Contains("\r\n\r\n")) break;
                }

                string request = Encoding.ASCII.GetString(buf, 0, n);
                // A request line such as "GET /callback?code=abc&state=xyz HTTP/1.1" splits into
                // method, target and version; the path check is a prefix match.
                string[] head = request.Split("\r\n")[0].Split(' ');
                if (head.Length < 2 || head[0] != "GET" || !head[1].StartsWith("/callback"))
                {
                    await Write(s, 404, "Not found.");
                    return;
                }

                var q = Query(head[1]);

                // A missing state, an unset State or a mismatch redirects with status expired and
                // leaves the wait open for another request.
                if (!q.TryGetValue("state", out var state) || State.Length == 0 ||
                    !CryptographicEquals(state, State))
                {
                    await Redirect(s, Done("expired"));
                    return;
                }

                // A code with no error gives connected; error access_denied, or neither code nor
                // error, gives cancelled; any other error, e.g. invalid_scope, gives error with
                // that text as reason.
                string ok = q.ContainsKey("code") && !q.ContainsKey("error")
                    ? Done("connected")
                    : (q.TryGetValue("error", out var e) ? e : "") switch
                    {
                        "access_denied" or "" => Done("cancelled"),
                        var r                 => Done("error", r),
                    };

                await Redirect(s, ok);
                // Set after the redirect is written; a later matching request still gets
                // redirected, but the first result stays in place.
                _done.TrySetResult(q);
            }
            catch { }
        }
    }

    /// <summary>
    /// FixedTimeEquals returns false for unequal lengths and otherwise compares without stopping at
    /// the first differing byte.
    /// </summary>
    static bool CryptographicEquals(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>
    /// "/callback?code=a%2Fb&amp;state=x+y&amp;flag" gives code "a/b", state "x y" and flag "".
    /// Plus becomes space before unescaping, so %2B stays a plus; a repeated key keeps its last
    /// value.
    /// </summary>
    static Dictionary<string, string> Query(string target)
    {
        var d = new Dictionary<string, string>();
        int at = target.IndexOf('?');
        if (at < 0) return d;
        foreach (var pair in target[(at + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            string k = Uri.UnescapeDataString((eq < 0 ? pair : pair[..eq]).Replace('+', ' '));
            string v = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            d[k] = v;
        }
        return d;
    }

    // Return to the page the user started from, which lands them back in the
    // app. The same flow serves the browser and the desktop client; app
    // identifies which one is waiting.
    string Done(string status, string reason = "")
    {
        // Id, product and reason are escaped, the reason cut to 64 characters first, e.g.
        // .../connect/{id}/done?status=cancelled&app={product}.
        string s = $"{Providers.RelayBase}/connect/{Uri.EscapeDataString(_id)}/done?status={status}&app={Uri.EscapeDataString(_product)}";
        if (reason.Length > 0) s += "&reason=" + Uri.EscapeDataString(reason.Length > 64 ? reason[..64] : reason);
        return s;
    }

    static async Task Redirect(NetworkStream s, string url)
    {
        // The Location value goes out as given, relying on Done's escaping; the response has no
        // body and closes the connection.
        string msg =
            "HTTP/1.1 302 Found\r\n" +
            "Location: " + url + "\r\n" +
            "Cache-Control: no-store\r\n" +
            "Referrer-Policy: no-referrer\r\n" +
            "Content-Length: 0\r\n" +
            "Connection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(msg));
    }

    static async Task Write(NetworkStream s, int status, string html)
    {
        byte[] body = Encoding.UTF8.GetBytes(html);
        // Only 200 and 400 get their own reason phrase; any other status is labelled Not Found.
        // Content-Length counts UTF-8 bytes, not characters.
        string head =
            $"HTTP/1.1 {status} {(status == 200 ? "OK" : status == 400 ? "Bad Request" : "Not Found")}\r\n" +
            "Content-Type: text/html; charset=utf-8\r\n" +
            "Cache-Control: no-store\r\n" +
            "Referrer-Policy: no-referrer\r\n" +
            $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head));
        await s.WriteAsync(body);
    }

    /// <summary>
    /// Title and text are HTML-encoded before being placed in the fixed page.
    /// </summary>
    static string Page(string title, string text) =>
        "<!doctype html><meta charset=utf-8>" +
        "<meta name=viewport content=\"width=device-width,initial-scale=1\">" +
        "<title>" + WebUtility.HtmlEncode(title) + "</title>" +
        "<style>" +
        "html{background:#0e0f11;color:#e8e9eb;font:16px/1.5 system-ui,Segoe UI,sans-serif}" +
        "body{display:grid;place-items:center;min-height:90vh;margin:0 16px}" +
        "main{max-width:420px;text-align:center}" +
        "h1{font-size:22px;margin:0 0 8px}" +
        "p{color:#9ea3ab;margin:0}" +
        "i{display:block;width:40px;height:4px;background:#f8a91f;border-radius:2px;" +
        "margin:0 auto 20px}" +
        "</style>" +
        "<main><i></i><h1>" + WebUtility.HtmlEncode(title) + "</h1><p>" +
        WebUtility.HtmlEncode(text) + "</p></main>";

    public void Dispose()
    {
        // Stopping also ends a pending accept in the loop; errors from stopping are ignored.
        try { _tcp.Stop(); }
        catch { }
    }
}
