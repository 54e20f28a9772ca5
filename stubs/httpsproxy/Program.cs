// Runs the https stand-in (see HttpsStandIn.cs) for the weather and calendar servers.
//   dotnet run --project stubs/httpsproxy -- <port> <ca.pem> [calendar-folder]
// Then start the hub with HTTPS_PROXY=http://127.0.0.1:<port> and SSL_CERT_FILE=<ca.pem>. Calendar feeds are
// the .ics files of the folder, at https://203.0.113.7/<file>.ics.
using Stubs.HttpsProxy;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: httpsproxy <port> <ca.pem> [calendar-folder]");
    return 2;
}
await using var standIn = new HttpsStandIn(Path.GetFullPath(args[1]), args.Length > 2 ? Path.GetFullPath(args[2]) : null);
await standIn.StartAsync(port);
Console.WriteLine($"https stand-in on 127.0.0.1:{standIn.Port}, CA in {standIn.CaFile}");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.TrySetResult();
await done.Task;
return 0;
