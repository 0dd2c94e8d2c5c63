using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using MimeKit;
using Evribex.Core.Domain;
using Evribex.Protocols.Smtp;
using Evribex.Server.Services;
using Evribex.Storage;
using Npgsql;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Browser-facing webmail API.
/// Contains the endpoint definitions and request handling logic for this server component.
/// </summary>
public static partial class WebmailEndpoints
{
    private const int MaxAttachmentMetaCacheEntries = 4096; // Entries here are tiny
    // Evict in batches once over cap rather than on every insert.
    private const int AttachmentMetaEvictBatch = 1024;

    /// <summary>Bounded insert into <see cref="AttachmentMetaCache"/>.</summary>
    private static void StoreAttachmentMeta(
        (string Oid, int Gen, bool FromArchive, bool ReadOnly, bool Baked) key,
        CachedAttachmentMeta entry)
    {
        if (AttachmentMetaCache.Count >= MaxAttachmentMetaCacheEntries)
        {
            // Evicts whichever keys enumerate first, not the oldest. Only removals made by this
            // call count toward the batch, so a full cache of 4096 drops to about 3072 before the
            // insert.
            int removed = 0;
            foreach (var k in AttachmentMetaCache.Keys)
                if (AttachmentMetaCache.TryRemove(k, out _) && ++removed >= AttachmentMetaEvictBatch) break;
        }
        AttachmentMetaCache[key] = entry;
    }

    private static bool IfNoneMatchMatches(IHeaderDictionary headers, string etag)
    {
        var inm = headers.IfNoneMatch.ToString();
        if (string.IsNullOrWhiteSpace(inm)) return false;
        foreach (var part in inm.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == "*") return true;
            // Drops the W/ prefix so weak and strong tags compare equal, which is the weak
            // comparison If-None-Match uses.
            var candidate = part.StartsWith("W/", StringComparison.OrdinalIgnoreCase) ? part[2..].Trim() : part;
            if (string.Equals(candidate, etag, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static (string ContentType, byte[] Bytes)? InlineImagePart(MimeMessage mime, string cid)
    {
        // Compares the Content-ID without angle brackets and ignoring case; the first match wins,
        // and parts without an id never match.
        var part = mime.BodyParts.OfType<MimePart>().FirstOrDefault(x => string.Equals(x.ContentId?.Trim('<', '>'), cid, StringComparison.OrdinalIgnoreCase));
        if (part?.Content is null) return null;
        using var ms = new MemoryStream();
        // Undoes the transfer encoding, so the bytes are the image itself.
        part.Content.DecodeTo(ms);
        return (part.ContentType.MimeType, ms.ToArray());
    }

    /// <summary>
    /// Describe an email's calendar invitation on the server; returns null when the description fails.
    /// </summary>
    private static async Task<object?> DescribeInviteSafeAsync(CalendarService calendar, Principal user, MimeMessage mime, CancellationToken ct)
    {
        // Cancellation still propagates; any other failure yields null.
        try { return await calendar.DescribeMessageInviteAsync(user, mime, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }
}
