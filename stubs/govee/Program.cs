// Stand-in for Govee lights (LAN control on UDP 4001/4003 of their own loopback addresses) and for Govee's cloud API,
// for running the govee module here. Run it, and the hub, inside `unshare -rn` (only `lo`): the module's sweep is multicast.
//   dotnet run --project stubs/govee -- <cloud-port> <api-key> [<address> ...]
// Each address (127.0.0.2, 127.0.0.3, ...) is a LAN light; the cloud lists them plus one cloud-only light.
// Point the module at the cloud with SOLVARO_GOVEE_BASE=http://127.0.0.1:<cloud-port>, add lights by address,
// or have the sweep also ask one of them with SOLVARO_GOVEE_LAN=<address>.
using System.Net;
using Stubs.Govee;

if (args.Length < 2) { Console.Error.WriteLine("usage: <cloud-port> <api-key> [<address> ...]"); return 2; }
var lights = new List<GoveeLight>();
foreach (var a in args.Skip(2))
{
    var ip = IPAddress.Parse(a);
    if (!IPAddress.IsLoopback(ip)) { Console.Error.WriteLine($"{a} isn't a loopback address"); return 2; }
    lights.Add(GoveeLight.Start(ip));
}
await using var cloud = await GoveeCloud.StartAsync(int.Parse(args[0]), args[1], lights);
Console.WriteLine($"Govee cloud stand-in at {cloud.BaseUrl}; lights: {string.Join(", ", lights.Select(l => l.Address))}. Ctrl+C stops.");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
foreach (var l in lights) l.Dispose();
return 0;
