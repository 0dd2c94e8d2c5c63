/*
 * Turns raw key strings into opaque ids by adding a version prefix, UTF-8 encoding the result and
 * Base64-encoding the bytes, and reverses this for folder, item, change-key and attachment ids.
 * Every parser first calls DecodeRaw, then matches the colon-separated segments against fixed
 * tags, GUIDs in "N" format and the TryKind, IsSlug and IsHref checks. Malformed input of any kind
 * gives null instead of an exception. The class holds no state, so calls may come in any order.
 */
using System.Globalization;
using System.Text;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Ews;

/// <summary>
/// Stateless id codec. Every id the handlers emit or accept goes through here —
/// the version in the prefix makes the format renegotiable without a protocol
/// break.
/// </summary>
public static class EwsIds
{
    /// <summary>
    /// The prefix is encoded along with the key, so Base64 text that decodes without it is rejected
    /// in DecodeRaw.
    /// </summary>
    private const string Prefix = "nx1:";

    public static string Encode(string raw)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(Prefix + raw));

    public static string? DecodeRaw(string? id)
    {
        // The 4096-character cap applies to the Base64 text, which limits decoding work before any
        // allocation.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 4096)
        {
            return null;
        }
        try
        {
            // Trim tolerates surrounding whitespace, and invalid Base64 throws the FormatException
            // caught below.
            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(id.Trim()));
            // An id that decodes to exactly the prefix returns an empty string rather than null,
            // and the callers then reject it as matching no tag.
            return decoded.StartsWith(Prefix, StringComparison.Ordinal) ? decoded[Prefix.Length..] : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static string FolderId(EwsFolderKey key) => Encode(key.Raw);

    public static string ItemId(EwsItemKey key) => Encode(key.Raw);

    public static EwsFolderKey? ParseFolder(string? id)
    {
        var raw = DecodeRaw(id);
        if (raw is null)
        {
            return null;
        }
        // The fixed names are tested before splitting, so a plain "outbox" maps to Guid.Empty
        // while "outbox:" followed by a GUID keeps that mailbox.
        if (raw == "root")
        {
            return EwsFolderKey.Root;
        }
        if (raw == "msgroot")
        {
            return EwsFolderKey.MsgRoot;
        }
        if (raw == "outbox")
        {
            return EwsFolderKey.ForOutbox(Guid.Empty);
        }
        // This split has no limit, so a value with extra colons produces more segments and fails
        // every length check.
        var parts = raw.Split(':');
        // Format "N" requires 32 hex digits without hyphens or braces, so hyphenated GUIDs are
        // rejected.
        if (parts.Length == 2 && parts[0] == "sroot" && Guid.TryParseExact(parts[1], "N", out var shareSroot))
        {
            return EwsFolderKey.ForSharedRoot(shareSroot);
        }
        if (parts.Length == 2 && parts[0] == "smsgroot" && Guid.TryParseExact(parts[1], "N", out var shareMsg))
        {
            return EwsFolderKey.ForSharedMsgRoot(shareMsg);
        }
        if (parts.Length == 2 && parts[0] == "outbox" && Guid.TryParseExact(parts[1], "N", out var outboxMbx))
        {
            return EwsFolderKey.ForOutbox(outboxMbx);
        }
        if (parts.Length == 2 && parts[0] == "mbx" && Guid.TryParseExact(parts[1], "N", out var discMbx))
        {
            return EwsFolderKey.ForMailbox(discMbx);
        }
        if (parts.Length == 2 && parts[0] == "aroot" && Guid.TryParseExact(parts[1], "N", out var archiveRootMbx))
        {
            return EwsFolderKey.ForArchiveRoot(archiveRootMbx);
        }
        if (parts.Length == 2 && parts[0] == "amsgroot" && Guid.TryParseExact(parts[1], "N", out var archiveMsgMbx))
        {
            return EwsFolderKey.ForArchiveMsgRoot(archiveMsgMbx);
        }
        if (parts.Length == 2 && parts[0] == "pfroot" && Guid.TryParseExact(parts[1], "N", out var pfMbx))
        {
            return EwsFolderKey.ForPublicRoot(pfMbx);
        }
        // A dav folder needs exactly four segments: the mailbox GUID, a numeric collection kind
        // and a slug.
        if (parts.Length == 4 && parts[0] == "dav" && Guid.TryParseExact(parts[1], "N", out var mailbox)
            && TryKind(parts[2], out var kind) && IsSlug(parts[3]))
        {
            return EwsFolderKey.ForDav(mailbox, kind, parts[3]);
        }
        return null;
    }

    public static EwsItemKey? ParseItem(string? id)
    {
        var raw = DecodeRaw(id);
        if (raw is null)
        {
            return null;
        }
        if (raw.StartsWith("msg:", StringComparison.Ordinal))
        {
            // raw[4..] drops the "msg:" tag, and anything other than a bare N-format GUID after it
            // gives null.
            return Guid.TryParseExact(raw[4..], "N", out var guid) ? EwsItemKey.ForMessage(guid) : null;
        }
        if (raw.StartsWith("dav:", StringComparison.Ordinal))
        {
            // With a limit of 5, any further colons stay in the last segment, so an href may
            // contain colons while the slug may not.
            var parts = raw.Split(':', 5);
            return parts.Length == 5
                && Guid.TryParseExact(parts[1], "N", out var mailbox)
                && TryKind(parts[2], out var kind)
                && IsSlug(parts[3])
                && IsHref(parts[4])
                    ? EwsItemKey.ForDav(mailbox, kind, parts[3], parts[4])
                    : null;
        }
        // Occurrence of a recurring event: the base resource id plus the occurrence
        // start in ticks.
        if (raw.StartsWith("occ:", StringComparison.Ordinal))
        {
            // NumberStyles.None rejects signs and whitespace in the ticks. Keeping ticks strictly
            // between 0 and DateTime.MaxValue.Ticks keeps the DateTimeOffset constructor below
            // from throwing.
            var parts = raw.Split(':', 6);
            if (parts.Length != 6
                || !Guid.TryParseExact(parts[1], "N", out var mailbox)
                || !TryKind(parts[2], out var kind)
                || !IsSlug(parts[3])
                || !long.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out var ticks)
                || ticks <= 0 || ticks >= DateTime.MaxValue.Ticks
                || !IsHref(parts[5]))
            {
                return null;
            }
            // A zero offset treats the occurrence start as UTC.
            return EwsItemKey.ForDav(mailbox, kind, parts[3], parts[5]).AsOccurrence(new DateTimeOffset(ticks, TimeSpan.Zero));
        }
        return null;
    }

    /// <summary>A change key is a version stamp.</summary>
    public static string ChangeKey(long version) => Encode("ck:" + version.ToString(CultureInfo.InvariantCulture));

    public static long? ParseChangeKey(string? changeKey)
    {
        var raw = DecodeRaw(changeKey);
        // For example, "ck:42" yields 42, while a signed value such as "ck:-5" fails under
        // NumberStyles.None.
        return raw is not null
               && raw.StartsWith("ck:", StringComparison.Ordinal)
               && long.TryParse(raw[3..], NumberStyles.None, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;
    }

    /// <summary>Attachment index within the owning message.</summary>
    public static string AttachmentId(Guid messageId, int index)
        => Encode($"att:{messageId:N}:{index.ToString(CultureInfo.InvariantCulture)}");

    public static (Guid MessageId, int Index)? ParseAttachment(string? id)
    {
        var raw = DecodeRaw(id);
        // The list pattern demands exactly three segments, and the index must be in the range 0 to
        // 9999.
        if (raw is null || raw.Split(':') is not [var kind, var g, var i] || kind is not "att"
            || !Guid.TryParseExact(g, "N", out var guid)
            || !int.TryParse(i, NumberStyles.None, CultureInfo.InvariantCulture, out var index)
            || index < 0 || index >= 10_000)
        {
            return null;
        }
        return (guid, index);
    }

    private static bool TryKind(string s, out DavCollectionKind kind)
    {
        kind = default;
        // The number must be a defined member of the enum, so an unassigned value such as 99 fails
        // even though it parses.
        if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) || !Enum.IsDefined(typeof(DavCollectionKind), n))
        {
            return false;
        }
        kind = (DavCollectionKind)n;
        return true;
    }

    private static bool IsSlug(string s)
        => s.Length is > 0 and <= 128 && !s.Contains(':') && !s.Contains('/') && !s.Contains('\\');

    private static bool IsHref(string s)
        => s.Length is > 0 and <= 512 && !s.Contains('/') && !s.Contains('\\') && s is not "." and not "..";
}
