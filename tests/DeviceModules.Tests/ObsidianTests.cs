/*
 * Tests the obsidian module through the hub and its engine on its own. StartAsync builds a Vault
 * on disk in the hub's data folder and lists it in an obsidian.json vault list next to a per-user
 * install. It then adds the module and waits for the first state push, and Ready asks for a watch
 * and waits until that vault's scan reports ok. Each hub test sends requests in which Ask sets the
 * vault id, then checks the replies and the exact bytes left on disk. ObsidianRuleTests call
 * Moment, ObWrite and ObLive directly on temporary folders.
 */
using System.Text;
using System.Text.Json.Nodes;
using ZalmeDor.Obsidian;

namespace SolvaRo.Tests;

/// <summary>A vault on disk as Obsidian leaves it: its settings, daily notes, a template folder and bookmarks.</summary>
sealed class Vault
{
    /// <summary>
    /// Absolute folder of the vault; Write, Read and Bytes combine every relative path with it.
    /// </summary>
    public readonly string Root;
    /// <summary>
    /// Local date shifted by whole days in the same shape as the YYYY-MM-DD daily format written
    /// below, so Day(0) names today's note and Day(-1) yesterday's.
    /// </summary>
    public static string Day(int offset) => DateTime.Now.Date.AddDays(offset).ToString("yyyy-MM-dd");

    /// <summary>
    /// Writes seven notes: three daily notes, Plan, Ideas and two templates, which is the 7 the
    /// watch test expects. Daily notes exist for days -1, -2 and -4 but not today or -3, so the
    /// current run is 2 and no older run is longer.
    /// </summary>
    public Vault(string root, string dailyFolder = "Daily")
    {
        Root = root;
        // The template setting has no ".md"; capture and daily still expect Templates/Daily.md to
        // be used.
        Write(".obsidian/daily-notes.json", $"{{\"folder\":\"{dailyFolder}\",\"format\":\"YYYY-MM-DD\",\"template\":\"Templates/Daily\"}}");
        Write(".obsidian/templates.json", "{\"folder\":\"Templates\"}");
        Write(".obsidian/bookmarks.json", "{\"items\":[{\"type\":\"file\",\"path\":\"Projects/Plan.md\"}]}");
        Write($"{dailyFolder}/{Day(-1)}.md", "Yesterday's words\n");
        Write($"{dailyFolder}/{Day(-2)}.md", "Before that\n");
        Write($"{dailyFolder}/{Day(-4)}.md", "A gap before\n");
        Write("Projects/Plan.md", "\uFEFF---\r\ntags: [work]\r\n---\r\n# Plan\r\n- [ ] Write spec #urgent ^b1\r\n- [x] Done thing\r\nSee [[Ideas]]\r\n");
        Write("Ideas.md", "Gardens on every roof\n");
        // {{title}} is expected to become the note's date when capture or daily creates today's
        // note.
        Write("Templates/Daily.md", "# {{title}}\n\n## Inbox\n\n## Notes\n");
        // {{date:YYYY}} and {{time}} are expected to be filled and {{weather}} left as written.
        Write("Templates/Meeting.md", "# {{title}} {{date:YYYY}} at {{time}} {{weather}}\n");
    }

    public void Write(string rel, string text)
    {
        var full = Path.Combine(Root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // UTF8Encoding(false) writes no byte order mark, so the only one on disk is the one
        // spelled out in Plan.md's text.
        File.WriteAllText(full, text, new UTF8Encoding(false));
    }

    public string Read(string rel) => File.ReadAllText(Path.Combine(Root, rel));
    /// <summary>
    /// Raw bytes, so comparisons also catch a lost byte order mark or changed line endings.
    /// </summary>
    public byte[] Bytes(string rel) => File.ReadAllBytes(Path.Combine(Root, rel));
}

/// <summary>The obsidian module through the hub, on vaults in the hub's own data folder.</summary>
public class ObsidianTests
{
    const string Id = "v0a1b2c3";

