/*
 * Builds and sends iCalendar meeting mail: organizer requests and cancellations, attendee replies,
 * and a plain notice to an organizer after someone answers on the public invitation page. Each
 * send method gets its calendar part from ITipMessages and renders localized HTML and plain-text
 * bodies through BuildBody and the date helpers. It then hands one message per distinct recipient
 * address to SendAsync, which wraps the delivery service and turns a failure into a logged false.
 * Requests carry a response link per attendee. The link holds a signed token over organizer id,
 * event UID, lowercased address and the event's invite nonce, which ReadTokenAsync checks and
 * unpacks.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Evribex.Core.Domain;
using Evribex.Protocols.Calendar;
using Evribex.Server.Localization;
using Evribex.Server.Services.Crypto;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>Sends calendar-invitation mail (RFC 6047 iMIP: REQUEST / CANCEL / REPLY) with the method and the <c>text/calendar</c> part, optionally keeping a copy in Sent Items.</summary>
public sealed class CalendarInvitationMailer
{
    private readonly LocalMailDeliveryAndComposeService delivery;
    private readonly ServerSecretKeyring keyring;
    private readonly ILogger<CalendarInvitationMailer> log;

    /// <summary>
    /// Both signing and verifying pass this purpose to the keyring, so the two calls must keep
    /// using the same string.
    /// </summary>
    private const string TokenPurpose = "calendar-invite";
    /// <summary>
    /// Passed as the producer identifier into every calendar part built by ITipMessages.
    /// </summary>
    private const string ProdId = "-//garnonia GmbH//evribex Calendar 1.3//DE";

    public CalendarInvitationMailer(LocalMailDeliveryAndComposeService delivery, ServerSecretKeyring keyring, ILogger<CalendarInvitationMailer> logger)
    {
        this.delivery = delivery;
        this.keyring = keyring;
        this.log = logger;
    }

    // --- Public invite links ----------------------------------------------------------
    // A signed, stateless token per attendee. The token names the event by organizer + UID.
    private sealed record TokenPayload(string p, string u, string a, string n);

    /// <summary>
    /// The payload keeps the principal id as 32 hex digits without dashes and the attendee address
    /// lowercased, so a link for "Ann@x" and one for "ann@x" carry the same attendee. The nonce
    /// ties the token to the event's current X-EVRIBEX-INVITE-NONCE.
    /// </summary>
    public Task<string> CreateTokenAsync(Guid principalId, string uid, string attendee, string nonce, CancellationToken ct)
        => keyring.SignAsync(TokenPurpose, JsonSerializer.SerializeToUtf8Bytes(new TokenPayload(principalId.ToString("N"), uid, attendee?.ToLowerInvariant(), nonce)), ct);

    public async Task<CalendarInviteToken?> ReadTokenAsync(string token, CancellationToken ct)
    {
        // A null token is verified as an empty string, so a missing token yields null like any
        // other token that fails verification.
        var payload = await keyring.VerifyAsync(TokenPurpose, token ?? string.Empty, ct).ConfigureAwait(false);
        if (payload == null) return null;
        try
        {
            var p = JsonSerializer.Deserialize<TokenPayload>(payload);
            // The record's property names are the JSON keys, so renaming them would leave tokens
            // already sent without a readable principal id. Those tokens would then come back as
            // null here, as would any payload whose id is not 32 plain hex digits.
            return p != null && Guid.TryParseExact(p.p, "N", out var id) ? new CalendarInviteToken(id, p.u, p.a, p.n) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Trailing slashes on the base are trimmed first, so a base ending in one or more "/" still
    /// gives exactly one slash before "invite".
    /// </summary>
    public static string InviteUrl(string baseUrl, string token) => baseUrl.TrimEnd('/') + "/invite/" + token;

    /// <summary>Send a REQUEST (new invite or an update) to the given recipients. <paramref name="focus"/> is the occurrence whose title/where/links to show — null means the master (a whole-series change); <paramref name="actingUser"/> is who clicked save, recorded as the <c>Sender</c>. Returns the count actually delivered to.</summary>
    public async Task<int> SendRequestAsync(Principal organizer, string fromAddress, CalendarObject cal, IEnumerable<CalendarAttendee> recipients, bool isUpdate, CalendarMailContext ctx, CancellationToken ct, ICalComponent? focus = null, Principal? actingUser = null)
    {
        var ev = cal.Master;
        // The focused occurrence supplies the title, time, attachments and body, but the calendar
        // part below is always built from the whole calendar object.
        var shown = focus ?? ev;
        var ics = ITipMessages.BuildRequest(cal, ProdId);

        // The nonce is read from the master, not the focused occurrence, because tokens are
        // checked against the event as a whole.
        var nonce = ev.GetText("X-EVRIBEX-INVITE-NONCE");

        // Attachments with no data are dropped. The rest are sent base64-encoded with their file
        // name and content type.
        var files = CalendarEventFields.GetAttachments(shown)
            .Where(p => p.Data is { Length: > 0 })
            .Select(p => new ComposeAttachmentDto(p.FileName, p.ContentType, Convert.ToBase64String(p.Data)))
            .ToList();

        var title = Title(shown, ctx);
        var when = WhenShort(cal, shown, ctx);
        var subject = I18n.T(ctx.Lang, isUpdate ? "server.invitation.subjectUpdated" : "server.invitation.subjectInvitation", new { title, when });
        // No notice for a first invitation. For an update, the master gets the whole-meeting
        // wording, and a single occurrence gets wording that names its time.
        var notice = isUpdate
            ? ReferenceEquals(shown, ev)
                ? I18n.T(ctx.Lang, "server.invitation.meetingChanged")
                : I18n.T(ctx.Lang, "server.invitation.occurrenceChanged", new { when })
            : null;

        var sent = 0;
        var first = true;
        // Recipients are de-duplicated on the exact Email string, so addresses differing only in
        // case each get a message.
        foreach (var a in recipients.DistinctBy(x => x.Email))
        {
            // Each recipient gets their own response link; empty when the event has no nonce.
            var inviteLink = nonce.Length > 0
                ? InviteUrl(ctx.BaseUrl, await CreateTokenAsync(organizer.Id, cal.Uid, a.Email, nonce, ct).ConfigureAwait(false))
                : string.Empty;

            // The body is rebuilt for every recipient because it embeds that recipient's own
            // response link. With an empty link, BuildBody leaves out the answer buttons.
            var (html, text) = BuildBody(cal, shown, ctx, inviteLink, notice, cancelled: false);

            // The mail is sent as the acting user when one is given, while the from address stays
            // the one passed in.
            var ok = await SendAsync(actingUser ?? organizer, fromAddress, a.Email, subject, html, text, method: "REQUEST", ics, files, first, ct).ConfigureAwait(false);
            if (ok) sent++;
            // Cleared after the first attempt whether or not it succeeded, so at most one copy is
            // kept in Sent Items.
            first = false; // Save the first copy to Sent Items once
        }
        return sent;
    }

    /// <summary>Send a CANCEL to the previously-invited recipients.</summary>
    public async Task<int> SendCancelAsync(Principal organizer, string fromAddress, CalendarObject cal, IReadOnlyCollection<CalendarAttendee> recipients, DateTimeOffset? recurrenceIdUtc, CalendarMailContext ctx, CancellationToken ct, Principal? actingUser = null)
    {
        // An empty recipient list returns before anything is built.
        if (recipients.Count == 0) return 0;
        var ev = cal.Master;
        var ics = ITipMessages.BuildCancel(cal, recipients, recurrenceIdUtc, ProdId);
        // For a single occurrence, the time shown starts at the recurrence id and lasts as long as
        // the master. For example, a master running 09:00 to 10:30 gives that occurrence a
        // 90-minute span. The all-day flag is taken from the master too.
        var when = recurrenceIdUtc is { } rid ? FormatWhen(rid, rid + Duration(cal, ev), cal.GetTimes(ev)?.AllDay == true, ctx) : WhenShort(cal, ev, ctx);
        var subject = I18n.T(ctx.Lang, "server.invitation.subjectCanceled", new { title = Title(ev, ctx), when });
        // The body is built once, because a cancellation has no response link and every recipient
        // gets the same text.
        var (html, text) = BuildBody(cal, ev, ctx, inviteLink: string.Empty, notice: recurrenceIdUtc is null ? I18n.T(ctx.Lang, "server.invitation.meetingCanceled") : I18n.T(ctx.Lang, "server.invitation.occurrenceCanceled", new { when }), cancelled: true);

        var sent = 0;
        foreach (var a in recipients.DistinctBy(x => x.Email))
        {
            // A Sent Items copy is requested until one delivery succeeds. If the first recipient
            // fails, the next attempt asks for the copy again.
            var ok = await SendAsync(actingUser ?? organizer, fromAddress, a.Email, subject, html, text, method: "CANCEL", ics, files: [], saveToSent: sent == 0, ct).ConfigureAwait(false);
            if (ok) sent++;
        }
        return sent;
    }

    /// <summary>Send an attendee's REPLY (and a visible note) back to the organizer.</summary>
    public async Task<bool> SendReplyAsync(Principal attendee, string attendeeEmail, CalendarObject cal, ICalComponent ev, string partStat, string? comment, CalendarMailContext ctx, CancellationToken ct, Principal? actingUser = null)
    {
        // Without an organizer on the event there is nowhere to reply, so nothing is sent.
        if (CalendarEventFields.GetOrganizer(ev) is not { } org) return false;
        var ics = ITipMessages.BuildReply(cal, ev, attendeeEmail, attendee.DisplayName, partStat, comment, ProdId);

        // The answer is normalized first: ACCEPTED, TENTATIVE and DECLINED pass through in upper
        // case, and anything else becomes OTHER. Translations therefore only need those four
        // values.
        var verb = AnswerVerb(partStat, ctx.Lang);
        // A blank display name falls back to the address that is answering.
        var who = string.IsNullOrWhiteSpace(attendee.DisplayName) ? attendeeEmail : attendee.DisplayName;
        var subject = verb + ": " + Title(ev, ctx);
        var sentence = I18n.T(ctx.Lang, "server.invitation.answerLine", new { name = who, response = Status(partStat) });
        var text = sentence + (string.IsNullOrWhiteSpace(comment) ? "" : "\n\n" + comment.Trim());
        // The comment is trimmed and HTML-encoded, and pre-wrap styling keeps the line breaks it
        // had in the text version.
        var html = "<p>" + Enc(sentence) + "</p>" + (string.IsNullOrWhiteSpace(comment) ? "" : "<p style=\"white-space:pre-wrap\">" + Enc(comment.Trim()) + "</p>");

        // Replies go to the organizer's address taken from the event, and a copy is always kept in
        // the sender's Sent Items.
        var ok = await SendAsync(actingUser ?? attendee, attendeeEmail, org.Email, subject, html, text, method: "REPLY", ics, [], saveToSent: true, ct).ConfigureAwait(false);
        return ok;
    }

    /// <summary>Tell the organizer that an attendee answered through the public invitation page.</summary>
    public async Task NotifyOrganizerAsync(Principal organizer, string title, string who, string partStat, string comment, CalendarMailContext ctx, CancellationToken ct)
    {
        var sentence = I18n.T(ctx.Lang, "server.invitation.answerLineViaLink", new { name = who, response = Status(partStat) });
        var text = sentence + (string.IsNullOrWhiteSpace(comment) ? "" : "\n\n" + comment.Trim());
        var html = "<p>" + Enc(sentence) + "</p>" + (string.IsNullOrWhiteSpace(comment) ? "" : "<p style=\"white-space:pre-wrap\">" + Enc(comment.Trim()) + "</p>");
        // No method and no calendar part are passed, so this is ordinary mail. It is addressed
        // from and to the organizer's own Name, and no copy is saved.
        await SendAsync(organizer, organizer.Name, organizer.Name, AnswerVerb(partStat, ctx.Lang) + ": " + title, html, text, null, null, [], saveToSent: false, ct).ConfigureAwait(false);
    }

    private async Task<bool> SendAsync(Principal sender, string from, string to, string subject, string html, string text, string? method, string? ics, List<ComposeAttachmentDto> files, bool saveToSent, CancellationToken ct)
    {
        try
        {
            // An empty attachment list is passed as null. Method and calendar text go in as their
            // own fields, and the remaining request fields are left null.
            var result = await delivery.ComposeAndSendAsync(
                sender,
                new ComposeMailRequestDto(from, [to], null, null, subject, html, text, null,
                    files.Count > 0 ? files : null, null, null, null, null, null, null, null, null,
                    method, ics, null, null, null, null, null),
                saveToSent,
                externalQuotaPlanner: null,
                ct,
                null,
                null,
                null).ConfigureAwait(false);

            // A refusal from the delivery service is logged with its code and message and reported
            // as false, not thrown.
            if (!result.Succeeded) log.LogWarning("Meeting mail to {To} not sent: {Code} {Message}", to, result.ErrorCode, result.ErrorMessage);
            return result.Succeeded;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any other exception is logged and turned into false, so one bad recipient does not
            // stop the loop in the callers. Cancellation is not caught and still propagates.
            log.LogWarning(e, "Meeting mail to {To} failed.", to);
            return false;
        }
    }

    /// <summary>The validated PARTSTAT as written into mail text; anything unknown becomes OTHER.</summary>
    private static string Status(string? partStat) => partStat.ToUpperInvariant() switch
    {
        "ACCEPTED" or "TENTATIVE" or "DECLINED" => partStat.ToUpperInvariant(),
        _ => "OTHER"
    };

    /// <summary>The localized word for an answer ("Accepted"/"Angenommen").</summary>
    public static string AnswerVerb(string? partStat, string lang)
        => I18n.T(lang, "server.invitation.answerVerb", new { response = Status(partStat) });


    private static string Title(ICalComponent ev, CalendarMailContext ctx)
    {
        var t = ev.GetText("SUMMARY");
        // An empty SUMMARY is replaced by the localized "untitled" text.
        return t.Length > 0 ? t : I18n.T(ctx.Lang, "server.invitation.untitled");
    }

    private static TimeSpan Duration(CalendarObject cal, ICalComponent ev)
    {
        var t = cal.GetTimes(ev);
        // Without usable times, one hour is assumed as the duration.
        return t is { } ? t.Value.End - t.Value.Start : TimeSpan.FromHours(1);
    }

    public static string WhenShort(CalendarObject cal, ICalComponent ev, CalendarMailContext ctx)
    {
        var t = cal.GetTimes(ev);
        // Without times, the "when" text is empty, and BuildBody still prints the row with no
        // value.
        return t is { } ? FormatWhen(t.Value.Start, t.Value.End, t.Value.AllDay, ctx) : string.Empty;
    }

    public static string FormatWhen(DateTimeOffset start, DateTimeOffset end, bool allDay, CalendarMailContext ctx)
    {
        var ci = UiLanguages.Culture(ctx.Lang);
        if (allDay)
        {
            var s = start.UtcDateTime.Date;
            // All-day ends are exclusive. A one-day event ends the next day, so e falls back to
            // the start date, e <= s holds, and the single-date wording is used. A three-day event
            // shows its first and last dates.
            var e = end.UtcDateTime.Date.AddDays(-1); // exclusive
            var d = Pattern(ctx.Lang, "dddd, d. MMMM yyyy", "dddd, MMMM d, yyyy", "D");
            return e <= s ? I18n.T(ctx.Lang, "server.invitation.allDay", new { date = s.ToString(d, ci) })
                          : $"{s.ToString(d, ci)} - {e.ToString(d, ci)}";
        }
        // Timed events are shown in the context's zone, not in the zone the event was stored with.
        var tz = ICalTimeZones.Resolve(ctx.TimeZone);
        var ls = ICalTimeZones.UtcToLocal(start, tz);
        var le = ICalTimeZones.UtcToLocal(end, tz);
        var dp = Pattern(ctx.Lang, "ddd, d. MMM yyyy", "ddd, MMM d, yyyy", "ddd " + ci.DateTimeFormat.ShortDatePattern);
        // German and English always use a 24-hour clock. Other languages use their culture's short
        // time pattern.
        var tp = ctx.Lang is "de" or "en" ? "HH:mm" : ci.DateTimeFormat.ShortTimePattern;
        var zone = ZoneLabel(tz, ls);
        // When start and end fall on the same local date the date is printed once, as in "… 09:00
        // - 10:00 (zone)". Otherwise both ends carry a date.
        return ls.Date == le.Date
            ? $"{ls.ToString(dp, ci)} {ls.ToString(tp, ci)} - {le.ToString(tp, ci)} ({zone})"
            : $"{ls.ToString(dp, ci)} {ls.ToString(tp, ci)} - {le.ToString(dp, ci)} {le.ToString(tp, ci)} ({zone})";
    }

    /// <summary>A self-identifying zone for a date-time line: the IANA name when there is one (or the
    /// Windows id mapped to one), plus the UTC offset in effect at that moment — "Europe/Berlin,
    /// UTC+02:00".</summary>
    private static string ZoneLabel(TimeZoneInfo tz, DateTime local)
    {
        // The offset is taken at the local start time, so it follows daylight saving. The label is
        // the IANA id when the zone has one, otherwise a mapped IANA id for a Windows id, and
        // failing that the raw id. An offset of minus two hours prints as "UTC-02:00", and plus
        // five and a half hours as "UTC+05:30".
        var off = tz.GetUtcOffset(local);
        var sign = off < TimeSpan.Zero ? "-" : "+";
        var id = tz.HasIanaId ? tz.Id : TimeZoneInfo.TryConvertWindowsIdToIanaId(tz.Id, out var iana) ? iana : tz.Id;
        return $"{id}, UTC{sign}{off.Duration():hh\\:mm}";
    }

    /// <summary>The date pattern for the body language: the German one, the English one, or the
    /// given fallback for any other language.</summary>
    internal static string Pattern(string lang, string de, string en, string other) => lang switch
    {
        "de" => de,
        "en" => en,
        _ => other
    };

    public static string DescribeRecurrence(RecurrenceRule? r, string lang)
    {
        if (r is null) return string.Empty;
        // An unrecognized language falls back to German.
        lang = UiLanguages.Normalize(lang) ?? "de";
        var ci = UiLanguages.Culture(lang);
        var days = string.Join(", ", r.ByDay.Select(d => ci.DateTimeFormat.GetDayName(d.day)));
        // An interval below 1 is shown as 1.
        var every = new { n = Math.Max(1, r.Interval) };
        // Any frequency other than daily, weekly or monthly is described as yearly.
        var s = r.Freq switch
        {
            "DAILY" => I18n.T(lang, "server.invitation.recurDaily", every),
            "WEEKLY" => I18n.T(lang, "server.invitation.recurWeekly", every),
            "MONTHLY" => I18n.T(lang, "server.invitation.recurMonthly", every),
            _ => I18n.T(lang, "server.invitation.recurYearly", every),
        };
        // Day names are added only for weekly rules that list BYDAY values.
        if (r.Freq == "WEEKLY" && days.Length > 0) s = I18n.T(lang, "server.invitation.recurOnDays", new { s, days });
        // COUNT wins over UNTIL when both are present. Each step wraps the previous sentence as
        // the template's "s" value.
        if (r.Count is { } c) s = I18n.T(lang, "server.invitation.recurCount", new { s, c });
        else if (r.Until is { } u) s = I18n.T(lang, "server.invitation.recurUntil", new { s, date = u.Value.ToString(Pattern(lang, "d. MMMM yyyy", "MMMM d, yyyy", "D"), ci) });
        return s;
    }

    private static string Enc(string s) => WebUtility.HtmlEncode(s);

    public static (string Html, string Text) BuildBody(CalendarObject cal, ICalComponent ev, CalendarMailContext ctx, string inviteLink, string? notice, bool cancelled)
    {
        var lang = ctx.Lang;
        var title = Title(ev, ctx);
        var when = WhenShort(cal, ev, ctx);
        // Recurrence text comes from this component's own RRULE. An occurrence without one shows
        // no "repeats" row.
        var recurrence = DescribeRecurrence(RecurrenceRule.Parse(ev.Get("RRULE")?.Value), lang);
        var loc = ev.GetText("LOCATION");
        var teams = CalendarEventFields.GetTeamsUrl(ev);
        // The join-meeting block is stripped from the description so the link is not shown twice
        // next to the button added below.
        var desc = CalendarEventFields.StripTeamsBlock(ev.GetText("DESCRIPTION"));
        var org = CalendarEventFields.GetOrganizer(ev);
        var attendees = CalendarEventFields.GetAttendees(ev);

        // The HTML and plain-text versions are built side by side and must be kept in step when
        // adding or removing rows.
        var txt = new StringBuilder();
        var h = new StringBuilder();
        h.Append("<div style=\"font-family:Segoe UI,Helvetica,Arial,sans-serif;max-width:640px;color:#1F2937\">");
        if (notice is not null)
        {
            txt.AppendLine(notice).AppendLine();
            var bg = cancelled ? "#FDECEC" : "#EEF4FC";
            var fg = cancelled ? "#9B1C1C" : "#1E3A8A";
            h.Append($"<p style=\"margin:0 0 12px;padding:10px 12px;border-radius:6px;background:{bg};color:{fg};font-weight:600\">{Enc(notice)}</p>");
        }
        var accent = cancelled ? "#B91C1C" : "#1F5FBF";
        h.Append($"<div style=\"border:1px solid #D9DEE7;border-left:4px solid {accent};border-radius:8px;padding:16px 18px\">");
        // The title of a cancelled meeting is struck through.
        h.Append($"<div style=\"font-size:18px;font-weight:700;margin-bottom:10px;{(cancelled ? "text-decoration:line-through;" : "")}\">{Enc(title)}</div>");
        h.Append("<table style=\"border-collapse:collapse;font-size:14px\">");
        // The label is encoded here, but the value is inserted as given, so callers must pass
        // already-encoded HTML.
        void Row(string label, string valueHtml)
            => h.Append($"<tr><td style=\"padding:3px 14px 3px 0;color:#6B7280;vertical-align:top;white-space:nowrap\">{Enc(label)}</td><td style=\"padding:3px 0\">{valueHtml}</td></tr>");

        Row(I18n.T(lang, "server.invitation.when"), Enc(when));
        if (recurrence.Length > 0) { Row(I18n.T(lang, "server.invitation.repeats"), Enc(recurrence)); }
        if (loc.Length > 0) { Row(I18n.T(lang, "server.invitation.where"), Enc(loc)); }
        if (org is { } o) { Row(I18n.T(lang, "server.invitation.organizer"), Enc(o.Name.Length > 0 ? o.Name + " <" + o.Email + ">" : o.Email)); }
        if (attendees.Count > 0)
        {
            // Attendees are listed one per line by name, or by address when they have no name, and
            // optional ones are marked.
            Row(I18n.T(lang, "server.invitation.attendees"), string.Join("<br>", attendees.Select(a => Enc(a.Name.Length > 0 ? a.Name : a.Email) + (a.IsOptional ? " <span style=\"color:#6B7280\">(" + I18n.T(lang, "server.invitation.optional") + ")</span>" : ""))));
        }
        h.Append("</table>");
        txt.AppendLine(title).AppendLine();
        txt.AppendLine($"{I18n.T(lang, "server.invitation.when")}: {when}");
        if (recurrence.Length > 0) { txt.AppendLine($"{I18n.T(lang, "server.invitation.repeats")}: {recurrence}"); }
        if (loc.Length > 0) { txt.AppendLine($"{I18n.T(lang, "server.invitation.where")}: {loc}"); }
        if (org is { } o2) { txt.AppendLine($"{I18n.T(lang, "server.invitation.organizer")}: {(o2.Name.Length > 0 ? o2.Name + " <" + o2.Email + ">" : o2.Email)}"); }
        if (attendees.Count > 0)
        {
            txt.AppendLine($"{I18n.T(lang, "server.invitation.attendees")}:");
            foreach (var a in attendees) txt.AppendLine($"  {(a.Name.Length > 0 ? a.Name : a.Email)}{(a.IsOptional ? " (" + I18n.T(lang, "server.invitation.optional") + ")" : "")}");
        }
        // Neither the join link nor the response buttons are offered for a cancelled meeting.
        if (teams.Length > 0 && !cancelled)
        {
            h.Append($"<div style=\"margin-top:14px\"><a href=\"{Enc(teams)}\" style=\"display:inline-block;background:#4B53BC;color:#fff;text-decoration:none;padding:9px 16px;border-radius:6px;font-weight:600\">{Enc(I18n.T(lang, "server.invitation.joinTeams"))}</a></div>");
            txt.AppendLine().AppendLine($"{I18n.T(lang, "server.invitation.teamsMeeting")}: {teams}");
        }
        // In the text version the description comes before the response link. In HTML it is placed
        // after the card.
        if (desc.Length > 0) { txt.AppendLine().AppendLine(desc); }
        if (inviteLink.Length > 0 && !cancelled)
        {
            h.Append("<div style=\"margin-top:16px\">");
            h.Append(Button("accepted", I18n.T(lang, "server.invitation.accept"), "#15803D"));
            h.Append(Button("tentative", I18n.T(lang, "server.invitation.tentative"), "#6B7280"));
            h.Append(Button("declined", I18n.T(lang, "server.invitation.decline"), "#B91C1C"));
            h.Append("</div>");
            txt.AppendLine().AppendLine($"{I18n.T(lang, "server.invitation.respondLink")}: {inviteLink}");
        }
        h.Append("</div>");
        if (desc.Length > 0) { h.Append($"<div style=\"margin-top:14px;font-size:14px;white-space:pre-wrap\">{Enc(desc)}</div>"); }
        h.Append($"<p style=\"margin-top:18px;font-size:12px;color:#9CA3AF\">{Enc(I18n.T(lang, "server.invitation.sentWith"))}</p>");
        h.Append("</div>");
        // TrimEnd drops the trailing blank lines left by AppendLine.
        return (h.ToString(), txt.ToString().TrimEnd());

        // The answer is appended as "?answer=" directly to the encoded link, which InviteUrl
        // builds with no query string of its own.
        string Button(string answer, string label, string color)
            => $"<a href=\"{Enc(inviteLink)}?answer={answer}\" style=\"display:inline-block;margin:0 6px 6px 0;background:{color};color:#fff;text-decoration:none;padding:8px 14px;border-radius:6px;font-weight:600;font-size:14px\">{Enc(label)}</a>";
    }
}
