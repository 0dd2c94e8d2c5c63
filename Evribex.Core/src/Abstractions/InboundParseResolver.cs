namespace Evribex.Core.Abstractions;

/// <summary>
/// Outcome of an inbound recipient match. The host control plane
/// persists inbound parse rules with these three modes; Evribex.Core
/// threads the resolution through the inbound receive pipeline so a
/// hosting product can apply receive-time vs queue-time logic.
/// </summary>
public enum InboundParseMatchMode
{
    /// <summary>Accept and route (queue-time fan-out to matching webhooks).</summary>
    CaptureAndRoute = 0,

    /// <summary>Accept and persist the message body durably without webhook fan-out.</summary>
    CaptureOnly,

    /// <summary>Drop at the SMTP RCPT phase with a 550.</summary>
    Drop,

    /// <summary>No route claims the recipient; normal delivery applies.</summary>
    NoMatch,

    /// <summary>A trap address: accepted and discarded before any recipient lookup.</summary>
    DiscardTrap,

    /// <summary>Accepted and discarded when no local recipient resolves.</summary>
    DiscardUnknown,
}

/// <summary>
/// Result of an <see cref="IInboundParseResolver"/> recipient match,
/// carrying the match mode and the <see cref="TenantId"/> /
/// <see cref="RouteId"/> pair of the matching rule.
/// </summary>
public sealed record InboundParseResolution(
    InboundParseMatchMode Mode,
    Guid TenantId,
    Guid RouteId);

/// <summary>
/// Optional resolver the receive pipeline asks once per inbound
/// RCPT recipient.
/// </summary>
public interface IInboundParseResolver
{
    /// <summary>
    /// Resolves the highest-precedence inbound parse rule for the
    /// supplied RCPT mailbox. Returns
    /// <see langword="null"/> when no rule matches the mailbox.
    /// </summary>
    ValueTask<InboundParseResolution?> ResolveAsync(
        string mailboxAddress,
        CancellationToken cancellationToken = default);
}
