/*
 * Runs the windows module inside the test process to check how windows.pins messages are cleaned
 * and capped. Each widget is a pair of WebSockets over one loopback TCP connection, with its
 * server side handed to the module's private RunClientAsync. A widget's cleaned pins land in its
 * HubClient Tag, and the engine's merged list is read from private fields. SendAsync follows each
 * pins message with an act and waits for that act's result, so the Tag can be read right after.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using SolvaRo.Modules;
using SolvaRo.Modules.Windows;
using SolvaRo.Shared.Windows;

namespace SolvaRo.Tests;

/// <summary>
/// windows.pins leaves no trace a widget can see here (pins show only in a snapshot, which needs
/// Windows), so the module runs in this process and its widgets' state is read back.
/// </summary>
public class PinsTests
{
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public async Task Pins_are_capped_per_widget_and_the_engine_keeps_the_first_of_each_key_up_to_200()
    {
        // The data folder is set through the process environment before the module is built,
        // pointing it at a fresh temp folder.
        Environment.SetEnvironmentVariable("SOLVARO_DATA", Directory.CreateTempSubdirectory("solvaro-pins-").FullName);
        var module = new WindowsModule();
        // ModuleContext has no public constructor, so one is made by reflection with the id
        // windows and an Action that does nothing.
        var context = (ModuleContext)Activator.CreateInstance(typeof(ModuleContext), Hidden, null,
            ["windows", (Action<string, string>)((_, _) => { })], null)!;
        await module.StartAsync(context);
        using var stop = new CancellationTokenSource();
        var widgets = new List<(HubClient Client, WebSocket Ws)>();
        try
        {
            for (var i = 0; i < 4; i++) widgets.Add(await ConnectAsync(module, stop.Token));
            var (first, ws) = widgets[0];

            // The list holds a padded key with long fields, a 700-character key, a two-letter key
            // and a bare number.
            await SendAsync(ws, new JsonArray(
                new JsonObject { ["key"] = "  p:a  ", ["label"] = new string('l', 200), ["path"] = new string('p', 2000), ["aumid"] = new string('a', 600) },
                new JsonObject { ["key"] = new string('k', 700) },
                new JsonObject { ["key"] = "ab" },
                5));
            var pins = Assert.IsType<PinRef[]>(first.Tag);
            Assert.Equal(2, pins.Length);
            // The key is trimmed and the label, path and aumid are cut to 120, 1024 and 512
            // characters; the entry with key ab and the number were dropped.
            Assert.Equal(new PinRef("p:a", new string('l', 120), new string('p', 1024), new string('a', 512)), pins[0]);
            // The 700-character key is kept at 600.
            Assert.Equal(600, pins[1].Key.Length);

            await SendAsync(ws, "not a list");
            // A pins value that is not an array leaves the widget with no pins.
            Assert.Empty(Assert.IsType<PinRef[]>(first.Tag));

            // Each widget keeps 60; the second one repeats the first one's first key.
            for (var w = 0; w < 4; w++)
            {
                var list = new JsonArray();
                for (var j = 0; j < 70; j++)
                    list.Add(new JsonObject { ["key"] = w == 1 && j == 0 ? "p:0-0" : $"p:{w}-{j}", ["label"] = $"from {w}" });
                await SendAsync(widgets[w].Ws, list);
                Assert.Equal(60, ((PinRef[])widgets[w].Client.Tag!).Length);
            }
            var engine = typeof(WindowsModule).GetField("_engine", Hidden)!.GetValue(module)!;
            // Four widgets hold 240 pins with 239 distinct keys; the engine keeps 200, the
            // repeated p:0-0 keeps widget 0's label, and widget 0's pins come first.
            var kept = (PinRef[])typeof(WindowEngine).GetField("_pins", Hidden)!.GetValue(engine)!;
            Assert.Equal(200, kept.Length);
            Assert.Equal(200, kept.Select(p => p.Key).Distinct().Count());
            Assert.Equal("from 0", Assert.Single(kept, p => p.Key == "p:0-0").Label);
            Assert.Equal(["p:0-0", "p:0-1"], kept.Take(2).Select(p => p.Key));
        }
        finally
        {
            // Cancelling ends the widget sessions before the module stops.
            stop.Cancel();
            await module.StopAsync();
        }
    }

    /// <summary>A widget on a loopback socket, its session run by the module as the server runs it.</summary>
    private static async Task<(HubClient, WebSocket)> ConnectAsync(HubModule module, CancellationToken ct)
    {
        // Port 0 lets the system pick a free port; stopping the listener after one accept leaves
        // the accepted connection open.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var served = await listener.AcceptTcpClientAsync();
        listener.Stop();
        // Both ends share one TCP connection: the server role goes to the module, the client role
        // to the test.
        var server = WebSocket.CreateFromStream(served.GetStream(), new WebSocketCreationOptions { IsServer = true });
        var ws = WebSocket.CreateFromStream(tcp.GetStream(), new WebSocketCreationOptions { IsServer = false });
        var client = new HubClient(server, "iCUE", new Dictionary<string, string>(), false);
        // The session task is not awaited and runs in the background for the rest of the test.
        _ = (Task)typeof(HubModule).GetMethod("RunClientAsync", Hidden)!.Invoke(module, [client, ct])!;
        // The session opens with hub.hello, which is read here so that later reads start at the
        // first reply.
        Assert.Equal("hub.hello", (await ReceiveAsync(ws))["type"]!.ToString());
        return (client, ws);
    }

    /// <summary>Sends a pins message, then an act whose answer shows the pins were handled.</summary>
    private static async Task SendAsync(WebSocket ws, JsonNode pins)
    {
        foreach (var msg in new[]
        {
            new JsonObject { ["type"] = "windows.pins", ["pins"] = pins },
            new JsonObject { ["type"] = "windows.act", ["id"] = "x" },
        })
            await ws.SendAsync(Encoding.UTF8.GetBytes(msg.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        // The act's reply is taken as proof that the pins message sent before it was handled.
        Assert.Equal("windows.result", (await ReceiveAsync(ws))["type"]!.ToString());
    }

    private static async Task<JsonObject> ReceiveAsync(WebSocket ws)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // A message split over several frames is joined until EndOfMessage, and the 10-second
        // timeout turns a missing reply into a failure.
        var buf = new byte[1 << 16];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buf, timeout.Token);
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        return (JsonObject)JsonNode.Parse(ms.ToArray())!;
    }
}
