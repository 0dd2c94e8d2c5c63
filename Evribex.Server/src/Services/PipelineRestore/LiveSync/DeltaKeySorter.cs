namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>One key from source (Hash/Row straight from the read query) and/or target
/// (RawKey/Hash from the key query). Key is the ASCII-lexicographic canonical that
/// matches ORDER BY on both engines.</summary>
public sealed record DeltaKeyRecord(string Key, string? RawKey, byte[]? Hash, string? Row);

/// <summary>
/// External sort by canonical key text: keys are accumulated to a byte budget, sorted,
/// spilled as a run; <see cref="Sorted"/> k-way-merges the runs back in non-decreasing
/// Key order (ordinal, via CompareOrdinal — the same ASCII-lexicographic byte order the
/// id::text canonicalization sorts by) through a priority queue. Peak memory is the
/// budget plus one buffered record per run — bounded by the number of runs, not the key
/// count — so sorting never reintroduces the unbounded concurrent map the streaming
/// comparison was built to remove. Runs live in a private work directory and are deleted
/// on <see cref="Dispose"/>.
/// </summary>
public sealed class DeltaKeySorter : IDisposable
{
    private readonly string _dir;
    private readonly long _budget;
    private readonly List<DeltaKeyRecord> _chunk = new();
    private readonly List<string> _runs = new();
    private long _chunkBytes;
    private bool _read;

    public DeltaKeySorter(string workDirectory, long memoryBudgetBytes)
    {
        // A fresh subdirectory per sorter lets sorters share workDirectory, and Dispose deletes
        // only this one.
        _dir = Path.Combine(workDirectory, "sort-" + Guid.NewGuid().ToString("N"));
        // The budget has a floor of 4096 bytes, so zero or negative values still spill in bounded
        // chunks.
        _budget = Math.Max(4096, memoryBudgetBytes);
    }

    /// <summary>How many sorted runs were spilled ahead of the merge (0 = all in memory).</summary>
    public int Runs => _runs.Count;

    /// <summary>Records added so far.</summary>
    public long Count { get; private set; }

    /// <summary>
    /// This is an estimate: 64 bytes of overhead plus two bytes per char plus hash bytes. For
    /// example, a 10-char Key, a 20-char Row and a 32-byte Hash give 64 + 60 + 32 = 156.
    /// </summary>
    private static long Size(DeltaKeyRecord r) =>
        64 + 2L * (r.Key.Length + (r.RawKey?.Length ?? 0) + (r.Row?.Length ?? 0)) + (r.Hash?.Length ?? 0);

    public void Add(DeltaKeyRecord record)
    {
        if (_read) throw new InvalidOperationException("The sorter has been read already.");
        _chunk.Add(record);
        Count++;
        _chunkBytes += Size(record);
        // The check runs after adding, so a run can exceed the budget by one record.
        if (_chunkBytes >= _budget) Spill();
    }

    private void Spill()
    {
        if (_chunk.Count == 0) return;
        _chunk.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, $"run-{_runs.Count:D5}.bin");
        using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024))
        using (var w = new BinaryWriter(fs))
            foreach (var r in _chunk) Write(w, r);
        _runs.Add(path);
        _chunk.Clear();
        _chunkBytes = 0;
    }

    private static void Write(BinaryWriter w, DeltaKeyRecord r)
    {
        w.Write(r.Key);
        // Flag bits are 1 for RawKey, 2 for Hash and 4 for Row; Read must consume the fields in
        // this same order.
        byte flags = (byte)((r.RawKey is not null ? 1 : 0) | (r.Hash is not null ? 2 : 0) | (r.Row is not null ? 4 : 0));
        w.Write(flags);
        if (r.RawKey is not null) w.Write(r.RawKey);
        if (r.Hash is not null) { w.Write((byte)r.Hash.Length); w.Write(r.Hash); }
        if (r.Row is not null) w.Write(r.Row);
    }

    private static DeltaKeyRecord? Read(BinaryReader rd)
    {
        // The end of a run is detected by stream position, which relies on a seekable FileStream.
        if (rd.BaseStream.Position >= rd.BaseStream.Length) return null;
        var key = rd.ReadString();
        byte flags = rd.ReadByte();
        string? rawKey = (flags & 1) != 0 ? rd.ReadString() : null;
        byte[]? hash = (flags & 2) != 0 ? rd.ReadBytes(rd.ReadByte()) : null;
        string? row = (flags & 4) != 0 ? rd.ReadString() : null;
        return new DeltaKeyRecord(key, rawKey, hash, row);
    }

    /// <summary>
    /// Records in non-decreasing Key order (ordinal). Readable exactly once — the runs
    /// are deleted by <see cref="Dispose"/>. One record per distinct Key survives: the
    /// final key query can return a canonical both engines emit identically twice
    /// (PgPrimaryKeyCanonicalizer emits e::text for every column of every key kind, so
    /// e.g. PK(a,a) yields "x\0x"), and two equal keys could otherwise interleave with
    /// other source records and split into a bogus Differ-plus-Missing plan pair.
    /// Where engines diverge (e.g. PG cannot represent an embedded NUL), the PG-side key
    /// still yields one surviving (hash-less) record and the divergence is caught by the
    /// key-count/Mismatch reconciliation — planning what is provable is safe.
    /// </summary>
    public IEnumerable<DeltaKeyRecord> Sorted()
    {
        if (_read) throw new InvalidOperationException("The sorter can be read once.");
        _read = true;
        string? last = null;
        foreach (var r in Merge())
            if (last is null || !string.Equals(last, r.Key, StringComparison.Ordinal))
            {
                last = r.Key;
                yield return r;
            }
    }

    private IEnumerable<DeltaKeyRecord> Merge()
    {
        // With no spilled runs, the sort happens in memory and nothing touches disk.
        if (_runs.Count == 0)
        {
            _chunk.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            foreach (var r in _chunk) yield return r;
            _chunk.Clear();
            yield break;
        }
        // The tail chunk is spilled before the readers open so it is merged too. It adds no run
        // when the last Add already spilled.
        Spill(); // final partial chunk becomes the last run
        var readers = _runs.Select(p => new BinaryReader(new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))).ToList();
        try
        {
            // Min-heap on Key (ordinal); the run index is the payload so draining yields
            // (record, run) pairs for refilling each run's single head buffer.
            var queue = new PriorityQueue<(DeltaKeyRecord Rec, int Run), DeltaKeyRecord>(
                Comparer<DeltaKeyRecord>.Create((a, b) => string.CompareOrdinal(a.Key, b.Key)));
            for (int i = 0; i < readers.Count; i++)
            {
                var head = Read(readers[i]);
                if (head is not null) queue.Enqueue((head, i), head);
            }
            // Each dequeue refills only from the run it came from, so the queue never holds more
            // than one record per run.
            while (queue.TryDequeue(out var item, out _))
            {
                yield return item.Rec;
                var next = Read(readers[item.Run]);
                if (next is not null) queue.Enqueue((next, item.Run), next);
            }
        }
        finally { foreach (var rd in readers) rd.Dispose(); }
    }

    public void Dispose()
    {
        _chunk.Clear();
        // Cleanup failures are swallowed so Dispose never throws.
        try { if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
