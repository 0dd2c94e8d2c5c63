namespace Evribex.Server.Services;

/// <summary>
/// Scope and authority settings of an API key.
/// </summary>
public sealed class ApiKeyScopeEntry
{
    public ApiKeyScopeEntry()
    {
    }

    /// <summary>Key id.</summary>
    public Guid KeyId { get; set; }

    /// <summary>
    /// Authority mode: <c>machine</c>, <c>user</c> or <c>tenant</c>. Missing in old objects
    /// (deserialize default) means <c>user</c>.
    /// </summary>
    public string Mode { get; set; } = "user";

    /// <summary>
    /// Tenant-wide keys only (<c>tenant</c>): optional domain restriction; null is tenant-wide.
    /// </summary>
    public Guid? DomainId { get; set; }

    /// <summary>The delegated user (<c>act-as</c>); null for machine and tenant keys.</summary>
    public Guid? UserId { get; set; }

    /// <summary>
    /// True when the key is allowed privileged act-as.
    /// </summary>
    public bool AllowPrivilegedActAs { get; set; }

    /// <summary>
    /// Assigned scopes such as <c>calendar.write</c>, <c>config.read</c>, <c>deploy.restore</c>.
    /// Empty when nothing was assigned.
    /// </summary>
    public List<string> Scopes { get; set; } = new();

    /// <summary>
    /// Exact origins ("scheme://host[:port]") the key may be used from in a browser.
    /// </summary>
    public List<string> AllowedOrigins { get; set; } = new();

    public string CreatedBy { get; set; } = string.Empty;

    /// <summary>
    /// Both timestamps default to construction time, so an object read without these fields gets
    /// its load time.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>True for a tenant-wide key.</summary>
    public bool IsTenantMode => Mode == "tenant";
}
