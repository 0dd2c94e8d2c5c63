/*
 * Builds the subject line, HTML body and plain-text alternative for secure-share mails: the
 * recipient's share or upload invitation, a follow-up mail carrying only the password, and owner
 * notifications for opens, downloads, uploads and upcoming expiry. Each public method fills a
 * private Content object with strings localized through T, fact rows, file rows and optional
 * blocks, then passes it to Render. Render writes the HTML and calls RenderText, which builds the
 * text part from the same Content in the same section order, without the eyebrow and the
 * copy-and-paste link. The owner notifications start from OwnerContent, which adds a webmail
 * button only when WebmailUrl can derive one from a recipient's share URL. Text direction and
 * number and date formats come from UiLanguages for the given language code.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Evribex.Server.Localization;

namespace Evribex.Server.Services;

/// <summary>
/// Renders the professional, responsive mails of the NxSecureShare module.
/// Mirrors <see cref="AuthMailRenderer"/>: table-based HTML (old clients), inline styles and a
/// light/dark <c>prefers-color-scheme</c> block so the mail reads well in both.
/// Every mail carries an HTML part plus a plain-text alternative.
///
/// Pure function of its input: no I/O, no state. i18n keys live in the localization dictionary.
/// </summary>
/// <remarks>
/// Tokens on top of the NxAuth palette, email-readable (no Google Fonts link): system stack only,
/// brand blue <c>#2563B0</c>, ink <c>#0f172a</c>, muted <c>#64748b</c>, card <c>#ffffff</c>,
/// page <c>#f4f5f7</c>, soft <c>#f8fafc</c>, line <c>#e2e8f0</c>.
/// </remarks>
public static class SecureShareMailRenderer
{
    /// <summary>
    /// Prefix that T puts before every key, so call sites pass only the tail; for example
    /// "shareSubject" is looked up as "server.secureshare.mail.shareSubject".
    /// </summary>
    private const string P = "server.secureshare.mail.";

    // ---------------------------------------------------------------------- public API

    /// <summary>Walk-in recipient (no account) or existing account: share description + link (+ password).</summary>
    public static Rendered ShareReceived(string lang, SecureShareTransferRecord rec, SecureShareRecipientGrant grant, string? inlinePassword, bool separatePasswordMail)
    {
        // An upload-request share reverses direction, because the recipient sends files to the
        // owner, so this flag picks the wording, the intro with size limits and whether a file
        // list appears.
        bool upload = IsUpload(rec);
        string sender = rec.OwnerDisplayName;
        // The Content initializer must set every required member (Subject, Eyebrow, Heading,
        // Intro, Footer); the optional blocks left null here are simply not rendered.
        var c = new Content(lang)
        {
            Subject = T(lang, upload ? "uploadSubject" : "shareSubject", sender, rec.Subject),
            Eyebrow = T(lang, upload ? "uploadEyebrow" : "shareEyebrow"),
            Heading = upload ? T(lang, "uploadHeading", sender) : T(lang, "shareHeading", sender, rec.Files.Count),
            Intro = upload
                ? T(lang, "uploadIntro", rec.MaxTotalSizeMb, rec.MaxSingleFileSizeMb)
                : T(lang, "shareIntro", grant.RecipientEmail),
            Note = string.IsNullOrWhiteSpace(rec.MessageText) ? null
                : (T(lang, "messageFrom", sender), rec.MessageText!),
            Cta = (T(lang, upload ? "ctaUpload" : "ctaDownload"), grant.ShareUrl),
            ShowLinkFallback = true,
            Footer = T(lang, "footerRecipient"),
        };
        // Facts render in insertion order as rows in both the HTML and the text part, so the order
        // of these Add calls is the order the reader sees.
        c.Facts.Add((T(lang, "labelFrom"), sender + " <" + rec.OwnerEmail + ">"));
        c.Facts.Add((T(lang, "labelSubject"), rec.Subject));
        c.Facts.Add((T(lang, "labelFor"), grant.RecipientEmail));
        c.Facts.Add((T(lang, "labelExpires"), FormatDate(lang, rec.ExpiresAtUtc)));
        // A limit of zero or less adds no row, and the invariant culture keeps the count as plain
        // digits whatever the mail language.
        if (!upload && rec.MaxDownloadsPerRecipient > 0)
        {
            c.Facts.Add((T(lang, "labelDownloadLimit"), rec.MaxDownloadsPerRecipient.ToString(CultureInfo.InvariantCulture)));
        }
        // Only download shares list their files; an upload request has no files from the owner to
        // show.
        if (!upload)
        {
            c.FilesTitle = T(lang, "labelFiles");
            // This is the only place that passes per-file SHA-256 values into the file list, so
            // only this mail shows a hash under each file name; the null-forgiving operator only
            // quiets the nullable warning on the tuple.
            c.Files.AddRange(rec.Files.Select(f => (f.FileName, f.SizeBytes, f.Sha256Hex)!));
        }
        // The password shown in the mail takes precedence. Without it, a stored password hash adds
        // a hint callout that says whether a separate mail follows or the sender will pass the
        // password on. With neither, the mail has no password section.
        if (!string.IsNullOrEmpty(inlinePassword))
        {
            c.Password = (T(lang, "labelPassword"), inlinePassword!);
        }
        else if (!string.IsNullOrWhiteSpace(rec.PasswordHashHex))
        {
            c.Callout = (T(lang, "pwTitle"), T(lang, separatePasswordMail ? "pwSeparate" : "pwFromSender"));
        }
        return Render(c);
    }

    /// <summary>The follow-up mail carrying the password in its own mail.</summary>
    public static Rendered SeparatePassword(string lang, SecureShareTransferRecord rec, SecureShareRecipientGrant grant, string password)
    {
        // The password mail shows the password block and a hint callout, keeps the button and link
        // fallback, and lists no files.
        var c = new Content(lang)
        {
            Subject = T(lang, "pwSubject", rec.Subject),
            Eyebrow = T(lang, "pwEyebrow"),
            Heading = T(lang, "pwHeading"),
            Intro = T(lang, "pwIntro", rec.Subject, rec.OwnerDisplayName),
            Password = (T(lang, "labelPassword"), password),
            Callout = (T(lang, "pwTitle"), T(lang, "pwHint")),
            Cta = (T(lang, "ctaOpen"), grant.ShareUrl),
            ShowLinkFallback = true,
            Footer = T(lang, "footerRecipient"),
        };
        // Only sender and expiry appear as facts, because the first mail already carried the full
        // share details.
        c.Facts.Add((T(lang, "labelFrom"), rec.OwnerDisplayName + " <" + rec.OwnerEmail + ">"));
        c.Facts.Add((T(lang, "labelExpires"), FormatDate(lang, rec.ExpiresAtUtc)));
        return Render(c);
    }

    /// <summary>Owner notification: the recipient opened the share.</summary>
    public static Rendered Opened(string lang, SecureShareTransferRecord rec, SecureShareRecipientGrant grant, DateTimeOffset at, string ip, string client)
    {
        // OwnerContent supplies eyebrow, footer and the optional webmail button; the facts added
        // here follow the intro in the rendered mail.
        var c = OwnerContent(lang, rec, T(lang, "openedSubject", grant.RecipientEmail, rec.Subject),
            T(lang, "openedHeading", grant.RecipientEmail), T(lang, "openedIntro", rec.Subject));
        c.Facts.Add((T(lang, "labelRecipient"), grant.RecipientEmail));
        c.Facts.Add((T(lang, "labelTime"), FormatDate(lang, at)));
        c.Facts.Add((T(lang, "labelIp"), ip));
        c.Facts.Add((T(lang, "labelClient"), client));
        return Render(c);
    }

    /// <summary>Owner notification: a file has been downloaded.</summary>
    public static Rendered Downloaded(string lang, SecureShareTransferRecord rec, SecureShareRecipientGrant grant,
        string fileName, long sizeBytes, string? sha256Hex, int downloadCount, DateTimeOffset at, string ip, string client)
    {
        // The downloaded file is listed with a null hash, so its SHA-256 appears once, as a fact
        // row further down.
        var c = OwnerContent(lang, rec, T(lang, "downloadedSubject", fileName, grant.RecipientEmail),
            T(lang, "downloadedHeading", grant.RecipientEmail), T(lang, "downloadedIntro", rec.Subject));
        c.FilesTitle = T(lang, "labelFiles");
        c.Files.Add((fileName, sizeBytes, null));
        c.Facts.Add((T(lang, "labelRecipient"), grant.RecipientEmail));
        c.Facts.Add((T(lang, "labelTime"), FormatDate(lang, at)));
        c.Facts.Add((T(lang, "labelIp"), ip));
        // The invariant culture keeps the count as plain digits.
        c.Facts.Add((T(lang, "labelDownloadCount"), downloadCount.ToString(CultureInfo.InvariantCulture)));
        if (!string.IsNullOrEmpty(sha256Hex))
        {
            // The "SHA-256" label is a literal rather than a localized key, and the row is skipped
            // when no hash is supplied.
            c.Facts.Add(("SHA-256", sha256Hex!));
        }
        c.Facts.Add((T(lang, "labelClient"), client));
        return Render(c);
    }

    /// <summary>Owner notification: the recipient uploaded (a batch of) files.</summary>
    public static Rendered Uploaded(string lang, SecureShareTransferRecord rec, SecureShareRecipientGrant grant,
        IReadOnlyList<SecureShareStoredFileMeta> files, long totalBytes, DateTimeOffset at, string ip)
    {
        var c = OwnerContent(lang, rec, T(lang, "uploadedSubject", grant.RecipientEmail, rec.Subject),
            T(lang, "uploadedHeading", grant.RecipientEmail, files.Count), T(lang, "uploadedIntro", rec.Subject));
        c.FilesTitle = T(lang, "labelFiles");
        // "null as string" gives the tuple a typed string? element so the list of file tuples
        // matches the Files element type.
        c.Files.AddRange(files.Select(f => (f.FileName, f.SizeBytes, null as string)!));
        c.Facts.Add((T(lang, "labelRecipient"), grant.RecipientEmail));
        // This row shows the total passed in by the caller; the file-list header separately sums
        // the sizes of the listed files.
        c.Facts.Add((T(lang, "labelTotal"), FormatSize(lang, totalBytes)));
        c.Facts.Add((T(lang, "labelTime"), FormatDate(lang, at)));
        c.Facts.Add((T(lang, "labelIp"), ip));
        return Render(c);
    }

    /// <summary>Owner notification: the share is about to expire.</summary>
    public static Rendered ExpiresSoon(string lang, SecureShareTransferRecord rec)
    {
        bool upload = IsUpload(rec);
        // The expiry date appears both in the intro text and as its own fact row.
        var c = OwnerContent(lang, rec, T(lang, "expiresSubject", rec.Subject), T(lang, "expiresHeading"),
            T(lang, "expiresIntro", rec.Subject, FormatDate(lang, rec.ExpiresAtUtc)));
        c.Facts.Add((T(lang, "labelSubject"), rec.Subject));
        c.Facts.Add((T(lang, "labelExpires"), FormatDate(lang, rec.ExpiresAtUtc)));
        // A recipient counts as pending when not revoked and with no upload (upload request) or no
        // download (download share). Example: with three recipients, one revoked, one with one
        // download and one with zero, only the last is listed.
        string[] pending = rec.Recipients
            .Where(r => !r.IsRevoked && (upload ? r.UploadCount == 0 : r.DownloadCount == 0))
            .Select(r => r.RecipientEmail).ToArray();
        // When every recipient has acted or been revoked, the pending row is left out entirely.
        if (pending.Length > 0)
        {
            c.Facts.Add((T(lang, upload ? "labelPendingUpload" : "labelPendingDownload"), string.Join(", ", pending)));
        }
        if (!upload)
        {
            c.FilesTitle = T(lang, "labelFiles");
            c.Files.AddRange(rec.Files.Select(f => (f.FileName, f.SizeBytes, null as string)!));
        }
        return Render(c);
    }

    /// <summary>
    /// Base content for all owner notifications. It sets no note, password or callout, and leaves
    /// ShowLinkFallback false, so owner mails never get the copy-and-paste link even when the
    /// button is present.
    /// </summary>
    private static Content OwnerContent(string lang, SecureShareTransferRecord rec, string subject, string heading, string intro)
    {
        var webmailUrl = WebmailUrl(rec);
        var c = new Content(lang)
        {
            Subject = subject,
            Eyebrow = T(lang, "ownerEyebrow"),
            Heading = heading,
            Intro = intro,
            Cta = webmailUrl is null ? null : (T(lang, "ctaWebmail"), webmailUrl),
            Footer = T(lang, "footerOwner"),
        };
        return c;
    }

    /// <summary>
    /// Deep link into the owner's own mailbox UI (<c>/mail/?app=secureshare</c>), derived from the
    /// share URL's authority. <c>null</c> when no usable URL is known.
    /// </summary>
    internal static string? WebmailUrl(SecureShareTransferRecord rec)
    {
        // Takes the first non-blank share URL in recipient order, so every owner mail for a share
        // points at the same host.
        var first = rec.Recipients.Select(r => r.ShareUrl).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));
        // Relative URLs, unparsable strings and schemes other than http or https yield no link,
        // and the owner mail is then rendered without a button.
        if (first is null || !Uri.TryCreate(first, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return null;
        }
        // GetLeftPart(UriPartial.Authority) keeps scheme, host and any non-default port and drops
        // path and query, so an https share URL on port 8443 with a long path becomes that scheme,
        // host and port plus the fixed mailbox path.
        return uri.GetLeftPart(UriPartial.Authority) + "/mail/?app=secureshare";
    }

    // ------------------------------------------------------------------- rendering core

    // Email-safe stacks (no webfonts - availability in mail clients).
    private const string Font = "-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,Helvetica,Arial,sans-serif";
    /// <summary>
    /// Monospace stack used for the password and the SHA-256 values.
    /// </summary>
    private const string Mono = "Consolas,'SFMono-Regular',Menlo,monospace";

    // Dark palette for clients honouring prefers-color-scheme. Purely additive: in clients that
    // ignore the media query (and in the plain text part) the light inline styles remain valid.
    private const string DarkCss =
        ":root{color-scheme:light dark;supported-color-schemes:light dark}\r\n" +
        "body{margin:0;padding:0;-webkit-text-size-adjust:100%}\r\n" +
        "a.nx-btn{text-decoration:none}\r\n" +
        "@media (prefers-color-scheme:dark){\r\n" +
        ".nx-bg{background:#0e1014!important}\r\n" +
        ".nx-card{background:#171a20!important;border-color:#2a2f38!important}\r\n" +
        ".nx-ink{color:#f1f5f9!important}\r\n" +
        ".nx-mute{color:#94a3b8!important}\r\n" +
        ".nx-soft{background:#1e222a!important;border-color:#2a2f38!important}\r\n" +
        ".nx-line{border-color:#2a2f38!important}\r\n" +
        ".nx-brand{color:#7fb2f0!important}\r\n" +
        ".nx-btn,.nx-btn-cell{background:#3b82f6!important;color:#ffffff!important}\r\n" +
        ".nx-warn{background:#2a1f08!important;border-color:#5c4410!important;color:#fcd34d!important}\r\n" +
        ".nx-pw{background:#1e222a!important;border-color:#2a2f38!important;color:#f1f5f9!important}\r\n" +
        "}\r\n" +
        "@media only screen and (max-width:620px){\r\n" +
        ".nx-wrap{width:100%!important}\r\n" +
        ".nx-pad{padding:22px 18px!important}\r\n" +
        ".nx-btn{display:block!important;text-align:center!important}\r\n" +
        "}";

    /// <summary>
    /// Returns a style fragment without a trailing semicolon, so callers append ";" before the next
    /// property; Fnt(700, 21, "1.3") yields
    /// "font-family:…;font-size:21px;font-weight:700;line-height:1.3".
    /// </summary>
    private static string Fnt(int weight, int sizePx, string lineHeight, string family = Font)
        => $"font-family:{family};font-size:{sizePx}px;font-weight:{weight};line-height:{lineHeight}";

    /// <summary>
    /// Writes the whole HTML document in a fixed order of optional sections. In right-to-left
    /// languages, align flips the text alignment, moves the note's accent border to the right edge
    /// and moves the file-size column to the left.
    /// </summary>
    private static Rendered Render(Content c)
    {
        bool rtl = UiLanguages.Get(c.Lang).RightToLeft;
        string align = rtl ? "right" : "left";
        // The capacity is only an initial size hint; the builder grows as needed.
        var h = new StringBuilder(8192);

        h.Append("<!DOCTYPE html>\r\n<html lang=\"").Append(c.Lang).Append("\" dir=\"").Append(rtl ? "rtl" : "ltr").Append("\">\r\n")
            .Append("<head>\r\n")
            .Append("<meta charset=\"utf-8\">\r\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\r\n")
            .Append("<meta name=\"color-scheme\" content=\"light dark\">\r\n<meta name=\"supported-color-schemes\" content=\"light dark\">\r\n")
            .Append("<title>").Append(Encode(c.Subject)).Append("</title>\r\n<style>").Append(DarkCss).Append("</style>\r\n")
            .Append("</head>\r\n");

        // The nx-bg class lets the dark-mode rules, marked !important, override the inline light
        // background in clients that honour the media query.
        h.Append("<body class=\"nx-bg\" style=\"margin:0;padding:0;background:#f4f5f7;\">\r\n");
        // Hidden preheader (visible in the inbox preview, invisible in the mail itself).
        h.Append("<div style=\"display:none;max-height:0;overflow:hidden;mso-hide:all;\">").Append(Encode(c.Intro)).Append("</div>\r\n");

        // The outer table fills the width, and the inner one is fixed at 600px until the max-width
        // 620px media query switches nx-wrap to 100% on narrow screens.
        h.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" class=\"nx-bg\" style=\"background:#f4f5f7;\"><tr>")
            .Append("<td align=\"center\" style=\"padding:28px 12px;\">\r\n<table role=\"presentation\" width=\"600\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" class=\"nx-wrap\" style=\"width:600px;max-width:600px;\">\r\n");

        // Wordmark: brand mark + lockup.
        h.Append("<tr><td style=\"padding:0 4px 14px 4px;text-align:" + align + ";\">")
            .Append("<table role=\"presentation\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\"><tr>")
            .Append("<td style=\"width:26px;height:26px;background:#2563B0;border-radius:7px;font-size:0;line-height:0;\">&nbsp;</td>")
            .Append("<td class=\"nx-ink\" style=\"padding:0 10px;" + Fnt(700, 21, "1", Font) + ";letter-spacing:-0.02em;color:#0f172a;\">evribex</td>")
            .Append("<td class=\"nx-mute\" style=\"" + Fnt(600, 11, "1", Font) + ";letter-spacing:0.06em;text-transform:uppercase;color:#64748b;\">Encrypted File Share</td>")
            .Append("</tr></table></td></tr>\r\n");

        // Card.
        h.Append("<tr><td class=\"nx-card\" style=\"background:#ffffff;border:1px solid #e2e8f0;border-radius:14px;\">")
            .Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\"><tr>")
            .Append("<td class=\"nx-pad\" style=\"padding:30px 32px;text-align:" + align + ";" + Fnt(400, 15, "1.55", Font) + ";color:#0f172a;\">\r\n");

        // Eyebrow + heading + intro.
        h.Append("<div class=\"nx-brand\" style=\"" + Fnt(700, 11, "1.4", Font) + ";letter-spacing:0.07em;text-transform:uppercase;color:#2563B0;margin:0 0 8px 0;\">")
            .Append(Encode(c.Eyebrow)).Append("</div>\r\n");
        // Every user-visible text goes through Encode before insertion, so sender names or
        // subjects containing markup appear as literal text.
        h.Append("<h1 class=\"nx-ink\" style=\"margin:0 0 10px 0;" + Fnt(700, 21, "1.3", Font) + ";color:#0f172a;\">")
            .Append(Encode(c.Heading)).Append("</h1>\r\n");
        h.Append("<p class=\"nx-mute\" style=\"margin:0 0 20px 0;" + Fnt(400, 15, "1.55", Font) + ";color:#475569;\">")
            .Append(Encode(c.Intro)).Append("</p>\r\n");

        // Optional sender message.
        if (c.Note is { } note)
        {
            // The sender message is HTML-encoded first and only then has its line breaks turned
            // into <br>; reversing that order would escape the tags into visible text. CRLF is
            // reduced to LF first so each line break becomes one <br> and no bare CR is left
            // behind.
            h.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"margin:0 0 20px 0;\"><tr>")
                .Append("<td class=\"nx-soft\" style=\"background:#f8fafc;border:1px solid #e2e8f0;border-" + align + ":3px solid #2563B0;border-radius:8px;padding:12px 14px;\">")
                .Append("<div class=\"nx-mute\" style=\"" + Fnt(600, 12, "1.4", Font) + ";color:#64748b;margin-bottom:4px;\">").Append(Encode(note.Item1)).Append("</div>")
                .Append("<div class=\"nx-ink\" style=\"" + Fnt(400, 14, "1.55", Font) + ";color:#0f172a;\">")
                .Append(Encode(note.Item2).Replace("\r\n", "\n").Replace("\n", "<br>"))
                .Append("</div></td></tr></table>\r\n");
        }

        // Primary button (bulletproof: table-cell background).
        if (c.Cta is { } cta)
        {
            // The button colour is set on both the cell and the link, so it shows even in clients
            // that ignore padding or background on the anchor; the URL is encoded for the href
            // attribute.
            h.Append("<table role=\"presentation\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"margin:0 0 22px 0;\"><tr>")
                .Append("<td class=\"nx-btn-cell\" style=\"border-radius:10px;background:#2563B0;\">")
                .Append("<a class=\"nx-btn\" href=\"").Append(Encode(cta.Item2))
                .Append("\" style=\"display:inline-block;padding:13px 24px;border-radius:10px;background:#2563B0;color:#ffffff;" + Fnt(700, 15, "1.2", Font) + ";text-decoration:none;\">")
                .Append(Encode(cta.Item1)).Append("</a>")
                .Append("</td></tr></table>\r\n");
        }

        // Password (own mail variant).
        if (c.Password is { } pw)
        {
            // The password uses the monospace stack with break-all, so a long password wraps
            // anywhere instead of widening the card.
            h.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"margin:0 0 18px 0;\"><tr>")
                .Append("<td class=\"nx-pw\" style=\"background:#f1f5f9;border:1px solid #cbd5e1;border-radius:10px;padding:14px 16px;\">")
                .Append("<div class=\"nx-mute\" style=\"" + Fnt(600, 12, "1.4", Font) + ";color:#64748b;margin-bottom:4px;\">").Append(Encode(pw.Item1)).Append("</div>")
                .Append("<div class=\"nx-ink\" style=\"" + Fnt(700, 18, "1.3", Mono) + ";letter-spacing:0.04em;color:#0f172a;word-break:break-all;\">").Append(Encode(pw.Item2)).Append("</div>")
                .Append("</td></tr></table>\r\n");
        }

        // File list (name + size + optional SHA-256).
        if (c.FilesTitle is not null && c.Files.Count > 0)
        {
            // Header total is the sum of the listed sizes: files of 1,500 and 2,048,000 bytes give
            // 2,049,500 bytes, shown as "2 · 1.95 MB" after the title.
            long totalBytes = c.Files.Sum(f => f.Bytes);
            h.Append("<div class=\"nx-mute\" style=\"" + Fnt(700, 11, "1.4", Font) + ";letter-spacing:0.06em;text-transform:uppercase;color:#64748b;margin:0 0 8px 0;\">")
                .Append(Encode(c.FilesTitle)).Append(" (").Append(c.Files.Count).Append(" · ").Append(Encode(FormatSize(c.Lang, totalBytes))).Append(")</div>\r\n");
            h.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" class=\"nx-soft\" style=\"margin:0 0 20px 0;background:#f8fafc;border:1px solid #e2e8f0;border-radius:10px;\">");
            for (int i = 0; i < c.Files.Count; i++)
            {
                var (name, bytes, sha) = c.Files[i];
                // Only rows after the first get a top border, so lines appear between files but
                // not above the first one.
                string divider = i == 0 ? string.Empty : "border-top:1px solid #e2e8f0;";
                h.Append("<tr><td class=\"nx-ink nx-line\" style=\"" + divider + "padding:10px 14px;" + Fnt(600, 14, "1.4", Font) + ";color:#0f172a;word-break:break-word;overflow-wrap:anywhere;text-align:" + align + ";\">").Append(Encode(name));
                if (!string.IsNullOrEmpty(sha))
                {
                    // A hash appears as a second, smaller monospace line under the file name, and
                    // only when one is present.
                    h.Append("<div class=\"nx-mute\" style=\"" + Fnt(400, 11, "1.4", Mono) + ";color:#64748b;word-break:break-all;margin-top:2px;\">SHA-256 ").Append(Encode(sha!)).Append("</div>");
                }
                // The size cell does not wrap and aligns to the side opposite the name.
                h.Append("</td>")
                    .Append("<td class=\"nx-mute nx-line\" style=\"" + divider + "padding:10px 14px;" + Fnt(400, 13, "1.4", Font) + ";color:#64748b;white-space:nowrap;text-align:" + (rtl ? "left" : "right") + ";\">")
                    .Append(Encode(FormatSize(c.Lang, bytes))).Append("</td></tr>");
            }
            h.Append("</table>\r\n");
        }

        // Fact rows (the mail's own "details" table).
        if (c.Facts.Count > 0)
        {
            // The label column is set to width 1% and nowrap, so it shrinks to its longest label
            // and leaves the rest of the width to the values, which may break anywhere.
            h.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"margin:0 0 18px 0;\">");
            foreach (var (label, value) in c.Facts)
            {
                h.Append("<tr><td class=\"nx-mute nx-line\" valign=\"top\" style=\"padding:7px 12px 7px 0;border-bottom:1px solid #eef2f6;" + Fnt(400, 13, "1.45", Font) + ";color:#64748b;white-space:nowrap;width:1%;text-align:" + align + ";\">").Append(Encode(label))
                    .Append("</td><td class=\"nx-ink nx-line\" valign=\"top\" style=\"padding:7px 0;border-bottom:1px solid #eef2f6;" + Fnt(400, 13, "1.45", Font) + ";color:#0f172a;word-break:break-word;overflow-wrap:anywhere;text-align:" + align + ";\">").Append(Encode(value)).Append("</td></tr>");
            }
            h.Append("</table>\r\n");
        }

        // Separate-password hint.
        if (c.Callout is { } cal)
        {
            // A colon is appended after the callout title, matching the "title: text" form used in
            // the text part.
            h.Append("<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"margin:0 0 18px 0;\"><tr>")
                .Append("<td class=\"nx-warn\" style=\"background:#fffbeb;border:1px solid #fde68a;border-radius:10px;padding:12px 14px;" + Fnt(400, 13, "1.5", Font) + ";color:#92400e;\">")
                .Append("<strong>").Append(Encode(cal.Item1)).Append(":</strong> ").Append(Encode(cal.Item2))
                .Append("</td></tr></table>\r\n");
        }

        // Link fallback (copy & paste).
        if (c.ShowLinkFallback && c.Cta is { } cta2)
        {
            // The copy-and-paste link needs both ShowLinkFallback and a button URL; only the two
            // recipient mails set the flag.
            h.Append("<p class=\"nx-mute\" style=\"margin:0;" + Fnt(400, 12, "1.5", Font) + ";color:#64748b;\">")
                .Append(Encode(T(c.Lang, "linkFallback"))).Append("<br>")
                .Append("<a class=\"nx-brand\" href=\"").Append(Encode(cta2.Item2)).Append("\" style=\"color:#2563B0;word-break:break-all;\">").Append(Encode(cta2.Item2)).Append("</a></p>\r\n");
        }

        // Closes the card's inner cell, its table and the outer card cell, in that order.
        h.Append("</td></tr></table></td></tr>\r\n");

        // Footer.
        h.Append("<tr><td class=\"nx-mute\" style=\"padding:16px 8px 0 8px;" + Fnt(400, 12, "1.5", Font) + ";color:#64748b;text-align:" + align + ";\">")
            .Append(Encode(c.Footer))
            .Append("<br>evribex · Sovereign Mail &amp; Groupware Server</td></tr>\r\n");

        // Closes the 600px wrapper, the full-width background table and the document.
        h.Append("</table>\r\n</td></tr></table>\r\n</body>\r\n</html>\r\n");

        // The subject is flattened by OneLine because it embeds sender names and share subjects;
        // the HTML title above used the raw subject, only encoded.
        return new Rendered(OneLine(c.Subject), h.ToString(), RenderText(c));
    }

    /// <summary>
    /// Builds the plain-text alternative from the same Content without any HTML encoding. It shows
    /// only the sender message trimmed, lists the button as label and URL on two lines, and
    /// separates sections with blank lines.
    /// </summary>
    private static string RenderText(Content c)
    {
        var t = new StringBuilder(2048);
        t.Append("evribex · Encrypted File Share\r\n\r\n");
        t.Append(c.Heading).Append("\r\n\r\n");
        t.Append(c.Intro).Append("\r\n\r\n");
        if (c.Note is { } note)
        {
            // Only the message is trimmed; its internal line breaks stay as written.
            t.Append(note.Item1).Append(":\r\n").Append(note.Item2.Trim()).Append("\r\n\r\n");
        }
        if (c.Cta is { } cta)
        {
            t.Append(cta.Item1).Append(":\r\n").Append(cta.Item2).Append("\r\n\r\n");
        }
        if (c.Password is { } pw)
        {
            t.Append(pw.Item1).Append(": ").Append(pw.Item2).Append("\r\n\r\n");
        }
        if (c.FilesTitle is not null && c.Files.Count > 0)
        {
            t.Append(c.FilesTitle).Append(":\r\n");
            foreach (var (name, bytes, sha) in c.Files)
            {
                // Each file is an indented bullet with its formatted size, and the hash, when
                // present, goes on the next line with deeper indent.
                t.Append("  - ").Append(name).Append(" (").Append(FormatSize(c.Lang, bytes)).Append(")\r\n");
                if (!string.IsNullOrEmpty(sha))
                {
                    t.Append("    SHA-256 ").Append(sha).Append("\r\n");
                }
            }
            t.Append("\r\n");
        }
        foreach (var (label, value) in c.Facts)
        {
            t.Append(label).Append(": ").Append(value).Append("\r\n");
        }
        // A blank line follows the facts only when there was at least one, so an empty facts list
        // leaves no extra gap.
        if (c.Facts.Count > 0)
        {
            t.Append("\r\n");
        }
        if (c.Callout is { } cal)
        {
            t.Append(cal.Item1).Append(": ").Append(cal.Item2).Append("\r\n\r\n");
        }
        // "-- " with its trailing space is the usual mail signature delimiter, which lets clients
        // recognise and fold the footer.
        t.Append("-- \r\n").Append(c.Footer).Append("\r\nevribex · Sovereign Mail & Groupware Server\r\n");
        return t.ToString();
    }

    /// <summary>
    /// With no format arguments it passes null rather than an empty array to I18n.T.
    /// </summary>
    private static string T(string lang, string key, params object?[] args)
        => I18n.T(lang, P + key, args.Length == 0 ? null : args);

    /// <summary>
    /// Mode is compared ignoring case; any other value, including null, is treated as a download
    /// share.
    /// </summary>
    private static bool IsUpload(SecureShareTransferRecord rec)
        => string.Equals(rec.Mode, "UploadRequest", StringComparison.OrdinalIgnoreCase);

    /// <summary>Human-readable size.</summary>
    public static string FormatSize(string lang, long bytes)
    {
        // Uses binary steps: at least 1,048,576 bytes shows MB with two decimals, at least 1,024
        // shows KB with one, anything else shows whole bytes. Examples: 1023 gives "1023 B", 1536
        // gives "1.5 KB", and 1048576 gives "1.00 MB", with the decimal separator taken from the
        // language's culture.
        var culture = UiLanguages.Culture(lang);
        if (bytes >= 1024L * 1024)
        {
            return (bytes / 1048576.0).ToString("F2", culture) + " MB";
        }
        if (bytes >= 1024L)
        {
            return (bytes / 1024.0).ToString("F1", culture) + " KB";
        }
        return bytes.ToString(culture) + " B";
    }

    /// <summary>
    /// Converts to UTC, formats with the culture's short date and short time pattern ("g", so no
    /// seconds) and appends "UTC", since the reader's time zone is not known here.
    /// </summary>
    internal static string FormatDate(string lang, DateTimeOffset value)
        => value.UtcDateTime.ToString("g", UiLanguages.Culture(lang)) + " UTC";

    /// <summary>Subject lines must stay single-line; embedded filenames/subjects may contain CR/LF.</summary>
    private static string OneLine(string s)
        => string.Join(' ', (s ?? string.Empty).Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>Encodes for mail HTML (<c>WebUtility.HtmlEncode</c> also encodes <c>"</c>, safe in attributes).</summary>
    internal static string Encode(string s) => WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>A rendered mail: subject line, HTML body (with light/dark CSS) and text alternative.</summary>
    public sealed record Rendered(string Subject, string Html, string Text);

    /// <summary>
    /// Holds one mail's sections before rendering. Text fields are set once in the initializer,
    /// Facts and Files are lists appended to afterwards, and FilesTitle, Password and Callout stay
    /// settable so the public methods can add them after construction.
    /// </summary>
    private sealed class Content(string lang)
    {
        public string Lang { get; } = lang;
        public required string Subject { get; init; }
        public required string Eyebrow { get; init; }
        public required string Heading { get; init; }
        public required string Intro { get; init; }
        /// <summary>
        /// Label and body of the sender's personal message; null hides the block in both parts.
        /// </summary>
        public (string Label, string Value)? Note { get; init; }
        public List<(string Label, string Value)> Facts { get; } = [];
        public string? FilesTitle { get; set; }
        public List<(string Name, long Bytes, string? Sha256)> Files { get; } = [];
        public (string Label, string Value)? Password { get; set; }
        public (string Title, string Text)? Callout { get; set; }
        /// <summary>
        /// Button label and URL; null means no button, and then no link fallback either.
        /// </summary>
        public (string Label, string Url)? Cta { get; init; }
        /// <summary>
        /// Only adds the copy-and-paste link under the button; it has no effect when Cta is null.
        /// </summary>
        public bool ShowLinkFallback { get; init; }
        public required string Footer { get; init; }
    }
}
