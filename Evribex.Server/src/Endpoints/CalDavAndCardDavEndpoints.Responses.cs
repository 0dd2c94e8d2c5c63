using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Auth;
using Evribex.Protocols.Calendar;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// The DAV plumbing HandleDavRequestAsync and the REPORT handlers share: capability headers,
/// authentication per scope family, and the PROPFIND/REPORT response elements under /dav.
/// </summary>
public static partial class CalDavAndCardDavEndpoints
{
    /// <summary>Capability headers sent on every DAV response, 401 and OPTIONS included.</summary>
    private static void ApplyDavHeaders(HttpContext http)
    {
        http.Response.Headers["DAV"] = DavCapabilitiesHeader;
        http.Response.Headers.Allow = AllowHeader;
    }

    /// <summary>
    /// The auth scope a DAV path asks for: the calendar tree is "caldav", the address-book tree
    /// "carddav"; the service root and the principals are plain "dav".
    /// </summary>
    private static string DavScopeFamily(string rawDavPath)
    {
        var first = rawDavPath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
        if (string.Equals(first, "calendars", StringComparison.OrdinalIgnoreCase)) return AuthProtocols.CalDav;
        if (string.Equals(first, "addressbooks", StringComparison.OrdinalIgnoreCase)) return AuthProtocols.CardDav;
        return AuthProtocols.Dav;
    }

