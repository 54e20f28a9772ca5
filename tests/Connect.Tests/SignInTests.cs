using System.Text.Json.Nodes;
using Stubs.Connect;
using static SolvaRo.Tests.Rig;

namespace SolvaRo.Tests;

/// <summary>GitHub's sign-in jobs, from a widget and from the module's buttons.</summary>
public class SignInTests
{
    [Fact]
    public async Task Device_code_sign_in_shows_the_code_then_the_user()
    {
        await using var rig = await Rig.StartAsync();
        // Signed out, the module waits rather than claiming to run.
        var mod = await rig.ModuleAsync(m => m["message"]?.ToString() == "Not connected");
        Assert.Equal("idle", mod["state"]!.ToString());

        await using var w = await rig.WidgetAsync();
        // The widget is pushed the account as soon as it connects. Asking for it explicitly must
        // give the same status.
        var pushed = await SinceAsync(w, 0, m => Type(m) == "github.account");
        Assert.Equal("signedOut", pushed["account"]!["status"]!.ToString());
        var asked = await AskAsync(w, new JsonObject { ["type"] = "github.account" });
        Assert.Equal("signedOut", asked["account"]!["status"]!.ToString());

        // With open set to false, no browser page is opened, so the test reads the code from the
        // reply.
        var r = await AskAsync(w, new JsonObject { ["type"] = "github.connect", ["open"] = false });
        Assert.True((bool)r["ok"]!);
        var code = r["account"]!["code"]!;
        Assert.Equal("pending", r["account"]!["status"]!.ToString());
        // The user code is four capital letters, a hyphen, then four more.
        Assert.Matches("^[A-Z]{4}-[A-Z]{4}$", code["userCode"]!.ToString());
        Assert.Equal("https://github.com/login/device", code["uri"]!.ToString());
        // The module's message tells the user where to type the code.
        mod = await rig.ModuleAsync(m => m["message"]?.ToString() == $"Enter {code["userCode"]} at github.com/login/device");
        Assert.Equal("idle", mod["state"]!.ToString());

        // The stand-in answers the first poll "pending", then gives the token.
        var ready = await AccountAsync(w, 0, "ready");
        Assert.Equal(GitHubStandIn.Login, ready["account"]!["user"]!["login"]!.ToString());
        // Two token polls: the first answered pending, the second with the token.
        Assert.Equal(2, rig.Count("POST", "/github.com/login/oauth/access_token"));
        var form = rig.Connect.Requests.First(q => q.Path == "/github.com/login/device/code").Body;
        // The scopes are form-encoded: ':' becomes %3A and spaces become '+'.
        Assert.Contains("scope=read%3Auser+notifications+repo", form);
        // Every scope asked for was granted, so the missing list is empty.
        Assert.Equal("[]", ready["account"]!["missing"]!.ToJsonString());

        mod = await rig.ModuleAsync(m => m["message"]?.ToString() == "Connected as @" + GitHubStandIn.Login);
        Assert.Equal("running", mod["state"]!.ToString());
        // DPAPI is Windows-only: the sign-in is logged as not kept, and no file is written.
        Assert.Contains("github: could not save the sign-in (Operation is not supported on this platform.)", rig.Hub.Log);
        // The path the store would use under the hub's data folder stays absent.
        Assert.False(File.Exists(Path.Combine(rig.Hub.DataDir, "data", "github", "signin", "github.dat")));
    }

    [Fact]
    public async Task A_pasted_token_signs_in_and_another_account_resets_the_widgets()
    {
        await using var rig = await Rig.StartAsync();
        await using var w = await rig.WidgetAsync();

        // A token GitHub rejects fails the request and leaves the account signed out.
        var bad = await AskAsync(w, new JsonObject { ["type"] = "github.connect", ["token"] = "ghp_nobody" });
        Assert.False((bool)bad["ok"]!);
        Assert.Equal("GitHub didn't accept that sign-in.", bad["message"]!.ToString());
        Assert.Equal("signedOut", bad["account"]!["status"]!.ToString());

        var mark = w.Seen.Count;
        // A pasted token signs in without asking for a device code, which the count of zero
        // confirms.
        await SignInAsync(w);
        Assert.Equal(0, rig.Count("POST", "/github.com/login/device/code"));
        // Signing in resets the widget, so it drops anything it kept from before.
        await SinceAsync(w, mark, m => Type(m) == "github.reset");

        // The same widget now signs in as somebody else: everything it holds is dropped.
        mark = w.Seen.Count;
        await SignInAsync(w, GitHubStandIn.OtherPat);
        await SinceAsync(w, mark, m => Type(m) == "github.reset");
        var mod = await rig.ModuleAsync(m => m["message"]?.ToString() == "Connected as @" + GitHubStandIn.OtherLogin);
        // A user without a display name shows the login as the name, so there is no Name row.
        Assert.DoesNotContain(mod["details"]!.AsArray(), d => d!["label"]!.ToString() == "Name");
    }

