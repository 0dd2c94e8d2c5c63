namespace Evribex.Core.Abstractions;

/// <summary>
/// One GSS-API acceptor context for a single inbound connection, created by
/// <see cref="IKerberosAcceptor.CreateContext"/> and kept alive across the SASL handshake.
/// </summary>
public interface IKerberosServerContext : IDisposable
{
    /// <summary>Accepts the client's token (raw krb5 or SPNEGO).</summary>
    KerberosAcceptResult Accept(ReadOnlySpan<byte> clientToken);

    /// <summary>Wraps data with the established context (GSSAPI SASL security layer).</summary>
    byte[] Wrap(ReadOnlySpan<byte> data);

    /// <summary>Unwraps a client token; null when it does not verify.</summary>
    byte[]? Unwrap(ReadOnlySpan<byte> token);
}