    /// <summary>
    /// The vault, the vault list and the install must all exist before AddModuleAsync, so the
    /// module's first look already finds them.
    /// </summary>
    static async Task<(HubHarness hub, Widget w, Vault v)> StartAsync()
    {
        var hub = await HubHarness.StartAsync();
        var v = new Vault(Path.Combine(hub.DataDir, "vaults", "Notes"));
        // Obsidian's own list of vaults, and its per-user install, where the module looks for them here.
        var config = Path.Combine(hub.DataDir, "xdg-config", "obsidian");
        Directory.CreateDirectory(config);
        // Only the "path" under the Id key ties this entry to the Vault built above.
        File.WriteAllText(Path.Combine(config, "obsidian.json"), new JsonObject
        {
            ["vaults"] = new JsonObject { [Id] = new JsonObject { ["path"] = v.Root, ["ts"] = 1700000000000, ["open"] = true } },
        }.ToJsonString());
        var exe = Path.Combine(hub.DataDir, "xdg-data", "Programs", "obsidian");
        Directory.CreateDirectory(exe);
        File.WriteAllText(Path.Combine(exe, "Obsidian.exe"), "");
        await hub.AddModuleAsync("obsidian");
        // Waiting for the first obsidian.state push ensures the module is serving the widget
        // before any test sends a request.
        var w = await Widgets.ApprovedAsync(hub, "obsidian");
        await w.WaitTypeAsync("obsidian.state");
        return (hub, w, v);
    }

    /// <summary>
    /// Starts watching, then waits up to 30 seconds for a push in which this vault's status is
    /// "ok". Earlier pushes for the same vault are skipped, so the returned object is always a
    /// finished scan.
    /// </summary>
    static async Task<JsonObject> Ready(Widget w)
    {
        Widgets.Ok(await w.AskAsync("obsidian.watch"));
        var push = await w.WaitAsync(m => m["type"]?.ToString() == "obsidian.state" && m["obsidian"]?["data"]?[Id]?["status"]?.ToString() == "ok", 30);
        return push["obsidian"]!["data"]![Id]!.AsObject();
    }

    /// <summary>
    /// Sets the vault on the body it is given and returns that same object, so a request can be
    /// written inline.
    /// </summary>
    static JsonObject Ask(string vaultId, JsonObject body) { body["vault"] = vaultId; return body; }

    [Fact]
    public async Task Watch_reads_the_vault_into_its_state()
    {
        var (hub, w, _) = await StartAsync();
        await using var __ = hub; await using var ___ = w;
        var ui = await hub.UiAsync();

        var d = await Ready(w);
        Assert.Equal(7, (int)d["notes"]!);
        var task = d["tasks"]!.AsArray().Single()!;
        // Only one task is listed because "- [x] Done thing" is done; raw keeps its checkbox,
        // which is stripped before comparing.
        Assert.Equal(("Projects/Plan.md", "Write spec #urgent ^b1"), (task["p"]!.ToString(), task["raw"]!.ToString().Replace("- [ ] ", "")));
        var tags = d["tags"]!.ToJsonString();
        Assert.Contains("work", tags);
        Assert.Contains("urgent", tags);
        Assert.Equal("Projects/Plan.md", d["pins"]![0]!["p"]!.ToString());
        // Today's note is reported by its path even though it does not exist yet.
        Assert.Equal(($"Daily/{Vault.Day(0)}.md", false), (d["daily"]!["path"]!.ToString(), (bool)d["daily"]!["exists"]!));
        // Yesterday and the day before make a streak of 2, broken at day -3; day -4 alone is a run
        // of 1, so longest is also 2.
        Assert.Equal((2, 2), ((int)d["streak"]!, (int)d["longest"]!));
        Assert.NotNull(d["days"]);

        // The hub UI reports the module separately from the widget, so this waits for a module
        // message that already mentions notes.
        var state = await ui.WaitAsync(m => HubHarness.ModuleIn(m, "obsidian")?["message"]?.ToString()?.Contains("notes") == true, 30);
        // "Notes" is the vault folder's name, followed by the count from the scan.
        Assert.Equal(("running", "Notes · 7 notes"), (HubHarness.ModuleIn(state, "obsidian")!["state"]!.ToString(), HubHarness.ModuleIn(state, "obsidian")!["message"]!.ToString()));
    }

