/*
 * Describes the JSON documents kept on a data backup target and builds the storage keys under
 * which they and the blobs are stored. A target holds a marker, backup key and data key files
 * under keys/, files grouped per version under versions/<id>/, and content-addressed blobs under
 * blobs/. A catalog ties one version to its encryption key ids, database tables, blob index totals
 * and an optional archive manifest. Blob index entries use one-letter JSON names to keep the index
 * small. DataBackupFormat holds the shared names and limits that the other types use as defaults.
 */
using System.Text.Json.Serialization;
using Evribex.Server.Services.ConfigBackup;
namespace Evribex.Server.Services.DataBackup;

/// <summary>
/// Format and FormatVersion default to the same values as DataBackupFormat.TargetFormat and
/// FormatVersion, so a new marker carries the current identity; CreatedUtc stays at its default
/// until it is set.
/// </summary>
public sealed class DataBackupTargetMarker
{ public string Format { get; set; } = "evribex-data-backup-target"; public int FormatVersion { get; set; } = 1;
    public DateTimeOffset CreatedUtc { get; set; } public string CreatedBy { get; set; } = string.Empty;
}
/// <summary>
/// KeyMode, SealedPrivateKey and CreatedUtc are nullable, so a key file can be complete with only
/// KeyId and PublicKey filled in.
/// </summary>
public sealed class DataBackupKeyFile
{ public string Format { get; set; } = "evribex-backup-key"; public string KeyId { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty; public string? KeyMode { get; set; }
    public PassphraseSealed? SealedPrivateKey { get; set; } public DateTimeOffset? CreatedUtc { get; set; }
}
/// <summary>
/// BackupKeyId names the backup key file this data key belongs to, and Wrap starts as an empty
/// KeyWrap rather than null.
/// </summary>
public sealed class DataBackupDataKeyFile
{ public string Format { get; set; } = "evribex-data-backup-key"; public string Id { get; set; } = string.Empty;
    public string BackupKeyId { get; set; } = string.Empty; public KeyWrap Wrap { get; set; } = new();
    public DateTimeOffset CreatedUtc { get; set; }
}

/// <summary>The per-version catalog.</summary>
public sealed class DataBackupCatalog
{ public string Format { get; set; } = "evribex-data-backup"; public int FormatVersion { get; set; } = 1;
    /// <summary>
    /// Type and Trigger default to "incremental" and "manual"; the schedule fields are nullable and
    /// stay null unless set.
    /// </summary>
    public string Id { get; set; } = string.Empty; public string Type { get; set; } = "incremental";
    public string Trigger { get; set; } = "manual"; public string? ScheduleId { get; set; }
    public string? ScheduleName { get; set; } public string CreatedBy { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty; public string ServerVersion { get; set; } = string.Empty;
    public Guid TargetId { get; set; } public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset SnapshotUtc { get; set; } public DateTimeOffset CompletedUtc { get; set; }
    public DataBackupCatalogScope Scope { get; set; } = new();
    public DataBackupCatalogEncryption Encryption { get; set; } = new();
    public DataBackupCatalogDatabase Database { get; set; } = new();
    public DataBackupCatalogBlobs Blobs { get; set; } = new();
    /// <summary>
    /// Nullable; Blobs.Unchanged counts the entries carried over from that previous version's
    /// index.
    /// </summary>
    public string? PreviousVersionId { get; set; }
    public List<DataBackupCatalogFile> Files { get; set; } = new();
    public DataBackupCatalogArchive? Archive { get; set; }
    public List<string> Warnings { get; set; } = new();
    /// <summary>
    /// Nullable; the signature file for a catalog is named by DataBackupFormat.SignatureFile.
    /// </summary>
    public DataBackupCatalogSignature? Signature { get; set; }
}
public sealed class DataBackupCatalogEncryption
{ public string Algorithm { get; set; } = "AES-256-GCM"; public string Envelope { get; set; } = "NXB1";
    /// <summary>
    /// 1048576 bytes is 1024 × 1024, so the envelope is processed in 1 MiB chunks by default.
    /// </summary>
    public int ChunkSize { get; set; } = 1048576; public string BackupKeyId { get; set; } = string.Empty;
    public string DataKeyId { get; set; } = string.Empty;
    /// <summary>
    /// Holds further data key ids besides the single DataKeyId, because each blob entry records its
    /// own key id under "k".
    /// </summary>
    public List<string> DataKeyIds { get; set; } = new();
}
public sealed class DataBackupCatalogDatabase
{ public string Provider { get; set; } = string.Empty; public string Method { get; set; } = string.Empty;
    public string Consistency { get; set; } = "snapshot"; public List<DataBackupCatalogTable> Tables { get; set; } = new();
    public List<string> ExcludedTables { get; set; } = new();
}
public sealed class DataBackupCatalogBlobs
{ public int Count { get; set; } public long Bytes { get; set; }
    /// <summary>
    /// Bytes sums plain sizes, while StoredBytes sums sizes as stored, matching Size and StoredSize
    /// in DataBackupBlobEntry.
    /// </summary>
    public long StoredBytes { get; set; }
    public int NewCount { get; set; } public long NewBytes { get; set; }
    /// <summary>
    /// Index defaults to DataBackupFormat.BlobIndexFile; IndexSha256 records that file's hash and
    /// starts empty.
    /// </summary>
    public string Index { get; set; } = DataBackupFormat.BlobIndexFile; public string IndexSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Per DataBackupFormat.MaxMissingIssues, this list and MissingAtSource list at most 1000
    /// hashes each.
    /// </summary>
    public List<string> SkippedCorrupt { get; set; } = new();
    public List<string> MissingAtSource { get; set; } = new();
    /// <summary>Blobs already on the target that this version reuses.</summary>
    public int Reused { get; set; }
    /// <summary>Blobs carried over from the previous version's index.</summary>
    public int Unchanged { get; set; }
    /// <summary>The first <see cref="DataBackupFormat.MaxPersistedBlobs"/> index entries, kept in the catalog.</summary>
    public List<DataBackupBlobEntry> Entries { get; set; } = new();
}
public sealed class DataBackupCatalogArchive
{ public string File { get; set; } = DataBackupFormat.ArchiveManifestFile; public string StoredSha256 { get; set; } = string.Empty;
    public string PlainSha256 { get; set; } = string.Empty;
    public int Blobs { get; set; } public int Messages { get; set; } public int LegalHoldBlobs { get; set; }
    public int RetainedBlobs { get; set; }
}

/// <summary>Blob index entry with compact JSON keys.</summary>
public sealed class DataBackupBlobEntry
{ [JsonPropertyName("s")] public long Size { get; set; }
    [JsonPropertyName("h")] public string Hash { get; set; } = string.Empty;
    [JsonPropertyName("c")] public string StoredSha256 { get; set; } = string.Empty;
    [JsonPropertyName("k")] public string DataKeyId { get; set; } = string.Empty;
    [JsonPropertyName("z")] public long StoredSize { get; set; }
    /// <summary>
    /// Omitted from the JSON when null, so unlocked entries stay as short as possible.
    /// </summary>
    [JsonPropertyName("l"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTimeOffset? LockedUntilUtc { get; set; }
}

/// <summary>Archive inventory of a version.</summary>
public sealed class DataBackupArchiveManifest
{ public string Format { get; set; } = "evribex-archive-manifest"; public int FormatVersion { get; set; } = 1;
    public string VersionId { get; set; } = string.Empty; public DateTimeOffset CreatedUtc { get; set; }
    public List<DataBackupArchiveBlob> Blobs { get; set; } = new();
    public List<DataBackupArchiveMessage> Messages { get; set; } = new();
}
public sealed class DataBackupArchiveBlob
{ public string Sha256 { get; set; } = string.Empty; public long Size { get; set; }
    /// <summary>
    /// RetainUntilUtc is kept as a string, not as a DateTimeOffset like the other timestamps.
    /// </summary>
    public int LockMode { get; set; } public bool LegalHold { get; set; } public string? RetainUntilUtc { get; set; }
}

/// <summary>Summary record of a backup version.</summary>
public sealed record DataBackupVersionInfo(string Id, string Type, string Trigger, string? ScheduleName, DateTimeOffset StartedUtc,
    DateTimeOffset CompletedUtc, string ScopeKind, IReadOnlyList<string> ScopeItems, int Blobs, long Bytes,
    int NewBlobs, long NewBytes, int Tables, int Warnings);

/// <summary>Format identity and the file names of the storage layout.</summary>
public static class DataBackupFormat
{
    public const string TargetFormat = "evribex-data-backup-target";
    public const string CatalogFormat = "evribex-data-backup";
    public const string BackupKeyFormat = "evribex-backup-key";
    public const string DataKeyFormat = "evribex-data-backup-key";
    public const int FormatVersion = 1;

    /// <summary>At most this many missing or corrupt blob hashes are listed in a catalog.</summary>
    public const int MaxMissingIssues = 1000;

    /// <summary>At most this many blob index entries are repeated in the catalog itself.</summary>
    public const int MaxPersistedBlobs = 10000;

    public const string MarkerFile = "evribex-backup.json";
    public const string CatalogFile = "catalog.json";
    public const string SignatureFile = "catalog.json.sig";
    public const string BlobIndexFile = "blobs.ndjson.gz";
    public const string ArchiveManifestFile = "archive-manifest.json.gz.nxb";

    /// <summary>
    /// Shards blobs by the first two pairs of hex digits: a hash starting "3f9a…" maps to
    /// "blobs/3f/9a/3f9a….nxb"; strings shorter than four characters throw, so check with IsSha256
    /// first.
    /// </summary>
    public static string BlobKey(string sha256) => "blobs/" + sha256[..2] + "/" + sha256.Substring(2, 2) + "/" + sha256 + ".nxb";
    /// <summary>
    /// The trailing slash lets the result be used directly as a listing prefix.
    /// </summary>
    public static string VersionPrefix(string versionId) => "versions/" + versionId + "/";
    public static string BackupKeyKey(string keyId) => "keys/backup-key-" + keyId + ".json";
    public static string DataKeyKey(string dataKeyId) => "keys/dk-" + dataKeyId + ".json";

    /// <summary>
    /// Accepts only 64 lowercase hex characters, so uppercase hex or null returns false.
    /// </summary>
    public static bool IsSha256(string? s) => s is { Length: 64 } && s.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    /// <summary>
    /// Accepts 8 to 64 lowercase hex characters, so any id that passes is safe to place in the
    /// keys/ file names built above.
    /// </summary>
    public static bool IsKeyId(string? s) => s is { Length: >= 8 and <= 64 } && s.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
