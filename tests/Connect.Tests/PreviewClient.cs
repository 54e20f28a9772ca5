using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace SolvaRo.Tests;

/// <summary>A browser preview: a socket from this test process (no widget host), let in by developer mode.</summary>
public sealed class PreviewClient : MessageQueue, IAsyncDisposable
{
    readonly ClientWebSocket _ws = new();

    public static async Task<PreviewClient> ConnectAsync(Rig rig)
    {
        var c = new PreviewClient();
        c._ws.Options.Proxy = null;
        c._ws.Options.SetRequestHeader("Origin", $"http://localhost:{rig.Hub.Port}");
        await c._ws.ConnectAsync(new Uri($"ws://127.0.0.1:{rig.Hub.Port}/m/github"), CancellationToken.None);
        _ = Task.Run(c.ReadAsync);
        await c.WaitTypeAsync("hub.hello");
        await c.SendAsync(new JsonObject { ["type"] = "hub.auth", ["name"] = "Preview" });
        await c.WaitAsync(m => m["type"]?.ToString() == "hub.auth" && m["state"]?.ToString() == "pending");
        await rig.ApproveAsync();
        await c.WaitAsync(m => m["type"]?.ToString() == "hub.auth" && m["state"]?.ToString() == "ok");
        return c;
    }

    async Task ReadAsync()
    {
        var buf = new byte[1 << 20];
        using var ms = new MemoryStream();
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                var r = await _ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                ms.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                Received(Encoding.UTF8.GetString(ms.ToArray()));
                ms.SetLength(0);
            }
        }
        catch { }
        Ended();
    }

    public Task SendAsync(JsonObject m) =>
        _ws.SendAsync(Encoding.UTF8.GetBytes(m.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

    public async Task<JsonObject> AskAsync(JsonObject msg)
    {
        var id = Guid.NewGuid().ToString("n");
        msg["id"] = id;
        await SendAsync(msg);
        return await WaitAsync(m => m["type"]?.ToString() == "github.result" && m["id"]?.ToString() == id);
    }

    public async ValueTask DisposeAsync()
    {
        try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", new CancellationTokenSource(2000).Token); } catch { }
        _ws.Dispose();
    }
}
