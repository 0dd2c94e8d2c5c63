/*
 * Records for a request to share an owner's resource with a grantee, and for its outcome: either a
 * grant or an error code and message.
 */
namespace Evribex.Server.Services;
public sealed record ShareGrantRequest(Guid OwnerPrincipalId, Evribex.Core.Domain.ShareResourceKind Kind, string ResourceId, Evribex.Core.Domain.ShareGranteeKind GranteeKind, Guid GranteeId, Evribex.Core.Domain.SharePermissions Permissions, bool SaveSentCopyToOwner = true, bool IncludeSubtree = true);
public sealed record ShareGrantResult(bool Succeeded, Evribex.Core.Domain.ShareGrant? Grant, string? ErrorCode = null, string? ErrorMessage = null);
