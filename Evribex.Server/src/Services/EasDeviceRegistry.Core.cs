/*
 * Keeps each user's EAS devices in JSON state shared across the cluster. ExecuteAsync loads that
 * state and then keeps listening on the event bus. The other methods read _state.Current and write
 * through _state.UpdateAsync callbacks that mutate the state and return it. The last-sync time
 * from each request goes into the in-memory _lastSeen map, and List overlays it on the stored
 * records, so frequent syncs don't each cause a write. Wipe requests set a pending state, and
 * AcknowledgeWipeAsync later turns it into a terminal one.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services;

public sealed class EasDeviceRegistry : BackgroundService
{
    /// <summary>
    /// Checked only when a new device is added: at 100 devices, the record with the oldest
    /// LastSyncUtc is removed to make room.
    /// </summary>
    private const int MaxDevicesPerUser = 100;
    // lastseen writes on every sync are memory-only; persisted no more than
    // every few minutes (restart resets the liveness clock - fine).
    private static readonly TimeSpan PersistEvery = TimeSpan.FromMinutes(5);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ClusterJsonStateStore<EasDeviceRegistryState> _state;
    private readonly IMailEventBus _eventBus;
    /// <summary>
    /// Keyed by Key(userId, deviceId) and case-insensitive, like the DeviceId lookups. It is never
    /// persisted, so it is empty after a restart.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastSeen =
        new(StringComparer.OrdinalIgnoreCase);

    public EasDeviceRegistry(IOptions<StorageOptions> storageOptions, IClusterCoordinator cluster,
        IMailEventBus eventBus, ILogger<EasDeviceRegistry> logger)
    {
        _eventBus = eventBus;
        _state = new ClusterJsonStateStore<EasDeviceRegistryState>(
            Path.Combine(storageOptions.Value.DataDirectory, "eas-devices.json"),
            "eas_devices_v1", "eas-devices", cluster, logger, json: Json);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Loads the cluster's current state first, then listens until shutdown; the
            // cancellation raised by stopping is swallowed.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _state.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    /// <summary>
    /// The "N" format gives a fixed 32 hex digits with no dashes, so the user part always ends at
    /// the first pipe.
    /// </summary>
    private static string Key(Guid userId, string deviceId) => $"{userId:N}|{deviceId}";

    /// <summary>
    /// Trims and then truncates; null or whitespace gives an empty string, which callers treat as
    /// "not supplied". Example: "  Pixel 8 " with max 5 gives "Pixel".
    /// </summary>
    private static string Clip(string? v, int max) =>
        string.IsNullOrWhiteSpace(v) ? string.Empty
            : v.Trim().Length <= max ? v.Trim() : v.Trim()[..max];

    public EasDeviceRecord? Find(Guid userId, string deviceId)
    {
        if (!_state.Current.Users.TryGetValue(userId, out var list)) return null;
        return list.FirstOrDefault(d => d.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<EasDeviceRecord> List(Guid userId)
    {
        if (!_state.Current.Users.TryGetValue(userId, out var list)) return Array.Empty<EasDeviceRecord>();
        return list
            .Select(d =>
            {
                // Deep copy through a JSON round trip, so overlaying the live timestamp never
                // changes the record held in shared state.
                var copy = JsonSerializer.Deserialize<EasDeviceRecord>(JsonSerializer.Serialize(d, Json), Json)!;
                // The in-memory time wins only when it is newer than the stored one.
                if (_lastSeen.TryGetValue(Key(userId, d.DeviceId), out var seen) && seen > copy.LastSyncUtc)
                    copy.LastSyncUtc = seen;
                return copy;
            })
            .OrderByDescending(d => d.LastSyncUtc)
            .ToList();
    }

    /// <summary>Registers/refreshes a device on every EAS command - the source
    /// of the device manager list. Cheap on the hot path (memory only).</summary>
    public async Task<EasDeviceRecord> TouchAsync(Guid userId, string deviceId, string? deviceType,
        string? userAgent, string command, int protocolVersion, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Clipped before building the key, so the in-memory key and the stored DeviceId agree.
        deviceId = Clip(deviceId, 128);
        _lastSeen[Key(userId, deviceId)] = now;

        var existing = Find(userId, deviceId);
        var type = Clip(deviceType, 64);
        var ua = Clip(userAgent, 200);
        // Writes when the device is new, when the stored time is more than 5 minutes old, or when
        // a supplied non-empty field differs. Example: a persisted sync at 10:00, then 10:03 stays
        // in memory only, and 10:06 writes.
        var identityChanged = existing == null || now - existing.LastSyncUtc > PersistEvery
            || type.Length > 0 && existing.DeviceType != type
            || ua.Length > 0 && existing.UserAgent != ua
            || protocolVersion > 0 && existing.ProtocolVersion != protocolVersion;
        // existing can't be null here, because a null existing forces identityChanged.
        if (!identityChanged) return existing!;

        // Looks the record up again inside the callback, since the state may have changed after
        // Find.
        var updated = await _state.UpdateAsync(state =>
        {
            if (!state.Users.TryGetValue(userId, out var list))
                state.Users[userId] = list = new List<EasDeviceRecord>();
            var record = list.FirstOrDefault(x => x.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
            if (record == null)
            {
                if (list.Count >= MaxDevicesPerUser)
                    list.Remove(list.OrderBy(x => x.LastSyncUtc).First());
                record = new EasDeviceRecord { DeviceId = Clip(deviceId, 128), FirstSyncUtc = now };
                list.Add(record);
            }
            record.LastSyncUtc = now;
            record.LastCommand = Clip(command, 32);
            if (type.Length > 0) record.DeviceType = type;
            if (ua.Length > 0) record.UserAgent = ua;
            if (protocolVersion > 0) record.ProtocolVersion = protocolVersion;
            return state;
        }, ct).ConfigureAwait(false);
        // Returns the record from the updated state rather than the earlier snapshot.
        return updated.Users[userId].First(x => x.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Device Settings payload: sets model/OS/... where the client
    /// sent a non-empty value.</summary>
    public async Task UpdateInfoAsync(Guid userId, string deviceId, string? model, string? friendlyName,
        string? os, string? phoneNumber, string? mobileOperator, string? userAgent, CancellationToken ct)
    {
        var existing = Find(userId, deviceId);
        if (existing == null) return;
        var m = Clip(model, 100);
        var f = Clip(friendlyName, 100);
        var o = Clip(os, 100);
        var p = Clip(phoneNumber, 40);
        var mo = Clip(mobileOperator, 60);
        var ua = Clip(userAgent, 200);
        // Skips the write when every field matches the stored record; the user agent is compared
        // only when one was supplied.
        if (existing.Model == m && existing.FriendlyName == f && existing.Os == o
            && existing.PhoneNumber == p && existing.MobileOperator == mo
            && (ua.Length == 0 || existing.UserAgent == ua)) return;
        await _state.UpdateAsync(state =>
        {
            var record = state.Users.TryGetValue(userId, out var list)
                ? list.FirstOrDefault(x => x.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase))
                : null;
            // The device may have been removed between Find and the update, so a missing record
            // leaves the state unchanged.
            if (record == null) return state;
            if (m.Length > 0) record.Model = m;
            if (f.Length > 0) record.FriendlyName = f;
            if (o.Length > 0) record.Os = o;
            if (p.Length > 0) record.PhoneNumber = p;
            if (mo.Length > 0) record.MobileOperator = mo;
            if (ua.Length > 0) record.UserAgent = ua;
            return state;
        }, ct).ConfigureAwait(false);
    }

    public async Task<bool> SetStateAsync(Guid userId, string deviceId, string state, string? actor, CancellationToken ct)
    {
        // Unknown devices return false without touching the store.
        if (Find(userId, deviceId) == null) return false;
        await _state.UpdateAsync(s =>
        {
            var record = s.Users.TryGetValue(userId, out var list)
                ? list.FirstOrDefault(x => x.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase))
                : null;
            if (record == null) return s;
            record.State = state;
            // Both pending-wipe states stamp the time and the actor and clear any earlier
            // acknowledgement. "allowed" clears all wipe fields, and other states leave them as
            // they are.
            if (state == "wipePending" || state == "accountWipePending")
            {
                record.WipeRequestedUtc = DateTimeOffset.UtcNow;
                record.WipeRequestedBy = actor;
                record.WipeAcknowledgedUtc = null;
            }
            else if (state == "allowed")
            {
                record.WipeRequestedUtc = null;
                record.WipeRequestedBy = null;
                record.WipeAcknowledgedUtc = null;
            }
            return s;
        }, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>The device enacted a pending wipe (Provision SOK): the state
    /// flips to the terminal wiped/accountWiped.</summary>
    public async Task AcknowledgeWipeAsync(Guid userId, string deviceId, CancellationToken ct)
    {
        // Has no existence precheck; an unknown device leaves the state unchanged.
        await _state.UpdateAsync(s =>
        {
            var record = s.Users.TryGetValue(userId, out var list)
                ? list.FirstOrDefault(x => x.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase))
                : null;
            if (record == null) return s;
            // Maps to "accountWiped" when EasDeviceStates.IsAccountOnly holds for the current
            // state, and to "wiped" otherwise.
            record.State = EasDeviceStates.IsAccountOnly(record.State)
                ? "accountWiped" : "wiped";
            record.WipeAcknowledgedUtc = DateTimeOffset.UtcNow;
            return s;
        }, ct).ConfigureAwait(false);
    }

    public async Task<bool> RemoveAsync(Guid userId, string deviceId, CancellationToken ct)
    {
        if (Find(userId, deviceId) == null) return false;
        await _state.UpdateAsync(s =>
        {
            if (s.Users.TryGetValue(userId, out var list))
            {
                list.RemoveAll(x => x.DeviceId.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
                // Drops the user's entry once their last device is gone.
                if (list.Count == 0) s.Users.Remove(userId);
            }
            return s;
        }, ct).ConfigureAwait(false);
        // Runs only after the persisted removal; if the device syncs again, TouchAsync adds it
        // back as new.
        _lastSeen.TryRemove(Key(userId, deviceId), out _);
        return true;
    }
}
