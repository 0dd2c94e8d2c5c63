/*
 * Immutable records hold one node's polled metrics and certificate expiry details. The mutable
 * OpsHistoryPoint keeps nullable values, so a missing reading stays distinct from zero.
 */
namespace Evribex.Server.Services.Operations;

public sealed record OpsCertificateInfo(string Domain, double Days, DateTimeOffset NotAfterUtc);

/// <summary>One poll of this node's operational metrics.</summary>
public sealed record OpsSnapshot(
    string NodeId,
    DateTimeOffset AtUtc,
    IReadOnlyDictionary<string, double?> Values,
    IReadOnlyDictionary<string, int> Connections,
    IReadOnlyList<OpsCertificateInfo> Certificates,
    IReadOnlyDictionary<string, long> Totals,
    object Filters);

public sealed class OpsHistoryPoint
{
    public long T { get; set; }
    public Dictionary<string, double?> V { get; set; } = new();
}
