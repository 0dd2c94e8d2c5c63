namespace Evribex.Core.Domain;

/// <summary>Kind of resource a <see cref="ShareGrant"/> covers.</summary>
public enum ShareResourceKind
{
    Mailbox = 0,
    Calendar = 1,
    AddressBook = 2,
    Files = 3,
}
