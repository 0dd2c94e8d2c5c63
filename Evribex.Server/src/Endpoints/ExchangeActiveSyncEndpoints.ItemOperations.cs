using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.ActiveSync;
using Evribex.Security.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Exchange ActiveSync (EAS 12.1/14.x/16.1) endpoint.
///
/// The client posts a WBXML EAS request (FolderSync, Sync, ...). The server builds an XDocument
/// response tree and finally re-encodes it as WBXML via EasWbxmlCodec.
/// </summary>
public static partial class ExchangeActiveSyncEndpoints
{
    /// <summary>
    /// ItemOperations: Fetch (attachments by FileReference, full email bodies by ServerId) and
    /// EmptyFolderContents.
    /// </summary>
    private static async Task<XDocument> HandleItemOperationsAsync(
        Principal user,
        XDocument reqXml,
        int easVersion,
        IMailStore store,
        IBlobStore blobStore,
        CancellationToken ct)
    {
        XNamespace ns = EasWbxmlCodec.NsItemOperations;
        XElement respContainer = new XElement(ns + "Response");

        var fetches = reqXml.Descendants().Where(e => e.Name.LocalName == "Fetch").ToList();
        // CWE-770: cap the number of Fetch elements in the request. Each Fetch can drive a blob
        // read + MIME parse + email composition.
        const int MaxFetchesPerRequest = 100;
        // Oversized requests are refused as a whole with a top-level Status 2, before any store or
        // blob access and without per-Fetch results.
        if (fetches.Count > MaxFetchesPerRequest)
        {
            return new XDocument(new XElement(ns + "ItemOperations",
                new XElement(ns + "Status", "2"))); // too many fetches
        }

        // CWE-770: cumulative response-size budget shared across all attachments and Email
        // bodies in this request.
        var itemOpsBudget = new EasResponseBudget(Int32.MaxValue, ConfiguredLong("ActiveSync:MaxItemOperationsResponseBytes", MaxItemOperationsResponseChars));

        foreach (var fetch in fetches)
        {
            // Checked before each fetch. Once the budget is spent, every remaining Fetch in the
            // request gets Status 11 and touches no store.
            if (itemOpsBudget.Exhausted)
            {
                // Emit Status 11 (size limit) for any further fetches in the same request.
                respContainer.Add(new XElement(ns + "Fetch", new XElement(ns + "Status", "11")));
                continue;
            }

            string? fileRef = fetch.Descendants().FirstOrDefault(e => e.Name.LocalName == "FileReference")?.Value?.Trim();
            string? serverId = fetch.Descendants().FirstOrDefault(e => e.Name.LocalName == "ServerId")?.Value?.Trim();
            string? colId = fetch.Descendants().FirstOrDefault(e => e.Name.LocalName == "CollectionId")?.Value?.Trim();

            // 1) Attachment delivery via FileReference.
            if (!string.IsNullOrEmpty(fileRef) && fileRef!.Contains(':'))
            {
                // The split is capped at two pieces, so "guid:3" gives ["guid", "3"]. Any further
                // colon stays in the index part, and int.TryParse then fails, giving Status 6.
                string[] parts = fileRef.Split(':', 2);
                if (Guid.TryParse(parts[0], out Guid msgGuid) && int.TryParse(parts[1], out int attIdx))
                {
                    var msg = await store.GetMessageByIdAsync(msgGuid, ct);
                    // CWE-639 ownership gate.
                    if (msg is not null && msg.PrincipalId == user.Id)
                    {
                        await using var blobStream = await blobStore.OpenReadAsync(msg.BlobSha256Hex, ct);
                        if (blobStream is not null)
                        {
                            var mime = await MimeMessage.LoadAsync(blobStream, ct);
                            var parts2 = mime.Attachments.ToList();
                            // attIdx indexes mime.Attachments in enumeration order. A negative or
                            // past-the-end index ends in Status 6.
                            if (attIdx >= 0 && attIdx < parts2.Count)
                            {
                                // Attachments that are not a MimePart turn into null here and also
                                // end in Status 6.
                                var part = parts2[attIdx] as MimePart;
                                if (part?.Content is not null)
                                {
                                    using var attMs = new MemoryStream();
                                    await part.Content.DecodeToAsync(attMs, ct);
                                    byte[] attData = attMs.ToArray();
                                    // Base64 inflates by 4/3, which counts toward the size cap.
                                    itemOpsBudget.ChargeChars(((long)attData.Length + 2L) / 3L * 4L);
                                    respContainer.Add(new XElement(ns + "Fetch",
                                        new XElement(ns + "Status", "1"),
                                        new XElement(EasWbxmlCodec.NsAirSyncBase + "FileReference", fileRef),
                                        new XElement(ns + "Properties",
                                            new XElement(EasWbxmlCodec.NsAirSyncBase + "ContentType", part.ContentType.MimeType),
                                            new XElement(ns + "Data", Convert.ToBase64String(attData)))));
                                    // This continue skips the Status 6 fallback. Every other path
                                    // through the nested checks reaches it.
                                    continue;
                                }
                            }
                        }
                    }
                }
                // Anything failed: emit Status 6 (object not found).
                respContainer.Add(new XElement(ns + "Fetch",
                    new XElement(ns + "Status", "6"),
                    new XElement(EasWbxmlCodec.NsAirSyncBase + "FileReference", fileRef)));
                continue;
            }

            // 2) Email full-body fetch via CollectionId + ServerId.
            if (!string.IsNullOrEmpty(serverId) && Guid.TryParse(serverId, out Guid emailGuid))
            {
                var msg = await store.GetMessageByIdAsync(emailGuid, ct);
                // CWE-639 ownership gate.
                if (msg is not null && msg.PrincipalId == user.Id)
                {
                    // Re-fetch the body with the requested body preferences.
                    var bodyPrefs = ParseBodyPreferences(fetch, true, out int truncationSize);
                    var fullBodyApp = await BuildMessageApplicationDataXmlAsync(msg, truncationSize, bodyPrefs, blobStore, ct, easVersion);
                    // Strip outer ApplicationData wrapper for ItemOperations (clients expect Properties).
                    var propsApp = new XElement(ns + "Properties", fullBodyApp.Elements());
                    var fetchedItem = new XElement(ns + "Fetch", new XElement(ns + "Status", "1"));
                    if (!string.IsNullOrEmpty(colId))
                        fetchedItem.Add(new XElement(EasWbxmlCodec.NsAirSync + "CollectionId", colId));
                    fetchedItem.Add(new XElement(EasWbxmlCodec.NsAirSync + "ServerId", serverId));
                    fetchedItem.Add(new XElement(EasWbxmlCodec.NsAirSync + "Class", "Email"));
                    fetchedItem.Add(propsApp);
                    // Charge the (already-Base64/MIME-encoded) element, not the metadata row.
                    itemOpsBudget.Charge(fetchedItem);

                    respContainer.Add(fetchedItem);
                }
                else
                {
                    // A message owned by someone else gets the same Status 6 as a missing one.
                    var ioItem = new XElement(ns + "Fetch", new XElement(ns + "Status", "6"));
                    if (!string.IsNullOrEmpty(colId))
                        ioItem.Add(new XElement(EasWbxmlCodec.NsAirSync + "CollectionId", colId));
                    ioItem.Add(new XElement(EasWbxmlCodec.NsAirSync + "ServerId", serverId));
                    respContainer.Add(ioItem);
                }
            }
        }

        // 3) EmptyFolderContents — Trash clearing.
        foreach (var eec in reqXml.Descendants().Where(e => e.Name.LocalName == "EmptyFolderContents"))
        {
            string? colId = eec.Descendants().FirstOrDefault(e => e.Name.LocalName == "CollectionId")?.Value?.Trim();
            // CWE-639 (IDOR): colId is a client-supplied folder GUID. To empty a folder we must
            // first prove the caller owns it; otherwise we soft-delete any principal's messages.
            if (TryParseMailboxGuid(colId, out var mbId))
            {
                var mb = await store.GetMailboxByIdAsync(mbId, ct);
                if (mb is not null && mb.PrincipalId == user.Id)
                {
                    // Expunged messages are skipped. Each remaining one is soft-deleted separately
                    // with expungeNow false, so a failure partway leaves the folder partly
                    // emptied.
                    var msgs = await store.ListMessagesInMailboxAsync(mbId, includeSoftDeleted: false, ct);
                    foreach (var m in msgs)
                    {
                        await store.SoftDeleteOrExpungeAsync(m.Id, hardDelete: false, ct);
                    }
                }
                // Non-owned or unknown mailbox — silently no-op (Status "1" still returned;
                // we deliberately don't leak 403/404 vs. success distinction).
            }
            // Status 1 is also returned when colId is missing or does not parse as a mailbox id.
            // An absent colId is echoed as an empty element.
            respContainer.Add(new XElement(ns + "EmptyFolderContents",
                new XElement(ns + "Status", "1"),
                new XElement(EasWbxmlCodec.NsAirSync + "CollectionId", colId ?? string.Empty)));
        }

        // The top-level Status is always 1. Per-item Status values carry the outcome of each
        // Fetch.
        return new XDocument(
            new XElement(ns + "ItemOperations",
                new XElement(ns + "Status", "1"),
                respContainer));
    }
    /// <summary>MS-ASCMD Availability — merged free/busy for one recipient.</summary>
    internal static async Task<XElement> BuildAvailabilityAsync(
        XNamespace ns, CalendarService calendars, Principal user, string email, DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        var json = JsonSerializer.SerializeToElement(await calendars.FreeBusyAsync(user, [email], from, to, ct));
        var person = json.GetProperty("people").EnumerateArray().FirstOrDefault();
        // An empty people array yields a default element whose ValueKind is Undefined, so it gets
        // Status 163 just like a non-"ok" status.
        if (person.ValueKind != JsonValueKind.Object || person.GetProperty("status").GetString() != "ok")
            return new XElement(ns + "Availability", new XElement(ns + "Status", "163"));

        // Merged free/busy: one character per 30-minute slot.
        const int slotMinutes = 30;
        // One slot per started 30 minutes. 3 hours gives 6 slots and 45 minutes gives ceil(1.5) =
        // 2. An empty or reversed range still gets 1 slot, and 2016 slots cap the window at 42
        // days.
        int slots = Math.Clamp((int)Math.Ceiling((to - from).TotalMinutes / slotMinutes), 1, 2016);
        var merged = new char[slots];
        Array.Fill(merged, '0');
        foreach (var block in person.GetProperty("busy").EnumerateArray())
        {
            var blockStart = block.GetProperty("startUtc").GetDateTimeOffset();
            var blockEnd = block.GetProperty("endUtc").GetDateTimeOffset();
            // Any showAs value not listed, including a missing one, is marked '2'.
            char busyStatus = block.GetProperty("showAs").GetString() switch
            {
                "tentative" => '1',
                "oof" => '3',
                "workingElsewhere" => '2',
                _ => '2',
            };
            for (int slot = 0; slot < slots; slot++)
            {
                var slotStart = from.AddMinutes(slotMinutes * slot);
                // The overlap test is half-open. A block ending exactly at a slot's start, or
                // starting exactly at its end, does not mark that slot.
                if (blockStart < slotStart.AddMinutes(slotMinutes) && blockEnd > slotStart && MoreBusy(busyStatus, merged[slot]))
                    merged[slot] = busyStatus;
            }
        }
        return new XElement(ns + "Availability",
            new XElement(ns + "Status", "1"),
            new XElement(ns + "MergedFreeBusy", new string(merged)));

        // Where blocks overlap, the slot keeps the higher-ranked code: '3' over '2' over '1' over
        // '0'.
        static bool MoreBusy(char a, char b)
            => Rank(a) > Rank(b);
        static int Rank(char s) => s switch { '4' => 4, '3' => 3, '2' => 2, '1' => 1, _ => 0 };
    }

