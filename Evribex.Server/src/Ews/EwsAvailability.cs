/*
 * Answers the availability, out-of-office and address-book operations, each method taking the
 * request element plus an EwsContext and returning the response element. Free/busy comes from
 * CalendarService, is read back through its JSON shape and becomes one view per mailbox, with
 * MergedString encoding the merged slot string. Out-of-office state is split: enablement, dates
 * and the plain body sit on the principal via the ActiveSync patch path, while HTML bodies and
 * external-reply options sit in webmail auto-reply preferences. Get reads both stores; Set patches
 * the principal, recompiles its Sieve script, then updates preferences. Name resolution, list
 * expansion, time zones and id conversion use the directory, DAV store and helpers.
 */
using System.Text.Json;
using System.Xml.Linq;
using Evribex.Core.Domain;
using Evribex.Protocols.Contacts;
using Evribex.Protocols.Ews;
using Evribex.Security.Webmail;
using Evribex.Server.Endpoints;
using Evribex.Server.Services;
using Evribex.Storage.Postgres;

namespace Evribex.Server.Ews;

/// <summary>Availability, out-of-office and the address book questions (GetUserAvailability,
/// GetUserOofSettings / SetUserOofSettings, ResolveNames, ExpandDL, GetServerTimeZones,
/// ConvertId).</summary>
public static class EwsAvailability
{
    /// <summary>
    /// Wrapper elements such as responses and response messages are built in M, and the data inside
    /// them (views, settings, mailboxes) in T.
    /// </summary>
    private static readonly XNamespace T = EwsXml.T, M = EwsXml.M;

