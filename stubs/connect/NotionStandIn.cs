// Stand-in for Notion's sign-in page (api.notion.com/v1/oauth/authorize, exchanged through the relay) and the
// parts of its API (api.notion.com/v1, Notion-Version 2025-09-03) the Notion module reads and writes: the bot
// user, search (paged), data sources with their schema and filtered, sorted queries, databases, pages (read,
// create, change properties, trash) and blocks (children, edit, append, delete). One workspace lives in memory:
// a task database and a notes page; every write is kept and shows in the next read. A 429 is switched from outside.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs.Connect;

/// <summary>
/// Every route runs through Api, which answers a pending 429 once, checks the bearer grant and a
/// Notion-Version header, parses the body and runs the handler under one lock. The public read
/// helpers at the end take the same lock, so tests see what the next API read would show. The
/// constructor seeds one data source with three rows and the notes page with three blocks.
/// _children keeps the ordered child ids of every page and block, and List pages any result set
/// using the id of the next row as its cursor.
/// </summary>
public sealed class NotionStandIn : IStandInRoutes
{
    public const string DataSourceId = "2b1f0c4e-5a6d-4e7f-8a9b-0c1d2e3f4a01";
    public const string DatabaseId = "2b1f0c4e-5a6d-4e7f-8a9b-0c1d2e3f4a02";
    public const string NotesPageId = "2b1f0c4e-5a6d-4e7f-8a9b-0c1d2e3f4a03";
    public const string TodoBlockId = "2b1f0c4e-5a6d-4e7f-8a9b-0c1d2e3f4b01";
    public const string Workspace = "Stand-in Workspace";
    public const string Person = "Nora Standin";
    const string V1 = "/api.notion.com/v1";

    ConnectStandIn _s = null!;
    readonly object _gate = new();
    int _next = 0x100;

    /// <summary>When above 0, the next API answer is a 429 with this retry-after.</summary>
    public int RetryAfter { get; set; }

    /// <summary>Data sources with their properties (the schema), by id.</summary>
    readonly Dictionary<string, JsonObject> _sources = new();
    /// <summary>Pages, rows included, by id.</summary>
    readonly Dictionary<string, JsonObject> _pages = new();
    /// <summary>Blocks by id, and the child ids of every page or block, in order.</summary>
    readonly Dictionary<string, JsonObject> _blocks = new();
    readonly Dictionary<string, List<string>> _children = new();

