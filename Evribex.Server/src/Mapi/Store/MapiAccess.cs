using Evribex.Core.Domain;
namespace Evribex.Server.Mapi.Store;

/// <summary>
/// Access to a mailbox through MAPI, resolved to native <see cref="SharePermissions"/> — the
/// same model IMAP/WebDAV use. Delegates see only the folders they may visit, and mailbox
/// permissions apply to whole folders.
/// </summary>
public sealed class MapiAccess
{
    /// <summary>
    /// Full has no actor, so IsOwner is true and every check passes. Its grant source is null and
    /// is only invoked on the non-owner paths.
    /// </summary>
    public static readonly MapiAccess Full = new(null, null, null);

    /// <summary>
    /// The permissions that mean something on a whole folder. Other flags in a mail-folder grant
    /// are dropped.
    /// </summary>
    private const SharePermissions FolderRights =
        SharePermissions.Delegate | SharePermissions.Review | SharePermissions.Write | SharePermissions.Private;

    private readonly Func<IEnumerable<ShareGrant>>? _grants;

    private MapiAccess(Principal? actor, Principal? owner, Func<IEnumerable<ShareGrant>>? grants)
    {
        Actor = actor;
        Owner = owner;
        _grants = grants;
    }

    /// <summary>Delegate access: <paramref name="actor"/> opening <paramref name="owner"/>'s mailbox.</summary>
    public static MapiAccess ForDelegate(
        Principal actor,
        Principal owner,
        Func<IEnumerable<ShareGrant>> grants)
        => new(actor, owner, grants);

    public Principal? Actor { get; }
    public Principal? Owner { get; }
    public bool IsOwner => Actor is null;

    public SharePermissions Evaluate(ShareResourceKind kind, string resourceId)
    {
        if (IsOwner)
        {
            return SharePermissionEvaluator.Normalize(kind, SharePermissions.All);
        }
        // Grants are re-read through the delegate on every call, so grant changes take effect
        // without reopening the mailbox.
        return SharePermissionEvaluator.Evaluate(
            _grants!(), ShareActor.From(Actor!), Owner!.Id, Owner.TenantId, kind, resourceId);
    }

    /// <summary>Rights over the mailbox as a whole (its IPM subtree) — what the store root reports.</summary>
    public SharePermissions MailboxWide => Evaluate(ShareResourceKind.Mailbox, "*");

    /// <summary>True when the delegate holds any grant at all on this mailbox.</summary>
    public bool HasAnyGrant => IsOwner || _grants!()
        .Any(g => g.OwnerPrincipalId == Owner!.Id
            && g.Permissions != SharePermissions.None
            && SharePermissionEvaluator.MatchesActor(g, ShareActor.From(Actor!)));

    /// <summary>
    /// The grant namespace a MAPI folder lives in as a shared folder: mail folders ↔ IMAP mailbox
    /// grants, calendar/contacts collections ↔ WebDAV collection grants. Subtree/root
    /// containers key off the mailbox itself. Null = owner-private.
    /// </summary>
    public static (ShareResourceKind Kind, string ResourceId)? ResourceOf(MapiFolder f)
    {
        if (f is null)
        {
            return null;
        }

        switch (f.Source)
        {
            case MapiFolderSource.ImapMailbox when f.Mailbox is { } mbx:
                return (ShareResourceKind.Mailbox, mbx.Id.ToString("D"));

            case MapiFolderSource.DavCollection when f.Dav is { Kind: DavCollectionKind.Calendar } c:
                return (ShareResourceKind.Calendar, c.Slug);

            case MapiFolderSource.DavCollection when f.Dav is { Kind: DavCollectionKind.AddressBook } c:
                return (ShareResourceKind.AddressBook, c.Slug);
        }

        // Root and IPM subtree map to the mailbox-wide "*" grant. Every other folder not matched
        // above is owner-private (null).
        return f.Special switch
        {
            MapiSpecialFolder.Root or MapiSpecialFolder.IpmSubtree =>
                (ShareResourceKind.Mailbox, "*"),
            _ => null,
        };
    }

    /// <summary>
    /// Rights over one folder. Mail folders use their own grant, limited to folder rights;
    /// collections combine their grant with the mailbox-wide folder rights.
    /// </summary>
    public SharePermissions RightsOf(MapiFolder f)
    {
        if (IsOwner)
        {
            return SharePermissions.All;
        }
        var wide = MailboxWide & FolderRights;
        var where = ResourceOf(f);
        // Owner-private folders get only the mailbox-wide folder rights.
        if (where is not var (kind, resourceId))
        {
            return wide;
        }
        // A mail folder gets only its own grant, and mailbox-wide rights do not add to it. A
        // collection unions both. Example: mailbox-wide Review plus a calendar grant of Write
        // gives the calendar Review|Write, normalized for the calendar kind.
        return kind == ShareResourceKind.Mailbox
            ? Evaluate(kind, resourceId) & FolderRights
            : SharePermissionEvaluator.Normalize(kind, Evaluate(kind, resourceId) | wide);
    }

    public void Require(MapiFolder f, SharePermissions required)
    {
        if (IsOwner)
        {
            return;
        }
        // Every required flag must be held. Passing None always succeeds.
        if ((RightsOf(f) & required) != required)
        {
            throw new Emsmdb.RopException(0x80070005u); // ecAccessDenied
        }
    }

    /// <summary>
    /// Folder-list filter: a delegate sees exactly the folders it holds rights on.
    /// Ancestors are kept so the tree stays connected.
    /// </summary>
    public List<MapiFolder> Visible(List<MapiFolder> all)
    {
        if (IsOwner)
        {
            return all;
        }
        // ToDictionary throws if two folders share a Key.
        var byKey = all.ToDictionary(f => f.Key, StringComparer.Ordinal);
        var keep = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in all)
        {
            // Synthetic roots, the IPM subtree and non-IPM folders are always kept so the
            // hierarchy has its containers.
            var root = f.Source == MapiFolderSource.Special
                && (f.Special is MapiSpecialFolder.Root or MapiSpecialFolder.IpmSubtree || f.IsNonIpm);
            if (root || RightsOf(f) != SharePermissions.None)
            {
                // keep.Add returning false stops the walk at an already-kept ancestor. Each chain
                // is therefore walked at most once, and a ParentKey cycle cannot loop. A missing
                // parent also ends the walk.
                for (MapiFolder? cur = f; cur is not null && keep.Add(cur.Key);)
                {
                    cur = cur.ParentKey is null ? null : byKey.GetValueOrDefault(cur.ParentKey);
                }
            }
        }
        // Filters the input list, so the original folder order is preserved.
        return all.Where(f => keep.Contains(f.Key)).ToList();
    }
}
