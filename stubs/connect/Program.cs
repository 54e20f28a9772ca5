// Stand-in for the connect modules' outside services (the sign-in and API of GitHub, Kick and Notion, the token
// relay), one loopback port for all of them.
//   dotnet run --project stubs/connect -- <port>
// Point the hub at it with SOLVARO_CONNECT_BASE=http://127.0.0.1:<port>: https://api.github.com/user is then
// asked for at http://127.0.0.1:<port>/api.github.com/user.
using Stubs.Connect;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 57191;
await using var connect = new ConnectStandIn(port);
await connect.StartAsync();
Console.WriteLine($"Connect stand-in at {connect.BaseUrl}");
Console.WriteLine($"GitHub: a personal token {GitHubStandIn.Pat} signs in as @{GitHubStandIn.Login}; device codes are approved after one pending answer.");
Console.WriteLine($"Kick and Notion: their sign-in pages approve at once, as {KickStandIn.Name} and {NotionStandIn.Person}. Ctrl+C stops.");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
