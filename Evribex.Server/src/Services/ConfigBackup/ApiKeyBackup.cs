using Evribex.Core.Domain;

namespace Evribex.Server.Services.ConfigBackup;

/// <summary>
/// Exported shape of a personal API key and its app passwords
/// (spec → backups.md §2.2).
/// </summary>
public sealed record ApiKeyBackup(
    Guid Id,
    Guid TenantId,
    Guid? DomainId,
    string Name,
    string DisplayName,
    AdminRole Role,
    bool Active,
    List<AppPassword> Tokens);
