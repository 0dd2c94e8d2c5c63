namespace Evribex.Server.Services.Notifications;

/// <summary>Known notification kinds.</summary>
public static class NotificationKinds
{
    /// <summary>
    /// Values are lowercase and hyphenated, such as "calendar-reminder".
    /// </summary>
    public const string CalendarReminder = "calendar-reminder";
    public const string VipMail = "vip-mail";
    public const string Verification = "verification";
    public const string Test = "test";
    public const string Link = "link";
}

/// <summary>Known notification channels; the values are the channels' <see cref="INotificationChannel.Name"/>.</summary>
public static class NotificationChannels
{
    public const string Sms = "sms";
    public const string Push = "push";
    public const string Telegram = "telegram";
    public const string WhatsApp = "whatsapp";
    public const string Signal = "signal";

    /// <summary>Every channel, in the order they are offered.</summary>
    public static readonly IReadOnlyList<string> All = [Push, Sms, Telegram, WhatsApp, Signal];

    /// <summary>Whether <paramref name="channel"/> names one of <see cref="All"/> (exact, lowercase).</summary>
    public static bool IsKnown(string? channel) => channel is not null && All.Contains(channel);
}
