using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Services.ConfigAsCode;
using Evribex.Server.Services.Operations;

namespace Evribex.Server.Services.DataBackup;

/// <summary>
/// Server-wide data backup to backup targets: encrypted blobs, state files and a
/// catalog per backup version.
/// </summary>
public sealed partial class DataBackupService
{
    /// <summary>
    /// String form of a read-back value: dates in the round-trip `O` format, anything
    /// else as invariant text. Returns null for NULL and for an empty string.
    /// </summary>
    private static string? IsoText(object? v) => v switch
    {
        null or DBNull => null,
        DateTime d => d.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        DateTimeOffset o => o.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        _ => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) is { Length: > 0 } s ? s : null,
    };

    /// <summary>
    /// The lower-case table name with every character outside letters, digits,
    /// '_' and '-' replaced by '_'.
    /// </summary>
    private static string SafeFileName(string table) =>
        new(table.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c is '_' or '-' ? c : '_').ToArray());

    /// <summary>
    /// Streams the referenced blobs of a version to the target — up to
    /// <see cref="MaxUploadParallelism"/> blobs are read, encrypted and uploaded
    /// concurrently. In an incremental run a blob found in the previous version's
    /// index is carried over instead of transferred. Outcomes are consumed in
    /// reference order, the blob index is written gzip-compressed to
    /// <paramref name="indexPath"/> and the catalog's blob counters are filled in.
    /// </summary>
    /// <returns>how many blob locks could not be refreshed</returns>
    private async Task<int> TransferBlobsAsync(
        BlobHashSpill refs, PreviousBlobIndex known, HashSet<string> repair,
        string type, byte[] dataKey, string dataKeyId, IBackupTargetStore store,
        string indexPath, HashSet<string> dataKeyIds,
        DataBackupCatalog catalog, DataBackupProgress progress, DataBackupRunRecord record,
        CancellationToken ct)
    {
        var blobStore = _services.GetRequiredService<IBlobStore>();
        var parallelism = Math.Clamp(Settings.UploadParallelism, 1, MaxUploadParallelism);
        // For example, a parallelism of 4 lets up to 32 finished or running outcomes queue up
        // before the loop blocks on the oldest one.
        var window = parallelism * 8;
        // The reference count is a long, so it is capped to fit the int progress field.
        progress.Total = (int)Math.Min(int.MaxValue, refs.Count);
        var count = 0;
        var lockFailed = 0;
        long bytes = 0, storedBytes = 0;
        var lockNow = Time.GetUtcNow();
        // Cancel-on-error: a failed blob must not leave queued uploads or an object
        // mid-put running on after the job fails.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        using var gate = new SemaphoreSlim(parallelism, parallelism);
        var pending = new Queue<Task<BlobOutcome>>();
        await using (var fs = new FileStream(indexPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
        {
            var hashing = new HashingWriteStream(fs, leaveOpen: true);
            await using var gz = new GZipStream(hashing, CompressionLevel.Optimal, leaveOpen: true);
            try
            {
                async Task Complete(BlobOutcome o)
                {
                    switch (o.Kind)
                    {
                        case BlobOutcomeKind.Uploaded:
                            progress.UploadedBlobs++;
                            catalog.Blobs.NewCount++;
                            catalog.Blobs.NewBytes += o.Entry!.Size;
                            dataKeyIds.Add(o.Entry!.DataKeyId);
                            break;
                        case BlobOutcomeKind.Reused:
                            progress.ReusedBlobs++;
                            catalog.Blobs.Reused++;
                            dataKeyIds.Add(o.Entry!.DataKeyId);
                            break;
                        case BlobOutcomeKind.Known:
                            catalog.Blobs.Unchanged++;
                            dataKeyIds.Add(o.Entry!.DataKeyId);
                            if (await ExtendBlobLockAsync(store, o.Entry, lockNow, ct) is { } locked)
                            {
                                if (locked) record.LockExtended++;
                                else lockFailed++;
                            }
                            break;
                        case BlobOutcomeKind.MissingAtSource:
                            lock (catalog.Blobs.MissingAtSource)
                            {
                                // The issue list is capped at MaxMissingIssues. The progress
                                // counter below still counts every affected blob.
                                if (catalog.Blobs.MissingAtSource.Count < DataBackupFormat.MaxMissingIssues)
                                    catalog.Blobs.MissingAtSource.Add(o.Sha);
                            }
                            progress.MissingBlobs++;
                            // Missing and corrupt blobs leave the method here, so they add nothing
                            // to the index, the entries or the byte totals.
                            return;
                        case BlobOutcomeKind.Corrupt:
                            lock (catalog.Blobs.SkippedCorrupt)
                                if (catalog.Blobs.SkippedCorrupt.Count < DataBackupFormat.MaxMissingIssues)
                                    catalog.Blobs.SkippedCorrupt.Add(o.Sha);
                            progress.MissingBlobs++;
                            return;
                    }
                    // The persisted entries are capped at MaxPersistedBlobs, while the index file
                    // still lists every hash.
                    lock (catalog.Blobs.Entries)
                        if (catalog.Blobs.Entries.Count < DataBackupFormat.MaxPersistedBlobs)
                            catalog.Blobs.Entries.Add(o.Entry!);
                    // Only blobs that reached the target or were carried over are written to the
                    // index. They are written in reference order, because outcomes are consumed
                    // strictly in queue order.
                    await gz.WriteAsync(Encoding.UTF8.GetBytes(o.Sha + "\n"), ct);
                    // These counters change only here, on the consuming loop, never inside the
                    // parallel transfer tasks.
                    count++;
                    bytes += o.Entry!.Size;
                    storedBytes += o.Entry.StoredSize;
                }

                foreach (var sha in refs.Enumerate())
                {
                    cts.Token.ThrowIfCancellationRequested();
                    progress.Done++;
                    var prev = await known.FindAsync(sha);
                    var forced = repair.Contains(sha);
                    // Only an incremental run skips a blob known from the previous index. A full
                    // run sends every blob through TransferOneAsync, which can still reuse an
                    // object already on the target. A blob in `repair` is always transferred.
                    if (prev != null && type == "incremental" && !forced)
                    {
                        pending.Enqueue(Task.FromResult(new BlobOutcome(sha, BlobOutcomeKind.Known, prev)));
                    }
                    else
                    {
                        // The slot is taken here, before the task exists, and released in
                        // TransferOneGatedAsync. At most `parallelism` transfers run at once, and
                        // the loop waits here when all slots are busy.
                        await gate.WaitAsync(cts.Token);
                        pending.Enqueue(TransferOneGatedAsync(
                            sha, prev, forced, gate, blobStore, store, dataKey, dataKeyId, cts.Token));
                    }
                    // Consume the outcomes that are ready and every one past the
                    // window — ordered assembly, bounded memory: at most `window`
                    // outcomes wait here while the parallel tasks run ahead of them.
                    while (pending.Count > 0 && (pending.Peek().IsCompleted || pending.Count >= window))
                        await Complete(await pending.Dequeue());
                }

                while (pending.Count > 0)
                    await Complete(await pending.Dequeue());
            }
            catch
            {
                // A failed blob fails the backup — stop the queued uploads and let
                // the in-flight ones finish so none of them outlives the failed run.
                await cts.CancelAsync();
                // Exceptions from the cancelled or failing tasks are swallowed so that the
                // original failure is the one rethrown.
                try { await Task.WhenAll(pending); } catch { }
                throw;
            }
            // The gzip stream is disposed first so its trailer is flushed through the hashing
            // stream. That makes IndexSha256 cover the complete compressed file.
            await gz.DisposeAsync();
            catalog.Blobs.IndexSha256 = hashing.HashHex();
        }
        if (known.Unsorted)
        {
            record.Warnings.Add($"The blob index of {catalog.PreviousVersionId} is not sorted by hash; " +
                $"the remaining blobs were checked on the target.");
        }
        catalog.Blobs.Count = count;
        catalog.Blobs.Bytes = bytes;
        catalog.Blobs.StoredBytes = storedBytes;
        if (catalog.Blobs.MissingAtSource.Count > 0)
        {
            record.Warnings.Add($"{catalog.Blobs.MissingAtSource.Count} referenced blob(s) are missing in the blob store " +
                $"and could not be backed up.");
        }
        if (catalog.Blobs.SkippedCorrupt.Count > 0)
        {
            record.Warnings.Add($"{catalog.Blobs.SkippedCorrupt.Count} blob(s) do not match their SHA-256 in the blob store " +
                $"(damaged at the source) and were not backed up.");
        }
        return lockFailed;
    }

    /// <summary>One blob through its semaphore slot (released on every path).</summary>
    private async Task<BlobOutcome> TransferOneGatedAsync(
        string sha, DataBackupBlobEntry? prev, bool forced, SemaphoreSlim gate, IBlobStore blobStore,
        IBackupTargetStore store, byte[] dataKey, string dataKeyId, CancellationToken ct)
    {
        try { return await TransferOneAsync(sha, prev, forced, blobStore, store, dataKey, dataKeyId, ct); }
        finally { gate.Release(); }
    }

    private async Task<BlobOutcome> TransferOneAsync(
        string sha, DataBackupBlobEntry? prev, bool forced, IBlobStore blobStore,
        IBackupTargetStore store, byte[] dataKey, string dataKeyId, CancellationToken ct)
    {
        // Yielding returns control to the producer loop right away, so it can queue the next blob
        // while this one is read and encrypted.
        await Task.Yield(); // the task runs on the pool, not inline with the caller
        var key = DataBackupFormat.BlobKey(sha);

        // Unless the blob is forced, an object already on the target is reused:
        // directly when its size matches the previous entry, otherwise when its
        // envelope header can be read.
        long? existingSize = forced ? null : await store.SizeAsync(key, ct);
        if (existingSize is { } es)
        {
            // A matching stored size is taken as the same object, and the previous entry is reused
            // without reading the object.
            if (prev is { StoredSize: var ss } && ss == es)
            {
                return new BlobOutcome(sha, BlobOutcomeKind.Known, prev);
            }
            // When the sizes differ or there is no previous entry, the object's envelope header is
            // read. An unreadable object falls through and is uploaded again.
            var found = await DescribeStoredBlobAsync(store, key, sha, ct);
            if (found != null) return new BlobOutcome(sha, BlobOutcomeKind.Known, found);
        }

        // A null stream means the blob store no longer holds this hash.
        await using var src = await blobStore.OpenReadAsync(sha, ct);
        if (src == null)
            return new BlobOutcome(sha, BlobOutcomeKind.MissingAtSource, null);
        using var plainHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        WriteResult r;
        try
        {
            r = await WriteEncryptedAsync(key, async sink =>
            {
                // The plaintext is checked against its content address so a blob
                // damaged at the source is not backed up.
                var buf = new byte[81920];
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    plainHash.AppendData(buf, 0, n);
                    await sink.WriteAsync(buf.AsMemory(0, n), ct);
                }
                // The hash check runs after every byte has gone to the sink. Throwing here aborts
                // WriteEncryptedAsync before PutFileAsync, and its finally deletes the temp file,
                // so a corrupt blob never reaches the target.
                if (Convert.ToHexStringLower(plainHash.GetHashAndReset()) != sha)
                    throw new BlobCorruptException();
            }, gzip: false, dataKey: dataKey, dataKeyId: dataKeyId, store, ct);
        }
        catch (BlobCorruptException)
        {
            return new BlobOutcome(sha, BlobOutcomeKind.Corrupt, null);
        }
        return new BlobOutcome(sha,
            BlobOutcomeKind.Uploaded,
            new DataBackupBlobEntry
            {
                Hash = sha,
                Size = r.PlainSize,
                StoredSize = r.StoredSize,
                StoredSha256 = r.StoredSha,
                DataKeyId = dataKeyId,
                // The object lock deadline of the freshly written object.
                LockedUntilUtc = store.ObjectLockDays > 0
                    ? DateTimeOffset.UtcNow.AddDays(store.ObjectLockDays) : null,
            });
    }

    /// <summary>
    /// The re-lock threshold (one hour short of a full lock period ahead) and the new
    /// lock date (the lock period plus half of it, at least one day).
    /// </summary>
    private static (DateTimeOffset Threshold, DateTimeOffset Until) LockWindow(int days, DateTimeOffset now)
        => (now.AddDays(days).AddHours(-1), now.AddDays(days + Math.Max(1, days / 2)));

    /// <summary>
    /// Extends the blob object's retention when its recorded lock date falls short of
    /// the threshold. Returns null when no extension was needed (or the store has no
    /// object lock), true after a successful extension, false when it failed.
    /// </summary>
    public static async Task<bool?> ExtendBlobLockAsync(
        IBackupTargetStore store, DataBackupBlobEntry e, DateTimeOffset now, CancellationToken ct)
    {
        if (store.ObjectLockDays <= 0)
            return null; // no retention mechanism
        // Worked example: with 30 lock days, an entry locked past now + 30 days − 1 hour is left
        // alone. Anything shorter is pushed to now + 45 days. With 1 lock day the new date is now
        // + 2 days, because the extra half period is at least one day.
        var (threshold, until) = LockWindow(store.ObjectLockDays, now);
        // An entry with no recorded lock date always gets an extension.
        if (e.LockedUntilUtc is { } locked && locked >= threshold)
            return null;
        if (!await TryExtendAsync(store, DataBackupFormat.BlobKey(e.Hash), until, ct))
            return false;
        e.LockedUntilUtc = until;
        return true;
    }

    /// <summary>
    /// Bulk re-lock of the indexed blobs and the given key objects; returns how many
    /// retentions were extended and how many extensions failed.
    /// </summary>
    public static async Task<(int Extended, int Failed)> ExtendLocksAsync(
        IBackupTargetStore store, IReadOnlyList<DataBackupBlobEntry> index,
        IEnumerable<string> keyObjects, DateTimeOffset now, CancellationToken ct)
    {
        var days = store.ObjectLockDays;
        if (days <= 0) return (0, 0);
        var until = LockWindow(days, now).Until;
        var extended = 0;
        var failed = 0;
        foreach (var e in index)
        {
            ct.ThrowIfCancellationRequested();
            if (await ExtendBlobLockAsync(store, e, now, ct) is { } ok)
            {
                if (ok) extended++;
                else failed++;
            }
        }
        foreach (var k in keyObjects)
            if (await TryExtendAsync(store, k, until, ct)) extended++; else failed++;
        return (extended, failed);
    }

    private static async Task<bool> TryExtendAsync(
        IBackupTargetStore store, string key, DateTimeOffset until, CancellationToken ct)
    {
        try
        {
            await store.ExtendRetentionAsync(key, until, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// The stored entry of a blob the target already holds, described by its
    /// envelope header — hash, data key id, plaintext size, stored size AND the
    /// SHA-256 of the stored object. Null when the object is missing or not a
    /// readable envelope.
    /// </summary>
    private static async Task<DataBackupBlobEntry?> DescribeStoredBlobAsync(
        IBackupTargetStore store, string key, string sha, CancellationToken ct)
    {
        await using var src = await store.OpenReadAsync(key, ct);
        if (src == null) return null;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var hashing = new HashingReadStream(src, hash);
        await using var _ = hashing;
        DataBackupEnvelope.Header header;
        try { header = DataBackupEnvelope.ReadHeader(hashing); }
        catch (InvalidDataException) { return null; } // not an envelope
        // Drain the remainder to count the stored bytes (header bytes included).
        var drain = new byte[81920];
        // The drain reads to the end so that both the byte count and the SHA-256 cover the whole
        // stored object, not just the header.
        while (await hashing.ReadAsync(drain, ct) > 0) { }
        var total = hashing.BytesRead;
        // The payload excludes the header bytes, which the hashing stream counted along with
        // everything else.
        var payload = total - header.Raw.Length;
        // Each stored chunk is its ciphertext plus a 16-byte tag, so one "family" is ChunkSize +
        // 16 bytes. For example, ChunkSize 1048576 and a payload of 2097184 give a family of
        // 1048592, n = 2 chunks and a plaintext of 2097184 − 32 = 2097152 bytes.
        var chunkFamily = (long)header.ChunkSize + 16L;
        // This is a ceiling division, so a partial last chunk counts as a whole chunk. At least
        // one chunk is assumed.
        var n = Math.Max(1L, (payload + chunkFamily - 1) / chunkFamily);
        var plainSize = payload - n * 16L;
        return new DataBackupBlobEntry
        {
            Hash = sha,
            Size = plainSize,
            StoredSize = total,
            StoredSha256 = Convert.ToHexStringLower(hash.GetHashAndReset()),
            DataKeyId = header.DataKeyId,
        };
    }

    /// <summary>
    /// Encrypts a streamed plaintext into one store object. The object's SHA-256 and
    /// size and the plaintext's SHA-256 and size are tracked by hashing streams around
    /// the encryptor; the ciphertext lands in a unique temp file and is then committed
    /// to the store as one verified whole-object write.
    /// </summary>
    private async Task<WriteResult> WriteEncryptedAsync(
        string objectKey, Func<Stream, Task> writePlain, bool gzip,
        byte[] dataKey, string dataKeyId, IBackupTargetStore store, CancellationToken ct)
    {
        Directory.CreateDirectory(_tmpDir);
        // A GUID-named file opened with CreateNew gives each concurrent upload its own temp file.
        // A name clash fails instead of overwriting another upload.
        var tmp = Path.Combine(_tmpDir, $"obj-{Guid.NewGuid():N}.nxb");
        try
        {
            string storedSha, plainSha;
            long storedSize, plainSize;
            await using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
            using (var stored = new HashingWriteStream(fs, leaveOpen: true))
            {
                using (var enc = DataBackupEnvelope.CreateEncryptor(stored, dataKey, dataKeyId, objectKey,
                           (byte)(gzip ? 1 : 0),
                           1048576, leaveOpen: true))
                using (var plain = new HashingWriteStream(enc, leaveOpen: true))
                {
                    if (gzip)
                    {
                        await using var gz = new GZipStream(plain, CompressionLevel.Optimal, leaveOpen: true);
                        await writePlain(gz);
                    }
                    else
                    {
                        await writePlain(plain);
                    }
                    plainSha = plain.HashHex();
                    plainSize = plain.BytesWritten;
                } // outer encryptor disposed before the counters are read — envelope complete
                // The stored hash and size are read only after the encryptor is disposed, so they
                // include the envelope's final bytes.
                storedSha = stored.HashHex();
                storedSize = stored.BytesWritten;
            }
            // The object is put only after every stream over the temp file is closed, so the store
            // sees the finished file.
            await store.PutFileAsync(objectKey, tmp, immutable: true, ct);
            return new WriteResult(storedSha, storedSize, plainSha, plainSize);
        }
        finally
        {
            BackupTargetStores.TryDelete(tmp);
        }
    }

    /// <summary>
    /// The server's state JSON files in the data directory and its
    /// <c>secureshare</c> subdirectory, as lower-case relative name and full path.
    /// Skipped names, files over 64 MiB and names outside the allowed character set
    /// are left out.
    /// </summary>
    private IEnumerable<(string Relative, string FullPath)> StateFiles()
    {
        var dir = Path.GetFullPath(_storage.DataDirectory);
        foreach (var sub in new[] { string.Empty, "secureshare" })
        {
            var d = sub.Length == 0 ? dir : Path.Combine(dir, sub);
            if (!Directory.Exists(d)) continue;
            // Ordinal, case-sensitive ordering by file name.
            foreach (var e in new DirectoryInfo(d).EnumerateFiles("*.json").OrderBy(f => f.Name, StringComparer.Ordinal))
            {
                // 67108864 bytes is 64 MiB. Larger state files are left out.
                if (SkippedStateFiles.Contains(e.Name) || e.Length > 67108864L)
                    continue;
                var rel = (sub.Length == 0 ? string.Empty : sub + "/") + e.Name.ToLowerInvariant();
                // A state file whose name falls outside the allowed character set
                // is skipped.
                if (!rel.Split('/').All(s => s.Length > 0 && s != "." && s != ".." &&
                        s.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '-' or '_' or '.')))
                    continue;
                yield return (rel, e.FullName);
            }
        }
    }

    private void ResetTempDir()
    {
        // A temp directory that cannot be deleted is only logged. The directory is still created
        // so later temp writes have a place to go.
        try { if (Directory.Exists(_tmpDir)) Directory.Delete(_tmpDir, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(e, "Data backup temp directory could not be cleared");
        }
        Directory.CreateDirectory(_tmpDir);
    }

    // ---- audit + alerting (best-effort, never throw into the job loop) ----

    private async Task AuditAsync(Principal caller, string action, string target, string detail, bool ok, CancellationToken ct)
    {
        try
        {
            // An unregistered audit writer is skipped without an error.
            var audit = _services.GetService<ConfigAuditWriter>();
            if (audit != null)
                await audit.WriteAsync(caller, action, target, detail, ok, ct);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Writing the data backup audit entry failed");
        }
    }

    /// <summary>
    /// Sends an operations alert to every enabled alert target when alerting is
    /// enabled.
    /// </summary>
    private async Task AlertAsync(string title, string text, string severity, CancellationToken ct)
    {
        try
        {
            var ops = _services.GetService<OpsAlertService>();
            var dispatcher = _services.GetService<IOpsAlertDispatcher>();
            // No alert is sent when either service is missing or alerting is disabled. Any failure
            // during sending is logged, never thrown.
            if (ops == null || dispatcher == null || !ops.Settings.Enabled)
                return;
            var n = new OpsAlertNotification("fired", Guid.Empty, "Data backup", "protect.backup",
                "Data backup", "=", 0, 1,
                severity, _cluster.NodeId, Time.GetUtcNow(), title, text);
            foreach (var target in ops.Settings.Targets.Where(t => t.Enabled))
                await dispatcher.SendAsync(target, n, ops.Settings.MailSenderPrincipalId, ct);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Data backup alert could not be sent");
        }
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so the only '/' in the key is the
    /// separator.
    /// </summary>
    private static string CacheKey(Guid targetId, string versionId) => targetId.ToString("N") + "/" + versionId;

    // ---- shared retention computation ----

    /// <summary>
    /// Versions to keep, ordered newest-first: the newest KeepLast versions (at least
    /// one), and for each period bucket the first (newest) version of each period.
    /// </summary>
    public static HashSet<string> SelectVersionsToKeep(IEnumerable<(string VersionId, DateTimeOffset CreatedAtUtc)> versions, DataBackupRetention r)
    {
        // Versions with equal timestamps are ordered by id, descending and ordinal, so the same
        // input always yields the same kept set.
        var sorted = versions.OrderByDescending(v => v.CreatedAtUtc).ThenByDescending(v => v.VersionId, StringComparer.Ordinal).ToList();
        var keep = new HashSet<string>(StringComparer.Ordinal);
        void Bucket(int count, Func<DateTime, string> key)
        {
            if (count <= 0) return;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var v in sorted)
            {
                // Buckets are keyed in UTC, so hours, days, weeks and months follow UTC
                // boundaries.
                var k = key(v.CreatedAtUtc.UtcDateTime);
                // The check for an already-seen period comes before the count check. Older
                // versions of a period that is already kept are skipped, and the loop stops at the
                // first version of a period beyond the limit.
                if (seen.Contains(k)) continue;
                if (seen.Count >= count) break;
                seen.Add(k);
                keep.Add(v.VersionId);
            }
        }
        if (sorted.Count == 0) return keep;
        // A KeepLast of zero or less still keeps the newest version.
        foreach (var v in sorted.Take(Math.Max(1, r.KeepLast)))
            keep.Add(v.VersionId);
        Bucket(r.KeepHourly, d => d.ToString("yyyyMMddHH", System.Globalization.CultureInfo.InvariantCulture));
        Bucket(r.KeepDaily, d => d.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
        // Weeks use the ISO week-year. For example, Monday 2024-12-30 falls in week 1 of 2025, not
        // in a week of 2024.
        Bucket(r.KeepWeekly, d => $"{System.Globalization.ISOWeek.GetYear(d)}-{System.Globalization.ISOWeek.GetWeekOfYear(d)}");
        Bucket(r.KeepMonthly, d => d.ToString("yyyyMM", System.Globalization.CultureInfo.InvariantCulture));
        return keep;
    }
}
