using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Evribex.Server.Services.DataBackup;

// Bounded-memory set of SHA-256 hashes: millions of them can't sit in a
// HashSet on a small backup box. Entries buffer up to BufferLimit, then
// spill as sorted run files in the temp folder; Seal merges the runs into
// one deduped sorted file (streamed, one record per run in memory). Once
// merged, Contains is an O(log n) binary search over a read-only handle.
// Dispose the instance when done so the temp files are deleted.
public sealed class BlobHashSpill : IDisposable
{
    public const int DefaultBufferLimit = 1_000_000;
    const int RecordSize = 32;

    readonly string _dir;

    public BlobHashSpill(string tempDir, int bufferLimit = DefaultBufferLimit)
    {
        _dir = tempDir;
        // The floor of 16 keeps the half-limit spill threshold meaningful. For example, a
        // requested limit of 0 becomes 16, so the buffer spills only with more than 8 distinct
        // hashes.
        BufferLimit = Math.Max(16, bufferLimit);
    }

    public int BufferLimit { get; }

    public int MaxBuffered { get; private set; }

    public int SpilledRuns { get; private set; }

    /// <summary>
    /// Once sealed, exactly one storage form is set: the in-memory array when nothing spilled, or
    /// the merged file otherwise.
    /// </summary>
    public bool IsSealed => _sorted != null || _merged != null;

    public long Count { get; private set; }

    readonly List<Hash> _buffer = new();
    readonly List<string> _runs = new();
    Hash[]? _sorted;      // sealed with no runs: sorted + deduped in memory
    string? _merged;      // sealed with runs: the merged, deduped, sorted file
    SafeFileHandle? _mergedHandle;

    public void Add(string sha256)
    {
        if (IsSealed) throw new InvalidOperationException("The hash set is sealed.");
        _buffer.Add(Hash.Parse(sha256));
        // High-water mark of the buffer, counted before any dedupe, across the whole fill phase.
        if (_buffer.Count > MaxBuffered) MaxBuffered = _buffer.Count;
        if (_buffer.Count < BufferLimit) return;
        // Flush only when the buffer is mostly unique: repeated hashes would
        // otherwise spill into many small runs and make Seal's merge slower.
        // Deduplicate in place first; only past the half-limit threshold is
        // the buffer written out as a run.
        SortUnique(_buffer);
        // With the default limit of 1,000,000, a run is written only when more than 500,000
        // distinct hashes remain. Otherwise the deduped buffer keeps filling.
        if (_buffer.Count > BufferLimit / 2) SpillBuffer();
    }

