/*
 * Holds the shared pieces of the backup service: JSON options for indented and single-line output,
 * the state files skipped by name, the system actor, the target input record, and the per-run
 * ResolvedScope. Scoped and ScopedKeys both filter by the id sets a ResolvedScope holds: one tests
 * rows in memory, the other renders the ids as a SQL literal list.
 */
using System.Linq;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Evribex.Core.Domain;

namespace Evribex.Server.Services.DataBackup;

public sealed partial class DataBackupService
{
    static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Without indentation each serialized value stays on one line.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions LineJson = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Names match regardless of case, so "OPS-Alert-History.json" is skipped too.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> SkippedStateFiles = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "ops-metrics-history.json",
        "ops-alert-history.json"
    };

    // The actor recorded on every audit entry the unattended paths write. There is
    // no user session behind them.
    public static readonly Principal SystemActor = Evribex.Server.Services.ConfigBackup.ConfigBackupService.SystemActor;

    public sealed record TargetInput(
        Guid? Id,
        string Name,
        string Kind,
        string Path,
        string? S3Endpoint,
        string? S3Region,
        string? S3Bucket,
        string? S3Prefix,
        string? S3AccessKey,
        string? S3SecretKey,
        bool? S3ForcePathStyle,
        BlobLockMode? ObjectLockMode,
        int? ObjectLockDays,
        DataBackupRetention Retention);

    sealed class ResolvedScope
    {
        /// <summary>
        /// A null Principals set marks a whole-server run, while an empty set is a scoped run that
        /// matched nobody.
        /// </summary>
        public bool IsServer => Principals is null;
        public HashSet<string>? Principals { get; init; }
        public HashSet<string> Domains { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> Tenants { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> Spaces { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Nodes { get; } = new(StringComparer.Ordinal);
        public required DataBackupScope Scope { get; init; }
        // table name -> its columns in declaration order.
        public Dictionary<string, string[]> TableColumns { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> BlobRefQueries { get; } = new();
        /// <summary>Blob hashes the scoped rows refer to; the blobs table keeps only these rows.</summary>
        public HashSet<string> ReferencedBlobs { get; } = new(StringComparer.OrdinalIgnoreCase);
        public bool BlobRefsWithoutSql { get; set; }
    }

    readonly record struct BlobOutcome(string Sha, BlobOutcomeKind Kind, DataBackupBlobEntry? Entry);

    sealed class BlobCorruptException : Exception;

    sealed record WriteResult(string StoredSha, long StoredSize, string PlainSha, long PlainSize);

    /// <summary>
    /// A row passes only when DatabaseSnapshot.Text yields non-null text for column col and the set
    /// holds it; matching follows the set's own comparer, which is ordinal for ResolvedScope's
    /// sets.
    /// </summary>
    internal static System.Func<object?[], bool> Scoped(int col, HashSet<string> set)
        => row => DatabaseSnapshot.Text(row[col]) is { } text && set.Contains(text);

    // A scope id list as SQL literals. Guid-shaped only: an empty list or any
    // off-shape id yields null.
    internal static string? ScopedKeys(IEnumerable<string> ids)
    {
        // Each id is re-rendered in Guid "D" form, so "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}"
        // becomes '3f2504e0-4f89-11d3-9a0c-0305e82c3301' and only hex digits and hyphens reach the
        // SQL text.
        var keys = ids.Select(i => System.Guid.TryParse(i, out var g) ? $"'{g:D}'" : null).ToList();
        return keys.Count is 0 || keys.Any(k => k is null) ? null : string.Join(",", keys!);
    }
}
