// Stand-in for Streamlabs Desktop's API pipe, for running the streamlabs module on this machine.
//   dotnet run --project stubs/streamlabs -- [pipe]
// With no argument it takes the stock pipe "slobs" ($TMPDIR/CoreFxPipe_slobs here); with an absolute
// path it listens there, and the hub is pointed at it with SOLVARO_SLOBS_PIPE=<the same path>.
// The socket file is removed on exit.
using Stubs.Streamlabs;

var pipe = args.Length > 0 ? args[0] : "slobs";
await using var slobs = new StreamlabsStandIn(pipe);
slobs.Start();
Console.WriteLine($"Streamlabs stand-in on pipe {pipe}. Ctrl+C stops.");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.TrySetResult();
await done.Task;
