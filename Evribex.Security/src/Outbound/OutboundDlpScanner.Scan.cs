using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace Evribex.Security.Outbound;

/// <summary>
/// The rule scan of outbound mail: applies the enabled DLP rules to subject, body and
/// attachment text of a sent MIME message or of a web editor draft, and reports masked findings.
/// </summary>
public static partial class OutboundDlpScanner
{
    /// <summary>Text scanned per message part; longer parts are cut and the result is marked truncated.</summary>
    private const int MaxScanCharsPerPart = 2 * 1024 * 1024;
    /// <summary>Attachments larger than this are not decoded for scanning.</summary>
    private const int MaxAttachmentBytes = 10 * 1024 * 1024;
    private static readonly TimeSpan CustomRegexTimeout = TimeSpan.FromMilliseconds(250);

    private static readonly Regex IbanCandidate = new(@"\b[A-Z]{2}\d{2}(?:[ ]?[A-Z0-9]){11,30}\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex CardCandidate = new(@"\b\d(?:[ -]?\d){12,18}\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex TaxIdCandidate = new(@"\b\d{2}[ ]?\d{3}[ ]?\d{3}[ ]?\d{3}\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SocialSecurityCandidate = new(@"\b\d{2}[ ]?\d{6}[ ]?[A-Z][ ]?\d{3}\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex[] SecretPatterns =
    [
        new(@"-----BEGIN (?:RSA |EC |DSA |OPENSSH |ENCRYPTED |PGP )?PRIVATE KEY(?: BLOCK)?-----", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new(@"\b(?:AKIA|ASIA)[0-9A-Z]{16}\b", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new(@"\bgh[pousr]_[A-Za-z0-9]{36,255}\b", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new(@"\bglpat-[A-Za-z0-9_\-]{20,}", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new(@"\b(?:sk|rk)_live_[A-Za-z0-9]{16,}\b", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new(@"\bxox[abprs]-[A-Za-z0-9-]{10,}", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new(@"\b(?:password|passwort|kennwort|passwd|pwd|api[_-]?key|secret|token)\s*[:=]\s*\S{6,}", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase),
    ];
    private static readonly Regex HtmlTag = new(@"<(?:script|style)[^>]*>.*?</(?:script|style)>|<[^>]+>", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

    /// <summary>One piece of text of the message and where it came from.</summary>
    private sealed record ScanSegment(string Location, string Text, bool IsAttachment, bool IsSubject);

    /// <summary>Scans a MIME message as it is about to leave the server.</summary>
    public static DlpScanResult ScanMimeMessage(MimeMessage mime, IReadOnlyList<DlpRule> rules, bool hasExternalRecipients,
        string senderEmail, IReadOnlyList<string> externalRecipients)
    {
        ArgumentNullException.ThrowIfNull(mime);
        var watch = Stopwatch.StartNew();
        var truncated = false;
        var segments = new List<ScanSegment>
        {
            new("Subject", Cut(mime.Subject, ref truncated), false, true),
            new("Body", Cut(BodyText(mime.TextBody, mime.HtmlBody), ref truncated), false, false)
        };
        foreach (var entity in mime.Attachments)
        {
            if (entity is not MimePart part || part.Content is null) continue;
            var fileName = part.FileName ?? part.ContentType.Name ?? "attachment";
            if (!IsTextual(part.ContentType.MimeType, fileName)) continue;
            using var buffer = new MemoryStream();
            part.Content.DecodeTo(buffer);
            if (buffer.Length > MaxAttachmentBytes) { truncated = true; continue; }
            segments.Add(new ScanSegment("Attachment: " + fileName,
                Cut(Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length), ref truncated), true, false));
        }
        return Scan(segments, rules, hasExternalRecipients, senderEmail, externalRecipients, truncated, watch);
    }

    /// <summary>Scans a draft from the web editor (or an admin live-test sample) before it is sent.</summary>
    public static DlpScanResult ScanDraft(DlpDraftInput draft, IReadOnlyList<DlpRule> rules, bool hasExternalRecipients,
        IReadOnlyList<string> externalRecipients)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var watch = Stopwatch.StartNew();
        var truncated = false;
        var segments = new List<ScanSegment>
        {
            new("Subject", Cut(draft.Subject, ref truncated), false, true),
            new("Body", Cut(BodyText(draft.TextBody, draft.HtmlBody), ref truncated), false, false)
        };
        foreach (var attachment in draft.Attachments ?? Array.Empty<DlpDraftAttachmentInput>())
        {
            var fileName = string.IsNullOrWhiteSpace(attachment.FileName) ? "attachment" : attachment.FileName;
            string? text = attachment.ExtractedText;
            if (string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(attachment.ContentBase64)
                && IsTextual(attachment.ContentType ?? string.Empty, fileName))
            {
                try
                {
                    var bytes = Convert.FromBase64String(attachment.ContentBase64);
                    if (bytes.Length > MaxAttachmentBytes) truncated = true;
                    else text = Encoding.UTF8.GetString(bytes);
                }
                catch (FormatException)
                {
                    // Content that is not valid base64 has no readable text to scan.
                }
            }
            if (!string.IsNullOrEmpty(text))
                segments.Add(new ScanSegment("Attachment: " + fileName, Cut(text, ref truncated), true, false));
        }
        var sender = (draft.FromAddress ?? string.Empty).Trim().ToLowerInvariant();
        return Scan(segments, rules, hasExternalRecipients, sender, externalRecipients, truncated, watch);
    }

    /// <summary>Checks an admin-entered custom pattern: it must be present and compile as a .NET regular expression.</summary>
    public static (bool Ok, string? Error) ValidateCustomRegex(string? pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return (false, "Regulaerer Ausdruck darf nicht leer sein.");
        try
        {
            _ = new Regex(pattern.Trim(), RegexOptions.CultureInvariant, CustomRegexTimeout);
            return (true, null);
        }
        catch (ArgumentException ex)
        {
            return (false, "Ungueltiger regulaerer Ausdruck: " + ex.Message);
        }
    }

    private static DlpScanResult Scan(List<ScanSegment> segments, IReadOnlyList<DlpRule> rules, bool hasExternalRecipients,
        string senderEmail, IReadOnlyList<string> externalRecipients, bool truncated, Stopwatch watch)
    {
        var sender = (senderEmail ?? string.Empty).Trim();
        var senderDomain = DomainOf(sender);
        var findings = new List<DlpFinding>();
        var triggered = new List<string>();
        var highest = DlpAction.Allow;
        var sensitiveAttachments = false;
        var sensitiveBodyOrSubject = false;

        foreach (var rule in rules ?? Array.Empty<DlpRule>())
        {
            if (!rule.Enabled) continue;
            if (rule.ExternalOnly && !hasExternalRecipients) continue;
            if (!string.IsNullOrWhiteSpace(rule.DomainScope)
                && !string.Equals(rule.DomainScope.Trim().TrimStart('@'), senderDomain, StringComparison.OrdinalIgnoreCase))
                continue;
            if (rule.ExemptSenders.Any(e => IsSameAddressOrDomain(e, sender, senderDomain))) continue;
            // A rule is skipped when every recipient it would apply to sits in an exempt domain.
            if (rule.ExemptRecipientDomains.Count > 0 && externalRecipients.Count > 0
                && externalRecipients.All(r => rule.ExemptRecipientDomains.Any(d =>
                    string.Equals(d.Trim().TrimStart('@'), DomainOf(r), StringComparison.OrdinalIgnoreCase))))
                continue;

            var ruleFindings = new List<DlpFinding>();
            var total = 0;
            foreach (var segment in segments)
            {
                if (segment.Text.Length == 0) continue;
                if (segment.IsSubject ? !rule.ScanSubject : segment.IsAttachment ? !rule.ScanAttachments : !rule.ScanBody) continue;
                var matches = Detect(rule, segment.Text);
                if (matches.Count == 0) continue;
                total += matches.Count;
                ruleFindings.Add(new DlpFinding(rule.Id, rule.Name, rule.DetectorType, rule.Action, segment.Location,
                    Mask(matches[0]), matches.Count, rule.Severity));
            }
            if (ruleFindings.Count == 0 || total < Math.Max(1, rule.MinMatchCount)) continue;

            findings.AddRange(ruleFindings);
            triggered.Add(rule.Id);
            if (rule.Action > highest) highest = rule.Action;
            if (ruleFindings.Any(f => f.Location.StartsWith("Attachment", StringComparison.Ordinal))) sensitiveAttachments = true;
            if (ruleFindings.Any(f => !f.Location.StartsWith("Attachment", StringComparison.Ordinal))) sensitiveBodyOrSubject = true;
        }

        watch.Stop();
        return new DlpScanResult(highest, findings, triggered, sensitiveAttachments, sensitiveBodyOrSubject, truncated,
            watch.ElapsedMilliseconds);
    }

    /// <summary>The matched values of one detector in one text.</summary>
    private static List<string> Detect(DlpRule rule, string text)
    {
        var hits = new List<string>();
        switch (rule.DetectorType)
        {
            case DlpDetectorType.Iban:
                foreach (Match m in IbanCandidate.Matches(text))
                    if (IsValidIban(m.Value)) hits.Add(m.Value);
                break;
            case DlpDetectorType.CreditCard:
                foreach (Match m in CardCandidate.Matches(text))
                    if (IsValidCardNumber(m.Value)) hits.Add(m.Value);
                break;
            case DlpDetectorType.GermanTaxId:
                foreach (Match m in TaxIdCandidate.Matches(text))
                    if (IsValidGermanTaxId(m.Value)) hits.Add(m.Value);
                foreach (Match m in SocialSecurityCandidate.Matches(text))
                    if (IsValidGermanSocialSecurityNumber(m.Value)) hits.Add(m.Value);
                break;
            case DlpDetectorType.SecretsAndKeys:
                foreach (var pattern in SecretPatterns)
                    foreach (Match m in pattern.Matches(text))
                        hits.Add(m.Value);
                break;
            case DlpDetectorType.CustomRegex:
                if (string.IsNullOrWhiteSpace(rule.CustomRegexPattern)) break;
                try
                {
                    var regex = new Regex(rule.CustomRegexPattern, RegexOptions.CultureInvariant, CustomRegexTimeout);
                    foreach (Match m in regex.Matches(text))
                        if (m.Length > 0) hits.Add(m.Value);
                }
                catch (ArgumentException)
                {
                    // A stored pattern that no longer compiles matches nothing.
                }
                catch (RegexMatchTimeoutException)
                {
                    // The matches found before the timeout still count.
                }
                break;
            case DlpDetectorType.CustomKeywords:
                foreach (var keyword in rule.CustomKeywords)
                {
                    if (string.IsNullOrWhiteSpace(keyword)) continue;
                    var k = keyword.Trim();
                    for (var at = text.IndexOf(k, StringComparison.OrdinalIgnoreCase); at >= 0;
                         at = text.IndexOf(k, at + k.Length, StringComparison.OrdinalIgnoreCase))
                        hits.Add(text.Substring(at, k.Length));
                }
                break;
        }
        return hits;
    }

    /// <summary>ISO 13616: the rearranged IBAN, letters as 10..35, is 1 modulo 97.</summary>
    private static bool IsValidIban(string candidate)
    {
        var iban = candidate.Replace(" ", string.Empty, StringComparison.Ordinal);
        if (iban.Length < 15 || iban.Length > 34) return false;
        var rearranged = iban[4..] + iban[..4];
        var remainder = 0;
        foreach (var c in rearranged)
        {
            int value;
            if (char.IsAsciiDigit(c)) value = c - '0';
            else if (char.IsAsciiLetterUpper(c)) value = c - 'A' + 10;
            else return false;
            remainder = value >= 10 ? (remainder * 100 + value) % 97 : (remainder * 10 + value) % 97;
        }
        return remainder == 1;
    }

    /// <summary>A card number of a known issuer range and length whose Luhn checksum holds.</summary>
    private static bool IsValidCardNumber(string candidate)
    {
        var digits = new string(candidate.Where(char.IsAsciiDigit).ToArray());
        var length = digits.Length;
        var prefix2 = int.Parse(digits[..2]);
        var prefix4 = int.Parse(digits[..4]);
        var prefix3 = int.Parse(digits[..3]);
        var knownIssuer =
            (digits[0] == '4' && length is 13 or 16 or 19)                                         // Visa
            || (((prefix2 >= 51 && prefix2 <= 55) || (prefix4 >= 2221 && prefix4 <= 2720)) && length == 16) // Mastercard
            || ((prefix2 == 34 || prefix2 == 37) && length == 15)                                    // American Express
            || ((prefix4 == 6011 || prefix2 == 65 || (prefix3 >= 644 && prefix3 <= 649)) && length is >= 16 and <= 19) // Discover
            || (prefix4 >= 3528 && prefix4 <= 3589 && length is >= 16 and <= 19);                   // JCB
        if (!knownIssuer) return false;
        var sum = 0;
        var doubleIt = false;
        for (var i = length - 1; i >= 0; i--)
        {
            var d = digits[i] - '0';
            if (doubleIt) { d *= 2; if (d > 9) d -= 9; }
            sum += d;
            doubleIt = !doubleIt;
        }
        return sum % 10 == 0;
    }

    /// <summary>German tax id (Steuer-IdNr): 11 digits, no leading zero, check digit by ISO 7064 MOD 11,10.</summary>
    private static bool IsValidGermanTaxId(string candidate)
    {
        var digits = candidate.Replace(" ", string.Empty, StringComparison.Ordinal);
        if (digits.Length != 11 || digits[0] == '0') return false;
        var product = 10;
        for (var i = 0; i < 10; i++)
        {
            var sum = (digits[i] - '0' + product) % 10;
            if (sum == 0) sum = 10;
            product = sum * 2 % 11;
        }
        var check = 11 - product;
        if (check == 10) check = 0;
        return check == digits[10] - '0';
    }

    /// <summary>
    /// German pension insurance number (DRV): area, birth date, initial letter, serial, check digit.
    /// The letter counts as its two-digit alphabet position; weights 2,1,2,5,7,1,2,1,2,1,2,1, digit sums added, modulo 10.
    /// </summary>
    private static bool IsValidGermanSocialSecurityNumber(string candidate)
    {
        var value = candidate.Replace(" ", string.Empty, StringComparison.Ordinal);
        if (value.Length != 12 || !char.IsAsciiLetterUpper(value[8])) return false;
        var month = int.Parse(value.AsSpan(4, 2));
        if (month is < 1 or > 12) return false;
        var letter = (value[8] - 'A' + 1).ToString("00");
        var digits = value[..8] + letter + value.Substring(9, 2);
        int[] weights = [2, 1, 2, 5, 7, 1, 2, 1, 2, 1, 2, 1];
        var sum = 0;
        for (var i = 0; i < 12; i++)
        {
            var product = (digits[i] - '0') * weights[i];
            sum += product / 10 + product % 10;
        }
        return sum % 10 == value[11] - '0';
    }

    /// <summary>Masked preview: the first and last two characters stay, everything between becomes '*'.</summary>
    private static string Mask(string value)
    {
        var v = value.Trim();
        if (v.Length <= 4) return new string('*', v.Length);
        var middle = Math.Min(v.Length - 4, 16);
        return string.Concat(v.AsSpan(0, 2), new string('*', middle), v.AsSpan(v.Length - 2));
    }

    private static string BodyText(string? text, string? html)
    {
        var htmlText = string.IsNullOrEmpty(html) ? string.Empty : WebUtility.HtmlDecode(HtmlTag.Replace(html, " "));
        if (string.IsNullOrEmpty(text)) return htmlText;
        return htmlText.Length == 0 ? text : text + "\n" + htmlText;
    }

    private static string Cut(string? text, ref bool truncated)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        if (text.Length <= MaxScanCharsPerPart) return text;
        truncated = true;
        return text[..MaxScanCharsPerPart];
    }

    private static bool IsTextual(string mimeType, string fileName)
    {
        if (mimeType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)) return true;
        if (mimeType.Equals("application/json", StringComparison.OrdinalIgnoreCase)
            || mimeType.Equals("application/xml", StringComparison.OrdinalIgnoreCase)
            || mimeType.Equals("application/csv", StringComparison.OrdinalIgnoreCase)
            || mimeType.Equals("application/x-pem-file", StringComparison.OrdinalIgnoreCase))
            return true;
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        return extension is ".txt" or ".csv" or ".json" or ".xml" or ".log" or ".pem" or ".key" or ".env" or ".ini" or ".conf" or ".yml" or ".yaml" or ".md";
    }

    private static string DomainOf(string address)
    {
        var a = (address ?? string.Empty).Trim();
        var at = a.LastIndexOf('@');
        return at >= 0 ? a[(at + 1)..].ToLowerInvariant() : string.Empty;
    }

    private static bool IsSameAddressOrDomain(string exemption, string sender, string senderDomain)
    {
        var e = (exemption ?? string.Empty).Trim();
        if (e.Length == 0) return false;
        return e.Contains('@') && !e.StartsWith('@')
            ? string.Equals(e, sender, StringComparison.OrdinalIgnoreCase)
            : string.Equals(e.TrimStart('@'), senderDomain, StringComparison.OrdinalIgnoreCase);
    }
}
