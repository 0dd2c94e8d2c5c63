/*
 * Request body record for creating or updating a share grant.
 */
namespace Evribex.Server.Endpoints;

public sealed record ShareGrantUpsertDto(string Kind, string ResourceId, string GranteeType, string Grantee, IReadOnlyList<string> Permissions, bool? SaveSentCopyToOwner = null, Guid? OwnerId = null);
