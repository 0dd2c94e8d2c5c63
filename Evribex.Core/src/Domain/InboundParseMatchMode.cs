namespace Evribex.Core.Domain;

/// <summary>
/// Outcome of matching an envelope recipient against inbound parse routes.
/// </summary>
public enum InboundParseMatchMode
{
    /// <summary>No route claims this recipient; fall through to normal delivery.</summary>
    None = 0,

    /// <summary>Matched route wants the webhook only, no stored copy.</summary>
    WebhookOnly = 1,

    /// <summary>Matched route wants both the webhook and normal mailbox delivery.</summary>
    StoreAndWebhook = 2,
}
