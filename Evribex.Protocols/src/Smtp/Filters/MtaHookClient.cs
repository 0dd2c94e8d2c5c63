/*
 * Sends the state of an SMTP transaction to an external HTTP hook and turns the hook's JSON reply
 * into a filter verdict plus header, body and envelope edits. CallAsync checks the configured URL
 * and builds the JSON through BuildRequest. It signs the body with Sign when a secret is set,
 * posts it under a clamped timeout, reads the reply through ReadLimitedAsync and hands the parsed
 * JSON to ParseResponse, which fills the edits object created for that call. A bad URL, a
 * non-success status, a timeout or one of the caught exception types is turned into the configured
 * default action through FilterDefaults.OnFailure, with a short audit string, instead of being
 * thrown.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Evribex.Protocols.Smtp.Filters;

/// <summary>
/// Outbound MTA hook call, async over the shared <see cref="HttpClient"/>. Posts a JSON context at a
/// given stage and parses the JSON response into a verdict plus message edits.
/// </summary>
public sealed class MtaHookClient
{
    public const string SignatureHeader = "X-Evribex-Signature";
    public const string StageHeader = "X-Evribex-Hook-Stage";
    /// <summary>
    /// 16 MiB, the same limit that ReadLimitedAsync enforces with its own literal.
    /// </summary>
    public const int MaxResponseBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Compact output; these serialized bytes are exactly what gets posted and signed.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false
    };

    private readonly HttpClient _http;

    /// <summary>
    /// Any stage other than the four named ones, including any added later, is sent as "data".
    /// </summary>
    public static string StageName(SmtpFilterStage stage) => stage switch
    {
        SmtpFilterStage.Connect => "connect",
        SmtpFilterStage.Ehlo => "ehlo",
        SmtpFilterStage.MailFrom => "mail",
        SmtpFilterStage.RcptTo => "rcpt",
        _ => "data",
    };

    /// <summary>
    /// The HttpClient is shared and passed in, so this class never disposes it.
    /// </summary>
    public MtaHookClient(HttpClient http) => _http = http;

    /// <summary>The JSON context sent to the hook (client/server/envelope/message with lowercase keys).</summary>
    public static JsonObject BuildRequest(
        MtaHookConfig cfg, SmtpFilterStage stage, SmtpFilterContext ctx, string? currentRcpt, byte[]? message)
    {
        // An empty HELO is sent as JSON null rather than "", so the hook can tell that none was
        // given.
        var client = new JsonObject
        {
            ["ip"] = ctx.RemoteIp.ToString(),
            ["port"] = ctx.RemotePort,
            ["ptr"] = ctx.RemotePtr,
            ["helo"] = string.IsNullOrEmpty(ctx.Helo) ? null : ctx.Helo,
            ["activeConnections"] = ctx.ActiveConnections,
        };
        var root = new JsonObject
        {
            ["stage"] = StageName(stage),
            ["client"] = client,
            ["server"] = new JsonObject
            {
                ["name"] = ctx.ServerHostName,
                ["port"] = ctx.ServerPort,
                ["ip"] = ctx.ServerIp?.ToString(),
            },
            ["queue"] = string.IsNullOrEmpty(ctx.QueueId) ? null : new JsonObject { ["id"] = ctx.QueueId },
            ["protocol"] = new JsonObject { ["version"] = 1 },
        };

        if (!string.IsNullOrEmpty(ctx.AuthLogin))
            root["sasl"] = new JsonObject { ["login"] = ctx.AuthLogin, ["method"] = ctx.AuthMethod };
        if (ctx.IsTls)
            root["tls"] = new JsonObject
            {
                ["version"] = ctx.TlsVersion ?? "TLS",
                ["cipher"] = ctx.TlsCipher ?? string.Empty,
                ["cipherBits"] = ctx.TlsCipherBits,
            };

        // The stage, client, server, queue, auth and TLS data are nested under "context", while
        // "envelope" and "message" are added beside it at the top level.
        var context = new JsonObject { ["context"] = root };

        // This relies on the enum's declared order: every stage declared at or after MailFrom gets
        // an envelope.
        if (stage >= SmtpFilterStage.MailFrom)
        {
            var from = new JsonObject { ["address"] = ctx.MailFrom.Trim('<', '>') };
            if (ctx.MailParameters.Count > 0)
            {
                var parameters = new JsonObject();
                foreach (var (key, value) in ctx.MailParameters)
                    parameters[key.ToLowerInvariant()] = value.Length == 0 ? true : value;   // flags as bool true
                from["parameters"] = parameters;
            }
            var recipients = new JsonArray();
            foreach (var rcpt in ctx.Recipients)
                recipients.Add(new JsonObject { ["address"] = rcpt });
            // At RCPT time the recipient under test is appended after those already accepted, so
            // the hook sees the full list that would result.
            if (stage == SmtpFilterStage.RcptTo && currentRcpt is not null)
                recipients.Add(new JsonObject { ["address"] = currentRcpt });
            context["envelope"] = new JsonObject { ["from"] = from, ["to"] = recipients };
        }

        if (stage == SmtpFilterStage.Data && message is not null)
        {
            // The body part of the split is discarded; headers are always sent as [name, rawValue]
            // pairs.
            var (headers, _) = SmtpMessageEditor.Split(message);
            var headerArray = new JsonArray();
            foreach (var header in headers)
                headerArray.Add(new JsonArray { header.Name, header.RawValue });
            var msg = new JsonObject { ["headers"] = headerArray, ["size"] = message.Length };
            // Contents are included only when the whole message fits the limit, and a negative
            // limit counts as 0. With MaxMessageBytes 1000, a 1200-byte message sends only headers
            // and size. Bytes that are not valid UTF-8 are decoded lossily.
            if (cfg.IncludeMessage && message.Length <= Math.Max(0, cfg.MaxMessageBytes))
                msg["contents"] = System.Text.Encoding.UTF8.GetString(message);
            context["message"] = msg;
        }

        return context;
    }

    /// <summary>HMAC-SHA256 signature over the request body, for <c>hmac_secret</c>.</summary>
    public static string Sign(string secret, byte[] body)
        => "sha256=" + Convert.ToHexStringLower(
            System.Security.Cryptography.HMACSHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret), body));

    /// <summary>Calls the hook once and returns the verdict plus any requested edits.</summary>
    public async Task<(SmtpFilterVerdict Verdict, SmtpMessageEdits Edits, string Audit)> CallAsync(
        MtaHookConfig cfg, SmtpFilterStage stage, SmtpFilterContext ctx,
        string? currentRcpt, byte[]? message, CancellationToken ct)
    {
        var edits = new SmtpMessageEdits();

        // Relative URLs and schemes other than http or https fail before any network call.
        if (!Uri.TryCreate(cfg.Url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return (FilterDefaults.OnFailure(cfg.DefaultAction, cfg.Name, "invalid URL"), edits, "invalid URL");
        }

        // The body is serialized once, so the HMAC covers the exact bytes that are posted.
        var body = JsonSerializer.SerializeToUtf8Bytes(BuildRequest(cfg, stage, ctx, currentRcpt, message), Json);
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        request.Headers.TryAddWithoutValidation(StageHeader, StageName(stage));
        // The custom auth header is added only when its name is not blank and its value is not
        // empty.
        if (!string.IsNullOrWhiteSpace(cfg.AuthHeaderName) && !string.IsNullOrEmpty(cfg.AuthHeaderValue))
            request.Headers.TryAddWithoutValidation(cfg.AuthHeaderName.Trim(), cfg.AuthHeaderValue);
        if (!string.IsNullOrEmpty(cfg.HmacSecret))
            request.Headers.TryAddWithoutValidation(SignatureHeader, Sign(cfg.HmacSecret, body));

        // The linked source ends the call either on caller cancellation or on timeout. The clamp
        // turns 0 into 1 s and 900 into 300 s.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(cfg.TimeoutSeconds, 1, 300)));

        try
        {
            // ResponseHeadersRead means the body is streamed afterwards, and the same timeout
            // token also bounds that read.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                    timeoutCts.Token)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var reason = $"HTTP {(int)response.StatusCode}";
                return (FilterDefaults.OnFailure(cfg.DefaultAction, cfg.Name, reason), edits, reason);
            }

            var bytes = await ReadLimitedAsync(response.Content, timeoutCts.Token).ConfigureAwait(false);
            // A success status with an empty body counts as accept, with no edits.
            if (bytes.Length == 0)
                return (SmtpFilterVerdict.Continue, edits, "empty response (accept)");

            // A literal JSON null parses to null, fails the object check in ParseResponse and
            // surfaces as FormatException.
            var node = JsonNode.Parse(bytes);
            var verdict = ParseResponse(node!, cfg.Name, edits);
            return (verdict, edits, $"action={verdict.Action.ToString().ToLowerInvariant()}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only timeout cancellation lands here; cancellation by the caller's own token
            // propagates to the caller.
            return (FilterDefaults.OnFailure(cfg.DefaultAction, cfg.Name, "timeout"), edits, "timeout");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException
            or IOException or FormatException)
        {
            // The audit text keeps the exception message, while the failure verdict gets only the
            // type name.
            return (FilterDefaults.OnFailure(cfg.DefaultAction, cfg.Name, ex.GetType().Name),
                edits, ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Reads the response body with a 16&nbsp;MiB safety cap.</summary>
    private static async Task<byte[]> ReadLimitedAsync(HttpContent content, CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buf = new byte[16 * 1024];
        int n;
        // The size check runs after each chunk is written, so up to one 16 KiB chunk beyond the
        // cap can be buffered before the throw.
        while ((n = await stream.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            ms.Write(buf, 0, n);
            // Exactly 16 MiB is accepted; one more byte throws, and CallAsync catches that as a
            // failure.
            if (ms.Length > 16 * 1024 * 1024)
                throw new InvalidOperationException("Hook response too large.");
        }
        return ms.ToArray();
    }

    /// <summary>Parses the JSON response into a verdict and fills <paramref name="edits"/>.</summary>
    public static SmtpFilterVerdict ParseResponse(JsonNode node, string source, SmtpMessageEdits edits)
    {
        if (node is not JsonObject root) throw new FormatException("Hook response is not a JSON object.");

        // A missing action means accept, and " Reject " is normalized to "reject".
        var action = (root["action"]?.GetValue<string>() ?? "accept").Trim().ToLowerInvariant();
        int? status = null;
        string? enhanced = null, message = null;
        var disconnect = false;
        if (root["response"] is JsonObject responseObj)
        {
            // A status that is missing or not an integer leaves status null, which later selects
            // the defaults.
            if (responseObj["status"] is JsonValue sv && sv.TryGetValue<int>(out var sInt)) status = sInt;
            // The camelCase key takes precedence over the snake_case one when both are present.
            enhanced = (responseObj["enhancedStatus"] ?? responseObj["enhanced_status"])?.GetValue<string>();
            message = responseObj["message"]?.GetValue<string>();
            // Disconnect is set only by a JSON boolean true.
            disconnect = responseObj["disconnect"] is JsonValue dv && dv.TryGetValue<bool>(out var d) && d;
        }

        if (root["modifications"] is JsonArray mods)
        {
            // Array entries that are not objects are skipped silently.
            foreach (var modNode in mods.OfType<JsonObject>())
            {
                var type = modNode["type"]?.GetValue<string>() ?? string.Empty;
                var name = modNode["name"]?.GetValue<string>() ?? string.Empty;
                var value = modNode["value"]?.GetValue<string>() ?? string.Empty;
                var index = modNode["index"] is JsonValue iv && iv.TryGetValue<int>(out var i) ? i : 0;
                switch (type)
                {
                    case "addHeader":
                        edits.Headers.Add(new HeaderEdit(HeaderEditKind.Add, name, value, 0));
                        break;
                    case "insertHeader":
                        edits.Headers.Add(new HeaderEdit(HeaderEditKind.Insert, name, value, index));
                        break;
                    case "changeHeader":
                        // Change and delete use 1-based indexes, with a floor of 1, so a missing
                        // index targets the first occurrence. Insert keeps 0.
                        edits.Headers.Add(new HeaderEdit(HeaderEditKind.Change, name, value, Math.Max(1, index)));
                        break;
                    case "deleteHeader":
                        edits.Headers.Add(new HeaderEdit(HeaderEditKind.Delete, name, string.Empty, Math.Max(1, index)));
                        break;
                    case "replaceContents":
                        // Line endings are normalized to CRLF: "a\nb\r\nc" becomes "a\r\nb\r\nc".
                        // Collapsing CRLF to LF first keeps existing CRLFs from becoming CR CR LF.
                        edits.ReplacementMessage = System.Text.Encoding.UTF8.GetBytes(
                            value.Replace("\r\n", "\n").Replace("\n", "\r\n"));
                        break;
                    case "addRecipient":
                        // Blank addresses are dropped for additions, but deletions are recorded as
                        // given after trimming.
                        if (value.Trim('<', '>').Length > 0)
                            edits.AddRecipients.Add(value.Trim('<', '>'));
                        break;
                    case "deleteRecipient":
                        edits.DeleteRecipients.Add(value.Trim('<', '>'));
                        break;
                    case "changeFrom":
                        edits.ChangeFrom = value.Trim('<', '>');
                        break;
                    // unknown modification types are ignored
                }
            }
        }

        // With accept and status 550 the result is Reject 550, with 451 it is TempFail 451, and
        // with 250 it is Continue with the response fields dropped. Reject with 421 becomes
        // TempFail 421 and defaults to 550 when no status is given. Tempfail replaces any status
        // outside 4xx with 451. An unknown action throws FormatException, which CallAsync converts
        // into the default action.
        return action switch
        {
            "accept" or "continue" => status is >= 400 and < 600
                ? new SmtpFilterVerdict(
                    status >= 500 ? SmtpFilterAction.Reject : SmtpFilterAction.TempFail,
                    status, enhanced, message, disconnect, source)
                : new SmtpFilterVerdict(SmtpFilterAction.Continue, null, null, null, false, source),
            "reject" => new SmtpFilterVerdict(
                status is >= 400 and < 500 ? SmtpFilterAction.TempFail : SmtpFilterAction.Reject,
                status ?? 550,
                enhanced, message, disconnect, source),
            "tempfail" => new SmtpFilterVerdict(
                SmtpFilterAction.TempFail, status is >= 400 and < 500 ? status : 451,
                enhanced, message, disconnect, source),
            "discard" => new SmtpFilterVerdict(SmtpFilterAction.Discard, null, null, null, false, source),
            "quarantine" => new SmtpFilterVerdict(
                SmtpFilterAction.Quarantine, null, null, null, false, source, message ?? source ?? "hook"),
            _ => throw new FormatException("Unknown hook action '" + action + "'."),
        };
    }

    /// <summary>
    /// Formats milliseconds as a whole number in invariant culture, so 12.6 gives "13".
    /// </summary>
    internal static string Format(double ms) => ms.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
}