    public NotionStandIn()
    {
        var schema = new JsonObject
        {
            ["Name"] = new JsonObject { ["id"] = "title", ["type"] = "title", ["title"] = new JsonObject() },
            ["Status"] = new JsonObject
            {
                ["id"] = "st", ["type"] = "status", ["status"] = new JsonObject
                {
                    ["options"] = new JsonArray(Option("o1", "Not started", "default"), Option("o2", "In progress", "blue"), Option("o3", "Done", "green")),
                    ["groups"] = new JsonArray(
                        new JsonObject { ["id"] = "g1", ["name"] = "To-do", ["option_ids"] = new JsonArray("o1") },
                        new JsonObject { ["id"] = "g2", ["name"] = "In progress", ["option_ids"] = new JsonArray("o2") },
                        new JsonObject { ["id"] = "g3", ["name"] = "Complete", ["option_ids"] = new JsonArray("o3") }),
                },
            },
            ["Due"] = new JsonObject { ["id"] = "du", ["type"] = "date", ["date"] = new JsonObject() },
            ["Priority"] = new JsonObject { ["id"] = "pr", ["type"] = "select", ["select"] = new JsonObject { ["options"] = new JsonArray(Option("p1", "High", "red"), Option("p2", "Low", "gray")) } },
            ["Tags"] = new JsonObject { ["id"] = "tg", ["type"] = "multi_select", ["multi_select"] = new JsonObject { ["options"] = new JsonArray(Option("t1", "home", "yellow"), Option("t2", "work", "purple")) } },
            ["Estimate"] = new JsonObject { ["id"] = "es", ["type"] = "number", ["number"] = new JsonObject { ["format"] = "number" } },
            ["Link"] = new JsonObject { ["id"] = "ln", ["type"] = "url", ["url"] = new JsonObject() },
            ["Notes"] = new JsonObject { ["id"] = "nt", ["type"] = "rich_text", ["rich_text"] = new JsonObject() },
            ["Reviewed"] = new JsonObject { ["id"] = "rv", ["type"] = "checkbox", ["checkbox"] = new JsonObject() },
            ["Contact"] = new JsonObject { ["id"] = "ct", ["type"] = "email", ["email"] = new JsonObject() },
            ["Phone"] = new JsonObject { ["id"] = "ph", ["type"] = "phone_number", ["phone_number"] = new JsonObject() },
        };
        var now = DateTimeOffset.UtcNow;
        _sources[DataSourceId] = new JsonObject
        {
            ["object"] = "data_source", ["id"] = DataSourceId, ["title"] = Rich("Tasks"), ["icon"] = new JsonObject { ["type"] = "emoji", ["emoji"] = "✅" },
            ["parent"] = new JsonObject { ["type"] = "database_id", ["database_id"] = DatabaseId },
            ["database_parent"] = new JsonObject { ["type"] = "page_id", ["page_id"] = NotesPageId },
            ["created_time"] = Iso(now.AddDays(-30)), ["last_edited_time"] = Iso(now.AddHours(-1)), ["archived"] = false, ["in_trash"] = false,
            ["properties"] = schema,
        };
        var today = DateTime.Today;
        Row("Write report", "Not started", today.ToString("yyyy-MM-dd"), now.AddMinutes(-10));
        Row("Email Sam", "In progress", today.AddDays(1).ToString("yyyy-MM-dd"), now.AddMinutes(-20));
        Row("Ship release", "Done", today.AddDays(-1).ToString("yyyy-MM-dd"), now.AddMinutes(-30));

        _pages[NotesPageId] = new JsonObject
        {
            ["object"] = "page", ["id"] = NotesPageId, ["url"] = "https://www.notion.so/Notes-" + NotesPageId.Replace("-", ""),
            ["parent"] = new JsonObject { ["type"] = "workspace", ["workspace"] = true },
            ["icon"] = new JsonObject { ["type"] = "emoji", ["emoji"] = "📝" },
            ["created_time"] = Iso(now.AddDays(-60)), ["last_edited_time"] = Iso(now.AddMinutes(-5)), ["archived"] = false, ["in_trash"] = false,
            ["properties"] = new JsonObject { ["title"] = new JsonObject { ["id"] = "title", ["type"] = "title", ["title"] = Rich("Notes") } },
        };
        _children[NotesPageId] = [];
        Block(NotesPageId, "heading_1", "This week", id: null);
        Block(NotesPageId, "to_do", "Buy milk", id: TodoBlockId);
        Block(NotesPageId, "paragraph", "Remember the plants.", id: null);
    }

    static JsonObject Option(string id, string name, string color) => new() { ["id"] = id, ["name"] = name, ["color"] = color };

    /// <summary>
    /// Ids here count up from a fixed prefix and are predictable, while Notion hands out random
    /// UUIDs.
    /// </summary>
    string NewId() => "2b1f0c4e-5a6d-4e7f-8a9b-" + (++_next).ToString("x12");

    void Row(string title, string status, string due, DateTimeOffset edited)
    {
        var id = NewId();
        var props = new JsonObject();
        var schema = (JsonObject)_sources[DataSourceId]["properties"]!;
        props["Name"] = Value(schema, "Name", new JsonObject { ["title"] = Rich(title) });
        props["Status"] = Value(schema, "Status", new JsonObject { ["status"] = new JsonObject { ["name"] = status } });
        props["Due"] = Value(schema, "Due", new JsonObject { ["date"] = new JsonObject { ["start"] = due } });
        foreach (var name in new[] { "Priority", "Tags", "Estimate", "Link", "Notes", "Reviewed", "Contact", "Phone" }) props[name] = Value(schema, name, null);
        _pages[id] = Page(id, new JsonObject { ["type"] = "data_source_id", ["data_source_id"] = DataSourceId, ["database_id"] = DatabaseId }, props, edited);
        _children[id] = [];
    }

