using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MimeKit;
namespace Evribex.Security.EmailAuth;
public static class InboundTrustHeaders
{
    // Marks a message that arrived over inbound SMTP from outside. Set
    // server-side; any copy a sender supplies is stripped.
    public const string OriginHeader = "X-Evribex-Origin";
    public const string OriginExternal = "smtp-inbound";

    // Headers that are only ever added / rewritten by THIS server. Any inbound
    // copy is removed before final storage.
    //
    // Prefixes carry the TRAILING DASH deliberately: a bare "X-Spam" entry
    // would match "X-SpamBurger" etc.
    private static readonly string[] ExactNames =
    [
        "X-Evribex-Gatekeeper-Verified", "X-Evribex-Gatekeeper-Reason",
        "X-Evribex-Gatekeeper-Status", "X-Evribex-First-Contact",
        "X-Evribex-Sandbox", "X-Evribex-Sender-Service",
        OriginHeader
    ];

    private static readonly string[] Prefixes = ["X-Spam-", "X-Evribex-Spam-"];

    /// <summary>
    /// True when <paramref name="field"/> (a header field name, possibly with
    /// surrounding whitespace) is a server-generated trust header that an inbound
    /// message must not get to keep.
    /// </summary>
    public static bool IsServerTrustHeader(string field)
    {
        if (string.IsNullOrWhiteSpace(field))
            return false;

        var name = field.Trim();
        foreach (var exact in ExactNames)
            if (name.Equals(exact, StringComparison.OrdinalIgnoreCase))
                return true;
        foreach (var prefix in Prefixes)
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Removes sender-supplied server-trust headers in place, together with
    /// any <c>Authentication-Results</c> claiming THIS server's authserv-id
    /// (<paramref name="authServId"/>): only this server writes those, so an
    /// inbound copy is a forgery. Returns how many were removed.
    /// </summary>
    public static int StripSenderSupplied(HeaderList? headers, string? authServId)
    {
        if (headers is null)
            return 0;

        var removed = 0;
        // Walk backwards so RemoveAt(i) never shifts an entry that has not been checked yet.
        for (var i = headers.Count - 1; i >= 0; i--)
        {
            var field = headers[i].Field;
            // A foreign Authentication-Results is kept; only one naming this server's authserv-id
            // is removed.
            var strip = IsServerTrustHeader(field) || (
                field.Equals("Authentication-Results", StringComparison.OrdinalIgnoreCase)
                && AuthenticationResultsReader.IsOwnAuthServId(headers[i].Value, authServId));
            if (strip)
            {
                headers.RemoveAt(i);
                removed++;
            }
        }

        return removed;
    }

    /// <summary>
    /// Raw-bytes <see cref="InboundTrustHeaders.StripSenderSupplied(HeaderList, string)"/>.
    ///
    /// Field names are trimmed before matching, so a forged header with an
    /// extra space before the colon (<c>X-Evribex-Origin : x</c>), which a
    /// lenient parser reads as the trust header, is removed as well.
    /// Survivors and the body are copied verbatim so their bytes — and any
    /// signature over them — are preserved. Only a removal that actually
    /// happens triggers a rewrite; a clean message keeps its original bytes.
    /// </summary>
    public static byte[] StripSenderSuppliedRaw(byte[] message, string? authServId)
    {
        if (message is null || message.Length == 0)
            return message ?? [];

        var headerEnd = FindHeaderEnd(message);
        var ranges = new List<(int Start, int End)>();
        var stripped = false;
        var position = 0;
        // Each pass consumes one whole field, continuation lines included, so ranges line up with
        // field boundaries.
        while (position < headerEnd)
        {
            var start = position;
            var end = NextLine(message, position, headerEnd);
            // Unfold: a continuation line belongs to the field above it.
            while (end < headerEnd && (message[end] == (byte)' ' || message[end] == (byte)'\t'))
                end = NextLine(message, end, headerEnd);
            position = end;

            // Trimmed name: "X-Evribex-Origin :" is caught like "X-Evribex-Origin:".
            var colon = Array.IndexOf(message, (byte)':', start, end - start);
            var strip = false;
            // A line with no colon, or one starting with a colon, has no name and is always kept.
            if (colon > start)
            {
                // Names are matched as ASCII; the Authentication-Results value is read as UTF-8 so
                // its authserv-id can be compared.
                var name = Encoding.ASCII.GetString(message, start, colon - start).Trim();
                if (IsServerTrustHeader(name))
                    strip = true;
                else if (name.Equals("Authentication-Results", StringComparison.OrdinalIgnoreCase)
                    && AuthenticationResultsReader.IsOwnAuthServId(
                        Encoding.UTF8.GetString(message, colon + 1, end - colon - 1), authServId))
                    strip = true;
            }

            if (strip)
                stripped = true;
            else
                ranges.Add((start, end));
        }

        // Returning the same array keeps an unchanged message byte-identical and avoids a copy.
        if (!stripped)
            return message;

        using var output = new MemoryStream(message.Length);
        foreach (var (start, end) in ranges)
            output.Write(message, start, end - start);
        // Everything from the header end on, including the blank separator line and the body, is
        // written unchanged.
        output.Write(message, headerEnd, message.Length - headerEnd);
        return output.ToArray();
    }

    // Header/body split: the blank line ending the block. Lenient about a
    // missing empty line, a body with no header block, and CRLF vs LF.
    private static int FindHeaderEnd(byte[] m)
    {
        // Only line starts are examined, so an LF or CRLF found here is an empty line, the end of
        // the header block.
        for (var i = 0; i < m.Length; i = NextLine(m, i, m.Length))
        {
            if (m[i] == (byte)'\n')
                return i;
            if (m[i] == (byte)'\r' && i + 1 < m.Length && m[i + 1] == (byte)'\n')
                return i;
        }

        // No blank line: the whole message is treated as headers with an empty body.
        return m.Length;
    }

    private static int NextLine(byte[] m, int pos, int limit)
    {
        // The search is capped at limit, so a header scan never runs into the body; a last line
        // without LF ends at limit.
        var eol = Array.IndexOf(m, (byte)'\n', pos, limit - pos);
        return eol < 0 ? limit : eol + 1;
    }

    public static bool IsExternalSmtpOrigin(HeaderList? headers)
        => string.Equals(headers?[OriginHeader]?.Trim(), OriginExternal, StringComparison.OrdinalIgnoreCase);
}
