/*
 * Free/busy display states of an event, numbered from Free at zero.
 */
namespace Evribex.Protocols.Calendar
{
    public enum EventShowAs
    {
        Free = 0,
        Tentative,
        Busy,
        OutOfOffice,
        WorkingElsewhere,
    }
}