    static JsonObject Page(string id, JsonObject parent, JsonObject props, DateTimeOffset at) => new()
    {
        ["object"] = "page", ["id"] = id, ["url"] = "https://www.notion.so/" + id.Replace("-", ""), ["parent"] = parent, ["icon"] = null,
        ["created_time"] = Iso(at), ["last_edited_time"] = Iso(at), ["archived"] = false, ["in_trash"] = false, ["properties"] = props,
    };

    JsonObject Block(string parent, string type, string text, string? id, bool check = false)
    {
        id ??= NewId();
        var content = new JsonObject { ["rich_text"] = Rich(text) };
        if (type == "to_do") content["checked"] = check;
        var b = new JsonObject
        {
            ["object"] = "block", ["id"] = id, ["type"] = type, [type] = content, ["has_children"] = false,
            ["parent"] = new JsonObject { ["type"] = _pages.ContainsKey(parent) ? "page_id" : "block_id", [_pages.ContainsKey(parent) ? "page_id" : "block_id"] = parent },
            ["last_edited_time"] = Iso(DateTimeOffset.UtcNow), ["archived"] = false, ["in_trash"] = false,
        };
        _blocks[id] = b;
        _children[parent].Add(id);
        _children[id] = [];
        return b;
    }

    static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

    /// <summary>
    /// Text always comes back unstyled and without links here, and RichIn keeps only the content a
    /// client writes, whereas Notion keeps annotations and links.
    /// </summary>
    static JsonArray Rich(string text) => text.Length == 0 ? new JsonArray() : new JsonArray(new JsonObject
    {
        ["type"] = "text", ["text"] = new JsonObject { ["content"] = text, ["link"] = null }, ["plain_text"] = text, ["href"] = null,
    });

    /// <summary>Rich text as written by a client, as Notion stores and answers it.</summary>
    static JsonArray RichIn(JsonNode? written) =>
        new((written as JsonArray ?? []).OfType<JsonObject>().SelectMany(r => Rich(r["text"]?["content"]?.ToString() ?? r["plain_text"]?.ToString() ?? "").Select(x => x!.DeepClone())).ToArray());

    static string Plain(JsonNode? rich) => string.Concat((rich as JsonArray ?? []).OfType<JsonObject>().Select(r => r["plain_text"]?.ToString() ?? ""));

