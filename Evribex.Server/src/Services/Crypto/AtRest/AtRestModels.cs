/*
 * Defines the data shapes for at-rest encryption: input records that carry optional key, settings,
 * test and policy values, and mutable classes that hold stored state. AtRestState holds the whole
 * block. It maps domain names and tenant ids to allow flags, and maps user and account ids to
 * per-user settings and account overrides. AtRestEligibility combines a policy verdict with an
 * account block into one CanEnable answer.
 */
namespace Evribex.Server.Services.Crypto.AtRest;

public sealed record AtRestKeyDto(string Source, string? Id = null, string? Data = null);

/// <summary>
/// Enabled and HideSubject are nullable, so a null can be told apart from false;
/// AcknowledgeNoDecrypt is a plain bool and is false when omitted.
/// </summary>
public sealed record AtRestSettingsDto(bool? Enabled = null, bool? HideSubject = null, bool AcknowledgeNoDecrypt = false);

public sealed record AtRestTestDto(bool Deliver = false);

public sealed record AtRestAdminPolicyDto(bool? AllowByDefault = null);

public sealed record AtRestScopePolicyDto(bool? Allow = null);

public sealed record AtRestAccountDto(
    bool? ArchiveObligation = null,
    bool? LegalHold = null,
    bool? AllowDespiteArchiving = null,
    bool AcknowledgeWarning = false,
    bool? ForceDisable = null,
    string? Note = null);

/// <summary>A user's at-rest preference, key, and encrypt-and-deliver state.</summary>
public sealed class AtRestUserSettings
{
    public bool Enabled { get; set; }
    public string Method { get; set; } = "smime";
    public string? KeySource { get; set; }
    public string? KeyData { get; set; }
    public string? Fingerprint { get; set; }
    public string? Label { get; set; }
    public DateTimeOffset? KeyNotAfter { get; set; }
    public bool HideSubject { get; set; }
    public DateTimeOffset? EnabledUtc { get; set; }
    public DateTimeOffset? DisabledUtc { get; set; }
    public DateTimeOffset? KeyTestedUtc { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset? LastErrorUtc { get; set; }
}

/// <summary>An account's compliance overrides.</summary>
public sealed class AtRestAccountOverride
{
    public bool ArchiveObligation { get; set; }
    public bool LegalHold { get; set; }
    public bool AllowDespiteArchiving { get; set; }
    public string? Note { get; set; }
    public string? ChangedBy { get; set; }
    /// <summary>
    /// Set when the object is constructed, so an override built without an explicit time carries
    /// its creation moment in UTC.
    /// </summary>
    public DateTimeOffset ChangedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>The at-rest-encryption block of the settings document.</summary>
public sealed class AtRestState
{
    /// <summary>
    /// A new state allows by default until this is set to false.
    /// </summary>
    public bool AllowByDefault { get; set; } = true;
    /// <summary>
    /// Keys use the default case-sensitive comparer, so "Example.com" and "example.com" are
    /// separate entries.
    /// </summary>
    public Dictionary<string, bool> Domains { get; set; } = new();
    public Dictionary<Guid, bool> Tenants { get; set; } = new();
    public Dictionary<Guid, AtRestUserSettings> Users { get; set; } = new();
    public Dictionary<Guid, AtRestAccountOverride> Accounts { get; set; } = new();
}

/// <summary>Presence policy + account compliance folded into one answer.</summary>
public sealed record AtRestEligibility(
    bool PolicyAllowed,
    string? PolicySource,
    string? BlockCode,
    string? BlockMessage,
    bool Overridden)
{
    /// <summary>True when policy allows and there is no block, or the block is overridden.</summary>
    public bool CanEnable => PolicyAllowed && (BlockCode is null || Overridden);
}
