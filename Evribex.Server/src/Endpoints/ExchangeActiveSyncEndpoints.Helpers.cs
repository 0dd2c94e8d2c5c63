using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.ActiveSync;
using MimeKit;
using Evribex.Server.Services;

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

    /// <summary>The key a device still presents from an older provisioning; it is sent back to Provision (Status 143).</summary>
    private const uint LegacyPoisonedPolicyKey = 987654321;

    /// <summary>
    /// The command's own response element with only a Status, for the statuses every command can
    /// carry (110 server error, 129 blocked, 130 denied, 140 wipe, 142/143 provisioning). Null for
    /// commands without such a document (GetAttachment), which then fall back to plain HTTP.
    /// </summary>
    private static XDocument? BuildCommandStatusResponse(string? cmd, string status)
    {
        XName? root = (cmd ?? string.Empty).ToLowerInvariant() switch
        {
            "sync" => EasWbxmlCodec.NsAirSync + "Sync",
            "foldersync" => EasWbxmlCodec.NsFolderHierarchy + "FolderSync",
            "foldercreate" => EasWbxmlCodec.NsFolderHierarchy + "FolderCreate",
            "folderupdate" => EasWbxmlCodec.NsFolderHierarchy + "FolderUpdate",
            "folderdelete" => EasWbxmlCodec.NsFolderHierarchy + "FolderDelete",
            "getitemestimate" => EasWbxmlCodec.NsGetItemEstimate + "GetItemEstimate",
            "moveitems" => EasWbxmlCodec.NsMove + "MoveItems",
            "meetingresponse" => EasWbxmlCodec.NsMeetingResponse + "MeetingResponse",
            "search" => EasWbxmlCodec.NsSearch + "Search",
            "settings" => EasWbxmlCodec.NsSettings + "Settings",
            "ping" => EasWbxmlCodec.NsPing + "Ping",
            "itemoperations" => EasWbxmlCodec.NsItemOperations + "ItemOperations",
            "provision" => EasWbxmlCodec.NsProvision + "Provision",
            "resolverecipients" => EasWbxmlCodec.NsResolveRecipients + "ResolveRecipients",
            "validatecert" => EasWbxmlCodec.NsValidateCert + "ValidateCert",
            "sendmail" => EasWbxmlCodec.NsComposeMail + "SendMail",
            "smartreply" => EasWbxmlCodec.NsComposeMail + "SmartReply",
            "smartforward" => EasWbxmlCodec.NsComposeMail + "SmartForward",
            _ => null,
        };
        return root is null ? null : new XDocument(new XElement(root, new XElement(root.Namespace + "Status", status)));
    }

    /// <summary>Status 143: the device must provision again before this command.</summary>
    private static XDocument? BuildPolicyRefreshResponse(string? cmd) => BuildCommandStatusResponse(cmd, "143");

    /// <summary>Root element and Status of a response, for the command log line.</summary>
    private static string SummarizeEasResponse(string? cmd, XDocument response)
    {
        var root = response.Root;
        if (root is null) return "empty";
        var status = root.Elements().FirstOrDefault(e => e.Name.LocalName == "Status")?.Value
            ?? root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Status")?.Value;
        return status is null ? root.Name.LocalName : $"{root.Name.LocalName} Status={status}";
    }

    /// <summary>Groupware folder ids: "cal:", "card:", "notes:" and "tasks:" with the collection slug ("default" when empty).</summary>
    private static bool TryResolveDavKind(string? collectionId, out DavCollectionKind kind, out string slug)
    {
        kind = DavCollectionKind.Calendar;
        slug = string.Empty;
        if (string.IsNullOrEmpty(collectionId)) return false;
        var colon = collectionId.IndexOf(':');
        if (colon <= 0) return false;
        switch (collectionId[..colon].ToLowerInvariant())
        {
            case "cal": kind = DavCollectionKind.Calendar; break;
            case "card": kind = DavCollectionKind.AddressBook; break;
            case "notes": kind = DavCollectionKind.Notes; break;
            case "tasks": kind = DavCollectionKind.Tasks; break;
            default: return false;
        }
        slug = collectionId[(colon + 1)..];
        if (slug.Length == 0) slug = "default";
        return true;
    }

    /// <summary>
    /// The user's own collection for a kind and slug, or, for a shared-calendar slug, the sharer's
    /// calendar with the share entry. Null when neither exists.
    /// </summary>
    private static async Task<(DavCollection collection, Principal owner, SharedCalendarDav.Entry? shared)?> ResolveEasDavCollectionAsync(
        Principal user, DavCollectionKind kind, string slug, IMailStore store, CancellationToken ct)
    {
        if (kind == DavCollectionKind.Calendar && SharedCalendarDav.IsSharedSlug(slug))
        {
            var entry = CurrentSharedCalendars.Value is { } shared ? await shared.OpenAsync(user, slug, ct) : null;
            return entry is null ? null : (entry.Access.Col, entry.Access.Owner, entry);
        }
        var col = await store.GetDavCollectionBySlugAsync(user.Id, kind, slug, ct);
        return col is null ? null : (col, user, null);
    }

    /// <summary>FilterType of a collection's Options, when the request names one.</summary>
    private static bool TryParseExplicitFilterType(XElement collection, out int filterType)
    {
        filterType = 0;
        var text = collection.Descendants().FirstOrDefault(e => e.Name.LocalName == "FilterType")?.Value?.Trim();
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out filterType);
    }

    /// <summary>FilterType of a collection, 0 (no filter) when missing.</summary>
    private static int ParseFilterType(XElement collection) =>
        TryParseExplicitFilterType(collection, out var filterType) ? filterType : 0;

    /// <summary>
    /// Oldest date a FilterType lets through (MS-ASCMD: 1 one day, 2 three days, 3 one week, 4 two
    /// weeks, 5 one month, 6 three months, 7 six months); no cutoff for 0 and the other values.
    /// </summary>
    private static DateTimeOffset? ResolveFilterCutoffUtc(int filterType)
    {
        var now = DateTimeOffset.UtcNow;
        return filterType switch
        {
            1 => now.AddDays(-1),
            2 => now.AddDays(-3),
            3 => now.AddDays(-7),
            4 => now.AddDays(-14),
            5 => now.AddMonths(-1),
            6 => now.AddMonths(-3),
            7 => now.AddMonths(-6),
            _ => null,
        };
    }

    /// <summary>The item class a folder id stands for when GetItemEstimate names none.</summary>
    private static string InferClassFromCollectionId(string collectionId) =>
        TryResolveDavKind(collectionId, out var kind, out _)
            ? kind switch
            {
                DavCollectionKind.Calendar => "Calendar",
                DavCollectionKind.AddressBook => "Contacts",
                DavCollectionKind.Notes => "Notes",
                _ => "Tasks",
            }
            : "Email";

    /// <summary>
    /// BodyPreference entries of a collection's Options or a Fetch, and its MIMESupport (0 when
    /// missing). An explicit MIMETruncation counts only outside a Fetch.
    /// </summary>
    private static IReadOnlyList<EasBodyPreference> ParseBodyPreferences(XElement scope, bool fetch, out int mimeSupport)
    {
        static int? IntOf(XElement parent, string localName) =>
            int.TryParse(parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value?.Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

        mimeSupport = scope.Descendants().Where(e => e.Name.LocalName == "MIMESupport")
            .Select(e => int.TryParse(e.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0)
            .FirstOrDefault();
        bool mimeTruncation = !fetch && scope.Descendants().Any(e => e.Name.LocalName == "MIMETruncation");
        var prefs = new List<EasBodyPreference>();
        foreach (var bp in scope.Descendants().Where(e => e.Name.LocalName == "BodyPreference"))
        {
            var type = IntOf(bp, "Type");
            if (type is null) continue;
            var allOrNone = bp.Elements().FirstOrDefault(e => e.Name.LocalName == "AllOrNone")?.Value?.Trim() == "1";
            prefs.Add(new EasBodyPreference(type.Value, IntOf(bp, "TruncationSize"), allOrNone, IntOf(bp, "Preview"))
            {
                MimeTruncationExplicit = mimeTruncation && type.Value == 4,
            });
        }
        return prefs;
    }

    /// <summary>Trimmed text of the first element with that local name anywhere below, or null.</summary>
    private static string? GetLocalVal(XElement appData, string localName) =>
        appData.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value?.Trim();

    /// <summary>Text of the Body's Data (AirSyncBase) or of an older plain Body element; empty when none.</summary>
    private static string ExtractEasBodyText(XElement appData)
    {
        var body = appData.Elements().FirstOrDefault(e => e.Name.LocalName == "Body");
        if (body is null) return string.Empty;
        var data = body.Elements().FirstOrDefault(e => e.Name.LocalName == "Data");
        return data?.Value ?? (body.HasElements ? string.Empty : body.Value);
    }

    /// <summary>A file-name stem for an item href: letters, digits and - _ . @ stay, all else goes; an empty result gets a fresh id.</summary>
    private static string SanitizeHrefStem(string raw)
    {
        var cleaned = new string(raw.Trim().Where(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' or '@').ToArray());
        return cleaned.Length == 0 ? Guid.CreateVersion7().ToString("N") : cleaned;
    }

    /// <summary>An address header as its display form, e.g. "Anna Muster" &lt;anna@example.org&gt;, bob@example.org.</summary>
    private static string FormatInternetAddressList(InternetAddressList addresses) => addresses.ToString();

    /// <summary>Decoded size of an attachment part: base64 content counts three bytes per four characters.</summary>
    private static long EstimateMimeEntitySize(MimeEntity entity)
    {
        if (entity is MimePart { Content: { } content } part)
        {
            var stream = content.Stream;
            long length = stream.CanSeek ? stream.Length : 0;
            return part.ContentTransferEncoding == ContentEncoding.Base64 ? length * 3 / 4 : length;
        }
        if (entity is MessagePart { Message: { } message })
        {
            using var ms = new MemoryStream();
            message.WriteTo(ms);
            return ms.Length;
        }
        return 0;
    }

    private static readonly Regex HtmlScriptOrStyle = new("<(script|style)\\b[^>]*>.*?</\\1\\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex HtmlTag = new("<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex WhitespaceRun = new("\\s+", RegexOptions.Compiled);

    /// <summary>Text of an HTML body: script and style blocks and all tags dropped, entities decoded.</summary>
    private static string StripHtmlTags(string? html)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;
        var text = HtmlTag.Replace(HtmlScriptOrStyle.Replace(html, " "), " ");
        return WebUtility.HtmlDecode(text).Trim();
    }

    /// <summary>Every run of white space as one space, trimmed.</summary>
    private static string CollapseWhitespace(string? text) =>
        string.IsNullOrEmpty(text) ? string.Empty : WhitespaceRun.Replace(text, " ").Trim();

    /// <summary>The subject without its run of reply/forward prefixes (see SubjectPrefixRegex).</summary>
    private static string NormalizeThreadTopic(string subject) =>
        SubjectPrefixRegex.Replace(subject ?? string.Empty, string.Empty).Trim();

    /// <summary>True when there is no cutoff or the date lies on or after it.</summary>
    private static bool InclusiveEasCutoff(DateTimeOffset when, DateTimeOffset? cutoffUtc) =>
        cutoffUtc is not { } cut || when >= cut;

    /// <summary>
    /// Email ApplicationData fields (lower case) the Sync Change fast path handles on its own; a
    /// Change carrying any other field takes the full path.
    /// </summary>
    private static readonly HashSet<string> KnownEmailFields = new(StringComparer.Ordinal) { "read" };

    /// <summary>
    /// Whether a folder moved past the cursor last issued for it: a mail folder by its highest
    /// mod-seq, a groupware folder by its collection sync sequence. Unknown or foreign folders
    /// report no change.
    /// </summary>
    private static async Task<bool> FolderHasChangesSinceAsync(Principal user, string folderId, long cursor, IMailStore store, CancellationToken ct)
    {
        if (TryParseMailboxGuid(folderId, out var mailboxId))
        {
            var box = await store.GetMailboxByIdAsync(mailboxId, ct);
            return box is not null && box.PrincipalId == user.Id && box.HighestModSeq > cursor;
        }
        if (TryResolveDavKind(folderId, out var kind, out var slug))
        {
            var resolved = await ResolveEasDavCollectionAsync(user, kind, slug, store, ct);
            return resolved is { } r && r.collection.SyncSeq > cursor;
        }
        return false;
    }
}
