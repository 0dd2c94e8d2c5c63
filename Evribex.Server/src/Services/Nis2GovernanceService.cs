using System.Security.Cryptography;
using System.Text.Json;

namespace Evribex.Server.Services;

/// <summary>
/// BSI incident dossier for the German NIS-2 reporting pipeline. It holds the early-warning,
/// notification and final-report deadlines and the incident details, along with failed-login
/// counts, top attacking IPs, phishing reports and the state of the audit chain.
/// </summary>
public sealed record BsiIncidentDossierDto(
    string Id,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset DetectedAtUtc,
    DateTimeOffset EarlyWarning24hDeadlineUtc,
    DateTimeOffset Notification72hDeadlineUtc,
    DateTimeOffset FinalReport30dDeadlineUtc,
    string CreatedBy,
    string Stage,
    string Severity,
    string Title,
    string EntityCategory,
    string OrganizationName,
    string CsirtAuthority,
    bool SuspectedMaliciousOrUnlawful,
    bool CrossBorderImpact,
    string Summary,
    string AffectedServices,
    string RootCauseAndVectors,
    string MitigationMeasures,
    int WindowHours,
    int FailedLogins24h,
    int FailedLogins30d,
    IReadOnlyList<IncidentIpStatDto> TopAttackingIps,
    int PhishingReportsInWindow,
    IReadOnlyList<string> TopImpersonatedBrands,
    bool AuditChainValid,
    string AuditChainHeadHash,
    IReadOnlyList<SecurityAuditEntry> CorrelatedAuditEntries);

/// <summary>
/// Mutable holder for NIS-2 governance data: settings, the list of incident dossiers and the last
/// storage scrub result. Lists and properties are settable, so callers share and replace them
/// without any locking here.
/// </summary>
internal sealed class Nis2GovernanceState
{
    /// <summary>
    /// Defaults until settings are stored: entity category "wichtig", empty organisation name, the
    /// BSI reporting office as authority, and the flag set to true.
    /// </summary>
    public Nis2GovernanceSettingsDto Settings { get; set; } = new Nis2GovernanceSettingsDto(
        "wichtig", "", "BSI (Deutschland) - NIS-2 Meldestelle", "", "", true, null, null, null, null);
    public List<BsiIncidentDossierDto> IncidentDossiers { get; set; } = [];
    /// <summary>
    /// Null until a first integrity scrub has run.
    /// </summary>
    public BlobIntegrityScrubReportDto? LastScrubReport { get; set; }
}
