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

    [Fact]
    public async Task Developer_mode_admits_local_pages_only_and_answers_preflights()
    {
        await using var hub = await HubHarness.StartAsync(null, "--developer");
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false });
        async Task<HttpResponseMessage> Send(HttpMethod method, string? origin)
        {
            var req = new HttpRequestMessage(method, $"http://127.0.0.1:{hub.Port}/api/modules");
            if (origin is not null) req.Headers.Add("Origin", origin);
            if (method == HttpMethod.Options) req.Headers.Add("Access-Control-Request-Headers", "X-Test");
            return await http.SendAsync(req);
        }

        Assert.Equal(200, (int)(await Send(HttpMethod.Get, null)).StatusCode);
        Assert.Equal(200, (int)(await Send(HttpMethod.Get, "http://app.localhost")).StatusCode);
        Assert.Equal(403, (int)(await Send(HttpMethod.Get, "https://evil.example")).StatusCode);
        Assert.Equal(403, (int)(await Send(HttpMethod.Get, "null")).StatusCode);

        var preflight = await Send(HttpMethod.Options, "http://localhost:5173");
        Assert.Equal(204, (int)preflight.StatusCode);
        Assert.Equal("X-Test", preflight.Headers.GetValues("Access-Control-Allow-Headers").Single());
        Assert.Equal("true", preflight.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
        Assert.Equal("600", preflight.Headers.GetValues("Access-Control-Max-Age").Single());
        Assert.Equal("http://localhost:5173", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }
}
