/*
 * Turns an untrusted HTML mail body into markup for display, and separately inlines cid: images.
 * Sanitize runs a fixed order of regex passes. It removes whole dangerous element blocks, parks
 * cleaned style blocks behind random tokens while dangerous standalone tags are stripped, then
 * puts them back. It then rewrites each start tag's attributes, neutralizes CSS url() references
 * and annotates anchors with phishing warnings. Closures share the blocked-image count and a list
 * of up to 200 distinct blocked URLs across passes. Every regex has a 500 ms timeout, and a
 * timeout makes Sanitize return the HTML-encoded input inside a pre element.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Evribex.Security.Webmail;

public static partial class HtmlMailSanitizer
{
    /// <summary>
    /// Longer input is truncated to this many UTF-16 chars (2 × 1024 × 1024) rather than rejected,
    /// so the tail of an oversized body is dropped before any pass runs.
    /// </summary>
    private const int MaxHtmlSanitizeChars = 2_097_152;
    /// <summary>
    /// Replacement src for a blocked remote img source, so the element stays in place while the
    /// original URL moves to data-blocked-src.
    /// </summary>
    private const string TransparentPixelDataUri = "data:image/gif;base64,R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7";
    /// <summary>
    /// Null, empty or whitespace input yields empty HTML, zero blocked images, no warnings and a
    /// null URL list. allowRemoteImages decides whether remote and protocol-relative media URLs
    /// survive.
    /// </summary>
    public static SanitizedHtmlMail Sanitize(string? rawHtml, bool allowRemoteImages = false)
    {
        if (string.IsNullOrWhiteSpace(rawHtml))
        {
            return new SanitizedHtmlMail(string.Empty, 0, Array.Empty<PhishingLinkWarning>(), null);
        }
        // Truncation happens before the try, so the timeout fallback also encodes only the
        // truncated text.
        if (rawHtml.Length > MaxHtmlSanitizeChars)
        {
            rawHtml = rawHtml.Substring(0, MaxHtmlSanitizeChars);
        }

        try
        {
            var value = rawHtml;
            // Removing one block can join the text around it into a new match. For example,
            // "<scr<script></script>ipt>x</script>" becomes "<script>x</script>" and is removed on
            // the next pass. At most 6 passes run, stopping early once a pass changes nothing;
            // leftover tags of these names are still stripped by the void-tag loop below, though
            // their inner text stays.
            for (var i = 0; i < 6; i++)
            {
                var cleaned = DangerousBlockRegex().Replace(value, string.Empty);
                if (string.Equals(cleaned, value, StringComparison.Ordinal))
                {
                    break;
                }

                value = cleaned;
            }

            var styleBlocks = new List<string>();
            // The "N" GUID makes the placeholder unpredictable, so mail text cannot contain a
            // matching token and have it swapped for a style block; tokens look like prefix +
            // "0__".
            var styleTokenPrefix = "__NXSTYLE_" + Guid.NewGuid().ToString("N") + "_";

            // The void-tag loop deletes every <style> tag, so each cleaned body is hidden behind a
            // token and restored afterwards. CleanCss leaves remote url() references alone here;
            // the document-wide url() pass below decides them.
            value = StyleBlockRegex().Replace(value, m =>
            {
                var idx = styleBlocks.Count;
                // Attributes of the original style tag are dropped; the block is rebuilt as a bare
                // <style>.
                styleBlocks.Add("<style>" + CleanCss(m.Groups[1].Value) + "</style>");
                return styleTokenPrefix + idx + "__";
            });

            string previousValue;
            // Repeats until a pass removes nothing, because removal can assemble a new tag:
            // "<<meta>link href=x>" loses "<meta>" and becomes "<link href=x>", removed next pass.
            // Each changing pass shortens the string, so the loop ends.
            do
            {
                previousValue = value;
                value = DangerousVoidTagRegex().Replace(value, string.Empty);
            }
            while (!string.Equals(previousValue, value, StringComparison.Ordinal));

            // The "__" suffix keeps token 1 ("…1__") from matching inside token 10 ("…10__").
            for (var i = 0; i < styleBlocks.Count; i++)
            {
                value = value.Replace(styleTokenPrefix + i + "__", styleBlocks[i], StringComparison.Ordinal);
            }

            var blockedImages = 0;
            var blockedUrls = new List<string>();
            // Trims whitespace and quotes and decodes entities, then skips empty values, exact
            // duplicates and anything past 200 entries. The blocked-image count itself is not
            // capped.
            void RememberBlockedUrl(string url)
            {
                url = DecodeEntities(url.Trim().Trim('"', '\'')).Trim();
                if (url.Length == 0 || blockedUrls.Count >= 200 || blockedUrls.Contains(url))
                {
                    return;
                }

                blockedUrls.Add(url);
            }

            // Group 1 is "<" plus the tag name, so Substring(1) yields the lowercased name. The
            // regex does not consume the closing ">", which therefore stays after the replacement.
            // Tags without attributes pass through unchanged.
            value = StartTagRegex().Replace(value, m =>
            {
                var tagName = m.Groups[1].Value.Length > 1
                    ? m.Groups[1].Value.Substring(1).ToLowerInvariant()
                    : string.Empty;
                var attributes = m.Groups[2].Value;
                if (attributes.Length == 0)
                {
                    return m.Value;
                }

                return m.Groups[1].Value + SanitizeTagAttributes(tagName, attributes, allowRemoteImages, ref blockedImages, RememberBlockedUrl);
            });

            // This pass matches every url( in the document, body text and already-cleaned style
            // attributes included. With remote images off, remote and protocol-relative URLs are
            // counted, recorded and blanked; other unsafe URLs are blanked without counting.
            if (!allowRemoteImages)
            {
                value = RemoteCssUrlRegex().Replace(value, m =>
                {
                    var raw = m.Groups[1].Value.Trim().Trim('"', '\'');
                    var n = NormalizeUrlForCheck(raw);
                    if (IsRemoteHttpOrProtocolRelativeUrl(n))
                    {
                        blockedImages++;
                        RememberBlockedUrl(raw);
                        return "url('about:blank')";
                    }

                    if (!IsSafeCssUrl(n))
                    {
                        return "url('about:blank')";
                    }

                    return m.Value;
                });
            }
            else
            {
                // IsSafeCssUrl rejects "//" URLs, so protocol-relative url() references are
                // blanked even here, unlike protocol-relative media attributes, which
                // SanitizeTagAttributes keeps.
                value = RemoteCssUrlRegex().Replace(value, m =>
                {
                    var raw = m.Groups[1].Value.Trim().Trim('"', '\'');
                    var n = NormalizeUrlForCheck(raw);
                    return IsSafeCssUrl(n) ? m.Value : "url('about:blank')";
                });
            }

            // Anchors whose attributes lack an href match are returned unchanged. Others are
            // rebuilt with target and rel appended, plus data-phish-warning when
            // InspectLinkForPhishing reports something.
            var warnings = new List<PhishingLinkWarning>();
            value = AnchorTagRegex().Replace(value, m =>
            {
                var attrsRaw = m.Groups[1].Value;
                var innerHtml = m.Groups[2].Value;

                var hrefMatch = HrefAttrExtractRegex().Match(attrsRaw);
                if (!hrefMatch.Success)
                {
                    return m.Value;
                }

                // Whichever of the double-quoted, single-quoted or unquoted groups matched
                // supplies the href. It is decoded only for inspection; the emitted attribute text
                // stays as written.
                var href = WebUtility.HtmlDecode(
                    hrefMatch.Groups[1].Success ? hrefMatch.Groups[1].Value :
                    hrefMatch.Groups[2].Success ? hrefMatch.Groups[2].Value :
                    hrefMatch.Groups[3].Value).Trim();

                // Decoding before stripping means encoded markup such as "&lt;b&gt;" becomes a tag
                // and is removed from the compared text.
                var visibleText = StripHtmlTagsRegex().Replace(WebUtility.HtmlDecode(innerHtml), string.Empty).Trim();

                var warning = InspectLinkForPhishing(href, visibleText);

                var addedAttrs = " target=\"_blank\" rel=\"noopener noreferrer\"";
                if (warning is not null)
                {
                    warnings.Add(new PhishingLinkWarning(href, visibleText, warning));
                    addedAttrs += " data-phish-warning=\"" + WebUtility.HtmlEncode(warning) + "\"";
                }

                // The anchor is re-emitted as "<a " + original attributes, so spacing and case of
                // the opening tag are normalized and the closing tag becomes lowercase "</a>".
                return "<a " + attrsRaw + addedAttrs + ">" + innerHtml + "</a>";
            });

            return new SanitizedHtmlMail(value, blockedImages, warnings, blockedUrls);
        }
        catch (RegexMatchTimeoutException)
        {
            // The whole (possibly truncated) input is HTML-encoded, so none of it is interpreted
            // as markup, and counts and warnings are reset.
            return new SanitizedHtmlMail("<pre>" + WebUtility.HtmlEncode(rawHtml) + "</pre>", 0, Array.Empty<PhishingLinkWarning>(), null);
        }
    }

    private static string CleanCss(string css)
    {
        if (string.IsNullOrEmpty(css))
        {
            return css;
        }

        css = css.Replace("<", string.Empty, StringComparison.Ordinal);
        css = UnsafeCssRegex().Replace(css, "/* blocked */");

        css = RemoteCssUrlRegex().Replace(css, m =>
        {
            var raw = m.Groups[1].Value.Trim().Trim('"', '\'');
            var n = NormalizeUrlForCheck(raw);
            if (IsRemoteHttpOrProtocolRelativeUrl(n))
            {
                return m.Value;
            }

            if (!IsSafeCssUrl(n))
            {
                return "url('about:blank')";
            }

            return m.Value;
        });

        return css;
    }
    /// <summary>
    /// Returns the input unchanged when it is null, empty or has no "cid:" anywhere; for null input
    /// the ! only silences the nullable warning. Only double- or single-quoted img src values
    /// match. maxBytes is a total budget: with the default 8 MiB, a 5 MiB image is inlined, a
    /// following 4 MiB image is skipped and a later 2 MiB one still fits.
    /// </summary>
    public static string ResolveCidImages(string? safeHtml, Func<string, (string contentType, byte[] bytes)?> lookup, int maxBytes = 8 * 1024 * 1024)
    {
        if (string.IsNullOrEmpty(safeHtml) || !safeHtml.Contains("cid:", StringComparison.OrdinalIgnoreCase))
        {
            return safeHtml!;
        }

        var used = 0;
        try
        {
            return CidSrcRegex().Replace(safeHtml, m =>
            {
                // An id such as "&lt;part1&gt;" is decoded, trimmed and stripped of angle brackets
                // to "part1" before lookup; misses and non-image types keep the original src.
                var cid = WebUtility.HtmlDecode(m.Groups[2].Value).Trim().Trim('<', '>');
                var hit = lookup(cid);
                if (hit is null || !hit.Value.contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                {
                    return m.Value;
                }

                if (used + hit.Value.bytes.Length > maxBytes)
                {
                    return m.Value;
                }

                used += hit.Value.bytes.Length;
                // Group 1 keeps "<img" and the attributes before src. Attributes after src are
                // outside the match and stay as they are.
                return $"{m.Groups[1].Value}src=\"data:{hit.Value.contentType.ToLowerInvariant()};base64,{Convert.ToBase64String(hit.Value.bytes)}\"";
            });
        }
        catch (RegexMatchTimeoutException)
        {
            // A timeout discards any replacements already made and returns the input as given.
            return safeHtml;
        }
    }

    /// <summary>
    /// Checks only absolute http/https hrefs. It first flags homograph hosts, then a mismatch
    /// between a domain shown in the link text and the href's organizational domain. It returns the
    /// warning text or null.
    /// </summary>
    private static string? InspectLinkForPhishing(string href, string visibleText)
    {
        if (!Uri.TryCreate(href, UriKind.Absolute, out var hrefUri) ||
            (hrefUri.Scheme != Uri.UriSchemeHttp && hrefUri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        var hrefHost = hrefUri.IdnHost.ToLowerInvariant();

        // IdnHost is the ASCII form of the host, so any xn-- label is flagged whether the href
        // wrote the host in Unicode or punycode.
        if (hrefHost.Contains("xn--", StringComparison.OrdinalIgnoreCase) ||
            ContainsMixedScriptConfusables(hrefUri.Host))
        {
            return "IDN/Punycode Homograph-Domain erkannt (" + hrefHost + ")";
        }

        if (!string.IsNullOrWhiteSpace(visibleText))
        {
            var candidate = visibleText.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                            visibleText.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? visibleText
                : LooksLikeBareDomain(visibleText)
                    ? "https://" + visibleText
                    : string.Empty;

            if (!string.IsNullOrEmpty(candidate) && Uri.TryCreate(candidate, UriKind.Absolute, out var textUri))
            {
                var textDomain = GetRegistrableDomain(textUri.IdnHost);
                var hrefDomain = GetRegistrableDomain(hrefHost);
                // A warning needs both domains to be non-empty and to differ case-insensitively.
                if (!string.IsNullOrEmpty(textDomain) && !string.IsNullOrEmpty(hrefDomain) &&
                    !string.Equals(textDomain, hrefDomain, StringComparison.OrdinalIgnoreCase))
                {
                    return $"Täuschender Link: Text zeigt '{textDomain}', führt aber zu '{hrefDomain}'";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// True when the host has at least one ASCII letter and at least one letter above code 127,
    /// such as Latin letters mixed with a Cyrillic one. Digits, dots and hyphens count toward
    /// neither.
    /// </summary>
    private static bool ContainsMixedScriptConfusables(string host)
    {
        var hasAscii = false;
        var hasNonAscii = false;
        foreach (var c in host)
        {
            if (char.IsAsciiLetter(c))
            {
                hasAscii = true;
            }
            else if (c > 127 && char.IsLetter(c))
            {
                hasNonAscii = true;
            }
        }

        return hasAscii && hasNonAscii;
    }

    /// <summary>
    /// Rejects text with a space, an "@" or no dot. The part before the first '/' must split into
    /// non-empty labels of letters, digits or hyphens, and the last label must be 2–12 chars long.
    /// "shop.example/login" passes; "1.5" fails on its one-char last label; "host.example:8080"
    /// fails because ':' makes a label invalid.
    /// </summary>
    private static bool LooksLikeBareDomain(string text)
    {
        if (text.Contains(' ') || text.Contains('@') || !text.Contains('.'))
        {
            return false;
        }

        var firstSegment = text.Split('/')[0];
        var parts = firstSegment.Split('.');
        if (parts.Length < 2)
        {
            return false;
        }

        var tld = parts[^1];
        if (tld.Length < 2 || tld.Length > 12)
        {
            return false;
        }

        return parts.All(p => p.Length > 0 && p.All(c => char.IsLetterOrDigit(c) || c == '-'));
    }

    /// <summary>
    /// Fewer than two non-empty labels (e.g. "localhost") returns the host lowercased. Otherwise
    /// the untrimmed host goes to the public suffix list; the trimmed parts only choose the branch.
    /// </summary>
    private static string GetRegistrableDomain(string host)
    {
        var parts = host.Trim('.').ToLowerInvariant().Split('.', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length < 2 ? host.ToLowerInvariant() : EmailAuth.PublicSuffixList.Default.GetOrganizationalDomain(host);
    }

    /// <summary>
    /// Matches an opening tag of a listed name lazily through the nearest closing tag of the same
    /// name (backreference \1), across lines, so the content is removed too. An unclosed element
    /// does not match.
    /// </summary>
    [GeneratedRegex(@"<\s*(script|iframe|object|embed|applet|svg|math|frameset|title|xmp|noembed|noframes|plaintext|template|noscript)\b[^>]*>.*?<\s*/\s*\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase, 500)]
    private static partial Regex DangerousBlockRegex();

    [GeneratedRegex(@"<\s*style\b[^>]*>(.*?)<\s*/\s*style\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase, 500)]
    private static partial Regex StyleBlockRegex();

    [GeneratedRegex(@"@import[^;]*;?|expression\s*\(|behavior\s*:|-moz-binding|javascript\s*:|vbscript\s*:", RegexOptions.IgnoreCase, 500)]
    private static partial Regex UnsafeCssRegex();

    /// <summary>
    /// Group 1 is the img prefix before src and group 2 the id after "cid:". The id can contain
    /// neither quote character.
    /// </summary>
    [GeneratedRegex(@"(<img\b[^>]*?)\bsrc\s*=\s*[""']\s*cid:([^""']+)[""']", RegexOptions.IgnoreCase, 500)]
    private static partial Regex CidSrcRegex();

    /// <summary>
    /// Removes opening and closing tags only, keeping their content. It includes style, which is
    /// why style blocks are tokenized first.
    /// </summary>
    [GeneratedRegex(@"<\s*/?\s*(script|iframe|object|embed|applet|svg|math|frameset|frame|title|xmp|noembed|noframes|plaintext|template|noscript|style|meta|base|link|form|input|button|textarea|select)\b[^>]*>", RegexOptions.Singleline | RegexOptions.IgnoreCase, 500)]
    private static partial Regex DangerousVoidTagRegex();

    /// <summary>
    /// Group 1 requires a letter after "&lt;", so closing tags and "&lt;!" constructs are not
    /// matched. Group 2 is a run of separators, name[=value] pairs and stray "=" signs, and names
    /// may start with "=".
    /// </summary>
    [GeneratedRegex(@"(<[a-z][^\s/>]*)((?:[\s/]+|=?[^\s/>=]+(?:\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>]*))?|=)*)", RegexOptions.Singleline | RegexOptions.IgnoreCase, 500)]
    private static partial Regex StartTagRegex();

    /// <summary>
    /// Tokenizes the attribute run the same way as StartTagRegex group 2. A stray "=" matches no
    /// named group and is passed through.
    /// </summary>
    [GeneratedRegex(@"(?<sep>[\s/]+)|(?<name>=?[^\s/>=]+)(?:\s*=\s*(?<val>""[^""]*""|'[^']*'|[^\s>]*))?|=", RegexOptions.Singleline | RegexOptions.IgnoreCase, 500)]
    private static partial Regex TagAttributeTokenRegex();

    /// <summary>
    /// Decodes at most twice, the second time only when the first round changed something and
    /// '&amp;' remains; "&amp;amp;lt;" becomes "&amp;lt;" and then "&lt;".
    /// </summary>
    private static string DecodeEntities(string value)
    {
        if (string.IsNullOrEmpty(value) || value.IndexOf('&') < 0)
        {
            return value;
        }

        var d1 = WebUtility.HtmlDecode(value);
        if (!string.Equals(d1, value, StringComparison.Ordinal) && d1.IndexOf('&') >= 0)
        {
            var d2 = WebUtility.HtmlDecode(d1);
            return d2;
        }

        return d1;
    }

    private static bool IsRemoteHttpOrProtocolRelativeUrl(string normalizedUrl)
        => normalizedUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
           normalizedUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
           normalizedUrl.StartsWith("//", StringComparison.Ordinal);

    /// <summary>
    /// The subtype is the text between "data:image/" and the first ';' or ','. It must be non-empty
    /// and in the raster list: "data:image/png;base64,…" passes, "data:image/svg+xml,…" does not.
    /// </summary>
    private static bool IsSafeRasterDataImage(string normalizedUrl)
    {
        if (!normalizedUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var rest = normalizedUrl["data:image/".Length..];
        var semi = rest.IndexOfAny(new[] { ';', ',' });
        if (semi <= 0)
        {
            return false;
        }

        var sub = rest[..semi];
        return sub.Equals("png", StringComparison.OrdinalIgnoreCase) ||
               sub.Equals("jpeg", StringComparison.OrdinalIgnoreCase) ||
               sub.Equals("jpg", StringComparison.OrdinalIgnoreCase) ||
               sub.Equals("gif", StringComparison.OrdinalIgnoreCase) ||
               sub.Equals("webp", StringComparison.OrdinalIgnoreCase) ||
               sub.Equals("bmp", StringComparison.OrdinalIgnoreCase) ||
               sub.Equals("avif", StringComparison.OrdinalIgnoreCase) ||
               sub.Equals("x-icon", StringComparison.OrdinalIgnoreCase) ||
               sub.Equals("vnd.microsoft.icon", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Allows empty values, fragments, http(s), mailto, tel and cid, and rejects "//". Raster data
    /// images are allowed only for img src. A colon is otherwise accepted only after a '/', '?' or
    /// '#': "page?x=a:b" passes, "javascript:alert(1)" has no delimiter and fails.
    /// </summary>
    private static bool IsSafeUrl(string normalizedUrl, string tagName, string attrName)
    {
        if (normalizedUrl.Length == 0)
        {
            return true;
        }

        if (normalizedUrl[0] == '#')
        {
            return true;
        }

        if (normalizedUrl.StartsWith("//", StringComparison.Ordinal))
        {
            return false;
        }

        if (normalizedUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            normalizedUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            normalizedUrl.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ||
            normalizedUrl.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ||
            normalizedUrl.StartsWith("cid:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (tagName == "img" && attrName == "src" && IsSafeRasterDataImage(normalizedUrl))
        {
            return true;
        }

        var colon = normalizedUrl.IndexOf(':');
        if (colon < 0)
        {
            return true;
        }

        var delim = normalizedUrl.IndexOfAny(new[] { '/', '?', '#' });
        return delim >= 0 && delim < colon;
    }

    /// <summary>
    /// Same scheme rule as IsSafeUrl, but it also accepts about:blank (the value other passes
    /// write) and raster data images anywhere. It does not accept mailto or tel.
    /// </summary>
    private static bool IsSafeCssUrl(string normalizedUrl)
    {
        if (normalizedUrl.Length == 0)
        {
            return true;
        }

        if (normalizedUrl.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (normalizedUrl.StartsWith("//", StringComparison.Ordinal))
        {
            return false;
        }

        if (normalizedUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            normalizedUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            normalizedUrl.StartsWith("cid:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (IsSafeRasterDataImage(normalizedUrl))
        {
            return true;
        }

        var colon = normalizedUrl.IndexOf(':');
        if (colon < 0)
        {
            return true;
        }

        var delim = normalizedUrl.IndexOfAny(new[] { '/', '?', '#' });
        return delim >= 0 && delim < colon;
    }

    /// <summary>
    /// Strips one matching pair of outer quotes only; mismatched quotes such as 'a" are returned as
    /// is.
    /// </summary>
    private static string UnquoteAttributeValue(string rawVal)
    {
        if (rawVal.Length >= 2 &&
            ((rawVal[0] == '"' && rawVal[^1] == '"') ||
             (rawVal[0] == '\'' && rawVal[^1] == '\'')))
        {
            return rawVal[1..^1];
        }

        return rawVal;
    }

    /// <summary>
    /// Attributes are handled one token at a time. Event handlers (any name starting with "on") and
    /// srcdoc become a space, and style is rebuilt through CleanCss. srcset is delegated, and URL
    /// attributes are checked or moved to data-blocked-*. Everything else is kept verbatim. The
    /// count is kept in a local because a ref parameter cannot be captured by a lambda, and it is
    /// written back at the end.
    /// </summary>
    private static string SanitizeTagAttributes(string tagName, string attributes, bool allowRemoteImages, ref int blockedImages, Action<string> rememberBlockedUrl)
    {
        var localBlocked = blockedImages;

        var result = TagAttributeTokenRegex().Replace(attributes, m =>
        {
            if (!m.Groups["name"].Success)
            {
                return m.Value;
            }

            // Stripping the leading "=" and lowercasing means "=onclick" and "ONCLICK" are both
            // treated as onclick.
            var name = m.Groups["name"].Value.TrimStart('=').ToLowerInvariant();

            if (name.StartsWith("on", StringComparison.Ordinal) || name == "srcdoc")
            {
                return " ";
            }

            if (!m.Groups["val"].Success)
            {
                return m.Value;
            }

            var rawVal = m.Groups["val"].Value;
            var val = UnquoteAttributeValue(rawVal);

            if (name == "style")
            {
                // Decoding entities before CleanCss lets the CSS patterns see entity-encoded
                // keywords. The result is re-encoded into a double-quoted attribute.
                var cleaned = DecodeEntities(val);
                cleaned = CleanCss(cleaned);
                if (!allowRemoteImages)
                {
                    cleaned = RemoteCssUrlRegex().Replace(cleaned, em =>
                    {
                        var inner = em.Groups[1].Value.Trim().Trim('"', '\'');
                        var dn = NormalizeUrlForCheck(inner);
                        if (IsRemoteHttpOrProtocolRelativeUrl(dn))
                        {
                            localBlocked++;
                            rememberBlockedUrl(inner);
                            return "url('about:blank')";
                        }

                        if (!IsSafeCssUrl(dn))
                        {
                            return "url('about:blank')";
                        }

                        return em.Value;
                    });
                }

                return "style=\"" + WebUtility.HtmlEncode(cleaned) + "\"";
            }

            if (name == "srcset")
            {
                // The srcset helper returns the complete replacement text, possibly just a space,
                // in place of the token.
                return SanitizeSrcSetAttribute(val, allowRemoteImages, ref localBlocked, rememberBlockedUrl);
            }

            var isUrlAttr = name is "href" or "data" or "cite" or "src" or "action" or "poster" or "formaction" or "xlink:href" or "background";
            if (isUrlAttr)
            {
                var norm = NormalizeUrlForCheck(val);
                // poster and background are always media. src counts as media only on the listed
                // tags, so a remote script-like src elsewhere is judged by IsSafeUrl instead.
                var isMediaAttr = name is "poster" or "background" || (name == "src" && tagName is "img" or "source" or "image" or "video" or "audio" or "input");

                if (!allowRemoteImages && isMediaAttr && IsRemoteHttpOrProtocolRelativeUrl(norm))
                {
                    localBlocked++;
                    var decoded = DecodeEntities(val).Trim();
                    rememberBlockedUrl(decoded);
                    if (name == "src" && tagName == "img")
                    {
                        return $"src=\"{TransparentPixelDataUri}\" data-blocked-src=\"{WebUtility.HtmlEncode(decoded)}\"";
                    }

                    return $"data-blocked-{name}=\"{WebUtility.HtmlEncode(decoded)}\"";
                }

                // When remote images are allowed, protocol-relative media URLs are kept verbatim
                // because IsSafeUrl would reject "//".
                if (allowRemoteImages && isMediaAttr && norm.StartsWith("//", StringComparison.Ordinal))
                {
                    return m.Value;
                }

                // The attribute keeps its name but gets a fixed fragment value, so the tag stays
                // well-formed.
                if (!IsSafeUrl(norm, tagName, name))
                {
                    return name + "=\"#blocked-unsafe-url\"";
                }
            }

            return m.Value;
        });

        blockedImages = localBlocked;

        return result;
    }

    private static string SanitizeSrcSetAttribute(string rawSrcSet, bool allowRemoteImages, ref int blockedImages, Action<string> rememberBlockedUrl)
    {
        var decoded = DecodeEntities(rawSrcSet);
        var parts = decoded.Split(',', StringSplitOptions.RemoveEmptyEntries);
        var kept = new List<string>(parts.Length);
        var blocked = new List<string>();

        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            var spaceIdx = -1;
            for (var i = 0; i < trimmed.Length; i++)
            {
                if (char.IsWhiteSpace(trimmed[i]))
                {
                    spaceIdx = i;
                    break;
                }
            }

            var url = spaceIdx >= 0 ? trimmed[..spaceIdx] : trimmed;
            var descriptor = spaceIdx >= 0 ? trimmed[spaceIdx..].Trim() : string.Empty;

            var decodedUrl = url;
            var norm = NormalizeUrlForCheck(decodedUrl);
            if (!allowRemoteImages && IsRemoteHttpOrProtocolRelativeUrl(norm))
            {
                blockedImages++;
                rememberBlockedUrl(decodedUrl);
                blocked.Add(decodedUrl);
                continue;
            }

            if (allowRemoteImages && norm.StartsWith("//", StringComparison.Ordinal))
            {
                kept.Add(descriptor.Length > 0 ? (decodedUrl + " " + descriptor) : decodedUrl);
                continue;
            }

            if (!IsSafeUrl(norm, "img", "src"))
            {
                continue;
            }

            kept.Add(descriptor.Length > 0 ? (decodedUrl + " " + descriptor) : decodedUrl);
        }

        // When nothing is kept and nothing was blocked, a single space replaces the attribute,
        // removing it.
        if (kept.Count == 0)
        {
            return blocked.Count > 0
                ? "data-blocked-srcset=\"" + WebUtility.HtmlEncode(string.Join(", ", blocked)) + "\""
                : " ";
        }

        var safeVal = WebUtility.HtmlEncode(string.Join(", ", kept));
        if (blocked.Count > 0)
        {
            return "srcset=\"" + safeVal + "\" data-blocked-srcset=\"" + WebUtility.HtmlEncode(string.Join(", ", blocked)) + "\"";
        }

        return "srcset=\"" + safeVal + "\"";
    }
    /// <summary>
    /// Group 1 is everything inside url( up to the first ')', quotes and spaces included, which
    /// callers trim.
    /// </summary>
    [GeneratedRegex(@"url\(\s*([^)]+)\)", RegexOptions.IgnoreCase, 500)]
    private static partial Regex RemoteCssUrlRegex();

    /// <summary>
    /// Requires whitespace after "&lt;a" and ends the content lazily at the first "&lt;/a&gt;",
    /// across lines.
    /// </summary>
    [GeneratedRegex(@"<a\s+([^>]+)>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase, 500)]
    private static partial Regex AnchorTagRegex();

    /// <summary>
    /// The three groups capture a double-quoted, single-quoted or unquoted href value respectively.
    /// </summary>
    [GeneratedRegex(@"\bhref\s*=\s*(?:""([^""]+)""|'([^']+)'|([^\s>]+))", RegexOptions.IgnoreCase, 500)]
    private static partial Regex HrefAttrExtractRegex();

    [GeneratedRegex(@"<[^>]+>", RegexOptions.None, 500)]
    private static partial Regex StripHtmlTagsRegex();
}
