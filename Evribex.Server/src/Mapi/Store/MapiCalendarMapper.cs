/*
 * Converts calendar events between an iCalendar object model and MAPI appointment property bags,
 * in both directions. ToMapi reads the master VEVENT and writes subject, times, busy state,
 * reminder, global object id, meeting flags and recipient rows. For recurring events it also turns
 * each override into a blob exception entry and, if the caller asks, an
 * attachment/embedded-message pair built by ExceptionAttachment. FromMapi does the reverse: it
 * rewrites the master, rebuilds RRULE, EXDATE and overrides from the recurrence blob, and passes
 * each modified occurrence to ApplyException. Named properties are read or written only when the
 * resolver returns a nonzero tag, and exceptions are paired with overrides or attachments by
 * original start time within one minute.
 */
using Evribex.Protocols.ActiveSync;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Emsmdb;

namespace Evribex.Server.Mapi.Store;

/// <summary>
/// `MapiCalendarMapper`: MAPI `IPM.Appointment` item ⇄ iCal.
/// </summary>
public static class MapiCalendarMapper {
    /// <summary>
    /// Fixed tags set directly on the bag, without the named-property resolver; the exception
    /// message reuses StartDate and EndDate, and FromMapi falls back to them when the whole-time
    /// named values are missing.
    /// </summary>
    public const uint StartDate = 0x00600040;
    public const uint EndDate = 0x00610040;
    public const uint ResponseRequested = 0x0063000B;
    public const uint ReplyRequested = 0x0C17000B;
    /// <summary>
    /// Message class given to the embedded message inside each exception attachment.
    /// </summary>
    public const string ExceptionMessageClass = "IPM.OLE.CLASS.{00061055-0000-0000-C000-000000000046}";

    /// <summary>
    /// Show-as values not listed, Busy included, map to 2; ShowAsFromBusy is the inverse, so the
    /// five listed values round-trip and unknown codes such as 7 come back as Busy.
    /// </summary>
    public static int BusyCode(EventShowAs s) => s switch {
        EventShowAs.Free => 0,
        EventShowAs.Tentative => 1,
        EventShowAs.OutOfOffice => 3,
        EventShowAs.WorkingElsewhere => 4,
        _ => 2
    };

    public static EventShowAs ShowAsFromBusy(int code) => code switch {
        0 => EventShowAs.Free,
        1 => EventShowAs.Tentative,
        3 => EventShowAs.OutOfOffice,
        4 => EventShowAs.WorkingElsewhere,
        _ => EventShowAs.Busy
    };

