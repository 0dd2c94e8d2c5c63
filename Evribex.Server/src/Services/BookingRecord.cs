using Evribex.Protocols.Booking;

namespace Evribex.Server.Services;

/// <summary>
/// A booking, the scheduling metadata behind one CalDAV iCalendar event.
/// <see cref="Uid"/> IS the CalDAV UID: the event's wire identity is stable across reschedules, so
/// a CalDAV client that PUTs the meeting back keeps updating the same record.
/// Reschedules and cancellations only move
/// <see cref="StartUtc"/>/<see cref="EndUtc"/>/<see cref="Status"/>.
/// </summary>
public sealed record BookingRecord
{
    /// <summary>The <see cref="Status"/> of a cancelled booking.</summary>
    public const string StatusCancelled = "cancelled";

    /// <summary>Internal id; distinct from <see cref="Uid"/> (the wire identity).</summary>
    public string Id { get; init; } = string.Empty;
    /// <summary>The staff login that owns the booking.</summary>
    public Guid OwnerId { get; init; }
    /// <summary>The event type that booked, if any.</summary>
    public string EventTypeId { get; init; } = string.Empty;
    public string EventTitle { get; init; } = string.Empty;
    /// <summary>The principal who actually holds the meeting.</summary>
    public Guid HostId { get; init; }
    public string HostName { get; init; } = string.Empty;
    public string HostEmail { get; init; } = string.Empty;
    /// <summary>The principals sitting the meeting besides the host.</summary>
    public List<Guid> MemberIds { get; init; } = [];
    /// <summary>The CalDAV UID. Stable across reschedules.</summary>
    public string Uid { get; init; } = string.Empty;
    /// <summary>
    /// The CalDAV resource name (href leaf), no extension. Stable across reschedules: the wire
    /// address must not move when the time does.
    /// </summary>
    public string HrefName { get; init; } = string.Empty;
    public DateTimeOffset StartUtc { get; init; }
    public DateTimeOffset EndUtc { get; init; }
    public string GuestName { get; init; } = string.Empty;
    public string GuestEmail { get; init; } = string.Empty;
    public string GuestPhone { get; init; } = string.Empty;
    /// <summary>The invitee's own IANA zone.</summary>
    public string GuestTimeZone { get; init; } = "Europe/Berlin";
    /// <summary>
    /// A record built without Language or GuestTimeZone falls back to "de" and "Europe/Berlin".
    /// </summary>
    public string Language { get; init; } = "de";
    public string Notes { get; init; } = string.Empty;
    /// <summary>The event type's custom questions, answered.</summary>
    public List<BookingAnswer> Answers { get; init; } = [];
    public string LocationKind { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
    public string JoinUrl { get; init; } = string.Empty;
    /// <summary>
    /// Free-form string, so its spelling matters to IsConfirmed. It defaults to "confirmed", so a
    /// record built without setting Status already counts as confirmed.
    /// </summary>
    public string Status { get; init; } = "confirmed";
    public DateTimeOffset CreatedAtUtc { get; init; }
    /// <summary>
    /// Not nullable: if never set, it holds default(DateTimeOffset), which is
    /// DateTimeOffset.MinValue, rather than null.
    /// </summary>
    public DateTimeOffset ConfirmedAtUtc { get; init; }
    /// <summary>
    /// Nullable, unlike ConfirmedAtUtc, so an unset value reads as null rather than
    /// DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset? CancelledAtUtc { get; init; }
    public string CancelledBy { get; init; } = string.Empty;
    public string CancelReason { get; init; } = string.Empty;
    /// <summary>0 = no reminder.</summary>
    public int ReminderMinutes { get; init; }
    /// <summary>Set once the reminder mail is out.</summary>
    public DateTimeOffset? ReminderSentAtUtc { get; init; }
    /// <summary>Reschedules so far.</summary>
    public int RescheduleCount { get; init; }
    public string Nonce { get; init; } = string.Empty;
    /// <summary>Origin the booking was made on.</summary>
    public string BaseUrl { get; init; } = string.Empty;

    /// <summary>
    /// Exact, case-sensitive match on "confirmed". Any other Status value, including a differently
    /// cased one, reads as not confirmed.
    /// </summary>
    public bool IsConfirmed => Status == "confirmed";
}
