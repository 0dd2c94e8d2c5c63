namespace Evribex.Server.Services.Notifications;

/// <summary>
/// The outcome of one send on a notification transport. Status is the short provider code that is
/// audited and logged ("aspsms:1", "push:none", ...); Error is the readable reason of a failure;
/// Segments counts the billed message parts (SMS), 0 where nothing was billed.
/// </summary>
public sealed record NotificationSendResult(bool Ok, string Status, string? Error, int Segments)
{
    /// <summary>A delivered send; one segment unless the provider counted otherwise.</summary>
    public static NotificationSendResult Success(string status, int segments = 1) => new(true, status, null, segments);

    /// <summary>A failed send; nothing is billed.</summary>
    public static NotificationSendResult Fail(string status, string error) => new(false, status, error, 0);
}
