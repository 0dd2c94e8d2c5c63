/*
 * Decides which EHLO/HELO host name each server node uses and keeps that choice in step across a
 * cluster. An admin override, stored in the cluster's shared key-value store and in a local JSON
 * file, wins over the configured name. InitializeAsync must run before ListenAsync so the
 * configured name and the first override are loaded. After each change the node writes the chosen
 * name into the shared SMTP options and publishes "source|name" under its own key. Other nodes
 * reload when they receive a "hostname" or "all" invalidation. Listing reads those published
 * values and checks each host's forward and reverse DNS.
 */
using DnsClient;
using DnsClient.Protocol;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Protocols.Smtp;
using Evribex.Security.EmailAuth;
using Evribex.Storage;
using System.Text.Json;

namespace Evribex.Server.Services;

/// <summary>EHLO/HELO name, configurable per cluster node.</summary>
public sealed class ClusterNodeHeloService
{
    /// <summary>
    /// Shared-store key prefix, followed by a node id, holding the admin-set name for that node; an
    /// empty string is written on reset.
    /// </summary>
    public const string OverrideKvPrefix = "node_helo_override:";
    /// <summary>
    /// Shared-store key prefix under which each node publishes its own "source|name" pair for the
    /// other nodes to read.
    /// </summary>
    public const string EffectiveKvPrefix = "node_helo_effective:";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for node-helo.json.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWeb = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly IClusterCoordinator _cluster;
    private readonly IMailEventBus _eventBus;
    private readonly IOptions<SmtpOptions> _smtpOptions;
    private readonly IOptions<StorageOptions> _storageOptions;
    private readonly ILogger<ClusterNodeHeloService> _logger;
    /// <summary>
    /// Normalized name from SMTP configuration; empty when it is unset or fails validation.
    /// </summary>
    private string _configuredHelo;
    /// <summary>
    /// Normalized admin override for this node; empty means no override.
    /// </summary>
    private string _adminOverride;

    public ClusterNodeHeloService(
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        IOptions<SmtpOptions> smtpOptions,
        IOptions<StorageOptions> storageOptions,
        ILogger<ClusterNodeHeloService> logger)
    {
        _cluster = cluster;
        _eventBus = eventBus;
        _smtpOptions = smtpOptions;
        _storageOptions = storageOptions;
        _logger = logger;
        _configuredHelo = string.Empty;
        _adminOverride = string.Empty;
    }

    /// <summary>
    /// Every PTR check goes through one shared lookup client instead of creating its own.
    /// </summary>
    private static DnsClient.LookupClient _dns => Evribex.Security.EmailAuth.SharedDnsLookup.Default;

    /// <summary>Effective EHLO name of this node (admin override wins over the config value).</summary>
    public string CurrentHeloHostName => _smtpOptions.Value.EffectiveHeloHostname;

    /// <summary>
    /// Ranks the sources: "admin" when an override is set, otherwise "config" when a configured
    /// name exists, otherwise "global".
    /// </summary>
    public string CurrentSource => string.IsNullOrEmpty(_adminOverride) ? (string.IsNullOrEmpty(_configuredHelo) ? "global" : "config") : "admin";

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // A null result from validation becomes empty, so an invalid configured name counts as no
        // configured name.
        _configuredHelo = ServerNetworkDiagnosticsService.NormalizeAndValidateHostname(_smtpOptions.Value.HeloHostname) ?? string.Empty;
        try
        {
            // If loading fails, the override keeps its prior value, which is empty at startup, and
            // Apply and publishing still run.
            _adminOverride = await LoadOverrideAsync(_cluster.NodeId, ct).ConfigureAwait(false) ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load the node-scoped EHLO name; using '{Helo}'", CurrentHeloHostName);
        }

