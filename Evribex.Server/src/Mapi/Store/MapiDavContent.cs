/*
 * Groups an item's properties, recipients and attachments, each attachment a property bag plus
 * bytes.
 */
using Evribex.Protocols.Mapi;
using Evribex.Server.Mapi.Emsmdb;

namespace Evribex.Server.Mapi.Store;

public sealed record MapiDavContent(
    PropertyBag Props,
    List<MapiRecipient> Recipients,
    List<(PropertyBag props, byte[] bytes)> Attachments)
{
    /// <summary>
    /// Defaults to an empty list if not set.
    /// </summary>
    public List<(PropertyBag embeddedProps, PropertyBag embeddedRecipient)> Exceptions { get; init; } =
        new();
}
