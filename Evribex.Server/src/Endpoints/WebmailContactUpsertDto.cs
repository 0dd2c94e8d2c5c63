using System.Collections.Generic;

namespace Evribex.Server.Endpoints;

/// <summary>Body dell'endpoint di scrittura contatti (vCard): solo Uid è obbligatorio,
/// gli altri campi — singoli e multi-valore (Emails/Phones/Addresses/Urls/Birthday/Anniversary/Categories/Photo) — sono opzionali.</summary>
public sealed record WebmailContactUpsertDto(
    string Uid,
    string? FullName = null,
    string? Email = null,
    string? Phone = null,
    string? Organization = null,
    string? Notes = null,
    string? HrefName = null,
    string? Prefix = null,
    string? GivenName = null,
    string? MiddleName = null,
    string? FamilyName = null,
    string? Suffix = null,
    string? Nickname = null,
    string? Department = null,
    string? Title = null,
    List<Evribex.Protocols.Contacts.VCardTypedValue>? Emails = null,
    List<Evribex.Protocols.Contacts.VCardTypedValue>? Phones = null,
    List<Evribex.Protocols.Contacts.VCardAddress>? Addresses = null,
    List<Evribex.Protocols.Contacts.VCardTypedValue>? Urls = null,
    string? Birthday = null,
    string? Anniversary = null,
    List<string>? Categories = null,
    string? Photo = null,
    string? IfMatch = null);
