using System;

namespace Evribex.Protocols.Calendar;

/// <summary>A <b>due</b> alarm — one <c>(trigger, occurrence)</c> pair inside the reminder window.</summary>
/// <remarks>
/// <para>
/// <see cref="CalendarAlarms.DisplayTriggers"/> enumerates the resolved triggers of one occurrence; an
/// instance here is one of those triggers that falls inside the window the reminder engine asked for.
/// </para>
/// <para>
/// <see cref="Key"/> is the per-fire <b>dedup</b> value: persisted by the engine, it is what lets a given
/// reminder fire only once. A repeating trigger's key encodes the occurrence start and the trigger
/// instant, so moving an event changes the key and the reminder is due again.
/// </para>
/// <para>
/// Built by <see cref="CalendarAlarms.Due"/>.
/// </para>
/// </remarks>
/// <param name="TriggerUtc">When the reminder is due, always expressed as an absolute UTC instant.</param>
/// <param name="Occurrence">The expanded <see cref="EventOccurrence"/> the alarm belongs to.</param>
/// <param name="Key">Stable per-fire dedup key — see the type remarks.</param>
/// <param name="OccurrenceKey">Per-<em>occurrence</em> key (href name, plus the recurrence id when there is one).</param>
public sealed record CalendarAlarmInstance(
    DateTimeOffset TriggerUtc,
    EventOccurrence Occurrence,
    string Key,
    string OccurrenceKey);
