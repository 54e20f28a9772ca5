/*
 * Drives the broadlink module end to end through HubHarness and a Widget, with each
 * BroadlinkDevice answering on its own 127.0.x.y address, then checks the engine's rules directly
 * on BlLive, Discovery and Models. A hub test starts a hub whose scan target is a loopback
 * address, can seed broadlink.json, adds the module and opens an approved widget. Devices are then
 * added by host before any command names them by id. Replies carry a snapshot under "broadlink",
 * which the assertions read back for devices, buttons, groups, macros and running macros.
 */
using System.Net;
using System.Text.Json.Nodes;
using Stubs.Broadlink;
using ZalmeDor.Broadlink;

namespace SolvaRo.Tests;

/// <summary>The broadlink module through the hub, against stand-in devices on their own loopback addresses.</summary>
public class BroadlinkTests
{
    /// <summary>
    /// Reverses the MAC bytes and writes them as lower-case hex, the form the replies use for
    /// device ids; a MAC of 01 02 03 04 05 06 gives "060504030201".
    /// </summary>
    static string IdOf(BroadlinkDevice d) => Convert.ToHexString(d.Mac.Reverse().ToArray()).ToLowerInvariant();

    /// <summary>
    /// Falls back to an empty array when the snapshot is null or "devices" is missing or not an
    /// array, and drops entries that are not objects, so callers can always enumerate.
    /// </summary>
    static IEnumerable<JsonObject> Devices(JsonNode? snap) => (snap?["devices"] as JsonArray ?? []).OfType<JsonObject>();

    static async Task<(HubHarness hub, Widget w)> StartAsync(string? scan = null, string? library = null)
    {
        // A full scan always goes to a loopback address, never to the broadcast address.
        var hub = await HubHarness.StartAsync(new() { ["SOLVARO_BROADLINK_SCAN"] = scan ?? "127.0.1.254" });
        // Runs before AddModuleAsync so the text is already on disk when the module first looks
        // for its library; CreateDirectory returns the folder whether or not it existed.
        if (library != null) File.WriteAllText(Directory.CreateDirectory(Path.Combine(hub.DataDir, "data", "broadlink")).FullName + "/broadlink.json", library);
        // The approved widget is opened only after the module is added, so its requests reach a
        // running module.
        await hub.AddModuleAsync("broadlink");
        return (hub, await Widgets.ApprovedAsync(hub, "broadlink"));
    }

    /// <summary>
    /// Adds a device by the address it listens on; a false ok fails the test with the whole reply,
    /// so later steps never run against a device that was never added.
    /// </summary>
    static async Task AddAsync(Widget w, BroadlinkDevice d)
    {
        // Only the host is sent; the module learns the model and MAC from the device's answer.
        var r = await w.AskAsync("broadlink.add", new() { ["host"] = d.EndPoint.Address.ToString() });
        Assert.True((bool)r["ok"]!, r.ToJsonString());
    }

    [Fact]
    public async Task Watch_scans_polls_and_pushes_the_devices_with_status_and_details()
    {
        using var dev = BroadlinkDevice.Start(IPAddress.Parse("127.0.1.2"), "rm4pro");
        // A library that can't be read is kept aside, not written over by the first save.
        var (hub, w) = await StartAsync("127.0.1.2", "{ not json");
        await using var _ = hub; await using var __ = w;
        var ui = await hub.UiAsync();
        var lib = Path.Combine(hub.DataDir, "data", "broadlink", "broadlink.json");

        // Watch replies at once; device state arrives later as broadlink.state pushes.
        Widgets.Ok(await w.AskAsync("broadlink.watch"));
        // Earlier pushes may list the device offline or without readings, so the wait needs an
        // online row that already has a temperature.
        var push = await w.WaitAsync(m => m["type"]?.ToString() == "broadlink.state"
            && Devices(m["broadlink"]).Any(d => (bool?)d["online"] == true && d["s_temp"] is not null));
        var row = Devices(push["broadlink"]).Single();
        Assert.Equal(IdOf(dev), row["id"]!.ToString());
        Assert.Equal("RM4 pro", row["model"]!.ToString());
        Assert.Equal("remote", row["kind"]!.ToString());
        Assert.Equal(23.4, (double)row["s_temp"]!);
        // The first save wrote the new device into a fresh library file.
        Assert.True(File.ReadAllText(lib).Contains(IdOf(dev)));
        // The unreadable text survives byte for byte beside it, so nothing the user had is lost.
        Assert.Equal("{ not json", File.ReadAllText(lib + ".bad"));

        // The UI channel gets the module summary separately from widget pushes, so it is awaited
        // on its own, with the longer timeout of 30.
        var state = await ui.WaitAsync(m => HubHarness.ModuleIn(m, "broadlink")?["message"]?.ToString() == "1 of 1 Broadlink device online", 30);
        var module = HubHarness.ModuleIn(state, "broadlink")!;
        Assert.Equal("running", module["state"]!.ToString());
        // The details list has one entry per device, whose value joins the model and its online
        // state.
        Assert.Contains(module["details"]!.AsArray(), d => d!["value"]!.ToString() == "RM4 pro · online");
    }

