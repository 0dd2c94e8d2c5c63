using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>
/// Values start at 1, so a default of 0 is not a valid kind.
/// </summary>
public enum AuxiliaryStoreKind { Archive = 1, PublicFolders = 2, OnlineArchive = Archive }

/// <summary>
/// Generalized file storage: each user's personal space plus team spaces.
/// Hierarchical, with a Recycle Bin, version history, usage figures and
/// change tracking. Access is governed per node by <see cref="FileRights"/>.
/// </summary>
public interface IFileStorageService
{
    // ListSpacesAsync: the caller's team spaces (by team membership);
    // personal space from GetPersonalSpaceAsync, never listed.
    Task<IReadOnlyList<FileSpaceAccess>> ListSpacesAsync(Principal actor, CancellationToken ct = default);
    // The owner's own personal space.
    Task<FileSpace> GetPersonalSpaceAsync(Principal owner, CancellationToken ct = default);
    Task<FileRights> GetRightsAsync(Principal actor, Guid spaceId, string path, CancellationToken ct = default);
    Task<FileNode> GetNodeAsync(Principal actor, Guid spaceId, string path, CancellationToken ct = default);
    Task<FileNode> GetNodeByIdAsync(Principal actor, Guid nodeId, CancellationToken ct = default);
    Task<IReadOnlyList<FileNode>> ListChildrenAsync(Principal actor, Guid spaceId, string path, CancellationToken ct = default);
    Task<Stream> OpenReadAsync(Principal actor, FileNode node, Guid? versionId = null, CancellationToken ct = default);
    /// <summary>Create-or-replace a file. Returns (node, created).</summary>
    Task<(FileNode Node, bool Created)> PutAsync(FileRequestContext ctx, Guid spaceId, string path, Stream content, FilePutOptions? options = null, CancellationToken ct = default);
    Task<FileNode> CreateFolderAsync(FileRequestContext ctx, Guid spaceId, string path, CancellationToken ct = default);
    /// <summary>Move/rename within or across spaces. Returns (node, created): true when the target did not exist before (201), false when it was replaced (204).</summary>
    Task<(FileNode Node, bool Created)> MoveAsync(FileRequestContext ctx, Guid spaceId, string path, Guid targetSpaceId, string targetPath, bool overwrite, CancellationToken ct = default);
    /// <summary>Copy within or across spaces. Returns (node, created) like MoveAsync.</summary>
    Task<(FileNode Node, bool Created)> CopyAsync(FileRequestContext ctx, Guid spaceId, string path, Guid targetSpaceId, string targetPath, bool overwrite, bool recursive = true, CancellationToken ct = default);
    Task DeleteAsync(FileRequestContext ctx, Guid spaceId, string path, CancellationToken ct = default);
    /// <summary>
    /// Changes come back in batches of at most maxChanges, 500 unless given, counted from
    /// sinceState.
    /// </summary>
    Task<FileChanges> GetChangesAsync(Principal actor, Guid spaceId, long sinceState, int maxChanges = 500, CancellationToken ct = default);
    // Recycle Bin
    Task<IReadOnlyList<FileNode>> ListTrashAsync(Principal actor, Guid spaceId, CancellationToken ct = default);
    Task<FileNode> RestoreFromTrashAsync(FileRequestContext ctx, Guid spaceId, Guid trashId, CancellationToken ct = default);
    Task<int> PurgeTrashAsync(FileRequestContext ctx, Guid spaceId, Guid? trashId, CancellationToken ct = default);
    // Version history
    Task<IReadOnlyList<FileVersion>> ListVersionsAsync(Principal actor, Guid spaceId, string path, CancellationToken ct = default);
    Task<FileNode> RestoreVersionAsync(FileRequestContext ctx, Guid spaceId, string path, Guid versionId, CancellationToken ct = default);
    /// <summary>
    /// Unlike the other queries, this takes no Principal.
    /// </summary>
    Task<FileUsage> GetUsageAsync(Guid spaceId, CancellationToken ct = default);
}

/// <summary>
/// Starts at 1, so a default FileSpaceKind of 0 names neither Personal nor Team.
/// </summary>
public enum FileSpaceKind { Personal = 1, Team = 2, Account = Personal, Shared = Team, Grant = Team }

/// <summary>
/// Rights combine bitwise: Read|Write is 3, and All is 15 (1|2|4|8).
/// </summary>
[Flags]
public enum FileRights
{
    None = 0, Read = 1, Write = 2, Delete = 4, Manage = 8, All = Read | Write | Delete | Manage,

    // Other names the callers use for the same rights.
    AddChild = Write, AddChildren = Write, Modify = Write,
    Admin = Manage, CanManage = Manage, Share = Manage, Secret = Manage,
    Full = All,
}

/// <summary>
/// No explicit values, so NotFound is 0 and a default FileErrorCode reads as NotFound; reordering
/// members changes their numbers.
/// </summary>
public enum FileErrorCode
{
    NotFound, Forbidden, Conflict, AlreadyExists, PreconditionFailed,
    QuotaExceeded, TooLarge, Locked, InvalidName, Malware, LegalHold, Disabled, BadRequest,
    // Codes of their own (also 403), so that Forbidden keeps its own wire name.
    UserBanned, HostBlocked, QuotaReservationRequired,
}
