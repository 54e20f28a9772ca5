/*
 * Base class for hub modules: it runs a start/stop lifecycle around overridable hooks and
 * publishes status changes. It keeps a lock-guarded list of connected WebSocket clients and runs
 * each client session. RunClientAsync sends hub.hello and, if RequiresApproval is true, runs the
 * approval handshake. It then registers the client and passes each received message to
 * OnMessageAsync until the loop ends, and unregisters it afterwards. StopAsync closes the clients
 * in a snapshot before OnStopAsync runs. Subclasses override the On* hooks and the virtual
 * properties.
 */
using System.Text.Json.Nodes;

namespace SolvaRo.Modules;

/// <summary>
/// A module holds zero or more open WebSocket clients and the HTTP endpoints of its own path.
/// </summary>
public abstract class HubModule : IHubModule
{
    public abstract ModuleInfo Info { get; }
    public ModuleStatus Status => _status;
    public event Action? StatusChanged;
    protected ModuleContext Context { get; private set; } = null!;
    public bool IsRunning { get; private set; }

    /// <summary>Protocol generation this module was written against.</summary>
    public virtual int ApiVersion => 1;

    /// <summary>Whether each client must get an approval before it may use this module.</summary>
    public virtual bool RequiresApproval => false;

    public virtual IReadOnlyList<KeyValuePair<string, string>> Details => [];

    /// <summary>The module's own buttons.</summary>
    public virtual IReadOnlyList<ModuleAction> Actions => [];
    public virtual Task RunActionAsync(string actionId, ModuleContext context) => Task.CompletedTask;

    /// <summary>Custom-URL schemes this module takes.</summary>
    public virtual IReadOnlyList<string> Schemes => [];

    /// <summary>
    /// A URL arrived on the module's scheme: <paramref name="url"/> is the whole address, scheme and all.
    /// </summary>
    public virtual Task OnUrlAsync(string url, ModuleContext context) => Task.CompletedTask;

    /// <summary>One-time provisioning.</summary>
    public virtual Task InstallAsync(ModuleContext context) => Task.CompletedTask;

