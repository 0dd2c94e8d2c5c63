/*
 * Builds and routes delivery status notifications (RFC 3464 multipart/report messages), along with
 * the address, status-code and header parsing helpers they use. DeliverDsnNotificationAsync first
 * normalizes the return address with ExtractBareEmail. It then splits off the original message's
 * header block with FindMimeHeaderEnd and stops early for notifications that could loop. Next it
 * composes a report with a human-readable part, a delivery-status part and, optionally, the
 * original message or its headers. It stores the serialized bytes once in the blob store and hands
 * them to local mailboxes or the external queue. The remaining helpers validate envelope
 * addresses, take an address's domain, map folder names to special uses and split an SMTP
 * rejection line into its codes and text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using MimeKit.Utils;
using Evribex.Core.Domain;
using Evribex.Protocols.Smtp;
using Evribex.Security.Outbound;

namespace Evribex.Protocols.Delivery;

public sealed partial class MailDeliveryPipeline
{
    public async Task DeliverDsnNotificationAsync(
        DsnAction action,
        string originalSender,
        IReadOnlyList<DsnRecipientStatus> recipients,
        string serverHostName,
        byte[]? originalRawBytes = null,
        string? envId = null,
        DsnReturnMode returnMode = DsnReturnMode.Hdrs,
        DateTimeOffset? willRetryUntilUtc = null,
        Guid? tenantIdForExternalDsn = null,
        CancellationToken ct = default)
    {
        // A null reverse path "<>" reduces to an empty string here, because the text between the
        // brackets is empty, so the check below stops it. Messages from MAILER-DAEMON and calls
        // with no recipients also produce no notification, which keeps one notification from
        // answering another.
        string bareSender = ExtractBareEmail(originalSender);
        if (string.IsNullOrWhiteSpace(bareSender) || bareSender == "<>" || bareSender.StartsWith("MAILER-DAEMON@", StringComparison.OrdinalIgnoreCase) || recipients.Count == 0)
        {
            return;
        }

        string? origSubject = null;
        string? origMessageId = null;
        byte[]? origHeaderBlock = null;
        if (originalRawBytes is { Length: > 0 })
        {
            try
            {
                // Only the header block is parsed; a return of -1 (no blank line found) skips all
                // original-message details.
                int splitPos = FindMimeHeaderEnd(originalRawBytes);
                if (splitPos > 0)
                {
                    // Kept so it can be attached later as a text/rfc822-headers part when the full
                    // message is not returned.
                    origHeaderBlock = originalRawBytes[..splitPos];
                    using var hs = new MemoryStream(origHeaderBlock, writable: false);
                    var origHeaders = await MimeKit.HeaderList.LoadAsync(hs, ct).ConfigureAwait(false);

                    // Never answer a multipart/report (another mailer's notification):
                    // replying to one risks a notification loop between two servers.
                    // For any action other than Failed, an original marked as
                    // Auto-Submitted also gets no notification.
                    string? contentType = origHeaders["Content-Type"];
                    if (!string.IsNullOrWhiteSpace(contentType) && contentType.Contains("multipart/report", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    string? autoSubmitted = origHeaders["Auto-Submitted"];
                    // An explicit "Auto-Submitted: no", in any case and with surrounding spaces,
                    // still counts as a human-sent message and gets a notification.
                    if (action != DsnAction.Failed && !string.IsNullOrWhiteSpace(autoSubmitted) && !autoSubmitted.Trim().Equals("no", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    origSubject = origHeaders["Subject"];
                    // Stored without angle brackets, the form in which it is later passed to
                    // InReplyTo and References.
                    origMessageId = origHeaders["Message-Id"]?.Trim().Trim('<', '>');
                }
            }
            catch
            {
                // Proceed without the original subject/Message-Id if the header block
                // is unreadable.
            }
        }

        // The original subject is flattened to one line and prefixed with ": ", e.g. "Hello"
        // yields "Zustellung verzögert (Delayed): Hello". The failure subject is fixed and never
        // carries the original subject.
        string subjectSuffix = string.IsNullOrWhiteSpace(origSubject) ? string.Empty : SanitizeHeaderOneLine(origSubject);
        string subjectBase = subjectSuffix.Length > 0 ? ": " + subjectSuffix : string.Empty;

        var dsn = new MimeMessage();
        dsn.MessageId = MimeUtils.GenerateMessageId(serverHostName);
        dsn.Date = OutboundMimeNormalizer.ResolveSenderDate(null, null);
        dsn.From.Add(new MailboxAddress("Mail Delivery Subsystem", $"MAILER-DAEMON@{serverHostName}"));
        // The notification goes to the normalized, lower-cased return address, not to the original
        // From header.
        dsn.To.Add(MailboxAddress.Parse(bareSender));
        dsn.Subject = action switch
        {
            DsnAction.Delivered => "Übermittlungsbestätigung (Zugestellt)" + subjectBase,
            DsnAction.Relayed => "Übermittlungsbestätigung (An Zielserver übergeben)" + subjectBase,
            DsnAction.Delayed => "Zustellung verzögert (Delayed)" + subjectBase,
            DsnAction.Expanded => "Übermittlungsbestätigung (Verteiler erweitert)" + subjectBase,
            _ => "Undelivered Mail Returned to Sender",
        };
        if (!string.IsNullOrWhiteSpace(origMessageId))
        {
            dsn.InReplyTo = origMessageId;
            dsn.References.Add(origMessageId);
        }
        // RFC 3834 §5: any automatically generated reply/non-delivery notification
        // MUST carry this header so the recipient's own system (and any further automated
        // responder, e.g. their own vacation autoresponder) knows not to reply in turn.
        dsn.Headers.Add("Auto-Submitted", "auto-replied");

        // Human-readable part: a fixed greeting, an action-specific explanation, then one line per
        // recipient.
        var body = new StringBuilder();
        body.AppendLine("This is the evribex mail system.");
        body.AppendLine();
        switch (action)
        {
            case DsnAction.Delivered:
                body.AppendLine("Your message was successfully delivered to the following local recipient(s):");
                body.AppendLine("Ihre Nachricht wurde erfolgreich an folgende(n) Empfänger zugestellt:");
                break;
            case DsnAction.Relayed:
                body.AppendLine("Your message was successfully handed over (relayed) to the destination mail server.");
                body.AppendLine("The destination server does not support RFC 3461 Delivery Status Notifications (DSN), so no further confirmation after handover is possible.");
                body.AppendLine();
                body.AppendLine("Ihre Nachricht wurde erfolgreich an den Ziel-Mailserver übergeben.");
                body.AppendLine("Der Zielserver unterstützt keine Zustellbestätigungen (RFC 3461 DSN), daher ist nach der Übergabe keine weitere Rückmeldung möglich.");
                break;
            case DsnAction.Delayed:
                body.AppendLine("Delivery to the following recipient(s) is temporarily delayed. The server will keep retrying automatically:");
                body.AppendLine("Die Zustellung an folgende(n) Empfänger ist vorübergehend verzögert. Der Server versucht die Zustellung automatisch weiter:");
                break;
            case DsnAction.Expanded:
                body.AppendLine("Your message was expanded to the following distribution list(s):");
                break;
            default:
                body.AppendLine("Your message could not be delivered to one or more recipients:");
                break;
        }
        body.AppendLine();
        foreach (var r in recipients)
        {
            body.Append($"  <{r.FinalRecipient}>");
            if (!string.IsNullOrWhiteSpace(r.RemoteMta))
            {
                body.Append($" via {r.RemoteMta}");
            }
            if (!string.IsNullOrWhiteSpace(r.Diagnostic))
            {
                body.Append($": {r.Diagnostic}");
            }

            body.AppendLine();
        }

        if (action == DsnAction.Delayed && willRetryUntilUtc.HasValue)
        {
            body.AppendLine();
            body.AppendLine($"Will retry until: {MimeKit.Utils.DateUtils.FormatDate(willRetryUntilUtc.Value)}");
        }

        // Machine-readable delivery-status content: per-message fields, a blank line, then one
        // field group per recipient, each ended by a blank line, with CRLF line endings
        // throughout.
        var statusFields = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(envId))
        {
            statusFields.Append($"Original-Envelope-ID: {SanitizeHeaderOneLine(envId)}\r\n");
        }
        statusFields.Append($"Reporting-MTA: dns; {serverHostName}\r\n");
        statusFields.Append($"Arrival-Date: {MimeKit.Utils.DateUtils.FormatDate(DateTimeOffset.UtcNow)}\r\n\r\n");
        // Used only when a recipient has neither an explicit Status nor an enhanced code inside
        // its Diagnostic text.
        string defaultCode = action switch
        {
            DsnAction.Delayed => "4.0.0",
            DsnAction.Delivered or DsnAction.Relayed or DsnAction.Expanded => "2.0.0",
            _ => "5.0.0",
        };
        foreach (var r in recipients)
        {
            // Depends only on the notification's action, so every recipient group carries the same
            // Action value.
            string actionText = action switch
            {
                DsnAction.Delivered => "delivered",
                DsnAction.Relayed => "relayed",
                DsnAction.Delayed => "delayed",
                DsnAction.Expanded => "expanded",
                _ => "failed",
            };

            if (!string.IsNullOrWhiteSpace(r.OriginalRecipient))
            {
                statusFields.Append($"Original-Recipient: {SanitizeHeaderOneLine(r.OriginalRecipient)}\r\n");
            }
            statusFields.Append($"Final-Recipient: rfc822; {r.FinalRecipient}\r\n");
            statusFields.Append($"Action: {actionText}\r\n");
            // Example: with Status empty and Diagnostic "550 5.1.1 No such user", the token
            // "5.1.1" is used. With Diagnostic "Connection timed out" on a Delayed notice, the
            // default "4.0.0" is used.
            string status = string.IsNullOrWhiteSpace(r.Status) ? ExtractEnhancedStatusCode(r.Diagnostic, defaultCode) : r.Status;
            statusFields.Append($"Status: {status}\r\n");
            if (!string.IsNullOrWhiteSpace(r.RemoteMta))
            {
                statusFields.Append($"Remote-MTA: dns; {SanitizeHeaderOneLine(r.RemoteMta)}\r\n");
            }
            if (!string.IsNullOrWhiteSpace(r.Diagnostic))
            {
                statusFields.Append($"Diagnostic-Code: smtp; {SanitizeHeaderOneLine(r.Diagnostic)}\r\n");
            }
            if (action == DsnAction.Delayed && willRetryUntilUtc.HasValue)
            {
                statusFields.Append($"Will-Retry-Until: {MimeKit.Utils.DateUtils.FormatDate(willRetryUntilUtc.Value)}\r\n");
            }
            statusFields.Append("\r\n");
        }

        // Report order is the text part, then the delivery-status part, then optionally the
        // original message or its header block.
        var report = new MultipartReport("delivery-status");
        report.Add(new TextPart("plain") { Text = body.ToString() });
        // Encoding.ASCII replaces any non-ASCII character in the status fields with '?'.
        report.Add(new MessageDeliveryStatus
        {
            Content = new MimeContent(new MemoryStream(Encoding.ASCII.GetBytes(statusFields.ToString())), ContentEncoding.Default),
        });

        // RET=FULL on a failure returns the whole original message, as long as it
        // stays within a fixed size cap; otherwise only the original header block
        // is returned (if one was found).
        if (returnMode == DsnReturnMode.Full && action == DsnAction.Failed && originalRawBytes is not null && originalRawBytes.Length > 0 && originalRawBytes.Length <= 65536)
        {
            // The cap is 65,536 bytes. A failed 70,000-byte message therefore falls to the branch
            // below and returns only its headers. The bytes are declared 7bit and attached as they
            // are.
            report.Add(new MimePart("message", "rfc822")
            {
                Content = new MimeContent(new MemoryStream(originalRawBytes, writable: false), ContentEncoding.Default),
                ContentTransferEncoding = ContentEncoding.SevenBit,
            });
        }
        else if (origHeaderBlock is { Length: > 0 })
        {
            // Reached only when FindMimeHeaderEnd located a header/body boundary in the original.
            report.Add(new MimePart("text", "rfc822-headers")
            {
                Content = new MimeContent(new MemoryStream(origHeaderBlock, writable: false), ContentEncoding.Default),
                ContentTransferEncoding = ContentEncoding.SevenBit,
            });
        }
        dsn.Body = report;

        // Same normalization the outbound pipeline applies to composed messages.
        OutboundMimeNormalizer.NormalizeComposedMessage(dsn);

        // Serialized with CRLF line endings. The same byte array is stored as the blob and passed
        // to local delivery.
        using var ms = new MemoryStream();
        await dsn.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, ms, ct).ConfigureAwait(false);
        byte[] raw = ms.ToArray();
        var blob = await _blobStore.PutAsync(new MemoryStream(raw), null, ct).ConfigureAwait(false);
        // Resolved with the null reverse path "<>" as envelope sender, so any reply to the
        // notification cannot generate another notification.
        var resolved = await ResolveRecipientAddressAsync(bareSender, "<>", 0, ct).ConfigureAwait(false);
        foreach (Principal local in resolved.LocalUsers)
        {
            // Each resolved local principal receives the already composed message, its raw bytes
            // and the shared blob, with "<>" as envelope sender.
            await DeliverToLocalPrincipalAsync(local, "<>", bareSender, dsn, raw, blob, null, false, MaxRuleLoops, ct, true, 0d, null, false).ConfigureAwait(false);
        }

        // External routing happens only when no local user matched and the caller supplied a
        // tenant; otherwise an external return address gets no notification.
        if (resolved.LocalUsers.Count == 0 && resolved.ExternalAddresses.Count > 0 && tenantIdForExternalDsn.HasValue)
        {
            await EnqueueExternalAsync(tenantIdForExternalDsn, "<>", resolved.ExternalAddresses, blob, 1, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the first space-separated token shaped like an enhanced status code (class 2, 4 or
    /// 5, then two numeric parts), after stripping trailing ',', ';' or '.'. For example, "550
    /// 5.7.1; blocked" yields "5.7.1". The token "550" is skipped because it is too short. Null,
    /// blank or code-free text returns the fallback.
    /// </summary>
    internal static string ExtractEnhancedStatusCode(string? diagnostic, string fallback)
    {
        if (string.IsNullOrWhiteSpace(diagnostic))
        {
            return fallback;
        }

        foreach (var token in diagnostic.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var t = token.Trim().TrimEnd(',', ';', '.');
            if (t.Length >= 5 && t.Length <= 9 && (t[0] == '5' || t[0] == '4' || t[0] == '2') && t[1] == '.')
            {
                var parts = t.Split('.');
                if (parts.Length == 3 && parts[0].Length == 1 && int.TryParse(parts[1], out _) && int.TryParse(parts[2], out _))
                {
                    return t;
                }
            }
        }

        return fallback;
    }

    // RFC 3464 §2 pins the whole multi-line Action/Status/Final-Recipient/... block onto one
    // field per logical line; an unsanitized CR/LF embedded in any one of those fields would
    // otherwise smuggle arbitrary fake fields (or even a second, bogus status block) into the
    // DSN by ending the MIME header/body-part early.
    private static string SanitizeHeaderOneLine(string s)
        => s.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).Trim();

    /// <summary>
    /// Returns the offset just past the first line break of the blank line that ends the headers,
    /// accepting LF LF and LF CR LF, or -1 if there is none. Example: "A: b\r\n\r\nbody" finds LF
    /// at 5 followed by CR LF, and returns 6, so the block is "A: b\r\n".
    /// </summary>
    private static int FindMimeHeaderEnd(byte[] raw)
    {
        for (int i = 0; i < raw.Length - 1; i++)
        {
            if (raw[i] == (byte)'\n')
            {
                if (raw[i + 1] == (byte)'\n')
                {
                    return i + 1;
                }

                if (raw[i + 1] == (byte)'\r' && i + 2 < raw.Length && raw[i + 2] == (byte)'\n')
                {
                    return i + 1;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, e.g. "  Sent Items " maps to Sent.
    /// Unrecognized names return null.
    /// </summary>
    public static SpecialUseFolder? WellKnownFolderUse(string name) => name.Trim().ToLowerInvariant() switch
    {
        "sent" or "sent items" => SpecialUseFolder.Sent,
        "drafts" => SpecialUseFolder.Drafts,
        "junk" or "spam" or "junk email" => SpecialUseFolder.Junk,
        "trash" or "deleted items" => SpecialUseFolder.Trash,
        "archive" => SpecialUseFolder.Archive,
        _ => null,
    };

    public static string ExtractBareEmail(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        string s = input.Trim();
        int a = s.IndexOf('<');
        int b = s.IndexOf('>');
        if (a >= 0 && b > a)
        {
            s = s[(a + 1)..b];
        }
        else if (MailboxAddress.TryParse(s, out MailboxAddress? mb))
        {
            s = mb.Address;
        }

        return s.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Splits at the last '@', so a quoted local part may itself contain '@'. Rejects an empty
    /// local part, an empty domain, control characters and angle brackets, and applies the quoting
    /// and length checks below.
    /// </summary>
    public static bool IsValidEnvelopeAddress(string? address)
    {
        if (string.IsNullOrEmpty(address))
        {
            return false;
        }

        // Example: "@x.org" gives atIdx 0 and "bob@" gives atIdx at the last character; both are
        // rejected.
        int atIdx = address.LastIndexOf('@');
        if (atIdx <= 0 || atIdx == address.Length - 1)
        {
            return false;
        }

        string local = address[..atIdx];
        bool quoted = local.Length >= 2 && local[0] == '"' && local[^1] == '"';
        // The scan covers the whole address, so a space in the domain or in an unquoted local part
        // fails here.
        for (int i = 0; i < address.Length; i++)
        {
            char c = address[i];
            if (char.IsControl(c) || c == '<' || c == '>')
            {
                return false;
            }

            if (char.IsWhiteSpace(c))
            {
                // A space is only legal inside a properly quoted local part
                // ("quoted string" per RFC 5321 §4.1.2) — never in the domain
                // part or an unquoted local part, and never at the very ends.
                bool allowSpace = c == ' ' && quoted && i > 0 && i < atIdx - 1;
                if (!allowSpace)
                {
                    return false;
                }
            }
        }

        if (quoted)
        {
            // Inside the quotes a backslash escapes the next character, but the escape may not
            // consume the closing quote. An unescaped inner quote is rejected, e.g. "a"b"@x.org
            // fails.
            for (int i = 1; i < local.Length - 1; i++)
            {
                if (local[i] == '\\')
                {
                    i++;
                    if (i >= local.Length - 1)
                    {
                        return false;
                    }
                }
                else if (local[i] == '"')
                {
                    return false;
                }
            }
        }

        // Path length limit (RFC 5321 §4.5.3.1.3), measured as UTF-8 octets.
        return Encoding.UTF8.GetByteCount(address) <= 254;
    }

    /// <summary>
    /// Goes through ExtractBareEmail, so the domain comes back lower-cased and any display name is
    /// ignored. An address without an '@', or with one at either end, yields an empty string.
    /// </summary>
    private static string GetDomainPart(string email)
    {
        string e = ExtractBareEmail(email);
        int at = e.LastIndexOf('@');
        if (at <= 0 || at >= e.Length - 1)
        {
            return string.Empty;
        }

        return e[(at + 1)..];
    }

    /// <summary>
    /// Splits into at most three tokens: reply code, an optional enhanced code, then the rest. "550
    /// 5.1.1 No such user" gives 550, "5.1.1" and "No such user". "554 Rejected" keeps 554 and uses
    /// "5.1.1" with text "Rejected". A non-numeric first token falls back to code 550 and the whole
    /// line as text.
    /// </summary>
    private static InboundDeliveryOutcome ParseSmtpRejection(string line)
    {
        string[] parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        int code = parts.Length > 0 && int.TryParse(parts[0], out int parsed) ? parsed : 550;
        bool hasEnhanced = parts.Length > 1 && ExtractEnhancedStatusCode(parts[1], string.Empty).Length > 0;
        string enhanced = hasEnhanced ? parts[1] : "5.1.1";
        string message = hasEnhanced
            ? (parts.Length > 2 ? parts[2] : line)
            : (parts.Length > 1 && int.TryParse(parts[0], out _) ? string.Join(' ', parts[1..]) : line);
        return new InboundDeliveryOutcome(false, code, enhanced, message, null);
    }
}
