using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace Evribex.Server.Services.DnsFailover;

/// <summary>Failover configuration, stored as dns-failover.json and shared through the cluster.</summary>
public sealed class DnsFailoverSettings
{
    public bool Enabled { get; set; }

    /// <summary>"hetzner" or "cloudflare".</summary>
    public string Provider { get; set; } = "hetzner";

    public string Zone { get; set; } = string.Empty;

    /// <summary>DNS API token sealed under <see cref="DnsFailoverService.SecretPurpose"/>.</summary>
    public string ApiTokenProtected { get; set; } = string.Empty;

    public List<string> RecordNames { get; set; } = [];

    public int Ttl { get; set; } = 60;

    public int IntervalSeconds { get; set; } = 30;

    public int FailThreshold { get; set; } = 3;

    public int RecoverThreshold { get; set; } = 5;

    public bool CheckSmtp { get; set; } = true;

    public bool CheckHttps { get; set; } = true;

    public List<DnsFailoverNode> Nodes { get; set; } = [];
}

/// <summary>A node whose addresses the failover publishes while it is healthy.</summary>
public sealed class DnsFailoverNode
{
    public string Name { get; set; } = string.Empty;

    public string Ipv4 { get; set; } = string.Empty;

    public string Ipv6 { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;
}

/// <summary>Result of probing one node from one server.</summary>
public sealed record DnsFailoverProbeResult(bool Healthy, string Detail, DateTimeOffset CheckedUtc);

/// <summary>The leader's view of one node.</summary>
public sealed class DnsFailoverNodeState
{
    public bool InDns { get; set; } = true;

    public int ConsecutiveFailures { get; set; }

    public int ConsecutiveSuccesses { get; set; }

    /// <summary>Number of cluster nodes whose view counted in the last round.</summary>
    public int Votes { get; set; }

    public bool? LastHealthy { get; set; }

    public string? LastDetail { get; set; }

    public DateTimeOffset? LastChangeUtc { get; set; }
}

public sealed record DnsFailoverHistoryEntry(DateTimeOffset TimestampUtc, string NodeId, string Message);

/// <summary>Status shown on the admin page (shared by the leader to the other nodes).</summary>
public sealed class DnsFailoverStatus
{
    public string? LeaderNodeId { get; set; }

    public DateTimeOffset? LastRoundUtc { get; set; }

    public string? LastError { get; set; }

    public Dictionary<string, DnsFailoverNodeState> Nodes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Current values per "name type".</summary>
    public Dictionary<string, List<string>> Records { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<DnsFailoverHistoryEntry> History { get; set; } = [];
}

/// <summary>A DNS provider API refused or answered in a way the failover cannot use.</summary>
public sealed class DnsProviderException(string message) : Exception(message);

/// <summary>A node moved into or out of DNS in one round.</summary>
public sealed record DnsFailoverTransition(string Node, bool InDns, string Reason);

/// <summary>The failover's decisions, free of I/O.</summary>
public static class DnsFailoverEngine
{
    /// <summary>Majority of the votes; a tie or no votes at all counts as healthy (no evidence against the node).</summary>
    public static bool Aggregate(IReadOnlyCollection<bool> votes)
    {
        if (votes.Count == 0)
        {
            return true;
        }

        var healthy = votes.Count(v => v);
        return healthy * 2 >= votes.Count;
    }

    /// <summary>
    /// Counts consecutive results per node and moves a node out of DNS after
    /// <paramref name="failThreshold"/> failed rounds, back in after <paramref name="recoverThreshold"/>
    /// good ones. The last node in DNS is never taken out.
    /// </summary>
    public static List<DnsFailoverTransition> Apply(
        IReadOnlyList<DnsFailoverNode> nodes,
        Dictionary<string, DnsFailoverNodeState> states,
        IReadOnlyDictionary<string, bool> healthy,
        int failThreshold,
        int recoverThreshold,
        DateTimeOffset now)
    {
        var transitions = new List<DnsFailoverTransition>();
        foreach (var node in nodes.Where(n => n.Enabled))
        {
            if (!healthy.TryGetValue(node.Name, out var ok))
            {
                continue;
            }

            if (!states.TryGetValue(node.Name, out var state))
            {
                state = new DnsFailoverNodeState { InDns = true };
                states[node.Name] = state;
            }

            state.LastHealthy = ok;
            if (ok)
            {
                state.ConsecutiveSuccesses++;
                state.ConsecutiveFailures = 0;
                if (!state.InDns && state.ConsecutiveSuccesses >= recoverThreshold)
                {
                    state.InDns = true;
                    state.LastChangeUtc = now;
                    transitions.Add(new DnsFailoverTransition(node.Name, true, $"{state.ConsecutiveSuccesses} healthy rounds"));
                }
            }
            else
            {
                state.ConsecutiveFailures++;
                state.ConsecutiveSuccesses = 0;
                if (state.InDns && state.ConsecutiveFailures >= failThreshold)
                {
                    var othersInDns = nodes.Any(n => n.Enabled
                        && !n.Name.Equals(node.Name, StringComparison.OrdinalIgnoreCase)
                        && states.TryGetValue(n.Name, out var other) && other.InDns);
                    if (othersInDns)
                    {
                        state.InDns = false;
                        state.LastChangeUtc = now;
                        transitions.Add(new DnsFailoverTransition(node.Name, false, $"{state.ConsecutiveFailures} failed rounds"));
                    }
                }
            }
        }

        return transitions;
    }

