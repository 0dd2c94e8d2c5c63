using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Core.Licensing;
using Evribex.Protocols.Auth;
using Evribex.Protocols.Ews;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Storage.Caching;
using System.Xml.Linq;

namespace Evribex.Server.Ews;

/// <summary>
/// Exchange Web Services endpoint: maps the SOAP address, checks the licence,
/// authenticates callers and dispatches operations by name.
/// </summary>
public static partial class EwsEndpoints
{
    // ── Operation table ──

    delegate Task<XElement> Operation(EwsContext ctx, XElement request);

    /// <summary>
    /// Keys must match operation names exactly, including case. The availability and OOF entries
    /// carry the "Request" suffix.
    /// </summary>
    static readonly Dictionary<string, Operation> Operations = new(StringComparer.Ordinal)
    {
        ["GetFolder"] = EwsFolderOperations.GetFolderAsync,
        ["FindFolder"] = EwsFolderOperations.FindFolderAsync,
        ["SyncFolderHierarchy"] = EwsFolderOperations.SyncFolderHierarchyAsync,
        ["CreateFolder"] = EwsFolderOperations.CreateFolderAsync,
        ["UpdateFolder"] = EwsFolderOperations.UpdateFolderAsync,
        ["DeleteFolder"] = EwsFolderOperations.DeleteFolderAsync,
        ["MoveFolder"] = EwsFolderOperations.MoveFolderAsync,
        ["EmptyFolder"] = EwsFolderOperations.EmptyFolderAsync,
        ["FindItem"] = EwsItems.FindItemAsync,
        ["GetItem"] = EwsItems.GetItemAsync,
        ["SyncFolderItems"] = EwsSync.SyncFolderItemsAsync,
        ["CreateItem"] = EwsItemWrites.CreateItemAsync,
        ["UpdateItem"] = EwsItemWrites.UpdateItemAsync,
        ["DeleteItem"] = EwsItemWrites.DeleteItemAsync,
        ["MoveItem"] = EwsItemWrites.MoveItemAsync,
        ["ArchiveItem"] = EwsArchive.ArchiveItemAsync,
        ["GetUserRetentionPolicyTags"] = EwsArchive.GetUserRetentionPolicyTagsAsync,
        ["CopyItem"] = EwsItemWrites.CopyItemAsync,
        ["SendItem"] = EwsItemWrites.SendItemAsync,
        ["MarkAllItemsAsRead"] = EwsItemWrites.MarkAllItemsAsReadAsync,
        ["GetAttachment"] = EwsItemWrites.GetAttachmentAsync,
        ["CreateAttachment"] = EwsItemWrites.CreateAttachmentAsync,
        ["DeleteAttachment"] = EwsItemWrites.DeleteAttachmentAsync,
        ["GetUserAvailabilityRequest"] = EwsAvailability.GetUserAvailabilityAsync,
        ["GetUserOofSettingsRequest"] = EwsAvailability.GetUserOofSettingsAsync,
        ["SetUserOofSettingsRequest"] = EwsAvailability.SetUserOofSettingsAsync,
        ["ResolveNames"] = EwsAvailability.ResolveNamesAsync,
        ["ExpandDL"] = EwsAvailability.ExpandDLAsync,
        ["GetMailTips"] = EwsMailTips.GetMailTipsAsync,
        ["ConvertId"] = EwsAvailability.ConvertIdAsync,
        ["GetServerTimeZones"] = EwsAvailability.GetServerTimeZonesAsync,
        ["Subscribe"] = EwsNotifications.SubscribeAsync,
        ["Unsubscribe"] = EwsNotifications.UnsubscribeAsync,
        ["GetEvents"] = EwsNotifications.GetEventsAsync,
    };

    public static void MapEwsEndpoints(this IEndpointRouteBuilder app)
    {
        // GET and POST share one handler.
        app.MapMethods("/EWS/Exchange.asmx", new[] { "POST", "GET" }, (HttpContext http, Microsoft.Extensions.Configuration.IConfiguration config, Microsoft.Extensions.Logging.ILoggerFactory loggers, IMailEventBus bus, IExceptionRecorder exceptions)
            => HandleAsync(http, config, loggers, bus, exceptions));
        EwsAutodiscover.MapSoapAutodiscover(app);
    }

    /// <summary>
    /// Whether EWS is switched on (Ews:Enabled, on by default).
    /// </summary>
    public static bool IsEnabled(Microsoft.Extensions.Configuration.IConfiguration config)
        => config.GetValue("Ews:Enabled", true);

