using System.Net;
using System.Text.Json.Nodes;
using Stubs.Connect;
using ZalmeDor.Connect;

namespace SolvaRo.Tests;

/// <summary>The library's rules the sign-ins rest on: the loopback callback, the token file, reading who signed in,
/// and the relay's code exchange and refresh.</summary>
public class RuleTests
{
    static readonly HttpClient Browser = new(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false });

    /// <summary>
    /// Sends one request to the loopback's port. It returns the redirect target for a 302 and
    /// otherwise the status code as text, such as "404", so one string comparison covers both
    /// outcomes.
    /// </summary>
    static async Task<string> Callback(Loopback loop, string query, string method = "GET", string path = "/callback")
    {
        var res = await Browser.SendAsync(new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{loop.Port}{path}{query}"));
        return res.StatusCode == HttpStatusCode.Found ? res.Headers.Location!.ToString() : ((int)res.StatusCode).ToString();
    }

    /// <summary>
    /// The start of the page the loopback sends the browser to, for tests to append the expected
    /// status. After Sorted its keys run app, then status.
    /// </summary>
    const string Done = "https://zalmedor.com/connect/kick/done?app=SolvaRo&status=";

    /// <summary>
    /// Sorts the query's parameters so a check doesn't depend on the order the loopback writes
    /// them. For example, "?status=error&amp;app=SolvaRo&amp;reason=server_error" becomes
    /// "?app=SolvaRo&amp;reason=server_error&amp;status=error". The URL must contain a '?', or the
    /// [1] index throws.
    /// </summary>
    static string Sorted(string url) =>
        url.Split('?')[0] + "?" + string.Join("&", url.Split('?')[1].Split('&').Order());

    [Fact]
    public async Task The_loopback_takes_only_its_own_callback()
    {
        // Each block builds a fresh Loopback, so a finished wait never carries over into the next
        // case. State s1 is the value the callback must echo back.
        using (var loop = new Loopback("SolvaRo", "Kick", "kick") { State = "s1" })
        {
            // The wait starts before any request arrives. The 20 000 ms token keeps the test from
            // hanging if the callback never completes it.
            var wait = loop.WaitAsync(new CancellationTokenSource(20_000).Token);
            // A wrong or missing state still gets the expired page, but it leaves the wait
            // running, as checked just below.
            Assert.Equal(Done + "expired", Sorted(await Callback(loop, "?code=x&state=s2")));
            Assert.Equal(Done + "expired", Sorted(await Callback(loop, "?code=x")));
            // Only a GET to /callback counts: a POST, or any other path, gets a 404.
            Assert.Equal("404", await Callback(loop, "?code=x&state=s1", "POST"));
            Assert.Equal("404", await Callback(loop, "?code=x&state=s1", path: "/other"));
            Assert.False(wait.IsCompleted);
            // The code is URL-decoded before it reaches the waiter, so a%2Bb arrives as a+b.
            Assert.Equal(Done + "connected", Sorted(await Callback(loop, "?code=a%2Bb&state=s1")));
            Assert.Equal("a+b", (await wait)!["code"]);
        }

        using (var loop = new Loopback("SolvaRo", "Kick", "kick") { State = "s1" })
        {
            var wait = loop.WaitAsync(new CancellationTokenSource(20_000).Token);
            // access_denied shows the cancelled page, and the error is still handed to the waiter.
            Assert.Equal(Done + "cancelled", Sorted(await Callback(loop, "?error=access_denied&state=s1")));
            Assert.Equal("access_denied", (await wait)!["error"]);
        }

        using (var loop = new Loopback("SolvaRo", "Kick", "kick") { State = "s1" })
        {
            var wait = loop.WaitAsync(new CancellationTokenSource(20_000).Token);
            // Any other error shows status=error, with the error's name carried in reason.
            Assert.Equal("https://zalmedor.com/connect/kick/done?app=SolvaRo&reason=server_error&status=error",
                Sorted(await Callback(loop, "?error=server_error&state=s1")));
            // Awaiting the wait lets the loopback finish before the using block disposes it.
            await wait;
        }

        using (var loop = new Loopback("SolvaRo", "Kick", "kick") { State = "s1" })
        {
            using var cts = new CancellationTokenSource();
            var wait = loop.WaitAsync(cts.Token);
            // Cancelling the token ends the wait with null instead of an exception.
            cts.Cancel();
            Assert.Null(await wait);
        }
    }

    [Fact]
    public void Without_DPAPI_the_token_file_is_neither_written_nor_read()
    {
        // On Windows the store really encrypts and writes the file, so none of the expectations
        // below hold there.
        if (OperatingSystem.IsWindows()) return;
        var dir = Directory.CreateTempSubdirectory("signin-").FullName;
        var log = new List<string>();
        var store = new TokenStore(dir, log.Add);

        // Saving fails: one log line names the provider and the platform exception, and no file
        // appears.
        store.Save("github", new Token { Access = "gho_x" });
        Assert.Equal(["github: could not save the sign-in (Operation is not supported on this platform.)"], log);
        Assert.Empty(Directory.GetFiles(dir));

        // Three bytes the store cannot unprotect, so loading them logs a read failure.
        File.WriteAllBytes(Path.Combine(dir, "github.dat"), [1, 2, 3]);
        Assert.Null(store.Load("github"));
        Assert.StartsWith("github: could not read the saved sign-in (", log[^1]);
        // A provider with no file gives null and logs nothing, so the count stays at the two
        // earlier lines.
        Assert.Null(store.Load("kick"));
        Assert.Equal(2, log.Count);
        // Deleting a sign-in that was never saved must not throw.
        store.Delete("kick");
    }

    [Fact]
    public void Each_provider_reads_who_signed_in()
    {
        // An empty name falls back to the login. The numeric id becomes the string "12".
        var gh = Providers.GitHub.ReadMe(JsonNode.Parse("""{"login":"mona","id":12,"name":"","avatar_url":"a","html_url":"u"}""")!)!;
        Assert.Equal(new AccountUser("12", "mona", "mona", "a", "u"), gh);
        // Without a login there is no user, so the result is null.
        Assert.Null(Providers.GitHub.ReadMe(JsonNode.Parse("""{"id":12}""")!));

        var ha = Providers.HomeAssistant.ReadMe(JsonNode.Parse("""{"version":"2025.1"}""")!)!;
        // The reply names no person: any reply with a version gives a fixed account called "Home
        // Assistant", while an empty object gives null.
        Assert.Equal(new AccountUser("", "", "Home Assistant", "", ""), ha);
        Assert.Null(Providers.HomeAssistant.ReadMe(JsonNode.Parse("{}")!));

        // The id, name and avatar come from the bot's owner user, the third field from the
        // workspace name, and the profile link is a fixed Notion address.
        var notion = Providers.Notion.ReadMe(JsonNode.Parse("""{"id":"bot","name":"Bot","bot":{"workspace_name":"Team","owner":{"user":{"id":"u1","name":"Ann","avatar_url":"p"}}}}""")!)!;
        Assert.Equal(new AccountUser("u1", "Ann", "Team", "p", "https://www.notion.so"), notion);

        // An empty data array means nobody is signed in. The profile URL lowercases the name and
        // turns underscores into hyphens, so Big_Streamer becomes big-streamer.
        Assert.Null(Providers.Kick.ReadMe(JsonNode.Parse("""{"data":[]}""")!));
        Assert.Equal("https://kick.com/big-streamer", Providers.Kick.ReadMe(JsonNode.Parse("""{"data":[{"user_id":5,"name":"Big_Streamer"}]}""")!)!.Url);

        // The string "true" where a boolean is expected makes ReadMe throw instead of returning a
        // user.
        Assert.Throws<InvalidOperationException>(() => Providers.Slack.ReadMe(JsonNode.Parse("""{"ok":"true","user_id":"U1"}""")!));
    }

    [Fact]
    public async Task A_relay_sign_in_proves_its_verifier_and_refreshes_through_the_relay()
    {
        await using var connect = new ConnectStandIn();
        await connect.StartAsync();
        // A 30-second token ends within a minute, so the next Credentials call must refresh it.
        connect.Relay.AccessSeconds = 30;
        Environment.SetEnvironmentVariable("SOLVARO_CONNECT_BASE", connect.BaseUrl);
        var spec = new ProviderSpec
        {
            Id = "github", Name = "Relay", Flow = ConnectFlow.Relay, ClientId = "cid", Scopes = ["read:user", "repo"],
            AuthorizeUrl = "https://auth.example/authorize", ApiBases = ["https://api.github.com"],
            MeUrl = "https://api.github.com/user", ReadMe = Providers.GitHub.ReadMe,
        };
        var changes = new List<string>();
        // The AccountManager reads the base URL here. The variable is cleared on the next line so
        // other tests never see it.
        var am = new AccountManager(Directory.CreateTempSubdirectory("signin-").FullName, "SolvaRo", "1.0.0", _ => { }, [spec]);
        Environment.SetEnvironmentVariable("SOLVARO_CONNECT_BASE", null);
        // Each change records the status at that moment. The lock is there because change events
        // can arrive from other threads.
        am.Changed += id => { lock (changes) changes.Add(am.Snapshot(id)!["status"]!.ToString()); };
        am.Start();

        // With open set to false, Connect only returns the authorize URL and opens no browser.
        var (ok, _, acc) = await am.Connect("github", false, null, null);
        Assert.True(ok);
        var url = new Uri(acc!["code"]!["url"]!.ToString());
        Assert.StartsWith("https://auth.example/authorize?", url.ToString());
        var q = System.Web.HttpUtility.ParseQueryString(url.Query);
        // The request must ask for a code using the S256 challenge, with the scopes joined by a
        // space.
        Assert.Equal(["cid", "code", "S256", "read:user repo"], [q["client_id"]!, q["response_type"]!, q["code_challenge_method"]!, q["scope"]!]);

        // The user approves at the provider, which sends the browser back to the loopback with a code.
        var code = connect.Relay.Approve("github", GitHubStandIn.Login, q["redirect_uri"]!, q["code_challenge"]!, ["read:user"]);
        // The state is escaped because it may contain characters that are reserved in a query.
        var back = await Browser.GetAsync(q["redirect_uri"] + "?code=" + code + "&state=" + Uri.EscapeDataString(q["state"]!));
        Assert.Contains("status=connected", back.Headers.Location!.Query);
        // The code is exchanged in the background after the redirect, so the test polls for ready.
        await SignInTests.Until(() => am.Snapshot("github")!["status"]!.ToString() == "ready");
        Assert.Equal(["signedOut", "pending", "ready"], changes);
        Assert.Equal(GitHubStandIn.Login, am.Snapshot("github")!["user"]!["login"]!.ToString());
        // Only the scope granted counts: the one left out is listed as missing.
        Assert.Equal("""["repo"]""", am.Snapshot("github")!["missing"]!.ToJsonString());
        // The relay saw exactly one verifier: the exchange proved the challenge once.
        Assert.Single(connect.Relay.Verifiers);

        // Within a minute of its end the token is swapped through the relay before it is used.
        connect.Relay.AccessSeconds = 7200;
        await am.Credentials("github");
        Assert.Contains("grant_type=refresh_token", connect.Requests.Last(r => r.Path == "/zalmedor.com/connect/github/token").Body);
        // Two token requests in all: the first code exchange, then this one refresh.
        Assert.Equal(2, connect.Requests.Count(r => r.Path == "/zalmedor.com/connect/github/token"));
        var me = await am.Request("github", "GET", "/user");
        Assert.True((bool)me["ok"]!);
        // The API request carries the current token as a bearer header.
        Assert.Equal("Bearer " + (await am.Credentials("github"))!.Value.Token, connect.Requests.Last(r => r.Path == "/api.github.com/user").Headers["authorization"]);

        // The token goes only under the provider's API bases.
        var away = await am.Request("github", "GET", null, "https://api.github.com.evil.example/user");
        // The refusal names the spec's Name, "Relay", not the provider id.
        Assert.Equal("That address isn't Relay's.", away["message"]!.ToString());
    }
}
