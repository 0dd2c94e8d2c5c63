using Evribex.Security.Spam;

namespace Evribex.Server.Services;

/// <summary>Point-in-time snapshot of the shared <see cref="SpamFilterService"/> policy, for the admin.
/// Diagnostics dashboard. Includes the <see cref="PhishingBrandScore"/> / <see cref="SuspiciousLinkHostSuffixes"/>
/// phishing-content heuristic policy, the active DNS block-list controls
/// (<see cref="UrlDnsblZones"/> / <see cref="UrlDnsblHitScore"/>), and the per-sender internet-facts
/// signals (<see cref="EnableDomainAgeCheck"/>, <see cref="EnableReverseDnsCheck"/>),
/// the reported-versus-blocked <see cref="ReportedReputation"/> totals, the
/// <see cref="ActiveDefense"/> tarpit + auto-block policy, and the
/// <see cref="Antivirus"/> multi-engine scanning policy.</summary>
public sealed record SpamGuardSettingsSnapshotDto(bool EnableEmailAuthChecks, bool EnableGreylisting,
    int GreylistRetryDelaySeconds, double JunkScoreThreshold, double RejectScoreThreshold, bool TagSubjectOnJunk,
    string SubjectTagPrefix, bool EnableStructuralHeuristics, string[] DnsblZones, double DnsblHitScore,
    string[] AllowedSendersOrDomains, string[] BlockedSendersOrDomains, bool ClamAvEnabled, string ClamAvHost,
    int ClamAvPort, int TrainedSpamCount, int TrainedHamCount, int TrackedGreylistTriplets, string[] TrustedRelayCidrs,
    SpamExtensionsSnapshotDto? Extensions = null, bool EnablePhishingHeuristics = true, double PhishingBrandScore = 4.5,
    string[]? SuspiciousLinkHostSuffixes = null, string[]? UrlDnsblZones = null, double UrlDnsblHitScore = 4.0,
    bool EnableDomainAgeCheck = false, bool EnableReverseDnsCheck = false,
    ReportedSpamReputationStats? ReportedReputation = null, ActiveSpamDefenseOptions? ActiveDefense = null,
    MultiEngineAntivirusOptions? Antivirus = null, string[]? CustomSenderServices = null);
