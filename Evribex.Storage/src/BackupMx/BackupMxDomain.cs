/*
 * Holds one Backup MX domain's settings and status as an immutable record, covering verification,
 * a choke-mode target, Microsoft 365 connection details, delivery and alert policy, and circuit,
 * sync and continuity state. All properties are init-only, so an update means building a copy with
 * a `with` expression.
 */
namespace Evribex.Storage.BackupMx;

/// <summary>
/// A domain configured for Backup MX, with its per-domain policy, alert settings
/// and circuit-breaker state.
/// </summary>
public sealed record BackupMxDomain
{
    /// <summary>
    /// DomainId, TenantId and DomainName are required, so an object initializer that leaves any of
    /// them out does not compile.
    /// </summary>
    public required Guid   DomainId            { get; init; }
    public required Guid   TenantId            { get; init; }
    public required string DomainName          { get; init; }
    public string Mode                         { get; init; } = "backup_mx";
    public bool   Enabled                      { get; init; } = true;
    public string VerificationToken            { get; init; } = "";
    public DateTimeOffset? VerifiedAtUtc       { get; init; }
    public string VerificationMethod           { get; init; } = "unverified";

    // Choke-mode steering target.
    public string TargetHost                   { get; init; } = "";
    /// <summary>
    /// Defaults to 25, the standard SMTP port.
    /// </summary>
    public int    TargetPort                   { get; init; } = 25;
    public bool   AllowCustomTargetHost        { get; init; }

    public string M365Cloud                    { get; init; } = "global";
    /// <summary>
    /// Like the other strings here with no initializer, this stays null until set.
    /// </summary>
    public string EntraTenantId                { get; init; }
    public string GraphClientId                { get; init; }
    public string CredentialType               { get; init; } = "secret";
    public Guid?  SecretSourceId               { get; init; }
    public string CertificateThumbprint        { get; init; }

    // Per-domain policy.
    public bool   AllowPlusAddressing          { get; init; } = true;
    /// <summary>
    /// A new domain holds messages for 5 days and drains them at 120 per minute over at most 3
    /// concurrent connections.
    /// </summary>
    public int    HoldDays                     { get; init; } = 5;
    public int    DrainRatePerMin              { get; init; } = 120;
    public int    MaxConcurrentConnections     { get; init; } = 3;
    /// <summary>
    /// The empty-array defaults keep these lists non-null when they are not set. Record equality
    /// compares arrays by reference, so two domains whose address lists match but sit in different
    /// arrays are not equal.
    /// </summary>
    public string[] VipAddresses               { get; init; } = [];
    public string[] AlertEmails                { get; init; } = [];
    public string AlertWebhookUrl              { get; init; }
    public string AlertWebhookSecretProtected  { get; init; }

    // Derived state.
    public string CircuitState                 { get; init; } = "healthy";
    /// <summary>
    /// UtcNow is read once, at construction. A `with` copy keeps the source's timestamp.
    /// </summary>
    public DateTimeOffset CircuitChangedAtUtc  { get; init; } = DateTimeOffset.UtcNow;
    public int    ConsecutiveFailures          { get; init; }
    public string LastEopError                 { get; init; }
    public DateTimeOffset? LastCanaryAtUtc     { get; init; }
    public DateTimeOffset? LastSelfTestAtUtc   { get; init; }
    public bool   LastSelfTestOk               { get; init; }
    public string LastSelfTestSummary          { get; init; }

    // Sync state.
    public DateTimeOffset? LastSyncAtUtc       { get; init; }
    public bool   LastSyncOk                   { get; init; }
    public string LastSyncError                { get; init; }
    public bool   SyncFrozen                   { get; init; }
    public string GraphDeltaUsersLink          { get; init; }
    public string GraphDeltaGroupsLink         { get; init; }
    public int    RecipientCount               { get; init; }

    // Continuity Mode.
    public bool   ContinuityEmergencyActive             { get; init; }
    public DateTimeOffset? ContinuityEmergencyActivatedAtUtc { get; init; }
    public int    ContinuityAutoActivateMinutes         { get; init; }
    public int    ShadowRetentionDays                   { get; init; } = 30;
    public string ContinuityJournalToken                { get; init; } = "";
    public bool   ContinuityRequireMicrosoftIp          { get; init; } = true;
    public string ContinuityDkimSelector                { get; init; } = "nxfallback";

    public DateTimeOffset CreatedAtUtc         { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// CreatedAtUtc and UpdatedAtUtc each read the clock separately, so on a new record they can
    /// differ by a few ticks.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc         { get; init; } = DateTimeOffset.UtcNow;
}
