namespace Evribex.Server.Services;

public sealed record DirectoryEntry(Guid PrincipalId, string Email, string Name, string Type,
    string? Department, string? Phone, string? Title, string? Organization, Guid? DomainId, string? Category = null);

/// <summary>
/// Optional organization-directory row the operator curates by hand: a person's department, direct
/// phone, job title, or a non-person resource (room / equipment / shared mailbox) with its kind.
/// Absent row = no extra detail.
/// </summary>
public sealed class DirectoryProfile
{
    /// <summary>Hide this principal from the directory entirely (catalogue and lookups) — e.g. a service or system account the organization doesn't want surfaced.</summary>
    public bool Hidden { get; set; }

    /// <summary>
    /// A value of only spaces counts as unset, so IsEmpty can be true while these hold whitespace.
    /// </summary>
    public string? Department { get; set; }
    public string? Phone { get; set; }
    public string? Title { get; set; }
    /// <summary>For non-person resources only: "Room", "Equipment", or "Mailbox" (null for a person).</summary>
    public string? Kind { get; set; }

    // Contact data — GAL-style fields, parity with Active Directory attributes.
    public string? FirstName { get; set; }
    public string? Initials { get; set; }
    public string? LastName { get; set; }
    public string? Fax { get; set; }
    public string? HomePhone { get; set; }
    public string? Mobile { get; set; }
    public string? Street { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? PostalCode { get; set; }
    public string? Country { get; set; }
    public string? Office { get; set; }
    /// <summary>Free-text line in the spirit of AD's Managed By: who manages this resource.</summary>
    public string? ManagedBy { get; set; }

    /// <summary>True when the row carries nothing — no hide flag and no field values — so it can be dropped.</summary>
    public bool IsEmpty =>
        !Hidden
        && string.IsNullOrWhiteSpace(Department)
        && string.IsNullOrWhiteSpace(Phone)
        && string.IsNullOrWhiteSpace(Title)
        && string.IsNullOrWhiteSpace(Kind)
        && !HasContactData;

    /// <summary>
    /// Whitespace-only values count as absent. This list must name the same fields
    /// WithContactDataOf copies, or a profile holding copied contact data could still report
    /// IsEmpty as true.
    /// </summary>
    public bool HasContactData =>
        new[] { FirstName, Initials, LastName, Fax, HomePhone, Mobile, Street, City, State, PostalCode, Country, Office, ManagedBy }
            .Any(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>Copy only the contact-set fields from <paramref name="from"/>, leaving the organization-set fields alone.</summary>
    public DirectoryProfile WithContactDataOf(DirectoryProfile from)
    {
        // Mutates this instance and returns it rather than a copy. Every contact field is
        // overwritten, so a null or blank value in from clears the matching field here. Hidden,
        // Department, Phone, Title and Kind stay as they were.
        FirstName = from.FirstName; Initials = from.Initials; LastName = from.LastName;
        Fax = from.Fax; HomePhone = from.HomePhone; Mobile = from.Mobile;
        Street = from.Street; City = from.City; State = from.State; PostalCode = from.PostalCode; Country = from.Country;
        Office = from.Office; ManagedBy = from.ManagedBy;
        return this;
    }
}
