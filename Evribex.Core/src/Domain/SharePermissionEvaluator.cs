namespace Evribex.Core.Domain;

/// <summary>
/// Pure resolution of a predefined share role to effective rights. The owner of
/// a resource always has every right on it; other actors get the union of every
/// grant that covers the resource and matches the actor — after the per-resource
/// rights mask ("a role is a set of rights" as far as storage is concerned).
/// </summary>
public static class SharePermissionEvaluator
{
    /// <summary>The "whole resource kind" resource id.</summary>
    public const string AllResources = "*";

    /// <summary>Rights that exist on mailboxes (and, by default, mailbox folders).</summary>
    public const SharePermissions MailboxRights =
        SharePermissions.Read | SharePermissions.Write | SharePermissions.Delete
        | SharePermissions.SendOnBehalf | SharePermissions.SendAs | SharePermissions.Manage;

    /// <summary>Rights that exist on calendars/books/files/notes/tasks.</summary>
    public const SharePermissions CollectionRights =
        SharePermissions.FreeBusy | SharePermissions.Read | SharePermissions.Write
        | SharePermissions.Delete | SharePermissions.Manage;

    public const SharePermissions All = CollectionRights | SharePermissions.SendOnBehalf | SharePermissions.SendAs;

    /// <summary>
    /// Clamps a raw permission set to the rights that exist on the resource kind
    /// and enforces the implication rules (Write/Delete/Manage ⇒ Read;
    /// Read ⇒ FreeBusy on calendars).
    /// </summary>
    public static SharePermissions Normalize(ShareResourceKind kind, SharePermissions p)
    {
        // Every kind other than Mailbox gets CollectionRights, so SendAs and SendOnBehalf are
        // dropped on calendars, files and the like.
        SharePermissions kindRights = kind == ShareResourceKind.Mailbox ? MailboxRights : CollectionRights;
        p &= kindRights;
        if (kind != ShareResourceKind.Calendar)
        {
            // FreeBusy only exists on calendars.
            p &= ~SharePermissions.FreeBusy;
        }
        // Runs after clamping, so Read is implied only by rights that survived the mask.
        if ((p & (SharePermissions.Write | SharePermissions.Delete | SharePermissions.Manage)) != 0)
        {
            p |= SharePermissions.Read;
        }
        // Must follow the Read implication: Write alone on a calendar becomes Write|Read|FreeBusy,
        // while on a mailbox it becomes Write|Read.
        if (kind == ShareResourceKind.Calendar && p.HasFlag(SharePermissions.Read))
        {
            p |= SharePermissions.FreeBusy;
        }
        return p;
    }

    /// <summary>True when the grant applies to this actor (tenant-scoped either way).</summary>
    public static bool MatchesActor(ShareGrant grant, ShareActor actor)
    {
        // Checked before the grantee kind, so a grant from another tenant never applies, whatever
        // its GranteeId.
        if (grant.TenantId != actor.TenantId)
        {
            return false;
        }
        // An unrecognised grantee kind matches nobody.
        return grant.GranteeKind switch
        {
            ShareGranteeKind.Principal => grant.GranteeId == actor.PrincipalId,
            ShareGranteeKind.Domain => actor.DomainId is { } domainId && grant.GranteeId == domainId,
            ShareGranteeKind.Tenant => grant.GranteeId == actor.TenantId,
            _ => false,
        };
    }

    /// <summary>True when the grant covers this resource (kind match + id equal to the id or "*").</summary>
    public static bool CoversResource(ShareGrant grant, ShareResourceKind kind, string resourceId)
        => grant.Kind == kind
           && (grant.ResourceId == AllResources
               || string.Equals(grant.ResourceId, NormalizeResourceId(resourceId), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Effective rights for <paramref name="actor"/> on the given resource, given
    /// every grant on the domain. Owner ⇒ all rights; different tenant ⇒ none;
    /// otherwise the normalized union of matching covering grants.
    /// </summary>
    public static SharePermissions Evaluate(
        IEnumerable<ShareGrant> grants,
        ShareActor actor,
        Guid ownerPrincipalId,
        Guid ownerTenantId,
        ShareResourceKind kind,
        string resourceId)
    {
        // Tested before the tenant check, so the owner gets full rights on any kind. On a mailbox
        // that is MailboxRights, with no FreeBusy.
        if (actor.PrincipalId == ownerPrincipalId)
        {
            return Normalize(kind, All);
        }
        // Grants are never consulted across tenants.
        if (actor.TenantId != ownerTenantId)
        {
            return SharePermissions.None;
        }

        SharePermissions union = SharePermissions.None;
        foreach (ShareGrant grant in grants)
        {
            // Grants from other owners or tenants are skipped, so callers may pass every grant
            // they hold.
            if (grant.OwnerPrincipalId != ownerPrincipalId || grant.TenantId != ownerTenantId)
            {
                continue;
            }
            if (!CoversResource(grant, kind, resourceId) || !MatchesActor(grant, actor))
            {
                continue;
            }
            // Raw bits are combined and normalized once at the end. Write from one grant plus
            // Delete from another yields Write|Delete|Read.
            union |= grant.Permissions;
        }
        // With no matching grant this returns None.
        return Normalize(kind, union);
    }

    /// <summary>Normalizes a grant's resource id: null/blank → "*" (whole kind).</summary>
    public static string NormalizeResourceId(string? resourceId)
        => string.IsNullOrWhiteSpace(resourceId) ? AllResources : resourceId.Trim();

    /// <summary>Renders rights as JMAP-style boolean names (freeBusy, read, write, delete, sendOnBehalf, sendAs, manage).</summary>
    public static IReadOnlyList<string> ToNames(SharePermissions p)
    {
        // Seven is the number of right names; the output order is fixed.
        var list = new List<string>(7);
        if (p.HasFlag(SharePermissions.FreeBusy)) list.Add("freeBusy");
        if (p.HasFlag(SharePermissions.Read)) list.Add("read");
        if (p.HasFlag(SharePermissions.Write)) list.Add("write");
        if (p.HasFlag(SharePermissions.Delete)) list.Add("delete");
        if (p.HasFlag(SharePermissions.SendOnBehalf)) list.Add("sendOnBehalf");
        if (p.HasFlag(SharePermissions.SendAs)) list.Add("sendAs");
        if (p.HasFlag(SharePermissions.Manage)) list.Add("manage");
        return list;
    }

    /// <summary>Parses the JMAP-style rights names back to flags (unknown names ignored).</summary>
    public static SharePermissions FromNames(IEnumerable<string> names)
    {
        SharePermissions p = SharePermissions.None;
        // A null sequence yields None. Null entries are read as empty strings and add nothing.
        foreach (string name in names ?? [])
        {
            // Matching is trimmed and case-insensitive, so "SendAs" and " sendas " both parse to
            // SendAs. ToNames output reads back to the same flags.
            p |= (name ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "freebusy" => SharePermissions.FreeBusy,
                "read" => SharePermissions.Read,
                "write" => SharePermissions.Write,
                "delete" => SharePermissions.Delete,
                "sendonbehalf" => SharePermissions.SendOnBehalf,
                "sendas" => SharePermissions.SendAs,
                "manage" => SharePermissions.Manage,
                _ => SharePermissions.None,
            };
        }
        // The result is not clamped to any resource kind.
        return p;
    }
}
