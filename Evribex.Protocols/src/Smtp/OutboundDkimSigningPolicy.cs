using System.IO;
using System.Linq;
using MimeKit;

namespace Evribex.Protocols.Smtp;

/// <summary>
/// Decides whether evribex may add an outbound DKIM-Signature: the newest
/// Received header must not mark an unauthenticated session, and the single
/// RFC5322.From must be aligned with the signing domain.
/// </summary>
public static class OutboundDkimSigningPolicy
{
    /// <summary>
    /// Text that marks a Received header stamped for a session that did not
    /// authenticate. A message whose topmost Received header carries it is not
    /// signed.
    /// </summary>
    public const string UnauthenticatedReceivedMarker = "(evribex ESMTP)";

    /// <summary>
    /// True when <paramref name="rawMessage"/>'s topmost Received header does not
    /// carry <see cref="UnauthenticatedReceivedMarker"/> and it has a single
    /// parseable From header whose mailbox domains are all relaxed-aligned with
    /// <paramref name="signingDomain"/> (exact / subdomain / parent-domain match,
    /// case-insensitive).
    /// </summary>
    public static bool ShouldSign(byte[] rawMessage, string signingDomain)
    {
        // Null, empty or blank input is never signed.
        if (rawMessage is null || rawMessage.Length == 0 || string.IsNullOrWhiteSpace(signingDomain))
            return false;

        HeaderList headers;
        try
        {
            using var ms = new MemoryStream(rawMessage, writable: false);
            headers = HeaderList.Load(ms);
        }
        catch (FormatException)
        {
            // A header block MimeKit cannot parse is never signed.
            return false;
        }

        // Mail that entered through an unauthenticated session is not signed.
        var received = headers.FirstOrDefault(h => h.Id == HeaderId.Received)?.Value;
        // Only the first Received header is checked. Headers are prepended per hop, so it is the
        // one this relay added, and markers on earlier hops do not block signing.
        if (received is not null && received.Contains(UnauthenticatedReceivedMarker, StringComparison.OrdinalIgnoreCase))
            return false;

        // Exactly one From header is required.
        var froms = headers.Where(h => h.Id == HeaderId.From).ToArray();
        if (froms.Length != 1 || !InternetAddressList.TryParse(MimeKit.ParserOptions.Default, froms[0].RawValue, out var fromList))
            return false;

        var parsed = fromList.Mailboxes.ToArray();
        if (parsed.Length == 0)
            return false;

        // Both sides drop case and a trailing root dot, so "Example.COM." matches "example.com".
        var dom = signingDomain.Trim().TrimEnd('.').ToLowerInvariant();
        return parsed.All(m => IsRelaxedAligned(
            (m.Domain ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant(), dom));
    }

    private static bool IsRelaxedAligned(string fromDomain, string signingDomain)
    {
        // A mailbox with no domain never aligns.
        if (fromDomain.Length == 0)
            return false;
        // The leading dot keeps label boundaries: "mail.example.com" aligns with "example.com",
        // but "badexample.com" does not.
        return fromDomain == signingDomain
               || fromDomain.EndsWith("." + signingDomain, StringComparison.Ordinal)
               || signingDomain.EndsWith("." + fromDomain, StringComparison.Ordinal);
    }
}
