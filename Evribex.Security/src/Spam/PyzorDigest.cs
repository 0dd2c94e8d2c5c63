using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using Evribex.Storage.Indexing;

namespace Evribex.Security.Spam;

/// <summary>
/// Pyzor-style message digest: SHA-1 over normalized body lines — long strings, e-mail addresses,
/// URLs and whitespace removed, short lines dropped, and for longer messages only a few slices
/// of lines hashed.
/// </summary>
public static partial class PyzorDigest
{
    /// <summary>
    /// Lines shorter than this after normalization never contribute to the digest.
    /// </summary>
    private const int MinLineLength = 8;
    private const int AtomicNumLines = 4;

    // Messages with at most four qualifying lines are hashed whole; otherwise these
    // (percent offset, line count) slices are.
    private static readonly (int Offset, int Length)[] Spec = [(20, 3), (60, 3)];

    /// <summary>
    /// Runs first, so any token of ten or more non-space characters, including most addresses and
    /// URLs, is gone before the narrower patterns run.
    /// </summary>
    [GeneratedRegex(@"\S{10,}", RegexOptions.CultureInvariant)] private static partial Regex LongStr();
    [GeneratedRegex(@"\S+@\S+", RegexOptions.CultureInvariant)] private static partial Regex Email();
    [GeneratedRegex(@"[a-z]+:\S+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)] private static partial Regex Url();
    [GeneratedRegex(@"\s", RegexOptions.CultureInvariant)] private static partial Regex Ws();
    [GeneratedRegex(@"\r\n|[\n\r\v\f\x1C\x1D\x1E\u0085\u2028\u2029]", RegexOptions.CultureInvariant)]
    private static partial Regex LineBreak();
    // HTML part handling: script/style blocks collapse to a placeholder tag, and the text
    // between tags is joined with single spaces.
    [GeneratedRegex(@"<(script|style)\b[^>]*>.*?</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 500)]
    private static partial Regex ScriptStyle();
    /// <summary>
    /// Splitting on tags leaves the text between them; the "&lt;x&gt;" placeholder from
    /// script/style removal is itself a tag, so it vanishes here.
    /// </summary>
    [GeneratedRegex(@"<!--.*?-->|<![^>]*>|<\?[^>]*>|</?[a-zA-Z][^>]*>", RegexOptions.Singleline | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 500)]
    private static partial Regex Tag();

    /// <summary>Drops long tokens, e-mail addresses and URLs from one body line, then all whitespace.</summary>
    public static string Normalize(string line) =>
        Ws().Replace(Url().Replace(Email().Replace(LongStr().Replace(line, string.Empty), string.Empty), string.Empty), string.Empty).Trim();

    /// <summary>
    /// Visible text of an HTML part: script/style blocks and tags removed, entities decoded, and the
    /// remaining text fragments joined with spaces. On a regex timeout the linear fallback stripper
    /// is used so degenerate input can't hang classification.
    /// </summary>
    public static string StripHtml(string html)
    {
        // Both HTML patterns carry a 500 ms match timeout, which throws the exception caught
        // below.
        try
        {
            var noScripts = ScriptStyle().Replace(html, "<x>");
            return string.Join(' ', Tag().Split(noScripts)
                .Select(t => WebUtility.HtmlDecode(t).Trim())
                .Where(t => t.Length > 0));
        }
        catch (RegexMatchTimeoutException) { return SmartDocumentExtractor.StripHtmlFast(html); }
    }

    public static string DigestNormalizedLines(IEnumerable<string> normalizedLines)
    {
        // Filters again so callers passing unfiltered lines get the same result as Compute.
        var lines = normalizedLines.Where(l => l.Length >= MinLineLength).Select(l => Encoding.UTF8.GetBytes(l)).ToList();
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        // Up to four lines are hashed whole, in order; with zero lines this hashes nothing and
        // returns the SHA-1 of empty input.
        if (lines.Count <= AtomicNumLines)
            foreach (var l in lines) h.AppendData(l);
        else
            foreach (var (offset, length) in Spec)
                for (var i = 0; i < length; i++)
                {
                    // With 10 lines, the 20% slice starts at 2 and takes indices 2-4, the 60%
                    // slice takes 6-8; the bounds check matters only for very small counts.
                    var idx = offset * lines.Count / 100 + i; // floor
                    if (idx < lines.Count) h.AppendData(lines[idx]);
                }
        // Lowercase hex of the 20-byte SHA-1, i.e. 40 characters.
        return Convert.ToHexStringLower(h.GetHashAndReset());
    }

    /// <summary>The message's digest, or null when the body has no qualifying lines.</summary>
    public static string? Compute(MimeMessage message)
    {
        var lines = new List<string>();
        foreach (var payload in Payloads(message.Body))
            foreach (var raw in LineBreak().Split(payload))
            {
                var normalized = Normalize(raw);
                if (normalized.Length >= MinLineLength) lines.Add(normalized);
            }
        // Null rather than the empty-input hash, so bodies with no qualifying text do not all
        // share one digest.
        return lines.Count == 0 ? null : DigestNormalizedLines(lines);
    }

    /// <summary>
    /// Body payloads in document order: multiparts and attached messages are walked recursively,
    /// text parts are decoded by their charset (HTML parts tag-stripped), and other parts yield their
    /// raw content read as Latin-1.
    /// </summary>
    private static IEnumerable<string> Payloads(MimeEntity? entity)
    {
        switch (entity)
        {
            case Multipart m:
                foreach (var part in m)
                    foreach (var p in Payloads(part)) yield return p;
                yield break;
            // An attached message with no parsed inner message falls through and contributes
            // nothing.
            case MessagePart { Message: { } inner }:
                foreach (var p in Payloads(inner.Body)) yield return p;
                yield break;
            // Parts without content, and any other entity type, yield no payload.
            case MimePart part when part.Content is not null:
                if (part.ContentType.MediaType.Equals("text", StringComparison.OrdinalIgnoreCase))
                {
                    var text = DecodeText(part);
                    yield return part.ContentType.MediaSubtype.Equals("html", StringComparison.OrdinalIgnoreCase)
                        ? StripHtml(text) : text;
                }
                // Non-text parts contribute their raw content.
                else
                {
                    using var ms = new MemoryStream();
                    var stream = part.Content.Stream;
                    // Rewinds so content read earlier is copied from the start; a non-seekable
                    // stream is copied from its current position.
                    if (stream.CanSeek) stream.Position = 0;
                    stream.CopyTo(ms);
                    // GetBuffer avoids a copy; the explicit length excludes the buffer's unused
                    // tail. Latin-1 maps every byte to one char, so this never throws.
                    yield return Encoding.Latin1.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                }
                yield break;
        }
    }

    private static string DecodeText(MimePart part)
    {
        using var ms = new MemoryStream();
        // Undoes the transfer encoding, such as base64 or quoted-printable, before charset
        // decoding.
        part.Content.DecodeTo(ms);
        var bytes = ms.ToArray();
        var charset = part.ContentType.Charset;
        // Decode leniently: undecodable bytes are dropped and an unknown charset falls back to
        // US-ASCII, so a malformed part never throws out of Compute().
        var fallback = new DecoderReplacementFallback(string.Empty);
        Encoding encoding;
        try
        {
            encoding = string.IsNullOrWhiteSpace(charset)
                ? Encoding.GetEncoding("us-ascii", EncoderFallback.ReplacementFallback, fallback)
                : Encoding.GetEncoding(charset.Trim(), EncoderFallback.ReplacementFallback, fallback);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            // An unknown or malformed charset name lands here instead of failing the whole
            // message.
            encoding = Encoding.GetEncoding("us-ascii", EncoderFallback.ReplacementFallback, fallback);
        }
        return encoding.GetString(bytes);
    }
}
