namespace Evribex.Server.Services;

/// <summary>Per-tenant GAL on/off setting.</summary>
public sealed class DirectorySettings
{
    /// <summary>Tenant id -> is that tenant's directory published (searchable) to other tenants?</summary>
    public Dictionary<Guid, bool> TenantGalEnabled { get; set; } = [];

    /// <summary>
    /// Keyed by domain id, the domain-level counterpart of TenantGalEnabled; a domain with no entry
    /// has no stored setting.
    /// </summary>
    public Dictionary<Guid, bool> DomainGalEnabled { get; set; } = [];
    public Dictionary<Guid, DirectoryProfile> Profiles { get; set; } = [];
    public List<GalVisibilityRule> VisibilityRules { get; set; } = [];
    public List<ResourceAccessRule> ResourceRules { get; set; } = [];
}
