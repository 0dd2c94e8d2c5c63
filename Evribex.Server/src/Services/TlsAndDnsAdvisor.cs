/*
 * Holds, as a single immutable positional record, the outcome of a check of a server host's DNS
 * setup and TLS certificate names: flags, address and name lists, per-domain and per-record
 * results, and a zone file text.
 */
namespace Evribex.Server.Services;

/// <summary>
/// The last seven parameters are optional, so callers may omit them; the four nullable lists
/// default to null rather than empty and need a null check before enumerating.
/// </summary>
public sealed record TlsAndDnsAdvisorResponseDto(
    DateTimeOffset CheckedAtUtc,
    bool LiveDnsChecked,
    string ServerHostName,
    IReadOnlyList<string> ServerIpv4,
    IReadOnlyList<string> ServerIpv6,
    string ReversePtrIpv4,
    bool FcrDnsValid,
    bool DnssecEnabled,
    string SelectedDomain,
    IReadOnlyList<TlsAdvisorDomainOptionDto> AvailableDomains,
    IReadOnlyList<string> ReadyAcmeSans,
    IReadOnlyList<string> RecommendedAcmeSans,
    IReadOnlyList<string> AllDomainsReadyAcmeSans,
    IReadOnlyList<string> AllDomainsRecommendedAcmeSans,
    IReadOnlyList<TlsSanSubdomainCheckDto> Subdomains,
    IReadOnlyList<TlsDnsAdvisorRecordDto> DnsRecords,
    string ZoneFileText,
    bool WildcardDnsDetected = false,
    IReadOnlyList<string>? WildcardDnsIps = null,
    IReadOnlyList<string>? WebmailHosts = null,
    string DnsResolverMode = "system",
    IReadOnlyList<string>? EffectiveDnsServers = null,
    IReadOnlyList<string>? AuthoritativeNameServers = null,
    bool UsedAuthoritativeDns = false);
