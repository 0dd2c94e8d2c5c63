/*
 * Sends SMS and checks the credit balance through the ASPSMS JSON gateway, using an injected
 * HttpClient and options. SendAsync validates configuration, recipient and originator locally,
 * fits the text to the segment budget, posts credentials and message as JSON, then maps the HTTP
 * status and the gateway's StatusCode into a NotificationSendResult. CheckCreditsAsync posts only
 * the credentials and parses the returned balance. Both leave transport and JSON decoding to
 * ProviderHttp.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.Notifications;

/// JSON API client for ASPSMS (https://json.aspsms.com/). Status contract:
/// endpoints answer with POST and a JSON body. Credentials travel in the body
/// (the gateway's documented shape); the base URL is fixed. No bearer
/// token ever crosses the wire.
public sealed class AspSmsSender : ISmsSender
{
    public const string BaseUrl = "https://json.aspsms.com/";

    private readonly HttpClient http;
    private readonly AspSmsOptions cfg;

    public AspSmsSender(HttpClient http, AspSmsOptions options)
    {
        this.http = http;
        this.cfg = options;
    }

    public string Provider => "aspsms";
    /// <summary>
    /// Both UserKey and Password must be non-empty; otherwise both send and credit check return
    /// "disabled" before any request is built.
    /// </summary>
    public bool IsConfigured => cfg.UserKey.Length > 0 && cfg.Password.Length > 0;

    /// ASPSMS status codes (the subset the gateway contract names). Unknown
    /// codes are provider failures.
    public static string MapStatus(string code)
    {
        // Example: "5" gives "no-credits", "3" gives "auth", and "" or "99" fall through to
        // "provider". SendAsync only puts this category into the error text; the result code keeps
        // the raw "aspsms:" + code.
        return code switch
        {
            "1" => "ok",
            "3" or "8" or "9" or "25" => "auth",
            "5" => "no-credits",
            "10" or "29" or "30" => "originator",
            "20" => "recipient",
            "40" => "too-long",
            "2" or "6" or "7" or "24" => "temporary",
            _ => "provider",
        };
    }

    public Task<NotificationSendResult> SendAsync(string toE164, string text, CancellationToken ct)
    {
        return ProviderHttp.GuardAsync(async () =>
        {
            // These checks run before any HTTP call, so bad configuration or input yields a local
            // failure code instead of a gateway one.
            if (!IsConfigured)
                return NotificationSendResult.Fail("disabled", "SMS is not configured.");
            if (!PhoneNumbers.IsE164(toE164))
                return NotificationSendResult.Fail("recipient", "Invalid phone number.");
            string? originatorError = SmsText.ValidateOriginator(cfg.Originator);
            if (originatorError != null)
                return NotificationSendResult.Fail("originator", originatorError);
            string body = SmsText.Fit(text, cfg.MaxSegments, cfg.ForceGsm7Bit);
            // Segments are counted on the fitted body, not the original text, and this count is
            // what a success reports.
            int segments = SmsText.Measure(body).Item3;

            // The gateway echoes the client recipient id back; it is the only
            // per-recipient correlation the JSON API offers.
            string clientId = Guid.NewGuid().ToString("N")[..16];
            // Each recipient entry is "number:clientId"; clientId is the first 16 of the GUID's 32
            // hex digits. The originator is trimmed here even though validation saw the untrimmed
            // value.
            var payload = new JsonObject
            {
                ["UserName"] = cfg.UserKey,
                ["Password"] = cfg.Password,
                ["Originator"] = cfg.Originator.Trim(),
                ["Recipients"] = new JsonArray($"{toE164}:{clientId}"),
                ["MessageText"] = body,
                ["ForceGSM7bit"] = cfg.ForceGsm7Bit,
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "SendTextSMS")
            {
                Content = JsonContent.Create(payload),
            };
            (System.Net.HttpStatusCode status, JsonNode? body2) = await ProviderHttp.SendJsonAsync(http, request, ct).ConfigureAwait(false);
            // Any 5xx is "temporary" before the body is read; a 4xx that still carries JSON falls
            // through to the StatusCode check.
            if ((int)status >= 500)
                return NotificationSendResult.Fail("temporary", $"ASPSMS answered HTTP {(int)status}.");
            if (body2 == null)
                return NotificationSendResult.Fail("provider", $"ASPSMS answered HTTP {(int)status} without JSON.");

            string statusCode = ProviderHttp.Str(body2["StatusCode"]);
            string statusInfo = ProviderHttp.Str(body2["StatusInfo"]);
            // Example: StatusCode "5" with empty StatusInfo gives code "aspsms:5" and message
            // "ASPSMS: unknown error (no-credits)"; a missing StatusCode gives "aspsms:?".
            // Failures report zero segments.
            return statusCode == "1"
                ? NotificationSendResult.Success("aspsms:1", segments)
                : new NotificationSendResult(false, "aspsms:" + (statusCode.Length > 0 ? statusCode : "?"),
                    $"ASPSMS: {(statusInfo.Length > 0 ? statusInfo : "unknown error")} ({MapStatus(statusCode)})",
                    0);
        }, ct);
    }

    /// Live credit check via CheckCredits (credentials in body; the balance
    /// is returned in the JSON body).
    public async Task<SmsCreditsResult> CheckCreditsAsync(CancellationToken ct)
    {
        if (!IsConfigured)
            return new SmsCreditsResult(false, null, "disabled", "SMS is not configured.");
        try
        {
            var payload = new JsonObject { ["UserName"] = cfg.UserKey, ["Password"] = cfg.Password };
            using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "CheckCredits")
            {
                Content = JsonContent.Create(payload),
            };
            (System.Net.HttpStatusCode status, JsonNode? body) = await ProviderHttp.SendJsonAsync(http, request, ct).ConfigureAwait(false);
            if (body == null)
                return new SmsCreditsResult(false, null, "provider", $"ASPSMS answered HTTP {(int)status} without JSON.");
            string code = ProviderHttp.Str(body["StatusCode"]);
            // Unlike SendAsync there is no 5xx branch, and a missing StatusCode produces the bare
            // code "aspsms:".
            if (code != "1")
                return new SmsCreditsResult(false, null, "aspsms:" + code, "ASPSMS: " + ProviderHttp.Str(body["StatusInfo"]));
            // Invariant culture means "12.50" parses as 12.50 whatever the server locale; missing
            // or unparsable Credits still counts as success with a null balance.
            decimal? credits = decimal.TryParse(ProviderHttp.Str(body["Credits"]),
                System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal c) ? c : null;
            return new SmsCreditsResult(true, credits, "aspsms:1", null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation not requested by the caller's token is reported as a timeout; a
            // caller-requested cancellation propagates.
            return new SmsCreditsResult(false, null, "timeout", "The provider did not answer in time.");
        }
        catch (HttpRequestException)
        {
            return new SmsCreditsResult(false, null, "network", "The provider is not reachable.");
        }
    }
}
