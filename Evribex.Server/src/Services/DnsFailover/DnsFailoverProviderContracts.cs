/*
 * Contracts for reading and replacing DNS record values and for probing failover nodes, keeping
 * providers and health checks behind interfaces.
 */
namespace Evribex.Server.Services.DnsFailover;

public interface IDnsFailoverProvider
{
    string Name { get; }

    Task<IReadOnlyList<string>> GetRecordValuesAsync(string zone, string fqdn, string type, CancellationToken ct);

    /// <summary>
    /// Takes the whole value list and one TTL for the record set.
    /// </summary>
    Task SetRecordValuesAsync(
        string zone,
        string fqdn,
        string type,
        IReadOnlyList<string> values,
        int ttl,
        CancellationToken ct);
}

/// <summary>Probes a failover node.</summary>
public interface IDnsFailoverProber
{
    Task<DnsFailoverProbeResult> ProbeAsync(DnsFailoverNode node, DnsFailoverSettings settings, CancellationToken ct);
}
