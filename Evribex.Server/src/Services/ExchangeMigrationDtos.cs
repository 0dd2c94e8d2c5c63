/*
 * Records that carry mailbox identities and EWS admin connection settings for an Exchange
 * migration.
 */
namespace Evribex.Server.Services;

public sealed record ExchangeMigrationMailboxDto(
    string PrimaryAddress,
    string? DisplayName = null,
    IReadOnlyList<string>? Addresses = null);

public sealed record ExchangeConnectionDto(
    string EwsUrl,
    string AdminUsername,
    string AdminPassword,
    bool AllowUntrustedCertificate = false,
    bool UseImpersonation = true);
