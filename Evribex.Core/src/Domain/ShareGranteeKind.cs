namespace Evribex.Core.Domain;

/// <summary>Who a <see cref="ShareGrant"/> is given to; see <see cref="ShareGrant.GranteeId"/>.</summary>
public enum ShareGranteeKind
{
    /// <summary>One principal.</summary>
    Principal = 0,

    /// <summary>Every principal of one domain.</summary>
    Domain = 1,

    /// <summary>The whole tenant.</summary>
    Tenant = 2,

    /// <summary>Members of a group principal.</summary>
    Group = 3,

    // Other names the callers use for the same grantees.
    User = Principal,
    Department = Domain,
    Organization = Tenant,
    Anyone = Tenant,
}
