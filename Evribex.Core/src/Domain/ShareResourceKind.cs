namespace Evribex.Core.Domain;

/// <summary>Kind of resource a <see cref="ShareGrant"/> covers.</summary>
public enum ShareResourceKind
{
    /// <summary>A mailbox (and, by default, its folders).</summary>
    Mailbox = 0,

    /// <summary>Calendars (and the task lists kept with them).</summary>
    Calendar = 1,

    AddressBook = 2,

    /// <summary>File Station folders and files.</summary>
    Files = 3,
}
