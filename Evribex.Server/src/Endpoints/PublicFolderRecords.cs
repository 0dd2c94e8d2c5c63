/*
 * Immutable records carry public folder data: a post's subject and body, the fields for creating
 * and updating a folder, and grantee-role permission pairs nested inside updates.
 */
namespace Evribex.Server.Endpoints;

public sealed record PublicFolderPostDto(string Subject, string Body);

public sealed record PublicFolderCreateDto(string Name, string Type, Guid? ParentId, string? DefaultRole = null);

public sealed record PublicFolderPermissionDto(string Grantee, string Role);

public sealed record PublicFolderUpdateDto(string Name, Guid? ParentId, long? QuotaBytes, string? DefaultRole, IReadOnlyList<PublicFolderPermissionDto>? Permissions, string? MailAddress);
