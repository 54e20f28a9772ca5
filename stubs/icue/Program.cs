// Stand-in for iCUE's widget runtime, the host of the HTML widgets that talk to SolvaRo. Its process is named
// iCUE.exe, so the hub's client gate admits it as it admits iCUE.
//   iCUE.exe <module | ws://url> [json ...]   opens the module's socket (answers hub.auth when asked), sends each
//                                              json argument and then each line of stdin, prints every frame it
//                                              receives on its own line, and a last {"type":"icue.close",...} line.
//   iCUE.exe get <module> <path> | iCUE.exe http <METHOD> <path | url> [body]
//                                              prints "<status> <content-type>" then the body.
// SOLVARO_PORT picks the hub's port (57100); ICUE_TOKEN is the approval token to present, ICUE_NAME the widget's name,
// ICUE_NO_AUTH=1 keeps it from introducing itself.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

var port = Environment.GetEnvironmentVariable("SOLVARO_PORT") is { Length: > 0 } p ? p : "57100";
var hub = $"127.0.0.1:{port}";
if (args.Length == 0) { Console.Error.WriteLine("usage: iCUE.exe <module> [json ...] | get <module> <path> | http <METHOD> <path> [body]"); return 2; }

if (args[0] is "get" or "http")
{
    var (method, target, body) = args[0] == "get"
        ? ("GET", $"/m/{args[1]}/{args[2].TrimStart('/')}", (string?)null)
        : (args[1], args[2], args.Length > 3 ? args[3] : null);
    using var http = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false });
    var req = new HttpRequestMessage(new HttpMethod(method), target.Contains("://") ? target : $"http://{hub}{target}");
    if (body is not null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
    var res = await http.SendAsync(req);
    var bytes = await res.Content.ReadAsByteArrayAsync();
    using var stdout = Console.OpenStandardOutput();
    stdout.Write(Encoding.UTF8.GetBytes($"{(int)res.StatusCode} {res.Content.Headers.ContentType}\n"));
    stdout.Write(bytes);
    return 0;
}

var url = args[0].StartsWith("ws://") ? args[0] : $"ws://{hub}/m/{args[0]}";
using var ws = new ClientWebSocket();
ws.Options.Proxy = null;
try { await ws.ConnectAsync(new Uri(url), CancellationToken.None); }
catch (Exception ex) { Console.WriteLine(new JsonObject { ["type"] = "icue.close", ["error"] = ex.Message }.ToJsonString()); return 1; }
var sendLock = new SemaphoreSlim(1, 1);
async Task Send(string text)
{
    await sendLock.WaitAsync();
    try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
    catch { }
    finally { sendLock.Release(); }
}

foreach (var a in args.Skip(1)) await Send(a);
_ = Task.Run(async () =>
{
    while (await Console.In.ReadLineAsync() is { } line)
        if (line.Length > 0) await Send(line);
    try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
});

var buf = new byte[64 * 1024];
using var msg = new MemoryStream();
try
{
    while (ws.State == WebSocketState.Open)
    {
        var r = await ws.ReceiveAsync(buf, CancellationToken.None);
        if (r.MessageType == WebSocketMessageType.Close) break;
        msg.Write(buf, 0, r.Count);
        if (!r.EndOfMessage) continue;
        var text = Encoding.UTF8.GetString(msg.ToArray());
        msg.SetLength(0);
        Console.WriteLine(text.Replace('\n', ' '));
        // A widget of a module that asks for approval introduces itself first.
        if (JsonNode.Parse(text) is JsonObject { } o && o["type"]?.ToString() == "hub.hello" && o["auth"]?.ToString() == "approval"
            && Environment.GetEnvironmentVariable("ICUE_NO_AUTH") != "1")
            await Send(new JsonObject
            {
                ["type"] = "hub.auth",
                ["token"] = Environment.GetEnvironmentVariable("ICUE_TOKEN"),
                ["name"] = Environment.GetEnvironmentVariable("ICUE_NAME") ?? "iCUE widget",
            }.ToJsonString());
    }
}
catch (Exception ex) when (ex is WebSocketException or System.Text.Json.JsonException) { }
Console.WriteLine(new JsonObject
{
    ["type"] = "icue.close",
    ["code"] = (int?)ws.CloseStatus,
    ["reason"] = ws.CloseStatusDescription,
}.ToJsonString());
return 0;
