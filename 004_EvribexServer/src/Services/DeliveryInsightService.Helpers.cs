namespace Evribex.Server.Services;

public sealed partial class DeliveryInsightService
{
    /// <summary>Whether the report line names <paramref name="address"/>, as its recipient or its original recipient.</summary>
    private static bool ReportNamesAddress(ParsedReportRecipient rcpt, string address) =>
        string.Equals(rcpt.Address, address, StringComparison.OrdinalIgnoreCase)
        || (rcpt.OriginalAddress is not null && string.Equals(rcpt.OriginalAddress, address, StringComparison.OrdinalIgnoreCase));
}
