using System.Text.Json.Nodes;

namespace SolvaRo.Tests;

/// <summary>
/// Modules as the page and widgets use them, through a real plug-in (GitHub, a sign-in module that
/// asks for approval).
/// </summary>
public class ModuleTests
{
    private static Func<JsonObject, bool> Module(string id, Func<JsonObject, bool> match) =>
        s => s["type"]?.ToString() == "state" && HubHarness.ModuleIn(s, id) is { } m && match(m);

    [Fact]
    public async Task Modules_are_added_switched_restarted_and_removed_from_the_page()
    {
        await using var hub = await HubHarness.StartAsync();
        var added = await hub.AddModuleAsync("github");
        Assert.True((bool)added["enabled"]!);
        await using var ui = await hub.UiAsync();

        await ui.CommandAsync(new JsonObject { ["cmd"] = "enable", ["id"] = "github", ["on"] = false },
            Module("github", m => m["state"]!.ToString() == "stopped"));
        // An off module answers 503 over HTTP and 4409 on its socket; an unknown one 404 and 4404.
        var off = await hub.GetAsync("github", "anything");
        Assert.Equal(503, off.Status);
        Assert.Equal("solvaro://module/github", JsonNode.Parse(off.Body)!["open"]!.ToString());
        Assert.Equal(404, (await hub.GetAsync("nope", "x")).Status);
        await using (var w = await hub.WidgetAsync("github")) Assert.Equal(4409, (int)(await w.ClosedAsync())["code"]!);
        await using (var w = await hub.WidgetAsync("nope")) Assert.Equal(4404, (int)(await w.ClosedAsync())["code"]!);

        await ui.CommandAsync(new JsonObject { ["cmd"] = "enable", ["id"] = "github" },
            Module("github", m => m["state"]!.ToString() is "running" or "idle"));
        await ui.SendAsync(new JsonObject { ["cmd"] = "restart", ["id"] = "github" });
        Assert.StartsWith("Restarted", (await ui.WaitTypeAsync("toast"))["text"]!.ToString());

        await ui.CommandAsync(new JsonObject { ["cmd"] = "remove", ["id"] = "github" }, Module("github", m => !(bool)m["installed"]!));
        Assert.Contains("\"declined\": true", File.ReadAllText(Path.Combine(hub.DataDir, "settings.json")));
    }

    [Fact]
    public async Task A_widget_is_approved_denied_and_asked_again_from_the_page()
    {
        await using var hub = await HubHarness.StartAsync();
        await hub.AddModuleAsync("github");
        await using var ui = await hub.UiAsync();

        // Pending with a code, allowed from the page, then known by its token.
        string token;
        await using (var w = await hub.WidgetAsync("github"))
        {
            var pending = await w.WaitAsync(m => m["state"]?.ToString() == "pending");
            var ask = await ui.WaitAsync(s => s["type"]?.ToString() == "state" && s["approvals"]!.AsArray().Count == 1);
            Assert.Equal(pending["code"]!.ToString(), ask["approvals"]![0]!["code"]!.ToString());
            await ui.SendAsync(new JsonObject { ["cmd"] = "approve", ["request"] = ask["approvals"]![0]!["id"]!.ToString(), ["allow"] = true });
            token = (await w.WaitAsync(m => m["state"]?.ToString() == "ok"))["token"]!.ToString();
        }
        await using (var w = await hub.WidgetAsync("github", new() { ["ICUE_TOKEN"] = token }))
            Assert.Null((await w.WaitAsync(m => m["type"]?.ToString() == "hub.auth"))["token"]);

        // Denied by name and host, then refused at once.
        var deny = new Dictionary<string, string?> { ["ICUE_NAME"] = "Other widget" };
        await using (var w = await hub.WidgetAsync("github", deny))
        {
            await w.WaitAsync(m => m["state"]?.ToString() == "pending");
            var ask = await ui.WaitAsync(s => s["type"]?.ToString() == "state" && s["approvals"]!.AsArray().Count == 1);
            await ui.SendAsync(new JsonObject { ["cmd"] = "approve", ["request"] = ask["approvals"]![0]!["id"]!.ToString(), ["allow"] = false });
            await w.WaitAsync(m => m["state"]?.ToString() == "denied");
            Assert.Equal(4403, (int)(await w.ClosedAsync())["code"]!);
        }
        await using (var w = await hub.WidgetAsync("github", deny))
        {
            await w.WaitAsync(m => m["state"]?.ToString() == "denied");
            Assert.Empty(ui.Seen.Last(s => s["type"]?.ToString() == "state")["approvals"]!.AsArray());
        }

        // Anything but hub.auth first ends with 4401.
        await using (var w = await hub.WidgetAsync("github", new() { ["ICUE_NO_AUTH"] = "1" }))
        {
            await w.WaitTypeAsync("hub.hello");
            await w.SendAsync(new JsonObject { ["type"] = "github.watch" });
            Assert.Equal(4401, (int)(await w.ClosedAsync())["code"]!);
        }

        // After "ask again" the token no longer passes.
        await ui.CommandAsync(new JsonObject { ["cmd"] = "revokeApprovals", ["id"] = "github" });
        await using (var w = await hub.WidgetAsync("github", new() { ["ICUE_TOKEN"] = token }))
            await w.WaitAsync(m => m["state"]?.ToString() == "pending");
    }

    [Fact]
    public async Task A_module_update_on_disk_is_applied_and_a_bad_one_set_aside()
    {
        await using var hub = await HubHarness.StartAsync();
        await hub.AddModuleAsync("github");
        await using var ui = await hub.UiAsync();

        Package(hub, "9.9.9", type: "No.Such.Type");
        await ui.CommandAsync(new JsonObject { ["cmd"] = "checkUpdates" }, Module("github", m => m["update"]?.ToString() == "9.9.9"));
        await ui.SendAsync(new JsonObject { ["cmd"] = "updateModule", ["id"] = "github" });
        var toast = await ui.WaitTypeAsync("toast");
        Assert.Equal("error", toast["tone"]!.ToString());
        Assert.DoesNotContain("is now", toast["text"]!.ToString());
        Assert.Contains("[github] module update 9.9.9 failed and is set aside", hub.Log);

        Package(hub, "9.9.10");
        await ui.CommandAsync(new JsonObject { ["cmd"] = "checkUpdates" }, Module("github", m => m["update"]?.ToString() == "9.9.10"));
        await ui.CommandAsync(new JsonObject { ["cmd"] = "updateModule", ["id"] = "github" }, Module("github", m => m["version"]!.ToString() == "9.9.10"));
        await using var w = await hub.WidgetAsync("github");
        Assert.Equal("9.9.10", (await w.WaitTypeAsync("hub.hello"))["version"]!.ToString());
    }

    /// <summary>A copy of the shipped GitHub package placed where downloaded versions go.</summary>
    private static string Package(HubHarness hub, string version, string? type = null)
    {
        var from = Path.Combine(HubHarness.Repo, "011_SolvaRo", "build", "modules", "github");
        var to = Path.Combine(hub.DataDir, "packages", "github", version);
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        var meta = JsonNode.Parse(File.ReadAllText(Path.Combine(to, "module.json")))!;
        meta["version"] = version;
        if (type is not null) meta["type"] = type;
        File.WriteAllText(Path.Combine(to, "module.json"), meta.ToJsonString());
        return to;
    }
}
