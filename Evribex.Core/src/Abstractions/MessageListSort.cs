namespace Evribex.Core.Abstractions;

//
// Sort field for message lists. Direction is specified separately; this enum names only the
// sort field.
//
public enum MessageListSort
{
    /// <summary>
    /// Declared order, not numeric value, should be relied on only through the names when
    /// persisted.
    /// </summary>
    Date,
    From,
    To,
    Subject,
    Attachments,
    Importance,
    Size,
    Flag,
}
