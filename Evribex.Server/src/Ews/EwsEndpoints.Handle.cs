/*
 * Handles one EWS SOAP request from start to finish: it checks the switch, sign-in and licence,
 * parses the envelope, and dispatches the first body element through the Operations table.
 * GetStreamingEvents is the one exception, and it is sent to EwsNotifications.StreamAsync, which
 * writes its own response. Normal results, and EwsError results mapped to response messages, are
 * traced on the event bus, logged when any response code is not NoError, and wrapped in the
 * envelope of the version the client asked for. Unreadable envelopes, unknown operations and
 * unexpected exceptions get a SOAP fault with status 500.
 */
using System.Xml;
using System.Xml.Linq;
using Evribex.Core.Diagnostics;
using Evribex.Core.Events;
using Evribex.Protocols.Ews;
using Evribex.Server.Auth;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Evribex.Server.Ews;

public static partial class EwsEndpoints
{
    /// <summary>
    /// One SOAP request: the switch, sign-in (401 with the challenges on failure), the licence,
    /// then the operation named by the first element of the SOAP body, answered in the envelope
    /// of the version the client asked for. Unknown operations and unreadable envelopes get a
    /// SOAP fault; an operation that throws is recorded and answered with a fault.
    /// </summary>
    static async Task HandleAsync(HttpContext http, Microsoft.Extensions.Configuration.IConfiguration config,
        Microsoft.Extensions.Logging.ILoggerFactory loggers, IMailEventBus bus, IExceptionRecorder exceptions)
    {
        // The logger is created before the switch check, but it is first used only after sign-in
        // succeeds.
        var log = loggers.CreateLogger("Evribex.Ews");
        if (!IsEnabled(config))
        {
            http.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        var user = await AuthenticateAsync(http);
        if (user is null)
        {
            // A blocked address already carries its 403.
            if (http.Response.StatusCode == StatusCodes.Status403Forbidden) return;
            http.Response.StatusCode = StatusCodes.Status401Unauthorized;
            http.Response.Headers.WWWAuthenticate = "Basic realm=\"evribex\", charset=\"UTF-8\"";
            ModernHttpAuth.AppendChallenges(http);
            return;
        }
        // When WriteLicenseDeniedAsync returns true it has already written the response, so
        // handling stops there.
        if (await WriteLicenseDeniedAsync(http, user, log)) return;

        // A GET is a reachability probe: signed in and licensed is all it asks.
        if (HttpMethods.IsGet(http.Request.Method))
        {
            http.Response.StatusCode = StatusCodes.Status200OK;
            return;
        }

        XElement? header, request;
        try
        {
            using var buffer = new MemoryStream();
            await http.Request.Body.CopyToAsync(buffer, http.RequestAborted);
            // The header is kept alongside the request because EwsContext takes it, and it carries
            // the requested version that later picks the response envelope.
            var doc = EwsXml.ParseSafe(buffer.ToArray());
            var envelope = doc.Root;
            header = envelope?.Child("Header");
            request = envelope?.Child("Body")?.Elements().FirstOrDefault();
        }
        catch (Exception ex) when (ex is XmlException or InvalidDataException or InvalidOperationException)
        {
            log.LogInformation("EWS request from {User} not readable: {Message}", user.Name, ex.Message);
            await WriteAsync(http, EwsSoap.Fault("ErrorInvalidRequest", "The request is not a readable SOAP envelope."), StatusCodes.Status500InternalServerError);
            return;
        }
        // GetStreamingEvents is not in the Operations table, but it passes this check by name.
        // Everything else must be found in the table.
        if (request is null || (!Operations.TryGetValue(request.Name.LocalName, out var operation)
                                && request.Name.LocalName != "GetStreamingEvents"))
        {
            var name = request?.Name.LocalName ?? "(none)";
            log.LogInformation("EWS operation {Operation} from {User} is not supported", name, user.Name);
            await WriteAsync(http, EwsSoap.Fault("ErrorInvalidRequest", $"The operation {name} is not supported."), StatusCodes.Status500InternalServerError);
            return;
        }

        // An unknown remote address becomes an empty string in the exception record and the trace
        // event.
        var ip = http.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
        var ctx = new EwsContext(http, user, header);
        // GetStreamingEvents writes its own chunked response instead of one envelope.
        if (request.Name.LocalName == "GetStreamingEvents")
        {
            await EwsNotifications.StreamAsync(ctx, request, EwsSoap.VersionFor(ctx.RequestedVersion));
            return;
        }
        XElement response;
        try
        {
            // The null-forgiving operator holds here because the streaming case has already
            // returned, so the table lookup must have succeeded.
            response = await operation!(ctx, request);
        }
        catch (EwsError e)
        {
            // An EwsError is not a fault: it becomes a normal response message with error codes
            // and is returned with status 200.
            response = EwsSoap.Response(request.Name.LocalName, EwsSoap.FromError(request.Name.LocalName, e));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            exceptions.Record(ex, "EWS", request.Name.LocalName, ExceptionSeverity.Error, ip, user.Name);
            log.LogWarning(ex, "EWS {Operation} failed for {User}. Request: {Request}", request.Name.LocalName, user.Name, Shorten(request.ToString()));
            await WriteAsync(http, EwsSoap.Fault("ErrorInternalServerError", "An internal server error occurred."), StatusCodes.Status500InternalServerError);
            return;
        }

        var summary = Summarize(response);
        bus.Publish(new LiveProtocolTraceEvent("EWS", ip, user.Name, "S->C", $"{request.Name.LocalName} {summary}"));
        // A summary of "-" is never logged. Otherwise it is split on commas, and the request is
        // logged if any part does not start with NoError. For example, "NoError,ErrorItemNotFound"
        // is logged but "NoError,NoError" is not.
        if (summary != "-" && summary.Split(',').Any(c => !c.StartsWith("NoError", StringComparison.Ordinal)))
            log.LogInformation("EWS {Operation} for {User}: {Codes}{Detail}", request.Name.LocalName, user.Name, summary, ErrorDetail(request, response));
        await WriteAsync(http, EwsSoap.Envelope(EwsSoap.VersionFor(ctx.RequestedVersion), response), StatusCodes.Status200OK);
    }
}
