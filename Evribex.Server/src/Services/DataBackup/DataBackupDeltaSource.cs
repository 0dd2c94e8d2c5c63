/*
 * Adapts a data backup on a backup target to the live-sync delta source contract: it lists the
 * versions that match a request's scope, describes a version's tables and files, and streams rows,
 * files and blobs. Every public call first goes through OpenAsync, which returns one cached Opened
 * bundle keyed by source kind, location and a passphrase hash. That bundle caches the checked
 * catalogs, signature results, unlocked keyrings and column lists for each version. Catalog reads
 * and keyring unlocks run under the bundle's Gate, while the column cache has its own lock. Row
 * and file reads need an unlocked keyring, listing blobs needs only the checked catalog, and
 * opening a blob tries the keyrings that are already unlocked.
 */
namespace Evribex.Server.Services.DataBackup;

using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evribex.Server.Services.PipelineRestore;
using Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>Serves a data backup held on a backup target as a live source. A version's catalog is read and signature-checked from the target, and the open target is cached by location and passphrase, so each catalog and keyring is read once across the whole sync.</summary>
public sealed class DataBackupDeltaSource : IDeltaSource, IDisposable
{
    private readonly DataBackupServerRestore restore;
    private readonly Lock _lock = new();
    /// <summary>
    /// Holds at most one open target; a request with a different key replaces it.
    /// </summary>
    private (string Key, Opened Value)? _cached;

    public DataBackupDeltaSource(DataBackupServerRestore restore) => this.restore = restore;

    /// <summary>A data backup source is always available.</summary>
    public string? UnavailableReason => null;

    /// <summary>
    /// The passphrase enters the key only as a lowercase SHA-256 hex digest, so the cache key never
    /// holds its plain text; a null passphrase keys the same as an empty one.
    /// </summary>
    private static string KeyOf(DeltaRequest r) =>
        $"{r.Source.Kind}\n{r.Source.Location}\n{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(r.Passphrase ?? string.Empty)))}";

    private async Task<Opened> OpenAsync(DeltaRequest r, CancellationToken ct)
    {
        var key = KeyOf(r);
        lock (_lock)
        {
            // Fast path: the same location and passphrase reuse the bundle, with its caches and
            // unlocked keyrings.
            if (_cached is { } c && c.Key == key)
                return c.Value;
        }

        // The target is opened outside the lock, so two first calls running at once may each open
        // a store; the second check under the lock below decides which one is kept.
        var store = await restore.OpenLocationAsync(r.Source.Location, ct).ConfigureAwait(false)
            ?? throw new IOException($"The data backup location {r.Source.Location} cannot be opened.");
        // A null size for the marker file is taken to mean that no data backup exists at this
        // location.
        if (await store.SizeAsync("evribex-backup.json", ct).ConfigureAwait(false) is null)
            throw new InvalidDataException($"There is no evribex data backup at {r.Source.Location} (evribex-backup.json missing).");
        var opened = new Opened(store);
        lock (_lock)
        {
            // Another caller cached a bundle for the same key while this one was opening, so the
            // stored bundle is returned instead of the new one.
            if (_cached is { } c && c.Key == key)
                return c.Value;
            // The previous bundle, which belongs to another key, has its keyrings disposed before
            // it is dropped.
            _cached?.Value.Dispose();
            _cached = (key, opened);
        }
        return opened;
    }

    /// <summary>
    /// A "domain" request matches only catalogs scoped to "domains" that list its domain, compared
    /// case-insensitively; "mailbox" works the same way with mailboxes; any other ScopeKind, null
    /// included, matches only whole-server catalogs.
    /// </summary>
    private static bool Matches(DeltaRequest r, DataBackupCatalog c) => r.ScopeKind switch
    {
        "domain" => c.Scope.Kind == "domains" && c.Scope.Domains.Contains(r.Domain ?? string.Empty, StringComparer.OrdinalIgnoreCase),
        "mailbox" => c.Scope.Kind == "mailboxes" && c.Scope.Mailboxes.Contains(r.Mailbox ?? string.Empty, StringComparer.OrdinalIgnoreCase),
        _ => c.Scope.Kind == "server",
    };

