/*
 * Processes one folder collection of an ActiveSync Sync request and returns its Collection
 * element. It first checks that the collection id names a mailbox the user owns. It then applies
 * the client's Change, Delete/SoftDelete and Fetch commands to the store, publishing events and
 * collecting per-item Responses. If nothing else changed on the server it returns a fresh key at
 * once; otherwise it lists the folder and emits Delete, Add and Change commands within the window
 * size and a shared response budget. It ends by computing the cursor for the new SyncKey and
 * saving per-device item state.
 */
using System.Xml.Linq;

using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

using Evribex.Core.Events;

using Evribex.Server.Services;

using Evribex.Storage;

using Evribex.Protocols.ActiveSync;

namespace Evribex.Server.Endpoints;

public static partial class ExchangeActiveSyncEndpoints

{

    #region ActiveSync — Sync

    /// <summary>
    /// sinceModSeq is the cursor the client already holds, and 0 is treated as a first sync
    /// throughout; every SyncKey written here is built by FormatSyncKey from a mod-seq, filterType
    /// and true.
    /// </summary>
    private static async Task<XElement> SyncCollectionAsync(

        XElement reqCol,

        string collectionId,

        long sinceModSeq,

        int filterType,

        int windowSize,

        bool getChanges,

        IReadOnlyList<EasBodyPreference> bodyPrefs,

        int colMimeSupport,

        int easVersion,

        Principal user,

        IMailStore store,

        IBlobStore blobStore,

        IMailEventBus eventBus,

        EasResponseBudget? budget,

        CancellationToken ct)

