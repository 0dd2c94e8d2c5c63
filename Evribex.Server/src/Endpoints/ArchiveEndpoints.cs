/*
 * Immutable records that carry the data for archive requests: a list of message IDs, a folder's
 * Never flag, and per-user or per-scope archive settings whose optional fields can be null.
 */
namespace Evribex.Server.Endpoints;

/// <summary>Body of the per-message archive actions.</summary>
public sealed record ArchiveMessagesDto(IReadOnlyList<Guid> MessageIds);

public sealed record ArchiveNeverDto(Guid FolderId, bool Never);

public sealed record AdminUserArchiveDto(
    bool? Enabled, long? QuotaBytes, bool? PolicyEnabled, int? AgeDays, IReadOnlyList<string>? Inherit);

/// <summary>
/// Scope is a free-form string paired with ScopeId, and nothing in these records limits which
/// values it may take.
/// </summary>
public sealed record AdminArchiveDefaultsDto(
    string Scope, Guid ScopeId, bool AutoEnable,
    long? QuotaBytes, bool? PolicyEnabled, int? AgeDays, IReadOnlyList<string>? ExcludedSpecialUses);
