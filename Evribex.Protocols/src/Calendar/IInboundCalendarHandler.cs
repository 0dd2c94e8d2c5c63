using MimeKit;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Calendar
{
    // Inbound iMIP handler. Receives a delivered message whose calendar part has
    // already been recognized as an iMIP REQUEST/REPLY/CANCEL.
    public interface IInboundCalendarHandler
    {
        /// <summary>
        /// The caller has already matched the method, so an implementation need not recheck that
        /// the calendar part is REQUEST, REPLY or CANCEL.
        /// </summary>
        Task HandleDeliveredAsync(Principal recipient, MimeMessage mime, CancellationToken ct);
    }

    // Runtime extension point for resource-booking handling.
    public interface IResourceBookingHandler
    {
        /// <summary>
        /// The method is passed separately from the parsed calendar so that the handler can branch
        /// on it without reading the calendar object again.
        /// </summary>
        Task HandleAsync(Principal resource, MimeMessage mime, string method,
            CalendarObject calendar, CancellationToken ct);
    }
}