    /// <summary>The catalog of a version, checked to match its signature. An unsigned catalog is accepted only with <c>AllowUnsigned</c>, and a catalog changed since it was signed is never read.</summary>
    private static async Task<DataBackupCatalog> CatalogAsync(Opened o, DeltaRequest r, string versionId, CancellationToken ct)
    {
        // A cache hit skips both the read and the signature check, because only catalogs that
        // passed the check are stored.
        if (!o.Catalogs.TryGetValue(versionId, out var catalog))
        {
            catalog = await o.Reader.ReadCatalogAsync(versionId, ct).ConfigureAwait(false)
                ?? throw new FileNotFoundException($"The data backup version {versionId} is no longer on the target.");
            // The result has three meanings: true means verified, null means unsigned, and false
            // means a mismatch, which throws at once.
            bool? signed = await o.Reader.VerifyCatalogSignatureAsync(versionId, null, ct).ConfigureAwait(false);
            if (signed == false)
                throw new DeltaSignatureException("SIGNATURE_INVALID", $"The catalog of version {versionId} does not match its signature; the backup was changed.");
            // Both the catalog and its signature result are stored only after the mismatch check,
            // so a tampered catalog is read again and rejected on every call.
            o.Catalogs[versionId] = catalog;
            o.Signatures[versionId] = signed;
        }
        // This check runs on cache hits too, because AllowUnsigned belongs to each request and not
        // to the cached bundle.
        if (o.Signatures.GetValueOrDefault(versionId) is null && !r.AllowUnsigned)
            throw new DeltaSignatureException("SIGNATURE_MISSING", $"The catalog of version {versionId} is not signed, so its integrity cannot be checked. Sync it only if you trust the location, with allowUnsigned (CLI --allow-unsigned).");
        return catalog;
    }

    /// <summary>The id of the key that signed <paramref name="catalog"/>, when it was signed.</summary>
    private static string? SigningKeyIdOf(Opened o, DataBackupCatalog catalog) =>
        o.Signatures.GetValueOrDefault(catalog.Id) == true ? catalog.Signature?.KeyId : null;

