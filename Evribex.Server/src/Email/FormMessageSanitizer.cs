/*
 * Rewrites the HTML body of an outgoing form MIME message according to the form's message-part
 * settings. ApplyMessagePartSettings is the entry point: it reads the settings from the form
 * instance and, only when they are enabled, passes the message to ApplySanitizationToMessage. That
 * method edits the body TextPart in place. It either turns the body into plain text or runs the
 * HTML through a fixed sequence of regex replacements, with optional steps chosen by the
 * AllowLinkHRefs, AllowIMGSrcUris and AllowStyles flags. Two private helpers repeat script removal
 * until the text stops changing, and decode href values before checking their scheme.
 */
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Logging;
using MimeKit;
using MimeKit.Text;
using Evribex.Core.Abstractions;
using Evribex.Forms;
using Evribex.Forms.Model;
using Evribex.Server.Services;

namespace Evribex.Server.Email;

/// <summary>
/// Applies the message-part settings from the Form Admin UI to outgoing form messages,
/// stripping or sanitizing the HTML body only when requested by the admin
/// (form.Pipe.MessageParts.Enabled).
/// </summary>
public class FormMessageSanitizer
{
    public static void ApplyMessagePartSettings(MimeMessage message, FormInstance inst)
    {
        var _messageParts = inst.Form.Pipe.MessageParts;
        
        // When Enabled is false the message is returned untouched, so the HTML body is sent
        // exactly as it was built.
        if (!_messageParts.Enabled)
            return;

        // Apply Admin UI settings to form body: strips HTML if disabled, 
        // or sanitizes dangerous attributes/styles if enabled.
        ApplySanitizationToMessage(message, _messageParts);
    }

    public static void ApplySanitizationToMessage(MimeMessage message, MessagePartSettings settings)
    {
        // Only a body that is itself an HTML TextPart is handled; multipart and plain text bodies
        // return unchanged, so HTML nested inside a multipart body is not edited.
        if (message.Body is not TextPart textPart || !textPart.IsHtml)
        {
            return;
        }

        // A null Text is treated as empty, so the regex calls below never receive null.
        string html = textPart.Text ?? "";

        // 1. Handle HTML Permission
        if (!settings.AllowHTML)
        {
            // Strip all HTML tags and return plain text
            string textOnly = System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]*>", string.Empty);
            
            // The content type is switched to text/plain to match the stripped body. Tags are
            // removed before HtmlDecode so that encoded markup survives as literal text, for
            // example "<p>a &lt; b</p>" becomes "a < b".
            textPart.ContentType.MediaType = "text";
            textPart.ContentType.MediaSubtype = "plain";
            textPart.Text = System.Net.WebUtility.HtmlDecode(textOnly).Trim();
            return;
        }

        // 2. Sanitization Logic (uses the message-part settings)
        string sanitized = html;

        // Strip Script tags (Always strip)
        sanitized = StripScriptTags(sanitized);

        // IFRAME filtering (Policy: Always strip iframes in forms for security)
        sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"<iframe\b[^>]*>(.*?)</iframe\s*>|<iframe(\b[^>]*?)/?>", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

        // Remove event handlers
        sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"[\s/]+on\w+\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>]*)", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"\s+on\w+='[^']*'", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // These patterns match quoted href attributes on any element, not only anchors.
        if (!settings.AllowLinkHRefs)
        {
            // Remove href attributes from anchor tags
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"\s+href=""[^""]*""", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"\s+href='[^']*'", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        else
        {
            // Remove dangerous URI schemes in href
            sanitized = NeutralizeUnsafeHrefs(sanitized);
            // After NeutralizeUnsafeHrefs, these literal patterns empty any quoted href that still
            // begins with javascript: or data:.
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"href\s*=\s*'javascript:[^']*'", "href=''", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"href\s*=\s*""data:[^""]*""", @"href=""""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"href\s*=\s*'data:[^']*'", "href=''", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        // As with href, these patterns remove quoted src attributes from every element.
        if (!settings.AllowIMGSrcUris)
        {
            // Remove src attributes from img tags
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"\s+src=""[^""]*""", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"\s+src='[^']*'", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        else
        {
            // Remove dangerous URI schemes in src
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"src\s*=\s*""javascript:[^""]*""", @"src=""""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // src values are checked by literal prefix only, without entity decoding, so src =
            // "javascript:x" becomes src="".
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"src\s*=\s*'javascript:[^']*'", "src=''", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"src\s*=\s*""data:[^""]*""", @"src=""""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"src\s*=\s*'data:[^']*'", "src=''", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        // When styles are allowed, style attributes pass through unchanged.
        if (!settings.AllowStyles)
        {
            // Remove inline style attributes
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"\s+style=""[^""]*""", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"\s+style='[^']*'", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        // Script removal runs again because earlier removals can join text into a new tag, for
        // example removing ' style="x"' from "<sc style="x"ript>" leaves "<script>".
        sanitized = StripScriptTags(sanitized);

        // Apply the sanitized HTML back to the MimeMessage body
        textPart.Text = sanitized;
    }

    /// <summary>
    /// Repeats until a pass changes nothing, because removing an inner tag can form a new one.
    /// "&lt;scr&lt;script&gt;&lt;/script&gt;ipt&gt;" becomes "&lt;script&gt;" on the first pass, ""
    /// on the second, and the third pass ends the loop.
    /// </summary>
    private static string StripScriptTags(string input)
    {
        string previous;
        do
        {
            previous = input;
            // Singleline lets .*? span newlines, and the second alternative removes opening or
            // self-closing tags that have no closing tag.
            input = System.Text.RegularExpressions.Regex.Replace(input, @"<script\b[^>]*>(.*?)</script\s*>|<script(\b[^>]*?)/?>", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        } while (input != previous);
        return input;
    }

    private static string NeutralizeUnsafeHrefs(string input)
    {
        // Captures the value into group v whether it is double-quoted, single-quoted or unquoted.
        return System.Text.RegularExpressions.Regex.Replace(input, @"\bhref\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]*))", m =>
        {
            // Numeric references, decimal or hex and with or without a semicolon, become their
            // character, so "&#106;avascript:" reads as "javascript:". Codes outside 1 to 0xFFFF,
            // or codes that fail to parse, are dropped.
            string value = System.Text.RegularExpressions.Regex.Replace(m.Groups["v"].Value, @"&#(x[0-9a-f]+|\d+);?", e =>
            {
                string n = e.Groups[1].Value;
                int code;
                bool ok = n.StartsWith("x", StringComparison.OrdinalIgnoreCase)
                    ? int.TryParse(n.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out code)
                    : int.TryParse(n, out code);
                return ok && code > 0 && code <= 0xFFFF ? ((char)code).ToString() : string.Empty;
            }, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Named entities are decoded after the numeric ones.
            value = System.Net.WebUtility.HtmlDecode(value);
            // Removes characters 0x00 to 0x20 and &tab;/&newline; text, so "java script:" still
            // matches the scheme test.
            value = System.Text.RegularExpressions.Regex.Replace(value, @"[\x00-\x20]|&(tab|newline);?", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The decoded value is used only for the test. A passing href keeps its original text
            // (m.Value), while an unsafe one becomes href="" whatever its quoting.
            return System.Text.RegularExpressions.Regex.IsMatch(value, @"^(javascript|data)(:|&colon;)", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? @"href=""""" : m.Value;
        }, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
