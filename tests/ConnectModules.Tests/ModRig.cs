using System.Text.Json.Nodes;

// Each class starts hubs and stand-ins of its own; two at a time keep a busy machine from timing them out.
[assembly: CollectionBehavior(MaxParallelThreads = 2)]

namespace SolvaRo.Tests;

/// <summary>The hub with one module added and the page open; widgets are approved from the page.</summary>
public sealed class ModRig : IAsyncDisposable
{
    public required string Id { get; init; }
    public required HubHarness Hub { get; init; }
    public required UiSession Ui { get; init; }

    public static async Task<ModRig> StartAsync(string id, Dictionary<string, string?> env, params string[] args)
    {
        var hub = await HubHarness.StartAsync(env, args);
        var rig = new ModRig { Id = id, Hub = hub, Ui = await hub.UiAsync() };
        // Added from the page; any state past Starting will do.
        await rig.Ui.SendAsync(new JsonObject { ["cmd"] = "add", ["ids"] = new JsonArray(id) });
        await rig.ModuleAsync(m => (bool?)m["installed"] == true && m["state"]?.ToString() != "starting" && m["message"]?.ToString() is { Length: > 0 } and not "Off", 60);
        return rig;
    }

    /// <summary>A widget (the iCUE stand-in) approved from the page, past its handshake.</summary>
    public async Task<Widget> WidgetAsync()
    {
        var w = await Hub.WidgetAsync(Id);
        var pending = await w.WaitAsync(m => Type(m) == "hub.auth" && m["state"]?.ToString() == "pending", 60);
        await ApproveAsync(pending["code"]!.ToString());
        await w.WaitAsync(m => Type(m) == "hub.auth" && m["state"]?.ToString() == "ok", 60);
        return w;
    }

    /// <summary>A browser preview (developer mode) approved from the page.</summary>
    public Task<SocketClient> PreviewAsync() => Hub.PreviewAsync(Id, ApproveAsync, 60);

    /// <summary>
    /// Allows the request with this code. Matching the code keeps a snapshot still queued from an earlier request,
    /// already decided, from being taken for this one.
    /// </summary>
    public async Task ApproveAsync(string code)
    {
        var state = await Ui.WaitAsync(m => Type(m) == "state" && Asks(m).Any(a => a["code"]?.ToString() == code), 60);
        await Ui.SendAsync(new JsonObject { ["cmd"] = "approve", ["request"] = Asks(state).First(a => a["code"]?.ToString() == code)["id"]!.DeepClone(), ["allow"] = true });
    }

    IEnumerable<JsonNode> Asks(JsonObject state) =>
        (state["approvals"] as JsonArray ?? []).OfType<JsonNode>().Where(a => a["module"]?.ToString() == Id);

    public static string? Type(JsonObject m) => m["type"]?.ToString();

    /// <summary>Sends a request and returns the &lt;id&gt;.result that carries its id.</summary>
    public async Task<JsonObject> AskAsync(MessageQueue w, JsonObject msg, int timeoutSeconds = 40)
    {
        // A request names itself by its id, unless the id is already what it's about (a Stripe account).
        if (!msg.ContainsKey("id")) msg["id"] = Guid.NewGuid().ToString("n");
        var rid = msg["id"]?.ToString();
        await w.SendAsync(msg);
        return await w.WaitAsync(m => Type(m) == Id + ".result" && m["id"]?.ToString() == rid, timeoutSeconds);
    }

    /// <summary>Sends &lt;id&gt;.&lt;what&gt; with its arguments and returns its answer.</summary>
    public Task<JsonObject> AskAsync(MessageQueue w, string what, JsonObject? args = null)
    {
        var m = args ?? new JsonObject();
        m["type"] = Id + "." + what;
        return AskAsync(w, m);
    }

    /// <summary>Keeps the watch (with its arguments) and waits for a pushed &lt;id&gt;.state whose <paramref name="key"/> matches.</summary>
    public async Task<JsonObject> StateAsync(MessageQueue w, string key, Func<JsonObject, bool> match, JsonObject? watch = null, int timeoutSeconds = 40)
    {
        // The watch answer carries the snapshot too, and pushes sent before it are passed over while waiting for it.
        if ((await AskAsync(w, "watch", watch))[key] is JsonObject now && match(now)) return now;
        return (JsonObject)(await w.WaitAsync(m => Type(m) == Id + ".state" && m[key] is JsonObject s && match(s), timeoutSeconds))[key]!;
    }

    /// <summary>The module as the page shows it, once a state matches.</summary>
    public async Task<JsonObject> ModuleAsync(Func<JsonObject, bool> match, int timeoutSeconds = 20)
    {
        var m = Ui.Seen.LastOrDefault(s => Type(s) == "state") is { } last && HubHarness.ModuleIn(last, Id) is { } now && match(now)
            ? last
            : await Ui.WaitAsync(s => Type(s) == "state" && HubHarness.ModuleIn(s, Id) is { } g && match(g), timeoutSeconds);
        return HubHarness.ModuleIn(m, Id)!;
    }

    /// <summary>Signs in through a sign-in page on a stand-in, playing the browser: the page, then the hub's
    /// loopback callback it redirects to. Returns where the callback sent the browser.</summary>
    public async Task<string> SignInThroughBrowserAsync(Widget w, Func<string, string> pageOnStandIn, JsonObject? extra = null)
    {
        var ask = new JsonObject { ["type"] = Id + ".connect", ["open"] = false };
        foreach (var (k, v) in extra ?? []) ask[k] = v?.DeepClone();
        var r = await AskAsync(w, ask);
        Assert.True((bool)r["ok"]!, r.ToJsonString());
        Assert.Equal("pending", r["account"]!["status"]!.ToString());
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false });
        var page = await http.GetAsync(pageOnStandIn(r["account"]!["code"]!["url"]!.ToString()));
        Assert.Equal(302, (int)page.StatusCode);
        var callback = page.Headers.Location!.ToString();
        Assert.StartsWith("http://127.0.0.1:", callback);
        var done = await http.GetAsync(callback);
        await w.WaitAsync(m => Type(m) == Id + ".account" && m["account"]?["status"]?.ToString() == "ready", 40);
        return done.Headers.Location?.ToString() ?? "";
    }

    public async ValueTask DisposeAsync()
    {
        await Ui.DisposeAsync();
        await Hub.DisposeAsync();
    }
}
