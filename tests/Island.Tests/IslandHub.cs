using System.Text.Json.Nodes;
using SolvaRo.Tests;
using Stubs.HttpsProxy;

namespace Island.Tests;

/// <summary>
/// One hub with the island added, a home folder of its own (Downloads, Screenshots, iCUE's files from
/// Fixtures/) and the https stand-in for the weather and calendar servers, given only to the hub.
/// </summary>
public class IslandHub : IAsyncLifetime
{
    public HubHarness Hub { get; private set; } = null!;
    public HttpsStandIn Web { get; private set; } = null!;
    public string Home { get; private set; } = null!;
    /// <summary>Runs before the island starts, with its data folder.</summary>
    protected virtual void Seed(string dataDir) { }

    public string Downloads => Path.Combine(Home, "Downloads");
    public string Screenshots => Path.Combine(Home, "Pictures", "Screenshots");

    public async Task InitializeAsync()
    {
        Home = Directory.CreateTempSubdirectory("island-home-").FullName;
        foreach (var d in new[] { Downloads, Screenshots, Path.Combine(Home, "Videos", "Captures") }) Directory.CreateDirectory(d);
        Web = new HttpsStandIn(Path.Combine(Home, "test-ca.pem"));
        await Web.StartAsync();
        Hub = await HubHarness.StartAsync(new()
        {
            ["HOME"] = Home,
            ["HTTPS_PROXY"] = $"http://127.0.0.1:{Web.Port}",
            ["SSL_CERT_FILE"] = Web.CaFile,
        });
        // iCUE's files, where the hub's ApplicationData (XDG_CONFIG_HOME) is.
        CopyTree(Path.Combine(AppContext.BaseDirectory, "Fixtures"), Hub.Env["XDG_CONFIG_HOME"]!);
        var data = Path.Combine(Hub.DataDir, "data", "island");
        Directory.CreateDirectory(data);
        Seed(data);
        var state = await Hub.AddModuleAsync("island");
        Assert.Equal("running", state["state"]?.ToString());
    }

    public async Task DisposeAsync()
    {
        if (Hub is not null) await Hub.DisposeAsync();
        if (Web is not null) await Web.DisposeAsync();
        try { Directory.Delete(Home, true); } catch { }
    }

    static void CopyTree(string from, string to)
    {
        foreach (var f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(f, dest, true);
        }
    }
}

public static class IslandWidget
{
    static int _req;

    /// <summary>Sends msg as an island.req and returns the island.res that answers it.</summary>
    public static async Task<JsonObject> AskAsync(this Widget w, string msg, int timeoutSeconds = 20)
    {
        var id = Interlocked.Increment(ref _req);
        await w.SendAsync(new JsonObject { ["type"] = "island.req", ["req"] = id, ["msg"] = JsonNode.Parse(msg) });
        return await w.WaitAsync(m => m["type"]?.ToString() == "island.res" && m["req"]?.ToString() == id.ToString(), timeoutSeconds);
    }

    /// <summary>The next island.push whose msg matches.</summary>
    public static async Task<JsonObject> PushAsync(this Widget w, Func<JsonObject, bool> match, int timeoutSeconds = 20) =>
        (JsonObject)(await w.WaitAsync(m => m["type"]?.ToString() == "island.push" && m["msg"] is JsonObject o && match(o), timeoutSeconds))["msg"]!;
}
