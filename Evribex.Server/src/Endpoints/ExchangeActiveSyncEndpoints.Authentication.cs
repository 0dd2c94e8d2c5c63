/*
 * Authenticates ActiveSync requests and decides which server events concern a signed-in user.
 * AuthenticateAsync tries four sources in order: a Negotiate or OAuth bearer header, an existing
 * session, an earlier Basic-auth attempt, and finally its own decoding of Basic credentials, which
 * it hands to ProtocolAuthenticator. A cloud-policy refusal is recognized by its exact
 * FailureReason text and becomes a client-facing message. IsRelevantEvent accepts events for the
 * user's own mail and groupware, or for a subscribed shared calendar.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Core.IO;
using Evribex.Protocols.Auth;
using Evribex.Security;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Exchange ActiveSync endpoints for mobile-device sync of mail, contacts and calendar.
/// </summary>
public static partial class ExchangeActiveSyncEndpoints
{
    /// <summary>
    /// Compared by exact equality with FailureReason, so a refusal is recognized only when the
    /// reason text matches this string character for character.
    /// </summary>
    private const string EasCloudRefusedReason =
        "Sign-in from the Microsoft cloud refused: domain policy prevents mail from flowing through Microsoft (new Outlook / Outlook.com).";

    /// <summary>
    /// Fallback text, used when a refused result carries no ClientMessage of its own.
    /// </summary>
    private const string EasCloudBlockedMessage =
        "Access through the Microsoft cloud is blocked for this domain: the new Outlook for Windows and Outlook.com copy your mail to Microsoft servers. Use classic Outlook, Thunderbird or eM Client instead.";

    /// <summary>
    /// True when the event concerns the signed-in user's own mail or groupware, or a shared calendar
    /// of another owner that the user subscribes to.
    /// </summary>
    private static bool IsRelevantEvent(ServerEvent e, Principal user, Dictionary<Guid, List<string>> sharedOwners) => e switch
    {
        MessageArrivedEvent arrived when arrived.PrincipalId == user.Id => true,
        MessageFlagsChangedEvent flags when flags.PrincipalId == user.Id => true,
        MessageExpungedEvent expunged when expunged.PrincipalId == user.Id => true,
        GroupwareChangedEvent own when own.PrincipalId == user.Id => true,
        GroupwareChangedEvent shared => shared.Kind == DavCollectionKind.Calendar
            && sharedOwners.TryGetValue(shared.PrincipalId, out var slugs)
            && slugs.Contains(SharedCalendarDav.SlugFor(shared.PrincipalId, shared.Slug), StringComparer.OrdinalIgnoreCase),
        _ => false,
    };

    /// <summary>
    /// Authenticates an EAS request via Negotiate/OAuth bearer, an existing session, or Basic credentials.
    /// The second item carries a client-facing message when sign-in is refused by cloud-relay policy.
    /// </summary>
    private static async Task<(Principal? Principal, string? ClientMessage)> AuthenticateAsync(
        HttpContext http,
        WebAuthnAndStepUpService auth,
        IMailStore store,
        CancellationToken ct)
    {
        // Only the first Authorization value is examined; the value is null when the header is
        // absent.
        var header = http.Request.Headers.Authorization.FirstOrDefault();
        if (header is not null
            && (header.StartsWith("Negotiate ", StringComparison.OrdinalIgnoreCase) || ModernHttpAuth.IsOAuthBearer(http, header)))
        {
            // Once Negotiate or bearer is chosen, its result is returned as is, even when null;
            // session and Basic are not tried.
            var modern = await ModernHttpAuth.TryAuthenticateAsync(http, "eas", ct);
            return (modern, null);
        }

        // Only the principal is used; the second item of the helper's result is discarded.
        var (sessionPrincipal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        if (sessionPrincipal is not null)
            return (sessionPrincipal, null);

        // With no session and no Basic header, the request stays unauthenticated and gets no
        // message.
        if (string.IsNullOrWhiteSpace(header) || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return (null, null);

        // When an earlier attempt is reported, the method returns here without decoding or
        // checking the credentials again. Only a cloud-policy refusal yields a message.
        if (HttpAuthHelper.TryGetBasicAuthAttempt(http, header, out var attempt))
        {
            if (attempt is not null && !attempt.Succeeded && attempt.FailureReason == EasCloudRefusedReason)
                return (null, attempt.ClientMessage ?? EasCloudBlockedMessage);
            return (null, null);
        }

        byte[] raw;
        try
        {
            // Malformed base64 is treated as a failed sign-in rather than thrown.
            raw = Convert.FromBase64String(header.Substring("Basic ".Length).Trim());
        }
        catch
        {
            return (null, null);
        }

        var decoded = Encoding.UTF8.GetString(raw);
        var colon = decoded.IndexOf(':');
        // Rejects both a missing colon and an empty user part; for example ":secret" gives colon
        // 0.
        if (colon <= 0)
            return (null, null);

        var userName = decoded.Substring(0, colon).Trim();
        // The password keeps everything after the first colon, including further colons and
        // whitespace.
        var password = decoded.Substring(colon + 1);
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
            return (null, null);

        var login = userName;
        var slash = login.IndexOf('\\');
        if (slash >= 0)
        {
            var domain = login.Substring(0, slash).Trim();
            var name = login.Substring(slash + 1).Trim();
            if (name.Length == 0)
                login = domain;
            else if (name.Contains('@') || domain.Length == 0)
                login = name;
            else
                login = domain + "\\" + name;
        }

        // The "eas" tag, remote address and user agent go to the authenticator together with the
        // credentials.
        var result = await http.RequestServices.GetRequiredService<ProtocolAuthenticator>()
            .AuthenticateCredentialsWithClientAsync(
                login,
                password,
                "eas",
                http.Connection.RemoteIpAddress,
                http.Request.Headers.UserAgent.ToString(),
                ct);

        // Checked before the principal filter, so the refusal message reaches the client.
        if (!result.Succeeded && result.FailureReason == EasCloudRefusedReason)
            return (null, result.ClientMessage ?? EasCloudBlockedMessage);

        Principal? principal = null;
        // Even a successful check yields no principal unless the account is active, not deleted
        // and not a shared mailbox.
        if (result.Succeeded
            && result.Principal is { IsActive: true } candidate
            && !candidate.DeletedAtUtc.HasValue
            && candidate.Type != PrincipalType.SharedMailbox)
        {
            principal = candidate;
        }

        return (principal, null);
    }
}
