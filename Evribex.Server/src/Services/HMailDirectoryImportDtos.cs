/*
 * Immutable records describing one mail domain for import, where each domain optionally carries
 * its accounts, aliases and distribution lists.
 */
using System.Collections.Generic;

namespace Evribex.Server.Services
{
    /// <summary>
    /// Only Address is required; omitted fields default to a 5120 MB quota, an active account and
    /// vacation off.
    /// </summary>
    public sealed record HMailAccountImportDto(
        string Address,
        string DisplayName = null,
        string InitialPlainPassword = null,
        long QuotaMegabytes = 5120,
        bool IsActive = true,
        string ForwardAddress = null,
        bool ForwardKeepOriginal = true,
        bool VacationEnabled = false,
        string VacationSubject = null,
        string VacationMessage = null);

    public sealed record HMailAliasImportDto(string AliasName, string TargetAddress);

    public sealed record HMailDistributionListImportDto(string Address, IReadOnlyList<string> Members, bool RequireAuth = false);

    /// <summary>
    /// Omitted lists stay null rather than empty, so readers must check for null.
    /// </summary>
    public sealed record HMailDomainImportDto(
        string DomainName,
        IReadOnlyList<HMailAccountImportDto> Accounts = null,
        IReadOnlyList<HMailAliasImportDto> Aliases = null,
        IReadOnlyList<HMailDistributionListImportDto> DistributionLists = null);
}
