namespace Evribex.Server.Services.Notifications;

/// <summary>Server-wide notification settings (admin), stored as one cluster JSON document.</summary>
public sealed class NotificationAdminSettings
{
    public SmsSettings Sms { get; set; } = new();
    public PushSettings Push { get; set; } = new();
    public TelegramSettings Telegram { get; set; } = new();
    public SignalSettings Signal { get; set; } = new();
    public WhatsAppSettings WhatsApp { get; set; } = new();
    public NotificationLimits Limits { get; set; } = new();

    /// <summary>SMS through ASPSMS (the only provider); the password is stored sealed.</summary>
    public sealed class SmsSettings
    {
        public bool Enabled { get; set; }
        public string Provider { get; set; } = "aspsms";
        public string UserKey { get; set; } = string.Empty;
        public string PasswordProtected { get; set; } = string.Empty;
        public string Originator { get; set; } = string.Empty;
        public string DefaultCountryCode { get; set; } = "49";
        public int MaxSegments { get; set; } = 3;
        public bool ForceGsm7Bit { get; set; }
        /// <summary>SMS per tenant and calendar month; 0 is unlimited.</summary>
        public int TenantMonthlyLimit { get; set; }
    }

    /// <summary>Web and app push.</summary>
    public sealed class PushSettings
    {
        public bool Enabled { get; set; } = true;
    }

    /// <summary>A Telegram bot, reached by long polling or a webhook; secrets are stored sealed.</summary>
    public sealed class TelegramSettings
    {
        public bool Enabled { get; set; }
        public string BotUsername { get; set; } = string.Empty;
        public string BotTokenProtected { get; set; } = string.Empty;
        /// <summary>"polling" or "webhook".</summary>
        public string Mode { get; set; } = "polling";
        public string WebhookSecretProtected { get; set; } = string.Empty;
    }

    /// <summary>A signal-cli REST API; the token is stored sealed.</summary>
    public sealed class SignalSettings
    {
        public bool Enabled { get; set; }
        public string BaseUrl { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public string ApiTokenProtected { get; set; } = string.Empty;
    }

    /// <summary>WhatsApp through the Cloud API or a WAHA gateway; secrets are stored sealed.</summary>
    public sealed class WhatsAppSettings
    {
        public bool Enabled { get; set; }
        /// <summary>"cloud" or "waha".</summary>
        public string Provider { get; set; } = "cloud";
        public string BusinessNumber { get; set; } = string.Empty;
        public string PhoneNumberId { get; set; } = string.Empty;
        public string AccessTokenProtected { get; set; } = string.Empty;
        public string AppSecretProtected { get; set; } = string.Empty;
        public string VerifyToken { get; set; } = string.Empty;
        public string ApiVersion { get; set; } = "v21.0";
        public string TemplateLanguage { get; set; } = "de";
        public string ReminderTemplate { get; set; } = string.Empty;
        public string VipMailTemplate { get; set; } = string.Empty;
        public string TestTemplate { get; set; } = string.Empty;
        public string WahaUrl { get; set; } = string.Empty;
        public string WahaSession { get; set; } = "default";
        public string WahaApiKeyProtected { get; set; } = string.Empty;
        public string WahaHmacKeyProtected { get; set; } = string.Empty;
    }

    /// <summary>Send budgets per user and tenant; clamped on every change.</summary>
    public sealed class NotificationLimits
    {
        public int PerUserPerHour { get; set; } = 20;
        public int PerUserPerDay { get; set; } = 100;
        public int PerTenantPerHour { get; set; } = 1000;
        public int PerTenantPerDay { get; set; } = 10000;
        public int VerificationsPerHour { get; set; } = 5;
    }
}

/// <summary>Per-user notification state: preferences, pending link codes and the masked audit log.</summary>
public sealed class NotificationState
{
    public List<UserNotificationPrefs> Users { get; set; } = [];
    public List<PendingNotificationLink> PendingLinks { get; set; } = [];
    public List<NotificationAuditEntry> Audit { get; set; } = [];
    /// <summary>Send counters by "scope|bucket" key (hour, day and month buckets).</summary>
    public Dictionary<string, int> Counters { get; set; } = new(StringComparer.Ordinal);
    /// <summary>The next Telegram update id to ask for.</summary>
    public long TelegramOffset { get; set; }
}

/// <summary>One user's notification preferences and linked addresses.</summary>
public sealed class UserNotificationPrefs
{
    public Guid PrincipalId { get; set; }
    public Guid? TenantId { get; set; }
    public QuietHours Quiet { get; set; } = new();
    public string Language { get; set; } = "de";
    public SmsLink Sms { get; set; } = new();
    public ChatLink? Telegram { get; set; }
    public ChatLink? Signal { get; set; }
    public ChatLink? WhatsApp { get; set; }
    public List<string> Channels { get; set; } = [];
    public List<NativePushDevice> Devices { get; set; } = [];
    public bool CalendarReminders { get; set; } = true;
    public bool VipMail { get; set; }
    public List<string> VipSenders { get; set; } = [];
}

/// <summary>Hours in which nothing is sent; Start and End are "HH:mm" in TimeZone.</summary>
public sealed class QuietHours
{
    public bool Enabled { get; set; }
    public string Start { get; set; } = "22:00";
    public string End { get; set; } = "07:00";
    public string TimeZone { get; set; } = "Europe/Berlin";
}

/// <summary>A phone number registered for SMS, with its pending verification code.</summary>
public sealed class SmsLink
{
    public string Number { get; set; } = string.Empty;
    public bool Verified { get; set; }
    public DateTimeOffset? VerifiedAtUtc { get; set; }
    public string PendingNumber { get; set; } = string.Empty;
    public int PendingAttempts { get; set; }
    public string PendingCodeHash { get; set; } = string.Empty;
    public DateTimeOffset? PendingExpiresAtUtc { get; set; }
}

/// <summary>A chat address (Telegram, Signal, WhatsApp) linked by a link code.</summary>
public sealed class ChatLink
{
    public string Address { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public DateTimeOffset LinkedAtUtc { get; set; }
    public DateTimeOffset LastInboundAtUtc { get; set; }
}

/// <summary>A link code handed out and not yet redeemed; only its hash is stored.</summary>
public sealed class PendingNotificationLink
{
    public string CodeHash { get; set; } = string.Empty;
    public Guid PrincipalId { get; set; }
    public string Channel { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAtUtc { get; set; }
}

/// <summary>A registered phone of the mobile app; the push token is stored sealed.</summary>
public sealed class NativePushDevice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Platform { get; set; } = string.Empty;
    public string TokenProtected { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>One audited send; the recipient is stored masked.</summary>
public sealed class NotificationAuditEntry
{
    public DateTimeOffset AtUtc { get; set; }
    public Guid? TenantId { get; set; }
    public Guid? PrincipalId { get; set; }
    public string Channel { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    public string RecipientMasked { get; set; } = string.Empty;
    public int Segments { get; set; }
    public string ProviderStatus { get; set; } = string.Empty;
    public string? Actor { get; set; }
}
