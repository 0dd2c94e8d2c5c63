/*
 * Turns the VALARM children of an expanded calendar occurrence into due reminder instances.
 * DisplayTriggers reads one occurrence's DISPLAY and AUDIO alarms. It resolves each TRIGGER either
 * as an absolute instant or, through TryParseSignedDuration, as a signed offset from the
 * occurrence start or end, and drops those acknowledged at or after that instant. Due expands the
 * object over the window widened by the lead time, keeps triggers inside (afterUtc, untilUtc],
 * builds dedup keys and returns the result sorted by trigger time. Calls are independent of each
 * other and share no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Evribex.Protocols.Calendar;

/// <summary>VALARM interpretation for the CalDAV server (RFC 5545 §3.6.6).</summary>
/// <remarks>
/// <para>
/// <see cref="DisplayTriggers"/> enumerates the resolved triggers a component declares,
/// <see cref="TryParseSignedDuration"/> resolves a trigger's offset, and <see cref="Due"/> produces the
/// <b>due instances</b> — one per <c>(trigger, occurrence)</c> pair — with a stable per-fire dedup key.
/// </para>
/// <para>
/// Only <c>DISPLAY</c> and <c>AUDIO</c> alarms are considered; any other action is skipped.
/// </para>
/// </remarks>
public static partial class CalendarAlarms
{
    /// <summary>The maximum plausible trigger offset — one year.</summary>
    /// <remarks>
    /// The bound exists to reject foreign payloads: structurally valid ISO 8601 with enormous magnitudes
    /// would otherwise flow into <see cref="DateTimeOffset"/> arithmetic, whose overflow paths throw.
    /// </remarks>
    public static readonly TimeSpan MaxTriggerOffset = TimeSpan.FromDays(366);

    /// <summary>The enabled (non-<c>ACKNOWLEDGED</c>) triggers of one occurrence, resolved.</summary>
    /// <remarks>
    /// <para>
    /// Iteration is in the order the <c>VALARM</c> children are stored. Alarms whose action is neither
    /// <c>DISPLAY</c> nor <c>AUDIO</c> are skipped. Malformed trigger values are skipped silently, so one
    /// bad value does not hide the rest of the event's reminders.
    /// </para>
    /// <list type="bullet">
    ///   <item><description><b><c>TRIGGER</c></b> — a signed duration relative to the occurrence start.</description></item>
    ///   <item><description><b><c>TRIGGER;RELATED=END</c></b> — a signed duration relative to the occurrence end.</description></item>
    ///   <item><description><b><c>TRIGGER;VALUE=DATE-TIME</c></b> — an absolute instant.</description></item>
    /// </list>
    /// </remarks>
    public static IEnumerable<(DateTimeOffset TriggerUtc, bool Absolute)> DisplayTriggers(CalendarObject cal, EventOccurrence occ)
    {
        // Alarms are read only from the occurrence's own component, so each occurrence contributes
        // just the VALARMs nested under that component, in their stored order.
        foreach (var alarm in occ.Component.Children.Where(c => c.Name == "VALARM"))
        {
            // Case and surrounding whitespace are normalized before comparing, so "display" and "
            // Audio " both pass.
            var action = alarm.GetText("ACTION").Trim().ToUpperInvariant();
            if (action != "DISPLAY" && action != "AUDIO")
            {
                continue;
            }

            // An alarm with no TRIGGER has nothing to resolve and is skipped rather than treated
            // as an error.
            var trig = alarm.Get("TRIGGER");
            if (trig is null)
            {
                continue;
            }

            // An ACKNOWLEDGED timestamp at or after the resolved trigger suppresses that reminder.
            var absolute = string.Equals(trig.GetParam("VALUE"), "DATE-TIME", StringComparison.OrdinalIgnoreCase);
            // Both results are declared outside the try because C# forbids yield return inside a
            // try block that has a catch, so the yield happens after the block.
            DateTimeOffset resolved;
            bool acknowledged;
            try
            {
                if (absolute)
                {
                    var when = ICalDateTime.FromProperty(trig);
                    // A TRIGGER whose value cannot be read as a date-time is skipped like any
                    // other malformed trigger.
                    if (when is null)
                    {
                        continue;
                    }

                    // The absolute instant is converted to UTC using the object's own zone
                    // definitions, so a TZID-qualified value resolves against the object's time
                    // zones.
                    resolved = when.Value.ToUtc(cal.Zones);
                }
                else
                {
                    // Example: -PT15M gives an offset of minus fifteen minutes, so an occurrence
                    // starting at 10:00Z resolves to 09:45Z.
                    if (!TryParseSignedDuration(trig.Value, out var offset))
                    {
                        continue;
                    }

                    // Only RELATED=END switches the anchor; a missing or any other RELATED value
                    // anchors on the start. With PT0S and an end at 11:00Z, the trigger resolves
                    // to 11:00Z.
                    var related = string.Equals(trig.GetParam("RELATED"), "END", StringComparison.OrdinalIgnoreCase);
                    resolved = (related ? occ.EndUtc : occ.StartUtc) + offset;
                }

                var acknowledgedAt = ICalDateTime.FromProperty(alarm.Get("ACKNOWLEDGED"));
                // The >= test means an acknowledgement at exactly the trigger instant suppresses
                // it, while an acknowledgement older than the resolved trigger leaves the reminder
                // active.
                acknowledged = acknowledgedAt is not null && acknowledgedAt.Value.ToUtc(cal.Zones) >= resolved;
            }
            catch (ArgumentOutOfRangeException)
            {
                // A syntactically valid but impossible date/time (e.g. 20240230T000000Z) — skip like any
                // other malformed trigger value rather than throwing the component's alarms away.
                continue;
            }

            if (!acknowledged)
            {
                yield return (resolved, absolute);
            }
        }
    }

    /// <summary>
    /// Every <b>due</b> alarm instance for one object whose reminder falls in <c>(afterUtc, untilUtc]</c>.
    /// </summary>
    /// <param name="cal">The parsed object — used for recurrence expansion and floating-time resolution.</param>
    /// <param name="hrefName">
    /// The resource's href-derived name — namespaces the dedup keys so two objects containing the same UID
    /// can't collide.
    /// </param>
    /// <param name="afterUtc">Exclusive lower bound: everything at or before it already fired.</param>
    /// <param name="untilUtc">Inclusive upper bound — "now" for the engine.</param>
    /// <param name="maxLead">Extra span added to the expansion window's end, so occurrences whose triggers fire before their start are included.</param>
    /// <returns>Instances sorted by <see cref="CalendarAlarmInstance.TriggerUtc"/>.</returns>
    /// <remarks>
    /// <para>
    /// For each occurrence, every display trigger is resolved against that occurrence's own
    /// <see cref="EventOccurrence.StartUtc"/>/<see cref="EventOccurrence.EndUtc"/>, so a recurring event
    /// yields a distinct instance per occurrence. Absolute (<c>VALUE=DATE-TIME</c>) triggers are keyed on
    /// the object and the instant only, so they emit at most one instance per object.
    /// </para>
    /// <para>
    /// A cancelled master or a cancelled occurrence yields no instances.
    /// </para>
    /// </remarks>
    public static List<CalendarAlarmInstance> Due(
        CalendarObject cal, string hrefName, DateTimeOffset afterUtc, DateTimeOffset untilUtc, TimeSpan maxLead)
    {
        // A missing or cancelled master yields an empty list, so callers never receive null.
        var result = new List<CalendarAlarmInstance>();
        var master = cal.Master;
        if (master is null || IsCancelled(master))
        {
            return result;
        }

        // One ordinal set spans all occurrences, which is what collapses an absolute trigger
        // shared by several occurrences into a single instance.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The expansion end is widened by maxLead. For example, an occurrence at 10:30 with -PT30M
        // fires at 10:00, and it is only found when untilUtc is 10:00 if maxLead is at least
        // thirty minutes.
        foreach (var occ in cal.Expand(afterUtc, untilUtc + maxLead, 500))
        {
            if (IsCancelled(occ.Component))
            {
                continue;
            }

            // Overridden occurrences get "href|<recurrence id in yyyyMMddTHHmmssZ UTC>"; all
            // others share the bare href name.
            var occKey = occ.RecurrenceIdUtc is { } id
                ? $"{hrefName}|{id.UtcDateTime:yyyyMMddTHHmmssZ}"
                : hrefName;
            foreach (var (triggerUtc, absolute) in DisplayTriggers(cal, occ))
            {
                // The window is half-open: a trigger exactly at afterUtc counts as already fired,
                // and one exactly at untilUtc is due now.
                if (triggerUtc <= afterUtc || triggerUtc > untilUtc)
                {
                    continue;
                }

                // An absolute trigger at or after the end of an overridden (RECURRENCE-ID) occurrence is stale.
                if (absolute && occ.EndUtc <= triggerUtc && occ.RecurrenceIdUtc is not null)
                {
                    continue;
                }

                // Repeating — keyed on the occurrence, its start and the trigger instant, so moving the
                //   event changes the key and the reminder becomes due again.
                // Absolute — keyed on the object and the instant only, so it fires at most once per object.
                var key = !absolute
                    ? $"{occKey}|{occ.StartUtc.UtcDateTime:yyyyMMddTHHmmssZ}|{triggerUtc.UtcDateTime:yyyyMMddTHHmmssZ}"
                    : $"{hrefName}|abs|{triggerUtc.UtcDateTime:yyyyMMddTHHmmssZ}";
                // Add returns false for a key already produced, so only the first occurrence
                // yielding that key is kept.
                if (seen.Add(key))
                {
                    result.Add(new CalendarAlarmInstance(triggerUtc, occ, key, occKey));
                }
            }
        }

        // OrderBy is stable, so instances with equal trigger times keep their expansion order.
        return result.OrderBy(a => a.TriggerUtc).ToList();
    }

    /// <summary>
    /// Whether <c>STATUS</c> marks the component cancelled (case-insensitive).
    /// </summary>
    public static bool IsCancelled(ICalComponent ev) =>
        ev.GetText("STATUS").Trim().Equals("CANCELLED", StringComparison.OrdinalIgnoreCase);

    /// <summary>Parses a (possibly signed) ISO 8601 duration — <c>TRIGGER</c>'s value — to a signed <see cref="TimeSpan"/>.</summary>
    /// <param name="value"><c>TRIGGER</c> property value, e.g. <c>-PT15M</c> / <c>PT0S</c> / <c>-P1W</c>.</param>
    /// <param name="span">Signed result.</param>
    /// <returns>
    /// <see langword="true"/> when the value parses and its magnitude is within <see cref="MaxTriggerOffset"/>.
    /// An over-long offset is rejected, not clamped.
    /// </returns>
    /// <remarks>
    /// A bare whole-weeks value (<c>P1W</c>) is handled here; everything else is passed to
    /// <see cref="CalendarObject.TryParseDuration"/>. The sign is stripped before parsing and applied
    /// afterwards, so <c>-P1W</c> resolves to minus seven days.
    /// </remarks>
    public static bool TryParseSignedDuration(string? value, out TimeSpan span)
    {
        // span is reset up front so every false return leaves it at zero.
        span = TimeSpan.Zero;
        // A null value is treated as empty and rejected.
        var v = (value ?? string.Empty).Trim();
        if (v.Length == 0)
        {
            return false;
        }

        // Only the first character decides the sign; TrimStart then strips every leading + or -.
        var negative = v.StartsWith('-');
        v = v.TrimStart('-', '+');
        // The regex allows at most four digits, so int.Parse cannot overflow here. Large values
        // such as P9999W are left for the range check below.
        var week = WeeksPattern().Match(v);
        if (week.Success)
        {
            // Example: P2W becomes 14 days.
            span = TimeSpan.FromDays(7 * int.Parse(week.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
        }
        else if (!CalendarObject.TryParseDuration(v, out span))
        {
            return false;
        }

        // This compares the unsigned magnitude because the sign is applied only afterwards. P52W
        // (364 days) passes, while P53W (371 days) or -P60W is rejected.
        if (span > MaxTriggerOffset)
        {
            // Reject, don't clamp — callers treat false as "no valid trigger".
            return false;
        }

        if (negative)
        {
            // The sign is applied after the range check, so -P1W ends as minus seven days.
            span = -span;
        }

        return true;
    }

    /// <summary>A bare whole-weeks duration — single component, one to four digits.</summary>
    [GeneratedRegex(@"^P(\d{1,4})W$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WeeksPattern();
}