    private static void ApplyActiveSyncHeaders(HttpContext http)
    {
        http.Response.Headers["MS-Server-ActiveSync"] = "16.1";
        http.Response.Headers["MS-ASProtocolVersions"] = SupportedVersionsHeader;
        http.Response.Headers["MS-ASProtocolCommands"] = SupportedCommandsHeader;
        http.Response.Headers["Allow"] = "OPTIONS,POST";
        http.Response.Headers["Cache-Control"] = "private, no-cache";
    }


    private static IResult FormatResponse(XDocument doc, bool wantsPlainXml)
        => FormatResponse(doc, wantsPlainXml, out _);

    /// <summary>Format response in WBXML or plain XML.</summary>
    private static IResult FormatResponse(XDocument doc, bool wantsPlainXml, out int byteLength)
    {
        if (wantsPlainXml)
        {
            string xmlStr = doc.ToString(SaveOptions.DisableFormatting);
            // The count is taken on the unformatted string as UTF-8, the same charset the content
            // type declares.
            byteLength = System.Text.Encoding.UTF8.GetByteCount(xmlStr);
            return Results.Content(xmlStr, "application/xml; charset=utf-8");
        }
        var bytes = EasWbxmlCodec.Encode(doc);
        byteLength = bytes.Length;
        return Results.Bytes(bytes, "application/vnd.ms-sync.wbxml");
    }

