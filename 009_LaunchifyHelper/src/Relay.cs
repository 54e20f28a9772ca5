/*
 * Tracks connected widget sockets and answers their JSON messages. Quick requests reply at once,
 * slow ones (catalog, icon, commands) run on the thread pool, and the file picker opens its own
 * thread. State pushes are coalesced: Broadcast only sets _dirty, and the timer started by Init
 * sends Watcher.StateJson to every widget at most once per 120 ms tick. Widgets is touched by
 * socket callbacks, pool tasks and the timer, so it is only read or changed under Lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace LaunchifyHelper;

/// Keeps the connected widget windows in sync with the watcher and handles
/// their command protocol.
internal static class Relay
{
    static readonly object Lock = new();
    static readonly HashSet<WsConn> Widgets = new();
    static Timer? _coalesce;
    /// <summary>
    /// Set by Broadcast and cleared by the timer callback. Several Broadcast calls within one tick
    /// produce a single state message.
    /// </summary>
    static volatile bool _dirty;

    public static int WidgetCount { get { lock (Lock) return Widgets.Count; } }

    /// <summary>
    /// Must run before Broadcast has any effect, since only this timer sends the pending state.
    /// </summary>
    public static void Init()
    {
        _coalesce = new Timer(_ =>
        {
            if (!_dirty) return;
            _dirty = false;
            Send(Watcher.StateJson());
        }, null, 120, 120);
    }

    public static void OnWidgetConnect(WsConn conn)
    {
        lock (Lock) Widgets.Add(conn);
        Log.Write($"Widget connected ({WidgetCount})");
        conn.OnClosed = () =>
        {
            lock (Lock) Widgets.Remove(conn);
            Log.Write($"Widget disconnected ({Widgets.Count})");
        };
        conn.OnText = text => OnWidgetMessage(conn, text);
        conn.SendText(Watcher.StateJson()); // greet with current state
    }

    static void OnWidgetMessage(WsConn conn, string text)
    {
        JsonObject? msg;
        // Text that isn't valid JSON, or JSON that isn't an object, is dropped without a reply.
        // Unknown types fall through the switch the same way.
        try { msg = JsonNode.Parse(text) as JsonObject; } catch { return; }
        if (msg == null) return;

        switch ((string?)msg["type"])
        {
            case "REQUEST_STATE":
                conn.SendText(Watcher.StateJson());
                break;

            case "AUTOSTART":
                // Only a JSON boolean true enables autostart; a missing, false or non-boolean
                // value disables it.
                Autostart.Set(msg["value"] is JsonValue v && v.TryGetValue<bool>(out var enabled) && enabled);
                Broadcast(); // refresh autostart flag
                break;

            case "CATALOG":
                bool refresh = msg["refresh"] is JsonValue rv && rv.TryGetValue<bool>(out var r) && r;
                // Runs on the thread pool so this handler returns without waiting. The reply goes
                // only to the widget that asked.
                Task.Run(() =>
                {
                    var apps = Catalog.Get(refresh);
                    conn.SendText(new JsonObject { ["type"] = "CATALOG", ["apps"] = apps }.ToJsonString());
                });
                break;

            case "ICON":
                var path = (string?)msg["path"] ?? "";
                Task.Run(() => conn.SendText(new JsonObject
                {
                    ["type"] = "ICON",
                    ["path"] = path,
                    ["png"] = Icons.DataUri(path),
                }.ToJsonString()));
                break;

            case "BROWSE":
                Picker.Browse(conn);
                break;

            case "WATCH":
                var paths = new List<string>();
                if (msg["paths"] is JsonArray pa)
                    foreach (var p in pa)
                    {
                        var s = p?.GetValue<string>();
                        // Blank or whitespace entries are left out of the list handed to
                        // Watcher.SetWatched.
                        if (!string.IsNullOrWhiteSpace(s)) paths.Add(s);
                    }
                Watcher.SetWatched(paths);
                Broadcast();
                break;

            case "COMMAND":
                // The command runs on a pool thread against its own deep copy of the message.
                var copy = msg.DeepClone() as JsonObject;
                Task.Run(() => HandleCommand(copy!));
                break;
        }
    }

    static void HandleCommand(JsonObject msg)
    {
        var cmd = (string?)msg["cmd"] ?? "";
        var path = (string?)msg["path"] ?? "";
        var args = (string?)msg["args"] ?? "";
        var dir = (string?)msg["dir"] ?? "";
        // display is 0 when it is absent or not an integer, and only values above 0 choose a
        // target display.
        int display = msg["display"] is JsonValue dv && dv.TryGetValue<int>(out var d) ? d : 0;
        var app = Watcher.Find(path);

        bool ok;
        string message = "";

        switch (cmd)
        {
            // Toggles to the app's window when running (even on another display),
            // otherwise launches it — onto the chosen display when one is given.
            case "ACTIVATE":
                if (app == null || app.MainWindow == IntPtr.Zero)
                {
                    // LaunchOnDisplay returns nothing here, so this branch always reports success.
                    if (display > 0) { Control.LaunchOnDisplay(path, args, dir, display); ok = true; }
                    else (ok, message) = Control.Launch(path, args, dir);
                }
                else
                {
                    ok = Control.Focus(app);
                    if (!ok) message = "Couldn't focus " + app.Exe;
                }
                break;

            case "LAUNCH":
                if (display > 0) { Control.LaunchOnDisplay(path, args, dir, display); ok = true; }
                else (ok, message) = Control.Launch(path, args, dir);
                break;

            case "FOCUS":
                ok = Control.Focus(app);
                if (!ok) message = app == null ? "Not running" : "Couldn't focus " + app.Exe;
                break;

            case "MINIMIZE":
                ok = Control.Minimize(app);
                if (!ok) message = "Not running";
                break;

            case "CLOSE":
                ok = Control.Close(app);
                if (!ok) message = "Not running";
                break;

            case "KILL":
                ok = Control.Kill(app);
                if (!ok) message = app == null ? "Not running" : "Couldn't end " + app.Exe;
                break;

            case "MOVE":
                ok = Control.MoveToDisplay(app, display);
                // A failed move is explained in this order: no process, then no main window,
                // otherwise the app is taken to be on that display already.
                if (!ok) message = app == null ? "Not running"
                    : (app.MainWindow == IntPtr.Zero ? $"{app.Exe} has no window to move"
                       : $"Already on display {display}");
                break;

            default:
                ok = false;
                message = "Unknown command";
                break;
        }

        // The result goes to every connected widget, not only the sender, and a state refresh is
        // then queued.
        SendCommandResult(cmd, ok, message);
        Broadcast(); // pin/running state may have changed
    }

    public static void Broadcast() => _dirty = true; // coalesced at 120 ms

    public static void SendCommandResult(string cmd, bool ok, string? message)
    {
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
        // Copying the set under the lock lets SendText run without holding it, so connects and
        // disconnects don't wait on slow sends.
        lock (Lock) conns = Widgets.ToArray();
        foreach (var c in conns) c.SendText(json);
    }
}
