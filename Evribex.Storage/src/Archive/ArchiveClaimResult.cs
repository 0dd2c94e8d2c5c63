namespace Evribex.Storage.Archive;

/// <summary>Result of attempting to claim an archive item.</summary>
public enum ArchiveClaimResult
{
    /// <summary>The row was inserted; the caller owns the upload.</summary>
    Claimed = 0,
    /// <summary>Another item already references the same content SHA-256.</summary>
    DuplicateSha256 = 1,
    /// <summary>Another item already carries the same Message-ID.</summary>
    DuplicateMessageId = 2
}
