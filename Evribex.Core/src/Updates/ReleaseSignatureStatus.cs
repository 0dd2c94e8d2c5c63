namespace Evribex.Core.Updates;

/// <summary>
/// Unsigned is the zero value, so a default status never reads as Verified.
/// </summary>
public enum ReleaseSignatureStatus
{
    /// <summary>Manifest has no signature block.</summary>
    Unsigned = 0,

    /// <summary>Signed and the signature verified.</summary>
    Verified = 1,

    /// <summary>Signed but the signature did not verify.</summary>
    Invalid = 2,
}