    {

        XNamespace ns = EasWbxmlCodec.NsAirSync;

        // Without a caller-supplied budget, a new one capped by MaxSyncItemsPerResponse and
        // MaxSyncResponseChars is created, so Fetch results and server commands in this call draw
        // on the same limit.
        budget ??= new EasResponseBudget(MaxSyncItemsPerResponse, MaxSyncResponseChars);

        // An id that does not parse as a mailbox Guid gets Status 12 with a key built from the
        // unchanged cursor, so the client's position does not move.
        if (!TryParseMailboxGuid(collectionId, out var mailboxId))

        {

            return new XElement(ns + "Collection",

                new XElement(ns + "SyncKey", FormatSyncKey(sinceModSeq, filterType, true)),

                new XElement(ns + "CollectionId", collectionId),

                new XElement(ns + "Status", "12"));

        }

        var mailbox = await store.GetMailboxByIdAsync(mailboxId, ct);

        // A mailbox owned by another principal gets the same answer as a missing one, so the two
        // cases look identical to the client.
        if (mailbox is null || mailbox.PrincipalId != user.Id)

        {

            return new XElement(ns + "Collection",

                new XElement(ns + "SyncKey", FormatSyncKey(sinceModSeq, filterType, true)),

                new XElement(ns + "CollectionId", collectionId),

                new XElement(ns + "Status", "12"));

        }

        // Snapshot taken before any client command is applied; the fast path compares it with
        // sinceModSeq.
        long headModSeq = mailbox.HighestModSeq;

        // syncCount counts Change commands written to the store, while clientModified is set only
        // by deletes and turns the fast path off.
        int syncCount = 0;

        bool clientModified = false;

        var syncResp = new XElement(ns + "Responses");

        // Commands and their children are matched by local name only, so the XML namespace is not
        // checked.
        var clientCommands = reqCol.Elements().FirstOrDefault(e => e.Name.LocalName == "Commands");

        var clientModifiedIds = new HashSet<Guid>();

        if (clientCommands is not null)

        {

            foreach (var command in clientCommands.Elements())

            {

                var cmdName = command.Name.LocalName;

                var serverIdTxt = command.Elements().FirstOrDefault(e => e.Name.LocalName == "ServerId")?.Value.Trim()

                    ?? string.Empty;

                // A ServerId that is not a Guid gets Status 8 for Change, Delete and Fetch; any
                // other command, SoftDelete included, is skipped with no response.
                if (!Guid.TryParse(serverIdTxt, out var msgId))

                {

                    if (cmdName == "Change" || cmdName == "Delete" || cmdName == "Fetch")

                        syncResp.Add(new XElement(ns + cmdName,

                            new XElement(ns + "ServerId", serverIdTxt),

                            new XElement(ns + "Status", "8")));

                    continue;

                }

                var msg = await store.GetMessageByIdAsync(msgId, ct);

                // A message that is missing or belongs to another principal is handled exactly
                // like an unparseable ServerId.
                if (msg is null || msg.PrincipalId != user.Id)

                {

                    if (cmdName == "Change" || cmdName == "Delete" || cmdName == "Fetch")

                        syncResp.Add(new XElement(ns + cmdName,

                            new XElement(ns + "ServerId", serverIdTxt),

                            new XElement(ns + "Status", "8")));

                    continue;

                }

                if (cmdName == "Change")

                {

                    var chApp = command.Elements().FirstOrDefault(e => e.Name.LocalName == "ApplicationData");

                    // fieldsComplete requires every ApplicationData child, lower-cased, to be in
                    // KnownEmailFields; an empty ApplicationData also passes because All is true
                    // on no elements, and then the flags are rewritten unchanged and the event is
                    // still published.
                    bool fieldsComplete = chApp is not null

                        && chApp.Elements().All(c => KnownEmailFields.Contains(c.Name.LocalName.ToLowerInvariant()));

                    if (fieldsComplete)

                    {

                        var readVal = chApp!.Elements().FirstOrDefault(e => e.Name.LocalName == "Read")?.Value.Trim();

                        var readFlags = msg.Flags;

                        if (readVal == "1") readFlags |= MessageFlags.Seen;

                        else if (readVal == "0") readFlags &= ~MessageFlags.Seen;

                        // In this branch only Read is applied and the keywords are written back as
                        // loaded.
                        await store.UpdateMessageFlagsAsync(msg.Id, readFlags, msg.Keywords, ct);

                        syncCount++;

                        // The event's mod-seq is computed locally as msg.ModSeq + 1 rather than
                        // read back from the store.
                        eventBus.Publish(new MessageFlagsChangedEvent(user.Id, mailbox.Id,

                            msg.Id, msg.Uid, msg.ModSeq + 1, readFlags));

                        clientModifiedIds.Add(msg.Id);

                        // The receipt goes out only when the message moves from unread to read,
                        // judged by the flags loaded before the update, so re-marking a read
                        // message sends nothing.
                        if (readVal == "1" && !msg.Flags.HasFlag(MessageFlags.Seen))

                        {

                            await SendReadReceiptForDeviceReadAsync(user, msg.Id, ct);

                        }

                        continue;

                    }

                    // Fallback for other field sets: Read, Flag and Categories are each applied
                    // only when present, and an absent element leaves that state as it was.
                    var newFlags = msg.Flags;

                    var readAppliedVal = chApp?.Elements().FirstOrDefault(e => e.Name.LocalName == "Read")?.Value.Trim();

                    if (readAppliedVal == "1") newFlags |= MessageFlags.Seen;

                    else if (readAppliedVal == "0") newFlags &= ~MessageFlags.Seen;

                    var flagElm = chApp?.Elements().FirstOrDefault(e => e.Name.LocalName == "Flag");

                    if (flagElm is not null)

                    {

                        // FlagStatus 1 or 2 sets Flagged, while 0 or a Flag element with no
                        // children clears it; any other value leaves Flagged untouched.
                        var flagStateVal = flagElm.Elements().FirstOrDefault(e => e.Name.LocalName == "FlagStatus")?.Value.Trim();

                        if (flagStateVal == "2" || flagStateVal == "1")

                        {

                            newFlags |= MessageFlags.Flagged;

                        }

                        else if (flagStateVal == "0" || !flagElm.HasElements)

                        {

                            newFlags &= ~MessageFlags.Flagged;

                        }

                    }

                    var mergedKeywords = msg.Keywords;

                    var appCategories = chApp?.Elements().FirstOrDefault(e => e.Name.LocalName == "Categories");

                    if (appCategories is not null)

                    {

                        // Categories go through ApplyToKeywords, and an empty Categories element
                        // passes an empty sequence rather than skipping the call.
                        mergedKeywords = MailCategories.ApplyToKeywords(msg.Keywords,

                            appCategories.Elements().Where(c => c.Name.LocalName == "Category")

                                .Select(c => c.Value.Trim()));

                    }

                    await store.UpdateMessageFlagsAsync(msg.Id, newFlags, mergedKeywords, ct);

                    syncCount++;

                    eventBus.Publish(new MessageFlagsChangedEvent(user.Id, mailbox.Id,

                        msg.Id, msg.Uid, msg.ModSeq + 1, newFlags));

                    clientModifiedIds.Add(msg.Id);

                    if (readAppliedVal == "1" && !msg.Flags.HasFlag(MessageFlags.Seen))

                    {

                        await SendReadReceiptForDeviceReadAsync(user, msg.Id, ct);

                    }

                }

                else if (cmdName == "Delete" || cmdName == "SoftDelete")

                {

                    // Setting clientModified keeps the response off the fast path even when the
                    // mailbox cursor did not otherwise move.
                    clientModified = true;

                    await store.SoftDeleteOrExpungeAsync(msg.Id, false, ct);

                    // Unlike Change, the expunge event carries the message's current ModSeq
                    // without adding one.
                    eventBus.Publish(new MessageExpungedEvent(user.Id, mailbox.Id, msg.Uid, msg.ModSeq));

                    clientModifiedIds.Add(msg.Id);

                }

                else if (cmdName == "Fetch")

                {

                    // A BodyPreference anywhere inside the Fetch takes priority; otherwise the
                    // collection's preferences are reused with MimeTruncationExplicit cleared;
                    // otherwise a single preference of type 1 with no other options is used.
                    var hasBpForContent = command.Descendants().Any(e => e.Name.LocalName == "BodyPreference");

                    IReadOnlyList<EasBodyPreference> bps;

                    int outMime;

                    if (hasBpForContent)

                    {

                        bps = ParseBodyPreferences(command, true, out outMime);

                    }

                    else if (bodyPrefs.Count > 0)

                    {

                        bps = bodyPrefs.Select(bp => bp with { MimeTruncationExplicit = false }).ToList();

                        outMime = colMimeSupport;

                    }

                    else

                    {

                        bps = new[] { new EasBodyPreference(1, null, false, null) };

                        outMime = colMimeSupport;

                    }

                    // Once the budget is exhausted, this and every later Fetch get Status 5 while
                    // the other commands still run.
                    if (budget.Exhausted)

                    {

                        syncResp.Add(new XElement(ns + "Fetch",

                            new XElement(ns + "ServerId", serverIdTxt),

                            new XElement(ns + "Status", "5")));

                        continue;

                    }

                    var body = await BuildMessageApplicationDataXmlAsync(msg, outMime, bps, blobStore, ct, easVersion);

                    var added = new XElement(ns + "Fetch",

                        new XElement(ns + "ServerId", serverIdTxt),

                        new XElement(ns + "Status", "1"), body);

                    // The item is charged after it is built, so one Fetch can take the response
                    // past the cap before Exhausted reports it.
                    budget.Charge(added);

                    syncResp.Add(added);

                }

            }

        }

        // The client's key text as sent, or "0" when absent, is the lookup key for stored item
        // state.
        var clientSyncKey = reqCol.Elements().FirstOrDefault(e => e.Name.LocalName == "SyncKey")?.Value.Trim() ?? "0";

        var state = CurrentEas.Value?.ItemStates;

        var liveDev = CurrentEas.Value?.DeviceId ?? string.Empty;

        // Item state is used only when CurrentEas holds an item-state store and a non-empty device
        // id.
        var statePersist = state is not null && liveDev.Length > 0;

        // A first sync starts from an empty set; otherwise the set saved for the client's key is
        // loaded, and null from KnownAsync means that key is unknown.
        HashSet<string>? stateKnown = statePersist

            ? sinceModSeq == 0

                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)