    /// <summary>The catalog of a version with its keyring open; a keyring once opened is reused for the whole sync. An encrypted source without a passphrase fails loudly.</summary>
    private static async Task<(DataBackupCatalog Catalog, DataBackupKeyring Keys)> UnlockedAsync(Opened o, DeltaRequest r, string versionId, CancellationToken ct)
    {
        // CatalogAsync and the keyring cache both change shared dictionaries, so the whole unlock
        // runs under Gate.
        await o.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var catalog = await CatalogAsync(o, r, versionId, ct).ConfigureAwait(false);
            // Once a version's keyring is cached, later calls skip the passphrase check entirely.
            if (o.Keyrings.TryGetValue(versionId, out var cached))
                return (catalog, cached);
            if (string.IsNullOrWhiteSpace(r.Passphrase))
                throw new UnauthorizedAccessException("The data backup is encrypted: give the backup passphrase or recovery key.");
            var keyring = await o.Reader.UnlockAsync(catalog, r.Passphrase.Trim(), ct).ConfigureAwait(false)
                ?? throw new UnauthorizedAccessException("The passphrase or recovery key does not open this data backup.");
            // The current data key and every listed older key are loaded, and ids that IsKeyId
            // rejects are skipped.
            await keyring.LoadAsync(catalog.Encryption.DataKeyIds.Append(catalog.Encryption.DataKeyId).Where(DataBackupFormat.IsKeyId), ct).ConfigureAwait(false);
            o.Keyrings[versionId] = keyring;
            return (catalog, keyring);
        }
        finally
        {
            o.Gate.Release();
        }
    }

    /// <summary>
    /// Catalogs are read directly from the reader here, so listing neither checks signatures nor
    /// fills the cache, and versions whose catalog reads as null are skipped.
    /// </summary>
    public async Task<IReadOnlyList<DeltaVersion>> ListVersionsAsync(DeltaRequest request, CancellationToken ct)
    {
        var o = await OpenAsync(request, ct).ConfigureAwait(false);
        var versions = new List<DeltaVersion>();
        foreach (var versionId in await o.Reader.ListVersionIdsAsync(ct).ConfigureAwait(false))
            if (await o.Reader.ReadCatalogAsync(versionId, ct).ConfigureAwait(false) is { } catalog && Matches(request, catalog))
                versions.Add(new DeltaVersion(catalog.Id, catalog.SnapshotUtc));
        // Sorted by snapshot time; ties fall back to an ordinal id comparison so the order is
        // stable.
        return [.. versions.OrderBy(v => v.SnapshotUtc).ThenBy(v => v.Id, StringComparer.Ordinal)];
    }

    public async Task<DeltaVersionContent> OpenVersionAsync(DeltaRequest request, string versionId, CancellationToken ct)
    {
        var o = await OpenAsync(request, ct).ConfigureAwait(false);
        var (catalog, keyring) = await UnlockedAsync(o, request, versionId, ct).ConfigureAwait(false);
        var signingKeyId = SigningKeyIdOf(o, catalog);
        // Unsigned is true whenever no verified key id exists, which covers unsigned catalogs and
        // verified ones whose Signature carries no KeyId.
        var content = new DeltaVersionContent { VersionId = catalog.Id, SnapshotUtc = catalog.SnapshotUtc, SigningKeyId = signingKeyId, Unsigned = signingKeyId is null };
        foreach (var t in catalog.Database.Tables)
        {
            // The newline separator keeps the version and table parts of the key apart.
            var cacheKey = versionId + "\n" + t.Name;
            IReadOnlyList<string>? columns;
            // Columns is locked on its own because this loop runs outside Gate.
            lock (o.Columns)
                columns = o.Columns.GetValueOrDefault(cacheKey);
            if (columns is null)
            {
                columns = [];
                // Only the first element is read. If it is an object with a "columns" array, the
                // name of each entry is taken: [{"name":"id"},{"name":"mail"}] gives
                // ["id","mail"]. Otherwise the list stays empty.
                await foreach (var row in o.Reader.ReadTableAsync(catalog, t.Name, keyring, ct).ConfigureAwait(false))
                {
                    if (row.ValueKind == JsonValueKind.Object && row.TryGetProperty("columns", out var cols))
                        columns = [.. cols.EnumerateArray().Select(c => c.GetProperty("name").GetString() ?? string.Empty)];
                    break;
                }
                lock (o.Columns)
                    o.Columns[cacheKey] = columns;
            }
            // Row count and hash come from the catalog, not from reading the table.
            content.Tables.Add(new DeltaTable(t.Name, columns, t.PlainSha256, t.Rows));
        }
        foreach (var f in catalog.Files)
            content.Files.Add(new DeltaFile(f.Path, f.PlainSha256, f.Bytes));
        return content;
    }

    /// <summary>Every encrypted blob listed in the version's blob index; only the verified catalog is needed, not the keyring.</summary>
    public async IAsyncEnumerable<DataRestoreBlob> ReadBlobsAsync(DeltaRequest request, string versionId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var o = await OpenAsync(request, ct).ConfigureAwait(false);
        // Gate is held only while the catalog is fetched and is released before enumeration, so a
        // slow consumer does not block other calls.
        await o.Gate.WaitAsync(ct).ConfigureAwait(false);
        DataBackupCatalog catalog;
        try
        {
            catalog = await CatalogAsync(o, request, versionId, ct).ConfigureAwait(false);
        }
        finally
        {
            o.Gate.Release();
        }
        await foreach (var entry in o.Reader.ReadBlobIndexEntriesAsync(catalog, ct).ConfigureAwait(false))
            yield return new DataRestoreBlob(entry.Hash.ToLowerInvariant(), entry.Size);
    }

    public async Task<Stream> OpenBlobAsync(DeltaRequest request, DataRestoreBlob blob, CancellationToken ct)
    {
        var o = await OpenAsync(request, ct).ConfigureAwait(false);
        Exception? last = null;
        List<DataBackupKeyring> keyrings;
        await o.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The keyrings are copied under Gate and tried newest version id first in ordinal
            // order, so "v2" comes before "v1". If no version has been unlocked yet, the list is
            // empty and the call throws without a cause.
            keyrings = o.Keyrings.OrderByDescending(k => k.Key, StringComparer.Ordinal).Select(k => k.Value).ToList();
        }
        finally
        {
            o.Gate.Release();
        }
        foreach (var keyring in keyrings)
        {
            try
            {
                // A null stream means this keyring cannot supply the blob, so the next keyring is
                // tried.
                if (await o.Reader.OpenBlobAsync(blob.Sha256.ToLowerInvariant(), keyring, ct).ConfigureAwait(false) is { } stream)
                    return stream;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only the last failure is kept for the message; cancellation still propagates.
                last = ex;
            }
        }
        throw new InvalidDataException($"Blob {blob.Sha256} cannot be read from the backup target" + (last is null ? "." : $": {last.Message}"));
    }

    public async IAsyncEnumerable<JsonElement> ReadRowsAsync(DeltaRequest request, string versionId, string table,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var o = await OpenAsync(request, ct).ConfigureAwait(false);
        var (catalog, keyring) = await UnlockedAsync(o, request, versionId, ct).ConfigureAwait(false);
        await foreach (var element in o.Reader.ReadTableAsync(catalog, table, keyring, ct).ConfigureAwait(false))
            if (element.ValueKind == JsonValueKind.Array)
                yield return element;
    }

    public async Task<Stream> OpenFileAsync(DeltaRequest request, string versionId, string path, CancellationToken ct)
    {
        var o = await OpenAsync(request, ct).ConfigureAwait(false);
        var (catalog, keyring) = await UnlockedAsync(o, request, versionId, ct).ConfigureAwait(false);
        // The path must match exactly and is compared case-sensitively.
        var file = catalog.Files.FirstOrDefault(f => f.Path == path) ?? throw new FileNotFoundException($"State file {path} is not in version {versionId}.");
        var session = new DataBackupRestoreSession(o.Store, o.Reader, catalog, keyring, null);
        // The whole file is read into memory with its expected plain hash, then wrapped in a
        // read-only stream.
        var bytes = await DataBackupServerRestore.ReadVersionFileAsync(session, file.File, file.PlainSha256, ct).ConfigureAwait(false);
        return new MemoryStream(bytes, writable: false);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Disposing the cached bundle also disposes every keyring it unlocked; the next call
            // opens the target again.
            _cached?.Value.Dispose();
            _cached = null;
        }
    }

    /// <summary>An open data backup: the store, the reader, and per version the verified catalog and keyring.</summary>
    private sealed class Opened(IBackupTargetStore store) : IDisposable
    {
        public IBackupTargetStore Store { get; } = store;
        public DataBackupReader Reader { get; } = new(store);
        public Dictionary<string, DataBackupCatalog> Catalogs { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds true for verified and null for unsigned; false is never stored because it throws
        /// first.
        /// </summary>
        public Dictionary<string, bool?> Signatures { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, DataBackupKeyring> Keyrings { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, IReadOnlyList<string>> Columns { get; } = new(StringComparer.Ordinal);
        /// <summary>Serializes catalog reads and keyring unlocks across threads; <see cref="DataBackupKeyring"/> is not thread-safe.</summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);

        /// <summary>
        /// Only the keyrings are released and cleared; the catalog, signature and column caches are
        /// left as they are.
        /// </summary>
        public void Dispose()
        {
            foreach (var k in Keyrings.Values)
                k.Dispose();
            Keyrings.Clear();
        }
    }
}
