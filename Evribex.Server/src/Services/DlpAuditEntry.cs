/*
 * Immutable record of one Dlp audit event: sender, recipients, subject, the action taken, its
 * outcome and the findings behind it.
 */
using Evribex.Security.Outbound;

namespace Evribex.Server.Services;

/// <summary>
/// The last four parameters default to null, so callers can leave out whichever approval, transfer,
/// actor or detail values don't apply.
/// </summary>
public sealed record DlpAuditEntry(
    string EventId,
    DateTimeOffset TimestampUtc,
    Guid? TenantId,
    string SenderEmail,
    IReadOnlyList<string> Recipients,
    string Subject,
    string? Channel,
    DlpAction Action,
    string Outcome,
    IReadOnlyList<DlpFinding> Findings,
    string? PendingApprovalId = null,
    string? SecureShareTransferId = null,
    string? ActorEmail = null,
    string? Detail = null);
