namespace Evribex.Server.Services.ConfigBackup;

/// <summary>
/// Manifest view of one backup version (spec → backups.md §2.1/§3.4):
/// the client-facing summary of a stored backup archive.
/// </summary>
/// <param name="Id">The version id, also the archive's filename
/// stem.</param>
/// <param name="CreatedUtc">Server UTC write time.</param>
/// <param name="CreatedBy">Who triggered the backup; null when
/// unknown.</param>
/// <param name="Reason">Why the backup was made, e.g. "manual" or
/// "auto".</param>
/// <param name="Label">Optional free-text label (backups.md §3.2).</param>
/// <param name="Scope">"version" for a system-scope archive; "section"
/// for a tenant-section backup.</param>
/// <param name="TenantSlug">Null for system-scope archives; the tenant
/// slug the version is filed under otherwise.</param>
/// <param name="SizeBytes">Archive file size in bytes.</param>
/// <param name="SecretsIncluded">True when the bundle carries
/// secrets.</param>
/// <param name="ServerVersion">The server version recorded in the
/// archive's manifest.</param>
/// <param name="Sections">Summary counts keyed by section name.</param>
public sealed record ConfigBackupVersion(
    string Id,
    DateTimeOffset CreatedUtc,
    string? CreatedBy,
    string Reason,
    string? Label,
    string Scope,
    string? TenantSlug,
    long SizeBytes,
    bool SecretsIncluded,
    string ServerVersion,
    IReadOnlyDictionary<string, int> Sections);
