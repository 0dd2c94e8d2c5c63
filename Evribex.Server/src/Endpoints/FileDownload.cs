/*
 * Sends one file, or one stored version of it, over HTTP with conditional and range handling.
 * SendAsync first takes metadata from the node or the chosen version and sets the caching and
 * security headers. It then answers 304 or 412 from the conditional headers, picks inline or
 * attachment and the Content-Type, parses a single Range, and sets the status and length. Only
 * non-HEAD, non-empty responses open the stream and copy exactly the computed length. SkipAsync
 * moves a non-seekable stream forward to the range start, and AsciiFallback builds the plain
 * filename parameter.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Services.Files;

namespace Evribex.Server.Endpoints;

/// <summary>Sicherer Datei-Versand für Browser, Share-Links und WebDAV: Inline/Download-Regeln,
/// No-Sniff, CSP, ETag/304, Range/206 (WebKit-Medien).</summary>
public static class FileDownload
{
    /// <summary>
    /// These are matched as prefixes, so "audio/" and "video/" cover every subtype, and
    /// "text/plain; charset=utf-8" also matches "text/plain".
    /// </summary>
    private static readonly string[] InlinePrefixes =
        ["image/png", "image/jpeg", "image/gif", "image/webp", "image/bmp", "image/avif",
         "application/pdf", "text/plain", "audio/", "video/"];

    public static bool IsSafeInline(string contentType) =>
        InlinePrefixes.Any(p => contentType.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    public static async Task SendAsync(HttpContext http, FileStorageService files, Principal? actor,
        FileNode node, Guid? versionId, bool forceAttachment, bool isDav)
    {
        var res = http.Response;
        var contentType = node.ContentType;
        long size = node.Size;
        var etag = node.ETag;
        var modified = node.ModifiedAtUtc;
        if (versionId is { } vid)
        {
            // Spezifische Version: eigenes Abbild
            var versions = await files.Store.ListVersionsAsync(node.Id, http.RequestAborted).ConfigureAwait(false);
            var v = versions.FirstOrDefault(x => x.Id == vid)
                ?? throw new FileStorageException(FileErrorCode.NotFound, "Die Version wurde nicht gefunden.");
            contentType = v.ContentType;
            size = v.Size;
            // The version ETag is at most the first 32 characters of the blob hash, wrapped in
            // quotes, so a 64-character hex hash yields 32 characters.
            etag = "\"" + v.BlobSha256[..Math.Min(32, v.BlobSha256.Length)] + "\"";
            modified = v.CreatedAtUtc;
        }
        res.Headers.ETag = etag;
        res.Headers.LastModified = modified.UtcDateTime.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        res.Headers.AcceptRanges = "bytes";
        // default-src 'none' blocks every load not allowed below, so only same-origin or data:
        // images, same-origin media and inline styles work, and sandbox also restricts inline
        // content.
        res.Headers.ContentSecurityPolicy =
            "default-src 'none'; img-src 'self' data:; media-src 'self'; style-src 'unsafe-inline'; sandbox";
        res.Headers.CacheControl = "private, no-cache";

        // ETag/If-None-Match → 304; If-Match → 412
        var inm = http.Request.Headers.IfNoneMatch.FirstOrDefault();
        // If-None-Match takes precedence: the If-Modified-Since check below only runs when
        // If-None-Match is absent.
        if (inm is not null && FileStorageService.EtagMatches(inm, etag)) { res.StatusCode = StatusCodes.Status304NotModified; return; }
        var im = http.Request.Headers.IfMatch.FirstOrDefault();
        if (im is not null && !FileStorageService.EtagMatches(im, etag)) { res.StatusCode = StatusCodes.Status412PreconditionFailed; return; }
        // Both times are compared in whole seconds because the Last-Modified header carries no
        // fractions, so modified 12:00:00.700 against If-Modified-Since 12:00:00 still gives 304.
        if (inm is null && DateTimeOffset.TryParse(http.Request.Headers.IfModifiedSince.FirstOrDefault(),
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var inums) && modified.ToUnixTimeSeconds() <= inums.ToUnixTimeSeconds())
        { res.StatusCode = StatusCodes.Status304NotModified; return; }

        // forceAttachment overrides the inline list. DAV clients keep the real type even for
        // attachments, while browsers get octet-stream for anything not rendered inline.
        bool inline = !forceAttachment && IsSafeInline(contentType);
        res.ContentType = inline ? contentType : (isDav ? contentType : "application/octet-stream");
        // Inline-Antworten an DAV-Clients kommen ohne Content-Disposition aus
        if (!isDav || !inline)
        {
            // filename holds the ASCII fallback and filename* holds the full UTF-8 name,
            // percent-encoded.
            res.Headers.ContentDisposition = new System.Net.Mime.ContentDisposition { Inline = inline, FileName = AsciiFallback(node.Name) }.ToString()
                + "; filename*=UTF-8''" + Uri.EscapeDataString(node.Name);
        }

        // Range (RFC 9110): bytes=a-b, bytes=a-, bytes=-suffix
        long start = 0, end = size - 1;
        bool partial = false;
        var range = http.Request.Headers.Range.FirstOrDefault();
        var ifRange = http.Request.Headers.IfRange.FirstOrDefault();  // RFC 9110 If-Range
        // Range is ignored for empty files, on an If-Range mismatch, for units other than bytes,
        // and for multi-range requests containing a comma; all of these fall through to a full
        // 200.
        if (range is not null && size > 0
            && (ifRange is null || FileStorageService.EtagMatches(ifRange, etag))
            && range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) && !range.Contains(','))
        {
            var spec = range["bytes=".Length..].Trim();
            int dash = spec.IndexOf('-');
            bool parsed = dash >= 0;
            if (parsed && dash == 0)
            {
                // Suffix-Range: letzte N Bytes
                parsed = long.TryParse(spec[1..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long suffix) && suffix > 0;
                // A suffix larger than the file is clamped: with size 100, "bytes=-500" gives 0-99
                // and "bytes=-10" gives 90-99, while "bytes=-0" is rejected.
                if (parsed) { start = Math.Max(0, size - suffix); end = size - 1; }
            }
            else if (parsed)
            {
                // NumberStyles.None rejects signs and surrounding whitespace, so a start like "+5"
                // fails to parse.
                parsed = long.TryParse(spec[..dash], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out start);
                if (parsed && dash < spec.Length - 1)
                    parsed = long.TryParse(spec[(dash + 1)..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out end);
                else end = size - 1;
                // With size 100, "bytes=10-" and "bytes=10-500" both become 10-99.
                end = Math.Min(end, size - 1);
            }
            // Only a start at or past the end yields 416; with size 100, "bytes=100-" does.
            if (parsed && start >= size)
            {
                res.Headers.ContentRange = $"bytes */{size}";
                res.StatusCode = StatusCodes.Status416RangeNotSatisfiable;
                return;
            }
            // Unparseable or inverted ranges such as "bytes=50-10" are served as a full 200, not
            // 416.
            if (parsed && start <= end) partial = true;
            else { start = 0; end = size - 1; }
        }

        // For size 0, end is -1, so the length is set to 0 directly.
        long length = size == 0 ? 0 : (end - start + 1);
        res.StatusCode = partial ? StatusCodes.Status206PartialContent : StatusCodes.Status200OK;
        if (partial) res.Headers.ContentRange = $"bytes {start}-{end}/{size}";
        res.ContentLength = length;
        // HEAD receives every header, including Content-Length, but no body.
        if (HttpMethods.IsHead(http.Request.Method) || length == 0) return;

        await using var stream = await files.OpenReadAsync(actor, node, versionId, http.RequestAborted).ConfigureAwait(false);
        if (start > 0)
        {
            if (stream.CanSeek) stream.Seek(start, SeekOrigin.Begin);
            else await SkipAsync(stream, start, http.RequestAborted).ConfigureAwait(false);
        }
        var buf = new byte[81920];
        long remaining = length;
        while (remaining > 0)
        {
            // Each read is capped at the remaining count, so the body never exceeds
            // Content-Length.
            int r = await stream.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, remaining)), http.RequestAborted).ConfigureAwait(false);
            if (r == 0) break;
            await res.Body.WriteAsync(buf.AsMemory(0, r), http.RequestAborted).ConfigureAwait(false);
            remaining -= r;
        }
    }

    /// <summary>
    /// Reads and discards count bytes, and stops quietly if the stream ends first.
    /// </summary>
    private static async Task SkipAsync(Stream s, long count, CancellationToken ct)
    {
        var buf = new byte[81920];
        while (count > 0)
        {
            int r = await s.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, count)), ct).ConfigureAwait(false);
            if (r == 0) break;
            count -= r;
        }
    }

    // ASCII-Fallback ohne Steuerzeichen; der volle Name geht percent-codiert in filename*
    private static string AsciiFallback(string name)
    {
        var ascii = new System.Text.StringBuilder(name.Length);
        // For example, Bericht ä".pdf becomes Bericht __.pdf.
        foreach (var c in name) ascii.Append(c < 32 || c > 126 || c is '"' or '\\' ? '_' : c);
        return ascii.ToString();
    }
}