    /// <summary>
    /// iCal → MAPI: fills the item's property bag and recipient rows.
    /// </summary>
    public static void ToMapi(CalendarObject cal, string fallbackUid, string ownerEmail,
        PropertyBag p, List<MapiRecipient> recipients, MapiNamedResolver n,
        List<(PropertyBag Item, PropertyBag Embedded)>? exceptions = null) {
        // With no master the item gets only its message class, and the recipient list is left
        // untouched.
        ICalComponent? e = cal.Master;
        p.Set(PropTags.MessageClass, "IPM.Appointment");
        if (e == null) {
            return;
        }
        (DateTimeOffset sUtc, DateTimeOffset eUtc, bool allDay) = cal.GetTimes(e) ?? (DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddHours(1), false);
        DateTime sUtcDt = sUtc.UtcDateTime;
        DateTime eUtcDt = eUtc.UtcDateTime;

        string display = e.GetText("SUMMARY");
        (string prefix, string remainder) = MapiMailbox.SplitSubject(display);
        p.Set(PropTags.Subject, display);
        p.Set(PropTags.SubjectPrefix, prefix);
        p.Set(PropTags.NormalizedSubject, remainder);
        p.Set(PropTags.ConversationTopic, remainder);

        // desc0 is also compared with each override's description to decide FExceptionalBody on
        // its exception message.
        string desc0 = e.GetText("DESCRIPTION");
        if (desc0.Length > 0) {
            p.Set(PropTags.Body, desc0);
        }


        SetNamed(NamedProps.Location, e.GetText("LOCATION"));
        SetNamed(NamedProps.AppointmentStartWhole, sUtcDt);
        SetNamed(NamedProps.AppointmentEndWhole, eUtcDt);
        SetNamed(NamedProps.CommonStart, sUtcDt);
        SetNamed(NamedProps.CommonEnd, eUtcDt);
        p.Set(StartDate, sUtcDt);
        p.Set(EndDate, eUtcDt);
        // Whole minutes, truncated and clamped at zero: 09:00 to 10:30 gives 90, and an end before
        // the start gives 0.
        SetNamed(NamedProps.AppointmentDuration, (int)Math.Max(0, (eUtcDt - sUtcDt).TotalMinutes));
        // Clip range and recurrence type start as a single occurrence and are overwritten when a
        // recurrence blob is built.
        SetNamed(NamedProps.ClipStart, sUtcDt);
        SetNamed(NamedProps.ClipEnd, eUtcDt);
        SetNamed(NamedProps.RecurrenceType, 0);  // rtpNone
        SetNamed(NamedProps.SideEffects, 369);
        SetNamed(NamedProps.AppointmentColor, 0);
        SetNamed(NamedProps.AppointmentAuxiliaryFlags, 0);
        p.Set(ResponseRequested, true);
        p.Set(ReplyRequested, true);
        SetNamed(NamedProps.AppointmentSubType, allDay);
        SetNamed(NamedProps.BusyStatus, BusyCode(e.GetShowAs()));
        SetNamed(NamedProps.AppointmentSequence, e.GetSequence());
        bool pvt = e.IsPrivate();
        SetNamed(NamedProps.Private, pvt);
        // Sensitivity is 2 for private and 0 otherwise; FromMapi treats either this value or the
        // Private named property as private.
        p.Set(PropTags.Sensitivity, pvt ? 2 : 0);
        List<string> cats = e.GetCategories();
        if (cats.Count > 0) {
            SetNamed(NamedProps.Keywords, cats.ToArray());
        }
        int? rem = e.GetReminderMinutes();
        // ReminderSet is always written, the other reminder values only when a reminder exists:
        // start 14:00 UTC with 15 minutes gives a signal time of 13:45.
        SetNamed(NamedProps.ReminderSet, rem.HasValue);
        if (rem.HasValue) {
            int r = rem.Value;
            SetNamed(NamedProps.ReminderDelta, r);
            SetNamed(NamedProps.ReminderTime, sUtcDt);
            SetNamed(NamedProps.ReminderSignalTime, sUtcDt.AddMinutes(-r));
        }

        // The same id bytes go into both global object id properties; fallbackUid is used only
        // when the calendar's UID is empty.
        string uid = cal.Uid.Length > 0 ? cal.Uid : fallbackUid;
        byte[] goid = MapiGlobalObjectId.FromUid(uid);
        SetNamed(NamedProps.GlobalObjectId, goid);
        SetNamed(NamedProps.CleanGlobalObjectId, goid);

        (string Email, string Name)? org = e.GetOrganizer();
        List<CalendarAttendee> atts = e.GetAttendees();
        bool hasAtt = atts.Count > 0;
        // An event with no organizer is treated as organized by the mailbox owner.
        bool orgIsMailbox = !org.HasValue || org.Value.Email.Equals(ownerEmail, StringComparison.OrdinalIgnoreCase);
        // asfMeeting for meetings, plus asfReceived when the mailbox is not the organizer.
        int cflags = hasAtt ? 1 | (orgIsMailbox ? 0 : 2) : 0;
        if (e.GetText("STATUS").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase)) {
            cflags |= 4;  // asfCanceled
        }
        SetNamed(NamedProps.AppointmentStateFlags, cflags);
        // Without attendees the response stays 0. The organizer gets 1, and any other owner gets a
        // code from their PARTSTAT, where an owner missing from the attendees yields 5.
        int response = 0;  // none
        if (hasAtt) {
            if (orgIsMailbox) {
                response = 1;  // organizer
            } else {
                CalendarAttendee? mine = atts.FirstOrDefault(a => a.Email.Equals(ownerEmail, StringComparison.OrdinalIgnoreCase));
                response = mine?.PartStat.ToUpperInvariant() switch {
                    "TENTATIVE" => 2,
                    "ACCEPTED" => 3,
                    "DECLINED" => 4,
                    _ => 5  // needs action / none == not responded
                };
            }
            SetNamed(NamedProps.FInvited, true);
        }
        SetNamed(NamedProps.ResponseStatus, response);

