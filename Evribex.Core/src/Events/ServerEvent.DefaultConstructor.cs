namespace Evribex.Core.Events;

/// <summary>
/// A server-wide event: groupware changes, file space changes and cluster invalidations.
/// </summary>
public abstract partial record ServerEvent
{
    /// <summary>For events that carry no timestamp of their own: stamped when constructed.</summary>
    protected ServerEvent() : this(DateTimeOffset.UtcNow)
    {
    }
}
