namespace Evribex.Core.Abstractions;

/// <summary>
/// Operator mail-flow rules read by the delivery paths: the system Sieve script run on inbound
/// mail before the recipient's own, and the outbound disclaimer for a sender domain.
/// </summary>
public interface ITransportRulesProvider
{
    /// <summary>The operator's inbound system Sieve script, or null when none is set.</summary>
    string? GetInboundSystemSieveScript();

    /// <summary>
    /// The disclaimer to add to a message from <paramref name="senderDomain"/>; <c>inject</c> is
    /// false (with empty texts) when none applies.
    /// </summary>
    (bool inject, string text, string html) ResolveOutboundDisclaimer(string? senderDomain, bool allRecipientsInternal);
}
