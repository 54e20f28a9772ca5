/*
 * Plain records for widget approvals: ApprovedWidget and DeniedWidget hold what was allowed or
 * refused for a module, and ApprovalRequest carries one pending request whose Decision task gets
 * the answer, with its time stamps taken in local time when the object is built.
 */
using System.Net.NetworkInformation;

namespace SolvaRo.Core;

public sealed class ApprovedWidget
{
    public string Module { get; set; } = "";
    public string Name { get; set; } = "";
    public string TokenHash { get; set; } = "";
    public DateTime Added { get; set; } = DateTime.Now;
    public DateTime LastSeen { get; set; } = DateTime.Now;
}

public sealed class DeniedWidget
{
    public string Module { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public DateTime At { get; set; } = DateTime.Now;
}

public sealed class ApprovalRequest
{
    /// <summary>
    /// Format "N" gives 32 hex digits with no dashes, and only the first 10 are kept as a short id.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N")[..10];
    public required string Module { get; init; }
    public required string ModuleName { get; init; }
    public required string WidgetName { get; init; }
    public required string Host { get; init; }
    public required string Code { get; init; }
    public DateTime At { get; } = DateTime.Now;

    internal string? Token { get; set; }
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Decision from running inline on the
    /// thread that sets the result.
    /// </summary>
    internal TaskCompletionSource<bool> Decision { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public ApprovalOutcome Outcome { get; internal set; }
    internal int Waiters { get; set; }
}