    [Fact]
    public async Task Vaults_are_listed_chosen_added_removed_and_rescanned()
    {
        var (hub, w, _) = await StartAsync();
        await using var __ = hub; await using var ___ = w;
        var second = new Vault(Path.Combine(hub.DataDir, "vaults", "Work"));
        // Plain has no .obsidian folder, unlike the folders a Vault writes.
        Directory.CreateDirectory(Path.Combine(hub.DataDir, "vaults", "Plain"));

        var listed = Widgets.Ok(await w.AskAsync("obsidian.vaults"))["obsidian"]!["vaults"]!.AsArray();
        Assert.True((bool)listed.Single()!["chosen"]!);

        var plain = await w.AskAsync("obsidian.add", new() { ["path"] = Path.Combine(hub.DataDir, "vaults", "Plain") });
        Assert.Equal((false, "That folder isn't an Obsidian vault. Open it in Obsidian once, then add it."), ((bool)plain["ok"]!, plain["message"]!.ToString()));
        // The trailing slash is sent on purpose; the stored path below is compared without it.
        var added = Widgets.Ok(await w.AskAsync("obsidian.add", new() { ["path"] = second.Root + "/" }))["obsidian"]!["vaults"]!.AsArray();
        var work = added.Single(v => v!["name"]!.ToString() == "Work")!;
        var workId = work["id"]!.ToString();
        // Vaults added by the widget get an "f" plus 15 hex digits as their id, unlike the id
        // taken from obsidian.json.
        Assert.Matches("^f[0-9a-f]{15}$", workId);
        Assert.Equal(second.Root, work["path"]!.ToString());
        Assert.True((bool)work["chosen"]!);
        // Adding the same folder again, without the slash, must not make a third entry.
        var again = Widgets.Ok(await w.AskAsync("obsidian.add", new() { ["path"] = second.Root }))["obsidian"]!["vaults"]!.AsArray();
        Assert.Equal(2, again.Count);

        Widgets.Ok(await w.AskAsync("obsidian.rescan", Ask(workId, new())));
        // Turning a vault off also drops its scanned data from the state.
        var off = Widgets.Ok(await w.AskAsync("obsidian.choose", new() { ["id"] = Id, ["on"] = false }))["obsidian"]!;
        Assert.False((bool)off["vaults"]!.AsArray().Single(v => v!["id"]!.ToString() == Id)!["chosen"]!);
        Assert.Null(off["data"]![Id]);

        // The vault from Obsidian's own list cannot be removed; only an added one can, which
        // leaves just Id.
        var own = await w.AskAsync("obsidian.remove", new() { ["id"] = Id });
        Assert.False((bool)own["ok"]!);
        var removed = Widgets.Ok(await w.AskAsync("obsidian.remove", new() { ["id"] = workId }))["obsidian"]!["vaults"]!.AsArray();
        Assert.Equal(Id, removed.Single()!["id"]!.ToString());
    }

    [Fact]
    public async Task Note_list_find_resolve_and_templates_read_the_vault()
    {
        var (hub, w, _) = await StartAsync();
        await using var __ = hub; await using var ___ = w;
        await Ready(w);

        var note = Widgets.Ok(await w.AskAsync("obsidian.note", Ask(Id, new() { ["path"] = "Projects/Plan.md" })));
        // The text starts at "---", so the byte order mark is not part of it, while CRLF endings
        // are.
        Assert.StartsWith("---\r\ntags", note["text"]!.ToString());
        Assert.False((bool)note["truncated"]!);
        // A path that climbs out of the vault is refused.
        Assert.False((bool)(await w.AskAsync("obsidian.note", Ask(Id, new() { ["path"] = "../outside.md" })))["ok"]!);

        var list = Widgets.Ok(await w.AskAsync("obsidian.list", Ask(Id, new() { ["folder"] = "" })));
        // The .obsidian folder is not listed; a folder entry may be an object with a name or a
        // plain string, and both are accepted.
        Assert.Equal(new[] { "Daily", "Projects", "Templates" }, list["folders"]!.AsArray().Select(f => f!["name"]?.ToString() ?? f.ToString()));
        Assert.Equal("Ideas.md", list["notes"]!.AsArray().Single()!["p"]!.ToString());

        var find = Widgets.Ok(await w.AskAsync("obsidian.find", Ask(Id, new() { ["q"] = "roof" })));
        Assert.Equal("Ideas.md", find["hits"]![0]!["p"]!.ToString());
        // The link is resolved from the linking note, and the answer is a vault-relative path with
        // ".md".
        var resolved = Widgets.Ok(await w.AskAsync("obsidian.resolve", Ask(Id, new() { ["link"] = "Ideas", ["from"] = "Projects/Plan.md" })));
        Assert.Equal("Ideas.md", resolved["path"]!.ToString());
        // A link with no matching note answers with the link text under "missing"; ok is not
        // checked here.
        var missing = await w.AskAsync("obsidian.resolve", Ask(Id, new() { ["link"] = "Nowhere" }));
        Assert.Equal("Nowhere", missing["missing"]!.ToString());

        var templates = Widgets.Ok(await w.AskAsync("obsidian.templates", Ask(Id, new())));
        // Templates come from the folder named in templates.json, in name order.
        Assert.Equal(new[] { "Templates/Daily.md", "Templates/Meeting.md" }, templates["templates"]!.AsArray().Select(t => t!["p"]!.ToString()));
    }

