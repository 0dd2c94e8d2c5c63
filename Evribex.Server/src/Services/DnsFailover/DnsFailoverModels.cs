using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace Evribex.Server.Services.DnsFailover;

/// <summary>DNS failover settings: the nodes, the records kept pointing at the healthy ones, the DNS API and the thresholds.</summary>
public sealed class DnsFailoverSettings
{
    public bool Enabled { get; set; }
    /// <summary>"hetzner" or "cloudflare".</summary>
    public string Provider { get; set; } = "hetzner";
    public string ApiTokenProtected { get; set; } = string.Empty;
    public string Zone { get; set; } = string.Empty;
    /// <summary>Full names of the records to manage (A, and AAAA where nodes have IPv6).</summary>
    public List<string> RecordNames { get; set; } = [];
    public List<DnsFailoverNode> Nodes { get; set; } = [];
    public int IntervalSeconds { get; set; } = 30;
    public int Ttl { get; set; } = 60;
    /// <summary>Consecutive unhealthy rounds before a node leaves DNS.</summary>
    public int FailThreshold { get; set; } = 3;
    /// <summary>Consecutive healthy rounds before it comes back.</summary>
    public int RecoverThreshold { get; set; } = 2;
    public bool CheckSmtp { get; set; } = true;
    public bool CheckHttps { get; set; } = true;
}

/// <summary>One server taking part in failover, by its public addresses.</summary>
public sealed class DnsFailoverNode
{
    public string Name { get; set; } = string.Empty;
    public string Ipv4 { get; set; } = string.Empty;
    public string Ipv6 { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
}

/// <summary>The leader's view of one node: in DNS or not, its current streaks and last probe detail.</summary>
public sealed class DnsFailoverNodeState
{
    public bool InDns { get; set; } = true;
    public int ConsecutiveFailures { get; set; }
    public int ConsecutiveSuccesses { get; set; }
    /// <summary>How many nodes voted on it in the last round.</summary>
    public int Votes { get; set; }
    public bool? LastHealthy { get; set; }
    public string? LastDetail { get; set; }
    public DateTimeOffset? ChangedAtUtc { get; set; }
}

/// <summary>The status shown on the admin page (shared through the cluster by the leader).</summary>
public sealed class DnsFailoverStatus
{
    public string? LeaderNodeId { get; set; }
    public DateTimeOffset? LastRoundUtc { get; set; }
    public string? LastError { get; set; }
    public Dictionary<string, DnsFailoverNodeState> Nodes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Current values by "name type".</summary>
    public Dictionary<string, List<string>> Records { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<DnsFailoverHistoryEntry> History { get; set; } = [];
}

/// <summary>One line of the failover history, newest first.</summary>
public sealed record DnsFailoverHistoryEntry(DateTimeOffset AtUtc, string NodeId, string Message);

/// <summary>One node's probe from this server.</summary>
public sealed record DnsFailoverProbeResult(bool Healthy, string Detail);

/// <summary>A DNS provider API refused or could not do what was asked.</summary>
public sealed class DnsProviderException(string message) : Exception(message);

/// <summary>
/// Probes a node the way clients reach it: SMTP on port 25 must greet with 220, HTTPS on 443 must
/// complete a TLS handshake, each within five seconds, over IPv4 (and IPv6 where the node has one).
/// </summary>
public sealed class DnsFailoverProber : IDnsFailoverProber
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    public async Task<DnsFailoverProbeResult> ProbeAsync(DnsFailoverNode node, DnsFailoverSettings settings, CancellationToken ct)
    {
        var addresses = new[] { node.Ipv4, node.Ipv6 }.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).ToList();
        if (addresses.Count == 0) return new DnsFailoverProbeResult(false, "no address");
        var details = new List<string>();
        var healthy = true;
        foreach (var text in addresses)
        {
            if (!IPAddress.TryParse(text, out var ip))
            {
                healthy = false;
                details.Add($"{text}: not an IP address");
                continue;
            }
            if (settings.CheckSmtp)
            {
                var (ok, detail) = await ProbeSmtpAsync(ip, ct).ConfigureAwait(false);
                healthy &= ok;
                details.Add($"{text} smtp {detail}");
            }
            if (settings.CheckHttps)
            {
                var (ok, detail) = await ProbeHttpsAsync(ip, settings.RecordNames.FirstOrDefault() ?? settings.Zone, ct).ConfigureAwait(false);
                healthy &= ok;
                details.Add($"{text} https {detail}");
            }
        }
        if (!settings.CheckSmtp && !settings.CheckHttps) details.Add("no checks enabled");
        return new DnsFailoverProbeResult(healthy, string.Join("; ", details));
    }

