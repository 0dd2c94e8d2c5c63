using System.Globalization;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static partial class ProtocolLogEndpoints
{
    /// <summary>
    /// The shared filter of search and analyze: a comma-separated list of known category keys
    /// (unknown ones are dropped; none means every category) and a yyyy-MM-dd day range, each
    /// bound defaulting to today (UTC). The service orders and caps the range.
    /// </summary>
    private static (IReadOnlyCollection<string> Categories, DateOnly From, DateOnly To) ParseFilter(string? categories, string? from, string? to)
    {
        var cats = (categories ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(ProtocolLogService.CategoryInfo.ContainsKey)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        static DateOnly? Day(string? s) =>
            DateOnly.TryParseExact(s?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        return (cats, Day(from) ?? today, Day(to) ?? today);
    }
}
