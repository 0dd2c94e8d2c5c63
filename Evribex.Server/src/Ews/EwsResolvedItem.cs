using Evribex.Core.Domain;
using Evribex.Protocols.Ews;

namespace Evribex.Server.Ews;

/// <summary>
/// A resolved Exchange item, ready to serialise. Mail-backed items carry the
/// store meta; dav-backed items carry the WebDAV item. Either is set.
/// </summary>
public sealed record EwsResolvedItem(
    EwsItemKey Key,
    EwsFolder Folder,
    MailMessageMeta? Message,
    DavResourceItem? Dav)
{
    /// <summary>
    /// Derived from Key on every read, so copies made with a new Key stay consistent.
    /// </summary>
    public string Id => EwsIds.ItemId(Key);
}
