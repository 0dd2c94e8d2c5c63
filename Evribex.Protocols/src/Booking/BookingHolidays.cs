using System;

namespace Evribex.Protocols.Booking;

/// <summary>
/// The public holidays a booking owner can have their schedule respect. A
/// small built-in set — the fixed holidays plus Easter-derived ones.
/// </summary>
public static class BookingHolidays
{
    /// <summary>The region codes a schedule can name. The empty code disables the feature.</summary>
    public static readonly string[] Regions = ["", "de"];

    /// <summary>True when <paramref name="day"/> is a public holiday in the given region.</summary>
    public static bool IsHoliday(string region, DateOnly day)
    {
        // Only "de" has holidays; any other code, including the empty one, has none.
        if (!string.Equals(region, "de", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // German (nationwide) public holidays: fixed dates, plus Easter-derived ones.
        var fixedHoliday = (day.Month, day.Day) is
            (1, 1) or (5, 1) or (10, 3) or (12, 25) or (12, 26);
        if (fixedHoliday)
        {
            return true;
        }
        // Movable holidays are offsets from Easter Sunday: −2 days, +1, +39, +50.
        var offset = day.DayNumber - EasterSunday(day.Year).DayNumber;
        return offset is -2 or 1 or 39 or 50; // Good Friday, Easter Monday, Ascension, Whit Monday
    }

    /// <summary>
    /// The date of Easter Sunday in the given (Gregorian) year, by the Meeus/
    /// Jones/Butcher algorithm.
    /// </summary>
    public static DateOnly EasterSunday(int year)
    {
        // Integer division throughout; for 2024 this gives month 3, day 31, so Good Friday is 29
        // March.
        var a = year % 19;
        var b = year / 100;
        var c = year % 100;
        var d = b / 4;
        var e = b % 4;
        var f = (b + 8) / 25;
        var g = (b - f + 1) / 3;
        var h = (19 * a + b - d - g + 15) % 30;
        var i = c / 4;
        var k = c % 4;
        var l = (32 + 2 * e + 2 * i - h - k) % 7;
        var m = (a + 11 * h + 22 * l) / 451;
        var month = (h + l - 7 * m + 114) / 31;
        var day = (h + l - 7 * m + 114) % 31 + 1;
        return new DateOnly(year, month, day);
    }
}
