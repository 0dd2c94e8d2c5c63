/*
 * Request bodies for upserting and deleting backup recipients; every member defaults to null, so a
 * caller may name one recipient, send CSV text, or pass a list.
 */
namespace Evribex.Server.Endpoints;

/// <summary>
/// One recipient entry within an upsert's Items list.
/// </summary>
public sealed record BackupMxRecipientItemDto(
    string? Address = null,
    string? Email = null,
    string? DisplayName = null,
    bool? Vip = null,
    bool? IsVip = null,
    string? Source = null);

public sealed record BackupMxUpsertRecipientsRequest(
    string? Address = null,
    string? Email = null,
    string? DisplayName = null,
    bool? Vip = null,
    bool? IsVip = null,
    string? Source = null,
    string? Csv = null,
    string? CsvText = null,
    IReadOnlyList<BackupMxRecipientItemDto>? Items = null);

/// <summary>
/// Deletes one address or an Addresses list.
/// </summary>
public sealed record BackupMxDeleteRecipientsRequest(
    string? Address = null,
    string? Email = null,
    IReadOnlyList<string>? Addresses = null);
