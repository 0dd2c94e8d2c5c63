/*
 * Enumerates the kinds of delivery outcome with explicit values 0–4.
 */
namespace Evribex.Core.Abstractions;

public enum DeliveryOutcomeKind
{
    Delivered = 0,
    Transient = 1,
    Permanent = 2,
    Suppressed = 3,
    Cancelled = 4,
}
