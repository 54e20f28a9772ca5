using System.Text.Json.Nodes;
using SolvaRo.Modules.Playnite.Engine;

namespace SolvaRo.Modules.Playnite;

/// <summary>Puts the Playnite library on the XENEON EDGE: every game Playnite keeps, with its art, what is
/// running, and one tap to start a game through Playnite. Live from Playnite's Library Bridge extension
/// while Playnite is open, from its library files while it is closed.
///
/// Widget to hub: playnite.open {req?, id, show?}, playnite.refresh, playnite.bridge.install,
/// playnite.restart -> playnite.result {req, ok, error?, dryRun?}.
/// Hub to widget: playnite.library (PlJson.Build). GET /m/playnite/art/{id}/{cover|bg|icon}.</summary>
public sealed class PlayniteModule : HubModule
{
    private const string ArtBase = "/m/playnite/art";
    private string _shown = "";   // the status line currently on screen, so it is only rewritten when it changes

    public override ModuleInfo Info { get; } = new()
    {
        Id = "playnite",
        Name = "Playnite",
        Summary = "Your Playnite library on the XENEON EDGE.",
        Description = "Shows the games in your Playnite library with their art, what's running and how long you've played, and starts a game through Playnite. While Playnite is open it reads the library through Playnite's Library Bridge extension; while it is closed, from Playnite's own library files, which it never changes.",
        Image = "playnite.webp",
    };

    public override int ApiVersion => 1;

    private PlService? _svc;

    /// <summary>SOLVARO_PLAYNITE_DRYRUN=1 logs every game start, install and restart instead of doing it.</summary>
    private static bool DryRun => Environment.GetEnvironmentVariable("SOLVARO_PLAYNITE_DRYRUN") == "1";

    /// <summary>The Library Bridge package ships in the module's own folder.</summary>
    private string PextPath => Path.Combine(Plugins.PackageOf(this)?.Dir ?? AppContext.BaseDirectory, PlJson.BridgeId + ".pext");

    protected override Task OnStartAsync()
    {
        _svc = new PlService(Context.DataDir, Context.Log);
        _svc.Changed += OnChanged;
        if (DryRun) Context.Log("dry run: game starts, installs and restarts are logged, not done");
        ShowStatus();
        return Task.CompletedTask;
    }

    protected override Task OnStopAsync()
    {
        if (_svc is { } svc) { svc.Changed -= OnChanged; svc.Dispose(); }
        _svc = null;
        _shown = "";
        return Task.CompletedTask;
    }

    /// <summary>Raised on the service's timer and pipe threads: the broadcast goes on the pool.</summary>
    private void OnChanged()
    {
        if (_svc is not { } svc) return;
        ShowStatus();
        _ = Task.Run(() => BroadcastAsync(LibraryMsg(svc)));
    }

    private static JsonObject LibraryMsg(PlService svc)
    {
        var o = PlJson.Build(svc, ArtBase);
        o["type"] = "playnite.library";
        return o;
    }

    private void ShowStatus()
    {
        var svc = _svc;
        var games = svc?.Library?.Games.Count(g => !g.Hidden) ?? 0;
        var count = games == 1 ? "1 game" : $"{games} games";
        var widgets = Clients.Count switch { 0 => null, 1 => "for 1 widget", var n => $"for {n} widgets" };
        var (state, message, detail) = svc?.Mode switch
        {
            null => (ModuleState.Stopped, "Off", null),
            PlMode.Missing => (ModuleState.Idle, "Playnite isn't installed", svc.Library is null ? null : count + " from the last read"),
            PlMode.Live => (ModuleState.Running, count + ", live from Playnite", widgets),
            PlMode.Files => (ModuleState.Running, count + " from Playnite's library", widgets),
            PlMode.NeedsBridge => (ModuleState.Idle, "Playnite is open without Library Bridge", "Install the extension, then restart Playnite."),
            _ => (ModuleState.Starting, "Looking for Playnite", (string?)null),
        };
        var key = state + message + detail;
        if (key == _shown) return;
        _shown = key;
        SetStatus(state, message, detail);
    }

