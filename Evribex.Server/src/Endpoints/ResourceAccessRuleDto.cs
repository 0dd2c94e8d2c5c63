/*
 * Carries one rule as immutable positional data: an optional tenant, a viewer reference, target
 * references, category strings, an access string and a note.
 */
namespace Evribex.Server.Endpoints;

/// <summary>
/// Record equality compares the Targets and Categories lists by reference, not by their contents.
/// </summary>
public sealed record ResourceAccessRuleDto(
    Guid? TenantId,
    GalVisibilityRefDto Viewer,
    System.Collections.Generic.IReadOnlyList<GalVisibilityRefDto> Targets,
    System.Collections.Generic.IReadOnlyList<string> Categories,
    string Access,
    string Note);
