using System;
using System.Globalization;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Ews;

public enum EwsItemIdKind
{
    Message,
    Dav,
    /// <summary>
    /// Any key of this kind must carry OccurrenceUtc, because Raw reads its UtcTicks without a null
    /// check. AsOccurrence sets both together and stores the time in UTC.
    /// </summary>
    Occurrence,
}

// The identity carried inside an EWS ItemId: either a stored message or a DAV
// collection entry, optionally narrowed to a single occurrence.
public sealed record EwsItemKey(
    EwsItemIdKind Kind,
    Guid MessageId = default,
    Guid OwnerId = default,
    DavCollectionKind DavKind = default,
    string Slug = "",
    string Href = "",
    DateTimeOffset? OccurrenceUtc = null)
{
    /// <summary>
    /// The DAV fields keep their defaults, so Raw gives "msg:" plus the id in N format: 32 hex
    /// digits, no hyphens.
    /// </summary>
    public static EwsItemKey ForMessage(Guid id) => new(EwsItemIdKind.Message, id);

    public static EwsItemKey ForDav(Guid ownerId, DavCollectionKind kind, string slug, string href) =>
        new(EwsItemIdKind.Dav, OwnerId: ownerId, DavKind: kind, Slug: slug, Href: href);

    // An occurrence of a recurring master: the same item it was produced from, narrowed
    // to one instance.
    public EwsItemKey AsOccurrence(DateTimeOffset originalStartUtc) =>
        this with
        {
            Kind = EwsItemIdKind.Occurrence,
            OccurrenceUtc = originalStartUtc.ToUniversalTime(),
        };

    // The item this key names once any occurrence narrowing is set aside.
    public EwsItemKey Master => this with
    {
        Kind = Kind == EwsItemIdKind.Message || MessageId != default ? EwsItemIdKind.Message : EwsItemIdKind.Dav,
        OccurrenceUtc = null,
    };

    /// <summary>
    /// Built only from OwnerId, DavKind and Slug. For a message key these are the default Guid, the
    /// default kind and an empty slug.
    /// </summary>
    public EwsFolderKey Folder => EwsFolderKey.ForDav(OwnerId, DavKind, Slug);

    // A plain text form of the key.
    public string Raw => Kind switch
    {
        EwsItemIdKind.Message => $"msg:{MessageId:N}",
        EwsItemIdKind.Dav => $"dav:{OwnerId:N}:{(int)DavKind}:{Slug}:{Href}",
        _ => $"occ:{OwnerId:N}:{(int)DavKind}:{Slug}:{OccurrenceUtc!.Value.UtcTicks.ToString(CultureInfo.InvariantCulture)}:{Href}",
    };
}