        // Row ids are consecutive: the organizer row, when written, takes 0 and attendee rows
        // follow.
        uint sn = 0;
        // The organizer row is written only for meetings with an organizer, and the
        // sent-representing name falls back to the email when the organizer has no name.
        if (hasAtt && org.HasValue) {
            (string oe, string on) = org.Value;
            string dn = (0 < on.Length) ? on : oe;
            p.Set(PropTags.SentRepresentingName, dn);
            p.Set(PropTags.SentRepresentingEmailAddress, oe);
            p.Set(PropTags.SentRepresentingAddressType, "SMTP");
            p.Set(PropTags.SentRepresentingSmtpAddress, oe);
            p.Set(PropTags.SentRepresentingEntryId, MapiIds.OneOffEntryId(dn, oe));
            MapiRecipient rcp = new() { RowId = sn++, RecipientType = 1 /*TO*/};
            FillRecipient(rcp, oe, on, 1, organizerFlag: true, partStat: "ACCEPTED");
            recipients.Add(rcp);
        }
        foreach (CalendarAttendee a in atts) {
            // Attendees whose email matches the organizer are skipped so the organizer row is not
            // duplicated.
            if (org.HasValue && a.Email.Equals(org.Value.Email, StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            // Resource outranks optional: a resource that is also optional still gets type 3.
            byte rType = a.IsResource ? (byte)3 : a.IsOptional ? (byte)2 : (byte)1;
            MapiRecipient rcp = new() { RowId = sn++, RecipientType = rType };
            FillRecipient(rcp, a.Email, a.Name, rType, organizerFlag: false, partStat: a.PartStat);
            recipients.Add(rcp);
        }
        if (hasAtt) {
            // Unlike the recipient rows, these strings do not skip the organizer. Cc lists every
            // optional attendee, including optional resources, and each name falls back to the
            // email.
            SetNamed(NamedProps.ToAttendeesString, string.Join("; ", atts.Where(a => !a.IsOptional && !a.IsResource).Select(a => a.Name.Length > 0 ? a.Name : a.Email)));
            SetNamed(NamedProps.CcAttendeesString, string.Join("; ", atts.Where(a => a.IsOptional).Select(a => a.Name.Length > 0 ? a.Name : a.Email)));
        }

        RecurrenceRule? rule = RecurrenceRule.Parse(e.Get("RRULE")?.Value);
        SetNamed(NamedProps.Recurring, rule != null);
        if (rule != null) {
            string? tzId = cal.GetTzId(e);
            // Recurrence expansion and the time zone properties use the master's TZID zone, or UTC
            // when it has none.
            TimeZoneInfo localZone = (tzId != null) ? cal.Zones(tzId) : TimeZoneInfo.Utc;
            // Every EXDATE value is converted to UTC and starts the skip list; cancelled overrides
            // are added to it below.
            List<DateTimeOffset> skip = e.GetAll("EXDATE")
                .SelectMany(ICalDateTime.ListFromProperty)
                .Select(x => x.ToUtc(cal.Zones)).ToList();
            List<MapiException> exs = new();
            string loc0 = e.GetText("LOCATION");
            int busy0 = BusyCode(e.GetShowAs());
            // Overrides without a RECURRENCE-ID are ignored. Cancelled ones, or ones without
            // times, become deleted occurrences, and the rest become exceptions.
            foreach (ICalComponent ov in cal.Overrides) {
                ICalDateTime? rid = ICalDateTime.FromProperty(ov.Get("RECURRENCE-ID"));
                if (!rid.HasValue) {
                    continue;
                }
                DateTimeOffset orig = rid.Value.ToUtc(cal.Zones);
                if (ov.GetText("STATUS").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase) || cal.GetTimes(ov) is not (var os, var oe, var oAll)) {
                    skip.Add(orig);  // cancelled occurrence
                    continue;
                }
                string s = ov.GetText("SUMMARY"), lo = ov.GetText("LOCATION");
                int busy = BusyCode(ov.GetShowAs());
                // Each field is passed only when it differs from the master, otherwise null: an
                // override with the master's summary contributes no subject.
                exs.Add(new MapiException(orig, os, oe, s != display ? s : null, lo != loc0 ? lo : null,
                    busy != busy0 ? busy : null, null, null, oAll != allDay ? oAll : null));
                // Attachments are collected only when the caller passes a list, and they are built
                // in the same order as the blob exceptions.
                exceptions?.Add(ExceptionAttachment(ov, orig, os, oe, oAll, localZone, n, desc0));
            }
            // If Build returns null, Recurring stays true but no blob, recurrence type or time
            // zone properties are written.
            MapiRecurrenceBlob? blob = MapiRecurrence.Build(rule, sUtc, eUtc, allDay, localZone, skip, exs);
            if (blob != null) {
                SetNamed(NamedProps.IsRecurring, true);
                SetNamed(NamedProps.AppointmentRecur, blob.Blob);
                SetNamed(NamedProps.RecurrenceType, blob.RecurrenceType);
                SetNamed(NamedProps.ClipStart, blob.ClipStartUtc);
                SetNamed(NamedProps.ClipEnd, blob.ClipEndUtc);
                // The time zone struct is built for the year of the series start.
                SetNamed(NamedProps.TimeZoneStruct, MapiTimeZones.TimeZoneStruct(localZone, sUtc.Year));
                SetNamed(NamedProps.TimeZoneDescription, localZone.DisplayName);
                SetNamed(NamedProps.TimeZoneDefinitionRecur, MapiTimeZones.Definition(localZone, true));
            }
        }
        string? tzId2 = cal.GetTzId(e);
        // Display time zone definitions are written only for timed events with a TZID. For
        // recurring events the description is set only in the blob branch.
        if (tzId2 != null && !allDay) {
            TimeZoneInfo zone = cal.Zones(tzId2);
            byte[] def = MapiTimeZones.Definition(zone, false);
            SetNamed(NamedProps.TimeZoneDefinitionStartDisplay, def);
            SetNamed(NamedProps.TimeZoneDefinitionEndDisplay, def);
            if (rule == null) {
                SetNamed(NamedProps.TimeZoneDescription, zone.DisplayName);
            }
        }
        // Icon index is 0x400, or 0x402 with attendees, plus one when an RRULE exists, so a
        // recurring meeting gets 0x403.
        p.Set(PropTags.IconIndex, (hasAtt ? 0x402 : 0x400) + (rule != null ? 1 : 0));

        // Skips properties the resolver cannot map (tag 0) and null values, so callers may pass
        // values that might be absent.
        void SetNamed(NamedPropDef def, object? value) {
            uint tag = n.Tag(def);
            if (tag != 0 && value != null) {
                p.Set(tag, value);
            }
        }
    }

