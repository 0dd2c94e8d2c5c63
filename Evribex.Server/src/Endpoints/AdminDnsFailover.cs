/*
 * Immutable records carry DNS failover settings: provider, zone, token, record names, timing and
 * health-check thresholds, plus optional per-node addresses.
 */
using System.Collections.Generic;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Enabled defaults to true when omitted at construction.
/// </summary>
public sealed record DnsFailoverNodeDto(
    string Name,
    string Ipv4,
    string Ipv6,
    bool Enabled = true);

/// <summary>
/// Nodes defaults to null, not an empty list, when omitted.
/// </summary>
public sealed record UpdateDnsFailoverDto(
    bool Enabled,
    string Provider,
    string Zone,
    string ApiToken,
    List<string> RecordNames,
    int Ttl = 60,
    int IntervalSeconds = 30,
    int FailThreshold = 3,
    int RecoverThreshold = 5,
    bool CheckSmtp = true,
    bool CheckHttps = true,
    List<DnsFailoverNodeDto>? Nodes = null);
