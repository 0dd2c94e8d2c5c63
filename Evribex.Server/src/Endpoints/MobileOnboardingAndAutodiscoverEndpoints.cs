/*
 * Answers the two autodiscover routes that clients use to find this server. The POST route buffers
 * the body, parses it with EwsXml.ParseSafe, and requires both an EMailAddress and an
 * AcceptableResponseSchema. MapiAutodiscover then gets the first chance to answer. Only if it
 * declines does the schema choose between an ActiveSync URL reply, an IMAP-and-SMTP settings
 * reply, or 400. The GET route takes the email from the last path segment and the protocol from
 * the query string. Both routes build their URLs from ResolveMailHost, so every client is pointed
 * at a host chosen by the same order of sources.
 */
using System.Security;
using System.Xml.Linq;
using Evribex.Protocols.Ews;
using Evribex.Server.Mapi;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Autodiscover for mail clients: the POX endpoint at /autodiscover/autodiscover.xml that Outlook
/// and ActiveSync devices call, and the JSON endpoint at /autodiscover/autodiscover.json. Outlook
/// for Windows asking for MAPI/HTTP is answered by <see cref="MapiAutodiscover"/>; every other
/// request gets the ActiveSync URL or the IMAP and SMTP settings of this server.
/// </summary>
public static class MobileOnboardingAndAutodiscoverEndpoints
{
    /// <summary>
    /// Namespace of the outer Autodiscover element in every XML reply.
    /// </summary>
    private const string ResponseSchema = "http://schemas.microsoft.com/exchange/autodiscover/responseschema/2006";
    /// <summary>
    /// An AcceptableResponseSchema equal to this, ignoring case, selects the ActiveSync reply.
    /// </summary>
    private const string MobileSyncSchema = "http://schemas.microsoft.com/exchange/autodiscover/mobilesync/responseschema/2006";

