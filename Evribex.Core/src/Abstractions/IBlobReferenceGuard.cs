namespace Evribex.Core.Abstractions;

/// <summary>Read-only check whether a blob is still referenced by something other than mail metadata. True means
/// the bytes must be preserved.</summary>
public interface IBlobReferenceGuard
{
    /// <summary>
    /// When this returns true, deleting the mail metadata must not delete the blob bytes.
    /// </summary>
    Task<bool> IsReferencedOutsideMailAsync(string sha256Hex, CancellationToken cancellationToken = default);
}
