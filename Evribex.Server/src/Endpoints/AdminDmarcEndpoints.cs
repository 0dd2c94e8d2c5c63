/*
 * Immutable records that carry a summarized DMARC aggregate report: report metadata, message
 * totals and a pass rate, with its rows held as a nested read-only list.
 */
namespace Evribex.Server.Endpoints;

public sealed record DmarcRecordSummaryDto(
    string SourceIp,
    int Count,
    string Disposition,
    string DkimAlignment,
    string SpfAlignment,
    string HeaderFrom);

public sealed record DmarcAggregateAnalysisDto(
    string ReportingOrg,
    string ReportId,
    string Domain,
    string PublishedPolicy,
    DateTimeOffset BeginUtc,
    DateTimeOffset EndUtc,
    int TotalMessages,
    int PassedMessages,
    int FailedMessages,
    double PassRatePercent,
    IReadOnlyList<DmarcRecordSummaryDto> Rows);