    [Fact]
    public async Task Scan_and_add_find_devices_and_device_renames_and_forgets_one()
    {
        using var scanned = BroadlinkDevice.Start(IPAddress.Parse("127.0.1.3"), "a1");
        using var typed = BroadlinkDevice.Start(IPAddress.Parse("127.0.1.4"), "sp2");
        var (hub, w) = await StartAsync("127.0.1.3");
        await using var _ = hub; await using var __ = w;

        // A scan answers with the snapshot directly, so the sensor row can be checked without
        // waiting for a push.
        var scan = await w.AskAsync("broadlink.scan");
        Assert.True((bool)scan["ok"]!);
        var sensor = Devices(scan["broadlink"]).Single();
        Assert.Equal("sensor", sensor["kind"]!.ToString());
        Assert.Equal("normal", sensor["s_light"]!.ToString());

        var none = await w.AskAsync("broadlink.add", new() { ["host"] = "127.0.1.99" });
        Assert.False((bool)none["ok"]!);
        Assert.Contains("No Broadlink device answered at 127.0.1.99", none["message"]!.ToString());

        var add = await w.AskAsync("broadlink.add", new() { ["host"] = "127.0.1.4" });
        Assert.True((bool)add["ok"]!, add.ToJsonString());
        // The snapshot holds both devices, so the plug is picked out by id.
        var plug = Devices(add["broadlink"]).Single(d => d["id"]!.ToString() == IdOf(typed));
        Assert.True((bool)plug["online"]!);
        Assert.Equal("plug", plug["kind"]!.ToString());

        // The name is trimmed before it is stored, so "  Desk lamp " becomes "Desk lamp".
        var renamed = await w.AskAsync("broadlink.device", new() { ["id"] = IdOf(typed), ["name"] = "  Desk lamp " });
        Assert.Equal("Desk lamp", Devices(renamed["broadlink"]).Single(d => d["id"]!.ToString() == IdOf(typed))["name"]!.ToString());
        // Forget removes the row from the snapshot rather than marking it.
        var forgot = await w.AskAsync("broadlink.device", new() { ["id"] = IdOf(typed), ["forget"] = true });
        Assert.DoesNotContain(Devices(forgot["broadlink"]), d => d["id"]!.ToString() == IdOf(typed));
    }

    [Fact]
    public async Task Power_switches_one_socket_of_a_power_strip_and_reports_the_read_back()
    {
        using var strip = BroadlinkDevice.Start(IPAddress.Parse("127.0.1.5"), "mp1");
        // The default scan address has no device, so the strip is known only through AddAsync.
        var (hub, w) = await StartAsync();
        await using var _ = hub; await using var __ = w;
        await AddAsync(w, strip);

        // The socket number in the request counts from 1.
        var on = await w.AskAsync("broadlink.power", new() { ["device"] = IdOf(strip), ["socket"] = 2, ["on"] = true });
        Assert.True((bool)on["ok"]!, on.ToJsonString());
        Assert.True((bool)on["on"]!);
        // Sockets counts from 0, so socket 2 is index 1, and the other three sockets stay off.
        Assert.Equal(new[] { false, true, false, false }, strip.Sockets);
        // The last command whose payload starts with 13 is the set request; three of its bytes are
        // compared to pin the packet layout for socket 2 on.
        var set = strip.Commands.Last(c => c.Payload[0] == 13).Payload;
        Assert.Equal((182, 2, 2), (set[6], set[13], set[14]));

        // Without "on" it toggles from the last read.
        var off = await w.AskAsync("broadlink.power", new() { ["device"] = IdOf(strip), ["socket"] = 2 });
        // The last read said on, so the toggle turns it off and the reply reports the new
        // read-back.
        Assert.False((bool)off["on"]!);
        Assert.False(strip.Sockets[1]);
    }

