namespace Evribex.Core.Domain;

/// <summary>How a stored blob is compressed. Persisted as its integer value.</summary>
public enum BlobCompressionMode
{
    None = 0,
    /// <summary>Zstandard at level 3 (<c>.eml.zst</c>).</summary>
    ZstdLevel3 = 1,
}
