using System;
using System.Linq;
using MimeKit;
namespace Evribex.Security.EmailAuth;

/// <summary>Trustworthiness OBSERVATIONS about one stored message, read from
/// its headers and this server's own Authentication-Results.
///
/// Separates internal from external mail and keeps an external message from
/// posing as internal:
///
///   - a topmost <c>Received</c> hop stamped by this server's submission
///     pipeline ("from authenticated-submission …" or "(Evribex ESMTP relay)")
///     is INTERNAL SUBMISSION EVIDENCE;
///   - any other <c>Received</c> hop that is not loopback is an EXTERNAL
///     RECEIVED HOP;
///   - an <c>Authentication-Results</c> from a foreign authserv-id is only
///     recorded as foreign; it is never read as this server's result.
///
/// Badge shape:
///
///   - OwnAuthResults present → its SPF / DKIM / DMARC results decide;
///   - absent and internal → "internal", local delivery;
///   - absent otherwise → neutral.</summary>
public sealed record MessageTrustSignals(
    AuthResultsView? OwnAuthResults,
    bool ExternalSmtpOrigin,
    string? FromDomain)
{
    /// <summary>POSITIVE internal evidence: the topmost Received hop was
    /// stamped by THIS server's submission pipeline ("from
    /// authenticated-submission …" or the (Evribex ESMTP relay) header) and,
    /// when an authserv-id is known, names this server.</summary>
    public bool InternalSubmissionEvidence { get; init; }

    /// <summary>A Received hop that is neither this server's submission
    /// pipeline nor a loopback hop.</summary>
    public bool ExternalReceivedHop { get; init; }

    /// <summary>An Authentication-Results header from ANOTHER authserv-id is
    /// present.</summary>
    public bool ForeignAuthResults { get; init; }

    /// <summary>
    /// Derives the signals from a stored message. <paramref name="authServId"/>
    /// is THIS server's authserv-id (its <c>Authentication-Results</c> keys);
    /// headers naming any other authserv-id are foreign. The first Received
    /// hop decides whether a local-submission indicator counts.
    /// </summary>
    public static MessageTrustSignals Read(MimeMessage mime, string? authServId)
    {
        ArgumentNullException.ThrowIfNull(mime);

        // Only the first From mailbox counts; the domain is lowered so comparisons elsewhere need
        // no case handling.
        var fromDomain = mime.From.Mailboxes.FirstOrDefault()?.Domain?.Trim().ToLowerInvariant();
        var foreignAuthResults = false;
        var external = false;
        var internalEvidence = false;
        var firstHop = true;
        foreach (var header in mime.Headers)
        {
            // MimeKit lists headers top to bottom, so the first Received seen is the most recent
            // hop.
            if (header.Id == HeaderId.Received)
            {
                var value = (header.Value ?? string.Empty).Trim();
                var ownHop = IsOwnInternalReceived(value, authServId);
                // Submission evidence counts only on the topmost hop; a matching stamp further
                // down the chain carries no weight.
                if (firstHop && ownHop)
                    internalEvidence = true;
                // Cleared after the first Received of any kind, so a foreign top hop also
                // disqualifies later own-looking hops.
                firstHop = false;
                // One non-loopback foreign hop anywhere in the chain marks the message external.
                if (!ownHop && !IsLoopbackReceived(value))
                    external = true;
            }
            else if (header.Field.Equals("Authentication-Results", StringComparison.OrdinalIgnoreCase)
                && !AuthenticationResultsReader.IsOwnAuthServId(header.Value, authServId))
            {
                foreignAuthResults = true;
            }
        }

        return new MessageTrustSignals(
            AuthenticationResultsReader.FindOwn(mime.Headers, authServId),
            InboundTrustHeaders.IsExternalSmtpOrigin(mime.Headers),
            string.IsNullOrEmpty(fromDomain) ? null : fromDomain)
        {
            InternalSubmissionEvidence = internalEvidence,
            ExternalReceivedHop = external,
            ForeignAuthResults = foreignAuthResults
        };
    }

    // A Received hop this server's submission pipeline stamped. When an
    // authserv-id is known, the hop must name THIS server as its receiver.
    private static bool IsOwnInternalReceived(string value, string? authServId)
        => (string.IsNullOrEmpty(authServId)
                || value.Contains("by " + authServId, StringComparison.OrdinalIgnoreCase))
           && (value.StartsWith("from authenticated-submission ", StringComparison.OrdinalIgnoreCase)
               || value.Contains("(evribex ESMTP relay)", StringComparison.OrdinalIgnoreCase));

    private static bool IsLoopbackReceived(string value)
        => value.StartsWith("from localhost ", StringComparison.OrdinalIgnoreCase)
           || value.Contains("[127.0.0.1]", StringComparison.Ordinal)
           || value.Contains("[::1]", StringComparison.Ordinal);

    /// <summary>Internal only when this server wrote no Authentication-Results
    /// and the message did not arrive over external SMTP. Then internal
    /// submission evidence settles it; without that evidence neither an
    /// external Received hop nor a foreign Authentication-Results may be
    /// present.</summary>
    public bool IsInternal => OwnAuthResults is null
        && !ExternalSmtpOrigin
        && (InternalSubmissionEvidence || (!ExternalReceivedHop && !ForeignAuthResults));

    public bool AuthFailed => OwnAuthResults is { } r && (r.SpfFail || r.DmarcFail);

    /// <summary>
    /// With no own results the internal verdict stands in; an external message without results is
    /// then not authenticated.
    /// </summary>
    public bool FromAuthenticated => OwnAuthResults?.FromDomainAuthenticated(FromDomain) ?? IsInternal;

    public TrustBadgeView BuildBadge(string? rawOwnHeader)
    {
        var ar = OwnAuthResults;
        if (ar is null)
        {
            return IsInternal
                ? new("internal", "local", "local", "local", "Local / internal delivery", null, null)
                : new("neutral", "neutral", "neutral", "neutral", "SPF - · DKIM - · DMARC -", null, null);
        }

        var spf = NormalizeResult(ar.Result("spf"));
        var dkim = NormalizeResult(ar.Result("dkim"));
        var dmarc = NormalizeResult(ar.Result("dmarc"));
        // Any SPF or DMARC fail gives "warning" even when DKIM passed; "verified" needs the From
        // domain authenticated.
        var status = dmarc == "fail" || spf == "fail" ? "warning" : ar.FromDomainAuthenticated(FromDomain) ? "verified" : "neutral";
        var dkimDomain = ar.DkimPass ? ar.DkimDomain : null;
        var dkimSummary = ToDisplayValue(dkim);
        // A DKIM pass for another domain is shown with its d= domain, e.g. "pass
        // (d=mailer.example)", because it does not vouch for From.
        if (dkim == "pass" && !ar.DkimAlignedWith(FromDomain) && !string.IsNullOrEmpty(dkimDomain))
            dkimSummary = $"pass (d={dkimDomain})";

        return new(status, spf, dkim, dmarc, $"SPF {ToDisplayValue(spf)} · DKIM {dkimSummary} · DMARC {ToDisplayValue(dmarc)}", rawOwnHeader, dkimDomain);
    }

    /// <summary>
    /// Any other result such as softfail, none or temperror becomes "neutral" and is shown as "-".
    /// </summary>
    internal static string NormalizeResult(string? r) => r is "pass" or "fail" ? r : "neutral";
    internal static string ToDisplayValue(string s) => s == "neutral" ? "-" : s;
}
public sealed record TrustBadgeView(
        string Status,
        string Spf,
        string Dkim,
        string Dmarc,
        string Summary,
        string? Raw,
        string? DkimDomain);
