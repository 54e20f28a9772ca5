/*
 * A hub module that owns one BlLive from start to stop and ties it to the widgets. BlLive's
 * Changed and Learn events go out to every client as broadlink.state and broadlink.learn
 * broadcasts. Widget messages are routed by the part after "broadlink.": watch goes to
 * BlLive.Watch and every other action to BlLive.Command, and each is answered with a
 * broadlink.result that echoes the request id. A timer, and every change, repaint the module's
 * status line from a BlLive snapshot, skipping when the device counts and status are unchanged.
 * Clients in developer mode may only watch or scan.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ZalmeDor.Broadlink;

namespace SolvaRo.Modules.Broadlink
{
    /// <summary>
    /// Your Broadlink remotes, plugs and sensors, for the Broadlink widget. Devices are found and
    /// driven straight over your network; learned codes and macros stay on this PC.
    /// </summary>
    public sealed class BroadlinkModule : HubModule
    {
        public override ModuleInfo Info { get; } = new()
        {
            Id = "broadlink",
            Name = "Broadlink",
            Summary = "Your Broadlink remotes, plugs and sensors, for the Broadlink widget.",
            Description = "Finds the Broadlink devices on your network, learns your remotes' IR and RF codes, sends them and runs macros, switches smart plugs and shows sensor readings. Codes from Broadlink Connect can be imported. Only widgets you allow can use it.",
            Image = "broadlink.webp",
            UsedBy = new[] { "Broadlink (iCUE)" },
            Guide = new ModuleGuide
            {
                Title = "Set up Broadlink",
                Steps = new[]
                {
                    new GuideStep
                    {
                        Title = "Before you start",
                        Text = "Broadlink puts your remotes and plugs on the XENEON EDGE. You need:",
                        Items = new[]
                        {
                            "Broadlink devices set up on your Wi-Fi with the Broadlink app.",
                            "This PC on the same network.",
                            "iCUE 5.45 or newer and the Broadlink widget.",
                        },
                        Bullets = true,
                    },
                    new GuideStep
                    {
                        Title = "Unlock your devices",
                        Tip = "A device that isn't found can be added by its IP address in the widget's settings.",
                        Items = new[]
                        {
                            "In the Broadlink app, open the device, then its settings.",
                            "Turn Lock device off. Do it for each device.",
                        },
                    },
                    new GuideStep
                    {
                        Title = "Learn or import your buttons",
                        Items = new[]
                        {
                            "Tap the gear on the widget, pick a remote and learn a button: point your remote at the Broadlink and press it.",
                            "Already use Broadlink Connect? Import its codes from the widget's settings.",
                        },
                    },
                },
            },
        };

        /// <summary>
        /// Null before start and after stop; every handler checks for that.
        /// </summary>
        private BlLive _live;
        private Timer _timer;
        /// <summary>
        /// A key always contains two bars, so the first Paint never matches this starting value.
        /// </summary>
        private string _shown = "";

        /// <summary>Commands that only read or renew, so a preview may still follow the devices.</summary>
        private static readonly HashSet<string> ReadOnly = new() { "watch", "scan" };

        public override int ApiVersion => 1;
        public override bool RequiresApproval => true;

        protected override Task OnStartAsync()
        {
            // BlLive is given the module's data folder and its log.
            _live = new BlLive(Context.DataDir, msg => Context.Log(msg));
            // The override is taken only for a loopback address, so a scan here never broadcasts.
            var scan = System.Environment.GetEnvironmentVariable("SOLVARO_BROADLINK_SCAN");
            // An unset variable parses as false, so Discovery.Target is left alone.
            if (IPAddress.TryParse(scan, out var target) && IPAddress.IsLoopback(target))
            {
                Discovery.Target = target;
                Context.Log($"scanning the stand-in at {target}");
            }
            _live.Changed += OnChanged;
            _live.Learn += OnLearn;
            // First paint after 2 s, then every 5 s.
            _timer = new Timer(_ => Paint(), null, 2000, 5000);
            SetStatus(ModuleState.Idle, "Waiting for a widget", null);
            return Task.CompletedTask;
        }

        protected override Task OnStopAsync()
        {
            // The timer goes first so Paint no longer runs against a stopping BlLive.
            _timer?.Dispose();
            _timer = null;
            // Unsubscribe before Stop so that changes raised while stopping are not broadcast.
            if (_live != null) { _live.Changed -= OnChanged; _live.Learn -= OnLearn; _live.Stop(); }
            _live = null;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The broadcast is not awaited, so the event does not wait on clients; the status line is
        /// repainted at once.
        /// </summary>
        private void OnChanged(JsonObject s) { _ = BroadcastAsync(new JsonObject { ["type"] = "broadlink.state", ["broadlink"] = s }); Paint(); }

        private void OnLearn(JsonObject l) => _ = BroadcastAsync(new JsonObject { ["type"] = "broadlink.learn", ["learn"] = l });

        private void Paint()
        {
            // Runs on the timer thread, where an escaping exception would end the process.
            try
            {
                var s = _live?.Snapshot();
                var list = ((s?["devices"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>().ToList();
                var online = list.Count(d => d["online"]?.GetValue<bool>() ?? false);
                var status = s?["status"]?.GetValue<string>() ?? "off";
                // For example, "scanning|1|3" means status scanning, one device online of three.
                var key = status + "|" + online + "|" + list.Count;
                if (key == _shown) return;
                _shown = key;
                // With one of three online the module is Running with "1 of 3 … devices online";
                // with none online it stays Idle.
                if (list.Count == 0)
                    SetStatus(ModuleState.Idle, status == "scanning" ? "Looking for Broadlink devices" : "No Broadlink devices found yet", null);
                else
                    SetStatus(online > 0 ? ModuleState.Running : ModuleState.Idle,
                        $"{online} of {list.Count} Broadlink device{(list.Count == 1 ? "" : "s")} online", null);
            }
            catch (System.Exception ex) { Context.Log("paint: " + ex.Message); }
        }

        /// <summary>
        /// A new client gets the current state at once, or status "off" while the module is
        /// stopped.
        /// </summary>
        protected override async Task OnConnectedAsync(HubClient client)
            => await client.SendAsync(new JsonObject { ["type"] = "broadlink.state", ["broadlink"] = _live?.Snapshot() ?? new JsonObject { ["status"] = "off" } });

        protected override async Task OnMessageAsync(HubClient client, JsonNode msg)
        {
            var type = msg["type"]?.GetValue<string>() ?? "";
            if (!type.StartsWith("broadlink.")) return;
            // Cloned because a JsonNode can have only one parent; it is echoed back so the widget
            // can match the reply.
            var id = msg["id"]?.DeepClone();
            async Task Reply(bool ok, string message = "", JsonObject extra = null)
            {
                // Keys in extra named type, id, ok or message are overwritten.
                var r = extra ?? new JsonObject();
                r["type"] = "broadlink.result"; r["id"] = id; r["ok"] = ok; r["message"] = message;
                await client.SendAsync(r);
            }

            // A local copy, so a stop that clears _live cannot take BlLive away mid-request.
            var live = _live;
            if (live == null) { await Reply(false, "Broadlink is off in SolvaRo."); return; }
            // For example, "broadlink.scan" gives "scan".
            var action = type["broadlink.".Length..];
            if (client.ViaDeveloperMode && !ReadOnly.Contains(action))
            { await Reply(false, "A browser preview can't control Broadlink devices."); return; }

            // Watch gets the snapshot in the reply itself, not just through broadcasts.
            if (action == "watch") { await Reply(true, "", new JsonObject { ["broadlink"] = live.Watch() }); return; }
            // Every action other than watch, known or not, is left to BlLive.Command.
            var (ok, message, extra) = await live.Command(action, msg);
            await Reply(ok, message, extra);
        }

        public override IReadOnlyList<KeyValuePair<string, string>> Details
        {
            get
            {
                var s = _live?.Snapshot();
                var list = ((s?["devices"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>().ToList();
                // A snapshot without devices, or no running BlLive, shows one "None found yet"
                // row.
                if (list.Count == 0) return new List<KeyValuePair<string, string>> { KeyValuePair.Create("Devices", "None found yet") };
                // Only the first six devices are listed.
                return list.Take(6).Select(d => KeyValuePair.Create(
                    d["name"]?.GetValue<string>() ?? "Broadlink",
                    d["model"]?.GetValue<string>() + " · " + (d["s_locked"]?.GetValue<bool>() == true ? "locked"
                        : d["online"]?.GetValue<bool>() == true ? "online" : "offline"))).ToList();
            }
        }
    }
}
