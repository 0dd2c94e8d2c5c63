/*
 * Turns a license denial into an HTTP error response for one of two Exchange protocols. EWS
 * denials become a SOAP fault with status 500, and MAPI denials become a 403 HTML page. The public
 * methods either return an IResult for an endpoint to return or write straight to an HttpContext.
 * Both routes build the same private result class, so their output matches.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Evribex.Core.Licensing;

namespace Evribex.Server.Services;

public static class ExchangeLicenseHttp
{
    public static IResult EwsDenied(ExchangeLicenseDecision decision) => new EwsDeniedResult(decision.Reason);

    public static IResult MapiDenied(ExchangeLicenseDecision decision) => new MapiDeniedResult(decision.Reason);

    public static Task WriteEwsDeniedAsync(HttpContext http, ExchangeLicenseDecision decision) => new EwsDeniedResult(decision.Reason).ExecuteAsync(http);

    public static Task WriteMapiDeniedAsync(HttpContext http, ExchangeLicenseDecision decision) => new MapiDeniedResult(decision.Reason).ExecuteAsync(http);

    private sealed class EwsDeniedResult(ExchangeLicenseDenialReason reason) : IResult
    {
        public async Task ExecuteAsync(HttpContext httpContext)
        {
            // The body is encoded before the headers are set so that ContentLength can be the
            // exact UTF-8 byte count.
            byte[] body = Encoding.UTF8.GetBytes(ExchangeLicenseResponses.EwsAccessDeniedSoapFault(reason));
            httpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
            httpContext.Response.ContentType = "text/xml; charset=utf-8";
            httpContext.Response.Headers.CacheControl = "no-store";
            httpContext.Response.ContentLength = body.LongLength;
            // The write is tied to RequestAborted, so it is cancelled if the client disconnects.
            await httpContext.Response.Body.WriteAsync(body, httpContext.RequestAborted).ConfigureAwait(false);
        }
    }

    private sealed class MapiDeniedResult(ExchangeLicenseDenialReason reason) : IResult
    {
        public async Task ExecuteAsync(HttpContext httpContext)
        {
            IHeaderDictionary requestHeaders = httpContext.Request.Headers;
            HttpResponse response = httpContext.Response;
            response.StatusCode = StatusCodes.Status403Forbidden;
            response.ContentType = "text/html; charset=utf-8";
            response.Headers.CacheControl = "private";
            // Invariant culture keeps the header's digits independent of the server's locale.
            response.Headers["X-ResponseCode"] = ExchangeLicenseResponses.MapiResponseCode(reason).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            // Each of these request headers is echoed back only when it is present with a value.
            // StringValues.ToString joins multiple values with commas.
            foreach (string headerName in new[] { "X-RequestType", "X-RequestId", "X-ClientInfo" })
            {
                if (requestHeaders.TryGetValue(headerName, out Microsoft.Extensions.Primitives.StringValues value)
                    && value.Count > 0)
                {
                    response.Headers[headerName] = value.ToString();
                }
            }

            // The message is HTML-encoded because the response is declared as text/html.
            byte[] body = Encoding.UTF8.GetBytes(WebUtility.HtmlEncode(ExchangeLicenseResponses.ClientMessage(reason)));
            response.ContentLength = body.LongLength;
            await response.Body.WriteAsync(body, httpContext.RequestAborted).ConfigureAwait(false);
        }
    }
}
