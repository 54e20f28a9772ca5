using System.Net.Sockets;
using System.Text.Json.Nodes;
using Stubs.HomeAssistant;

namespace SolvaRo.Tests;

/// <summary>The hub in developer mode with Home Assistant connected to the stand-in by a long-lived token and watched.</summary>
public sealed class HaFixture : IAsyncLifetime
{
    /// <summary>
    /// All four are set once in InitializeAsync, which xUnit runs before any test of the class, so
    /// the null! defaults are never read by a test.
    /// </summary>
    public HomeAssistantStandIn Ha { get; private set; } = null!;
    public ModRig Rig { get; private set; } = null!;
    public Widget W { get; private set; } = null!;
    /// <summary>
    /// The connect answer is kept so that Connects_with_a_long_lived_token can check it rather than
    /// connecting a second time.
    /// </summary>
    public JsonObject Connected { get; private set; } = null!;

    /// <summary>
    /// StateAsync sends a deep copy of this object each time. AskAsync writes type and id into the
    /// object it is given, so without the copy the first watch would leave an id here. Every later
    /// watch would then reuse that id and could be matched to an old result.
    /// </summary>
    public static readonly JsonObject Watch = new()
    {
        ["entities"] = new JsonArray("light.kitchen", "climate.living_room", "media_player.tv", "lock.front_door", "cover.garage_door"),
        ["history"] = new JsonArray("sensor.temperature"),
        ["cameras"] = new JsonArray("camera.driveway"),
    };

    public async Task InitializeAsync()
    {
        Ha = await HomeAssistantStandIn.StartAsync();
        Rig = await ModRig.StartAsync("homeassistant", new() { ["SOLVARO_HA_PROBE"] = Ha.BaseUrl }, "--developer");
        W = await Rig.WidgetAsync();
        Connected = await Ask("connect", new JsonObject { ["server"] = Ha.BaseUrl, ["token"] = Ha.LongLivedToken });
        // Tests begin only once the live link has pushed a state with status "on", so the socket
        // is signed in with the token.
        await StateAsync(h => h["status"]?.ToString() == "on");
    }

    /// <summary>
    /// Sends homeassistant.&lt;what&gt; from the shared widget; ModRig adds a fresh id and picks
    /// out the result that carries it.
    /// </summary>
    public Task<JsonObject> Ask(string what, JsonObject? args = null) => Rig.AskAsync(W, what, args);

    /// <summary>Keeps the watch and waits for a pushed state that matches.</summary>
    public static Task<JsonObject> StateAsync(ModRig rig, Widget w, Func<JsonObject, bool> match) => rig.StateAsync(w, "ha", match, (JsonObject)Watch.DeepClone());

    /// <summary>
    /// This overload binds the fixture's own rig and widget, for tests that only need the shared
    /// connection.
    /// </summary>
    public Task<JsonObject> StateAsync(Func<JsonObject, bool> match) => StateAsync(Rig, W, match);

    public async Task DisposeAsync()
    {
        await Rig.DisposeAsync();
        await Ha.DisposeAsync();
    }
}

/// <summary>
/// IClassFixture hands every test here the same HaFixture, so they share one hub, widget and
/// connection. Tests that need the link up wait for "on" again, and a test that unlocks the door
/// locks it again.
/// </summary>
public sealed class HomeAssistantTests(HaFixture f) : IClassFixture<HaFixture>
{
    /// <summary>
    /// The whole answer goes into the failure message, so a failed ok shows the module's reason.
    /// </summary>
    static void Ok(JsonObject r) => Assert.True((bool)r["ok"]!, r.ToJsonString());
    static string Message(JsonObject r) => r["message"]!.ToString();

