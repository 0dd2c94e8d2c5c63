// Stand-in for the outside Kerberos.NET library (not served by NuGet here): the result of a
// validated AP-REQ. Nothing in this build validates a ticket (KerberosValidator refuses every
// one), so no instance is ever made; the shape is what the server reads from it.
using Kerberos.NET.Entities;

namespace Kerberos.NET.Crypto;

public class DecryptedKrbApReq
{
    internal DecryptedKrbApReq() { }

    public KrbEncTicketPart Ticket { get; init; } = new();
    public KrbPrincipalName SName { get; init; } = new();
    public KrbAuthenticator Authenticator { get; init; } = new();
    public KerberosKey SessionKey { get; init; } = new(null, null, null, null, null, null, default, default, null, null);
    public ApOptions Options { get; init; }

    public KrbApRep CreateResponseMessage()
        => throw new KerberosValidationException(KerberosValidator.NotAvailable);
}
