namespace Evribex.Security.Outbound;

/// <summary>
/// Recipient volume guard configuration (absolute daily limit, spike
/// detection, forward volume), bound to the "OutboundGuard"
/// configuration section.
/// </summary>
public sealed class OutboundGuardOptions
{
    /// <summary>
    /// Must match the configuration section key, or binding leaves every property at the defaults
    /// set below.
    /// </summary>
    public const string SectionName = "OutboundGuard";

    /// <summary>
    /// Master switch for the outbound guard. On by default.
    /// </summary>
    public bool Enabled { get; set; } = true;

    // -------------------------------------------------------------------
    // Layer 1: server daily limit. Applies to NON-EXEMPT accounts.
    // -------------------------------------------------------------------

    /// <summary>
    /// 50,000 — default for the server-wide daily outbound recipient
    /// limit for non-exempt accounts. Each recipient counts separately.
    /// Changeable by IT.
    /// </summary>
    public int ServerDailyNonExemptLimit { get; set; } = 50000;

    // -------------------------------------------------------------------
    // Layer 2: spike detection against the user's own rolling baseline.
    // -------------------------------------------------------------------
    public int RollingWindowDays { get; set; } = 14;
    public int MinBaselineDays { get; set; } = 3;
    public int MinBaselineDailyRecipients { get; set; } = 25;
    /// <summary>
    /// The default warning multiplier sits below the lock multiplier. With a 40-recipient daily
    /// average, these defaults give 100 and 200.
    /// </summary>
    public double SpikeWarningMultiplier { get; set; } = 2.5;
    /// <summary>
    /// A lock decision only locks the account when AutoLockAccountOnSpike is enabled, which it is
    /// not by default.
    /// </summary>
    public double SpikeLockMultiplier { get; set; } = 5.0;

    /// <summary>
    /// OFF by default. When enabled, a spike decision may lock the
    /// account instead of only warning.
    /// </summary>
    public bool AutoLockAccountOnSpike { get; set; } = false;

    // -------------------------------------------------------------------
    // Forward volume: max forward actions per owner per rolling day.
    // -------------------------------------------------------------------
    public int ForwardDailyLimitPerOwner { get; set; } = 5000;
}