    public void Seal()
    {
        if (IsSealed) return;
        // Nothing ever spilled, so the whole set fits in memory and no temp file is created.
        if (_runs.Count == 0)
        {
            SortUnique(_buffer);
            _sorted = _buffer.ToArray();
            _buffer.Clear();
            _buffer.TrimExcess();
            Count = _sorted.Length;
            return;
        }

        // The remaining buffer becomes the last run, so the merge sees every added hash.
        if (_buffer.Count > 0) SpillBuffer();
        _buffer.TrimExcess(); // the sealed set should cost the runs, not the buffer capacity
        _merged = Path.Combine(_dir, $"hashes-{Guid.NewGuid():N}.bin");
        var runs = _runs.Select(r => new FileStream(r, FileMode.Open, FileAccess.Read, FileShare.Read, 65536)).ToList();
        try
        {
            // Min-heap of run indexes keyed by each run's current head. Each run is sorted, so
            // dequeuing yields global ascending order.
            var queue = new PriorityQueue<int, Hash>();
            var heads = new Hash[runs.Count];
            for (int i = 0; i < runs.Count; i++)
                if (TryRead(runs[i], out heads[i])) queue.Enqueue(i, heads[i]);

            long unique = 0;
            Hash? lastWritten = null;
            using (var output = new FileStream(_merged, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
            {
                Span<byte> rec = stackalloc byte[RecordSize];
                while (queue.TryDequeue(out int run, out var hash))
                {
                    // Equal hashes from different runs come out adjacent, so comparing with the
                    // last written record is enough to drop them.
                    if (lastWritten == null || lastWritten.Value != hash)
                    {
                        hash.Write(rec);
                        output.Write(rec);
                        unique++;
                        lastWritten = hash;
                    }
                    // Refill only from the run just consumed, so the heap holds at most one record
                    // per run.
                    if (TryRead(runs[run], out heads[run])) queue.Enqueue(run, heads[run]);
                }
            }
            Count = unique;
        }
        finally
        {
            // Run files are deleted even if the merge throws. A partial merged file stays named in
            // _merged for Dispose to remove.
            foreach (var r in runs) r.Dispose();
            foreach (var r in _runs) BackupTargetStores.TryDelete(r);
            _runs.Clear();
        }
        // Kept open for Contains' random reads.
        _mergedHandle = File.OpenHandle(_merged, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None);
    }

    public bool Contains(string sha256)
    {
        if (!IsSealed) throw new InvalidOperationException("Seal the hash set first.");
        var key = Hash.Parse(sha256);
        if (_sorted != null) return Array.BinarySearch(_sorted, key) >= 0;

        Span<byte> rec = stackalloc byte[RecordSize];
        // An empty merged file gives hi = -1, so the loop is skipped and the result is false.
        long lo = 0, hi = Count - 1;
        while (lo <= hi)
        {
            // Midpoint without forming lo + hi, which avoids overflow on large counts.
            var mid = lo + ((hi - lo) >> 1);
            // Records are fixed at 32 bytes, so record 3 starts at byte 96.
            RandomAccess.Read(_mergedHandle!, rec, mid * RecordSize);
            var cmp = Hash.Read(rec).CompareTo(key);
            if (cmp == 0) return true;
            if (cmp < 0) lo = mid + 1; else hi = mid - 1;
        }
        return false;
    }

    // Sorted lowercase hex.
    public IEnumerable<string> Enumerate()
    {
        if (!IsSealed) throw new InvalidOperationException("Seal the hash set first.");
        if (_sorted != null)
        {
            foreach (var h in _sorted) yield return h.ToString();
            yield break;
        }
        // A separate stream per enumeration, so enumerating does not share a position with
        // Contains' handle.
        using var stream = new FileStream(_merged!, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        while (TryRead(stream, out var h)) yield return h.ToString();
    }

    void SpillBuffer()
    {
        SortUnique(_buffer);
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, $"hashes-run-{Guid.NewGuid():N}.bin");
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
        {
            Span<byte> rec = stackalloc byte[RecordSize];
            foreach (var h in _buffer) { h.Write(rec); stream.Write(rec); }
        }
        _runs.Add(path);
        SpilledRuns++;
        _buffer.Clear();
    }

    // In place: sorts the list and drops adjacent duplicates.
    static void SortUnique(List<Hash> list)
    {
        var span = CollectionsMarshal.AsSpan(list);
        span.Sort();
        int write = 0;
        for (int i = 0; i < span.Length; i++)
            if (write == 0 || span[i] != span[write - 1]) span[write++] = span[i];
        list.RemoveRange(write, list.Count - write);
    }

    static bool TryRead(Stream s, out Hash h)
    {
        Span<byte> rec = stackalloc byte[RecordSize];
        // A trailing fragment shorter than 32 bytes counts as end of data, not as a record.
        int n = s.ReadAtLeast(rec, RecordSize, throwOnEndOfStream: false);
        h = n == RecordSize ? Hash.Read(rec) : default;
        return n == RecordSize;
    }

    public void Dispose()
    {
        _mergedHandle?.Dispose();
        // Run files remain here only if Seal never ran or failed before its cleanup.
        foreach (var r in _runs) BackupTargetStores.TryDelete(r);
        if (_merged != null) BackupTargetStores.TryDelete(_merged);
    }

    // Big-endian words, so comparing them orders hashes as their bytes do.
    readonly record struct Hash(ulong A, ulong B, ulong C, ulong D) : IComparable<Hash>
    {
        public static Hash Parse(string hex)
        {
            Span<byte> b = stackalloc byte[RecordSize];
            // Requiring exactly 64 characters means a successful decode fills all 32 bytes.
            if (hex.Length != 64 || Convert.FromHexString(hex, b, out _, out var written) != System.Buffers.OperationStatus.Done
                || written != RecordSize)
                throw new ArgumentException("Not a SHA-256 hex string.", nameof(hex));
            return Read(b);
        }

        public static Hash Read(ReadOnlySpan<byte> b) => new(
            BinaryPrimitives.ReadUInt64BigEndian(b),
            BinaryPrimitives.ReadUInt64BigEndian(b[8..]),
            BinaryPrimitives.ReadUInt64BigEndian(b[16..]),
            BinaryPrimitives.ReadUInt64BigEndian(b[24..]));

        public void Write(Span<byte> b)
        {
            BinaryPrimitives.WriteUInt64BigEndian(b, A);
            BinaryPrimitives.WriteUInt64BigEndian(b[8..], B);
            BinaryPrimitives.WriteUInt64BigEndian(b[16..], C);
            BinaryPrimitives.WriteUInt64BigEndian(b[24..], D);
        }

        public int CompareTo(Hash o)
        {
            // Words are compared A to D, matching the byte order of the hash.
            var c = A.CompareTo(o.A);
            if (c == 0) c = B.CompareTo(o.B);
            if (c == 0) c = C.CompareTo(o.C);
            return c == 0 ? D.CompareTo(o.D) : c;
        }

        public override string ToString()
        {
            Span<byte> b = stackalloc byte[RecordSize];
            Write(b);
            return Convert.ToHexStringLower(b);
        }
    }
}
