/*
 * Runs one Connect provider's sign-in inside a hub module and keeps clients, the status line,
 * detail rows and actions in step with it. Start moves any older stored sign-in into this module's
 * folder, creates an AccountManager keyed by the provider id and subscribes to its Changed event.
 * Every view is recomputed from the account snapshot on each read. Stop releases the manager, and
 * every message or action then finds it gone. Client messages named after this module go to
 * built-in handlers or to the host through one Reply shape.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using SolvaRo;
using SolvaRo.Modules;
using ZalmeDor.Connect;

namespace SolvaRo.Modules.Connect;

/// <summary>
/// A hub module built around one Connect provider's sign-in. Each host module supplies its provider,
/// and gets the live account handed to its clients.
/// </summary>
public abstract class ConnectModule : HubModule
{
    protected abstract ProviderSpec Provider { get; }

    public override bool RequiresApproval => true;
    protected AccountManager? Accounts { get; private set; }
    /// <summary>
    /// The provider id keys every AccountManager call here and names the stored file, id plus
    /// ".dat".
    /// </summary>
    protected string P => Provider.Id;

    protected JsonObject? Account => Accounts?.Snapshot(P);
    protected bool SignedIn => Account?["status"]?.GetValue<string>() == "ready";
    protected string Login => Account?["user"]?["login"]?.GetValue<string>() ?? "";

    protected virtual Task OnConnectStartAsync() => Task.CompletedTask;
    protected virtual Task OnConnectStopAsync() => Task.CompletedTask;
    protected virtual void OnAccountChanged(JsonObject account) { }
    protected virtual Task OnClientReadyAsync(HubClient client) => Task.CompletedTask;
    protected virtual Task OnModuleMessageAsync(HubClient client, string what, JsonNode msg, Reply reply) => Task.CompletedTask;

    /// <summary>
    /// Hosts answer through this. The reply is sent as "&lt;module id&gt;.result" and carries the
    /// request's id, so a client can match it to its request.
    /// </summary>
    protected delegate Task Reply(bool ok, string message = "", JsonObject? extra = null);

    protected sealed override async Task OnStartAsync()
    {
        // Each module keeps its sign-in in its own data folder; one left by an older release is moved in first.
        var dir = Path.Combine(Context.DataDir, "signin");
        MoveFromIntegrations(dir);

        // Accounts is assigned before Paint runs, because Paint reads the account through it.
        var accounts = new AccountManager(dir, "SolvaRo", SolvaRo.Core.HubInfo.Version, Context.Log, () => Provider);
        accounts.Changed += OnChanged;
        accounts.Start();
        Accounts = accounts;
        Paint();

        await OnConnectStartAsync();
    }

    protected sealed override async Task OnStopAsync()
    {
        // The host's stop hook runs inside try so that cancelling and unsubscribing still happen
        // if it throws. Setting Accounts to null makes later messages get the "is off" reply and
        // later actions do nothing.
        try { await OnConnectStopAsync(); }
        finally
        {
            var accounts = Accounts;
            if (accounts is not null)
            {
                // Any sign-in still waiting is cancelled, and unsubscribing keeps later Changed
                // events from reaching a stopped module.
                accounts.Cancel(P);
                accounts.Changed -= OnChanged;
            }
            Accounts = null;
        }
    }

    /// <summary>An older release kept sign-ins in a shared accounts folder beside this module's data.
    /// Where this module has no sign-in of its own yet, that one is moved over rather than making someone
    /// connect again. Nothing else in that folder is touched.</summary>
    void MoveFromIntegrations(string dir)
    {
        try
        {
            var old = Path.Combine(Path.GetDirectoryName(Context.DataDir)!, "accounts", P + ".dat");
            var mine = Path.Combine(dir, P + ".dat");
            // The move happens only when the old file exists and no new one does, so a sign-in
            // already in this folder is never replaced. Any failure is logged and start carries on
            // without it.
            if (File.Exists(old) && !File.Exists(mine))
            {
                Directory.CreateDirectory(dir);
                File.Move(old, mine);
                Context.Log("moved the " + Provider.Name + " sign-in over from Integrations");
            }
        }
        catch (Exception ex)
        {
            Context.Log("could not move the old sign-in: " + ex.Message);
        }
    }

    void OnChanged(string id)
    {
        Paint();
        var account = Account;
        if (account is null) return;
        // The clone is needed because a JsonNode can belong to only one parent. The broadcast is
        // not awaited, and an exception from the host's hook is logged so that it can't stop later
        // change handling.
        _ = BroadcastAsync(new JsonObject { ["type"] = Info.Id + ".account", ["account"] = account.DeepClone() });
        try { OnAccountChanged(account); } catch (Exception ex) { Context.Log("account changed: " + ex.Message); }
    }

    /// <summary>Every module shows its sign-in state the same way, so the words are kept together here
    /// rather than copied into each host.</summary>
    protected virtual void Paint()
    {
        var account = Account;
        var status = account?["status"]?.GetValue<string>() ?? "";
        // A missing account or status gives "", which falls to the default case: the account's
        // message if it has one, otherwise "Not connected".
        switch (status)
        {
            case "ready":
                SetStatus(ModuleState.Running, ConnectedAs(account!));
                break;

            case "pending":
                var code = account?["code"];
                // For a user code such as ABCD the line reads "Enter ABCD at " plus the trimmed
                // host and path. Without a code it only says approval is awaited.
                SetStatus(ModuleState.Idle, code?["userCode"]?.GetValue<string>() is { Length: > 0 } c
                    ? "Enter " + c + " at " + Host(code["uri"]?.GetValue<string>())
                    : "Waiting for you to approve in " + Provider.Name);
                break;

            case "expired":
                SetStatus(ModuleState.Error, account?["message"]?.GetValue<string>() is { Length: > 0 } m
                    ? m : Provider.Name + " signed you out. Connect again.");
                break;

            case "unavailable":
                SetStatus(ModuleState.Idle, Provider.Name + " sign-in comes in an update");
                break;

            default:
                SetStatus(ModuleState.Idle, account?["message"]?.GetValue<string>() is { Length: > 0 } msg
                    ? msg : "Not connected");
                break;
        }
    }

    /// <summary>The status line for a ready account: the server's name for a per-server provider,
    /// otherwise the login the account is connected as.</summary>
    protected virtual string ConnectedAs(JsonObject account)
    {
        var user = account["user"];
        // Per-server accounts show the server's user name, or the provider name when the account
        // has no name.
        if (account["perServer"]?.GetValue<bool>() == true) return "Connected to " + (user?["name"]?.GetValue<string>() ?? Provider.Name);
        var login = user?["login"]?.GetValue<string>();
        return login is { Length: > 0 } ? "Connected as @" + login : "Connected";
    }

    /// <summary>
    /// An absolute URL gives its host plus its path with trailing slashes removed, so a path of
    /// "/device/" shows as "/device". A value that can't be parsed comes back unchanged, and null
    /// gives "".
    /// </summary>
    static string Host(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host + u.AbsolutePath.TrimEnd('/') : url ?? "";

    protected override async Task OnConnectedAsync(HubClient client)
    {
        await client.SendAsync(new JsonObject { ["type"] = Info.Id + ".account", ["account"] = Account });
        await OnClientReadyAsync(client);
    }

    /// <summary>
    /// Returns null when the key is missing or its value isn't a string, so a number sent as
    /// "server" counts as absent.
    /// </summary>
    static string? Str(JsonNode msg, string key) => msg[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    protected sealed override async Task OnMessageAsync(HubClient client, JsonNode msg)
    {
        var type    = msg["type"]?.GetValue<string>() ?? "";
        var pre     = Info.Id + ".";
        // Only types with this module's id and a dot in front are handled. If the id were m,
        // "m.connect" gives what = "connect".
        if (!type.StartsWith(pre)) return;
        var what    = type[pre.Length..];
        // The id is cloned because the original node still belongs to msg and could not be put
        // into the reply.
        var id      = msg["id"]?.DeepClone();
        Task Reply(bool ok, string message = "", JsonObject? extra = null)
        {
            var reply = extra ?? new JsonObject();
            reply["type"] = pre + "result";
            reply["id"] = id;
            reply["ok"] = ok;
            reply["message"] = message;
            return client.SendAsync(reply);
        }

        if (Accounts is not { } accounts) { await Reply(false, Info.Name + " is off in SolvaRo."); return; }

        // Signing in or changing a connection is never taken from a browser preview: whoever controls what
        // loads into the preview could otherwise plant such a message.
        if (what is "connect" or "cancel" or "disconnect" or "open" or "discover")
            if (client.ViaDeveloperMode) { await Reply(false, "A browser preview can't sign in to " + Provider.Name + "."); return; }

        switch (what)
        {
            case "account":
                await Reply(true, "", new JsonObject { ["account"] = Account });
                break;

            case "connect":
                // By default the browser is opened unless the message sends open: false. A server
                // and a token can come with the request.
                var (ok, err, acc) = await accounts.Connect(P, msg["open"]?.GetValue<bool>() ?? true,
                    Str(msg, "server"), Str(msg, "token"));
                await Reply(ok, err ?? "", new JsonObject { ["account"] = acc });
                break;

            case "discover":
                // Providers that aren't per-server always get an empty list, and the manager is
                // not asked.
                var found = new JsonObject { ["servers"] = Provider.PerServer ? await accounts.Discover(P) : new JsonArray() };
                await Reply(true, "", found);
                break;

            case "cancel":
                accounts.Cancel(P);
                await Reply(true);
                break;

            case "disconnect":
                await accounts.Disconnect(P);
                await Reply(true);
                break;

            // An open naming a link is the host's own (a page in its service), not the sign-in page.
            case "open" when Str(msg, "url") is not null:
                // The lambda adapts the local Reply function to the protected Reply delegate that
                // hosts receive.
                await OnModuleMessageAsync(client, what, msg, (o, m, e) => Reply(o, m, e));
                break;

            case "open":
                if (SignInPage() is { } url) { accounts.OpenBrowser(url); await Reply(true); }
                else await Reply(false, "There's no sign-in waiting.");
                break;

            default:
                await OnModuleMessageAsync(client, what, msg, (o, m, e) => Reply(o, m, e));
                break;
        }
    }

    /// <summary>The page to open for a pending sign-in, handed out only when it's https, or http for a
    /// per-server provider: a client opens whatever the hub sends it.</summary>
    string? SignInPage()
    {
        // A code's qr link is preferred over its url. With neither, "" fails both prefix checks
        // and gives null.
        var url = Account?["code"]?["qr"]?.GetValue<string>() ?? Account?["code"]?["url"]?.GetValue<string>() ?? "";
        return url.StartsWith("https://") || Provider.PerServer && url.StartsWith("http://") ? url : null;
    }


    public override IReadOnlyList<KeyValuePair<string, string>> Details
    {
        get
        {
            var a = Account;
            if (a is null) return Array.Empty<KeyValuePair<string, string>>();
            var rows = new List<KeyValuePair<string, string>>();
            var user = a["user"];
            // Rows depend on status. An account with status "expired" or no status falls to the
            // default "Not connected" row.
            switch (a["status"]?.GetValue<string>())
            {
                case "ready":
                    if (a["perServer"]?.GetValue<bool>() == true)
                    {
                        rows.Add(new(Provider.Name, user?["name"]?.GetValue<string>() ?? "Connected"));
                        rows.Add(new("Address", a["server"]?.GetValue<string>() ?? ""));
                    }
                    else
                    {
                        rows.Add(new("Account", "@" + user?["login"]?.GetValue<string>()));
                        // Name is shown only when it is non-empty and differs from the login, so
                        // it never repeats the Account row.
                        if (user?["name"]?.GetValue<string>() is { Length: > 0 } n && n != user["login"]?.GetValue<string>())
                            rows.Add(new("Name", n));
                    }
                    // The date is shown in local time, for example "Mar 4, 2024". A missing or
                    // unparsable connectedAt leaves the row out.
                    if (DateTimeOffset.TryParse(a["connectedAt"]?.GetValue<string>(), out var at))
                        rows.Add(new("Connected", at.ToLocalTime().ToString("MMM d, yyyy")));
                    if (a["missing"] is JsonArray missing && missing.Count > 0)
                        rows.Add(new("Access", "Connect again to allow the newest features"));
                    break;

                case "pending":
                    var code = a["code"]?["userCode"]?.GetValue<string>();
                    if (code is { Length: > 0 })
                    {
                        rows.Add(new("Code", code));
                        rows.Add(new("Enter it at", Host(a["code"]?["uri"]?.GetValue<string>())));
                    }
                    else rows.Add(new(Provider.Name, "Waiting for you to approve in the browser"));
                    break;

                case "unavailable":
                    rows.Add(new(Provider.Name, "Coming in an update"));
                    break;

                default:
                    rows.Add(new(Provider.Name, "Not connected"));
                    break;
            }
            return rows;
        }
    }

    public override IReadOnlyList<ModuleAction> Actions
    {
        get
        {
            var account = Account;
            var status = account?["status"]?.GetValue<string>() ?? "";
            var actions = new List<ModuleAction>();
            switch (status)
            {
                case "ready":
                    // Reconnecting to grant missing access is offered only to providers that
                    // aren't per-server. The manage link appears only for an https URL, the same
                    // check RunActionAsync makes before opening it.
                    if (account!["missing"] is JsonArray missing && missing.Count > 0 && !Provider.PerServer)
                        actions.Add(new("connect", "Connect again", "plug", Primary: true));
                    if (account!["manageUrl"]?.GetValue<string>() is { Length: > 0 } manage && manage.StartsWith("https://"))
                        actions.Add(new("manage", "Manage on " + Provider.Name, "external-link"));
                    actions.Add(new("disconnect", "Disconnect", "log-out", Danger: true));
                    break;

                case "pending":
                    if (SignInPage() is not null) actions.Add(new("open", "Open the sign-in page", "external-link", Primary: true));
                    actions.Add(new("cancel", "Cancel", "x"));
                    break;

                case "signedOut":
                case "expired":
                    // For per-server providers no connect action is offered here.
                    if (!Provider.PerServer)
                        actions.Add(new("connect", "Connect " + Provider.Name, "plug", Primary: true));
                    break;

                default:
                    break;
            }
            return actions;
        }
    }

    public override async Task RunActionAsync(string actionId, ModuleContext context)
    {
        // Actions do nothing once the module has stopped. A failed connect shows its message as an
        // Error status, and open and manage repeat the checks Actions made, because the account
        // may have changed in between.
        if (Accounts is not { } accounts) return;
        switch (actionId)
        {
            case "connect":
                var (ok, message, _) = await accounts.Connect(P, openBrowser: true, null, null);
                if (!ok) SetStatus(ModuleState.Error, message!);
                break;
            case "open":
                if (SignInPage() is { } page) accounts.OpenBrowser(page);
                break;
            case "cancel":
                accounts.Cancel(P);
                break;
            case "disconnect":
                await accounts.Disconnect(P);
                break;
            case "manage":
                if (Account?["manageUrl"]?.GetValue<string>() is { Length: > 0 } manage && manage.StartsWith("https://")) accounts.OpenBrowser(manage);
                break;
        }
    }
}
