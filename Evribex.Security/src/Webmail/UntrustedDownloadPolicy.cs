namespace Evribex.Security.Webmail;

/// <summary>
/// How a server may serve bytes that never passed its own sanitizer or scanner.
/// </summary>
/// <remarks>
/// Webmail serves two kinds of untrusted downloadable bytes from its own origin: message
/// attachments (sender supplied) and drive file versions (permission holder supplied).
/// Defined once so the attachment route and the drive download route cannot drift apart.
///
/// The failure this rule prevents is concrete and per origin: a body whose
/// <c>Content-Type</c> says text/html, served from our origin, would run its script with
/// the user's session cookie and perform any account action as them. <c>Content-Type</c>
/// is attacker chosen, so it is checked as a text label and never trusted to select a
/// harmless type (CWE-79).
/// </remarks>
public static class UntrustedDownloadPolicy
{
    /// <summary>The generic, inert response type.</summary>
    public const string OctetStream = "application/octet-stream";

    /// <summary>
    /// A session cookie deliberately does not block scripts the uploader already placed in the
    /// object: the authenticated user is then the victim. <c>sandbox</c> withholds the origin
    /// from any document that reaches the object, and <c>default-src 'none'</c> forbids
    /// fetching as a second line of defense.
    /// </summary>
    public const string ContentSecurityPolicy = "default-src 'none'; sandbox";

    /// <summary>Raster image types that render inline without running script.</summary>
    private static readonly string[] InlineImageTypes =
        ["image/png", "image/jpeg", "image/gif", "image/webp", "image/bmp", "image/avif"];

    /// <summary>
    /// <c>text/*</c> types that render as inert plain text. Every other text type is treated
    /// as active: <c>text/html</c>, <c>text/xml</c>, and unknown labels, which a browser
    /// content sniffs either way — CWE-79.
    /// </summary>
    private static readonly string[] HarmlessTextTypes =
        ["text/plain", "text/csv", "text/calendar", "text/vcard", "text/x-vcard", "text/directory", "text/rtf"];

    /// <summary>
    /// The <c>Content-Type</c> to serve: the media type exactly as stored, or octet-stream
    /// when it is malformed, untyped or active.
    /// </summary>
    public static string SafeContentType(string? contentType)
    {
        // An empty result means the header was missing, malformed or carried control characters;
        // any of those falls back to octet-stream rather than echoing the raw text.
        var mediaType = MediaTypeOf(contentType);
        // A body with no usable type is served as a plain byte stream: served with nosniff
        // and no type at all, a browser refuses to open it.
        return mediaType.Length == 0 || IsActive(mediaType) ? OctetStream : contentType!.Trim();
    }

    /// <summary>The declared type when inline preview is permitted, otherwise octet-stream.</summary>
    public static string SafeInlineImageContentType(string? contentType)
    {
        // Compared against the lowercase media type with parameters dropped, so "IMAGE/PNG; x=1"
        // previews as "image/png", while anything not on the raster list downloads as bytes.
        var mediaType = MediaTypeOf(contentType);
        return Array.Exists(InlineImageTypes, t => string.Equals(t, mediaType, StringComparison.Ordinal))
            ? mediaType
            : OctetStream;
    }

    /// <summary>Control characters cut the name in half when a downloader copies it into a path.</summary>
    public static string SafeFileName(string? fileName, string fallback = "attachment.bin")
    {
        // Null and whitespace-only names reach the fallback the same way an empty name does.
        var name = (fileName ?? string.Empty).Trim();
        if (name.Length > 0) name = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return name.Length > 0 ? name : fallback;
    }

    /// <summary>
    /// Whether a media type can run script when rendered as a document.
    /// </summary>
    /// <param name="mediaType">Lowercase type/subtype, no parameters.</param>
    /// <remarks>
    /// Deliberately open: unknown <c>text/*</c> subtypes are treated as active rather than
    /// enumerated, because an attacker who controls the label chooses the one type defenders forgot.
    /// </remarks>
    public static bool IsActive(string mediaType)
    {
        // Callers may pass an unnormalised label, so case and surrounding space are normalised
        // here as well; "TEXT/HTML " counts as active.
        var lower = mediaType.Trim().ToLowerInvariant();
        var slash = lower.IndexOf('/');
        // A label without a slash is matched as if the whole string were the subtype.
        var subtype = slash >= 0 ? lower[(slash + 1)..] : lower;

        // These are substring checks, so "xhtml", "x-javascript" and "svg+xml" all match without
        // being listed one by one.
        if (subtype.Contains("html", StringComparison.Ordinal)
            || subtype == "xml" || subtype.EndsWith("+xml", StringComparison.Ordinal)
            || subtype.Contains("svg", StringComparison.Ordinal)
            || subtype.Contains("script", StringComparison.Ordinal)
            || subtype.Contains("xsl", StringComparison.Ordinal)
            || lower.StartsWith("multipart/", StringComparison.Ordinal))
            return true;

        // Anything text/* outside the harmless list is active, including unrecognised subtypes.
        return lower.StartsWith("text/", StringComparison.Ordinal)
            && !Array.Exists(HarmlessTextTypes, t => string.Equals(t, lower, StringComparison.Ordinal));
    }

    /// <summary>The media type alone: valid, ASCII, no control characters, parameters dropped.</summary>
    /// <remarks>
    /// Must reject <c>application/octet-stream\r\nContent-Type: text/html</c>, which a
    /// tab-and-space-only check would accept: CRLF is whitespace-adjacent and a browser
    /// honours a second header line as the true type (CWE-113).
    /// </remarks>
    private static string MediaTypeOf(string? contentType)
    {
        // Null, empty and whitespace-only headers all yield the empty string, which both public
        // methods treat as "no usable type".
        if (string.IsNullOrWhiteSpace(contentType)) return string.Empty;
        var header = contentType.Trim();
        // This check runs before the header is split at ';', so a control character hidden inside
        // the parameters also rejects the whole header.
        if (header.Any(char.IsControl)) return string.Empty; // CRLF ⇒ header injection
        var semi = header.IndexOf(';');
        var mediaType = (semi >= 0 ? header[..semi] : header).Trim().ToLowerInvariant();

        // The media type is "type/subtype" built from token characters and nothing else.
        var slash = mediaType.IndexOf('/');
        // Exactly one slash is required, with text on both sides: "/png", "image/" and "a/b/c" are
        // all rejected.
        if (slash <= 0 || slash == mediaType.Length - 1 || mediaType.IndexOf('/', slash + 1) >= 0) return string.Empty;
        foreach (var c in mediaType)
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('/' or '-' or '.' or '+' or '_')) return string.Empty;

        // The result is lowercase and keeps no parameters, for example "Text/Plain; charset=utf-8"
        // becomes "text/plain".
        return mediaType;
    }
}