    /// <summary>
    /// Off by default. When on, the exchange protocol license is required.
    /// </summary>
    public static bool RequiresLicense(Microsoft.Extensions.Configuration.IConfiguration config)
        => config.GetValue("Ews:RequireLicense", false);

    /// <summary>
    /// Refuses an unlicensed request with the EWS denial response. Returns true
    /// when the request was refused.
    /// </summary>
    public static async Task<bool> WriteLicenseDeniedAsync(HttpContext http, Principal? user, Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        // When the licence is not required, IExchangeProtocolLicense is never resolved, so it need
        // not be registered.
        if (!RequiresLicense(http.RequestServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>())) return false;
        var decision = await http.RequestServices.GetRequiredService<IExchangeProtocolLicense>().CheckAsync(user, http.RequestAborted);
        if (decision.Allowed) return false;
        logger?.LogInformation("EWS refused for {User}: {Reason} ({Message})", user?.Name, decision.Reason, decision.Message);
        // The denial response is written here. When this returns true, the caller must write
        // nothing further.
        await ExchangeLicenseHttp.WriteEwsDeniedAsync(http, decision);
        return true;
    }

    /// <summary>
    /// Whether a mailbox should be advertised to EWS clients at all. With the licence
    /// required, only users who may use it are advertised; without a user, only an
    /// enabled licence counts.
    /// </summary>
    public static async Task<bool> MayAdvertiseAsync(HttpContext http, Principal? user)
    {
        if (!RequiresLicense(http.RequestServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>())) return true;
        var license = http.RequestServices.GetRequiredService<IExchangeProtocolLicense>();
        // With no user, the only question is whether the licence is enabled at all.
        return user is null ? await license.IsEnabledAsync(http.RequestAborted) : await license.MayUseAsync(user, http.RequestAborted);
    }

    static async Task WriteAsync(HttpContext http, XDocument doc, int status)
    {
        // Status and content type must be set before the body write, because the headers go out
        // with the first body bytes.
        http.Response.StatusCode = status;
        http.Response.ContentType = "text/xml; charset=utf-8";
        await http.Response.Body.WriteAsync(EwsXml.ToBytes(doc), http.RequestAborted);
    }

    static string Summarize(XElement response)
    {
        var codes = response.Descendants().Where(e => e.Name.LocalName == "ResponseCode").Select(e => e.Value).ToList();
        // Counts repeated codes in order of first appearance. For example, NoError, NoError,
        // ErrorItemNotFound gives "NoErrorx2,ErrorItemNotFound". No codes gives "-".
        return codes.Count == 0 ? "-" : string.Join(',', codes.GroupBy(c => c).Select(g => g.Count() > 1 ? $"{g.Key}x{g.Count()}" : g.Key));
    }

    /// <summary>
    /// What a failure looked like, for the access log and the audit trail: the
    /// folders the request named and the reason the response reported.
    /// </summary>
    public static string ErrorDetail(XElement request, XElement response)
    {
        // Only the first code other than NoError is reported. A clean response yields "", so
        // callers can append the result unconditionally.
        if (response.Descendants().FirstOrDefault(e => e.Name.LocalName == "ResponseCode" && e.Value != "NoError") is not { } error)
            return "";

        // At most four distinct folder descriptions, in document order.
        var folders = request.Descendants().Where(e => e.Name.LocalName is "FolderId" or "DistinguishedFolderId")
            .Select(DescribeFolder).Distinct().Take(4).ToList();
        // MessageText is read from the same parent as the failing ResponseCode and cut to 200
        // characters.
        var reason = error.Parent?.Elements().FirstOrDefault(e => e.Name.LocalName == "MessageText")?.Value ?? "";
        if (reason.Length > 200) reason = reason[..200];
        return (folders.Count > 0 ? " Folder=" + string.Join(',', folders) : "")
            + (reason.Length > 0 ? " Reason=\"" + reason + "\"" : "");
    }

    /// <summary>
    /// What a FolderId refers to, in short form. DistinguishedFolderIds longer than
    /// 32 characters are not echoed, and mailbox ids are cut to 8 characters.
    /// </summary>
    static string DescribeFolder(XElement folderRef)
    {
        var raw = EwsXml.Attr(folderRef, "Id");
        if (folderRef.Name.LocalName == "DistinguishedFolderId")
            return "dist:" + (raw.Length is > 0 and <= 32 ? raw : "?")
                + (folderRef.Child("Mailbox") is not null ? "@shared" : "");
        return EwsIds.ParseFolder(raw) switch
        {
            { Kind: EwsFolderIdKind.Root } => "id:root",
            { Kind: EwsFolderIdKind.MsgFolderRoot } => "id:msgfolderroot",
            { Kind: EwsFolderIdKind.Mailbox } k => "id:mail:" + k.MailboxId.ToString("N")[..8],
            { } k => "id:" + k.DavKind.ToString().ToLowerInvariant() + ":" + k.Slug,
            null => "id:invalid",
        };
    }