    [Fact]
    public async Task Learn_test_save_and_send_a_button()
    {
        using var rm = BroadlinkDevice.Start(IPAddress.Parse("127.0.1.6"), "rm4");
        var (hub, w) = await StartAsync();
        await using var _ = hub; await using var __ = w;
        await AddAsync(w, rm);

        // Learn only starts the capture; progress arrives as broadlink.learn pushes.
        Widgets.Ok(await w.AskAsync("broadlink.learn", new() { ["device"] = IdOf(rm) }));
        // The captured push reports the code's length, which must equal the code the device hands
        // back.
        var caught = await w.WaitAsync(m => m["type"]?.ToString() == "broadlink.learn" && m["learn"]?["state"]?.ToString() == "captured");
        Assert.Equal(rm.LearnCode.Length, (int)caught["learn"]!["len"]!);
        // Seen keeps every message the widget received, so the list proves the states came in this
        // exact order, none skipped or repeated.
        var states = w.Seen.Where(m => m["type"]?.ToString() == "broadlink.learn").Select(m => m["learn"]!["state"]!.ToString()).ToList();
        Assert.Equal(new[] { "starting", "waiting", "captured" }, states);

        // learn.test sends the captured code without saving it; the device's last sent code must
        // be that code.
        Widgets.Ok(await w.AskAsync("broadlink.learn.test"));
        Assert.Equal(rm.LearnCode, rm.SentCodes.Last());

        // Saving turns the captured code into a button and adds its group to the group list.
        var saved = await w.AskAsync("broadlink.learn.save", new() { ["name"] = "TV power", ["group"] = "Living room" });
        Assert.True((bool)saved["ok"]!);
        var button = (saved["broadlink"]!["buttons"] as JsonArray)!.OfType<JsonObject>().Single();
        Assert.Equal("TV power", button["name"]!.ToString());
        // Snapshots list buttons without their codes.
        Assert.Null(button["code"]);
        Assert.Equal(new JsonArray("Living room").ToJsonString(), saved["broadlink"]!["groups"]!.ToJsonString());

        // Counting first proves that send fires the code exactly once.
        var sent = rm.SentCodes.Count;
        Widgets.Ok(await w.AskAsync("broadlink.send", new() { ["id"] = button["id"]!.ToString() }));
        Assert.Equal(sent + 1, rm.SentCodes.Count);
        Assert.Equal(rm.LearnCode, rm.SentCodes.Last());
    }

    [Fact]
    public async Task Learn_rf_sweeps_first_on_a_pro_and_is_refused_on_a_mini()
    {
        using var pro = BroadlinkDevice.Start(IPAddress.Parse("127.0.1.7"), "rm4pro");
        using var mini = BroadlinkDevice.Start(IPAddress.Parse("127.0.1.8"), "rm4");
        var (hub, w) = await StartAsync();
        await using var _ = hub; await using var __ = w;
        await AddAsync(w, pro);
        await AddAsync(w, mini);

        // The plain rm4 refuses an RF learn before starting, with a message saying it learns IR
        // only.
        var refused = await w.AskAsync("broadlink.learn", new() { ["device"] = IdOf(mini), ["rf"] = true });
        Assert.False((bool)refused["ok"]!);
        Assert.Contains("learns IR only", refused["message"]!.ToString());

        Widgets.Ok(await w.AskAsync("broadlink.learn", new() { ["device"] = IdOf(pro), ["rf"] = true }));
        // RF learning has extra stages, so this wait gets the longer timeout of 30.
        var caught = await w.WaitAsync(m => m["learn"]?["state"]?.ToString() == "captured", 30);
        Assert.Equal(pro.RfCode.Length, (int)caught["learn"]!["len"]!);
        var states = w.Seen.Where(m => m["type"]?.ToString() == "broadlink.learn").Select(m => m["learn"]!["state"]!.ToString()).ToList();
        // On the pro the sweep and the RF press come between starting and captured.
        Assert.Equal(new[] { "starting", "sweep", "rfpress", "captured" }, states);
        var saved = await w.AskAsync("broadlink.learn.save", new() { ["name"] = "Gate" });
        // The saved button keeps the RF flag of the learn that made it.
        Assert.True((bool)(saved["broadlink"]!["buttons"] as JsonArray)!.OfType<JsonObject>().Single()["rf"]!);
    }

