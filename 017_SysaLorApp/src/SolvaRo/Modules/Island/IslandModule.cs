using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SysaLor.App;

namespace SolvaRo.Modules.Island;

// Feeds the Dynamic Island widget: a one-second tick samples system stats, media, PC state and
// the game, and pushes a state line to every connected widget; nothing is pushed while no widget
// is listening. Widget requests ("island.req") are answered with "island.res".
public sealed class IslandModule : HubModule
{
    private SystemStats? _stats;
    private MediaWatcher? _media;
    private AudioMixer? _audio;
    private PcControls? _pc;
    private WeatherService? _weather;
    private Timers? _timers;
    private GameMode? _game;
    private Timer? _tick;
    private int _busy;          // the timer re-enters before a slow sample finishes

    // The widget asks for the game (GAME_WATCH) while its Performance Stats panel is shown.
    // There is no "stop" request, so the wanted edge expires instead: 30s after the last ask
    // the tick stops sampling the game.
    private long _gameWantedAt;

    protected override Task OnStartAsync()
    {
        SysaLor.App.Log.Sink = Context.Log;
        SysaLor.App.Log.DataDir = Context.DataDir;
        SysaLor.App.Engine.Version = Info.Version;
        _stats = new SystemStats();
        _media = new MediaWatcher();
        _audio = new AudioMixer();
        _pc = new PcControls();
        _weather = new WeatherService();
        _timers = new Timers();
        _game = new GameMode();
        _media.ThumbChanged += (key, uri) => Push(new JsonObject { ["type"] = "MEDIA_THUMB", ["key"] = key, ["dataUri"] = uri });
        // The snapshot is cloned because a JsonNode that already has a parent cannot be added to
        // another object.
        _audio.Changed += snap => Push(new JsonObject { ["type"] = "AUDIO", ["audio"] = snap.DeepClone() });
        _audio.IconReady += (key, uri) => Push(new JsonObject { ["type"] = "AUDIO_ICON", ["key"] = key, ["dataUri"] = uri });
        _weather.Send += m => Push(m);
        _timers.Send += m => Push(m);
        // The audio mixer is handed a check for whether any widget is connected.
        _audio.Start(() => Clients.Count > 0);
        _weather.Start();
        // The first tick fires one second after start, then every second.
        _tick = new Timer(_ => Tick(), null, 1000, 1000);
        SetStatus(ModuleState.Running, "Waiting for the Dynamic Island widget");
        return Task.CompletedTask;
    }

    /// <summary>
    /// One owner object for the module's lifetime, so every GAME_WATCH registers under the same
    /// identity.
    /// </summary>
    private readonly object _gameOwner = new();            // the shared watch's owner

    protected override Task OnStopAsync()
    {
        // The timer is disposed first so no new tick starts while the services are being stopped.
        _tick?.Dispose();
        _tick = null;
        // Each stop has its own try, so one failing does not skip the others.
        try { _audio?.Stop(); } catch { }
        try { _pc?.Stop(); } catch { }
        try { _weather?.Stop(); } catch { }
        try { _game?.Stop(); } catch { }
        try { _timers?.Flush(); } catch { }
        _stats = null;
        _media = null;
        _audio = null;
        _pc = null;
        _weather = null;
        _timers = null;
        _game = null;
        return Task.CompletedTask;
    }

    private void Push(JsonObject msg)
    {
        // With no widget connected the message is dropped, not kept for later.
        if (Clients.Count == 0) return;
        BroadcastAsync(new JsonObject { ["type"] = "island.push", ["msg"] = msg });
    }

