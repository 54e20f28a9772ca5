/*
 * Drives the deckord helper end to end. StartAsync writes a paired config and starts
 * DiscordStandIn on the pipe path the helper opens. It then starts a hub whose environment points
 * at DiscordStandIn and attaches a widget once the helper is running. Each test talks to the
 * helper only through Session, sending widget messages and waiting for the STATE or CMD_RESULT it
 * expects. It checks what reached Discord through DiscordStandIn's received frames and its own
 * records. Tests wait on the state they expect, not on a reply to one message, so a change may
 * take several STATE messages to appear.
 */
using System.Text.Json.Nodes;
using Stubs.Discord;

namespace SolvaRo.Tests;

/// <summary>Deckord Helper as the hub runs it, against the Discord stand-in, with a widget on ws://127.0.0.1:57117.</summary>
public class DeckordTests
{
    /// <summary>
    /// Discord user ids for other members; the helper's own user is DiscordStandIn.MeId, so these
    /// give the tests people to join, leave and speak in a channel.
    /// </summary>
    const string Alice = "220000000000000002", Bob = "330000000000000003", Carol = "440000000000000004";

    /// <summary>
    /// Owns one hub and one DiscordStandIn for a test. StartAsync fills in Widget only after the
    /// helper has been added and is running; until then it is null.
    /// </summary>
    sealed class Session : IAsyncDisposable
    {
        public required HubHarness Hub { get; init; }
        public required DiscordStandIn Discord { get; init; }
        public required string Config { get; init; }
        public Widget Widget { get; set; } = null!;

        public async ValueTask DisposeAsync()
        {
            await Hub.DisposeAsync();
            await Discord.DisposeAsync();
        }

        /// <summary>
        /// Extra fields are copied in by key, so a key named type or cmd in extra would replace
        /// those set here. Each value is deep-cloned because a JsonNode can have only one parent,
        /// and the originals still belong to extra.
        /// </summary>
        public Task Command(string cmd, JsonObject? extra = null)
        {
            var m = new JsonObject { ["type"] = "COMMAND", ["cmd"] = cmd };
            foreach (var (k, v) in extra ?? []) m[k] = v?.DeepClone();
            return Widget.SendAsync(m);
        }

        /// <summary>
        /// Resolves with the first STATE message for which match is true, for example the one whose
        /// phase has become connected.
        /// </summary>
        public Task<JsonObject> State(Func<JsonObject, bool> match) =>
            Widget.WaitAsync(m => Rig.Type(m, "STATE") && match(m));

        /// <summary>A command the helper sent to Discord, with args that match.</summary>
        public Task<JsonObject> Sent(string cmd, Func<JsonObject, bool>? match = null) =>
            Discord.WaitForAsync(f => (int?)f["op"] == 1 && f["cmd"]?.ToString() == cmd && (match?.Invoke(f["args"] as JsonObject ?? new()) ?? true),
                TimeSpan.FromSeconds(10));

        /// <summary>
        /// Counts every frame DiscordStandIn has received with this cmd, whatever its op. When evt
        /// is given, only frames naming that event count, so Count("SUBSCRIBE", "MESSAGE_CREATE")
        /// ignores subscriptions to other events.
        /// </summary>
        public int Count(string cmd, string? evt = null) =>
            Discord.Received().Count(f => f["cmd"]?.ToString() == cmd && (evt == null || f["evt"]?.ToString() == evt));

        /// <summary>
        /// Polls every 100 ms for at most 150 rounds, about 15 s, until at least count frames are
        /// seen, then asserts exactly count. One frame too many ends the loop and fails the
        /// assertion, so this also proves nothing was sent twice.
        /// </summary>
        public async Task WaitCount(string cmd, int count, string? evt = null)
        {
            for (var i = 0; i < 150 && Count(cmd, evt) < count; i++) await Task.Delay(100);
            Assert.Equal(count, Count(cmd, evt));
        }
    }

