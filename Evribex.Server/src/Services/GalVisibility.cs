/*
 * Describes cross-tenant directory visibility, where each rule maps one viewer anchor to a list of
 * target anchors, and each anchor is a typed id of an account, domain, or tenant.
 */
namespace Evribex.Server.Services;

/// <summary>A visibility-rule anchor: a user account, domain, or tenant.</summary>
public sealed class GalVisibilityRef
{
    public const string Account = "account";
    public const string Domain = "domain";
    public const string Tenant = "tenant";
    public static readonly string[] Types = [Account, Domain, Tenant];

    public string Type { get; set; } = Account;
    public Guid Id { get; set; }

    /// <summary>
    /// The type strings are compared case-sensitively, so "Tenant" and "tenant" with the same id do
    /// not match.
    /// </summary>
    public bool SameAs(GalVisibilityRef other) => Type == other.Type && Id == other.Id;
}

/// <summary>A cross-tenant GAL visibility rule: viewer anchor -> target anchors.</summary>
public sealed class GalVisibilityRule
{
    /// <summary>
    /// Version 7 GUIDs begin with a timestamp, so new rule ids sort roughly by creation time.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public GalVisibilityRef Viewer { get; set; } = new();
    public List<GalVisibilityRef> Targets { get; set; } = [];
    public Guid TenantId { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string? CreatedBy { get; set; }
}
