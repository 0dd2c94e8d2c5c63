using Evribex.Storage.Delivery;

namespace Evribex.Server.Services;

public sealed partial class DeliveryInsightService
{
    /// <summary>Whether the report line names <paramref name="address"/>, as its recipient or its original recipient.</summary>
    private static bool ReportNamesAddress(ParsedReportRecipient rcpt, string address) =>
        string.Equals(rcpt.Address, address, StringComparison.OrdinalIgnoreCase)
        || (rcpt.OriginalAddress is not null && string.Equals(rcpt.OriginalAddress, address, StringComparison.OrdinalIgnoreCase));

    /// <summary>The earliest next attempt among <paramref name="groups"/>; null when none is due.</summary>
    private static (DateTimeOffset? NextDue, int Count) GroupInfo(IEnumerable<DeliveryBatchGroup> groups)
    {
        DateTimeOffset? next = null;
        var count = 0;
        foreach (var g in groups)
        {
            count += g.Count;
            if (g.NextAttemptAtUtc is { } at && (next is null || at < next)) next = at;
        }
        return (next, count);
    }

    /// <summary>Whether <paramref name="address"/> carries a verified return path tag of this server.</summary>
    public bool IsReturnPath(string address) => ParseVerpRecipient(_verpKey, address) is not null;
}
