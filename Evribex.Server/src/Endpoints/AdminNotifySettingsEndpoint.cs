namespace Evribex.Server.Endpoints;

/// <summary>
/// Request body for the admin notification-settings update. Each channel rides in its own block
/// so each channel reads (and merges) independently; a <c>null</c> block leaves that channel as stored.
/// </summary>
public sealed record AdminNotifySettingsDto(
    AdminNotifySmsDto? Sms,
    AdminNotifyPushDto? Push,
    AdminNotifyTelegramDto? Telegram,
    AdminNotifySignalDto? Signal,
    AdminNotifyWhatsAppDto? WhatsApp,
    AdminNotifyLimitsDto? Limits);

/// <summary>
/// WhatsApp block of <see cref="AdminNotifySettingsDto"/>. The access token, app secret and the WAHA
/// API/HMAC keys are stored secrets with a clear flag each; the destination split (<c>BusinessNumber</c>
/// vs <c>PhoneNumberId</c>) and template names are plain text.
/// </summary>
public sealed record AdminNotifyWhatsAppDto(
    bool? Enabled,
    string? Provider,
    string? BusinessNumber,
    string? PhoneNumberId,
    string? ApiVersion,
    string? AccessToken,
    bool ClearAccessToken,
    string? AppSecret,
    bool ClearAppSecret,
    string? ReminderTemplate,
    string? VipMailTemplate,
    string? TestTemplate,
    string? TemplateLanguage,
    string? WahaUrl,
    string? WahaSession,
    string? WahaApiKey,
    bool ClearWahaApiKey,
    string? WahaHmacKey,
    bool ClearWahaHmacKey);

/// <summary>Send-rate limits block of <see cref="AdminNotifySettingsDto"/>.</summary>
public sealed record AdminNotifyLimitsDto(
    int? PerUserPerHour,
    int? PerUserPerDay,
    int? PerTenantPerHour,
    int? PerTenantPerDay,
    int? VerificationsPerHour);
