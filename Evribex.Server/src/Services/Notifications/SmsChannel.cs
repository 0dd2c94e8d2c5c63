namespace Evribex.Server.Services.Notifications;

/// Notification channel adapter for the SMS provider, so SMS can be queued,
/// retried and audited by the router like any other channel.
public sealed class SmsChannel : INotificationChannel
{
    private readonly ISmsSender sender;
    public SmsChannel(ISmsSender sender)
    {
        this.sender = sender;
    }

    public string Name => "sms";
    /// <summary>
    /// Only the message's plain text is sent, and the recipient address is passed through as the
    /// phone number.
    /// </summary>
    public Task<NotificationSendResult> SendAsync(NotificationRecipient to, NotificationMessage message, CancellationToken ct)
        => sender.SendAsync(to.Address, message.PlainText, ct);
}
