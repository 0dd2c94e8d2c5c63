/*
 * Immutable record of five long byte totals and an int file count.
 */
namespace Evribex.Core.Abstractions;

public sealed record FileUsage(
    long UsedBytes,
    long QuotaBytes,
    long FilesBytes,
    long VersionsBytes,
    long TrashBytes,
    int FileCount);
