/*
 * Shapes message data for the webmail endpoints. It maps message metadata to an anonymous list
 * item with flag booleans and a priority taken from keywords, and builds trust badges from the
 * message's own Authentication-Results header. It also pulls the raw header block out of a message
 * byte buffer, decoding it as strict UTF-8 with a Latin-1 fallback. A static concurrent cache
 * holds attachment metadata records.
 */
using Evribex.Core.Domain;
using Evribex.Security.Auth;
namespace Evribex.Server.Endpoints;

public static partial class WebmailEndpoints
{
    internal static object MapMessageListItem(Evribex.Core.Domain.MailMessageMeta m)
    {
        var isImportant = m.Keywords?.Any(k => k.Equals("$Important", StringComparison.OrdinalIgnoreCase)) == true;
        var isLowPriority = m.Keywords?.Any(k => k.Equals("$LowPriority", StringComparison.OrdinalIgnoreCase)) == true;
        // $Important wins when both keywords are present; a null Keywords list gives "normal"
        // because the `== true` comparison turns null into false.
        var priority = isImportant ? "high" : isLowPriority ? "low" : "normal";
        return new
        {
            m.Id,
            m.MailboxId,
            m.Uid,
            m.FromAddress,
            m.ToAddresses,
            m.Subject,
            m.InternalDateUtc,
            m.SizeBytes,
            m.HasAttachments,
            IsRead = (m.Flags & MessageFlags.Seen) != 0,
            IsStarred = (m.Flags & MessageFlags.Flagged) != 0,
            IsDraft = (m.Flags & MessageFlags.Draft) != 0,
            IsAnswered = (m.Flags & MessageFlags.Answered) != 0,
            Priority = priority,
            m.Keywords,
            m.DeletedAtUtc
        };
    }

    private static Evribex.Security.EmailAuth.TrustBadgeView BuildTrustBadges(
        Evribex.Security.EmailAuth.MessageTrustSignals trust,
        MimeKit.HeaderList headers)
    {
        string? ownResults = null;
        var own = trust.OwnAuthResults;
        if (own is not null)
        {
            // Only the first Authentication-Results header whose authserv-id matches our own is
            // taken; when none matches, or own results are absent, null goes to BuildBadge.
            ownResults = headers
                .FirstOrDefault(h => h.Field.Equals("Authentication-Results", StringComparison.OrdinalIgnoreCase)
                    && Evribex.Security.EmailAuth.AuthenticationResultsReader.IsOwnAuthServId(h.Value, own.AuthServId))
                ?.Value?.Trim();
        }

        return trust.BuildBadge(ownResults);
    }

    private static string ExtractRawHeaderBlock(byte[] buffer, int length)
    {
        if (length <= 0)
        {
            return string.Empty;
        }
        var span = buffer.AsSpan(0, length);
        // The header block ends at the first blank line, and the CRLF form is tried before bare
        // LF. The index points at the line break ending the last header, so the returned text has
        // no trailing line break.
        var lfcr = span.IndexOf("\r\n\r\n"u8);
        if (lfcr < 0)
        {
            lfcr = span.IndexOf("\n\n"u8);
        }

        // Without a blank line, at most 64 KiB is decoded; for example, a 100,000-byte buffer with
        // no separator yields its first 65,536 bytes.
        var headerBytes = lfcr >= 0 ? lfcr : Math.Min(length, 65536);
        return DecodeBestEffortUtf8OrLatin1(buffer, headerBytes);
    }

    private static string DecodeBestEffortUtf8OrLatin1(byte[] buffer, int length)
    {
        if (length <= 0)
        {
            return string.Empty;
        }
        try
        {
            var strictUtf8 = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            return strictUtf8.GetString(buffer, 0, length);
        }
        catch (System.Text.DecoderFallbackException)
        {
            // Latin-1 maps every byte to one character, so this fallback cannot fail on invalid
            // byte sequences.
            return System.Text.Encoding.Latin1.GetString(buffer, 0, length);
        }
    }

    /// <summary>
    /// The key combines user, UID and three option flags, so the same message read with different
    /// options gets separate entries.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string UserId, int Uid, bool Attachments, bool ExcludedDupes, bool Sandbox), CachedAttachmentMeta> AttachmentMetaCache = new();

    private sealed record CachedAttachmentMeta(long SizeBytes, string Sha256Hex, Evribex.Security.Spam.AttachmentSandboxReport? SandboxReport, string? ZugferdXml, Services.PostmasterInlineReportDto? PostmasterReport = null);

    /// <summary>An Apple Notes message: the IMAP notes bridge tags each one with a "$noteuid:" keyword.</summary>
    private static bool IsNoteMessage(Evribex.Core.Domain.MailMessageMeta m)
        => m.Keywords.Any(k => k.StartsWith(Evribex.Protocols.Notes.AppleImapNotesBridge.NoteUidKeywordPrefix, StringComparison.OrdinalIgnoreCase));
}