    // GetUserAvailability
    public static async Task<XElement> GetUserAvailabilityAsync(EwsContext ctx, XElement req)
    {
        var cal = ctx.Service<CalendarService>();
        var tzEl = EwsXml.Child(req, "TimeZone");
        // The request TimeZone both interprets the window times and formats event times back; it
        // may be absent, which is handled again when WorkingHours is written.
        var zone = EwsTimeZones.FromSerializable(tzEl);
        var opts = EwsXml.Child(req, "FreeBusyViewOptions");
        var window = EwsXml.Child(opts, "TimeWindow");
        // A missing or unparseable start falls back to today's date, and a missing end to one day
        // after the start.
        var from = EwsXml.ParseDateTime(EwsXml.Val(window, "StartTime"), zone) ?? DateTimeOffset.UtcNow.Date;
        var to = EwsXml.ParseDateTime(EwsXml.Val(window, "EndTime"), zone) ?? from.AddDays(1);
        // An inverted or empty window becomes one day, and anything longer than 42 days is cut to
        // 42; for example, 1 March to 30 April ends at 12 April.
        if (to <= from) to = from.AddDays(1);
        if (to - from > TimeSpan.FromDays(42)) to = from.AddDays(42);
        // Merge interval in minutes, clamped to 5..1440 and defaulting to 30 when absent or not a
        // number. With the 42-day cap, this bounds the merged string at 42*24*60/5 = 12096 slots,
        // the same bound MergedString clamps to.
        var interval = int.TryParse(EwsXml.Val(opts, "MergedFreeBusyIntervalInMinutes"), out var iv)
            ? Math.Clamp(iv, 5, 1440) : 30;
        var requested = EwsXml.Val(opts, "RequestedView");
        var rv = requested is { Length: > 0 } ? requested : "FreeBusy";
        // "MergedOnly" keeps its name and "None" stays None. Any other name ending in "Merged"
        // (such as "DetailedMerged") answers as FreeBusyMerged, and the rest as FreeBusy. merged
        // is also true for MergedOnly, so that view gets a merged string too.
        var merged = rv.EndsWith("Merged", StringComparison.Ordinal) || rv == "MergedOnly";
        var viewType = rv switch
        {
            "MergedOnly" => "MergedOnly",
            "None" => "None",
            _ => merged ? "FreeBusyMerged" : "FreeBusy",
        };

        // Only the first 100 mailboxes are answered. Addresses are trimmed and lower-cased to
        // match the lookup below. Entries without '@' stay in the list but are never queried, so
        // they get the not-found response in their request position.
        var mailboxes = EwsXml.Children(EwsXml.Child(req, "MailboxDataArray"), "MailboxData")
            .Take(100).ToList();
        var emails = mailboxes.Select(m => EwsXml.Val(EwsXml.Child(m, "Email"), "Address").Trim().ToLowerInvariant()).ToList();

        // The own calendars stand behind the publication gate; addresses outside the
        // tenant deliver nothing and are reported as not found.
        var result = await cal.FreeBusyAsync(ctx.User,
            emails.Where(e => e.Contains('@')).ToList(), from, to, ctx.Ct);
        // The result is read through its serialized JSON form, so the property names looked up
        // here and below ("people", "email", "status", "busy", "startUtc", "endUtc", "showAs")
        // must match how that result type serializes.
        var doc = JsonSerializer.SerializeToElement<object>(result);
        var people = doc.GetProperty("people").EnumerateArray()
            .ToDictionary(p => p.GetProperty("email").GetString() ?? string.Empty, p => p,
                StringComparer.OrdinalIgnoreCase);

        var array = new XElement(M + "FreeBusyResponseArray");
        // One response per requested address, in request order, with duplicates answered again.
        foreach (var email in emails)
        {
            // An address missing from the result, or with any status other than "ok", gets an
            // Error response with a None view instead of failing the whole request.
            if (!people.TryGetValue(email, out var person) || person.GetProperty("status").GetString() != "ok")
            {
                array.Add(new XElement(M + "FreeBusyResponse",
                    new XElement(M + "ResponseMessage", new XAttribute("ResponseClass", "Error"),
                        new XElement(M + "MessageText", "No free/busy information is available for this mailbox."),
                        new XElement(M + "ResponseCode", "ErrorMailRecipientNotFound"),
                        new XElement(M + "DescriptiveLinkKey", "0")),
                    new XElement(M + "FreeBusyView", new XElement(T + "FreeBusyViewType", "None"))));
                continue;
            }
            // A busy entry without showAs counts as busy, and periods are sorted by start so the
            // event array lists them chronologically.
            var busy = person.GetProperty("busy").EnumerateArray()
                .Select(b => (
                    Start: b.GetProperty("startUtc").GetDateTimeOffset(),
                    End: b.GetProperty("endUtc").GetDateTimeOffset(),
                    Show: b.GetProperty("showAs").GetString() ?? "busy"))
                .OrderBy(b => b.Start).ToList();
            var view = new XElement(M + "FreeBusyView",
                new XElement(T + "FreeBusyViewType", viewType));

            if (merged)
            {
                view.Add(new XElement(T + "MergedFreeBusy", MergedString(busy, from, to, interval)));
            }
            // Every view except MergedOnly carries the individual events, with times rendered in
            // the request time zone.
            if (viewType != "MergedOnly")
            {
                view.Add(new XElement(T + "CalendarEventArray",
                    busy.Select(b => new XElement(T + "CalendarEvent",
                        new XElement(T + "StartTime", EwsTimeZones.FormatLocal(b.Start, zone)),
                        new XElement(T + "EndTime", EwsTimeZones.FormatLocal(b.End, zone)),
                        new XElement(T + "BusyType", BusyType(b.Show))))));
            }
            // Working hours are fixed at Monday to Friday, minutes 480 to 1020 (08:00 to 17:00).
            // They use the request's time zone, copied element by element, or a zero bias when the
            // request sent none.
            view.Add(new XElement(T + "WorkingHours",
                tzEl == null
                    ? new XElement(T + "TimeZone", new XElement(T + "Bias", "0"))
                    : new XElement(T + "TimeZone", tzEl.Elements()),
                new XElement(T + "WorkingPeriodArray",
                    new XElement(T + "WorkingPeriod",
                        new XElement(T + "DayOfWeek", "Monday Tuesday Wednesday Thursday Friday"),
                        new XElement(T + "StartTimeInMinutes", "480"),
                        new XElement(T + "EndTimeInMinutes", "1020")))));
            array.Add(new XElement(M + "FreeBusyResponse",
                new XElement(M + "ResponseMessage", new XAttribute("ResponseClass", "Success"),
                    new XElement(M + "ResponseCode", "NoError")),
                view));
        }
        return new XElement(M + "GetUserAvailabilityResponse", array);
    }

