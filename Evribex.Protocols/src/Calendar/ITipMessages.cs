namespace Evribex.Protocols.Calendar;

/// <summary>iTIP messages (RFC 5546) for group scheduling over iMIP (RFC 6047).</summary>
public static class ITipMessages
{
	public const string Request = "REQUEST";
	public const string Cancel = "CANCEL";
	public const string Reply = "REPLY";

	/// <summary>Attendee partstats, for the reply-status choices.</summary>
	public static readonly string[] PartStats = ["ACCEPTED", "TENTATIVE", "DECLINED"];

	/// <summary>METHOD:REQUEST carrying every event of the set: the master and its overrides.</summary>
	public static string BuildRequest(CalendarObject cal, string prodId)
	{
		var root = NewRoot(cal, prodId, Request);
		foreach (var e in cal.Events)
		{
			// The clone leaves the stored event intact; only the outgoing copy loses private
			// properties, alarms and binary attachments.
			var c = Clean(e);
			c.Set("DTSTAMP", ICalDateTime.Utc(DateTimeOffset.UtcNow).Format());
			// Invitees reading the iMIP copy see the organizer's intended status.
			c.Set("X-MICROSOFT-CDO-INTENDEDSTATUS", CalendarEventFields.ShowAsCode(CalendarEventFields.GetShowAs(e)));
			root.Children.Add(c);
		}
		return root.Serialize();
	}

	/// <summary>METHOD:CANCEL for the whole series (with the master's RRULE/EXDATE), or for one instance (RECURRENCE-ID = the given start), so the rest of the series stays on the attendee's calendar.</summary>
	public static string BuildCancel(CalendarObject cal, IReadOnlyCollection<CalendarAttendee> recipients, DateTimeOffset? recurrenceIdUtc, string prodId)
	{
		var master = cal.Master ?? throw new InvalidOperationException("No VEVENT.");
		var root = NewRoot(cal, prodId, Cancel);
		// An instance with no override is cancelled through the master, so its times are rebuilt
		// below.
		var src = recurrenceIdUtc is { } r ? (cal.FindOverride(r) ?? master) : master;
		var ev = new ICalComponent("VEVENT");
		CopyProps(src, ev, "UID", "SUMMARY", "LOCATION", "ORGANIZER", "DTSTART", "DTEND", "DURATION");
		if (recurrenceIdUtc is { } ri)
		{
			// Without an override, the instance's times follow from its start and the master's duration.
			if (ReferenceEquals(src, master))
			{
				var t = cal.GetTimes(master)!.Value;
				cal.SetTimes(ev, ri, ri + (t.End - t.Start), t.AllDay, cal.GetTzId(master));
			}
			// The value type of the RECURRENCE-ID follows the series, so the attendee's client can
			// match it to the instance it holds.
			ev.Properties.Add(cal.OccurrenceValue(ri).ApplyTo(new ICalProperty("RECURRENCE-ID", "")));
		}
		else
		{
			// A whole-series cancel carries the rule and exclusions so the receiver can identify
			// every instance being removed.
			CopyProps(master, ev, "RRULE", "EXDATE");
		}
		CalendarEventFields.SetAttendees(ev, recipients);
		// The sequence must exceed both the master's and the override's so the cancel outranks
		// whichever one the attendee last received.
		CalendarEventFields.SetSequence(ev, Math.Max(CalendarEventFields.GetSequence(master), CalendarEventFields.GetSequence(src)) + 1);
		ev.Set("STATUS", "CANCELLED");
		ev.Set("DTSTAMP", ICalDateTime.Utc(DateTimeOffset.UtcNow).Format());
		root.Children.Add(ev);
		return root.Serialize();
	}

	/// <summary>METHOD:REPLY carrying the respondent's own attendee entry with a new partstat, for a received invitation. <paramref name="ev"/> is the invitation component being answered (master or override).</summary>
	public static string BuildReply(CalendarObject cal, ICalComponent ev, string attendeeEmail, string attendeeName, string partStat, string comment, string prodId)
	{
		var root = NewRoot(cal, prodId, Reply);
		var out0 = new ICalComponent("VEVENT");
		CopyProps(ev, out0, "UID", "RECURRENCE-ID", "SEQUENCE", "SUMMARY", "DTSTART", "DTEND", "DURATION", "ORGANIZER");
		// The reply names only the respondent; other attendees are left out of a REPLY.
		CalendarEventFields.SetAttendees(out0, [new CalendarAttendee(attendeeEmail, attendeeName, partStat.ToUpperInvariant(), "REQ-PARTICIPANT", false, "INDIVIDUAL")]);
		out0.SetText("COMMENT", comment);
		out0.Set("DTSTAMP", ICalDateTime.Utc(DateTimeOffset.UtcNow).Format());
		root.Children.Add(out0);
		return root.Serialize();
	}

	/// <summary>The method and calendar of an iTIP message, or null if the text is not one: a VCALENDAR with an event and a METHOD.</summary>
	public static (string method, CalendarObject cal)? Parse(string ics)
	{
		var cal = CalendarObject.Parse(ics);
		if (cal == null || cal.Master == null)
		{
			return null;
		}
		var method = cal.Root.GetText("METHOD").ToUpperInvariant();
		// A calendar without METHOD is plain data, not a scheduling message, so it yields null.
		return method.Length > 0 ? (method, cal) : null;
	}

	/// <summary>A fresh root with the given method, carrying the embedded VTIMEZONEs so zoned times resolve for the invitees like for the organizer.</summary>
	private static ICalComponent NewRoot(CalendarObject cal, string prodId, string method)
	{
		var root = new ICalComponent("VCALENDAR");
		root.Set("PRODID", prodId);
		root.Set("VERSION", "2.0");
		root.Set("CALSCALE", "GREGORIAN");
		root.Set("METHOD", method);
		// Clones keep the outgoing message independent of the source calendar.
		root.Children.AddRange(cal.Root.Children.Where(c => c.Name == "VTIMEZONE").Select(c => c.Clone()));
		return root;
	}

	/// <summary>The event without private extension properties, alarms, or inline attachments.</summary>
	private static ICalComponent Clean(ICalComponent ev)
	{
		var c = ev.Clone();
		c.Properties.RemoveAll(p => p.Name.StartsWith("X-EVRIBEX-", StringComparison.Ordinal) || p.Name.StartsWith("X-MOZ-", StringComparison.Ordinal) || p.Name == "ATTACH" && string.Equals(p.GetParam("VALUE"), "BINARY", StringComparison.OrdinalIgnoreCase));
		c.Children.RemoveAll(a => a.Name == "VALARM");
		return c;
	}

	private static void CopyProps(ICalComponent from, ICalComponent to, params string[] names)
	{
		foreach (var n in names)
		{
			foreach (var p in from.GetAll(n))
			{
				to.Properties.Add(p.Clone());
			}
		}
	}
}
