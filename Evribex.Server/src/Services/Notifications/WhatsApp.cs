/*
 * Sends notifications through the WhatsApp Cloud API and parses its inbound webhook bodies.
 * WhatsAppChannel takes the current UTC time from its TimeProvider and passes it to
 * WhatsAppCloudClient.SendAsync. SendAsync compares that time with the recipient's last inbound
 * message to choose between free text and a configured template. Both message shapes go through
 * PostAsync, which builds the versioned messages endpoint for the configured phone number id and
 * maps the reply to a NotificationSendResult. ParseWebhook is static and does not use the sending
 * path.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.Notifications;

/// <summary>
/// Connection settings for WhatsApp Cloud API: app secret and verify token live in
/// their own notification secrets; templates are approved out of band and referenced by name.
/// </summary>
public sealed record WhatsAppOptions(
    string ApiVersion,
    string PhoneNumberId,
    string AccessToken,
    string TemplateLanguage,
    string ReminderTemplate,
    string VipMailTemplate,
    string TestTemplate);

/// <summary>
/// Minimal WhatsApp Cloud API client. Inside the 24-hour service window free text is allowed;
/// otherwise the message goes out as a pre-approved template — the hard delivery boundary is
/// surfaced as an honest failure rather than a silent drop.
/// </summary>
public sealed class WhatsAppCloudClient(HttpClient http, WhatsAppOptions options)
{
    public const string GraphBase = "https://graph.facebook.com/";
    /// <summary>
    /// SendAsync compares elapsed time against this value with a strict less-than, so exactly 24
    /// hours after the last inbound message is already outside the window.
    /// </summary>
    public static readonly TimeSpan ServiceWindow = TimeSpan.FromHours(24);

    private Task<NotificationSendResult> PostAsync(JsonObject body, CancellationToken ct)
        => ProviderHttp.GuardAsync(async () =>
        {
            // A blank ApiVersion falls back to a fixed default. The version and the phone number
            // id are each escaped as a separate path segment.
            var version = string.IsNullOrWhiteSpace(options.ApiVersion) ? "v21.0" : options.ApiVersion.Trim();
            using var req = new HttpRequestMessage(HttpMethod.Post,
                $"{GraphBase}{Uri.EscapeDataString(version)}/{Uri.EscapeDataString(options.PhoneNumberId)}/messages")
            { Content = JsonContent.Create(body) };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.AccessToken);
            var (status, json) = await ProviderHttp.SendJsonAsync(http, req, ct).ConfigureAwait(false);
            // Success needs both a 2xx status and a 'messages' array in the reply. A 2xx reply
            // without that array is reported as a failure.
            if (status is >= System.Net.HttpStatusCode.OK and < System.Net.HttpStatusCode.MultipleChoices
                && json?["messages"] is JsonArray)
                return NotificationSendResult.Success("whatsapp:ok");
            // The failure tag uses the API's error code when one is present and otherwise the HTTP
            // status, giving 'whatsapp:<code>' in either case. The text uses the error message or
            // falls back to 'HTTP <status>'.
            var code = ProviderHttp.Str(json?["error"]?["code"]);
            var detail = ProviderHttp.Str(json?["error"]?["message"]);
            return NotificationSendResult.Fail("whatsapp:" + (code.Length > 0 ? code : ((int)status).ToString(CultureInfo.InvariantCulture)),
                "WhatsApp: " + (detail.Length > 0 ? detail : $"HTTP {(int)status}"));
        }, ct);

    /// <summary>
    /// Leading '+' characters are stripped from the number and link previews are turned off. The
    /// body is capped at 4096 characters, so a 5000-character text becomes its first 4093
    /// characters followed by '...'.
    /// </summary>
    public Task<NotificationSendResult> SendTextAsync(string to, string text, CancellationToken ct) => PostAsync(new JsonObject
    {
        ["messaging_product"] = "whatsapp",
        ["recipient_type"] = "individual",
        ["to"] = to.TrimStart('+'),
        ["type"] = "text",
        ["text"] = new JsonObject
        {
            ["preview_url"] = false,
            ["body"] = text.Length > 4096 ? text[..4093] + "..." : text,
        },
    }, ct);

    public Task<NotificationSendResult> SendTemplateAsync(
        string to,
        string template,
        string language,
        IReadOnlyList<string> parameters,
        CancellationToken ct)
    {
        var tpl = new JsonObject
        {
            ["name"] = template,
            ["language"] = new JsonObject { ["code"] = language },
        };
        // Parameters are attached only when there are any. They go into a single body component in
        // list order, each capped at 1000 characters (997 plus '...').
        if (parameters.Count > 0)
        {
            var args = new JsonArray();
            foreach (var param in parameters)
                args.Add(new JsonObject
                {
                    ["type"] = "text",
                    ["text"] = param.Length > 1000 ? param[..997] + "..." : param,
                });
            tpl["components"] = new JsonArray(new JsonObject { ["type"] = "body", ["parameters"] = args });
        }

        return PostAsync(new JsonObject
        {
            ["messaging_product"] = "whatsapp",
            ["to"] = to.TrimStart('+'),
            ["type"] = "template",
            ["template"] = tpl,
        }, ct);
    }

    /// <summary>Picks free text inside the 24-hour window, otherwise the kind's template.</summary>
    public Task<NotificationSendResult> SendAsync(
        NotificationRecipient to,
        NotificationMessage message,
        DateTimeOffset nowUtc,
        CancellationToken ct)
    {
        // The recipient is in the window only if an inbound time is known and less than 24 hours
        // have passed. With a last inbound at 10:00, 09:59 the next day is in the window and 10:00
        // the next day is not.
        var inWindow = to.LastInboundAtUtc is { } at && nowUtc - at < ServiceWindow;
        // Unknown kinds map to an empty template name, which sends them down the text-or-fail
        // branch below.
        var template = message.Kind switch
        {
            "calendar-reminder" => options.ReminderTemplate,
            "vip-mail" => options.VipMailTemplate,
            "test" => options.TestTemplate,
            _ => string.Empty,
        };
        // Test messages skip free text even inside the window, so a test goes through the
        // configured template whenever one is set.
        if (inWindow && message.Kind != "test")
            return SendTextAsync(to.Address, message.PlainText, ct);
        // Without a template, in-window messages still go out as text. Out-of-window messages fail
        // with 'whatsapp:template-required' and no HTTP call is made.
        if (string.IsNullOrWhiteSpace(template))
            return inWindow
                ? SendTextAsync(to.Address, message.PlainText, ct)
                : Task.FromResult(NotificationSendResult.Fail("whatsapp:template-required",
                    "WhatsApp needs an approved template for messages outside the 24-hour window."));
        // 'hello_world' is sent with 'en_US' and no parameters. Any other template uses the
        // configured language and the message's TemplateParameters, or Title and Body when
        // TemplateParameters is null.
        var builtin = template == "hello_world";
        return SendTemplateAsync(to.Address, template.Trim(), builtin ? "en_US" : options.TemplateLanguage,
            builtin ? [] : message.TemplateParameters ?? [message.Title, message.Body], ct);
    }

    /// <summary>
    /// Parses the Cloud API's inbound webhook bodies into (from-number, message text, contact
    /// name) tuples. Servers verify Meta's X-Hub-Signature-256 before handing the body
    /// here.
    /// </summary>
    public static IReadOnlyList<(string From, string Text, string? Name)> ParseWebhook(JsonNode? root)
    {
        var messages = new List<(string From, string Text, string? Name)>();
        // Each level from entry to changes to messages is skipped when it is missing or not an
        // array, so an empty or unexpected body yields an empty list.
        if (root?["entry"] is not JsonArray entries) return messages;
        foreach (var entry in entries)
        {
            if (entry?["changes"] is not JsonArray changes) continue;
            foreach (var change in changes)
            {
                var value = change?["value"];
                // Only the first contact's profile name is read, and it is attached to every
                // message in the same change.
                var name = ProviderHttp.Str(value?["contacts"]?[0]?["profile"]?["name"]);
                if (value?["messages"] is not JsonArray inbound) continue;
                foreach (var item in inbound)
                {
                    var from = ProviderHttp.Str(item?["from"]);
                    var text = ProviderHttp.Str(item?["text"]?["body"]);
                    // Items without a sender are skipped, but the text may be empty. The sender is
                    // normalised to exactly one leading '+', so '4912' and '++4912' both become
                    // '+4912'.
                    if (from.Length > 0) messages.Add(("+" + from.TrimStart('+'), text, name));
                }
            }
        }

        return messages;
    }
}

/// <summary>
/// Bus adapter that reads the current time from the injected TimeProvider, so the service-window
/// choice follows whichever clock is supplied.
/// </summary>
public sealed class WhatsAppChannel(WhatsAppCloudClient client, TimeProvider time) : INotificationChannel
{
    public string Name => "whatsapp";

    public Task<NotificationSendResult> SendAsync(NotificationRecipient to, NotificationMessage message, CancellationToken ct)
        => client.SendAsync(to, message, time.GetUtcNow(), ct);
}
