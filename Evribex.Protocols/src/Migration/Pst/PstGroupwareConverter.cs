/*
 * Converts messages from a PST store into text calendar and contact formats: appointments become
 * an iCalendar document, contacts a vCard 3.0, tasks a VTODO and notes a VJOURNAL. Each public To*
 * method runs its private builder through PstGuard.Run. BuildICalendar reads the start, end,
 * all-day flag, recurrence blob and time-zone block from named properties. It writes the master
 * event, then one extra VEVENT for each recurrence exception, all with the same UID. AppendCommon
 * fills in summary, attendees, transparency and alarm for both kinds of event, and Categories and
 * AppointmentUid are shared helpers.
 */
using MimeKit;
using Evribex.Protocols.Notes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
namespace Evribex.Protocols.Migration.Pst;
public static class PstGroupwareConverter
{
/// <summary>
/// Local ids of named properties; each call site pairs one with the property set it is read from.
/// </summary>
const int LidStartWhole=0x820D,LidEndWhole=0x820E,LidBusyStatus=0x8205,LidLocation=0x8208,LidSubType=0x8215,LidRecur=0x8216,LidRecurring=0x8223,LidTimeZoneStruct=0x8233,LidTimeZoneDescription=0x8234,LidReminderDelta=0x8501,LidReminderSet=0x8503,LidCommonStart=0x8516,LidCommonEnd=0x8517,LidGlobalObjectId=0x0003,LidCleanGlobalObjectId=0x0023;
public static IReadOnlyList<string> Categories(PstPropertyBag p)
{
    // Keywords is looked up by name in the public-strings set; if the store never mapped that
    // name, an empty list is returned, and blank entries are always dropped.
    ushort? id=p.Named(PstNamedPropertyMap.PsPublicStrings,"Keywords");return id==null?new List<string>():p.GetMultiString(id.Value).Where(s=>!string.IsNullOrWhiteSpace(s)).ToList();
}
public static string AppointmentUid(PstMessage m)
{
    // Prefers the clean global object id and falls back to the plain one.
    PstPropertyBag p=m.Properties;var d=p.GetNamedBinary(PstPropSet.Meeting,LidCleanGlobalObjectId)??p.GetNamedBinary(PstPropSet.Meeting,LidGlobalObjectId);
    // A length above 52 guarantees at least one byte after the marker checked at offset 40, where
    // the embedded UID text begins.
    if(d!=null&&d.Length>52&&Encoding.ASCII.GetString(d,40,8)=="vCal-Uid")
    {
        var u=Encoding.UTF8.GetString(d,52,d.Length-52).TrimEnd('\0');
        // The embedded text is used only if it is non-empty, shorter than 250 characters and free
        // of control characters; otherwise control falls through to the hex form.
        if(u.Length>0&&u.Length<250&&u.All(c=>!char.IsControl(c)))return u;
    }
    // Blobs of 16 to 512 bytes become their hex string; no blob, or one of any other length, gets
    // a hash of the message identity instead.
    if(d!=null&&d.Length>=16&&d.Length<=512)return Convert.ToHexString(d);
    return "pst-"+PstIcs.Hash("appt|"+PstMimeBuilder.Identity(m));
}
public static string? ToICalendar(PstMessage m,List<string>? warnings=null)=>PstGuard.Run(()=>BuildICalendar(m,warnings));
public static string? ToVCard(PstMessage m)=>PstGuard.Run(()=>BuildVCard(m));
public static string? ToVTodo(PstMessage m)=>PstGuard.Run(()=>BuildVTodo(m));
public static string? ToVJournal(PstMessage m)=>PstGuard.Run(()=>BuildVJournal(m));

private static string BuildICalendar(PstMessage m,List<string>? warnings)
{
    PstPropertyBag p=m.Properties;
    // Start and end prefer the appointment set's properties over the common set's, and both are
    // turned into UTC.
    DateTime? start=p.GetNamedTime(PstPropSet.Appointment,LidStartWhole)?.UtcDateTime??p.GetNamedTime(PstPropSet.Common,LidCommonStart)?.UtcDateTime;
    DateTime? end=p.GetNamedTime(PstPropSet.Appointment,LidEndWhole)?.UtcDateTime??p.GetNamedTime(PstPropSet.Common,LidCommonEnd)?.UtcDateTime;
    if(start==null)throw new PstFormatException("Termin ohne Beginn.");
    // A missing end defaults to 30 minutes after the start; an end before the start is clamped to
    // zero duration.
    end??=start.Value.AddMinutes(30);if(end<start)end=start;
    // The event is all-day only when the flag is explicitly true; a missing flag means a timed
    // event.
    bool all=p.GetNamedBool(PstPropSet.Appointment,LidSubType)==true;
    byte[]? raw=p.GetNamedBinary(PstPropSet.Appointment,LidRecur);PstRecurrence? rule=null;
    // The recurrence blob is parsed unless the recurring flag is explicitly false, so a missing
    // flag does not block it.
    if(raw!=null&&raw.Length>0&&p.GetNamedBool(PstPropSet.Appointment,LidRecurring)!=false)
    {
        // An unreadable blob downgrades the item to a single event and records a warning instead
        // of failing the whole appointment.
        try{rule=PstRecurrence.Parse(raw);}catch(PstFormatException ex){warnings?.Add("Wiederholung von \""+m.Subject+"\" nicht lesbar, als Einzeltermin übernommen: "+ex.Message);}
    }
    var tz=PstTimeZone.Parse(p.GetNamedBinary(PstPropSet.Appointment,LidTimeZoneStruct),p.GetNamedString(PstPropSet.Appointment,LidTimeZoneDescription));
    if(tz==null&&rule!=null)
    {
        // Serientermin ohne Zeitzonenblock: Offset aus der Serie ableiten, damit die Wanduhrzeit erhalten bleibt
        var rs=rule.StartDate;var off=TimeSpan.FromMinutes(Math.Round((rs.AddMinutes(rule.StartTimeOffset)-start.Value).TotalMinutes/15)*15);
        // Example: a series local start of 09:00 against a UTC start of 07:00 gives 120 minutes,
        // which stays 120 after rounding to 15-minute steps, so the zone is a fixed UTC+2; offsets
        // beyond 14 hours fall back to zero.
        if(Math.Abs(off.TotalHours)>14)off=TimeSpan.Zero;
        tz=PstTimeZone.Fixed(off);
    }
    string uid=AppointmentUid(m);
    // DTSTAMP uses the last-modified time, then the creation time, then a fixed constant, so an
    // item without timestamps still gets a stable value.
    DateTime stamp=(p.GetTime(0x3008)??p.GetTime(0x3007)??new DateTimeOffset(2000,1,1,0,0,0,TimeSpan.Zero)).UtcDateTime;
    var sb=new StringBuilder();sb.Append("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//Evribex//PST Import//DE\r\nCALSCALE:GREGORIAN\r\n");
    // A VTIMEZONE and local times are written only for timed recurring events with a known zone;
    // all other events use UTC or dates.
    bool useTz=rule!=null&&tz!=null&&!all;
    if(useTz)tz!.AppendVTimezone(sb);
    sb.Append("BEGIN:VEVENT\r\n");PstIcs.Line(sb,"UID:"+PstIcs.Esc(uid));sb.Append("DTSTAMP:").Append(PstIcs.Utc(stamp)).Append("\r\n");
    if(p.GetTime(0x3007) is{} cre)sb.Append("CREATED:").Append(PstIcs.Utc(cre.UtcDateTime)).Append("\r\n");
    if(p.GetTime(0x3008) is{} lm)sb.Append("LAST-MODIFIED:").Append(PstIcs.Utc(lm.UtcDateTime)).Append("\r\n");
    if(all)
    {
        // Without a zone, adding 12 hours before taking the date keeps a local-midnight value on
        // its own day for offsets up to 12 hours; an end not after the start becomes the next day,
        // because DATE ends are exclusive.
        var ds=tz==null?start.Value.AddHours(12).Date:tz.ToLocal(start.Value).Date;
        var de=tz==null?end.Value.AddHours(12).Date:tz.ToLocal(end.Value).Date;if(de<=ds)de=ds.AddDays(1);
        sb.Append("DTSTART;VALUE=DATE:").Append(PstIcs.Date(ds)).Append("\r\n");sb.Append("DTEND;VALUE=DATE:").Append(PstIcs.Date(de)).Append("\r\n");
    }
    else if(useTz)
    {
        var rs=rule!.StartDate;var lo=rs.AddMinutes(rule.StartTimeOffset);
        // The series' own local start is kept unless it lies more than a day from the converted
        // start, in which case the converted time is used.
        var ld=tz!.ToLocal(start.Value);if(Math.Abs((ld-lo).TotalDays)>1)lo=ld;
        // DTEND is the local start plus the UTC length of the event.
        var dur=end.Value-start.Value;
        sb.Append("DTSTART").Append(LocalProp(lo,true,tz)).Append("\r\n");
        sb.Append("DTEND").Append(LocalProp(lo+dur,true,tz)).Append("\r\n");
    }
    else
    {
        sb.Append("DTSTART:").Append(PstIcs.Utc(start.Value)).Append("\r\n");
        sb.Append("DTEND:").Append(PstIcs.Utc(end.Value)).Append("\r\n");
    }
    if(rule!=null)
    {
        // With a zone, local recurrence times are converted to UTC; without one they pass through
        // unchanged.
        sb.Append("RRULE:").Append(rule.ToRRule(l=>tz==null?l:tz.ToUtc(l),all)).Append("\r\n");
        // Deleted dates that match a modified exception are skipped, because those instances are
        // written below as override events; repeated dates are written once.
        var modifiedDates=rule.Exceptions.Select(e=>e.OriginalStartLocal.Date).ToHashSet();
        foreach(var d in rule.DeletedInstanceDates.Where(d=>!modifiedDates.Contains(d.Date)).Distinct())
        {
            if(all)sb.Append("EXDATE;VALUE=DATE:").Append(PstIcs.Date(d)).Append("\r\n");
            else sb.Append("EXDATE").Append(LocalProp(d.Date.AddMinutes(rule.StartTimeOffset),useTz,tz)).Append("\r\n");
        }
    }
    AppendCommon(sb,m,p.GetNamedString(PstPropSet.Appointment,LidLocation),m.Subject);
    sb.Append("END:VEVENT\r\n");
    // Each exception becomes its own VEVENT with the master's UID and a RECURRENCE-ID set to its
    // original start, which ties the override to its instance of the series.
    if(rule!=null)foreach(var ex in rule.Exceptions)
    {
        sb.Append("BEGIN:VEVENT\r\n");PstIcs.Line(sb,"UID:"+PstIcs.Esc(uid));sb.Append("DTSTAMP:").Append(PstIcs.Utc(stamp)).Append("\r\n");
        if(all)
        {
            sb.Append("RECURRENCE-ID;VALUE=DATE:").Append(PstIcs.Date(ex.OriginalStartLocal)).Append("\r\n");
            sb.Append("DTSTART;VALUE=DATE:").Append(PstIcs.Date(ex.StartLocal)).Append("\r\n");
            // An all-day exception always spans at least one day.
            var de=ex.EndLocal.Date>ex.StartLocal.Date?ex.EndLocal.Date:ex.StartLocal.Date.AddDays(1);
            sb.Append("DTEND;VALUE=DATE:").Append(PstIcs.Date(de)).Append("\r\n");
        }
        else
        {
            sb.Append("RECURRENCE-ID").Append(LocalProp(ex.OriginalStartLocal,useTz,tz)).Append("\r\n");
            sb.Append("DTSTART").Append(LocalProp(ex.StartLocal,useTz,tz)).Append("\r\n");
            sb.Append("DTEND").Append(LocalProp(ex.EndLocal<ex.StartLocal?ex.StartLocal:ex.EndLocal,useTz,tz)).Append("\r\n");
        }
        // The exception's location and subject replace the master's when present.
        AppendCommon(sb,m,ex.Location??p.GetNamedString(PstPropSet.Appointment,LidLocation),ex.Subject??m.Subject,ex);
        sb.Append("END:VEVENT\r\n");
    }
    sb.Append("END:VCALENDAR\r\n");return sb.ToString();
}

/// <summary>
/// ex is non-null only for exception events; these skip the body and may override the busy status
/// and reminder.
/// </summary>
static void AppendCommon(StringBuilder sb,PstMessage m,string location,string subject,PstRecurrence.ExceptionInfo? ex=null)
{
    PstPropertyBag p=m.Properties;
    PstIcs.Line(sb,"SUMMARY:"+PstIcs.Esc(subject));
    if(!string.IsNullOrWhiteSpace(location))PstIcs.Line(sb,"LOCATION:"+PstIcs.Esc(location));
    var body=p.GetString(0x1000);if(!string.IsNullOrWhiteSpace(body)&&ex==null)PstIcs.Line(sb,"DESCRIPTION:"+PstIcs.Esc(body!.Trim()));
    // Sensitivity values 2 and 3 map to CLASS:PRIVATE; any other value writes no CLASS.
    int sens=p.GetInt32(0x0036)??0;if(sens==2||sens==3)sb.Append("CLASS:PRIVATE\r\n");
    // Busy status defaults to 2; 0 gives TRANSPARENT, 1 and 3 also add a CDO hint, and any other
    // value gives plain OPAQUE.
    int busy=ex?.BusyStatus??p.GetNamedInt32(PstPropSet.Appointment,LidBusyStatus)??2;
    sb.Append(busy==0?"TRANSP:TRANSPARENT\r\n":"TRANSP:OPAQUE\r\n");
    if(busy==1)sb.Append("X-MICROSOFT-CDO-BUSYSTATUS:TENTATIVE\r\n");else if(busy==3)sb.Append("X-MICROSOFT-CDO-BUSYSTATUS:OOF\r\n");
    var cats=Categories(p);if(cats.Count>0)PstIcs.Line(sb,"CATEGORIES:"+string.Join(',',cats.Select(PstIcs.Esc)));
    // Recipients with flag bit 0x2 set are left out; organizer and attendees are written only if
    // at least one recipient remains.
    var recips=m.Recipients.Where(r=>(r.Flags&0x2)==0).ToList();
    if(recips.Count>0)
    {
        var org=PstMimeBuilder.Address(p.GetString(0x0042),p.GetString(0x5d02),p.GetString(0x0065),p.GetString(0x0064));
        if(org!=null)PstIcs.Line(sb,"ORGANIZER"+(string.IsNullOrEmpty(org.Name)?"":";CN=\""+org.Name.Replace("\"","'")+"\"")+":mailto:"+org.Address);
        foreach(var r in recips)
        {
            var a=PstMimeBuilder.Address(r.DisplayName,r.SmtpAddress,r.EmailAddress,r.AddressType);if(a==null)continue;
            string role=r.Type==2?"OPT-PARTICIPANT":r.Type==3?"NON-PARTICIPANT":"REQ-PARTICIPANT";
            string resource=r.Type==3?";CUTYPE=RESOURCE":"";
            // TrackStatus 2, 3 and 4 map to tentative, accepted and declined; any other value is
            // NEEDS-ACTION.
            string partstat=r.TrackStatus switch{2=>"TENTATIVE",3=>"ACCEPTED",4=>"DECLINED",_=>"NEEDS-ACTION"};
            string cn=string.IsNullOrEmpty(a.Name)?"":";CN=\""+a.Name.Replace("\"","'")+"\"";
            PstIcs.Line(sb,$"ATTENDEE{cn};ROLE={role}{resource};PARTSTAT={partstat}:mailto:{a.Address}");
        }
    }
    // Because == binds tighter than ??, the exception's reminder flag wins when it has a value;
    // otherwise the master flag counts only if it is explicitly true.
    bool rem=ex?.ReminderSet??p.GetNamedBool(PstPropSet.Common,LidReminderSet)==true;
    if(rem)
    {
        // Minutes before the start, defaulting to 15 and clamped to 0..86400; a stored 10 yields
        // TRIGGER:-PT10M.
        int delta=Math.Clamp(ex?.ReminderDelta??p.GetNamedInt32(PstPropSet.Common,LidReminderDelta)??15,0,86400);
        sb.Append("BEGIN:VALARM\r\nACTION:DISPLAY\r\n");PstIcs.Line(sb,"DESCRIPTION:"+PstIcs.Esc(subject.Length>0?subject:"Erinnerung"));
        sb.Append($"TRIGGER:-PT{delta}M\r\nEND:VALARM\r\n");
    }
}

/// <summary>
/// With a zone in use, the time is written as local with a TZID; otherwise it is converted to UTC
/// through the zone, or taken as already UTC when there is no zone.
/// </summary>
static string LocalProp(DateTime local,bool useTz,PstTimeZone? tz)
    => useTz ? ";TZID="+tz!.Id+":"+PstIcs.Local(local) : ":"+PstIcs.Utc(tz==null?local:tz.ToUtc(local));

static string BuildVCard(PstMessage m)
{
    PstPropertyBag p=m.Properties;
    (int Email,int Type)[] slots=[(0x8083,0x8082),(0x8093,0x8092),(0x80A3,0x80A2)];
    var emails=new List<string>();
    // Up to three address/type slot pairs are read; an SMTP: prefix is stripped, entries without @
    // are dropped, and for duplicates that differ only in case the first spelling is kept.
    foreach(var (eid,tid) in slots)
    {
        string? addr=Namedv(eid);string? type=Namedv(tid);
        if(addr==null)continue;
        if(addr.StartsWith("SMTP:",StringComparison.OrdinalIgnoreCase))addr=addr[5..];
        if(!addr.Contains('@'))continue;
        if(string.Equals(type,"EX",StringComparison.OrdinalIgnoreCase)&&!addr.Contains('@'))continue;
        if(!emails.Contains(addr,StringComparer.OrdinalIgnoreCase))emails.Add(addr);
    }
    string given=Str(0x3a06)??"",sur=Str(0x3a11)??"";
    // The display name falls back to given name plus surname, then a named address property, the
    // value written as ORG, the first email, and finally a fixed label.
    string? fn=Str(0x3001)??((given+" "+sur).Trim());if(fn.Length==0)fn=Namedv(0x8005)??Str(0x3a16)??emails.FirstOrDefault()??"Kontakt";
    // The UID hashes the name, the emails and the creation time; a missing creation time adds an
    // empty segment.
    string uid="pst-"+PstIcs.Hash("contact|"+fn+"|"+string.Join(',',emails)+"|"+(p.GetTime(0x3007)?.ToUnixTimeSeconds()));
    var sb=new StringBuilder("BEGIN:VCARD\r\nVERSION:3.0\r\nPRODID:-//Evribex//PST Import//DE\r\n");
    PstIcs.Line(sb,"UID:"+uid);
    PstIcs.Line(sb,"FN:"+Esc(fn));
    PstIcs.Line(sb,$"N:{Esc(sur)};{Esc(given)};{Esc(Str(0x3a44))};{Esc(Str(0x3a45))};{Esc(Str(0x3a05))}");
    if(Str(0x3a4f) is{} nick)PstIcs.Line(sb,"NICKNAME:"+Esc(nick));
    if(Str(0x3a16) is{} org)PstIcs.Line(sb,"ORG:"+Esc(org)+(Str(0x3a18) is{} dept?";"+Esc(dept):""));
    if(Str(0x3a17) is{} job)PstIcs.Line(sb,"TITLE:"+Esc(job));
    // The first email gets the PREF type.
    for(int i=0;i<emails.Count;i++)PstIcs.Line(sb,"EMAIL;TYPE=INTERNET"+(i==0?",PREF":"")+":"+Esc(emails[i]));
    // Each phone property maps to a fixed TYPE list; several share a type, and every non-blank one
    // is written.
    foreach(var (id,t) in new[]{((ushort)0x3a08,"WORK,VOICE"),((ushort)0x3a1b,"WORK,VOICE"),((ushort)0x3a09,"HOME,VOICE"),((ushort)0x3a2f,"HOME,VOICE"),((ushort)0x3a1c,"CELL"),((ushort)0x3a1e,"CAR"),((ushort)0x3a21,"PAGER"),((ushort)0x3a24,"WORK,FAX"),((ushort)0x3a25,"HOME,FAX"),((ushort)0x3a1a,"PREF"),((ushort)0x3a1f,"VOICE")})
        if(Str(id) is{} v)PstIcs.Line(sb,"TEL;TYPE="+t+":"+Esc(v));
    // The work address parts prefer named address-set values over the plain properties.
    string? house=Namedv(0x8045)??Str(0x3a29),pbox=Namedv(0x8046)??Str(0x3a27),postal=Namedv(0x8047)??Str(0x3a28),neigh=Namedv(0x8048)??Str(0x3a2a),city=Namedv(0x8049)??Str(0x3a26);
    if(house!=null||pbox!=null||neigh!=null||city!=null)
        PstIcs.Line(sb,$"ADR;TYPE=WORK:;;{Esc(house)};{Esc(pbox)};{Esc(postal)};{Esc(neigh)};{Esc(city)}");
    string? hh=Str(0x3a5d),hp=Str(0x3a59),hpo=Str(0x3a5c),hne=Str(0x3a5b),hci=Str(0x3a5a);
    if(hh!=null||hp!=null||hne!=null||hci!=null)
        PstIcs.Line(sb,$"ADR;TYPE=HOME:;;{Esc(hh)};{Esc(hp)};{Esc(hpo)};{Esc(hne)};{Esc(hci)}");
    if((Namedv(0x802b) ?? Str(0x3a51) ?? Str(0x3a50)) is{} web)PstIcs.Line(sb,"URL:"+Esc(web));
    // Adding 12 hours after the UTC conversion keeps a birthday stored near midnight on its own
    // date.
    if(p.GetTime(0x3a42) is{} bday)sb.Append("BDAY:").Append(bday.UtcDateTime.AddHours(12).ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n");
    var cats=Categories(p);if(cats.Count>0)PstIcs.Line(sb,"CATEGORIES:"+string.Join(',',cats.Select(Esc)));
    if(Str(0x1000) is{} note)PstIcs.Line(sb,"NOTE:"+Esc(note));
    if(p.GetTime(0x3008) is{} rev)sb.Append("REV:").Append(PstIcs.Utc(rev.UtcDateTime)).Append("\r\n");
    sb.Append("END:VCARD\r\n");
    return sb.ToString();

    // These local helpers return trimmed text and treat blank values as absent, which lets callers
    // chain them with ??.
    string? Str(ushort id)
    {
        string? v=p.GetString(id);
        if(v==null||string.IsNullOrWhiteSpace(v))return null;
        return v.Trim();
    }
    string? Namedv(int lid)
    {
        string? v=p.GetNamedString(PstPropSet.Address,lid);
        if(v==null||string.IsNullOrWhiteSpace(v))return null;
        return v.Trim();
    }
    string Esc(string? s)=>PstIcs.Esc(s);
}

static string BuildVTodo(PstMessage m)
{
    PstPropertyBag p=m.Properties;
    int status=p.GetNamedInt32(PstPropSet.Task,0x8101)??0;
    // A task counts as done if the completion flag is true or the status value is 2.
    bool done=p.GetNamedBool(PstPropSet.Task,0x811c)==true||status==2;
    int importance=p.GetInt32(0x0017)??1;
    string body=(p.GetString(0x1000)??"").Replace("\r\n","\n").Trim();
    // Importance 2 maps to priority 1, importance 0 maps to 9, and normal or missing importance
    // maps to 0, which iCalendar treats as undefined.
    return AppleImapNotesBridge.BuildVTodoIcs("pst-"+PstIcs.Hash("task|"+PstMimeBuilder.Identity(m)),m.Subject.Length>0?m.Subject:"Aufgabe",body.Length>0?body:null,
        p.GetNamedTime(PstPropSet.Task,0x8104),p.GetNamedTime(PstPropSet.Task,0x8105),done,p.GetNamedTime(PstPropSet.Task,0x810f),importance==2?1:importance==0?9:0);
}

static string BuildVJournal(PstMessage m)
{
    PstPropertyBag p=m.Properties;
    string body=(p.GetString(0x1000)??"").Replace("\r\n","\n").Trim();
    string title=m.Subject.Trim();
    // An empty subject falls back to the first line of the body, then to a fixed label.
    if(title.Length==0)title=body.Split('\n')[0].Trim();
    if(title.Length==0)title="Notiz";
    // Only the first category is passed on.
    return AppleImapNotesBridge.BuildVJournalIcs("pst-"+PstIcs.Hash("note|"+PstMimeBuilder.Identity(m)),title,body,Categories(p).FirstOrDefault(),null);
}

}
