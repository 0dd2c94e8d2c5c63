using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Evribex.Security.Webmail;

namespace Evribex.Server.Endpoints;

/// <summary>The single approved way to serve UNTRUSTED content (inbound mail)
/// as a file. Two guarantees, then out:
///   1. MIME is never client-supplied against risk - the content type goes
///      through UntrustedDownloadPolicy's active-content deny-list;
///   2. every such response carries a hostile content-hosting header set:
///      nosniff plus a CSP that sandboxes and forbids all script. This second
///      line holds even when a type beats (1), and protects the SPA.
/// Everything that serves message-derived bytes routes through here - the
/// convention is that reaching for Results.File directly is a mistake.</summary>
public static class UntrustedFileResults
{
    /// <summary>
    /// Both the content type and the file name go through the policy, and the fallback name is used
    /// when the supplied one is rejected.
    /// </summary>
    public static IResult Download(byte[] data, string contentType,
                                   string fileName,
                                   string fallbackFileName = "attachment.bin") =>
        new Sandboxed(Results.File(
            data, UntrustedDownloadPolicy.SafeContentType(contentType),
            UntrustedDownloadPolicy.SafeFileName(fileName, fallbackFileName)));

    /// <summary>
    /// Same policy as the byte-array overload; the stream is handed to the inner file result rather
    /// than read here.
    /// </summary>
    public static IResult Download(System.IO.Stream data, string contentType,
                                   string fileName,
                                   string fallbackFileName = "attachment.bin") =>
        new Sandboxed(Results.File(
            data, UntrustedDownloadPolicy.SafeContentType(contentType),
            UntrustedDownloadPolicy.SafeFileName(fileName, fallbackFileName)));

    /// <summary>Inline rendering for `<img>` tags in the reader. Strictly
    /// raster-image content or octet-stream; the browser decodes it as an
    /// image and never runs script or renders HTML structure. SVG (XML, can
    /// carry script) refuses and falls to octet-stream. No Content-
    /// Disposition, so the file-name policy is not consulted here.</summary>
    public static IResult InlineImage(byte[] data, string contentType) =>
        new Sandboxed(Results.File(
            data, UntrustedDownloadPolicy.SafeInlineImageContentType(contentType)));

    // Stamped before the inner result writes the body, so every response
    // produced through this class carries the nosniff and sandbox CSP headers.
    private sealed class Sandboxed(IResult inner) : IResult
    {
        public Task ExecuteAsync(HttpContext httpContext)
        {
            // Headers are set before the inner result runs because once it starts writing the body
            // the response has begun and headers can no longer be added.
            var headers = httpContext.Response.Headers;
            headers.XContentTypeOptions = "nosniff";
            // The CSP forbids every fetch and script and sandboxes the document, so even a type
            // that slips past the deny-list cannot run script in this origin.
            headers.ContentSecurityPolicy = "default-src 'none'; sandbox";
            return inner.ExecuteAsync(httpContext);
        }
    }
}
