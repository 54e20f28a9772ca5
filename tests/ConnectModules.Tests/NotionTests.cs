/*
 * Drives the notion module against a ConnectStandIn server and checks reads, writes and rate-limit
 * handling through the widget. NotionFixture starts the server, launches the module, signs in
 * once, and exposes the server's Notion data as N so tests can check what a request really
 * changed. Wants describes the three views a watching widget asks for, a database, a page and a
 * due list, and StateAsync passes them to Rig.StateAsync, so pushed states carry views keyed a, p
 * and d. Tests share one signed-in widget and make their own rows with AddRowAsync. Tests that
 * need an empty cache or their own back-off timing start a separate rig.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Stubs.Connect;

namespace SolvaRo.Tests;

/// <summary>The hub pointed at the connect stand-in, with Notion signed in through the relay.</summary>
public sealed class NotionFixture : IAsyncLifetime
{
    public ConnectStandIn Connect { get; } = new();
    public ModRig Rig { get; private set; } = null!;
    public Widget W { get; private set; } = null!;
    public string Done { get; private set; } = "";
    /// <summary>
    /// Shortcut to the Notion data held by the server, used to check the result of a write
    /// directly.
    /// </summary>
    public NotionStandIn N => Connect.Notion;

    public async Task InitializeAsync()
    {
        await Connect.StartAsync();
        Rig = await ModRig.StartAsync("notion", new() { ["SOLVARO_CONNECT_BASE"] = Connect.BaseUrl });
        W = await Rig.WidgetAsync();
        Done = await Rig.SignInThroughBrowserAsync(W, url => Connect.BaseUrl + "/" + url["https://".Length..]);
    }

    public Task<JsonObject> Ask(string what, JsonObject? args = null) => Rig.AskAsync(W, what, args);

    /// <summary>
    /// A property with an initializer builds a new object on every read, so each caller gets its
    /// own copy to attach or change. "key" names the view in pushed state, "k" gives its kind, and
    /// the due view takes a list of data source ids and a window of 7 days.
    /// </summary>
    public static JsonObject Wants => new()
    {
        ["wants"] = new JsonArray(
            new JsonObject { ["key"] = "a", ["k"] = "db", ["id"] = NotionStandIn.DataSourceId },
            new JsonObject { ["key"] = "p", ["k"] = "page", ["id"] = NotionStandIn.NotesPageId },
            new JsonObject { ["key"] = "d", ["k"] = "due", ["ids"] = new JsonArray(NotionStandIn.DataSourceId), ["days"] = 7 }),
    };

    /// <summary>Keeps the views polled and waits for a pushed state that matches.</summary>
    public Task<JsonObject> StateAsync(Func<JsonObject, bool> match, int timeoutSeconds = 40) => Rig.StateAsync(W, "notion", match, Wants, timeoutSeconds);

    /// <summary>Adds a row through the widget and returns its id in the stand-in.</summary>
    public async Task<string> AddRowAsync(string title)
    {
        // Adds a row to the shared data source with only its title.
        var r = await Ask("add", new JsonObject { ["db"] = NotionStandIn.DataSourceId, ["title"] = title });
        Assert.True((bool)r["ok"]!, r.ToJsonString());
        // The row is found by title in the server, so every caller must use a title no other test
        // uses.
        return N.RowByTitle(title)!["id"]!.ToString();
    }

    public async Task DisposeAsync()
    {
        await Rig.DisposeAsync();
        await Connect.DisposeAsync();
    }
}

public sealed class NotionTests(NotionFixture f) : IClassFixture<NotionFixture>
{
    static void Ok(JsonObject r) => Assert.True((bool)r["ok"]!, r.ToJsonString());
    /// <summary>
    /// Reads a named entry from a Notion page's "properties" map; the null-forgiving access throws
    /// if the property is missing.
    /// </summary>
    static JsonNode Prop(JsonObject page, string name) => page["properties"]![name]!;

    [Fact]
    public async Task Signs_in_through_the_relay_with_the_browser()
    {
        Assert.StartsWith("https://zalmedor.com/connect/notion/done?status=connected", f.Done);
        Assert.Contains(f.Connect.Relay.Verifiers, v => v.Provider == "notion");
        var a = (await f.Ask("account"))["account"]!;
        Assert.Equal(NotionStandIn.Person, a["user"]!["login"]!.ToString());
        Assert.Equal(NotionStandIn.Workspace, a["user"]!["name"]!.ToString());
    }

    [Fact]
    public async Task Watch_pushes_the_database_page_and_due_views()
    {
        // Waits until all three views have arrived in one pushed state, so the checks below see
        // them together.
        var n = await f.StateAsync(n => n["views"]?["a"]?["rows"] is JsonArray && n["views"]?["p"]?["blocks"] is JsonArray && n["views"]?["d"]?["rows"] is JsonArray);
        Assert.Equal("on", n["status"]!.ToString());
        var rows = n["views"]!["a"]!["rows"]!.AsArray().Select(r => r!["title"]!.ToString()).ToList();
        Assert.Contains("Ship release", rows);
        Assert.Contains(n["views"]!["p"]!["blocks"]!.AsArray(), b => b!["text"]!.ToString() == "Buy milk" && b["t"]!.ToString() == "to_do");
        // What's due: dated within the week and not done, earliest first.
        var due = n["views"]!["d"]!["rows"]!.AsArray().Select(r => r!["title"]!.ToString()).ToList();
        Assert.Contains("Email Sam", due);
        Assert.DoesNotContain("Ship release", due);
        // The schemas map, keyed by data source id, records which property marks a row as done.
        Assert.Equal("Status", n["schemas"]![NotionStandIn.DataSourceId]!["done"]!["p"]!.ToString());
        // The status line must show a whole number of shared pages.
        var mod = await f.Rig.ModuleAsync(m => Regex.IsMatch(m["message"]?.ToString() ?? "", "^Nora Standin · \\d+ pages shared$"));
        Assert.Equal("running", mod["state"]!.ToString());
    }

    [Fact]
    public async Task Sources_lists_what_is_shared()
    {
        var r = await f.Ask("sources");
        Ok(r);
        var s = r["sources"]!.AsArray();
        Assert.Contains(s, x => x!["id"]!.ToString() == NotionStandIn.DataSourceId && x["kind"]!.ToString() == "db");
        Assert.Contains(s, x => x!["id"]!.ToString() == NotionStandIn.NotesPageId && x["kind"]!.ToString() == "page");
    }

    [Fact]
    public async Task Refresh_reads_again_at_once()
    {
        await f.StateAsync(n => n["views"]?["a"] is JsonObject);
        // Counts search calls before the refresh, so any increase must come after it.
        var before = f.Connect.Requests.Count(q => q.Path == "/api.notion.com/v1/search");
        Ok(await f.Ask("refresh"));
        // The shared list is read every two minutes on its own.
        for (var i = 0; i < 50 && f.Connect.Requests.Count(q => q.Path == "/api.notion.com/v1/search") == before; i++) await Task.Delay(100);
        Assert.True(f.Connect.Requests.Count(q => q.Path == "/api.notion.com/v1/search") > before);
    }

    [Fact]
    public async Task Search_finds_pages_by_title()
    {
        var r = await f.Ask("search", new JsonObject { ["q"] = "notes" });
        Ok(r);
        var hit = Assert.Single(r["results"]!.AsArray());
        Assert.Equal(NotionStandIn.NotesPageId, hit!["id"]!.ToString());
    }

    [Fact]
    public async Task Resolve_turns_a_database_into_its_data_source()
    {
        // A fresh hub has no schema cached, so this goes to Notion's databases endpoint.
        await using var connect = new ConnectStandIn();
        await connect.StartAsync();
        await using var rig = await ModRig.StartAsync("notion", new() { ["SOLVARO_CONNECT_BASE"] = connect.BaseUrl });
        await using var w = await rig.WidgetAsync();
        await rig.SignInThroughBrowserAsync(w, url => connect.BaseUrl + "/" + url["https://".Length..]);
        // The request sends the database id and expects the data source id back as the result.
        var r = await rig.AskAsync(w, new JsonObject { ["type"] = "notion.resolve", ["database"] = NotionStandIn.DatabaseId });
        Ok(r);
        Assert.Equal(NotionStandIn.DataSourceId, r["result"]!.ToString());
        Assert.Equal("Tasks", r["title"]!.ToString());
        // Proves the answer came from the databases endpoint and not from a cache.
        Assert.Contains(connect.Requests, q => q.Path == "/api.notion.com/v1/databases/" + NotionStandIn.DatabaseId);
    }

    [Fact]
    public async Task Schema_reads_the_database_properties()
    {
        var r = await f.Ask("schema", new JsonObject { ["db"] = NotionStandIn.DataSourceId });
        Ok(r);
        var s = r["schema"]!;
        Assert.Equal("Name", s["titleProp"]!.ToString());
        Assert.Equal("Due", s["date"]!.ToString());
        var status = s["props"]!.AsArray().First(p => p!["name"]!.ToString() == "Status")!;
        // "complete" lists the status options that count as done; here that is only "Done".
        Assert.Equal(["Done"], status["complete"]!.AsArray().Select(x => x!.ToString()));
    }

    [Fact]
    public async Task Set_writes_each_property_type_the_widget_can_fill_in()
    {
        var id = await f.AddRowAsync("Property row");
        // Each call sends the data source id so the module can find the property's type; ptype is
        // added only when a test names the type itself.
        async Task Set(string prop, JsonNode? value, string? ptype = null)
        {
            var m = new JsonObject { ["page"] = id, ["prop"] = prop, ["db"] = NotionStandIn.DataSourceId, ["value"] = value };
            if (ptype is not null) m["ptype"] = ptype;
            Ok(await f.Ask("set", m));
        }
        await Set("Status", "In progress");
        await Set("Priority", "High");
        // "today" is turned into the local date and compared as yyyy-MM-dd against DateTime.Today.
        await Set("Due", "today");
        await Set("Notes", "a note");
        // A number is sent as text and stored as 3.5.
        await Set("Estimate", "3.5");
        await Set("Contact", "sam@mail.test");
        await Set("Link", "https://example.test/x");
        await Set("Phone", "+1 555 0100");
        // Tags are split on commas and trimmed, with empties and repeats dropped: "home,
        // work,,home" ends up as home and work.
        await Set("Tags", "home, work,,home");
        await Set("Reviewed", true);
        // Name is the title property, so this renames the row; the row id found earlier still
        // points to it.
        await Set("Name", "Property row renamed");
        var p = f.N.PageById(id)!;
        Assert.Equal("In progress", Prop(p, "Status")["status"]!["name"]!.ToString());
        Assert.Equal("High", Prop(p, "Priority")["select"]!["name"]!.ToString());
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), Prop(p, "Due")["date"]!["start"]!.ToString());
        Assert.Equal("a note", Prop(p, "Notes")["rich_text"]![0]!["plain_text"]!.ToString());
        Assert.Equal(3.5, Prop(p, "Estimate")["number"]!.GetValue<double>());
        Assert.Equal("sam@mail.test", Prop(p, "Contact")["email"]!.ToString());
        Assert.Equal("https://example.test/x", Prop(p, "Link")["url"]!.ToString());
        Assert.Equal("+1 555 0100", Prop(p, "Phone")["phone_number"]!.ToString());
        Assert.Equal(["home", "work"], Prop(p, "Tags")["multi_select"]!.AsArray().Select(t => t!["name"]!.ToString()));
        Assert.True(Prop(p, "Reviewed")["checkbox"]!.GetValue<bool>());
        Assert.Equal("Property row renamed", Prop(p, "Name")["title"]![0]!["plain_text"]!.ToString());

        // Empty values clear a select and a date; an empty status is refused before it reaches Notion.
        await Set("Priority", "");
        await Set("Due", "");
        p = f.N.PageById(id)!;
        Assert.Null(Prop(p, "Priority")["select"]);
        Assert.Null(Prop(p, "Due")["date"]);
        // An empty value for a status gives the same refusal as a type the widget can't fill in.
        var empty = await f.Ask("set", new JsonObject { ["page"] = id, ["prop"] = "Status", ["db"] = NotionStandIn.DataSourceId, ["value"] = "" });
        Assert.Equal("That property can't be changed from the widget.", empty["message"]!.ToString());
        // A type the widget leaves to Notion itself.
        var people = await f.Ask("set", new JsonObject { ["page"] = id, ["prop"] = "Owner", ["ptype"] = "people", ["value"] = "x" });
        Assert.Equal("That property can't be changed from the widget.", people["message"]!.ToString());
    }

    [Fact]
    public async Task Done_ticks_a_row_through_its_status()
    {
        var id = await f.AddRowAsync("Row to tick");
        Ok(await f.Ask("done", new JsonObject { ["page"] = id, ["db"] = NotionStandIn.DataSourceId }));
        Assert.Equal("Done", Prop(f.N.PageById(id)!, "Status")["status"]!["name"]!.ToString());
        // Done false moves the row back to the status "Not started" instead of leaving it cleared.
        Ok(await f.Ask("done", new JsonObject { ["page"] = id, ["db"] = NotionStandIn.DataSourceId, ["done"] = false }));
        Assert.Equal("Not started", Prop(f.N.PageById(id)!, "Status")["status"]!["name"]!.ToString());
    }

    [Fact]
    public async Task Check_ticks_a_to_do_block()
    {
        // The block's checked flag changes through a PATCH on the blocks endpoint, which the line
        // after next checks.
        Ok(await f.Ask("check", new JsonObject { ["block"] = NotionStandIn.TodoBlockId, ["checked"] = true }));
        Assert.True(f.N.BlockChecked(NotionStandIn.TodoBlockId));
        Assert.Contains(f.Connect.Requests, q => q.Method == "PATCH" && q.Path == "/api.notion.com/v1/blocks/" + NotionStandIn.TodoBlockId);
    }

    [Fact]
    public async Task Add_creates_a_row_with_its_properties()
    {
        // A property the schema doesn't have is skipped, and the add still succeeds.
        var r = await f.Ask("add", new JsonObject
        {
            ["db"] = NotionStandIn.DataSourceId, ["title"] = "Captured idea",
            ["props"] = new JsonObject { ["Priority"] = "Low", ["Unknown"] = "skipped" },
        });
        Ok(r);
        var row = f.N.RowByTitle("Captured idea")!;
        Assert.Equal("Low", Prop(row, "Priority")["select"]!["name"]!.ToString());
        // The reply carries the URL of the row just created.
        Assert.Equal(row["url"]!.ToString(), r["url"]!.ToString());
    }

    [Fact]
    public async Task Append_adds_a_block_to_a_page()
    {
        // Waiting for the page view first means the wait below has to see that view updated.
        await f.StateAsync(n => n["views"]?["p"]?["blocks"] is JsonArray);
        Ok(await f.Ask("append", new JsonObject { ["page"] = NotionStandIn.NotesPageId, ["text"] = "Call the plumber" }));
        Assert.Contains("Call the plumber", f.N.ChildTexts(NotionStandIn.NotesPageId));
        // A watching widget sees it within seconds, not at the page's next poll.
        await f.StateAsync(n => n["views"]?["p"]?["blocks"] is JsonArray b && b.Any(x => x!["text"]?.ToString() == "Call the plumber"), 10);
    }

    [Fact]
    public async Task Newpage_creates_a_page_under_another()
    {
        var r = await f.Ask("newpage", new JsonObject { ["parent"] = NotionStandIn.NotesPageId, ["title"] = "Ideas" });
        Ok(r);
        // The result is the id of the new page.
        var page = f.N.PageById(r["result"]!.ToString())!;
        Assert.Equal(NotionStandIn.NotesPageId, page["parent"]!["page_id"]!.ToString());
        // A page made under another page keeps its title in a property named "title".
        Assert.Equal("Ideas", Prop(page, "title")["title"]![0]!["plain_text"]!.ToString());
    }

    [Fact]
    public async Task Trash_moves_a_row_to_the_trash()
    {
        var id = await f.AddRowAsync("Row to trash");
        Ok(await f.Ask("trash", new JsonObject { ["page"] = id }));
        Assert.True(f.N.PageById(id)!["in_trash"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Editblock_and_delblock_change_a_page_block()
    {
        Ok(await f.Ask("append", new JsonObject { ["page"] = NotionStandIn.NotesPageId, ["text"] = "Edit me", ["kind"] = "paragraph" }));
        // The block's id is found by its text because append's reply isn't read for it.
        var block = f.N.BlockIdByText("Edit me")!;
        Ok(await f.Ask("editblock", new JsonObject { ["block"] = block, ["kind"] = "paragraph", ["text"] = "Edited" }));
        Assert.Equal("Edited", f.N.BlockText(block));
        Ok(await f.Ask("delblock", new JsonObject { ["block"] = block }));
        Assert.DoesNotContain("Edited", f.N.ChildTexts(NotionStandIn.NotesPageId));
    }

    [Fact]
    public async Task Open_takes_Notion_links_only()
    {
        // A link whose host isn't Notion is refused with a message.
        var bad = await f.Ask("open", new JsonObject { ["url"] = "https://evil.example/page" });
        Assert.Equal("That isn't a Notion link.", bad["message"]!.ToString());
        Ok(await f.Ask("open", new JsonObject { ["url"] = "https://www.notion.so/Notes-" + NotionStandIn.NotesPageId.Replace("-", "") }));
        // The link is opened after the reply, so the test polls Hub.Opened for up to 5 s.
        for (var i = 0; i < 50 && !f.Rig.Hub.Opened.Any(); i++) await Task.Delay(100);
        // Exactly one URL is opened, unchanged from the one sent.
        Assert.Equal(["https://www.notion.so/Notes-" + NotionStandIn.NotesPageId.Replace("-", "")], f.Rig.Hub.Opened);
    }
}

public sealed class NotionBackOffTests
{
    [Fact]
    public async Task A_429_holds_every_call_for_its_retry_after_clamped_to_2_to_600_seconds()
    {
        // A fresh rig keeps this back-off from holding up the shared fixture's widget.
        await using var connect = new ConnectStandIn();
        await connect.StartAsync();
        await using var rig = await ModRig.StartAsync("notion", new() { ["SOLVARO_CONNECT_BASE"] = connect.BaseUrl });
        await using var w = await rig.WidgetAsync();
        await rig.SignInThroughBrowserAsync(w, url => connect.BaseUrl + "/" + url["https://".Length..]);
        // DeepClone is needed because a JsonNode can have only one parent, and the wants array
        // already belongs to the object Wants returned.
        await rig.AskAsync(w, new JsonObject { ["type"] = "notion.watch", ["wants"] = NotionFixture.Wants["wants"]!.DeepClone() });
        // The first reads done, the loop is idle until the next is due.
        await w.WaitAsync(m => ModRig.Type(m) == "notion.state" && m["notion"]?["views"] is JsonObject v && v["a"] is not null && v["p"] is not null && v["d"] is not null);

        // retry-after: 1 is held for 2 s.
        connect.Notion.RetryAfter = 1;
        // With a 429 waiting, the search is answered with the slow-down message instead of
        // results.
        var r = await rig.AskAsync(w, new JsonObject { ["type"] = "notion.search", ["q"] = "x" });
        var at = DateTimeOffset.UtcNow;
        Assert.Equal("Notion asked to slow down. Try again in a moment.", r["message"]!.ToString());
        var n = (await w.WaitAsync(m => ModRig.Type(m) == "notion.state" && m["notion"]?["status"]?.ToString() == "limited"))["notion"]!;
        // retryAt is pushed as a timestamp; a retry-after of 1 is raised to 2 s, and the 1.5 to
        // 2.5 range allows for time spent in the call.
        var until = DateTimeOffset.Parse(n["retryAt"]!.ToString());
        Assert.InRange((until - at).TotalSeconds, 1.5, 2.5);
        // Until 200 ms before the hold ends, no request at all may reach the server, the watch
        // loop included.
        var seen = connect.Requests.Count;
        await Task.Delay(until - DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(200));
        Assert.Equal(seen, connect.Requests.Count);

        // retry-after: 900 is held for 600 s.
        connect.Notion.RetryAfter = 900;
        await rig.AskAsync(w, new JsonObject { ["type"] = "notion.search", ["q"] = "x" });
        // Only a limited state whose retryAt is more than 60 s away matches, so the earlier 2 s
        // state can't pass.
        n = (await w.WaitAsync(m => ModRig.Type(m) == "notion.state" && m["notion"]?["status"]?.ToString() == "limited"
            && DateTimeOffset.TryParse(m["notion"]?["retryAt"]?.ToString(), out var t) && t > DateTimeOffset.UtcNow.AddSeconds(60)))["notion"]!;
        // A retry-after of 900 is cut to 600 s; the lower bound allows for the seconds spent
        // waiting for the push.
        Assert.InRange((DateTimeOffset.Parse(n["retryAt"]!.ToString()) - DateTimeOffset.UtcNow).TotalSeconds, 590, 600);
    }
}