    [Fact]
    public async Task Learn_cancel_goes_back_to_idle()
    {
        using var rm = BroadlinkDevice.Start(IPAddress.Parse("127.0.1.9"), "rm");
        // A 60-second delay means the device never reports a code during the test, so only cancel
        // can end the wait.
        rm.LearnDelayMs = 60_000;
        var (hub, w) = await StartAsync();
        await using var _ = hub; await using var __ = w;
        await AddAsync(w, rm);

        await w.AskAsync("broadlink.learn", new() { ["device"] = IdOf(rm) });
        await w.WaitAsync(m => m["learn"]?["state"]?.ToString() == "waiting");
        Widgets.Ok(await w.AskAsync("broadlink.learn.cancel"));
        // The first learn push after waiting must be idle, not captured or an error.
        var end = await w.WaitAsync(m => m["type"]?.ToString() == "broadlink.learn" && m["learn"]?["state"]?.ToString() != "waiting");
        Assert.Equal("idle", end["learn"]!["state"]!.ToString());
        // Cancel reached the device as command 0x6a with payload 0x1e, not just a state change in
        // the module.
        Assert.Contains(rm.Commands, c => c.Cmd == 0x6a && BitConverter.ToInt32(c.Payload) == 0x1e);
    }

    [Fact]
    public async Task A_macro_runs_its_steps_in_order_once_and_buttons_and_macros_are_edited()
    {
        using var rm = BroadlinkDevice.Start(IPAddress.Parse("127.0.1.10"), "rm");
        using var strip = BroadlinkDevice.Start(IPAddress.Parse("127.0.1.11"), "mp1");
        // A short learn delay keeps the two learns below quick.
        rm.LearnDelayMs = 200;
        var (hub, w) = await StartAsync();
        await using var _ = hub; await using var __ = w;
        await AddAsync(w, rm);
        await AddAsync(w, strip);
        await w.AskAsync("broadlink.learn", new() { ["device"] = IdOf(rm) });
        await w.WaitAsync(m => m["learn"]?["state"]?.ToString() == "captured");
        await w.AskAsync("broadlink.learn.save", new() { ["name"] = "One" });
        await w.AskAsync("broadlink.learn", new() { ["device"] = IdOf(rm) });
        await w.WaitAsync(m => m["learn"]?["state"]?.ToString() == "captured");
        // The second save's snapshot holds both buttons in save order, One then Two.
        var buttons = (await w.AskAsync("broadlink.learn.save", new() { ["name"] = "Two" }))["broadlink"]!["buttons"]!.AsArray();
        var (b1, b2) = (buttons[0]!["id"]!.ToString(), buttons[1]!["id"]!.ToString());

        // Steps name either a plug action as plug:id:socket:state, a button id, or nothing, with
        // an optional wait.
        var macro = await w.AskAsync("broadlink.macro", new()
        {
            ["name"] = "Movie",
            ["steps"] = new JsonArray(
                new JsonObject { ["run"] = $"plug:{IdOf(strip)}:3:on", ["wait"] = 300 },
                new JsonObject { ["run"] = "" },
                new JsonObject { ["run"] = b1, ["wait"] = 0 },
                new JsonObject { ["run"] = $"plug:{IdOf(strip)}:toggle" }),
        });
        Assert.True((bool)macro["ok"]!, macro.ToJsonString());
        var steps = (macro["broadlink"]!["macros"] as JsonArray)!.OfType<JsonObject>().Single()["steps"] as JsonArray;
        // The step with an empty run is dropped, leaving three of the four.
        Assert.Equal(3, steps!.Count);

        var sentBefore = rm.SentCodes.Count;
        var id = (macro["broadlink"]!["macros"] as JsonArray)!.Single()!["id"]!.ToString();
        // Sending twice in a row checks that a running macro is not started a second time.
        Widgets.Ok(await w.AskAsync("broadlink.send", new() { ["id"] = id }));
        Widgets.Ok(await w.AskAsync("broadlink.send", new() { ["id"] = id }));
        // Waits until no macro is running and the closing toggle has reached socket index 0.
        await w.WaitAsync(m => m["type"]?.ToString() == "broadlink.state" && (m["broadlink"]!["running"] as JsonArray)!.Count == 0
            && strip.Sockets[0], 20);
        // Step one turned index 2 on and the socketless toggle turned index 0 on.
        Assert.Equal(new[] { true, false, true, false }, strip.Sockets);
        // Only one IR code went out, so the second send did not run the macro again.
        Assert.Equal(sentBefore + 1, rm.SentCodes.Count);

        var edited = await w.AskAsync("broadlink.button", new() { ["id"] = b2, ["name"] = "Volume up", ["color"] = "#ff0000" });
        // Moving b2 to position 0 puts it before One, with its new name from the edit.
        var moved = await w.AskAsync("broadlink.button.move", new() { ["id"] = b2, ["to"] = 0 });
        var names = (moved["broadlink"]!["buttons"] as JsonArray)!.Select(b => b!["name"]!.ToString()).ToArray();
        Assert.Equal(new[] { "Volume up", "One" }, names);
        var deleted = await w.AskAsync("broadlink.button.delete", new() { ["id"] = b1 });
        Assert.Single((deleted["broadlink"]!["buttons"] as JsonArray)!);
        var gone = await w.AskAsync("broadlink.macro.delete", new() { ["id"] = id });
        Assert.Empty((gone["broadlink"]!["macros"] as JsonArray)!);
        // Deleting an id that is already gone fails rather than succeeding quietly.
        Assert.False((bool)(await w.AskAsync("broadlink.macro.delete", new() { ["id"] = id }))["ok"]!);
    }

