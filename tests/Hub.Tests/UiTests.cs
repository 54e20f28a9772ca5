using System.Text.Json.Nodes;

namespace SolvaRo.Tests;

/// <summary>The page's jobs, through the started hub and its /api/ui socket.</summary>
public class UiTests
{
    [Fact]
    public async Task The_page_is_served_and_gets_the_state_on_ready()
    {
        await using var hub = await HubHarness.StartAsync();
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false });
        var page = await http.GetStringAsync($"http://127.0.0.1:{hub.Port}/ui/");
        Assert.Contains("/api/ui", page);
        // Nothing outside the page's folder is served.
        Assert.Equal(404, (int)(await http.GetAsync($"http://127.0.0.1:{hub.Port}/ui/..%2F..%2Fsrc%2FSolvaRo%2FSolvaRo.csproj")).StatusCode);

        await using var ui = await hub.UiAsync();
        var state = ui.Seen.First(m => m["type"]?.ToString() == "state");
        Assert.Equal("listening", state["app"]!["server"]!["state"]!.ToString());
        Assert.NotNull(HubHarness.ModuleIn(state, "deckord"));
    }

    [Fact]
    public async Task Settings_updates_offer_and_uninstall()
    {
        await using var hub = await HubHarness.StartAsync();
        await using var ui = await hub.UiAsync();

        await ui.CommandAsync(new JsonObject { ["cmd"] = "setting", ["key"] = "news", ["value"] = false },
            m => (bool)m["settings"]!["news"]! == false);
        Assert.Contains("\"newsEnabled\": false", File.ReadAllText(Path.Combine(hub.DataDir, "settings.json")));

        var state = await ui.CommandAsync(new JsonObject { ["cmd"] = "checkUpdates" });
        Assert.Equal("dev", state["app"]!["updates"]!["state"]!.ToString());

        await ui.CommandAsync(new JsonObject { ["cmd"] = "sysalor", ["action"] = "install" });
        for (var i = 0; i < 50 && hub.Opened.Length == 0; i++) await Task.Delay(100);
        Assert.Equal(["https://getspacedash.com/"], hub.Opened);
        await ui.CommandAsync(new JsonObject { ["cmd"] = "sysalor", ["action"] = "dismiss" }, m => (bool)m["sysalor"]!["dismissed"]!);
        Assert.Contains("\"sysaLorDismissed\": true", File.ReadAllText(Path.Combine(hub.DataDir, "settings.json")));

        // A copy that was not installed by the installer refuses, and keeps running.
        await ui.SendAsync(new JsonObject { ["cmd"] = "uninstall" });
        var toast = await ui.WaitTypeAsync("toast");
        Assert.Equal("error", toast["tone"]!.ToString());
        Assert.False(hub.Exited(1));
    }

    [Fact]
    public async Task Notices_are_read_dismissed_opened_and_cleared()
    {
        var data = Directory.CreateTempSubdirectory("solvaro-seed-").FullName;
        File.WriteAllText(Path.Combine(data, "settings.json"), """
            {"notices":[{"id":"a","title":"First","body":"x","linkUrl":"https://example.org/a","linkLabel":"Open"},
                        {"id":"b","title":"Second","body":"y"},{"id":"c","title":"Third","body":"z"}]}
            """);
        await using var hub = await HubHarness.StartAsync(new() { ["SOLVARO_DATA"] = data });
        await using var ui = await hub.UiAsync();

        static JsonNode? Notice(JsonObject s, string id) => s["notices"]!.AsArray().FirstOrDefault(n => n!["id"]!.ToString() == id);
        var state = await ui.CommandAsync(new JsonObject { ["cmd"] = "readNotices", ["ids"] = new JsonArray("a") },
            m => (bool)Notice(m, "a")!["read"]!);
        Assert.False((bool)Notice(state, "b")!["read"]!);

        await ui.CommandAsync(new JsonObject { ["cmd"] = "openNotice", ["id"] = "a" });
        state = await ui.CommandAsync(new JsonObject { ["cmd"] = "dismissNotice", ["id"] = "b" }, m => Notice(m, "b") is null);
        Assert.NotNull(Notice(state, "c"));
        await ui.CommandAsync(new JsonObject { ["cmd"] = "clearNotices" }, m => m["notices"]!.AsArray().Count == 0);
        Assert.Contains("https://example.org/a", hub.Opened);
    }

    [Fact]
    public async Task OpenUrl_opens_only_https_and_mail_links()
    {
        await using var hub = await HubHarness.StartAsync();
        await using var ui = await hub.UiAsync();
        foreach (var url in new[] { "http://example.org/", "file:///etc/passwd", "https://example.org/ok", "mailto:a@example.org" })
            await ui.CommandAsync(new JsonObject { ["cmd"] = "openUrl", ["url"] = url });
        await Task.Delay(500);
        Assert.Equal(["https://example.org/ok", "mailto:a@example.org"], hub.Opened);
    }

    [Fact]
    public async Task Bridge_answers_malformed_unknown_and_failing_messages_as_it_should()
    {
        await using var hub = await HubHarness.StartAsync();
        await using var ui = await hub.UiAsync();

        // Once start-up has settled, malformed JSON gets nothing back, an unknown command one snapshot.
        await Task.Delay(1500);
        var before = ui.Seen.Count;
        await ui.SendTextAsync("{not json");
        await Task.Delay(700);
        Assert.Equal(before, ui.Seen.Count);
        await ui.SendAsync(new JsonObject { ["cmd"] = "no-such-command" });
        await Task.Delay(700);
        Assert.Equal(before + 1, ui.Seen.Count);

        // A non-string cmd or a message that is not an object must not end the hub.
        await ui.SendTextAsync("""{"cmd":5,"id":[1]}""");
        await ui.SendTextAsync("[1,2]");
        await Task.Delay(700);
        Assert.Equal(before + 3, ui.Seen.Count);

        // A failing command (an id that is not a string) is told as an error.
        await ui.SendTextAsync("""{"cmd":"add","ids":[7]}""");
        var toast = await ui.WaitTypeAsync("toast");
        Assert.Equal("error", toast["tone"]!.ToString());
        Assert.False(hub.Exited(1));
    }

    [Fact]
    public async Task Quit_from_the_page_ends_the_hub()
    {
        await using var hub = await HubHarness.StartAsync();
        await using var ui = await hub.UiAsync();
        await ui.SendAsync(new JsonObject { ["cmd"] = "quit" });
        Assert.True(hub.Exited());
        Assert.Contains("hub: stopped", hub.Log);
    }
}
