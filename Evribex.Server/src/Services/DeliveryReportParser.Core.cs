using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using Evribex.Protocols.Delivery;

namespace Evribex.Server.Services;

/// <summary>
/// Turns an inbound bounce / FBL report into classified delivery reports.
/// Handles both well-formed DSNs (RFC 3464 `message/delivery-status`) and
/// human-readable bounces from providers that skip the DSN altogether.
/// </summary>
public static partial class DeliveryReportParser
{
    /// <summary>
    /// Caps both the decoded bytes of a status part and the gathered body text, so a huge or
    /// hostile report cannot bloat parsing or the regex scans.
    /// </summary>
    private const int MaxBodyChars = 65536;

    /// <summary>Subject lines of free-text bounces from major providers.</summary>
    [GeneratedRegex("undeliver|delivery (status notification|failure|failed|has failed|problem|incomplete)"
        + "|returned mail|failure notice|mail delivery (failed|failure|system|subsystem)|non[- ]?delivery"
        + "|unzustellbar|nicht zugestellt|zustellung (fehlgeschlagen|gescheitert)|could not be delivered"
        + "|couldn't be delivered|wasn't delivered|was not delivered|returned to sender"
        + "|message not delivered|delivery notification|rejected:|bounce", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BounceSubject();

    /// <summary>`Message-ID` lines from an untyped embedded-headers part.</summary>
    [GeneratedRegex(@"^\s*(?:Message-ID|Message-Id)\s*:\s*(<[^<>\s]+>)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex MessageIdLine();

    /// <summary>Email addresses in free-form bounce text.</summary>
    [GeneratedRegex(@"[A-Za-z0-9._%+\-=]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex AddressPattern();

    /// <summary>
    /// Cheap pre-check on the raw bytes before full MIME parsing: accept on a
    /// null or daemon envelope sender, or a `multipart/report` type near the top.
    /// </summary>
    public static bool MayBeReport(string? envelopeFrom, ReadOnlySpan<byte> raw)
    {
        // A null, empty or "<>" envelope sender is the standard bounce marker; daemon and
        // postmaster local parts cover MTAs that send with a real return path.
        string sender = (envelopeFrom ?? string.Empty).Trim().ToLowerInvariant();
        if (sender == "" || sender == "<>"
            || sender.StartsWith("mailer-daemon@", StringComparison.Ordinal)
            || sender.StartsWith("postmaster@", StringComparison.Ordinal))
        {
            return true;
        }
        // Only the first 32 KiB is scanned, because the report Content-Type sits in the top-level
        // headers or near the top of the body.
        ReadOnlySpan<byte> head = raw[..Math.Min(raw.Length, 32 * 1024)];
        return ContainsAscii(head, "multipart/report");
    }

    /// <summary>Is this a feedback report by its bytes alone?</summary>
    public static bool MayBeFeedbackReport(ReadOnlySpan<byte> raw)
        => ContainsAscii(raw[..Math.Min(raw.Length, 32 * 1024)], "feedback-report");

    /// <summary>
    /// ASCII-only, case-insensitive substring search straight over raw bytes, with no decoding or
    /// allocation beyond a stack copy of the needle.
    /// </summary>
    private static bool ContainsAscii(ReadOnlySpan<byte> hay, string needle)
    {
        // Lowercasing the needle once lets the loop below fold case with a single OR of 32 on each
        // byte pair.
        Span<byte> n = stackalloc byte[needle.Length];
        for (int i = 0; i < needle.Length; i++) n[i] = (byte)char.ToLowerInvariant(needle[i]);
        // A needle longer than the haystack never enters the loop and yields false.
        for (int i = 0; i + n.Length <= hay.Length; i++)
        {
            int k = 0;
            while (k < n.Length && (hay[i + k] | 32) == (n[k] | 32)) k++;
            if (k == n.Length) return true;
        }
        return false;
    }

    /// <summary>
    /// Canonical `&lt;message-id&gt;` form with angle brackets, so a Message-ID
    /// echoed by the recipient's MTA matches the one on the outbound row.
    /// </summary>
    public static string NormalizeMessageId(string id)
    {
        // Strips any number of brackets and surrounding spaces, so " <<a@b>> " and "a@b" both
        // become "<a@b>"; a null or blank id gives an empty string, never "<>".
        string core = (id ?? string.Empty).Trim().Trim('<', '>').Trim();
        return core.Length == 0 ? string.Empty : $"<{core}>";
    }

    /// <summary>
    /// Parse a bounce / FBL message. Returns null when the message is not a
    /// delivery report at all, so the inbound path can deliver it normally.
    /// </summary>
    public static ParsedDeliveryReport? Parse(MimeMessage mime, string? envelopeFrom)
    {
        var ct = mime.Body?.ContentType;
        string reportType = ct != null && ct.IsMimeType("multipart", "report")
            ? (ct.Parameters["report-type"] ?? string.Empty).Trim().ToLowerInvariant() : string.Empty;

        // ARF is checked before DSN because a feedback report can also embed delivery-status-like
        // fields; either the report-type parameter or a feedback-report part is enough.
        if (reportType == "feedback-report" ||
            mime.BodyParts.Any(p => p.ContentType.IsMimeType("message", "feedback-report")))
            return ParseArf(mime);

        // DSN: a message/delivery-status part carries one field group for the
        // reporting MTA and one per recipient.
        var statusPart = mime.BodyParts.OfType<MimePart>()
            .FirstOrDefault(p => p.ContentType.IsMimeType("message", "delivery-status")
                              || p.ContentType.IsMimeType("message", "global-delivery-status"));
        // The first status part wins; any further delivery-status parts are ignored.
        if (statusPart != null) return ParseDsn(mime, statusPart);

        // No parseable MIME structure: free-text bounces from SMTP providers.
        if (IsFreeTextBounce(mime, envelopeFrom)) return ParseFreeText(mime);

        // Null means "not a report", not "a report with no recipients".
        return null;
    }

    private static bool IsFreeTextBounce(MimeMessage mime, string? envelopeFrom)
    {
        string e = (envelopeFrom ?? string.Empty).Trim();
        string from = mime.From.Mailboxes.FirstOrDefault()?.Address?.ToLowerInvariant() ?? string.Empty;
        // Here the empty/"<>" test runs on the envelope sender, but the daemon test runs on the
        // header From, unlike MayBeReport which checks both on the envelope.
        bool bouncey = e == "" || e == "<>" || from.StartsWith("mailer-daemon@", StringComparison.Ordinal)
            || from.StartsWith("postmaster@", StringComparison.Ordinal);
        // A daemon-like sender alone is not enough; it also needs a bounce-style subject or an
        // X-Failed-Recipients header, so ordinary mail from postmaster is not taken as a bounce.
        return bouncey && (BounceSubject().IsMatch(mime.Subject ?? string.Empty)
            || mime.Headers.Contains("X-Failed-Recipients"));
    }

    private static ParsedDeliveryReport ParseDsn(MimeMessage mime, MimePart statusPart)
    {
        string text = DecodeText(statusPart);
        // Group 0 is the per-message group (Reporting-MTA and similar); recipient groups follow
        // it.
        var groups = ParseFieldGroups(text);
        var recipients = new List<ParsedReportRecipient>();
        // A status part with no per-message group is still one report covering
        // the only recipient group.
        foreach (var group in groups.Skip(1).Concat(groups.Count == 1 && groups[0].ContainsKey("final-recipient") ? groups : []))
        {
            string? orig = AddressOf(group.GetValueOrDefault("original-recipient"));
            string? final = AddressOf(group.GetValueOrDefault("final-recipient")) ?? orig;
            // A group with neither Final-Recipient nor Original-Recipient cannot be tied to a row
            // and is dropped.
            if (final == null) continue;
            // A missing Action field counts as "failed".
            string action = (group.GetValueOrDefault("action") ?? "failed").Trim().ToLowerInvariant();
            string? enhanced = group.GetValueOrDefault("status")?.Trim();
            string diag = (group.GetValueOrDefault("diagnostic-code") ?? string.Empty).Trim();
            // diag is `smtp; 552 5.2.2 ...` - the first token names the MTA type.
            int semi = diag.IndexOf(';');
            // The under-12 bound keeps only a short type prefix such as "smtp;" or "X-Postfix;"; a
            // semicolon deep inside the text is left alone.
            if (semi is >= 0 and < 12) diag = diag[(semi + 1)..].Trim();
            int? code = BounceClassifier.ExtractCode(diag);
            var (category, hard) = BounceClassifier.Classify(code, enhanced,
                diag.Length > 0 ? diag : enhanced, permanentDefault: action == "failed");
            // A delayed action is re-classified as a non-failure and forced soft, so a throttle
            // notice never marks the recipient as a hard bounce.
            if (action == "delayed")
            {
                // Still trying: a throttle, not yet a verdict.
                (category, _) = BounceClassifier.Classify(code, enhanced, diag, false);
                hard = false;
            }
            recipients.Add(new ParsedReportRecipient(
                Address: final,
                Action: action,
                Status: enhanced,
                SmtpCode: code,
                Diagnostic: Truncate(diag.Length > 0 ? diag : (enhanced ?? action), 1000),
                BounceClass: category,
                Permanent: hard,
                OriginalAddress: orig != null && orig != final ? orig : null));
        }
        // A DSN report carries no feedback type, reporter or raw address list; those slots exist
        // for ARF and free-text reports.
        return new ParsedDeliveryReport("dsn", OriginalMessageIds(mime), recipients, null, null, null);
    }

    /// <summary>
    /// Split a DSN/ARF status section into per-recipient RFC 5322 field groups,
    /// unfolding continuation lines.
    /// </summary>
    public static List<Dictionary<string, string>> ParseFieldGroups(string text)
    {
        var groups = new List<Dictionary<string, string>>();
        var cur = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? lastName = null;
        // Normalising CRLF first makes blank-line detection and continuation handling the same for
        // both line endings.
        foreach (string raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            if (raw.Trim().Length == 0)
            {
                if (cur.Count > 0) groups.Add(cur);
                cur = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                lastName = null;
                continue;
            }
            // A leading space or tab continues the previous field; one that appears before any
            // field name falls through and is handled like an ordinary line.
            if ((raw[0] == ' ' || raw[0] == '\t') && lastName != null)
            {
                cur[lastName] += " " + raw.Trim();
                continue;
            }
            int colon = raw.IndexOf(':');
            // Lines with no colon, or starting with one, carry no field name and are skipped.
            if (colon <= 0) continue;
            lastName = raw[..colon].Trim().ToLowerInvariant();
            string value = raw[(colon + 1)..].Trim();
            // The first occurrence of a repeated field wins within a group, though continuation
            // lines still append to the latest name seen.
            if (!cur.ContainsKey(lastName)) cur[lastName] = value;
        }
        if (cur.Count > 0) groups.Add(cur);
        return groups;
    }

    /// <summary>`rfc822; user@host` / typed-address fields to the bare address.</summary>
    private static string? AddressOf(string? field)
    {
        if (string.IsNullOrWhiteSpace(field)) return null;
        string v = field.Trim();
        int semi = v.IndexOf(';');
        // Drops the address-type prefix, so "rfc822; User@Host" becomes "User@Host" before
        // lowercasing.
        if (semi >= 0) v = v[(semi + 1)..];
        string bare = MailDeliveryPipeline.ExtractBareEmail(v.Trim()).Trim().ToLowerInvariant();
        return bare.Contains('@') ? bare : null;
    }

    private static ParsedDeliveryReport ParseFreeText(MimeMessage mime)
    {
        string body = BodyText(mime);
        var addresses = new List<string>();
        foreach (var h in mime.Headers.Where(h => h.Field.Equals("X-Failed-Recipients", StringComparison.OrdinalIgnoreCase)))
            foreach (string a in h.Value.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries))
                AddAddress(addresses, a);
        foreach (Match m in AddressPattern().Matches(body))
            AddAddress(addresses, m.Value);
        // Free-text reports carry no recipients here; the body and candidate addresses go along so
        // FreeTextRecipient can build them one address at a time.
        return new ParsedDeliveryReport("text", OriginalMessageIds(mime), [], null, body, addresses);
    }

    /// <summary>
    /// Heuristic per-recipient diagnostics from free text: the lines around a
    /// recipient address give the status/diagnostic pair.
    /// </summary>
    public static ParsedReportRecipient FreeTextRecipient(string address, string body)
    {
        // Take the text following the recipient's address, up to a wide blank gap.
        string window = body;
        // Without a match the whole body is the window, so the code and status may come from any
        // recipient's text.
        int idx = body.IndexOf(address, StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
        {
            // The window is the address plus 600 characters; it is cut at a triple newline only
            // when that comes more than 20 characters past the address, so an immediate gap does
            // not empty it.
            int end = Math.Min(body.Length, idx + address.Length + 600);
            var chunk = body[idx..end];
            int q = chunk.IndexOf("\n\n\n", StringComparison.Ordinal);
            if (q > address.Length + 20) chunk = chunk[..q];
            window = chunk;
        }
        string flat = window.Replace('\r', ' ').Replace('\n', ' ');
        // The address is blanked out before code extraction so digits inside it are not read as an
        // SMTP reply code.
        int? code = BounceClassifier.ExtractCode(flat.Replace(address, " ", StringComparison.OrdinalIgnoreCase));
        string? status = BounceClassifier.ExtractStatus(flat);
        var (category, hard) = BounceClassifier.Classify(code, status, flat, permanentDefault: true);
        return new ParsedReportRecipient(address, "failed", status, code, Truncate(Regex.Replace(flat, @"\s+", " ").Trim(), 1000), category, hard, null);
    }

    private static ParsedDeliveryReport ParseArf(MimeMessage mime)
    {
        string feedbackType = "abuse";
        var addresses = new List<string>();
        string? reporter = null;
        foreach (var part in mime.BodyParts.OfType<MimePart>().Where(p => p.ContentType.IsMimeType("message", "feedback-report")))
            foreach (var group in ParseFieldGroups(DecodeText(part)))
            {
                if (group.TryGetValue("feedback-type", out string? ft) && ft.Length > 0) feedbackType = ft.Trim().ToLowerInvariant();
                string? orig = AddressOf(group.GetValueOrDefault("original-rcpt-to"));
                // Original-Rcpt-To and Removal-Recipient are merged into one list without
                // duplicates.
                if (orig != null && !addresses.Contains(orig)) addresses.Add(orig);
                string? removed = AddressOf(group.GetValueOrDefault("removal-recipient"));
                if (removed != null && !addresses.Contains(removed)) addresses.Add(removed);
            }
        // Only the first embedded message is consulted, and only its first To mailbox.
        if (addresses.Count == 0)
        {
            // Fall back to the To: of the embedded original message.
            var embedded = mime.BodyParts.OfType<MessagePart>().FirstOrDefault()?.Message;
            string? to = embedded?.To.Mailboxes.FirstOrDefault()?.Address;
            if (to != null) addresses.Add(to.ToLowerInvariant());
        }
        var recipients = addresses.Select(a => new ParsedReportRecipient(a, "complained", null, null,
            "ARF " + feedbackType + " report", "spam_rejected", false, null)).ToList();
        return new ParsedDeliveryReport("arf", OriginalMessageIds(mime), recipients, feedbackType, reporter, addresses);
    }

    /// <summary>Message-ID(s) of the original message a report refers to.</summary>
    public static IReadOnlyList<string> OriginalMessageIds(MimeKit.MimeMessage mime)
    {
        var ids = new List<string>();
        void Add(string? id)
        {
            string n = NormalizeMessageId(id ?? string.Empty);
            // The length check drops the empty result of normalising a blank id; duplicates across
            // the scans are kept once, in first-seen order.
            if (n.Length > 2 && !ids.Contains(n)) ids.Add(n);
        }
        foreach (var part in mime.BodyParts)
        {
            // A parsed embedded message gives its Message-ID directly, so its text is not also
            // scanned here.
            if (part is MessagePart mp && mp.Message != null) { Add(mp.Message.MessageId); continue; }
            if (part is MimePart upart && (upart.ContentType.IsMimeType("text", "rfc822-headers")
                || upart.ContentType.IsMimeType("message", "global-headers")))
                foreach (Match m in MessageIdLine().Matches(DecodeText(upart))) Add(m.Groups[1].Value);
        }
        // Last resort: Message-ID lines quoted anywhere in the body text.
        foreach (Match m in MessageIdLine().Matches(BodyText(mime))) Add(m.Groups[1].Value);
        return ids;
    }

    /// <summary>All textual bodies of a message, for key extraction.</summary>
    public static string BodyText(MimeMessage mime)
    {
        var sb = new StringBuilder();
        static void Walk(MimeEntity? e, StringBuilder sb)
        {
            // Collection stops once the cap is passed, so the builder can overshoot by at most one
            // part; the final return trims to the exact cap.
            if (e == null || sb.Length > MaxBodyChars) return;
            switch (e)
            {
                case Multipart mp:
                    foreach (var c in mp) Walk(c, sb);
                    break;
                // Text parts marked as attachments are skipped unless they are text/plain, which
                // some providers use for the bounce text itself.
                case TextPart tp when !tp.IsAttachment || tp.ContentType.IsMimeType("text", "plain"):
                    string t = tp.Text ?? string.Empty;
                    // Block-closing tags become newlines before the other tags are stripped, so
                    // the blank-line gaps FreeTextRecipient relies on survive HTML bounces.
                    if (tp.IsHtml) t = Regex.Replace(Regex.Replace(t, @"<br\s*/?>|</p>|</div>|</tr>", "\n", RegexOptions.IgnoreCase), @"<[^>]+>", " ");
                    sb.Append(WebUtility.HtmlDecode(t)).Append('\n');
                    break;
            }
        }
        Walk(mime.Body, sb);
        return sb.Length <= MaxBodyChars ? sb.ToString() : sb.ToString(0, MaxBodyChars);
    }

    private static string DecodeText(MimePart part)
    {
        if (part.Content == null) return string.Empty;
        using var ms = new MemoryStream();
        part.Content.DecodeTo(ms);
        // Truncation is by bytes, so a multi-byte UTF-8 character cut at the edge decodes to a
        // replacement character.
        if (ms.Length > MaxBodyChars) ms.SetLength(MaxBodyChars);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];

    internal static void AddAddress(List<string> list, string raw)
    {
        // Strips wrapping brackets and punctuation left by splitting or regex matching, such as
        // "<a@b>," or a trailing full stop.
        string v = MailDeliveryPipeline.ExtractBareEmail(raw.Trim().Trim('<', '>', '.', ',', ';', ':', '"', '\'')).ToLowerInvariant();
        if (v.Contains('@') && !list.Contains(v)) list.Add(v);
    }
}