    [Fact]
    public async Task Import_takes_the_connect_file_once_and_skips_repeated_codes()
    {
        var (hub, w) = await StartAsync("127.0.1.250");
        await using var _ = hub; await using var __ = w;
        // The import reads commands.json from this plugin folder under the hub's xdg-config dir.
        var dir = Path.Combine(hub.DataDir, "xdg-config", "Elgato", "StreamDeck", "Plugins", "com.sybedor.broadlink-connect.sdPlugin", "bin");
        Directory.CreateDirectory(dir);
        // Four commands: two whose codes differ only in letter case, one other code, and one that
        // is not hex.
        File.WriteAllText(Path.Combine(dir, "commands.json"), new JsonObject
        {
            ["devices"] = new JsonArray(new JsonObject { ["mac"] = "AABBCCDDEEFF", ["host"] = "127.0.1.251", ["name"] = "Lounge" }),
            ["commands"] = new JsonArray(
                new JsonObject { ["name"] = "Power", ["data"] = "26000800aabbccdd11223344", ["deviceId"] = "aabbccddeeff" },
                new JsonObject { ["name"] = "Power again", ["data"] = "26000800AABBCCDD11223344", ["deviceId"] = "aabbccddeeff" },
                new JsonObject { ["name"] = "Gate", ["data"] = "b2000600aabbccddeeff", ["deviceId"] = "aabbccddeeff" },
                new JsonObject { ["name"] = "Broken", ["data"] = "xyz", ["deviceId"] = "aabbccddeeff" }),
        }.ToJsonString());

        var r = await w.AskAsync("broadlink.import");
        Assert.True((bool)r["ok"]!, r.ToJsonString());
        // The case-only repeat and the non-hex entry are skipped, leaving two buttons.
        Assert.Equal("2 buttons imported.", r["message"]!.ToString());
        var snap = r["broadlink"]!;
        Assert.True((bool)snap["imported"]!);
        var buttons = (snap["buttons"] as JsonArray)!.OfType<JsonObject>().ToList();
        // The imported buttons keep their order, with the RF flag false for Power and true for
        // Gate.
        Assert.Equal(new[] { false, true }, buttons.Select(b => (bool)b["rf"]!));
        // The imported device keeps its MAC as its id in lower case.
        Assert.Equal("aabbccddeeff", Devices(snap).Single()["id"]!.ToString());
        // A second import finds every code already present and adds nothing.
        Assert.Equal("Everything from Broadlink Connect is already here.", (await w.AskAsync("broadlink.import"))["message"]!.ToString());
    }
}