                : await state!.KnownAsync(user.Id, liveDev, collectionId, clientSyncKey, ct)

            : null;

        // An unknown key on an incremental sync returns SyncKey 0 with Status 3, after the client
        // commands above have already been applied.
        if (statePersist && stateKnown is null && sinceModSeq > 0)

        {

            return new XElement(ns + "Collection",

                new XElement(ns + "SyncKey", "0"),

                new XElement(ns + "CollectionId", collectionId),

                new XElement(ns + "Status", "3"));

        }

        // Nothing changed on the server beyond the client's own writes: answer with a fresh key only.

        if (sinceModSeq > 0 && headModSeq == sinceModSeq && !clientModified)

        {

            long? partialFresh = null;

            // With no client edits the cursor stays put. After Change commands the mailbox is
            // reread, and the key advances only if its highest mod-seq rose by exactly syncCount:
            // with sinceModSeq 40 and two Changes, the key moves to 42 only when the mailbox
            // reports 42; anything else falls through to a full listing.
            if (clientModifiedIds.Count == 0)

            {

                partialFresh = sinceModSeq;

            }

            else if (syncCount > 0)

            {

                var refreshed = await store.GetMailboxByIdAsync(mailboxId, ct);

                if (refreshed is not null && refreshed.HighestModSeq == sinceModSeq + syncCount)

                    partialFresh = refreshed.HighestModSeq;

            }

            if (partialFresh is { } freshMax)

            {

                var fastKey = FormatSyncKey(freshMax, filterType, true);

                var fastCol = new XElement(ns + "Collection",

                    new XElement(ns + "SyncKey", fastKey),

                    new XElement(ns + "CollectionId", collectionId),

                    new XElement(ns + "Status", "1"));

                if (syncResp.HasElements)

                    fastCol.Add(syncResp);

                RecordIssuedCursor(user, collectionId, freshMax);

                // The same known set is saved under both the client's key and the new key, and
                // nothing is saved when the two keys are equal.
                if (statePersist && stateKnown is not null

                    && !string.Equals(clientSyncKey, fastKey, StringComparison.Ordinal))

                {

                    await state!.SaveAsync(user.Id, liveDev, collectionId, clientSyncKey, stateKnown, fastKey,

                        stateKnown, ct);

                }

                return fastCol;

            }

        }

