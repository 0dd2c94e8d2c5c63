namespace Evribex.Core.Domain;

/// <summary>Where blob content is stored. Persisted as its integer value.</summary>
public enum BlobBackendType
{
    FileSystem = 0,
    S3 = 1,
    /// <summary>Local file system plus an S3 copy.</summary>
    Hybrid = 2,

    Filesystem = FileSystem,
}