    // Builds the exception attachment and its embedded message for one modified occurrence.
    static (PropertyBag Item, PropertyBag Embedded) ExceptionAttachment(ICalComponent ov, DateTimeOffset originalUtc,
        DateTimeOffset startUtc, DateTimeOffset endUtc, bool allDay, TimeZoneInfo tz, MapiNamedResolver n,
        string masterDescription) {
        string osub = ov.GetText("SUMMARY");
        // emb carries the attachment's own properties and m the embedded exception message; the
        // two are returned together.
        PropertyBag emb = new();
        emb.Set(PropTags.AttachMethod, 5);  // afEmbeddedMessage
        emb.Set(PropTags.AttachmentFlags, 2);  // afException
        emb.Set(PropTags.AttachmentHidden, true);
        // Timed exceptions store local wall-clock time under the time zone tz, labelled as UTC
        // kind: 14:00 UTC in a UTC+2 zone is stored as 16:00. All-day exceptions keep the UTC
        // value.
        emb.Set(PropTags.ExceptionStartTime, AttachTime(startUtc));
        emb.Set(PropTags.ExceptionEndTime, AttachTime(endUtc));
        // The replace time stays in real UTC; ApplyException matches attachments to blob
        // exceptions on this value.
        emb.Set(PropTags.ExceptionReplaceTime, originalUtc.UtcDateTime);
        // An empty override summary gives the display name "Untitled", while the message subject
        // stays empty.
        emb.Set(PropTags.DisplayName, osub.Length > 0 ? osub : "Untitled");
        emb.Set(PropTags.RenderingPosition, -1);
        emb.Set(PropTags.ObjectType, 7);  // attachment
        emb.Set(PropTags.AttachmentLinkId, 0);
        PropertyBag m = new();
        (string subPrefix, string subRemainder) = MapiMailbox.SplitSubject(osub);
        m.Set(PropTags.MessageClass, ExceptionMessageClass);
        m.Set(PropTags.Subject, osub);
        m.Set(PropTags.SubjectPrefix, subPrefix);
        m.Set(PropTags.NormalizedSubject, subRemainder);
        m.Set(PropTags.ConversationTopic, subRemainder);
        m.Set(PropTags.MessageFlags, 1);
        m.Set(PropTags.ObjectType, 5);  // message
        m.Set(StartDate, startUtc.UtcDateTime);
        m.Set(EndDate, endUtc.UtcDateTime);
        string odesc = ov.GetText("DESCRIPTION");
        if (odesc.Length > 0) {
            m.Set(PropTags.Body, odesc);
        }
        SetNamed(NamedProps.Location, ov.GetText("LOCATION"));
        SetNamed(NamedProps.AppointmentStartWhole, startUtc.UtcDateTime);
        SetNamed(NamedProps.AppointmentEndWhole, endUtc.UtcDateTime);
        SetNamed(NamedProps.CommonStart, startUtc.UtcDateTime);
        SetNamed(NamedProps.CommonEnd, endUtc.UtcDateTime);
        SetNamed(NamedProps.AppointmentDuration, (int)Math.Max(0, (endUtc - startUtc).TotalMinutes));
        SetNamed(NamedProps.BusyStatus, BusyCode(ov.GetShowAs()));
        SetNamed(NamedProps.AppointmentSubType, allDay);
        // The replace time is repeated as a named property on the message; ApplyException falls
        // back to it when the attachment lacks the fixed tag.
        SetNamed(NamedProps.ExceptionReplaceTime, originalUtc.UtcDateTime);
        SetNamed(NamedProps.IsException, true);
        SetNamed(NamedProps.Recurring, false);
        // True whenever the texts differ at all, including an empty override description under a
        // non-empty master body.
        SetNamed(NamedProps.FExceptionalBody, odesc != masterDescription);  // exact-match rule
        return new(emb, m);

        DateTime AttachTime(DateTimeOffset u) =>
            DateTime.SpecifyKind(allDay ? u.UtcDateTime : TimeZoneInfo.ConvertTimeFromUtc(u.UtcDateTime, tz), DateTimeKind.Utc);

        void SetNamed(NamedPropDef def, object? value) {
            uint tag = n.Tag(def);
            if (tag != 0 && value != null) {
                m.Set(tag, value);
            }
        }
    }