        var messages = await store.ListMessagesInMailboxAsync(mailbox.Id, true, ct);

        // A cutoff of DateTimeOffset.MinValue disables the date filter in the candidate query
        // below.
        var cutoffUtc = ResolveFilterCutoffUtc(filterType);

        // maxModSeq starts at the client's cursor and is only ever raised, never lowered.
        long maxModSeq = sinceModSeq;

        var commands = new XElement(ns + "Commands");

        bool windowTruncated = false;

        // known is a working copy, so stateKnown stays as the set tied to the client's key when
        // state is saved.
        HashSet<string>? known = stateKnown is null

            ? null

            : new HashSet<string>(stateKnown, StringComparer.OrdinalIgnoreCase);

        // Messages this request already deleted are dropped from known, so no Delete for them is
        // echoed back to the client.
        foreach (var id in clientModifiedIds)

        {

            var m = messages.FirstOrDefault(x => x.Id == id);

            if (m?.DeletedAtUtc is not null)

                known?.Remove(id.ToString("N"));

        }

        // First sync with state: sends Delete for messages in the user's other mailboxes that are
        // not live here, plus deleted ones here, newest InternalDateUtc first, capped at
        // MaxStaleDeletesOnFreshSync; these deletes are not charged to the budget and are not
        // added to known.
        if (getChanges && known is not null && sinceModSeq == 0)

        {

            var here = new HashSet<Guid>(messages

                .Where(m => m.DeletedAtUtc is null && (m.Flags & MessageFlags.Deleted) == 0)

                .Select(m => m.Id));

            var absent = new List<MailMessageMeta>();

            var allMailboxes = await store.ListMailboxesAsync(user.Id, ct);

            foreach (var mb in allMailboxes)

            {

                if (mb.Id == mailbox.Id) continue;

                var mbMsgs = await store.ListMessagesInMailboxAsync(mb.Id, true, ct);

                absent.AddRange(mbMsgs.Where(m => !here.Contains(m.Id)));

            }

            absent.AddRange(messages.Where(m => m.DeletedAtUtc is not null

                || (m.Flags & MessageFlags.Deleted) != 0));

            foreach (var m in absent.OrderByDescending(m => m.InternalDateUtc).Take(MaxStaleDeletesOnFreshSync))

            {

                commands.Add(new XElement(ns + "Delete",

                    new XElement(ns + "ServerId", m.Id.ToString("N"))));

            }

        }

        if (getChanges && known is not null && sinceModSeq > 0)

        {

            // Incremental sync: each known id absent from the listing gets a Delete and leaves
            // known; an exhausted budget stops the loop and sets windowTruncated.
            var inFolder = new HashSet<string>(

                messages.Select(m => m.Id.ToString("N")),

                StringComparer.OrdinalIgnoreCase);

            foreach (var staleId in known.Where(id => !inFolder.Contains(id)).ToList())

            {

                if (budget.Exhausted) { windowTruncated = true; break; }

                var dl = new XElement(ns + "Delete",

                    new XElement(ns + "ServerId", staleId));

                budget.Charge(dl);

                commands.Add(dl);

                known.Remove(staleId);

            }

        }