    [Fact]
    public async Task Connects_with_a_long_lived_token()
    {
        Ok(f.Connected);
        Assert.Equal("ready", f.Connected["account"]!["status"]!.ToString());
        Assert.Equal(HomeAssistantStandIn.LocationName, f.Connected["account"]!["user"]!["name"]!.ToString());
        Assert.Equal(f.Ha.BaseUrl, f.Connected["account"]!["server"]!.ToString());
        // ModuleAsync takes the latest page state if it already names the location, otherwise it
        // waits for one that does.
        var m = await f.Rig.ModuleAsync(m => m["message"]?.ToString() == "Connected to " + HomeAssistantStandIn.LocationName);
        Assert.Equal("running", m["state"]!.ToString());
        Assert.Contains(m["details"]!.AsArray(), d => d!["label"]!.ToString() == "Version" && d["value"]!.ToString() == HomeAssistantStandIn.Version);
    }

    [Fact]
    public async Task Cancel_drops_a_pending_sign_in()
    {
        // With open false, the pending answer hands back the sign-in URL without the sign-in going
        // any further; the fixture's earlier token is still in place.
        var r = await f.Ask("connect", new JsonObject { ["server"] = f.Ha.BaseUrl, ["open"] = false });
        Assert.Equal("pending", r["account"]!["status"]!.ToString());
        var url = r["account"]!["code"]!["url"]!.ToString();
        Assert.StartsWith(f.Ha.BaseUrl + "/auth/authorize?", url);
        var port = int.Parse(System.Text.RegularExpressions.Regex.Match(url, "client_id=http%3A%2F%2F127.0.0.1%3A(\\d+)").Groups[1].Value);
        Ok(await f.Ask("cancel"));
        // The account is pushed before the answer; the token from before stays.
        Assert.Equal("ready", f.W.Seen.Last(m => ModRig.Type(m) == "homeassistant.account")["account"]!["status"]!.ToString());
        // The callback no longer listens.
        using var tcp = new TcpClient();
        // ThrowsAnyAsync accepts SocketException or any subclass, whichever a refused loopback
        // connection raises.
        await Assert.ThrowsAnyAsync<SocketException>(() => tcp.ConnectAsync("127.0.0.1", port));
    }

    [Fact]
    public async Task Discover_finds_the_server_it_is_pointed_at()
    {
        var r = await f.Ask("discover");
        Ok(r);
        // Assert.Single fails if discovery returned no server or more than one.
        Assert.Equal(f.Ha.BaseUrl, Assert.Single(r["servers"]!.AsArray())!["url"]!.ToString());
    }

    [Fact]
    public async Task Watch_pushes_states_history_and_pictures()
    {
        // Waiting for a non-empty h array on sensor.temperature means history has arrived, not
        // just the first snapshot.
        var h = await f.StateAsync(h => h["entities"]?["sensor.temperature"]?["h"] is JsonArray { Count: > 0 });
        Assert.Equal("on", h["status"]!.ToString());
        Assert.Equal("Kitchen", h["entities"]!["light.kitchen"]!["area"]!.ToString());
        // A device's room stands for its entities.
        Assert.Equal("Living room", h["entities"]!["climate.living_room"]!["area"]!.ToString());
        // Camera stills use keys of the form ha:cam:<entity>; media pictures use ha:pic:<entity>.
        var cam = await f.W.WaitAsync(m => ModRig.Type(m) == "homeassistant.pic" && m["key"]?.ToString() == "ha:cam:camera.driveway");
        Assert.StartsWith("data:image/jpeg;base64,", cam["dataUri"]!.ToString());
        // The media player's picture may have come before the camera's, so Seen is searched first,
        // and WaitAsync is used only if it hasn't arrived yet.
        var pic = f.W.Seen.FirstOrDefault(m => ModRig.Type(m) == "homeassistant.pic" && m["key"]?.ToString() == "ha:pic:media_player.tv")
            ?? await f.W.WaitAsync(m => ModRig.Type(m) == "homeassistant.pic" && m["key"]?.ToString() == "ha:pic:media_player.tv");
        Assert.StartsWith("data:image/jpeg;base64,", pic["dataUri"]!.ToString());
    }

