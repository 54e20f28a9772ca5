// Stand-in for the Stripe API as Stripe Connect reads it, for running the stripe module on this machine.
//   dotnet run --project stubs/stripe -- <port>
// Point the module at it with SOLVARO_STRIPE_BASE=http://127.0.0.1:<port>. Any rk_live_/rk_test_ key with 16+
// letters or digits after the prefix is accepted; POST /_stub/sale adds a sale, POST /_stub/revoke?key=… refuses a key.
using Stubs.Stripe;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 57191;
await using var stripe = await StripeStandIn.StartAsync(port);
Console.WriteLine($"Stripe stand-in at {stripe.BaseUrl}. Ctrl+C stops.");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, _ => done.TrySetResult());
using var interrupt = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGINT, _ => done.TrySetResult());
await done.Task;
