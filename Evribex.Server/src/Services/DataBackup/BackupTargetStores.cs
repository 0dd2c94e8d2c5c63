/*
 * Validates object keys, adds byte-array read and write helpers over any IBackupTargetStore, and
 * picks the store implementation from the target kind. DirectoryBackupTargetStore maps each key to
 * a file below a root, and every key-based method resolves its path through Full, which applies
 * CheckKey. Writes go to a temporary ".part" file beside the destination and are then renamed over
 * it. Deletes prune emptied parent directories, and listings skip leftover ".part" files.
 */
namespace Evribex.Server.Services.DataBackup;

/// <summary>Opens stores and small helpers shared by both store kinds.</summary>
public static class BackupTargetStores
{
    /// <summary>Rejects keys that could escape the bucket or the directory target.</summary>
    public static string CheckKey(string key)
    {
        // "a/b.json" passes. "/x", "a\\b", "c:x", "a//b", "./x", "a/../b" and "a/" (empty last
        // segment) are all rejected, as are empty keys and keys over 512 characters.
        if (string.IsNullOrEmpty(key) || key.Length > 512 || key.StartsWith('/') ||
            key.Contains('\\') || key.Contains(':') ||
            key.Split('/').Any(p => p.Length == 0 || p == "." || p == ".."))
        {
            throw new ArgumentException("Invalid backup object key: " + key);
        }
        return key;
    }

    public static async Task PutBytesAsync(this IBackupTargetStore store, string key, byte[] data, bool immutable, string tmpDir, CancellationToken ct)
    {
        // Stores only accept a local file path, so the bytes go through a temporary file. The
        // finally block removes it whether or not the upload succeeded.
        Directory.CreateDirectory(tmpDir);
        var tmp = Path.Combine(tmpDir, $"put-{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllBytesAsync(tmp, data, ct).ConfigureAwait(false);
            await store.PutFileAsync(key, tmp, immutable, ct).ConfigureAwait(false);
        }
        finally { TryDelete(tmp); }
    }

    public static async Task<byte[]?> ReadAllBytesAsync(this IBackupTargetStore store, string key, long maxBytes, CancellationToken ct)
    {
        await using var s = await store.OpenReadAsync(key, ct).ConfigureAwait(false);
        // A missing object yields null rather than an exception.
        if (s is null) { return null; }
        using var ms = new MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = await s.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            // The limit is checked before copying. With maxBytes 100000, reads of 81920 and then
            // 20000 give 101920, which throws. An object of exactly maxBytes passes.
            if (ms.Length + n > maxBytes) { throw new InvalidDataException($"{key} is larger than {maxBytes} bytes."); }
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    internal static void TryDelete(string path)
    {
        // Only I/O and access errors are swallowed; any other exception propagates.
        try { if (File.Exists(path)) { File.Delete(path); } }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { /* a stale temp file is harmless */ }
    }

    /// <summary>Stores for the target kinds this version supports: a directory or an S3 bucket.</summary>
    public static IBackupTargetStore Open(
        DataBackupTarget target,
        string s3Secret,
        System.Net.Http.HttpClient http,
        string tmpDir) => target.Kind switch
        {
            "directory" => new DirectoryBackupTargetStore(target.Path),
            "s3" => new S3BackupTargetStore(target, s3Secret ?? string.Empty, http ?? throw new ArgumentNullException(nameof(http)), tmpDir),
            _ => throw new ArgumentException($"Unknown backup target kind '{target.Kind}'.")
        };
}

/// <summary>A directory target: object keys map to files below a root directory.</summary>
public sealed class DirectoryBackupTargetStore : IBackupTargetStore
{
    private readonly string _root;

    public DirectoryBackupTargetStore(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) { throw new ArgumentException("The backup directory is empty."); }
        // The root is trimmed and made absolute once, so the prune loop's length check and
        // GetRelativePath compare against the same form.
        _root = Path.GetFullPath(root.Trim());
    }