    /// <summary>
    /// Unknown show-as values fall to Busy, matching the '2' that MergedString gives them.
    /// </summary>
    private static string BusyType(string showAs) => showAs switch
    {
        "tentative" => "Tentative",
        "oof" => "OOF",
        "workingElsewhere" => "WorkingElsewhere",
        "free" => "Free",
        _ => "Busy",
    };

    /// <summary>The merged-free-busy run string: one character per slot starting at the
    /// window start, '0' free, '1' tentative, '2' busy, '3' OOF, '4' working elsewhere.
    /// A slot takes the "busiest" overlapping busy period.</summary>
    public static string MergedString(IReadOnlyList<(DateTimeOffset Start, DateTimeOffset End, string ShowAs)> busy,
        DateTimeOffset from, DateTimeOffset to, int intervalMinutes)
    {
        // The rank decides which status wins a slot: OOF 4, busy 3, working elsewhere 2, tentative
        // 1, free 0. A "free" period never changes a slot, because rank 0 is not greater than any
        // rank.
        int Rank(char k) => k switch { '3' => 4, '2' => 3, '4' => 2, '1' => 1, _ => 0 };
        // Window length divided by the interval, rounded up and kept between 1 and 12096. For
        // example, 09:00 to 11:00 at 30 minutes gives 4 slots, while 09:00 to 10:10 gives 3, with
        // the last slot running past the window end.
        var slots = Math.Clamp((int)Math.Ceiling((to - from).TotalMinutes / intervalMinutes), 1, 42 * 24 * 12);
        var chars = new char[slots];
        Array.Fill(chars, '0');
        foreach (var b in busy)
        {
            var c = b.ShowAs switch
            {
                "tentative" => '1',
                "oof" => '3',
                "workingElsewhere" => '4',
                "free" => '0',
                _ => '2',
            };
            // Each slot [s, s+interval) is tested for overlap, and touching ends do not count.
            // With 4 slots from 09:00, busy 09:15-09:45 marks slots 0 and 1 as '2'. Tentative
            // 09:00-10:30 cannot lower those and marks slot 2 as '1'. Slot 3 starts at 10:30,
            // which that end does not exceed, so the result is "2210". Cost grows with periods
            // times slots.
            for (var i = 0; i < slots; i++)
            {
                var s = from.AddMinutes(intervalMinutes * i);
                if (b.Start < s.AddMinutes(intervalMinutes) && b.End > s && Rank(c) > Rank(chars[i])) chars[i] = c;
            }
        }
        return new string(chars);
    }

    // GetUserOofSettings / SetUserOofSettings — Vacation on the own principal; the
    // external reply (audience, body) under webmail user preferences. Both go
    // through the ActiveSync store path.
    public static async Task<XElement> GetUserOofSettingsAsync(EwsContext ctx, XElement req)
    {
        // Only the caller's own mailbox may be read; any other resolved owner gets
        // ErrorAccessDenied inside an otherwise normal response element.
        var owner = await EwsFolders.ResolveMailboxOwnerAsync(ctx, EwsXml.Child(req, "Mailbox"));
        if (owner.Id != ctx.User.Id)
        {
            return new XElement(M + "GetUserOofSettingsResponse",
                ResponseMessage("ErrorAccessDenied", "Out-of-office settings can only be read for the own mailbox."));
        }
        var user = ctx.User;
        // Scheduled means enabled with either bound set; enabled with no bounds is Enabled.
        var oof = user.VacationEnabled
            ? (user.VacationStartsAtUtc is not null || user.VacationExpiresAtUtc is not null ? "Scheduled" : "Enabled")
            : "Disabled";
        // Missing bounds are filled only for the Duration element: the start defaults to today's
        // date and the end to one day after the start.
        var start = user.VacationStartsAtUtc ?? DateTimeOffset.UtcNow.Date;
        var end = user.VacationExpiresAtUtc ?? start.AddDays(1);
        // If the preferences service is not registered, a freshly constructed AutoReplyExtras
        // supplies the reply options.
        var extras = ctx.OptionalService<WebmailUserSettingsService>()?.GetAutoReply(user.Id) ?? new AutoReplyExtras();
        // The internal reply prefers the stored HTML and otherwise uses the principal's plain
        // vacation body.
        var internalText = !string.IsNullOrWhiteSpace(extras.InternalHtml) ? extras.InternalHtml : user.VacationBody;
        // Mode "same" repeats the internal reply. Otherwise the first non-blank of external HTML,
        // then external plain body, is used, with the internal reply as the last resort.
        var externalText = extras.ExternalMode == "same"
            ? internalText
            : !string.IsNullOrWhiteSpace(extras.ExternalHtml) ? extras.ExternalHtml
            : !string.IsNullOrWhiteSpace(extras.ExternalBody) ? extras.ExternalBody : internalText;

        // ExternalAudience is derived from the stored mode and audience, and AllowExternalOof is
        // All in every success answer from this method.
        return new XElement(M + "GetUserOofSettingsResponse", ResponseMessage(null, null),
            new XElement(T + "OofSettings",
                new XElement(T + "OofState", oof),
                new XElement(T + "ExternalAudience", ExternalAudienceOf(extras)),
                new XElement(T + "Duration",
                    new XElement(T + "StartTime", EwsXml.FormatDateTime(start)),
                    new XElement(T + "EndTime", EwsXml.FormatDateTime(end))),
                new XElement(T + "InternalReply", new XElement(T + "Message", EwsXml.Sanitize(internalText))),
                new XElement(T + "ExternalReply", new XElement(T + "Message", EwsXml.Sanitize(externalText)))),
            new XElement(M + "AllowExternalOof", "All"));
    }

