/*
 * Defines backup sources that an owner can browse by point in time and folder, and open item by
 * item with a secret. Also defines a data backup catalog that lists snapshots per tenant and
 * principal and reads items as raw bytes with a passphrase.
 */
using System.Text.Json.Serialization;
using Evribex.Core.Domain;

namespace Evribex.Server.Services.Protect;

public interface IBackupSource
{
    string Id { get; }

    bool IsAvailable { get; }

    Task<IReadOnlyList<RestorePointInTime>> ListPointsInTimeAsync(Principal owner, CancellationToken ct);

    /// <summary>
    /// asOfUtc is optional, so browsing can run with or without a point in time.
    /// </summary>
    Task<IReadOnlyList<RestoreItem>> BrowseAsync(Principal owner, string pointId, DateTimeOffset? asOfUtc, string folder, string secret, CancellationToken ct);

    Task<RestorePayload> OpenItemAsync(Principal owner, RestoreItem item, string secret, CancellationToken ct);
}

public interface IDataBackupCatalog
{
    bool IsConfigured { get; }

    Task<IReadOnlyList<DataBackupSnapshot>> ListSnapshotsAsync(Guid tenantId, Guid principalId, CancellationToken ct);

    Task<IReadOnlyList<DataBackupItem>> ListItemsAsync(string snapshotId, Guid principalId, string passphrase, CancellationToken ct);

    Task<byte[]> ReadItemAsync(string snapshotId, Guid principalId, DataBackupItem item, string passphrase, CancellationToken ct);
}

/// <summary>
/// The generic string converter writes member names to JSON, so renaming a member changes the
/// serialized value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<RestoreItemKind>))]
public enum RestoreItemKind
{
    Mail,
    Calendar,
    Contact,
    Task,
    Note,
}
