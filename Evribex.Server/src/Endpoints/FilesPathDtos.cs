/*
 * Immutable request records for file endpoints, each keyed by a space Guid, carrying paths plus
 * transfer targets, rename, trash, version or sharing details.
 */
namespace Evribex.Server.Endpoints;

public sealed record FilePathRequestDto(Guid Space, string Path);

public sealed record FileDeleteRequestDto(Guid Space, List<string> Paths);

/// <summary>
/// Overwrite defaults to false when the caller leaves it out.
/// </summary>
public sealed record FileTransferRequestDto(Guid Space, string Path, Guid? TargetSpace, string TargetPath, bool Overwrite = false);

public sealed record FileRenameRequestDto(Guid Space, string Path, string NewName);

public sealed record FileTrashRequestDto(Guid Space, Guid? TrashId);

public sealed record FileVersionRestoreDto(Guid Space, string Path, Guid VersionId);

public sealed record FileShareUpsertDto(Guid Space, string Path, string GranteeType, string Grantee, List<string> Permissions);
