/*
 * Immutable request records that pair one viewer reference with target references, optionally
 * scoped by tenant.
 */
namespace Evribex.Server.Endpoints;

public sealed record GalVisibilityRuleDto(
    Guid? TenantId,
    GalVisibilityRefDto Viewer,
    IReadOnlyList<GalVisibilityRefDto> Targets,
    string Note);

public sealed record GalVisibilityRefDto(
    string Type,
    Guid? Id,
    string Value);
