using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.Notifications;

/// <summary>One notification to deliver over a notification channel.</summary>
public sealed record NotificationMessage(
    string Kind,
    string Title,
    string Body,
    string Language = "de",
    IReadOnlyList<string>? TemplateParameters = null)
{
    /// <summary>Title and body as one plain-text block, for channels without formatting.</summary>
    public string PlainText => string.IsNullOrWhiteSpace(Body)
        ? Title
        : string.IsNullOrWhiteSpace(Title) ? Body : Title + "\n" + Body;
}

/// <summary>Where one <see cref="NotificationMessage"/> goes on one channel.</summary>
/// <param name="Address">E-mail address, or E.164 number (leading '+') for SMS/WhatsApp.</param>
/// <remarks>
/// <see cref="LastInboundAtUtc"/> is the person's last inbound message on the messaging
/// channel, if any.
/// </remarks>
public sealed record NotificationRecipient(
    Guid PrincipalId,
    string Address,
    DateTimeOffset? LastInboundAtUtc = null);

/// <summary>Shared HTTP plumbing for the notification providers.</summary>
internal static class ProviderHttp
{
    /// <summary>
    /// This default applies to each call, from sending the request to the end of the body read.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Posts <paramref name="req"/>, bounded by <paramref name="timeout"/>
    /// (default: <see cref="Timeout"/>) and parses the JSON response. A non-JSON or empty
    /// body yields <see langword="null"/>; the status code still decides success.
    /// </summary>
    public static async Task<(HttpStatusCode Status, JsonNode? Body)> SendJsonAsync(
        HttpClient http, HttpRequestMessage req, CancellationToken ct, TimeSpan? timeout = null)
    {
        // The linked source lets the caller's token and the timeout stop the call alike, and
        // GuardAsync tells the two apart by checking the caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout ?? Timeout);

        using var res = await http.SendAsync(req, cts.Token).ConfigureAwait(false);
        // Reading the body uses the same token, so one timeout covers both the send and the read.
        var content = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

        JsonNode? body = null;
        if (!string.IsNullOrWhiteSpace(content))
            try
            {
                body = JsonNode.Parse(content);
            }
            catch (JsonException)
            {
                // A body that is not JSON is not an error here; callers judge success by the
                // status code.
                body = null;
            }

        return (res.StatusCode, body);
    }

    /// <summary>Reads a JSON scalar (string/number/bool) as text; empty for null, JSON text otherwise.</summary>
    public static string Str(JsonNode? n) => n switch
    {
        null => string.Empty,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonValue v when v.TryGetValue<long>(out var l) => l.ToString(System.Globalization.CultureInfo.InvariantCulture),
        JsonValue v when v.TryGetValue<double>(out var d) => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
        JsonValue v when v.TryGetValue<bool>(out var b) => b ? "true" : "false",
        _ => n.ToJsonString(),
    };

    /// <summary>
    /// Converts timeouts and transport failures into a failed result instead of bubbling up.
    /// Cancellation by the host still propagates.
    /// </summary>
    public static async Task<NotificationSendResult> GuardAsync(
        Func<Task<NotificationSendResult>> call, CancellationToken ct)
    {
        try
        {
            return await call().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return NotificationSendResult.Fail("timeout", "The provider did not answer in time.");
        }
        catch (HttpRequestException e)
        {
            // StatusCode is set only for some failures, giving for example "The provider is not
            // reachable (HTTP 503)." or just "The provider is not reachable."
            return NotificationSendResult.Fail(
                "network", "The provider is not reachable" + (e.StatusCode is { } s ? $" (HTTP {(int)s})." : "."));
        }
    }
}

/// <summary>Result of an SMS credit-balance check against the provider.</summary>
public sealed record SmsCreditsResult(bool Ok, decimal? Credits, string Status, string? Error = null);

/// <summary>The turned-off sender, used when no provider is configured.</summary>
public sealed class NullSmsSender : ISmsSender
{
    public static readonly NullSmsSender Instance = new();

    public string Provider => "none";

    public bool IsConfigured => false;

    /// <summary>
    /// Fails at once without any network call, and the same holds for the credit check.
    /// </summary>
    public Task<NotificationSendResult> SendAsync(string toE164, string text, CancellationToken ct)
        => Task.FromResult(NotificationSendResult.Fail("disabled", "SMS is not configured."));

    public Task<SmsCreditsResult> CheckCreditsAsync(CancellationToken ct)
        => Task.FromResult(new SmsCreditsResult(false, null, "disabled", "SMS is not configured."));
}

/// <summary>Settings of the ASPSMS provider.</summary>
public sealed record AspSmsOptions(
    string UserKey,
    string Password,
    string Originator,
    bool ForceGsm7Bit = false,
    int MaxSegments = 3);