    private static async Task<(bool Ok, string Detail)> ProbeSmtpAsync(IPAddress ip, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        var sw = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient(ip.AddressFamily);
            await client.ConnectAsync(ip, 25, cts.Token).ConfigureAwait(false);
            var stream = client.GetStream();
            var buffer = new byte[512];
            var n = await stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false);
            var greeting = Encoding.ASCII.GetString(buffer, 0, n);
            await stream.WriteAsync("QUIT\r\n"u8.ToArray(), cts.Token).ConfigureAwait(false);
            return greeting.StartsWith("220", StringComparison.Ordinal)
                ? (true, $"ok {sw.ElapsedMilliseconds} ms")
                : (false, "unexpected greeting");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (false, "timeout");
        }
        catch (SocketException ex)
        {
            return (false, ex.SocketErrorCode.ToString());
        }
        catch (IOException ex)
        {
            return (false, ex.Message);
        }
    }

    private static async Task<(bool Ok, string Detail)> ProbeHttpsAsync(IPAddress ip, string host, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        var sw = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient(ip.AddressFamily);
            await client.ConnectAsync(ip, 443, cts.Token).ConfigureAwait(false);
            // Only the handshake is checked; the certificate may be for another name during a move.
            await using var tls = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host.Trim().TrimEnd('.') }, cts.Token).ConfigureAwait(false);
            return (true, $"ok {sw.ElapsedMilliseconds} ms");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (false, "timeout");
        }
        catch (SocketException ex)
        {
            return (false, ex.SocketErrorCode.ToString());
        }
        catch (Exception ex) when (ex is IOException or System.Security.Authentication.AuthenticationException)
        {
            return (false, ex.Message);
        }
    }
}

/// <summary>The failover rules: majority vote, streak thresholds, and which addresses belong in DNS.</summary>
public static class DnsFailoverEngine
{
    /// <summary>A node's health by majority of the votes; a tie counts healthy; no votes is null (unknown).</summary>
    public static bool? Aggregate(IReadOnlyCollection<bool> votes)
    {
        if (votes.Count == 0) return null;
        var up = votes.Count(v => v);
        return up * 2 >= votes.Count;
    }

    /// <summary>One change of a node's place in DNS.</summary>
    public sealed record Transition(string Node, bool InDns, string Reason);

    /// <summary>
    /// Advances every enabled node's streaks by this round's aggregated health and moves it out of
    /// DNS after <paramref name="failThreshold"/> unhealthy rounds, back after
    /// <paramref name="recoverThreshold"/> healthy ones. At least one node always stays in DNS: the
    /// last one is never taken out. Unknown health leaves a node as it is.
    /// </summary>
    public static List<Transition> Apply(IReadOnlyList<DnsFailoverNode> nodes, Dictionary<string, DnsFailoverNodeState> states,
        IReadOnlyDictionary<string, bool?> healthy, int failThreshold, int recoverThreshold, DateTimeOffset now)
    {
        var transitions = new List<Transition>();
        foreach (var node in nodes.Where(n => n.Enabled))
        {
            if (!states.TryGetValue(node.Name, out var state))
                states[node.Name] = state = new DnsFailoverNodeState();
            if (!healthy.TryGetValue(node.Name, out var h) || h is not { } up) continue;
            state.LastHealthy = up;
            if (up)
            {
                state.ConsecutiveSuccesses++;
                state.ConsecutiveFailures = 0;
                if (!state.InDns && state.ConsecutiveSuccesses >= recoverThreshold)
                {
                    state.InDns = true;
                    state.ChangedAtUtc = now;
                    transitions.Add(new Transition(node.Name, true, $"{state.ConsecutiveSuccesses} healthy rounds"));
                }
            }
            else
            {
                state.ConsecutiveFailures++;
                state.ConsecutiveSuccesses = 0;
                if (state.InDns && state.ConsecutiveFailures >= failThreshold)
                {
                    var othersInDns = nodes.Any(n => n.Enabled && !n.Name.Equals(node.Name, StringComparison.OrdinalIgnoreCase)
                        && states.TryGetValue(n.Name, out var o) && o.InDns);
                    if (othersInDns)
                    {
                        state.InDns = false;
                        state.ChangedAtUtc = now;
                        transitions.Add(new Transition(node.Name, false, $"{state.ConsecutiveFailures} unhealthy rounds"));
                    }
                }
            }
        }
        return transitions;
    }

    /// <summary>The A and AAAA values of the enabled nodes that are in DNS, sorted.</summary>
    public static (List<string> A, List<string> Aaaa) DesiredRecords(IReadOnlyList<DnsFailoverNode> nodes, IReadOnlyDictionary<string, DnsFailoverNodeState> states)
    {
        var inDns = nodes.Where(n => n.Enabled && states.TryGetValue(n.Name, out var s) && s.InDns).ToList();
        var a = inDns.Where(n => !string.IsNullOrWhiteSpace(n.Ipv4)).Select(n => n.Ipv4.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.Ordinal).ToList();
        var aaaa = inDns.Where(n => !string.IsNullOrWhiteSpace(n.Ipv6)).Select(n => n.Ipv6.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.Ordinal).ToList();
        return (a, aaaa);
    }

    /// <summary>Enabled nodes with at least <paramref name="failThreshold"/> failed rounds in a row.</summary>
    public static int UnhealthyCount(IReadOnlyList<DnsFailoverNode> nodes, IReadOnlyDictionary<string, DnsFailoverNodeState> states, int failThreshold) =>
        nodes.Count(n => n.Enabled && states.TryGetValue(n.Name, out var s) && s.ConsecutiveFailures >= failThreshold);

    /// <summary>Same values, ignoring order and case.</summary>
    public static bool SameSet(IReadOnlyCollection<string> a, IReadOnlyCollection<string> b) =>
        a.Select(v => v.Trim().ToLowerInvariant()).ToHashSet().SetEquals(b.Select(v => v.Trim().ToLowerInvariant()));
}
