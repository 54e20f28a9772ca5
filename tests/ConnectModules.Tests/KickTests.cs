/*
 * Runs the kick module of the hub against a ConnectStandIn server and checks each widget request
 * from the reply back to what the server saw. KickFixture starts the server, launches the module
 * in developer mode with SOLVARO_CONNECT_BASE aimed at it, opens one widget and signs in once.
 * Every test in KickTests then shares that signed-in widget and server, so tests that change
 * channel data must leave nothing the others rely on. KickSignedOutTests builds its own rig with
 * no sign-in to prove that requests are refused before any Kick API call is made.
 */
using System.Text.Json.Nodes;
using Stubs.Connect;

namespace SolvaRo.Tests;

/// <summary>The hub in developer mode, pointed at the connect stand-in, with Kick signed in through the relay.</summary>
public sealed class KickFixture : IAsyncLifetime
{
    public ConnectStandIn Connect { get; } = new();
    public ModRig Rig { get; private set; } = null!;
    public Widget W { get; private set; } = null!;
    /// <summary>
    /// Holds the URL the browser sign-in finally lands on; it stays empty until InitializeAsync has
    /// finished.
    /// </summary>
    public string Done { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // The server must be listening before the module starts, because its BaseUrl is handed to
        // the module in the environment.
        await Connect.StartAsync();
        Rig = await ModRig.StartAsync("kick", new() { ["SOLVARO_CONNECT_BASE"] = Connect.BaseUrl }, "--developer");
        W = await Rig.WidgetAsync();
        Done = await Rig.SignInThroughBrowserAsync(W, url => Connect.BaseUrl + "/" + url["https://".Length..]);
    }

    public Task<JsonObject> Ask(string what, JsonObject? args = null) => Rig.AskAsync(W, what, args);

    /// <summary>Keeps the channel polled and waits for a pushed state that matches.</summary>
    public Task<JsonObject> StateAsync(Func<JsonObject, bool> match) => Rig.StateAsync(W, "kick", match);

    /// <summary>
    /// The rig goes first so the module has stopped calling the server before the server is
    /// disposed.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Rig.DisposeAsync();
        await Connect.DisposeAsync();
    }
}

public sealed class KickTests(KickFixture f) : IClassFixture<KickFixture>
{
    /// <summary>
    /// Putting the whole reply in the failure message shows the module's own error text when a
    /// request isn't ok.
    /// </summary>
    static void Ok(JsonObject r) => Assert.True((bool)r["ok"]!, r.ToJsonString());

    [Fact]
    public async Task Signs_in_through_the_relay_with_the_browser()
    {
        Assert.StartsWith("https://zalmedor.com/connect/kick/done?status=connected", f.Done);
        // The relay must have recorded a kick verifier of at least 43 characters, which shows
        // sign-in passed through the relay.
        Assert.Contains(f.Connect.Relay.Verifiers, v => v.Provider == "kick" && v.Verifier.Length >= 43);
        var r = await f.Ask("account");
        Assert.Equal("Stand_In", r["account"]!["user"]!["login"]!.ToString());
    }

    [Fact]
    public async Task Watch_pushes_the_channel_and_the_status_line_shows_it()
    {
        var r = await f.Ask("watch");
        Ok(r);
        // Waits for a pushed state with the channel live; the assertions below all read that same
        // state.
        var k = await f.StateAsync(k => k["channel"]?["live"]?.GetValue<bool>() == true);
        Assert.Equal("on", k["status"]!.ToString());
        Assert.Equal("unavailable", k["events"]!.ToString());
        Assert.True(k["channel"]!["viewers"]!.GetValue<int>() > 0);
        // The status line is built from the signed-in login and the live flag, and it ends with
        // the viewer count.
        var mod = await f.Rig.ModuleAsync(m => m["message"]?.ToString().StartsWith("@Stand_In · Live · ") == true);
        Assert.Equal("running", mod["state"]!.ToString());
        Assert.EndsWith(" watching", mod["message"]!.ToString());
        // Chat and alerts need Kick's webhooks, which can't reach this PC.
        Assert.Contains(mod["details"]!.AsArray(), d => d!["label"]!.ToString() == "Chat and alerts" && d["value"]!.ToString() == "Not switched on yet");
    }

    [Fact]
    public async Task Refresh_reads_the_channel_again_at_once()
    {
        // A first channel read must exist, so that the count set next is a change that only a
        // fresh read can show.
        await f.StateAsync(k => k["channel"] is JsonObject);
        f.Connect.Kick.Viewers = 77;
        Ok(await f.Ask("refresh"));
        // The channel is read every 30 s on its own; a refresh brings the new count well before that.
        var k = await f.StateAsync(k => k["channel"]?["viewers"]?.GetValue<int>() == 77);
        Assert.Equal(77, k["channel"]!["viewers"]!.GetValue<int>());
    }

