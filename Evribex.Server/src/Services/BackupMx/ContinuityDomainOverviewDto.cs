namespace Evribex.Server.Services.BackupMx;

using Evribex.Storage.BackupMx;

/// <summary>
/// Per-domain (MailboxDomain) continuity overview for the dashboard/Portal pages:
/// setup status + the policy + the admin's own domain's queue. These are the values an admin in
/// Portal/Dashboard copies into Microsoft 365 and their registrar when adding a domain.
/// </summary>
public sealed record ContinuityDomainOverviewDto(
    Guid DomainId,
    string DomainName,
    string Mode,
    bool EmergencyActive,
    DateTimeOffset? EmergencyActivatedAtUtc,
    int AutoActivateMinutes,
    int ShadowRetentionDays,
    bool RequireMicrosoftIp,
    string JournalAddress,
    string JournalPowerShellCommand,
    string DkimSelector,
    string DkimDnsRecordName,
    string DkimDnsRecordValue,
    string SpfSuggestedHint,
    ContinuityReadinessSummaryDto Readiness,
    BackupMxContinuityOutboxSummary OutboxSummary,
    IReadOnlyList<BackupMxContinuityOutboxItem> OutboxItems);
