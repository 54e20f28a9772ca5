/*
 * Tests that a second start hands its arguments to the running hub, that "--quit" ends it, and
 * that a hub on a held port logs the holder and later listens once freed; Until polls the log for
 * each step.
 */
using System.Net;
using System.Net.Sockets;

namespace SolvaRo.Tests;

/// <summary>One hub per session, arguments forwarded by a second start, and the busy port.</summary>
public class AppTests
{
    [Fact]
    public async Task A_second_start_forwards_its_arguments_and_quit()
    {
        await using var hub = await HubHarness.StartAsync();
        Assert.Equal(0, hub.StartAgain("solvaro://module/github"));
        // The forwarded link shows up as the page opened at that module, on the running hub's
        // port.
        await Until(() => hub.Log.Contains("ui: open http://127.0.0.1:" + hub.Port + "/ui/#module-github"));

        Assert.Equal(0, hub.StartAgain("--quit"));
        Assert.True(hub.Exited());
    }

    [Fact]
    public async Task A_busy_port_names_its_holder_and_the_server_recovers()
    {
        var port = HubHarness.FreePort();
        // Taken before the hub starts, so its first bind fails.
        var holder = new TcpListener(IPAddress.Loopback, port);
        holder.Start();
        await using var hub = await HubHarness.StartAsync(port, false, null);
        await Until(() => hub.Log.Contains($"Port {port} is in use by"), 45);
        holder.Stop();
        // The server tries again every 15 seconds.
        await hub.WaitHealthyAsync();
        await Until(() => hub.Log.Contains($"server: listening on 127.0.0.1:{port}"), 20);
    }

    internal static async Task Until(Func<bool> condition, int seconds = 15)
    {
        // Polls every 100 ms; the assert rechecks once after the last wait.
        for (var i = 0; i < seconds * 10 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }
}