        Apply();
        await PublishEffectiveAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Applies cluster node EHLO overrides while the server is running.</summary>
    public async Task ListenAsync(CancellationToken stoppingToken)
    {
        // Without an active cluster no invalidations arrive, so the method returns at once.
        if (!_cluster.IsClusterActive)
        {
            return;
        }

        await foreach (ServerEvent evt in _eventBus.SubscribeAsync(
                           static e => e is ClusterInvalidationEvent inv
                                       && (inv.Scope.Equals("hostname", StringComparison.OrdinalIgnoreCase)
                                           || inv.Scope.Equals("all", StringComparison.OrdinalIgnoreCase)),
                           stoppingToken).ConfigureAwait(false))
        {
            try
            {
                // Each matching event reloads only this node's override, even when the update
                // targeted another node.
                _adminOverride = await LoadOverrideAsync(_cluster.NodeId, stoppingToken).ConfigureAwait(false) ?? string.Empty;
                Apply();
                await PublishEffectiveAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed refresh is only logged, so the loop keeps listening; cancellation is
                // not caught and ends the loop.
                _logger.LogDebug(ex, "Node EHLO refresh skipped.");
            }
        }
    }

    /// <summary>Sets the EHLO name of a node (empty = reset to the default).</summary>
    public async Task<(bool Ok, string? Error)> UpdateNodeHeloAsync(string nodeId, string? rawHeloHostName, CancellationToken ct = default)
    {
        // A blank node id targets this node.
        var target = string.IsNullOrWhiteSpace(nodeId) ? _cluster.NodeId : nodeId.Trim();
        var normalized = string.Empty;
        // A blank name skips validation and leaves normalized empty, which means reset.
        if (!string.IsNullOrWhiteSpace(rawHeloHostName))
        {
            normalized = ServerNetworkDiagnosticsService.NormalizeAndValidateHostname(rawHeloHostName) ?? string.Empty;
            if (normalized.Length == 0)
            {
                return (false, "Bitte einen gültigen FQDN (z. B. mx1.ihre-domain.de) eingeben.");
            }
        }

        var self = target.Equals(_cluster.NodeId, StringComparison.OrdinalIgnoreCase);
        // Without a cluster, only this node can be changed.
        if (!self && !_cluster.IsClusterActive)
        {
            return (false, "Unbekannter Knoten.");
        }

        if (_cluster.IsClusterActive)
        {
            // The shared value is written before the broadcast below, so receiving nodes read the
            // new value when they reload.
            await _cluster.SetSharedValueAsync(OverrideKvPrefix + target, normalized, ct).ConfigureAwait(false);
        }

        if (self)
        {
            // On a reset the local file is deleted; otherwise it holds the name.
            await SaveLocalOverrideAsync(normalized, ct).ConfigureAwait(false);
            _adminOverride = normalized;
            Apply();
            await PublishEffectiveAsync(ct).ConfigureAwait(false);
        }

        if (_cluster.IsClusterActive)
        {
            // The target node, and every other node, reloads on this invalidation; a non-self
            // target learns its new name only this way.
            await _cluster.BroadcastInvalidationAsync("hostname", ct).ConfigureAwait(false);
        }

        _eventBus.Publish(new MailServerEvent(
            DateTimeOffset.UtcNow,
            "Network",
            normalized.Length > 0
                ? $"EHLO name of node '{target}' set to '{normalized}'"
                : $"EHLO name of node '{target}' reset to the default",
            null));

        return (true, null);
    }

    /// <summary>Unique EHLO hosts across the cluster.</summary>
    public async Task<IReadOnlyList<string>> GetClusterHeloHostNamesAsync(CancellationToken ct = default)
    {
        var names = new List<string>();
        var nodes = await ResolveNodesAsync(ct).ConfigureAwait(false);
        // Case-insensitive de-duplication keeps the first spelling seen, in node-id order;
        // "MX1.a.de" and "mx1.a.de" yield one entry.
        foreach (var n in nodes.Select(static n => n.Helo))
        {
            if (!names.Contains(n, StringComparer.OrdinalIgnoreCase))
            {
                names.Add(n);
            }
        }

        return names;
    }

