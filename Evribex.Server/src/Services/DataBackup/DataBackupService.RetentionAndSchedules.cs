using Npgsql;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Imap;
using Evribex.Security;

namespace Evribex.Server.Services.DataBackup;

public sealed partial class DataBackupService
{
    /// <summary>
    /// Applies retention to a target: versions beyond the per-scope count or age are removed
    /// (catalog first, then the rest of the version), content no longer referenced by any remaining
    /// catalog, its stored wrapped data key, and incomplete versions older than a day go too. Returns
    /// the number of removed versions and blobs and the remaining byte usage of the target.
    /// </summary>
    internal async Task<(int Versions, int Blobs, long Bytes)> ApplyRetentionAsync(
        IBackupTargetStore store, DataBackupReader reader, DataBackupTarget target, CancellationToken ct,
        List<string>? warnings = null)
    {
        var catalogs = new List<DataBackupCatalog>();
        var unreadable = new List<string>();
        foreach (var id in await reader.ListVersionIdsAsync(ct).ConfigureAwait(false))
        {
            try
            {
                if (await ReadCatalogCachedAsync(reader, target.Id, id, ct).ConfigureAwait(false) is { } c) catalogs.Add(c);
            }
            catch (InvalidDataException ex)
            {
                // Conservative: an unreadable catalog (or one whose blob index cannot be read) is
                // never counted as garbage — its blobs are not deleted while any catalog on the
                // target is unreadable (its blob index might still reference them).
                unreadable.Add(id);
                _logger.LogWarning("Unreadable catalog {Id} on {Target}: {Message}", id, target.Name, ex.Message);
            }
        }

        var removedVersions = 0;
        var changed = false;
        // Retention counts and ages are applied per scope, so versions of one scope never push out
        // versions of another.
        foreach (var scopeGroup in catalogs.GroupBy(c => ScopeKey(c.Scope)))
        {
            var keep = SelectVersionsToKeep(
                scopeGroup.Select(c => (id: c.Id, started: c.StartedUtc)), target.Retention);
            foreach (var c in scopeGroup.Where(cc => !keep.Contains(cc.Id)))
            {
                if (await RemoveVersionAsync(store, c.Id, ct).ConfigureAwait(false))
                {
                    removedVersions++;
                    changed = true;
                    // Removed versions leave the list so that only surviving catalogs feed the
                    // referenced-hash set and the data-key set.
                    catalogs.Remove(c);
                    lock (_catalogCache) _catalogCache.Remove(CacheKey(target.Id, c.Id));
                }
            }
        }

        // Incomplete versions (aborted runs) become garbage after a day.
        foreach (var id in await reader.ListIncompleteVersionIdsAsync(ct).ConfigureAwait(false))
        {
            // Version ids start with a 16-character UTC timestamp: 8 date digits, 'T', 6 time
            // digits and 'Z'. Ids that do not parse are never removed here.
            if (DateTimeOffset.TryParseExact(id[..16], "yyyyMMdd'T'HHmmss'Z'",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var started)
                && Time.GetUtcNow() - started > TimeSpan.FromHours(24))
            {
                foreach (var (key, _) in await store.ListAsync(DataBackupFormat.VersionPrefix(id), ct).ConfigureAwait(false))
                    await store.DeleteAsync(key, ct).ConfigureAwait(false);
                changed = true;
            }
        }

        var removedBlobs = 0;
        var blobs = await store.ListAsync("blobs/", ct).ConfigureAwait(false);
        // Collect every referenced blob hash: the set spills to the temp directory past a threshold
        // so memory stays bounded. Any unreadable catalog or blob index cancels the removal pass.
        using var referenced = changed && unreadable.Count == 0 ? new BlobHashSpill(_tmpDir, 1_000_000) : null;
        if (referenced is not null)
        {
            foreach (var c in catalogs)
            {
                try
                {
                    await foreach (var e in reader.ReadBlobIndexEntriesAsync(c, ct).ConfigureAwait(false))
                        referenced.Add(e.Hash);
                }
                catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
                {
                    // An unreadable blob index found here also blocks the deletion pass below,
                    // just like an unreadable catalog.
                    unreadable.Add(c.Id);
                    _logger.LogWarning("Unreadable blob index of {Id} on {Target}: {Message}", c.Id, target.Name, ex.Message);
                }
            }
            // Sealed after all surviving catalogs were added. Lookups below run only after that.
            referenced.Seal();
        }

        if (unreadable.Count > 0)
        {
            var msg = $"Version(s) {string.Join(", ", unreadable.Take(5))} on '{target.Name}' cannot be read (catalog or blob index): unreferenced blobs and keys were not removed in this run.";
            warnings?.Add(msg);
            // Sent with CancellationToken.None so the alert still goes out when the run is being
            // cancelled.
            if (Settings.AlertOnFailure) await AlertAsync("evribex backup retention skipped: " + target.Name, msg, "warning", CancellationToken.None).ConfigureAwait(false);
        }
        else if (referenced is not null)
        {
            var remaining = new List<(string Key, long Size)>();
            foreach (var (key, size) in blobs)
            {
                // The hash is the file name without extension. Names that are not a SHA-256 hex
                // string are never deleted and still count toward usage.
                var hash = Path.GetFileNameWithoutExtension(key.Split('/').Last());
                // A blob whose delete returns false is kept in the remaining list, so usage still
                // includes it.
                if (DataBackupFormat.IsSha256(hash) && !referenced.Contains(hash)
                    && await store.DeleteAsync(key, ct).ConfigureAwait(false)) removedBlobs++;
                else remaining.Add((key, size));
            }

            blobs = remaining;

            // Wrapped data keys no surviving catalog references are removed too.
            var keys = catalogs.SelectMany(c => c.Encryption.DataKeyIds)
                .ToHashSet(StringComparer.Ordinal);
            foreach (var (key, _) in await store.ListAsync("keys/", ct).ConfigureAwait(false))
            {
                var name = key.Split('/').Last();
                if (name.StartsWith("dk-", StringComparison.Ordinal) && name.EndsWith(".json", StringComparison.Ordinal)
                    && !keys.Contains(name[3..^5]))
                {
                    await store.DeleteAsync(key, ct).ConfigureAwait(false);
                }
            }
        }

        // When the deletion pass was skipped, this is the full blob listing. Usage adds every
        // object under versions/, including incomplete ones.
        long usage = blobs.Sum(b => b.Size);
        foreach (var (_, size) in await store.ListAsync("versions/", ct).ConfigureAwait(false)) usage += size;
        return (removedVersions, removedBlobs, usage);
    }

