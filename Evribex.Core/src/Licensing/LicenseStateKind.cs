namespace Evribex.Core.Licensing;

/// <summary>State of the deployment's licence evaluation.</summary>
public enum LicenseStateKind
{
    /// <summary>No licence key; the free allowance applies.</summary>
    Free = 0,

    /// <summary>A valid, unexpired licence.</summary>
    Active = 1,

    /// <summary>Expired, but within the grace period.</summary>
    Grace = 2,

    /// <summary>Expired past the grace period.</summary>
    Expired = 3,

    /// <summary>The licence was revoked.</summary>
    Revoked = 4,

    /// <summary>The key could not be verified.</summary>
    InvalidToken = 5,

    // Other names the callers use for the same states.
    EnterpriseActive = Active,
    EnterpriseGracePeriod = Grace,
    ActiveInGrace = Grace,
}