    /// <summary>
    /// Reverse of the mapping in SaveExternalAudienceAsync: off reads as None, custom aimed at
    /// contacts as Known, and every other combination, including "same" and custom for all, as All.
    /// </summary>
    public static string ExternalAudienceOf(AutoReplyExtras extras) => extras.ExternalMode switch
    {
        "off" => "None",
        "custom" when extras.ExternalAudience == "contacts" => "Known",
        _ => "All",
    };

    public static async Task<XElement> SetUserOofSettingsAsync(EwsContext ctx, XElement req)
    {
        // The same own-mailbox rule as the read side, checked before anything is changed.
        var owner = await EwsFolders.ResolveMailboxOwnerAsync(ctx, EwsXml.Child(req, "Mailbox"));
        if (owner.Id != ctx.User.Id)
        {
            return new XElement(M + "SetUserOofSettingsResponse",
                ResponseMessage("ErrorAccessDenied", "Out-of-office settings can only be changed for the own mailbox."));
        }
        var settings = EwsXml.Child(req, "UserOofSettings");
        var oofState = EwsXml.Val(settings, "OofState");
        // Enabled and Scheduled both switch the vacation on; Disabled, an absent state or any
        // other value switches it off.
        var enabled = oofState is "Enabled" or "Scheduled";
        DateTimeOffset? start = null, end = null;
        // Duration is read only for Scheduled, so other states pass no bounds. Dates are parsed
        // with no time zone.
        if (oofState == "Scheduled")
        {
            start = EwsXml.ParseDateTime(EwsXml.Val(EwsXml.Child(settings, "Duration"), "StartTime"), null);
            end = EwsXml.ParseDateTime(EwsXml.Val(EwsXml.Child(settings, "Duration"), "EndTime"), null);
        }
        // The internal reply is the account auto-reply body; an HTML one is cleaned to an
        // allowlist and a plain-text copy extracted the way composed HTML bodies are.
        var replyText = EwsXml.Val(EwsXml.Child(settings, "InternalReply"), "Message");
        // An empty internal message falls back to the external one, so a client that only sends an
        // external reply still sets a body.
        var message = replyText is { Length: > 0 } ? replyText : EwsXml.Val(EwsXml.Child(settings, "ExternalReply"), "Message");
        // The raw text is capped at 262,144 characters before cleaning, and the extracted plain
        // text at 20,000 afterwards.
        if (message.Length > 262_144) message = message[..262_144];
        // Any '<' makes the message count as HTML. The cleaned HTML goes to preferences, and the
        // plain copy comes from BodyText on an HTML-typed body element. Plain input leaves
        // internalHtml empty and is used unchanged.
        var internalHtml = message.Contains('<') ? SignatureHtml.Clean(message) : string.Empty;
        var plainBody = message.Contains('<')
            ? EwsCalendarMapper.BodyText(new XElement("b", new XAttribute("BodyType", "HTML"), message))
            : message;
        if (plainBody.Length > 20_000) plainBody = plainBody[..20_000];

        // The principal is patched before preferences are touched. A null result ends the request
        // with ErrorAccessDenied and no preference change.
        var patched = await ExchangeActiveSyncEndpoints.PatchVacationOnCurrentPrincipalAsync(
            ctx.Store, ctx.User.Id, enabled, plainBody, start, end, ctx.Ct);
        if (patched is null)
        {
            return new XElement(M + "SetUserOofSettingsResponse",
                ResponseMessage("ErrorAccessDenied", "The mailbox is no longer active."));
        }
        await ctx.Service<LocalMailDeliveryAndComposeService>().RecompilePrincipalSieveAsync(patched, null, ctx.Ct);

        // The external reply audience and body ride under the user preferences key.
        var userSettings = ctx.OptionalService<WebmailUserSettingsService>();
        // Without the preferences service only the principal changes, and the external audience
        // and HTML bodies are not stored.
        if (userSettings is not null)
        {
            // plainBody and internalHtml carry the processed internal reply, while the external
            // message is passed raw and processed inside.
            await SaveExternalAudienceAsync(userSettings, ctx.User.Id,
                EwsXml.Val(settings, "ExternalAudience"), plainBody, internalHtml,
                EwsXml.Val(EwsXml.Child(settings, "ExternalReply"), "Message"), ctx.Ct);
        }
        return new XElement(M + "SetUserOofSettingsResponse", ResponseMessage(null, null));
    }

