using System.Text;
using System.Text.Json.Nodes;

namespace SolvaRo.Tests;

public class ServerTests
{
    [Fact]
    public async Task Health_answers_anyone_and_the_gate_admits_only_widget_hosts()
    {
        await using var hub = await HubHarness.StartAsync();
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false });
        var health = JsonNode.Parse(await http.GetStringAsync($"http://127.0.0.1:{hub.Port}/api/health"))!;
        Assert.True((bool)health["ok"]!);

        // The test process is not a widget host: refused with the readable body.
        var refused = await http.GetAsync($"http://127.0.0.1:{hub.Port}/api/modules");
        Assert.Equal(403, (int)refused.StatusCode);
        Assert.Equal("forbidden", JsonNode.Parse(await refused.Content.ReadAsStringAsync())!["error"]!.ToString());

        var (status, _, body) = await hub.RequestAsync("GET", "/api/modules");
        Assert.Equal(200, status);
        var ids = JsonNode.Parse(body)!["modules"]!.AsArray().Select(m => m!["id"]!.ToString()).ToList();
        Assert.Contains("deckord", ids);
        Assert.Contains("github", ids);
    }
}
