/*
 * Answers SOAP Autodiscover posts so that a signed-in client can learn its EWS URL and related
 * settings. HandleAsync checks the EWS switch and sign-in, reads the first element of the SOAP
 * body, and sends GetUserSettings requests to GetUserSettingsAsync. Any other or unreadable body
 * gets an InvalidRequest message instead. Either way the result is wrapped in one SOAP envelope,
 * with an addressing Action and fixed server version info, and is returned with status 200.
 * GetUserSettingsAsync builds one fixed table of settings per request and answers each requested
 * mailbox from it, but only for the caller's own addresses.
 */
using System.Xml;
using System.Xml.Linq;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Ews;
using Evribex.Server.Endpoints;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Evribex.Server.Ews;

/// <summary>
/// SOAP Autodiscover (MS-OXWSADISC) at <c>/autodiscover/autodiscover.svc</c>: GetUserSettings for
/// the signed-in user's own addresses, which EWS clients use to find the EWS URL. Other mailboxes
/// answer InvalidUser; GetDomainSettings and other operations answer InvalidRequest.
/// </summary>
public static class EwsAutodiscover
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Wsa = "http://www.w3.org/2005/08/addressing";
    private static readonly XNamespace Ad = "http://schemas.microsoft.com/exchange/2010/Autodiscover";
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    public static void MapSoapAutodiscover(IEndpointRouteBuilder app)
        => app.MapPost("/autodiscover/autodiscover.svc", (HttpContext http, IConfiguration config) => HandleAsync(http, config));

    private static async Task HandleAsync(HttpContext http, IConfiguration config)
    {
        // When the switch is off, the endpoint answers 404 as though it were not mapped, before
        // any sign-in is tried.
        if (!EwsEndpoints.IsEnabled(config))
        {
            http.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        var user = await EwsEndpoints.AuthenticateAsync(http);
        if (user is null)
        {
            // A response that AuthenticateAsync has already set to 403 is left as it is; every
            // other failed sign-in becomes a 401 with the Basic challenge.
            if (http.Response.StatusCode == StatusCodes.Status403Forbidden) return;
            http.Response.StatusCode = StatusCodes.Status401Unauthorized;
            http.Response.Headers.WWWAuthenticate = "Basic realm=\"evribex\", charset=\"UTF-8\"";
            // The Basic header is set first, and then ModernHttpAuth.AppendChallenges is allowed
            // to add to the response.
            Evribex.Server.Auth.ModernHttpAuth.AppendChallenges(http);
            return;
        }

        XElement? request;
        try
        {
            using var buffer = new MemoryStream();
            // The whole body is buffered before parsing, because EwsXml.ParseSafe takes a byte
            // array rather than a stream.
            await http.Request.Body.CopyToAsync(buffer, http.RequestAborted);
            request = EwsXml.ParseSafe(buffer.ToArray()).Root?.Child("Body")?.Elements().FirstOrDefault();
        }
        catch (Exception ex) when (ex is XmlException or InvalidDataException or InvalidOperationException)
        {
            // A body that cannot be parsed is handled like an unknown operation, so the client
            // still gets a 200 envelope with InvalidRequest rather than a fault.
            request = null;
        }

        XElement response;
        string action;
        if (request?.Name.LocalName == "GetUserSettingsRequestMessage")
        {
            action = "GetUserSettingsResponse";
            response = await GetUserSettingsAsync(http, user, request.Child("Request"));
        }
        else
        {
            // The Action name is derived from the request element. For example,
            // "GetDomainSettingsRequestMessage" becomes "GetDomainSettingsResponse", and a missing
            // element falls back to "GetUserSettingsResponse".
            action = (request?.Name.LocalName.Replace("RequestMessage", "") ?? "GetUserSettings") + "Response";
            response = new XElement(Ad + (action + "Message"),
                new XElement(Ad + "Response",
                    new XElement(Ad + "ErrorCode", "InvalidRequest"),
                    new XElement(Ad + "ErrorMessage", "Only GetUserSettings is supported.")));
        }

        // The xmlns attributes fix the s, a and i prefixes on the root. Elements in the
        // Autodiscover namespace get a default namespace declaration where they first appear.
        var envelope = new XDocument(
            new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XAttribute(XNamespace.Xmlns + "a", Wsa),
                new XAttribute(XNamespace.Xmlns + "i", Xsi),
                new XElement(Soap + "Header",
                    new XElement(Wsa + "Action", new XAttribute(Soap + "mustUnderstand", "1"),
                        "http://schemas.microsoft.com/exchange/2010/Autodiscover/Autodiscover/" + action),
                    new XElement(Ad + "ServerVersionInfo",
                        new XElement(Ad + "MajorVersion", "15"),
                        new XElement(Ad + "MinorVersion", "1"),
                        new XElement(Ad + "MajorBuildNumber", "2507"),
                        new XElement(Ad + "MinorBuildNumber", "0"),
                        new XElement(Ad + "Version", "Exchange2016"))),
                new XElement(Soap + "Body", response)));
        http.Response.StatusCode = StatusCodes.Status200OK;
        http.Response.ContentType = "text/xml; charset=utf-8";
        // Async must be true for SaveAsync to write through this XmlWriter. The
        // UTF8Encoding(false) writer emits no byte-order mark ahead of the XML.
        await using var writer = XmlWriter.Create(http.Response.Body, new XmlWriterSettings { Async = true, Encoding = new System.Text.UTF8Encoding(false) });
        await envelope.SaveAsync(writer, http.RequestAborted);
    }

    private static async Task<XElement> GetUserSettingsAsync(HttpContext http, Principal user, XElement? request)
    {
        var store = http.RequestServices.GetRequiredService<IMailStore>();
        // The set starts with the sign-in name and adds only enabled addresses, all compared
        // case-insensitively. A mailbox therefore matches if it equals the login name or any
        // enabled alias in any letter case.
        var mine = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { user.Name };
        foreach (var a in await store.ListAddressesAsync(user.Id, http.RequestAborted))
            if (a.IsEnabled)
                mine.Add(a.Address);

        // Both the internal and external URLs and server names use the same host, which is
        // resolved from the request and the user's name.
        var host = MobileOnboardingAndAutodiscoverEndpoints.ResolveMailHost(http, user.Name);
        var ewsUrl = $"https://{host}/EWS/Exchange.asmx";
        var settings = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["UserDisplayName"] = string.IsNullOrWhiteSpace(user.DisplayName) ? user.Name : user.DisplayName,
            ["UserDN"] = user.Name,
            ["UserDeploymentId"] = user.Id.ToString("D"),
            ["InternalEwsUrl"] = ewsUrl,
            ["ExternalEwsUrl"] = ewsUrl,
            ["EwsSupportedSchemas"] = "Exchange2007, Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1, Exchange2016",
            ["CasVersion"] = "15.01.2507.000",
            ["ExternalEwsVersion"] = "15.01.2507.000",
            ["InternalMailboxServer"] = host,
            ["ExternalMailboxServer"] = host,
            ["MailboxDN"] = user.Name,
        };
        // Names are trimmed and kept in request order, and duplicates are kept. An absent
        // RequestedSettings element gives an empty list.
        var requested = request?.Child("RequestedSettings")?.Elements().Select(e => e.Value.Trim()).ToList() ?? [];

        var userResponses = new XElement(Ad + "UserResponses");
        // A User element without a Mailbox is looked up as an empty string. Each entry in Users
        // gets its own UserResponse, in order.
        foreach (var mailbox in request?.Child("Users")?.Elements().Select(u => u.Child("Mailbox")?.Value.Trim() ?? "") ?? [])
        {
            // Any address outside the caller's own set gets InvalidUser with empty settings. No
            // data about other mailboxes is ever returned.
            if (!mine.Contains(mailbox))
            {
                userResponses.Add(new XElement(Ad + "UserResponse",
                    new XElement(Ad + "ErrorCode", "InvalidUser"),
                    new XElement(Ad + "ErrorMessage", "The user is not known to this server."),
                    new XElement(Ad + "RedirectTarget", new XAttribute(Xsi + "nil", "true")),
                    new XElement(Ad + "UserSettingErrors"),
                    new XElement(Ad + "UserSettings")));
                continue;
            }
            var values = new XElement(Ad + "UserSettings");
            var errors = new XElement(Ad + "UserSettingErrors");
            // An empty request list returns all eleven settings in table order. For example, the
            // list ["UserDisplayName", "Foo"] gives one UserSetting and one SettingIsNotAvailable
            // error that names Foo.
            foreach (var name in requested.Count > 0 ? requested : settings.Keys.ToList())
            {
                if (settings.TryGetValue(name, out var value))
                    values.Add(new XElement(Ad + "UserSetting", new XAttribute(Xsi + "type", "StringSetting"),
                        new XElement(Ad + "Name", name), new XElement(Ad + "Value", value)));
                else
                    errors.Add(new XElement(Ad + "UserSettingError",
                        new XElement(Ad + "ErrorCode", "SettingIsNotAvailable"),
                        new XElement(Ad + "ErrorMessage", "The setting is not available."),
                        new XElement(Ad + "SettingName", name)));
            }
            userResponses.Add(new XElement(Ad + "UserResponse",
                new XElement(Ad + "ErrorCode", "NoError"),
                new XElement(Ad + "ErrorMessage", "No error."),
                new XElement(Ad + "RedirectTarget", new XAttribute(Xsi + "nil", "true")),
                errors,
                values));
        }

        // The top-level ErrorCode is always NoError, and per-mailbox failures appear only inside
        // UserResponses.
        return new XElement(Ad + "GetUserSettingsResponseMessage",
            new XElement(Ad + "Response",
                new XElement(Ad + "ErrorCode", "NoError"),
                new XElement(Ad + "ErrorMessage", "No error."),
                userResponses));
    }
}
