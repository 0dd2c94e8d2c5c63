/*
 * Two immutable records carry an outbound delivery test request and per-MX diagnostic results;
 * omitted request options default to null or false.
 */
using System.Collections.Generic;

namespace Evribex.Server.Services;

public sealed record OutboundDeliveryTestRequestDto(
    string RecipientOrDomain,
    bool TestRcptTo = false,
    string? ExplicitHost = null,
    int? ExplicitPort = null,
    string? SenderAddress = null);

/// <summary>
/// Each MX entry holds its addresses as separate IPv4 and IPv6 string lists, plus one PTR name.
/// </summary>
public sealed record OutboundMxRecordDiagnosticDto(
    int Preference,
    string Exchange,
    IReadOnlyList<string> Ipv4,
    IReadOnlyList<string> Ipv6,
    string PrimaryPtr);
