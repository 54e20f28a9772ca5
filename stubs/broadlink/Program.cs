// Stand-in for Broadlink devices on this machine's loopback addresses, for running the broadlink module here.
//   dotnet run --project stubs/broadlink -- <address> <kind> [<address> <kind> ...]
// kinds: rm, rmpro, rm4, rm4pro, sp2, mp1, a1. Each device binds UDP <address>:80 (root, or inside `unshare -rn`).
// Point the module's scan at one of them with SOLVARO_BROADLINK_SCAN=<address>, or add it by its address.
using System.Net;
using Stubs.Broadlink;

if (args.Length < 2 || args.Length % 2 != 0) { Console.Error.WriteLine("usage: <address> <kind> [<address> <kind> ...]"); return 2; }
var devices = new List<BroadlinkDevice>();
for (var i = 0; i < args.Length; i += 2)
{
    var ip = IPAddress.Parse(args[i]);
    if (!IPAddress.IsLoopback(ip)) { Console.Error.WriteLine($"{ip} isn't a loopback address"); return 2; }
    var d = BroadlinkDevice.Start(ip, args[i + 1]);
    devices.Add(d);
    Console.WriteLine($"{d.Name} (type {d.Type}) at {d.EndPoint}");
}
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
foreach (var d in devices) d.Dispose();
return 0;
