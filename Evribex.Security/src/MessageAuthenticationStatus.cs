namespace Evribex.Security;

/// <summary>Outcome of verifying a message's cryptographic signature.</summary>
public enum MessageAuthenticationStatus
{
    /// <summary>No signature could be read or judged.</summary>
    Unknown = 0,

    /// <summary>The signature verified against a trusted certificate.</summary>
    Valid = 1,

    /// <summary>A signature was found and checked, and it did not verify or is not trusted.</summary>
    Invalid = 2,

    /// <summary>A signature was found but the signer's certificate is not available.</summary>
    MissingSignerCertificate = 3
}