    [Fact]
    public async Task Cancel_drops_a_pending_sign_in_and_its_polling()
    {
        await using var rig = await Rig.StartAsync();
        rig.Connect.GitHub.PendingAnswers = 1000;
        await using var w = await rig.WidgetAsync();
        await AskAsync(w, new JsonObject { ["type"] = "github.connect", ["open"] = false });
        await AccountAsync(w, 0, "pending");
        while (rig.Count("POST", "/github.com/login/oauth/access_token") == 0) await Task.Delay(100);

        var mark = w.Seen.Count;
        Assert.True((bool)(await AskAsync(w, new JsonObject { ["type"] = "github.cancel" }))["ok"]!);
        await AccountAsync(w, mark, "signedOut");
        var polls = rig.Count("POST", "/github.com/login/oauth/access_token");
        // If polling had outlived the cancel, the count would have grown during this pause.
        await Task.Delay(2500);
        Assert.Equal(polls, rig.Count("POST", "/github.com/login/oauth/access_token"));
    }

    [Fact]
    public async Task Disconnect_signs_out_and_reads_stop()
    {
        await using var rig = await Rig.StartAsync();
        await using var w = await rig.WidgetAsync();
        await SignInAsync(w);

        var mark = w.Seen.Count;
        Assert.True((bool)(await AskAsync(w, new JsonObject { ["type"] = "github.disconnect" }))["ok"]!);
        await AccountAsync(w, mark, "signedOut");
        // After disconnecting, reads are refused with 401 before they reach GitHub. The single GET
        // to /user is the one made while signing in.
        var get = await AskAsync(w, new JsonObject { ["type"] = "github.get", ["path"] = "/user" });
        Assert.False((bool)get["ok"]!);
        Assert.Equal("Connect GitHub first.", get["message"]!.ToString());
        Assert.Equal(401, (int)get["status"]!);
        Assert.Equal(1, rig.Count("GET", "/api.github.com/user"));
    }

    [Fact]
    public async Task Open_shows_the_waiting_sign_in_page_and_discover_finds_no_servers()
    {
        await using var rig = await Rig.StartAsync();
        await using var w = await rig.WidgetAsync();

        // With nothing pending, open has no page to show and says so.
        var none = await AskAsync(w, new JsonObject { ["type"] = "github.open" });
        Assert.Equal("There's no sign-in waiting.", none["message"]!.ToString());

        // Connect opens the page itself unless told not to; open opens it again.
        await AskAsync(w, new JsonObject { ["type"] = "github.connect" });
        Assert.True((bool)(await AskAsync(w, new JsonObject { ["type"] = "github.open" }))["ok"]!);
        // Two opens: one from connect itself, one from the explicit open.
        await Until(() => rig.Hub.Opened.Count(u => u == "https://github.com/login/device") == 2);

        var found = await AskAsync(w, new JsonObject { ["type"] = "github.discover" });
        // GitHub has no local servers to find, so the list is empty.
        Assert.Equal("[]", found["servers"]!.ToJsonString());
    }

    [Fact]
    public async Task The_module_buttons_connect_open_cancel_manage_and_disconnect()
    {
        await using var rig = await Rig.StartAsync();
        // Keeps the sign-in pending, so the open and cancel buttons stay up long enough to press.
        rig.Connect.GitHub.PendingAnswers = 1000;
        var mod = await rig.ModuleAsync(m => m["message"]?.ToString() == "Not connected");
        // The buttons follow the state: connect when signed out, open and cancel while pending,
        // manage and disconnect when signed in.
        Assert.Equal(["connect"], Ids(mod));

        await rig.Ui.SendAsync(Action("connect"));
        mod = await rig.ModuleAsync(m => Ids(m).Contains("cancel"));
        Assert.Equal(["open", "cancel"], Ids(mod));
        var code = mod["details"]!.AsArray().First(d => d!["label"]!.ToString() == "Code")!["value"]!.ToString();
        Assert.Matches("^[A-Z]{4}-[A-Z]{4}$", code);
        await rig.Ui.SendAsync(Action("open"));
        // The device page has been opened twice: once by connect, once by the open button.
        await Until(() => rig.Hub.Opened.Count(u => u == "https://github.com/login/device") == 2);
        await rig.Ui.SendAsync(Action("cancel"));
        await rig.ModuleAsync(m => Ids(m).SequenceEqual(["connect"]));

        await using var w = await rig.WidgetAsync();
        await SignInAsync(w);
        mod = await rig.ModuleAsync(m => Ids(m).Contains("disconnect"));
        Assert.Equal(["manage", "disconnect"], Ids(mod));
        // The second button, disconnect, is flagged as dangerous, and the first detail row shows
        // the login with an '@'.
        Assert.True((bool)mod["actions"]![1]!["danger"]!);
        Assert.Equal("@" + GitHubStandIn.Login, mod["details"]![0]!["value"]!.ToString());
        await rig.Ui.SendAsync(Action("manage"));
        // Manage opens GitHub's page of authorized applications.
        await Until(() => rig.Hub.Opened.Contains("https://github.com/settings/applications"));
        var mark = w.Seen.Count;
        await rig.Ui.SendAsync(Action("disconnect"));
        await AccountAsync(w, mark, "signedOut");
    }

    /// <summary>
    /// Builds the UI command that presses one of the github module's buttons.
    /// </summary>
    static JsonObject Action(string id) => new() { ["cmd"] = "action", ["id"] = "github", ["action"] = id };
    static string[] Ids(JsonObject mod) => mod["actions"]!.AsArray().Select(a => a!["id"]!.ToString()).ToArray();

    /// <summary>
    /// Checks every 100 ms, up to seconds × 10 times (100 checks, about 10 s, by default). The
    /// final assert makes a condition that never holds fail the test instead of passing silently.
    /// </summary>
    internal static async Task Until(Func<bool> done, int seconds = 10)
    {
        for (var i = 0; i < seconds * 10 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }
}