    /// <summary>Maps the EWS external audience onto the external auto-reply preference: Known
    /// answers contacts only, All answers everyone either with the internal reply or with its
    /// own external body, None turns the external reply off.</summary>
    private static async Task SaveExternalAudienceAsync(WebmailUserSettingsService settings, Guid userId,
        string audience, string internalText, string internalHtml, string externalMessage, CancellationToken ct)
    {
        // The external message gets the same 262,144 cap, '<' detection, cleaning and 20,000
        // plain-text cap as the internal one.
        var text = externalMessage;
        if (text.Length > 262_144) text = text[..262_144];
        var externalHtml = text.Contains('<') ? SignatureHtml.Clean(text) : string.Empty;
        var externalText = text.Contains('<')
            ? EwsCalendarMapper.BodyText(new XElement("b", new XAttribute("BodyType", "HTML"), text))
            : text;
        if (externalText.Length > 20_000) externalText = externalText[..20_000];

        // Starting from the stored preferences keeps the subject and decline options. InternalHtml
        // is replaced in every case, even by an empty string when the new reply is plain.
        var current = settings.GetAutoReply(userId);
        var extras = new AutoReplyExtras
        {
            InternalHtml = internalHtml,
            ExternalMode = current.ExternalMode,
            ExternalAudience = current.ExternalAudience,
            ExternalSubject = current.ExternalSubject,
            ExternalBody = current.ExternalBody,
            ExternalHtml = current.ExternalHtml,
            DeclineNewInvitations = current.DeclineNewInvitations,
            DeclineExistingMeetings = current.DeclineExistingMeetings,
            DeclineComment = current.DeclineComment,
        };
        // An empty or absent audience leaves the external options as stored.
        if (audience is { Length: > 0 })
        {
            // The body EWS last wrote back: the modern bodies, or — when none came in —
            // the legacy internal text. An unchanged echo keeps "same as internal", so an
            // unedited GetUserOofSettings → SetUserOofSettings cycle writes nothing.
            var sameAsInternal = string.IsNullOrWhiteSpace(externalText)
                && string.IsNullOrWhiteSpace(externalHtml);
            var unchanged = sameAsInternal
                || (externalText.Trim() == internalText.Trim() && externalHtml == internalHtml);
            // Example: Get answered mode "same", so the echoed external message equals the
            // internal one. After identical processing the texts match when trimmed and the HTML
            // matches exactly, so unchanged is true. All then maps back to "same" with empty
            // bodies, and the comparison below finds nothing to save.
            switch (audience)
            {
                // None turns the external reply off but still keeps an edited external body; an
                // unchanged one leaves the stored bodies as they were.
                case "None":
                    extras.ExternalMode = "off";
                    if (!unchanged) { extras.ExternalBody = externalText; extras.ExternalHtml = externalHtml; }
                    break;
                // Known always stores a body: the internal reply when unchanged, otherwise the
                // external one.
                case "Known":
                    extras.ExternalMode = "custom";
                    extras.ExternalAudience = "contacts";
                    extras.ExternalBody = unchanged ? internalText : externalText;
                    extras.ExternalHtml = unchanged ? internalHtml : externalHtml;
                    break;
                // All, and any unrecognised audience value, answer everyone.
                default:
                    extras.ExternalAudience = "all";
                    if (unchanged)
                    {
                        extras.ExternalMode = "same";
                        extras.ExternalBody = string.Empty;
                        extras.ExternalHtml = string.Empty;
                    }
                    else
                    {
                        extras.ExternalMode = "custom";
                        extras.ExternalBody = externalText;
                        extras.ExternalHtml = externalHtml;
                    }
                    break;
            }
        }
        // The service owns the preferences key; write only what changed.
        if (extras.InternalHtml == current.InternalHtml
            && extras.ExternalMode == current.ExternalMode
            && extras.ExternalAudience == current.ExternalAudience
            && extras.ExternalBody == current.ExternalBody
            && extras.ExternalHtml == current.ExternalHtml)
        {
            // Subject and decline options are copied from current unchanged, so these five fields
            // are enough to tell whether anything needs saving.
            return;
        }
        await settings.SaveAutoReplyAsync(userId, extras, ct);
    }

