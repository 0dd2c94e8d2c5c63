namespace Evribex.Security.Inbound;

public interface IInboundMailInspector
{
    Task<InboundInspectionResult> InspectAsync(InboundInspectionContext context, CancellationToken cancellationToken = default);
}

/// <summary>
/// Outcome of inbound inspection. TempFailGreylist asks the sender to retry later, while
/// RejectPermanent refuses the message outright.
/// </summary>
public enum InboundDisposition
{
    Accept,
    DeliverToJunk,
    TempFailGreylist,
    RejectPermanent,
    HoldForChallenge
}
