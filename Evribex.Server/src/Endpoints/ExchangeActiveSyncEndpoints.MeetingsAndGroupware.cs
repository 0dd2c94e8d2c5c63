/*
 * Applies ActiveSync client changes to calendar, task, note and contact items stored as DAV
 * resources, and derives the conversation data and body choice used for mail sync. Each write path
 * reads the stored item and applies the EAS ApplicationData to a parsed copy. It then checks
 * storage limits before saving and records the size change afterwards. For calendar changes, a
 * meeting-mail plan is built from an unmodified snapshot before the save, and mail is sent only
 * after the save succeeds. Each mail and receipt helper reads its services from the ambient
 * CurrentEas context and quietly does nothing when the context or a service is missing.
 */
using System.Xml.Linq;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.ActiveSync;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Contacts;
using Evribex.Protocols.Notes;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static partial class ExchangeActiveSyncEndpoints
{
    /// <summary>
    /// Changes or deletes one occurrence of a recurring event, identified by the server id and the
    /// raw instance time. It returns false when the item is missing or soft-deleted, when the
    /// instance time cannot be parsed, or when the stored data has no master event.
    /// </summary>
    private static async Task<bool> ApplyEasOccurrenceAsync(
        Principal owner,
        DavCollection col,
        string serverId,
        string instanceRaw,
        XElement? appData,
        IMailStore store,
        IMailEventBus eventBus,
        CancellationToken ct)
    {
        var existing = await store.GetDavItemByHrefAsync(col.Id, serverId, ct);
        if (existing is not { DeletedAtUtc: null } || EasCalendarMapper.ParseUtc(instanceRaw) is not { } instanceUtc)
            return false;

        // The data is parsed twice: cal is modified, while before stays untouched for the attendee
        // lookup, the meeting-mail diff and the cancellation, which need the occurrence as it was.
        var cal = CalendarObject.Parse(existing.RawData);
        var before = CalendarObject.Parse(existing.RawData);
        if (cal?.Master is null || before is null) return false;

        var rid = EasCalendarMapper.OccurrenceId(cal, instanceUtc);
        // Null ApplicationData means the client deleted just this instance.
        if (appData is null)
        {
            // Delete one occurrence only → EXDATE on master.
            cal.AddExDate(rid);
            // Attendees come from the snapshot's override for this occurrence if one exists,
            // otherwise from its master, so an override's own attendee list is honoured.
            var people = CalendarEventFields.GetAttendees(before.FindOverride(rid) ?? before.Master);
            var organizerDelOcc = await IsMeetingOrganizerAsync(owner, cal);
            // SEQUENCE is raised only when the owner organizes a meeting that has attendees; a
            // private appointment keeps its sequence.
            if (organizerDelOcc && people.Count > 0)
                CalendarEventFields.SetSequence(cal.Master, CalendarEventFields.GetSequence(cal.Master) + 1);
            cal.Master.Set("DTSTAMP", ICalDateTime.Utc(DateTimeOffset.UtcNow).Format());
            await CalendarStore.SaveAsync(store, eventBus, col, owner.Id, existing, existing.HrefName, cal, ct);
            // The cancellation is built from the pre-delete snapshot, in which the excluded
            // occurrence still exists.
            await SendMeetingCancelOnDeleteAsync(owner, before, rid, store, ct);
            return true;
        }

        // Null is passed instead of the extracted text when no Body element was sent, so a missing
        // Body is kept distinct from an empty one.
        var hasBody = appData.Elements().Any(e => e.Name.LocalName == "Body");
        var bodyText = ExtractEasBodyText(appData);
        EasCalendarMapper.ApplyOccurrenceFromEas(appData, cal, instanceUtc, hasBody ? bodyText : null);
        // Throws EasDavLimitException before anything is saved if the new size breaks a limit.
        await EnsureEasDavLimitsAsync(store, owner, col.Id, existing, cal.ToIcs().Length, ct);
        // The plan must be computed before the save, while before and cal still differ.
        var plan = await PlanMeetingMailAsync(owner, before, cal, rid, ct);
        var savedOcc = await CalendarStore.SaveAsync(store, eventBus, col, owner.Id, existing, existing.HrefName, cal, ct);
        // Records the change in stored size, e.g. 1200 stored and 1350 saved records +150.
        DavResourceLimits.Record(owner.Id, savedOcc.RawData.Length - existing.RawData.Length);
        if (plan is not null)
            await SendMeetingMailAsync(owner, cal, plan, store, ct);
        return true;
    }

    /// <summary>Lesebestätigung nach dem Lesen auf dem Gerät senden.</summary>
    private static async Task SendReadReceiptForDeviceReadAsync(Principal user, Guid messageId, CancellationToken ct)
    {
        // With no ActiveSync context, or when the user has turned receipts off for EAS, nothing is
        // sent.
        var ctx = CurrentEas.Value;
        if (ctx is null) return;

        var profile = ctx.Service<WebmailUserSettingsService>();
        if (profile is null || profile.Get(user.Id).EasSuppressReadReceipts) return;

        var prefs = ctx.Service<WebmailReadingPreferencesService>();
        // Only the "always" policy sends automatically; any other value, or a missing service,
        // stops here.
        if (prefs?.Get(user.Id).ReceiptPolicy != "always") return;

        var svc = ctx.Service<MessageReceiptService>();
        if (svc is null) return;

        try
        {
            // An empty or missing language falls back to "de".
            var lang = profile.Get(user.Id).Language is { Length: > 0 } l ? l : "de";
            await svc.HandleAsync(user, messageId, "auto", lang, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The calendar service may be absent from the context and is passed on as is; the call cannot
    /// be cancelled.
    /// </summary>
    private static Task<bool> IsMeetingOrganizerAsync(Principal owner, CalendarObject cal)
        => MeetingNotifications.IsOrganizerAsync(CurrentEas.Value?.Service<CalendarService>(), owner, cal, CancellationToken.None);

    /// <summary>Meeting-Mail vor dem Speichern vorbereiten.</summary>
    private static async Task<MeetingMailPlan?> PlanMeetingMailAsync(
        Principal owner,
        CalendarObject before,
        CalendarObject after,
        DateTimeOffset? recurrenceId,
        CancellationToken ct)
    {
        var ctx = CurrentEas.Value;
        // Meeting mail is planned only when the negotiated EAS version value is 160 or higher;
        // below that, and without a calendar service, the result is null.
        if (ctx is null || ctx.EasVersion < 160) return null;
        var calSvc = ctx.Service<CalendarService>();
        if (calSvc is null) return null;
        return await MeetingNotifications.PlanAsync(calSvc, owner, before, after, recurrenceId, ct);
    }

    /// <summary>Mail-Kontext für Meeting-Versand (BaseUrl/Sprache/TZ).</summary>
    private static async Task<CalendarMailContext> MeetingMailContextAsync(
        CalendarObject cal,
        IMailStore store,
        CancellationToken ct)
    {
        // Without an ActiveSync context the base URL stays empty rather than being resolved.
        var http = CurrentEas.Value;
        var baseUrl = http is not null
            ? await PublicBaseUrlGuard.ResolveAsync(http.Http, store, ct)
            : string.Empty;
        // The time zone is the master's TZID when there is one, otherwise "Europe/Berlin"; the
        // language is always "de".
        var tz = cal.Master is { } m && cal.GetTzId(m) is { } id ? id : "Europe/Berlin";
        return new CalendarMailContext(baseUrl, "de", tz);
    }

    /// <summary>
    /// Not gated on the EAS version itself; callers only reach it with a plan, which
    /// PlanMeetingMailAsync returns only for a version of 160 or higher.
    /// </summary>
    private static async Task SendMeetingMailAsync(
        Principal owner,
        CalendarObject cal,
        MeetingMailPlan plan,
        IMailStore store,
        CancellationToken ct)
    {
        var mailer = CurrentEas.Value?.Service<CalendarInvitationMailer>();
        if (mailer is null) return;

        await MeetingNotifications.SendAsync(
            mailer, owner, cal, plan,
            await MeetingMailContextAsync(cal, store, ct), ct,
            CurrentEas.Value?.User);
    }

    /// <summary>Absage-Mail beim Löschen eines Termins.</summary>
    private static async Task SendMeetingCancelOnDeleteAsync(
        Principal owner,
        CalendarObject cal,
        DateTimeOffset? rid,
        IMailStore store,
        CancellationToken ct)
    {
        var ctx = CurrentEas.Value;
        // Uses the same version gate as the planning step, and needs both the mailer and the
        // calendar service.
        if (ctx is null || ctx.EasVersion < 160) return;
        var mailer = ctx.Service<CalendarInvitationMailer>();
        var calSvc = ctx.Service<CalendarService>();
        if (mailer is null || calSvc is null) return;

        await MeetingNotifications.SendCancelOnDeleteAsync(
            calSvc, mailer, owner, cal, rid,
            await MeetingMailContextAsync(cal, store, ct), ct,
            ctx.User);
    }

    /// <summary>
    /// Href aus der UID im ApplicationData ableiten.
    /// </summary>
    private static string? EasCalendarHrefFromUid(XElement appData)
    {
        // Without a UID no href is derived, and the caller falls back to its own slug.
        var uid = GetLocalVal(appData, "UID");
        if (string.IsNullOrEmpty(uid)) return null;
        return SanitizeHrefStem(uid) + ".ics";
    }

    /// <summary>
    /// Maps a limit violation to an EAS status: TooManyItems throws with "6", and every other
    /// violation throws with "9". Chars is the length of the serialized text in characters.
    /// </summary>
    private static async Task EnsureEasDavLimitsAsync(IMailStore store, Principal owner, Guid collectionId,
        DavResourceItem? existing, long chars, CancellationToken ct)
    {
        var viol = await DavResourceLimits.CheckPutAsync(store, owner, collectionId, existing, chars, ct);
        if (viol == DavLimitViolation.TooManyItems)
            throw new EasDavLimitException("6");
        if (viol != DavLimitViolation.None)
            throw new EasDavLimitException("9");
    }

    /// <summary>
    /// Creates or updates one groupware item and returns the stored record. Notes, Tasks and
    /// Calendar each have a branch, and every other kind is stored as a vCard contact. An existing
    /// server id selects the item to update; without one, a new identifier is generated.
    /// </summary>
    private static async Task<DavResourceItem?> ApplyEasGroupwareUpsertAsync(
        Principal user,
        DavCollection col,
        DavCollectionKind kind,
        string? existingServerId,
        XElement? appData,
        IMailStore store,
        IBlobStore blobStore,
        IMailEventBus eventBus,
        CancellationToken ct)
    {
        var bodyText = ExtractEasBodyText(appData);
        if (kind == DavCollectionKind.Notes)
        {
            var subject = GetLocalVal(appData, "Subject");
            // Only the first Category anywhere under ApplicationData is used, trimmed, or an empty
            // string if there is none.
            var category = appData.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "Category")?.Value?.Trim() ?? string.Empty;
            // A null slug tells the bridge to create a new note, while an existing server id is
            // reduced to its file name without extension.
            var noteSlug = !string.IsNullOrWhiteSpace(existingServerId)
                ? Path.GetFileNameWithoutExtension(existingServerId)
                : null;
            return await AppleImapNotesBridge.UpsertUnifiedNoteAsync(
                user,
                noteSlug,
                subject,
                bodyText,
                category,
                store,
                blobStore,
                eventBus,
                ct);
        }

        if (kind == DavCollectionKind.Tasks)
        {
            // New tasks get a time-ordered GUID slug with the "@evribex" suffix, e.g. "<32
            // hex>@evribex", and the href "<32 hex>@evribex.ics".
            var tSlug = !string.IsNullOrWhiteSpace(existingServerId)
                ? Path.GetFileNameWithoutExtension(existingServerId)
                : $"{Guid.CreateVersion7():N}@evribex";
            var href = !string.IsNullOrWhiteSpace(existingServerId) ? existingServerId : tSlug + ".ics";
            var existingTask = await store.GetDavItemByHrefAsync(col.Id, href, ct);
            // A soft-deleted item at this href is treated as absent, so the write recreates it
            // under the same href.
            if (existingTask?.DeletedAtUtc is not null) existingTask = null;

            var hasBody = appData.Elements().Any(e => e.Name.LocalName == "Body");
            // The stored UID wins when it is non-empty, otherwise the slug becomes the UID; the
            // existing ICS is passed in so the mapper can build on it.
            var mapped = EasTaskMapper.ApplyFromEas(appData, existingTask?.RawData, existingTask?.Uid?.Length > 0 ? existingTask.Uid : tSlug, hasBody ? bodyText : null);
            await EnsureEasDavLimitsAsync(store, user, col.Id, existingTask, mapped.Ics.Length, ct);

            var (_, saved) = await store.PutDavItemAsync(new DavResourceItem
            {
                Id = existingTask?.Id ?? Guid.CreateVersion7(),
                CollectionId = col.Id,
                PrincipalId = user.Id,
                HrefName = href,
                Uid = mapped.Uid,
                ETag = "\"pending\"",
                ContentType = "text/calendar; charset=utf-8",
                RawData = mapped.Ics,
                Summary = mapped.Summary,
                SecondaryText = mapped.Description,
                StartUtc = mapped.StartUtc,
                EndUtc = mapped.DueUtc,
            }, null, false, ct);
            // The size delta is measured on the mapped ICS, with zero as the old size for a new
            // task.
            DavResourceLimits.Record(user.Id, mapped.Ics.Length - (existingTask?.RawData.Length ?? 0));
            eventBus.Publish(new GroupwareChangedEvent(user.Id, DavCollectionKind.Tasks, col.Slug));
            return saved;
        }

        if (kind == DavCollectionKind.Calendar)
        {
            // The slug is chosen in order from the client's UID, the existing server id stem, or a
            // new GUID slug.
            var slug = GetLocalVal(appData, "UID");
            if (string.IsNullOrWhiteSpace(slug))
                slug = !string.IsNullOrWhiteSpace(existingServerId)
                    ? Path.GetFileNameWithoutExtension(existingServerId)
                    : $"{Guid.CreateVersion7():N}@evribex";

            // For a new event the href comes from the UID; an update keeps the client's server id.
            var href = string.IsNullOrWhiteSpace(existingServerId)
                ? EasCalendarHrefFromUid(appData) ?? SanitizeHrefStem(slug) + ".ics"
                : existingServerId;

            var existing = await store.GetDavItemByHrefAsync(col.Id, href, ct);
            if (existing?.DeletedAtUtc is not null) existing = null;
            // A new event whose UID only shares its href with another event gets an href of its own.
            if (string.IsNullOrWhiteSpace(existingServerId) && existing is not null && existing.Uid != slug)
            {
                href = $"{Guid.CreateVersion7():N}.ics";
                existing = null;
            }

            // A new calendar is created when there is no item or its data cannot be parsed.
            var cal = (existing is not null ? CalendarObject.Parse(existing.RawData) : null)
                ?? CalendarObject.Create("-//garnonia GmbH//evribex Calendar 1.3//DE");

            // An existing event keeps its stored UID even if the client sends another one.
            if (cal.Master is not null)
                slug = cal.Uid;

            var hasBody = appData.Elements().Any(e => e.Name.LocalName == "Body");
            // Null for a new event, so the meeting plan sees it as having no previous state.
            var beforeEvent = existing is null
                ? null
                : CalendarObject.Parse(existing.RawData);
            EasCalendarMapper.ApplyFromEas(appData, cal, slug, user.Name, user.DisplayName, hasBody ? bodyText : null);
            // DTSTAMP and LAST-MODIFIED are both set to the current UTC time on every write.
            cal.Master.Set("DTSTAMP", ICalDateTime.Utc(DateTimeOffset.UtcNow).Format());
            cal.Master.Set("LAST-MODIFIED", ICalDateTime.Utc(DateTimeOffset.UtcNow).Format());
            // The limit is checked against the full serialized ICS, including the new timestamps.
            await EnsureEasDavLimitsAsync(store, user, col.Id, existing, cal.ToIcs().Length, ct);
            var mailPlan = await PlanMeetingMailAsync(user, beforeEvent!, cal, null, ct);
            var savedEvent = await CalendarStore.SaveAsync(store, eventBus, col, user.Id, existing, href, cal, ct);
            DavResourceLimits.Record(user.Id, savedEvent.RawData.Length - (existing?.RawData.Length ?? 0));

            if (mailPlan is not null)
                await SendMeetingMailAsync(user, cal, mailPlan, store, ct);

            return savedEvent;
        }

        // Contacts take their UID from the server id stem, or from a new GUID in "N" format.
        var cardUid = !string.IsNullOrWhiteSpace(existingServerId)
            ? Path.GetFileNameWithoutExtension(existingServerId)
            : Guid.CreateVersion7().ToString("N");
        var cardHref = !string.IsNullOrWhiteSpace(existingServerId)
            ? existingServerId
            : SanitizeHrefStem(cardUid) + ".vcf";
        var existingCard = await store.GetDavItemByHrefAsync(col.Id, cardHref, ct);
        if (existingCard?.DeletedAtUtc is not null) existingCard = null;
        var contact = existingCard is not null
            ? VCardContact.Parse(existingCard.RawData)
            : new VCardContact();
        // A UID already inside the vCard is kept; otherwise the stored record's UID, then the
        // generated one, is used.
        if (string.IsNullOrWhiteSpace(contact.Uid))
            contact.Uid = existingCard?.Uid ?? cardUid;

        var hasContactBody = appData.Elements().Any(e => e.Name.LocalName == "Body");
        EasContactMapper.ApplyFromEas(appData, contact, hasContactBody ? bodyText : null);
        // A contact without a display name gets the full name "Kontakt" so the summary is never
        // blank.
        if (string.IsNullOrWhiteSpace(contact.DisplayName)) contact.FullName = "Kontakt";

        // Joins the first email, the organization and the first phone, skipping empty parts; a
        // contact with only an email and a phone gives "email · phone".
        var secondary = string.Join(" · ", new[]
        {
            contact.Emails.FirstOrDefault()?.Value, contact.Organization,
            contact.Phones.FirstOrDefault()?.Value,
        }.Where(s => !string.IsNullOrEmpty(s)));

        // The old raw vCard is passed in so that the serializer can build on the stored card.
        var cardRaw = contact.ToVCard(existingCard?.RawData, "-//Evribex//EAS CardDAV 1.3//DE");
        await EnsureEasDavLimitsAsync(store, user, col.Id, existingCard, cardRaw.Length, ct);
        var (_, savedCard) = await store.PutDavItemAsync(new DavResourceItem
        {
            Id = existingCard?.Id ?? Guid.CreateVersion7(),
            CollectionId = col.Id,
            PrincipalId = user.Id,
            HrefName = cardHref,
            Uid = contact.Uid,
            ETag = "\"pending\"",
            ContentType = "text/vcard; charset=utf-8",
            RawData = cardRaw,
            Summary = contact.DisplayName,
            SecondaryText = secondary,
        }, null, false, ct);
        DavResourceLimits.Record(user.Id, cardRaw.Length - (existingCard?.RawData.Length ?? 0));
        eventBus.Publish(new GroupwareChangedEvent(user.Id, DavCollectionKind.Addressbook, col.Slug));
        return savedCard;
    }

    /// <summary>
    /// Returns a 16-byte conversation id and a conversation index. They are taken from a
    /// Thread-Index header when it decodes to at least 22 bytes, and otherwise derived from a hash
    /// and the message's internal date.
    /// </summary>
    private static (byte[] conversationId, byte[]? conversationIndex) ComputeConversationIdAndIndex(
        MailMessageMeta meta,
        string? threadTopic,
        string? threadIndexHeader,
        string? rootThreadRef)
    {
        if (!string.IsNullOrWhiteSpace(threadIndexHeader))
        {
            try
            {
                var raw = Convert.FromBase64String(threadIndexHeader);
                if (raw.Length >= 22)
                {
                    // Bytes 6 to 21 form the id, bytes 1 to 5 start the index, and any bytes from
                    // 22 on are appended; a 27-byte header gives a 10-byte index.
                    var cid = raw[6..22];
                    var deltaLen = raw.Length - 22;
                    var threadIndex = new byte[5 + deltaLen];
                    Buffer.BlockCopy(raw, 1, threadIndex, 0, 5);
                    if (deltaLen > 0)
                        Buffer.BlockCopy(raw, 22, threadIndex, 5, deltaLen);
                    return (cid, threadIndex);
                }
            }
            catch
            {
            }
        }

        // The key prefers the trimmed, lower-cased root reference, then the lower-cased topic,
        // both scoped to the principal; a message with neither gets a conversation of its own.
        var key = !string.IsNullOrWhiteSpace(rootThreadRef)
            ? $"eas-ref:{meta.PrincipalId:N}:{rootThreadRef.Trim().ToLowerInvariant()}"
            : !string.IsNullOrWhiteSpace(threadTopic)
                ? $"eas-topic:{meta.PrincipalId:N}:{threadTopic.ToLowerInvariant()}"
                : $"eas-msg:{meta.Id:N}";

        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key));
        var conversationId = hash[..16];
        var fileTime = meta.InternalDateUtc.UtcDateTime.ToFileTimeUtc();
        var ft64 = (ulong)fileTime;
        // Keeps 39 bits of the FILETIME above its low 16 bits; 0x0123456789ABCDEF becomes
        // 0x23456789AB and is written big-endian as 23 45 67 89 AB.
        var high5 = (ft64 >> 16) & 0x7FFFFFFFFFUL;
        var index = new byte[5]
        {
            (byte)((high5 >> 32) & 0x7FUL),
            (byte)((high5 >> 24) & 0xFFUL),
            (byte)((high5 >> 16) & 0xFFUL),
            (byte)((high5 >> 8) & 0xFFUL),
            (byte)(high5 & 0xFFUL),
        };
        return (conversationId, index);
    }

    /// <summary>
    /// Picks the body preference to honour and returns the body text and type string to send. With
    /// no preferences, or none left after filtering, it falls back to type 1 with the plain text.
    /// </summary>
    private static (EasBodyPreference selectedPref, string bodyText, string typeValue) SelectBodyForPreferences(
        IReadOnlyList<EasBodyPreference> prefs,
        int mimeSupport,
        bool isSmime,
        string plainFallback,
        string htmlText,
        string rawMimeText)
    {
        if (prefs.Count == 0)
            return (new EasBodyPreference(1, null, false, null), plainFallback, "1");

        // A type 4 preference survives only if mimeSupport is non-zero; with mimeSupport 1 it also
        // needs an S/MIME message or a request made only of type 4 preferences.
        var filtered = prefs
            .Where(p => p.Type != 4
                || mimeSupport != 0
                    && (mimeSupport != 1 || isSmime || prefs.All(x => x.Type == 4)))
            .ToList();
        if (filtered.Count == 0)
            return (new EasBodyPreference(1, null, false, null), plainFallback, "1");

        // The ordering is stable: type 4 with raw MIME ranks first, type 2 with HTML second, and
        // everything else keeps the client's order.
        var ranked = filtered
            .OrderBy(x => x.Type switch
            {
                2 when !string.IsNullOrEmpty(htmlText) => 1,
                4 when !string.IsNullOrEmpty(rawMimeText) => 0,
                _ => 2,
            })
            .Select(x => x)
            .ToList();

        foreach (var candidate in ranked)
        {
            var (candidateBody, candidateType) = ResolveBodyForType(candidate.Type, plainFallback, htmlText, rawMimeText);
            // An all-or-none candidate whose UTF-8 size exceeds its truncation size is skipped
            // while other candidates exist; for example, 500 bytes of HTML with a limit of 100
            // moves on to the next preference.
            if (candidate.AllOrNone && candidate.TruncationSize is { } lim
                && System.Text.Encoding.UTF8.GetByteCount(candidateBody) > lim
                && ranked.Count > 1)
                continue;
            return (candidate, candidateBody, candidateType);
        }

        // If every candidate was skipped, the top-ranked one is sent anyway.
        var fallback = ranked[0];
        var (b, t) = ResolveBodyForType(fallback.Type, plainFallback, htmlText, rawMimeText);
        return (fallback, b, t);
    }
}