    /// <summary>
    /// Fills one recipient row. The display name falls back to the email when the name is blank,
    /// resources (type 3) get display type 7, the organizer gets flags 3, and an unknown PARTSTAT
    /// maps to track status 0.
    /// </summary>
    static void FillRecipient(MapiRecipient rcp, string email, string name, byte type, bool organizerFlag, string partStat) {
        string display = string.IsNullOrWhiteSpace(name) ? email : name;
        PropertyBag r = rcp.Props;
        r.Set(PropTags.RecipientType, (int)type);
        r.Set(PropTags.EmailAddress, email);
        r.Set(PropTags.AddressType, "SMTP");
        r.Set(PropTags.SmtpAddress, email);
        r.Set(PropTags.DisplayName, display);
        r.Set(PropTags.RecipientDisplayName, display);
        r.Set(PropTags.TransmittableDisplayName, display);
        r.Set(PropTags.DisplayType, type == 3 ? 7 : 0);
        r.Set(PropTags.ObjectType, 6);  // mail user
        r.Set(PropTags.RecipientFlags, organizerFlag ? 3 : 1);
        r.Set(PropTags.RecipientTrackStatus, partStat.ToUpperInvariant() switch {
            "TENTATIVE" => 2,
            "ACCEPTED" => 3,
            "DECLINED" => 4,
            _ => 0
        });
        // Both order and row id mirror the row number assigned by the caller.
        r.Set(PropTags.RecipientOrder, (int)rcp.RowId);
        r.Set(PropTags.RowId, (int)rcp.RowId);
        byte[] eid = MapiIds.OneOffEntryId(display, email);
        r.Set(PropTags.EntryId, eid);
        r.Set(PropTags.RecipientEntryId, eid);
        r.Set(PropTags.SearchKey, MapiIds.SearchKey("SMTP", email));
    }

