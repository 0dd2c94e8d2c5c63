/*
 * Runs one data backup into a target store. It resolves the requested scope to principal, domain
 * and tenant IDs, picks a version ID, and makes sure the target marker and backup key file exist.
 * It then seals a fresh per-run data key and uses it to encrypt database tables exported from one
 * snapshot, the referenced blobs, server state files and the archive manifest. The catalog of the
 * previous same-scope version, matched through ScopeKey, supplies the blob index handed to the
 * blob transfer. The catalog is written last and optionally signed, and retention runs only after
 * that. Throughout, the shared progress object and the run record collect the phase, warnings and
 * counts.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;
using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Services.ConfigBackup;
using Evribex.Storage;

namespace Evribex.Server.Services.DataBackup;

public sealed partial class DataBackupService
{
    /// <summary>
    /// Turns a requested scope into sets of "D"-formatted principal, domain and tenant GUID
    /// strings. Any name or address that cannot be found throws UNKNOWN_SCOPE before ExecuteAsync
    /// opens the target.
    /// </summary>
    private async Task<ResolvedScope> ResolveScopeAsync(DataBackupScope scope, CancellationToken ct)
    {
        // A "server" scope needs no lookups, so only Scope is filled and the ID sets keep the
        // defaults of ResolvedScope.
        if (scope.Kind == "server") return new ResolvedScope { Scope = scope };

        var store = _services.GetRequiredService<IMailStore>();
        // Ordinal sets drop duplicates, so a mailbox listed twice, or a principal in two listed
        // domains, is counted once.
        var principals = new HashSet<string>(StringComparer.Ordinal);
        var domains = new HashSet<string>(StringComparer.Ordinal);
        var tenants = new HashSet<string>(StringComparer.Ordinal);
        if (scope.Kind == "domains")
        {
            // All domains are loaded once and matched by name case-insensitively, so "Example.org"
            // finds the domain "example.org".
            var all = await store.ListDomainsAsync(null, ct).ConfigureAwait(false);
            foreach (var name in scope.Domains)
            {
                var domain = all.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new DataBackupException("UNKNOWN_SCOPE", "Unknown domain: " + name);
                domains.Add(domain.Id.ToString("D"));
                tenants.Add(domain.TenantId.ToString("D"));
                // Every principal this call returns for the domain joins the principal set; the
                // domain's own tenant is recorded as well.
                var members = await store.ListPrincipalsAsync(null, domain.Id, true, ct).ConfigureAwait(false);
                foreach (var member in members) principals.Add(member.Id.ToString("D"));
            }
        }
        else
        {
            // Any kind other than "server" and "domains" is treated as a list of mailbox
            // addresses.
            foreach (var address in scope.Mailboxes)
            {
                var principal = await store.GetPrincipalByAddressAsync(address, ct).ConfigureAwait(false)
                    ?? throw new DataBackupException("UNKNOWN_SCOPE", "Unknown mailbox: " + address);
                principals.Add(principal.Id.ToString("D"));
                tenants.Add(principal.TenantId.ToString("D"));
                // A principal with no domain adds only its own ID and its tenant.
                if (principal.DomainId is { } domainId) domains.Add(domainId.ToString("D"));
            }
        }
        return new ResolvedScope { Scope = scope, Principals = principals, Domains = domains, Tenants = tenants };
    }

    /// <summary>
    /// Sort key for exporting tables, compared after lowercasing: tenants, domains, principals,
    /// file_spaces and file_nodes come first in that order, every other table shares 5, and blobs
    /// goes last at 9. The caller breaks ties by ordinal name, so two unlisted tables sort
    /// alphabetically.
    /// </summary>
    private static int TableOrder(string table) => table.ToLowerInvariant() switch
    {
        "tenants" => 0,
        "domains" => 1,
        "principals" => 2,
        "file_spaces" => 3,
        "file_nodes" => 4,
        "blobs" => 9,
        _ => 5,
    };

    private async Task ExecuteAsync(DataBackupRunRecord record, DataBackupTarget target, string type,
        DataBackupScope scope, DataBackupSchedule? schedule, Principal caller, CancellationToken ct)
    {
        // Publishing the progress object in the shared field lets status readers follow this run's
        // phases while it executes.
        var progress = new DataBackupProgress { RunId = record.Id, TargetId = target.Id, Phase = "prepare" };
        _progress = progress;
        // The temp directory is reset before any spill, index or archive file of this run is
        // created inside it.
        ResetTempDir();
        var resolved = await ResolveScopeAsync(scope, ct).ConfigureAwait(false);
        var store = await OpenTargetAsync(target, ct).ConfigureAwait(false);
        // S3 targets get their bucket ensured before the first read or write.
        if (store is S3BackupTargetStore s3Store) await s3Store.EnsureBucketAsync(ct).ConfigureAwait(false);
        var reader = new DataBackupReader(store);
        var keySettings = _services.GetRequiredService<ConfigBackupService>().GetSettings();

        // -- the version is chosen before the data is read
        var versionId = NewVersionId(record.StartedUtc);
        var existing = await store.ListChildrenAsync("versions/", ct).ConfigureAwait(false);
        // Existing valid IDs whose first 16 characters sort at or after the new ID's are
        // collisions to step over. If the newest is "<prefix>-00000a", the new ID becomes
        // "<prefix>-00000b". If the clock is behind an existing prefix, that later prefix is
        // reused, so IDs keep rising in ordinal order.
        var sameSecond = existing.Where(DataBackupReader.IsValidVersionId).Where(id => string.CompareOrdinal(id[..16], versionId[..16]) >= 0).ToList();
        if (sameSecond.Count > 0)
        {
            var maxSecond = sameSecond.Max(StringComparer.Ordinal)!;
            var counter = Convert.ToInt32(maxSecond[17..], 16) + 1;
            // The counter is masked to 24 bits and written as six lowercase hex digits, keeping
            // the ID format fixed.
            versionId = maxSecond[..16] + "-" + (counter & 0xffffff).ToString("x6");
        }
        var vp = DataBackupFormat.VersionPrefix(versionId);
        // The version ID is stored on the run record before any data is read.
        record.VersionId = versionId;

        // -- target markers: the backup marker and the backup key file
        if (await store.SizeAsync("evribex-backup.json", ct).ConfigureAwait(false) is null)
        {
            // The marker is written only when the target has none yet, and it is not immutable.
            var marker = new DataBackupTargetMarker { CreatedUtc = Time.GetUtcNow(), CreatedBy = "evribex " + SystemUpdateService.CurrentVersion };
            await BackupTargetStores.PutBytesAsync(store, "evribex-backup.json", JsonSerializer.SerializeToUtf8Bytes(marker, Json), immutable: false, _tmpDir, ct).ConfigureAwait(false);
        }
        // One key file per backup key ID; it is written immutably only the first time a run uses
        // that key on this target.
        if (await store.SizeAsync(DataBackupFormat.BackupKeyKey(keySettings.KeyId), ct).ConfigureAwait(false) is null)
        {
            var keyFile = new DataBackupKeyFile
            {
                KeyId = keySettings.KeyId, KeyMode = keySettings.KeyMode,
                PublicKey = keySettings.PublicKey, SealedPrivateKey = keySettings.SealedPrivateKey, CreatedUtc = keySettings.KeyCreatedUtc,
            };
            await BackupTargetStores.PutBytesAsync(store, DataBackupFormat.BackupKeyKey(keySettings.KeyId), JsonSerializer.SerializeToUtf8Bytes(keyFile, Json), immutable: true, _tmpDir, ct).ConfigureAwait(false);
        }

        // -- data key: a fresh 256-bit key per run, sealed for the installation; never stored in plain text
        var dataKey = RandomNumberGenerator.GetBytes(32);
        // Eight random bytes give a 16-character lowercase hex ID for this run's data key.
        var dataKeyId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        // Local path for the blob index. It is uploaded near the end, and the outer finally
        // deletes it again if the run fails first.
        var indexTmp = Path.Combine(_tmpDir, $"index-{Guid.NewGuid():N}.gz");
        try
        {
            var dataKeyObj = DataBackupFormat.DataKeyKey(dataKeyId);
            // The wrapped data key is stored before any object it encrypts, so every encrypted
            // object of this version has its key file on the target.
            await BackupTargetStores.PutBytesAsync(store, dataKeyObj, JsonSerializer.SerializeToUtf8Bytes(new DataBackupDataKeyFile
            {
                Id = dataKeyId, CreatedUtc = Time.GetUtcNow(), BackupKeyId = keySettings.KeyId,
                Wrap = ConfigBackupCrypto.WrapForServerKey(dataKey, keySettings.PublicKey, keySettings.KeyId),
            }, Json), immutable: true, _tmpDir, ct).ConfigureAwait(false);

            // The principal and tenant IDs are parsed back to GUIDs and sorted, so the same scope
            // gives the same catalog lists. A missing principal set becomes an empty list.
            var catalog = new DataBackupCatalog
            {
                Id = versionId, Type = type, Trigger = record.Trigger,
                ScheduleId = schedule?.Id, ScheduleName = schedule?.Name, TargetId = target.Id,
                CreatedBy = caller.Name, NodeId = _cluster.NodeId, ServerVersion = SystemUpdateService.CurrentVersion,
                StartedUtc = record.StartedUtc,
                Scope = new DataBackupCatalogScope
                {
                    Kind = scope.Kind, Domains = scope.Domains.ToList(), Mailboxes = scope.Mailboxes.ToList(),
                    PrincipalIds = (resolved.Principals?.Select(Guid.Parse).OrderBy(g => g).ToList()) ?? new List<Guid>(),
                    TenantIds = resolved.Tenants.Select(Guid.Parse).OrderBy(g => g).ToList(),
                },
                Encryption = new DataBackupCatalogEncryption { BackupKeyId = keySettings.KeyId, DataKeyId = dataKeyId },
            };

            // -- the previous version of the same scope
            var previous = await LatestCatalogAsync(reader, ScopeKey(catalog.Scope), ct).ConfigureAwait(false);
            // The previous version is found by scope key, not by target alone. Without one, the
            // known-blob index stays empty.
            catalog.PreviousVersionId = previous?.Id;
            PreviousBlobIndex known = PreviousBlobIndex.Empty;
            if (previous is not null)
            {
                // Only an unreadable index (InvalidDataException or ArgumentException) is
                // downgraded to a warning; any other failure aborts the run.
                try { known = await PreviousBlobIndex.OpenAsync(store, previous, _tmpDir, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
                {
                    record.Warnings.Add($"The blob index of {previous.Id} is unreadable ({ex.Message}); every blob is checked on the target.");
                }
            }
            // The previous index stays open through the blob transfer and is disposed after the
            // catalog and retention steps.
            await using (known)
            {
                progress.Phase = "database";
                LastRunDatabaseRowsRead = 0;
                // -- spill storage for this run: the referenced SHA-256s and the archive message manifest
                using var blobRefs = new BlobHashSpill(_tmpDir, ReferenceBufferLimit);
                // The archive sink spills its message manifest to a temp file and is disposed in
                // the inner finally whether or not the run succeeds.
                var archive = new ArchiveSink(Path.Combine(_tmpDir, $"archive-messages-{Guid.NewGuid():N}.ndjson"));
                try
                {
                    // -- one snapshot transaction: every table at the same consistency level
                    var snapshot = await DatabaseSnapshot.OpenAsync(_storage, () => _services.GetRequiredService<NpgsqlDataSource>(), _tmpDir, ct).ConfigureAwait(false);
                    // The snapshot is disposed right after the table loop, so blob transfer and
                    // later phases run outside the database transaction.
                    await using (snapshot.ConfigureAwait(false))
                    {
                        catalog.SnapshotUtc = snapshot.SnapshotUtc;
                        catalog.Database.Provider = snapshot.Provider.ToString();
                        catalog.Database.Method = snapshot.Method;
                        catalog.Database.Consistency = snapshot.Consistency;
                        // Any consistency other than "snapshot" means the tables were read one
                        // after another, which the warning records.
                        if (snapshot.Consistency != "snapshot")
                        {
                            record.Warnings.Add("SQL Server without ALLOW_SNAPSHOT_ISOLATION: the tables were exported one after the other (not one transaction).");
                        }
                        var (allTables, excluded) = await snapshot.ListTablesAsync(ct).ConfigureAwait(false);
                        catalog.Database.ExcludedTables.AddRange(excluded);
                        foreach (var table in allTables.OrderBy(TableOrder).ThenBy(t => t, StringComparer.Ordinal))
                        {
                            ct.ThrowIfCancellationRequested();
                            progress.Detail = table;
                            var entry = await ExportTableAsync(snapshot, table, vp, dataKey, dataKeyId, resolved, blobRefs, archive, store, ct).ConfigureAwait(false);
                            // A table the exporter returns null for is listed as excluded instead
                            // of failing the run.
                            if (entry is null) { catalog.Database.ExcludedTables.Add(table); continue; }
                            catalog.Database.Tables.Add(entry);
                        }
                        // A snapshot broken part way through downgrades the recorded consistency
                        // to "read-committed" for the whole version.
                        var brokenAt = snapshot.SnapshotBrokenAt;
                        if (brokenAt is not null)
                        {
                            catalog.Database.Consistency = "read-committed";
                            record.Warnings.Add($"SQL Server: a concurrent schema change ended the snapshot at table {brokenAt}; that table and the following ones were exported one after the other (not one transaction).");
                        }
                    }

                    // Sorting makes the excluded list independent of discovery order.
                    catalog.Database.ExcludedTables.Sort(StringComparer.Ordinal);
                    record.Tables = catalog.Database.Tables.Count;

                    // The reference set is sealed only after the last table has added its blob
                    // hashes, and before the transfer reads it.
                    blobRefs.Seal();
                    progress.Phase = "blobs";

                    // Blobs recorded as damaged for this target form the repair set passed to the
                    // transfer; without any, the set is empty.
                    var repair = Status.DamagedBlobs.TryGetValue(target.Id, out var damaged)
                        ? damaged.ToHashSet(StringComparer.Ordinal)
                        : new HashSet<string>(StringComparer.Ordinal);
                    // The set starts with this run's key. Any other data key IDs it holds after
                    // the transfer are re-locked and listed in the catalog.
                    var dataKeyIds = new HashSet<string> { dataKeyId };
                    var lockFailed = await TransferBlobsAsync(blobRefs, known, repair, type, dataKey, dataKeyId,
                        store, indexTmp, dataKeyIds, catalog, progress, record, ct).ConfigureAwait(false);

                    // -- state files
                    progress.Phase = "files";
                    // State files are backed up only for the server scope.
                    if (resolved.IsServer)
                    {
                        foreach (var (table, full) in StateFiles())
                        {
                            var file = "files/" + table + ".nxb";
                            var info = await WriteEncryptedAsync(vp + file, async s =>
                            {
                                // Sharing ReadWrite and Delete lets the copy open files the
                                // running server may still be writing or replacing.
                                await using var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true);
                                await fs.CopyToAsync(s, ct).ConfigureAwait(false);
                            }, gzip: false, dataKey, dataKeyId, store, ct).ConfigureAwait(false);
                            catalog.Files.Add(new DataBackupCatalogFile { Path = table, File = file, Bytes = info.PlainSize, StoredBytes = info.StoredSize, StoredSha256 = info.StoredSha, PlainSha256 = info.PlainSha });
                        }
                    }

                    // -- archive
                    progress.Phase = "archive";
                    // The manifest is gzipped and then encrypted; its plain and stored SHA-256
                    // values go into the catalog.
                    var archiveInfo = await WriteEncryptedAsync(vp + "archive-manifest.json.gz.nxb", s => archive.WriteManifestAsync(s, versionId, Time.GetUtcNow(), ct), gzip: true, dataKey, dataKeyId, store, ct).ConfigureAwait(false);
                    catalog.Archive = new DataBackupCatalogArchive
                    {
                        StoredSha256 = archiveInfo.StoredSha, PlainSha256 = archiveInfo.PlainSha,
                        Blobs = archive.Blobs.Count, Messages = archive.MessageCount,
                        LegalHoldBlobs = archive.Blobs.Count(b => b.LegalHold), RetainedBlobs = archive.Blobs.Count(b => b.RetainUntilUtc is not null),
                    };

                    // -- Object Lock: the backup key and the other data keys in use get a new retention, so the version
                    //    stays decryptable.
                    if (store.ObjectLockDays > 0)
                    {
                        // With Object Lock on, only key objects are re-locked here: an empty blob
                        // array is passed, with the backup key first and the other data keys in
                        // ordinal order.
                        progress.Phase = "lock";
                        // The backup key is always re-locked, even when it was already on the target.
                        var restKeys = dataKeyIds.Where(k => k != dataKeyId).Order(StringComparer.Ordinal)
                            .Select(DataBackupFormat.DataKeyKey).Prepend(DataBackupFormat.BackupKeyKey(keySettings.KeyId)).ToList();
                        var (lockExtended, lockFail) = await ExtendLocksAsync(store, Array.Empty<DataBackupBlobEntry>(), restKeys, Time.GetUtcNow(), ct).ConfigureAwait(false);
                        record.LockExtended += lockExtended;
                        lockFailed += lockFail;
                    }
                    // Failed extensions from the blob transfer and from the key re-lock add up to
                    // a single warning.
                    if (lockFailed > 0) record.Warnings.Add($"The Object Lock retention of {lockFailed} reused object(s) could not be extended; they may become deletable before this version.");

                    // -- blob index + catalog (the catalog last: an unfinished version without a catalog is invisible)
                    progress.Phase = "catalog";
                    // The temp index is deleted as soon as it is uploaded; the later TryDelete in
                    // the finally then has nothing to do.
                    await store.PutFileAsync(vp + "blobs.ndjson.gz", indexTmp, immutable: true, ct).ConfigureAwait(false);
                    BackupTargetStores.TryDelete(indexTmp);
                    catalog.Encryption.DataKeyIds = dataKeyIds.Order(StringComparer.Ordinal).ToList();
                    // Warnings are copied into the catalog before it is serialized, so warnings
                    // from retention appear only on the run record.
                    catalog.Warnings = record.Warnings.ToList();
                    catalog.CompletedUtc = Time.GetUtcNow();
                    var signingKeys = _services.GetService<Evribex.Server.Services.Protect.EvidenceSigningKeyService>();
                    // Signing is optional: with no signing service or no seed, the catalog has no
                    // signature block and no .sig file.
                    var signingSeed = signingKeys is null ? null : await signingKeys.SeedAsync(ct).ConfigureAwait(false);
                    if (signingSeed is not null)
                    {
                        var pub = Evribex.Core.Compliance.EvidenceExportPackage.DerivePublicKey(signingSeed);
                        catalog.Signature = new DataBackupCatalogSignature
                        {
                            KeyId = Evribex.Core.Compliance.EvidenceExportPackage.KeyIdOf(pub), PublicKey = Convert.ToBase64String(pub),
                        };
                    }
                    // The exact serialized bytes are both uploaded and signed, so the .sig
                    // verifies only against catalog.json as stored.
                    var catalogBytes = JsonSerializer.SerializeToUtf8Bytes(catalog, Json);
                    await BackupTargetStores.PutBytesAsync(store, vp + "catalog.json", catalogBytes, immutable: true, _tmpDir, ct).ConfigureAwait(false);
                    if (signingSeed is not null)
                    {
                        var sig = Evribex.Core.Compliance.EvidenceExportPackage.Sign(catalogBytes, signingSeed);
                        await BackupTargetStores.PutBytesAsync(store, vp + "catalog.json.sig",
                            Encoding.ASCII.GetBytes(Convert.ToBase64String(sig)), immutable: true, _tmpDir, ct).ConfigureAwait(false);
                    }
                    // The cache is keyed by target and version and written under a lock on the
                    // cache itself.
                    lock (_catalogCache) _catalogCache[CacheKey(target.Id, versionId)] = catalog;
                    record.BlobCount = catalog.Blobs.Count;
                    record.NewBlobCount = catalog.Blobs.NewCount;
                    record.NewBlobBytes = catalog.Blobs.NewBytes;

                    // the damaged-blob list of the target is cleared only once the catalog is written
                    if (repair.Count > 0)
                    {
                        // The damaged list is cleared only when it had entries, and only after the
                        // catalog exists, so a failed run keeps it for the next attempt.
                        await _status.UpdateAsync(s => { s.DamagedBlobs.Remove(target.Id); return s; }, ct).ConfigureAwait(false);
                    }

                    // -- retention (only after the new version is complete)
                    progress.Phase = "retention";
                    // Pruning starts only after the new version is complete, so a failed run never
                    // removes older versions.
                    var (pruned, prunedBlobs, totalBytes) = await ApplyRetentionAsync(store, reader, target, ct, record.Warnings).ConfigureAwait(false);
                    record.PrunedVersions = pruned;
                    record.PrunedBlobs = prunedBlobs;
                    record.TotalBytes = totalBytes;
                }
                finally { await archive.DisposeAsync().ConfigureAwait(false); }
            }
        }
        finally
        {
            // The data key is zeroed whether the run succeeds or throws.
            CryptographicOperations.ZeroMemory(dataKey);
            BackupTargetStores.TryDelete(indexTmp);
        }
    }

    /// <summary>
    /// Builds a scope key that ignores list order but is case-sensitive: domains ["b.org", "a.org"]
    /// give "domains:a.org,b.org", while "A.org" would give a different key. Any other kind maps to
    /// "server".
    /// </summary>
    internal static string ScopeKey(DataBackupCatalogScope s) => s.Kind switch
    {
        "domains" => "domains:" + string.Join(',', s.Domains.Order(StringComparer.Ordinal)),
        "mailboxes" => "mailboxes:" + string.Join(',', s.Mailboxes.Order(StringComparer.Ordinal)),
        _ => "server",
    };

    /// <summary>
    /// Walks the version IDs from the last one back to the first and returns the first readable
    /// catalog whose scope key matches. It returns null when none matches.
    /// </summary>
    private async Task<DataBackupCatalog?> LatestCatalogAsync(DataBackupReader reader, string scopeKey, CancellationToken ct)
    {
        // Newest first: the newest same-scope version only — a corrupt version falls back to the next-newest one.
        var ids = await reader.ListVersionIdsAsync(ct).ConfigureAwait(false);
        for (var i = ids.Count - 1; i >= 0; i--)
        {
            DataBackupCatalog? catalog;
            // Only InvalidDataException skips a version; other read errors propagate to the
            // caller.
            try { catalog = await reader.ReadCatalogAsync(ids[i], ct).ConfigureAwait(false); }
            catch (InvalidDataException) { continue; }
            // A catalog that reads as null is skipped like a mismatch.
            if (catalog is { } c && ScopeKey(c.Scope) == scopeKey) return c;
        }
        return null;
    }

    /// <summary>
    /// Returns the reader's data type name for column i, or an empty string when the provider
    /// throws one of the three listed exceptions; any other exception propagates.
    /// </summary>
    private static string SafeTypeName(DbDataReader r, int i)
    {
        try { return r.GetDataTypeName(i); }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or IndexOutOfRangeException)
        {
            return string.Empty;
        }
    }
}
