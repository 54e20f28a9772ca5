using System.Text.Json.Nodes;
using ZalmeDor.Obsidian;

namespace SolvaRo.Modules.Obsidian;

/// <summary>
/// Your Obsidian vaults, for the Obsidian Connect widget (iCUE 5.45+). Notes are plain `.md` files in
/// folders, so this just reads them: no Obsidian plugin, no local REST API secret, nothing for the user
/// to install on the Obsidian side. Reads, ticking a task and capturing a line are enough for a widget.
///
/// Protocol (widget <-> hub, channel "module.obsidian"):
///   { type:"obsidian.watch" }                  -> obsidian.result { obsidian }   (state follows via obsidian.state pushes)
///   { type:"obsidian.vaults" }                 -> obsidian.result { obsidian }
///   { type:"obsidian.choose", id, on }         -> obsidian.result { obsidian }   follow a vault or stop
///   { type:"obsidian.add", path } / { type:"obsidian.remove", id } -> obsidian.result { obsidian }   a folder added by hand
///   { type:"obsidian.rescan", vault }
///   { type:"obsidian.note", vault, path }      -> obsidian.result { text, truncated, m, path }
///   { type:"obsidian.list", vault, folder }    -> obsidian.result { folder, folders, notes }
///   { type:"obsidian.find", vault, q }         -> obsidian.result { hits }
///   { type:"obsidian.resolve", vault, link, from } -> obsidian.result { path } (or { missing })
///   { type:"obsidian.templates", vault }       -> obsidian.result { folder, templates }
///   { type:"obsidian.task", vault, path, line, raw, done, stamp } -> obsidian.result { raw }   tick one line
///   { type:"obsidian.edit"|"obsidian.due", vault, path, line, raw, text|date } -> obsidian.result { raw }
///   { type:"obsidian.delete", vault, path, line, raw }  delete one line
///   { type:"obsidian.capture", vault, text, kind, time, to, path, heading } -> obsidian.result { path, line }   quick capture
///   { type:"obsidian.create", vault, name, folder, template } -> obsidian.result { path }
///   { type:"obsidian.daily", vault, open }     -> obsidian.result { path }
///   { type:"obsidian.open", vault, path } / { type:"obsidian.search", vault, query } / { type:"obsidian.new", vault, name, folder }
///                                              handed to Obsidian as obsidian:// links
/// Replies echo `id`.
/// </summary>
public sealed class ObsidianModule : HubModule
{
    ObLive? _live;
    System.Threading.Timer? _timer;
    string _shown = "";

    private static readonly HashSet<string> ReadOnly = ["watch", "vaults", "note"];

    public override int ApiVersion => 1;
    public override bool RequiresApproval => true;

    protected override Task OnStartAsync()
    {
        _live = new ObLive(Context.DataDir, m => Context.Log(m)) { VaultsOnly = true };
        _live.Changed += OnChanged;
        // First paint after 1.5 s, then every 10 s besides the ones from Changed. Paint returns
        // early when nothing it shows has changed.
        _timer = new System.Threading.Timer(_ => Paint(), null, 1500, 10_000);
        SetStatus(ModuleState.Idle, "Waiting for a widget");
        return Task.CompletedTask;
    }

    protected override Task OnStopAsync()
    {
        // The timer goes first and the handler is detached before Stop, so a Changed raised while
        // stopping reaches no client.
        _timer?.Dispose(); _timer = null;
        if (_live is not null) { _live.Changed -= OnChanged; _live.Stop(); }
        _live = null;
        return Task.CompletedTask;
    }

    private void OnChanged(JsonObject s)
    {
        // Developer-mode clients never get vault state. Each client gets its own clone because a
        // JsonNode can have only one parent. Sends aren't awaited, so one slow client doesn't hold
        // up the rest or the repaint.
        foreach (var c in Clients.Where(c => !c.ViaDeveloperMode))
            _ = c.SendAsync(new JsonObject { ["type"] = "obsidian.state", ["obsidian"] = s.DeepClone() });
        Paint();
    }

