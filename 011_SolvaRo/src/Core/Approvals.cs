/*
 * Keeps a capped list of pending approval requests that widgets wait on, and records each decision
 * in the settings. A widget calls Join to start or share a request, then WaitAsync, which ends
 * when Decide finishes the request, when Timeout passes, or when its token cancels. An allowed
 * widget gets a new random token, and only that token's hash is stored; Check later matches a
 * presented token by module and hash. A denied widget is stored by module, name and host instead.
 * Pending is guarded by locking on itself, and Changed is raised after joins, finishes and
 * revokes.
 */
using System.Security.Cryptography;
using System.Text;

namespace SolvaRo.Core;

/// <summary>
/// Which widgets may use a module that asks for approval. An approved widget keeps a token whose
/// hash is stored in the settings; a denied one is remembered by module, name and host.
/// </summary>
public static class Approvals
{
    /// <summary>How long a request waits for an answer in the hub.</summary>
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// This cap only stops new requests; joining a request that is already waiting still succeeds.
    /// </summary>
    private const int MaxPending = 10;

    private static readonly List<ApprovalRequest> Pending = [];
    public static event Action? Changed;

    public static IReadOnlyList<ApprovalRequest> PendingRequests { get { lock (Pending) return Pending.ToList(); } }

    public static bool Check(string module, string? token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        // The token is hashed the same way Decide stored it, so the comparison is against the
        // uppercase hex digest.
        var hash = Hash(token);
        var hit = false;
        // The lookup runs inside Settings.Update so a hit also records LastSeen.
        Settings.Update(s =>
        {
            var w = s.Approvals.FirstOrDefault(a => a.Module.Equals(module, StringComparison.OrdinalIgnoreCase) && a.TokenHash == hash);
            if (w is null) return;
            w.LastSeen = DateTime.Now;
            hit = true;
        });
        return hit;
    }

    public static bool IsDenied(string module, string name, string host) =>
        Settings.Current.Denied.Any(d => Same(d.Module, module) && Same(d.Name, name) && Same(d.Host, host));

    /// <summary>The same widget asking again joins its waiting request; null when too many wait.</summary>
    public static ApprovalRequest? Join(string module, string moduleName, string widget, string host)
    {
        ApprovalRequest? r;
        lock (Pending)
        {
            r = Pending.FirstOrDefault(p => Same(p.Module, module) && Same(p.WidgetName, widget) && Same(p.Host, host));
            if (r is null)
            {
                if (Pending.Count >= MaxPending) return null;
                // The code is four zero-padded digits, e.g. 42 becomes "0042".
                r = new ApprovalRequest
                {
                    Module = module, ModuleName = moduleName, WidgetName = widget, Host = host,
                    Code = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4"),
                };
                Pending.Add(r);
            }
            // Waiters counts the callers sharing this request; the cancel path in WaitAsync counts
            // it back down.
            r.Waiters++;
        }
        Raise();
        return r;
    }

    /// <summary>The token when allowed; null when denied, lapsed or cancelled.</summary>
    public static async Task<string?> WaitAsync(ApprovalRequest request, CancellationToken ct)
    {
        try
        {
            // If Finish completes the request with any outcome other than Allowed, the result is
            // false and null is returned.
            var allowed = await request.Decision.Task.WaitAsync(Timeout, ct);
            return allowed ? request.Token : null;
        }
        catch (TimeoutException)
        {
            Finish(request, ApprovalOutcome.Lapsed);
            return null;
        }
        catch (OperationCanceledException)
        {
            // The last widget to leave takes its request with it.
            bool last;
            // With two waiters, the first cancel leaves 1 and the second reaches 0, so only the
            // last one finishes the request.
            lock (Pending) last = --request.Waiters <= 0;
            if (last) Finish(request, ApprovalOutcome.Cancelled);
            return null;
        }
    }

    public static void Decide(string requestId, bool allow)
    {
        ApprovalRequest? r;
        lock (Pending) r = Pending.FirstOrDefault(p => p.Id == requestId);
        // An unknown or already finished id is ignored.
        if (r is null) return;
        if (allow)
        {
            // 24 random bytes give 48 lowercase hex characters, and only their hash goes into the
            // settings.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            // The token is set before Finish completes Decision, so WaitAsync reads it once it
            // wakes.
            r.Token = token;
            Settings.Update(s => s.Approvals.Add(new ApprovedWidget { Module = r.Module, Name = r.WidgetName, TokenHash = Hash(token) }));
        }
        else
            Settings.Update(s => s.Denied.Add(new DeniedWidget { Module = r.Module, Name = r.WidgetName, Host = r.Host }));
        Finish(r, allow ? ApprovalOutcome.Allowed : ApprovalOutcome.Denied);
    }

    /// <summary>Every widget of the module asks again, denied ones included.</summary>
    public static void Revoke(string module)
    {
        Settings.Update(s =>
        {
            s.Approvals.RemoveAll(a => Same(a.Module, module));
            s.Denied.RemoveAll(d => Same(d.Module, module));
        });
        Raise();
    }

    public static int CountFor(string module) => Settings.Current.Approvals.Count(a => Same(a.Module, module));
    public static int DeniedFor(string module) => Settings.Current.Denied.Count(d => Same(d.Module, module));

    private static void Finish(ApprovalRequest r, ApprovalOutcome outcome)
    {
        lock (Pending)
        {
            // A false Remove means another path already finished the request, so the outcome is
            // set once and Changed is not raised twice.
            if (!Pending.Remove(r)) return;
            r.Outcome = outcome;
        }
        r.Decision.TrySetResult(outcome == ApprovalOutcome.Allowed);
        Raise();
    }

    private static void Raise()
    {
        // A throwing handler is only logged, so it cannot break Join, Finish or Revoke.
        try { Changed?.Invoke(); } catch (Exception ex) { Log.Write($"approvals: {ex.Message}"); }
    }

    private static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
    private static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
