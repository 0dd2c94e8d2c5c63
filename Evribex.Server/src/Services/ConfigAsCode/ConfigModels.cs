/*
 * Holds the options passed into a config-as-code run and the result of applying a plan, with
 * applied items, error and rollback errors.
 */
namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// Every parameter has a default, so callers set only the options they need.
/// </summary>
public sealed record ConfigRunOptions(
    bool Prune = false,
    bool Force = false,
    IReadOnlyCollection<string>? Areas = null,
    IReadOnlyDictionary<string, string>? SuppliedSecrets = null,
    Guid? CallerKeyId = null,
    Guid? TenantScope = null);

public sealed class ConfigApplyResult
{
    public required ConfigPlan Plan { get; init; }
    public bool Ok { get; set; }
    public bool RolledBack { get; set; }
    public List<string> Applied { get; } = new();
    public string? Error { get; set; }
    public List<string> RollbackErrors { get; } = new();
}
