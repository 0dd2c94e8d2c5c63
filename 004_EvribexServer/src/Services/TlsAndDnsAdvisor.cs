namespace Evribex.Server.Services;

public sealed record TlsAdvisorDomainOptionDto(
    string Domain,
    int Priority,
    string Rationale);

public sealed record TlsSanSubdomainCheckDto(
    string FqdnFor,
    string State,
    string Detail);

/// <summary>
/// Record equality compares these lists by reference, so two records with the same entries are not
/// equal.
/// </summary>
public sealed record TlsDnsAdvisorRecordDto(
    string Type,
    string Host,
    string DnsIp,
    List<string> MxExchanges,
    List<string> XchDomains,
    bool ShowTxtToggle = false,
    string? DetectedValue = null,
    bool TxtToggleState = false);

/// <summary>
/// Optional parameters must stay after the required ones, so add any new optional member at the
/// end. The nullable lists stay null unless passed, so readers must handle null as well as empty.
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
