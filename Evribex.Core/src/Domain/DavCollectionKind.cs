namespace Evribex.Core.Domain;

/// <summary>Kind of a principal's DAV collection. Persisted as its integer value.</summary>
public enum DavCollectionKind
{
    /// <summary>CalDAV calendar (VEVENT).</summary>
    Calendar = 0,

    /// <summary>CardDAV address book.</summary>
    AddressBook = 1,

    /// <summary>Notes (VJOURNAL / Apple Notes).</summary>
    Notes = 2,

    /// <summary>Tasks (VTODO).</summary>
    Tasks = 3,

    /// <summary>The mail inbox; carried by mail events, never a stored collection.</summary>
    Inbox = 4,

    // Other names the callers use for the same kinds.
    Event = Calendar,
    Addressbook = AddressBook,
    Contacts = AddressBook,
    Note = Notes,
    Task = Tasks,
    TaskList = Tasks,
    Todos = Tasks,
}
