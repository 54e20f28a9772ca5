using System.Text.Json.Nodes;
using Stubs.Football;
using SysaLor.App.Football;
namespace SolvaRo.Tests;
public class Scratch
{
    [Fact]
    public async Task Watch()
    {
        await using var feed = await FootballStandIn.StartAsync(0, TimeSpan.FromSeconds(30));
        var cache = new FbCache("x") { Origin = feed.BaseUrl, Log = m => Console.WriteLine("LOG " + m) };
        var posts = new List<string>();
        var follows = new JsonObject { ["teams"] = new JsonArray(new JsonObject { ["id"] = "101" }) };
        var w = new FbWatcher(new FeedProvider(), cache, () => (JsonObject)follows.DeepClone(), () => true, (a, b, c) => { lock (posts) posts.Add(a + ": " + b); });
        w.Start();
        await Task.Delay(56000);
        Assert.Fail(string.Join("\n", posts) + "\n---\n" + string.Join("\n", feed.Requests));
    }
}
