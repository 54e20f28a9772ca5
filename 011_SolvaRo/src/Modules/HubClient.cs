using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolvaRo.Modules;

/// <summary>One widget's WebSocket session with a module.</summary>
public sealed class HubClient
{
    /// <summary>Short and random, for log lines.</summary>
    public string Id { get; } = Guid.NewGuid().ToString("N")[..8];
    /// <summary>The calling process as the gate named it.</summary>
    public string Host { get; }
    public IReadOnlyDictionary<string, string> Query { get; }
    /// <summary>Admitted only because the hub runs in developer mode.</summary>
    public bool ViaDeveloperMode { get; }
    /// <summary>Free for the module's own per-client state.</summary>
    public object? Tag { get; set; }
    public bool IsOpen => _ws.State == WebSocketState.Open;

    private readonly WebSocket _ws;
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly TaskCompletionSource _gone = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _closed;
    private Task<string?>? _read;

    public HubClient(WebSocket ws, string? host, IReadOnlyDictionary<string, string> query, bool viaDeveloperMode)
    {
        _ws = ws;
        Host = host ?? "";
        Query = query;
        ViaDeveloperMode = viaDeveloperMode;
    }

    public static byte[] Encode(object message) => message switch
    {
        JsonNode n => Encoding.UTF8.GetBytes(n.ToJsonString()),
        string s => Encoding.UTF8.GetBytes(s),
        _ => JsonSerializer.SerializeToUtf8Bytes(message, message.GetType()),
    };

    public Task SendAsync(object message) => SendRawAsync(Encode(message));

    /// <summary>One send at a time; a closed or failing socket drops the message.</summary>
    public async Task SendRawAsync(byte[] utf8)
    {
        if (!IsOpen) return;
        await _send.WaitAsync();
        try
        {
            using var t = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await _ws.SendAsync(utf8, WebSocketMessageType.Text, true, t.Token);
        }
        catch { Gone(); }
        finally { _send.Release(); }
    }

    /// <summary>Calls <paramref name="onMessage"/> for each JSON message until the peer closes.</summary>
    public async Task ReceiveLoopAsync(Func<JsonNode, Task> onMessage, CancellationToken ct)
    {
        for (; ; )
        {
            var text = await NextAsync(ct);
            if (text is null) return;
            JsonNode? node;
            try { node = JsonNode.Parse(text); } catch (JsonException) { continue; }
            if (node is not null) await onMessage(node);
        }
    }

    /// <summary>The next JSON message, or null on a timeout, a close or text that is not JSON.</summary>
    public async Task<JsonNode?> ReceiveOneAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            var text = await NextAsync(cts.Token);
            return text is null ? null : JsonNode.Parse(text);
        }
        catch (Exception ex) when (ex is OperationCanceledException or JsonException) { return null; }
    }

    /// <summary>
    /// Completes when the peer is gone. Used while nothing else reads, so it reads and drops what
    /// arrives meanwhile.
    /// </summary>
    public async Task WhenGoneAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && await NextAsync(ct) is not null) { }
        }
        catch (OperationCanceledException) { }
    }

    public async Task CloseAsync(int code, string reason)
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        try
        {
            using var t = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            if (_ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await _ws.CloseAsync((WebSocketCloseStatus)code, reason, t.Token);
        }
        catch { }
        finally
        {
            Gone();
            _ws.Dispose();
        }
    }

    /// <summary>
    /// The next text message. The read itself is never cancelled, since cancelling a WebSocket
    /// read aborts the socket: a cancelled wait leaves it running for the next call.
    /// </summary>
    private async Task<string?> NextAsync(CancellationToken ct)
    {
        var read = _read ??= ReadTextAsync();
        var text = await read.WaitAsync(ct);
        if (_read == read) _read = null;
        return text;
    }

    private async Task<string?> ReadTextAsync()
    {
        var buf = new byte[16 * 1024];
        using var ms = new MemoryStream();
        for (; ; )
        {
            WebSocketReceiveResult r;
            try { r = await _ws.ReceiveAsync(buf, CancellationToken.None); }
            catch { Gone(); return null; }
            if (r.MessageType == WebSocketMessageType.Close) { Gone(); return null; }
            ms.Write(buf, 0, r.Count);
            if (ms.Length > 4 * 1024 * 1024) { Gone(); return null; }
            if (!r.EndOfMessage) continue;
            if (r.MessageType == WebSocketMessageType.Text) return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
            ms.SetLength(0);
        }
    }

    private void Gone() => _gone.TrySetResult();
}
