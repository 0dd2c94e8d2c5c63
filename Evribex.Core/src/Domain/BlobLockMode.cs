namespace Evribex.Core.Domain;

/// <summary>
/// Immutability (WORM) mode of a blob, a domain's retention policy or a tenant default. Persisted
/// as its integer value, so the numbers must not change. 0 means no lock.
/// </summary>
public enum BlobLockMode
{
    /// <summary>No retention lock.</summary>
    Unspecified = 0,

    /// <summary>Retention that a privileged delete may bypass.</summary>
    Governance = 1,

    /// <summary>Retention that nobody can shorten or bypass.</summary>
    Compliance = 2,

    // Other names the callers use for "no lock".
    None = Unspecified,
    Off = Unspecified,
    Standard = Unspecified,
}
