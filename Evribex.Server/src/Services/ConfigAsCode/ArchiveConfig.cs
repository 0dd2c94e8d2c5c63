namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>The archive section of the config document: default settings per tenant slug and (locally wins) domain.</summary>
public sealed class ArchiveConfig
{
    /// <summary>
    /// Keys are compared case-insensitively. For the same setting, a domain entry takes precedence
    /// over its tenant's entry.
    /// </summary>
    public Dictionary<string, ArchiveDefaultsSpec> Tenants { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, ArchiveDefaultsSpec> Domains { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>The archive defaults for one tenant/domain (all null/false = not configured).</summary>
public sealed class ArchiveDefaultsSpec
{
    /// <summary>
    /// This is not nullable, so false cannot be told apart from "not configured".
    /// </summary>
    public bool AutoEnable { get; set; }
    public long? QuotaMb { get; set; }
    public bool? PolicyEnabled { get; set; }
    public int? AgeDays { get; set; }
    public List<string>? ExcludedSpecialUses { get; set; }
}
