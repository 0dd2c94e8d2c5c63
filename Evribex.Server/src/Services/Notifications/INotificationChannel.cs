namespace Evribex.Server.Services.Notifications;

/// <summary>A notification transport (native, SMS, ...).</summary>
public interface INotificationChannel
{
    /// <summary>
    /// Name identifies the transport, such as native or SMS.
    /// </summary>
    string Name { get; }
    Task<NotificationSendResult> SendAsync(NotificationRecipient to, NotificationMessage message, CancellationToken ct);
}
