namespace Evribex.Core.Diagnostics;

/// <summary>
/// Severity of a recorded exception. Ordered: filters compare with <c>&gt;=</c> (for example
/// "Warning or higher").
/// </summary>
public enum ExceptionSeverity
{
    /// <summary>Expected noise (a client hanging up, a listener stopping).</summary>
    Debug = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
    /// <summary>A component could not run at all (for example a listener failed to start).</summary>
    Critical = 4,

    // Other names the callers use for the same levels.
    Ignored = Debug,
    Expected = Debug,
    Notice = Info,
    TransientInfrastructure = Warning,
    Fatal = Critical,
}
