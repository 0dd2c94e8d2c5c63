/*
 * Immutable record pairing a space id, member kind, grantee id and file rights, compared by value.
 */
namespace Evribex.Storage.Files;

public sealed record FileSpaceMember(Guid SpaceId, FileSpaceMemberKind Kind, Guid GranteeId, Core.Abstractions.FileRights Rights);
