/*
 * Immutable positional records carry admin notification settings for Signal, push, Telegram and
 * SMS; every member except the Clear flags is nullable, so it can arrive as null.
 */
namespace Evribex.Server.Endpoints;

public sealed record AdminNotifySignalDto(
    bool? Enabled,
    string? BaseUrl,
    string? Number,
    string? ApiToken,
    bool ClearApiToken);

public sealed record AdminNotifyPushDto(bool? Enabled);

public sealed record AdminNotifyTelegramDto(
    bool? Enabled,
    string? BotToken,
    bool ClearBotToken,
    string? Mode);

/// <summary>
/// The SMS limits and the GSM-7 flag are nullable value types.
/// </summary>
public sealed record AdminNotifySmsDto(
    bool? Enabled,
    string? UserKey,
    string? Password,
    bool ClearPassword,
    string? Originator,
    string? DefaultCountryCode,
    int? TenantMonthlyLimit,
    int? MaxSegments,
    bool? ForceGsm7Bit);