    /// <summary>The inverse of <see cref="InstallAsync"/>.</summary>
    public virtual Task UninstallAsync(ModuleContext context) => Task.CompletedTask;
    public async Task StartAsync(ModuleContext context)
    {
        // Context must be set before OnStartAsync runs so the hook can use it; until the first
        // start it is null, which is why RunClientAsync logs through Context?.
        Context = context;
        SetStatus(ModuleState.Starting, "Starting");
        // If OnStartAsync throws, the exception propagates, IsRunning stays false and the status
        // is left at Starting.
        await OnStartAsync();
        // OnStartAsync may already have reached Running, or failed with Error; do not erase either.
        IsRunning = true;
        if (_status.State == ModuleState.Starting) SetStatus(ModuleState.Running, "Running");
    }
    public async Task StopAsync()
    {
        // IsRunning is cleared first, and clients are closed with 1001 from a snapshot because the
        // live list can change while each close is awaited.
        IsRunning = false;
        foreach (var client in ClientsSnapshot())
            await client.CloseAsync(1001, "Module stopped");
        await OnStopAsync();
        SetStatus(ModuleState.Stopped, "Off");
    }
    protected virtual Task OnStartAsync() => Task.CompletedTask;
    protected virtual Task OnStopAsync() => Task.CompletedTask;
    protected void SetStatus(ModuleState state, string message, string? detail = null)
    {
        _status = new ModuleStatus(state, message, detail);
        // Listener exceptions are swallowed so a failing subscriber cannot break a state change;
        // _status is replaced before the event fires, so handlers read the new value.
        try { StatusChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// A copy: later connects or disconnects do not change a list already returned.
    /// </summary>
    public IReadOnlyList<HubClient> Clients => ClientsSnapshot();

    /// <summary>
    /// Runs one WebSocket session to the end, including the hello and the message loop.
    /// </summary>
    internal async Task RunClientAsync(HubClient client, CancellationToken ct)
    {
        // The hello goes out before any approval, so the client learns from "auth" whether it must
        // send hub.auth.
        await client.SendAsync(new JsonObject
        {
            ["type"] = "hub.hello",
            ["hub"] = SolvaRo.Core.HubInfo.Version,
            ["module"] = Info.Id,
            ["version"] = ModuleHost.VersionOf(this),
            ["api"] = ApiVersion,
            ["auth"] = RequiresApproval ? "approval" : "none",
        });
        // A client that fails approval is never added to _clients, so it gets no broadcasts and no
        // OnConnectedAsync call.
        if (RequiresApproval && !await ApproveAsync(client, ct)) return;

        lock (_gate) _clients.Add(client);
        try
        {
            // Exceptions from the hooks or the receive loop, including cancellation through ct,
            // are logged rather than rethrown.
            try
            {
                await OnConnectedAsync(client);
                await client.ReceiveLoopAsync(msg => OnMessageAsync(client, msg), ct);
            }
            catch (Exception ex) { Context?.Log($"client {client.Id}: {ex.Message}"); }
        }
        finally
        {
            // Removal happens however the session ends, and before OnDisconnectedAsync, so the
            // hook no longer finds the client in Clients.
            lock (_gate) _clients.Remove(client);
            try { await OnDisconnectedAsync(client); }
            catch (Exception ex) { Context?.Log($"disconnect: {ex.Message}"); }
        }
    }

    /// <summary>Runs the approval handshake on an open WebSocket and reports whether to carry on.</summary>
    private async Task<bool> ApproveAsync(HubClient client, CancellationToken ct)
    {
        // Anything but a message whose type is hub.auth, including a null result after the
        // 30-second wait, closes the socket with 4401.
        var first = await client.ReceiveOneAsync(TimeSpan.FromSeconds(30), ct);
        if (first?["type"]?.GetValue<string>() != "hub.auth")
        {
            await client.CloseAsync(4401, "Send hub.auth first");
            return false;
        }
        var token = first["token"]?.GetValue<string>();
        // The name is trimmed, an empty name becomes "A widget", and a longer name is cut to its
        // first 60 characters.
        var name = (first["name"]?.GetValue<string>() ?? "").Trim();
        if (name.Length == 0) name = "A widget";
        if (name.Length > 60) name = name[..60];

        // A token that Approvals.Check accepts lets the client in at once, with an ok reply and no
        // new token.
        if (SolvaRo.Core.Approvals.Check(Info.Id, token))
        {
            await client.SendAsync(new JsonObject { ["type"] = "hub.auth", ["state"] = "ok" });
            return true;
        }
        // A widget name and host that were denied before are refused before any request is queued.
        if (SolvaRo.Core.Approvals.IsDenied(Info.Id, name, client.Host))
        {
            await client.SendAsync(new JsonObject { ["type"] = "hub.auth", ["state"] = "denied" });
            await client.CloseAsync(4403, "Denied in SolvaRo");
            return false;
        }

        // Join returning null means no request was queued, and the client is closed with 4403.
        var request = SolvaRo.Core.Approvals.Join(Info.Id, Info.Name, name, client.Host);
        if (request == null)
        {
            await client.CloseAsync(4403, "Too many widgets are waiting for approval");
            return false;
        }
        await client.SendAsync(new JsonObject { ["type"] = "hub.auth", ["state"] = "pending", ["code"] = request.Code });

        // While waiting, also notice a widget that gave up.
        string? issued;
        // The watcher cancels the linked wait once the client is gone, so WaitAsync ends early.
        // Afterwards stopWatching ends the watcher, and it is awaited before both sources are
        // disposed. The ObjectDisposedException catch covers a Cancel that loses that race.
        using (var stopWatching = new CancellationTokenSource())
        using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            var watch = client.WhenGoneAsync(stopWatching.Token)
                .ContinueWith(
                    _ =>
                    {
                        try { wait.Cancel(); }
                        catch (ObjectDisposedException) { }
                    },
                    TaskScheduler.Default);
            issued = await SolvaRo.Core.Approvals.WaitAsync(request, wait.Token);
            stopWatching.Cancel();
            await watch;
        }

        // This fails when no token was issued or when the socket closed during the wait.
        if (issued == null || !client.IsOpen)
        {
            // An open client is told "denied" or "timeout"; a Lapsed outcome also gets its own
            // close reason.
            if (request.Outcome is SolvaRo.Core.ApprovalOutcome.Denied or SolvaRo.Core.ApprovalOutcome.Lapsed && client.IsOpen)
                await client.SendAsync(new JsonObject
                    { ["type"] = "hub.auth", ["state"] = request.Outcome == SolvaRo.Core.ApprovalOutcome.Denied ? "denied" : "timeout" });
            await client.CloseAsync(4403, request.Outcome == SolvaRo.Core.ApprovalOutcome.Lapsed ? "No answer in SolvaRo" : "Not approved in SolvaRo");
            return false;
        }
        // The issued token goes back with ok, so a later hub.auth can present it to
        // Approvals.Check.
        await client.SendAsync(new JsonObject { ["type"] = "hub.auth", ["state"] = "ok", ["token"] = issued });
        return true;
    }

    internal Task HandleHttpAsync(HubRequest request) => OnHttpAsync(request);

    protected async Task BroadcastAsync(object message)
    {
        // The message is encoded once and the same bytes are sent to every client in the snapshot.
        var bytes = HubClient.Encode(message);
        foreach (var client in ClientsSnapshot()) await client.SendRawAsync(bytes);
    }

    protected virtual Task OnConnectedAsync(HubClient client) => Task.CompletedTask;
    protected virtual Task OnMessageAsync(HubClient client, JsonNode message) => Task.CompletedTask;
    protected virtual Task OnDisconnectedAsync(HubClient client) => Task.CompletedTask;
    protected virtual Task OnHttpAsync(HubRequest request) => Task.CompletedTask;

    /// <summary>
    /// The list is copied under the lock so callers can iterate and await without holding _gate.
    /// </summary>
    private List<HubClient> ClientsSnapshot() { lock (_gate) return new List<HubClient>(_clients); }
    private readonly object _gate = new();
    private readonly List<HubClient> _clients = new();
    private ModuleStatus _status = ModuleStatus.Off;
}
