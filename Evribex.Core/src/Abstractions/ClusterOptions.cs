using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>
/// Binds to the <c>Cluster</c> section in <c>appsettings.json</c>. Disabled by default so single-node deployments see
/// no behavioural change.
/// </summary>
public sealed class ClusterOptions
{
    /// <summary>
    /// Must match the section key in appsettings.json or binding finds nothing.
    /// </summary>
    public const string SectionName = "Cluster";

    public bool Enabled { get; set; }

    // Stable identifier for this node in the cluster. When empty we fall back to
    // Environment.MachineName so single-node deployments get a sensible value
    // without any configuration. MUST be unique cluster-wide once multiple nodes
    // are involved.
    public string NodeId { get; set; } = "";

    // HMAC key used for sticky-session resume tokens.
    public string? SessionSigningKey { get; set; }

    // Honor X-Forwarded-For so rate limiting buckets per real visitor, not per proxy node.
    public bool TrustForwardedHeaders { get; set; } = true;

    // CIDR list of upstream proxies whose X-Forwarded-For we accept. Defaults to loopback.
    public string[] TrustedProxyCidrs { get; set; } = ["127.0.0.0/8", "::1/128"];

    // Seconds given to drain on shutdown before cancelling host lifetime.
    public int DrainTimeoutSeconds { get; set; } = 30;

    // Peer-driven blob replication settings.
    public PeerBlobReplicationOptions PeerBlobReplication { get; set; } = new();

    // Opt-in for the HAProxy PROXY-protocol decoder. Default false so connections
    // are accepted without expecting a PROXY preamble.
    public bool EnableProxyProtocol { get; set; }

    /// <summary>
    /// Resolve the effective node id: the trimmed <see cref="NodeId"/> when set, otherwise the machine name.
    /// </summary>
    public string ResolveNodeId()
    {
        // Whitespace-only values count as unset, and surrounding spaces are dropped, so " node-a "
        // resolves to "node-a" and "   " falls through to the machine name.
        if (!string.IsNullOrWhiteSpace(NodeId)) return NodeId.Trim();
        // Nothing checks that this fallback is unique, so multi-node setups should set NodeId
        // explicitly.
        return Environment.MachineName;
    }
}
