namespace Evribex.Storage.Blobs;

/// <summary>
/// Raised when a write or delete would break a blob's retention lock or legal hold.
/// </summary>
public sealed class ObjectRetentionViolationException(string message) : InvalidOperationException(message)
{
}
