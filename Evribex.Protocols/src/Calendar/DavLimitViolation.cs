/*
 * Names which DAV limit was exceeded; None, value zero, means none.
 */
namespace Evribex.Protocols.Calendar
{
    public enum DavLimitViolation
    {
        None = 0,
        ResourceTooLarge,
        TooManyItems,
        TooManyCollections,
        QuotaExceeded,
    }
}
