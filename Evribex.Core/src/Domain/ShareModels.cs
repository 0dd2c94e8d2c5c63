namespace Evribex.Core.Domain;

/// <summary>
/// An owner's grant of permissions on one resource to a grantee (principal,
/// domain, or whole tenant). <see cref="ResourceId"/> "*" means every resource
/// of <see cref="Kind"/>. Stored per tenant; a grant never crosses tenants.
/// </summary>
public sealed record ShareGrant
{
    /// <summary>
    /// Version 7 ids are time-ordered, so newer grants sort after older ones by id.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public required Guid TenantId { get; init; }
    /// <summary>The principal who owns (grants on) the resource.</summary>
    public required Guid OwnerPrincipalId { get; init; }
    public required ShareResourceKind Kind { get; init; }
    /// <summary>The resource id; "*" = all resources of <see cref="Kind"/>.</summary>
    public string ResourceId { get; init; } = SharePermissionEvaluator.AllResources;
    public required ShareGranteeKind GranteeKind { get; init; }
    /// <summary>
    /// Read according to GranteeKind: a principal id, a domain id, or the tenant's own id for a
    /// whole-tenant grant.
    /// </summary>
    public required Guid GranteeId { get; init; }
    /// <summary>
    /// Stored as given; evaluation clamps it to the rights that exist on Kind.
    /// </summary>
    public SharePermissions Permissions { get; init; } = SharePermissions.None;
    /// <summary>Mailbox "send as": also save the owner's copy in their Sent Items.</summary>
    public bool SaveSentCopyToOwner { get; init; } = true;
    /// <summary>A folder grant also covers the folders below it; false limits it to the folder itself.</summary>
    public bool IncludeSubtree { get; init; } = true;
    public Guid? CreatedByPrincipalId { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>The actor an access check is evaluated for (JMAP-style target principal).</summary>
public readonly record struct ShareActor(Guid PrincipalId, Guid TenantId, Guid? DomainId)
{
    /// <summary>
    /// An actor with no DomainId never matches a domain grant.
    /// </summary>
    public static ShareActor From(Principal p) => new(p.Id, p.TenantId, p.DomainId);
}

/// <summary>
/// One resource an owner has shared, as listed under the grantee's
/// directory/shared/{owner}/{kind}/{resourceId}.
/// </summary>
public sealed record SharedResource(
    Guid OwnerPrincipalId,
    string OwnerAddress,
    string OwnerDisplayName,
    ShareResourceKind Kind,
    string ResourceId,
    SharePermissions Permissions);

/// <summary>
/// Mailbox "send as" resolution: the send identity plus the owner's preference
/// for where the sent copy is saved.
/// </summary>
public sealed record SendDelegation(
    Principal Owner,
    string FromAddress,
    SendDelegationMode Mode,
    bool SaveSentCopyToOwner);
