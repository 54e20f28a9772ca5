/*
 * Connects the hub to its web interface through JSON text messages. Sinks (windows or socket
 * clients) join through Attach, and Send posts each outgoing message to a copy of that list.
 * StateJson builds one full snapshot from settings, the module host, approvals, legacy helpers and
 * notices. HandleAsync parses a command and passes it to the host or app services. It reports
 * outcomes as toasts and then pushes a fresh snapshot to every sink. ServeSocketAsync joins socket
 * frames into whole messages and runs each one on the UI thread, one at a time per client.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolvaRo.Core;
using SolvaRo.Modules;

namespace SolvaRo.Ui;

/// Talks with the web interface. Every message is one JSON object; each handled message ends
/// with a fresh state snapshot so the UI never has to guess what happened.
public sealed class Bridge
{
    private readonly HubApp _app;
    /// <summary>
    /// Guarded by locking the list itself. Send works on a copy, so sinks can attach or detach
    /// while a message is going out.
    /// </summary>
    private readonly List<ISink> _sinks = new();

    public Bridge(HubApp app) { _app = app; }

    public interface ISink { void Post(string json); }

    /// <summary>
    /// A duplicate attach is ignored, but the sink still gets a snapshot. That Post runs outside
    /// the lock, so a reconnecting window always catches up.
    /// </summary>
    public void Attach(ISink sink) { lock (_sinks) if (!_sinks.Contains(sink)) _sinks.Add(sink); sink.Post(StateJson()); }
    public void Detach(ISink sink) { lock (_sinks) _sinks.Remove(sink); }

    /// State just changed → everyone gets a fresh snapshot.
    public void Push() => Send(StateJson());

    /// <summary>
    /// A toast goes to every attached sink, not only the one whose command caused it. Tones used
    /// here are info, ok and error.
    /// </summary>
    public void Toast(string text, string tone = "info") =>
        Send(new JsonObject { ["type"] = "toast", ["text"] = text, ["tone"] = tone }.ToJsonString());

    private void Send(string json)
    {
        // The copy is taken under the lock and the posting is done outside it, so a slow sink
        // never holds the lock.
        List<ISink> all; lock (_sinks) all = new(_sinks);
        foreach (var sink in all)
        {
            // A sink that throws is only logged, and the remaining sinks still receive the
            // message.
            try { sink.Post(json); } catch (Exception ex) { Log.Write($"bridge: {ex.Message}"); }
        }
    }

    // ---------- state → the UI ----------

    public string StateJson()
    {
        var s = Settings.Current;
        var host = _app.Host;

        var modules = new JsonArray();
        // Maps module id to its pending version, ignoring case. Modules with no entry send a null
        // "update".
        var updatesPending = host.PendingUpdates().ToDictionary(p => p.Id, p => p.Version, StringComparer.OrdinalIgnoreCase);
        foreach (var m in host.All)
        {
            var info = m.Info;
            var per = Settings.Module(info.Id);
            var status = m.Status;

            var details = new JsonArray();
            var actions = new JsonArray();
            // Details and actions are only requested from installed modules, so uninstalled ones
            // send empty arrays. SafeList keeps one module's failing getter from breaking the
            // whole snapshot.
            if (per.Installed)
            {
                foreach (var (label, value) in SafeList(() => m.Details))
                    details.Add(new JsonObject { ["label"] = label, ["value"] = value });
                foreach (var a in SafeList(() => m.Actions))
                    actions.Add(new JsonObject { ["id"] = a.Id, ["label"] = a.Label, ["icon"] = a.Icon, ["primary"] = a.Primary, ["danger"] = a.Danger });
            }

            // "kind" is builtin for HubModule and MissingModule, browser for BrowserMediaModule,
            // and helper otherwise. "available" is false only for a legacy helper whose payload is
            // missing and that is not installed. "state" reads stopped for any uninstalled module,
            // whatever its status says. "approvals" and "denied" are null unless the module is a
            // HubModule that requires approval.
            modules.Add(new JsonObject
            {
                ["id"] = info.Id,
                ["name"] = info.Name,
                ["summary"] = info.Summary,
                ["description"] = info.Description,
                ["category"] = info.Category == ModuleCategory.Tool ? "tool" : "widget",
                ["image"] = info.Image.Length > 0 ? $"img/modules/{info.Image}" : "",
                ["version"] = ModuleHost.VersionOf(m),
                ["update"] = updatesPending.TryGetValue(info.Id, out var update) ? update : null,
                ["usedBy"] = new JsonArray(info.UsedBy.Select(u => (JsonNode)u).ToArray()),
                ["guideUrl"] = info.GuideUrl,
                ["ports"] = new JsonArray(info.Ports.Select(p => (JsonNode)p).ToArray()),
                ["kind"] = m is HubModule ? "builtin" : m is Modules.MissingModule ? "builtin" : m is Modules.Helpers.BrowserMediaModule ? "browser" : "helper",
                ["available"] = !(m is Modules.Helpers.ILegacyHelper h) || h.PayloadAvailable || per.Installed,
                ["installed"] = per.Installed,
                ["enabled"] = per.Enabled,
                ["state"] = per.Installed ? status.State.ToString().ToLowerInvariant() : "stopped",
                ["message"] = status.Message,
                ["detail"] = status.Detail,
                ["error"] = host.LastError(info.Id),
                ["details"] = details,
                ["actions"] = actions,
                ["approvals"] = m is HubModule { RequiresApproval: true }     ? Core.Approvals.CountFor(info.Id)  : null,
                ["denied"]    = m is HubModule { RequiresApproval: true }     ? Core.Approvals.DeniedFor(info.Id)  : null,
                ["guide"] = GuideJson(info.Guide),
                ["unlisted"] = info.Unlisted,
            });
        }

        // Widgets waiting on an answer.
        var asks = new JsonArray();
        // Each pending request carries its own id, which the UI sends back as "request" in an
        // approve command.
        foreach (var r in Approvals.PendingRequests)
            asks.Add(new JsonObject
            {
                ["id"] = r.Id,
                ["module"] = r.Module,
                ["moduleName"] = r.ModuleName,
                ["widget"] = r.WidgetName,
                ["host"] = r.Host,
                ["code"] = r.Code,
            });

        var legacy = new JsonArray();
        // The declined flag comes from per-module settings, so a helper the user declined stays
        // listed but is marked.
        foreach (var f in host.Legacy)
            legacy.Add(new JsonObject { ["id"] = f.ModuleId, ["name"] = f.Name, ["version"] = f.Version, ["dir"] = f.Dir, ["running"] = f.Running, ["traces"] = new JsonArray(f.Traces.Select(t => (JsonNode)t).ToArray()), ["declined"] = Settings.Module(f.ModuleId).Declined });

        var notices = new JsonArray();
        // Only the first 50 notices, in stored order, go out.
        foreach (var n in s.Notices.Take(50))
            notices.Add(new JsonObject
            {
                ["id"] = n.Id,
                ["kind"] = n.Kind,
                ["title"] = n.Title,
                ["body"] = n.Body,
                ["items"] = new JsonArray(n.Items.Select(i => (JsonNode)i).ToArray()),
                ["at"] = n.At.ToString("o"),
                // Only the label goes out; the link itself is opened through openNotice.
                ["link"] = n.LinkUrl == null ? null : n.LinkLabel ?? "Learn more",
                ["read"] = n.Read,
                ["web"] = n.Source == "web",
                ["open"] = n.Open,
                ["audience"] = n.Audience,
            });

        // "type" is "state" here and "toast" in Toast, so the page can tell the two message kinds
        // apart. "retired" is null when the host reports no retired helper.
        return new JsonObject
        {
            ["type"] = "state",
            ["app"] = new JsonObject
            {
                ["name"] = "SolvaRo",
                ["version"] = HubInfo.Version,
                ["installed"] = Paths.IsInstalled,
                // Present only in a branded edition; null otherwise. The page re-themes from this,
                // the accent and the product name, without touching the hub's own brand.
                ["edition"] = Edition.Current == null ? null : new JsonObject
                                { ["id"] = Edition.Current.Id,
                                  ["stem"] = Edition.Current.Stem,
                                  ["name"] = Edition.Current.Name,
                                  ["accent"] = Edition.Current.Accent,
                                  ["hubPage"] = "https://zalmedor.example/products/solvaro" },
                ["dev"] = _app.Dev,
                ["contained"] = Container.Description,
                ["server"] = new JsonObject { ["state"] = _app.Server.State, ["message"] = _app.Server.Message },
                ["updates"] = _app.Updater.ToJson(),
            },
            ["settings"] = new JsonObject
            {
                ["autostart"] = s.Autostart,
                ["startMinimized"] = s.StartMinimized,
                ["autoUpdate"] = s.AutoUpdate,
                ["news"] = s.NewsEnabled,
            },
            ["modules"] = modules,
            ["approvals"] = asks,
            ["legacy"] = legacy,
            ["retired"] = host.Retired is { } retired ? new JsonObject
            {
                ["name"] = retired.Name,
                ["version"] = retired.Version,
                ["dir"] = retired.Dir,
                ["running"] = retired.Running,
            } : null,
            ["notices"] = notices,
            ["sysalor"] = _app.SysaLor.ToJson(),
        }.ToJsonString();
    }

    // ---------- UI → hub ----------

    private static JsonObject? GuideJson(Modules.ModuleGuide g)
    {
        // A null guide, null steps or zero steps all give null, so the page shows no guide.
        if (g is not { Steps.Length: > 0 }) return null;
        return new JsonObject
        {
            ["title"] = g.Title,
            ["steps"] = new JsonArray(g.Steps.Select(s => (JsonNode)new JsonObject
            {
                ["title"] = s.Title,
                ["text"] = s.Text,
                ["items"] = new JsonArray(s.Items.Select(i => (JsonNode)i).ToArray()),
                ["bullets"] = s.Bullets,
                ["copy"] = s.Copy,
                ["links"] = new JsonArray(s.Links.Select(l => (JsonNode)new JsonObject { ["label"] = l.Label, ["url"] = l.Url }).ToArray()),
                ["tip"] = s.Tip,
                ["warning"] = s.Warning,
            }).ToArray()),
        };
    }

    /// <summary>
    /// ToList forces the sequence inside the try, so a lazy sequence that throws partway is caught
    /// too. Any failure yields an empty list.
    /// </summary>
    private static IEnumerable<T> SafeList<T>(Func<IEnumerable<T>> get)
    {
        try { return get().ToList(); } catch (Exception ex) { Log.Write($"bridge: {ex.Message}"); return Array.Empty<T>(); }
    }

    /// One message from the interface.
    public async Task HandleAsync(ISink from, string json)
    {
        var host = _app.Host;
        JsonNode? msg;
        // Text that is not valid JSON is dropped with no reply at all, not even a snapshot.
        try { msg = JsonNode.Parse(json); } catch { return; }

        // A missing cmd or id becomes an empty string, as does one that is not a string. An empty
        // cmd matches no case and only triggers the snapshot.
        var cmd = (msg as JsonObject)?["cmd"] is JsonValue c && c.TryGetValue<string>(out var cs) ? cs : "";
        // The id names a module, a notice or an approval owner, depending on the command.
        var id = (msg as JsonObject)?["id"] is JsonValue i && i.TryGetValue<string>(out var iv) ? iv : "";

        // Any exception from a command is logged in full and shown as an error toast, and the
        // snapshot still follows.
        try
        {
            switch (cmd)
            {
                case "ready":
                    Attach(from);      // a snapshot again (we just connected) + this one window gets every future event
                    break;

                // ---- modules ----
                case "add":
                {
                    // A missing "ids" gives an empty list. An element that is not a string makes
                    // GetValue throw, which ends in the catch below.
                    var ids = (msg?["ids"] as JsonArray)?.Select(n => n.GetValue<string>()).ToList() ?? new List<string>();
                    await host.AddAsync(ids);
                    // Counts requested ids that are installed after the call. Example: ids [a, b]
                    // both installed gives "2 modules added"; only a gives "Module added".
                    var added = ids.Count(i => Settings.Module(i).Installed);
                    if (added > 0) Toast(added == 1 ? "Module added" : $"{added} modules added", "ok");
                    // Every id with a recorded error gets its own error toast. Find may return
                    // null, which leaves the name empty.
                    foreach (var failed in ids.Where(i => host.LastError(i) != null))
                        Toast($"{host.Find(failed)?.Info.Name}: {host.LastError(failed)}", "error");
                    break;
                }
                // A missing "on" means enable.
                case "enable":   await host.SetEnabledAsync(id, msg?["on"]?.GetValue<bool>() ?? true); break;
                case "restart":
                    await host.RestartAsync(id);
                    Toast($"Restarted {host.Find(id)?.Info.Name}", "ok");
                    break;
                case "remove":
                    await host.RemoveAsync(id);
                    // The name is looked up after removal. When Find no longer returns the module,
                    // the toast reads "Removed " without a name.
                    Toast($"Removed {host.Find(id)?.Info.Name}", "info");
                    break;
                case "action":   await host.RunActionAsync(id, msg?["action"]?.GetValue<string>() ?? ""); break;

                case "replaceOld":
                {
                    // Without an "ids" array, every listed legacy helper is replaced.
                    var ids = (msg?["ids"] as JsonArray)?.Select(n => n.GetValue<string>()).ToList()
                              ?? host.Legacy.Select(f => f.ModuleId).ToList();
                    await host.ReplaceOldHelpersAsync(ids);
                    break;
                }
                case "removeRetired":
                    host.RemoveRetired();
                    Toast("The old Browser helper was removed", "ok");
                    break;
                case "rescan":   host.Rescan(); break;
                case "restoreOld": await host.RestoreOldHelperAsync(id); break;

                // ---- application ----
                case "setting":
                    // A missing value counts as false. An unknown key changes nothing.
                    ChangeSetting(msg?["key"]?.GetValue<string>() ?? "", msg?["value"]?.GetValue<bool>() ?? false);
                    break;
                case "dismissNotice":
                    // The message's "id" field is the notice id here.
                    Settings.Update(s => Notices.Remove(s, id));
                    break;
                case "readNotices":
                {
                    // Null elements become empty strings. A missing array passes null on to
                    // MarkRead.
                    var ids = (msg?["ids"] as JsonArray)?.Select(n => n?.GetValue<string>() ?? "").ToHashSet();
                    Settings.Update(s => Notices.MarkRead(s, ids));
                    break;
                }
                case "clearNotices":
                    Settings.Update(Notices.Clear);
                    break;
                case "openNotice":
                    // The link is resolved on the hub side from the notice id, so the page never
                    // sends the URL. No match passes null, and OpenUrl then does nothing.
                    OpenUrl(Settings.Current.Notices.FirstOrDefault(n => n.Id == id)?.LinkUrl);
                    break;
                case "approve":
                    // The request id comes from "request", not "id". A missing "allow" counts as a
                    // refusal.
                    Approvals.Decide(msg?["request"]?.GetValue<string>() ?? "", msg?["allow"]?.GetValue<bool>() ?? false);
                    break;
                case "revokeApprovals":
                    Approvals.Revoke(id);
                    Toast("Every widget will ask again", "ok");
                    break;
                case "checkUpdates":
                    _app.Updater.Check();
                    _app.ModuleUpdates.CheckAsync();
                    break;
                case "updateModule":
                    {
                        var applied = await _app.ModuleUpdates.ApplyAsync(id);
                        // The host's own error wins. Without one, a false result from ApplyAsync
                        // gets a generic message. On success with no module found, no toast is
                        // shown.
                        var mod = host.Find(id); var err = host.LastError(id) ?? (applied ? null : "the update could not be loaded");
                        if (err != null) Toast($"{mod?.Info.Name}: {err}", "error");
                        else if (mod != null) Toast($"{mod.Info.Name} is now {ModuleHost.VersionOf(mod)}", "ok");
                    }
                    break;
                case "applyUpdate":
                    // On success the app quits. Otherwise the reason goes out as an error toast.
                    if (_app.Updater.Apply(out var applyErr, false)) _app.Quit();
                    else Toast(applyErr, "error");
                    break;
                case "openUrl":
                    OpenUrl(msg?["url"]?.GetValue<string>());
                    break;
                case "sysalor":
                    // An unknown or missing action does nothing beyond the final snapshot.
                    switch (msg?["action"]?.GetValue<string>())
                    {
                        case "install": _app.SysaLor.InstallAsync(); break;
                        // When Open returns false, the user gets a hint instead.
                        case "open": if (!_app.SysaLor.Open()) Toast("Open Spacedash from the Start menu.", "info"); break;
                        case "learn": OpenUrl("https://getspacedash.com"); break;
                        case "dismiss": _app.SysaLor.Dismiss(); break;
                    }
                    break;
                case "uninstall":
                    // Same pattern as applyUpdate: quit on success, otherwise show the error text.
                    if (Updater.Uninstall(out var uninstallErr)) _app.Quit();
                    else Toast(uninstallErr, "error");
                    break;
                case "quit":
                    _app.Quit();
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Write($"bridge: {cmd} failed: {ex}");
            Toast(ex.Message, "error");
        }
        // Runs after every parsed message, including unknown commands and failed ones.
        Push();
    }

    /// <summary>
    /// Only autostart does more than store the flag: Autostart.Set applies it after the setting is
    /// saved.
    /// </summary>
    private static void ChangeSetting(string key, bool value)
    {
        switch (key)
        {
            case "autostart":
                Settings.Update(s => s.Autostart = value);
                Autostart.Set(value);
                break;
            case "startMinimized": Settings.Update(s => s.StartMinimized = value); break;
            case "autoUpdate":     Settings.Update(s => s.AutoUpdate = value);     break;
            case "news":           Settings.Update(s => s.NewsEnabled = value);     break;
        }
    }

    /// Only https and mail links — a module cannot make the browser open anything else.
    public static void OpenUrl(string? url)
    {
        // Null, relative or malformed URLs are ignored.
        if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        // Uri reports the scheme in lower case, so mixed-case https or mailto links still pass.
        // Every other scheme is dropped.
        if (uri.Scheme != "https" && uri.Scheme != "mailto") return;
        // UseShellExecute hands the link to the system's default handler for its scheme.
        Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }

    /// One socket client's end of the line. Replies carry the state snapshot, so a client never has to guess.
    public async Task ServeSocketAsync(System.Net.WebSockets.WebSocket ws, CancellationToken ct)
    {
        // The sink only starts getting broadcasts once the client sends "ready". It is always
        // detached in finally.
        var sink = new SocketSink(ws);
        // Each receive fills at most 64 KiB. Longer messages arrive as several frames and are
        // appended to message until EndOfMessage.
        var buf = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var got = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                // A close frame ends the loop, and finally then detaches the sink.
                if (got.MessageType == WebSocketMessageType.Close) break;
                message.Write(buf, 0, got.Count);
                if (!got.EndOfMessage) continue;

                var text = Encoding.UTF8.GetString(message.ToArray());
                // Clears the stream so the next message starts empty.
                message.SetLength(0);
                // The hub works on the host's UI thread, so a socket message runs there too.
                var done = new TaskCompletionSource();
                // The loop awaits done, so each client's messages are handled in order and never
                // overlap. finally completes done even when HandleAsync throws, so the loop never
                // stalls.
                _app.Ui.Post(async _ => { try { await HandleAsync(sink, text); } finally { done.TrySetResult(); } }, null);
                await done.Task;
            }
        }
        catch { /* the client went away */ }
        finally { Detach(sink); }
    }

    private sealed class SocketSink : ISink
    {
        private readonly System.Net.WebSockets.WebSocket _ws;
        private readonly SemaphoreSlim _send = new(1, 1);      // one message on the wire at a time
        public SocketSink(System.Net.WebSockets.WebSocket ws) { _ws = ws; }

        /// <summary>
        /// Returns at once. Sends queue on the semaphore, so one socket never interleaves two
        /// messages.
        /// </summary>
        public void Post(string json) => _ = SendAsync(json);
        private async Task SendAsync(string json)
        {
            await _send.WaitAsync();
            try
            {
                // A socket that closed meanwhile is skipped instead of written to.
                if (_ws.State == WebSocketState.Open)
                    await _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch { /* that client went away; the others stay served */ }
            finally { _send.Release(); }
        }
    }
}