    /// <summary>
    /// Every exception is caught inside, so none escapes the timer thread.
    /// </summary>
    private async void Tick()
    {
        // With no widget connected nothing is sampled at all. A callback already queued when
        // OnStopAsync disposes the timer finds _stats null and returns.
        if (Clients.Count == 0 || _stats == null) return;
        // Only one tick runs at a time: if the previous sample is still awaiting, this tick is
        // dropped, not queued. The finally below clears the flag even when the sample throws, so
        // ticks resume.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            // Each sampler has its own guard, so one that throws costs only its own part of the
            // line and the state is still pushed.
            Guard("stats", _stats.Sample);
            await _media!.SampleAsync();
            Guard("pc", _pc!.Sample);
            // The game is sampled only while a GAME_WATCH arrived within the last 30 000 ms of the
            // monotonic clock. With the last ask at 100 000, a tick at 129 999 samples the game
            // and a tick at 130 000 idles it.
            if (_game!.Wanted && Environment.TickCount64 - _gameWantedAt < 30_000)
            {
                // While the game is wanted, its snapshot is pushed on every tick in addition to
                // the brief in STATE.
                if (Guard("game", () => _game.Tick(_pc, null)))
                    Push(new JsonObject { ["type"] = "GAME", ["game"] = _game.Snapshot() });
            }
            else Guard("game", _game.Idle);
            Push(StateMessage());
        }
        catch (Exception e)
        {
            Context.Log("tick: " + e.Message);
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    private readonly Dictionary<string, string> _tickErrors = new();

    /// <summary>Runs one sampler; a failure is logged when it differs from that sampler's last one.</summary>
    private bool Guard(string what, Action sample)
    {
        try { sample(); _tickErrors.Remove(what); return true; }
        catch (Exception e)
        {
            if (!_tickErrors.TryGetValue(what, out var last) || last != e.Message) Context.Log("tick: " + what + ": " + e.Message);
            _tickErrors[what] = e.Message;
            return false;
        }
    }

    private JsonObject StateMessage()
    {
        var m = _media!.Current;
        return new JsonObject
        {
            ["type"] = "STATE",
            ["system"] = new JsonObject
            {
                ["cpu"] = Math.Round(_stats!.Cpu),
                ["gpu"] = Math.Round(_stats.Gpu),
                ["gpuAvailable"] = _stats.GpuAvailable,
                ["ramUsed"] = Math.Round(_stats.RamUsedGb, 1),
                ["ramTotal"] = Math.Round(_stats.RamTotalGb, 1),
                ["ramPct"] = _stats.RamPct,
                ["ramAvail"] = Math.Round(_stats.RamAvailGb, 1),
                ["ramCommit"] = Math.Round(_stats.CommitGb, 1),
                ["ramCommitLimit"] = Math.Round(_stats.CommitLimitGb, 1),
                ["ramCached"] = Math.Round(_stats.CachedGb, 1),
                ["cores"] = _stats.Cores,
                ["cpuName"] = _stats.CpuName,
                ["gpuName"] = _stats.GpuName,
            },
            ["media"] = new JsonObject
            {
                ["title"] = m.Title,
                ["artist"] = m.Artist,
                ["album"] = m.Album,
                ["status"] = m.Status,
                ["app"] = m.App,
                ["position"] = Math.Round(m.Position),
                ["duration"] = Math.Round(m.Duration),
                ["thumbKey"] = m.ThumbKey,
                ["appName"] = _media.Extra["appName"]?.DeepClone(),
                ["shuffle"] = _media.Extra["shuffle"]?.DeepClone(),
                ["repeat"] = _media.Extra["repeat"]?.DeepClone(),
                ["can"] = _media.Extra["can"]?.DeepClone(),
            },
            ["audio"] = _audio!.Snapshot.DeepClone(),
            ["pc"] = _pc!.Snapshot(),
            ["game"] = _game!.Brief(),
        };
    }

    protected override async Task OnConnectedAsync(HubClient client)
    {
        SetStatus(ModuleState.Running, "Feeding the Dynamic Island");
        // Before start or after stop the services are null, and the new widget gets only the
        // status change.
        if (_media == null) return;
        // A fresh audio sample in the background so the new widget gets current values soon.
        Task.Run(() => _audio?.Sample());
        // The state line goes first, ahead of the thumbnail and cached icons.
        await client.SendAsync(new JsonObject { ["type"] = "island.push", ["msg"] = StateMessage() });
        // An empty data URI means no thumbnail is cached, so none is sent.
        if (_media.ThumbDataUri.Length > 0)
            await client.SendAsync(new JsonObject { ["type"] = "island.push", ["msg"] = new JsonObject
            {
                ["type"] = "MEDIA_THUMB", ["key"] = _media.Current.ThumbKey, ["dataUri"] = _media.ThumbDataUri
            } });
        // Icons already cached — a connecting widget gets them the same way as icons found later.
        foreach (var kv in _audio!.Icons)
            await client.SendAsync(new JsonObject { ["type"] = "island.push", ["msg"] = new JsonObject
            {
                ["type"] = "AUDIO_ICON", ["key"] = kv.Key, ["dataUri"] = kv.Value
            } });
    }

    protected override Task OnDisconnectedAsync(HubClient client)
    {
        // The status returns to waiting only when the last widget leaves.
        if (Clients.Count == 0) SetStatus(ModuleState.Running, "Waiting for the Dynamic Island widget");
        return Task.CompletedTask;
    }

    // The widget's reads and command buttons: an unknown type gets an explicit ok:false
    // rather than silence.
    protected override async Task OnMessageAsync(HubClient client, JsonNode message)
    {
        // A message that is not island.req, or whose msg is not an object, gets no reply at all.
        // The ok:false answer covers only unknown inner types.
        if (message["type"]?.GetValue<string>() != "island.req" || message["msg"] is not JsonObject req) return;
        // The request id is echoed back so the widget can match the answer. A missing id comes
        // back as "".
        string reqId = message["req"]?.ToString() ?? "";
        var (ok, text, reply) = await Handle(req);
        var resp = new JsonObject { ["type"] = "island.res", ["req"] = reqId, ["ok"] = ok, ["message"] = text };
        // Reply keys are copied after the fixed ones, so a reply key named type, req, ok or
        // message replaces it. The nodes are cloned because a JsonNode can belong to only one
        // parent.
        if (reply != null) foreach (var kv in reply) resp[kv.Key] = kv.Value?.DeepClone();
        await client.SendAsync(resp);
    }

    private static string Str(JsonNode? n)
    {
        // This never throws: a null or unreadable node gives "".
        try { return n?.ToString() ?? ""; } catch { return ""; }
    }

    private async Task<(bool, string, JsonObject?)> Handle(JsonObject msg)
    {
        // Until the services are built an explained no beats an exception the widget has to guess about.
        if (_media == null)
            return (false, "Dynamic Island is starting.", null);
        string type = Str(msg["type"]);
        try
        {
            switch (type)
            {
                case "COMMAND":
                switch (Str(msg["cmd"]))
                {
                    case "media.toggle": return (await _media.Command("toggle"), "", null);
                    case "media.repeat": return (await _media.Command("repeat"), "", null);
                    case "media.next": return (await _media.Command("next"), "", null);
                    case "media.prev": return (await _media.Command("prev"), "", null);
                    case "media.play": return (await _media.Command("play"), "", null);
                    case "media.stop": return (await _media.Command("stop"), "", null);
                    case "media.pause": return (await _media.Command("pause"), "", null);
                    case "media.shuffle": return (await _media.Command("shuffle"), "", null);
                    case "media.seek":
                    {
                        double pos = 0;
                        // A missing or non-numeric position seeks to 0.
                        try { pos = msg["position"]?.GetValue<double>() ?? 0; } catch { }
                        return (await _media.Command("seek", pos), "", null);
                    }
                    case "audio.set":
                    {
                        double? vol = null;
                        // A missing or non-numeric volume stays null, which is distinct from 0.
                        try { if (msg["volume"] is { } v) vol = v.GetValue<double>(); } catch { }
                        var (ok, why) = _audio!.Set(Str(msg["id"]), vol, Str(msg["mute"]));
                        return (ok, why, null);
                    }
                    case "audio.default":
                    {
                        var (ok, why) = _audio!.SetDefault(Str(msg["id"]));
                        return (ok, why, null);
                    }
                    case "audio.devices":
                        return (true, "", _audio!.DeviceLists());
                    case "pc.tray.watch":
                    case "pc.sensors.watch":
                        var pcRes = await _pc!.Command(Str(msg["cmd"]), msg);
                        return (pcRes.Item1, pcRes.Item2, pcRes.Item3);
                    case "openUrl":
                    {
                        string url = Str(msg["url"]);
                        // Only web addresses are opened.
                        if (!url.StartsWith("https://") && !url.StartsWith("http://") || !Uri.TryCreate(url, UriKind.Absolute, out _))
                            return (false, "Not a web address.", null);
                        // The shell takes the URL to whatever app is registered for its scheme.
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
                        return (true, "", null);
                    }
                }
                // This is the answer for an unknown or missing cmd inside COMMAND.
                return (false, "Not available in the Dynamic Island widget.", null);

                case "TIMER_GET":
                    return (true, "", _timers!.Get(Str(msg["id"])));
                case "TIMER_SET":
                {
                    var (ok, why, snap) = _timers!.Set(Str(msg["id"]), msg["timer"]);
                    return (ok, why, snap);
                }

                case "ISLAND_FILES":
                case "ISLAND_FILE_OPEN":
                    // Manifest and file work runs on the thread pool rather than on the message
                    // handler.
                    var files = await Task.Run(() => IslandFiles.Handle(type, msg));
                    return (files.Item1, files.Item2, files.Item3);

                case "ISLAND_OWNED":
                    return (true, "", Owned());

                case "ISLAND_CALENDAR":
                {
                    var (ok, why, calData) = await IslandCalendar.Handle(msg);
                    return (ok, why, calData);
                }

                // Weather: the current reading, a place search, and the location settings page.
                case "WEATHER_GET":
                    return (true, "", _weather!.Get(msg));
                case "WEATHER_SEARCH":
                {
                    var (ok, why, wr) = await _weather!.Search(Str(msg["query"]));
                    return (ok, why, wr);
                }
                case "WEATHER_LOCATION_SETTINGS":
                    _weather!.OpenLocationSettings();
                    return (true, "", null);

                // GAME_WATCH is the panel's "Performance Stats is wanted": it refreshes the wanted
                // edge and passes the tile count on to the game's watch under the island's owner.
                // GAME_RESET resets it from the widget.
                case "GAME_WATCH":
                {
                    int tiles = 0;
                    // A missing or non-integer tile count is passed on as 0.
                    try { tiles = msg["tiles"]?.GetValue<int>() ?? 0; } catch { }
                    // The stamp is refreshed before Watch, so the next tick sees the panel as
                    // wanted even if Watch throws.
                    _gameWantedAt = Environment.TickCount64;
                    _game!.Watch(_gameOwner, true, tiles, false);
                    return (true, "", new JsonObject { ["game"] = _game.Snapshot() });
                }
                case "GAME_ICON":
                    return (true, "", new JsonObject { ["icon"] = _game!.Icon() });
                case "GAME_RESET":
                    _game!.RequestReset();
                    return (true, "", null);

                case "ICUE_TILE":
                    return (true, "", IcueTiles.Find(Str(msg["uid"]), Str(msg["widget"])));
            }
            return (false, "Not available in the Dynamic Island widget.", null);
        }
        catch (Exception e)
        {
            // The widget gets only a generic text; the exception message goes to the log under the
            // request type.
            Context.Log(type + ": " + e.Message);
            return (false, "Something went wrong.", null);
        }
    }

    // The ids of the installed widgets, read fresh from iCUE's html_widgets tree on each request.
    // Enumeration failures return an empty list rather than failing the request.
    private static JsonObject Owned()
    {
        var widgets = new JsonArray();
        try
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Corsair", "CUE5", "html_widgets", "com", "sybedor");
            if (Directory.Exists(root))
                foreach (string m in Directory.EnumerateFiles(root, "manifest.json", SearchOption.AllDirectories))
                    try
                    {
                        // ToString of the leaf node, not GetValue<string>: a null or non-string id
                        // throws inside the try and drops the entry rather than the whole list.
                        string id = JsonNode.Parse(File.ReadAllText(m))?["id"]?.ToString() ?? "";
                        // The match is an ordinal prefix test. Duplicate ids from several
                        // manifests are added once.
                        if (id.StartsWith("com.sybedor.", StringComparison.Ordinal) && !widgets.Any(x => x?.ToString() == id))
                            widgets.Add(id);
                    }
                    catch { /* one bad manifest doesn't hide the rest */ }
        }
        catch { /* no tiles, empty list */ }
        return new JsonObject { ["widgets"] = widgets };
    }

    public override ModuleInfo Info { get; } = new()
    {
        Id = "island",
        Name = "Dynamic Island",
        Summary = "Now playing, volume, PC stats, batteries and more for the Dynamic Island widget.",
        Description = "Feeds the Dynamic Island widget on the XENEON EDGE: what is playing in any app, volume and microphone changes, CPU, GPU and memory, temperatures, battery levels and Bluetooth devices, the weather, your calendar's next meeting, new downloads and screenshots, and a game's frame rate. It also tells the widget where its tile sits on the Edge.",
        Image = "island.webp",
        UsedBy = new[] { "Dynamic Island widget (iCUE)" },
        GuideUrl = "https://islandguide.example/products/dynamic-island",
    };

    public override IReadOnlyList<KeyValuePair<string, string>> Details => new[]
    {
        new KeyValuePair<string, string>("Widgets connected", Clients.Count.ToString()),
    };
}
