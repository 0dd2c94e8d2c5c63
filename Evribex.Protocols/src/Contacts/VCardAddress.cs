/*
 * Holds one vCard address and tests whether its parts are blank.
 */
namespace Evribex.Protocols.Contacts;

/// <summary>VCard address part (ADR) matching RFC 6350.</summary>
public sealed record VCardAddress(
    string Type,
    string Street,
    string City,
    string Region,
    string PostalCode,
    string Country,
    string PoBox = "",
    string Extended = "")
{
    /// <summary>
    /// Type is left out, so an address with only a Type counts as empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Street + City + Region + PostalCode + Country + PoBox + Extended);
}
