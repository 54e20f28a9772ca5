using System.Text.Json.Nodes;
using Stubs.Connect;

namespace SolvaRo.Tests;

/// <summary>The hub pointed at the connect stand-in, with the GitHub module added and the page open.</summary>
public sealed class Rig : IAsyncDisposable
{
    public required ConnectStandIn Connect { get; init; }
    public required HubHarness Hub { get; init; }
    public required UiSession Ui { get; init; }

    public static async Task<Rig> StartAsync(params string[] args)
    {
        var connect = new ConnectStandIn();
        await connect.StartAsync();
        var hub = await HubHarness.StartAsync(new() { ["SOLVARO_CONNECT_BASE"] = connect.BaseUrl }, args);
        await hub.AddModuleAsync("github");
        return new Rig { Connect = connect, Hub = hub, Ui = await hub.UiAsync() };
    }

    /// <summary>A widget approved from the page, past its handshake.</summary>
    public async Task<Widget> WidgetAsync()
    {
        var w = await Hub.WidgetAsync("github");
        var pending = await w.WaitAsync(m => Type(m) == "hub.auth" && m["state"]?.ToString() == "pending");
        await ApproveAsync(pending["code"]!.ToString());
        await w.WaitAsync(m => Type(m) == "hub.auth" && m["state"]?.ToString() == "ok");
        return w;
    }

    /// <summary>
    /// Allows the request with this code. Matching the code keeps a snapshot still queued from an earlier request,
    /// already decided, from being taken for this one.
    /// </summary>
    public async Task ApproveAsync(string code)
    {
        var state = await Ui.WaitAsync(m => Type(m) == "state" && Asks(m).Any(a => a["code"]?.ToString() == code));
        await Ui.SendAsync(new JsonObject { ["cmd"] = "approve", ["request"] = Asks(state).First(a => a["code"]?.ToString() == code)["id"]!.DeepClone(), ["allow"] = true });
    }

    static IEnumerable<JsonNode> Asks(JsonObject state) =>
        (state["approvals"] as JsonArray ?? []).OfType<JsonNode>().Where(a => a["module"]?.ToString() == "github");

    public static string? Type(JsonObject m) => m["type"]?.ToString();

    /// <summary>Sends a request and returns the github.result that carries its id.</summary>
    public static async Task<JsonObject> AskAsync(MessageQueue w, JsonObject msg, int timeoutSeconds = 20)
    {
        var id = Guid.NewGuid().ToString("n");
        msg["id"] = id;
        await w.SendAsync(msg);
        return await w.WaitAsync(m => Type(m) == "github.result" && m["id"]?.ToString() == id, timeoutSeconds);
    }

    /// <summary>The first message since the widget's mark-th that matches, waiting for it if it hasn't come yet.</summary>
    public static async Task<JsonObject> SinceAsync(MessageQueue w, int mark, Func<JsonObject, bool> match, int timeoutSeconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (true)
        {
            if (w.Seen.Skip(mark).FirstOrDefault(match) is { } hit) return hit;
            if (DateTime.UtcNow > until)
                throw new TimeoutException("no matching message; last seen:\n" + string.Join("\n", w.Seen.TakeLast(3).Select(m => m.ToJsonString())));
            await Task.Delay(50);
        }
    }

    /// <summary>An account push since the mark, with the status.</summary>
    public static Task<JsonObject> AccountAsync(MessageQueue w, int mark, string status) =>
        SinceAsync(w, mark, m => Type(m) == "github.account" && m["account"]?["status"]?.ToString() == status);

    /// <summary>Signs in with the stand-in's personal token and waits for the ready account.</summary>
    public static async Task SignInAsync(Widget w, string token = GitHubStandIn.Pat)
    {
        var r = await AskAsync(w, new JsonObject { ["type"] = "github.connect", ["token"] = token });
        Assert.True((bool)r["ok"]!, r.ToJsonString());
        Assert.Equal("ready", r["account"]!["status"]!.ToString());
    }

    /// <summary>The module as the page shows it, after the next state that matches.</summary>
    public async Task<JsonObject> ModuleAsync(Func<JsonObject, bool> match, int timeoutSeconds = 20)
    {
        var m = Ui.Seen.LastOrDefault(s => Type(s) == "state") is { } last && HubHarness.ModuleIn(last, "github") is { } now && match(now)
            ? last
            : await Ui.WaitAsync(s => Type(s) == "state" && HubHarness.ModuleIn(s, "github") is { } g && match(g), timeoutSeconds);
        return HubHarness.ModuleIn(m, "github")!;
    }

    public int Count(string method, string path) => Connect.Requests.Count(r => r.Method == method && r.Path == path);

    public async ValueTask DisposeAsync()
    {
        await Ui.DisposeAsync();
        await Hub.DisposeAsync();
        await Connect.DisposeAsync();
    }
}
