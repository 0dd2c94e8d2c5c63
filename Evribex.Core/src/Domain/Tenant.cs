namespace Evribex.Core.Domain;

/// <summary>
/// An isolated organisation: its domains, principals and defaults. Every store call is filtered
/// by tenant.
/// </summary>
public sealed record Tenant
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public required string Slug { get; init; }
    public required string Name { get; init; }
    public bool IsActive { get; init; } = true;
    public int MaxDomains { get; init; }
    public int MaxPrincipals { get; init; }
    public long QuotaBytes { get; init; }
    public string? BrandingLogoUrl { get; init; }
    public string? BrandingPrimaryColor { get; init; }
    /// <summary>Retention lock applied to mail of domains without their own policy.</summary>
    public BlobLockMode DefaultLockMode { get; init; }
    public int DefaultRetentionDays { get; init; }
    public int OutboundDailyLimit { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