    // ---- MAPI → iCal apply ------------------------------------------------

    // Recipients: (RecipientType, Email, DisplayName, TrackStatus, Organizer).
    public static void FromMapi(PropertyBag p, IReadOnlyList<(byte Type, string Email, string Name, int PartStat, bool Organizer)> recipients,
        CalendarObject cal, string uid, string? ownerEmail, string? ownerName, MapiNamedResolver n,
        TimeZoneInfo defaultZone, IReadOnlyList<(PropertyBag Item, PropertyBag Embedded)>? exceptionItems = null) {
        // The master is found or created with the given uid, so fields not set below keep their
        // existing values.
        ICalComponent e = cal.EnsureMaster(uid);
        string summary = p.Get(PropTags.Subject)?.Value as string ?? string.Empty;
        e.SetText("SUMMARY", summary);
        // CRLF line ends become LF; a missing body passes null to SetText.
        e.SetText("DESCRIPTION", (p.Get(PropTags.Body)?.Value as string)?.Replace("\r\n", "\n"));
        string? loc = GetNamed<string>(NamedProps.Location);
        if (loc != null) {
            e.SetText("LOCATION", loc);
        }
        // Event times come from the whole-time named values, falling back to the fixed StartDate
        // and EndDate tags.
        DateTime? startU = WholeOrTag(NamedProps.AppointmentStartWhole, StartDate);
        DateTime? endU = WholeOrTag(NamedProps.AppointmentEndWhole, EndDate);
        bool allDay = GetNamed<bool>(NamedProps.AppointmentSubType);
        // Zone priority is the start display definition, then the recurrence definition, then the
        // caller's default.
        TimeZoneInfo zone = MapiTimeZones.FromDefinition(GetNamed<byte[]>(NamedProps.TimeZoneDefinitionStartDisplay))
            ?? MapiTimeZones.FromDefinition(GetNamed<byte[]>(NamedProps.TimeZoneDefinitionRecur)) ?? defaultZone;
        if (startU.HasValue && endU.HasValue) {
            DateTime s = startU.Value, eU = endU.Value;
            // All-day or UTC events get no TZID; otherwise the zone's IANA id is used and a
            // matching VTIMEZONE is ensured.
            string? tzId = (allDay || zone == TimeZoneInfo.Utc) ? null : MapiTimeZones.IanaId(zone);
            if (tzId != null) {
                cal.EnsureVTimeZone(tzId, zone);
            }
            // Times are changed only when both start and end were found.
            cal.SetTimes(e, new DateTimeOffset(s, TimeSpan.Zero), new DateTimeOffset(eU, TimeSpan.Zero), allDay, tzId);
        }
        uint bt = n.Tag(NamedProps.BusyStatus);
        if (bt != 0 && p.Get(bt)?.Value is int bv) {
            e.SetShowAs(ShowAsFromBusy(bv));
        }
        bool pvt = GetNamed<bool>(NamedProps.Private) || p.GetValue<int>(PropTags.Sensitivity) == 2;
        e.SetPrivate(pvt);
        uint kt = n.Tag(NamedProps.Keywords);
        // When the keywords tag resolves but holds no string array, categories are cleared rather
        // than kept.
        if (kt != 0) {
            e.SetCategories(p.Get(kt)?.Value as string[] ?? Array.Empty<string>());
        }
        uint rst = n.Tag(NamedProps.ReminderSet);
        if (rst != 0 && p.Get(rst)?.Value is bool rems) {
            // ReminderSet false removes the reminder; a negative delta is clamped to 0.
            e.SetReminderMinutes(rems ? Math.Max(0, GetNamed<int>(NamedProps.ReminderDelta)) : null, summary);
        }
        byte[]? blob = GetNamed<byte[]>(NamedProps.AppointmentRecur);
        // A blob counts only when Recurring is true; otherwise RRULE is removed. If parsing fails,
        // RRULE is left as it was.
        if (blob is { Length: > 0 } && GetNamed<bool>(NamedProps.Recurring)) {
            MapiRecurrenceParsed? rp = MapiRecurrence.Parse(blob, zone);
            if (rp != null) {
                e.Set("RRULE", rp.Rule.ToString());
                // EXDATEs are rebuilt from the blob's delete list; overrides that
                // the blob no longer lists as modified are dropped.
                e.Remove("EXDATE");
                IReadOnlyList<MapiException> modified = rp.Exceptions ?? Array.Empty<MapiException>();
                // An override is kept only if a modified exception's original start lies within a
                // minute of its RECURRENCE-ID: 10:00:30 matches 10:00.
                cal.Root.Children.RemoveAll(c => {
                    if (c.Name == "VEVENT" && c.Get("RECURRENCE-ID") is { } rid
                        && ICalDateTime.FromProperty(rid) is { } x) {
                        DateTimeOffset rt = x.ToUtc(cal.Zones);
                        return !modified.Any(m => Math.Abs((m.OriginalStartUtc - rt).TotalMinutes) < 1);
                    }
                    return false;
                });
                foreach (DateTimeOffset del in rp.RemovedOccurrencesUtc) {
                    cal.AddExDate(del);
                }
                foreach (MapiException ex in modified) {
                    // The master's TZID is read after SetTimes, so overrides use the zone just
                    // written.
                    ApplyException(cal, e, ex, p, n, exceptionItems, cal.GetTzId(e), allDay);
                }
            }
        } else {
            e.Remove("RRULE");
        }

        // Attendees come from the non-organizer recipients; the organizer is
        // only filled in when the event has none.
        List<CalendarAttendee> atts = recipients.Where(r => !r.Organizer).Select(r => new CalendarAttendee(
            r.Email, r.Name, r.PartStat switch {
                2 => "TENTATIVE", 3 => "ACCEPTED", 4 => "DECLINED",
                _ => "NEEDS-ACTION"
            }, Role: r.Type == 2 ? "OPT-PARTICIPANT" : "REQ-PARTICIPANT", Rsvp: true,
            CuType: r.Type == 3 ? "RESOURCE" : "INDIVIDUAL")).ToList();
        if (atts.Count > 0) {
            (byte Type, string Email, string Name, int PartStat, bool Organizer) organizer = recipients.FirstOrDefault(r => r.Organizer);
            if (e.GetOrganizer() == null) {
                e.SetOrganizer(organizer.Email ?? ownerEmail, organizer.Email == null ? ownerName : organizer.Name);
            }
            e.SetAttendees(atts);
        } else {
            e.Remove("ATTENDEE");
        }
        // The sequence never decreases, even if the item carries a lower value.
        e.SetSequence(Math.Max(e.GetSequence(), GetNamed<int>(NamedProps.AppointmentSequence)));
        e.Set("DTSTAMP", EasCalendarMapper.FormatUtc(DateTimeOffset.UtcNow));
        e.Set("LAST-MODIFIED", EasCalendarMapper.FormatUtc(DateTimeOffset.UtcNow));

        // Returns default when the tag is unresolved or the value has another type: false for
        // bool, 0 for int, null for references.
        T? GetNamed<T>(NamedPropDef def) {
            uint tag;
            return ((tag = n.Tag(def)) != 0 && p.Get(tag)?.Value is T v) ? v : default;
        }

        // A whole time whose year is 1601 or earlier, including the default year 1 of a missing
        // value, is treated as unset.
        DateTime? WholeOrTag(NamedPropDef def, uint fallbackTag) {
            DateTime whole = GetNamed<DateTime>(def);
            return whole.Year > 1601 ? whole : p.Get(fallbackTag)?.Value as DateTime?;
        }
    }

