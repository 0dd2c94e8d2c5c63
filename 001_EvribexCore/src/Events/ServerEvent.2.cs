namespace Evribex.Core.Events;

/// <summary>
/// A server-wide event: groupware changes, file space changes and cluster invalidations.
/// </summary>
public abstract record ServerEvent;
