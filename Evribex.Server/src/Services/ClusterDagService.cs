/*
 * Coordinates cluster operations for one node on top of the cluster coordinator. It drains and
 * resumes nodes, builds a topology snapshot with a live blob-store probe, runs timed failover
 * drills and keeps their records in a cluster-shared JSON state, and evaluates a setup checklist.
 * A drain of the local node releases its leader locks, then waits on the in-flight counter that
 * each drill raises while its timed steps run. The hosted-service loop only loads and follows the
 * drill state. Everything else runs on request and records the acting user in the security audit
 * log.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Storage;
using Evribex.Storage.Blobs;

namespace Evribex.Server.Services;

/// <summary>
/// Cluster coordination view and operations: this node's operational state (the readiness probe
/// answers 503 while it drains), drain and resume of nodes, the topology snapshot, failover drills
/// with their dossier, peer-blob replication status and the guided small-business cluster setup.
/// </summary>
public sealed class ClusterDagService : BackgroundService
{
    /// <summary>Lock taken and released by a drill to measure leader hand-off.</summary>
    private const long DrillLeaderLockId = 8_555_202_711L;
    /// <summary>
    /// Used when a drain request gives no timeout, and reported in the topology so clients can show
    /// the default.
    /// </summary>
    private const int DefaultDrainTimeoutSeconds = 30;
    /// <summary>
    /// Upper bound on stored drill records and on the page size of ListDrills. Once the list grows
    /// past it, the oldest records are dropped.
    /// </summary>
    private const int MaxDrills = 200;

    /// <summary>
    /// Web defaults give camelCase property names. These settings are handed to the drill state
    /// store as its serializer options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly IClusterCoordinator _cluster;
    private readonly IMailStore _store;
    private readonly IBlobStore _blobs;
    private readonly IMailEventBus _eventBus;
    private readonly SecurityAuditLogService _audit;
    private readonly StorageOptions _storage;
    private readonly ILogger<ClusterDagService> _logger;
    /// <summary>
    /// Drill history shared across the cluster, backed by a JSON file under the data directory and
    /// a cluster key. Read it through Current and change it only through UpdateAsync.
    /// </summary>
    private readonly ClusterJsonStateStore<ClusterDagDrillState> _drills;

    /// <summary>
    /// Count of running drills. It is raised and lowered with Interlocked and read with Volatile,
    /// and a local drain polls it until it reaches zero.
    /// </summary>
    private int _inFlightOperations;
    /// <summary>
    /// Completion time of the last reconcile run on this node, null until one runs. Passed into the
    /// peer status so that status can report it.
    /// </summary>
    private DateTimeOffset? _lastReconcileUtc;

    public ClusterDagService(
        IClusterCoordinator cluster,
        IMailStore store,
        IBlobStore blobs,
        IMailEventBus eventBus,
        SecurityAuditLogService audit,
        Microsoft.Extensions.Options.IOptions<StorageOptions> storage,
        ILogger<ClusterDagService> logger)
    {
        _cluster = cluster;
        _store = store;
        _blobs = blobs;
        _eventBus = eventBus;
        _audit = audit;
        _storage = storage.Value;
        _logger = logger;
        _drills = new ClusterJsonStateStore<ClusterDagDrillState>(
            Path.Combine(_storage.DataDirectory, "cluster-dag-drills.json"),
            "cluster:dag:drills:v1", "cluster-dag-drills", cluster, logger, Json);
    }

    /// <summary>This node's operational state on the backplane.</summary>
    public ClusterNodeOperationalState LocalOperationalState => _cluster.GetLocalOperationalState();

    /// <summary>False while this node drains or is in maintenance: load balancers take it out.</summary>
    public bool IsReadyForTraffic => LocalOperationalState is ClusterNodeOperationalState.Active or ClusterNodeOperationalState.Degraded;

    /// <summary>Operations this node still runs that a drain waits for.</summary>
    public int InFlightOperations => Volatile.Read(ref _inFlightOperations);

    /// <summary>
    /// Runs for the life of the host. Only drill-state loading and listening happen here; all other
    /// operations are request-driven.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Loads the shared drill history before listening, so Current holds the cluster's
            // state before updates are applied. ListenAsync is awaited, so the service stays
            // inside it while it listens, and a shutdown cancellation from either call is
            // swallowed so the host stops without an error.
            await _drills.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _drills.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    // ------------------------------------------------------------------ drain / resume

    public async Task<NodeDrainResultDto> StartDrainAsync(string nodeId, string? reason, string actor,
        IPAddress? remoteIp, int? timeoutSeconds, CancellationToken ct)
    {
        // Started before any remote call, so both the drain timeout and the reported duration also
        // cover setting the state and releasing the locks.
        var started = Stopwatch.StartNew();
        var isLocal = string.Equals(nodeId, _cluster.NodeId, StringComparison.Ordinal);
        // Read before the state change so the result can show the transition, e.g. Active to
        // Draining.
        var previous = await StateOfAsync(nodeId, ct).ConfigureAwait(false);
        // Draining is set before any waiting. For the local node this turns IsReadyForTraffic
        // false at once, so the readiness probe drops it while in-flight work finishes.
        await _cluster.SetNodeOperationalStateAsync(nodeId, ClusterNodeOperationalState.Draining, reason, ct).ConfigureAwait(false);
        _audit.Record(actor, "cluster.node.drain", nodeId, remoteIp, reason);

        var released = 0;
        var timedOut = false;
        if (isLocal)
        {
            // Leader work moves to the other nodes, then in-flight operations get until the timeout.
            released = _cluster.GetHeldLeaderLocks().Count;
            await _cluster.ReleaseAllLeaderLocksAsync(ct).ConfigureAwait(false);
            // Caller's timeout is clamped to 1..600 s, and null means 30 s. For example, 0 becomes
            // 1 and 900 becomes 600.
            var timeout = TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds ?? DefaultDrainTimeoutSeconds, 1, 600));
            // Polls every 200 ms. A drain of a remote node skips this wait entirely, since only
            // this node's counter is visible here. On timeout the node stays Draining, and the
            // result just reports timedOut and the operations still running.
            while (InFlightOperations > 0)
            {
                if (started.Elapsed >= timeout) { timedOut = true; break; }
                // Cancellation throws here, after the node has already been marked Draining.
                await Task.Delay(200, ct).ConfigureAwait(false);
            }
        }
        // Published whether or not the wait timed out.
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "ClusterNodeDraining",
            $"Node {nodeId} drained by {actor}{(string.IsNullOrWhiteSpace(reason) ? "" : ": " + reason)}"));

        var current = await StateOfAsync(nodeId, ct).ConfigureAwait(false);
        // For the local node, readiness comes from IsReadyForTraffic. For a remote node it comes
        // from the state read back, and the in-flight count is reported as zero.
        return new NodeDrainResultDto(nodeId, previous.ToString(), current.ToString(), isLocal,
            isLocal ? IsReadyForTraffic : current is ClusterNodeOperationalState.Active or ClusterNodeOperationalState.Degraded,
            released, isLocal ? InFlightOperations : 0, timedOut, started.ElapsedMilliseconds, reason, DateTimeOffset.UtcNow);
    }

    public async Task<NodeResumeResultDto> ResumeNodeAsync(string nodeId, string actor, IPAddress? remoteIp, CancellationToken ct)
    {
        var isLocal = string.Equals(nodeId, _cluster.NodeId, StringComparison.Ordinal);
        var previous = await StateOfAsync(nodeId, ct).ConfigureAwait(false);
        // Sets Active whatever the previous state was and clears the reason by passing null. No
        // leader locks are taken back and nothing is awaited beyond the state change.
        await _cluster.SetNodeOperationalStateAsync(nodeId, ClusterNodeOperationalState.Active, null, ct).ConfigureAwait(false);
        _audit.Record(actor, "cluster.node.resume", nodeId, remoteIp);
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "ClusterNodeResumed", $"Node {nodeId} resumed by {actor}"));
        var current = await StateOfAsync(nodeId, ct).ConfigureAwait(false);
        return new NodeResumeResultDto(nodeId, previous.ToString(), current.ToString(), isLocal,
            current is ClusterNodeOperationalState.Active or ClusterNodeOperationalState.Degraded, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The local state comes straight from the coordinator. A remote node missing from the active
    /// list is reported as Maintenance.
    /// </summary>
    private async Task<ClusterNodeOperationalState> StateOfAsync(string nodeId, CancellationToken ct)
    {
        if (string.Equals(nodeId, _cluster.NodeId, StringComparison.Ordinal)) return _cluster.GetLocalOperationalState();
        var nodes = await _cluster.ListActiveNodesAsync(ct).ConfigureAwait(false);
        return nodes.FirstOrDefault(n => n.NodeId == nodeId)?.OperationalState ?? ClusterNodeOperationalState.Maintenance;
    }

    // ------------------------------------------------------------------ topology

    public async Task<ClusterDagTopologyDto> GetTopologyAsync(CancellationToken ct)
    {
        // One timestamp serves all rows, so every heartbeat age is measured against the same
        // instant.
        var now = DateTimeOffset.UtcNow;
        var nodes = await _cluster.ListActiveNodesAsync(ct).ConfigureAwait(false);
        var peers = await _cluster.GetReplicationTelemetryAsync(ct).ConfigureAwait(false);
        var (healthy, latencyMs, error) = await ProbeBlobStoreAsync(ct).ConfigureAwait(false);
        // Heartbeat age is floored at zero, so a heartbeat stamped later than this node's clock
        // never yields a negative age. Only the local row uses the fresh probe result; other rows
        // show the blob health each node reported itself.
        var rows = nodes.Select(n => new ClusterDagNodeDto(
            n.NodeId, n.Hostname, n.NodeId == _cluster.NodeId, n.OperationalState.ToString(),
            n.StartedAtUtc, n.LastHeartbeatAtUtc, Math.Max(0, (now - n.LastHeartbeatAtUtc).TotalSeconds),
            null, "heartbeat",
            (n.HeldLeaderLocks ?? Array.Empty<long>()).Select(id => new LeaderLockInfoDto(id, LockName(id))).ToList(),
            n.ReplicationLagBytes, n.ReplicationLagMs, n.NodeId == _cluster.NodeId ? healthy : n.BlobStoreHealthy,
            n.DrainStartedUtc, n.DrainReason)).ToList();
        // Newest drill by execution time. With none, an empty summary with MinValue and blank ids
        // is returned in its place.
        var latest = _drills.Current.Drills.OrderByDescending(d => d.ExecutedAtUtc).FirstOrDefault();
        // Peer count is the active nodes minus this one, floored at zero for an empty list.
        return new ClusterDagTopologyDto(now, _cluster.NodeId, _cluster.IsClusterActive, _cluster.BackplaneMode,
            _store.ProviderType.ToString(), _blobs.BackendType.ToString(), Math.Max(0, nodes.Count - 1),
            LocalOperationalState.ToString(), IsReadyForTraffic, InFlightOperations, DefaultDrainTimeoutSeconds,
            healthy, latencyMs, error ?? string.Empty, rows, peers, GetPeerBlobStatus(),
            latest is null
                ? new FailoverDrillSummaryDto(string.Empty, DateTimeOffset.MinValue, string.Empty, string.Empty, false, 0, 0, false, 0)
                : Summary(latest));
    }

    /// <summary>
    /// Names the two lock ids this code knows. Any other id is shown as lock-&lt;id&gt;.
    /// </summary>
    private static string LockName(long id) =>
        id == ClusterLicenseService.ClusterLicenseHeartbeatLockId ? "license-heartbeat"
        : id == DrillLeaderLockId ? "failover-drill"
        : $"lock-{id}";

    private async Task<(bool Healthy, double LatencyMs, string? Error)> ProbeBlobStoreAsync(CancellationToken ct)
    {
        // Only whether the call throws matters, since its result is ignored. Any failure other
        // than cancellation becomes an unhealthy result carrying the exception message and the
        // elapsed time.
        var sw = Stopwatch.StartNew();
        try
        {
            // A hash that names no blob: the probe reads the store without writing to it.
            await _blobs.ExistsAsync(new string('0', 64), ct).ConfigureAwait(false);
            return (true, sw.Elapsed.TotalMilliseconds, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, sw.Elapsed.TotalMilliseconds, ex.Message);
        }
    }

    // ------------------------------------------------------------------ peer blobs

    /// <summary>Replication state of the peer blob store; disabled when blobs are not peer-replicated.</summary>
    public PeerBlobSyncStatus GetPeerBlobStatus() =>
        _blobs is PeerReplicatedBlobStore peer
            ? peer.GetStatus(_lastReconcileUtc)
            : new PeerBlobSyncStatus(false, "off", _cluster.NodeId, 0, 0, 0, 0, 0, 0, true, _lastReconcileUtc, Array.Empty<PeerBlobEndpointStatus>());

    /// <summary>A reconcile pass of this node's blobs against each peer's; records who ran it.</summary>
    public async Task<PeerBlobReconcileResult> ReconcilePeerBlobsAsync(string actor, IPAddress? remoteIp, CancellationToken ct)
    {
        // With a store that is not peer-replicated there is nothing to reconcile. An all-zero
        // result stamped now is returned instead, and it is still recorded as the last reconcile.
        var result = _blobs is PeerReplicatedBlobStore peer
            ? await peer.ReconcileAsync(ct).ConfigureAwait(false)
            : new PeerBlobReconcileResult(DateTimeOffset.UtcNow, 0, 0, 0, 0, 0, true, true, Array.Empty<PeerBlobEndpointStatus>());
        // Kept so GetPeerBlobStatus can report when the last pass finished, for either store kind.
        _lastReconcileUtc = result.CompletedAtUtc;
        _audit.Record(actor, "cluster.peer-blobs.reconcile", _cluster.NodeId, remoteIp);
        return result;
    }

    // ------------------------------------------------------------------ drills

    public IReadOnlyList<FailoverDrillSummaryDto> ListDrills(int limit) =>
        _drills.Current.Drills.OrderByDescending(d => d.ExecutedAtUtc)
            .Take(Math.Clamp(limit, 1, MaxDrills)).Select(Summary).ToList();

    /// <summary>
    /// Ordinal match on the full id; returns null when no stored record has it.
    /// </summary>
    public FailoverDrillRecordDto? GetDrill(string id) =>
        _drills.Current.Drills.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.Ordinal));

    private static FailoverDrillSummaryDto Summary(FailoverDrillRecordDto d) =>
        new(d.Id, d.ExecutedAtUtc, d.TriggeredBy, d.TargetNodeId, d.Passed, d.RtoMs, d.RpoBytes, d.RpoZeroVerified, d.ActiveNodeCount);

    /// <summary>
    /// Runs a failover drill without taking a node down: pre-flight checks of the voting set and
    /// the target, then timed leader hand-off, blob write/read round trip, store read and event-bus
    /// round trip, the audit chain check and the replication lag as data-loss bound.
    /// </summary>
    public async Task<FailoverDrillRecordDto> RunFailoverDrillAsync(FailoverDrillRequestDto? request, string actor,
        IPAddress? remoteIp, CancellationToken ct)
    {
        // A null request is treated as a request with default values.
        request ??= new FailoverDrillRequestDto();
        var executedAt = DateTimeOffset.UtcNow;
        var nodes = await _cluster.ListActiveNodesAsync(ct).ConfigureAwait(false);
        // A blank target means this node. The id is trimmed before it is matched against the
        // active set.
        var target = string.IsNullOrWhiteSpace(request.TargetNodeId) ? _cluster.NodeId : request.TargetNodeId.Trim();

        var preFlight = new List<FailoverDrillCheckItemDto>();
        // With a single node, this check fails only if the request demands several nodes.
        // Otherwise it is a warning, which does not fail the drill.
        preFlight.Add(Check("multi-node", "Voting set has more than one node",
            nodes.Count > 1 ? "passed" : request.RequireMultiNode ? "failed" : "warning", 0, $"{nodes.Count} active node(s)"));
        preFlight.Add(Check("target-known", "Target node is in the active set",
            nodes.Any(n => n.NodeId == target) ? "passed" : "failed", 0, target));
        preFlight.Add(Check("local-ready", "This node accepts traffic", IsReadyForTraffic ? "passed" : "failed", 0, LocalOperationalState.ToString()));

        // Verification steps run even when a pre-flight check failed; the verdict below combines
        // both lists.
        var steps = new List<FailoverDrillCheckItemDto>();
        // Counts the drill as in-flight so a local drain waits for it. The finally lowers the
        // counter even if a step throws.
        Interlocked.Increment(ref _inFlightOperations);
        long leaderMs, blobMs, storeMs, busMs;
        try
        {
            leaderMs = await TimeStepAsync(steps, "leader-handoff", "Leader lock hand-off", async () =>
            {
                // Acquires the drill lock and, through await using, disposes the lease at once, so
                // the measured time covers one acquire-and-dispose cycle. A null lease means the
                // lock is held elsewhere and the step fails.
                await using var lease = await _cluster.TryAcquireLeaderLockAsync(DrillLeaderLockId, ct).ConfigureAwait(false);
                return lease is null ? "lock held elsewhere" : null;
            }).ConfigureAwait(false);
            blobMs = await TimeStepAsync(steps, "blob-roundtrip", "Blob write and read back", () => BlobRoundTripAsync(executedAt, ct)).ConfigureAwait(false);
            storeMs = await TimeStepAsync(steps, "store-read", "Mail store read", async () =>
            {
                await _store.ListTenantsAsync(ct).ConfigureAwait(false);
                return null;
            }).ConfigureAwait(false);
            busMs = await TimeStepAsync(steps, "event-bus", "Event bus round trip", () => EventBusRoundTripAsync(ct)).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref _inFlightOperations);
        }

        // Runs after the counter is lowered and is not timed, so its duration is recorded as 0.
        var chain = _audit.VerifyChain();
        steps.Add(Check("audit-chain", "Security audit chain intact", chain.Valid ? "passed" : "failed", 0,
            chain.Valid ? $"{chain.CheckedEntries} entries" : $"broken at {chain.BrokenAtId}"));

        var replication = await _cluster.GetReplicationTelemetryAsync(ct).ConfigureAwait(false);
        // The worst peer replay lag is taken as the data-loss bound. For example, lags of 0, 512
        // and 40 bytes give 512.
        var rpoBytes = replication.Count == 0 ? 0 : replication.Max(p => p.ReplayLagBytes);
        // Zero is called verified only when peers reported telemetry. With no telemetry the RPO is
        // 0 but not verified.
        var rpoZero = replication.Count > 0 && rpoBytes == 0;

        // Warnings pass. Any failed pre-flight check or verification step fails the whole drill.
        var passed = preFlight.All(c => c.Status != "failed") && steps.All(c => c.Status != "failed");
        // RTO is derived as leader hand-off plus store read, e.g. 35 ms + 12 ms gives 47 ms. Blob
        // and bus times are kept separately and do not count toward it.
        var record = new FailoverDrillRecordDto(
            Guid.NewGuid().ToString("N"), executedAt, actor, _cluster.NodeId, target, _cluster.BackplaneMode,
            _store.ProviderType.ToString(), _blobs.BackendType.ToString(), GetPeerBlobStatus().Mode, nodes.Count,
            passed, leaderMs + storeMs, rpoBytes, rpoZero, leaderMs, blobMs, storeMs, busMs,
            chain.Valid, chain.LastChainHash, request.Notes, preFlight, steps,
            nodes.Select(n => new FailoverDrillNodeSnapshotDto(n.NodeId, n.Hostname, n.OperationalState.ToString(),
                n.HeldLeaderLocks?.Count ?? 0)).ToList());

        // Appends the record. If the list now exceeds 200 records, only the 200 newest by
        // execution time are kept, so the oldest drops out.
        await _drills.UpdateAsync(s =>
        {
            var list = new List<FailoverDrillRecordDto>(s.Drills) { record };
            if (list.Count > MaxDrills) list = list.OrderByDescending(d => d.ExecutedAtUtc).Take(MaxDrills).ToList();
            return new ClusterDagDrillState { Drills = list };
        }, ct).ConfigureAwait(false);
        // The audit entry carries the target node and the verdict.
        _audit.Record(actor, "cluster.failover-drill", target, remoteIp, passed ? "passed" : "failed");
        return record;
    }

    private static FailoverDrillCheckItemDto Check(string id, string title, string status, long ms, string? detail) =>
        new(id, title, status, ms, detail);

    /// <summary>
    /// A step returns null on success or a problem text on failure, and an exception other than
    /// cancellation becomes that text. Cancellation propagates, so the drill ends without storing a
    /// record. The elapsed time is returned even for failed steps.
    /// </summary>
    private static async Task<long> TimeStepAsync(List<FailoverDrillCheckItemDto> steps, string id, string title, Func<Task<string?>> step)
    {
        var sw = Stopwatch.StartNew();
        string? problem;
        try { problem = await step().ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { problem = ex.Message; }
        sw.Stop();
        steps.Add(Check(id, title, problem is null ? "passed" : "failed", sw.ElapsedMilliseconds, problem));
        return sw.ElapsedMilliseconds;
    }

    private async Task<string?> BlobRoundTripAsync(DateTimeOffset at, CancellationToken ct)
    {
        // Node id, time and a fresh GUID make each payload, and so its hash, unique to this run.
        var payload = Encoding.UTF8.GetBytes($"evribex failover drill {_cluster.NodeId} {at:O} {Guid.NewGuid():N}");
        // Computed locally only to name the content in a failure message; success is decided by
        // the byte comparison.
        var expected = Convert.ToHexStringLower(SHA256.HashData(payload));
        var descriptor = await _blobs.PutAsync(new MemoryStream(payload), null, ct).ConfigureAwait(false);
        try
        {
            // Read back by the hash the store returned in the descriptor, not by the locally
            // computed one.
            await using var read = await _blobs.OpenReadAsync(descriptor.Sha256Hex, ct).ConfigureAwait(false);
            using var copy = new MemoryStream();
            await read.CopyToAsync(copy, ct).ConfigureAwait(false);
            return copy.ToArray().AsSpan().SequenceEqual(payload) ? null : $"read back differs from {expected}";
        }
        finally
        {
            // Always attempted, even after a mismatch or a read failure. A failed delete is logged
            // at debug level and does not fail the step.
            try { await _blobs.DeleteAsync(descriptor.Sha256Hex, cancellationToken: ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogDebug(ex, "Drill blob not removed."); }
        }
    }

    private async Task<string?> EventBusRoundTripAsync(CancellationToken ct)
    {
        // A unique marker lets the subscription filter match only this run's event.
        var marker = "drill-" + Guid.NewGuid().ToString("N");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source caps the whole round trip at 5 s while still honouring the caller's
        // token.
        cts.CancelAfter(TimeSpan.FromSeconds(5));
        var received = Task.Run(async () =>
        {
            // Returns true on the first matching event, or false if the stream ends without one.
            await foreach (var _ in _eventBus.SubscribeAsync(e => e is MailServerEvent m && m.Message == marker, cts.Token).ConfigureAwait(false))
                return true;
            return false;
        }, cts.Token);
        // The subscription registers when the reader first waits, so the marker is published
        // again until it arrives or the 5 s budget runs out.
        try
        {
            while (!received.IsCompleted)
            {
                _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "ClusterFailoverDrill", marker));
                // Waits up to 100 ms after each publish. Once the 5 s cap fires, the delay and the
                // subscription are cancelled, and the loop ends when the receiving task completes.
                await Task.WhenAny(received, Task.Delay(100, cts.Token)).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
        }
        // Awaiting the task surfaces its outcome. A timeout cancellation becomes a failure text,
        // while cancellation of the caller's own token propagates.
        try { return await received.ConfigureAwait(false) ? null : "event not received"; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return "event not received within 5 s"; }
    }

    /// <summary>The drill dossier as Markdown, for the operator's records.</summary>
    public static string RenderFailoverDrillDossierMarkdown(FailoverDrillRecordDto d)
    {
        // Header lines insert values as they are. Table cells go through Cell so that a pipe or
        // line break inside a value cannot split a row.
        var sb = new StringBuilder();
        sb.AppendLine($"# Failover drill {d.Id}");
        sb.AppendLine();
        sb.AppendLine($"- Executed: {d.ExecutedAtUtc:yyyy-MM-dd HH:mm:ss} UTC");
        sb.AppendLine($"- Triggered by: {d.TriggeredBy}");
        sb.AppendLine($"- Origin node: {d.OriginNodeId}; target node: {d.TargetNodeId}");
        sb.AppendLine($"- Backplane: {d.ClusterBackplaneMode}; storage: {d.StorageProvider}; blobs: {d.BlobBackend} ({d.PeerBlobSyncMode})");
        sb.AppendLine($"- Active nodes: {d.ActiveNodeCount}");
        sb.AppendLine($"- Verdict: **{(d.Passed ? "PASSED" : "FAILED")}**");
        sb.AppendLine($"- RTO: {d.RtoMs} ms; RPO: {d.RpoBytes} bytes (zero verified: {(d.RpoZeroVerified ? "yes" : "no")})");
        sb.AppendLine($"- Audit chain: {(d.AuditChainValid ? "valid" : "BROKEN")}, head `{d.AuditChainHeadHash}`");
        if (!string.IsNullOrWhiteSpace(d.Notes)) sb.AppendLine($"- Notes: {d.Notes}");
        AppendChecks(sb, "Pre-flight checks", d.PreFlightChecks);
        AppendChecks(sb, "Verification steps", d.VerificationSteps);
        sb.AppendLine();
        sb.AppendLine("## Nodes");
        sb.AppendLine();
        sb.AppendLine("| Node | Host | State | Leader locks |");
        sb.AppendLine("| --- | --- | --- | --- |");
        foreach (var n in d.NodeSnapshot)
            sb.AppendLine($"| {Cell(n.NodeId)} | {Cell(n.Hostname)} | {n.OperationalState} | {n.HeldLockCount} |");
        return sb.ToString();
    }

    private static void AppendChecks(StringBuilder sb, string title, IReadOnlyList<FailoverDrillCheckItemDto> items)
    {
        sb.AppendLine();
        sb.AppendLine($"## {title}");
        sb.AppendLine();
        sb.AppendLine("| Check | Status | Duration | Detail |");
        sb.AppendLine("| --- | --- | --- | --- |");
        foreach (var c in items)
            sb.AppendLine($"| {Cell(c.Title)} | {c.Status} | {c.DurationMs} ms | {Cell(c.Detail ?? string.Empty)} |");
    }

    /// <summary>
    /// Escapes pipes and turns CR and LF into spaces, e.g. a|b followed by a newline and c becomes
    /// a\|b c.
    /// </summary>
    private static string Cell(string s) => s.Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");

    // ------------------------------------------------------------------ guided setup

    /// <summary>Checklist for a small-business two-node cluster, evaluated against this node.</summary>
    public async Task<KmuDagSetupGuideDto> GetKmuGuidedSetupAsync(CancellationToken ct)
    {
        var nodes = await _cluster.ListActiveNodesAsync(ct).ConfigureAwait(false);
        var (blobHealthy, _, blobError) = await ProbeBlobStoreAsync(ct).ConfigureAwait(false);
        // Any provider other than SQLite counts as a shared database.
        var sharedStore = _store.ProviderType != Evribex.Core.Domain.StorageProviderType.Sqlite;
        // Each item carries a German and an English title and detail. The first item also carries
        // a configuration snippet.
        var items = new List<KmuDagChecklistItemDto>
        {
            new("shared-database", "Gemeinsame Datenbank", "Shared database", sharedStore ? "passed" : "open",
                sharedStore ? $"Speicher: {_store.ProviderType}" : "SQLite ist nur für einen Knoten geeignet.",
                sharedStore ? $"Storage: {_store.ProviderType}" : "SQLite suits a single node only.",
                "\"Storage\": { \"Provider\": \"PostgreSql\" }"),
            new("cluster-backplane", "Cluster-Backplane aktiv", "Cluster backplane active", _cluster.IsClusterActive ? "passed" : "open",
                $"Modus: {_cluster.BackplaneMode}", $"Mode: {_cluster.BackplaneMode}"),
            new("second-node", "Zweiter Knoten verbunden", "Second node joined", nodes.Count > 1 ? "passed" : "open",
                $"{nodes.Count} aktive Knoten", $"{nodes.Count} active node(s)"),
            new("blob-store", "Blob-Speicher erreichbar", "Blob store reachable", blobHealthy ? "passed" : "failed",
                blobError ?? _blobs.BackendType.ToString(), blobError ?? _blobs.BackendType.ToString()),
            new("failover-drill", "Failover-Übung bestanden", "Failover drill passed",
                _drills.Current.Drills.Any(d => d.Passed) ? "passed" : "open",
                "Übung unter Cluster > Failover-Übung ausführen.", "Run a drill under Cluster > Failover drill."),
        };
        var passed = items.Count(i => i.Status == "passed");
        var appSettings = "{\n  \"Cluster\": { \"Enabled\": true },\n  \"Storage\": { \"Provider\": \"PostgreSql\" }\n}";
        // Load-balancer snippet that checks /health/ready for status 200, which is the probe a
        // draining node stops passing.
        var haProxy = string.Join('\n',
            "backend evribex_https",
            "    option httpchk GET /health/ready",
            "    http-check expect status 200",
            "    server node1 NODE1_ADDRESS:443 check ssl verify none",
            "    server node2 NODE2_ADDRESS:443 check ssl verify none");
        // Progress is an integer percentage of passed items, e.g. 3 of 5 gives 60. The zero check
        // keeps an empty list from dividing by zero.
        return new KmuDagSetupGuideDto(DateTimeOffset.UtcNow, _cluster.NodeId, items.Count == 0 ? 0 : passed * 100 / items.Count,
            passed, items.Count, "/health/ready", "/health/live", "/api/cluster/internal/blobs", items, haProxy, appSettings);
    }
}