    [Fact]
    public async Task List_gives_rooms_and_every_entity()
    {
        // Other tests may have left the link reconnecting, so the list is asked for only once the
        // state is "on" again.
        await f.StateAsync(h => h["status"]?.ToString() == "on");
        var r = await f.Ask("list");
        Ok(r);
        // Comparing sequences also checks the order the areas come in.
        Assert.Equal(["Kitchen", "Living room"], r["areas"]!.AsArray().Select(a => a!["name"]!.ToString()));
        // Nine is more than the seven entities the watch names, so the list isn't limited to
        // watched ones.
        Assert.Equal(9, r["entities"]!.AsArray().Count);
        Assert.Equal(HomeAssistantStandIn.LocationName, r["name"]!.ToString());
    }

    [Fact]
    public async Task Camera_sends_a_fresh_still()
    {
        // The count taken before the ask limits the check to pictures sent for this request; since
        // the check runs right after the answer, the picture must be pushed before it.
        var seen = f.W.Seen.Count;
        Ok(await f.Ask("camera", new JsonObject { ["entity"] = "camera.driveway" }));
        Assert.Contains(f.W.Seen.Skip(seen), m => ModRig.Type(m) == "homeassistant.pic" && m["key"]?.ToString() == "ha:cam:camera.driveway");
        // A non-camera entity is refused with a message rather than an ok.
        Assert.Equal("Not a camera.", Message(await f.Ask("camera", new JsonObject { ["entity"] = "light.kitchen" })));
    }

    [Fact]
    public async Task Call_changes_an_entity_with_only_the_data_a_widget_may_pass()
    {
        await f.StateAsync(h => h["status"]?.ToString() == "on");
        // "evil" and the five-item rgb_color are passed on purpose; the check on service_data
        // below shows that only brightness_pct reaches Home Assistant.
        var r = await f.Ask("call", new JsonObject
        {
            ["entity"] = "light.kitchen", ["service"] = "turn_on",
            ["data"] = new JsonObject { ["brightness_pct"] = 50, ["evil"] = 1, ["rgb_color"] = new JsonArray(1, 2, 3, 4, 5) },
        });
        Ok(r);
        Assert.Equal("on", f.Ha.State("light.kitchen")!["state"]!.ToString());
        var sent = f.Ha.SocketCalls.Last(c => c["domain"]?.ToString() == "light");
        Assert.Equal(["brightness_pct"], sent["service_data"]!.AsObject().Select(kv => kv.Key));
        // The change also has to come back through the live link as a pushed state.
        await f.StateAsync(h => h["entities"]?["light.kitchen"]?["s"]?.ToString() == "on");
    }

    [Fact]
    public async Task Call_keeps_to_the_allow_list_and_asks_for_confirmation()
    {
        await f.StateAsync(h => h["status"]?.ToString() == "on");
        // Lock and cover actions are refused until confirmed is true, and nothing reaches Home
        // Assistant meanwhile, as the lock still reading "locked" shows.
        Assert.Equal("Confirm it on the widget first.", Message(await f.Ask("call", new JsonObject { ["entity"] = "lock.front_door", ["service"] = "unlock" })));
        Assert.Equal("Confirm it on the widget first.", Message(await f.Ask("call", new JsonObject { ["entity"] = "cover.garage_door", ["service"] = "open_cover" })));
        Assert.Equal("locked", f.Ha.State("lock.front_door")!["state"]!.ToString());
        Ok(await f.Ask("call", new JsonObject { ["entity"] = "lock.front_door", ["service"] = "unlock", ["confirmed"] = true }));
        Assert.Equal("unlocked", f.Ha.State("lock.front_door")!["state"]!.ToString());
        // Locking the door again leaves it as the service test in this class expects to find it.
        Ok(await f.Ask("call", new JsonObject { ["entity"] = "lock.front_door", ["service"] = "lock" }));
        // notify is outside the allowed domains, and explode is not an allowed light service.
        Assert.Equal("The widget can't do that.", Message(await f.Ask("call", new JsonObject { ["entity"] = "notify.phone", ["service"] = "send" })));
        Assert.Equal("The widget can't do that.", Message(await f.Ask("call", new JsonObject { ["entity"] = "light.kitchen", ["service"] = "explode" })));
        // Even a call the widget may make is refused from a browser preview.
        await using var p = await f.Rig.PreviewAsync();
        Assert.Equal("A browser preview can't control Home Assistant.", Message(await f.Rig.AskAsync(p, "call", new JsonObject { ["entity"] = "light.kitchen", ["service"] = "toggle" })));
    }