        if (getChanges)

        {

            // Candidates are ordered by ascending ModSeq and trimmed to windowSize, so with 120
            // candidates and windowSize 50 only the first 50 are sent and MoreAvailable is set.
            var candidates = messages

                .Where(m => m.ModSeq > sinceModSeq)

                .Where(m => cutoffUtc == DateTimeOffset.MinValue || m.InternalDateUtc >= cutoffUtc)

                .OrderBy(m => m.ModSeq).ToList();

            if (candidates.Count > windowSize) { windowTruncated = true; candidates = candidates.Take(windowSize).ToList(); }

            foreach (var msg in candidates)

            {

                if (budget.Exhausted) { windowTruncated = true; break; }

                // The cursor is raised before the deleted check, so a skipped deleted message
                // still advances it.
                maxModSeq = Math.Max(maxModSeq, msg.ModSeq);

                if (msg.DeletedAtUtc is not null)

                {

                    // Deleted messages are never sent on a first sync, and with item state only
                    // for ids the client is known to hold.
                    if (sinceModSeq <= 0) continue;

                    if (known is not null && !known.Remove(msg.Id.ToString("N"))) continue;

                    var del = new XElement(ns + "Delete",

                        new XElement(ns + "ServerId", msg.Id.ToString("N")));

                    budget.Charge(del);

                    commands.Add(del);

                    continue;

                }

                var body = await BuildMessageApplicationDataXmlAsync(msg, colMimeSupport, bodyPrefs, blobStore, ct, easVersion);

                var op = "Add";

                // Without item state, Change is chosen only on an incremental sync for a message
                // with ModSeq above 1, non-default flags, created over three seconds ago and over
                // two seconds before its InternalDateUtc; everything else is Add.
                if (sinceModSeq > 0 && msg.ModSeq > 1

                    && msg.CreatedAtUtc < DateTimeOffset.UtcNow.AddSeconds(-3) && msg.Flags != default)

                {

                    op = msg.CreatedAtUtc < msg.InternalDateUtc.AddSeconds(-2) ? "Change" : "Add";

                }

                // With item state the heuristic is overridden: an id new to known is Add, one
                // already present is Change.
                if (known is not null)

                    op = known.Add(msg.Id.ToString("N")) ? "Add" : "Change";

                var cmd = new XElement(ns + op, new XElement(ns + "ServerId", msg.Id.ToString("N")),

                    body);

                budget.Charge(cmd);

                commands.Add(cmd);

            }

            // Only a complete window lifts the cursor to the highest listed ModSeq and the
            // snapshot HighestModSeq, so messages outside the date cutoff are passed over for
            // good.
            if (!windowTruncated && messages.Count > 0) maxModSeq = Math.Max(maxModSeq,

                messages.Max(m => m.ModSeq));

            if (!windowTruncated) maxModSeq = Math.Max(maxModSeq, mailbox.HighestModSeq);

        }

        else

        {

            // With getChanges false no items are sent, but the cursor still jumps to the highest
            // listed ModSeq.
            if (messages.Count > 0) maxModSeq = Math.Max(maxModSeq, messages.Max(m => m.ModSeq));

        }

        // Children follow the order SyncKey, CollectionId, Status, then Responses, MoreAvailable
        // and Commands when each is present.
        var syncCol = new XElement(ns + "Collection",

            new XElement(ns + "SyncKey", FormatSyncKey(maxModSeq, filterType, true)),

            new XElement(ns + "CollectionId", collectionId),

            new XElement(ns + "Status", "1"));

        if (syncResp.HasElements)

            syncCol.Add(syncResp);

        if (windowTruncated)

            syncCol.Add(new XElement(ns + "MoreAvailable"));

        if (commands.HasElements)

            syncCol.Add(commands);

        // A truncated window records no cursor, so only complete syncs update the issued cursor.
        if (!windowTruncated) RecordIssuedCursor(user, collectionId, maxModSeq);

        if (statePersist && known is not null)

        {

            // Both keys are saved: the client's key with its loaded set and the new key with the
            // updated known set.
            await state!.SaveAsync(user.Id, liveDev, collectionId, clientSyncKey, stateKnown ?? known,

                FormatSyncKey(maxModSeq, filterType, true), known, ct);

        }

        return syncCol;

    }

    #endregion

}