    public string Describe => _root;

    /// <summary>
    /// Keys use '/', which becomes the platform separator here after CheckKey has rejected
    /// absolute, drive and ".." segments.
    /// </summary>
    private string Full(string key) =>
        Path.Combine(_root, BackupTargetStores.CheckKey(key).Replace('/', Path.DirectorySeparatorChar));

    public Task<long?> SizeAsync(string key, CancellationToken ct)
    {
        var f = new FileInfo(Full(key));
        // Null means the key does not exist.
        return Task.FromResult<long?>(f.Exists ? f.Length : null);
    }

    public async Task PutFileAsync(string key, string localPath, bool immutable, CancellationToken ct)
    {
        var dest = Full(key);
        // Creates the intermediate directories for nested keys.
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        var tmp = dest + $".{Guid.NewGuid():N}.part"; // same directory: the rename below is atomic
        try
        {
            await using (var src = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            await using (var dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                await src.CopyToAsync(dst, ct).ConfigureAwait(false);
                // The data is flushed while the stream is still open, before the rename exposes
                // the file.
                await dst.FlushAsync(ct).ConfigureAwait(false);
            }
            File.Move(tmp, dest, overwrite: true); // atomic: an interrupted write never leaves a bad file
        }
        finally { BackupTargetStores.TryDelete(tmp); }
    }

    public Task<Stream?> OpenReadAsync(string key, CancellationToken ct)
    {
        // The caller owns and must dispose the returned stream.
        var p = Full(key);
        if (!File.Exists(p)) { return Task.FromResult<Stream?>(null); }
        return Task.FromResult<Stream?>(new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true));
    }

    public Task<bool> DeleteAsync(string key, CancellationToken ct)
    {
        var p = Full(key);
        // False reports that nothing was deleted.
        if (!File.Exists(p)) { return Task.FromResult(false); }
        File.Delete(p);
        // Keep the tree tidy: remove directories this left empty, up to the root.
        try
        {
            // Walks upward and stops at the first non-empty directory or at the root, which is
            // never removed. With root /b and key x/y/z.bin, /b/x/y is removed if empty, then
            // /b/x.
            for (var d = Path.GetDirectoryName(p); d is not null && d.Length > _root.Length && !Directory.EnumerateFileSystemEntries(d).Any(); d = Path.GetDirectoryName(d))
            { Directory.Delete(d); }
        }
        catch (IOException) { /* an empty dir that can't be removed is harmless */ }
        return Task.FromResult(true);
    }

    public Task<IReadOnlyList<(string Key, long Size)>> ListAsync(string prefix, CancellationToken ct)
    {
        var list = new List<(string, long)>();
        // An empty prefix lists the whole root. "a/b/" becomes the a/b directory. The returned
        // keys are relative to the root with '/' separators, so they can be passed back to the
        // other methods.
        var start = prefix.Length == 0 ? _root : Path.Combine(_root, prefix.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar));
        if (Directory.Exists(start))
        {
            foreach (var f in new DirectoryInfo(start).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                if (f.Name.EndsWith(".part", StringComparison.Ordinal)) { continue; } // a cancelled upload's leftover
                list.Add((Path.GetRelativePath(_root, f.FullName).Replace(Path.DirectorySeparatorChar, '/'), f.Length));
            }
        }
        return Task.FromResult<IReadOnlyList<(string, long)>>(list);
    }

    public Task<IReadOnlyList<string>> ListChildrenAsync(string prefix, CancellationToken ct)
    {
        // Returns only the names of immediate subdirectories, not files. A missing prefix yields
        // an empty list.
        var start = Path.Combine(_root, prefix.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar));
        IReadOnlyList<string> names = Directory.Exists(start)
            ? Directory.EnumerateDirectories(start).Select(Path.GetFileName).ToList()
            : [];
        return Task.FromResult(names);
    }
}
