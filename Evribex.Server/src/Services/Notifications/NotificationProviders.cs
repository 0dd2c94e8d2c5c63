namespace Evribex.Server.Services.Notifications;

/// <summary>
/// The native push transport for device tokens.
/// </summary>
public interface INativePushGateway
{
    bool IsConfigured { get; }
    Task<NotificationSendResult> SendAsync(NativePushDevice device, string token, NotificationMessage message, CancellationToken ct);
}

/// <summary>Sends text messages to phone numbers.</summary>
public interface ISmsSender
{
    string Provider { get; }
    bool IsConfigured { get; }
    /// <summary>
    /// toE164 is a phone number in E.164 form: a leading plus, then the country code.
    /// </summary>
    Task<NotificationSendResult> SendAsync(string toE164, string text, CancellationToken ct);
    /// <summary>
    /// Checking credits is a separate call from sending.
    /// </summary>
    Task<SmsCreditsResult> CheckCreditsAsync(CancellationToken ct);
}
