/*
 * Handles the ActiveSync Sync command. For each requested collection it checks the sync key and
 * filter, then sends mailbox ids ("mbx:") to SyncCollectionAsync and calendar, contact, notes and
 * task ids to SyncDavCollectionAsync. One EasResponseBudget limits items and characters across all
 * collections in a single response. The DAV path first applies the client's commands, checking
 * permissions on shared calendars. It then lists items changed since the key's sequence, pages
 * them by window size and saves the per-device set of known hrefs, which decides Add, Change or
 * Delete on later syncs.
 */
using System.Buffers;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Authorization;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.ActiveSync;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Notes;
using Evribex.Protocols.Mapi;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Storage.Postgres;
using Evribex.Core.Events;

namespace Evribex.Server.Endpoints;

public static partial class ExchangeActiveSyncEndpoints
{
    // ── SYNC handler ─────────────────────────────────────────────────────────

    private static async Task<XDocument> HandleSyncAsync(
        Principal user, XDocument reqXml, int easVersion,
        IMailStore store,
        IBlobStore blobStore,
        IMailEventBus eventBus,
        CancellationToken ct)
    {
        var ns = EasWbxmlCodec.NsAirSync;
        var respCollections = new XElement(ns + "Collections");

        // Only walk actual <Collection> elements.
        var reqCollections = reqXml.Descendants().Where(e => e.Name.LocalName == "Collection").ToList();
        // A missing CollectionId counts as the empty string, so two collections without ids count
        // as duplicates, and the whole request is rejected with status 4.
        var seenCollectionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (reqCollections.Count > MaxSyncCollections || reqCollections.Any(c => !seenCollectionIds.Add(
                c.Elements().FirstOrDefault(e => e.Name.LocalName == "CollectionId")?.Value?.Trim() ?? string.Empty)))
        {
            return new XDocument(new XElement(ns + "Sync", new XElement(ns + "Status", "4")));
        }
        // Shared by every collection in this request: the mailbox path draws on it directly, and
        // DAV responses are charged against it after they are built.
        var budget = new EasResponseBudget(
            MaxSyncItemsPerResponse,
            ConfiguredLong("ActiveSync:MaxSyncResponseBytes", MaxSyncResponseChars));

        foreach (var reqCol in reqCollections)
        {
            // A missing SyncKey is treated like "0", the initial-sync case.
            var syncKeyStr = reqCol.Elements().FirstOrDefault(e => e.Name.LocalName == "SyncKey")?.Value?.Trim() ?? "0";
            var collectionId = reqCol.Elements().FirstOrDefault(e => e.Name.LocalName == "CollectionId")?.Value?.Trim() ?? string.Empty;
            bool isVirtualFolder = collectionId.StartsWith("mbx:", StringComparison.OrdinalIgnoreCase);
            // An initial key returns no items, only a fresh key ("s3-0" for mailboxes, "s2-0"
            // otherwise) and status 1. The client must sync again with that key to get content.
            if (syncKeyStr == "0")
            {
                respCollections.Add(new XElement(ns + "Collection",
                    new XElement(ns + "SyncKey", isVirtualFolder ? "s3-0" : "s2-0"),
                    new XElement(ns + "CollectionId", collectionId),
                    new XElement(ns + "Status", "1")));
                continue;
            }
            // An unparseable key or one of the wrong kind gets key "0" and status 3, so the client
            // starts over.
            if (!TryParseSyncKey(syncKeyStr, isVirtualFolder, out long sinceModSeq, out int? requestedFilterType))
            {
                respCollections.Add(new XElement(ns + "Collection",
                    new XElement(ns + "SyncKey", "0"),
                    new XElement(ns + "CollectionId", collectionId),
                    new XElement(ns + "Status", "3")));
                continue;
            }

            bool hasExplicitFilter = TryParseExplicitFilterType(reqCol, out int explicitFilterType);
            // An explicit FilterType in the request wins; otherwise the filter stored in the key
            // is used, and 0 when the key carries none.
            int filterType = hasExplicitFilter ? explicitFilterType : requestedFilterType ?? 0;
            // A filter change on an established key makes the client start over.
            if (hasExplicitFilter && requestedFilterType is { } basisFilter && basisFilter != filterType && sinceModSeq > 0)
            {
                respCollections.Add(new XElement(ns + "Collection",
                    new XElement(ns + "SyncKey", "0"),
                    new XElement(ns + "CollectionId", collectionId),
                    new XElement(ns + "Status", "3")));
                continue;
            }
            // A numeric WindowSize is clamped into 1..MaxSyncItemsPerResponse, so 0 becomes 1. A
            // missing or non-numeric value gives 100, which is not clamped here.
            int windowSize = int.TryParse(reqCol.Elements().FirstOrDefault(e => e.Name.LocalName == "WindowSize")?.Value, out var ws)
                ? Math.Clamp(ws, 1, MaxSyncItemsPerResponse)
                : 100;
            var getChangesEl = reqCol.Elements().FirstOrDefault(e => e.Name.LocalName == "GetChanges");
            // Initial keys have already returned above, so here a missing GetChanges always means
            // true; only an explicit "0" turns change delivery off.
            bool getChanges = getChangesEl == null ? syncKeyStr != "0" : getChangesEl.Value.Trim() != "0";

            var bodyPrefs = ParseBodyPreferences(reqCol, false, out int colMimeSupport);

            // The mailbox path gets 0 once the shared budget is exhausted. DAV collections always
            // get at least 1: with windowSize 50 and 10 items left both values are 10, but with 0
            // left itemBudget is 0 and collectionBudget is 1.
            var itemBudget = budget.Exhausted ? 0 : Math.Min(windowSize, budget.ItemsLeft);
            var collectionBudget = Math.Max(1, Math.Min(windowSize, budget.ItemsLeft));
            XElement respCol;
            // Used only to decide whether to charge the DAV Responses below. Dispatch itself goes
            // by the id prefix.
            bool isDav = !isVirtualFolder && TryResolveDavKind(collectionId, out _, out _);
            if (collectionId.StartsWith("mbx:", StringComparison.OrdinalIgnoreCase))
            {
                respCol = await SyncCollectionAsync(reqCol, collectionId, sinceModSeq, filterType,
                    itemBudget, getChanges, bodyPrefs, colMimeSupport, easVersion, user,
                    store, blobStore, eventBus, budget, ct);
            }
            else if (collectionId.StartsWith("cal:", StringComparison.OrdinalIgnoreCase))
            {
                respCol = await SyncDavCollectionAsync(user, DavCollectionKind.Calendar, collectionId,
                    sinceModSeq, filterType, collectionBudget, getChanges, reqCol,
                    store, blobStore, eventBus, ct);
            }
            else if (collectionId.StartsWith("card:", StringComparison.OrdinalIgnoreCase))
            {
                respCol = await SyncDavCollectionAsync(user, DavCollectionKind.Contacts, collectionId,
                    sinceModSeq, filterType, collectionBudget, getChanges, reqCol,
                    store, blobStore, eventBus, ct);
            }
            else if (collectionId.StartsWith("notes:", StringComparison.OrdinalIgnoreCase))
            {
                respCol = await SyncDavCollectionAsync(user, DavCollectionKind.Notes, collectionId,
                    sinceModSeq, filterType, collectionBudget, getChanges, reqCol,
                    store, blobStore, eventBus, ct);
            }
            else if (collectionId.StartsWith("tasks:", StringComparison.OrdinalIgnoreCase))
            {
                respCol = await SyncDavCollectionAsync(user, DavCollectionKind.Tasks, collectionId,
                    sinceModSeq, filterType, collectionBudget, getChanges, reqCol,
                    store, blobStore, eventBus, ct);
            }
            else
            {
                // An unrecognised prefix echoes the client's key with status 12.
                respCol = new XElement(ns + "Collection",
                    new XElement(ns + "SyncKey", syncKeyStr),
                    new XElement(ns + "CollectionId", collectionId),
                    new XElement(ns + "Status", "12"));
            }

            // DAV response text is serialized by the WBXML codec, whose inline
            // bytes are not otherwise included in the character budget.
            if (isDav)
            {
                // Only the Responses children are charged here; the Commands content is not
                // charged on this path.
                foreach (var extra in respCol.Elements().Where(e => e.Name.LocalName == "Responses").Elements())
                    budget.Charge(extra);
            }

            respCollections.Add(respCol);
        }

        // No collection element is added only when the request held no Collection elements, so a
        // bare status 1 is returned.
        if (!respCollections.HasElements)
            return new XDocument(new XElement(ns + "Sync", new XElement(ns + "Status", "1")));
        return new XDocument(new XElement(ns + "Sync", respCollections));
    }

