/*
 * Fixes each special folder to a set integer, with None at -1 lying outside the range of real
 * folders.
 */
namespace Evribex.Server.Mapi.Store;

/// <summary>
/// The well-known MAPI special folders (PR_SPOOLER_QUEUE_ENTRYID, PR_IPM_DRAFTS_ENTRYID, ...).
/// </summary>
public enum MapiSpecialFolder
{
    None = -1,
    Root = 0,
    DeferredAction = 1,
    SpoolerQueue = 2,
    IpmSubtree = 3,
    Inbox = 4,
    Outbox = 5,
    SentItems = 6,
    DeletedItems = 7,
    CommonViews = 8,
    Schedule = 9,
    Finder = 10,
    Views = 11,
    Shortcuts = 12,
    /// <summary>
    /// Values skip from 12 to 20 here and from 26 to 30 below, so casting an arbitrary int can
    /// yield an unnamed value.
    /// </summary>
    Drafts = 20,
    Junk = 21,
    Calendar = 22,
    Contacts = 23,
    Tasks = 24,
    Notes = 25,
    Archive = 26,
    NonIpmSubtree = 30,
    EFormsRegistry = 31
}
