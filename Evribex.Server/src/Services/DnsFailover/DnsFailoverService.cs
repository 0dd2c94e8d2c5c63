/*
 * Runs a periodic health-probe loop on every node and lets exactly one node, the holder of a
 * database leader lock, turn those probes into DNS changes. Each round probes the enabled nodes
 * locally, publishes the healthy/unhealthy votes as a per-node ephemeral cluster value, and then
 * tries to take or keep the leader lock. The leader merges its own votes with every other active
 * node's published votes, feeds them through DnsFailoverEngine with the fail/recover thresholds,
 * and rewrites the A (and optionally AAAA) records through a Cloudflare or Hetzner provider.
 * Rounds and ResetLeaderStateAsync share `_states` and are serialized by `_roundLock`. The
 * leader's status is pushed to a cluster-shared key so that non-leaders can serve the same admin
 * view.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Server.Services.Operations;
using Evribex.Storage;

namespace Evribex.Server.Services.DnsFailover;

/// <summary>
/// The DNS failover leader election: one node per cluster probes the
/// federation/client nodes and syncs the DNS records so only healthy nodes
/// answer. Leadership rides the database's advisory lock. Unhealthy node
/// counts land in the gauge `dns_failover_unhealthy_nodes`.
/// </summary>
public sealed class DnsFailoverService : BackgroundService
{
    /// <summary>Database advisory lock single-writing the DNS records.</summary>
    public const long LeaderLockId = 8555202645L;

    /// <summary>Server-secret purpose protecting the DNS API token at rest.</summary>
    public const string SecretPurpose = "dns-failover-api-token";

    /// <summary>
    /// Ephemeral-store namespace for the per-node vote maps; each node writes under its own node
    /// id.
    /// </summary>
    private const string ObservationNs = "dns-failover-obs";
    /// <summary>
    /// Cluster-shared key holding the leader's serialized DnsFailoverStatus, read by non-leaders in
    /// GetStatusAsync.
    /// </summary>
    private const string StatusKvKey = "dns_failover_status_v1";
    /// <summary>
    /// Cap on `_status.History`; AddHistory trims the oldest entries beyond this.
    /// </summary>
    private const int MaxHistory = 100;

    private readonly ClusterJsonStateStore<DnsFailoverSettings> _settings;
    private readonly IClusterCoordinator _cluster;
    private readonly IMailEventBus _bus;
    private readonly ServerSecretKeyring _keyring;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<DnsFailoverService> _logger;
    private readonly OpsMetricsCollector? _metrics;

    // Leader-only state.
    private readonly Dictionary<string, DnsFailoverNodeState> _states =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes RunRoundAsync and ResetLeaderStateAsync, since both read and rewrite `_states`
    /// and `_statesFromDns`.
    /// </summary>
    private readonly SemaphoreSlim _roundLock = new(1, 1);
    /// <summary>
    /// False until this leadership's first successful SeedStatesFromDnsAsync; it is cleared when
    /// the lock is not held and by ResetLeaderStateAsync.
    /// </summary>
    private bool _statesFromDns;
    /// <summary>Leader lock held across rounds while this node leads; released when the service stops.</summary>
    private IAsyncDisposable? _leaderLock;

    // Local view, published for the admin status (every node probes).
    private Dictionary<string, DnsFailoverProbeResult> _lastLocal =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Mutated in place by the leader on each round; it is the value GetStatusAsync returns on the
    /// leader or when no cluster is active.
    /// </summary>
    private DnsFailoverStatus _status = new();
    /// <summary>
    /// Web defaults (camelCase, case-insensitive reads), shared by the settings store, the vote
    /// maps and the status JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public DnsFailoverService(
        IClusterCoordinator cluster,
        IMailEventBus bus,
        ServerSecretKeyring keyring,
        IHttpClientFactory httpFactory,
        IOptions<StorageOptions> storage,
        ILogger<DnsFailoverService> logger,
        OpsMetricsCollector? metrics = null)
    {
        _cluster = cluster;
        _bus = bus;
        _keyring = keyring;
        _httpFactory = httpFactory;
        _logger = logger;
        _metrics = metrics;
        // Settings persist both to `dns-failover.json` under the data directory and to the cluster
        // under `dns_failover_v1`, with the same JSON options.
        _settings = new ClusterJsonStateStore<DnsFailoverSettings>(
            Path.Combine(storage.Value.DataDirectory, "dns-failover.json"),
            "dns_failover_v1", "dns-failover", cluster, logger, Json);
    }

    /// <summary>Test seam: swap in a scripted prober.</summary>
    public IDnsFailoverProber Prober { get; set; } = new DnsFailoverProber();

    /// <summary>Test seam: create the provider client for a token.</summary>
    public Func<DnsFailoverSettings, string, IDnsFailoverProvider>? ProviderFactory { get; set; }

    public DnsFailoverSettings Settings => _settings.Current;

    /// <summary>True on the node currently running the round (leader-side admin calls go here).</summary>
    public bool IsLeader { get; private set; }

    public IReadOnlyDictionary<string, DnsFailoverProbeResult> LastLocalProbes => _lastLocal;

    public Task<DnsFailoverSettings> UpdateSettingsAsync(
        Func<DnsFailoverSettings, DnsFailoverSettings> change, CancellationToken ct)
        => _settings.UpdateAsync(change, ct);

    /// <summary>Protect a plain API token for storage in the settings.</summary>
    public async Task<string> ProtectTokenAsync(string token, CancellationToken ct)
        => await _keyring.ProtectAsync(SecretPurpose, token, ct);

    /// <summary>
    /// Status for the admin page: the leader's own view, or any node's via the
    /// cluster-shared key (so the page shows the same on every node).
    /// </summary>
    public async Task<DnsFailoverStatus> GetStatusAsync(CancellationToken ct)
    {
        // Without an active cluster, PublishStatusAsync never writes the shared key, so the local
        // `_status` is the only source.
        if (IsLeader || !_cluster.IsClusterActive)
        {
            return _status;
        }

        try
        {
            var shared = await _cluster.GetSharedValueAsync(StatusKvKey, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(shared))
            {
                // An empty key or a JSON `null` falls back to this node's own `_status`.
                return JsonSerializer.Deserialize<DnsFailoverStatus>(shared, Json) ?? _status;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Reading the DNS failover status failed.");
        }

        return _status;
    }

    public async Task<IDnsFailoverProvider> CreateProviderAsync(DnsFailoverSettings s, CancellationToken ct)
    {
        // A null result from the keyring becomes an empty token and is rejected below, so a
        // missing or unreadable token surfaces as a DnsProviderException that LeadAsync records as
        // LastError.
        var token = await _keyring.UnprotectAsync(SecretPurpose, s.ApiTokenProtected, ct).ConfigureAwait(false)
            ?? string.Empty;
        if (token.Length == 0)
        {
            throw new DnsProviderException("No DNS provider API token stored.");
        }

        // When ProviderFactory is set it replaces the HTTP-backed providers entirely and receives
        // the plain token.
        if (ProviderFactory is not null)
        {
            return ProviderFactory(s, token);
        }

        var http = _httpFactory.CreateClient("DnsFailoverService");
        // Any provider value other than "cloudflare" (case-insensitive), including an empty one,
        // selects Hetzner.
        return s.Provider.Equals("cloudflare", StringComparison.OrdinalIgnoreCase)
            ? new CloudflareDnsProvider(http, token)
            : new HetznerDnsProvider(http, token);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A load failure is only logged; the loop still runs on whatever `_settings.Current`
            // holds.
            await _settings.InitializeFromClusterAsync(stoppingToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "DNS failover settings could not be loaded.");
        }

        // Started without awaiting so that settings updates are received while rounds run; it is
        // awaited after the loop so that its cancellation is observed.
        var listen = _settings.ListenAsync(_bus, stoppingToken);

        try
        {
            // Let the first node's current view land before probing.
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await RunRoundAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "DNS failover round failed.");
                }

                // Read fresh every pass so interval changes take effect on the next wait; e.g. 5
                // becomes 10 and 3600 becomes 600 seconds.
                var interval = Math.Clamp(Settings.IntervalSeconds, 10, 600);
                await Task.Delay(TimeSpan.FromSeconds(interval), stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }

        try
        {
            await listen;
        }
        catch (OperationCanceledException)
        {
        }

        // Disposing the lock on shutdown frees leadership so another node's next round can acquire
        // it.
        if (_leaderLock is not null)
        {
            IsLeader = false;
            await _leaderLock.DisposeAsync();
            _leaderLock = null;
        }
    }

    /// <summary>One probe + (if leader) aggregate-and-sync round.</summary>
    public async Task RunRoundAsync(CancellationToken ct)
    {
        // RunRoundAsync is public, so a manual round and the loop's round cannot interleave their
        // changes to `_states`.
        await _roundLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var s = Settings;
            // A disabled or empty configuration ends the round before probing; a leader lock
            // already held is not released here.
            if (!s.Enabled || s.Nodes.Count == 0 || s.RecordNames.Count == 0)
            {
                IsLeader = false;
                // When enabled but lacking nodes or record names, the gauge receives null rather
                // than 0.
                _metrics?.SetGauge("dns_failover_unhealthy_nodes", s.Enabled ? null : 0);
                return;
            }

            // Only enabled nodes are probed and seeded, while the engine calls below still receive
            // the full `s.Nodes` list.
            var nodes = s.Nodes.Where(n => n.Enabled).ToList();

            // Local probes on every node (published below as the shared observation).
            var probes = await Task.WhenAll(nodes.Select(async n => (Name: n.Name, Result: await Prober.ProbeAsync(n, s, ct).ConfigureAwait(false)))).ConfigureAwait(false);
            // The dictionary is replaced rather than edited, so LastLocalProbes readers keep a
            // consistent snapshot; node names must be unique ignoring case, or ToDictionary throws
            // and ends the round.
            _lastLocal = probes.ToDictionary(p => p.Name, p => p.Result, StringComparer.OrdinalIgnoreCase);
            var localVotes = probes.ToDictionary(p => p.Name, p => p.Result.Healthy, StringComparer.OrdinalIgnoreCase);

            // Every node shares its votes with a TTL of three intervals.
            try
            {
                // Votes outlive three missed rounds; e.g. an interval of 60 gives a 180-second
                // TTL, and 5 is clamped to 10, giving 30 seconds.
                var ttl = TimeSpan.FromSeconds(Math.Clamp(s.IntervalSeconds, 10, 600) * 3.0);
                // A failed publish is only logged; the leader still counts its own votes, but
                // other leaders would miss this node's view until it expires.
                await _cluster.SetEphemeralAsync(ObservationNs, _cluster.NodeId,
                    JsonSerializer.Serialize(localVotes, Json), ttl, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Publishing the DNS failover observation failed.");
            }

            // Database session lock: single writer; vanishes if the node dies.
            if (_leaderLock is null)
            {
                try
                {
                    // Once acquired, the lock is never re-checked or released in later rounds; a
                    // null result means another node leads.
                    _leaderLock = await _cluster.TryAcquireLeaderLockAsync(LeaderLockId, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogDebug(ex, "DNS failover leader lock unavailable (database not reachable); staying passive.");
                    _leaderLock = null;
                }
            }

            // The lock is kept across rounds, so leadership stays on this node until the service
            // stops or the node dies.
            {
                if (_leaderLock is null)
                {
                    IsLeader = false;
                    // Forcing a re-seed means a node that later becomes leader first adopts what
                    // DNS currently holds instead of acting on old `_states`.
                    _statesFromDns = false; // re-seed whenever this node regains leadership
                    return;
                }

                IsLeader = true;
                await LeadAsync(s, nodes, localVotes, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _roundLock.Release();
        }
    }

    private async Task LeadAsync(
        DnsFailoverSettings s,
        List<DnsFailoverNode> nodes,
        Dictionary<string, bool> localVotes,
        CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        _status.LeaderNodeId = _cluster.NodeId;
        _status.LastRoundUtc = now;
        _status.LastError = null;

        // Aggregate votes: own + every fresh view of the other nodes.
        var votes = nodes.ToDictionary(n => n.Name, _ => new List<bool>(), StringComparer.OrdinalIgnoreCase);
        // The leader's own probe is always one vote per enabled node, so no vote list reaching
        // Aggregate is empty.
        foreach (var (name, healthy) in localVotes)
        {
            if (votes.TryGetValue(name, out var list))
            {
                list.Add(healthy);
            }
        }

        if (_cluster.IsClusterActive)
        {
            var active = await _cluster.ListActiveNodesAsync(ct).ConfigureAwait(false);
            foreach (var node in active)
            {
                // This node's own ephemeral entry is skipped because its votes were already added
                // from `localVotes`.
                if (node.NodeId.Equals(_cluster.NodeId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Read without consuming, so views stay available to later rounds until their TTL
                // expires; nodes whose entry expired contribute nothing.
                var raw = await _cluster.GetEphemeralAsync(ObservationNs, node.NodeId, consumeOnRead: false, ct)
                    .ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                // Names in a remote view that are not enabled nodes here are ignored by the
                // TryGetValue check.
                var view = JsonSerializer.Deserialize<Dictionary<string, bool>>(raw, Json);
                foreach (var (name, healthy) in view ?? new Dictionary<string, bool>())
                {
                    if (votes.TryGetValue(name, out var list))
                    {
                        list.Add(healthy);
                    }
                }
            }
        }

        var healthyMap = votes.ToDictionary(kv => kv.Key, kv => DnsFailoverEngine.Aggregate(kv.Value), StringComparer.OrdinalIgnoreCase);

        // Provider first: a token/API outage must not move any state on stale
        // presumptions about what is in DNS.
        IDnsFailoverProvider provider;
        // Provider creation and seeding come before any state transition; a DnsProviderException
        // or HttpRequestException leaves `_states` untouched, records the message and still
        // publishes status.
        try
        {
            provider = await CreateProviderAsync(s, ct).ConfigureAwait(false);
            // Seeding happens once per leadership; if it throws, the flag stays false and the next
            // round seeds again.
            if (!_statesFromDns)
            {
                await SeedStatesFromDnsAsync(provider, s, nodes, ct).ConfigureAwait(false);
                _statesFromDns = true;
            }
        }
        catch (Exception ex) when (ex is DnsProviderException or HttpRequestException)
        {
            _status.LastError = ex.Message;
            await PublishStatusAsync(ct).ConfigureAwait(false);
            return;
        }

        // The vote count is written only for nodes that already have state, before Apply evaluates
        // them.
        foreach (var (name, votesList) in votes)
        {
            if (_states.TryGetValue(name, out var state))
            {
                state.Votes = votesList.Count;
            }
        }

        // Thresholds are clamped to 1..50, so e.g. a FailThreshold of 0 acts as 1.
        var transitions = DnsFailoverEngine.Apply(
            s.Nodes, _states, healthyMap,
            Math.Clamp(s.FailThreshold, 1, 50), Math.Clamp(s.RecoverThreshold, 1, 50), now);

        // Fill in the latest detail for the admin view.
        foreach (var n in nodes)
        {
            // Detail text comes only from this node's own probes, not from other nodes' votes.
            if (_states.TryGetValue(n.Name, out var state) && _lastLocal.TryGetValue(n.Name, out var probe))
            {
                state.LastDetail = probe.Detail;
            }
        }

        foreach (var t in transitions)
        {
            AddHistory(now, t.InDns
                ? $"Node {t.Node} back in DNS ({t.Reason})."
                : $"Node {t.Node} taken out of DNS ({t.Reason}).");
        }

        // The desired address lists come from `_states` after Apply, so this round's transitions
        // are reflected.
        var (wantA, wantAaaa) = DnsFailoverEngine.DesiredRecords(s.Nodes, _states);
        // AAAA records are managed only when some enabled node has an IPv6 address; otherwise
        // existing AAAA records are left untouched.
        var manageAaaa = s.Nodes.Any(n => n.Enabled && !string.IsNullOrWhiteSpace(n.Ipv6));
        // TTL is clamped to 60..86400 seconds; e.g. 30 becomes 60.
        var ttl = Math.Clamp(s.Ttl, 60, 86400);
        foreach (var name in s.RecordNames)
        {
            try
            {
                // Each record name is synced independently, so one failing name does not stop the
                // others; LastError keeps the last failure.
                await SyncAsync(provider, s.Zone, name, "A", wantA, ttl, now, ct).ConfigureAwait(false);
                if (manageAaaa)
                {
                    await SyncAsync(provider, s.Zone, name, "AAAA", wantAaaa, ttl, now, ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is DnsProviderException or HttpRequestException)
            {
                _status.LastError = $"{name}: {ex.Message}";
                _logger.LogWarning("DNS failover could not update {Name}: {Error}", name, ex.Message);
            }
        }

        // Uses the same clamped FailThreshold as Apply so that the gauge matches the engine's
        // notion of unhealthy.
        var unhealthy = DnsFailoverEngine.UnhealthyCount(s.Nodes, _states, Math.Clamp(s.FailThreshold, 1, 50));
        _metrics?.SetGauge("dns_failover_unhealthy_nodes", unhealthy);

        // A new dictionary, so later additions or removals in `_states` do not change the
        // published map.
        _status.Nodes = new Dictionary<string, DnsFailoverNodeState>(_states, StringComparer.OrdinalIgnoreCase);
        await PublishStatusAsync(ct).ConfigureAwait(false);
    }

    private async Task SyncAsync(
        IDnsFailoverProvider provider,
        string zone,
        string name,
        string type,
        IReadOnlyList<string> want,
        int ttl,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // The live values are stored in the status before comparing, so the admin view shows
        // actual DNS even when nothing changes.
        var current = await provider.GetRecordValuesAsync(zone, name, type, ct).ConfigureAwait(false);
        _status.Records[$"{name} {type}"] = current.ToList();
        if (DnsFailoverEngine.SameSet(current, want))
        {
            return;
        }

        // The whole value set is replaced with `want`; an empty `want` is passed through as is.
        await provider.SetRecordValuesAsync(zone, name, type, want, ttl, ct).ConfigureAwait(false);
        _status.Records[$"{name} {type}"] = want.ToList();
        AddHistory(now, $"{name} {type}: {(current.Count == 0 ? "-" : string.Join(", ", current))} -> {(want.Count == 0 ? "-" : string.Join(", ", want))} (TTL {ttl}).");
    }

    /// <summary>
    /// First round after election: adopt the current DNS view instead of
    /// mass-removing whatever the new leader has not judged yet. A node whose
    /// address is not in DNS starts out of DNS; if DNS holds no records at all,
    /// every node starts in DNS.
    /// </summary>
    private async Task SeedStatesFromDnsAsync(
        IDnsFailoverProvider provider,
        DnsFailoverSettings s,
        List<DnsFailoverNode> nodes,
        CancellationToken ct)
    {
        // Case-insensitive so that IPv6 text differing only in hex case still matches a node's
        // configured address.
        var inDnsIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in s.RecordNames)
        {
            foreach (var v in await provider.GetRecordValuesAsync(s.Zone, name, "A", ct).ConfigureAwait(false))
            {
                inDnsIps.Add(v);
            }
            foreach (var v in await provider.GetRecordValuesAsync(s.Zone, name, "AAAA", ct).ConfigureAwait(false))
            {
                inDnsIps.Add(v);
            }
        }

        foreach (var node in nodes)
        {
            // Any address match keeps the node in DNS; Ipv4 and Ipv6 are trimmed before lookup,
            // and an empty Ipv6 is not looked up.
            var inDns = inDnsIps.Count == 0
                || inDnsIps.Contains(node.Ipv4.Trim())
                || (node.Ipv6.Length > 0 && inDnsIps.Contains(node.Ipv6.Trim()));
            // Each enabled node's state is replaced with a fresh one, dropping counters from any
            // earlier leadership.
            _states[node.Name] = new DnsFailoverNodeState { InDns = inDns };
        }

        // States of nodes no longer enabled or configured are dropped so that they cannot affect
        // Apply or the status.
        foreach (var name in _states.Keys.Where(k => nodes.All(n => !n.Name.Equals(k, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            _states.Remove(name);
        }
    }

    private void AddHistory(DateTimeOffset now, string message)
    {
        // Newest entries go first, so trimming from the end drops the oldest.
        _status.History.Insert(0, new DnsFailoverHistoryEntry(now, _cluster.NodeId, message));
        if (_status.History.Count > MaxHistory)
        {
            // E.g. at 101 entries, RemoveRange(100, 1) removes the single oldest.
            _status.History.RemoveRange(MaxHistory, _status.History.Count - MaxHistory);
        }

        _logger.LogWarning("DNS failover: {Message}", message);
        // Every history line is also logged as a warning and raised as a mail-server event on the
        // bus.
        _bus.Publish(new MailServerEvent(now, "DnsFailover", message));
    }

    private async Task PublishStatusAsync(CancellationToken ct)
    {
        // Single-node setups have no shared store; GetStatusAsync then returns `_status` directly.
        if (!_cluster.IsClusterActive)
        {
            return;
        }

        try
        {
            await _cluster.SetSharedValueAsync(StatusKvKey, JsonSerializer.Serialize(_status, Json), ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Publishing the DNS failover status failed.");
        }
    }

    /// <summary>
    /// Clears the leader's DNS memory so the next leading round re-reads the
    /// DNS view before acting. Waits for a running round to finish.
    /// </summary>
    public async Task ResetLeaderStateAsync(CancellationToken ct)
    {
        // Waits for any running round so that the clear cannot interleave with LeadAsync's use of
        // `_states`.
        await _roundLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _statesFromDns = false;
            // With the flag false and states empty, the next leading round calls
            // SeedStatesFromDnsAsync before any transition.
            _states.Clear();
        }
        finally
        {
            _roundLock.Release();
        }
    }
}
