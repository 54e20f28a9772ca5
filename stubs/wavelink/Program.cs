// Stand-in for Elgato Wave Link 3 on this machine: a process named Elgato.WaveLink serving Wave Link's
// JSON-RPC on a loopback WebSocket, with the port published in ws-info.json under the local app-data
// folder ($XDG_DATA_HOME here), where the wavelink module reads it.
//   dotnet run --project stubs/wavelink -- <port>
// Run it with the same XDG_DATA_HOME as the hub (the apphost bin/Debug/net10.0/Elgato.WaveLink keeps
// the process name; `dotnet Elgato.WaveLink.dll` would not).
using Stubs.WaveLink;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 1884;
await using var wl = new WaveLinkStandIn(port);
wl.Start();
wl.PublishPort();
Console.WriteLine($"Wave Link stand-in on ws://127.0.0.1:{port}, port file {WaveLinkStandIn.WsInfoPath}. Ctrl+C stops.");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.TrySetResult();
await done.Task;
