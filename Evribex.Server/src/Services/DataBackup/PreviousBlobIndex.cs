/*
 * Looks up blob entries from the previous backup's blob index by SHA-256 hash. OpenAsync copies
 * the index into a fresh temp folder, checks it against the catalog's hash when the catalog
 * carries one, and then reads it through a DataBackupReader over that folder. FindAsync walks one
 * forward-only enumerator shared across calls, so queries must come in ascending ordinal order.
 * DisposeAsync closes the enumerator and deletes the temp folder.
 */
using System.Buffers;
using System.Formats.Tar;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core;

namespace Evribex.Server.Services.DataBackup;

internal sealed class PreviousBlobIndex : IAsyncDisposable
{
    readonly IAsyncEnumerator<DataBackupBlobEntry>? _entries;
    readonly string? _localDir;
    DataBackupBlobEntry? _current;
    /// <summary>
    /// Hash of the last accepted entry, used to detect an index that is out of order or has
    /// duplicate entries.
    /// </summary>
    string? _lastHash;
    bool _started;

    PreviousBlobIndex(IAsyncEnumerator<DataBackupBlobEntry>? entries, string? localDir)
    {
        _entries = entries;
        _localDir = localDir;
    }

    public bool Unsorted { get; private set; }

    /// <summary>
    /// Has no enumerator, so FindAsync always returns null and DisposeAsync has nothing to release.
    /// </summary>
    public static PreviousBlobIndex Empty { get; } = new(null, null);

    // Downloaded to a local temp copy and checked against the catalog's hash
    // before use, so a stale or tampered index is rejected.
    public static async Task<PreviousBlobIndex> OpenAsync(
        IBackupTargetStore store, DataBackupCatalog previous, string tmpDir, CancellationToken ct)
    {
        var key = DataBackupFormat.VersionPrefix(previous.Id) + BackupTargetStores.CheckKey(previous.Blobs.Index);
        var localDir = Path.Combine(tmpDir, $"previous-index-{Guid.NewGuid():N}");
        // Mirrors the store key as a path under localDir, so a DirectoryBackupTargetStore rooted
        // there resolves the same key.
        var localFile = Path.Combine(localDir, key.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(localFile)!);
        try
        {
            await using (var src = await store.OpenReadAsync(key, ct).ConfigureAwait(false)
                ?? throw new InvalidDataException("Blob index missing: " + key))
            {
                await using var fs = new FileStream(localFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                var hashing = new HashingWriteStream(fs, leaveOpen: true);
                await src.CopyToAsync(hashing, ct).ConfigureAwait(false);
                // Any failure here, including a hash mismatch, reaches the catch below, which
                // removes the partial copy before rethrowing.
                if (previous.Blobs.IndexSha256.Length > 0 && hashing.HashHex() != previous.Blobs.IndexSha256)
                    throw new InvalidDataException("The blob index does not match its hash in the catalog.");
            }

            var reader = new DataBackupReader(new DirectoryBackupTargetStore(localDir));
            return new PreviousBlobIndex(reader.ReadBlobIndexEntriesAsync(previous, ct).GetAsyncEnumerator(ct), localDir);
        }
        catch
        {
            TryDeleteDir(localDir);
            throw;
        }
    }

    // Callers query hashes in ascending order, so the index is read as a
    // sorted merge join: one linear pass, constant memory. An index found out
    // of order sets Unsorted and every later call is a quiet miss, so the
    // caller uploads again instead of trusting a bad index.
    public async ValueTask<DataBackupBlobEntry?> FindAsync(string sha)
    {
        if (_entries == null || Unsorted) return null;
        // The first MoveNext is deferred to the first query.
        if (!_started) { _started = true; await AdvanceAsync().ConfigureAwait(false); }
        // With entries a1, b2, c3, FindAsync("b0") stops at b2 and returns null; a later
        // FindAsync("b2") returns it without rereading. The enumerator never moves back, so a
        // query lower than an earlier one misses.
        while (_current != null && string.CompareOrdinal(_current.Hash, sha) < 0)
            await AdvanceAsync().ConfigureAwait(false);
        return _current != null && _current.Hash == sha ? _current : null;
    }

    async ValueTask AdvanceAsync()
    {
        if (!await _entries!.MoveNextAsync().ConfigureAwait(false)) { _current = null; return; }
        var entry = _entries.Current;
        // The <= comparison also flags a repeated hash as unsorted.
        if (_lastHash != null && string.CompareOrdinal(entry.Hash, _lastHash) <= 0)
        {
            Unsorted = true;
            _current = null;
            return;
        }
        _lastHash = entry.Hash;
        _current = entry;
    }

    public async ValueTask DisposeAsync()
    {
        if (_entries != null) await _entries.DisposeAsync().ConfigureAwait(false);
        if (_localDir != null) TryDeleteDir(_localDir);
    }

    static void TryDeleteDir(string dir)
    {
        // Cleanup is best-effort: IO and access errors leave the folder behind without failing the
        // caller.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
