/*
 * Connects a Notion backend (NotionLive) to the hub's widgets and to the module's status line.
 * Starting creates the backend and gives it this module's signed-in API access; stopping detaches
 * it and drops it. Every NOTION report from the backend is sent to all widgets as "notion.state"
 * and turned into a short status text. Widget requests go through OnModuleMessageAsync to the
 * backend's commands, and a returned "id" is renamed to "result". Requests that change the
 * workspace are refused for browser-preview clients.
 */
using System.Text.Json.Nodes;
using ZalmeDor.Connect;
using ZalmeDor.Notion;
using SolvaRo.Modules.Connect;

namespace SolvaRo.Modules.Notion;

/// <summary>
/// Notion Connect. Runs the NotionLive backend with this module's sign-in, passes its state to the widgets,
/// shows it under the module and answers the widgets' requests.
/// </summary>
public sealed class NotionModule : ConnectModule
{
    protected override ProviderSpec Provider => Providers.Notion;
    /// <summary>
    /// Holds the backend while connected and is null while stopped; the null case makes requests
    /// get refused and new clients receive status "off".
    /// </summary>
    private NotionLive? _live;

    protected override Task OnConnectStartAsync()
    {
        // Copying Accounts into a local means the Api lambda uses the instance read at start, not
        // whatever the property returns later.
        var accounts = Accounts;
        _live = new NotionLive(msg => Context.Log(msg))
        {
            Api = (method, path, body) => accounts.Request(P, method, path, body: body),
            SignedIn = () => SignedIn,
        };
        // Every report from the backend now goes through OnSend until the handler is removed in
        // OnConnectStopAsync.
        _live.Send += OnSend;
        return Task.CompletedTask;
    }

    protected override Task OnConnectStopAsync()
    {
        if (_live is not null)
        {
            // The handler is removed before Stop, so no report raised during or after stopping
            // reaches the widgets.
            _live.Send -= OnSend;
            _live.Stop();
        }
        _live = null;
        return Task.CompletedTask;
    }

    protected override void OnAccountChanged(JsonObject account)
    {
        // Clearing the remembered text makes the next Paint call SetStatus even if its text
        // matches what was shown before the account changed.
        _shown = "";
        _live?.Reconnect();
    }

    // ---- the live process reports; wire it through to the widgets --------------------------------------------

    private void OnSend(JsonObject m)
    {
        // Reports of any other type are dropped without a broadcast or a status change.
        if (m["type"]?.GetValue<string>() != "NOTION") return;
        // The "notion" node still belongs to m, and System.Text.Json will not add a node that
        // already has a parent, so widgets get a deep copy.
        BroadcastAsync(new JsonObject { ["type"] = "notion.state", ["notion"] = m["notion"]?.DeepClone() });
        Paint(m["notion"] as JsonObject);
    }

