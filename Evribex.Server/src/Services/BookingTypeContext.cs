/*
 * Groups owner, profile, event type, policy and a read-only staff list into one immutable record.
 */
using System.Collections.Generic;
using Evribex.Core.Domain;

namespace Evribex.Server.Services
{
    public sealed record BookingTypeContext(Principal Owner, BookingProfile Profile, BookingEventType Type, BookingPolicy Policy, IReadOnlyList<BookingStaff> Staff);
}