    private static async Task<bool> RemoveVersionAsync(IBackupTargetStore store, string versionId, CancellationToken ct)
    {
        // Catalog first: a half-removed version has no visible catalog.
        var prefix = DataBackupFormat.VersionPrefix(versionId);
        // When the catalog cannot be deleted, the rest of the version is left alone and the
        // version is not counted as removed.
        if (!await store.DeleteAsync(prefix + "catalog.json", ct).ConfigureAwait(false)) return false;
        // Lists after the catalog delete, so the remaining files go even if the listing no longer
        // includes the catalog.
        foreach (var (key, _) in await store.ListAsync(prefix, ct).ConfigureAwait(false))
            await store.DeleteAsync(key, ct).ConfigureAwait(false);
        return true;
    }

    private async Task<DataBackupCatalog?> ReadCatalogCachedAsync(
        DataBackupReader reader, Guid targetId, string versionId, CancellationToken ct)
    {
        lock (_catalogCache)
            if (_catalogCache.TryGetValue(CacheKey(targetId, versionId), out var hit)) return hit;
        var c = await reader.ReadCatalogAsync(versionId, ct).ConfigureAwait(false);
        // Null results are not cached, so a missing catalog is looked up again next time.
        if (c is not null) lock (_catalogCache)
        {
            // Once over 5000 entries the whole cache is dropped rather than evicting single
            // entries. Later reads simply go back to the store.
            if (_catalogCache.Count > 5000) _catalogCache.Clear(); // bound the cache on huge stores
            _catalogCache[CacheKey(targetId, versionId)] = c;
        }
        return c;
    }

