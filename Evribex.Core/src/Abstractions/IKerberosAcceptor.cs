using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;


/// <summary>
/// Per connection, call IsEnabledFor, then CreateContext, then ResolvePrincipalAsync with the
/// client name the finished handshake yields.
/// </summary>
public interface IKerberosAcceptor
{
    /// <summary>True when this acceptor is allowed to answer a handshake for
    /// the given service ("IMAP", "SMTP" or "HTTP").</summary>
    bool IsEnabledFor(string service);

    /// <summary>One GSS-API acceptor context for a single inbound connection.
    /// Keep it alive across the SASL handshake.</summary>
    IKerberosServerContext CreateContext(string service);

    /// <summary>Resolves an authenticated client principal to a Evribex mailbox
    /// principal. Returns null when the principal is not a known mailbox user.</summary>
    Task<Principal?> ResolvePrincipalAsync(string clientPrincipal, CancellationToken ct = default);
}
