namespace Evribex.Server.Services.Support;

/// <summary>
/// The Support ticketing configuration of a self hosted Evribex server (appsettings.json section
/// <c>Support</c>). A delivery service forwards each ticket to the central support desk at
/// evribex.com, as a copy with the server's facts. A ticket that cannot be delivered stays stored
/// on the server and is retried.
/// </summary>
public sealed class SupportTicketOptions
{
    /// <summary>The configuration section name.</summary>
    public const string SectionName = "Support";

    /// <summary>
    /// Master switch for the background delivery of tickets to the central support desk. Off, a
    /// ticket stays stored on this server in its pending state, and the delivery service neither
    /// forwards nor purges. Turning the switch back on lets the delivery service pick those pending
    /// tickets up. On by default.
    /// </summary>
    public bool ForwardEnabled { get; set; } = true;

    /// <summary>
    /// The portal that receives the forwarded tickets: tickets are posted to this address plus the
    /// portal path <c>/api/support/tickets</c>.
    /// </summary>
    public string PortalUrl { get; set; } = "https://evribex.com";

    /// <summary>Tickets one signed in account may create on this server inside one hour.</summary>
    public int PerUserPerHour { get; set; } = 5;

    /// <summary>Tickets one signed in account may create on this server inside one day.</summary>
    public int PerUserPerDay { get; set; } = 20;

    /// <summary>Tickets this server may forward to the central portal inside one day, whoever they came from.</summary>
    public int PerServerPerDay { get; set; } = 200;

    /// <summary>
    /// Days a ticket may wait without the central desk accepting it before it is marked expired.
    /// Until then the delivery retries on the 1, 5, 15, 60, 180 minute then 6 hour back off, so a
    /// transient outage of the support desk loses nothing.
    /// </summary>
    public int RetryDays { get; set; } = 14;

    /// <summary>
    /// How long a ticket is kept on the server after it was created: tickets older than this many
    /// days (at least 30) are purged from the server by the delivery service.
    /// </summary>
    public int RetentionDays { get; set; } = 365;
}
