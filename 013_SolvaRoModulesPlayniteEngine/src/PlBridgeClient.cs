using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace SolvaRo.Modules.Playnite.Engine;

/// <summary>Client for the Playnite plugin's named-pipe server.
///
/// The bridge speaks first, with a <c>hello</c> that carries its version. The client answers that,
/// and every <c>changed</c>, with a <c>get</c>. The bridge replies with a <c>library</c> of
/// everything. Game lifecycle messages arrive as <c>game</c>.
///
/// The pipe is only tried while Playnite runs. When it is lost, the client reconnects every
/// three seconds.</summary>
public sealed class PlBridgeClient : IDisposable
{
    /// <summary>The pipe name the plugin listens on.</summary>
    public const string PipeName = "ZalmeDor.PlayniteBridge.v1";

    readonly Action<string> _log;
    readonly Func<bool> _playniteRunning;

    /// <summary>The whole library, raw. Raised on the pipe's own thread.</summary>
    public event Action<PlLibrary>? Library;

    /// <summary>One game's event, by id. Raised on the pipe's own thread.</summary>
    public event Action<System.Guid, string>? GameEvent;

    /// <summary>Up or down. It flips on the bridge's <c>hello</c> and when the wire closes.</summary>
    public event Action<bool>? ConnectedChanged;

    public bool Connected { get; private set; }

    /// <summary>The bridge's version, from the last <c>hello</c>. Null while off.</summary>
    public string? BridgeVersion { get; private set; }

    readonly CancellationTokenSource _cts = new();

    public PlBridgeClient(Action<string> log, Func<bool> playniteRunning)
    {
        _log = log;
        _playniteRunning = playniteRunning;
        // The loop runs for the object's lifetime, stopping only when Dispose cancels the token.
        _ = Task.Run(() => LoopAsync(_cts.Token));
    }

