/*
 * Immutable records that carry a summarized TLS-RPT report, with session totals for the whole
 * report and per-policy counts and failure details nested beneath them.
 */
namespace Evribex.Server.Endpoints;

public sealed record TlsRptPolicySummaryDto(
    string PolicyType,
    string PolicyDomain,
    int SuccessfulSessions,
    int FailedSessions,
    IReadOnlyList<string> FailureDetails);

public sealed record TlsRptAnalysisDto(
    string OrganizationName,
    string ReportId,
    int TotalSuccessfulSessions,
    int TotalFailedSessions,
    IReadOnlyList<TlsRptPolicySummaryDto> Policies);
