/*
 * Pairs an alias address with its expected domain; neither is declared nullable.
 */
namespace Evribex.Server.Endpoints;

public sealed record UpsertAliasLockRequestDto(string AliasAddress, string ExpectedDomain);
