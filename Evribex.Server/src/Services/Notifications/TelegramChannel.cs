/*
 * Bus adapter registered under 'telegram'. It forwards the recipient's address and the message's
 * plain text to the bot client.
 */
namespace Evribex.Server.Services.Notifications;

/// <summary>Adapts the TelegramBotClient to the notification bus.</summary>
public sealed class TelegramChannel(TelegramBotClient client) : INotificationChannel
{
    public string Name => "telegram";

    public Task<NotificationSendResult> SendAsync(NotificationRecipient to, NotificationMessage message, CancellationToken ct)
        => client.SendMessageAsync(to.Address, message.PlainText, ct);
}
