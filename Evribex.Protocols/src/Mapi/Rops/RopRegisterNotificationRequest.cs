namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// Register for notifications about changes to specific objects contained in the store.
///  This request is the remote operation (ROP) that allows a client to create a notification subscription.
/// </summary>
public sealed record RopRegisterNotificationRequest : RopCreatingRequest
{
    /// <summary>
    /// Gets &amp;apos;NotificationTypes&amp;apos; (1 byte). Types of notifications to register for.
    /// </summary>
    public byte NotificationTypes { get; init; }

    /// <summary>
    /// Gets &amp;apos;WantWholeStore&amp;apos; (1 byte). An indication of whether the client wants to receive notifications of all notification types regarding all objects in the store.
    /// </summary>
    public bool WantWholeStore { get; init; }

    /// <summary>
    /// Gets &amp;apos;FID&amp;apos; or &amp;apos;eFID&amp;apos; (8 bytes). The FID/eFID identifying the folder information about which the client wishes to be notified. A value of 0x0000000000000000 indicates that
    ///  notifications specified by NotificationTypes can be sent for any folder in the store.
    /// </summary>
    public ulong FolderId { get; init; }

    /// <summary>
    /// Gets &amp;apos;MID&amp;apos; or &amp;apos;eMID&amp;apos; (8 bytes). The MID/eMID identifying the message information about which the client wishes to be notified. A value of 0x0000000000000000 indicates that
    ///  notifications specified by NotificationTypes can be sent for any message in the store.
    /// </summary>
    public ulong MessageId { get; init; }
}