    [Fact]
    public async Task Service_posts_any_service_with_its_data()
    {
        Ok(await f.Ask("service", new JsonObject { ["service"] = "scene.turn_on", ["entities"] = new JsonArray("scene.evening"), ["data"] = new JsonObject { ["transition"] = 2 } }));
        var sent = f.Ha.ServiceCalls.Last();
        Assert.Equal("scene.evening", sent["entity_id"]![0]!.ToString());
        Assert.Equal(2, sent["transition"]!.GetValue<int>());
        Assert.NotNull(f.Ha.State("scene.evening")!["attributes"]!["last_activated"]);
    }

    [Fact]
    public async Task Service_says_what_is_wrong_with_a_call()
    {
        // A name not in domain.service form is refused before anything is sent.
        Assert.Equal("Write the service as domain.service, e.g. cover.open_cover.", Message(await f.Ask("service", new JsonObject { ["service"] = "Cover.Open" })));
        // Home Assistant's own error comes back prefixed with "Home Assistant: ".
        Assert.Equal("Home Assistant: Service light.explode not found.", Message(await f.Ask("service", new JsonObject { ["service"] = "light.explode", ["entities"] = new JsonArray("light.kitchen") })));
        await f.StateAsync(h => h["status"]?.ToString() == "on");
        // The generic service path applies the same confirmation rule for locks and covers as call
        // does.
        Assert.Equal("Confirm it on the widget first.", Message(await f.Ask("service", new JsonObject { ["service"] = "lock.unlock", ["entities"] = new JsonArray("lock.front_door") })));
        Assert.Equal("Confirm it on the widget first.", Message(await f.Ask("service", new JsonObject { ["service"] = "cover.open_cover", ["entities"] = new JsonArray("cover.garage_door") })));
        Assert.Equal("locked", f.Ha.State("lock.front_door")!["state"]!.ToString());
        // An unrecognised request type still gets an answer, with this message.
        Assert.Equal("Unknown request.", Message(await f.Ask("nonsense")));
        await using var p = await f.Rig.PreviewAsync();
        Assert.Equal("A browser preview can't control Home Assistant.", Message(await f.Rig.AskAsync(p, "service", new JsonObject { ["service"] = "scene.turn_on" })));
    }
}

public sealed class HomeAssistantSignInTests
{
    [Fact]
    public async Task Connects_through_the_browser_and_the_token_endpoint()
    {
        await using var ha = await HomeAssistantStandIn.StartAsync();
        await using var rig = await ModRig.StartAsync("homeassistant", new());
        await using var w = await rig.WidgetAsync();
        await rig.SignInThroughBrowserAsync(w, url => url, new JsonObject { ["server"] = ha.BaseUrl });
        Assert.Contains("POST /auth/token", ha.Requests);
        // The live link signs in to the socket with the token it got.
        var h = await HaFixture.StateAsync(rig, w, h => h["status"]?.ToString() == "on");
        Assert.Equal(HomeAssistantStandIn.LocationName, h["name"]!.ToString());
    }

    [Fact]
    public async Task Disconnect_revokes_the_sign_in()
    {
        await using var ha = await HomeAssistantStandIn.StartAsync();
        await using var rig = await ModRig.StartAsync("homeassistant", new());
        await using var w = await rig.WidgetAsync();
        await rig.SignInThroughBrowserAsync(w, url => url, new JsonObject { ["server"] = ha.BaseUrl });
        Assert.True((bool)(await rig.AskAsync(w, "disconnect"))["ok"]!);
        // Requests records entries as "METHOD path", so this shows the revoke endpoint was called.
        Assert.Contains("POST /auth/revoke", ha.Requests);
        // The account is pushed before the answer.
        Assert.Equal("signedOut", w.Seen.Last(m => ModRig.Type(m) == "homeassistant.account")["account"]!["status"]!.ToString());
    }
}
