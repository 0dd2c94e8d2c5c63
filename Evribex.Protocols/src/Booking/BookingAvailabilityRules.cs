namespace Evribex.Protocols.Booking;

/// <summary>How a customer may book a day and how far ahead.</summary>
public sealed record BookingAvailabilityRules
{
    /// <summary>Length of one claim (minutes).</summary>
    public int DurationMinutes { get; init; } = 30;

    /// <summary>Quiet time before each claim (minutes).</summary>
    public int BufferBeforeMinutes { get; init; }

    /// <summary>Quiet time after each claim (minutes).</summary>
    public int BufferAfterMinutes { get; init; }

    /// <summary>Soonest a customer may book (minutes from now).</summary>
    public int MinNoticeMinutes { get; init; } = 30;

    /// <summary>How far ahead a customer may book (days).</summary>
    public int HorizonDays { get; init; } = 60;

    /// <summary>Start the next offer every N minutes.</summary>
    public int SlotIntervalMinutes { get; init; }

    /// <summary>Most customers on one day.</summary>
    public int MaxPerDay { get; init; }
}
