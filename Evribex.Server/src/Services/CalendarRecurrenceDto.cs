using Evribex.Core.Abstractions;

namespace Evribex.Server.Services;

/// <summary>
/// The structured recurrence rule the calendar UI sends.
/// </summary>
public sealed record CalendarRecurrenceDto(
    string Freq,
    int Interval = 1,
    List<string>? ByDay = null,
    List<int>? ByMonthDay = null,
    List<int>? BySetPos = null,
    List<int>? ByMonth = null,
    int? Count = null,
    string? Until = null);