    // Applies one modified occurrence, preferring the values of its embedded exception message.
    static void ApplyException(CalendarObject cal, ICalComponent master, MapiException ex, PropertyBag series,
        MapiNamedResolver n, IReadOnlyList<(PropertyBag Item, PropertyBag Embedded)>? items, string? tzId, bool seriesAllDay) {
        // The matching attachment is found by replace time, taken from the attachment's fixed tag
        // or else from the embedded message's named property, within one minute.
        PropertyBag? embedded = null;
        if (items != null) {
            uint replaceTag = n.Tag(NamedProps.ExceptionReplaceTime);
            foreach ((PropertyBag Item, PropertyBag Embedded) it in items) {
                DateTime? exT = it.Item.Get(PropTags.ExceptionReplaceTime)?.Value as DateTime?
                    ?? (replaceTag == 0 ? null : it.Embedded.Get(replaceTag)?.Value) as DateTime?;
                if (exT.HasValue && Math.Abs((exT.Value - ex.OriginalStartUtc.UtcDateTime).TotalMinutes) < 1) {
                    embedded = it.Embedded;
                    break;
                }
            }
        }
        // The override is found or created by the exception's original start.
        ICalComponent e = cal.GetOrCreateOverride(ex.OriginalStartUtc);
        DateTime s = GetEmbedded<DateTime>(NamedProps.AppointmentStartWhole), eU = GetEmbedded<DateTime>(NamedProps.AppointmentEndWhole);
        // Embedded start and end win when valid; otherwise the blob exception's times are used.
        DateTime s2 = s.Year > 1601 ? s : ex.StartUtc.UtcDateTime, eU2 = eU.Year > 1601 ? eU : ex.EndUtc.UtcDateTime;
        bool allDay = ex.AllDay ?? seriesAllDay;
        cal.SetTimes(e, new DateTimeOffset(s2, TimeSpan.Zero), new DateTimeOffset(eU2, TimeSpan.Zero), allDay, allDay ? null : tzId);
        // Subject priority is embedded message, then blob exception, then series subject, then
        // master SUMMARY.
        string subject = series.Get(PropTags.Subject)?.Value as string ?? master.GetText("SUMMARY");
        e.SetText("SUMMARY", (embedded?.Get(PropTags.Subject)?.Value as string ?? ex.Subject) ?? subject);
        string? loc = GetEmbedded<string>(NamedProps.Location) ?? ex.Location;
        if (loc != null) {
            e.SetText("LOCATION", loc);
        }
        if (embedded != null) {
            // The description is rewritten only when an embedded message was matched; otherwise
            // the override keeps its current one.
            e.SetText("DESCRIPTION", (embedded.Get(PropTags.Body)?.Value as string)?.Replace("\r\n", "\n"));
        }
        uint bt = embedded != null ? n.Tag(NamedProps.BusyStatus) : 0;
        // The embedded busy value wins; otherwise the blob's value is used, and if both are absent
        // show-as is left unchanged.
        int? busy = bt != 0 && embedded!.Get(bt)?.Value is int bv
            ? bv
            : ex.BusyStatus;
        if (busy.HasValue) {
            e.SetShowAs(ShowAsFromBusy(busy.Value));
        }
        // Occurrences of a modified series don't get their own STATUS:CANCELLED.
        e.Remove("STATUS");
        e.Set("DTSTAMP", EasCalendarMapper.FormatUtc(DateTimeOffset.UtcNow));
        e.Set("LAST-MODIFIED", EasCalendarMapper.FormatUtc(DateTimeOffset.UtcNow));

        // Always default when no embedded message was matched.
        T? GetEmbedded<T>(NamedPropDef def) {
            uint tag;
            return (embedded != null && (tag = n.Tag(def)) != 0 && embedded.Get(tag)?.Value is T v) ? v : default;
        }
    }
}
