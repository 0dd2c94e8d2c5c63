/*
 * Wraps a signal-cli REST container over HTTP with three calls: an outbound send, a polled inbound
 * queue and a reachability probe. Every request is built by Request, which joins the configured
 * base URL with the path and adds a bearer token when one is set. SendAsync returns a
 * NotificationSendResult, ReceiveAsync a list of sender and text pairs, and AboutAsync an ok flag
 * with a detail string. SignalChannel plugs the send path into the notification bus by passing the
 * recipient's address and the message's plain text to SendAsync.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.Notifications;

/// <summary>
/// Minimal client for a signal-cli-rest-api container (api_mode json-rpc) — the self-hostable
/// Signal bridge the Protocols charter offers. Send/receive only; host-link setup stays
/// on the container's registration flow.
/// </summary>
public sealed class SignalCliClient(HttpClient http, string baseUrl, string number, string apiToken)
{
    /// <summary>
    /// Trailing slashes are trimmed from the base URL so that a path starting with '/' gives
    /// exactly one separator: base 'x/' plus '/v1/about' gives 'x/v1/about'. The Authorization
    /// header is left off when the token is null or empty.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string path, JsonObject? body = null)
    {
        var req = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path);
        if (body is not null) req.Content = JsonContent.Create(body);
        if (!string.IsNullOrEmpty(apiToken)) req.Headers.Authorization = new("Bearer", apiToken);
        return req;
    }

    /// <summary>
    /// Posts one message from the configured number, with the single recipient wrapped in a
    /// one-element recipients array. Any 2xx status is a success tagged 'signal:&lt;code&gt;'.
    /// Otherwise the API's 'error' field becomes the failure text, falling back to the status when
    /// that field is missing or empty, so a 400 with no body reads 'Signal API: HTTP 400'.
    /// </summary>
    public Task<NotificationSendResult> SendAsync(string recipient, string text, CancellationToken ct)
        => ProviderHttp.GuardAsync(async () =>
        {
            using var req = Request(HttpMethod.Post, "/v2/send", new JsonObject
            {
                ["message"] = text,
                ["number"] = number,
                ["recipients"] = new JsonArray(recipient),
            });
            var (status, body) = await ProviderHttp.SendJsonAsync(http, req, ct).ConfigureAwait(false);
            if (status is >= System.Net.HttpStatusCode.OK and < System.Net.HttpStatusCode.MultipleChoices)
                return NotificationSendResult.Success("signal:" + (int)status);
            var error = ProviderHttp.Str(body?["error"]);
            return NotificationSendResult.Fail("signal:" + (int)status, "Signal API: " + (error.Length > 0 ? error : $"HTTP {(int)status}"));
        }, ct);

    /// <summary>
    /// The bus's inbound subscription: polls the signal-cli receive endpoint, which
    /// flushes its queue, and yields the inbound text messages addressed to this bridge — the
    /// operator controlling the system from their phone.
    /// </summary>
    public async Task<IReadOnlyList<(string Sender, string Text)>> ReceiveAsync(CancellationToken ct)
    {
        // The account number is escaped as a single path segment. This poll passes a 30-second
        // timeout, while the send and probe calls use the helper's default.
        using var req = Request(HttpMethod.Get, "/v1/receive/" + Uri.EscapeDataString(number));
        var (status, body) = await ProviderHttp.SendJsonAsync(http, req, ct,
            TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        // A non-2xx status, or a body that is not a JSON array, yields an empty list, so a polling
        // caller simply sees no new messages.
        if (status is < System.Net.HttpStatusCode.OK or >= System.Net.HttpStatusCode.MultipleChoices ||
            body is not JsonArray entries)
            return [];
        var messages = new List<(string Sender, string Text)>();
        foreach (var entry in entries)
        {
            var envelope = entry?["envelope"];
            // Takes the envelope's sourceNumber and falls back to 'source' when sourceNumber is
            // missing or empty.
            var sender = ProviderHttp.Str(envelope?["sourceNumber"]);
            if (sender.Length == 0) sender = ProviderHttp.Str(envelope?["source"]);
            var text = ProviderHttp.Str(envelope?["dataMessage"]?["message"]);
            // Entries that lack either a sender or message text are dropped, such as envelopes
            // with no dataMessage.
            if (sender.Length > 0 && text.Length > 0) messages.Add((sender, text));
        }

        return messages;
    }

    /// <summary>Health probe for the activation API (/v1/about): linked-container reachability.</summary>
    public async Task<(bool Ok, string Detail)> AboutAsync(CancellationToken ct)
    {
        // Only a 2xx status counts as ok, and the detail is always the HTTP status. HTTP errors
        // and cancellations become a not-reachable result, unless the caller's own token was
        // cancelled; in that case the filter fails and the exception propagates.
        try
        {
            using var req = Request(HttpMethod.Get, "/v1/about");
            var (status, _) = await ProviderHttp.SendJsonAsync(http, req, ct).ConfigureAwait(false);
            return ((int)status >= 200 && (int)status < 300, $"HTTP {(int)status}");
        }
        catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            return (false, "The Signal API is not reachable.");
        }
    }
}

/// <summary>
/// Bus adapter registered under 'signal'. It sends plain text only and ignores the message kind and
/// the recipient's last inbound time.
/// </summary>
public sealed class SignalChannel(SignalCliClient client) : INotificationChannel
{
    public string Name => "signal";

    public Task<NotificationSendResult> SendAsync(NotificationRecipient to, NotificationMessage message, CancellationToken ct)
        => client.SendAsync(to.Address, message.PlainText, ct);
}
