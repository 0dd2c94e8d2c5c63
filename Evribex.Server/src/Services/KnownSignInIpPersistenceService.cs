using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Protocols.Auth;
using Evribex.Storage;

namespace Evribex.Server.Services;

// One shared snapshot of every account's known sign-in addresses. The
// ProtocolAuthenticator holds them in memory; this service writes them to a
// local JSON file and the cluster KV store and feeds them back on start and
// whenever another node changes them, so a restart does not forget them.
public sealed class KnownSignInIpState
{
    public Dictionary<Guid, Dictionary<string, DateTimeOffset>> Accounts { get; set; } = new();
}

public sealed class KnownSignInIpPersistenceService : BackgroundService
{
    public const string ClusterKvKey = "auth:known-signin-ips:v1";
    public const string ClusterInvalidateScope = "known-signin-ips";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly ClusterJsonStateStore<KnownSignInIpState> _state;
    private readonly ProtocolAuthenticator _auth;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<KnownSignInIpPersistenceService> _logger;

    public KnownSignInIpPersistenceService(ProtocolAuthenticator auth,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        IOptions<StorageOptions> storageOptions,
        ILogger<KnownSignInIpPersistenceService> logger)
    {
        _auth = auth;
        _eventBus = eventBus;
        _logger = logger;
        var localPath = Path.Combine(storageOptions.Value.DataDirectory, "known-signin-ips.json");
        _state = new ClusterJsonStateStore<KnownSignInIpState>(
            localPath, ClusterKvKey, ClusterInvalidateScope, cluster, logger, Json);

        // Restore synchronously so the authenticator knows the stored
        // addresses as soon as the service is constructed.
        _auth.ImportKnownIps(_state.Current.Accounts);
        _auth.KnownIpsChanged += OnChanged;
    }

    private void OnChanged(Guid principalId, IReadOnlyDictionary<string, DateTimeOffset> ips)
    {
        // Fire-and-forget. Failures inside are logged.
        _ = PersistAsync(principalId, ips, CancellationToken.None);
    }

    public async Task PersistAsync(Guid principalId, IReadOnlyDictionary<string, DateTimeOffset> ips, CancellationToken ct)
    {
        try
        {
            var nowFloor = DateTimeOffset.UtcNow - ProtocolAuthenticator.KnownIpLifetime;
            // The lifetime floor is fixed before the update, so every comparison inside the
            // callback uses the same cutoff.
            await _state.UpdateAsync(s =>
            {
                // Take the union of whatever is already on file for this
                // principal with the snapshot the engine just sent, keeping
                // the newer timestamp per address.
                var existing = s.Accounts.TryGetValue(principalId, out var e) ? e
                    : new Dictionary<string, DateTimeOffset>();
                foreach (var (k, v) in ips)
                {
                    // Per address the later timestamp wins, so an older snapshot from the engine
                    // cannot roll back a newer capture.
                    if (!existing.TryGetValue(k, out var prev) || prev < v) existing[k] = v;
                }
                // Keep the 20 newest addresses that are still within the lifetime.
                s.Accounts[principalId] = existing
                    .Where(kv => kv.Value > nowFloor)
                    .OrderByDescending(kv => kv.Value)
                    .Take(20)
                    .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

                // Drop principals whose newest capture is past the TTL so the
                // file does not grow forever.
                foreach (var stale in s.Accounts
                             .Where(kv => kv.Value.Count == 0 || kv.Value.Values.Max() <= nowFloor)
                             .Select(kv => kv.Key)
                             .ToList())
                {
                    s.Accounts.Remove(stale);
                }
                return s;
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex,
                "Could not persist the known sign-in addresses of principal {PrincipalId}.", principalId);
        }
    }

    public IReadOnlyDictionary<Guid, Dictionary<string, DateTimeOffset>> Snapshot => _state.Current.Accounts;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Local state is merged into the shared state on start, so addresses recorded while
            // the cluster KV was unreachable are not lost.
            await _state.InitializeFromClusterAsync(stoppingToken, MergeLocal).ConfigureAwait(false);
            // The authenticator is fed again after the cluster load, because the constructor
            // import saw only the local file.
            _auth.ImportKnownIps(_state.Current.Accounts);
            await _state.ListenAsync(_eventBus, stoppingToken,
                onReloaded: () => _auth.ImportKnownIps(_state.Current.Accounts)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    // Union the per-principal maps so the shared state doesn't erase IPs
    // the local process saw while the shared KV was unreachable. Returns null
    // when the local state adds nothing.
    private static KnownSignInIpState? MergeLocal(KnownSignInIpState shared, KnownSignInIpState local)
    {
        var changed = false;
        foreach (var (principal, localMap) in local.Accounts)
        {
            if (!shared.Accounts.TryGetValue(principal, out var sharedMap))
            {
                // A copy is stored so the shared state never aliases the local map.
                shared.Accounts[principal] = new Dictionary<string, DateTimeOffset>(localMap, StringComparer.Ordinal);
                changed = true;
                continue;
            }
            foreach (var (ip, ts) in localMap)
            {
                // MergeLocal applies neither the lifetime cutoff nor the limit of 20; the next
                // PersistAsync for that principal trims it.
                if (!sharedMap.TryGetValue(ip, out var prev) || prev < ts)
                {
                    sharedMap[ip] = ts;
                    changed = true;
                }
            }
        }
        return changed ? shared : null;
    }

    public override void Dispose()
    {
        // Unsubscribing stops the authenticator, which may outlive this service, from calling back
        // into a disposed instance.
        _auth.KnownIpsChanged -= OnChanged;
        base.Dispose();
    }
}
