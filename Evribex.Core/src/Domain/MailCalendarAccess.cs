namespace Evribex.Core.Domain;

/// <summary>What a calendar invitation in a message may do with the reader's calendar.</summary>
public enum MailCalendarAccess
{
    NoCalendarAccess = 0,
    ReadOnlyFreeBusy = 1,
    ReadCalendarDetails = 2,
    WriteCalendarEntries = 3
}
