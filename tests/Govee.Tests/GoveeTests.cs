/*
 * Drives the govee module through the hub against GoveeLight endpoints on loopback addresses and a
 * GoveeCloud HTTP server that accepts one key. Each Rig starts the lights first, then the cloud
 * told about them, then a hub whose environment points the module at that cloud and at the first
 * light's address. Last comes an approved widget that has already seen one govee.state. Tests send
 * commands with AskAsync and check the replies, the pushed state, what each light recorded and
 * what the cloud received. Two tests call GvLive and GvLan directly.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using Stubs.Govee;

namespace SolvaRo.Tests;

/// <summary>
/// The govee module through the hub, against stand-in lights and the stand-in cloud. Its sweep goes to a multicast
/// group, so these run only where `lo` is the one interface up (`unshare -rn`); one class, as the hub's LAN port
/// 4002 is one per network.
/// </summary>
public class GoveeTests
{
    /// <summary>
    /// The only key the cloud accepts. Its last four characters are what the keyHint check expects.
    /// </summary>
    const string Key = "stand-in-key-0123456789";

    /// <summary>
    /// Runs before every test and fails it when any non-loopback interface is up, so the sweep can
    /// reach only the loopback lights.
    /// </summary>
    public GoveeTests()
    {
        var up = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus != OperationalStatus.Down && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(n => n.Name).ToList();
        Assert.True(up.Count == 0, "Run these tests inside `unshare -rn` (only lo), not beside " + string.Join(", ", up));
    }

    /// <summary>
    /// Holds everything one test started. Disposal runs in the reverse order of creation: widget,
    /// hub, cloud, then each light.
    /// </summary>
    sealed class Rig : IAsyncDisposable
    {
        public required List<GoveeLight> Lights;
        public required GoveeCloud Cloud;
        public required HubHarness Hub;
        public required Widget W;

        public async ValueTask DisposeAsync()
        {
            await W.DisposeAsync();
            await Hub.DisposeAsync();
            await Cloud.DisposeAsync();
            foreach (var l in Lights) l.Dispose();
        }
    }

    /// <summary>
    /// The lights start before the cloud because the cloud is handed them to list for the account.
    /// SOLVARO_GOVEE_LAN gets the first address, or null when no light is asked for.
    /// </summary>
    static async Task<Rig> StartAsync(params string[] lights)
    {
        var ls = lights.Select(a => GoveeLight.Start(IPAddress.Parse(a))).ToList();
        var cloud = await GoveeCloud.StartAsync(0, Key, ls);
        var hub = await HubHarness.StartAsync(new() { ["SOLVARO_GOVEE_BASE"] = cloud.BaseUrl, ["SOLVARO_GOVEE_LAN"] = lights.FirstOrDefault() });
        await hub.AddModuleAsync("govee");
        var w = await Widgets.ApprovedAsync(hub, "govee");
        // Waiting for the first govee.state means the module is up before any command is sent.
        await w.WaitTypeAsync("govee.state");
        return new Rig { Lights = ls, Cloud = cloud, Hub = hub, W = w };
    }

    /// <summary>
    /// A missing state or a non-array devices node gives an empty sequence, so counts on absent
    /// state are zero instead of throwing.
    /// </summary>
    static IEnumerable<JsonObject> Devices(JsonNode? snap) => (snap?["devices"] as JsonArray ?? []).OfType<JsonObject>();

    /// <summary>
    /// Polls every 100 ms for up to seconds times ten tries, then asserts once more. The default of
    /// 10 gives 100 tries, about 10 s.
    /// </summary>
    static async Task Eventually(Func<bool> ok, int seconds = 10)
    {
        for (var i = 0; i < seconds * 10 && !ok(); i++) await Task.Delay(100);
        Assert.True(ok());
    }

    [Fact]
    public async Task Watch_sweeps_the_lan_and_pushes_the_lights_with_status_and_details()
    {
        await using var r = await StartAsync("127.0.3.2");
        var ui = await r.Hub.UiAsync();

        Widgets.Ok(await r.W.AskAsync("govee.watch"));
        // The awaited push must carry a LAN device that already has a brightness, not just a
        // device answered by the sweep.
        var push = await r.W.WaitAsync(m => m["type"]?.ToString() == "govee.state" && Devices(m["govee"]).Any(d => (bool?)d["lan"] == true && d["brightness"] is not null), 30);
        var d = Devices(push["govee"]).Single();
        Assert.Equal((r.Lights[0].Id, "H6008", "127.0.3.2", 60, "#ff8000"), (d["id"]!.ToString(), d["sku"]!.ToString(), d["ip"]!.ToString(), (int)d["brightness"]!, d["color"]!.ToString()));

        // The tile's message and its "H6008 · LAN" detail describe the same single device.
        var state = await ui.WaitAsync(m => HubHarness.ModuleIn(m, "govee")?["message"]?.ToString() == "1 of 1 Govee device online", 30);
        var module = HubHarness.ModuleIn(state, "govee")!;
        Assert.Equal("running", module["state"]!.ToString());
        Assert.Contains(module["details"]!.AsArray(), x => x!["value"]!.ToString() == "H6008 · LAN");
    }

    /// <summary>
    /// A host with no light fails to add, and a group keeps only known members. Targets may be a
    /// group ("g:" plus id), "all", a device ("d:" plus id) or a bare id.
    /// </summary>
    [Fact]
    public async Task Lights_groups_and_all_are_switched_dimmed_and_coloured_over_the_lan()
    {
        await using var r = await StartAsync("127.0.3.3", "127.0.3.4");
        var (a, b) = (r.Lights[0], r.Lights[1]);
        Assert.False((bool)(await r.W.AskAsync("govee.add", new() { ["host"] = "127.0.3.9" }))["ok"]!);
        Widgets.Ok(await r.W.AskAsync("govee.add", new() { ["host"] = "127.0.3.3" }));
        var added = Widgets.Ok(await r.W.AskAsync("govee.add", new() { ["host"] = "127.0.3.4" }));
        Assert.Equal(2, Devices(added["govee"]).Count(d => (bool)d["lan"]!));

        var group = Widgets.Ok(await r.W.AskAsync("govee.group", new() { ["name"] = "Desk", ["members"] = new JsonArray(a.Id, b.Id, "nobody") }));
        var g = group["govee"]!["groups"]![0]!;
        Assert.Equal(2, g["members"]!.AsArray().Count);

        Widgets.Ok(await r.W.AskAsync("govee.power", new() { ["target"] = "g:" + g["id"], ["on"] = false }));
        await Eventually(() => !a.On && !b.On);
        // Setting a colour also turns a back on, since it had been switched off just before.
        Widgets.Ok(await r.W.AskAsync("govee.color", new() { ["target"] = "all", ["color"] = "#00FF00" }));
        await Eventually(() => a.On && a.Color == (0, 255, 0) && b.Color == (0, 255, 0));
        // 12000 is asked for and the light ends at 9000. b was not targeted and stays at 0.
        Widgets.Ok(await r.W.AskAsync("govee.kelvin", new() { ["target"] = "d:" + a.Id, ["value"] = 12000 }));
        await Eventually(() => a.Kelvin == 9000 && b.Kelvin == 0);
        // Brightness 0 acts as power off: b ends off and never receives a brightness message.
        Widgets.Ok(await r.W.AskAsync("govee.brightness", new() { ["target"] = b.Id, ["value"] = 0 }));
        await Eventually(() => !b.On);
        Assert.DoesNotContain(b.Received, m => m.StartsWith("brightness"));
        Widgets.Ok(await r.W.AskAsync("govee.brightness", new() { ["target"] = a.Id, ["value"] = 35 }));
        await Eventually(() => a.Brightness == 35);
        // A colour name is refused with a message. Only hex forms are taken, as the swatches test
        // also shows.
        Assert.Equal("Pick a colour.", (await r.W.AskAsync("govee.color", new() { ["target"] = "all", ["color"] = "green" }))["message"]!.ToString());

        // The name is stored trimmed as "Left", which the forget reply shows. Forgetting b leaves
        // a alone in the list.
        Widgets.Ok(await r.W.AskAsync("govee.device", new() { ["id"] = a.Id, ["name"] = " Left " }));
        var forgot = Widgets.Ok(await r.W.AskAsync("govee.device", new() { ["id"] = b.Id, ["forget"] = true }));
        Assert.Equal("Left", Devices(forgot["govee"]).Single()["name"]!.ToString());
        var deleted = Widgets.Ok(await r.W.AskAsync("govee.group.delete", new() { ["id"] = g["id"]!.ToString() }));
        Assert.Empty(deleted["govee"]!["groups"]!.AsArray());
    }

    /// <summary>
    /// A too-short key is refused locally, and a wrong one is refused by the cloud. The right one
    /// is held in memory only; its account devices appear as cloud devices, refresh marks the LAN
    /// light among them, and removing the key leaves only the LAN light.
    /// </summary>
    [Fact]
    public async Task The_api_key_is_checked_lists_the_account_and_is_removed_again()
    {
        await using var r = await StartAsync("127.0.3.5");
        Assert.Equal("Paste the API key Govee emailed you.", (await r.W.AskAsync("govee.key", new() { ["key"] = "short" }))["message"]!.ToString());
        // The cloud saw no request, so the length check happens before any call.
        Assert.Empty(r.Cloud.Requests);
        var wrong = await r.W.AskAsync("govee.key", new() { ["key"] = "not-the-key-at-all" });
        Assert.Equal((false, "Govee didn't accept the API key."), ((bool)wrong["ok"]!, wrong["message"]!.ToString()));

        // Here the key can't be stored (no DPAPI): the reply says so and the key lasts until the hub stops.
        var ok = await r.W.AskAsync("govee.key", new() { ["key"] = Key });
        Assert.Equal((false, "Govee accepted the API key, but it can't be stored on this system; it lasts until SolvaRo stops."), ((bool)ok["ok"]!, ok["message"]!.ToString()));
        Assert.True((bool)ok["govee"]!["hasKey"]!);
        Assert.Equal("…6789", ok["govee"]!["keyHint"]!.ToString());
        Assert.Equal(new[] { "Lamp 1", "Strip" }, Devices(ok["govee"]).Select(d => d["name"]!.ToString()));
        Assert.All(Devices(ok["govee"]), d => Assert.True((bool)d["cloud"]!));
        Assert.Contains("can't be stored on this system", r.Hub.Log);

        var refreshed = Widgets.Ok(await r.W.AskAsync("govee.refresh"));
        // After refresh, the cloud entry with the LAN light's id is marked lan too, so one entry
        // covers both paths.
        Assert.True((bool)Devices(refreshed["govee"]).Single(d => d["id"]!.ToString() == r.Lights[0].Id)["lan"]!);

        var removed = Widgets.Ok(await r.W.AskAsync("govee.key.remove"));
        Assert.False((bool)removed["govee"]!["hasKey"]!);
        Assert.Equal(r.Lights[0].Id, Devices(removed["govee"]).Single()["id"]!.ToString());
    }

    /// <summary>
    /// With no lights and only a key, every command goes to the cloud-only device. The cloud's
    /// recorded control bodies are then compared in order, showing each command's payload shape.
    /// </summary>
    [Fact]
    public async Task Cloud_skills_of_one_light_go_through_its_queue_to_the_cloud()
    {
        await using var r = await StartAsync();
        Assert.True((bool)(await r.W.AskAsync("govee.key", new() { ["key"] = Key }))["govee"]!["hasKey"]!);
        const string dev = GoveeCloud.CloudOnlyId;

        var scenes = Widgets.Ok(await r.W.AskAsync("govee.scenes", new() { ["device"] = dev }));
        Assert.Equal(new[] { "Sunrise", "Aurora" }, scenes["light"]!.AsArray().Select(s => s!["name"]!.ToString()));
        Assert.Equal("My party", scenes["diy"]![0]!["name"]!.ToString());
        Assert.Equal("Evening", scenes["snapshot"]![0]!["name"]!.ToString());

        Widgets.Ok(await r.W.AskAsync("govee.scene", new() { ["device"] = dev, ["kind"] = "diy", ["value"] = 7001, ["name"] = "My party" }));
        // Segments 1, 2, 2, 99 are sent as [1,2,63]: the duplicate 2 goes and 99 becomes 63.
        // #0000ff is sent as the packed integer 0x0000FF, which is 255.
        Widgets.Ok(await r.W.AskAsync("govee.segment", new() { ["device"] = dev, ["segments"] = new JsonArray(1, 2, 2, 99), ["color"] = "#0000ff", ["brightness"] = 40 }));
        // Sensitivity 80 and autoColor 1 appear in the payload although the test never sends them.
        Widgets.Ok(await r.W.AskAsync("govee.music", new() { ["device"] = dev, ["mode"] = 2, ["name"] = "Rhythm" }));
        // Without an "on" value, the toggle reports on true and sends 1.
        var toggled = Widgets.Ok(await r.W.AskAsync("govee.toggle", new() { ["device"] = dev, ["instance"] = "gradientToggle" }));
        Assert.True((bool)toggled["on"]!);
        Widgets.Ok(await r.W.AskAsync("govee.mode", new() { ["device"] = dev, ["instance"] = "nightlightScene", ["value"] = 2 }));
        Widgets.Ok(await r.W.AskAsync("govee.range", new() { ["device"] = dev, ["instance"] = "volume", ["value"] = 7 }));

        var sent = r.Cloud.Controls(dev).Select(p => p["capability"]!["instance"] + "=" + p["capability"]!["value"]!.ToJsonString()).ToList();
        Assert.Equal(new[]
        {
            "diyScene=7001",
            "segmentedColorRgb={\"segment\":[1,2,63],\"rgb\":255}",
            "segmentedBrightness={\"segment\":[1,2,63],\"brightness\":40}",
            "musicMode={\"musicMode\":2,\"sensitivity\":80,\"autoColor\":1}",
            "gradientToggle=1",
            "nightlightScene=2",
            "volume=7",
        }, sent);
        // The diy scene goes out with the capability type diy_color_setting.
        Assert.Equal("devices.capabilities.diy_color_setting", r.Cloud.Controls(dev)[0]["capability"]!["type"]!.ToString());
        var lamp = await r.W.AskAsync("govee.scene", new() { ["device"] = "nobody", ["kind"] = "light" });
        Assert.Equal("That Govee device isn't known.", lamp["message"]!.ToString());
    }

    [Fact]
    public async Task Presets_capture_run_once_and_delete_and_swatches_are_kept()
    {
        await using var r = await StartAsync("127.0.3.6");
        var a = r.Lights[0];
        Widgets.Ok(await r.W.AskAsync("govee.add", new() { ["host"] = "127.0.3.6" }));
        // Waits until the module has asked the light for status, then pauses briefly so the answer
        // is in the module's state before the capture.
        await Eventually(() => a.Received.Any(m => m.StartsWith("devStatus")));
        await Task.Delay(500);

        var captured = Widgets.Ok(await r.W.AskAsync("govee.preset.capture", new() { ["name"] = "Evening", ["targets"] = new JsonArray("all") }));
        var preset = captured["govee"]!["presets"]![0]!;
        // The step's #ff8000 is the light's colour (255, 128, 0) in hex, and 60 is its starting
        // brightness.
        Assert.Equal("{\"target\":\"" + a.Id + "\",\"on\":true,\"brightness\":60,\"color\":\"#ff8000\"}", preset["steps"]![0]!.ToJsonString());

        // The light is changed directly, so only running the preset can bring back its captured
        // values.
        a.Color = (1, 2, 3); a.Brightness = 10;
        var id = preset["id"]!.ToString();
        Widgets.Ok(await r.W.AskAsync("govee.preset.run", new() { ["id"] = id }));
        await Eventually(() => a.Color == (255, 128, 0) && a.Brightness == 60);

        Assert.Empty(Widgets.Ok(await r.W.AskAsync("govee.preset.delete", new() { ["id"] = id }))["govee"]!["presets"]!.AsArray());
        // Swatches are lowercased and deduplicated, and non-colours are dropped: three entries
        // become one.
        var sw = Widgets.Ok(await r.W.AskAsync("govee.swatches", new() { ["list"] = new JsonArray("#ABCDEF", "#abcdef", "nope") }));
        Assert.Equal("[\"#abcdef\"]", sw["govee"]!["swatches"]!.ToJsonString());
    }

    /// <summary>
    /// GvLive is used without the hub. Five brightness values for one device sent together reach
    /// the cloud as at most two calls, the last carrying 50. A 429 then makes further commands fail
    /// without calling the cloud, until a wait has passed.
    /// </summary>
    [Fact]
    public async Task Repeated_values_merge_in_the_queue_and_a_429_pauses_the_cloud()
    {
        await using var cloud = await GoveeCloud.StartAsync(0, Key, []);
        var dir = Directory.CreateTempSubdirectory("gv-").FullName;
        var live = new ZalmeDor.Govee.GvLive(dir, _ => { }) { CloudBase = cloud.BaseUrl };
        // The key cannot be stored here, so Command returns an error text even though the key
        // stays in use for the rest of the test.
        Assert.Contains("can't be stored", (await live.Command("key", new JsonObject { ["key"] = Key })).Error);
        const string dev = GoveeCloud.CloudOnlyId;

        // i * 10 gives 10, 20, 30, 40 and 50, sent at once. 50 is the last value and the one
        // expected to win.
        var all = await Task.WhenAll(Enumerable.Range(1, 5).Select(i => live.Command("brightness", new JsonObject { ["target"] = dev, ["value"] = i * 10 })));
        Assert.All(all, a => Assert.True(a.Ok, a.Error));
        var posts = cloud.Requests.Where(q => q.Call.Contains("/device/control")).ToList();
        // The first may already be out; every later value folds into one call, the last value.
        Assert.InRange(posts.Count, 1, 2);
        Assert.Contains("\"value\":50", posts[^1].Call);
        // When two calls go out, the second leaves at least 500 ms after the first.
        if (posts.Count == 2) Assert.True((posts[1].At - posts[0].At).TotalMilliseconds >= 500);

        cloud.LimitNext = 3;
        var toggle = new JsonObject { ["device"] = dev, ["instance"] = "gradientToggle", ["on"] = true };
        Assert.Equal("Govee asked to slow down; try again in a minute.", (await live.Command("toggle", toggle.DeepClone())).Error);
        var calls = cloud.Requests.Count;
        // The second toggle fails and the cloud's request count is unchanged, so the pause is kept
        // inside GvLive rather than by the cloud.
        Assert.False((await live.Command("toggle", toggle.DeepClone())).Ok);
        Assert.Equal(calls, cloud.Requests.Count);
        // After 3.2 s the pause is over and the same toggle succeeds.
        await Task.Delay(3200);
        Assert.True((await live.Command("toggle", toggle.DeepClone())).Ok);
        // GvLive is stopped before the folder it was given is deleted.
        live.Stop();
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Scan_answers_with_a_malformed_id_or_sku_are_dropped()
    {
        await using var r = await StartAsync("127.0.3.7", "127.0.3.8");
        // A light answering the scan with a malformed id, or with an overlong sku, is not added,
        // although the scan did reach it.
        r.Lights[0].Id = "not-an-id";
        r.Lights[1].Sku = "H6008-WITH-A-SKU-TOO-LONG";
        Assert.False((bool)(await r.W.AskAsync("govee.add", new() { ["host"] = "127.0.3.7" }))["ok"]!);
        Assert.False((bool)(await r.W.AskAsync("govee.add", new() { ["host"] = "127.0.3.8" }))["ok"]!);
        Assert.Contains(r.Lights[0].Received, m => m.StartsWith("scan"));
    }
}

/// <summary>GvLan trusts answers only from private, link-local or loopback IPv4 sources.</summary>
public class GvLanAddressTests
{
    /// <summary>
    /// The well-known private ranges 10/8, 172.16/12 and 192.168/16 pass, as do link-local
    /// 169.254/16 and loopback 127/8. 172.32 lies just past 172.16/12. An IPv4-mapped address is
    /// judged by its IPv4 part, while ::1 is refused.
    /// </summary>
    [Theory]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.16.0.1", true)]
    [InlineData("172.31.255.1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("192.168.1.20", true)]
    [InlineData("169.254.9.9", true)]
    [InlineData("127.0.3.2", true)]
    [InlineData("::ffff:192.168.1.20", true)]
    [InlineData("8.8.8.8", false)]
    [InlineData("::1", false)]
    public void Only_local_sources_are_trusted(string address, bool trusted)
        => Assert.Equal(trusted, ZalmeDor.Govee.GvLan.Local(IPAddress.Parse(address)));
}
