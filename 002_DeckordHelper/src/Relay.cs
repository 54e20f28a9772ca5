/*
 * Relays Discord state and events to the widgets connected over WebSocket, and carries out the
 * JSON commands those widgets send. Init fills Discord's allow lists for RPC commands and events,
 * and starts a timer that pushes the full state. OnWidgetConnect registers a connection, hooks its
 * message and close callbacks, and greets it with the current state. Broadcast only marks the
 * state dirty, so any number of changes between two ticks go out as one message. Forward reaches
 * only the connections whose SUBSCRIBE sets name the event. Both shared collections are read and
 * changed under Lock, and messages are sent outside it, from copies.
 */
using System.Text.Json.Nodes;

namespace DeckordHelper;

/// Keeps the connected widgets in sync with the Discord state and handles their
/// command protocol; host backends also reach Discord's RPC through it.
internal static class Relay
{
    /// <summary>
    /// Guards both Widgets and Events; every read or change of either happens inside it.
    /// </summary>
    static readonly object Lock = new();
    /// <summary>
    /// Entries are added in OnWidgetConnect and removed by the connection's close callback.
    /// </summary>
    static readonly HashSet<WsConn> Widgets = new();
    /// <summary>The events each connection subscribed through SUBSCRIBE.</summary>
    static readonly Dictionary<WsConn, HashSet<string>> Events = new();
    /// <summary>
    /// Holding the timer in a static field keeps it referenced, so it keeps firing for the life of
    /// the process.
    /// </summary>
    static Timer? _coalesce;
    /// <summary>
    /// Volatile because Broadcast sets it from any thread and the timer thread reads and clears it.
    /// </summary>
    static volatile bool _dirty;

    public static int WidgetCount { get { lock (Lock) return Widgets.Count; } }

    public static void Init()
    {
        // What a relay client may ask of Discord: reads, and the voice and channel
        // switches the buttons need. Authorization stays with the helper.
        foreach (var cmd in new[] { "GET_GUILDS", "GET_GUILD", "GET_CHANNELS", "GET_CHANNEL",
                                    "GET_SELECTED_VOICE_CHANNEL", "GET_VOICE_SETTINGS", "SET_VOICE_SETTINGS",
                                    "SET_USER_VOICE_SETTINGS", "SELECT_VOICE_CHANNEL", "SELECT_TEXT_CHANNEL",
                                    "TOGGLE_VIDEO", "TOGGLE_SCREENSHARE" })
            Discord.RpcAllowed.Add(cmd);
        foreach (var evt in new[] { "GUILD_STATUS", "GUILD_CREATE", "CHANNEL_CREATE", "VOICE_CHANNEL_SELECT",
                                    "VOICE_STATE_CREATE", "VOICE_STATE_UPDATE", "VOICE_STATE_DELETE",
                                    "VOICE_CONNECTION_STATUS", "SPEAKING_START", "SPEAKING_STOP",
                                    "MESSAGE_CREATE", "MESSAGE_UPDATE", "MESSAGE_DELETE", "NOTIFICATION_CREATE",
                                    "VIDEO_STATE_UPDATE", "SCREENSHARE_STATE_UPDATE" })
            Discord.EventAllowed.Add(evt);

        // The timer first fires 120 ms after Init and then every 120 ms. Clearing the flag before
        // sending means a Broadcast that arrives during the send is kept for the next tick rather
        // than lost.
        _coalesce = new Timer(_ =>
        {
            if (!_dirty) return;
            _dirty = false;
            Send(Discord.StateJson());
        }, null, 120, 120);
    }

    public static void OnWidgetConnect(WsConn conn)
    {
        // The Events entry is created together with the widget entry, so a later SUBSCRIBE always
        // finds a set for this connection.
        lock (Lock) { Widgets.Add(conn); Events[conn] = new(); }
        Log.Write($"Widget connected ({WidgetCount})");
        conn.OnClosed = () =>
        {
            lock (Lock) { Widgets.Remove(conn); Events.Remove(conn); }
            Log.Write($"Widget disconnected ({WidgetCount})");
        };
        conn.OnText = text => OnWidgetMessage(conn, text);
        // A new widget gets the whole state at once instead of waiting for the next change.
        conn.SendText(Discord.StateJson()); // greet with current state
    }

