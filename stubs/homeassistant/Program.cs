// Stand-in for a Home Assistant server, for running the homeassistant module on this machine.
//   dotnet run --project stubs/homeassistant -- <port> [long-lived token]
// Give the module http://127.0.0.1:<port> as the server (with the token, or without to sign in through the browser);
// SOLVARO_HA_PROBE=http://127.0.0.1:<port> makes the module's look-around find it.
using Stubs.HomeAssistant;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 58123;
await using var ha = await HomeAssistantStandIn.StartAsync(port, args.Length > 1 ? args[1] : "stub-long-lived-token");
Console.WriteLine($"Home Assistant stand-in at {ha.BaseUrl}, long-lived token {ha.LongLivedToken}. Ctrl+C stops.");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, _ => done.TrySetResult());
using var interrupt = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGINT, _ => done.TrySetResult());
await done.Task;
