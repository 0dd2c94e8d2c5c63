using Evribex.Core.Domain;

namespace Evribex.Server.Endpoints;

public static partial class ScimEndpoints
{
    /// <summary>
    /// Deleted as SCIM sees it: removed for good, or in the grace period a SCIM DELETE starts
    /// (its identity link missing since a date and disabled at the source, see MarkDeletedAsync).
    /// </summary>
    private static bool IsScimDeleted(Svc svc, Principal p) =>
        p.DeletedAtUtc is not null
        || svc.Identity.GetLink(p.Id) is { MissingSinceUtc: not null, SourceDisabled: true };
}
