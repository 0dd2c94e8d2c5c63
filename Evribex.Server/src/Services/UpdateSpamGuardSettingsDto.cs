namespace Evribex.Server.Services;

using Evribex.Security.Spam;

/// <summary>
/// Partial-update payload for <see cref="SpamGuardSettings"/>. Every field is nullable so the
/// admin UI can post just the values the operator changed.
/// </summary>
public sealed record UpdateSpamGuardSettingsDto(
    bool? EnableEmailAuthChecks = null,
    bool? EnableGreylisting = null,
    int? GreylistRetryDelaySeconds = null,
    double? JunkScoreThreshold = null,
    double? RejectScoreThreshold = null,
    bool? TagSubjectOnJunk = null,
    string? SubjectTagPrefix = null,
    bool? EnableStructuralHeuristics = null,
    string[]? DnsblZones = null,
    double? DnsblHitScore = null,
    string[]? AllowedSendersOrDomains = null,
    string[]? BlockedSendersOrDomains = null,
    bool? ClamAvEnabled = null,
    string? ClamAvHost = null,
    int? ClamAvPort = null,
    string[]? TrustedRelayCidrs = null,
    SpamExtensionsUpdateDto? Extensions = null,
    bool? EnablePhishingHeuristics = null,
    double? PhishingBrandScore = null,
    string[]? SuspiciousLinkHostSuffixes = null,
    string[]? UrlDnsblZones = null,
    double? UrlDnsblHitScore = null,
    bool? EnableDomainAgeCheck = null,
    bool? EnableReverseDnsCheck = null,
    ActiveSpamDefenseOptions? ActiveDefense = null,
    MultiEngineAntivirusOptions? Antivirus = null,
    string[]? CustomSenderServices = null);
