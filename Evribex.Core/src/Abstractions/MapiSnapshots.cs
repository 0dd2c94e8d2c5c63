/*
 * Immutable records that describe MAPI objects for a principal, along with their raw tagged
 * property values and named-property mappings.
 */
namespace Evribex.Core.Abstractions;

public sealed record MapiStoredProperty(uint Tag, byte[] Value);

public sealed record MapiNamedProperty(
    ushort PropId,
    Guid PropertySet,
    uint? Lid,
    string? Name);

public sealed record MapiObjectRecord
{
    public required Guid PrincipalId { get; init; }

    public required string ObjectKey { get; init; }

    public required string ParentKey { get; init; }

    public required MapiObjectKind Kind { get; init; }

    public long ChangeNumber { get; init; }

    /// <summary>
    /// When an initializer omits them, both timestamps default to the current UTC time, each read
    /// separately at construction.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? DeletedAtUtc { get; init; }
}
