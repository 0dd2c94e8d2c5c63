/*
 * Builds the ActiveSync email MeetingRequest element that a mobile client reads for a scheduling
 * message, and picks a message class from the scheduling METHOD. Build chooses one event from the
 * calendar and takes times, location, organizer and identity from it. It reuses
 * EasCalendarMapper's calendar projection for reminder, sensitivity, busy status, time zone and
 * recurrence. GlobalObjId turns the event UID into a base64 identifier, either passing through an
 * existing hex one or wrapping the UID after a fixed header, and can stamp an occurrence date into
 * it. Format writes every timestamp as UTC with milliseconds.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Xml.Linq;
using Evribex.Protocols.Calendar;

namespace Evribex.Protocols.ActiveSync;

/// <summary>
/// MeetingRequest + Calendar for scheduling messages: the server
/// writes, the mobile client reads. The emitted message class follows the
/// scheduling METHOD of the message.
/// </summary>
public static class EasMeetingRequestMapper
{
    private static readonly XNamespace Mail = EasWbxmlCodec.NsEmail;
    private static readonly XNamespace Mail2 = EasWbxmlCodec.NsEmail2;
    private static readonly XNamespace Base = EasWbxmlCodec.NsAirSyncBase;

    /// <summary>GlobalObjId header bytes.</summary>
    private static readonly byte[] GoidHeader =
        Convert.FromHexString("040000008200E00074C5B7101A82E008");

    /// <summary>
    /// The match ignores case, and any other METHOD, such as COUNTER, falls through to IPM.Note.
    /// </summary>
    public static string MessageClassFor(string method)
    {
        switch (method.ToUpperInvariant())
        {
            case "REQUEST": return "IPM.Schedule.Meeting.Request";
            case "CANCEL":  return "IPM.Schedule.Meeting.Canceled";
            case "REPLY":   return "IPM.Schedule.Meeting.Resp.Pos";
        }
        return "IPM.Note";
    }

    /// <summary>
    /// The <c>MeetingRequest</c> element for an inbound message, or null for METHODs
    /// other than REQUEST and CANCEL, or when the calendar has no usable event.
    /// </summary>
    public static XElement? Build(CalendarObject cal, string method, int easVersion)
    {
        // Calendar text such as location and organizer passes through the codec's sanitizer before
        // it is written.
        string San(string x) => EasWbxmlCodec.SanitizeXmlText(x);

        var m = method.ToUpperInvariant();
        // REPLY gets a message class from MessageClassFor but no MeetingRequest element here.
        if (m is not ("REQUEST" or "CANCEL")) return null;

        // With a single event and an override present, that occurrence is
        // described; otherwise the master.
        var firstOverride = cal.Overrides.FirstOrDefault();
        // If the calendar's only event is an override, that occurrence is described. Otherwise the
        // master is used, and with no master the result is null.
        var inst = firstOverride is not null && cal.Events.Count() == 1 ? firstOverride : cal.Master;
        if (inst is null) return null;
        var t = cal.GetTimes(inst);
        if (t is null) return null;
        var calApp = EasCalendarMapper.ToEas(cal, string.Empty, cal.Uid, EasWbxmlCodec.NsAirSync);
        // C reads a child of the calendar projection by local name, ignoring namespace, and gives
        // an empty string when it is absent.
        string C(string by) => calApp.Elements().FirstOrDefault(e => e.Name.LocalName == by)?.Value ?? string.Empty;

        var el = new XElement(Mail + "MeetingRequest");
        el.Add(new XElement(Mail + "AllDayEvent", t.Value.AllDay ? "1" : "0"));
        el.Add(new XElement(Mail + "StartTime", Format(t.Value.Start)));
        var stampProp = ICalDateTime.FromProperty(inst.Get("DTSTAMP"));
        // When DTSTAMP is missing, the current time is used instead.
        var stamp = stampProp is { } stampValue
            ? stampValue.ToUtc(cal.Zones) : DateTimeOffset.UtcNow;
        el.Add(new XElement(Mail + "DTStamp", Format(stamp)));
        el.Add(new XElement(Mail + "EndTime", Format(t.Value.End)));

        var isInstance = inst.Get("RECURRENCE-ID") is not null;
        // InstanceType is 3 for an occurrence carrying RECURRENCE-ID, 1 for a recurring master and
        // 0 for a single event.
        el.Add(new XElement(Mail + "InstanceType",
            isInstance ? "3" : cal.IsRecurring ? "1" : "0"));

        var location = inst.GetText("LOCATION");
        // Version 160 and above nests the location in an AirSyncBase Location/DisplayName pair,
        // while older versions use a plain email Location.
        if (location.Length > 0)
            el.Add(easVersion >= 160
                ? new XElement(Base + "Location", new XElement(Base + "DisplayName", San(location)))
                : new XElement(Mail + "Location", San(location)));

        if (CalendarEventFields.GetOrganizer(inst) is { } org)
            el.Add(new XElement(Mail + "Organizer",
                San(org.Item2.Length > 0 ? $"\"{org.Item2}\" <{org.Item1}>" : org.Item1)));

        // For an occurrence, name it by its RECURRENCE-ID.
        if (isInstance && ICalDateTime.FromProperty(inst.Get("RECURRENCE-ID")) is { } rid)
            el.Add(new XElement(Mail + "RecurrenceId", Format(rid.ToUtc(cal.Zones))));

        var reminder = C("Reminder");
        if (reminder is { Length: > 0 })
            el.Add(new XElement(Mail + "Reminder", reminder));

        // Only REQUEST asks the recipient for a response, and CANCEL writes 0.
        el.Add(new XElement(Mail + "ResponseRequested", m == "REQUEST" ? "1" : "0"));

        // An occurrence is described as an instance, without the series' recurrence.
        if (!isInstance)
        {
            var recurrence = calApp.Elements().FirstOrDefault(e => e.Name.LocalName == "Recurrence");
            if (recurrence is not null)
            {
                var meetingRecurrence = new XElement(Mail + "Recurrence");
                // Known fields are copied in this fixed order. Until is parsed and rewritten in
                // Format's millisecond form, and is copied as it stands if it does not parse.
                foreach (var name in new[] { "Type", "Interval", "Until", "Occurrences",
                    "WeekOfMonth", "DayOfMonth", "DayOfWeek", "MonthOfYear" })
                {
                    var value = recurrence.Elements().FirstOrDefault(e => e.Name.LocalName == name);
                    if (value is not null)
                    {
                        var formatted = name == "Until" && EasCalendarMapper.ParseUtc(value.Value) is { } until
                            ? Format(until) : value.Value;
                        meetingRecurrence.Add(new XElement(Mail + name, formatted));
                    }
                }
                el.Add(new XElement(Mail + "Recurrences", meetingRecurrence));
            }
        }

        el.Add(new XElement(Mail + "Sensitivity", C("Sensitivity") is { Length: > 0 } s ? s : "0"));
        // A cancellation always writes BusyStatus 0; otherwise the projected value is used, or 2
        // when it is empty.
        el.Add(new XElement(Mail + "BusyStatus", m == "CANCEL" ? "0"
            : C("BusyStatus") is { Length: > 0 } b ? b : "2"));
        // TimeZone is always emitted, even as an empty element.
        el.Add(new XElement(Mail + "TimeZone", C("TimeZone")));
        DateTimeOffset? instance = isInstance && ICalDateTime.FromProperty(inst.Get("RECURRENCE-ID")) is { } ridValue
            ? ridValue.ToUtc(cal.Zones) : null;
        // Passing the occurrence date gives each overridden occurrence its own identifier, derived
        // from the series UID.
        el.Add(new XElement(Mail + "GlobalObjId", GlobalObjId(cal.Uid, instance)));

        if (easVersion >= 141)
        {
            // A REQUEST whose SEQUENCE is above 0 is 2, a first REQUEST is 1, and CANCEL is 0.
            var meetingMessageType = m == "REQUEST"
                ? CalendarEventFields.GetSequence(inst) > 0 ? 2 : 1 : 0;
            el.Add(new XElement(Mail2 + "MeetingMessageType", meetingMessageType.ToString(CultureInfo.InvariantCulture)));
        }
        return el;
    }

    /// <summary>
    /// A stable GlobalObjId from a client-supplied UID. When the UID is already
    /// one it is carried through unchanged. An <c>instanceUtc</c> writes the
    /// instance's original-date stamp (bytes 16-19, big-endian year-month-day).
    /// </summary>
    public static string GlobalObjId(string uid, DateTimeOffset? instanceUtc = null)
    {
        byte[] goid;
        // At least 82 hex characters means at least 41 bytes, one more than the 40-byte fixed
        // prefix. Such a UID that decodes as hex is reused as is.
        if (uid.Length >= 82 && uid.StartsWith("040000008200E00074C5B7101A82E008", StringComparison.OrdinalIgnoreCase)
            && TryHex(uid, out var carried))
        {
            goid = carried; // already a GlobalObjId
        }
        else
        {
            var bytes = new System.Collections.Generic.List<byte>();
            bytes.AddRange(System.Text.Encoding.ASCII.GetBytes("vCal-Uid"));
            // The UID payload is the ASCII tag, four bytes 01 00 00 00, the UTF-8 UID and a
            // terminating zero. For example, "abc" gives 8+4+3+1 = 16 bytes.
            bytes.Add(0x01); bytes.Add(0); bytes.Add(0); bytes.Add(0);
            bytes.AddRange(System.Text.Encoding.UTF8.GetBytes(uid));
            bytes.Add(0);
            var data = bytes.ToArray();
            // The header fills bytes 0-15 and the payload length goes little-endian at 36, so
            // "abc" yields a 56-byte array with 16 at offset 36. Bytes 16-35 stay zero.
            goid = new byte[40 + data.Length];
            GoidHeader.CopyTo(goid, 0);
            BinaryPrimitives.WriteInt32LittleEndian(goid.AsSpan(36), data.Length);
            data.CopyTo(goid, 40);
        }

        // The year is split into a high and a low byte, followed by the month and the day,
        // overwriting bytes 16-19.
        if (instanceUtc is { } t && goid.Length >= 20)
        {
            goid[16] = (byte)(t.Year >> 8);
            goid[17] = (byte)(t.Year & 0xFF);
            goid[18] = (byte)t.Month;
            goid[19] = (byte)t.Day;
        }
        return Convert.ToBase64String(goid);
    }

    private static bool TryHex(string s, out byte[] bytes)
    {
        // Malformed hex returns false, so GlobalObjId wraps the UID instead of carrying it.
        try { bytes = Convert.FromHexString(s); return true; }
        catch (FormatException) { bytes = []; return false; }
    }

    private static string Format(DateTimeOffset d) =>
        d.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}
