using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.Notifications;

// One-way WhatsApp via a WAHA (https://waha.devlike.pro) server in front of a WhatsApp
// account.

/// <summary>Thin WAHA HTTP client.</summary>
public sealed partial class WahaClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _session;
    private readonly string _apiKey;

    public WahaClient(HttpClient http, string baseUrl, string session, string apiKey)
    { _http = http; _baseUrl = baseUrl; _session = session; _apiKey = apiKey; }

    private HttpRequestMessage Request(HttpMethod method, string path, JsonObject? body = null)
    {
        // TrimEnd keeps a base URL ending in "/" from producing "//api/..." since every path
        // starts with "/".
        var req = new HttpRequestMessage(method, _baseUrl.TrimEnd('/') + path);
        if (body is not null) req.Content = JsonContent.Create(body);
        // The X-Api-Key header is sent only when a key is set.
        if (!string.IsNullOrEmpty(_apiKey)) req.Headers.TryAddWithoutValidation("X-Api-Key", _apiKey);
        return req;
    }

    /// <summary>The WAHA chat id of an E.164 number: its digits, then "@c.us".</summary>
    private static string ToChatId(string e164) => new string(e164.Where(char.IsAsciiDigit).ToArray()) + "@c.us";

    /// <summary>Send a text to an E.164 number (the WAHA chat id is digits@c.us).</summary>
    public Task<NotificationSendResult> SendTextAsync(string toE164, string text, CancellationToken ct) =>
        ProviderHttp.GuardAsync(async () =>
        {
            using var req = Request(HttpMethod.Post, "/api/sendText", new JsonObject
            {
                ["chatId"] = ToChatId(toE164),
                ["text"] = text.Length > 4096 ? text[..4093] + "..." : text,
                ["session"] = string.IsNullOrWhiteSpace(_session) ? "default" : _session,
            });
            var (code, _) = await ProviderHttp.SendJsonAsync(_http, req, ct).ConfigureAwait(false);
            var n = (int)code;
            // Any 2xx counts as sent, and the status code goes into the result either way.
            return (n is >= 200 and < 300)
                ? NotificationSendResult.Success("waha:" + n)
                : NotificationSendResult.Fail("waha:" + n, $"WAHA answered HTTP {(int)code}.");
        }, ct);

    /// <summary>Session status snapshot: (open, humanReadableStatus).</summary>
    public async Task<(bool Open, string Status)> GetSessionStatusAsync(CancellationToken ct)
    {
        try
        {
            // The session name is escaped because it forms a single path segment.
            using var req = Request(HttpMethod.Get, "/api/sessions/" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(_session) ? "default" : _session));
            var (code, node) = await ProviderHttp.SendJsonAsync(_http, req, ct).ConfigureAwait(false);
            var n = (int)code;
            // The session counts as open only when status is exactly "WORKING"; a non-2xx reply
            // reports its code instead.
            return n is >= 200 and < 300
                ? (ProviderHttp.Str(node?["status"]) == "WORKING", ProviderHttp.Str(node?["status"]))
                : (false, "HTTP " + (int)code);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Reached for network failures or timeouts, but not for caller cancellation, which
            // propagates.
            return (false, "unreachable");
        }
    }

    /// <summary>Normalize an inbound WAHA webhook payload into (sender E.164, body, profile
    /// name), or null when the event is not a real inbound chat message (fromMe, groups,
    /// statuses, non "message" events).</summary>
    public static (string From, string Body, string ProfileName)? ParseWebhook(JsonNode? root)
    {
        if (root is null || ProviderHttp.Str(root["event"]) != "message") return null;
        var payload = root["payload"];
        // Only a JSON boolean true marks an echo of our own message; a missing or non-boolean
        // fromMe is treated as inbound.
        if (payload?["fromMe"] is JsonValue jv && jv.TryGetValue<bool>(out var fromMe) && fromMe) return null;
        var from = ProviderHttp.Str(payload?["from"]);
        var at = from.IndexOf('@');
        // at <= 0 rejects a missing "@" (-1) or an empty number part (0); any suffix other than
        // these two is dropped.
        if (at <= 0 || (!from.EndsWith("@c.us", StringComparison.Ordinal)
                        && !from.EndsWith("@s.whatsapp.net", StringComparison.Ordinal))) return null;
        var e164 = "+" + from[..at];
        if (!PhoneNumbers.IsE164(e164)) return null;
        var profile = ProviderHttp.Str(payload?["_data"]?["notifyName"]);
        return (e164, ProviderHttp.Str(payload?["body"]), profile);
    }
}

/// <summary>INotificationChannel for WhatsApp (one-way: alerts out).</summary>
public sealed class WahaChannel : INotificationChannel
{
    private readonly WahaClient _client;
    public WahaChannel(WahaClient client) => _client = client;
    public string Name => "whatsapp";
    public Task<NotificationSendResult> SendAsync(NotificationRecipient to, NotificationMessage message, CancellationToken ct)
        => _client.SendTextAsync(to.Address, message.PlainText, ct);
}

/// <summary>No-op native gateway. APNs and FCM both require publisher credentials, so
/// native app push always reports that it is not configured.</summary>
public sealed class NullNativePushGateway : INativePushGateway
{
    public bool IsConfigured => false;
    public Task<NotificationSendResult> SendAsync(NativePushDevice device, string token,
        NotificationMessage message, CancellationToken ct) =>
        Task.FromResult(NotificationSendResult.Fail("native-push:not-configured",
            "Native app push (APNs/FCM) is not configured."));
}

/// <summary>WebPush through the existing WebPushService.</summary>
public sealed class WebPushChannel : INotificationChannel
{
    private readonly WebPushService _push;
    public WebPushChannel(WebPushService push) => _push = push;
    public string Name => "push";

    public async Task<NotificationSendResult> SendAsync(NotificationRecipient to, NotificationMessage message, CancellationToken ct)
    {
        // Notifications open "/mail/"; sent is the number of devices reached, and zero is a
        // failure.
        var sent = await _push.SendToPrincipalAsync(to.PrincipalId,
            new WebPushPayload(message.Title, message.Body, "/mail/", message.Kind), "", ct).ConfigureAwait(false);
        return sent > 0
            ? NotificationSendResult.Success("push:" + sent)
            : NotificationSendResult.Fail("push:none", "No device with push enabled.");
    }
}
