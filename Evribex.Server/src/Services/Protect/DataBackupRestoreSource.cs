/*
 * Adapts an optional data-backup catalog into the restore-source contract: snapshots become points
 * in time, manifest entries become browsable restore items, and a chosen item is opened into a
 * restore payload. The catalog is looked up from the service provider rather than injected, so
 * every method first checks whether it exists and returns an empty or null result if not.
 * BrowseAsync stores the snapshot id and manifest entry on each item, and OpenItemAsync relies on
 * both being present.
 */
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evribex.Server.Services.Protect;

/// <summary>
/// Restore source over data-backup snapshots, read through the optional
/// <see cref="IDataBackupCatalog"/>. Messages are returned only when their
/// SHA-256 matches; other items resolve from their inline content.
/// </summary>
public sealed class DataBackupRestoreSource : IBackupSource
{
    private readonly IServiceProvider _services;

    public DataBackupRestoreSource(IServiceProvider services) => _services = services;

    /// <summary>
    /// Resolved from the container on each access, so it is null when no catalog is registered;
    /// each method copies it into a local once.
    /// </summary>
    private IDataBackupCatalog? Catalog => _services.GetService<IDataBackupCatalog>();

    public string Id => "backup";

    public bool IsAvailable => Catalog is { IsConfigured: true };

    public async Task<IReadOnlyList<RestorePointInTime>> ListPointsInTimeAsync(
        Principal owner, CancellationToken ct)
    {
        var catalog = Catalog;
        if (catalog is null) return Array.Empty<RestorePointInTime>();
        var snaps = await catalog.ListSnapshotsAsync(owner.TenantId, owner.Id, ct).ConfigureAwait(false);
        // An unlabelled snapshot is shown as its kind followed by its creation time formatted
        // yyyy-MM-dd HH:mm.
        return snaps.Select(s => new RestorePointInTime(
            s.Id,
            s.CreatedUtc,
            "snapshot",
            string.IsNullOrWhiteSpace(s.Label)
                ? s.Kind + " " + s.CreatedUtc.ToString("yyyy-MM-dd HH:mm")
                : s.Label))
            .ToList();
    }

    /// <summary>
    /// A blank or whitespace secret throws with code PASSPHRASE_REQUIRED instead of being passed on
    /// to the catalog.
    /// </summary>
    private static string Secret(string secret)
    {
        if (!string.IsNullOrWhiteSpace(secret)) return secret;
        throw new RestoreSecretException(
            "PASSPHRASE_REQUIRED",
            "The data backup is encrypted: enter the backup passphrase or recovery key.");
    }

    public async Task<IReadOnlyList<RestoreItem>> BrowseAsync(
        Principal owner, string pointId, DateTimeOffset? asOfUtc, string folder,
        string secret, CancellationToken ct)
    {
        var catalog = Catalog;
        if (catalog is null) return Array.Empty<RestoreItem>();

        var snapshot = pointId;
        // A blank id or "latest" picks the newest snapshot created at or before asOfUtc, or the
        // newest of all when asOfUtc is null; no match returns empty before the secret is checked,
        // so an owner with no snapshots needs no passphrase.
        if (string.IsNullOrWhiteSpace(snapshot) || snapshot == "latest")
        {
            var snaps = await catalog.ListSnapshotsAsync(owner.TenantId, owner.Id, ct).ConfigureAwait(false);
            snapshot = snaps
                .Where(s => !asOfUtc.HasValue || s.CreatedUtc <= asOfUtc.Value)
                .OrderByDescending(s => s.CreatedUtc).FirstOrDefault()?.Id;
            if (snapshot is null) return Array.Empty<RestoreItem>();
        }

        var resolved = Secret(secret);
        var items = await catalog.ListItemsAsync(snapshot, owner.Id, resolved, ct).ConfigureAwait(false);
        return items
            .Where(i => RestoreSourceHelpers.InFolder(i.Folder, folder))
            .Select(i => new RestoreItem
            {
                Id = "b:" + snapshot + "|" + i.Key,
                Kind = i.Kind, Folder = i.Folder, Subject = i.Subject, From = i.From,
                DateUtc = i.DateUtc, Sha256 = i.Sha256, MessageId = i.MessageId,
                Uid = i.Uid, Size = i.Size,
                CollectionKind = i.CollectionKind ?? DavCollectionKind.Contacts,
                Backup = i, BackupSnapshot = snapshot
            }).ToList();
    }

    public async Task<RestorePayload?> OpenItemAsync(
        Principal owner, RestoreItem item, string secret, CancellationToken ct)
    {
        var catalog = Catalog;
        // Items that did not come from BrowseAsync lack Backup or BackupSnapshot and yield null.
        if (catalog is null || item.Backup is not { } b || item.BackupSnapshot is not { } snapshot)
            return null;

        if (item.Kind == RestoreItemKind.Mail)
        {
            // Only mail is read from the container and so needs the secret; the body's SHA-256 hex
            // must match the recorded digest ignoring case, otherwise null is returned.
            var body = await catalog.ReadItemAsync(
                snapshot, owner.Id, b, Secret(secret), ct).ConfigureAwait(false);
            return body is not null
                   && Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(body))
                       .Equals(item.Sha256, StringComparison.OrdinalIgnoreCase)
                ? new RestorePayload { MailBytes = body }
                : null;
        }
        // Other kinds are served from the manifest's inline text without any secret, again only
        // when its hash matches.
        if (b.InlineContent is { } text
            && RestoreSourceHelpers.Sha256OfText(text)
                .Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return new RestorePayload { DavRaw = text };
        }
        return null;
    }
}