    public static void MapMobileOnboardingAndAutodiscoverEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/autodiscover/autodiscover.xml", async (HttpContext http, CancellationToken ct) =>
        {
            // The body is copied whole into memory so the parser gets a byte array.
            using var buffer = new MemoryStream();
            await http.Request.Body.CopyToAsync(buffer, ct);
            XElement? request;
            try
            {
                // Any parse failure is a 400; a document without a Request child leaves request
                // null, which the email check below also turns into a 400.
                request = EwsXml.ParseSafe(buffer.ToArray()).Root?.Child("Request");
            }
            catch (Exception)
            {
                return Results.BadRequest();
            }
            var email = request?.Child("EMailAddress")?.Value.Trim() ?? string.Empty;
            var schema = request?.Child("AcceptableResponseSchema")?.Value.Trim();
            if (email.Length == 0 || string.IsNullOrEmpty(schema))
                return Results.BadRequest();

            // Runs before the schema branches, so MAPI/HTTP handling can claim a request even when
            // it carries the Outlook schema; a null result falls through to the replies below.
            if (await MapiAutodiscover.TryRespondAsync(http, email, schema, ct) is { } mapi)
                return mapi;

            var host = ResolveMailHost(http, email);
            var baseUrl = $"https://{host}";
            string body;
            if (schema.Equals(MobileSyncSchema, StringComparison.OrdinalIgnoreCase))
            {
                // Email and URL are escaped because the reply is built by string interpolation
                // rather than through an XML writer; Url and Name carry the same ActiveSync
                // endpoint.
                body = $"""
                    <?xml version="1.0" encoding="utf-8"?>
                    <Autodiscover xmlns="{ResponseSchema}">
                      <Response xmlns="{MobileSyncSchema}">
                        <Culture>en:us</Culture>
                        <User>
                          <DisplayName>{SecurityElement.Escape(email)}</DisplayName>
                          <EMailAddress>{SecurityElement.Escape(email)}</EMailAddress>
                        </User>
                        <Action>
                          <Settings>
                            <Server>
                              <Type>MobileSync</Type>
                              <Url>{SecurityElement.Escape(baseUrl)}/Microsoft-Server-ActiveSync</Url>
                              <Name>{SecurityElement.Escape(baseUrl)}/Microsoft-Server-ActiveSync</Name>
                            </Server>
                          </Settings>
                        </Action>
                      </Response>
                    </Autodiscover>
                    """;
            }
            else if (schema.Equals(MapiAutodiscover.OutlookSchema, StringComparison.OrdinalIgnoreCase))
            {
                // IMAP on 993 and SMTP on 465, both with SSL on and SPA off, on the resolved host,
                // with the full email address as the login name.
                body = $"""
                    <?xml version="1.0" encoding="utf-8"?>
                    <Autodiscover xmlns="{ResponseSchema}">
                      <Response xmlns="{MapiAutodiscover.OutlookSchema}">
                        <Account>
                          <AccountType>email</AccountType>
                          <Action>settings</Action>
                          <Protocol>
                            <Type>IMAP</Type>
                            <Server>{SecurityElement.Escape(host)}</Server>
                            <Port>993</Port>
                            <LoginName>{SecurityElement.Escape(email)}</LoginName>
                            <SPA>off</SPA>
                            <SSL>on</SSL>
                            <AuthRequired>on</AuthRequired>
                          </Protocol>
                          <Protocol>
                            <Type>SMTP</Type>
                            <Server>{SecurityElement.Escape(host)}</Server>
                            <Port>465</Port>
                            <LoginName>{SecurityElement.Escape(email)}</LoginName>
                            <SPA>off</SPA>
                            <SSL>on</SSL>
                            <AuthRequired>on</AuthRequired>
                          </Protocol>
                        </Account>
                      </Response>
                    </Autodiscover>
                    """;
            }
            else
            {
                // Any other schema is refused rather than given a default reply.
                return Results.BadRequest();
            }
            return Results.Content(body, "text/xml; charset=utf-8");
        });

        // Autodiscover v2: /autodiscover/autodiscover.json/v1.0/{email}?Protocol=ActiveSync|Ews.
        app.MapGet("/autodiscover/autodiscover.json/{**path}", (string? path, string? protocol, HttpContext http) =>
        {
            // For a path of v1.0/ followed by the email, the last non-empty segment is taken as
            // the email; it only feeds the host fallback and is not validated.
            var email = path?.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
            var baseUrl = $"https://{ResolveMailHost(http, email)}";
            if (string.Equals(protocol, "ActiveSync", StringComparison.OrdinalIgnoreCase))
                return Results.Json(new Dictionary<string, string> { ["Protocol"] = "ActiveSync", ["Url"] = $"{baseUrl}/Microsoft-Server-ActiveSync" });
            if (string.Equals(protocol, "Ews", StringComparison.OrdinalIgnoreCase))
                return Results.Json(new Dictionary<string, string> { ["Protocol"] = "Ews", ["Url"] = $"{baseUrl}/EWS/Exchange.asmx" });
            if (string.Equals(protocol, "AutodiscoverV1", StringComparison.OrdinalIgnoreCase))
                return Results.Json(new Dictionary<string, string> { ["Protocol"] = "AutodiscoverV1", ["Url"] = $"{baseUrl}/autodiscover/autodiscover.xml" });
            // A missing or unknown Protocol, compared case-insensitively above, gets 400 with an
            // error object.
            return Results.BadRequest(new { ErrorCode = "ProtocolNotSupported", ErrorMessage = "The given protocol value is invalid or not supported." });
        });
    }

    /// <summary>
    /// The host name clients are told to use for IMAP, SMTP and HTTPS: the server host name set by
    /// the administrator, else the host the request came in on, else "mail." plus the domain of
    /// <paramref name="userName"/>.
    /// </summary>
    public static string ResolveMailHost(HttpContext http, string userName)
    {
        // A configured host name is trimmed and stripped of trailing dots, so "Mail.Example.Test."
        // becomes "mail.example.test".
        var configured = http.RequestServices.GetService<ServerNetworkDiagnosticsService>()?.CurrentServerHostName?.Trim().TrimEnd('.');
        if (!string.IsNullOrEmpty(configured))
            return configured.ToLowerInvariant();
        // Next in order comes the host of the incoming request, lowercased.
        var requestHost = http.Request.Host.Host;
        if (!string.IsNullOrWhiteSpace(requestHost))
            return requestHost.ToLowerInvariant();
        // The last '@' splits off the domain, so a user name ending in "@Corp.Test" gives
        // "mail.corp.test"; no '@', or '@' as the last character, gives "localhost".
        var at = userName.LastIndexOf('@');
        return at >= 0 && at < userName.Length - 1
            ? "mail." + userName[(at + 1)..].ToLowerInvariant()
            : "localhost";
    }
}
