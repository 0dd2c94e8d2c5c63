namespace Evribex.Server.Services.Identity;

/// <summary>Everything provisioning needs to know about the target tenant.</summary>
public sealed record ProvisioningContext(
    Guid SourceId,
    string Kind,
    Guid TenantId,
    IReadOnlyList<Guid> DomainIds,
    bool AdoptExistingByEmail,
    int DefaultQuotaMb = 5 * 1024);
