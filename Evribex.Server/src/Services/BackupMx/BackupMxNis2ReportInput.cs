/*
 * Groups the inputs for one report in a single record with init-only properties: domain, tenant,
 * server identity, recipients, queue summary, hourly stats and generation time.
 */
using Evribex.Storage.BackupMx;

namespace Evribex.Server.Services.BackupMx;

/// <summary>
/// Nothing here checks that Stats72h covers 72 hours or that GeneratedAtUtc has a zero offset.
/// </summary>
public sealed record BackupMxNis2ReportInput(
    BackupMxDomain Domain,
    string TenantName,
    string ServerHostName,
    string ServerVersion,
    string ArcSealerDomain,
    System.Collections.Generic.IReadOnlyList<BackupMxRecipient> ActiveRecipients,
    BackupMxQueueSummary QueueSummary,
    System.Collections.Generic.IReadOnlyList<BackupMxHourlyStat> Stats72h,
    System.DateTimeOffset GeneratedAtUtc);
