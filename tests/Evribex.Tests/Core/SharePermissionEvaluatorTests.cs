/*
 * Checks how SharePermissionEvaluator.Evaluate combines share grants for an actor. Grants to the
 * actor's domain and tenant add up. A grant stored under another tenant is ignored even when it
 * names the actor. Implied rights are added, and a grant applies only to its own resource id. An
 * owner with no grants still gets the full mailbox rights.
 */
using Evribex.Core.Domain;
using Xunit;

namespace Evribex.Tests.Core;

public class SharePermissionEvaluatorTests
{
    [Fact]
    public void Evaluate_unions_matching_grants_of_the_owners_tenant_and_applies_the_implications()
    {
        var tenant = Guid.NewGuid();
        var domain = Guid.NewGuid();
        var owner = Guid.NewGuid();
        var actor = new ShareActor(Guid.NewGuid(), tenant, domain);
        ShareGrant Grant(ShareGranteeKind kind, Guid granteeId, SharePermissions permissions, Guid? grantTenant = null) => new()
        {
            TenantId = grantTenant ?? tenant,
            OwnerPrincipalId = owner,
            Kind = ShareResourceKind.Calendar,
            ResourceId = "work",
            GranteeKind = kind,
            GranteeId = granteeId,
            Permissions = permissions,
        };
        var grants = new[]
        {
            Grant(ShareGranteeKind.Domain, domain, SharePermissions.Write),
            Grant(ShareGranteeKind.Tenant, tenant, SharePermissions.Delete | SharePermissions.SendAs),
            // Another tenant's grant naming the actor must never count.
            Grant(ShareGranteeKind.Principal, actor.PrincipalId, SharePermissions.Manage, Guid.NewGuid()),
        };

        // The grants were made for "work", so asking for "WORK" shows that the resource id is
        // matched regardless of case.
        var calendar = SharePermissionEvaluator.Evaluate(grants, actor, owner, tenant, ShareResourceKind.Calendar, "WORK");

        // Write/Delete imply Read, Read implies FreeBusy on a calendar; SendAs does not exist there.
        Assert.Equal(SharePermissions.FreeBusy | SharePermissions.Read | SharePermissions.Write | SharePermissions.Delete, calendar);
        Assert.Equal(SharePermissions.None, SharePermissionEvaluator.Evaluate(grants, actor, owner, tenant, ShareResourceKind.Calendar, "home"));
        // Here the actor is the owner and the grant list is empty, so the mailbox rights come from
        // ownership alone.
        Assert.Equal(SharePermissionEvaluator.MailboxRights,
            SharePermissionEvaluator.Evaluate([], new ShareActor(owner, tenant, null), owner, tenant, ShareResourceKind.Mailbox, "*"));
    }
}
