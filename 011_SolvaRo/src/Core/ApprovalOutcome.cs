/*
 * Names the five outcomes an approval can have.
 */
namespace SolvaRo.Core;

/// <summary>
/// Pending is first, so a default value reads as Pending.
/// </summary>
public enum ApprovalOutcome { Pending, Allowed, Denied, Lapsed, Cancelled }
