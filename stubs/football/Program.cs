// Stand-in for the public sports feed the football module reads (league list, day scoreboards, match summaries,
// standings, teams, team schedules, team search and crest images), for running the module on this machine.
//   dotnet run --project stubs/football -- <port> [goal-after-seconds]
// Point the module at it with SOLVARO_FOOTBALL_BASE=http://127.0.0.1:<port>. The live match gets a home goal
// goal-after-seconds (default 60) after the stand-in starts.
using Stubs.Football;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 57193;
var after = args.Length > 1 && int.TryParse(args[1], out var g) ? g : 60;
await using var feed = await FootballStandIn.StartAsync(port, TimeSpan.FromSeconds(after));
Console.WriteLine($"Football feed stand-in at {feed.BaseUrl}. Ctrl+C stops.");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