    /// <summary>The words under the module in SolvaRo. The process tells us how many pages are shared;
    /// the signed-in login is put in front of it.</summary>
    private void Paint(JsonObject? n)
    {
        // When signed out or when the report has no notion object, the status and the remembered
        // text stay as they were.
        if (!SignedIn || n is null) return;

        var status = n["status"]?.GetValue<string>() ?? "";
        // A missing count becomes -1, which shows "Connected". For example, with an empty Login,
        // status "ok" and shared 3, the text is "3 pages shared".
        var shared = n["shared"]?.GetValue<int>() ?? -1;
        var text = status switch
        {
            "limited" => "Notion asked to slow down",
            "error" => n["message"]?.GetValue<string>() is { Length: > 0 } message ? message : "Can't reach Notion",
            _ => $"{(Login.Length > 0 ? Login + " · " : "")}{shared switch
            {
                >= 0 => shared switch { 0 => "Nothing shared yet", 1 => "1 page shared", _ => $"{shared} pages shared" },
                _ => "Connected",
            }}",
        };
        // Repeated reports with the same text do not call SetStatus again.
        if (text == _shown) return;
        _shown = text;
        // Only "error" sets the Error state; "limited" still counts as Running.
        SetStatus(status == "error" ? ModuleState.Error : ModuleState.Running, text);
    }

    /// <summary>
    /// Last text passed to SetStatus, used to skip repeats.
    /// </summary>
    private string _shown = "";

    // ---- widgets: state, sends, and the asks that need our sign-in ---------------------------------------------

    protected override Task OnClientReadyAsync(HubClient client) =>
        client.SendAsync(new JsonObject { ["type"] = "notion.state", ["notion"] = _live?.Snapshot() ?? new JsonObject { ["status"] = "off" } });

    protected override async Task OnModuleMessageAsync(HubClient client, string what, JsonNode msg, Reply reply)
    {
        // A local copy keeps the null check and the later calls on the same instance, even if
        // stopping clears the field during an await.
        var live = _live;
        if (live is null) { await reply(false, "Notion Connect is off in SolvaRo."); return; }

        switch (what)
        {
            case "watch":
                // Watch returns its result without awaiting, so the reply always reports success.
                await reply(true, "", new JsonObject { ["notion"] = live.Watch(msg) });
                return;

            // Reading works from a browser preview too.
            case "sources": { var (ok, m, extra) = await live.Command(what, msg); Rename(extra); await reply(ok, m, extra); return; }
            // Each read case passes the request name and the whole message on unchanged, then
            // renames "id" before replying.
            case "refresh": { var (ok, m, extra) = await live.Command(what, msg); Rename(extra); await reply(ok, m, extra); return; }
            case "resolve": { var (ok, m, extra) = await live.Command(what, msg); Rename(extra); await reply(ok, m, extra); return; }
            case "search": { var (ok, m, extra) = await live.Command(what, msg); Rename(extra); await reply(ok, m, extra); return; }

            case "schema":
            {
                var db = msg["db"]?.DeepClone();
                // Only "db" is passed on, as "id". Unlike the other cases, the reply's extra goes
                // back without renaming.
                var (ok, m, extra) = await live.Command("schema", new JsonObject { ["id"] = db });
                await reply(ok, m, extra);
                return;
            }

            // Changes the workspace: a real click only, and an honest refusal in the preview.
            case "check": case "trash": case "newpage": case "append": case "set": case "add":
            case "done": case "open": case "editblock": case "delblock":
                // The check comes before the command, so nothing from a preview client reaches the
                // backend.
                if (client.ViaDeveloperMode) { await reply(false, "A browser preview can't change Notion."); return; }
                { var (ok, m, extra) = await live.Command(what, msg); Rename(extra); await reply(ok, m, extra); return; }

            default:
                // Names not listed above get a failed reply.
                await reply(false, "Unknown request."); return;
        }
    }

    /// <summary>Widgets read the id a command returns as "result".</summary>
    private static void Rename(JsonObject? extra)
    {
        // A missing extra or a missing or JSON-null "id" leaves extra unchanged.
        var id = extra?["id"];
        if (id is null) return;
        // Removing the node first detaches it from its parent, which System.Text.Json requires
        // before it can be added again under "result".
        extra!.Remove("id");
        extra["result"] = id;
    }

    // ---- SolvaRo's own window -----------------------------------------------------------------------------------

    public override IReadOnlyList<KeyValuePair<string, string>> Details { get
    {
        // The base rows are copied, so adding the sharing row does not change the base list.
        var items = base.Details.ToList();
        // The row appears only when signed in and the snapshot's "shared" count is zero or more; a
        // missing count reads as -1 and adds no row.
        if (SignedIn && _live?.Snapshot() is { } n && (n["shared"]?.GetValue<int>() ?? -1) is var shared and >= 0)
            items.Add(KeyValuePair.Create("Shared with the widget", shared switch { 0 => "Nothing yet", 1 => "1 page", _ => $"{shared} pages and databases" }));
        return items;
    } }

    public override ModuleInfo Info { get; } = new()
    {
        Id = "notion",
        Name = "Notion Connect",
        Summary = "Your Notion for the Notion Connect widget: databases, pages, quick capture and what's due.",
        Description = "Signs you in to Notion in your browser, where you pick the pages and databases to share, " +
                      "then brings the widget a database as a list or a board with ticks and status changes, a " +
                      "page to read and tick, quick capture, what's due today and soon, and your recent pages. " +
                      "The sign-in stays encrypted on this PC; widgets never see it, and only widgets you allow " +
                      "can use it.",
        Image = "notion.webp",
        UsedBy = new[] { "Notion Connect (iCUE)" },
        GuideUrl = "https://docs.example/guides/notion-connect-setup",
        Guide = new ModuleGuide
        {
            Title = "Set up Notion Connect",
            Steps = new[]
            {
                new GuideStep
                {
                    Title = "Connect Notion",
                    Items = new[]
                    {
                        "Choose Connect Notion here, or Connect on the widget.",
                        "Notion opens in your browser. Sign in if it asks, then pick the pages and databases the widget may see.",
                        "The tab says you're connected; you can close it.",
                    },
                    Tip = "To share more pages later, Connect again and tick them. SolvaRo never sees your password.",
                },
                new GuideStep
                {
                    Title = "Allow the widget",
                    Text = "The first time the widget connects, SolvaRo asks you to allow it, with a code the widget shows too.",
                },
                new GuideStep
                {
                    Title = "Pick what it shows",
                    Items = new[]
                    {
                        "In the widget's settings, pick a database, a page, quick capture, due soon or recent pages, and a design.",
                        "Tap the circle to tick a task; hold a row to change its status.",
                    },
                    Bullets = true,
                },
            },
        },
    };
}