    /// <summary>
    /// Base64 runs have no business in an access log, and the full faulting request
    /// can be megabytes of them: the length stays, the bytes do not.
    /// </summary>
    static string Shorten(string xml)
    {
        // A 2,000-character run becomes its first 64 characters followed by "...[2000 chars]". The
        // whole string is then capped at 16,384 characters.
        var s = Base64Run().Replace(xml, m => m.Value[..64] + "...[" + m.Length + " chars]");
        return s.Length <= 16 * 1024 ? s : s[..(16 * 1024)] + "...[truncated]";
    }

    /// <summary>
    /// The 512-character minimum guarantees that every match is long enough for the 64-character
    /// slice above.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[A-Za-z0-9+/=]{512,}")]
    private static partial System.Text.RegularExpressions.Regex Base64Run();

    // ── Authentication ──

    /// <summary>
    /// Authenticates an EWS request: Negotiate and OAuth bearer through the modern-auth
    /// helper, Basic through the protocol authenticator, other bearer tokens through the
    /// session helper. A blocked address gets 403.
    /// </summary>
    public static async Task<Principal?> AuthenticateAsync(HttpContext http)
    {
        // The block check runs before any credential is parsed, so blocked addresses never reach
        // an authenticator. Without a HotPathCache, nothing is blocked.
        if (http.Connection.RemoteIpAddress is { } blockedIp
            && http.RequestServices.GetService<HotPathCache>()?.EvaluateIp(blockedIp) is { Action: SecurityAction.Block })
        {
            http.Response.StatusCode = 403;
            return null;
        }
        string? authorization = http.Request.Headers.Authorization.FirstOrDefault();
        var mail = http.RequestServices.GetRequiredService<IMailStore>();

        // This branch must stay ahead of the generic Bearer branch, or OAuth tokens would go to
        // the session helper instead.
        if (authorization is not null
            && (authorization.StartsWith("Negotiate ", StringComparison.OrdinalIgnoreCase)
                || ModernHttpAuth.IsOAuthBearer(http, authorization)))
            return await ModernHttpAuth.TryAuthenticateAsync(http, "ews", http.RequestAborted);

        if (authorization?.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) is true)
        {
            string pair;
            // A malformed Base64 value fails with null and no status set.
            try { pair = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..].Trim())); }
            catch (FormatException) { return null; }
            var idx = pair.IndexOf(':');
            // Rejects an empty user part and user parts longer than 320 characters. Only the first
            // colon splits, so passwords may contain colons.
            if (idx <= 0 || idx > 320) return null;
            // DOMAIN\user or user@domain; accept either.
            var ip = http.Connection.RemoteIpAddress;
            string login = await NormalizeUserAsync(pair[..idx].Trim(), mail, http.RequestAborted);
            var result = await http.RequestServices.GetRequiredService<ProtocolAuthenticator>()
                .AuthenticateCredentialsWithClientAsync(
                    login, pair[(idx + 1)..], "ews",
                    ip, http.Request.Headers.UserAgent.ToString(), http.RequestAborted);
            // A successful credential check still fails for inactive, deleted or system
            // principals.
            return result is { Succeeded: true, Principal: { IsActive: true, DeletedAtUtc: null, Type: not PrincipalType.System } p } ? p : null;
        }

        if (authorization?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) is true)
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(
                http, http.RequestServices.GetRequiredService<WebAuthnAndStepUpService>(), mail, http.RequestAborted);
            // EWS is a mail surface; system principals are not let through here.
            return user is { Type: not PrincipalType.System } ? user : null;
        }

        // No Authorization header, or an unknown scheme, gives null and leaves the status
        // untouched.
        return null;
    }

    // DOMAIN\user yields the account part when it is an address or the domain is
    // empty, the domain part when the account is empty, and DOMAIN\user otherwise.
    static Task<string> NormalizeUserAsync(string raw, IMailStore _, CancellationToken __)
    {
        var input = raw.Trim();
        var slash = input.IndexOf('\\');
        if (slash >= 0)
        {
            var domain = input[..slash].Trim();
            var account = input[(slash + 1)..].Trim();
            if (account.Length == 0) return Task.FromResult(domain);
            if (account.Contains('@') || domain.Length == 0) return Task.FromResult(account);
            return Task.FromResult(domain + @"\" + account);
        }
        return Task.FromResult(input);
    }
}
