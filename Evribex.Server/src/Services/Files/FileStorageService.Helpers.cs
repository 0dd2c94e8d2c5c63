using System.Text;
using Microsoft.AspNetCore.StaticFiles;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage.Files;

namespace Evribex.Server.Services.Files;

/// <summary>What protects a space's content from deletion: the owner's legal hold and the domain's retention lock.</summary>
public sealed record DeletionGuard(bool LegalHold, BlobLockMode LockMode, int RetentionDays);

public sealed partial class FileStorageService
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    /// <summary>The policy of the space's owner account (the actor's own for spaces without an owner);
    /// a quota set on the space itself wins.</summary>
    private async Task<FileEffectivePolicy> PolicyForAsync(FileSpace space, Principal actor, CancellationToken ct)
    {
        var address = actor.Name;
        if (space.OwnerPrincipalId is { } ownerId && ownerId != actor.Id
            && await _mail.GetPrincipalByIdAsync(ownerId, ct).ConfigureAwait(false) is { } owner)
            address = owner.Name;
        var policy = _policy.GetEffective(address);
        return space.QuotaBytes > 0 ? policy with { QuotaBytes = space.QuotaBytes } : policy;
    }

    private static void EnsureEnabled(FileEffectivePolicy policy)
    {
        if (!policy.Enabled)
            throw new FileStorageException(FileErrorCode.Disabled, "Die Dateiablage ist für dieses Konto ausgeschaltet.");
    }

    /// <summary>A valid name whose extension the policy does not block.</summary>
    private static void EnsureAllowedName(FileEffectivePolicy policy, string name)
    {
        FilePaths.ValidateName(name);
        var extension = Path.GetExtension(name).TrimStart('.');
        if (extension.Length > 0 && policy.BlockedExtensions.Any(b => string.Equals(b.Trim().TrimStart('.'), extension, StringComparison.OrdinalIgnoreCase)))
            throw new FileStorageException(FileErrorCode.InvalidName, $"Dateien mit der Endung .{extension} sind nicht erlaubt.");
    }

    /// <summary>If-Match: "*" or a listed entity tag (weak or strong, quoted or not) equal to <paramref name="etag"/>.</summary>
    internal static bool EtagMatches(string? ifMatch, string etag)
    {
        if (string.IsNullOrWhiteSpace(ifMatch)) return true;
        static string Bare(string t) => t.Trim().StartsWith("W/", StringComparison.Ordinal) ? t.Trim()[2..].Trim('"') : t.Trim().Trim('"');
        return ifMatch.Split(',').Any(t => t.Trim() == "*" || Bare(t) == Bare(etag));
    }

    /// <summary>The client's type unless it is missing or generic, else the type of the extension.</summary>
    private static string DetectContentType(string name, string? given)
    {
        if (!string.IsNullOrWhiteSpace(given) && !given.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
            return given.Trim();
        return ContentTypes.TryGetContentType(name, out var type) ? type : "application/octet-stream";
    }

    private static FileStorageException QuotaError()
        => new(FileErrorCode.QuotaExceeded, "Der Speicherplatz dieses Bereichs ist aufgebraucht.");

    /// <summary>Bytes the dead properties take toward the quota (namespace, name and value, UTF-8).</summary>
    private static long PropsSize(IEnumerable<FileDeadProperty> props)
        => props.Sum(p => (long)Encoding.UTF8.GetByteCount(p.Namespace) + Encoding.UTF8.GetByteCount(p.Name) + Encoding.UTF8.GetByteCount(p.ValueXml));

    /// <summary>The next change number of the space; the space is remembered for change notices.</summary>
    private async Task<long> NextSeqAsync(FileSpace space, CancellationToken ct)
    {
        var seq = await _store.NextSeqAsync(space.Id, ct).ConfigureAwait(false);
        _changedSpaces[space.Id] = space;
        return seq;
    }

    /// <summary>Serializes changes per space; several spaces are taken in id order so two callers never wait on each other.</summary>
    private async Task<IDisposable> LockSpacesAsync(CancellationToken ct, params Guid[] spaceIds)
    {
        var gates = spaceIds.Distinct().Order().Select(id => _spaceLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1))).ToList();
        var taken = new List<SemaphoreSlim>();
        try
        {
            foreach (var gate in gates)
            {
                await gate.WaitAsync(ct).ConfigureAwait(false);
                taken.Add(gate);
            }
        }
        catch
        {
            foreach (var gate in taken) gate.Release();
            throw;
        }
        return new SpaceLocks(taken);
    }

    private sealed class SpaceLocks(List<SemaphoreSlim> gates) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            foreach (var gate in gates) gate.Release();
        }
    }

    /// <summary>Marks a folder as changed (its listing is part of the change); the space root has no node.</summary>
    private async Task TouchFolderAsync(Guid folderId, Guid spaceId, long seq, CancellationToken ct)
    {
        if (folderId == spaceId) return;
        var folder = await _store.GetNodeAsync(folderId, ct).ConfigureAwait(false);
        if (folder is null || !folder.IsFolder) return;
        await _store.UpdateNodeAsync(folder with { ModifiedAtUtc = DateTimeOffset.UtcNow, ChangeSeq = seq }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Refuses a change under a WebDAV lock the caller does not hold: a lock on the path, a
    /// depth-infinity lock on an ancestor, and with <paramref name="depth"/> a lock below the path.
    /// Shared locks count only for writes.
    /// </summary>
    private async Task EnsureUnlockedAsync(FileRequestContext ctx, Guid spaceId, string path, bool write = true,
        bool depth = true, CancellationToken ct = default)
    {
        var key = FilePaths.Key(FilePaths.Canonical(path));
        var locks = await _store.ListLocksAsync(spaceId, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
        foreach (var l in locks)
        {
            var covers = l.PathKey == key
                || (l.DepthInfinity && FilePaths.IsStrictlyBelow(key, l.PathKey))
                || (depth && FilePaths.IsStrictlyBelow(l.PathKey, key));
            if (!covers || (!l.Exclusive && !write)) continue;
            if (ctx.LockTokens?.Contains(l.Token, StringComparer.Ordinal) == true) continue;
            throw new FileStorageException(FileErrorCode.Locked, "Das Element ist gesperrt.");
        }
    }

    private async Task EnsureNodeRoomAsync(Guid spaceId, int count, CancellationToken ct)
    {
        var usage = await _store.GetUsageAsync(spaceId, ct).ConfigureAwait(false);
        if ((long)usage.FileCount + count > MaxNodesPerSpace)
            throw new FileStorageException(FileErrorCode.QuotaExceeded, "Dieser Bereich enthält zu viele Elemente.");
    }

    /// <summary>Quota left in the space: files, trash, versions and properties count.</summary>
    private async Task<long> FreeBytesAsync(FileSpace space, CancellationToken ct)
    {
        long quota = space.QuotaBytes;
        if (quota <= 0)
        {
            var owner = space.OwnerPrincipalId is { } id ? await _mail.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false) : null;
            quota = _policy.GetEffective(owner?.Name ?? string.Empty).QuotaBytes;
        }
        var usage = await _store.GetUsageAsync(space.Id, ct).ConfigureAwait(false);
        var used = usage.FilesBytes + usage.TrashBytes + usage.VersionsBytes + usage.PropsBytes;
        return Math.Max(0, quota - used);
    }

    /// <summary>Deletes a blob no file, version or message refers to any more.</summary>
    private async Task ReleaseBlobAsync(string? sha, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(sha)) return;
        if (await _store.CountBlobReferencesAsync(sha, ct).ConfigureAwait(false) > 0) return;
        if (await _mail.GetBlobDescriptorAsync(sha, ct).ConfigureAwait(false) is not null) return;
        await _blobs.DeleteAsync(sha, false, ct).ConfigureAwait(false);
    }

    /// <summary>Keeps the current content as a version and drops the oldest beyond the policy's count.</summary>
    private async Task AddVersionAsync(FileNode current, Guid actorId, FileEffectivePolicy policy, CancellationToken ct)
    {
        if (current.IsFolder || string.IsNullOrEmpty(current.BlobSha256) || policy.VersionsKept <= 0) return;
        var versions = await _store.ListVersionsAsync(current.Id, ct).ConfigureAwait(false);
        await _store.InsertVersionAsync(new FileVersion
        {
            Id = Guid.CreateVersion7(),
            NodeId = current.Id,
            VersionNo = versions.Count == 0 ? 1 : versions.Max(v => v.VersionNo) + 1,
            Size = current.Size,
            BlobSha256 = current.BlobSha256,
            ContentType = current.ContentType,
            CreatedAtUtc = current.ModifiedAtUtc,
            CreatedBy = current.ModifiedBy ?? actorId,
        }, current.SpaceId, ct).ConfigureAwait(false);
        // The new version counts toward the limit, so the oldest of the earlier ones go.
        foreach (var old in versions.OrderByDescending(v => v.VersionNo).Skip(policy.VersionsKept - 1))
        {
            await _store.DeleteVersionAsync(old.Id, ct).ConfigureAwait(false);
            await ReleaseBlobAsync(old.BlobSha256, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Stores an upload as a blob: at most <paramref name="maxBytes"/> (the upload limit) and
    /// <paramref name="free"/> (the quota left), scanned for malware when the policy asks for it,
    /// under the owner's legal hold.
    /// </summary>
    private async Task<(string Sha, long Size)> WriteBlobAsync(Stream content, long maxBytes, long free,
        FileEffectivePolicy policy, FileSpace space, string name, CancellationToken ct)
    {
        var limit = Math.Min(maxBytes > 0 ? maxBytes : long.MaxValue, free);
        var tmp = Path.Combine(Path.GetTempPath(), $"evribex-upload-{Guid.NewGuid():N}.tmp");
        try
        {
            long size = 0;
            await using (var file = new FileStream(tmp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await content.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    size += n;
                    if (size > limit)
                        throw size > free ? QuotaError()
                            : new FileStorageException(FileErrorCode.TooLarge, "Die Datei ist größer als erlaubt.");
                    await file.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                }
            }

            if (policy.ScanWithClamAv && size <= MaxScanBytes && _spamGuard.GetSnapshot() is { ClamAvEnabled: true } av)
            {
                var bytes = await File.ReadAllBytesAsync(tmp, ct).ConfigureAwait(false);
                var (infected, virus) = await _clam.ScanBytesAsync(bytes, av.ClamAvHost, av.ClamAvPort, ct).ConfigureAwait(false);
                if (infected)
                    throw new FileStorageException(FileErrorCode.Malware, $"{name}: Schadcode erkannt ({virus}).");
            }

            await using var read = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            var blob = await _blobs.PutAsync(read, new BlobWriteRequest { LegalHold = policy.LegalHold }, ct).ConfigureAwait(false);
            return (blob.Sha256Hex, size);
        }
        finally
        {
            try { File.Delete(tmp); } catch (IOException) { }
        }
    }

    /// <summary>The owner's legal hold and the retention lock of the owner's domain.</summary>
    private async Task<DeletionGuard> GetDeletionGuardAsync(FileSpace space, CancellationToken ct)
    {
        var owner = space.OwnerPrincipalId is { } id ? await _mail.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false) : null;
        var policy = _policy.GetEffective(owner?.Name ?? string.Empty);
        var domain = owner?.DomainId is { } domainId ? await _mail.GetDomainByIdAsync(domainId, ct).ConfigureAwait(false) : null;
        return new DeletionGuard(policy.LegalHold, domain?.RetentionLockMode ?? BlobLockMode.None, domain?.RetentionDays ?? 0);
    }
}
