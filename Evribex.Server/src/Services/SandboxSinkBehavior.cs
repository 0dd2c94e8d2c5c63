namespace Evribex.Server.Services;

/// <summary>
/// What the sandbox sink domain does with a recipient: nothing (not a sink address), a routine
/// delivery, or a synthetic hard bounce, deferral or feedback-loop complaint chosen by the local
/// part's prefix.
/// </summary>
public enum SandboxSinkBehavior
{
    None,
    RoutineDelivery,
    Synthetic550HardBounce,
    Synthetic421SoftBounce,
    SyntheticFblComplaint,
}
