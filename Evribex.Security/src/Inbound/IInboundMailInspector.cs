namespace Evribex.Security.Inbound;

/// <summary>
/// Outcome of inbound inspection. TempFailGreylist asks the sender to retry later, while
/// RejectPermanent refuses the message outright.
/// </summary>
/// <remarks>
/// Two declarations of this enum were joined here. Names that meant the same outcome share one
/// value: RejectPermanent is Reject, DeliverToJunk is Quarantine, Defer is TempFailGreylist and
/// Hold is HoldForChallenge (the names the delivery pipeline reads).
/// </remarks>
public enum InboundDisposition
{
    /// <summary>Accept and store the message.</summary>
    Accept,
    /// <summary>Reject at SMTP time.</summary>
    Reject,
    /// <summary>Accept but mark as spam (folder level).</summary>
    SpamRejected,
    /// <summary>Quarantine for manual review.</summary>
    Quarantine,
    TempFailGreylist,
    HoldForChallenge,
    RejectPermanent = Reject,
    DeliverToJunk = Quarantine,
    Defer = TempFailGreylist,
    Hold = HoldForChallenge
}