    static void OnWidgetMessage(WsConn conn, string text)
    {
        JsonObject? msg;
        // Text that does not parse, or that parses to something other than a JSON object, is
        // dropped without any reply.
        try { msg = JsonNode.Parse(text) as JsonObject; } catch { return; }
        if (msg == null) return;

        // A missing or unknown type falls through the switch and is ignored.
        switch ((string?)msg["type"])
        {
            case "REQUEST_STATE":
                conn.SendText(Discord.StateJson());
                break;

            case "AUTOSTART":
                // Only a JSON boolean true turns autostart on; a missing value, false, or the
                // string "true" all turn it off.
                Autostart.Set(msg["value"] is JsonValue v && v.TryGetValue<bool>(out var enabled) && enabled);
                Broadcast(); // refresh autostart flag
                break;

            case "SET_CREDENTIALS":
                // Missing fields are passed on as empty strings.
                HelperConfig.SetCreds((string?)msg["clientId"] ?? "", (string?)msg["clientSecret"] ?? "");
                Discord.Reconfigure();
                Broadcast();
                break;

            case "FORGET":
                HelperConfig.Forget();
                Discord.Reconfigure();
                Broadcast();
                break;

            case "REAUTHORIZE":
                Discord.Reauthorize();
                break;

            case "COMMAND":
                // The clone gives the background task a tree of its own, detached from the message
                // this handler parsed.
                var copy = msg.DeepClone() as JsonObject;
                _ = Task.Run(() => Discord.HandleCommand((string?)copy!["cmd"] ?? "", copy["value"], copy));
                break;

            case "RPC":
                // The id is cloned because a JsonNode can have only one parent, and the reply
                // object will take this copy as its child.
                var id = msg["id"]?.DeepClone();
                var cmd = (string?)msg["cmd"] ?? "";
                var args = msg["args"]?.DeepClone() as JsonObject;
                // The request runs off the receive loop, so a slow Discord call doesn't hold up
                // this widget's other messages.
                _ = Task.Run(() => Rpc(conn, id, cmd, args));
                break;

            case "SUBSCRIBE":
            case "UNSUBSCRIBE":
                var evt = (string?)msg["evt"] ?? "";
                // Only events that Init added to EventAllowed can be subscribed or unsubscribed.
                if (!Discord.EventAllowed.Contains(evt))
                {
                    Log.Write($"Refused {msg["type"]} {evt}");
                    break;
                }
                var evtArgs = msg["args"]?.DeepClone() as JsonObject;
                if ((string?)msg["type"] == "SUBSCRIBE")
                {
                    // TryGetValue covers a connection whose close callback has already removed its
                    // entry.
                    lock (Lock) if (Events.TryGetValue(conn, out var set)) set.Add(evt);
                    _ = Discord.SubscribeExt(evt, evtArgs);
                }
                else
                {
                    lock (Lock) if (Events.TryGetValue(conn, out var set)) set.Remove(evt);
                    _ = Discord.UnsubscribeExt(evt, evtArgs);
                }
                break;
        }
    }

    static async Task Rpc(WsConn conn, JsonNode? id, string cmd, JsonObject? args)
    {
        // Exactly one RPC_RESULT is sent for each request. It echoes id and cmd so the widget can
        // match it to its request, with ok false and an error text on refusal or failure.
        var reply = new JsonObject { ["type"] = "RPC_RESULT", ["id"] = id, ["cmd"] = cmd };
        if (!Discord.RpcAllowed.Contains(cmd))
        {
            Log.Write($"Refused RPC {cmd}");
            reply["ok"] = false;
            reply["error"] = "Not allowed";
        }
        else
        {
            try
            {
                reply["data"] = await Discord.Request(cmd, args);
                reply["ok"] = true;
            }
            catch (Exception e)
            {
                reply["ok"] = false;
                reply["error"] = e.Message;
            }
        }
        conn.SendText(reply.ToJsonString());
    }

    /// <summary>A Discord event, to the connections that subscribed it.</summary>
    public static void Forward(string? evt, JsonObject? data)
    {
        if (string.IsNullOrEmpty(evt)) return;
        WsConn[] conns;
        // The matching connections are copied under the lock so that sending happens without
        // holding it.
        lock (Lock) conns = Events.Where(kv => kv.Value.Contains(evt)).Select(kv => kv.Key).ToArray();
        if (conns.Length == 0) return;
        // The JSON is built once and only when at least one connection subscribed; data is cloned
        // so the caller's object isn't attached to this message.
        var json = new JsonObject { ["type"] = "EVENT", ["evt"] = evt, ["data"] = data?.DeepClone() }.ToJsonString();
        foreach (var c in conns) c.SendText(json);
    }

    public static void Broadcast() => _dirty = true; // coalesced at 120 ms

    public static void SendCommandResult(string cmd, bool ok, string? message)
    {
        // The result goes to every widget, not only the one whose COMMAND started it; a null
        // message is sent as an empty string.
        Send(new JsonObject
        {
            ["type"] = "CMD_RESULT",
            ["cmd"] = cmd,
            ["ok"] = ok,
            ["message"] = message ?? "",
        }.ToJsonString());
    }

    static void Send(string json)
    {
        WsConn[] conns;
        // Copying the set lets SendText run without holding Lock.
        lock (Lock) conns = Widgets.ToArray();
        foreach (var c in conns) c.SendText(json);
    }
}