    [Fact]
    public async Task Task_edit_due_and_delete_change_only_their_line()
    {
        var (hub, w, v) = await StartAsync();
        await using var __ = hub; await using var ___ = w;
        await Ready(w);
        // Kept only to prove that the final bytes differ from the start.
        var before = v.Bytes("Projects/Plan.md");

        // Ticking with stamp puts a done mark and today's date before the block id, so ^b1 stays
        // last on the line.
        var ticked = Widgets.Ok(await w.AskAsync("obsidian.task", Ask(Id, new() { ["path"] = "Projects/Plan.md", ["line"] = 4, ["raw"] = "- [ ] Write spec #urgent ^b1", ["done"] = true, ["stamp"] = true })));
        Assert.Equal($"- [x] Write spec #urgent ✅ {Vault.Day(0)} ^b1", ticked["raw"]!.ToString());
        var stale = await w.AskAsync("obsidian.task", Ask(Id, new() { ["path"] = "Projects/Plan.md", ["line"] = 4, ["raw"] = "- [ ] Write spec #urgent ^b1", ["done"] = true }));
        Assert.Equal("The note changed since it was read. Try again.", stale["message"]!.ToString());

        var due = Widgets.Ok(await w.AskAsync("obsidian.due", Ask(Id, new() { ["path"] = "Projects/Plan.md", ["line"] = 5, ["raw"] = "- [x] Done thing", ["date"] = "2030-01-02" })));
        Assert.Contains("📅 2030-01-02", due["raw"]!.ToString());
        Widgets.Ok(await w.AskAsync("obsidian.edit", Ask(Id, new() { ["path"] = "Projects/Plan.md", ["line"] = 3, ["raw"] = "# Plan", ["text"] = "# The plan" })));
        Widgets.Ok(await w.AskAsync("obsidian.delete", Ask(Id, new() { ["path"] = "Projects/Plan.md", ["line"] = 6, ["raw"] = "See [[Ideas]]" })));

        var want = Encoding.UTF8.GetBytes("\uFEFF---\r\ntags: [work]\r\n---\r\n# The plan\r\n" + ticked["raw"] + "\r\n" + due["raw"] + "\r\n");
        Assert.Equal(want, v.Bytes("Projects/Plan.md"));
        Assert.NotEqual(before, want);
        // Only Plan.md is left in the folder, so the writes leave no temporary or backup file
        // behind.
        Assert.Empty(Directory.GetFiles(Path.Combine(v.Root, "Projects")).Where(f => !f.EndsWith("Plan.md")));
        v.Write("Projects/Sub.md", "- [ ] Parent\n    - [ ] Child 📅 2030-01-02\n");
        // An empty date removes the due marker and the space before it, while the indent of the
        // child task stays.
        var undue = Widgets.Ok(await w.AskAsync("obsidian.due", Ask(Id, new() { ["path"] = "Projects/Sub.md", ["line"] = 1, ["raw"] = "    - [ ] Child 📅 2030-01-02", ["date"] = "" })));
        Assert.Equal("    - [ ] Child", undue["raw"]!.ToString());
    }