    /// <summary>The A and AAAA values of the enabled nodes currently in DNS.</summary>
    public static (List<string> A, List<string> Aaaa) DesiredRecords(
        IReadOnlyList<DnsFailoverNode> nodes,
        IReadOnlyDictionary<string, DnsFailoverNodeState> states)
    {
        var a = new List<string>();
        var aaaa = new List<string>();
        foreach (var node in nodes.Where(n => n.Enabled))
        {
            if (!states.TryGetValue(node.Name, out var state) || !state.InDns)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(node.Ipv4))
            {
                a.Add(node.Ipv4.Trim());
            }

            if (!string.IsNullOrWhiteSpace(node.Ipv6))
            {
                aaaa.Add(node.Ipv6.Trim());
            }
        }

        return (a, aaaa);
    }

    /// <summary>Enabled nodes that are out of DNS or failing at least <paramref name="failThreshold"/> rounds.</summary>
    public static int UnhealthyCount(
        IReadOnlyList<DnsFailoverNode> nodes,
        IReadOnlyDictionary<string, DnsFailoverNodeState> states,
        int failThreshold)
        => nodes.Count(n => n.Enabled
            && states.TryGetValue(n.Name, out var s)
            && (!s.InDns || s.ConsecutiveFailures >= failThreshold));

    /// <summary>Same values regardless of order and case.</summary>
    public static bool SameSet(IReadOnlyList<string> current, IReadOnlyList<string> want)
        => new HashSet<string>(current, StringComparer.OrdinalIgnoreCase).SetEquals(want);
}

/// <summary>Probes a node's SMTP banner (port 25) and HTTPS (port 443) on its own addresses.</summary>
public sealed class DnsFailoverProber : IDnsFailoverProber
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public async Task<DnsFailoverProbeResult> ProbeAsync(DnsFailoverNode node, DnsFailoverSettings settings, CancellationToken ct)
    {
        var address = !string.IsNullOrWhiteSpace(node.Ipv4) ? node.Ipv4.Trim() : node.Ipv6.Trim();
        var details = new List<string>();
        var healthy = true;

        if (settings.CheckSmtp)
        {
            var (ok, detail) = await ProbeSmtpAsync(address, ct).ConfigureAwait(false);
            healthy &= ok;
            details.Add(detail);
        }

        if (settings.CheckHttps || !settings.CheckSmtp)
        {
            var (ok, detail) = await ProbeHttpsAsync(address, ct).ConfigureAwait(false);
            healthy &= ok;
            details.Add(detail);
        }

        return new DnsFailoverProbeResult(healthy, string.Join("; ", details), DateTimeOffset.UtcNow);
    }

    private static async Task<(bool Ok, string Detail)> ProbeSmtpAsync(string address, CancellationToken ct)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(address, 25, timeout.Token).ConfigureAwait(false);
            var buffer = new byte[512];
            var read = await client.GetStream().ReadAsync(buffer, timeout.Token).ConfigureAwait(false);
            var banner = Encoding.ASCII.GetString(buffer, 0, read).Trim();
            return banner.StartsWith("220", StringComparison.Ordinal)
                ? (true, "SMTP 220")
                : (false, $"SMTP banner: {(banner.Length > 80 ? banner[..80] : banner)}");
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            return (false, $"SMTP: {ex.Message}");
        }
    }

    private static async Task<(bool Ok, string Detail)> ProbeHttpsAsync(string address, CancellationToken ct)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(address, 443, timeout.Token).ConfigureAwait(false);
            // The node is addressed by IP, so its certificate name cannot match: only the handshake counts.
            await using var tls = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = address }, timeout.Token)
                .ConfigureAwait(false);
            return (true, "HTTPS handshake");
        }
        catch (Exception ex) when (ex is SocketException or IOException or System.Security.Authentication.AuthenticationException
                                       or OperationCanceledException && !ct.IsCancellationRequested)
        {
            return (false, $"HTTPS: {ex.Message}");
        }
    }
}