    /// <summary>A hub with Deckord added, a paired app with a cached token unless told otherwise, and a widget attached.</summary>
    static async Task<Session> StartAsync(string name, bool paired = true, Action<DiscordStandIn>? setUp = null, bool expired = false)
    {
        var root = Rig.NewRoot(name);
        var env = Rig.Env(root);
        // On Unix, .NET maps a pipe name to a socket file in the temp directory with the
        // CoreFxPipe_ prefix. This path therefore lets a helper opening the discord-ipc-0 pipe
        // reach DiscordStandIn; the HTTP side gets a free port.
        var discord = new DiscordStandIn(Path.Combine(env["TMPDIR"]!, "CoreFxPipe_discord-ipc-0"), HubHarness.FreePort());
        // setUp runs before Start, so changes such as removed grantable scopes are in place before
        // the helper can connect.
        setUp?.Invoke(discord);
        discord.Start();
        // The directory is created even when unpaired, because tests later read what the helper
        // saves to this file.
        var config = Path.Combine(env["XDG_DATA_HOME"]!, "Deckord", "helper-config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        if (paired)
        {
            // An expired token is one Discord no longer knows; its refresh token still works.
            if (expired) discord.AddRefreshToken("cached-refresh");
            else discord.AddToken("cached-token");
            // Both cached tokens are written in either case. Which of them DiscordStandIn accepts
            // decides whether the helper connects at once or must renew first. The tokens map keys
            // the access token by the helper user's id.
            File.WriteAllText(config, new JsonObject
            {
                ["clientId"] = discord.ClientId,
                ["clientSecret"] = discord.ClientSecret,
                ["accessToken"] = "cached-token",
                ["refreshToken"] = "cached-refresh",
                ["tokens"] = new JsonObject { [DiscordStandIn.MeId] = "cached-token" },
            }.ToJsonString());
        }
        // Set before the hub starts, because this environment is handed to HubHarness.StartAsync;
        // it carries DiscordStandIn's BaseUrl.
        env["SOLVARO_DISCORD_BASE"] = discord.BaseUrl;
        var hub = await HubHarness.StartAsync(env);
        var s = new Session { Hub = hub, Discord = discord, Config = config };
        await Rig.AddRunningAsync(hub, "deckord");
        s.Widget = await hub.WidgetAsync("ws://127.0.0.1:57117");
        return s;
    }

    /// <summary>
    /// Participant ids in the order the helper lists them, which tests compare with join order.
    /// </summary>
    static string[] Ids(JsonObject state) =>
        state["channel"]!["participants"]!.AsArray().Select(p => p!["id"]!.ToString()).ToArray();

    /// <summary>
    /// Throws when the state has no channel or no row with this id. That is why predicates test
    /// m["channel"] is JsonObject before calling it.
    /// </summary>
    static JsonObject Participant(JsonObject state, string id) =>
        state["channel"]!["participants"]!.AsArray().First(p => p!["id"]!.ToString() == id)!.AsObject();

    [Fact]
    public async Task Connects_renewing_an_expired_token_and_follows_discord_going_away_and_back()
    {
        // DiscordStandIn knows only the refresh token, so the cached access token is rejected and
        // the helper must renew before it can report connected.
        await using var s = await StartAsync("deckord-connect", expired: true);
        var state = await s.State(m => m["phase"]?.ToString() == "connected");
        Assert.Equal(DiscordStandIn.MeId, state["user"]!["id"]!.ToString());
        Assert.Equal("1.3.0", state["helperVersion"]!.ToString());
        Assert.Equal(100, (int)state["voice"]!["outputVolume"]!);
        Assert.Equal(2, state["voice"]!["inputDevices"]!.AsArray().Count);
        Assert.True((bool)state["video"]!["cameraOk"]!);
        // The refresh grant renewed the token: nobody was asked to authorize.
        Assert.DoesNotContain(s.Discord.Received(), f => f["cmd"]?.ToString() == "AUTHORIZE");
        // After renewal the helper saves the new pair per user under tokens and refreshTokens,
        // keyed by MeId, carrying the prefixes DiscordStandIn gives issued tokens.
        var saved = JsonNode.Parse(File.ReadAllText(s.Config))!;
        Assert.StartsWith("access-", saved["tokens"]![DiscordStandIn.MeId]!.ToString());
        Assert.StartsWith("refresh-", saved["refreshTokens"]![DiscordStandIn.MeId]!.ToString());

        // Dropping the pipe must move the phase to discord-offline, and restarting it must bring
        // connected back without any widget action.
        s.Discord.StopPipe();
        await s.State(m => m["phase"]?.ToString() == "discord-offline");
        s.Discord.Start();
        await s.State(m => m["phase"]?.ToString() == "connected");
    }

    [Fact]
    public async Task Channel_participants_keep_join_order_and_show_who_speaks()
    {
        await using var s = await StartAsync("deckord-channel");
        await s.State(m => m["phase"]?.ToString() == "connected");
        // Both others are in General before the helper's user joins, so the expected order is
        // Alice, Bob, then the helper's own user.
        s.Discord.Join(Alice, "alice", DiscordStandIn.GeneralId);
        s.Discord.Join(Bob, "bob", DiscordStandIn.GeneralId);

        await s.Command("JOIN_VOICE", new() { ["channelId"] = DiscordStandIn.GeneralId });
        var state = await s.State(m => m["channel"] is JsonObject c && c["participants"]!.AsArray().Count == 3);
        Assert.Equal("General", state["channel"]!["name"]!.ToString());
        Assert.Equal([Alice, Bob, DiscordStandIn.MeId], Ids(state));
        // The helper's own row is flagged isSelf.
        Assert.True((bool)Participant(state, DiscordStandIn.MeId)["isSelf"]!);

        // A newcomer is appended; someone who leaves and comes back keeps the row they had.
        s.Discord.Join(Carol, "carol", DiscordStandIn.GeneralId);
        // Each wait on the participant count makes sure the helper has seen one change before the
        // next is made. The order asserted below is therefore the order of these events.
        await s.State(m => m["channel"] is JsonObject c && c["participants"]!.AsArray().Count == 4);
        s.Discord.Leave(Bob);
        await s.State(m => m["channel"] is JsonObject c && c["participants"]!.AsArray().Count == 3);
        s.Discord.Join(Bob, "bob", DiscordStandIn.GeneralId);
        state = await s.State(m => m["channel"] is JsonObject c && c["participants"]!.AsArray().Count == 4);
        // Bob, back after leaving, is in his old second place, while Carol stays last even though
        // she joined before his return.
        Assert.Equal([Alice, Bob, DiscordStandIn.MeId, Carol], Ids(state));

        // Speaking changes must reach the state in both directions.
        s.Discord.Speak(Alice, true);
        await s.State(m => m["channel"] is JsonObject && (bool)Participant(m, Alice)["speaking"]!);
        s.Discord.Speak(Alice, false);
        await s.State(m => m["channel"] is JsonObject && !(bool)Participant(m, Alice)["speaking"]!);

        // The slider's 78 % is RPC volume 49.87 on Discord's curve, and shows as 78 again.
        await s.Command("SET_USER_VOLUME", new() { ["userId"] = Alice, ["value"] = 78 });
        // 49.87 is checked within 0.01 on the outgoing frame and to two decimals in
        // DiscordStandIn's stored settings. The state must then report the slider value 78, not
        // the RPC value.
        await s.Sent("SET_USER_VOICE_SETTINGS", a => a["volume"] is JsonValue v && Math.Abs((double)v - 49.87) < 0.01);
        Assert.Equal(49.87, s.Discord.UserSettings(Alice).Volume, 2);
        await s.State(m => m["channel"] is JsonObject && (int)Participant(m, Alice)["volume"]! == 78);
        await s.Command("SET_USER_MUTE", new() { ["userId"] = Alice, ["value"] = true });
        await s.State(m => m["channel"] is JsonObject && (bool)Participant(m, Alice)["localMute"]!);

        // Opening a text channel goes out as SELECT_TEXT_CHANNEL, and DiscordStandIn records which
        // channel was selected.
        await s.Command("OPEN_TEXT", new() { ["channelId"] = DiscordStandIn.TextId });
        await s.Sent("SELECT_TEXT_CHANNEL");
        Assert.Equal(DiscordStandIn.TextId, s.Discord.SelectedTextChannel);

        // Leaving clears the channel from the state and leaves the helper's user in no channel in
        // DiscordStandIn.
        await s.Command("LEAVE_CHANNEL");
        await s.State(m => m["channel"] == null);
        Assert.Null(s.Discord.ChannelOf(DiscordStandIn.MeId));
    }

    [Fact]
    public async Task Voice_commands_change_discord_and_the_state_follows()
    {
        await using var s = await StartAsync("deckord-voice");
        await s.State(m => m["phase"]?.ToString() == "connected");

        // Each command is followed by a wait on the state, so the next command acts on settings
        // the helper has already seen change.
        await s.Command("TOGGLE_MUTE");
        await s.State(m => (bool)m["voice"]!["mute"]!);
        await s.Command("TOGGLE_DEAFEN");
        await s.State(m => (bool)m["voice"]!["deaf"]!);
        // Deafened counts as muted, so the next toggle unmutes.
        await s.Command("TOGGLE_MUTE");
        // The frame must carry mute set to false explicitly; the resulting state alone is not
        // enough.
        await s.Sent("SET_VOICE_SETTINGS", a => a.ContainsKey("mute") && !(bool)a["mute"]!);
        await s.State(m => !(bool)m["voice"]!["mute"]!);

        // Input volume is capped at 100, while output volume keeps 180, so the two ranges differ.
        await s.Command("SET_INPUT_VOLUME", new() { ["value"] = 150 });
        await s.State(m => (int)m["voice"]!["inputVolume"]! == 100);
        await s.Command("SET_OUTPUT_VOLUME", new() { ["value"] = 180 });
        await s.State(m => (int)m["voice"]!["outputVolume"]! == 180);
        await s.Command("SET_INPUT_DEVICE", new() { ["deviceId"] = "mic-usb" });
        await s.State(m => m["voice"]!["inputDeviceId"]!.ToString() == "mic-usb");
        await s.Command("SET_OUTPUT_DEVICE", new() { ["deviceId"] = "headphones" });
        var state = await s.State(m => m["voice"]!["outputDeviceId"]!.ToString() == "headphones");
        Assert.Equal(2, state["voice"]!["outputDevices"]!.AsArray().Count);
        // One toggle from the starting input mode gives PUSH_TO_TALK.
        await s.Command("TOGGLE_INPUT_MODE");
        await s.State(m => m["voice"]!["inputMode"]!.ToString() == "PUSH_TO_TALK");
        // The key uses Discord's setting name; the state reports it as noiseSuppression, and
        // DiscordStandIn's stored voice settings are checked as well.
        await s.Command("SET_VOICE_PROCESSING", new() { ["key"] = "noise_suppression", ["value"] = false });
        await s.State(m => (bool?)m["voice"]!["noiseSuppression"] == false);
        Assert.False((bool)s.Discord.VoiceSettings()["noise_suppression"]!);

        // The camera toggle is confirmed through its CMD_RESULT with ok true before the state is
        // checked.
        await s.Command("TOGGLE_VIDEO");
        await s.Widget.WaitAsync(m => Rig.Type(m, "CMD_RESULT") && m["cmd"]?.ToString() == "TOGGLE_VIDEO" && (bool)m["ok"]!);
        await s.State(m => (bool)m["video"]!["camera"]!);
        // A stream started without naming an app reports Entire screen as its source.
        await s.Command("TOGGLE_STREAM");
        await s.State(m => (bool)m["video"]!["stream"]! && m["video"]!["streamApp"]!.ToString() == "Entire screen");

        // A failing command is reported to the widget.
        await s.Command("SET_INPUT_DEVICE", new() { ["deviceId"] = "gone" });
        // The result names the failed command and carries DiscordStandIn's error text in message.
        var failed = await s.Widget.WaitAsync(m => Rig.Type(m, "CMD_RESULT") && m["cmd"]?.ToString() == "SET_INPUT_DEVICE");
        Assert.False((bool)failed["ok"]!);
        Assert.Contains("Invalid device id", failed["message"]!.ToString());
    }

    [Fact]
    public async Task Credentials_are_set_authorized_with_fewer_scopes_reauthorized_and_forgotten()
    {
        // This application may not use the camera or screen share scopes.
        await using var s = await StartAsync("deckord-creds", paired: false, setUp: d =>
        {
            // Without these two scopes, a request for all six cannot be fully granted.
            d.GrantableScopes.Remove("rpc.video.write");
            d.GrantableScopes.Remove("rpc.screenshare.write");
        });
        // Unpaired, with no config written, the helper waits in no-creds.
        await s.State(m => m["phase"]?.ToString() == "no-creds");

        // A wrong secret fails at the token exchange, and the helper holds there until the credentials change.
        await s.Widget.SendAsync(new JsonObject { ["type"] = "SET_CREDENTIALS", ["clientId"] = s.Discord.ClientId, ["clientSecret"] = "wrong" });
        // The helper got as far as the token exchange, so authorization with the wrong secret had
        // already gone through, as the scope counts below show.
        var failed = await s.State(m => m["phase"]?.ToString() == "auth-failed");
        Assert.StartsWith("Token exchange failed", failed["message"]!.ToString());
        await s.Widget.SendAsync(new JsonObject { ["type"] = "SET_CREDENTIALS", ["clientId"] = s.Discord.ClientId, ["clientSecret"] = s.Discord.ClientSecret });
        var state = await s.State(m => m["phase"]?.ToString() == "connected");
        // Connected, but the camera is not usable because the video scope was not granted.
        Assert.False((bool)state["video"]!["cameraOk"]!);
        var asked = s.Discord.Received().Where(f => f["cmd"]?.ToString() == "AUTHORIZE").Select(f => f["args"]!["scopes"]!.AsArray().Count).ToList();
        // Two rounds of six, then four. Each credential set first asks for all six scopes, then
        // again without the two that cannot be granted. The wrong secret's round counts too,
        // because it failed only after authorizing.
        Assert.Equal([6, 4, 6, 4], asked);
        var saved = JsonNode.Parse(File.ReadAllText(s.Config))!;
        Assert.Equal(s.Discord.ClientId, saved["clientId"]!.ToString());
        Assert.StartsWith("access-", saved["tokens"]![DiscordStandIn.MeId]!.ToString());
        // Here the refresh token is saved at the top level, next to the per-user access token.
        Assert.StartsWith("refresh-", saved["refreshToken"]!.ToString());

        // The helper refuses the camera toggle and points the user to re-authorization.
        await s.Command("TOGGLE_VIDEO");
        var refused = await s.Widget.WaitAsync(m => Rig.Type(m, "CMD_RESULT") && m["cmd"]?.ToString() == "TOGGLE_VIDEO");
        Assert.False((bool)refused["ok"]!);
        Assert.Contains("re-authorization", refused["message"]!.ToString());

        // Re-authorizing repeats the six-then-four round, bringing the total to exactly six
        // AUTHORIZE frames.
        await s.Widget.SendAsync(new JsonObject { ["type"] = "REAUTHORIZE" });
        await s.WaitCount("AUTHORIZE", 6);
        await s.State(m => m["phase"]?.ToString() == "connected");

        // Forgetting returns the phase to no-creds, clears the saved client id and empties the
        // saved token map.
        await s.Widget.SendAsync(new JsonObject { ["type"] = "FORGET" });
        await s.State(m => m["phase"]?.ToString() == "no-creds");
        saved = JsonNode.Parse(File.ReadAllText(s.Config))!;
        Assert.Equal("", saved["clientId"]!.ToString());
        Assert.Empty(saved["tokens"]!.AsObject());
    }

    [Fact]
    public async Task Rpc_and_events_pass_through_only_when_allowed()
    {
        await using var s = await StartAsync("deckord-rpc");
        await s.State(m => m["phase"]?.ToString() == "connected");

        // Raw RPC replies carry the caller's id, so they are matched by it. GET_CHANNELS for the
        // guild returns DiscordStandIn's three channels.
        await s.Widget.SendAsync(new JsonObject { ["type"] = "RPC", ["id"] = 1, ["cmd"] = "GET_CHANNELS", ["args"] = new JsonObject { ["guild_id"] = DiscordStandIn.GuildId } });
        var ok = await s.Widget.WaitAsync(m => Rig.Type(m, "RPC_RESULT") && (int?)m["id"] == 1);
        Assert.True((bool)ok["ok"]!);
        Assert.Equal(3, ok["data"]!["channels"]!.AsArray().Count);

        // The AUTHENTICATE count is taken before the request and compared after the refusal,
        // proving it was not forwarded.
        var authenticates = s.Count("AUTHENTICATE");
        await s.Widget.SendAsync(new JsonObject { ["type"] = "RPC", ["id"] = 2, ["cmd"] = "AUTHENTICATE", ["args"] = new JsonObject { ["access_token"] = "x" } });
        var refused = await s.Widget.WaitAsync(m => Rig.Type(m, "RPC_RESULT") && (int?)m["id"] == 2);
        Assert.False((bool)refused["ok"]!);
        Assert.Equal(authenticates, s.Count("AUTHENTICATE"));

        // A refused subscription never reaches Discord; an allowed one forwards its events, also after a reconnect.
        await s.Widget.SendAsync(new JsonObject { ["type"] = "SUBSCRIBE", ["evt"] = "ACTIVITY_JOIN" });
        // A second widget, which subscribes to nothing, shows that events go only to the
        // subscriber. Waiting for its STATE makes sure it is connected before any event is pushed.
        await using var other = await s.Hub.WidgetAsync("ws://127.0.0.1:57117");
        await other.WaitTypeAsync("STATE");
        var text = new JsonObject { ["channel_id"] = DiscordStandIn.TextId };
        await s.Widget.SendAsync(new JsonObject { ["type"] = "SUBSCRIBE", ["evt"] = "MESSAGE_CREATE", ["args"] = text.DeepClone() });
        // The subscription's args reach Discord with the text channel's id.
        await s.Sent("SUBSCRIBE", a => a["channel_id"]?.ToString() == DiscordStandIn.TextId);
        // Checked only after the MESSAGE_CREATE subscription, sent later by the same widget, has
        // arrived.
        Assert.DoesNotContain(s.Discord.Received(), f => f["evt"]?.ToString() == "ACTIVITY_JOIN");
        s.Discord.Push("MESSAGE_CREATE", new JsonObject { ["channel_id"] = DiscordStandIn.TextId, ["message"] = new JsonObject { ["content"] = "hi" } }, DiscordStandIn.TextId);
        var evt = await s.Widget.WaitAsync(m => Rig.Type(m, "EVENT"));
        Assert.Equal("MESSAGE_CREATE", evt["evt"]!.ToString());
        Assert.Equal("hi", evt["data"]!["message"]!["content"]!.ToString());
        // A negative check needs time: the pause lets any event bound for the other widget arrive
        // before its Seen list is checked.
        await Task.Delay(300);
        Assert.DoesNotContain(other.Seen, m => Rig.Type(m, "EVENT")); // only to the widget that subscribed

        // After a reconnect the helper must subscribe again on its own.
        s.Discord.StopPipe();
        await s.State(m => m["phase"]?.ToString() == "discord-offline");
        s.Discord.Start();
        await s.State(m => m["phase"]?.ToString() == "connected");
        // Exactly two MESSAGE_CREATE subscriptions: the first and one renewal, with no duplicate.
        await s.WaitCount("SUBSCRIBE", 2, "MESSAGE_CREATE");
        s.Discord.Push("MESSAGE_CREATE", new JsonObject { ["channel_id"] = DiscordStandIn.TextId, ["message"] = new JsonObject { ["content"] = "again" } }, DiscordStandIn.TextId);
        await s.Widget.WaitAsync(m => Rig.Type(m, "EVENT") && m["data"]!["message"]!["content"]!.ToString() == "again");
    }
}
