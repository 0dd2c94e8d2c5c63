/*
 * Runs as a hosted background service that keeps notification admin settings and per-user
 * notification state in two replicated JSON stores, builds channel clients (SMS, web and native
 * push, Telegram, Signal, WhatsApp Cloud or WAHA) from protected secrets on demand, and sends
 * calendar reminders, VIP-mail alerts and tests through them. Sends for a user go through
 * DispatchAsync or DeliverAsync, which apply quiet hours, reserve rate-limit and monthly SMS
 * counters in the state store, send, and append a masked audit entry. Chat channels are bound with
 * short-lived link codes that come back through webhooks or leader-elected polling loops and end
 * in HandleInboundAsync. ExecuteAsync loads both stores from the cluster first, then runs the
 * store listeners, the mail-arrival pipeline and both polling loops together until shutdown.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Server.Localization;
using Evribex.Storage;

namespace Evribex.Server.Services.Notifications;

/// <summary>
/// The notification hub: keeps the admin settings, per-user preferences, codes and
/// (masked) audit log in cluster-aware JSON stores and routes reminders/VIP mail
/// to the right channels.
/// </summary>
public sealed partial class NotificationService : BackgroundService
{
    /// <summary>
    /// Name of the named HttpClient that every channel client built here receives through Http().
    /// </summary>
    public const string HttpClientName = "evribex-notify";

    /// <summary>Leader lock ids for the polling loops.</summary>
    public const long TelegramLeaderLockId = 8_555_202_661L;
    public const long SignalLeaderLockId = 8_555_202_662L;

    /// <summary>
    /// Route suffix that SetupTelegramAsync appends to the public base URL when it registers the
    /// Telegram webhook.
    /// </summary>
    public const string TelegramWebhookPath = "/api/notify/telegram/webhook";
    public const string WhatsAppWebhookPath = "/api/notify/whatsapp/webhook";

    /// <summary>Keyring purposes for the secrets of this service.</summary>
    internal const string PurposeAspSms = "notify-aspsms-password";
    /// <summary>
    /// Each purpose string is passed to the keyring both when a secret is protected and when it is
    /// unprotected, so a value protected under one purpose is only read back under the same one.
    /// </summary>
    internal const string PurposeTelegram = "notify-telegram-token";
    internal const string PurposeTelegramWebhook = "notify-telegram-webhook";
    internal const string PurposeSignal = "notify-signal-token";
    internal const string PurposeWhatsAppToken = "notify-whatsapp-token";
    internal const string PurposeWhatsAppSecret = "notify-whatsapp-appsecret";
    internal const string PurposeWahaApiKey = "notify-waha-apikey";
    internal const string PurposeWahaHmac = "notify-waha-hmac";
    public const string WahaWebhookPath = "/api/notify/waha/webhook";
    /// <summary>
    /// Purposes for device tokens, the key that derives link-code check characters, and the key
    /// that hashes SMS codes.
    /// </summary>
    private const string PurposeDevice = "notify-device-token";
    private const string PurposeLink = "notify-link";
    private const string PurposeSmsCode = "notify-sms-code";

    /// <summary>SMS verification budget: wrong code attempts, code lifetime and re-send interval.</summary>
    public const int SmsCodeMaxAttempts = 5;
    /// <summary>
    /// Link codes and SMS codes live in pending state only for these spans; the resend interval is
    /// checked against the stored SMS expiry minus SmsCodeLifetime.
    /// </summary>
    public static readonly TimeSpan LinkLifetime = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan SmsCodeLifetime = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan SmsCodeResendInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Audit log length cap enforced in AuditAsync, and the largest VIP list UpdatePrefsAsync
    /// accepts after trimming and deduplication.
    /// </summary>
    public const int MaxAuditEntries = 2000;
    public const int MaxVipSenders = 200;

    /// <summary>Crockford-style alphabet without look-alikes, used for link codes.</summary>
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Shared serializer options for both state stores; entries are written indented.
    /// </summary>
    private static readonly JsonSerializerOptions StateJson = new() { WriteIndented = true };

    /// <summary>
    /// Admin settings and per-user state are kept in separate stores, each with its own file and
    /// cluster key, so user activity rewrites only the state document.
    /// </summary>
    private readonly ClusterJsonStateStore<NotificationAdminSettings> _settings;
    private readonly ClusterJsonStateStore<NotificationState> _state;
    private readonly ServerSecretKeyring _keyring;
    private readonly IHttpClientFactory _http;
    private readonly IMailStore _store;
    private readonly IMailEventBus _eventBus;
    private readonly IClusterCoordinator _cluster;
    private readonly WebPushService _webPush;
    private readonly INativePushGateway _nativePush;
    private readonly TimeProvider _time;
    private readonly ILogger<NotificationService> _logger;
    /// <summary>
    /// Maps a mailbox id to whether it is the inbox; filled by IsInboxAsync and capped there at
    /// 50,000 entries.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, bool> _inboxCache = new();
    /// <summary>
    /// Queue between the event-bus subscriber and the VIP dispatcher. It holds at most 1000 events;
    /// when full, the oldest is dropped, so the subscriber never waits. Only DispatchArrivalsAsync
    /// reads it.
    /// </summary>
    private readonly Channel<MessageArrivedEvent> _arrivals =
        System.Threading.Channels.Channel.CreateBounded<MessageArrivedEvent>(new BoundedChannelOptions(1000)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });

    /// <summary>8 random characters plus 4 check characters (anti-typo), optionally prefixed with "nx".</summary>
    [GeneratedRegex("(?<![A-Za-z0-9])(?:nx)?([A-HJ-NP-Za-hj-np-z2-9]{4})-?([A-HJ-NP-Za-hj-np-z2-9]{4})-?([A-HJ-NP-Za-hj-np-z2-9]{4})(?![A-Za-z0-9])", RegexOptions.CultureInvariant)]
    private static partial Regex LinkCodeRegex();

    /// <summary>
    /// Takes the clock from the optional TimeProvider so tests can control Now; both state files
    /// are placed under the configured data directory.
    /// </summary>
    public NotificationService(
        ServerSecretKeyring keyring,
        IHttpClientFactory http,
        IMailStore store,
        IMailEventBus eventBus,
        IClusterCoordinator cluster,
        WebPushService webPush,
        INativePushGateway nativePush,
        Microsoft.Extensions.Options.IOptions<StorageOptions> storage,
        ILogger<NotificationService> logger,
        TimeProvider? time = null)
    {
        _keyring = keyring;
        _http = http;
        _store = store;
        _eventBus = eventBus;
        _cluster = cluster;
        _webPush = webPush;
        _nativePush = nativePush;
        _logger = logger;
        // With no provider passed, the system clock is used.
        _time = time ?? TimeProvider.System;
        _settings = new ClusterJsonStateStore<NotificationAdminSettings>(
            Path.Combine(storage.Value.DataDirectory, "notification-settings.json"),
            "notification_settings_v1", "notification-settings", cluster, logger, StateJson);
        _state = new ClusterJsonStateStore<NotificationState>(
            Path.Combine(storage.Value.DataDirectory, "notification-state.json"),
            "notification_state_v1", "notification-state", cluster, logger, StateJson);
    }

    /// <summary>
    /// Snapshot accessors; callers read whatever the store currently holds, and all writes go
    /// through the stores' UpdateAsync.
    /// </summary>
    public NotificationAdminSettings Settings => _settings.Current;
    public NotificationState State => _state.Current;
    /// <summary>
    /// Every timestamp, bucket key and expiry check in this class goes through this property.
    /// </summary>
    private DateTimeOffset Now => _time.GetUtcNow();
    /// <summary>
    /// A new client is asked from the factory on each call and handed to the channel client being
    /// built.
    /// </summary>
    private HttpClient Http() => _http.CreateClient(HttpClientName);

    // ------------------------------------------------------------------------
    // Admin settings + protected secrets
    // ------------------------------------------------------------------------

    public Task<NotificationAdminSettings> UpdateSettingsAsync(Action<NotificationAdminSettings> change, CancellationToken ct) =>
        _settings.UpdateAsync(s =>
        {
            // The caller's change runs first and Normalize afterwards, so every stored settings
            // document has clamped limits and known mode/provider values whatever the caller set.
            change(s);
            Normalize(s);
            return s;
        }, ct);

    /// <summary>
    /// Brings settings into the allowed ranges on every write. The SMS provider is always forced to
    /// "aspsms"; any Telegram mode other than "webhook" becomes "polling"; any WhatsApp provider
    /// other than "waha" becomes "cloud". Example: PerUserPerHour of 0 becomes 1 and 5000 becomes
    /// 1000.
    /// </summary>
    private static void Normalize(NotificationAdminSettings s)
    {
        s.Sms.Provider = "aspsms";
        // An SMS is sent in 1 to 9 segments; a negative monthly tenant limit becomes 0, which
        // ReserveAsync reads as no monthly limit.
        s.Sms.MaxSegments = Math.Clamp(s.Sms.MaxSegments, 1, 9);
        s.Sms.TenantMonthlyLimit = Math.Max(0, s.Sms.TenantMonthlyLimit);
        s.Telegram.Mode = s.Telegram.Mode == "webhook" ? "webhook" : "polling";
        s.WhatsApp.Provider = s.WhatsApp.Provider == "waha" ? "waha" : "cloud";
        if (string.IsNullOrWhiteSpace(s.WhatsApp.WahaSession))
        {
            s.WhatsApp.WahaSession = "default";
        }
        s.Limits.PerUserPerHour = Math.Clamp(s.Limits.PerUserPerHour, 1, 1000);
        s.Limits.PerUserPerDay = Math.Clamp(s.Limits.PerUserPerDay, 1, 10000);
        s.Limits.PerTenantPerHour = Math.Clamp(s.Limits.PerTenantPerHour, 1, 100000);
        s.Limits.PerTenantPerDay = Math.Clamp(s.Limits.PerTenantPerDay, 1, 1000000);
        s.Limits.VerificationsPerHour = Math.Clamp(s.Limits.VerificationsPerHour, 1, 20);
        // A missing WhatsApp verify token is filled with 24 random bytes in base64url, giving 32
        // characters; ExecuteAsync relies on this to create the token at startup.
        if (string.IsNullOrWhiteSpace(s.WhatsApp.VerifyToken))
        {
            s.WhatsApp.VerifyToken = Base64UrlRandom(24);
        }
    }

    /// <summary>
    /// The plain value is trimmed before protection, so pasted secrets with surrounding whitespace
    /// are stored without it.
    /// </summary>
    public Task<string> ProtectAsync(string purpose, string plain, CancellationToken ct) =>
        _keyring.ProtectAsync(purpose, plain.Trim(), ct);

    /// <summary>
    /// Reports whether the admin settings are complete enough to send on a channel, without
    /// unprotecting any secret; unknown channel names give false. CreateChannelAsync, link start
    /// and the polling loops all gate on this.
    /// </summary>
    public bool IsChannelAvailable(string channel)
    {
        var s = _settings.Current;
        // SMS also needs an originator that SmsText accepts; Signal and WhatsApp need an E.164
        // number; WhatsApp needs the WAHA URL or the Cloud phone-number id and token, depending on
        // the provider.
        return channel switch
        {
            NotificationChannels.Sms => s.Sms.Enabled && s.Sms.UserKey.Length > 0 && s.Sms.PasswordProtected.Length > 0
                && SmsText.ValidateOriginator(s.Sms.Originator) is null,
            NotificationChannels.Push => s.Push.Enabled,
            NotificationChannels.Telegram => s.Telegram.Enabled && s.Telegram.BotTokenProtected.Length > 0 && s.Telegram.BotUsername.Length > 0,
            NotificationChannels.Signal => s.Signal.Enabled && s.Signal.BaseUrl.Length > 0 && PhoneNumbers.IsE164(s.Signal.Number),
            NotificationChannels.WhatsApp => s.WhatsApp.Enabled && PhoneNumbers.IsE164(s.WhatsApp.BusinessNumber)
                && (s.WhatsApp.Provider == "waha"
                    ? s.WhatsApp.WahaUrl.Length > 0
                    : s.WhatsApp.PhoneNumberId.Length > 0 && s.WhatsApp.AccessTokenProtected.Length > 0),
            _ => false,
        };
    }

    // ------------------------------------------------------------------------
    // Channel instances
    // ------------------------------------------------------------------------

    public async Task<ISmsSender?> CreateSmsSenderAsync(CancellationToken ct)
    {
        // Returns NullSmsSender.Instance instead of null when SMS is off, has no user key, or its
        // password cannot be unprotected, so callers can check IsConfigured rather than null.
        var s = _settings.Current.Sms;
        if (!s.Enabled || s.UserKey.Length == 0)
        {
            return NullSmsSender.Instance;
        }
        var password = await _keyring.UnprotectAsync(PurposeAspSms, s.PasswordProtected, ct);
        if (string.IsNullOrEmpty(password))
        {
            return NullSmsSender.Instance;
        }
        // The segment cap and GSM-7 forcing from settings are passed on to the sender.
        return new AspSmsSender(Http(), new AspSmsOptions(s.UserKey, password, s.Originator, s.ForceGsm7Bit, s.MaxSegments));
    }

    public async Task<TelegramBotClient?> CreateTelegramAsync(CancellationToken ct)
    {
        // Gives null when the token is missing or cannot be unprotected; SetupTelegramAsync and
        // the poll loop treat that as not configured.
        var token = await _keyring.UnprotectAsync(PurposeTelegram, _settings.Current.Telegram.BotTokenProtected, ct);
        return string.IsNullOrEmpty(token) ? null : new TelegramBotClient(Http(), token);
    }

    public async Task<SignalCliClient?> CreateSignalAsync(CancellationToken ct)
    {
        var s = _settings.Current.Signal;
        // Signal needs only its base URL and number here; the API token is optional and passed on
        // even when the keyring returns nothing.
        if (s.BaseUrl.Length == 0 || s.Number.Length == 0)
        {
            return null;
        }
        var token = await _keyring.UnprotectAsync(PurposeSignal, s.ApiTokenProtected, ct);
        return new SignalCliClient(Http(), s.BaseUrl, s.Number, token);
    }

    public async Task<WhatsAppCloudClient?> CreateWhatsAppAsync(CancellationToken ct)
    {
        var s = _settings.Current.WhatsApp;
        // The Cloud client needs both an unprotected access token and a phone-number id; the
        // template names are handed over as set by the admin.
        var token = await _keyring.UnprotectAsync(PurposeWhatsAppToken, s.AccessTokenProtected, ct);
        if (string.IsNullOrEmpty(token) || s.PhoneNumberId.Length == 0)
        {
            return null;
        }
        return new WhatsAppCloudClient(Http(), new WhatsAppOptions(
            s.ApiVersion, s.PhoneNumberId, token, s.TemplateLanguage, s.ReminderTemplate, s.VipMailTemplate, s.TestTemplate));
    }

    public async Task<WahaClient?> CreateWahaAsync(CancellationToken ct)
    {
        var s = _settings.Current.WhatsApp;
        // WAHA needs only its URL; the API key is optional and passed through as unprotected.
        if (s.WahaUrl.Length == 0)
        {
            return null;
        }
        var apiKey = await _keyring.UnprotectAsync(PurposeWahaApiKey, s.WahaApiKeyProtected, ct);
        return new WahaClient(Http(), s.WahaUrl, s.WahaSession, apiKey);
    }

    /// <summary>
    /// Builds the sending channel for a channel name, or null when the channel is unavailable or
    /// its client cannot be built. Each call creates a fresh client, so changed settings take
    /// effect on the next send.
    /// </summary>
    public async Task<INotificationChannel?> CreateChannelAsync(string channel, CancellationToken ct)
    {
        if (!IsChannelAvailable(channel))
        {
            return null;
        }
        switch (channel)
        {
            case NotificationChannels.Sms:
            {
                var sms = await CreateSmsSenderAsync(ct);
                // The SMS channel is only built when the sender reports itself configured, which
                // excludes the NullSmsSender.
                return sms is { IsConfigured: true } ? new SmsChannel(sms) : null;
            }
            case NotificationChannels.Push:
                return new WebPushChannel(_webPush);
            case NotificationChannels.Telegram:
                return await CreateTelegramAsync(ct) is { } tg ? new TelegramChannel(tg) : null;
            case NotificationChannels.Signal:
                return await CreateSignalAsync(ct) is { } sig ? new SignalChannel(sig) : null;
            case NotificationChannels.WhatsApp:
                // WhatsApp has two back ends chosen by the normalized provider setting.
                if (_settings.Current.WhatsApp.Provider == "waha")
                {
                    return await CreateWahaAsync(ct) is { } waha ? new WahaChannel(waha) : null;
                }
                return await CreateWhatsAppAsync(ct) is { } wa ? new WhatsAppChannel(wa, _time) : null;
            default:
                return null;
        }
    }

    /// <summary>Connects the bot (and the webhook in webhook mode) with the admin tokens.</summary>
    public async Task<NotifyResult> SetupTelegramAsync(string baseUrl, CancellationToken ct)
    {
        // Order matters: the bot token is checked with GetMe first, which also supplies the bot
        // username used later to build t.me link URLs.
        var tg = await CreateTelegramAsync(ct);
        if (tg is null)
        {
            return NotifyResult.Fail("NOTIFY_NOT_CONFIGURED", "Bot token is missing.");
        }
        try
        {
            var (ok, username, error) = await tg.GetMeAsync(ct);
            if (!ok)
            {
                return NotifyResult.Fail("NOTIFY_PROVIDER_ERROR", error);
            }

            var mode = _settings.Current.Telegram.Mode;
            var secretProtected = string.Empty;
            // In webhook mode a new random secret is generated each time and registered with
            // Telegram, and only then protected and stored; VerifyTelegramSecretAsync later
            // compares incoming headers with it.
            if (mode == "webhook")
            {
                // The check is case-insensitive; any plain http base URL is refused before
                // anything is sent to Telegram.
                if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    return NotifyResult.Fail("NOTIFY_WEBHOOK_HTTPS", "Telegram webhooks need a public https base URL.");
                }
                var secret = Base64UrlRandom(32);
                var (set, setError) = await tg.SetWebhookAsync(baseUrl.TrimEnd('/') + TelegramWebhookPath, secret, ct);
                if (!set)
                {
                    return NotifyResult.Fail("NOTIFY_PROVIDER_ERROR", setError);
                }
                secretProtected = await _keyring.ProtectAsync(PurposeTelegramWebhook, secret, ct);
            }
            else
            {
                // In polling mode any existing webhook is removed so that getUpdates can be used;
                // the stored webhook secret is then cleared below.
                var (del, delError) = await tg.DeleteWebhookAsync(ct);
                if (!del)
                {
                    return NotifyResult.Fail("NOTIFY_PROVIDER_ERROR", delError);
                }
            }

            // Settings are written only after the provider calls succeeded, so a failure leaves
            // the old username and secret in place.
            await UpdateSettingsAsync(s =>
            {
                s.Telegram.BotUsername = username;
                s.Telegram.WebhookSecretProtected = secretProtected;
            }, ct);
            return new NotifyResult(true, null, username);
        }
        catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            // Network errors and timeouts become a provider-unreachable result; a cancellation
            // requested by the caller is not caught and propagates.
            return NotifyResult.Fail("NOTIFY_PROVIDER_UNREACHABLE", "Telegram is not reachable.");
        }
    }

    /// <summary>Sends a test message over a channel to an address given by the admin.</summary>
    public async Task<NotifyResult> SendAdminTestAsync(Principal admin, string channel, string to, CancellationToken ct)
    {
        // Validates the channel name, then builds the channel; the target address is checked per
        // channel type before anything is sent.
        if (!NotificationChannels.IsKnown(channel))
        {
            return NotifyResult.Fail("NOTIFY_UNKNOWN_CHANNEL", "Unknown channel.");
        }
        var instance = await CreateChannelAsync(channel, ct);
        if (instance is null)
        {
            return NotifyResult.Fail("NOTIFY_NOT_CONFIGURED", "This channel is switched off or not configured.");
        }
        var address = (to ?? string.Empty).Trim();
        if (channel is NotificationChannels.Sms or NotificationChannels.Signal or NotificationChannels.WhatsApp)
        {
            // Phone channels share the SMS default country code for numbers entered without one; a
            // number that cannot be normalized gives an empty address and a failure.
            address = PhoneNumbers.NormalizeE164(address, _settings.Current.Sms.DefaultCountryCode) ?? string.Empty;
            if (address.Length == 0)
            {
                return NotifyResult.Fail("NOTIFY_INVALID_NUMBER", "Please enter a mobile number in international format (+41...).");
            }
        }
        else if (channel == NotificationChannels.Telegram && !long.TryParse(address, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
        {
            return NotifyResult.Fail("NOTIFY_INVALID_CHAT", "Please enter a numeric Telegram chat id.");
        }
        // The message carries the fixed German language tag and two template parameters for
        // providers that send templates.
        var message = new NotificationMessage("test", "evribex", "Test: notification channel works.", "de", ["evribex", "Test"]);
        // Admin tests bypass quiet hours but still pass through rate limits, the monthly SMS
        // budget and the audit log in DeliverAsync.
        return await DeliverAsync(admin.TenantId, admin.Id, instance,
            new NotificationRecipient(admin.Id, address, null), message, admin.Name, bypassQuiet: true, ct);
    }

    // ------------------------------------------------------------------------
    // User preferences + linked addresses
    // ------------------------------------------------------------------------

    public UserNotificationPrefs? Prefs(Guid principalId) =>
        _state.Current.Users.FirstOrDefault(u => u.PrincipalId == principalId);

    /// <summary>
    /// Finds or creates the user's preference entry inside an update, and always refreshes its
    /// TenantId from the principal, which also repairs entries created without a tenant.
    /// </summary>
    private static UserNotificationPrefs Ensure(NotificationState s, Principal p)
    {
        var u = s.Users.FirstOrDefault(x => x.PrincipalId == p.Id);
        if (u is null)
        {
            u = new UserNotificationPrefs { PrincipalId = p.Id, TenantId = p.TenantId };
            s.Users.Add(u);
        }
        u.TenantId = p.TenantId;
        return u;
    }

    /// <summary>
    /// Resolves the delivery address for a channel, or null when the channel is not usable for this
    /// user. SMS requires a verified number; Push returns its own channel name as a placeholder, so
    /// push counts as addressed without any device check.
    /// </summary>
    public static string? AddressOf(UserNotificationPrefs u, string channel) => channel switch
    {
        NotificationChannels.Sms => u.Sms.Verified && u.Sms.Number.Length > 0 ? u.Sms.Number : null,
        NotificationChannels.Telegram => u.Telegram?.Address,
        NotificationChannels.Signal => u.Signal?.Address,
        NotificationChannels.WhatsApp => u.WhatsApp?.Address,
        NotificationChannels.Push => NotificationChannels.Push,
        _ => null,
    };

    /// <summary>
    /// Each nullable argument means leave this setting unchanged. All validation runs before the
    /// state update, so a rejected request writes nothing.
    /// </summary>
    public async Task<NotifyResult> UpdatePrefsAsync(Principal user, IReadOnlyList<string>? channels, bool? calendarReminders,
        bool? vipMail, IReadOnlyList<string>? vipSenders, QuietHours? quiet, string? language, CancellationToken ct)
    {
        if (channels is not null && channels.Any(c => !NotificationChannels.IsKnown(c)))
        {
            return NotifyResult.Fail("NOTIFY_UNKNOWN_CHANNEL", "Unknown channel.");
        }
        if (quiet is not null)
        {
            // Quiet hours need two HH:mm times and a time zone the system can resolve.
            if (!TryParseTime(quiet.Start, out _) || !TryParseTime(quiet.End, out _)
                || FindZone(quiet.TimeZone) is null)
            {
                return NotifyResult.Fail("NOTIFY_INVALID_QUIET_HOURS", "Quiet hours need a start and end time (HH:mm) and a valid time zone.");
            }
        }
        List<string>? vips = null;
        if (vipSenders is not null)
        {
            // VIP entries are trimmed, lowercased, emptied entries dropped and duplicates removed
            // before the count cap is applied.
            vips = vipSenders.Select(v => (v ?? string.Empty).Trim().ToLowerInvariant())
                .Where(v => v.Length > 0).Distinct(StringComparer.Ordinal).ToList();
            if (vips.Count > MaxVipSenders)
            {
                return NotifyResult.Fail("NOTIFY_TOO_MANY_VIPS", $"At most {MaxVipSenders} VIP senders.");
            }
            if (vips.Any(v => v.Length > 254 || (v.StartsWith('@') ? v.Length <= 3 || v.IndexOf('.') <= 1
                    : v.IndexOf('@') <= 0 || v.IndexOf('@') >= v.Length - 3)))
            {
                return NotifyResult.Fail("NOTIFY_INVALID_VIP", "VIP senders must be email addresses or @domain entries.");
            }
        }
        await _state.UpdateAsync(s =>
        {
            var u = Ensure(s, user);
            if (channels is not null)
            {
                // Channel names are deduplicated on save; their order is kept.
                u.Channels = channels.Distinct(StringComparer.Ordinal).ToList();
            }
            if (calendarReminders is not null)
            {
                u.CalendarReminders = calendarReminders.Value;
            }
            if (vipMail is not null)
            {
                u.VipMail = vipMail.Value;
            }
            if (vips is not null)
            {
                u.VipSenders = vips;
            }
            if (quiet is not null)
            {
                // The stored quiet-hours values are trimmed copies of the request.
                u.Quiet = new QuietHours { Enabled = quiet.Enabled, Start = quiet.Start.Trim(), End = quiet.End.Trim(), TimeZone = quiet.TimeZone.Trim() };
            }
            if (language is not null)
            {
                // Unsupported language codes fall back to "de".
                u.Language = Localization.UiLanguages.Normalize(language) ?? "de";
            }
            return s;
        }, ct);
        return NotifyResult.Success;
    }

    /// <summary>Removes all preferences and pending link codes of the user.</summary>
    public async Task OptOutAllAsync(Principal user, CancellationToken ct)
    {
        // Drops the whole preference entry, including linked addresses, SMS link and devices, and
        // any pending link codes; audit entries and counters stay.
        await _state.UpdateAsync(s =>
        {
            s.Users.RemoveAll(u => u.PrincipalId == user.Id);
            s.PendingLinks.RemoveAll(l => l.PrincipalId == user.Id);
            return s;
        }, ct);
    }

    // ---- SMS verification codes (the most expensive channel) -----------------

    private async Task<string> HashSmsCodeAsync(Guid principalId, string number, string code, CancellationToken ct)
    {
        // The HMAC covers principal id, number and code, so a stored hash only confirms that code
        // for that user and that number; the plain code is never stored.
        var key = await _keyring.DeriveKeyAsync(PurposeSmsCode, ct);
        return Convert.ToHexString(HMACSHA256.HashData(key, System.Text.Encoding.UTF8.GetBytes($"{principalId:N}|{number}|{code}")));
    }

    /// <summary>
    /// Steps run in a fixed order: availability, number normalization, resend interval, code
    /// generation, rate reservation, storing the pending hash, sending, auditing. A rate-limited
    /// request returns before the pending code is replaced, so an earlier code stays valid.
    /// </summary>
    public async Task<NotifyResult> StartSmsVerificationAsync(Principal user, string input, string? language, CancellationToken ct)
    {
        if (!IsChannelAvailable(NotificationChannels.Sms))
        {
            return NotifyResult.Fail("NOTIFY_NOT_CONFIGURED", "SMS is not available on this server.");
        }
        var number = PhoneNumbers.NormalizeE164(input, _settings.Current.Sms.DefaultCountryCode);
        if (number is null)
        {
            return NotifyResult.Fail("NOTIFY_INVALID_NUMBER", "Please enter a mobile number in international format (+41...).");
        }
        var now = Now;
        var pending = Prefs(user.Id)?.Sms;
        // The stored expiry minus the code lifetime is the time of the last send. Example: sent at
        // 12:00:00, expiry 12:10:00; at 12:00:30 the check gives 12:01:00 > 12:00:30 and the
        // request is refused.
        if (pending?.PendingExpiresAtUtc is { } last && last - SmsCodeLifetime + SmsCodeResendInterval > now)
        {
            return NotifyResult.Fail("NOTIFY_TOO_SOON", "Please wait a minute before requesting a new code.");
        }
        // A uniform number from 0 to 999999 padded to six digits, so 42 becomes "000042".
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
        var hash = await HashSmsCodeAsync(user.Id, number, code, ct);
        // Reservation with kind "verification" adds the hourly verification counter on top of the
        // usual user and tenant counters and, for SMS, the monthly budget.
        var reserved = await ReserveAsync(user.TenantId, user.Id, NotificationChannels.Sms, "verification", ct);
        if (reserved is not null)
        {
            await AuditAsync(user.TenantId, user.Id, NotificationChannels.Sms, "verification", reserved, number, 0, string.Empty, user.Name, ct);
            return NotifyResult.Fail("NOTIFY_RATE_LIMITED", "Too many messages. Please try again later.");
        }
        // Attempts reset to zero with every new code, and the new hash replaces any earlier one.
        await _state.UpdateAsync(s =>
        {
            var u = Ensure(s, user);
            u.Sms.PendingNumber = number;
            u.Sms.PendingCodeHash = hash;
            u.Sms.PendingExpiresAtUtc = now + SmsCodeLifetime;
            u.Sms.PendingAttempts = 0;
            return s;
        }, ct);
        // The language the request names, else the user's notification language.
        language = Localization.UiLanguages.Normalize(language) ?? Prefs(user.Id)?.Language ?? "de";
        // The code is inserted into the localized text; the sender is created again here rather
        // than reused from the availability check.
        var text = Localization.I18n.T(language, "server.notification.verificationCode", code);
        var sms = await CreateSmsSenderAsync(ct);
        var result = await sms!.SendAsync(number, text, ct);
        await AuditAsync(user.TenantId, user.Id, NotificationChannels.Sms, "verification",
            result.Ok ? "sent" : "failed", number, result.Segments, result.Status, user.Name, ct);
        if (!result.Ok)
        {
            // After a failed send the pending hash and expiry are cleared, so confirmation reports
            // the code as expired and the resend interval no longer blocks a retry.
            await _state.UpdateAsync(s =>
            {
                var u = Ensure(s, user);
                u.Sms.PendingCodeHash = string.Empty;
                u.Sms.PendingExpiresAtUtc = null;
                return s;
            }, ct);
            _logger.LogWarning("Verification SMS failed: {Status}", result.Status);
            return NotifyResult.Fail("NOTIFY_SEND_FAILED", "The SMS could not be sent. Please try again later.");
        }
        return NotifyResult.Success;
    }

    /// <summary>
    /// Only ASCII digits are kept, so "123 456" or "123-456" both become "123456". Expiry and the
    /// attempt cap are checked on the current snapshot before the HMAC is computed.
    /// </summary>
    public async Task<NotifyResult> ConfirmSmsVerificationAsync(Principal user, string code, CancellationToken ct)
    {
        var input = new string((code ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        var pending = Prefs(user.Id)?.Sms;
        var now = Now;
        if (pending is null || pending.PendingCodeHash.Length == 0 || pending.PendingExpiresAtUtc is null || pending.PendingExpiresAtUtc < now)
        {
            return NotifyResult.Fail("NOTIFY_CODE_EXPIRED", "The code has expired. Please request a new one.");
        }
        if (pending.PendingAttempts >= SmsCodeMaxAttempts)
        {
            return NotifyResult.Fail("NOTIFY_TOO_MANY_ATTEMPTS", "Too many wrong codes. Please request a new one.");
        }
        var hash = await HashSmsCodeAsync(user.Id, pending.PendingNumber, input, ct);
        // The length check keeps inputs that are not six digits from matching; the hex hashes are
        // compared in fixed time.
        var match = input.Length == 6
            && CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(hash), System.Text.Encoding.ASCII.GetBytes(pending.PendingCodeHash));
        var verified = false;
        await _state.UpdateAsync(s =>
        {
            var u = Ensure(s, user);
            // If the stored hash changed since the snapshot was read (a new code was requested or
            // the code was already used), nothing is written and the caller gets the wrong-code
            // result.
            if (u.Sms.PendingCodeHash != pending.PendingCodeHash)
            {
                return s; // raced with another request
            }
            if (match)
            {
                // A match moves the pending number into the verified slot, clears all pending
                // fields and adds SMS to the user's channels once.
                u.Sms.Number = u.Sms.PendingNumber;
                u.Sms.Verified = true;
                u.Sms.VerifiedAtUtc = now;
                u.Sms.PendingNumber = string.Empty;
                u.Sms.PendingCodeHash = string.Empty;
                u.Sms.PendingExpiresAtUtc = null;
                u.Sms.PendingAttempts = 0;
                if (!u.Channels.Contains(NotificationChannels.Sms))
                {
                    u.Channels.Add(NotificationChannels.Sms);
                }
                verified = true;
            }
            else
            {
                // Each wrong code counts; after SmsCodeMaxAttempts wrong tries the earlier check
                // refuses until a new code is requested.
                u.Sms.PendingAttempts++;
            }
            return s;
        }, ct);
        return verified ? NotifyResult.Success : NotifyResult.Fail("NOTIFY_WRONG_CODE", "The code is not correct.");
    }

    /// <summary>
    /// Replaces the SMS link with an empty one, which drops the verified number and any pending
    /// code, and takes SMS out of the channel list.
    /// </summary>
    public async Task RemoveSmsAsync(Principal user, CancellationToken ct)
    {
        await _state.UpdateAsync(s =>
        {
            var u = Ensure(s, user);
            u.Sms = new SmsLink();
            u.Channels.Remove(NotificationChannels.Sms);
            return s;
        }, ct);
    }

    // ---- Link codes for Telegram / Signal / WhatsApp ---------------------------

    /// <summary>Four checksum characters over the random part (anti-typo).</summary>
    private async Task<string> LinkCheckAsync(string random, CancellationToken ct)
    {
        // The first four HMAC bytes each pick one alphabet character. The alphabet has 32
        // characters and 256 is a multiple of 32, so each byte maps evenly onto it.
        var key = await _keyring.DeriveKeyAsync(PurposeLink, ct);
        var mac = HMACSHA256.HashData(key, System.Text.Encoding.ASCII.GetBytes(random));
        var sb = new System.Text.StringBuilder(4);
        for (var i = 0; i < 4; i++)
        {
            sb.Append(CodeAlphabet[mac[i] % CodeAlphabet.Length]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Link codes and device tokens are stored only as uppercase hex SHA-256 hashes; the plain link
    /// code exists only in the offer returned to the user.
    /// </summary>
    private static string HashLinkCode(string code) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(code)));

    /// <summary>
    /// Creates a one-time link code for a chat channel and the deep link that carries it to that
    /// app. The code is 8 random characters plus 4 check characters; a stored pending link maps its
    /// hash to the user and channel until expiry.
    /// </summary>
    public async Task<(NotificationLinkOffer? Offer, NotifyResult Result)> StartLinkAsync(Principal user, string channel, CancellationToken ct)
    {
        if (channel is not (NotificationChannels.Telegram or NotificationChannels.Signal or NotificationChannels.WhatsApp))
        {
            return (null, NotifyResult.Fail("NOTIFY_UNKNOWN_CHANNEL", "Unknown channel."));
        }
        if (!IsChannelAvailable(channel))
        {
            return (null, NotifyResult.Fail("NOTIFY_NOT_CONFIGURED", "This channel is not available on this server."));
        }
        var random = new System.Text.StringBuilder(8);
        for (var i = 0; i < 8; i++)
        {
            random.Append(CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]);
        }
        // The check characters come from the same HMAC that HandleInboundAsync recomputes, so a
        // mistyped code is rejected before any state lookup.
        var code = random.ToString() + await LinkCheckAsync(random.ToString(), ct);
        // Display form groups the 12 characters as 4-4-4, which the link-code regex also accepts.
        var display = $"{code[..4]}-{code[4..8]}-{code[8..]}";
        var expires = Now + LinkLifetime;
        var settings = _settings.Current;
        // Telegram passes the start parameter as "/start nx<code>". WhatsApp prefills "evribex
        // <display code>". The Signal link only opens a chat, so there the user types the code.
        // LinkCodeRegex accepts all of these forms: optional "nx", optional dashes, either case.
        var url = channel switch
        {
            NotificationChannels.Telegram => "https://t.me/" + Uri.EscapeDataString(settings.Telegram.BotUsername) + "?start=nx" + code,
            NotificationChannels.WhatsApp => "https://wa.me/" + settings.WhatsApp.BusinessNumber.TrimStart('+')
                + "?text=" + Uri.EscapeDataString("evribex " + display),
            _ => "https://signal.me/#p/" + settings.Signal.Number,
        };
        // Each write drops expired codes of every user and any earlier code of this user for this
        // channel, so there is at most one live code per user and channel.
        await _state.UpdateAsync(st =>
        {
            // Expired and superseded codes are dropped on write.
            st.PendingLinks.RemoveAll(l => l.ExpiresAtUtc < Now || (l.PrincipalId == user.Id && l.Channel == channel));
            st.PendingLinks.Add(new PendingNotificationLink { CodeHash = HashLinkCode(code), PrincipalId = user.Id, Channel = channel, ExpiresAtUtc = expires });
            return st;
        }, ct);
        // The offer carries the plain code, its display form, the deep link and the expiry time.
        return (new NotificationLinkOffer(channel, code, display, url, expires), NotifyResult.Success);
    }

    /// <summary>
    /// Used by both polling loops, which only poll while a live link code for their channel exists.
    /// </summary>
    public bool HasPendingLinks(string channel) => _state.Current.PendingLinks.Any(l => l.Channel == channel && l.ExpiresAtUtc > Now);

    /// <summary>
    /// Clears the chat address for the given channel, removes the channel from the user's list and
    /// drops its pending link code; for other channel names only the list entry is removed.
    /// </summary>
    public async Task UnlinkAsync(Principal user, string channel, CancellationToken ct)
    {
        await _state.UpdateAsync(s =>
        {
            var u = Ensure(s, user);
            switch (channel)
            {
                case NotificationChannels.Telegram: u.Telegram = null; break;
                case NotificationChannels.Signal: u.Signal = null; break;
                case NotificationChannels.WhatsApp: u.WhatsApp = null; break;
            }
            u.Channels.Remove(channel);
            s.PendingLinks.RemoveAll(l => l.PrincipalId == user.Id && l.Channel == channel);
            return s;
        }, ct);
    }

    /// <summary>
    /// Handles an inbound message from a channel: WhatsApp activity refreshes the
    /// 24 h window, and a known link code binds the address to the account.
    /// Returns the bound principal on a successful link.
    /// </summary>
    public async Task<Guid?> HandleInboundAsync(string channel, string address, string text, string displayName, CancellationToken ct)
    {
        // One timestamp is used for the WhatsApp activity refresh, the expiry check and the link
        // fields, so they all agree.
        var now = Now;
        // The snapshot check avoids a state write for senders who are not linked; the update then
        // marks every user linked to that WhatsApp address.
        if (channel == NotificationChannels.WhatsApp && _state.Current.Users.Any(u => u.WhatsApp?.Address == address))
        {
            await _state.UpdateAsync(s =>
            {
                foreach (var u in s.Users.Where(u => u.WhatsApp?.Address == address))
                {
                    u.WhatsApp!.LastInboundAtUtc = now;
                }
                return s;
            }, ct);
        }

        // Only the first code-shaped token in the text is used; the lookarounds keep it from
        // matching inside a longer alphanumeric run.
        var match = LinkCodeRegex().Match(text ?? string.Empty);
        if (!match.Success)
        {
            return null;
        }
        // Groups are uppercased so lowercase input still matches; the first two groups are the
        // random part, the third the check characters.
        var random = (match.Groups[1].Value + match.Groups[2].Value).ToUpperInvariant();
        var check = match.Groups[3].Value.ToUpperInvariant();
        var expectedCheck = await LinkCheckAsync(random, ct);
        if (!CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(check), System.Text.Encoding.ASCII.GetBytes(expectedCheck)))
        {
            return null;
        }
        // The lookup hash is rebuilt from the uppercase code without dashes or prefix, the same
        // form StartLinkAsync hashed.
        var hash = HashLinkCode(random + check);
        Guid? bound = null;
        await _state.UpdateAsync(s =>
        {
            // The code must have been issued for this channel, so a Telegram code sent over Signal
            // finds nothing.
            var pending = s.PendingLinks.FirstOrDefault(l => l.CodeHash == hash && l.Channel == channel);
            if (pending is null)
            {
                return s;
            }
            // The pending entry is removed before the expiry check, so a found code is single-use
            // even when it turns out to be expired.
            s.PendingLinks.Remove(pending);
            if (pending.ExpiresAtUtc < now)
            {
                return s;
            }
            var u = s.Users.FirstOrDefault(x => x.PrincipalId == pending.PrincipalId);
            if (u is null)
            {
                // If the user's preferences were deleted meanwhile, a fresh entry is created
                // without a tenant; the block after the update fills the tenant in.
                u = new UserNotificationPrefs { PrincipalId = pending.PrincipalId };
                s.Users.Add(u);
            }
            // The sender's display name is cut to 80 characters; the link starts with its last
            // inbound time set to now.
            var address2 = new ChatLink { Address = address, DisplayName = displayName.Length > 80 ? displayName[..80] : displayName, LinkedAtUtc = now, LastInboundAtUtc = now };
            switch (channel)
            {
                case NotificationChannels.Telegram: u.Telegram = address2; break;
                case NotificationChannels.Signal: u.Signal = address2; break;
                case NotificationChannels.WhatsApp: u.WhatsApp = address2; break;
            }
            if (!u.Channels.Contains(channel))
            {
                u.Channels.Add(channel);
            }
            bound = u.PrincipalId;
            return s;
        }, ct);

        if (bound is { } principalId)
        {
            var user = await _store.GetPrincipalByIdAsync(principalId, ct);
            // An entry created above with an empty tenant is completed through Ensure once the
            // principal is loaded.
            if (user is not null && Prefs(user.Id)?.TenantId == Guid.Empty)
            {
                await _state.UpdateAsync(s => { Ensure(s, user); return s; }, ct);
            }
            // The link is audited even when the principal no longer exists, then under an empty
            // tenant id and actor name.
            await AuditAsync(user?.TenantId ?? Guid.Empty, principalId, channel, "link", "linked", address, 0, string.Empty, user?.Name ?? string.Empty, ct);
            var confirm = await CreateChannelAsync(channel, ct);
            if (confirm is not null && user is not null)
            {
                // The confirmation goes out in the user's notification language; a failed send is
                // only logged and does not undo the link.
                var lang = Prefs(user.Id)?.Language ?? "de";
                var msg = new NotificationMessage("link", "evribex", Localization.I18n.T(lang, "server.notification.linked", user.Name), lang);
                var sent = await confirm.SendAsync(new NotificationRecipient(user.Id, address, now), msg, ct);
                if (!sent.Ok)
                {
                    _logger.LogDebug("Link confirmation on {Channel} failed: {Status}", channel, sent.Status);
                }
            }
        }
        return bound;
    }

    /// <summary>
    /// Updates without a chat or text are ignored. A "/start" message that did not bind an account
    /// gets a fixed bilingual reply telling the user to create a new code.
    /// </summary>
    public async Task HandleTelegramUpdateAsync(System.Text.Json.Nodes.JsonNode update, CancellationToken ct)
    {
        var (_, chat, text, displayName) = TelegramBotClient.ParseUpdate(update);
        if (chat is null || text.Length == 0)
        {
            return;
        }
        var bound = await HandleInboundAsync(NotificationChannels.Telegram, chat, text, displayName, ct);
        if (bound is null && text.StartsWith("/start", StringComparison.Ordinal))
        {
            var tg = await CreateTelegramAsync(ct);
            if (tg is not null)
            {
                await tg.SendMessageAsync(chat, "evribex: Der Code ist ungültig oder abgelaufen. Bitte im Webmail unter Einstellungen > Benachrichtigungen einen neuen QR-Code erzeugen. / The code is invalid or expired. Please create a new QR code in webmail settings.", ct);
            }
        }
    }

    /// <summary>
    /// The header is only checked in webhook mode with Telegram enabled, so webhook calls are
    /// refused in polling mode; a missing stored secret also refuses.
    /// </summary>
    public async Task<bool> VerifyTelegramSecretAsync(string? header, CancellationToken ct)
    {
        var settings = _settings.Current.Telegram;
        if (!settings.Enabled || settings.Mode != "webhook" || string.IsNullOrEmpty(header))
        {
            return false;
        }
        // Byte arrays of different lengths compare as unequal, so a header of the wrong length
        // fails.
        var secret = await _keyring.UnprotectAsync(PurposeTelegramWebhook, settings.WebhookSecretProtected, ct);
        return secret is not null && CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(header), System.Text.Encoding.UTF8.GetBytes(secret));
    }

    /// <summary>
    /// The header must start with "sha256=" (any case); the remaining hex is compared to an
    /// HMAC-SHA256 of the raw request body keyed with the app secret.
    /// </summary>
    public async Task<bool> VerifyWhatsAppSignatureAsync(string? header, byte[] body, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(header) || !header.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var secret = await _keyring.UnprotectAsync(PurposeWhatsAppSecret, _settings.Current.WhatsApp.AppSecretProtected, ct);
        if (string.IsNullOrEmpty(secret))
        {
            return false;
        }
        // Both sides are lowercased hex, so the provider's casing of the hex digits does not
        // matter.
        var expected = Convert.ToHexString(HMACSHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret), body)).ToLowerInvariant();
        // Seven characters is the length of the "sha256=" prefix.
        var provided = header[7..].ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(provided), System.Text.Encoding.ASCII.GetBytes(expected));
    }

    /// <summary>
    /// Only accepted while WhatsApp is enabled with the WAHA provider. The header is the whole hex
    /// digest, trimmed and lowercased, compared against an HMAC-SHA512 of the raw body.
    /// </summary>
    public async Task<bool> VerifyWahaSignatureAsync(string? header, string? algorithm, byte[] body, CancellationToken ct)
    {
        var w = _settings.Current.WhatsApp;
        if (!w.Enabled || w.Provider != "waha" || string.IsNullOrEmpty(header))
        {
            return false;
        }
        // WAHA's recommended HMAC algorithm; an explicit override must match ours.
        if (!string.IsNullOrEmpty(algorithm) && !algorithm.Equals("sha512", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // A missing or unreadable HMAC key refuses every request.
        var key = await _keyring.UnprotectAsync(PurposeWahaHmac, w.WahaHmacKeyProtected, ct);
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }
        var expected = Convert.ToHexString(HMACSHA512.HashData(System.Text.Encoding.UTF8.GetBytes(key), body)).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(header.Trim().ToLowerInvariant()),
            System.Text.Encoding.ASCII.GetBytes(expected));
    }

    // ---- Native push devices -------------------------------------------------

    public async Task<NotifyResult> RegisterDeviceAsync(Principal user, string platform, string token, string name, CancellationToken ct)
    {
        // Platform is compared case-insensitively and stored lowercase.
        var pf = (platform ?? string.Empty).Trim().ToLowerInvariant();
        if (pf is not ("ios" or "android"))
        {
            return NotifyResult.Fail("NOTIFY_INVALID_PLATFORM", "Platform must be ios or android.");
        }
        var raw = (token ?? string.Empty).Trim();
        // Tokens must be 16 to 4096 characters after trimming.
        if (raw.Length is < 16 or > 4096)
        {
            return NotifyResult.Fail("NOTIFY_INVALID_TOKEN", "Invalid device token.");
        }
        // The token hash serves as the device's Name and dedupe key; the token itself is kept only
        // in protected form.
        var tokenHash = HashLinkCode(raw);
        var prot = await _keyring.ProtectAsync(PurposeDevice, raw, ct);
        await _state.UpdateAsync(s =>
        {
            var u = Ensure(s, user);
            // Registering a known token removes its old entry and appends it again, which moves it
            // to the end of the list.
            u.Devices.RemoveAll(d => d.Name == tokenHash);
            u.Devices.Add(new NativePushDevice { Platform = pf, TokenProtected = prot, Name = tokenHash });
            // Only the ten most recently registered devices are kept; the oldest entries sit at
            // the front and are removed first. Example: an eleventh token removes the first entry.
            if (u.Devices.Count > 10)
            {
                u.Devices.RemoveRange(0, u.Devices.Count - 10);
            }
            return s;
        }, ct);
        return NotifyResult.Success;
    }

    /// <summary>
    /// Removes a device by its own Id and reports whether anything was removed; Ensure creates a
    /// preference entry if none existed.
    /// </summary>
    public async Task<bool> RemoveDeviceAsync(Principal user, Guid id, CancellationToken ct)
    {
        var removed = false;
        await _state.UpdateAsync(s =>
        {
            removed = Ensure(s, user).Devices.RemoveAll(d => d.Id == id) > 0;
            return s;
        }, ct);
        return removed;
    }

    // ---- Dispatch -------------------------------------------------------------

    public async Task<NotifyResult> SendUserTestAsync(Principal user, string channel, CancellationToken ct)
    {
        var prefs = Prefs(user.Id);
        // A push test includes browser web push and succeeds if at least one web or native target
        // accepted it; it bypasses rate limits and the audit log.
        if (channel == NotificationChannels.Push)
        {
            var delivered = await SendPushAsync(user.Id, new NotificationMessage("test", "evribex", "Test", prefs?.Language ?? "de"), includeWebPush: true, ct);
            return delivered.Ok ? NotifyResult.Success : NotifyResult.Fail("NOTIFY_NO_PUSH_DEVICE", "No device with push notifications. Please enable push in webmail or the app first.");
        }
        // The address check also proves prefs is non-null, which the message construction below
        // relies on.
        var address = prefs is null ? null : AddressOf(prefs, channel);
        if (address is null)
        {
            return NotifyResult.Fail("NOTIFY_NOT_LINKED", "This channel is not connected yet.");
        }
        var instance = await CreateChannelAsync(channel, ct);
        if (instance is null)
        {
            return NotifyResult.Fail("NOTIFY_NOT_CONFIGURED", "This channel is not available on this server.");
        }
        // Uses the user's language for the test text and passes the last WhatsApp inbound time,
        // which only the WhatsApp recipient carries.
        var message = new NotificationMessage("test", "evribex", Localization.I18n.T(prefs!.Language, "server.notification.testBody"), prefs.Language, ["evribex", "Test"]);
        return await DeliverAsync(user.TenantId, user.Id, instance,
            new NotificationRecipient(user.Id, address, channel == NotificationChannels.WhatsApp ? prefs.WhatsApp?.LastInboundAtUtc : null),
            message, user.Name, bypassQuiet: true, ct);
    }

    /// <summary>Principals with calendar reminders active (the scheduler loads their reminders).</summary>
    public IReadOnlyCollection<Guid> CalendarReminderPrincipalIds() =>
        _state.Current.Users.Where(WantsReminders).Select(u => u.PrincipalId).ToHashSet();

    /// <summary>
    /// Reads the current snapshot; unknown principals give false.
    /// </summary>
    public bool WantsCalendarReminders(Guid principalId)
    {
        var u = Prefs(principalId);
        return u is not null && WantsReminders(u);
    }

    /// <summary>
    /// True when reminders are on and either some non-push channel has an address and is available
    /// on the server, or push is chosen with at least one native device and a configured native
    /// gateway. Browser web push alone does not count.
    /// </summary>
    private bool WantsReminders(UserNotificationPrefs u) =>
        (u.CalendarReminders && u.Channels.Any(c => c != NotificationChannels.Push && AddressOf(u, c) is not null && IsChannelAvailable(c)))
        || (u.CalendarReminders && u.Channels.Contains(NotificationChannels.Push) && u.Devices.Count > 0 && _nativePush.IsConfigured);

    /// <summary>
    /// Returns 0 without sending when the user has no entry or reminders are off; otherwise hands
    /// the localized message to DispatchAsync, which returns the number of channels that accepted
    /// it.
    /// </summary>
    public Task<int> NotifyCalendarReminderAsync(Guid principalId, string title, string when, CancellationToken ct)
    {
        var u = Prefs(principalId);
        if (u is null || !u.CalendarReminders)
        {
            return Task.FromResult(0);
        }
        // The title is placed into the localized reminder title; title and time are also passed as
        // template parameters.
        var language = u.Language;
        var message = new NotificationMessage(
            "calendar-reminder",
            Localization.I18n.T(language, "server.notification.reminderTitle", title),
            when,
            language,
            [title, when]);
        return DispatchAsync(u, message, ct);
    }

    /// <summary>
    /// Uses the sender string for the title and the subject as body, or a localized placeholder
    /// when the subject is blank.
    /// </summary>
    public Task<int> NotifyVipMailAsync(Guid principalId, string from, string subject, CancellationToken ct)
    {
        var u = Prefs(principalId);
        if (u is null || !u.VipMail)
        {
            return Task.FromResult(0);
        }
        var language = u.Language;
        var subjectText = string.IsNullOrWhiteSpace(subject) ? Localization.I18n.T(language, "server.notification.noSubject") : subject.Trim();
        // Long subjects become 117 characters plus "...", exactly 120 characters.
        if (subjectText.Length > 120)
        {
            subjectText = subjectText[..117] + "...";
        }
        var message = new NotificationMessage(
            "vip-mail",
            Localization.I18n.T(language, "server.notification.vipMailTitle", from),
            subjectText,
            language,
            [from, subjectText]);
        return DispatchAsync(u, message, ct);
    }

    /// <summary>Sends to every configured channel of the account; returns the accepted count.</summary>
    private async Task<int> DispatchAsync(UserNotificationPrefs u, NotificationMessage msg, CancellationToken ct)
    {
        // Inactive or deleted accounts get nothing, even with preferences still stored.
        var user = await _store.GetPrincipalByIdAsync(u.PrincipalId, ct);
        if (user is null || !user.IsActive || user.DeletedAtUtc is not null)
        {
            return 0;
        }
        // Quiet hours are checked once for the whole dispatch; each non-push channel gets a
        // quiet-hours audit entry and nothing is sent, push included.
        if (InQuietHours(u.Quiet, Now))
        {
            foreach (var c in u.Channels.Where(c => c != NotificationChannels.Push))
            {
                await AuditAsync(user.TenantId, user.Id, c, msg.Kind, "quiet-hours", AddressOf(u, c) ?? string.Empty, 0, string.Empty, string.Empty, ct);
            }
            return 0;
        }
        var ok = 0;
        // Channels are deduplicated; each is tried separately so one failing channel does not stop
        // the others.
        foreach (var channel in u.Channels.Distinct(StringComparer.Ordinal))
        {
            try
            {
                // Dispatch push reaches only native devices and skips rate limits and auditing.
                if (channel == NotificationChannels.Push)
                {
                    var pushed = await SendPushAsync(user.Id, msg, includeWebPush: false, ct);
                    if (pushed.Ok)
                    {
                        ok++;
                    }
                    continue;
                }
                var address = AddressOf(u, channel);
                if (address is null)
                {
                    continue;
                }
                var inst = await CreateChannelAsync(channel, ct);
                if (inst is null)
                {
                    continue;
                }
                // Quiet hours were already checked above, so DeliverAsync is told to skip them;
                // rate limits and monthly budget still apply per channel.
                var result = await DeliverAsync(user.TenantId, user.Id, inst,
                    new NotificationRecipient(user.Id, address, channel == NotificationChannels.WhatsApp ? u.WhatsApp?.LastInboundAtUtc : null),
                    msg, string.Empty, bypassQuiet: true, ct);
                if (result.Ok)
                {
                    ok++;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Any error, or a cancellation not requested by this token, is logged and the next
                // channel is tried.
                _logger.LogWarning(ex, "Notification on {Channel} failed.", channel);
            }
        }
        return ok;
    }

    /// <summary>Native devices plus (optionally) the browser web push.</summary>
    private async Task<NotificationSendResult> SendPushAsync(Guid principalId, NotificationMessage msg, bool includeWebPush, CancellationToken ct)
    {
        // Counts accepted targets: web push counts once, each native device once.
        var accepted = 0;
        // Web push runs only when the caller asks for it and the admin enabled push.
        if (includeWebPush && _settings.Current.Push.Enabled)
        {
            var web = await new WebPushChannel(_webPush).SendAsync(new NotificationRecipient(principalId, string.Empty, null), msg, ct);
            if (web.Ok)
            {
                accepted++;
            }
        }
        // Native push needs a configured gateway and stored devices; a device whose token cannot
        // be unprotected is skipped.
        if (_nativePush.IsConfigured && Prefs(principalId) is { } u)
        {
            foreach (var device in u.Devices)
            {
                var token = await _keyring.UnprotectAsync(PurposeDevice, device.TokenProtected, ct);
                if (token is null)
                {
                    continue;
                }
                var n = await _nativePush.SendAsync(device, token, msg, ct);
                if (n.Ok)
                {
                    accepted++;
                }
            }
        }
        // Succeeds when at least one target accepted; the status carries the count, such as
        // "push:2".
        return accepted > 0 ? NotificationSendResult.Success("push:" + accepted, 0) : NotificationSendResult.Fail("push:none", "No push device.");
    }

    /// <summary>
    /// Common send path: optional quiet-hours check, then rate reservation for every channel except
    /// push, then the send and one audit entry for the outcome.
    /// </summary>
    private async Task<NotifyResult> DeliverAsync(Guid tenantId, Guid principalId, INotificationChannel channel,
        NotificationRecipient to, NotificationMessage msg, string actor, bool bypassQuiet, CancellationToken ct)
    {
        // When quiet hours apply, the skip is audited and a quiet-hours failure returned.
        if (!bypassQuiet)
        {
            var u = Prefs(principalId);
            if (u is not null && InQuietHours(u.Quiet, Now))
            {
                await AuditAsync(tenantId, principalId, channel.Name, msg.Kind, "quiet-hours", to.Address, 0, string.Empty, actor, ct);
                return NotifyResult.Fail("NOTIFY_QUIET_HOURS", "Quiet hours are active.");
            }
        }
        // Push is not counted against rate limits.
        if (channel.Name != NotificationChannels.Push)
        {
            var limited = await ReserveAsync(tenantId, principalId, channel.Name, msg.Kind, ct);
            if (limited is not null)
            {
                await AuditAsync(tenantId, principalId, channel.Name, msg.Kind, limited, to.Address, 0, string.Empty, actor, ct);
                // "limit-reached" comes only from the monthly SMS budget; every other reservation
                // failure is reported as rate limiting.
                return limited == "limit-reached"
                    ? NotifyResult.Fail("NOTIFY_MONTHLY_LIMIT", "The monthly SMS limit of the organization is reached.")
                    : NotifyResult.Fail("NOTIFY_RATE_LIMITED", "Too many messages. Please try again later.");
            }
        }
        // The provider's segment count and status go into the audit; a provider error text is
        // returned to the caller when present.
        var result = await channel.SendAsync(to, msg, ct);
        await AuditAsync(tenantId, principalId, channel.Name, msg.Kind,
            result.Ok ? "sent" : "failed", to.Address, result.Segments, result.Status, actor, ct);
        if (!result.Ok)
        {
            _logger.LogWarning("Notification on {Channel} failed: {Status}", channel.Name, result.Status);
        }
        return result.Ok ? NotifyResult.Success : NotifyResult.Fail("NOTIFY_SEND_FAILED", result.Error ?? "Sending failed.");
    }

    // ---- Rate limits and monthly budget ---------------------------------------

    private static string Bucket(DateTimeOffset t, char period) => period switch
    {
        'd' => t.UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
        'h' => t.UtcDateTime.ToString("yyyyMMddHH", CultureInfo.InvariantCulture),
        _ => t.UtcDateTime.ToString("yyyyMM", CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Key of the tenant's monthly SMS counter; its last segment is the yyyyMM bucket so Prune
    /// recognizes it by length.
    /// </summary>
    public static string MonthKey(Guid tenantId, DateTimeOffset t) => $"sms|{tenantId:N}|m|{Bucket(t, 'm')}";

    /// <summary>
    /// Checks and reserves the limit counters (user-hour/day, tenant-hour/day,
    /// monthly SMS). Returns the violation id, or null when the send may proceed.
    /// </summary>
    private async Task<string?> ReserveAsync(Guid tenantId, Guid principalId, string channel, string kind, CancellationToken ct)
    {
        // Settings are read once before the update, so one reservation uses a single set of
        // limits.
        var now = Now;
        var lim = _settings.Current.Limits;
        // A monthly limit of 0 means no monthly SMS cap.
        var monthly = _settings.Current.Sms.TenantMonthlyLimit;
        string? outcome = null;
        await _state.UpdateAsync(s =>
        {
            // Old counters are pruned on every reservation, so the counter map stays small without
            // a separate cleanup job.
            Prune(s.Counters, now);
            // Keys combine scope, id, channel, period and a UTC bucket, so each channel has its
            // own counters and a new hour or day starts from zero.
            var checks = new List<(string Key, int Cap)>
            {
                ($"u|{principalId:N}|{channel}|h|{Bucket(now, 'h')}", lim.PerUserPerHour),
                ($"u|{principalId:N}|{channel}|d|{Bucket(now, 'd')}", lim.PerUserPerDay),
                ($"t|{tenantId:N}|{channel}|h|{Bucket(now, 'h')}", lim.PerTenantPerHour),
                ($"t|{tenantId:N}|{channel}|d|{Bucket(now, 'd')}", lim.PerTenantPerDay),
            };
            // Verification SMS also count against a per-user hourly verification limit, which is
            // shared across channels under the fixed "sms" key.
            if (kind == "verification")
            {
                checks.Add(($"v|{principalId:N}|sms|h|{Bucket(now, 'h')}", lim.VerificationsPerHour));
            }
            // All caps are checked before any counter changes, so a refused send reserves nothing.
            // Example: with PerUserPerHour 5 and the hour counter at 5, the send is refused and no
            // counter moves.
            foreach (var (key, cap) in checks)
            {
                if (s.Counters.GetValueOrDefault(key) >= cap)
                {
                    outcome = "rate-limited";
                    return s;
                }
            }
            // The monthly budget only applies to SMS and only when a positive limit is set.
            var month = MonthKey(tenantId, now);
            if (channel == NotificationChannels.Sms && monthly > 0 && s.Counters.GetValueOrDefault(month) >= monthly)
            {
                outcome = "limit-reached";
                return s;
            }
            // Only after every check passed are all counters incremented by one, the monthly SMS
            // counter included.
            foreach (var (key, _) in checks)
            {
                s.Counters[key] = s.Counters.GetValueOrDefault(key) + 1;
            }
            if (channel == NotificationChannels.Sms)
            {
                s.Counters[month] = s.Counters.GetValueOrDefault(month) + 1;
            }
            return s;
        }, ct);
        return outcome;
    }

    /// <summary>Counters only need a few buckets back; older keys are dropped on write.</summary>
    private static void Prune(Dictionary<string, int> counters, DateTimeOffset now)
    {
        // Keeps hour buckets from two hours back, day buckets from two days back and month buckets
        // from 13 months back; bucket strings are fixed-width digits, so ordinal comparison orders
        // them by time.
        var minHour = Bucket(now.AddHours(-2), 'h');
        var minDay = Bucket(now.AddDays(-2), 'd');
        var minMonth = Bucket(now.AddMonths(-13), 'm');
        foreach (var key in counters.Keys.ToList())
        {
            // The bucket is the text after the last '|'; its length tells the period: 10 for
            // yyyyMMddHH, 8 for yyyyMMdd, 6 for yyyyMM.
            var suffix = key[(key.LastIndexOf('|') + 1)..];
            // Keys whose suffix has any other length are treated as stale and removed.
            var old = suffix.Length switch
            {
                10 => string.CompareOrdinal(suffix, minHour) < 0,
                8 => string.CompareOrdinal(suffix, minDay) < 0,
                6 => string.CompareOrdinal(suffix, minMonth) < 0,
                _ => true,
            };
            if (old)
            {
                counters.Remove(key);
            }
        }
    }

    private async Task AuditAsync(Guid tenantId, Guid principalId, string channel, string kind, string outcome,
        string recipient, int segments, string status, string actor, CancellationToken ct)
    {
        // Telegram chat ids are masked with MaskChat, every other address through the phone-number
        // masking; provider status is cut to 40 characters.
        var entry = new NotificationAuditEntry
        {
            AtUtc = Now,
            TenantId = tenantId,
            PrincipalId = principalId,
            Channel = channel,
            Kind = kind,
            Outcome = outcome,
            RecipientMasked = channel == NotificationChannels.Telegram ? MaskChat(recipient) : PhoneNumbers.Mask(recipient),
            Segments = segments,
            ProviderStatus = status.Length > 40 ? status[..40] : status,
            Actor = actor,
        };
        // Entries are appended in time order; beyond MaxAuditEntries the oldest are removed from
        // the front.
        await _state.UpdateAsync(s =>
        {
            s.Audit.Add(entry);
            if (s.Audit.Count > MaxAuditEntries)
            {
                s.Audit.RemoveRange(0, s.Audit.Count - MaxAuditEntries);
            }
            return s;
        }, ct);
    }

    /// <summary>
    /// Keeps the last three characters of chats longer than four: "123456789" becomes "******789";
    /// shorter values are fully starred, "1234" becomes "****".
    /// </summary>
    private static string MaskChat(string chat) => chat.Length > 4 ? new string('*', chat.Length - 3) + chat[^3..] : new string('*', chat.Length);

    // ------------------------------------------------------------------------
    // Quiet hours
    // ------------------------------------------------------------------------

    public static bool TryParseTime(string? s, out TimeSpan t) =>
        TimeSpan.TryParseExact((s ?? string.Empty).Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out t) && t < TimeSpan.FromDays(1);

    /// <summary>
    /// Returns null for blank or unknown zone ids instead of throwing; UpdatePrefsAsync uses that
    /// to reject invalid zones.
    /// </summary>
    public static TimeZoneInfo? FindZone(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }
        if (!TimeZoneInfo.TryFindSystemTimeZoneById(id.Trim(), out var zone))
        {
            return null;
        }
        return zone;
    }

    /// <summary>True when <paramref name="nowUtc"/> falls into the configured window (incl. midnight crossing).</summary>
    public static bool InQuietHours(QuietHours q, DateTimeOffset nowUtc)
    {
        // Disabled, unparsable, or equal start and end times mean no quiet window.
        if (!q.Enabled || !TryParseTime(q.Start, out var start) || !TryParseTime(q.End, out var end) || start == end)
        {
            return false;
        }
        // A stored zone that no longer resolves falls back to UTC.
        var zone = FindZone(q.TimeZone) ?? TimeZoneInfo.Utc;
        var local = TimeZoneInfo.ConvertTime(nowUtc, zone).TimeOfDay;
        // With start before end the window lies within one day; otherwise it crosses midnight.
        // Example 22:00 to 07:00: 23:15 and 06:59 are quiet, 07:00 and 12:00 are not; the end time
        // itself is never quiet.
        return start < end ? local >= start && local < end : local >= start || local < end;
    }

    // ------------------------------------------------------------------------
    // Background work
    // ------------------------------------------------------------------------

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Loading from the cluster runs before any loop starts, so the loops see loaded state; a
        // load failure is logged and the service continues with whatever the stores hold.
        try
        {
            await _settings.InitializeFromClusterAsync(stoppingToken);
            await _state.InitializeFromClusterAsync(stoppingToken);
            // An empty settings update runs Normalize, which generates the WhatsApp verify token
            // when none exists.
            if (string.IsNullOrEmpty(_settings.Current.WhatsApp.VerifyToken))
            {
                await UpdateSettingsAsync(_ => { }, stoppingToken);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Notification settings could not be loaded from the cluster store.");
        }
        try
        {
            // Store listeners, the VIP-mail pipeline and both poll loops run side by side; a
            // cancellation caused by shutdown ends the service quietly.
            await Task.WhenAll(
                _settings.ListenAsync(_eventBus, stoppingToken),
                _state.ListenAsync(_eventBus, stoppingToken),
                CollectArrivalsAsync(stoppingToken),
                DispatchArrivalsAsync(stoppingToken),
                TelegramPollLoopAsync(stoppingToken),
                SignalPollLoopAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Telegram delivers link confirmations by polling (unless webhook mode); one leader polls.</summary>
    private async Task TelegramPollLoopAsync(CancellationToken ct)
    {
        // Waits 10 seconds after start, then polls only while Telegram is enabled in polling mode
        // with a token and a Telegram link code is pending; otherwise it checks again every 5
        // seconds.
        await Task.Delay(TimeSpan.FromSeconds(10), ct);
        while (!ct.IsCancellationRequested)
        {
            var settings = _settings.Current.Telegram;
            if (!settings.Enabled || settings.Mode != "polling" || settings.BotTokenProtected.Length == 0 || !HasPendingLinks("telegram"))
            {
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
                continue;
            }
            try
            {
                // Long-polls for up to 20 seconds; when nothing arrived, a 1-second pause follows,
                // and after an error a 15-second one.
                var delivered = await PollTelegramOnceAsync(20, ct);
                if (delivered == 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogDebug(ex, "Telegram polling failed.");
                await Task.Delay(TimeSpan.FromSeconds(15), ct);
            }
        }
    }

    /// <summary>
    /// Only the holder of the Telegram leader lock polls, so one node consumes updates; the lease
    /// is released when the method returns.
    /// </summary>
    public async Task<int> PollTelegramOnceAsync(int timeoutSeconds, CancellationToken ct)
    {
        await using var lease = await _cluster.TryAcquireLeaderLockAsync(TelegramLeaderLockId, ct);
        if (lease is null)
        {
            // Nodes without the lock wait 5 seconds here so the loop does not spin.
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            return 0;
        }
        var tg = await CreateTelegramAsync(ct);
        if (tg is null)
        {
            return 0;
        }
        // The stored offset acknowledges updates already handled; a failed call is logged and
        // followed by a 10-second pause.
        var (ok, updates, error) = await tg.GetUpdatesAsync(_state.Current.TelegramOffset, timeoutSeconds, ct);
        if (!ok)
        {
            _logger.LogDebug("Telegram getUpdates: {Error}", error);
            await Task.Delay(TimeSpan.FromSeconds(10), ct);
            return 0;
        }
        // Starting one below the stored offset means an empty batch leaves the offset unchanged.
        // Example: offset 100, updates 100 and 101, new offset 102.
        var max = _state.Current.TelegramOffset - 1;
        foreach (var update in updates)
        {
            var (updateId, _, _, _) = TelegramBotClient.ParseUpdate(update);
            max = Math.Max(max, updateId);
            await HandleTelegramUpdateAsync(update, ct);
        }
        if (updates.Count > 0)
        {
            // The offset is saved only after all updates in the batch were handled.
            await _state.UpdateAsync(s => { s.TelegramOffset = max + 1; return s; }, ct);
        }
        return updates.Count;
    }

    /// <summary>
    /// Signal has no push source against signal-cli-rest-api, so a leader polls
    /// while link codes are pending.
    /// </summary>
    private async Task SignalPollLoopAsync(CancellationToken ct)
    {
        // Waits 10 seconds after start and then 10 seconds before each round; polls only while
        // Signal is available and a Signal link code is pending.
        await Task.Delay(TimeSpan.FromSeconds(10), ct);
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(10), ct);
            if (!IsChannelAvailable(NotificationChannels.Signal) || !HasPendingLinks(NotificationChannels.Signal))
            {
                continue;
            }
            try
            {
                await PollSignalOnceAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogDebug(ex, "Signal polling failed.");
            }
        }
    }

    /// <summary>
    /// Only the Signal leader receives; returns how many received messages linked an account.
    /// </summary>
    public async Task<int> PollSignalOnceAsync(CancellationToken ct)
    {
        await using var lease = await _cluster.TryAcquireLeaderLockAsync(SignalLeaderLockId, ct);
        if (lease is null)
        {
            return 0;
        }
        var sig = await CreateSignalAsync(ct);
        if (sig is null)
        {
            return 0;
        }
        var delivered = 0;
        // Every received message is passed to the link-code handler with an empty display name.
        foreach (var (source, message) in await sig.ReceiveAsync(ct))
        {
            if (await HandleInboundAsync(NotificationChannels.Signal, source, message, string.Empty, ct) is not null)
            {
                delivered++;
            }
        }
        return delivered;
    }

    /// <summary>
    /// Keeps only arrivals for users with VIP alerts on and at least one VIP sender, and hands them
    /// to the bounded queue without waiting.
    /// </summary>
    private async Task CollectArrivalsAsync(CancellationToken ct)
    {
        await foreach (var e in _eventBus.SubscribeAsync(e => e is MessageArrivedEvent, ct).ConfigureAwait(false))
        {
            if (e is MessageArrivedEvent arrived
                && Prefs(arrived.PrincipalId) is { VipMail: true, VipSenders.Count: > 0 })
            {
                // TryWrite on this drop-oldest queue never blocks the event-bus loop; under
                // overload the oldest waiting arrivals are lost.
                _arrivals.Writer.TryWrite(arrived);
            }
        }
    }

    /// <summary>
    /// Handles queued arrivals one at a time; a failing arrival is logged and the loop continues.
    /// </summary>
    private async Task DispatchArrivalsAsync(CancellationToken ct)
    {
        await foreach (var arrived in _arrivals.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            try
            {
                await HandleArrivalAsync(arrived, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogDebug(ex, "VIP mail notification skipped.");
            }
        }
    }

    /// <summary>
    /// Checks one delivered message against the preferences and sends the VIP mail
    /// alert. Only messages in the inbox count; in a cluster each message is
    /// alerted once (deduplicated via an ephemeral key).
    /// </summary>
    public async Task<int> HandleArrivalAsync(MessageArrivedEvent arrived, CancellationToken ct)
    {
        // Preferences are checked again because they may have changed since the arrival was
        // queued.
        var u = Prefs(arrived.PrincipalId);
        if (u is null || !u.VipMail || u.VipSenders.Count == 0)
        {
            return 0;
        }
        // The sender's address is matched against the VIP list; the display name, when present, is
        // what the alert shows.
        var (address, name) = ParseFrom(arrived.FromAddress);
        if (address.Length == 0 || !IsVip(u.VipSenders, address))
        {
            return 0;
        }
        // Only inbox deliveries trigger an alert; messages filed into other folders do not.
        if (!await IsInboxAsync(arrived.PrincipalId, arrived.MailboxId, ct))
        {
            return 0;
        }
        // In a cluster the message id is stored as an ephemeral key for one hour after the first
        // node handles it, and later nodes that find it skip the alert. Without a cluster no key
        // is written.
        if (_cluster.IsClusterActive)
        {
            var dedupe = arrived.MessageId.ToString("N");
            var seen = await _cluster.GetEphemeralAsync("notify-vip", dedupe, consumeOnRead: false, ct);
            if (seen is not null)
            {
                return 0;
            }
            await _cluster.SetEphemeralAsync("notify-vip", dedupe, "1", TimeSpan.FromHours(1), ct);
        }
        // Returns how many channels accepted the alert.
        var delivered = await NotifyVipMailAsync(arrived.PrincipalId, name.Length > 0 ? name : address, arrived.Subject, ct);
        return delivered;
    }

    /// <summary>
    /// VIP match: exact address, or "@domain" for any sender at that domain.
    /// </summary>
    public static bool IsVip(IEnumerable<string> vips, string address)
    {
        // Matching is case-insensitive only because both sides are lowercase; UpdatePrefsAsync
        // stores entries lowercased.
        var a = address.ToLowerInvariant();
        var at = a.LastIndexOf('@');
        var domain = at >= 0 ? a[at..] : string.Empty;
        return vips.Any(v => v == a || (v.StartsWith('@') && v == domain));
    }

    /// <summary>
    /// Takes the first mailbox of a parsed From header; when parsing fails or yields none, the
    /// trimmed raw text is used as the address with no name.
    /// </summary>
    private static (string Address, string Name) ParseFrom(string from)
    {
        if (InternetAddressList.TryParse(from ?? string.Empty, out var list))
        {
            var first = list.Mailboxes.FirstOrDefault();
            if (first is not null)
            {
                return (first.Address ?? string.Empty, (first.Name ?? string.Empty).Trim());
            }
        }
        return ((from ?? string.Empty).Trim(), string.Empty);
    }

    /// <summary>
    /// Answers from the cache when the mailbox is known; otherwise lists the user's mailboxes once
    /// and caches every one.
    /// </summary>
    private async Task<bool> IsInboxAsync(Guid principalId, Guid mailboxId, CancellationToken ct)
    {
        if (_inboxCache.TryGetValue(mailboxId, out var known))
        {
            return known;
        }
        var boxes = await _store.ListMailboxesAsync(principalId, ct);
        foreach (var b in boxes)
        {
            // Once the cache holds 50,000 entries no more are added, so later lookups for unseen
            // mailboxes query the store each time.
            if (_inboxCache.Count < 50_000)
            {
                _inboxCache[b.Id] = b.SpecialUse == SpecialUseFolder.Inbox;
            }
        }
        // The answer comes from the fetched list, so it is right even when the cache is full.
        return boxes.Any(b => b.Id == mailboxId && b.SpecialUse == SpecialUseFolder.Inbox);
    }

    /// <summary>
    /// Base64url without padding: 24 bytes give 32 characters, 32 bytes give 43, so values fit in
    /// URLs and headers.
    /// </summary>
    private static string Base64UrlRandom(int bytes) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
