/*
 * Carries team chat outcomes as either success with a value or failure with an HTTP status, error
 * code and message, plus a record bundling settings views with admin stats.
 */
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace Evribex.Server.Services;

public sealed record TeamChatResult<T>(
	bool Succeeded,
	T? Value = default,
	string? ErrorCode = null,
	string? ErrorMessage = null,
	int StatusCode = StatusCodes.Status200OK)
{
	/// <summary>
	/// Ok leaves the status at its default of 200 and both error fields null.
	/// </summary>
	public static TeamChatResult<T> Ok(T value) => new(true, value);

	public static TeamChatResult<T> Fail(int statusCode, string code, string message)
		=> new(false, default, code, message, statusCode);
}

public sealed record TeamChatAdminSettingsViewDto(
	TeamChatSettingsDto GlobalSettings,
	TeamChatTenantOverrideDto TenantOverride,
	TeamChatSettingsDto EffectiveSettings,
	bool CanEditGlobal,
	TeamChatAdminStatsDto Stats);
