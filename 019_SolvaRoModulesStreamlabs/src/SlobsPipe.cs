using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace SolvaRo.Modules.Streamlabs;

/// <summary>
/// One connection to a Streamlabs Desktop API pipe.
///
/// Framing is newline-delimited JSON. Requests are JSON-RPC 2.0 with a
/// <c>{resource,args}</c> params object; an answer is correlated with its request by the
/// jsonrpc <c>id</c>.
/// </summary>
internal sealed class SlobsPipe : IDisposable
{
    public const string DefaultName = "slobs";
    /// <summary>
    /// A partial line longer than this ends the connection. It is checked once per read, so the
    /// buffer can run up to one 64 KiB read past the limit.
    /// </summary>
    private const int MaxLine = 16 * 1024 * 1024;

    private readonly NamedPipeClientStream _pipe;
    private readonly Func<string, Task> _onLine;
    private readonly Action<SlobsPipe> _onClosed;
    private readonly SemaphoreSlim _write = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private int _closed;

    private SlobsPipe(NamedPipeClientStream pipe, Func<string, Task> onLine, Action<SlobsPipe> onClosed)
    { _pipe = pipe; _onLine = onLine; _onClosed = onClosed; }

    public bool IsOpen => Volatile.Read(ref _closed) == 0 && _pipe.IsConnected;

    /// <summary>
    /// The pipe name from an environment variable, else the stock one. A value that is empty,
    /// longer than 200 characters or holds a backslash is ignored.
    /// </summary>
    public static string ConfiguredName
    {
        get
        {
            var o = Environment.GetEnvironmentVariable("SOLVARO_SLOBS_PIPE");
            return o is { Length: > 0 and <= 200 } && !o.Contains('\\') ? o : DefaultName;
        }
    }

    /// <summary>
    /// Whether the pipe is there to be connected to at all, checked without paying for a
    /// connect attempt.
    /// </summary>
    public static bool Exists(string name)
    {
        // Off Windows a pipe is a socket file: CoreFxPipe_<name> in the temp folder, or a rooted name.
        if (!OperatingSystem.IsWindows()) return File.Exists(Path.IsPathRooted(name) ? name : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name));
        try
        {
            // Any failure while listing pipes counts as absent.
            foreach (var p in Directory.EnumerateFiles(@"\\.\pipe\"))
                if (string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Connect within two seconds, or null. `onLine` is called for every line read, and
    /// `onClosed` once when the connection ends.
    /// </summary>
    public static async Task<SlobsPipe?> ConnectAsync(string name,
        Func<string, Task> onLine, Action<SlobsPipe> onClosed, CancellationToken ct)
    {
        var ns = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // A timeout, a failure or a cancelled ct all dispose the stream and give null rather than
        // throwing.
        try { await ns.ConnectAsync(2000, ct); }
        catch { await ns.DisposeAsync(); return null; }

        var p = new SlobsPipe(ns, onLine, onClosed);
        _ = Task.Run(p.ReadLoopAsync);
        return p;
    }

    /// <summary>
    /// Write one line. Under a lock so that two concurrent writers cannot interleave inside
    /// a request. A failed write closes the connection.
    /// </summary>
    public async Task<bool> SendAsync(string json)
    {
        if (!IsOpen) return false;
        // The newline ends the frame, so json must not contain a raw newline of its own;
        // ToJsonString output without indentation has none.
        var bytes = Encoding.UTF8.GetBytes(json + "\n");
        await _write.WaitAsync();
        try { await _pipe.WriteAsync(bytes, _cts.Token); await _pipe.FlushAsync(_cts.Token); return true; }
        catch { Close(); return false; }
        finally { _write.Release(); }
    }

    private async Task ReadLoopAsync()
    {
        var buf = new byte[1 << 16];
        using var line = new MemoryStream();
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                int read;
                try { read = await _pipe.ReadAsync(buf, _cts.Token); } catch { break; }
                if (read <= 0) break;

                int start = 0;
                for (int i = 0; i < read; i++)
                {
                    // Splitting on the raw byte is sound because no multi-byte UTF-8 sequence
                    // contains 0x0A. Trim then removes a trailing \r.
                    if (buf[i] != '\n') continue;
                    line.Write(buf, start, i - start);
                    start = i + 1;
                    // GetBuffer avoids a copy; Length bounds it because the buffer can be larger
                    // than the data.
                    var text = Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length).Trim();
                    line.SetLength(0);
                    if (text.Length == 0) continue;
                    // Handlers are awaited in order, so a slow one holds up reading.
                    try { await _onLine(text); } catch { /* one bad item must not end the feed */ }
                }
                // The tail after the last newline is kept for the next read.
                line.Write(buf, start, read - start);
                if (line.Length > MaxLine) break;
            }
        }
        catch { }
        Close();
    }

    public void Close()
    {
        // Only the first caller gets past here, so onClosed runs once even when the read loop and
        // Dispose both close.
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        try { _cts.Cancel(); } catch { }
        try { _pipe.Dispose(); } catch { }
        try { _onClosed(this); } catch { }
    }

    public void Dispose() => Close();

    /// <summary>
    /// One request, one answer, then close. Null if the pipe can't be reached, the send
    /// fails, the connection closes first or no answer arrives within the timeout.
    /// </summary>
    public static async Task<JsonObject?> CallAsync(string name, string resource, string method,
        JsonArray args, CancellationToken ct, int timeoutMs = 5000)
    {
        // Setting the result from the read loop must not run the caller's continuation inline on
        // that loop.
        var answer = new TaskCompletionSource<JsonObject?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var p = await ConnectAsync(name, line =>
        {
            try
            {
                // Each connection carries exactly one request, so a fixed id of 1 is enough; lines
                // with any other id are ignored.
                if (JsonNode.Parse(line) is JsonObject o
                    && o["id"] is JsonValue id
                    && id.TryGetValue<int>(out var v) && v == 1)
                    answer.TrySetResult(o);
            }
            catch { }
            return Task.CompletedTask;
        }, _ => answer.TrySetResult(null), ct);
        if (p is null) return null;

        using (p)
        {
            var req = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] =
                new JsonObject { ["resource"] = resource, ["args"] = args } };
            if (!await p.SendAsync(req.ToJsonString())) return null;
            // If ct is cancelled, the delay finishes first, so this returns null rather than
            // throwing. Leaving the using closes the pipe, and the null it then offers is ignored.
            return await Task.WhenAny(answer.Task, Task.Delay(timeoutMs, ct)) == answer.Task
                ? answer.Task.Result : null;
        }
    }
}
