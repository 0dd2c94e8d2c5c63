using Evribex.Security.Outbound;

namespace Evribex.Server.Services
{
    /// <summary>
    /// Outcome of enforcing the outbound DLP policy on a message.
    /// </summary>
    public sealed record DlpEnforcementResult(
        bool Allowed,
        DlpAction Action,
        bool ModifiedMime,
        bool Quarantined,
        IReadOnlyList<DlpFinding> Findings,
        IReadOnlyList<string> TriggeredRuleIds,
        string? ErrorCode = null,
        string? ErrorMessage = null,
        string? PendingApprovalId = null,
        string? SecureShareTransferId = null,
        string? SecureShareUrl = null,
        bool EncryptionSatisfied = false);

    /// <summary>
    /// Draft-check result returned to the frontend, with policy knobs
    /// (CanSendAnyway etc.) so the UI decides what to show.
    /// </summary>
    public sealed record DlpDraftCheckResultDto(
        bool PolicyEnabled,
        DlpAction Action,
        bool HasExternalRecipients,
        IReadOnlyList<string> ExternalRecipients,
        IReadOnlyList<DlpFinding> Findings,
        IReadOnlyList<string> TriggeredRuleIds,
        bool CanSendAnyway,
        bool CanSendAsSecureShare,
        bool HasSensitiveAttachments,
        bool HasSensitiveBodyOrSubject,
        bool EncryptionSatisfied,
        string? Message,
        long ScanDurationMs);
}
