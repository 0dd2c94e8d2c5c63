namespace Evribex.Server.Mapi;

/// <summary>
/// Which MAPI-over-HTTP endpoint a request was routed to. <c>Emsmdb</c> is the mailbox /
/// message store endpoint; <c>Nspi</c> is the address-book endpoint.
/// </summary>
public enum MapiEndpointKind
{
    /// <summary>
    /// Emsmdb is member zero, so an unset value reads as Emsmdb.
    /// </summary>
    Emsmdb,
    Nspi
}
