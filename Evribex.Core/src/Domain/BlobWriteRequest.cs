/*
 * Immutable record carrying the lock mode, retention date and legal hold for a blob write.
 */
namespace Evribex.Core.Domain;

public sealed record BlobWriteRequest
{
    public BlobLockMode LockMode { get; init; }

    public DateTimeOffset? RetainUntilUtc { get; init; }

    public bool LegalHold { get; init; }
}
