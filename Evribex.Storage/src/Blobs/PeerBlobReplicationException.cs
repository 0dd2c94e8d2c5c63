/*
 * IOException subtype with a message and optional cause, so handlers can catch it apart from other
 * I/O errors.
 */
namespace Evribex.Storage.Blobs;

public sealed class PeerBlobReplicationException(string message, Exception? innerException = null) : IOException(message, innerException)
{
}