    private static async Task<XElement> SyncDavCollectionAsync(
        Principal user, DavCollectionKind kind, string collectionId,
        long sinceSeq, int filterType, int windowSize, bool getChanges, XElement reqCol,
        IMailStore store,
        IBlobStore blobStore,
        IMailEventBus eventBus,
        CancellationToken ct)
    {
        var ns = EasWbxmlCodec.NsAirSync;
        // The text after the first colon is the slug, so "cal:work" gives "work". An id without a
        // colon falls back to "default".
        var slug = collectionId.Contains(':') ? collectionId.Split(':', 2)[1] : "default";
        var resolved = await ResolveEasDavCollectionAsync(user, kind, slug, store, ct);
        if (resolved is null)
        {
            // An unresolvable collection gets status 12, and the key is rebuilt from the parsed
            // sequence and filter.
            return new XElement(ns + "Collection",
                new XElement(ns + "SyncKey", FormatSyncKey(sinceSeq, filterType, false)),
                new XElement(ns + "CollectionId", collectionId),
                new XElement(ns + "Status", "12"));
        }
        // When sharedCal is non-null, write commands must pass SharedCalendarDav checks against
        // the owner's rights, and outgoing items are rendered through SharedCalendarDav.ViewFor
        // with the owner as principal.
        var (col, colOwner, sharedCal) = resolved.Value;

        var requestKey = reqCol.Elements().FirstOrDefault(e => e.Name.LocalName == "SyncKey")?.Value?.Trim() ?? "0";
        var itemStates = CurrentEas.Value?.ItemStates;
        var deviceId = CurrentEas.Value?.DeviceId ?? string.Empty;
        // knownBase is empty on sequence 0, and null (unknown) when no item-state store or device
        // id exists. Otherwise it is the href set saved for this exact request key. known is a
        // mutable copy, so the loaded set stays intact for saving.
        HashSet<string> knownBase = sinceSeq == 0
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : itemStates == null || deviceId.Length == 0
                ? null
                : await itemStates.KnownAsync(user.Id, deviceId, collectionId, requestKey, ct);
        var known = knownBase == null ? null : new HashSet<string>(knownBase, StringComparer.OrdinalIgnoreCase);

        var responsesElem = new XElement(ns + "Responses");
        // Hrefs the client itself added, changed or deleted in this request; they are left out of
        // outgoing changes so the client's own edits are not echoed back.
        var clientModifiedHrefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var commands = reqCol.Elements().FirstOrDefault(e => e.Name.LocalName == "Commands");
        if (commands != null)
        {
            foreach (var cmd in commands.Elements())
            {
                var op = cmd.Name.LocalName;
                var clientId = cmd.Elements().FirstOrDefault(e => e.Name.LocalName == "ClientId")?.Value?.Trim();
                var serverId = cmd.Elements().FirstOrDefault(e => e.Name.LocalName == "ServerId")?.Value?.Trim();
                var appData = cmd.Elements().FirstOrDefault(e => e.Name.LocalName == "ApplicationData");

                if (sharedCal != null && (op == "Add" || op == "Change" || op == "Delete" || op == "SoftDelete"))
                {
                    // For a calendar Add or Change with no ServerId, the target href is derived
                    // from the UID in the application data so the permission check can find an
                    // existing event.
                    var href = !string.IsNullOrWhiteSpace(serverId)
                        ? serverId
                        : (op == "Add" || op == "Change") && appData != null && kind == DavCollectionKind.Calendar
                            ? EasCalendarHrefFromUid(appData)
                            : null;
                    var existing = href == null ? null : await store.GetDavItemByHrefAsync(col.Id, href, ct);
                    bool allowed = op == "Add" || op == "Change"
                        ? SharedCalendarDav.MayChange(user, colOwner.Id, sharedCal.Access.Rights, existing)
                        : SharedCalendarDav.MayDelete(user, colOwner.Id, sharedCal.Access.Rights, existing);
                    // A denied command gets status 6 and none of its changes are applied.
                    if (!allowed)
                    {
                        var denied = new XElement(ns + op);
                        if (!string.IsNullOrEmpty(clientId))
                            denied.Add(new XElement(ns + "ClientId", clientId));
                        if (!string.IsNullOrEmpty(serverId))
                            denied.Add(new XElement(ns + "ServerId", serverId));
                        denied.Add(new XElement(ns + "Status", "6"));
                        responsesElem.Add(denied);
                        if (!string.IsNullOrEmpty(serverId) && existing != null)
                            await store.PutDavItemAsync(existing with { ETag = "\"pending\"" }, null, false, ct);
                        continue;
                    }
                }

                var instanceId = cmd.Elements().FirstOrDefault(e => e.Name.LocalName == "InstanceId")?.Value?.Trim() ?? string.Empty;
                // A calendar Change or Delete with an InstanceId targets a single occurrence.
                // Delete passes null application data.
                if (kind == DavCollectionKind.Calendar && instanceId.Length > 0 && !string.IsNullOrWhiteSpace(serverId)
                    && (op == "Change" || op == "Delete" || op == "SoftDelete"))
                {
                    bool applied;
                    try
                    {
                        applied = await ApplyEasOccurrenceAsync(colOwner, col, serverId, instanceId,
                            op == "Change" ? appData : null, store, eventBus, ct);
                    }
                    catch (EasDavLimitException ex)
                    {
                        // A limit failure here is always reported as a Change element carrying the
                        // exception's status, whatever the operation was.
                        responsesElem.Add(new XElement(ns + "Change",
                            new XElement(ns + "ServerId", serverId),
                            new XElement(ns + "Status", ex.Status)));
                        continue;
                    }
                    // Marked even when nothing was applied, so the outgoing list never includes
                    // this item in this response.
                    clientModifiedHrefs.Add(serverId);
                    // Only an unapplied Change gets status 8; an unapplied occurrence Delete
                    // produces no response element.
                    if (!applied && op == "Change")
                    {
                        responsesElem.Add(new XElement(ns + "Change",
                            new XElement(ns + "ServerId", serverId),
                            new XElement(ns + "Status", "8")));
                    }
                    continue;
                }

                // An Add or Change without ApplicationData skips this block and does nothing
                // unless it is a Delete.
                if ((op == "Add" || op == "Change") && appData != null)
                {
                    DavResourceItem saved;
                    try
                    {
                        saved = await ApplyEasGroupwareUpsertAsync(colOwner, col, kind, serverId, appData,
                            store, blobStore, eventBus, ct);
                    }
                    catch (EasDavLimitException ex)
                    {
                        var failed = new XElement(ns + op);
                        if (!string.IsNullOrEmpty(clientId))
                            failed.Add(new XElement(ns + "ClientId", clientId));
                        if (!string.IsNullOrEmpty(serverId))
                            failed.Add(new XElement(ns + "ServerId", serverId));
                        failed.Add(new XElement(ns + "Status", ex.Status));
                        responsesElem.Add(failed);
                        continue;
                    }
                    // Adding the saved href to known makes later syncs report this item as Change
                    // rather than Add.
                    clientModifiedHrefs.Add(saved.HrefName);
                    known?.Add(saved.HrefName);
                    // Only Adds get a response element, which carries the server id assigned to
                    // the client's ClientId; a successful Change is acknowledged silently.
                    if (op == "Add")
                    {
                        var added = new XElement(ns + "Add");
                        if (!string.IsNullOrEmpty(clientId))
                            added.Add(new XElement(ns + "ClientId", clientId));
                        added.Add(new XElement(ns + "ServerId", saved.HrefName));
                        added.Add(new XElement(ns + "Status", "1"));
                        responsesElem.Add(added);
                    }
                    continue;
                }

                // A Delete or SoftDelete without a ServerId is ignored without any response
                // element.
                if ((op == "Delete" || op == "SoftDelete") && !string.IsNullOrWhiteSpace(serverId))
                {
                    // Notes are deleted through AppleImapNotesBridge, and no GroupwareChangedEvent
                    // is published from this branch.
                    if (kind == DavCollectionKind.Notes)
                    {
                        await AppleImapNotesBridge.DeleteUnifiedNoteAsync(user, serverId, store, eventBus, ct);
                    }
                    else
                    {
                        if (kind == DavCollectionKind.Calendar)
                        {
                            var existingEvent = await store.GetDavItemByHrefAsync(col.Id, serverId, ct);
                            // A cancellation is sent only for an event that still exists and is
                            // not already marked deleted, and only when it parses with a master
                            // component.
                            if (existingEvent != null && !existingEvent.DeletedAtUtc.HasValue)
                            {
                                var calendar = CalendarObject.Parse(existingEvent.RawData);
                                if (calendar?.Master != null)
                                    await SendMeetingCancelOnDeleteAsync(colOwner, calendar, null, store, ct);
                            }
                        }
                        await store.DeleteDavItemAsync(col.Id, serverId, null, ct);
                        eventBus.Publish(new GroupwareChangedEvent(colOwner.Id, kind, col.Slug));
                    }
                    clientModifiedHrefs.Add(serverId);
                    known?.Remove(serverId);
                }
            }

            // Reloaded after the commands so col.SyncSeq reflects the writes just made. If the
            // reload finds nothing, the old object is kept.
            col = await store.GetDavCollectionBySlugAsync(colOwner.Id, kind, col.Slug, ct) ?? col;
        }

        var items = await store.ListDavItemsAsync(col.Id, true, ct);
        // The date cutoff applies only to calendars; other kinds have no time filter.
        DateTimeOffset? cutoffUtc = kind != DavCollectionKind.Calendar ? null : ResolveFilterCutoffUtc(filterType);
        // The cursor never moves backward: it is the larger of the client's sequence and the
        // collection's current sequence.
        long newCursor = Math.Max(sinceSeq, col.SyncSeq);
        var commandsOut = new XElement(ns + "Commands");
        bool moreAvailable = false;
        if (getChanges)
        {
            // Deleted items always pass the date filter. Others are compared by end time, then
            // start time, then last update.
            var changed = items
                .Where(i => i.SyncSeq > sinceSeq && !clientModifiedHrefs.Contains(i.HrefName))
                .Where(i => i.DeletedAtUtc.HasValue || !cutoffUtc.HasValue
                    || (i.EndUtc ?? i.StartUtc ?? i.UpdatedAtUtc) >= cutoffUtc.Value)
                .OrderBy(i => i.SyncSeq)
                .ToList();
            // Paging example: window 2 and changed sequences 5, 7, 9 send 5 and 7 with cursor 7
            // and MoreAvailable. The next request from 7 then gets 9.
            if (changed.Count > windowSize)
            {
                moreAvailable = true;
                changed = changed.Take(windowSize).ToList();
                newCursor = changed[changed.Count - 1].SyncSeq;
            }

            foreach (var item in changed)
            {
                if (item.DeletedAtUtc.HasValue)
                {
                    // Deletes are never sent on an initial sync. With a known set they go out only
                    // for hrefs the device holds; without one they are always sent.
                    if (sinceSeq > 0 && (known == null || known.Contains(item.HrefName)))
                        commandsOut.Add(new XElement(ns + "Delete", new XElement(ns + "ServerId", item.HrefName)));
                    known?.Remove(item.HrefName);
                }
                else
                {
                    // With a known set, an href the device lacks is an Add and any other is a
                    // Change. Without one, the verb is Add on an initial sync or when the only
                    // changed item sits at the cursor, and Change otherwise.
                    string verb = known != null
                        ? (known.Contains(item.HrefName) ? "Change" : "Add")
                        : sinceSeq == 0 || (item.SyncSeq == newCursor && changed.Count == 1) ? "Add" : "Change";
                    known?.Add(item.HrefName);
                    commandsOut.Add(new XElement(ns + verb,
                        new XElement(ns + "ServerId", item.HrefName),
                        sharedCal == null
                            ? BuildGroupwareApplicationData(kind, item, user)
                            : BuildGroupwareApplicationData(kind, SharedCalendarDav.ViewFor(item), colOwner)));
                }
            }
        }

        // The key records the cursor and the filter, so the next request can detect a filter
        // change against it.
        var newKey = FormatSyncKey(newCursor, filterType, false);
        var result = new XElement(ns + "Collection",
            new XElement(ns + "SyncKey", newKey),
            new XElement(ns + "CollectionId", collectionId),
            new XElement(ns + "Status", "1"));
        if (responsesElem.HasElements)
            result.Add(responsesElem);
        if (moreAvailable)
            result.Add(new XElement(ns + "MoreAvailable"));
        if (commandsOut.HasElements)
            result.Add(commandsOut);

        if (itemStates != null && deviceId.Length > 0)
        {
            // Without tracked state, the known set is rebuilt from the non-deleted items at or
            // below the cursor.
            known ??= items
                .Where(i => !i.DeletedAtUtc.HasValue && i.SyncSeq <= newCursor)
                .Select(i => i.HrefName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Saves knownBase, or known when none was loaded, against the request key, and the
            // updated known set against newKey.
            await itemStates.SaveAsync(user.Id, deviceId, collectionId, requestKey, knownBase ?? known, newKey, known, ct);
        }
        // The cursor is recorded only when the collection was delivered in full.
        if (!moreAvailable)
            RecordIssuedCursor(user, collectionId, newCursor);
        return result;
    }
}
