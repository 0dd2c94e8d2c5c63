/*
 * Immutable record summarizing one message held for Dlp approval, with its findings, triggered
 * rules, status, expiry and any review details.
 */
using Evribex.Security.Outbound;

namespace Evribex.Server.Services;

/// <summary>
/// Review fields are nullable. Record equality compares the list properties by reference, not by
/// their contents.
/// </summary>
public sealed record DlpPendingApprovalSummaryDto(
    string PendingId,
    Guid? TenantId,
    string SenderEmail,
    IReadOnlyList<string> ExternalRecipients,
    string Subject,
    string? Channel,
    IReadOnlyList<DlpFinding> Findings,
    IReadOnlyList<string> TriggeredRuleIds,
    long OriginalSizeBytes,
    DlpApprovalStatus Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string? ReviewedBy,
    DateTimeOffset? ReviewedAtUtc,
    string? ReviewNote);
