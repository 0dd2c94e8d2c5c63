using System.Globalization;
using System.Net;
using System.Text;
using MimeKit;

namespace Evribex.Security.EmailAuth;

/// <summary>
/// Parses Authentication-Results headers (RFC 8601) into method results with their
/// dotted properties (header.d=, smtp.mailfrom=, ...). An empty header or one without
/// an authserv-id yields null: an unparseable verdict must never read as a pass.
/// </summary>
public static class AuthenticationResultsReader
{
    /// <summary>The field name.</summary>
    public const string HeaderName = "Authentication-Results";

    /// <summary>Parses one header value; null when it is empty or carries no authserv-id.</summary>
    public static AuthResultsView? Parse(string? headerValue)
    {
        // Null or blank input yields null rather than an empty view, so a missing header can never
        // be mistaken for one that simply lists no passes.
        if (string.IsNullOrWhiteSpace(headerValue)) { return null; }

        // comments may nest arbitrarily: strip before splitting, or a ';' inside a comment
        // would split the header at the wrong place
        var segments = StripComments(headerValue.Replace("\r", " ").Replace("\n", " "))
            .Split(';');

        // Split always returns at least one element, so segments[0] exists even when the header
        // has no ';' at all.
        var serv = ReadServId(segments[0]);
        if (serv.Length == 0)
        {
            // no authserv-id, no trusted identity: ignore the header rather than guess
            return null;
        }

        var results = new List<AuthMethodResult>();
        for (var i = 1; i < segments.Length; i++)
        {
            // Tokens are split on spaces and tabs only, so a quoted property value containing a
            // space is cut into pieces, and only its first piece is kept.
            var tokens = segments[i].Split((char[]?)[' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) { continue; }

            var eq = tokens[0].IndexOf('=');
            // eq == 0 means a bare "=pass" with no method name, which is dropped along with tokens
            // that have no '=' at all.
            if (eq <= 0) { continue; }          // resinfo must be method=result

            // a version annotation (method/N) must not make the method unrecognizable
            var method = tokens[0][..eq].Trim().ToLowerInvariant();
            var slash = method.IndexOf('/');
            // For example "dkim/1=pass" gives method "dkim", so Find("dkim") still matches it.
            if (slash > 0) { method = method[..slash]; }

            // Quotes are trimmed only at the ends, so "\"pass\"" reads as pass while an escaped
            // quote inside the value is left untouched.
            var result = tokens[0][(eq + 1)..].Trim().Trim('"').ToLowerInvariant();
            var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var t = 1; t < tokens.Length; t++)
            {
                var pEq = tokens[t].IndexOf('=');
                if (pEq <= 0) { continue; }

                var pKey = tokens[t][..pEq].Trim();
                // Only dotted keys such as header.d or smtp.mailfrom are kept; a reason=, a policy
                // word or similar is ignored.
                if (pKey.Contains('.'))         // resinfo-propspec dotted keys only; a stray word is skipped, not fatal
                {
                    // TryAdd keeps the first value when a key repeats, so a later duplicate
                    // header.d cannot override the one seen first.
                    props.TryAdd(pKey, tokens[t][(pEq + 1)..].Trim().Trim('"'));
                }
            }

            results.Add(new AuthMethodResult(method, result, props));
        }

        return new AuthResultsView(serv, results);
    }

    /// <summary>
    /// Reads only the authserv-id — the leading token BEFORE the first ';' (RFC 8601
    /// §2.2) — without parsing the resinfo part of the header.
    /// </summary>
    public static string ReadAuthServId(string? headerValue)
    {
        if (string.IsNullOrWhiteSpace(headerValue)) { return string.Empty; }

        var text = StripComments(headerValue.Replace("\r", " ").Replace("\n", " "));
        var semi = text.IndexOf(';');
        // With no ';' the whole stripped text is treated as the first part, so a header holding
        // only an authserv-id still yields that id.
        return ReadServId(semi >= 0 ? text[..semi] : text);
    }

    /// <summary>
    /// Is this header one of OURS, written by this host? Compares the header's
    /// authserv-id with the given one, ignoring case and a trailing dot.
    /// </summary>
    public static bool IsOwnAuthServId(string? headerValue, string? authServId)
    {
        if (string.IsNullOrWhiteSpace(authServId)) { return false; }

        // Both sides lose a trailing dot and are compared without regard to case, so "MX.Example."
        // matches a configured "mx.example".
        return string.Equals(ReadAuthServId(headerValue), authServId.Trim().TrimEnd('.'),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The parsed Authentication-Results header written by THIS host (its configured
    /// authserv-id), or null when the message carries none. Matching on the authserv-id
    /// rather than on header-field order keeps a sending host from stacking its own
    /// `pass` headers above the real receiver's.
    /// </summary>
    public static AuthResultsView? FindOwn(HeaderList? headers, string? authServId)
    {
        if (headers is null || string.IsNullOrWhiteSpace(authServId)) { return null; }

        // Headers are scanned in field order, and the first Authentication-Results whose
        // authserv-id matches wins; a forged header with a different id is skipped whatever its
        // position.
        foreach (var header in headers)
        {
            if (!header.Field.Equals(HeaderName, StringComparison.OrdinalIgnoreCase)) { continue; }

            if (IsOwnAuthServId(header.Value, authServId))
            {
                // Parse can still return null here, for example when the matching header has
                // nothing but blanks after comment stripping.
                return Parse(header.Value);
            }
        }

        return null;
    }

    /// <summary>
    /// Normalizes an authserv-id / policy-domain token into a single hostname-safe token
    /// (A-label, lower-cased); returns "unknown" when empty and "invalid" when it is not
    /// a sane name. RFC 8601 allows arbitrary printable ASCII in these fields, so input
    /// from untrusted senders must pass through this before further use.
    /// </summary>
    public static string SanitizeDomainToken(string? value)
    {
        var token = (value ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        if (token.Length == 0) { return "unknown"; }

        // Length > 2 rules out a bare "[]", which is left to fall through to the DNS check and
        // come back "invalid".
        if (token.Length > 2 && token[0] == '[' && token[^1] == ']')
        {
            // bracketed literal (e.g. [192.0.2.1], [IPv6:::1]): valid as an authserv-id,
            // but only when it really is an IP
            var inner = token[1..^1];
            // The lower-cased "ipv6:" prefix is removed so that IPAddress.TryParse sees a plain
            // address; "[ipv6:::1]" gives "::1".
            if (inner.StartsWith("ipv6:", StringComparison.Ordinal)) { inner = inner[5..]; }

            // The original bracketed token is returned, not the parsed address, so its spelling is
            // kept unchanged.
            return IPAddress.TryParse(inner, out _) ? token : "invalid";
        }

        // IDN → A-label; rejects names that are not representable at all
        if (token.Any(c => c > 127))
        {
            // GetAscii throws ArgumentException for names it cannot map, and that is reported as
            // "invalid" instead of being passed on.
            try { token = new IdnMapping().GetAscii(token).ToLowerInvariant(); }
            catch (ArgumentException) { return "invalid"; }
        }

        return IsDnsName(token) ? token : "invalid";
    }

    /// <summary>
    /// True when the value is a syntactically sane DNS name: dot-separated labels of
    /// letters, digits, hyphens (not leading/trailing), total length at most 253.
    /// </summary>
    public static bool IsDnsName(string? value)
    {
        // 253 is the longest textual DNS name without a trailing dot; empty input is rejected
        // before Split could yield one empty label.
        if (string.IsNullOrEmpty(value) || value.Length > 253) { return false; }

        foreach (var label in value.Split('.'))
        {
            // Empty labels catch "a..b" and a leading dot, and the 63 bound is the DNS per-label
            // limit.
            if (label.Length is 0 or > 63) { return false; }
            if (label[0] == '-' || label[^1] == '-') { return false; }

            // underscore is non-standard but appears in real policy domains; tolerate it
            if (!label.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) { return false; }
        }

        return true;
    }

    /// <summary>
    /// The authserv-id is the first space- or tab-delimited word of the part before the
    /// first ';', without a trailing dot; empty when there is none.
    /// </summary>
    private static string ReadServId(string firstPart)
    {
        var first = firstPart.Split((char[]?)[' ', '\t'], StringSplitOptions.RemoveEmptyEntries);

        return first.Length == 0 ? string.Empty : first[0].Trim().TrimEnd('.');
    }

    /// <summary>
    /// Removes RFC 8601 comments [CFWS "(" ...comment... ")"], which nest and honor
    /// backslash escapes. Parentheses inside quoted-strings outside comments are kept.
    /// </summary>
    private static string StripComments(string value)
    {
        // Fast path: with no '(' there is nothing to remove, and the input string is returned as
        // it is.
        if (!value.Contains('(')) { return value; }

        var sb = new StringBuilder(value.Length);
        var depth = 0;
        var inQuote = false;

        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];

            // Backslash is checked before the quote and parenthesis branches, so an escaped '(' or
            // '"' never changes depth or quote state.
            if (c == '\\' && i + 1 < value.Length)
            {
                // quoted-pair: inside comments it is removed; outside comments
                // it is preserved verbatim
                if (depth == 0) { sb.Append(c).Append(value[i + 1]); }
                i++;
            }
            else if (c == '"' && depth == 0)
            {
                // Quote state is toggled only outside comments, so a '"' inside a comment cannot
                // hide the ')' that closes it.
                inQuote = !inQuote;
                sb.Append(c);
            }
            else if (!inQuote && c == '(')
            {
                depth++;
            }
            else if (!inQuote && c == ')' && depth > 0)
            {
                // An unmatched ')' at depth 0 fails this test and falls through to be kept as
                // ordinary text.
                depth--;
            }
            else if (depth == 0)
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }
}
