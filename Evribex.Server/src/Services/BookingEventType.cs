/*
 * Records that describe a bookable event type, with its custom questions, answers and team. The
 * timing fields are mapped into BookingAvailabilityRules through Rules.
 */
using Evribex.Protocols.Booking;

namespace Evribex.Server.Services;

public sealed record BookingQuestion(string Id, string Label, bool Required = false, bool Multiline = false);
/// <summary>One answered custom question of a booking.</summary>
public sealed record BookingAnswer
{
    public string QuestionId { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}
public sealed record BookingTeam(string Mode, List<Guid> Members);

/// <summary>A bookable event type.</summary>
public sealed record BookingEventType
{
    public string Id { get; init; } = string.Empty;
    public string Slug { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public int DurationMinutes { get; init; } = 30;
    public string LocationKind { get; init; } = "inPerson";
    public string LocationValue { get; init; } = string.Empty;
    public int BufferBeforeMinutes { get; init; }
    public int BufferAfterMinutes { get; init; }
    /// <summary>
    /// The defaults work out to 240 minutes (four hours) of notice, a 60-day horizon and a
    /// 1440-minute (24-hour) reminder.
    /// </summary>
    public int MinNoticeMinutes { get; init; } = 240;
    public int HorizonDays { get; init; } = 60;
    public int SlotIntervalMinutes { get; init; }
    public int MaxPerDay { get; init; }
    public int ReminderMinutes { get; init; } = 1440;
    /// <summary>
    /// Records compare and copy this list by reference, so a with-expression copy shares the same
    /// list.
    /// </summary>
    public List<BookingQuestion> Questions { get; init; } = [];
    public bool Enabled { get; init; } = true;
    public bool Hidden { get; init; }
    public bool ShowOnDomainPage { get; init; } = true;
    /// <summary>
    /// This property has no initializer, so it is null unless an object initializer sets it.
    /// </summary>
    public BookingTeam Team { get; init; }

    /// <summary>
    /// A new rules object is built on each read. Reminder, location, questions and visibility
    /// fields are left out of it.
    /// </summary>
    public BookingAvailabilityRules Rules => new()
    {
        DurationMinutes = DurationMinutes,
        BufferBeforeMinutes = BufferBeforeMinutes,
        BufferAfterMinutes = BufferAfterMinutes,
        MinNoticeMinutes = MinNoticeMinutes,
        HorizonDays = HorizonDays,
        SlotIntervalMinutes = SlotIntervalMinutes,
        MaxPerDay = MaxPerDay,
    };
}
