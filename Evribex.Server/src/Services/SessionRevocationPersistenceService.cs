using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Security.Auth;
using Evribex.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

/// <summary>
/// Durably retains the WebAuthn service's in-memory principal revocation
/// cut-off map, so session kills survive a process restart and reach every
/// node of the cluster.
///
/// The map is kept in a `ClusterJsonStateStore` bound to the cluster key
/// ("session:principal-cutoffs:v1") and invalidation scope
/// ("session-principal-cutoffs"). Every revocation is persisted with the
/// "stronger cut-off wins" rule, and every invalidation re-imports the shared
/// value into the WebAuthn service.
/// </summary>
public sealed class SessionRevocationPersistenceService : BackgroundService
{
    public const string ClusterKvKey = "session:principal-cutoffs:v1";
    public const string ClusterInvalidateScope = "session-principal-cutoffs";
    // Entries whose cut-off is older than this are pruned on every write.
    private static readonly TimeSpan Retention = TimeSpan.FromDays(370);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly ClusterJsonStateStore<PrincipalSessionCutoffState> _state;
    private readonly WebAuthnAndStepUpService _auth;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<SessionRevocationPersistenceService> _logger;

    public SessionRevocationPersistenceService(
        WebAuthnAndStepUpService auth,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        IOptions<StorageOptions> storageOptions,
        ILogger<SessionRevocationPersistenceService> logger)
    {
        _auth = auth;
        _eventBus = eventBus;
        _logger = logger;
        _state = new ClusterJsonStateStore<PrincipalSessionCutoffState>(
            Path.Combine(storageOptions.Value.DataDirectory, "session-principal-cutoffs.json"),
            ClusterKvKey,
            ClusterInvalidateScope,
            cluster,
            logger,
            Json);
        // Seeds the auth service from whatever the store already holds before the host starts, so
        // cut-offs apply from construction onward, ahead of the cluster sync in ExecuteAsync.
        _auth.ImportPrincipalRevocations(_state.Current.CutoffUnixMs);
        // Subscribing here means revocations raised before ExecuteAsync runs are still persisted;
        // Dispose must unsubscribe so the auth service drops its reference to this instance.
        _auth.PrincipalSessionsRevoked += OnRevoked;
    }

    private void OnRevoked(Guid principalId, long cutoffMs)
    {
        // Fire-and-forget by design: the in-memory revocation has already
        // happened synchronously; this durable/cluster write must never make
        // the revocation itself fail or block it on a network round trip.
        PersistAsync(principalId, cutoffMs, CancellationToken.None);
    }

    public async Task PersistAsync(Guid principalId, long cutoffMs, CancellationToken ct)
    {
        try
        {
            // The floor is computed once per call, outside the update delegate, so every entry in
            // one write is compared against the same instant.
            var floor = DateTimeOffset.UtcNow.Subtract(Retention).ToUnixTimeMilliseconds();
            await _state.UpdateAsync(s =>
                {
                    var prior = s.CutoffUnixMs.TryGetValue(principalId, out var v) ? v : 0L;
                    // Math.Max keeps a revocation from ever being weakened: if the stored cut-off
                    // is 2000 and an event reports 1500, 2000 stays. A missing entry counts as 0,
                    // so any positive cut-off is stored.
                    s.CutoffUnixMs[principalId] = Math.Max(cutoffMs, prior);
                    // Drop entries whose cut-off is past the retention window.
                    foreach (var stale in s.CutoffUnixMs.Where(kv => kv.Value < floor).Select(kv => kv.Key).ToList())
                        s.CutoffUnixMs.Remove(stale);
                    return s;
                }, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The in-memory revocation already took effect; only the durable
            // copy failed, so record it rather than propagate.
            _logger.LogWarning(ex, "Could not persist the session cut-off for principal {PrincipalId}.", principalId);
        }
    }

    /// <summary>
    /// Exposes the current shared cut-off map.
    /// </summary>
    public IReadOnlyDictionary<Guid, long> Snapshot => _state.Current.CutoffUnixMs;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _state.InitializeFromClusterAsync(stoppingToken, MergeLocal).ConfigureAwait(false);
            // Re-import after the cluster merge so cut-offs raised by other nodes while this one
            // was down take effect before listening starts.
            _auth.ImportPrincipalRevocations(_state.Current.CutoffUnixMs);
            // Each invalidation on the scope reloads the whole shared map into the auth service,
            // not only the changed entry.
            await _state.ListenAsync(_eventBus, stoppingToken, () => _auth.ImportPrincipalRevocations(_state.Current.CutoffUnixMs))
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // The host is stopping; the synchronous in-memory kill path
            // remains effective for this node's current lifetime regardless.
        }
    }

    /// <summary>
    /// Map merge rule: for every principal key, keep the numerically GREATER
    /// (strictly later = stronger) cut-off, so a shared value that was already
    /// raised by a different node is never put back down by this node's own
    /// weaker or equal value. Returns `null` when this node brought nothing new.
    /// </summary>
    private static PrincipalSessionCutoffState? MergeLocal(PrincipalSessionCutoffState shared, PrincipalSessionCutoffState local)
    {
        bool changed = false;
        foreach (var (principal, cutoff) in local.CutoffUnixMs)
        {
            // A principal missing from the shared map is added; an equal value counts as no
            // change, so equal maps never trigger a write.
            if (!shared.CutoffUnixMs.TryGetValue(principal, out var existing) || existing < cutoff)
            {
                shared.CutoffUnixMs[principal] = cutoff;
                changed = true;
            }
        }
        // Returning null tells the caller this node has nothing to contribute, so the shared value
        // is left as is.
        return changed ? shared : null;
    }

    public override void Dispose()
    {
        // Unsubscribe before base disposal so no revocation tries to persist through a disposed
        // service.
        _auth.PrincipalSessionsRevoked -= OnRevoked;
        base.Dispose();
    }
}
