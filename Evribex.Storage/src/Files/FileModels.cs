/*
 * Immutable records holding lock, dead-property and per-space usage values, with no behaviour.
 */
namespace Evribex.Storage.Files;

public sealed record FileLock
{
    public required string Token { get; init; }
    public required Guid SpaceId { get; init; }
    public required string PathKey { get; init; }
    public bool DepthInfinity { get; init; }
    /// <summary>
    /// Defaults to true, so a lock is exclusive unless set false.
    /// </summary>
    public bool Exclusive { get; init; } = true;
    public string? OwnerXml { get; init; }
    public required Guid PrincipalId { get; init; }
    public int TimeoutSeconds { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
    /// <summary>
    /// Takes the current UTC time at construction unless an initializer supplies it.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record FileDeadProperty(string Namespace, string Name, string ValueXml);

public sealed record FileSpaceUsageRow(
    Guid SpaceId,
    long FilesBytes,
    long TrashBytes,
    long VersionsBytes,
    int FileCount,
    long PropsBytes = 0L,
    int NodeCount = 0);