    [Fact]
    public async Task Capture_create_and_daily_write_notes_from_the_templates()
    {
        var (hub, w, v) = await StartAsync();
        await using var __ = hub; await using var ___ = w;
        await Ready(w);

        var cap = Widgets.Ok(await w.AskAsync("obsidian.capture", Ask(Id, new() { ["text"] = "buy\nmilk", ["kind"] = "task", ["heading"] = "Inbox" })));
        var today = $"Daily/{Vault.Day(0)}.md";
        Assert.Equal((today, 3), (cap["path"]!.ToString(), (int)cap["line"]!));
        Assert.Equal($"# {Vault.Day(0)}\n\n## Inbox\n- [ ] buy milk\n\n## Notes\n", v.Read(today));
        Assert.Equal(today, Widgets.Ok(await w.AskAsync("obsidian.daily", Ask(Id, new())))["path"]!.ToString());

        // "#" is dropped from the name, so "Sync #1" becomes "Sync 1.md"; the template is given
        // without ".md".
        var made = Widgets.Ok(await w.AskAsync("obsidian.create", Ask(Id, new() { ["name"] = "Sync #1", ["folder"] = "Meetings", ["template"] = "Templates/Meeting" })));
        Assert.Equal("Meetings/Sync 1.md", made["path"]!.ToString());
        // The quadrupled braces in this interpolated pattern stand for a literal {{weather}},
        // which must survive unfilled; the time must be two-digit hours and minutes.
        Assert.Matches($@"^# Sync 1 {DateTime.Now.Year} at \d\d:\d\d {{{{weather}}}}\n$", v.Read("Meetings/Sync 1.md"));
        v.Write("Meetings/Sync 1.md", "mine");
        // Creating a note that already exists fails with exists set and leaves its content
        // untouched.
        var twice = await w.AskAsync("obsidian.create", Ask(Id, new() { ["name"] = "Sync 1", ["folder"] = "Meetings" }));
        Assert.Equal((false, true), ((bool)twice["ok"]!, (bool)twice["exists"]!));
        Assert.Equal("mine", v.Read("Meetings/Sync 1.md"));
    }

    [Fact]
    public async Task Open_search_and_new_hand_obsidian_links_to_the_desktop()
    {
        var (hub, w, _) = await StartAsync();
        await using var __ = hub; await using var ___ = w;
        await Ready(w);

        Widgets.Ok(await w.AskAsync("obsidian.open", Ask(Id, new() { ["path"] = "Projects/Plan.md" })));
        Widgets.Ok(await w.AskAsync("obsidian.search", Ask(Id, new() { ["query"] = "tag:#work" })));
        Widgets.Ok(await w.AskAsync("obsidian.new", Ask(Id, new() { ["name"] = "Fresh idea", ["folder"] = "Projects" })));
        // A path outside the vault is refused and opens nothing, so the list below stays at three.
        Assert.False((bool)(await w.AskAsync("obsidian.open", Ask(Id, new() { ["path"] = "../x.md" })))["ok"]!);

        // Opens may land after the replies, so this polls for up to five seconds.
        for (var i = 0; i < 50 && hub.Opened.Length < 3; i++) await Task.Delay(100);
        // The file has no ".md" and is percent-encoded ("/" as %2F, ":" as %3A, "#" as %23, space
        // as %20); exact equality also proves the order and that nothing else was opened.
        Assert.Equal(new[]
        {
            $"obsidian://open?vault={Id}&file=Projects%2FPlan",
            $"obsidian://search?vault={Id}&query=tag%3A%23work",
            $"obsidian://new?vault={Id}&file=Projects%2FFresh%20idea",
        }, hub.Opened);
    }
}

/// <summary>The date formats, the one-line writes and the daily-note settings, on the engine itself.</summary>
public class ObsidianRuleTests
{
    /// <summary>
    /// Each format must read back the date it wrote, including an ordinal day, month names,
    /// bracketed literals, an unclosed bracket and tokens that repeat.
    /// </summary>
    [Theory]
    [InlineData("YYYY-MM-DD")]
    [InlineData("Do MMMM YYYY")]
    [InlineData("YYYY/MM/YYYY-MM-DD")]
    [InlineData("[Journal] ddd D MMM YY")]
    [InlineData("YYYY-MM-DD [Journal")]
    public void A_formatted_date_parses_back(string fmt)
    {
        // A leap day, so a format that reads a two-digit year or drops the year would fail to
        // parse it back.
        var d = new DateTime(2024, 2, 29);
        Assert.Equal(d, Moment.Parse(Moment.Format(d, fmt), fmt));
    }

    [Fact]
    public void Impossible_dates_and_formats_without_a_day_give_none()
    {
        // Feb 29 of a non-leap year, a format with no day token and leading text all give null
        // instead of a nearby date.
        Assert.Null(Moment.Parse("2023-02-29", "YYYY-MM-DD"));
        Assert.Null(Moment.Parse("2023-02", "YYYY-MM"));
        Assert.Null(Moment.Parse("x2023-02-01", "YYYY-MM-DD"));
    }