/// <summary>The engine's rules, on BlLive and the device session, against the stand-in.</summary>
public class BroadlinkRuleTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary directory,
    /// deleted in Dispose.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("bl-").FullName;
    readonly List<string> _log = [];

    /// <summary>
    /// Discovery.Target is static, so every test here scans a loopback address where nothing
    /// answers.
    /// </summary>
    public BroadlinkRuleTests() => Discovery.Target = IPAddress.Parse("127.0.2.254");

    /// <summary>
    /// Log lines may come from several tasks at once, and the lock keeps the list consistent.
    /// </summary>
    BlLive Live() => new(_dir, m => { lock (_log) _log.Add(m); });

    public void Dispose() => Directory.Delete(_dir, true);

    static string IdOf(BroadlinkDevice d) => Convert.ToHexString(d.Mac.Reverse().ToArray()).ToLowerInvariant();

    [Fact]
    public async Task An_expired_session_logs_in_again_once_and_a_refusal_is_not_retried()
    {
        using var plug = BroadlinkDevice.Start(IPAddress.Parse("127.0.2.2"), "sp2");
        var live = Live();
        Assert.True((await live.Command("add", new JsonObject { ["host"] = "127.0.2.2" })).ok);
        // The add already logged in, so the count is taken after it.
        var logins = plug.Logins;

        // The device fails the next command with -7, which the session treats as expired: it logs
        // in once more and the command then succeeds.
        plug.FailNext = -7;
        var r = await live.Command("power", new JsonObject { ["device"] = IdOf(plug), ["on"] = true });
        Assert.True(r.ok, r.message);
        Assert.Equal(logins + 1, plug.Logins);
        Assert.True(plug.Sockets[0]);

        // With -4 the command fails with the module's message for it, no new login occurs, and the
        // socket keeps its earlier state.
        plug.FailNext = -4;
        var refused = await live.Command("power", new JsonObject { ["device"] = IdOf(plug), ["on"] = false });
        Assert.False(refused.ok);
        Assert.Equal("The Broadlink device command not supported.", refused.message);
        Assert.Equal(logins + 1, plug.Logins);
        Assert.True(plug.Sockets[0]);
        live.Stop();
    }

    [Fact]
    public async Task A_silent_device_didnt_answer_and_a_locked_one_is_refused_before_any_packet()
    {
        using var plug = BroadlinkDevice.Start(IPAddress.Parse("127.0.2.3"), "sp2");
        using var locked = BroadlinkDevice.Start(IPAddress.Parse("127.0.2.4"), "rm4");
        locked.Locked = true;
        var live = Live();
        Assert.True((await live.Command("add", new JsonObject { ["host"] = "127.0.2.3" })).ok);
        Assert.True((await live.Command("add", new JsonObject { ["host"] = "127.0.2.4" })).ok);

        // A silent device drops every packet, so the command ends on timeout.
        plug.Silent = true;
        var started = DateTime.UtcNow;
        var r = await live.Command("power", new JsonObject { ["device"] = IdOf(plug), ["on"] = true });
        Assert.Equal("The Broadlink device didn't answer.", r.message);
        // The failure comes after at least 3 and at most 10 seconds, bounding the total time spent
        // waiting and retrying.
        Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 3, 10);

        var learn = await live.Command("learn", new JsonObject { ["device"] = IdOf(locked) });
        Assert.False(learn.ok);
        Assert.Contains("is locked in the Broadlink app", learn.message);
        // A locked device is refused before any command packet goes out, and the snapshot flags it
        // as locked.
        Assert.Empty(locked.Commands);
        Assert.True((bool)live.Snapshot()["devices"]!.AsArray().Single(d => d!["id"]!.ToString() == IdOf(locked))!["s_locked"]!);
        live.Stop();
    }

    /// <summary>
    /// Models.Of maps a device type number to its family, kind and socket count; Rf takes the type
    /// again because RF support differs inside a family, as the two Rm rows show.
    /// </summary>
    [Theory]
    [InlineData(24614, Family.Rm4, "remote", 0, true)]
    [InlineData(10039, Family.Rm, "remote", 0, false)]
    [InlineData(10026, Family.Rm, "remote", 0, true)]
    [InlineData(20149, Family.Mp1, "plug", 4, false)]
    [InlineData(30073, Family.Sp4, "plug", 1, false)]
    [InlineData(10004, Family.A1, "sensor", 0, false)]
    [InlineData(20558, Family.Other, "other", 0, false)]
    [InlineData(99999, Family.Unknown, "other", 0, false)]
    public void Models_tell_the_family_and_what_it_can_do_from_the_type(int type, Family family, string kind, int sockets, bool rf)
    {
        var m = Models.Of(type);
        Assert.Equal((family, kind, sockets, rf), (m.Family, m.Kind, m.Sockets, m.Rf(type)));
    }
}