    #region Ping Client Identity

    /// <summary>Claims a Ping slot for a user; false when the per-user cap is full.</summary>
    public static bool TryEnterPing(Guid userId, string deviceKey, CancellationTokenSource waitCts)
    {
        // reIssue is read before the counter moves. A device that re-issues its Ping is let in
        // even when the user is over the cap, because its previous Ping is cancelled below and
        // gives its own slot back on exit.
        bool reIssue = ActivePingByDevice.TryGetValue(deviceKey, out var previous);
        // The slot is counted before the cap check, so concurrent entries for the same user each
        // see the others' increments. A refused entry takes its increment back below.
        int count = ActivePingCountByUser.AddOrUpdate(userId, 1, (_, c) => c + 1);
        if (count > MaxPingsPerUser && !reIssue)
        {
            // Over the cap: refuse AND give the slot back, so a user who was over the cap can
            // drop back below it.
            ActivePingCountByUser.AddOrUpdate(userId, 0, (_, c) => Math.Max(0, c - 1));
            return false;
        }

        // Cancel the device's previous Ping so the new one takes its place.
        if (previous is not null)
        {
            try { previous.Cancel(); }
            catch (ObjectDisposedException) { /* the old Ping finished first */ }
        }
        ActivePingByDevice[deviceKey] = waitCts;
        return true;
    }

