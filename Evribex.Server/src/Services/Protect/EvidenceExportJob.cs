/*
 * Holds the data for an evidence export: a request of filters and options, and a job record that
 * embeds that request alongside creator, tenant scope, progress counters, status and result
 * fields. Both classes are plain property bags with no behavior.
 */
using Evribex.Protocols;

namespace Evribex.Server.Services.Protect;

public sealed class EvidenceExportRequest
{
    public string Scope { get; set; }
    public string? Q { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public Guid? PrincipalId { get; set; }
    public string? Account { get; set; }
    public Guid? MailboxId { get; set; }
    public string? Folder { get; set; }
    public DateTimeOffset? SinceUtc { get; set; }
    public DateTimeOffset? UntilUtc { get; set; }
    /// <summary>
    /// Defaults to true, so a request that never sets this includes soft-deleted items unless the
    /// caller turns it off.
    /// </summary>
    public bool IncludeSoftDeleted { get; set; } = true;
    public string? CaseReference { get; set; }
    public int? MaxMessages { get; set; }
    public bool Decrypt { get; set; }
    public Guid? ArchiveSourceId { get; set; }
    public Guid? ArchivedMailboxId { get; set; }
}

public sealed class EvidenceExportJob
{
    public Guid Id { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public string CreatedByRole { get; set; } = string.Empty;
    public Guid ActorTenantId { get; set; }
    public Guid? ScopeTenantId { get; set; }
    public string ScopePrincipal { get; set; }
    /// <summary>
    /// Starts as a new empty request, so Request is non-null on a fresh job until something assigns
    /// it.
    /// </summary>
    public EvidenceExportRequest Request { get; set; } = new();
    public int Total { get; set; }
    public string ScopeDescription { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// A free string starting at "queued"; any assigned value is accepted.
    /// </summary>
    public string Status { get; set; } = "queued";
    /// <summary>
    /// Processed and Total are independent ints; nothing here keeps Processed at or below Total.
    /// </summary>
    public int Processed { get; set; }
    public long Bytes { get; set; }
    public int IntegrityMismatches { get; set; }
    public int EncryptedNotDecrypted { get; set; }
    public string? Error { get; set; }
    public string? ManifestSha256 { get; set; }
    public string? KeyId { get; set; }
    public long SizeBytes { get; set; }
    public DateTimeOffset? StartedUtc { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }
    public string? NodeId { get; set; }
    public string? PackageSha256 { get; set; }
}
