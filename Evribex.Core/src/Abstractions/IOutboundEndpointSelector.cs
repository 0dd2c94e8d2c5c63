namespace Evribex.Core.Abstractions;

/// <summary>
/// Chooses which local IP binding carries an outbound delivery.
/// </summary>
public interface IOutboundEndpointSelector
{
    /// <summary>
    /// Resolve the IP egress for the tenant / sender-address / destination-domain pair,
    /// optionally for a specific queue item.
    /// </summary>
    OutboundIpBinding SelectBinding(Guid? tenantId, string senderAddress, string destDomain, Guid? queueItemId = null);
}
