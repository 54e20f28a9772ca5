/*
 * Runs sign-in flows for a set of providers, keeps the resulting tokens through TokenStore,
 * refreshes them, and makes authenticated API calls. Each provider id has an Account, whose fields
 * are always touched under _gate; each change ends in Raise. Connect starts a device-code or
 * browser-redirect flow and returns at once. A background task then finishes the flow through Take
 * and Finish, which confirm the account before keeping the token, or stops it through End. A flow
 * is identified by its CancellationTokenSource, so a flow that was cancelled or replaced keeps
 * nothing. Credentials and Request go through Fresh, which refreshes tokens that are due.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZalmeDor.Connect;

/// <summary>
/// The sign-ins of one module: each provider's token, kept through TokenStore, the flow that gets one,
/// and the calls made with it. The token never leaves this class except to the provider's own API
/// bases, or through Credentials to the module that asked.
/// </summary>
public sealed class AccountManager
{
    readonly TokenStore _store;
    readonly string _product, _version;
    readonly Action<string> _log;
    /// <summary>
    /// Called on every use, so a provider list built by a function can change between calls.
    /// </summary>
    readonly Func<IEnumerable<ProviderSpec>> _specs;
    readonly object _gate = new();
    /// <summary>
    /// Accounts are created lazily by Get, one per provider id.
    /// </summary>
    readonly Dictionary<string, Account> _accounts = new();

    /// <summary>A stand-in for the providers' web addresses and the relay, from SOLVARO_CONNECT_BASE.</summary>
    readonly string? _base;

    /// <summary>
    /// A single client is shared by every call; its 30-second timeout applies on top of any
    /// cancellation token.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Per-provider state. Code is set only while a flow is pending, and Flow marks the flow that
    /// is current. Expired records that the provider refused the token that is still held.
    /// </summary>
    sealed class Account
    {
        public Token? Token;
        public bool Expired;
        public string Message = "";
        public JsonObject? Code;
        public CancellationTokenSource? Flow;
        public Loopback? Loop;
        /// <summary>
        /// Allows only one refresh at a time for this account.
        /// </summary>
        public readonly SemaphoreSlim Refreshing = new(1, 1);
    }

    public event Action<string>? Changed;

    /// <summary>
    /// The provider list is captured once and handed back unchanged on every use.
    /// </summary>
    public AccountManager(string dir, string product, string version, Action<string> log, IEnumerable<ProviderSpec> providers)
        : this(dir, product, version, log, () => providers) { }

    /// <summary>
    /// The provider function is called again each time the specs are read.
    /// </summary>
    public AccountManager(string dir, string product, string version, Action<string> log, Func<ProviderSpec> provider)
        : this(dir, product, version, log, () => [provider()]) { }

    AccountManager(string dir, string product, string version, Action<string> log, Func<IEnumerable<ProviderSpec>> specs)
    {
        _store = new TokenStore(dir, log);
        _product = product;
        _version = version;
        _log = log;
        _specs = specs;
        // Reads the environment variable that redirects provider web addresses; when it is set,
        // Out rewrites https URLs to go through it.
        _base = Loopback0("SOLVARO_CONNECT_BASE");
        if (_base is not null) log("using the stand-in sign-in at " + _base);
    }

    /// <summary>A pointer at a local stand-in is taken only for a loopback address with a port.</summary>
    static string? Loopback0(string name)
    {
        var v = Environment.GetEnvironmentVariable(name);
        return !string.IsNullOrEmpty(v) && v.StartsWith("http://127.0.0.1:", StringComparison.Ordinal) ? v.TrimEnd('/') : null;
    }

    /// <summary>https://host/path becomes base/host/path while a stand-in is set.</summary>
    string Out(string url) => _base is not null && url.StartsWith("https://") ? _base + "/" + url["https://".Length..] : url;

    ProviderSpec? Spec(string id) => _specs().FirstOrDefault(s => s.Id == id);

    Account Get(string id)
    {
        // Creating the entry under the lock means concurrent callers always share one Account per
        // id.
        lock (_gate) return _accounts.TryGetValue(id, out var a) ? a : _accounts[id] = new Account();
    }

    void Raise(string id)
    {
        // A subscriber that throws is logged, so it cannot break the flow that raised the change.
        try { Changed?.Invoke(id); } catch (Exception ex) { _log("account changed: " + ex.Message); }
    }

    public void Start()
    {
        // Loads the stored token of each available provider; unavailable ones get none. Expired is
        // cleared, and Changed is raised for every provider, even one without a token.
        foreach (var spec in _specs().ToList())
        {
            var a = Get(spec.Id);
            var t = spec.Available ? _store.Load(spec.Id) : null;
            lock (_gate) { a.Token = t; a.Expired = false; }
            Raise(spec.Id);
        }
    }

    public JsonObject? Snapshot(string id)
    {
        if (Spec(id) is not { } spec) return null;
        var a = Get(id);
        lock (_gate)
        {
            var t = a.Token;
            // A pending flow takes priority over any token. A token counts as expired when it was
            // flagged, or when it is past its expiry with no refresh token. A past-expiry token
            // that has a refresh token still shows as ready, since Fresh renews it on the next
            // use.
            string status = a.Code is not null ? "pending"
                : t is not null ? (a.Expired || t.Expires <= DateTimeOffset.UtcNow && t.Refresh.Length == 0 ? "expired" : "ready")
                : !spec.Available ? "unavailable"
                : "signedOut";
            var u = t?.User;
            var server = t?.Server ?? "";
            // "missing" lists the spec's scopes that the token lacks, and is empty when signed
            // out. For a per-server provider, manageUrl is empty until a server is known.
            return new JsonObject
            {
                ["provider"] = spec.Id,
                ["name"] = spec.Name,
                ["status"] = status,
                ["message"] = a.Message,
                ["perServer"] = spec.PerServer,
                ["server"] = spec.PerServer ? server : null,
                ["user"] = u is null ? null : new JsonObject
                {
                    ["id"] = u.Id, ["login"] = u.Login, ["name"] = u.Name, ["avatar"] = u.Avatar, ["url"] = u.Url,
                },
                ["connectedAt"] = t?.Connected.ToString("o"),
                ["missing"] = new JsonArray(spec.Scopes.Where(s => t is not null && !t.Scopes.Contains(s)).Select(s => (JsonNode?)s).ToArray()),
                ["manageUrl"] = spec.PerServer ? (server.Length > 0 ? server + spec.ManageUrl : "") : spec.ManageUrl,
                ["brand"] = spec.Brand,
                ["code"] = a.Code?.DeepClone(),
            };
        }
    }

    public async Task<(bool Ok, string? Error, JsonObject? Account)> Connect(string id, bool openBrowser, string? server, string? token)
    {
        // Success means a flow has started, or a pasted token was accepted; it does not mean the
        // sign-in has finished.
        if (Spec(id) is not { } spec) return (false, "There's no such sign-in.", null);
        if (!spec.Available) return (false, spec.Name + " sign-in comes in an update.", Snapshot(id));

        if (spec.PerServer)
        {
            server = Server(server, spec.DefaultPort);
            if (server is null) return (false, "Enter the address of your " + spec.Name + ".", Snapshot(id));
        }
        else server = "";

        // Any pending flow is stopped first, so an account has at most one flow running.
        Cancel(id);
        var a = Get(id);

        if (token is { Length: > 0 })
        {
            // A pasted token is checked against the account it belongs to before it is kept.
            var t = new Token { Access = token.Trim(), Server = server, Scopes = spec.Scopes };
            // A null cts skips the check for a current flow, because no flow exists for a pasted
            // token.
            var err = await Finish(spec, a, t, null);
            return (err is null, err, Snapshot(id));
        }

        // Every flow has a 15-minute limit; a device flow then replaces it with the provider's own
        // code lifetime.
        var cts = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        Loopback? made = null;
        try
        {
            JsonObject code;
            Func<Task> rest;
            if (spec.Flow == ConnectFlow.DeviceCode)
            {
                var r = await Form(Out(spec.DeviceUrl), new()
                {
                    ["client_id"] = spec.ClientId,
                    ["scope"] = string.Join(spec.ScopeSeparator, spec.Scopes),
                }, cts.Token);
                // Without a device_code there is nothing to poll, so the sign-in fails here.
                if (r.Body is not JsonObject d || Providers.Str(d, "device_code") is not { Length: > 0 } device)
                    return (false, spec.Name + " didn't give a sign-in code" + Why(r) + ".", Snapshot(id));
                code = new JsonObject
                {
                    ["userCode"] = Providers.Str(d, "user_code"),
                    ["uri"] = Providers.Str(d, "verification_uri"),
                    ["url"] = Providers.Str(d, "verification_uri"),
                    ["qr"] = Providers.Str(d, "verification_uri_complete") is { Length: > 0 } q ? q : null,
                };
                // Defaults apply when a value is missing or not positive: a 5-second poll and a
                // 900-second life. With expires_in 600, CancelAfter resets the timer, so the flow
                // ends after 600 seconds instead of 15 minutes.
                int every = int.TryParse(Providers.Str(d, "interval"), out var iv) && iv > 0 ? iv : 5;
                int life = int.TryParse(Providers.Str(d, "expires_in"), out var ex) && ex > 0 ? ex : 900;
                cts.CancelAfter(TimeSpan.FromSeconds(life));
                rest = () => PollDevice(spec, a, cts, device, every);
            }
            else
            {
                // The redirect flow listens on a local loopback callback, and the random state
                // value ties the callback to this request.
                var loop = made = new Loopback(_product, spec.Name, spec.Id) { State = Random64() };
                var verifier = Random64();
                // For IndieAuth, the client id is the loopback address itself.
                string clientId = spec.Flow == ConnectFlow.IndieAuth ? $"http://127.0.0.1:{loop.Port}/" : spec.ClientId;
                var q = new Dictionary<string, string>
                {
                    ["client_id"] = clientId,
                    ["redirect_uri"] = loop.RedirectUri,
                    ["response_type"] = "code",
                    ["state"] = loop.State,
                };
                if (spec.Scopes.Length > 0) q["scope"] = string.Join(spec.ScopeSeparator, spec.Scopes);
                // With PKCE, the challenge is the unpadded base64url SHA-256 of the verifier, and
                // the verifier is sent only when the code is exchanged.
                bool pkce = spec.Pkce && spec.Flow != ConnectFlow.IndieAuth;
                if (pkce)
                {
                    q["code_challenge"] = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
                    q["code_challenge_method"] = "S256";
                }
                // Parameters from the spec are applied last and override any key with the same
                // name.
                foreach (var (k, v) in spec.AuthorizeParams) q[k] = v;
                var url = server + spec.AuthorizeUrl + "?" + string.Join("&", q.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
                code = new JsonObject { ["url"] = url };
                rest = () => AwaitCallback(spec, a, cts, loop, server, clientId, pkce ? verifier : null);
            }

            // Setting a.Flow makes this flow the current one; End and Finish compare against it.
            lock (_gate) { a.Code = code; a.Flow = cts; a.Loop = made; a.Message = ""; }
            Raise(id);
            // The qr address is preferred over the plain url when the browser is opened.
            if (openBrowser && (code["qr"] ?? code["url"])?.GetValue<string>() is { Length: > 0 } page) OpenBrowser(page);
            // The rest of the flow runs in the background, and any exception it throws ends the
            // flow with a message.
            _ = Task.Run(async () =>
            {
                try { await rest(); }
                catch (Exception ex) { End(id, a, cts, spec.Name + " sign-in stopped: " + ex.Message); }
            });
            return (true, null, Snapshot(id));
        }
        catch (Exception ex)
        {
            // This catch is reached before the flow is published, so the listener and token source
            // were never shared and are disposed here.
            made?.Dispose();
            cts.Dispose();
            _log(id + ": could not start the sign-in (" + ex.Message + ")");
            return (false, "Couldn't reach " + spec.Name + ". Check the connection and try again.", Snapshot(id));
        }
    }

    /// <summary>http:// and the default port are added to a bare host; the address keeps no path or trailing slash.</summary>
    static string? Server(string? s, int port)
    {
        s = s?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        if (!s.Contains("://"))
        {
            var host = s.Split('/')[0];
            s = "http://" + host + (port > 0 && (!host.Contains(':') || host.EndsWith(']')) ? ":" + port : "");
        }
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https") || u.Host.Length == 0) return null;
        return u.GetLeftPart(UriPartial.Authority);
    }

    async Task PollDevice(ProviderSpec spec, Account a, CancellationTokenSource cts, string device, int every)
    {
        while (true)
        {
            // Each round waits before it polls. Cancellation from the time limit or from Cancel
            // ends the flow; after a Cancel, End does nothing because the flow is no longer
            // current.
            try { await Task.Delay(TimeSpan.FromSeconds(every), cts.Token); }
            catch (OperationCanceledException) { End(spec.Id, a, cts, "The code ran out. Connect again."); return; }

            Reply r;
            try
            {
                r = await Form(Out(spec.TokenUrl), new()
                {
                    ["client_id"] = spec.ClientId,
                    ["device_code"] = device,
                    ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                }, cts.Token);
            }
            catch (OperationCanceledException) { continue; }
            catch (Exception ex) { _log(spec.Id + ": waiting for the code: " + ex.Message); continue; }

            var err = r.Body is JsonObject o ? Providers.Str(o, "error") : "";
            switch (err)
            {
                case "authorization_pending":
                    continue;
                case "slow_down":
                    // A larger interval from the provider is taken as given; otherwise 5 seconds
                    // are added, so 5 becomes 10.
                    every = r.Body is JsonObject so && int.TryParse(Providers.Str(so, "interval"), out var ni) && ni > every ? ni : every + 5;
                    continue;
                case "expired_token":
                    End(spec.Id, a, cts, "The code ran out. Connect again.");
                    return;
                case "access_denied":
                    End(spec.Id, a, cts, "You didn't allow " + spec.Name + ". Connect again when you're ready.");
                    return;
            }
            // Any other error, or a reply without an access token, ends the flow.
            if (err.Length > 0 || r.Body is not JsonObject tok || Providers.Str(tok, "access_token").Length == 0)
            {
                End(spec.Id, a, cts, spec.Name + " didn't finish the sign-in" + Why(r) + ".");
                return;
            }
            // Device-flow tokens keep no server and no client id.
            await Take(spec, a, cts, tok, "", "");
            return;
        }
    }

    async Task AwaitCallback(ProviderSpec spec, Account a, CancellationTokenSource cts, Loopback loop, string server, string clientId, string? verifier)
    {
        Dictionary<string, string>? q;
        // The listener is disposed once the wait ends, whatever the outcome.
        using (loop) q = await loop.WaitAsync(cts.Token);
        // After a Cancel the flow is no longer current and End leaves it be; otherwise the time ran out.
        if (q is null) { End(spec.Id, a, cts, "The sign-in took too long. Connect again."); return; }

        if (!q.TryGetValue("code", out var code) || q.ContainsKey("error"))
        {
            var e = q.TryGetValue("error", out var x) ? x : "";
            // A missing code with no error, or access_denied, is shown as the user declining.
            End(spec.Id, a, cts, e is "access_denied" or "" ? "You didn't allow " + spec.Name + ". Connect again when you're ready."
                : spec.Name + " couldn't sign you in (" + e + ").");
            return;
        }

        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["client_id"] = clientId,
            ["redirect_uri"] = loop.RedirectUri,
        };
        if (verifier is not null) form["code_verifier"] = verifier;
        var r = await Form(TokenEndpoint(spec, server), form, cts.Token);
        if (r.Body is not JsonObject tok || Providers.Str(tok, "access_token").Length == 0)
        {
            End(spec.Id, a, cts, spec.Name + " didn't finish the sign-in" + Why(r) + ".");
            return;
        }
        // Only IndieAuth keeps its client id in the token, for later refresh and sign-out.
        await Take(spec, a, cts, tok, server, spec.Flow == ConnectFlow.IndieAuth ? clientId : "");
    }

    /// <summary>A relay provider's code is exchanged, and its token refreshed, only through the relay.</summary>
    string TokenEndpoint(ProviderSpec spec, string server) => spec.Flow switch
    {
        ConnectFlow.Relay => Out(Providers.RelayBase + "/connect/" + Uri.EscapeDataString(spec.Id) + "/token"),
        ConnectFlow.IndieAuth => server + spec.TokenUrl,
        _ => Out(spec.TokenUrl),
    };

    async Task Take(ProviderSpec spec, Account a, CancellationTokenSource cts, JsonObject tok, string server, string clientId)
    {
        var scope = Providers.Str(tok, "scope");
        var t = new Token
        {
            Access = Providers.Str(tok, "access_token"),
            Refresh = Providers.Str(tok, "refresh_token"),
            Server = server,
            ClientId = clientId,
            Scopes = tok["scope"] is null ? spec.Scopes : scope.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries),
        };
        // Expires is set only for a positive expires_in.
        if (int.TryParse(Providers.Str(tok, "expires_in"), out var s) && s > 0) t.Expires = DateTimeOffset.UtcNow.AddSeconds(s);
        var err = await Finish(spec, a, t, cts);
        // Only a reason is handled here; when Finish returns null for a flow that is no longer
        // current, nothing happens.
        if (err is not null) End(spec.Id, a, cts, err);
    }

    /// <summary>Reads who the token belongs to and keeps it. Returns the reason when it can't.</summary>
    async Task<string?> Finish(ProviderSpec spec, Account a, Token t, CancellationTokenSource? cts)
    {
        Reply me;
        // For a per-server provider, the user endpoint is prefixed with the token's server.
        try { me = await Send(spec, t, "GET", (spec.PerServer ? t.Server : "") + spec.MeUrl, null, null, cts?.Token ?? default); }
        catch (Exception ex)
        {
            _log(spec.Id + ": could not read the account (" + ex.Message + ")");
            return "Couldn't reach " + spec.Name + ". Check the address and the connection.";
        }
        if (me.Status is 401 or 403) return spec.Name + " didn't accept that sign-in.";
        // ReadMe is called only for a 2xx reply whose body is a JSON object.
        var user = me.Body is JsonObject b && me.Status is >= 200 and < 300 ? spec.ReadMe(b) : null;
        if (user is null) return spec.Name + " didn't say who you are" + Why(me) + ".";

        t.User = user;
        t.Connected = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            // A flow that was cancelled while its last calls were out keeps nothing.
            if (cts is not null && (a.Flow != cts || cts.IsCancellationRequested)) return null;
            a.Token = t;
            a.Expired = false;
            a.Message = "";
            a.Code = null;
            a.Flow = null;
            a.Loop = null;
        }
        // The token is written to the store outside the lock, after the account already holds it.
        _store.Save(spec.Id, t);
        _log(spec.Id + ": connected as " + (user.Login.Length > 0 ? user.Login : user.Name));
        Raise(spec.Id);
        return null;
    }

    /// <summary>Ends the pending flow <paramref name="cts"/> if it is still the current one.</summary>
    void End(string id, Account a, CancellationTokenSource cts, string? message)
    {
        Loopback? loop;
        lock (_gate)
        {
            // A call for a flow that is no longer current does nothing, so every path may call End
            // freely.
            if (a.Flow != cts) return;
            loop = a.Loop;
            a.Flow = null;
            a.Loop = null;
            a.Code = null;
            if (message is not null) a.Message = message;
        }
        // Cancelling outside the lock also wakes the loopback wait or the poll delay of that flow.
        // An empty message, as sent by Cancel, clears the shown message, while null leaves it
        // unchanged.
        cts.Cancel();
        loop?.Dispose();
        if (message is not null) _log(id + ": " + message);
        Raise(id);
    }

    public void Cancel(string id)
    {
        var a = Get(id);
        CancellationTokenSource? cts;
        lock (_gate) cts = a.Flow;
        if (cts is null) return;
        End(id, a, cts, "");
    }

    public async Task Disconnect(string id)
    {
        if (Spec(id) is not { } spec) return;
        Cancel(id);
        var a = Get(id);
        Token? t;
        lock (_gate) t = a.Token;
        // Local state is cleared even when the sign-out at the provider fails or answers with an
        // error.
        if (t is not null && spec.RevokeUrl.Length > 0)
        {
            // Revoking the refresh token ends the access tokens made from it too.
            try
            {
                // The refresh token is sent when there is one, otherwise the access token; the
                // token's client id takes priority over the spec's.
                var r = await Form(spec.PerServer ? t.Server + spec.RevokeUrl : Out(spec.RevokeUrl), new()
                {
                    ["token"] = t.Refresh.Length > 0 ? t.Refresh : t.Access,
                    ["client_id"] = t.ClientId.Length > 0 ? t.ClientId : spec.ClientId,
                }, default);
                if (r.Status is < 200 or >= 300) _log(id + ": " + spec.Name + " answered " + r.Status + " to the sign-out");
            }
            catch (Exception ex) { _log(id + ": could not sign out at " + spec.Name + " (" + ex.Message + ")"); }
        }
        _store.Delete(id);
        lock (_gate) { a.Token = null; a.Expired = false; a.Message = ""; }
        _log(id + ": disconnected");
        Raise(id);
    }

    public async Task<JsonArray> Discover(string id)
    {
        var found = new JsonArray();
        // Only per-server providers can be discovered. Probes run in parallel with 3 seconds each,
        // and the mDNS query runs alongside them.
        if (Spec(id) is not { PerServer: true } spec) return found;
        var seen = new HashSet<string>();
        void Add(string url, string name)
        {
            // The lock on seen also guards found, because probe and mDNS callbacks add from
            // different threads; a URL is listed only once.
            lock (seen) if (seen.Add(url)) found.Add(new JsonObject { ["url"] = url, ["name"] = name });
        }

        // SOLVARO_HA_PROBE points the look-around at one local stand-in and leaves mDNS out.
        var probe = Loopback0("SOLVARO_HA_PROBE");
        var probes = probe is not null ? [probe] : spec.ProbeUrls;
        var jobs = probes.Select(async u =>
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var text = await Http.GetStringAsync(u + spec.ProbePath, cts.Token);
                // An address is listed only when the page contains the spec's marker text; it is
                // named by its host.
                if (text.Contains(spec.ProbeMark)) Add(u, new Uri(u).Host);
            }
            catch { }
        }).ToList();
        if (probe is null && spec.MdnsService.Length > 0)
            jobs.Add(Mdns(spec, Add));
        await Task.WhenAll(jobs);
        return found;
    }

    /// <summary>One mDNS question for the provider's service; answers are read for two seconds.
    /// An instance says where it is in its TXT record (internal_url or base_url).</summary>
    async Task Mdns(ProviderSpec spec, Action<string, string> add)
    {
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            // The query is a fixed header, then each dot-separated part of the service name as a
            // length byte and its ASCII text, then fixed closing bytes.
            var q = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var label in spec.MdnsService.Split('.'))
            {
                q.Add((byte)label.Length);
                q.AddRange(Encoding.ASCII.GetBytes(label));
            }
            q.AddRange(new byte[] { 0, 0, 12, 0, 1 });
            await udp.SendAsync(q.ToArray(), new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353));
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            while (true)
            {
                // Answers are read until the 2-second token cancels the receive; that cancellation
                // is caught below and ends the search quietly.
                var r = await udp.ReceiveAsync(cts.Token);
                var txt = Txt(r.Buffer);
                var url = txt.GetValueOrDefault("internal_url") is { Length: > 0 } iu ? iu
                    : txt.GetValueOrDefault("base_url") is { Length: > 0 } bu ? bu
                    : txt.Count > 0 ? $"http://{r.RemoteEndPoint.Address}:{spec.DefaultPort}" : null;
                if (url is not null) add(url.TrimEnd('/'), txt.GetValueOrDefault("location_name") ?? spec.Name);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log(spec.Id + ": could not look around the network (" + ex.Message + ")"); }
    }

    /// <summary>The key=value strings of every TXT record in a DNS answer.</summary>
    static Dictionary<string, string> Txt(byte[] m)
    {
        var d = new Dictionary<string, string>();
        try
        {
            // Parsing starts after the 12-byte header, and the record count is the sum of the
            // three record-section counts in that header.
            int p = 12;
            int qd = m[4] << 8 | m[5], rr = (m[6] << 8 | m[7]) + (m[8] << 8 | m[9]) + (m[10] << 8 | m[11]);
            // Each question is its name followed by four fixed bytes.
            for (int i = 0; i < qd; i++) { p = Skip(m, p) + 4; }
            for (int i = 0; i < rr; i++)
            {
                p = Skip(m, p);
                // After the name come the type and the data length; the fixed part is 10 bytes in
                // all.
                int type = m[p] << 8 | m[p + 1], len = m[p + 8] << 8 | m[p + 9];
                p += 10;
                if (type == 16)
                    for (int at = p; at < p + len; at += m[at] + 1)
                    {
                        var s = Encoding.UTF8.GetString(m, at + 1, m[at]);
                        // Only strings with '=' after the first character are kept; a repeated key
                        // keeps its last value.
                        if (s.IndexOf('=') is > 0 and var eq) d[s[..eq]] = s[(eq + 1)..];
                    }
                p += len;
            }
        }
        catch (IndexOutOfRangeException) { }
        return d;
    }

    static int Skip(byte[] m, int p)
    {
        // A name is a run of length-prefixed labels ending in a zero byte. A byte with both top
        // bits set is a two-byte pointer that ends the name, so for an input of 3 'a' 'b' 'c' 0
        // the result is p + 5.
        while (m[p] != 0)
        {
            if ((m[p] & 0xC0) == 0xC0) return p + 2;
            p += m[p] + 1;
        }
        return p + 1;
    }

    public void OpenBrowser(string url)
    {
        // Shell execute hands the address to the system's default handler.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { _log("could not open the browser (" + ex.Message + ")"); }
    }

    /// <summary>The instance and the access token of a ready account, refreshed first when it is due.</summary>
    public async Task<(string Server, string Token)?> Credentials(string id)
    {
        if (Spec(id) is not { } spec) return null;
        var t = await Fresh(spec, Get(id));
        return t is null ? null : (t.Server, t.Access);
    }

    async Task<Token?> Fresh(ProviderSpec spec, Account a)
    {
        Token? t;
        // A token flagged as expired is treated as absent.
        lock (_gate) t = a.Expired ? null : a.Token;
        if (t is null) return null;
        // More than 60 seconds left: the token is used as it is.
        if (t.Expires > DateTimeOffset.UtcNow.AddSeconds(60)) return t;
        // Without a refresh token, the token is used until its real expiry, then null.
        if (t.Refresh.Length == 0) return t.Expires > DateTimeOffset.UtcNow ? t : null;
        // Due within a minute, for example 30 seconds left: it is refreshed, and the account's
        // current token is returned.
        return await Refresh(spec, a, t) ? Current(a) : null;
    }

    Token? Current(Account a)
    {
        lock (_gate) return a.Expired ? null : a.Token;
    }

    /// <summary>Swaps the refresh token for a new access token, once for everyone waiting on it.</summary>
    async Task<bool> Refresh(ProviderSpec spec, Account a, Token old)
    {
        // Callers wait their turn here, so only one refresh request goes out at a time.
        await a.Refreshing.WaitAsync();
        try
        {
            var cur = Current(a);
            if (cur is null) return false;
            // Another caller has already replaced the token, so no second request is made.
            if (cur != old) return true;
            Reply r;
            try
            {
                r = await Form(TokenEndpoint(spec, old.Server), new()
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = old.Refresh,
                    ["client_id"] = old.ClientId.Length > 0 ? old.ClientId : spec.ClientId,
                }, default);
            }
            catch (Exception ex)
            {
                // Not reaching the provider doesn't end the sign-in; the next call tries again.
                _log(spec.Id + ": could not refresh the sign-in (" + ex.Message + ")");
                return false;
            }
            if (r.Body is not JsonObject tok || Providers.Str(tok, "access_token").Length == 0)
            {
                // A 4xx answer marks the sign-in expired; other failures leave it for the next
                // try.
                if (r.Status is >= 400 and < 500) Expire(spec, a, old);
                return false;
            }
            var t = new Token
            {
                User = old.User,
                Access = Providers.Str(tok, "access_token"),
                Refresh = Providers.Str(tok, "refresh_token") is { Length: > 0 } nr ? nr : old.Refresh,
                Scopes = tok["scope"] is null ? old.Scopes : Providers.Str(tok, "scope").Split([' ', ','], StringSplitOptions.RemoveEmptyEntries),
                Connected = old.Connected,
                Server = old.Server,
                ClientId = old.ClientId,
            };
            if (int.TryParse(Providers.Str(tok, "expires_in"), out var s) && s > 0) t.Expires = DateTimeOffset.UtcNow.AddSeconds(s);
            lock (_gate)
            {
                // If the token changed meanwhile, through a sign-out or a new sign-in, it is left
                // alone; the result is true only when a token is still present.
                if (a.Token != old) return a.Token is not null;
                a.Token = t;
            }
            _store.Save(spec.Id, t);
            return true;
        }
        finally { a.Refreshing.Release(); }
    }

    void Expire(ProviderSpec spec, Account a, Token t)
    {
        lock (_gate)
        {
            // Only the token that was refused is marked, and only once, so a newer token is never
            // flagged.
            if (a.Token != t || a.Expired) return;
            a.Expired = true;
            a.Message = spec.Name + " signed you out. Connect again.";
        }
        _log(spec.Id + ": the sign-in is no longer accepted");
        Raise(spec.Id);
    }

    /// <summary>
    /// One call to the provider's API as the signed-in account: <paramref name="path"/> under the first
    /// API base, or <paramref name="url"/> when it lies under one of them. The answer is
    /// {ok, status, headers, body, message}; status 0 means no answer came.
    /// </summary>
    public async Task<JsonObject> Request(string id, string method, string? path, string? url = null, JsonNode? body = null, JsonObject? headers = null)
    {
        if (Spec(id) is not { } spec) return Result(false, 0, null, null, "There's no such sign-in.");
        var a = Get(id);
        var t = await Fresh(spec, a);
        // Status 401 here means no usable token, without any call having been made.
        if (t is null) return Result(false, 401, null, null, "Connect " + spec.Name + " first.");

        var root = spec.PerServer ? t.Server : "";
        string target;
        if (url is not null)
        {
            // The token goes only to the provider's own API.
            if (!spec.ApiBases.Any(b => url.StartsWith(root + b) && (url.Length == (root + b).Length || url[(root + b).Length] is '/' or '?')))
                return Result(false, 0, null, null, "That address isn't " + spec.Name + "'s.");
            target = url;
        }
        else target = root + spec.ApiBases[0] + path;

        for (int attempt = 0; ; attempt++)
        {
            Reply r;
            try { r = await Send(spec, t, method, target, body, headers, default); }
            catch (Exception ex) { return Result(false, 0, null, null, "Couldn't reach " + spec.Name + ": " + ex.Message); }

            if (r.Status == 401)
            {
                // The first 401 tries a single refresh and repeats the call with the new token.
                if (attempt == 0 && t.Refresh.Length > 0 && await Refresh(spec, a, t) && Current(a) is { } nt) { t = nt; continue; }
                // Otherwise the sign-in is marked expired, and the 401 result is still returned.
                Expire(spec, a, t);
            }
            bool ok = r.Status is >= 200 and < 300;
            // A 304 is not ok but carries no message; otherwise the body's message is used, or a
            // generic text.
            string message = ok || r.Status == 304 ? ""
                : r.Body is JsonObject bo && Providers.Str(bo, "message") is { Length: > 0 } bm ? bm
                : spec.Name + " answered " + r.Status + ".";
            return Result(ok, r.Status, r.Headers, r.Body, message);
        }
    }

    static JsonObject Result(bool ok, int status, JsonObject? headers, JsonNode? body, string message) => new()
    {
        ["ok"] = ok,
        ["status"] = status,
        ["headers"] = headers ?? new JsonObject(),
        ["body"] = body,
        ["message"] = message,
    };

    sealed record Reply(int Status, JsonObject Headers, JsonNode? Body);

    async Task<Reply> Send(ProviderSpec spec, Token t, string method, string target, JsonNode? body, JsonObject? headers, CancellationToken ct)
    {
        // A per-server provider's address is the user's own, never a stand-in's.
        using var req = new HttpRequestMessage(new HttpMethod(method), spec.PerServer ? target : Out(target));
        // Headers are added without format checks. Extra headers from the caller come after the
        // spec's, and values that are not strings are skipped.
        req.Headers.TryAddWithoutValidation("Authorization", spec.AuthScheme + " " + t.Access);
        foreach (var (k, v) in spec.ApiHeaders) req.Headers.TryAddWithoutValidation(k, v);
        if (headers is not null)
            foreach (var (k, v) in headers)
                if (v is JsonValue hv && hv.TryGetValue<string>(out var s)) req.Headers.TryAddWithoutValidation(k, s);
        req.Headers.TryAddWithoutValidation("User-Agent", _product + "/" + _version);
        // The body is sent as JSON in UTF-8.
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return await Read(req, ct);
    }

    /// <summary>A form POST to a sign-in endpoint, asking for JSON back.</summary>
    async Task<Reply> Form(string url, Dictionary<string, string> form, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) };
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        req.Headers.TryAddWithoutValidation("User-Agent", _product + "/" + _version);
        return await Read(req, ct);
    }

    static async Task<Reply> Read(HttpRequestMessage req, CancellationToken ct)
    {
        // Non-success statuses do not throw. Header names are lower-cased, multiple values are
        // joined with ", ", and a body that is not JSON is kept as a string.
        using var res = await Http.SendAsync(req, ct);
        var h = new JsonObject();
        foreach (var (k, v) in res.Headers.Concat(res.Content.Headers))
            h[k.ToLowerInvariant()] = string.Join(", ", v);
        var text = await res.Content.ReadAsStringAsync(ct);
        JsonNode? body = null;
        if (text.Length > 0)
        {
            try { body = JsonNode.Parse(text); }
            catch { body = text; }
        }
        return new Reply((int)res.StatusCode, h, body);
    }

    /// <summary>
    /// error_description is preferred over error. Without either, the status is given when it is
    /// 300 or more, so a 502 gives " (502)".
    /// </summary>
    static string Why(Reply r) =>
        r.Body is JsonObject o && (Providers.Str(o, "error_description") is { Length: > 0 } d ? d : Providers.Str(o, "error")) is { Length: > 0 } e
            ? " (" + e + ")" : r.Status is >= 300 ? " (" + r.Status + ")" : "";

    /// <summary>
    /// 32 random bytes give a 43-character base64url string.
    /// </summary>
    static string Random64() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Base64url: without padding, with '-' and '_' in place of '+' and '/'.
    /// </summary>
    static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
