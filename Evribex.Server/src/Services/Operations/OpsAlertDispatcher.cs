/*
 * Delivers one alert to one target and always answers with an (Ok, Detail) pair instead of
 * throwing. SendAsync picks the route from the target's Type: "email" goes through the mail store
 * and the compose service, "webhook" goes out as an HTTP POST with an optional HMAC signature, and
 * any other value is taken as the name of a notification channel. The mail and channel services
 * are resolved from the service provider on each send, not injected. Any exception except the
 * caller's own cancellation becomes a logged warning and a failed result carrying the exception
 * message.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Server.Services.Notifications;

namespace Evribex.Server.Services.Operations;

/// <summary>
/// Delivers an alert notification to one target: an e-mail sent from the configured sender
/// account, a signed webhook POST, or a message on a notification channel (SMS, Telegram, Signal,
/// WhatsApp) set up under the notification settings.
/// </summary>
public sealed class OpsAlertDispatcher : IOpsAlertDispatcher
{
    /// <summary>Keyring purpose of a webhook target's signing secret.</summary>
    public const string WebhookSecretPurpose = "ops-alert-webhook-secret";

    /// <summary>
    /// Web defaults give camelCase property names; the serialized bytes are both the request body
    /// and the HMAC input.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IServiceProvider _services;
    private readonly IHttpClientFactory _http;
    private readonly ServerSecretKeyring _keyring;
    private readonly ILogger<OpsAlertDispatcher> _logger;

    public OpsAlertDispatcher(IServiceProvider services, IHttpClientFactory http, ServerSecretKeyring keyring,
        ILogger<OpsAlertDispatcher> logger)
    {
        _services = services;
        _http = http;
        _keyring = keyring;
        _logger = logger;
    }

    /// <summary>
    /// An OperationCanceledException whose token was not cancelled, such as an HTTP timeout, is
    /// caught and reported as a failure; only cancellation through ct reaches the caller.
    /// </summary>
    public async Task<(bool Ok, string Detail)> SendAsync(
        OpsAlertTarget target, OpsAlertNotification notification,
        Guid? mailSenderPrincipalId, CancellationToken ct)
    {
        try
        {
            // Types are matched case-sensitively, and any unknown value falls through to the
            // channel route, which reports it as switched off or not configured when no channel
            // exists.
            return target.Type switch
            {
                "email" => await SendMailAsync(target, notification, mailSenderPrincipalId, ct).ConfigureAwait(false),
                "webhook" => await SendWebhookAsync(target, notification, ct).ConfigureAwait(false),
                _ => await SendChannelAsync(target, notification, ct).ConfigureAwait(false),
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Alert delivery to {Target} ({Type}) failed.", target.Name, target.Type);
            return (false, ex.Message);
        }
    }

    private async Task<(bool Ok, string Detail)> SendMailAsync(
        OpsAlertTarget target, OpsAlertNotification n, Guid? senderId, CancellationToken ct)
    {
        // A missing sender id fails at once, before the mail store is touched.
        if (senderId is not { } id)
        {
            return (false, "No sender account for alert mails is set.");
        }

        // IMailStore and the compose service are resolved per call from the provider rather than
        // taken in the constructor.
        var store = _services.GetRequiredService<IMailStore>();
        var sender = await store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false);
        if (sender is null)
        {
            return (false, "The sender account for alert mails no longer exists.");
        }

        var delivery = _services.GetRequiredService<LocalMailDeliveryAndComposeService>();
        // The mail has a single To recipient (the trimmed target address), no Cc or Bcc, the title
        // as subject and the text as body, and no copy is kept in a Sent folder.
        var result = await delivery.ComposeAndSendAsync(
            sender,
            new ComposeMailRequestDto(sender.Name, [target.Address.Trim()], [], [], n.Title, null, n.Text),
            saveToSentFolder: false,
            ct: ct).ConfigureAwait(false);
        // On failure the detail prefers ErrorMessage, then ErrorCode, then a fixed text.
        return result.Succeeded
            ? (true, "mail sent")
            : (false, result.ErrorMessage ?? result.ErrorCode ?? "mail not sent");
    }

    private async Task<(bool Ok, string Detail)> SendWebhookAsync(
        OpsAlertTarget target, OpsAlertNotification n, CancellationToken ct)
    {
        // Only absolute http or https URLs pass; relative paths and other schemes fail without
        // sending anything.
        if (!Uri.TryCreate(target.Address.Trim(), UriKind.Absolute, out var url)
            || url.Scheme is not ("http" or "https"))
        {
            return (false, "The webhook address is not an http(s) URL.");
        }

        // The body is serialized exactly once so that the signed bytes and the sent bytes are
        // identical.
        var body = JsonSerializer.SerializeToUtf8Bytes(n, Json);
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new ByteArrayContent(body),
        };
        request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        // The signature header is added only when a protected secret is stored and it unprotects
        // to a non-empty string; otherwise the POST goes out unsigned.
        if (!string.IsNullOrEmpty(target.SecretProtected))
        {
            var secret = await _keyring.UnprotectAsync(WebhookSecretPurpose, target.SecretProtected, ct).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(secret))
            {
                // The key is the secret's UTF-8 bytes; the 32-byte HMAC becomes 64 lowercase hex
                // characters after "sha256=".
                var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), body);
                request.Headers.TryAddWithoutValidation("X-Evribex-Signature", "sha256=" + Convert.ToHexStringLower(signature));
            }
        }

        // The named client carries whatever timeout and handler settings were registered under
        // this name.
        var client = _http.CreateClient("evribex-ops-alerts");
        using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
        // Any 2xx status counts as delivered, for example "HTTP 204"; otherwise the detail adds
        // the reason phrase, as in "HTTP 500 Internal Server Error".
        return response.IsSuccessStatusCode
            ? (true, $"HTTP {(int)response.StatusCode}")
            : (false, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
    }

    private async Task<(bool Ok, string Detail)> SendChannelAsync(
        OpsAlertTarget target, OpsAlertNotification n, CancellationToken ct)
    {
        var notifications = _services.GetRequiredService<NotificationService>();
        // A null channel means the type is switched off or not configured, and it is reported as a
        // failure.
        var channel = await notifications.CreateChannelAsync(target.Type, ct).ConfigureAwait(false);
        if (channel is null)
        {
            return (false, $"The {target.Type} channel is switched off or not configured.");
        }

        // The recipient carries Guid.Empty as its id and only the trimmed target address, under
        // the message kind "ops-alert".
        var result = await channel.SendAsync(
            new NotificationRecipient(Guid.Empty, target.Address.Trim()),
            new NotificationMessage("ops-alert", n.Title, n.Text),
            ct).ConfigureAwait(false);
        // On failure the channel's Error is preferred, with its Status as fallback.
        return result.Ok ? (true, result.Status) : (false, result.Error ?? result.Status);
    }
}
