/*
 * Defines the team inbox admin overview payload and a generic result wrapper that pairs a success
 * flag and HTTP status with either a value or an error code and message.
 */
using Microsoft.AspNetCore.Http;

namespace Evribex.Server.Services;

public sealed record TeamInboxAdminOverviewDto(
    TeamInboxPolicyDto Policy,
    bool CanEditGlobal,
    TeamInboxAdminKpisDto Kpis,
    IReadOnlyList<TeamInboxAdminMailboxItemDto> Mailboxes,
    IReadOnlyList<TeamInboxCandidatePrincipalDto> CandidatePrincipals);

public sealed record TeamInboxResult<T>(
    bool Succeeded,
    T? Value = default,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    int StatusCode = StatusCodes.Status200OK)
{
    /// <summary>
    /// Ok relies on the record's defaults, giving status 200 and null error fields.
    /// </summary>
    public static TeamInboxResult<T> Ok(T value) => new(true, value);
    public static TeamInboxResult<T> Fail(int statusCode, string code, string message) => new(false, default, code, message, statusCode);
}
