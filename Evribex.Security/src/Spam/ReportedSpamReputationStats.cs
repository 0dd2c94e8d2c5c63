namespace Evribex.Security.Spam;

/// <summary>Current state of the reported-spam reputation lists.</summary>
public sealed record ReportedSpamReputationStats(
    int TrackedSenders,
    int TrackedDomains,
    int TrackedIps,
    long TotalReports,
    DateTimeOffset? LastReportUtc,
    int TextSimHashesCount = 0,
    int CtaDomainsCount = 0,
    int SubnetsCount = 0);
