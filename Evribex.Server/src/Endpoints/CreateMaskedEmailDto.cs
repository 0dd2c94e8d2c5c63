/*
 * Immutable record with one string, Description; instances compare by value.
 */
namespace Evribex.Server.Endpoints;

public sealed record CreateMaskedEmailDto(string Description);
