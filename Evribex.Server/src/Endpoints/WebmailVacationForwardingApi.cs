/*
 * Carries notification preferences; when a request omits them, the three flags stay true and the
 * two strings stay null.
 */
namespace Evribex.Server.Endpoints;

public sealed class NotificationPrefsDto
{
    public bool NotifyNewMail { get; set; } = true;
    public bool DesktopNotificationsEnabled { get; set; } = true;
    public bool DesktopNotifyOnNew { get; set; } = true;
    public string? DesktopSound { get; set; }
    public string? ReadingPanePreference { get; set; }
}

