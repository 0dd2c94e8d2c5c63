// Stand-in for the outside Kerberos.NET library (not served by NuGet here): the ticket validator.
// Plain stand-in: this build carries no Kerberos cryptography, so every ticket is refused with
// KerberosValidationException, the exception the callers catch and report.
using Kerberos.NET.Crypto;
using Microsoft.Extensions.Logging;

namespace Kerberos.NET;

/// <summary>Checks the validator would run after decrypting a ticket.</summary>
[Flags]
public enum ValidationActions
{
    Replay = 1 << 0,
    All = ~0,
}

/// <summary>Thrown when a Kerberos ticket is refused.</summary>
public class KerberosValidationException : Exception
{
    public KerberosValidationException(string message) : base(message) { }
}

/// <summary>Validates AP-REQ messages against the keys of a keytab. Refuses every ticket in this build.</summary>
public class KerberosValidator
{
    internal const string NotAvailable = "Kerberos validation is not available in this build.";

    public KerberosValidator(KeyTable keytab, ILoggerFactory? logger = null)
    {
        Keytab = keytab;
    }

    public KeyTable Keytab { get; }

    public ValidationActions ValidateAfterDecrypt { get; set; } = ValidationActions.All;

    public Task<DecryptedKrbApReq> Validate(ReadOnlyMemory<byte> requestBytes)
        => Task.FromException<DecryptedKrbApReq>(new KerberosValidationException(NotAvailable));
}

/// <summary>Builds a service ticket request for a keytab self test. Refused in this build, since it needs Kerberos cryptography.</summary>
public static class KerberosSelfTest
{
    public static (ReadOnlyMemory<byte> Request, KerberosKey SessionKey) CreateApReq(
        KerberosKey serviceKey, string servicePrincipalName, string realm, string userName,
        bool mutual, string? clientAddress, int sequenceNumber, KerberosKey? subkey)
        => throw new KerberosValidationException(KerberosValidator.NotAvailable);
}
