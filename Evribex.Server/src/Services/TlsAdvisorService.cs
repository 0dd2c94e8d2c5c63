using System;
using System.Collections.Generic;

namespace Evribex.Server.Services;

/// <summary>A live, user-scoped options row for the Advisor's domain dropdown.</summary>
public sealed record TlsAdvisorDomainOptionDto(Guid Id, string Name, bool IsAlias);

/// <summary>Per-SAN-subdomain DNS/TLS health-check result for the Advisor.</summary>
public sealed record TlsSanSubdomainCheckDto(
    string Host,
    string? RoleKey,
    string Tier,
    string RecordType,
    string RecordHost,
    string RecordValue,
    string? Protocols,
    bool DefaultSelected,
    string DnsStatus,
    IReadOnlyList<string> ResolvedIps,
    string? ResolvedCname,
    bool PointsToMailServer,
    bool TlsCovered,
    bool TlsTrustedCa,
    DateTimeOffset? TlsValidUntilUtc);

/// <summary>One row of the DNS work list.</summary>
public sealed record TlsDnsAdvisorRecordDto(
    string Category,
    string Type,
    string Host,
    string Value,
    string PurposeKey,
    bool Required,
    string LiveStatus,
    string? LiveValue);
