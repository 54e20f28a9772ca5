/*
 * Hosts a hub module that owns one GvLive for as long as the module runs: it is created on start
 * and dropped on stop, and every handler checks it for null. GvLive's Changed event broadcasts a
 * govee.state message and repaints the status line, and a timer repaints it on a fixed schedule as
 * well. Incoming govee.* messages get a govee.result reply that echoes the request id, and
 * developer-mode clients may only run read-only actions. Paint and Details read the same snapshot
 * shape: a status string, hasKey, and a devices array whose entries carry name, sku, online and
 * lan.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ZalmeDor.Govee;

namespace SolvaRo.Modules.Govee
{
    /// <summary>
    /// Your Govee lights, for the Govee Connect iCUE widget. LAN Control is answered straight over
    /// your network, the Govee cloud by an API key only when it's asked to.
    /// </summary>
    public sealed class GoveeModule : HubModule
    {
        public override ModuleInfo Info { get; } = new()
        {
            Id = "govee",
            Name = "Govee Connect",
            Summary = "Your Govee lights, for the Govee Connect widget.",
            Description = "Switches your Govee lights, sets brightness, colours and whites, and runs Govee's scenes, your DIY scenes and snapshots, music modes, groups and presets. Lights with LAN Control on work straight over your network with no account; your Govee API key adds the rest. Only widgets you allow can use it.",
            Image = "govee.webp",
            UsedBy = new[] { "Govee Connect (iCUE)" },
            GuideUrl = "https://zalmedor.com/guides/govee-connect-setup",
            Guide = new ModuleGuide
            {
                Title = "Set up Govee Connect",
                Steps = new[]
                {
                    new GuideStep
                    {
                        Title = "Before you start",
                        Text = "Govee Connect puts your Govee lights on the XENEON EDGE. You need:",
                        Items = new[]
                        {
                            "Govee lights set up on your Wi-Fi with the Govee Home app.",
                            "This PC on the same network.",
                            "iCUE 5.45 or newer and the Govee Connect widget.",
                        },
                        Bullets = true,
                    },
                    new GuideStep
                    {
                        Title = "Turn on LAN Control",
                        Tip = "Not every Govee light has LAN Control. Those work through your API key instead.",
                        Text = "Lights with LAN Control on answer straight over your network, fast and with no account.",
                        Items = new[]
                        {
                            "In the Govee Home app, open the light, then its settings (the gear).",
                            "Turn LAN Control on. Do it for each light.",
                        },
                    },
                    new GuideStep
                    {
                        Title = "Add your Govee API key",
                        Warning = "The key stays on this PC, encrypted. Don't share it: it controls your devices.",
                        Text = "The key adds every device on your account by its name, Govee's scenes, your DIY scenes and snapshots, segments and music modes.",
                        Items = new[]
                        {
                            "In the Govee Home app: Profile → Settings → Apply for API Key. Govee emails it to you.",
                            "Tap the gear on the widget, then paste the key under Govee account.",
                        },
                    },
                },
            },
        };

        /// <summary>
        /// Null before start and after stop; handlers copy or null-check it because a timer
        /// callback or message can arrive while stop runs.
        /// </summary>
        private GvLive _live;
        private Timer _timer;
        /// <summary>
        /// Last status key painted, in the form status|online|count. It starts empty, which no real
        /// key can equal because every key contains "|", so the first Paint always sets a status.
        /// </summary>
        private string _shown = "";

        /// <summary>Commands that only read or renew, so a preview may still chase its lights.</summary>
        private static readonly HashSet<string> ReadOnly = new() { "watch", "refresh", "scenes" };

        public override int ApiVersion => 1;
        public override bool RequiresApproval => true;

        protected override Task OnStartAsync()
        {
            _live = new GvLive(Context.DataDir, msg => Context.Log(msg));
            // The overrides are taken only for loopback, the way the Stripe module takes its base.
            var base0 = System.Environment.GetEnvironmentVariable("SOLVARO_GOVEE_BASE");
            if (!string.IsNullOrEmpty(base0) && base0.StartsWith("http://127.0.0.1:", System.StringComparison.Ordinal))
            {
                _live.CloudBase = base0.TrimEnd('/');
                Context.Log($"using the stand-in Govee cloud at {_live.CloudBase}");
            }
            if (System.Net.IPAddress.TryParse(System.Environment.GetEnvironmentVariable("SOLVARO_GOVEE_LAN"), out var lan) && System.Net.IPAddress.IsLoopback(lan))
            {
                _live.LanExtraScan = lan;
                Context.Log($"also scanning the stand-in lights at {lan}");
            }
            _live.Changed += OnChanged;
            // First fires after 2 s and then every 5 s on a pool thread; Paint catches its own
            // exceptions, so a failure only logs.
            _timer = new Timer(_ => Paint(), null, 2000, 5000);
            SetStatus(ModuleState.Idle, "Waiting for a widget", null);
            return Task.CompletedTask;
        }

        protected override Task OnStopAsync()
        {
            _timer?.Dispose();
            _timer = null;
            // The handler is unhooked before Stop so no later Changed event reaches this module
            // while it shuts down.
            if (_live != null) { _live.Changed -= OnChanged; _live.Stop(); }
            _live = null;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The broadcast is discarded rather than awaited, so the event source is not held up by
        /// slow clients.
        /// </summary>
        private void OnChanged(JsonObject s) { _ = BroadcastAsync(new JsonObject { ["type"] = "govee.state", ["govee"] = s }); Paint(); }

        private void Paint()
        {
            try
            {
                // A null snapshot, as after stop, gives status "off" and an empty device list.
                var s = _live?.Snapshot();
                var items = (s?["devices"] as JsonArray) ?? new JsonArray();
                var list = items.OfType<JsonObject>().ToList();
                // A device without an online flag counts as offline.
                var online = list.Count(d => d["online"]?.GetValue<bool>() ?? false);
                var status = s?["status"]?.GetValue<string>() ?? "off";
                var key = status + "|" + online + "|" + list.Count;
                // Skips SetStatus when nothing visible changed; for example, "scanning|0|0"
                // painted twice sets the status once.
                if (key == _shown) return;
                _shown = key;
                // Example: 3 devices with 1 online gives Running and "1 of 3 Govee devices
                // online"; with 0 online the same text shows under Idle.
                if (list.Count == 0)
                    SetStatus(ModuleState.Idle, status == "scanning" ? "Looking for Govee lights" : "No Govee lights found yet", null);
                else
                    SetStatus(online > 0 ? ModuleState.Running : ModuleState.Idle,
                        $"{online} of {list.Count} Govee device{(list.Count == 1 ? "" : "s")} online", null);
            }
            catch (System.Exception ex) { Context.Log("paint: " + ex.Message); }
        }

        // ---- The Govee Connect widget's plugin commands.

        protected override async Task OnConnectedAsync(HubClient client)
            => await client.SendAsync(new JsonObject { ["type"] = "govee.state", ["govee"] = _live?.Snapshot() ?? new JsonObject { ["status"] = "off" } });

        protected override async Task OnMessageAsync(HubClient client, JsonNode msg)
        {
            var type = msg["type"]?.GetValue<string>() ?? "";
            // Messages for other modules are ignored without a reply.
            if (!type.StartsWith("govee.")) return;
            // The id is cloned because a JsonNode can have only one parent, and the original still
            // belongs to msg, so attaching it to the reply would throw.
            var id = msg["id"]?.DeepClone();
            // Any extra object passed in becomes the reply itself, and its type, id, ok and
            // message keys are overwritten.
            async Task Reply(bool ok, string message = "", JsonObject extra = null)
            {
                var r = extra ?? new JsonObject();
                r["type"] = "govee.result"; r["id"] = id; r["ok"] = ok; r["message"] = message;
                await client.SendAsync(r);
            }

            var live = _live;
            if (live == null) { await Reply(false, "Govee is off in SolvaRo."); return; }
            // "govee.refresh" gives the action "refresh".
            var action = type["govee.".Length..];
            // The set uses the default case-sensitive comparer, so "Watch" would be refused for a
            // preview.
            if (client.ViaDeveloperMode && !ReadOnly.Contains(action))
            { await Reply(false, "A browser preview can't control Govee lights."); return; }

            // watch is answered here, with Watch()'s result under "govee", and never reaches
            // Command.
            if (action == "watch") { await Reply(true, "", new JsonObject { ["govee"] = live.Watch() }); return; }
            // Every other action, including unknown ones, goes to Command, which supplies the ok
            // flag, message and extra fields.
            var (ok, message, extra) = await live.Command(action, msg);
            await Reply(ok, message, extra);
        }

        /// <summary>
        /// Returns the account row plus at most six device rows.
        /// </summary>
        public override IReadOnlyList<KeyValuePair<string, string>> Details
        {
            get
            {
                var s = _live?.Snapshot();
                var items = (s?["devices"] as JsonArray) ?? new JsonArray();
                var list = items.OfType<JsonObject>().ToList();
                var rows = new List<KeyValuePair<string, string>>
                {
                    KeyValuePair.Create("Govee account", s?["hasKey"]?.GetValue<bool>() == true ? "API key added" : "No API key (LAN only)"),
                };
                if (list.Count == 0) { rows.Add(KeyValuePair.Create("Devices", "None found yet")); return rows; }
                // Online with lan true shows "LAN", online without it shows "cloud", and anything
                // else shows "offline"; a missing sku leaves only " · " and the mode.
                rows.AddRange(list.Take(6).Select(d => KeyValuePair.Create(
                    d["name"]?.GetValue<string>() ?? "Govee",
                    d["sku"]?.GetValue<string>() + " · " + (d["online"]?.GetValue<bool>() == true
                        ? (d["lan"]?.GetValue<bool>() == true ? "LAN" : "cloud") : "offline"))));
                return rows;
            }
        }
    }
}
