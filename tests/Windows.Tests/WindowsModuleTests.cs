using System.Text.Json.Nodes;

namespace SolvaRo.Tests;

/// <summary>
/// The Taskbar module (id "windows") as it runs here: its engine needs Windows' message window,
/// so the module says why it can't watch, while its socket and icon route go on serving.
/// </summary>
public class WindowsModuleTests
{
    [Fact]
    public async Task Added_from_the_page_it_says_why_it_cannot_watch_windows_and_the_hub_stays_up()
    {
        await using var hub = await HubHarness.StartAsync();
        var mod = await hub.AddModuleAsync("windows");
        Assert.Equal("error", mod["state"]!.ToString());
        Assert.Equal("Can't watch windows", mod["message"]!.ToString());
        Assert.False(string.IsNullOrWhiteSpace(mod["detail"]?.ToString()));
        Assert.Contains("[windows] windows: " + mod["detail"], hub.Log);

        // A widget still reaches it, and its arrival doesn't turn the failure into "Watching".
        await using var w = await WidgetAsync(hub);
        await using var ui = await hub.UiAsync();
        mod = HubHarness.ModuleIn(ui.Seen[^1], "windows")!;
        Assert.Equal("1", mod["details"]![0]!["value"]!.ToString());
        Assert.Equal("error", mod["state"]!.ToString());
        Assert.Equal("Can't watch windows", mod["message"]!.ToString());
        Assert.False(hub.Exited(1));
    }

    [Fact]
    public async Task Icons_are_served_from_the_cache_with_a_day_of_caching_and_unknown_ids_get_404()
    {
        var data = Directory.CreateTempSubdirectory("solvaro-seed-").FullName;
        var icons = Directory.CreateDirectory(Path.Combine(data, "data", "windows", "icons")).FullName;
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 1, 2, 3];
        File.WriteAllBytes(Path.Combine(icons, "0123456789abcdef.png"), png);
        File.WriteAllBytes(Path.Combine(data, "secret.png"), png);
        // Developer mode admits this test process, so the response headers can be read.
        await using var hub = await HubHarness.StartAsync(new() { ["SOLVARO_DATA"] = data }, "--developer");
        await hub.AddModuleAsync("windows");
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false });

        var ok = await http.GetAsync($"http://127.0.0.1:{hub.Port}/m/windows/icon/0123456789abcdef.png");
        Assert.Equal(200, (int)ok.StatusCode);
        Assert.Equal("image/png", ok.Content.Headers.ContentType?.MediaType);
        Assert.Equal(TimeSpan.FromDays(1), ok.Headers.CacheControl?.MaxAge);
        Assert.Equal(png, await ok.Content.ReadAsByteArrayAsync());

        // Only ids the cache could have minted are looked up on disk.
        foreach (var id in new[] { "fedcba9876543210", "zz", "..%2F..%2F..%2Fsecret" })
        {
            var missing = await http.GetAsync($"http://127.0.0.1:{hub.Port}/m/windows/icon/{id}.png");
            Assert.Equal(404, (int)missing.StatusCode);
            Assert.Equal("Not found", await missing.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task Acts_and_launches_answer_with_a_windows_result_echoing_req()
    {
        var data = Directory.CreateTempSubdirectory("solvaro-seed-").FullName;
        Directory.CreateDirectory(Path.Combine(data, "data", "windows"));
        // An app seen running once, whose program has gone since.
        File.WriteAllText(Path.Combine(data, "data", "windows", "apps.json"),
            """{"p:c:\\gone\\app.exe":{"Path":"c:\\gone\\app.exe","Aumid":"","Label":"Gone"}}""");
        await using var hub = await HubHarness.StartAsync(new() { ["SOLVARO_DATA"] = data });
        await hub.AddModuleAsync("windows");
        await using var w = await hub.WidgetAsync("windows");
        Assert.Equal("none", (await w.WaitTypeAsync("hub.hello"))["auth"]!.ToString());

        async Task<JsonObject> Ask(JsonObject msg)
        {
            await w.SendAsync(msg);
            return await w.WaitTypeAsync("windows.result");
        }

        var r = await Ask(new() { ["type"] = "windows.act", ["act"] = "close", ["id"] = "abc", ["req"] = new JsonObject { ["n"] = 1 } });
        Assert.Equal("""{"n":1}""", r["req"]!.ToJsonString());
        Assert.False((bool)r["ok"]!);
        Assert.Equal("No window.", r["message"]!.ToString());

        r = await Ask(new() { ["type"] = "windows.act", ["act"] = "close", ["id"] = "123", ["req"] = "b" });
        Assert.Equal("b", r["req"]!.ToString());
        Assert.Equal("That window has closed.", r["message"]!.ToString());

        r = await Ask(new() { ["type"] = "windows.launch", ["key"] = "p:c:\\gone\\app.exe" });
        Assert.False((bool)r["ok"]!);
        Assert.Equal("That app isn't installed any more.", r["message"]!.ToString());

        r = await Ask(new() { ["type"] = "windows.launch", ["key"] = "p:c:\\never\\seen.exe" });
        Assert.StartsWith("Taskbar can open an app after it has seen it running.", r["message"]!.ToString());
    }

    [Fact]
    public async Task Switched_off_with_a_widget_connected_it_ends_Off()
    {
        await using var hub = await HubHarness.StartAsync();
        await hub.AddModuleAsync("windows");
        await using var w = await WidgetAsync(hub);
        await using var ui = await hub.UiAsync();

        await ui.SendAsync(new JsonObject { ["cmd"] = "enable", ["id"] = "windows", ["on"] = false });
        await w.ClosedAsync();
        // The widget's session ends after the stop; what it leaves behind reaches the page within
        // the host's 150 ms burst.
        await Task.Delay(1000);
        await using var later = await hub.UiAsync();
        var mod = HubHarness.ModuleIn(later.Seen[^1], "windows")!;
        Assert.Equal("stopped", mod["state"]!.ToString());
        Assert.Equal("Off", mod["message"]!.ToString());
    }

    /// <summary>A widget the module has taken in: it has answered one of its messages.</summary>
    private static async Task<Widget> WidgetAsync(HubHarness hub)
    {
        var w = await hub.WidgetAsync("windows");
        await w.WaitTypeAsync("hub.hello");
        await w.SendAsync(new JsonObject { ["type"] = "windows.act", ["id"] = "x" });
        await w.WaitTypeAsync("windows.result");
        return w;
    }
}
