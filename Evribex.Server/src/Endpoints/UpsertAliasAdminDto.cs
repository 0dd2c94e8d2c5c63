/*
 * Alias upsert payload; an omitted Description is null and IsEnabled defaults to true.
 */
namespace Evribex.Server.Endpoints;

public sealed record UpsertAliasAdminDto(string Address, string? Description = null, bool IsEnabled = true);
