/*
 * Holds the settings shapes for mail archiving: tenant-wide defaults, per-user records whose
 * nullable fields may be left unset, a resolved config record and a result type for archive
 * operations. Excluded special uses are kept as strings in the defaults but as SpecialUseFolder
 * values in the config.
 */
using Evribex.Core.Domain;

namespace Evribex.Server.Services;

/// <summary>
/// Tenant-default settings the archive service holds.
/// </summary>
public sealed class ArchiveDefaults
{
    public Guid ScopeId { get; set; }
    public string Scope { get; set; } = "tenant";
    public bool AutoEnable { get; set; }
    public long? QuotaBytes { get; set; }
    public bool? PolicyEnabled { get; set; }
    public int? AgeDays { get; set; }
    /// <summary>
    /// This list has no initializer, so it stays null until assigned, unlike the per-user
    /// collections below.
    /// </summary>
    public List<string> ExcludedSpecialUses { get; set; }
}

/// <summary>
/// Per-user archive settings. Any field left null falls back to the tenant-wide default.
/// </summary>
public sealed class UserArchiveRecord
{
    public Guid OwnerId { get; set; }
    public Guid ArchivePrincipalId { get; set; }

    public bool? Enabled { get; set; }
    public long? QuotaBytes { get; set; }
    public bool? PolicyEnabled { get; set; }
    public int? AgeDays { get; set; }
    public List<Guid> NeverArchiveFolderIds { get; set; } = new();
    /// <summary>
    /// Per-folder archive age in days, keyed by folder id.
    /// </summary>
    public Dictionary<Guid, int> FolderArchiveDays { get; set; } = new();
    /// <summary>
    /// This is stamped with the current UTC time when the object is constructed, unless it is
    /// assigned later.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastPolicyRunUtc { get; set; }
    public int LastPolicyMoved { get; set; }
}

/// <summary>
/// FolderArchiveDays is the only optional parameter, so callers can omit it and leave it null.
/// </summary>
public sealed record ArchiveConfig(
    bool Enabled,
    long QuotaBytes,
    bool PolicyEnabled,
    int AgeDays,
    IReadOnlyList<SpecialUseFolder> ExcludedSpecialUses,
    IReadOnlyList<Guid> NeverArchiveFolderIds,
    Guid? ArchivePrincipalId,
    DateTimeOffset? LastPolicyRunUtc,
    int LastPolicyMoved,
    IReadOnlyDictionary<Guid, int>? FolderArchiveDays = null);

public sealed record ArchiveResult(bool Ok, string? Error = null, string? Message = null,
    MailMessageMeta? Moved = null)
{
    /// <summary>
    /// The code goes into Error and the text into Message, and Moved stays null.
    /// </summary>
    public static ArchiveResult Fail(string code, string message) => new(false, code, message, null);
}