    [Fact]
    public async Task Categories_are_searched_by_name()
    {
        var r = await f.Ask("categories", new JsonObject { ["q"] = "mine" });
        Ok(r);
        var c = Assert.Single(r["categories"]!.AsArray());
        Assert.Equal("Minecraft", c!["name"]!.ToString());
        Assert.Equal(101, c["id"]!.GetValue<int>());
    }

    [Fact]
    public async Task Title_changes_the_stream_title()
    {
        // The title is sent padded with spaces; the server and the PATCH body both show it
        // trimmed.
        Ok(await f.Ask("title", new JsonObject { ["title"] = "  Speedrun night  " }));
        Assert.Equal("Speedrun night", f.Connect.Kick.Title);
        Assert.Contains(f.Connect.Requests, s => s.Method == "PATCH" && s.Path == "/api.kick.com/public/v1/channels" && s.Body.Contains("\"stream_title\":\"Speedrun night\""));
        // The module also pushes the new title back to the watching widget.
        await f.StateAsync(k => k["channel"]?["title"]?.ToString() == "Speedrun night");
    }

    [Fact]
    public async Task Category_changes_the_stream_category()
    {
        Ok(await f.Ask("category", new JsonObject { ["category"] = 103 }));
        Assert.Equal(103, f.Connect.Kick.CategoryId);
        // Kick refuses a category it doesn't know, and says so.
        var bad = await f.Ask("category", new JsonObject { ["category"] = 999 });
        Assert.False((bool)bad["ok"]!);
        Assert.Equal("Invalid category_id", bad["message"]!.ToString());
    }

    [Fact]
    public async Task Say_sends_to_chat_and_delete_takes_it_down()
    {
        var r = await f.Ask("say", new JsonObject { ["text"] = "hello chat" });
        Ok(r);
        // The messageId in the reply is the key the server stores the chat line under, and delete
        // takes that same id.
        var id = r["messageId"]!.ToString();
        Assert.Equal("hello chat", f.Connect.Kick.Chat[id]);
        Ok(await f.Ask("delete", new JsonObject { ["message"] = id }));
        Assert.False(f.Connect.Kick.Chat.ContainsKey(id));
    }

    [Fact]
    public async Task Ban_times_out_and_reset_lifts_it()
    {
        // A duration makes this a timeout: the server records 10 against user 77.
        Ok(await f.Ask("ban", new JsonObject { ["user"] = 77, ["duration"] = 10, ["reason"] = "spam" }));
        Assert.Equal(10, f.Connect.Kick.Bans[77]);
        Ok(await f.Ask("reset", new JsonObject { ["user"] = 77 }));
        Assert.False(f.Connect.Kick.Bans.ContainsKey(77));
        // A second reset on a user who is no longer banned is not ok, and comes back with the
        // module's own message.
        var again = await f.Ask("reset", new JsonObject { ["user"] = 77 });
        Assert.Equal("Kick doesn't know that any more.", again["message"]!.ToString());
    }

    [Fact]
    public async Task A_browser_preview_reads_but_changes_nothing()
    {
        // A preview is a separate client of the same hub; await using closes it when the test
        // ends.
        await using var p = await f.Rig.PreviewAsync();
        // A read such as a category search is still allowed from a preview.
        Ok(await f.Rig.AskAsync(p, new JsonObject { ["type"] = "kick.categories", ["q"] = "chat" }));
        foreach (var what in new[] { "title", "reset", "say", "ban", "category", "delete" })
        {
            // One message carries the arguments every write needs, so each refusal comes from the
            // preview rule and not from a missing field.
            var r = await f.Rig.AskAsync(p, new JsonObject { ["type"] = "kick." + what, ["title"] = "x", ["text"] = "x", ["user"] = 5, ["category"] = 15, ["message"] = "m" });
            Assert.Equal("A browser preview can't change your Kick channel.", r["message"]!.ToString());
        }
        // A chat send would carry "content":"x"; no write with that body may reach the server.
        Assert.DoesNotContain(f.Connect.Requests, s => s.Method != "GET" && s.Body.Contains("\"content\":\"x\""));
    }
}

public sealed class KickSignedOutTests
{
    [Fact]
    public async Task Writes_are_refused_until_Kick_is_connected()
    {
        await using var connect = new ConnectStandIn();
        await connect.StartAsync();
        // No sign-in happens here and no developer flag is passed, so the module has no Kick
        // account.
        await using var rig = await ModRig.StartAsync("kick", new() { ["SOLVARO_CONNECT_BASE"] = connect.BaseUrl });
        await using var w = await rig.WidgetAsync();
        // Even a read like categories is refused while Kick isn't connected.
        foreach (var what in new[] { "title", "say", "categories" })
        {
            var r = await rig.AskAsync(w, new JsonObject { ["type"] = "kick." + what, ["title"] = "x", ["text"] = "x" });
            Assert.Equal("Connect Kick first.", r["message"]!.ToString());
        }
        // The refusal happens inside the module: not one request reaches the Kick API paths.
        Assert.DoesNotContain(connect.Requests, s => s.Path.StartsWith("/api.kick.com"));
    }
}
