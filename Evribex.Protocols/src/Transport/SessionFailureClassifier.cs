using System.Net.Sockets;
using System.Security.Authentication;

namespace Evribex.Protocols.Transport;

/// <summary>
/// Shared rule for deciding whether a server session died from infrastructure
/// failure (transport) rather than from its own clean lifecycle ending.
/// Used by SMTP/IMAP/POP3 service roots to control accepted/failed counters.
/// </summary>
public static class SessionFailureClassifier
{
    /// <summary>
    /// Returns true when the session ended because of a transport/infra fault
    /// (socket death, I/O error, bad framing, TLS auth failure), and false when
    /// the session closed cleanly from its own lifecycle.
    /// </summary>
    public static bool IsTransportFailure(Exception ex, CancellationToken sessionCt)
    {
        // OperationCanceledException means the stream was aborted. It counts as transport
        // when the session token was cancelled; otherwise it is a clean end.
        if (ex is OperationCanceledException)
            return sessionCt.IsCancellationRequested;

        // These exceptions are always transport failures.
        if (ex is SocketException
            or AuthenticationException
            or InvalidDataException
            or ObjectDisposedException)
            return true;

        // IOException wrapping SocketException or ObjectDisposedException is also transport.
        if (ex is IOException && ex.InnerException is SocketException or ObjectDisposedException)
            return true;

        // Any other exception is treated as a session's own failure, not a transport fault.
        return false;
    }
}
