/*
 * Immutable request records for restore policy settings, browse filters with limit and offset, and
 * self-restore ids; every member is nullable, so any may be omitted.
 */
namespace Evribex.Server.Endpoints;

public sealed record RestorePolicyUpdateDto(bool? SelfServiceEnabled, int? SelfServiceDays, int? RecoverableItemsDays);

public sealed record RestoreDomainPolicyDto(bool? SelfServiceEnabled, int? SelfServiceDays);

public sealed record RestoreBrowseDto(string? Source, string? Account, string? PointId, DateTimeOffset? AsOfUtc, string? Folder, string? Q, string? Kind, int? Limit, int? Offset, string? BackupPassphrase);

/// <summary>
/// Ids may be null as well as empty.
/// </summary>
public sealed record SelfRestoreRequestDto(List<string>? Ids);