    /// <summary>The running details, for the Modules tab.</summary>
    public override IReadOnlyList<KeyValuePair<string, string>> Details
    {
        get
        {
            var rows = new List<KeyValuePair<string, string>>();
            if (_svc is not { } svc) return rows;
            rows.Add(new("Mode", svc.Mode switch
            {
                PlMode.Missing => "Playnite isn't installed",
                PlMode.Live => "Live, through Library Bridge",
                PlMode.Files => "Library files (Playnite is closed)",
                PlMode.NeedsBridge => "Playnite is open, Library Bridge isn't",
                _ => "Starting",
            }));
            rows.Add(new("Games", (svc.Library?.Games.Count(g => !g.Hidden) ?? 0).ToString()));
            rows.Add(new("Library Bridge", svc.BridgeVersion ?? (PlJson.BridgeOnDisk(svc) ? "Installed, not running" : "Not installed")));
            if (svc.Install is { } inst) rows.Add(new("Library", inst.LibraryDir + (inst.Portable ? " (portable)" : "")));
            rows.Add(new("Widgets", Clients.Count.ToString()));
            if (DryRun) rows.Add(new("Dry run", "Starting games, installing and restarting are only logged"));
            return rows;
        }
    }

    public override IReadOnlyList<ModuleAction> Actions
    {
        get
        {
            var list = new List<ModuleAction> { new("refresh", "Read the library again", "refresh-cw") };
            if (_svc is { Install: not null } svc)
            {
                if (svc.BridgeVersion is null) list.Add(new("bridge.install", "Install Library Bridge", "download", true));
                list.Add(new("restart", svc.PlayniteRunning ? "Restart Playnite" : "Start Playnite", "rotate-ccw"));
            }
            return list;
        }
    }

    public override async Task RunActionAsync(string actionId, ModuleContext context)
    {
        if (_svc is not { } svc) return;
        switch (actionId)
        {
            case "refresh": svc.Refresh(); break;
            case "bridge.install": PlJson.InstallBridge(svc, PextPath, DryRun, Context.Log); break;
            case "restart": await PlJson.RestartPlaynite(svc, DryRun, Context.Log); break;
        }
    }

    // ---- widget traffic -------------------------------------------------------------------------

    protected override async Task OnConnectedAsync(HubClient client)
    {
        if (_svc is { } svc) await client.SendAsync(LibraryMsg(svc));
        ShowStatus();
    }

    protected override Task OnDisconnectedAsync(HubClient client) { ShowStatus(); return Task.CompletedTask; }

    protected override async Task OnMessageAsync(HubClient client, JsonNode msg)
    {
        if (_svc is not { } svc || msg is not JsonObject) return;
        switch ((string?)(msg["type"] as JsonValue))
        {
            case "playnite.open":
            {
                var (ok, error, dry) = PlJson.Open(svc, (string?)(msg["id"] as JsonValue) ?? "", Bool(msg, "show"), DryRun, Context.Log);
                await client.SendAsync(Result(msg, ok, error, dry));
                break;
            }
            case "playnite.refresh":
                // Refresh re-reads the files on this thread; the library follows through Changed.
                await Task.Run(svc.Refresh);
                await client.SendAsync(Result(msg, true, ""));
                break;
            case "playnite.bridge.install":
            {
                var (ok, error, action) = PlJson.InstallBridge(svc, PextPath, DryRun, Context.Log);
                var r = Result(msg, ok, error, action == "dry-run");
                if (ok) r["action"] = action;
                await client.SendAsync(r);
                // The bridge's files are on disk now: every widget hears it.
                if (ok) _ = Task.Run(() => BroadcastAsync(LibraryMsg(svc)));
                break;
            }
            case "playnite.restart":
            {
                var (ok, error) = await PlJson.RestartPlaynite(svc, DryRun, Context.Log);
                await client.SendAsync(Result(msg, ok, error, ok && DryRun));
                break;
            }
        }
    }

    protected override async Task OnHttpAsync(HubRequest request)
    {
        var parts = request.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Only /art/{id}/{kind} is handled here. Other paths return without a response.
        if (parts.Length != 3 || parts[0] != "art" || _svc is not { } svc) return;
        var file = PlJson.ArtFile(svc, parts[1], parts[2]);
        if (file is null) { await request.RespondTextAsync("Not found", 404); return; }
        // The art URLs carry the file's version, so widgets may keep a picture for a day.
        await request.RespondFileAsync(file, PlJson.ContentType(file), cacheSeconds: 24 * 3600);
    }

    private static JsonObject Result(JsonNode msg, bool ok, string error, bool dryRun = false)
    {
        // The request's "req" is copied back so the widget can match the result.
        var r = new JsonObject { ["type"] = "playnite.result", ["req"] = msg["req"]?.DeepClone(), ["ok"] = ok };
        if (!ok) r["error"] = error;
        if (dryRun) r["dryRun"] = true;
        return r;
    }

    /// <summary>Only a JSON true counts.</summary>
    private static bool Bool(JsonNode msg, string name) => msg[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}
