using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.Notifications;

/// Tiny Bot API client: sendMessage, getUpdates (long poll) and webhook
/// management. The bot TOKEN is part of the URL path — the HttpClient that
/// calls it must never be exposed through admin diagnostics.
public sealed class TelegramBotClient
{
    public const string ApiBase = "https://api.telegram.org/bot";

    private readonly HttpClient http;
    private readonly string botToken;

    public TelegramBotClient(HttpClient http, string botToken)
    {
        this.http = http;
        this.botToken = botToken;
    }

    /// Returns the configured bot's username (for link-token construction).
    public async Task<(bool ok, string username, string error)> GetMeAsync(CancellationToken ct)
    {
        (bool ok, JsonNode? result, string error) = await CallAsync("getMe", null, ct).ConfigureAwait(false);
        return ok ? (true, ProviderHttp.Str(result?["username"]), string.Empty) : (false, string.Empty, error);
    }

    /// Chat ids serialise as JSON numbers; arrays can hold the same 64-bit
    /// range. ChatId is a string end to end (storage, validation, egress) —
    /// nothing here may narrow it to int. The reply text is clamped to
    /// the Bot API's 4096-char limit.
    public Task<NotificationSendResult> SendMessageAsync(string chatId, string text, CancellationToken ct)
    {
        return ProviderHttp.GuardAsync(async () =>
        {
            // 4093 characters plus "..." is exactly 4096. A 5000-char text becomes its first 4093
            // chars followed by "...". Length counts UTF-16 code units.
            string body = text.Length > 4096 ? text[..4093] + "..." : text;
            (bool ok, JsonNode? result, string error) = await CallAsync("sendMessage", new JsonObject
            {
                ["chat_id"] = chatId,
                ["text"] = body,
                ["disable_web_page_preview"] = true,
            }, ct).ConfigureAwait(false);
            // Telegram has no segment notion, so success reports 0.
            return ok ? NotificationSendResult.Success("telegram:ok", 0)
                : NotificationSendResult.Fail("telegram:error", error);
        }, ct);
    }

    /// One long-poll step. `timeoutSeconds` is the Bot API long-poll window;
    /// only message updates are requested.
    public async Task<(bool ok, IReadOnlyList<JsonNode> updates, string error)> GetUpdatesAsync(long offset, int timeoutSeconds, CancellationToken ct)
    {
        (bool ok, JsonNode? result, string error) = await CallAsync("getUpdates", new JsonObject
        {
            ["offset"] = offset,
            ["timeout"] = timeoutSeconds,
            ["allowed_updates"] = new JsonArray("message"),
        }, ct, TimeSpan.FromSeconds(timeoutSeconds + 15)).ConfigureAwait(false);
        // The HTTP timeout is timeoutSeconds + 15 (e.g. 30 → 45 s). This lets the server's empty
        // reply at the end of the poll window arrive before the client gives up.
        if (!ok) return (false, new List<JsonNode>(), error);
        // Null entries are dropped. A result that is not an array yields an empty list but still
        // counts as ok.
        var list = result is JsonArray arr ? arr.Where(n => n != null).Select(n => n!).ToList() : new List<JsonNode>();
        return (true, list, string.Empty);
    }

    /// <summary>
    /// Registering a webhook drops pending updates, so nothing queued before registration is
    /// delivered.
    /// </summary>
    public async Task<(bool ok, string error)> SetWebhookAsync(string url, string secretToken, CancellationToken ct)
    {
        (bool ok, _, string error) = await CallAsync("setWebhook", new JsonObject
        {
            ["url"] = url,
            ["secret_token"] = secretToken,
            ["allowed_updates"] = new JsonArray("message"),
            ["drop_pending_updates"] = true,
        }, ct).ConfigureAwait(false);
        return (ok, error);
    }

    public async Task<(bool ok, string error)> DeleteWebhookAsync(CancellationToken ct)
    {
        (bool ok, _, string error) = await CallAsync("deleteWebhook", new JsonObject { ["drop_pending_updates"] = false }, ct).ConfigureAwait(false);
        return (ok, error);
    }

    /// Pure update parser, exposed so the inbound dispatch path is testable
    /// without a network. Returns chat id as a string (64-bit safe end to
    /// end). Updates without a chat id yield a null chat id.
    public static (long updateId, string? chatId, string text, string? fromUsername) ParseUpdate(JsonNode update)
    {
        // A missing or non-integer update_id yields 0.
        long id = update["update_id"] is JsonValue v && v.TryGetValue<long>(out long l) ? l : 0L;
        JsonNode? message = update["message"];
        JsonNode? chatIdNode = message?["chat"]?["id"];
        string? chat = chatIdNode != null ? ProviderHttp.Str(chatIdNode) : null;
        string text = ProviderHttp.Str(message?["text"]);
        JsonNode? from = message?["from"];
        string username = ProviderHttp.Str(from?["username"]);
        // first_name is used when username yields an empty string.
        if (username.Length == 0) username = ProviderHttp.Str(from?["first_name"]);
        return (id, chat, text, username);
    }

    private async Task<(bool ok, JsonNode? result, string error)> CallAsync(string method, JsonObject? args, CancellationToken ct, TimeSpan? timeout = null)
    {
        // The URL carries the bot token. Error strings built below use only the status code or
        // Telegram's description, never the URL.
        using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + botToken + "/" + method)
        {
            Content = JsonContent.Create(args ?? new JsonObject()),
        };
        (System.Net.HttpStatusCode status, JsonNode? body) = await ProviderHttp.SendJsonAsync(http, req, ct, timeout).ConfigureAwait(false);
        if (body == null) return (false, null, $"Telegram answered HTTP {(int)status}.");
        // Only a JSON boolean true counts as success. A missing field, or "true" as a string, is a
        // failure.
        if ((body["ok"] is JsonValue okv && okv.TryGetValue<bool>(out bool ok)) && ok)
            return (true, body["result"], string.Empty);
        return (false, null, "Telegram: " + ProviderHttp.Str(body["description"]));
    }
}
