using System.Globalization;
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using Evribex.Core.Domain;
using Evribex.Protocols.ActiveSync;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Small shared pieces of the ActiveSync handlers: protocol headers, limits, sync keys, folder ids,
/// EAS date-times, request parsing and the per-device cursor record.
/// </summary>
public static partial class ExchangeActiveSyncEndpoints
{
    /// <summary>Protocol versions offered (MS-ASProtocolVersions), the same list the OPTIONS trace reports.</summary>
    private const string SupportedVersionsHeader = "12.1,14.0,14.1,16.0,16.1";

    /// <summary>Commands HandleEasAsync answers (MS-ASProtocolCommands).</summary>
    private const string SupportedCommandsHeader =
        "Sync,SendMail,SmartForward,SmartReply,GetAttachment,FolderSync,FolderCreate,FolderDelete,FolderUpdate," +
        "MoveItems,GetItemEstimate,MeetingResponse,Search,Settings,Ping,ItemOperations,Provision,ResolveRecipients,ValidateCert";

    /// <summary>Collections one Sync request may name.</summary>
    private const int MaxSyncCollections = 100;

    /// <summary>Upper bound of a Sync WindowSize and of the items in one Sync response (MS-ASCMD caps WindowSize at 512).</summary>
    private const int MaxSyncItemsPerResponse = 512;

    /// <summary>Estimated characters of one Sync response; ActiveSync:MaxSyncResponseBytes overrides it.</summary>
    private const long MaxSyncResponseChars = 8L * 1024 * 1024;

    /// <summary>Estimated characters of one ItemOperations response; ActiveSync:MaxItemOperationsResponseBytes overrides it.</summary>
    private const long MaxItemOperationsResponseChars = 32L * 1024 * 1024;

    /// <summary>Concurrent Pings one user may hold open.</summary>
    private const int MaxPingsPerUser = 10;

    /// <summary>Folders one Ping may watch.</summary>
    private const int MaxPingFolders = 300;

    /// <summary>Deletes of vanished items reported on a fresh Sync of a mail folder.</summary>
    private const int MaxStaleDeletesOnFreshSync = 500;

    /// <summary>
    /// Request body cap per command: the message-carrying commands get room for attachments, all
    /// others a smaller one.
    /// </summary>
    private static int MaxRequestBodyBytesFor(string? cmd) =>
        cmd is not null && (cmd.Equals("SendMail", StringComparison.OrdinalIgnoreCase)
            || cmd.Equals("SmartReply", StringComparison.OrdinalIgnoreCase)
            || cmd.Equals("SmartForward", StringComparison.OrdinalIgnoreCase))
            ? 64 * 1024 * 1024
            : 8 * 1024 * 1024;

    /// <summary>A positive whole number from the host configuration, else the given default.</summary>
    private static long ConfiguredLong(string key, long fallback)
    {
        var configuration = CurrentEas.Value?.Service<IConfiguration>();
        return long.TryParse(configuration?[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : fallback;
    }

    /// <summary>Reads at most maxBytes of the body; a larger body fails with 413 instead of being cut short.</summary>
    private static async Task<byte[]> ReadBoundedBytesAsync(Stream stream, int maxBytes, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buf = new byte[8192];
        var total = 0;
        while (true)
        {
            var n = await stream.ReadAsync(buf.AsMemory(0, buf.Length), ct);
            if (n <= 0) break;
            total += n;
            if (total > maxBytes) throw new BadHttpRequestException("ActiveSync request body exceeds size limit.", StatusCodes.Status413PayloadTooLarge);
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>A body in plain XML (Content-Type names xml but not wbxml) or WBXML; an empty body gives an empty document.</summary>
    private static XDocument ParseRequestXmlOrWbxml(byte[] body, string? contentType)
    {
        if (body.Length == 0) return new XDocument();
        bool plainXml = contentType is not null
            && contentType.Contains("xml", StringComparison.OrdinalIgnoreCase)
            && !contentType.Contains("wbxml", StringComparison.OrdinalIgnoreCase);
        if (plainXml)
        {
            using var ms = new MemoryStream(body);
            return XDocument.Load(ms);
        }
        return EasWbxmlCodec.Decode(body);
    }

    /// <summary>"14.1" gives 141, "16.0" gives 160; an unreadable version gives 0.</summary>
    private static int ParseEasVersionInt(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return 0;
        var parts = version.Trim().Split('.');
        if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var major)) return 0;
        int minor = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) ? m : 0;
        return major * 10 + minor;
    }

    /// <summary>
    /// Sync keys carry the cursor and the filter type the client synced with: "s3-" for mailbox
    /// folders, "s2-" for DAV-backed folders, e.g. "s3-42-3".
    /// </summary>
    private static string FormatSyncKey(long cursor, int filterType, bool mailboxFolder) =>
        string.Create(CultureInfo.InvariantCulture, $"{(mailboxFolder ? "s3" : "s2")}-{cursor}-{filterType}");

    /// <summary>
    /// Reads a key FormatSyncKey wrote for the same folder kind; "0" and a key without a filter
    /// part are read too, with no filter type. Any other text is unreadable.
    /// </summary>
    private static bool TryParseSyncKey(string? key, bool mailboxFolder, out long cursor, out int? filterType)
    {
        cursor = 0;
        filterType = null;
        var k = key?.Trim();
        if (k == "0") return true;
        var prefix = mailboxFolder ? "s3-" : "s2-";
        if (k is null || !k.StartsWith(prefix, StringComparison.Ordinal)) return false;
        var parts = k[prefix.Length..].Split('-');
        if (parts.Length > 2 || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out cursor)) return false;
        if (parts.Length == 2)
        {
            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var f)) return false;
            filterType = f;
        }
        return true;
    }

    /// <summary>Mail folder ids are "mbx:" and the mailbox id in 32 hex digits.</summary>
    private static bool TryParseMailboxGuid(string? collectionId, out Guid mailboxId)
    {
        mailboxId = Guid.Empty;
        return collectionId is not null
            && collectionId.StartsWith("mbx:", StringComparison.OrdinalIgnoreCase)
            && Guid.TryParse(collectionId.AsSpan(4), out mailboxId);
    }

    /// <summary>EAS date-time form, UTC with milliseconds: 2024-05-01T08:00:00.000Z.</summary>
    private static string FormatEasTime(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>An EAS date-time (with or without separators), read as UTC; null when missing or unreadable.</summary>
    private static DateTimeOffset? ParseEasTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string[] formats = { "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyyMMdd'T'HHmmss'Z'" };
        if (DateTimeOffset.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var exact))
            return exact;
        return DateTimeOffset.TryParse(value.Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var loose) ? loose : null;
    }

    /// <summary>Trimmed text of the first direct child with that local name, or null.</summary>
    private static string? ChildText(string localName, XElement parent) =>
        parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value?.Trim();

    /// <summary>Trimmed text of the first descendant with that local name, or null.</summary>
    private static string? Leaf(XElement parent, string localName) =>
        parent.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value?.Trim();

    /// <summary>Remembers the cursor just handed to this device for a folder, so a later Ping can tell whether the folder moved on.</summary>
    private static void RecordIssuedCursor(Principal user, string collectionId, long cursor) =>
        IssuedCursorByDeviceFolder.Set($"{user.Id:N}", string.Concat(CurrentEas.Value?.DeviceId ?? string.Empty, "|", collectionId), cursor);
}
