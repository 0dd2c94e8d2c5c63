using Microsoft.Extensions.Logging;
using Evribex.Core.Domain;
using Evribex.Server.Services.DataBackup;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Evribex.Server.Services.Protect;

/// <summary>
/// Turns the server backups into the restore flow's data source.
///
/// The catalog holds the opened keyrings and the item lists in a cache with a
/// short auto-lock: every request of a restore session (list, preview, download)
/// shares one unlock and one catalog read. The item data is the in-memory cache
/// only - on disk the archive stays fully encrypted, and the auto-lock drops
/// everything exactly like a wallet auto-lock.
/// </summary>
public sealed class DataBackupRestoreCatalog(
    DataBackupService backups,
    Microsoft.Extensions.Logging.ILogger<DataBackupRestoreCatalog> logger,
    EvidenceSigningKeyService? signing = null) : IDataBackupCatalog, IDisposable
{
    private readonly DataBackupService _backups = backups;
    private readonly Microsoft.Extensions.Logging.ILogger<DataBackupRestoreCatalog> _logger = logger;
    private readonly EvidenceSigningKeyService? _signing = signing;

    /// <summary>How long an unlocked backup stays open and cached without use.</summary>
    private static readonly TimeSpan KeepUnlocked = TimeSpan.FromMinutes(10);

    /// <summary>How long a restore session keeps the item list, independent of
    /// the keyring's auto-lock.</summary>
    public static readonly TimeSpan ItemCacheLifetime = TimeSpan.FromMinutes(5);
    /// <summary>Wrong passphrases are capped per signed-in mailbox, not globally:
    /// one exhausted caller cannot lock another caller out of restore.</summary>
    public const int MaxWrongAttempts = 5;

    /// <summary>The failed-attempt window of the per-caller counter: a caller
    /// whose five wrong passphrases age out starts over.</summary>
    public static readonly TimeSpan AttemptWindow = TimeSpan.FromMinutes(15);

    private readonly Dictionary<string, Opened> _open = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ConcurrentDictionary<string, List<DateTimeOffset>> _wrong = new(StringComparer.Ordinal);

    /// <summary>True when a server backup target is configured at all.</summary>
    public bool IsConfigured => _backups.Settings.Targets.Count > 0;

    public async Task<IReadOnlyList<DataBackupSnapshot>> ListSnapshotsAsync(
        Guid tenantId, Guid principalId, CancellationToken ct)
    {
        var snapshots = new List<DataBackupSnapshot>();
        // The targets are copied first so the loop can run while settings change. A target that
        // fails is logged and skipped, while cancellation still propagates.
        foreach (var target in _backups.Settings.Targets.ToList())
        {
            try
            {
                var store = await _backups.OpenTargetAsync(target, ct).ConfigureAwait(false);
                var reader = new Evribex.Server.Services.DataBackup.DataBackupReader(store);
                foreach (var id in await reader.ListVersionIdsAsync(ct).ConfigureAwait(false))
                {
                    var catalog = await reader.ReadCatalogAsync(id, ct).ConfigureAwait(false);
                    if (catalog is null || !Covers(catalog, principalId)) continue;
                    // "<target>:<version>" so reader and archive files of one
                    // target can never alias across targets; every kind of
                    // version is listed.
                    snapshots.Add(new DataBackupSnapshot(
                        $"{target.Id:N}:{id}", catalog.SnapshotUtc, catalog.Type,
                        $"{target.Name} · {catalog.Type} {catalog.SnapshotUtc:yyyy-MM-dd HH:mm} UTC"));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(
                    ex, "Restore: backup target {Target} could not be read.", target.Name);
            }
        }
        // Newest version first across all targets.
        return [.. snapshots.OrderByDescending(s => s.CreatedUtc)];
    }

    /// <summary>A full backup covers everyone; a partial one only its scope.</summary>
    private static bool Covers(DataBackupCatalog c, Guid principalId)
        => c.Scope.Kind == "server" || c.Scope.PrincipalIds.Contains(principalId);

    /// <summary>
    /// Books one per-caller wrong-passphrase slot (pre-incremented; on success
    /// returned again via ReleaseAttempt). Every attempt beyond the cap is refused
    /// without the expensive unlock.
    /// </summary>
    private DateTimeOffset ReserveAttempt(string caller)
    {
        // The map is keyed by caller; churn from many short-lived callers is
        // bounded by clearing it when it grows past its normal working set.
        if (_wrong.Count > 10_000) _wrong.Clear();
        // Each caller's list is locked on its own, so callers do not wait on one another.
        var attempts = _wrong.GetOrAdd(caller, static _ => []);
        lock (attempts)
        {
            var now = DateTimeOffset.UtcNow;
            // Entries older than AttemptWindow no longer count toward the cap.
            attempts.RemoveAll(t => now - t > AttemptWindow);
            if (attempts.Count >= MaxWrongAttempts)
            {
                // Minutes until the oldest attempt leaves the window. Example: the oldest is 11.5
                // minutes old, 15 - 11.5 = 3.5, rounded up to 4. The result is never below 1.
                var minutes = Math.Max(1, (int)Math.Ceiling((AttemptWindow - (now - attempts.Min())).TotalMinutes));
                throw new RestoreSecretException(
                    "PASSPHRASE_ATTEMPTS",
                    $"Too many wrong backup passphrases. Try again in {minutes} minute(s).");
            }
            // The exact timestamp is returned so ReleaseAttempt removes this entry and no other.
            attempts.Add(now);
            return now;
        }
    }

    /// <summary>An attempt that was not a wrong passphrase is right away back in
    /// the caller's budget: the counter only climbs for passphrases that were
    /// actually wrong, so the cap cannot be worn out with correct passphrases or
    /// network errors.</summary>
    private void ReleaseAttempt(string caller, DateTimeOffset slot)
    {
        // A caller missing from the map, for example after the size-based clear, has nothing to
        // give back.
        if (!_wrong.TryGetValue(caller, out var attempts)) return;
        lock (attempts) attempts.Remove(slot);
    }

    private async Task<Opened> OpenAsync(
        string snapshotId, Guid principalId, string passphrase, CancellationToken ct)
    {
        // Keyed by the digest, not the secret: keeping every typed passphrase as
        // a strong cache key would keep it on the heap for the whole cache life.
        string cacheKey = $"{snapshotId}|{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(passphrase)))}";
        // Without a caller scope, the budget falls back to one per mailbox owner.
        string caller = RestoreCallerScope.Caller ?? "owner:" + principalId.ToString("N");
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Expired entries are only evicted here, when a later open runs. Evict defers
            // disposing the keyring until the last in-flight request releases it, so a list or
            // download already running keeps a live keyring.
            foreach (var kv in _open.Where(kv => DateTimeOffset.UtcNow - kv.Value.LastUse > KeepUnlocked).ToList())
            {
                _open.Remove(kv.Key);
                kv.Value.Evict();
            }
            // A cache hit still checks coverage because the key is only the version and passphrase
            // digest, not the mailbox. Another mailbox with the same passphrase must not reach a
            // partial backup outside its scope. A hit also never touches the attempt counter.
            if (_open.TryGetValue(cacheKey, out var existing) && Covers(existing.Catalog, principalId))
            {
                existing.LastUse = DateTimeOffset.UtcNow;
                existing.Acquire();
                return existing;
            }
        }
        finally
        {
            _gate.Release();
        }
        // The slot is booked before any target, catalog or signature work. A caller at the cap is
        // refused before the store is opened or the KDF runs.
        DateTimeOffset attemptSlot = ReserveAttempt(caller);
        bool wrong = false;
        DataBackupReader reader;
        DataBackupCatalog locatedCatalog;
        DataBackupKeyring keyring;
        try
        {
            // snapshotId from the selection = "<target>:<version>"; the catalog
            // serves it across targets, so the reader must re-open the SAME one.
            var selSep = snapshotId.IndexOf(':');
            // A result of -1 (no colon) or 0 (empty target part) is rejected. The target part must
            // be 32 hex digits, the same "N" format the listing writes.
            if (selSep <= 0 || !Guid.TryParseExact(snapshotId[..selSep], "N", out var targetId))
                throw new RestoreSecretException("SNAPSHOT_NOT_FOUND", "Unknown backup version.");
            string versionId = snapshotId[(selSep + 1)..];
            var target = _backups.Settings.Targets.FirstOrDefault(t => t.Id == targetId) ?? throw new RestoreSecretException(
                    "SNAPSHOT_NOT_FOUND", "The backup target no longer exists.");
            // Listed version ids are safe bucket paths from write time; a forged
            // selection never becomes one, and no expensive KDF is spent on it.
            if (!DataBackupReader.IsValidVersionId(versionId))
                throw new RestoreSecretException("SNAPSHOT_NOT_FOUND", "Unknown backup version.");
            var store = await _backups.OpenTargetAsync(target, ct).ConfigureAwait(false);
            reader = new Evribex.Server.Services.DataBackup.DataBackupReader(store);
            locatedCatalog = await reader.ReadCatalogAsync(versionId, ct).ConfigureAwait(false);
            if (locatedCatalog is null || !Covers(locatedCatalog, principalId))
                throw new RestoreSecretException(
                    "SNAPSHOT_NOT_FOUND", "The backup version does not contain this mailbox.");
            // The signature is checked with the SERVER's key, not with what is
            // inside the archive: a backup of another server (valid per se)
            // opens no mailbox of this one.
            var pubKey = _signing is null ? null : await _signing.PublicKeyAsync(ct).ConfigureAwait(false);
            // A missing signing service gives a null key, and no version opens. Only an explicit
            // true from the check passes; false or null is refused.
            if (!(pubKey is not null
                  && await reader.VerifyCatalogSignatureAsync(versionId, pubKey, ct)
                      .ConfigureAwait(false) == true))
            {
                _logger.LogWarning(
                    "Restore: backup version {Version} on {Target} has no valid signature of this server; not opened.",
                    versionId, target.Name);
                throw new RestoreSecretException(
                    "SIGNATURE_INVALID", "The backup version is not signed by this server (catalog missing, changed or from another server).");
            }

            // A null keyring is the only path counted as a wrong passphrase.
            keyring = await reader.UnlockAsync(locatedCatalog, passphrase, ct).ConfigureAwait(false);
            if (keyring is null)
            {
                wrong = true;
                throw new RestoreSecretException("PASSPHRASE_WRONG", "The backup passphrase or recovery key is wrong.");
            }
        }
        finally
        {
            // Every outcome except a wrong passphrase hands the slot back: not found, bad
            // signature, I/O failure, cancellation and success. Only wrong passphrases count
            // toward MaxWrongAttempts.
            if (!wrong) ReleaseAttempt(caller, attemptSlot);
        }
        // The gate was released during the unlock, so several unlocks can run at once. Another
        // request may have stored the same key in the meantime.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // If another request won the race, this fresh keyring is disposed and the cached one
            // is shared. At most one keyring per key is ever held.
            if (_open.TryGetValue(cacheKey, out var racedOpened))
            {
                keyring.Dispose();
                racedOpened.LastUse = DateTimeOffset.UtcNow;
                racedOpened.Acquire();
                return racedOpened;
            }
            var opened = new Opened(reader, locatedCatalog, keyring);
            // The reference is taken before the entry is published, so a later eviction cannot
            // dispose the keyring before this caller uses it.
            opened.Acquire();
            _open[cacheKey] = opened;
            return opened;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stream one table out of an opened archive row by row. A header object
    /// names the columns; each following array line becomes one row keyed by
    /// those names.
    /// </summary>
    private static async IAsyncEnumerable<Dictionary<string, JsonElement>> RowsAsync(
        Opened o, string table,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // A table absent from the catalog yields no rows instead of failing.
        if (o.Catalog.Database.Tables.Any(t => t.Name == table))
        {
            string[]? columns = null;
            await foreach (var line in o.Reader.ReadTableAsync(o.Catalog, table, o.Keyring, ct)
                               .ConfigureAwait(false))
            {
                if (line.ValueKind == JsonValueKind.Object)
                {
                    // A header without "columns" makes every later row an empty dictionary.
                    columns = line.TryGetProperty("columns", out var cols)
                        ? [.. cols.EnumerateArray().Select(c => c.GetProperty("name").GetString() ?? string.Empty)]
                        : [];
                    continue;
                }
                // Array lines before the first header, and lines of any other kind, are dropped.
                if (line.ValueKind != JsonValueKind.Array || columns is null) continue;
                var row = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
                int c = 0;
                foreach (var v in line.EnumerateArray())
                {
                    // Values beyond the header's columns are dropped, and missing trailing values
                    // are simply absent. Lookups ignore case.
                    if (c < columns.Length) row[columns[c]] = v;
                    c++;
                }
                yield return row;
            }
        }
    }

    /// <summary>
    /// Numbers keep their raw text and booleans become "1" or "0". Null, objects and arrays read as
    /// absent.
    /// </summary>
    private static string? Str(Dictionary<string, JsonElement> r, string col)
        => !r.TryGetValue(col, out var v) ? null : v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => null,
        };

    private static Guid? Id(Dictionary<string, JsonElement> r, string col)
        => Guid.TryParse(Str(r, col), out var g) ? g : null;

    /// <summary>
    /// A quoted integer such as "42" is parsed as well. A fraction such as 1.5, or anything missing
    /// or unparsable, gives 0.
    /// </summary>
    private static long Num(Dictionary<string, JsonElement> r, string col)
        => r.TryGetValue(col, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
            ? n
            : long.TryParse(Str(r, col), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var p)
                ? p : 0;

    /// <summary>
    /// A timestamp without an offset is taken as UTC.
    /// </summary>
    private static DateTimeOffset? Date(Dictionary<string, JsonElement> r, string col)
        => DateTimeOffset.TryParse(Str(r, col), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d.ToUniversalTime() : null;

    /// <summary>
    /// Mail + contacts/calendar of one mailbox from an opened backup. The list
    /// is cached per (backup, mailbox) for ItemCacheLifetime; an expired entry
    /// is read again on the next request.
    /// </summary>
    public async Task<IReadOnlyList<DataBackupItem>> ListItemsAsync(
        string snapshotId, Guid principalId, string passphrase, CancellationToken ct)
    {
        // Every OpenAsync holds a reference that must be released in finally, or the keyring is
        // never disposed after eviction.
        var o = await OpenAsync(snapshotId, principalId, passphrase, ct).ConfigureAwait(false);
        try
        {
        // The list lives inside the opened backup, so evicting the backup drops it too. It can
        // also expire sooner, after ItemCacheLifetime.
        if (o.Items.TryGetValue(principalId, out var cached)
            && DateTimeOffset.UtcNow - cached.Loaded < ItemCacheLifetime)
            return cached.Items;
        var fresh = await ReadItemsAsync(o, principalId, ct).ConfigureAwait(false);
        o.Items[principalId] = (DateTimeOffset.UtcNow, fresh);
        return fresh;
        }
        finally { o.Release(); }
    }

    private static async Task<IReadOnlyList<DataBackupItem>> ReadItemsAsync(
        Opened o, Guid principalId, CancellationToken ct)
    {
        var items = new List<DataBackupItem>();

        var boxes = new List<Mailbox>();
        await foreach (var r in RowsAsync(o, "mailboxes", ct).ConfigureAwait(false))
        {
            // A full server backup holds every mailbox, so rows of other principals are skipped.
            if (Id(r, "principal_id") != principalId) continue;
            if (Id(r, "id") is not { } id) continue;
            boxes.Add(new Mailbox
            {
                Id = id, PrincipalId = principalId, ParentId = Id(r, "parent_id"),
                Name = Str(r, "name") ?? string.Empty, SpecialUse = (SpecialUseFolder)Num(r, "special_use"),
            });
        }
        var paths = RestoreSourceHelpers.FolderPaths(boxes);

        await foreach (var m in RowsAsync(o, "messages", ct).ConfigureAwait(false))
        {
            if (Id(m, "principal_id") != principalId || Str(m, "deleted_at_utc") is not null) continue;
            if (Id(m, "id") is not { } id) continue;
            // A missing or unknown mailbox id falls back to "INBOX".
            string folder = Id(m, "mailbox_id") is { } mid && paths.TryGetValue(mid, out var p) ? p : "INBOX";
            // A message inside any folder whose path segment starts with "__deleted_" is not
            // offered.
            if (folder.Split('/').Any(s => s.StartsWith("__deleted_", StringComparison.OrdinalIgnoreCase))) continue;
            string messageId = Str(m, "message_id_header") ?? string.Empty;
            items.Add(new DataBackupItem(
                "m:" + id.ToString("D"), RestoreItemKind.Mail, folder,
                Str(m, "subject") ?? string.Empty, Str(m, "from_address"),
                Date(m, "internal_date_utc") ?? o.Catalog.SnapshotUtc,
                (Str(m, "blob_sha256_hex") ?? string.Empty).ToLowerInvariant(),
                string.IsNullOrWhiteSpace(messageId) ? null : messageId,
                null, Num(m, "size_bytes"), (MessageFlags)Num(m, "flags"),
                null, null, null, null, null));
        }

        var collections = new Dictionary<Guid, (DavCollectionKind Kind, string Slug, string Name)>();
        await foreach (var c in RowsAsync(o, "dav_collections", ct).ConfigureAwait(false))
        {
            if (Id(c, "principal_id") != principalId) continue;
            if (Id(c, "id") is not { } id) continue;
            string slug = Str(c, "slug") ?? string.Empty;
            // Subscription calendars are not offered for restore.
            if (CalendarSubscriptionService.IsSubscriptionSlug(slug))
                continue;
            collections[id] = ((DavCollectionKind)Num(c, "kind"), slug, Str(c, "display_name") ?? slug);
        }
        await foreach (var c in RowsAsync(o, "dav_items", ct).ConfigureAwait(false))
        {
            if (Str(c, "deleted_at_utc") is not null) continue;
            if (Id(c, "collection_id") is not { } cid) continue;
            // Items of skipped or foreign collections drop out here. This is the only mailbox
            // filter for these items.
            if (!collections.TryGetValue(cid, out var collection)) continue;
            string raw = Str(c, "raw_data") ?? string.Empty;
            // An item without a stored body is left out, since its bytes come only from raw_data.
            if (raw.Length == 0) continue;
            if (Id(c, "id") is not { } id) continue;
            items.Add(new DataBackupItem(
                "d:" + id.ToString("D"), RestoreSourceHelpers.KindOf(collection.Kind, raw),
                collection.Name, Str(c, "summary") ?? string.Empty, Str(c, "secondary_text") is { Length: > 0 } sub ? sub : null,
                Date(c, "start_utc") ?? Date(c, "updated_at_utc") ?? o.Catalog.SnapshotUtc,
                RestoreSourceHelpers.Sha256OfText(raw), null, Str(c, "uid"), Encoding.UTF8.GetByteCount(raw),
                default, collection.Kind, collection.Slug, Str(c, "href_name"), Str(c, "content_type"), raw));
        }
        return items;
    }

    /// <summary>
    /// One item's bytes out of the archive. Mail arrives as its backed-up .eml
    /// blob; calendar/contacts as the stored resource body.
    /// </summary>
    public async Task<byte[]?> ReadItemAsync(
        string snapshotId, Guid principalId, DataBackupItem item, string passphrase, CancellationToken ct)
    {
        var o = await OpenAsync(snapshotId, principalId, passphrase, ct).ConfigureAwait(false);
        try
        {
        // Calendar and contact bytes come from the body kept in the listed item; the archive is
        // not read again.
        if (item.Kind != RestoreItemKind.Mail)
            return item.InlineContent is null ? null : Encoding.UTF8.GetBytes(item.InlineContent);
        // 64 is the hex length of a SHA-256 digest. Any other value is not looked up.
        if (item.Sha256.Length != 64) return null;
        await using var stream = await o.Reader.OpenBlobAsync(item.Sha256, o.Keyring, ct).ConfigureAwait(false);
        if (stream is null) return null;
        MemoryStream buffer;
        try
        {
            buffer = new MemoryStream();
            await stream.CopyToAsync(buffer, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidDataException or CryptographicException)
        {
            _logger.LogWarning(ex, "Restore: backup blob {Sha} failed its check.", item.Sha256);
            return null;
        }
        return buffer.ToArray();
        }
        finally { o.Release(); }
    }

    /// <summary>
    /// Blocks the calling thread until the gate is free.
    /// </summary>
    public int OpenCount { get { _gate.Wait(); try { return _open.Count; } finally { _gate.Release(); } } }

    public void Dispose()
    {
        // Keyrings still in use are disposed on their last Release.
        foreach (var o in _open.Values) o.Evict();
        _open.Clear();
    }

    /// <summary>A backup opened for restoring, cached and auto-locked like a wallet.</summary>
    private sealed class Opened(
        DataBackupReader reader, DataBackupCatalog catalog, DataBackupKeyring keyring)
    {
        /// <summary>
        /// The keyring is disposed only once the entry is both evicted and unreferenced. _disposed
        /// keeps it to a single disposal.
        /// </summary>
        private int _refs;
        private bool _evicted;
        private bool _disposed;
        public DataBackupReader Reader { get; } = reader;
        public DataBackupCatalog Catalog { get; } = catalog;
        public DataBackupKeyring Keyring { get; } = keyring;
        public DateTimeOffset LastUse { get; set; } = DateTimeOffset.UtcNow;
        public ConcurrentDictionary<Guid, (DateTimeOffset Loaded, IReadOnlyList<DataBackupItem> Items)> Items { get; }
            = new();

        public void Acquire()
        {
            lock (this)
            {
                _refs++;
            }
        }

        public void Release()
        {
            lock (this)
            {
                _refs--;
                DisposeIfIdle();
            }
        }

        public void Evict()
        {
            lock (this)
            {
                _evicted = true;
                DisposeIfIdle();
            }
        }

        private void DisposeIfIdle()
        {
            if (!_evicted || _refs > 0 || _disposed) return;
            _disposed = true;
            Keyring.Dispose();
        }
    }
}
