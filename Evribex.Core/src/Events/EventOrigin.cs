namespace Evribex.Core.Events;

using System.Collections.Concurrent;
using System.Threading;

/// <summary>
/// Attributes all event/log output emitted by the current async task to a network origin, without
/// threading a parameter through every call.
/// </summary>
public static class EventOrigin
{
    /// <summary>
    /// The value flows into awaited calls and tasks started after Set. A Set inside a child task
    /// does not flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<string?> s_current = new();

    /// <summary>The origin attributed to events emitted by the current task, or null if none set.</summary>
    public static string? Current => s_current.Value;

    /// <summary>Sets the current task's origin attribution.</summary>
    public static void Set(string origin) => s_current.Value = origin;
}
