namespace Evribex.Core.Events;

/// <summary>
/// Base type for typed server-side domain events. Concrete events are records deriving
/// from this base, so they get structural equality, <c>with</c>-expression support and
/// a deconstructor.
/// </summary>
public abstract partial record ServerEvent(DateTimeOffset TimestampUtc)
{
    /// <summary>
    /// Declared outside the primary constructor, so it is absent from the deconstructor and derived
    /// constructors; set it with an initializer or with-expression. It still counts in equality and
    /// ToString.
    /// </summary>
    public string Origin { get; init; }
}

/// <summary>
/// Event raised when a message arrives in a mailbox.
/// </summary>
public sealed record MessageArrivedEvent(
    Guid PrincipalId,
    Guid MailboxId,
    Guid MessageId,
    long Uid,
    string? Subject,
    string? FromAddress,
    long SizeBytes,
    bool Delivered) : ServerEvent(DateTimeOffset.UtcNow);

/// <summary>
/// Event raised when the flags of a message change, carrying the new modification
/// sequence and the resulting flags.
/// </summary>
public sealed record MessageFlagsChangedEvent(
    Guid PrincipalId,
    Guid MailboxId,
    Guid MessageId,
    long Uid,
    long ModSeq,
    Evribex.Core.Domain.MessageFlags Flags) : ServerEvent(DateTimeOffset.UtcNow);