    [Fact]
    public void A_line_edit_is_refused_when_the_line_or_the_file_changed_and_leaves_no_temp_file()
    {
        var dir = Directory.CreateTempSubdirectory("ob-").FullName;
        try
        {
            var path = Path.Combine(dir, "n.md");
            File.WriteAllText(path, "a\r\nb\r\nc");
            // The line at index 1 is "b", not "B", so the edit is refused before the callback can
            // change anything.
            Assert.Throws<ObException>(() => ObWrite.EditLine(path, 1, "B", _ => "x"));
            // The file grows while the callback runs, so the write must be refused and must not
            // overwrite the append.
            Assert.Throws<ObException>(() => ObWrite.EditLine(path, 1, "b", _ =>
            {
                File.AppendAllText(path, "d");
                return "x";
            }));
            // The appended "d" is still there, so the refused edit wrote nothing.
            Assert.Equal("a\r\nb\r\ncd", File.ReadAllText(path));
            // Returns the new line text; the CRLF endings and the lack of a final line break are
            // kept.
            Assert.Equal("x", ObWrite.EditLine(path, 1, "b", _ => "x"));
            Assert.Equal("a\r\nx\r\ncd", File.ReadAllText(path));
            // Only n.md remains, so neither the refusals nor the successful write left a temporary
            // file.
            Assert.Single(Directory.GetFiles(dir));

            // 0xff is not valid UTF-8, so the edit fails on decoding instead of rewriting the file
            // with replacement characters.
            File.WriteAllBytes(path, [0x61, 0xff, 0x0a]);
            Assert.Throws<System.Text.DecoderFallbackException>(() => ObWrite.EditLine(path, 0, "a", _ => "x"));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Append_goes_under_the_heading_and_not_a_tag_line_of_that_word()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("ob-").FullName, "n.md");
        // "#inbox" has no space after the hash, so it is a tag line; the section starts at "#
        // Inbox".
        File.WriteAllText(path, "#inbox\n# Inbox\n- a\n# Notes\n");
        ObWrite.Append(path, "- b", "Inbox");
        // The line is inserted after the section's last line and before the next heading, not at
        // the end of the file.
        Assert.Equal("#inbox\n# Inbox\n- a\n- b\n# Notes\n", File.ReadAllText(path));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public async Task The_daily_note_follows_periodic_notes_when_it_is_on()
    {
        var dir = Directory.CreateTempSubdirectory("ob-").FullName;
        try
        {
            var v = new Vault(Path.Combine(dir, "Journal"));
            // The daily settings of the periodic-notes plugin, when enabled, override
            // daily-notes.json; the folder has a trailing slash and the format makes nested year
            // and month folders.
            v.Write(".obsidian/plugins/periodic-notes/data.json", "{\"daily\":{\"enabled\":true,\"folder\":\"Days/\",\"format\":\"YYYY/MMMM/D\",\"template\":\"Templates/Daily\"}}");
            // The engine used directly with its own data folder and a callback that ignores
            // updates.
            var live = new ObLive(Path.Combine(dir, "data"), _ => { });
            var added = await live.Command("add", new JsonObject { ["path"] = v.Root });
            Assert.True(added.ok, added.error);
            var id = added.obsidian!["obsidian"]!["vaults"]!.AsArray().Single()!["id"]!.ToString();
            // Watch must come after add, and the scan runs in the background, so Snapshot is
            // polled for up to ten seconds until the vault reports ok.
            live.Watch();
            JsonNode? d = null;
            for (var i = 0; i < 100 && d?["status"]?.ToString() != "ok"; i++) { await Task.Delay(100); d = live.Snapshot()["data"]![id]; }
            var today = DateTime.Now.Date;
            Assert.Equal($"Days/{today.Year}/{today:MMMM}/{today.Day}.md", d!["daily"]!["path"]!.ToString());

            var daily = await live.Command("daily", new JsonObject { ["vault"] = id });
            Assert.True(daily.ok, daily.error);
            // The title is filled with only the last part of the formatted name, the day number,
            // not the whole path.
            Assert.StartsWith($"# {today.Day}\n", File.ReadAllText(Path.Combine(v.Root, "Days", today.Year.ToString(), today.ToString("MMMM"), today.Day + ".md")));
            live.Stop();
        }
        finally { Directory.Delete(dir, true); }
    }
}
