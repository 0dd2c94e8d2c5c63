namespace Evribex.Server.Services.Protect;

/// <summary>Carries the calling maintenance session's principal id across an awaited restore, held in an <see cref="AsyncLocal{T}" /> on the current
/// logical execution context.</summary>
public static class RestoreCallerScope
{
    private static readonly AsyncLocal<string?> Current = new();

    /// <summary>The scoped caller id, or <c>null</c> when no scope is active on the current logical execution context.</summary>
    public static string? Caller => Current.Value;

    /// <summary>Sets the caller id (32 hex digits) for the current logical execution context; disposing the result restores the previous value.
    /// Nesting is last-write-wins.</summary>
    public static IDisposable Begin(Guid callerId)
    {
        var previous = Current.Value;
        // "N" gives 32 hex digits with no hyphens.
        Current.Value = callerId.ToString("N");
        return new Reset(previous);
    }

    /// <summary>
    /// Each handle restores the value it captured. Disposing nested scopes out of order therefore
    /// brings back an older caller.
    /// </summary>
    private sealed class Reset(string? previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}
