/*
 * Keeps booking settings for room and equipment principals in a cluster-shared JSON state keyed by
 * principal id. The background run starts listening on the event bus, merges locally held entries
 * into the cluster state during initialization, and then waits on the listener until shutdown.
 * Reads go through the current state and fall back to default settings. Saves replace or remove
 * one entry through the state store's update.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage;
using System.Linq;

namespace Evribex.Server.Services;

/// <summary>
/// Bookable rooms, equipment and devices. Stored as ordinary <see cref="Principal"/>s whose
/// <see cref="PrincipalType"/> is <see cref="PrincipalType.Room"/> (rooms) or
/// <see cref="PrincipalType.Equipment"/> (devices/equipment).
/// Extra booking configuration (capacity, equipment, auto-accept, booking window) is kept in
/// <c>rooms.json</c>, shared across the cluster.
/// </summary>
public sealed class RoomSettings
{
    public string Category { get; set; } = "room";
    public string Identifier { get; set; } = string.Empty;
    public string Building { get; set; } = string.Empty;
    public string Floor { get; set; } = string.Empty;
    public int Capacity { get; set; }
    public List<string> Equipment { get; set; } = new();
    public string Description { get; set; } = string.Empty;
    public bool AutoAccept { get; set; } = true;
    public int MaxDurationMinutes { get; set; } = 1440;
    public int BookingWindowDays { get; set; } = 365;
    public bool AllowConflicts { get; set; }
    public string AllowedBookers { get; set; } = "tenant";
}

public sealed class RoomService : BackgroundService
{
    private readonly IMailStore _store;
    private readonly IMailEventBus _bus;
    private readonly ClusterJsonStateStore<Dictionary<Guid, RoomSettings>> _state;

    public RoomService(IMailStore store, IClusterCoordinator cluster, IMailEventBus bus,
        IOptions<StorageOptions> storage, ILogger<RoomService> logger)
    {
        _store = store;
        _bus = bus;
        _state = new ClusterJsonStateStore<Dictionary<Guid, RoomSettings>>(
            Path.Combine(storage.Value.DataDirectory, "rooms.json"), "rooms:settings:v1", "rooms",
            cluster, logger, new JsonSerializerOptions());
    }

    private IReadOnlyDictionary<Guid, RoomSettings> Settings => _state.Current;

    /// <summary>
    /// Returns null when every local key already exists in shared, meaning there is nothing to add;
    /// otherwise it returns shared plus the local-only entries. Shared values win on duplicate
    /// keys: shared {A}, local {A, B} gives {A, B}, with A taken from shared and B from local.
    /// </summary>
    public static Dictionary<Guid, RoomSettings>? MergeLocal(
        Dictionary<Guid, RoomSettings> shared, Dictionary<Guid, RoomSettings> local)
    {
        var additions = local.Where(kv => !shared.ContainsKey(kv.Key)).ToList();
        if (additions.Count == 0)
        {
            return null;
        }
        // Copying keeps the caller's shared dictionary unchanged.
        var merged = new Dictionary<Guid, RoomSettings>(shared);
        foreach (var (id, settings) in additions)
        {
            merged[id] = settings;
        }
        return merged;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The listener task is created before initialization is awaited, and only awaited
            // afterwards. A cancellation caused by the stopping token is swallowed, while any
            // other exception propagates.
            var listen = _state.ListenAsync(_bus, stoppingToken);
            await _state.InitializeFromClusterAsync(stoppingToken, MergeLocal).ConfigureAwait(false);
            await listen.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>True for the pseudo-principal kinds that represent bookable rooms/equipment.</summary>
    public static bool IsResource(Principal p) => p.Type is PrincipalType.Room or PrincipalType.Equipment;

    /// <summary>
    /// An unknown id yields a new default instance that is not stored, so changes made to it are
    /// not persisted.
    /// </summary>
    public RoomSettings Get(Guid id) => Settings.TryGetValue(id, out var settings)
        ? settings
        : new RoomSettings();

    public string CategoryOf(Principal p)
    {
        if (Settings.TryGetValue(p.Id, out var settings))
        {
            return settings.Category;
        }
        // Without stored settings, Room maps to "room" and every other type to "equipment".
        return p.Type == PrincipalType.Room ? "room" : "equipment";
    }

    public async Task<IReadOnlyList<Principal>> ListAsync(Guid? tenantId, CancellationToken ct)
    {
        var principals = await _store.ListPrincipalsAsync(tenantId, null, false, ct).ConfigureAwait(false);
        // Keeps only active, non-deleted Room or Equipment principals, ordered by display name
        // using a case-insensitive comparison in the current culture.
        return principals
            .Where(p => IsResource(p) && p.IsActive && p.DeletedAtUtc == null)
            .OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Saves the booking settings for a resource and notifies other cluster nodes.</summary>
    public async Task SaveAsync(Guid id, RoomSettings settings, CancellationToken ct)
    {
        await _state.UpdateAsync(d =>
        {
            // A null settings argument deletes the stored entry, so Get then returns defaults and
            // CategoryOf falls back to the principal type.
            if (settings is null)
            {
                d.Remove(id);
            }
            else
            {
                d[id] = settings;
            }
            return d;
        }, ct).ConfigureAwait(false);
    }
}
