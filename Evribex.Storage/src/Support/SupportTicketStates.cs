namespace Evribex.Storage.Support;

/// <summary>
/// Lifecycle states for a recorded support ticket.
/// </summary>
public static class SupportTicketStates
{
    /// <summary>
    /// Values are stored as text; pending is the initial state and the others are outcomes.
    /// </summary>
    public const string Pending = "pending";
    public const string Sent = "sent";
    public const string Rejected = "rejected";
    public const string Expired = "expired";
}
