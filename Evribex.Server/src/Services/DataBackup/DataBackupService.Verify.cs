namespace Evribex.Server.Services.DataBackup;

public sealed partial class DataBackupService
{
    /// <summary>
    /// Checks one version on its target (the newest when <paramref name="versionId"/> is null):
    /// the catalog signature, the stored hashes of the blob index, tables, files and archive
    /// manifest, and a random sample of blobs. With a passphrase the sample is also decrypted and
    /// checked against its plaintext hash. Findings go to <see cref="DataBackupVerifyRecord.Problems"/>.
    /// </summary>
    private async Task VerifyCoreAsync(DataBackupVerifyRecord rec, DataBackupTarget target, string? versionId,
        string? passphrase, int sampleSize, CancellationToken ct)
    {
        var store = await OpenTargetAsync(target, ct).ConfigureAwait(false);
        var reader = new DataBackupReader(store);
        versionId ??= (await reader.ListVersionIdsAsync(ct).ConfigureAwait(false)).LastOrDefault();
        if (versionId is null)
        {
            rec.Problems.Add("The target holds no complete backup version.");
            return;
        }
        rec.VersionId = versionId;
        var catalog = await reader.ReadCatalogAsync(versionId, ct).ConfigureAwait(false);
        if (catalog is null)
        {
            rec.Problems.Add($"The catalog of version {versionId} is missing.");
            return;
        }

        if (await reader.VerifyCatalogSignatureAsync(versionId, null, ct).ConfigureAwait(false) == false)
            rec.Problems.Add("The catalog signature does not match the catalog.");

        var vp = DataBackupFormat.VersionPrefix(versionId);
        if (catalog.Blobs.IndexSha256.Length > 0)
            await CheckStoredAsync(reader, vp + catalog.Blobs.Index, catalog.Blobs.IndexSha256, "The blob index", rec, ct).ConfigureAwait(false);
        foreach (var t in catalog.Database.Tables)
        {
            ct.ThrowIfCancellationRequested();
            await CheckStoredAsync(reader, vp + t.File, t.StoredSha256, "Table " + t.Name, rec, ct).ConfigureAwait(false);
            rec.TablesChecked++;
        }
        foreach (var f in catalog.Files)
            await CheckStoredAsync(reader, vp + f.File, f.StoredSha256, "File " + f.Path, rec, ct).ConfigureAwait(false);
        if (catalog.Archive is { } archive)
            await CheckStoredAsync(reader, vp + archive.File, archive.StoredSha256, "The archive manifest", rec, ct).ConfigureAwait(false);

        // Reservoir sample over the index, so a huge index is read once in constant memory.
        var sample = new List<DataBackupBlobEntry>();
        var seen = 0L;
        await foreach (var entry in reader.ReadBlobIndexEntriesAsync(catalog, ct).ConfigureAwait(false))
        {
            seen++;
            if (sample.Count < sampleSize) sample.Add(entry);
            else if (Random.Shared.NextInt64(seen) is var j && j < sampleSize) sample[(int)j] = entry;
        }

        using var keyring = string.IsNullOrEmpty(passphrase) ? null
            : await reader.UnlockAsync(catalog, passphrase, ct).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(passphrase) && keyring is null)
            rec.Problems.Add("The passphrase does not open the backup key.");

        foreach (var entry in sample)
        {
            ct.ThrowIfCancellationRequested();
            rec.BlobsChecked++;
            if (entry.StoredSha256.Length > 0)
                await CheckStoredAsync(reader, DataBackupFormat.BlobKey(entry.Hash), entry.StoredSha256, "Blob " + entry.Hash, rec, ct).ConfigureAwait(false);
            if (keyring is null) continue;
            try
            {
                await using var plain = await reader.OpenBlobAsync(entry.Hash, keyring, ct).ConfigureAwait(false);
                if (plain is null)
                {
                    rec.Problems.Add($"Blob {entry.Hash} is missing on the target.");
                    continue;
                }
                // Reading to the end makes the verifying stream compare the plaintext hash.
                await plain.CopyToAsync(Stream.Null, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or InvalidDataException)
            {
                rec.Problems.Add($"Blob {entry.Hash} does not decrypt to its content: {ex.Message}");
            }
        }
    }
}