    /// <summary>A property value as written by a client, in the form Notion answers with; null when it doesn't fit the type.</summary>
    static JsonObject? Value(JsonObject schema, string name, JsonObject? written)
    {
        if (schema[name] is not JsonObject p) return null;
        var type = p["type"]!.ToString();
        var v = new JsonObject { ["id"] = p["id"]!.ToString(), ["type"] = type };
        var w = written?[type];
        JsonObject? Opt(string? n) => n is null ? null
            : (p[type]?["options"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(o => o["name"]?.ToString() == n)?.DeepClone() as JsonObject;
        switch (type)
        {
            case "title": case "rich_text": v[type] = RichIn(w); break;
            case "checkbox": v[type] = w is JsonValue b && b.TryGetValue<bool>(out var c) && c; break;
            case "number": v[type] = w is JsonValue n && n.TryGetValue<double>(out var d) ? d : null; break;
            case "url": case "email": case "phone_number": v[type] = w?.ToString() is { Length: > 0 } s ? s : null; break;
            // A date's time_zone is always null here, even when the client sends one, unlike
            // Notion, which keeps it.
            case "date": v[type] = w is JsonObject dt ? new JsonObject { ["start"] = dt["start"]?.ToString(), ["end"] = dt["end"]?.ToString(), ["time_zone"] = null } : null; break;
            // An option name missing from the schema is refused here, both for select and below
            // for multi_select, whereas Notion creates a new option for these two types.
            case "select":
                if (w is JsonObject so && Opt(so["name"]?.ToString()) is null) return null;
                v[type] = w is JsonObject ? Opt(w["name"]?.ToString()) : null;
                break;
            case "status":
                if (written is not null && Opt(w?["name"]?.ToString()) is null) return null;
                v[type] = Opt(w?["name"]?.ToString()) ?? Opt((p[type]?["options"] as JsonArray)?.OfType<JsonObject>().First()["name"]?.ToString());
                break;
            case "multi_select":
            {
                var all = new JsonArray();
                foreach (var o in (w as JsonArray ?? []).OfType<JsonObject>())
                {
                    if (Opt(o["name"]?.ToString()) is not { } known) return null;
                    all.Add(known);
                }
                v[type] = all;
                break;
            }
            default: return null;
        }
        return v;
    }

    public void Map(IEndpointRouteBuilder app, ConnectStandIn s)
    {
        _s = s;
        app.MapGet(V1 + "/oauth/authorize", ctx => s.Relay.Authorize(ctx, "notion", Person));

        app.MapGet(V1 + "/users/me", ctx => Api(ctx, _ => Ok(new JsonObject
        {
            ["object"] = "user", ["id"] = "2b1f0c4e-5a6d-4e7f-8a9b-0c1d2e3f4c01", ["name"] = "Stand-in integration", ["type"] = "bot", ["avatar_url"] = null,
            ["bot"] = new JsonObject
            {
                ["workspace_name"] = Workspace,
                ["owner"] = new JsonObject
                {
                    ["type"] = "user",
                    ["user"] = new JsonObject { ["object"] = "user", ["id"] = "2b1f0c4e-5a6d-4e7f-8a9b-0c1d2e3f4c02", ["name"] = Person, ["avatar_url"] = "https://avatars.notion.test/nora.png" },
                },
            },
        })));
        app.MapPost(V1 + "/search", ctx => Api(ctx, Search));
        app.MapGet(V1 + "/data_sources/{id}", (HttpContext ctx, string id) => Api(ctx, _ =>
            Source(id) is { } ds ? Ok(ds.DeepClone()) : Missing("data source", id)));
        app.MapPost(V1 + "/data_sources/{id}/query", (HttpContext ctx, string id) => Api(ctx, b => Query(id, b as JsonObject ?? new JsonObject())));
        app.MapGet(V1 + "/databases/{id}", (HttpContext ctx, string id) => Api(ctx, _ => Same(id, DatabaseId)
            ? Ok(new JsonObject
            {
                ["object"] = "database", ["id"] = DatabaseId, ["title"] = Rich("Tasks"),
                ["data_sources"] = new JsonArray(new JsonObject { ["id"] = DataSourceId, ["name"] = "Tasks" }),
            })
            : Missing("database", id)));
        app.MapGet(V1 + "/pages/{id}", (HttpContext ctx, string id) => Api(ctx, _ =>
            FindPage(id) is { } p ? Ok(p.DeepClone()) : Missing("page", id)));
        app.MapMethods(V1 + "/pages/{id}", ["PATCH"], (HttpContext ctx, string id) => Api(ctx, b => UpdatePage(id, b as JsonObject ?? new JsonObject())));
        app.MapPost(V1 + "/pages", ctx => Api(ctx, b => CreatePage(b as JsonObject ?? new JsonObject())));
        app.MapGet(V1 + "/blocks/{id}/children", (HttpContext ctx, string id) => Api(ctx, _ => Children(id, ctx.Request.Query)));
        app.MapMethods(V1 + "/blocks/{id}/children", ["PATCH"], (HttpContext ctx, string id) => Api(ctx, b => Append(id, b as JsonObject ?? new JsonObject())));
        app.MapMethods(V1 + "/blocks/{id}", ["PATCH"], (HttpContext ctx, string id) => Api(ctx, b => EditBlock(id, b as JsonObject ?? new JsonObject())));
        app.MapDelete(V1 + "/blocks/{id}", (HttpContext ctx, string id) => Api(ctx, _ => DeleteBlock(id)));
    }

    static bool Same(string a, string b) => a.Replace("-", "").Equals(b.Replace("-", ""), StringComparison.OrdinalIgnoreCase);
    JsonObject? Source(string id) => _sources.FirstOrDefault(kv => Same(kv.Key, id)).Value;
    JsonObject? FindPage(string id) => _pages.FirstOrDefault(kv => Same(kv.Key, id)).Value;
    string? Known(string id) => _children.Keys.FirstOrDefault(k => Same(k, id));

    static (int, JsonNode?) Ok(JsonNode body) => (200, body);
    static (int, JsonNode?) Fail(int status, string code, string message) =>
        (status, new JsonObject { ["object"] = "error", ["status"] = status, ["code"] = code, ["message"] = message });
    static (int, JsonNode?) Missing(string what, string id) =>
        Fail(404, "object_not_found", $"Could not find {what} with ID: {id}. Make sure the relevant pages and databases are shared with your integration.");

    static JsonObject List(IEnumerable<JsonObject> all, JsonObject b, IQueryCollection? q = null)
    {
        var rows = all.ToList();
        var size = b["page_size"] is JsonValue sv && sv.TryGetValue<int>(out var n) ? n
            : int.TryParse(q?["page_size"], out var qn) ? qn : 100;
        size = Math.Clamp(size, 1, 100);
        var cursor = b["start_cursor"]?.ToString() ?? q?["start_cursor"].ToString() ?? "";
        var from = cursor.Length > 0 ? Math.Max(0, rows.FindIndex(r => r["id"]?.ToString() == cursor)) : 0;
        var page = rows.Skip(from).Take(size).ToList();
        var more = from + size < rows.Count;
        return new JsonObject
        {
            ["object"] = "list", ["results"] = new JsonArray(page.Select(r => (JsonNode?)r.DeepClone()).ToArray()),
            ["has_more"] = more, ["next_cursor"] = more ? rows[from + size]["id"]!.ToString() : null,
        };
    }

    (int, JsonNode?) Search(JsonNode? body)
    {
        var b = body as JsonObject ?? new JsonObject();
        var q = b["query"]?.ToString() ?? "";
        // The filter that narrows Notion's search to pages or data sources is ignored here, and
        // the query only matches as a plain substring of the title.
        IEnumerable<JsonObject> all = _sources.Values.Concat(_pages.Values).Where(o => o["in_trash"]?.GetValue<bool>() != true);
        if (q.Length > 0)
            all = all.Where(o => Title(o).Contains(q, StringComparison.OrdinalIgnoreCase));
        var desc = b["sort"]?["direction"]?.ToString() != "ascending";
        all = desc ? all.OrderByDescending(o => o["last_edited_time"]!.ToString()) : all.OrderBy(o => o["last_edited_time"]!.ToString());
        return Ok(List(all, b));
    }

    static string Title(JsonObject o) => o["object"]?.ToString() == "page"
        ? Plain((o["properties"] as JsonObject)?.Select(kv => kv.Value).OfType<JsonObject>().FirstOrDefault(p => p["type"]?.ToString() == "title")?["title"])
        : Plain(o["title"]);

    (int, JsonNode?) Query(string id, JsonObject b)
    {
        if (Source(id) is not { } ds) return Missing("data source", id);
        var schema = (JsonObject)ds["properties"]!;
        var rows = _pages.Values.Where(p => p["parent"]?["data_source_id"]?.ToString() is { } d && Same(d, id) && p["in_trash"]?.GetValue<bool>() != true);
        if (b["filter"] is JsonObject f)
        {
            string? bad = null;
            var list = rows.Where(p => Match(schema, p, f, ref bad)).ToList();
            if (bad is not null) return Fail(400, "validation_error", bad);
            rows = list;
        }
        foreach (var s in (b["sorts"] as JsonArray ?? []).OfType<JsonObject>().Reverse())
        {
            var asc = s["direction"]?.ToString() != "descending";
            Func<JsonObject, string> key = s["timestamp"]?.ToString() is { } ts ? p => p[ts]?.ToString() ?? ""
                : s["property"]?.ToString() is { } prop && schema.ContainsKey(prop) ? p => Sortable(p["properties"]?[prop])
                : _ => "";
            rows = asc ? rows.OrderBy(key, StringComparer.Ordinal) : rows.OrderByDescending(key, StringComparer.Ordinal);
        }
        return Ok(List(rows, b));
    }

    static string Sortable(JsonNode? v) => v?["type"]?.ToString() switch
    {
        "date" => v["date"]?["start"]?.ToString() ?? "\uffff",
        "number" => v["number"] is JsonValue n && n.TryGetValue<double>(out var d) ? d.ToString("000000000000.0000") : "\uffff",
        "title" or "rich_text" => Plain(v[v["type"]!.ToString()]),
        "select" or "status" => v[v["type"]!.ToString()]?["name"]?.ToString() ?? "",
        _ => v?.ToJsonString() ?? "",
    };

    /// <summary>One filter (or an and/or of them) against a row; an unknown property sets the error.</summary>
    static bool Match(JsonObject schema, JsonObject page, JsonObject f, ref string? bad)
    {
        if (f["and"] is JsonArray and) { foreach (var c in and.OfType<JsonObject>()) if (!Match(schema, page, c, ref bad)) return false; return true; }
        if (f["or"] is JsonArray or) { foreach (var c in or.OfType<JsonObject>()) if (Match(schema, page, c, ref bad)) return true; return false; }
        var name = f["property"]?.ToString() ?? "";
        if (schema[name] is not JsonObject p) { bad = "Could not find property with name or id: " + name; return false; }
        var type = p["type"]!.ToString();
        if (f[type] is not JsonObject cond) { bad = $"{name} is expected to be {type}."; return false; }
        var v = page["properties"]?[name]?[type];
        var (op, arg) = cond.First();
        var text = type switch
        {
            "title" or "rich_text" => Plain(v),
            "select" or "status" => v?["name"]?.ToString() ?? "",
            "date" => v?["start"]?.ToString() is { Length: >= 10 } ds ? ds[..10] : "",
            "multi_select" => string.Join("\n", (v as JsonArray ?? []).Select(o => o?["name"]?.ToString())),
            _ => v?.ToString() ?? "",
        };
        var a = arg?.ToString() ?? "";
        var day = a.Length >= 10 ? a[..10] : a;
        // Operators not listed here, such as greater_than on a number, match every row, whereas
        // Notion refuses an unknown condition with a validation error.
        return op switch
        {
            "is_empty" => text.Length == 0,
            "is_not_empty" => text.Length > 0,
            "equals" when type == "checkbox" => (v?.GetValue<bool>() ?? false) == (arg?.GetValue<bool>() ?? false),
            "equals" when type == "number" => v is JsonValue nv && arg is JsonValue av && nv.GetValue<double>() == av.GetValue<double>(),
            "equals" when type == "date" => text == day,
            "equals" => text == a,
            "does_not_equal" when type == "checkbox" => (v?.GetValue<bool>() ?? false) != (arg?.GetValue<bool>() ?? false),
            "does_not_equal" => text != a,
            "contains" when type == "multi_select" => text.Split('\n').Contains(a),
            "does_not_contain" when type == "multi_select" => !text.Split('\n').Contains(a),
            "contains" => text.Contains(a, StringComparison.OrdinalIgnoreCase),
            "does_not_contain" => !text.Contains(a, StringComparison.OrdinalIgnoreCase),
            "before" => text.Length > 0 && string.CompareOrdinal(text, day) < 0,
            "after" => text.Length > 0 && string.CompareOrdinal(text, day) > 0,
            "on_or_before" => text.Length > 0 && string.CompareOrdinal(text, day) <= 0,
            "on_or_after" => text.Length > 0 && string.CompareOrdinal(text, day) >= 0,
            _ => true,
        };
    }

    (int, JsonNode?) UpdatePage(string id, JsonObject b)
    {
        if (FindPage(id) is not { } page) return Missing("page", id);
        var schema = Source(page["parent"]?["data_source_id"]?.ToString() ?? "")?["properties"] as JsonObject ?? TitleOnly();
        if (b["properties"] is JsonObject props)
        {
            var changed = new Dictionary<string, JsonObject>();
            foreach (var (name, w) in props)
            {
                if (!schema.ContainsKey(name)) return Fail(400, "validation_error", name + " is not a property that exists.");
                if (Value(schema, name, w as JsonObject) is not { } v) return Fail(400, "validation_error", $"{name} is expected to be {schema[name]!["type"]}.");
                changed[name] = v;
            }
            foreach (var (name, v) in changed) page["properties"]![name] = v;
        }
        if (b["in_trash"] is JsonValue t && t.TryGetValue<bool>(out var trash)) { page["in_trash"] = trash; page["archived"] = trash; }
        page["last_edited_time"] = Iso(DateTimeOffset.UtcNow);
        return Ok(page.DeepClone());
    }

    static JsonObject TitleOnly() => new() { ["title"] = new JsonObject { ["id"] = "title", ["type"] = "title", ["title"] = new JsonObject() } };

    (int, JsonNode?) CreatePage(JsonObject b)
    {
        var parent = b["parent"] as JsonObject;
        JsonObject schema, where;
        if (parent?["data_source_id"]?.ToString() is { } ds)
        {
            if (Source(ds) is not { } src) return Missing("data source", ds);
            schema = (JsonObject)src["properties"]!;
            where = new JsonObject { ["type"] = "data_source_id", ["data_source_id"] = src["id"]!.ToString(), ["database_id"] = DatabaseId };
        }
        else if (parent?["page_id"]?.ToString() is { } pid)
        {
            if (FindPage(pid) is not { } pp) return Missing("page", pid);
            schema = TitleOnly();
            where = new JsonObject { ["type"] = "page_id", ["page_id"] = pp["id"]!.ToString() };
        }
        else return Fail(400, "validation_error", "body.parent should be defined.");
        // Children, icon and cover in the request body are ignored here, though Notion would add
        // them to the new page.
        var props = new JsonObject();
        foreach (var (name, w) in b["properties"] as JsonObject ?? [])
        {
            if (!schema.ContainsKey(name)) return Fail(400, "validation_error", name + " is not a property that exists.");
            if (Value(schema, name, w as JsonObject) is not { } v) return Fail(400, "validation_error", $"{name} is expected to be {schema[name]!["type"]}.");
            props[name] = v;
        }
        foreach (var (name, _) in schema) if (!props.ContainsKey(name)) props[name] = Value(schema, name, null);
        var id = NewId();
        var page = Page(id, where, props, DateTimeOffset.UtcNow);
        _pages[id] = page;
        _children[id] = [];
        if (where["page_id"]?.ToString() is { } parentId)
        {
            // A sub-page shows in its parent as a child_page block.
            Block(parentId, "child_page", "", id: id)["child_page"] = new JsonObject { ["title"] = Title(page) };
        }
        return Ok(page.DeepClone());
    }

    (int, JsonNode?) Children(string id, IQueryCollection q)
    {
        if (Known(id) is not { } key) return Missing("block", id);
        return Ok(List(_children[key].Select(c => _blocks[c]).Where(b => b["in_trash"]?.GetValue<bool>() != true), new JsonObject(), q));
    }

    (int, JsonNode?) Append(string id, JsonObject b)
    {
        if (Known(id) is not { } key) return Missing("block", id);
        var added = new List<JsonObject>();
        // Notion also takes an after position and nested children. Here new blocks always go to
        // the end, and only their text and checked flag are kept.
        foreach (var c in (b["children"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var type = c["type"]?.ToString() ?? "";
            if (c[type] is not JsonObject content) return Fail(400, "validation_error", "body.children[0]." + type + " should be defined.");
            added.Add(Block(key, type, Plain(RichIn(content["rich_text"])), id: null, check: content["checked"]?.GetValue<bool>() == true));
        }
        if (_blocks.TryGetValue(key, out var parentBlock)) parentBlock["has_children"] = true;
        return Ok(new JsonObject { ["object"] = "list", ["results"] = new JsonArray(added.Select(a => (JsonNode?)a.DeepClone()).ToArray()), ["has_more"] = false, ["next_cursor"] = null });
    }

    (int, JsonNode?) EditBlock(string id, JsonObject b)
    {
        if (_blocks.FirstOrDefault(kv => Same(kv.Key, id)).Value is not { } blk) return Missing("block", id);
        var type = blk["type"]!.ToString();
        if (b[type] is not JsonObject content) return Fail(400, "validation_error", "body." + type + " should be defined.");
        if (content["rich_text"] is JsonArray rt) blk[type]!["rich_text"] = RichIn(rt);
        if (type == "to_do" && content["checked"] is JsonValue cv && cv.TryGetValue<bool>(out var ck)) blk[type]!["checked"] = ck;
        blk["last_edited_time"] = Iso(DateTimeOffset.UtcNow);
        return Ok(blk.DeepClone());
    }

    (int, JsonNode?) DeleteBlock(string id)
    {
        if (_blocks.FirstOrDefault(kv => Same(kv.Key, id)).Value is not { } blk || blk["in_trash"]?.GetValue<bool>() == true) return Missing("block", id);
        blk["in_trash"] = true; blk["archived"] = true;
        return Ok(blk.DeepClone());
    }

    /// <summary>The text of a block, as the next read shows it.</summary>
    public string? BlockText(string id) { lock (_gate) return _blocks.TryGetValue(id, out var b) ? Plain(b[b["type"]!.ToString()]?["rich_text"]) : null; }
    public bool? BlockChecked(string id) { lock (_gate) return _blocks.TryGetValue(id, out var b) ? b["to_do"]?["checked"]?.GetValue<bool>() : null; }
    public string? BlockIdByText(string text)
    {
        lock (_gate) return _blocks.Values.FirstOrDefault(b => b["in_trash"]?.GetValue<bool>() != true && Plain(b[b["type"]!.ToString()]?["rich_text"]) == text)?["id"]?.ToString();
    }
    /// <summary>A row or page as the next read shows it.</summary>
    public JsonObject? PageById(string id) { lock (_gate) return FindPage(id)?.DeepClone() as JsonObject; }
    public JsonObject? RowByTitle(string title) { lock (_gate) return _pages.Values.FirstOrDefault(p => Title(p) == title)?.DeepClone() as JsonObject; }
    public IReadOnlyList<string> ChildTexts(string id)
    {
        lock (_gate) return _children.TryGetValue(id, out var c)
            ? c.Select(x => _blocks[x]).Where(b => b["in_trash"]?.GetValue<bool>() != true).Select(b => Plain(b[b["type"]!.ToString()]?["rich_text"])).ToList() : [];
    }

    /// <summary>Checks the token and the version header, reads a JSON body, then runs the handler under the lock.</summary>
    async Task Api(HttpContext ctx, Func<JsonNode?, (int Status, JsonNode? Body)> handle)
    {
        if (RetryAfter > 0)
        {
            ctx.Response.Headers["Retry-After"] = RetryAfter.ToString();
            RetryAfter = 0;
            await ConnectStandIn.Json(ctx, new JsonObject { ["object"] = "error", ["status"] = 429, ["code"] = "rate_limited", ["message"] = "You have been rate limited. Please try again in a few minutes." }, 429);
            return;
        }
        if (_s.Bearer(ctx, "notion") is null) { await ConnectStandIn.Json(ctx, Fail(401, "unauthorized", "API token is invalid.").Item2, 401); return; }
        // Any non-empty value is accepted here, whereas Notion refuses a version it does not know.
        if (string.IsNullOrEmpty(ctx.Request.Headers["Notion-Version"])) { await ConnectStandIn.Json(ctx, Fail(400, "missing_version", "Notion-Version header failed validation.").Item2, 400); return; }
        JsonNode? body = null;
        if (ctx.Request.ContentLength > 0)
        {
            try { body = await JsonNode.ParseAsync(ctx.Request.Body); }
            catch { await ConnectStandIn.Json(ctx, Fail(400, "invalid_json", "Error parsing JSON body.").Item2, 400); return; }
        }
        (int status, JsonNode? answer) r;
        lock (_gate) r = handle(body);
        await ConnectStandIn.Json(ctx, r.answer, r.status);
    }
}