    public async Task<IReadOnlyList<ClusterNodeHeloDto>> ListNodesWithPtrCheckAsync(CancellationToken ct = default)
    {
        var nodes = await ResolveNodesAsync(ct).ConfigureAwait(false);

        // PTR checks for all nodes run concurrently; Task.WhenAll returns the results in node
        // order.
        var tasks = nodes.Select(async n =>
        {
            var (ips, ptrs, ptrMatch) = await CheckPtrAsync(n.Helo, ct).ConfigureAwait(false);
            return new ClusterNodeHeloDto(
                n.Status.NodeId,
                n.Status.Hostname,
                n.IsSelf,
                n.Helo,
                n.Source,
                n.Status.LastHeartbeatAtUtc,
                ips,
                ptrs,
                ptrMatch);
        });

        return await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    private async Task<List<NodeEntry>> ResolveNodesAsync(CancellationToken ct)
    {
        var globalHost = _smtpOptions.Value.ServerHostName;
        List<NodeEntry> result = [];

        IReadOnlyList<ClusterNodeStatus> nodes;
        try
        {
            nodes = await _cluster.ListActiveNodesAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Listing cluster nodes failed.");
            // A failed listing is treated like an empty one.
            nodes = [];
        }

        // With no listed nodes, a single synthetic entry for this node is used, so the list is
        // never empty.
        if (nodes.Count == 0)
        {
            nodes =
            [
                new ClusterNodeStatus(_cluster.NodeId, Environment.MachineName, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, ClusterNodeOperationalState.Active, null, null, null, true, null, null),
            ];
        }

        foreach (var node in nodes.OrderBy(static n => n.NodeId, StringComparer.OrdinalIgnoreCase))
        {
            var isSelf = node.NodeId.Equals(_cluster.NodeId, StringComparison.OrdinalIgnoreCase);
            if (isSelf)
            {
                // This node reports its in-memory values rather than reading back its own
                // published key.
                result.Add(new NodeEntry(node, true, CurrentHeloHostName, CurrentSource));
                continue;
            }

            string? published = null;
            try
            {
                published = await _cluster.GetSharedValueAsync(EffectiveKvPrefix + node.NodeId, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Reading the EHLO name of node {Node} failed.", node.NodeId);
            }

            var source = "global";
            var helo = string.Empty;
            if (!string.IsNullOrWhiteSpace(published))
            {
                // Parsing example: "admin|mx1.a.de" gives source "admin" and name "mx1.a.de";
                // "|mx1.a.de" gives source "global" because the cut is at index 0; a value without
                // '|' is used whole as the name with source "global".
                var cut = published.IndexOf('|');
                source = cut > 0 ? published[..cut] : "global";
                helo = cut >= 0 ? published[(cut + 1)..].Trim() : published.Trim();
            }

            // An empty published name falls back to the global server host name and forces source
            // "global".
            result.Add(new NodeEntry(node, false, helo.Length > 0 ? helo : globalHost, helo.Length > 0 ? source : "global"));
        }

        return result;
    }

    private async Task<(IReadOnlyList<string> Ips, IReadOnlyList<string> Ptrs, bool? PtrMatch)> CheckPtrAsync(string host, CancellationToken ct)
    {
        // Blank names, "localhost" and names without a dot are not checked, and PtrMatch is null,
        // meaning not checked.
        if (string.IsNullOrWhiteSpace(host)
            || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || !host.Contains('.'))
        {
            return ([], [], null);
        }

        try
        {
            // Linked to the caller's token with a 5-second limit on all lookups together.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));

            var aTask = _dns.QueryAsync(host, QueryType.A, QueryClass.IN, cts.Token);
            var aaaaTask = _dns.QueryAsync(host, QueryType.AAAA, QueryClass.IN, cts.Token);
            await Task.WhenAll(aTask, aaaaTask).ConfigureAwait(false);

            var ips = aTask.Result.Answers.ARecords().Select(static r => r.Address)
                .Concat(aaaaTask.Result.Answers.AaaaRecords().Select(static r => r.Address))
                .Distinct()
                .ToList();

            List<string> ptrs = [];
            // With no A or AAAA records, the match result is false.
            var allMatch = ips.Count > 0;

            foreach (var ip in ips)
            {
                var response = await _dns.QueryReverseAsync(ip, cts.Token).ConfigureAwait(false);
                var names = response.Answers.PtrRecords()
                    .Select(static p => p.PtrDomainName.Value.TrimEnd('.').ToLowerInvariant())
                    .ToList();

                // Collects each PTR name once across all addresses, lowercased and without a
                // trailing dot.
                ptrs.AddRange(names.Where(n => !ptrs.Contains(n)));
                // The match is true only if every address has a PTR equal to the lowercased host.
                if (!names.Contains(host.ToLowerInvariant()))
                {
                    allMatch = false;
                }
            }

            return (
                ips.Select(static i => i.ToString()).ToList(),
                ptrs,
                allMatch);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "PTR check for {Host} failed.", host);
            return ([], [], false);
        }
    }

    private void Apply()
    {
        // An override wins over the configured name; when both are empty, an empty name is
        // written.
        var value = !string.IsNullOrEmpty(_adminOverride) ? _adminOverride : _configuredHelo;
        // Changes the options instance in place, so other code reading the same instance sees the
        // new name.
        _smtpOptions.Value.HeloHostname = value;
    }

    private async Task PublishEffectiveAsync(CancellationToken ct)
    {
        if (!_cluster.IsClusterActive)
        {
            return;
        }

        try
        {
            var value = !string.IsNullOrEmpty(_adminOverride) ? _adminOverride : _configuredHelo;
            // Example value "config|mx1.a.de"; with no name it is "global|", which readers resolve
            // to the global host.
            await _cluster.SetSharedValueAsync(EffectiveKvPrefix + _cluster.NodeId, CurrentSource + "|" + value, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Publishing the node EHLO name failed.");
        }
    }

    private async Task<string?> LoadOverrideAsync(string nodeId, CancellationToken ct)
    {
        if (_cluster.IsClusterActive)
        {
            // A shared value, even an empty one, takes precedence over the local file.
            var shared = await _cluster.GetSharedValueAsync(OverrideKvPrefix + nodeId, ct).ConfigureAwait(false);
            if (shared is not null)
            {
                return ServerNetworkDiagnosticsService.NormalizeAndValidateHostname(shared);
            }
        }

        // The local file is read regardless of nodeId, so it reflects only this node's override.
        var path = GetLocalFilePath();
        if (!File.Exists(path))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        var p = JsonSerializer.Deserialize<PersistedNodeHelo>(json, JsonWeb);
        return ServerNetworkDiagnosticsService.NormalizeAndValidateHostname(p?.HeloHostName);
    }

    private async Task SaveLocalOverrideAsync(string normalized, CancellationToken ct)
    {
        var path = GetLocalFilePath();
        if (normalized.Length == 0)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return;
        }

        // The data directory is created before the first write.
        Directory.CreateDirectory(_storageOptions.Value.DataDirectory);
        await File.WriteAllTextAsync(
            path,
            JsonSerializer.Serialize(new PersistedNodeHelo(normalized, DateTimeOffset.UtcNow), JsonWeb),
            System.Text.Encoding.UTF8,
            ct).ConfigureAwait(false);
    }

    private string GetLocalFilePath() => Path.Combine(_storageOptions.Value.DataDirectory, "node-helo.json");

    /// <summary>
    /// Shape of node-helo.json; the timestamp is written but only the name is read back.
    /// </summary>
    private sealed record PersistedNodeHelo(string? HeloHostName, DateTimeOffset UpdatedAtUtc);

    /// <summary>
    /// Status, self flag, resolved name and source for one node.
    /// </summary>
    private sealed record NodeEntry(ClusterNodeStatus Status, bool IsSelf, string Helo, string Source);
}