    async Task LoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // The pipe only exists while Playnite does — don't poll for it while it's closed.
            if (!_playniteRunning())
            {
                await Delay(3000, token);
                continue;
            }

            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                // With no server listening, this throws TimeoutException after half a second, and
                // the loop retries three seconds later.
                await pipe.ConnectAsync(500, token);
                await RunAsync(pipe, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (TimeoutException) { }                       // no server — the addon is off
            catch (IOException) { }                            // server busy or went away
            catch (Exception ex) { _log("playnite bridge: " + ex.Message); }

            // This runs after every pass, including a clean end of stream, so a dropped wire
            // always clears Connected and BridgeVersion.
            SetConnected(false);
            await Delay(3000, token);
        }
    }

    async Task RunAsync(NamedPipeClientStream pipe, CancellationToken token)
    {
        // Keeps two sends from interleaving their bytes on the pipe.
        var writeGate = new SemaphoreSlim(1, 1);
        async Task Send(string type)
        {
            // One JSON object per line. The type goes in unescaped, so it must be a plain word.
            var bytes = Encoding.UTF8.GetBytes("{\"type\":\"" + type + "\"}\n");
            await writeGate.WaitAsync(token);
            try { await pipe.WriteAsync(bytes, token); await pipe.FlushAsync(token); }
            finally { writeGate.Release(); }
        }

        // leaveOpen because the pipe belongs to the using in LoopAsync. The large buffer suits a
        // library that arrives as one long line.
        using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 65536, leaveOpen: true);
        while (!token.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(token);
            if (line == null) break;                           // the bridge went away

            JsonNode? msg;
            // A line that isn't JSON is skipped, and the connection stays up.
            try { msg = JsonNode.Parse(line); } catch { continue; }
            switch ((string?)msg?["type"])
            {
                case "hello":
                    BridgeVersion = (string?)msg!["bridge"];
                    // Connected turns true only on hello, not when the pipe opens, so a server
                    // that never greets is never reported as connected.
                    SetConnected(true);
                    await Send("get");
                    break;
                case "changed":
                    await Send("get");
                    break;
                case "library":
                    // Exceptions from parsing and from the handlers are both caught here, so a bad
                    // library drops only itself and not the connection.
                    try { Library?.Invoke(Parse(msg!)); }
                    catch (Exception ex) { _log("playnite bridge: bad library: " + ex.Message); }
                    break;
                case "game":
                    // An event whose id isn't a Guid is dropped. A missing event name arrives as
                    // an empty string.
                    if (System.Guid.TryParse((string?)msg!["id"], out var id)) GameEvent?.Invoke(id, (string?)msg["event"] ?? "");
                    break;
            }
        }
    }

    void SetConnected(bool on)
    {
        // Raised only on a real change, so repeated failed reconnects don't raise it again.
        if (Connected == on) return;
        Connected = on;
        if (!on) BridgeVersion = null;
        ConnectedChanged?.Invoke(on);
    }

    static async Task Delay(int ms, CancellationToken token)
    {
        // Cancellation ends the wait quietly. The loop's own token check then exits.
        try { await Task.Delay(ms, token); } catch (OperationCanceledException) { }
    }

    // ---- parsing ------------------------------------------------------------------------

    static PlLibrary Parse(JsonNode msg)
    {
        var games = new List<PlGame>();
        if (msg["games"] is JsonArray arr)
            foreach (var n in arr)
            {
                if (n is null) continue;                       // JsonArray holds nulls; foreach doesn't skip them
                var id = ToGuid(n["id"]);
                // Entries without a parseable id never reach the library.
                if (id == System.Guid.Empty) continue;

                games.Add(new PlGame
                {
                    Id = id,
                    Name = (string?)n["name"] ?? "",
                    Sort = (string?)n["sort"],
                    Cover = (string?)n["cover"],
                    Background = (string?)n["background"],
                    Icon = (string?)n["icon"],
                    Playtime = ToUlong(n["playtime"]),
                    PlayCount = ToUlong(n["playCount"]),
                    LastPlayed = ToDate(n["lastPlayed"]),
                    Added = ToDate(n["added"]),
                    Favorite = ToBool(n["favorite"]),
                    Hidden = ToBool(n["hidden"]),
                    Installed = ToBool(n["installed"]),
                    Running = ToBool(n["running"]),
                    Launching = ToBool(n["launching"]),
                    InstallDir = (string?)n["installDir"],
                    SourceId = ToGuid2(n["sourceId"]),
                    PluginId = ToGuid(n["pluginId"]),
                    PlatformIds = ToGuids(n["platformIds"]),
                    CategoryIds = ToGuids(n["categoryIds"]),
                    TagIds = ToGuids(n["tagIds"]),
                    GenreIds = ToGuids(n["genreIds"]),
                    CompletionId = ToGuid2(n["completionId"]),
                    Year = ToInt(n["year"]),
                    Score = ToInt(n["score"])
                });
            }

        return new PlLibrary
        {
            Games = games,
            Sources = Named(msg["sources"]),
            Platforms = Named(msg["platforms"]),
            Categories = Named(msg["categories"]),
            Tags = Named(msg["tags"]),
            Genres = Named(msg["genres"]),
            Completions = Named(msg["completions"])
        };
    }

    /// <summary>
    /// Only signals the loop. It leaves at its next await or token check, which also disposes the
    /// pipe.
    /// </summary>
    public void Dispose() => _cts.Cancel();

    // ---- JSON coercion ------------------------------------------------------------------

    internal static System.Guid ToGuid(JsonNode? n)
        => System.Guid.TryParse((string?)n, out var g) ? g : System.Guid.Empty;

    /// <summary>A reference that may be absent or zeroed. Either way it comes back null.</summary>
    internal static System.Guid? ToGuid2(JsonNode? n)
    {
        var g = ToGuid(n);
        return g == System.Guid.Empty ? null : g;
    }

    internal static System.Guid[] ToGuids(JsonNode? n)
    {
        if (n is not JsonArray a) return [];
        // Unparseable entries are dropped rather than kept as Guid.Empty.
        return a.Select(ToGuid).Where(g => g != System.Guid.Empty).ToArray();
    }

    // Normalized to UTC, like the db read does.
    internal static System.DateTime? ToDate(JsonNode? n)
        => n is not null && System.DateTime.TryParse((string?)n, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeLocal, out var d) ? d : null;

    /// <summary>
    /// Negative numbers, fractions and non-numbers all give 0. For example, -5 and 12.5 both give
    /// 0.
    /// </summary>
    internal static ulong ToUlong(JsonNode? n)
        => (n as JsonValue) is { } v && v.TryGetValue<ulong>(out var u) ? u
         : n is JsonValue v2 && v2.TryGetValue<long>(out var l) && l > 0 ? (ulong)l : 0UL;

    /// <summary>
    /// Anything outside int range or not a number gives null.
    /// </summary>
    internal static int? ToInt(JsonNode? n)
        => (n as JsonValue) is { } v && v.TryGetValue<int>(out var i) ? i : null;

    /// <summary>
    /// Only a JSON true counts. The string "true" gives false.
    /// </summary>
    internal static bool ToBool(JsonNode? n)
        => (n as JsonValue) is { } v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Entries without a valid id are dropped. A missing name becomes an empty string.
    /// </summary>
    internal static List<PlNamed> Named(JsonNode? n)
        => n is JsonArray a ? a.Where(x => x is not null).Select(x => new PlNamed(ToGuid(x!["id"]), (string?)x!["name"] ?? "")).Where(x => x.Id != System.Guid.Empty).ToList() : [];
}
