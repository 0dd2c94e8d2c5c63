using Evribex.Core.Domain;
using Evribex.Storage.Blobs;
using Evribex.Storage.Indexing;

namespace Evribex.Storage;

/// <summary>
/// Binds to the <c>Storage</c> section: which database provider holds the mail store, where the
/// data directory lives, and how message blobs are kept.
/// </summary>
public sealed class StorageOptions
{
    /// <summary>SQLite unless configured otherwise.</summary>
    public StorageProviderType Provider { get; set; } = StorageProviderType.Sqlite;

    /// <summary>Root of the SQLite files, the blob tree (eml/, tmp/) and the node's key and state files.</summary>
    public string DataDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "data");

    public string? PostgresConnectionString { get; set; }

    public string? SqlServerConnectionString { get; set; }

    /// <summary>SQLite page cache per connection in KiB; zero or less keeps the connection manager's default.</summary>
    public int SqliteCacheSizeKb { get; set; }

    public BlobBackendType BlobBackend { get; set; } = BlobBackendType.FileSystem;

    /// <summary>Compression applied to newly written filesystem blobs.</summary>
    public BlobCompressionMode Compression { get; set; } = BlobCompressionMode.None;

    /// <summary>Lock mode required for stored objects deployment-wide; None leaves it to tenants and domains.</summary>
    public BlobLockMode DefaultLockMode { get; set; } = BlobLockMode.None;

    public S3StorageOptions S3 { get; set; } = new();

    public DoclingOcrOptions Docling { get; set; } = new();
}
