/*
 * Records carry the result of a DNSBL check on one IPv4 address: a summary with the resolution
 * source, listed count and overall status, plus one result per zone.
 */
using System.Security.Cryptography;
using Npgsql;

namespace Evribex.Server.Services;

public sealed record DnsblZoneCheckDto(
    string Zone,
    string Provider,
    string Status,
    IReadOnlyList<string> ReturnedAddresses,
    string TxtReason,
    int LatencyMs);

public sealed record OutboundDnsblCheckResponseDto(
    DateTimeOffset CheckedAtUtc,
    string CheckedIpv4,
    string ResolvedFrom,
    int ListedCount,
    string OverallStatus,
    IReadOnlyList<DnsblZoneCheckDto> Zones);