    /// <summary>
    /// Negotiate and Bearer go to the modern check, Basic to the protocol authenticator with the
    /// scope family, and a request without an Authorization header falls back to the web session.
    /// </summary>
    private static async Task<Principal?> AuthenticateDavPrincipalAsync(HttpContext http, IMailStore store,
        WebAuthnAndStepUpService auth, string scope, CancellationToken ct)
    {
        var authHeader = http.Request.Headers.Authorization.FirstOrDefault();
        if (authHeader is not null
            && (authHeader.StartsWith("Negotiate ", StringComparison.OrdinalIgnoreCase)
                || ModernHttpAuth.IsOAuthBearer(http, authHeader)))
            return await ModernHttpAuth.TryAuthenticateAsync(http, scope, ct).ConfigureAwait(false);
        if (authHeader is not null && authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            string decoded;
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(authHeader["Basic ".Length..].Trim()));
            }
            catch (FormatException) { return null; }
            var colon = decoded.IndexOf(':');
            if (colon <= 0) return null;
            var authenticator = http.RequestServices.GetRequiredService<ProtocolAuthenticator>();
            var result = await authenticator.AuthenticateCredentialsWithClientAsync(
                decoded[..colon].Trim(), decoded[(colon + 1)..], scope, http.Connection.RemoteIpAddress,
                http.Request.Headers.UserAgent.ToString(), ct).ConfigureAwait(false);
            return result.Succeeded ? result.Principal : null;
        }
        var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct).ConfigureAwait(false);
        return principal;
    }

    /// <summary>Depth header: "0" and "1" as given; a missing, "infinity" or unreadable value counts as infinity.</summary>
    private static int ParseDepth(string? depth)
    {
        var d = depth?.Trim();
        return d == "0" ? 0 : d == "1" ? 1 : int.MaxValue;
    }

    /// <summary>A requester reaches only its own account's principal and homes; shared calendars appear in its own home.</summary>
    private static bool CanAccessTargetAccount(Principal requester, string account) =>
        string.Equals(requester.Name, account?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shared-calendar table over the calendar and sharing services, as the ActiveSync handler
    /// builds it; null when either service is not registered.
    /// </summary>
    private static SharedCalendarDav? SharedCalendars(HttpContext http) =>
        http.RequestServices.GetService<CalendarService>() is { } calendars
        && http.RequestServices.GetService<SharingService>() is { } sharing
            ? new SharedCalendarDav(calendars, sharing, http.RequestServices.GetRequiredService<IMailStore>())
            : null;

    /// <summary>
    /// The calendar home lists the default task and note collections under the URL slugs "tasks"
    /// and "notes"; those map back to the stored kind and the "default" slug.
    /// </summary>
    private static (DavCollectionKind Kind, string Slug) ResolveDavTargetKindAndSlug(DavCollectionKind kind, string slug)
    {
        if (kind == DavCollectionKind.Calendar && slug == "tasks") return (DavCollectionKind.Tasks, "default");
        if (kind == DavCollectionKind.Calendar && slug == "notes") return (DavCollectionKind.Notes, "default");
        return (kind, slug);
    }

    /// <summary>Quota and count limits answer 507, an oversized resource 413.</summary>
    private static IResult DavLimitResult(DavLimitViolation violation) => violation switch
    {
        DavLimitViolation.ResourceTooLarge => Results.StatusCode(StatusCodes.Status413PayloadTooLarge),
        _ => Results.StatusCode(StatusCodes.Status507InsufficientStorage),
    };

    /// <summary>207 Multi-Status with the given responses, and an optional trailing element such as the sync-token.</summary>
    private static IResult MultiStatusXml(IEnumerable<XElement> responses, XElement? extra = null)
    {
        var root = new XElement(NsDav + "multistatus",
            new XAttribute(XNamespace.Xmlns + "d", NsDav.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "cal", NsCal.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "card", NsCard.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "cs", NsCs.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "ical", NsIcal.NamespaceName),
            responses);
        if (extra is not null) root.Add(extra);
        var xml = new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        return Results.Content(xml.Declaration + Environment.NewLine + xml.Root, "application/xml; charset=utf-8",
            Encoding.UTF8, StatusCodes.Status207MultiStatus);
    }

    private static XElement Ok(string href, XElement props) =>
        new(NsDav + "response",
            new XElement(NsDav + "href", href),
            new XElement(NsDav + "propstat", props, new XElement(NsDav + "status", "HTTP/1.1 200 OK")));

    private static XElement HomeSets(string username) =>
        new(NsDav + "prop",
            new XElement(NsDav + "current-user-principal", new XElement(NsDav + "href", $"/dav/principals/{username}/")),
            new XElement(NsDav + "principal-URL", new XElement(NsDav + "href", $"/dav/principals/{username}/")),
            new XElement(NsCal + "calendar-home-set", new XElement(NsDav + "href", $"/dav/calendars/{username}/")),
            new XElement(NsCard + "addressbook-home-set", new XElement(NsDav + "href", $"/dav/addressbooks/{username}/")));

    /// <summary>PROPFIND on /dav/: where the requester's principal and homes are.</summary>
    private static XElement BuildRootDiscoveryResponse(string username)
    {
        var props = HomeSets(username);
        props.AddFirst(new XElement(NsDav + "resourcetype", new XElement(NsDav + "collection")));
        return Ok("/dav/", props);
    }

    /// <summary>PROPFIND on /dav/principals/{name}/.</summary>
    private static XElement BuildPrincipalResponse(Principal target)
    {
        var name = target.Name.ToLowerInvariant();
        var props = HomeSets(name);
        props.AddFirst(new XElement(NsDav + "resourcetype", new XElement(NsDav + "collection"), new XElement(NsDav + "principal")));
        props.Add(new XElement(NsDav + "displayname", string.IsNullOrWhiteSpace(target.DisplayName) ? target.Name : target.DisplayName));
        props.Add(new XElement(NsCal + "calendar-user-address-set", new XElement(NsDav + "href", $"mailto:{name}")));
        return Ok($"/dav/principals/{name}/", props);
    }

    /// <summary>PROPFIND on a home (/dav/calendars/{owner}/ or /dav/addressbooks/{owner}/).</summary>
    private static XElement BuildHomeSetResponse(string family, string ownerUsername, string displayName) =>
        Ok($"/dav/{family}/{ownerUsername}/", new XElement(NsDav + "prop",
            new XElement(NsDav + "resourcetype", new XElement(NsDav + "collection")),
            new XElement(NsDav + "displayname", string.IsNullOrWhiteSpace(displayName) ? ownerUsername : displayName),
            new XElement(NsDav + "current-user-principal", new XElement(NsDav + "href", $"/dav/principals/{ownerUsername}/")),
            new XElement(NsDav + "owner", new XElement(NsDav + "href", $"/dav/principals/{ownerUsername}/"))));

    /// <summary>
    /// One calendar or address-book collection. The URL slug can differ from the stored one (tasks,
    /// notes, shared calendars); writable decides whether the write privilege is offered.
    /// </summary>
    private static XElement BuildCollectionResponse(string family, string ownerUsername, DavCollection col, string urlSlug, bool writable)
    {
        bool calendar = family == "calendars";
        var privileges = new XElement(NsDav + "current-user-privilege-set",
            new XElement(NsDav + "privilege", new XElement(NsDav + "read")));
        if (writable)
            privileges.Add(new XElement(NsDav + "privilege", new XElement(NsDav + "write")),
                new XElement(NsDav + "privilege", new XElement(NsDav + "write-content")),
                new XElement(NsDav + "privilege", new XElement(NsDav + "bind")),
                new XElement(NsDav + "privilege", new XElement(NsDav + "unbind")));
        var props = new XElement(NsDav + "prop",
            new XElement(NsDav + "resourcetype",
                new XElement(NsDav + "collection"),
                new XElement(calendar ? NsCal + "calendar" : NsCard + "addressbook")),
            new XElement(NsDav + "displayname", col.DisplayName),
            new XElement(NsCs + "getctag", col.CTag),
            new XElement(NsDav + "sync-token", col.SyncToken),
            new XElement(NsDav + "current-user-principal", new XElement(NsDav + "href", $"/dav/principals/{ownerUsername}/")),
            privileges);
        if (calendar)
        {
            var component = col.Kind switch
            {
                DavCollectionKind.Tasks => "VTODO",
                DavCollectionKind.Notes => "VJOURNAL",
                _ => "VEVENT",
            };
            props.Add(new XElement(NsCal + "calendar-description", col.Description),
                new XElement(NsIcal + "calendar-color", col.Color),
                new XElement(NsCal + "supported-calendar-component-set", new XElement(NsCal + "comp", new XAttribute("name", component))),
                new XElement(NsDav + "supported-report-set",
                    new XElement(NsDav + "supported-report", new XElement(NsDav + "report", new XElement(NsDav + "sync-collection"))),
                    new XElement(NsDav + "supported-report", new XElement(NsDav + "report", new XElement(NsCal + "calendar-multiget"))),
                    new XElement(NsDav + "supported-report", new XElement(NsDav + "report", new XElement(NsCal + "calendar-query")))));
        }
        else
        {
            props.Add(new XElement(NsCard + "addressbook-description", col.Description),
                new XElement(NsDav + "supported-report-set",
                    new XElement(NsDav + "supported-report", new XElement(NsDav + "report", new XElement(NsDav + "sync-collection"))),
                    new XElement(NsDav + "supported-report", new XElement(NsDav + "report", new XElement(NsCard + "addressbook-multiget"))),
                    new XElement(NsDav + "supported-report", new XElement(NsDav + "report", new XElement(NsCard + "addressbook-query")))));
        }
        return Ok($"/dav/{family}/{ownerUsername}/{urlSlug}/", props);
    }

    /// <summary>
    /// Marks a cut-off result (RFC 6578 §3.6): the collection answers 507 with
    /// number-of-matches-within-limits.
    /// </summary>
    private static XElement TruncatedResponse(string collectionHref) =>
        new(NsDav + "response",
            new XElement(NsDav + "href", collectionHref),
            new XElement(NsDav + "status", "HTTP/1.1 507 Insufficient Storage"),
            new XElement(NsDav + "error", new XElement(NsDav + "number-of-matches-within-limits")));

    /// <summary>One stored item of a collection; includeData embeds the calendar or address data.</summary>
    private static XElement BuildItemResponse(string family, string ownerUsername, string urlSlug, DavResourceItem item, bool includeData, bool isCal)
    {
        var props = new XElement(NsDav + "prop",
            new XElement(NsDav + "resourcetype"),
            new XElement(NsDav + "getetag", item.ETag),
            new XElement(NsDav + "getcontenttype", item.ContentType),
            new XElement(NsDav + "getcontentlength", Encoding.UTF8.GetByteCount(item.RawData).ToString(CultureInfo.InvariantCulture)));
        if (includeData) props.Add(new XElement(isCal ? NsCal + "calendar-data" : NsCard + "address-data", item.RawData));
        return Ok($"/dav/{family}/{ownerUsername}/{urlSlug}/{Uri.EscapeDataString(item.HrefName)}", props);
    }
}
