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