    /// <summary>
    /// A null code selects the Success/NoError form; any code gives an Error message carrying the
    /// code, the text and a zero link key.
    /// </summary>
    private static XElement ResponseMessage(string? errorCode, string? message) => errorCode is null
        ? new XElement(M + "ResponseMessage", new XAttribute("ResponseClass", "Success"),
            new XElement(M + "ResponseCode", "NoError"))
        : new XElement(M + "ResponseMessage", new XAttribute("ResponseClass", "Error"),
            new XElement(M + "MessageText", message),
            new XElement(M + "ResponseCode", errorCode),
            new XElement(M + "DescriptiveLinkKey", "0"));

    // ResolveNames — the tenant directory (mail users and lists) plus the own
    // address-book contacts.
    public static async Task<XElement> ResolveNamesAsync(EwsContext ctx, XElement req)
    {
        var entry = EwsXml.Val(req, "UnresolvedEntry");
        // An "smtp:" prefix is stripped in any letter case, so "SMTP:" followed by an address
        // searches the bare address. After trimming, an empty entry answers no results.
        if (entry.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase)) entry = entry[5..];
        entry = entry.Trim();
        if (entry.Length == 0)
        {
            return EwsSoap.Response("ResolveNames", EwsSoap.Error("ResolveNames",
                "ErrorNameResolutionNoResults", "No results were found."));
        }
        // Full contact data is built only when the attribute is "true" in any letter case.
        var fullContact = string.Equals(EwsXml.Attr(req, "ReturnFullContactData"), "true", StringComparison.OrdinalIgnoreCase);
        // The default scope name contains both "ActiveDirectory" and "Contacts", so both sources
        // are searched; a scope naming only one searches only that one.
        var scope = EwsXml.Attr(req, "SearchScope") is { Length: > 0 } s ? s : "ActiveDirectoryContacts";
        var hits = new List<(string Email, string Name, string Type, XElement? Full)>();

