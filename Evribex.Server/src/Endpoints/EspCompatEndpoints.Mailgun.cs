/*
 * Accepts a Mailgun-style form post and turns it into one or more transactional sends. Two local
 * helpers read the form: One for trimmed single values and Addresses for split address lists.
 * Prefixed keys become headers, metadata, tags, schedule, tracking and template variables. The Dto
 * local function builds the same request for every unit, so per-recipient messages share body,
 * attachments and options and differ only in recipients and substitutions. Units go out in order
 * through the shared transactional path, and the reply wraps the first send id in a message-id
 * form.
 */
using System.Globalization;
using Microsoft.Extensions.Primitives;
using Evribex.Protocols.Delivery;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static partial class EspCompatEndpoints
{
    /// <summary>
    /// Mailgun Messages API (POST /v3/{domain}/messages, form data): from, to, cc, bcc, subject,
    /// text, html, template with t:variables, attachment/inline files, o:tag, o:deliverytime,
    /// o:tracking-opens/-clicks, h:* headers and v:* user variables. With recipient-variables every
    /// To recipient gets its own message, its %recipient.name% placeholders filled from its entry;
    /// the first failing send ends the request.
    /// </summary>
    private static async Task<IResult> HandleMailgunSendAsync(string domain, HttpContext http, CancellationToken ct)
    {
        // Authorization failures are returned in the Mailgun error shape, not the native one.
        var (caller, status, _, message) = await AuthorizeCompatAsync(http, false, ct).ConfigureAwait(false);
        if (caller is null) return MailgunError(status, message);
        if (!http.Request.HasFormContentType)
            return MailgunError(400, "Expected multipart/form-data or application/x-www-form-urlencoded.");

        var form = await http.Request.ReadFormAsync(ct).ConfigureAwait(false);
        // Missing, empty and whitespace-only values all read as null, and repeated values are
        // joined with commas by StringValues.ToString.
        string? One(string key) => form.TryGetValue(key, out var v) && !StringValues.IsNullOrEmpty(v) && !string.IsNullOrWhiteSpace(v.ToString())
            ? v.ToString().Trim() : null;
        // Each field value is split as an RFC 5322 list, so "a@x, b@y" in one field and two
        // separate to fields both give two entries.
        List<string> Addresses(string key) => form.TryGetValue(key, out var v)
            ? v.SelectMany(SplitRfc5322AddressList).ToList() : new List<string>();

        var from = One("from");
        if (from is null) return MailgunError(400, "from parameter is missing");
        var to = Addresses("to");
        if (to.Count == 0) return MailgunError(400, "to parameter is missing");
        var cc = Addresses("cc");
        var bcc = Addresses("bcc");
        var text = One("text");
        var html = One("html");
        var template = One("template");
        if (text is null && html is null && template is null)
            return MailgunError(400, "Need at least one of 'text', 'html' or 'template' parameters specified");

        var attachments = new List<SendAttachmentDto>();
        // Attachment and inline files are both read fully into memory and base64-encoded; nothing
        // here tells them apart.
        foreach (var file in form.Files.Where(f => f.Name is "attachment" or "inline"))
        {
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms, ct).ConfigureAwait(false);
            attachments.Add(new SendAttachmentDto(file.FileName, string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType,
                Convert.ToBase64String(ms.ToArray())));
        }

        Dictionary<string, string>? headers = null;
        Dictionary<string, string>? metadata = null;
        // Header names are matched case-insensitively and metadata keys case-sensitively; a bare
        // "h:" or "v:" key is skipped.
        foreach (var (key, value) in form)
        {
            if (key.StartsWith("h:", StringComparison.Ordinal) && key.Length > 2)
                (headers ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))[key[2..]] = value.ToString();
            else if (key.StartsWith("v:", StringComparison.Ordinal) && key.Length > 2)
                (metadata ??= new Dictionary<string, string>(StringComparer.Ordinal))[key[2..]] = value.ToString();
        }

        // Each tag is sanitized, empty results are dropped, and at most the first ten are kept.
        var tags = form.TryGetValue("o:tag", out var tagValues)
            ? tagValues.Select(t => SmtpTransactionalRelayBridgeService.SanitizeTagCandidate(t ?? string.Empty)).Where(t => t.Length > 0).Take(10).ToList()
            : new List<string>();

        DateTimeOffset? scheduledUtc = null;
        var deliveryTime = One("o:deliverytime");
        if (deliveryTime is not null && !TryParseFlexibleSchedule(deliveryTime, out scheduledUtc))
            return MailgunError(400, $"Invalid o:deliverytime '{deliveryTime}'.");

        // o:tracking-opens takes precedence over o:tracking. For clicks, true maps to "all" and
        // false to "none", while a null parse result stays null.
        var trackOpens = ParseMailgunBool(One("o:tracking-opens") ?? One("o:tracking"));
        var trackClicks = ParseMailgunBool(One("o:tracking-clicks")) is { } clicks ? (clicks ? "all" : "none") : null;

        Dictionary<string, object>? variables = null;
        if (One("t:variables") is { } templateVariables)
        {
            variables = TryParseJsonObjectDictionary(templateVariables);
            if (variables is null) return MailgunError(400, "t:variables must be a JSON object.");
        }

        Dictionary<string, Dictionary<string, string>>? recipientVariables = null;
        if (One("recipient-variables") is { } rawRecipientVariables)
        {
            // Only a JsonException from the parser becomes a 400 here.
            try { recipientVariables = ParseMailgunRecipientVariables(rawRecipientVariables); }
            catch (System.Text.Json.JsonException) { return MailgunError(400, "recipient-variables must be valid JSON."); }
        }

        TransactionalSendRequestDto Dto(IReadOnlyList<string> recipients) => new(
            from,
            recipients,
            Cc: cc.Count > 0 ? cc : null,
            Bcc: bcc.Count > 0 ? bcc : null,
            Subject: One("subject") ?? string.Empty,
            Html: html,
            Text: text,
            Attachments: attachments.Count > 0 ? attachments : null,
            Headers: headers,
            Tags: tags.Count > 0 ? tags : null,
            Metadata: metadata,
            ScheduledAtUtc: scheduledUtc,
            TemplateSlug: template,
            Variables: variables,
            TrackOpens: trackOpens,
            TrackClicks: trackClicks);

        // Without recipient variables the whole message goes out once; with them, once per To.
        var units = recipientVariables is null
            ? new List<(IReadOnlyList<string> Recipients, IReadOnlyDictionary<string, string>? Substitutions)> { (to, null) }
            : to.Select(r => ((IReadOnlyList<string>)new[] { r },
                recipientVariables.TryGetValue(MailDeliveryPipeline.ExtractBareEmail(r).ToLowerInvariant(), out var vars)
                    ? (IReadOnlyDictionary<string, string>?)vars.ToDictionary(kv => $"%recipient.{kv.Key}%", kv => kv.Value, StringComparer.Ordinal)
                    : null)).ToList();

        // The recipient variables for a unit are looked up by the lowercased bare address, and
        // each entry becomes a %recipient.name% placeholder applied after rendering. A To
        // recipient without an entry is still sent, with no substitutions, and cc and bcc are
        // copied onto every unit.
        Guid? firstSendId = null;
        foreach (var (recipients, substitutions) in units)
        {
            var outcome = await TransactionalSendEndpoints.ExecuteSingleUnitAsync(
                http.RequestServices, caller.Key, caller.OwnerId, caller.SendKeyId, Dto(recipients), null, ct,
                postRenderSubstitutions: substitutions).ConfigureAwait(false);
            // Copied from each unit's outcome, so a throttled unit's wait reaches the client even
            // when that unit ends the request.
            if (outcome.RetryAfterSeconds is { } retry)
                http.Response.Headers["Retry-After"] = retry.ToString(CultureInfo.InvariantCulture);
            // Units already sent stay queued, and the error describes only the failing unit.
            if (!outcome.Succeeded)
                return MailgunError(outcome.HttpStatus, outcome.ErrorMessage ?? "Send failed.");
            // Only the first send id that is present is kept for the reply.
            firstSendId ??= outcome.Delivery?.SendId;
        }

        // The id wraps the send id as 32 hex digits at the requested domain, inside angle
        // brackets.
        return Results.Ok(new { id = $"<{(firstSendId ?? Guid.Empty):N}@{domain}>", message = "Queued. Thank you." });
    }

    /// <summary>"Name" &lt;address&gt; in RFC 5322 form when a display name is given, else the bare address.</summary>
    private static string FormatEmailWithName(string email, string? name) =>
        string.IsNullOrWhiteSpace(name) ? email.Trim() : new MimeKit.MailboxAddress(name.Trim(), email.Trim()).ToString();
}