    /// <summary>Releases a Ping slot (only the entering one cleans its own registry entry).</summary>
    public static void ExitPing(Guid userId, string deviceKey, CancellationTokenSource waitCts)
    {
        // The key/value overload removes the entry only while it still maps to this caller's CTS.
        // A Ping that a newer one on the same device replaced therefore leaves its successor's
        // registration in place.
        ActivePingByDevice.TryRemove(new KeyValuePair<string, CancellationTokenSource>(deviceKey, waitCts));
        int remaining = ActivePingCountByUser.AddOrUpdate(userId, 0, (_, c) => Math.Max(0, c - 1));
        // The pair form removes the counter only if it is still 0. If another Ping entered between
        // the decrement and this call, the value no longer matches and the entry stays.
        if (remaining == 0) ActivePingCountByUser.TryRemove(new KeyValuePair<Guid, int>(userId, 0));
    }

    /// <summary>Refuses an EAS request that comes from the Microsoft cloud.</summary>
    private static IResult MicrosoftCloudRefusal(HttpContext http,
        string remoteIp, string message, ILogger logger, IMailEventBus eventBus)
    {
        // Keep the response shape a real EAS client expects even in refusal: answer via the normal
        // WBXML path with a Status=130 (access denied) command status, so the caller gets a
        // parseable blocked response instead of an opaque 403. The 403 stays as the fallback for
        // anything that can't be shaped.
        var qs = http.Request.Query.ToDictionary(k => k.Key, v => v.Value.ToString(), StringComparer.OrdinalIgnoreCase);
        EasParsedQuery parsed = EasWbxmlCodec.ParseHttpQuery(http.Request.QueryString.Value,
            qs, http.Request.Headers["MS-ASProtocolVersion"].FirstOrDefault());

        // A shaped Status 130 response needs three things: a method other than OPTIONS,
        // ParseEasVersionInt at least 140, and a parsed command. Otherwise the plain 403 below is
        // sent.
        XDocument? blockedResponse = !HttpMethods.IsOptions(http.Request.Method)
            && ParseEasVersionInt(parsed.ProtocolVersion) >= 140 && !string.IsNullOrEmpty(parsed.Cmd)
            ? BuildCommandStatusResponse(parsed.Cmd, "130")
            : null;

        logger.LogInformation("EAS {Cmd} from the Microsoft cloud ({RemoteIp}) refused by the domain policy",
            parsed.Cmd ?? http.Request.Method, remoteIp);
        eventBus.Publish(new LiveProtocolTraceEvent("EAS", remoteIp, "microsoft-cloud", "S->C",
            blockedResponse is not null
                ? $"{parsed.Cmd} -> Microsoft cloud blocked (Status 130)"
                : "403 Forbidden (Microsoft cloud blocked)"));

        if (blockedResponse is not null)
        {
            // The "xml" key is matched ignoring case through the dictionary comparer, but its
            // value must be exactly "1".
            bool wantsPlainXml = qs.TryGetValue("xml", out var xmlFlag) && xmlFlag == "1";
            return FormatResponse(blockedResponse, wantsPlainXml);
        }
        return Results.Text(message, "text/plain; charset=utf-8", statusCode: 403);
    }


    #endregion
}