    // Honest about what it is: how many vaults, and whether one is actually being followed. A vault whose
    // folder has moved or been deleted shows Error, which is what an installer looking at this row needs.
    private static string S(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    /// <summary>
    /// A missing or non-bool value counts as false.
    /// </summary>
    private static bool B(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    private void Paint()
    {
        // Runs on a timer thread, where an escaping exception would end the process, so failures
        // are only logged.
        try
        {
            var s = _live?.Snapshot();
            var vaults = (s?["vaults"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            var chosen = vaults.Where(v => B(v["chosen"])).ToList();
            long notes = 0;
            // Sums note counts over every entry in data, not only chosen vaults.
            foreach (var (_, d) in s?["data"] as JsonObject ?? [])
                if (d?["notes"] is JsonValue nv && nv.TryGetValue<int>(out var n)) notes += n;
            // SetStatus runs only when one of these four counts changes.
            var sig = $"{vaults.Count}|{chosen.Count}|{notes}|{chosen.Count(v => B(v["missing"]))}";
            if (sig == _shown) return; _shown = sig;
            // Order matters. Error shows only when every chosen vault is missing; a mix falls
            // through to the counts. Example: one chosen vault "Work" with 120 notes shows "Work ·
            // 120 notes" as Active. Two chosen with no notes show "2 vaults" as Waiting.
            if (vaults.Count == 0) SetStatus(ModuleState.Idle, "No Obsidian vaults found yet");
            else if (chosen.Count == 0) SetStatus(ModuleState.Idle, "Pick a vault in the widget");
            else if (chosen.All(v => B(v["missing"]))) SetStatus(ModuleState.Error, "The vault's folder moved or was deleted: pick it again in the widget");
            else SetStatus(notes > 0 ? ModuleState.Running : ModuleState.Idle,
                chosen.Count == 1 ? $"{S(chosen[0]["name"])}{(notes > 0 ? $" · {notes} notes" : "")}" : $"{chosen.Count} vaults{(notes > 0 ? $" · {notes} notes" : "")}");
        }
        catch (Exception e) { Context.Log("paint: " + e.Message); }
    }

    protected override async Task OnConnectedAsync(HubClient client)
    {
        // Developer-mode clients get status "off" instead of a snapshot.
        var s = client.ViaDeveloperMode ? null : _live?.Snapshot();
        await client.SendAsync(new JsonObject { ["type"] = "obsidian.state", ["obsidian"] = s ?? new JsonObject { ["status"] = "off" } });
    }

    protected override async Task OnMessageAsync(HubClient client, JsonNode msg)
    {
        // GetValue throws if "type" isn't a string.
        var type = msg["type"]?.GetValue<string>() ?? "";
        if (!type.StartsWith("obsidian.")) return;
        // Cloned because the node still belongs to msg and can't be attached to the reply too.
        var id = msg["id"]?.DeepClone();
        async Task Reply(bool ok, string message = "", JsonObject? extra = null)
        {
            // These fields overwrite any same-named keys in extra.
            var r = extra ?? new JsonObject();
            r["type"] = "obsidian.result"; r["id"] = id; r["ok"] = ok; r["message"] = message;
            await client.SendAsync(r);
        }
        // Read once, since stopping nulls the field while a message may be in flight.
        var live = _live;
        if (live is null) { await Reply(false, "Obsidian Connect is off in SolvaRo."); return; }
        // "obsidian.vault.add" gives "vault.add".
        var action = type["obsidian.".Length..];
        // Checked after the off test, so a stopped module answers "off" even to a preview.
        if (client.ViaDeveloperMode)
        {
            // No real vaults to read.
            await Reply(false, "A browser preview can't read your notes. Use ?demo.");
            return;
        }
        // Only watch is answered here. Every other action, read-only or not, goes through Command.
        if (action == "watch") { await Reply(true, "", new JsonObject { ["obsidian"] = live.Watch() }); return; }
        var (ok, message, extra) = await live.Command(action, msg);
        await Reply(ok, message ?? "", extra);
    }

    public override ModuleInfo Info { get; } = new()
    {
        Id = "obsidian", Name = "Obsidian Connect",
        Summary = "Your Obsidian vaults, for the Obsidian Connect widget.",
        Description = "Reads your Obsidian vaults straight from their folders: today's note, tasks, bookmarks, recent notes, tags and your writing streak. Ticks a task or adds a line to today's note when you ask, changing only that line, and opens notes in Obsidian. No sign-in and no Obsidian plugin, and only widgets you allow can use it.",
        Image = "obsidian.webp",
        UsedBy = ["Obsidian Connect (iCUE)"],
        GuideUrl = "https://docs.example/guides/obsidian-connect-setup",
        Guide = new ModuleGuide
        {
            Title = "Set up Obsidian Connect",
            Steps =
            [
                new()
                {
                    Title = "Before you start",
                    Text = "Obsidian Connect puts your Obsidian vault on the XENEON EDGE. You need:",
                    Bullets = true,
                    Items = ["Obsidian, with a vault you've opened at least once on this PC.", "iCUE 5.45 or newer and the Obsidian Connect widget."],
                    Links = [new GuideLink("Get Obsidian", "https://obsidian.md/download")],
                },
                new()
                {
                    Title = "Pick your vault",
                    Items = ["Tap the gear on the widget.", "Pick the vault the widget shows. Vaults Obsidian knows are listed; a plain folder of notes can be added by its path.", "Choose what it shows: today's note, tasks, pinned or recent notes, quick capture, a note, stats or tags."],
                    Tip = "Daily notes follow the vault's own settings: the same folder, date format and template Obsidian uses.",
                },
                new()
                {
                    Title = "Tick and capture",
                    Items = ["Tap a task's box to tick it. Only that line of the note changes.", "Tap the capture bar to add a task or a line to today's note, or to an inbox note you pick.", "Tap a note to open it in Obsidian."],
                    Warning = "If the note changed since the widget read it, nothing is written: tap again once the widget has caught up.",
                },
            ],
        },
    };

    public override IReadOnlyList<KeyValuePair<string, string>> Details
    {
        get
        {
            var s = _live?.Snapshot();
            var vaults = (s?["vaults"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            // Shows "Not installed" also when there is no snapshot.
            var list = new List<KeyValuePair<string, string>> { new("Obsidian", s is not null && B(s["installed"]) ? "Installed" : "Not installed") };
            if (vaults.Count == 0) { list.Add(new("Vaults", "None found yet")); return list; }
            var data = s?["data"] as JsonObject;
            // At most six vaults are listed.
            foreach (var v in vaults.Take(6))
            {
                var d = data?[S(v["id"])];
                // Missing wins over unchosen. A chosen vault with no count in data yet shows
                // "reading…".
                list.Add(new(S(v["name"]), B(v["missing"]) ? "moved or deleted" : !B(v["chosen"]) ? "not used" : d?["notes"] is JsonValue nv ? $"{nv} notes" : "reading…"));
            }
            return list;
        }
    }
}
