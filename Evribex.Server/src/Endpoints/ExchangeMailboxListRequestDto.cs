/*
 * Holds one string, Text, in an immutable record compared by value.
 */
namespace Evribex.Server.Endpoints;

public sealed record ExchangeMailboxListRequestDto(string Text);
