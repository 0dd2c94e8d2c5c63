/*
 * Holds the MAPI/HTTP on/off state: configuration switches for global, all-domain and license
 * behaviour, plus a cluster-shared set of enabled domain ids kept as JSON. As a background service
 * it first loads the shared state from the cluster, then hands the event bus to the state store's
 * listener until shutdown. SetDomainEnabledAsync changes the domain set through the state store
 * and then publishes a server event. IsEnabledFor checks the configuration switches before the
 * domain set.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Server.Services;
using Evribex.Storage;
using Microsoft.Extensions.Configuration;
namespace Evribex.Server.Mapi;

/// <summary>Cluster-shared MAPI/HTTP settings. Authority is METADATA-only.</summary>
public sealed class MapiSettings
{
    /// <summary>
    /// Starts empty, so with Mapi:EnableForAllDomains off no domain is enabled until
    /// SetDomainEnabledAsync adds its id.
    /// </summary>
    public HashSet<Guid> EnabledDomains { get; set; } = [];
}

public sealed class MapiSettingsService : BackgroundService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public const string ClusterKvKey = "mapi:settings:v1";
    public const string ClusterInvalidateScope = "mapi";

    private readonly ClusterJsonStateStore<MapiSettings> _state;
    private readonly IConfiguration _config;
    private readonly IMailEventBus _eventBus;

    public MapiSettingsService(
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        IOptions<StorageOptions> storageOptions,
        IConfiguration config,
        ILogger<MapiSettingsService> logger)
    {
        _config = config;
        _eventBus = eventBus;
        // One store, backed by a JSON file in the data directory and by the cluster key and scope,
        // serves every read and update in this class.
        _state = new ClusterJsonStateStore<MapiSettings>(
            Path.Combine(storageOptions.Value.DataDirectory, "mapi-settings.json"),
            ClusterKvKey, ClusterInvalidateScope, cluster, logger, Json);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Loading must finish before listening starts. Cancellation is swallowed only when the
        // stopping token caused it, so any other exception faults the service.
        try
        {
            await _state.InitializeFromClusterAsync(stoppingToken);
            await _state.ListenAsync(_eventBus, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Outlook-for-Windows MAPI/HTTP is on by default. Operators can turn it off entirely with
    /// the <c>Mapi:Enabled</c> configuration switch.
    /// </summary>
    public bool GloballyEnabled => _config.GetValue<bool>("Mapi:Enabled", true);

    /// <summary>
    /// When true, MAPI/HTTP is enabled for every user, bypassing the explicit per-domain opt-in
    /// entirely. Off by default so the per-domain toggle remains the only switch.
    /// </summary>
    public bool EnabledForAllDomains => _config.GetValue<bool>("Mapi:EnableForAllDomains", false);

    public bool RequireLicense => _config.GetValue<bool>("Mapi:RequireLicense", false);

    public IReadOnlyCollection<Guid> EnabledDomains => _state.Current.EnabledDomains;

    public bool IsEnabledFor(Principal principal)
    {
        if (!GloballyEnabled)
        {
            return false;
        }
        // With Mapi:Enabled true and EnableForAllDomains false, a principal without a DomainId is
        // refused even if the set is non-empty. With EnableForAllDomains true, every principal
        // passes.
        return EnabledForAllDomains
            || (principal.DomainId is { } domainId && _state.Current.EnabledDomains.Contains(domainId));
    }

    public async Task SetDomainEnabledAsync(MailDomain domain, bool enabled, CancellationToken ct)
    {
        // Add and Remove change nothing for an id that is already present or already absent, but
        // the event below is still published.
        await _state.UpdateAsync(s =>
        {
            if (enabled)
            {
                s.EnabledDomains.Add(domain.Id);
            }
            else
            {
                s.EnabledDomains.Remove(domain.Id);
            }
            return s;
        }, ct);
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "MAPI",
            $"MAPI over HTTP (Outlook Exchange account) {(enabled ? "enabled" : "disabled")} for {domain.Name}",
            domain.TenantId));
    }
}
