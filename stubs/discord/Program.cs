// Stand-in for the Discord desktop app (local RPC over its IPC pipe) and for Discord's OAuth2 token
// endpoint, for running Deckord Helper on this machine.
//   dotnet run --project stubs/discord -- <port> [clientId clientSecret]
// The pipe is $TMPDIR/CoreFxPipe_discord-ipc-0 (where .NET on Linux looks for discord-ipc-0); point the
// helper's token exchange here with SOLVARO_DISCORD_BASE=http://127.0.0.1:<port>.
using Stubs.Discord;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 57190;
await using var discord = new DiscordStandIn(DiscordStandIn.DefaultSocketPath(), port);
if (args.Length > 2)
{
    discord.ClientId = args[1];
    discord.ClientSecret = args[2];
}
discord.Start();
Console.WriteLine($"Discord stand-in: pipe {discord.SocketPath}, token endpoint {discord.BaseUrl}/api/oauth2/token");
Console.WriteLine($"Application: client id {discord.ClientId}, secret {discord.ClientSecret}. Ctrl+C stops.");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