        if (scope.Contains("ActiveDirectory", StringComparison.Ordinal))
        {
            var directory = ctx.OptionalService<DirectoryService>();
            if (directory is not null)
            {
                // At most 50 directory entries are taken; without a DirectoryService this source
                // yields nothing.
                var entries = await directory.SearchAsync(ctx.User, entry, 50, null, ctx.Ct);
                foreach (var e in entries)
                {
                    var full = fullContact ? new XElement(T + "Contact",
                        new XElement(T + "DisplayName", EwsXml.Sanitize(e.Name)),
                        new XElement(T + "EmailAddresses", new XElement(T + "Entry",
                            new XAttribute("Key", "EmailAddress1"), "SMTP:" + e.Email)),
                        string.IsNullOrWhiteSpace(e.Phone) ? null : new XElement(T + "PhoneNumbers", new XElement(T + "Entry",
                            new XAttribute("Key", "BusinessPhone"), EwsXml.Sanitize(e.Phone))),
                        string.IsNullOrWhiteSpace(e.Department) ? null : new XElement(T + "Department", EwsXml.Sanitize(e.Department)),
                        string.IsNullOrWhiteSpace(e.Title) ? null : new XElement(T + "JobTitle", EwsXml.Sanitize(e.Title)),
                        new XElement(T + "ContactSource", "ActiveDirectory")) : null;
                    // Lists and groups resolve as PublicDL, and every other entry type as Mailbox.
                    hits.Add((e.Email, e.Name, e.Type is "list" or "group" ? "PublicDL" : "Mailbox", full));
                }
            }
        }
        if (scope.Contains("Contacts", StringComparison.Ordinal))
        {
            var books = await ctx.Store.ListDavCollectionsAsync(ctx.User.Id, DavCollectionKind.AddressBook, ctx.Ct);
            foreach (var book in books)
            {
                var items = await ctx.Store.ListDavItemsAsync(book.Id, includeDeleted: false, ctx.Ct);
                foreach (var item in items)
                {
                    // A contact matches when its summary or secondary text contains the entry,
                    // case-insensitively; only then is its vCard parsed.
                    if (!item.Summary.Contains(entry, StringComparison.OrdinalIgnoreCase)
                        && !item.SecondaryText.Contains(entry, StringComparison.OrdinalIgnoreCase)) continue;
                    var parsed = VCardContact.Parse(item.RawData);
                    // Up to three addresses containing '@' are taken per contact. An address
                    // already found, in the directory or an earlier contact, is skipped, so
                    // directory hits take precedence.
                    foreach (var email in parsed.Emails.Where(e => e.Value.Contains('@')).Take(3))
                    {
                        if (hits.Any(h => h.Email.Equals(email.Value, StringComparison.OrdinalIgnoreCase))) continue;
                        hits.Add((email.Value, parsed.DisplayName, "Contact", fullContact ? new XElement(T + "Contact",
                            new XElement(T + "DisplayName", EwsXml.Sanitize(parsed.DisplayName)),
                            new XElement(T + "ContactSource", "Store")) : null));
                    }
                    // The 100 cap stops only the current address book; later books can still add
                    // hits, and at most 100 are written below.
                    if (hits.Count >= 100) break;
                }
            }
        }
        if (hits.Count == 0)
        {
            return EwsSoap.Response("ResolveNames", EwsSoap.Error("ResolveNames",
                "ErrorNameResolutionNoResults", "No results were found."));
        }
        // TotalItemsInView reports every hit while at most 100 resolutions are emitted; a blank
        // name is shown as the address instead.
        var set = new XElement(M + "ResolutionSet",
            new XAttribute("TotalItemsInView", hits.Count),
            new XAttribute("IncludesLastItemInRange", "true"),
            hits.Take(100).Select(h => new XElement(T + "Resolution",
                new XElement(T + "Mailbox",
                    new XElement(T + "Name", EwsXml.Sanitize(string.IsNullOrWhiteSpace(h.Name) ? h.Email : h.Name)),
                    new XElement(T + "EmailAddress", EwsXml.Sanitize(h.Email)),
                    new XElement(T + "RoutingType", "SMTP"),
                    new XElement(T + "MailboxType", h.Type)),
                h.Full is null ? null : h.Full)));
        // A single match answers as a success; multiple matches come back as a warning
        // carrying the whole set for the client to choose from.
        return EwsSoap.Response("ResolveNames", hits.Count == 1
            ? EwsSoap.Success("ResolveNames", set)
            : EwsSoap.Warning("ResolveNames", "ErrorNameResolutionMultipleResults",
                "Multiple results were found.", set));
    }

    // ExpandDL
    public static async Task<XElement> ExpandDLAsync(EwsContext ctx, XElement req)
    {
        // Normalized the same way as free/busy addresses; an empty address skips the lookup
        // entirely.
        var email = EwsXml.Val(EwsXml.Child(req, "Mailbox"), "EmailAddress").Trim().ToLowerInvariant();
        var list = email.Length == 0 ? null : await ctx.Store.GetPrincipalByAddressAsync(email, ctx.Ct);
        // The list must be found, appear in the caller's directory listing, belong to the caller's
        // tenant and be a distribution list. Each failure gives the same no-results error, and
        // without a DirectoryService nothing counts as visible.
        var visible = list is not null && ctx.OptionalService<DirectoryService>() is { } directory
            && (await directory.ListAsync(ctx.User, ctx.Ct)).Any(e => e.PrincipalId == list.Id);
        if (list is null || !visible || list.TenantId != ctx.User.TenantId || list.Type != PrincipalType.DistributionList)
        {
            return EwsSoap.Response("ExpandDL", EwsSoap.Error("ExpandDL",
                "ErrorNameResolutionNoResults", "No results were found."));
        }
        // Members are address strings used as both name and address with type OneOff. At most 1000
        // are written, though TotalItemsInView counts all of them.
        var members = await ctx.Store.ListMembersAsync(list.Id, ctx.Ct);
        return EwsSoap.Response("ExpandDL", EwsSoap.Success("ExpandDL", new XElement(M + "DLExpansion",
            new XAttribute("TotalItemsInView", members.Count),
            new XAttribute("IncludesLastItemInRange", "true"),
            members.Take(1000).Select(m => new XElement(T + "Mailbox",
                new XElement(T + "Name", EwsXml.Sanitize(m)),
                new XElement(T + "EmailAddress", EwsXml.Sanitize(m)),
                new XElement(T + "RoutingType", "SMTP"),
                new XElement(T + "MailboxType", "OneOff"))))));
    }

    // GetServerTimeZones — one full definition per known time zone slice; unknown IDs
    // are simply omitted.
    public static Task<XElement> GetServerTimeZonesAsync(EwsContext ctx, XElement req)
    {
        // Requested ids are trimmed, with blank ones dropped and duplicates removed, then cut to
        // 50.
        var ids = EwsXml.Children(EwsXml.Child(req, "Ids"), "Id")
            .Select(i => i.Value.Trim()).Where(i => i.Length > 0).Distinct().Take(50).ToList();
        if (ids.Count == 0)
        {
            // No requested ids means every system zone, mapped to its Windows id, deduplicated,
            // with UTC moved to the front and the list capped at 200.
            ids = TimeZoneInfo.GetSystemTimeZones().Select(z => EwsTimeZones.ToWindows(z.Id))
                .Distinct().Where(w => w != "UTC").Prepend("UTC").Take(200).ToList();
        }
        // Ids without a full definition are dropped; only when none remain does the call answer
        // ErrorInvalidRequest.
        var defs = ids.Select(EwsTimeZones.FullDefinition).Where(d => d is not null)!.ToList();
        if (defs.Count == 0)
        {
            return Task.FromResult(EwsSoap.Response("GetServerTimeZones", EwsSoap.Error("GetServerTimeZones",
                "ErrorInvalidRequest", "No such time zone.")));
        }
        return Task.FromResult(EwsSoap.Response("GetServerTimeZones", EwsSoap.Success("GetServerTimeZones",
            new XElement(M + "TimeZoneDefinitions", defs!))));
    }

    // ConvertId — ids that decode are echoed back in the requested format; anything
    // else is malformed. The source's Mailbox attribute, or the own name, becomes the
    // mailbox half of the alternate.
    public static Task<XElement> ConvertIdAsync(EwsContext ctx, XElement req)
    {
        // Any non-empty format is accepted and echoed; an absent one means EwsId.
        var format = EwsXml.Attr(req, "DestinationFormat") is { Length: > 0 } f ? f : "EwsId";
        var answers = new List<XElement>();
        // One answer per source element, in order; a missing SourceIds element gives an empty
        // answer list.
        foreach (var source in EwsXml.Child(req, "SourceIds")?.Elements() ?? Array.Empty<XElement>())
        {
            var id = EwsXml.Attr(source, "Id");
            // Only ids that decode are accepted. The Id written back is the source string itself,
            // and only the Format label takes the requested format.
            if (EwsIds.DecodeRaw(id) is null)
            {
                answers.Add(EwsSoap.Error("ConvertId", "ErrorInvalidIdMalformed", "Id is malformed."));
                continue;
            }
            answers.Add(EwsSoap.Success("ConvertId", new XElement(M + "AlternateId",
                new XAttribute(EwsXml.Xsi + "type", "t:AlternateIdType"),
                new XAttribute("Format", format),
                new XAttribute("Id", id),
                new XAttribute("Mailbox", EwsXml.Attr(source, "Mailbox") is { Length: > 0 } m ? m : ctx.User.Name))));
        }
        return Task.FromResult(EwsSoap.Response("ConvertId", answers));
    }
}
