/*
 * Declares the contract for moving hMailServer domains and mail into a tenant, either offline or
 * over live IMAP. Both methods take the same domain request and return a summary of counts and
 * warnings, and the IMAP path also takes remote connection settings.
 */
using System.Text;

namespace Evribex.Server.Services;

/// <summary>
/// Migrates an existing hMailServer installation's domains, accounts, aliases, and messages into a
/// Evribex tenant. Supports both an offline import from a stopped server's data directory and a
/// live IMAP migration against a running hMailServer instance.
/// </summary>
public interface IHMailServerMigrationService
{
    Task<MigrationSummaryDto> ImportFromHMailServerDataDirectoryAsync(
        HMailServerMigrationRequestDto request,
        CancellationToken cancellationToken);

    Task<MigrationSummaryDto> ImportViaImapAsync(
        HMailServerMigrationRequestDto request,
        ImapLiveMigrationRequestDto live,
        CancellationToken cancellationToken);
}

public sealed record HMailServerMigrationRequestDto(
    Guid TenantId,
    IReadOnlyList<HMailDomainImportDto> Domains,
    string? LegacyDataDirectoryPath = null,
    IReadOnlyDictionary<string, string>? AccountSubfolderOverrides = null);

/// <summary>
/// Defaults describe implicit TLS on port 993, and the username and password default to empty
/// strings rather than null.
/// </summary>
public sealed record ImapLiveMigrationRequestDto(
    Guid TargetPrincipalId,
    string RemoteHost,
    int RemotePort = 993,
    bool UseImplicitTls = true,
    string RemoteUsername = "",
    string RemotePassword = "",
    bool AllowUntrustedRemoteCertificate = false)
{
    /// <summary>
    /// Takes the place of the member list that the record's generated ToString prints, writing a
    /// fixed *** instead of RemotePassword.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("TargetPrincipalId = ");
        builder.Append(TargetPrincipalId.ToString());
        builder.Append(", RemoteHost = ");
        builder.Append(RemoteHost);
        builder.Append(", RemotePort = ");
        builder.Append(RemotePort.ToString());
        builder.Append(", UseImplicitTls = ");
        builder.Append(UseImplicitTls.ToString());
        builder.Append(", RemoteUsername = ");
        builder.Append(RemoteUsername);
        builder.Append(", RemotePassword = ***");
        builder.Append(", AllowUntrustedRemoteCertificate = ");
        builder.Append(AllowUntrustedRemoteCertificate.ToString());
        return true;
    }
}

/// <summary>
/// BytesImported is a long, so it can hold totals beyond the range of an int.
/// </summary>
public sealed record MigrationSummaryDto(
    int DomainsImported,
    int AccountsImported,
    int AliasesImported,
    int ListsImported,
    int FoldersCreated,
    int MessagesImported,
    int MessagesSkippedDuplicate,
    long BytesImported,
    IReadOnlyList<string> Warnings);
