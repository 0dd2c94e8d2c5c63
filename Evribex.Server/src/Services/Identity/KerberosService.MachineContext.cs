/*
 * Accepts a client's Kerberos token through the platform's NegotiateAuthentication using the
 * server's own default network credentials, then protects later messages with that same
 * authentication object. Accept must complete before Wrap and Unwrap have a context to use,
 * because all three share the state held in _auth.
 */
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using System.Buffers;
using System.Net;
using System.Net.Security;

namespace Evribex.Server.Services.Identity;

public sealed partial class KerberosService
{
    /// <summary>
    /// GSS context via the server's own machine account (domain member, Windows only).
    /// NegotiateAuthentication uses SSPI.
    /// </summary>
    private sealed class MachineContext : IKerberosServerContext
    {
        private readonly KerberosService _owner;
        private readonly NegotiateAuthentication _auth;

        public MachineContext(string package, KerberosService owner)
        {
            _owner = owner;
            // HTTP contexts get the "Negotiate" package and the other services get "Kerberos", as
            // chosen by CreateContext. No protection level is demanded at this stage.
            _auth = new NegotiateAuthentication(new NegotiateAuthenticationServerOptions
            {
                Package = package,                       // "Negotiate" for HTTP, otherwise "Kerberos"
                Credential = CredentialCache.DefaultNetworkCredentials,   // machine account
                RequiredProtectionLevel = ProtectionLevel.None,
            });
        }

        public KerberosAcceptResult Accept(ReadOnlySpan<byte> clientToken)
        {
            // NTLM tokens are turned away before they reach SSPI, so no NTLM exchange is ever
            // started.
            if (GssToken.Classify(clientToken) == GssToken.TokenKind.Ntlm)
                return new(false, null, null, "NTLM is not supported.");
            var reply = _auth.GetOutgoingBlob(clientToken, out var status);
            if (status != NegotiateAuthenticationStatusCode.Completed)
            {
                _owner.Log.LogInformation("Kerberos (machine account) rejected the ticket: {Status}", status);
                // Only single-leg exchanges are accepted. A ContinueNeeded status means the client
                // expects another round trip, and that is reported as unsupported rather than
                // continued.
                return new(false, null, null, status == NegotiateAuthenticationStatusCode.ContinueNeeded
                    ? "NTLM or multi-leg negotiation is not supported."
                    : "Kerberos: " + status);
            }
            // A Negotiate exchange can complete on NTLM. Success therefore also requires that the
            // package that actually ran is Kerberos.
            if (!string.Equals(_auth.Package, "Kerberos", StringComparison.OrdinalIgnoreCase))
                return new(false, null, null, "NTLM is not supported.");
            // reply is the token to return to the client, for example an AP-REP; it may be null
            // when nothing needs to be sent.
            return new(true, _auth.RemoteIdentity.Name, reply, null);
        }

        public byte[] Wrap(ReadOnlySpan<byte> data)
        {
            var writer = new ArrayBufferWriter<byte>();
            // Passing false requests integrity only, with no encryption. A failure here throws,
            // whereas Unwrap returns null.
            var status = _auth.Wrap(data, writer, false, out _);
            if (status != NegotiateAuthenticationStatusCode.Completed)
                throw new InvalidOperationException("Wrap failed: " + status);
            return writer.WrittenSpan.ToArray();
        }

        public byte[]? Unwrap(ReadOnlySpan<byte> token)
        {
            var writer = new ArrayBufferWriter<byte>();
            var status = _auth.Unwrap(token, writer, out _);
            return status == NegotiateAuthenticationStatusCode.Completed ? writer.WrittenSpan.ToArray() : null;
        }

        public void Dispose() => _auth.Dispose();
    }
}