    public async Task<(bool Ok, string Message)> TestTargetAsync(Guid targetId, CancellationToken ct)
    {
        var target = Settings.Targets.FirstOrDefault(t => t.Id == targetId);
        if (target is null) return (false, "Unknown backup target.");
        try
        {
            var store = await OpenTargetAsync(target, ct).ConfigureAwait(false);
            if (store is S3BackupTargetStore s3b) await s3b.EnsureBucketAsync(ct).ConfigureAwait(false);
            var key = $"probe/{Guid.NewGuid():N}.txt";
            var data = "evribex backup probe"u8.ToArray();
            await BackupTargetStores.PutBytesAsync(store, key, data, false, _tmpDir, ct).ConfigureAwait(false);
            // Reads back at most 1024 bytes, which is enough for the short probe text.
            var back = await BackupTargetStores.ReadAllBytesAsync(store, key, 1024, ct).ConfigureAwait(false);
            await store.DeleteAsync(key, ct).ConfigureAwait(false);
            return back is not null && back.AsSpan().SequenceEqual(data)
                ? (true, store.Describe + ": write, read and delete work.")
                : (false, store.Describe + ": the probe object could not be read back.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return (false, ex.Message);
        }
    }

    public async Task<IReadOnlyList<DataBackupVersionInfo>> ListVersionsAsync(Guid targetId, CancellationToken ct)
    {
        var target = Settings.Targets.FirstOrDefault(t => t.Id == targetId)
            ?? throw new DataBackupException("NOT_FOUND", "Unknown backup target.");
        var store = await OpenTargetAsync(target, ct).ConfigureAwait(false);
        var reader = new DataBackupReader(store);
        var list = new List<DataBackupVersionInfo>();
        // Reverses the listed order. Unreadable catalogs are skipped instead of failing the whole
        // listing.
        foreach (var id in (await reader.ListVersionIdsAsync(ct).ConfigureAwait(false)).Reverse())
        {
            DataBackupCatalog? c;
            try { c = await ReadCatalogCachedAsync(reader, targetId, id, ct).ConfigureAwait(false); }
            catch (InvalidDataException) { continue; }
            if (c is not null) list.Add(ToInfo(c));
        }
        return list;
    }

    public static DataBackupVersionInfo ToInfo(DataBackupCatalog c)
        => new(c.Id, c.Type, c.Trigger, c.ScheduleName, c.StartedUtc, c.CompletedUtc,
            c.Scope.Kind, c.Scope.Kind == "domains" ? c.Scope.Domains
                : c.Scope.Kind == "mailboxes" ? c.Scope.Mailboxes : [],
            c.Blobs.Count, c.Blobs.Bytes, c.Blobs.NewCount, c.Blobs.NewBytes,
            c.Database.Tables.Count, c.Warnings.Count);

    public async Task<DataBackupVerifyRecord> VerifyAsync(
        Principal caller, Guid targetId, string? versionId, string? passphrase, bool automatic, CancellationToken ct,
        int? sampleSize = null)
    {
        var target = Settings.Targets.FirstOrDefault(t => t.Id == targetId)
            ?? throw new DataBackupException("NOT_FOUND", "Unknown backup target.");
        var rec = new DataBackupVerifyRecord
        {
            TargetId = target.Id, TargetName = target.Name, AtUtc = Time.GetUtcNow(),
            Automatic = automatic, Deep = !string.IsNullOrEmpty(passphrase)
        };
        try { await VerifyCoreAsync(rec, target, versionId, passphrase, sampleSize ?? Settings.VerifySampleSize, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            rec.Problems.Add(ex.Message);
        }

        rec.Ok = rec.Problems.Count == 0;
        await _status.UpdateAsync(s =>
        {
            s.Verifications.Add(rec);
            // Keeps only the newest MaxVerifyRecords entries by trimming from the front.
            if (s.Verifications.Count > MaxVerifyRecords)
                s.Verifications.RemoveRange(0, s.Verifications.Count - MaxVerifyRecords);
            if (automatic) s.LastAutoVerifyUtc = rec.AtUtc;
            return s;
        }, CancellationToken.None).ConfigureAwait(false);
        await AuditAsync(caller, "data.backup.verify", target.Name,
            $"{(rec.Ok ? "ok" : "FAILED")}: version {rec.VersionId ?? "-"}, {rec.BlobsChecked} blob(s), {rec.TablesChecked} table(s){(rec.Deep ? ", decrypted" : string.Empty)}"
            + (rec.Ok ? string.Empty : ": " + string.Join("; ", rec.Problems.Take(5))), rec.Ok, CancellationToken.None).ConfigureAwait(false);
        if (!rec.Ok && Settings.AlertOnFailure)
        {
            var subject = "evribex backup verification failed: " + target.Name;
            await AlertAsync(subject,
                $"Verification of '{target.Name}' (version {rec.VersionId ?? "-"}) found {rec.Problems.Count} problem(s): {string.Join("; ", rec.Problems.Take(3))}",
                "critical", CancellationToken.None).ConfigureAwait(false);
        }

        return rec;
    }

    private static async Task CheckStoredAsync(
        DataBackupReader reader, string key, string expected, string what, DataBackupVerifyRecord rec,
        CancellationToken ct)
    {
        if (await reader.HashStoredAsync(key, ct).ConfigureAwait(false) is not { } stored)
            rec.Problems.Add(what + " is missing on the target.");
        else if (stored.Item1 != expected)
            rec.Problems.Add(what + " is damaged on the target (stored SHA-256 differs).");
    }

    public static DateTimeOffset LatestSlot(DataBackupSchedule s, DateTimeOffset nowUtc, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        if (s.Frequency == "hourly")
        {
            // Hourly slots ignore the time zone and sit at the schedule minute of the current UTC
            // hour. A slot still ahead falls back one hour: at 10:20 with minute 30 it gives
            // 09:30.
            var slot = new DateTimeOffset(nowUtc.Year, nowUtc.Month, nowUtc.Day, nowUtc.Hour, s.Minute, 0, TimeSpan.Zero);
            return slot <= nowUtc ? slot : slot.AddHours(-1);
        }
        var local = TimeZoneInfo.ConvertTime(nowUtc, zone);
        // Fifteen days back always covers one weekly slot even across a shift. When none is found,
        // now itself is returned.
        for (var back = 0; back < 15; back++)
        {
            var day = local.Date.AddDays(-back);
            if (s.Frequency == "weekly" && day.DayOfWeek != s.DayOfWeek) continue;
            var slotLocal = day.AddHours(s.Hour).AddMinutes(s.Minute);
            // The offset is taken for the local wall-clock time of the slot, not for now, so slots
            // on the other side of a DST change keep their local hour.
            var slot = new DateTimeOffset(slotLocal, zone.GetUtcOffset(slotLocal)).ToUniversalTime();
            if (slot <= nowUtc) return slot;
        }
        return nowUtc;
    }

    public static DateTimeOffset NextSlot(DataBackupSchedule s, DateTimeOffset nowUtc, TimeZoneInfo? zone = null)
    {
        var step = s.Frequency switch { "hourly" => TimeSpan.FromHours(1), "daily" => TimeSpan.FromDays(1), _ => TimeSpan.FromDays(7) };
        // Moves one step plus 30 minutes past the latest slot, then snaps back to the slot before
        // that point. The margin absorbs daylight-saving shifts. For a daily 02:00 schedule at
        // 03:00, the latest slot is today 02:00, which moves to tomorrow 02:30 and snaps back to
        // tomorrow 02:00.
        var slot = LatestSlot(s, LatestSlot(s, nowUtc, zone) + step + TimeSpan.FromMinutes(30), zone);
        // Guards against a snap-back that lands at or before now, so the result is always strictly
        // in the future.
        return slot <= nowUtc ? slot + step : slot;
    }

    /// <summary>Runs every enabled schedule whose latest due slot is newer than its last run and
    /// the automatic verification when due, under the cluster-wide leader lock.</summary>
    public async Task<IReadOnlyList<DataBackupRunResult>> RunDueSchedulesAsync(DateTimeOffset nowUtc, CancellationToken ct)
    {
        var results = new List<DataBackupRunResult>();
        var settings = Settings;
        var anyDue = settings.Schedules.Any(s => s.Enabled && s.TargetId is not null
            && settings.Targets.Any(t => t.Id == s.TargetId && t.Enabled));
        var verifyDue = settings.VerifyEveryHours > 0 && settings.Targets.Count > 0
            && (Status.LastAutoVerifyUtc is not { } last
                || nowUtc - last >= TimeSpan.FromHours(settings.VerifyEveryHours));
        // Cheap exit before any availability check or lock attempt when nothing is due.
        if (!anyDue && !verifyDue) return results;
        // Conservative pre-check before the leader lock: a passive node must not even race for it.
        if (!await BusinessAvailableAsync(ct).ConfigureAwait(false)) return results;
        if (IsRunning) return results;
        // The lease is held until the method returns, covering all runs and verifications below.
        await using var lease = await _cluster.TryAcquireLeaderLockAsync(LeaderLockId, ct).ConfigureAwait(false);
        if (lease is null) return results;
        var due = new List<DataBackupSchedule>();

        // The slot is recorded before the run starts, so a run that fails or is cancelled is not
        // repeated for the same slot. A schedule whose recorded run is at or after the latest slot
        // is skipped.
        await _status.UpdateAsync(s =>
        {
            foreach (var sch in settings.Schedules.Where(x => x.Enabled && x.TargetId is not null))
            {
                var slot = LatestSlot(sch, nowUtc);
                if (s.LastRunKeyUtc.TryGetValue(sch.Id, out var lastRun) && lastRun >= slot) continue;
                s.LastRunKeyUtc[sch.Id] = slot;
                due.Add(sch);
            }
            return s;
        }, ct).ConfigureAwait(false);
        foreach (var sch in due)
        {
            // The target may be disabled or missing even though the slot was recorded. The
            // schedule then waits for its next slot.
            if (settings.Targets.All(t => t.Id != sch.TargetId || !t.Enabled)) continue;
            // Started without the loop's token so a scheduled run is not dropped by cancellation of
            // this loop.
            var r = await RunAsync(SystemActor, sch.TargetId!.Value, sch.Type, sch.Scope,
                "schedule", sch, CancellationToken.None, leaderHeld: true).ConfigureAwait(false);
            results.Add(r);
        }
        if (verifyDue)
        {
            foreach (var t in settings.Targets)
            {
                // Each target is verified on its own. An exception other than cancellation is
                // logged and the loop continues with the next target.
                try { await VerifyAsync(SystemActor, t.Id, null, null, true, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Automatic backup verification of {Target} failed", t.Name);
                }
            }
        }

        return results;
    }

    public object Overview()
    {
        var settings = Settings;
        var st = Status;
        var now = Time.GetUtcNow();
        var targets = settings.Targets.Select(t =>
        {
            // The newest run of the target and its newest successful one ("ok" or "warning").
            var last = st.Runs.LastOrDefault(r => r.TargetId == t.Id);
            var lastSuccess = st.Runs.LastOrDefault(r => r.TargetId == t.Id && r.Status is "ok" or "warning");
            var lastVerify = st.Verifications.LastOrDefault(v => v.TargetId == t.Id);
            // The next run shown per target is the earliest next slot of its enabled schedules.
            var next = settings.Schedules.Where(s => s.Enabled && s.TargetId == t.Id).Select(s => (DateTimeOffset?)NextSlot(s, now)).Min();
            return new TargetOverview(t.Id, t.Name, t.Kind, DescribeTarget(t), last, lastSuccess, lastVerify,
                lastSuccess?.TotalBytes, t.ObjectLockMode, t.Retention, t.Enabled, t.Enabled ? next : null);
        }).ToList();
        var schedules = settings.Schedules.Select(s => new ScheduleOverview(s.Id, s.Name, s.Enabled, s.Frequency,
            s.Type, s.TargetId, s.Scope.Kind, s.Enabled && s.TargetId is not null ? NextSlot(s, now) : null,
            st.LastRunKeyUtc.TryGetValue(s.Id, out var slot) ? slot : null)).ToList();
        var cfg = _services.GetRequiredService<Evribex.Server.Services.ConfigBackup.ConfigBackupService>().GetSettings();
        return new
        {
            encryptionKeyConfigured = cfg.KeyConfigured,
            encryptionKeyId = cfg.KeyId,
            progress = Progress,
            targets,
            schedules,
            runs = st.Runs.AsEnumerable().Reverse().Take(20),
            verifications = st.Verifications.AsEnumerable().Reverse().Take(10),
            lastAutoVerifyUtc = st.LastAutoVerifyUtc
        };
    }

    public long LastRunDatabaseRowsRead { get; private set; }
}
