/*
 * Immutable records that carry a governance settings update, backup drill notes, a blob scrub
 * report and per-IP failure counts; they hold data only.
 */
using System;
using System.Collections.Generic;
using Evribex.Core;
namespace Evribex.Server.Services;
/// <summary>
/// Every parameter defaults to null, so a caller can set any subset by name.
/// </summary>
public sealed record UpdateNis2GovernanceRequestDto(
    string? EntityCategory = null,
    string? OrganizationName = null,
    string? CsirtAuthority = null,
    string? SecurityContactEmail = null,
    string? SecurityPolicyUrl = null,
    bool? AutoDailyBlobScrub = null);
public sealed record BackupDrillVerifyRequestDto(string? Notes = null);
/// <summary>
/// Passed is stored as given; nothing here derives it from the counts.
/// </summary>
public sealed record BlobIntegrityScrubReportDto(
    DateTimeOffset CheckedAtUtc,
    string TriggeredBy,
    int CheckedBlobs,
    int VerifiedBlobs,
    int MissingBlobs,
    int CorruptedBlobs,
    IReadOnlyList<string> SampleIssues,
    bool AuditChainValid,
    int AuditChainCheckedEntries,
    long DurationMs,
    bool Passed);
public sealed record IncidentIpStatDto(string Ip, int Failures);
