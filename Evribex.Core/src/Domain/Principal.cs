namespace Evribex.Core.Domain;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// A local account. Optionally belongs to a domain (NULL domain_id = tenant
/// administrator, who may manage every domain in the tenant). Type decides which
/// mail protocols the account may use.
/// </summary>
public sealed record Principal
{
    /// <summary>
    /// Defaults to a fresh version-7 GUID, whose leading bits are a timestamp, so ids created later
    /// sort later. A with-expression copies the existing Id rather than generating a new one.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public required Guid TenantId { get; init; }
    public Guid? DomainId { get; init; }
    public PrincipalType Type { get; init; } = PrincipalType.User;
    public AdminRole Role
    {
        get => _role;
        // Every explicit assignment, including one inside a with-expression, passes through
        // AdminRoles.Normalize, so the field only holds its output. A principal created without
        // setting Role keeps default(AdminRole), which Normalize never sees.
        init => _role = AdminRoles.Normalize(value);
    }
    private readonly AdminRole _role;
    public required string Name { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string PasswordPhc { get; init; }
    /// <summary>
    /// TOTP seed, Base32 (RFC 4648). Empty means TOTP is disabled for this principal.
    /// </summary>
    public string TotpSecret { get; init; }
    public bool IsActive { get; init; } = true;
    /// <summary>
    /// Default quota is 5 GiB: 5 × 1024 × 1024 × 1024 = 5,368,709,120 bytes. The value exceeds
    /// int.MaxValue, so it must stay a long.
    /// </summary>
    public long QuotaBytes { get; init; } = 5368709120L;
    public long UsedBytes { get; init; }
    public int OutboundDailyLimit { get; init; } = 500;
    public bool IsBulkExempt { get; init; }
    /// <summary>Forward mail to this address (empty = none).</summary>
    public string ForwardAddress { get; init; }
    /// <summary>Keep a copy in the mailbox when forwarding.</summary>
    public bool ForwardKeepOriginal { get; init; } = true;
    /// <summary>Out-of-office auto-reply is on.</summary>
    public bool VacationEnabled { get; init; }
    /// <summary>Subject line of the vacation auto-reply (empty = default).</summary>
    public string VacationSubject { get; init; } = string.Empty;
    /// <summary>Body of the vacation auto-reply.</summary>
    public string VacationBody { get; init; } = string.Empty;
    /// <summary>When the auto-reply should start (null = immediately when enabled).</summary>
    public DateTimeOffset? VacationStartsAtUtc { get; init; }
    /// <summary>When the vacation reply expires/ends (null = until disabled).</summary>
    public DateTimeOffset? VacationExpiresAtUtc { get; init; }
    /// <summary>Master-account outgoing signature (HTML); empty = none.</summary>
    public string SignatureHtml { get; init; } = string.Empty;
    /// <summary>Master-account outgoing signature (plain text); empty = none.</summary>
    public string SignatureText { get; init; } = string.Empty;
    /// <summary>Distribution list delivery: everyone, or only specific senders.</summary>
    public DistributionListMode ListMode { get; init; }
    /// <summary>Newline/comma separated senders for SpecificSenders or SpecificNoExpansion mode.</summary>
    public string ListSpecificSender { get; init; }
    public string PublicEncryptionKeyPem { get; init; }
    public DateTimeOffset? LastLogonAtUtc { get; init; }
    /// <summary>
    /// Soft-delete timestamp. Normal account lists and lookups skip
    /// <see cref="IsDeleted"/> rows until retention purge removes them.
    /// </summary>
    public DateTimeOffset? DeletedAtUtc { get; init; }
    /// <summary>
    /// Set from the clock when the record is constructed; copies made with a with-expression keep
    /// the original timestamp.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The secret-bearing projection of this record, for persistence and backup
    /// ONLY. It is excluded from JSON serialization.
    /// </summary>
    [JsonIgnore]
    public PrincipalStoredState StoredState { get; init; } = PrincipalStoredState.None;
}
