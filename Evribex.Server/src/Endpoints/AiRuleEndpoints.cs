/*
 * Maps the HTTP endpoints for AI conditions in mail rules. A user can read the AI info for their
 * own scope and test a condition against a stored message they may read. A server admin can test a
 * condition against a message described entirely in the request. Each handler authenticates first
 * and returns 401 when there is no principal. The test handlers then validate the condition with
 * TryBuildQuery before doing any store or AI work, and shape the resolver's result through ToJson.
 * RulesDenyReasonAsync gives a refusal reason for rule sets that contain enabled AI conditions.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Sieve;
using Evribex.Sieve.Models;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Security.Auth;

namespace Evribex.Server.Endpoints;

public static class AiRuleEndpoints
{
    public static void MapAiRuleEndpoints(this IEndpointRouteBuilder app)
    {
        // Auskunft über die KI in Regeln für den Bereich des angemeldeten Nutzers.
        var group = app.MapGroup("/api/mail/rules");

        // Takes no request body; the scope comes only from the principal's tenant and the domain
        // of its name.
        group.MapGet("/ai-info", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, AiSieveRuleResolver ai, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            var info = await ai.GetInfoAsync(ScopeOf(p), ct);
            return Results.Ok(info);
        });

        // Eine KI-Bedingung wird gegen eine gespeicherte Nachricht geprüft.
        // Zurückgeliefert wird das Ergebnis der Prüfung.
        group.MapPost("/ai-test", async (AiRuleTestRequestDto req, HttpContext http, IMailStore store,
            IBlobStore blobStore, WebAuthnAndStepUpService auth, SharingService sharing,
            AiSieveRuleResolver ai, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            // Validating the condition first means a malformed condition gets a 400 without any
            // message lookup or blob read.
            if (!TryBuildQuery(req, out var query, out var qerr))
                return Results.BadRequest(new { error = "INVALID_AI_CONDITION", message = qerr });

            if (req.MessageId is not { } messageId)
                return Results.BadRequest(new { error = "MESSAGE_REQUIRED", message = "Bitte eine Nachricht auswählen." });

            // A missing message gives 404 before the access check, and the access check runs
            // before any content is read.
            var meta = await store.GetMessageByIdAsync(messageId, ct);
            if (meta is null) return Results.NotFound();

            // Nur Nachrichten, die der Nutzer lesen darf.
            var deny = await MailboxAccessGuard.DenyAsync(sharing, store, p, meta.PrincipalId, meta.MailboxId,
                SharePermissions.ReadMail, ct);
            // The guard returns a ready-made result, such as a denial, which is passed back
            // unchanged.
            if (deny is not null) return deny;

            // The raw message is addressed by the SHA-256 hex stored in its metadata, so a missing
            // blob also gives 404.
            var blob = await blobStore.OpenReadAsync(meta.BlobSha256Hex, ct);
            if (blob is null) return Results.NotFound();
            // The discard declaration only ties the blob's disposal to the end of the handler.
            await using var _ = blob;
            // The message is buffered in memory so that MimeKit can parse it and its full byte
            // length is known for the context.
            using var buf = new MemoryStream();
            await blob.CopyToAsync(buf, ct);
            // CopyToAsync leaves the buffer at its end, and without this reset LoadAsync would
            // start reading there.
            buf.Position = 0;
            var mime = await MimeKit.MimeMessage.LoadAsync(buf, ct);

            // Derselbe Kontext wie bei der Zustellung, mit dem Nutzer als Empfänger.
            var from = mime.From.Mailboxes.FirstOrDefault()?.Address ?? string.Empty;
            // buf.Length is the size of the raw message, and p.Name stands in as the envelope
            // recipient.
            var ctx = MailDeliveryPipeline.BuildSieveContext(from, p.Name, mime, buf.Length, p);

            var result = await ai.TestAsync(query, ctx, adminTest: false, ct);
            return Results.Ok(ToJson(result));
        });

        var adminGroup = app.MapGroup("/api/admin/spamguard/ai-rules");

        // Eine Bedingung an einer im Formular beschriebenen Nachricht prüfen,
        // ohne dass die Bedingung gespeichert ist.
        adminGroup.MapPost("/test", async (AiRuleTestRequestDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, AiSieveRuleResolver ai, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // A non-admin gets a 403 with a JSON error body that names the required role.
            if (!AdminRoles.IsServerAdmin(p))
                return Results.Json(new { error = "FORBIDDEN",
                    message = $"Requires {AdminRole.ServerAdmin} privileges." }, statusCode: StatusCodes.Status403Forbidden);

            if (!TryBuildQuery(req, out var query, out var qerr))
                return Results.BadRequest(new { error = "INVALID_AI_CONDITION", message = qerr });

            // Der Absender kommt aus dem Formular, der Empfänger ist der angemeldete
            // Admin — eine Vorschau auf eine Nachricht, die es (noch) nicht gibt.
            var from = (req.From ?? string.Empty).Trim();
            var ctx = new SieveMessageContext
            {
                EnvelopeFrom = from,
                EnvelopeTo = p.Name,
                Headers = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
                {
                    ["From"] = new[] { from },
                    ["Subject"] = new[] { (req.Subject ?? string.Empty).Trim() },
                },
                BodyText = req.Body ?? string.Empty,
                AttachmentNames = (req.AttachmentNames ?? Array.Empty<string>())
                                  .Where(a => !string.IsNullOrWhiteSpace(a))
                                  .Select(a => a.Trim()).Take(50).ToArray(),
                HasAttachments = req.AttachmentNames is { Count: > 0 },
            };

            var result = await ai.TestAsync(query, ctx, adminTest: true, ct);
            return Results.Ok(ToJson(result));
        });
    }

    // Bereich der KI: Mandant und Domäne des Nutzers.
    private static SieveAiScope ScopeOf(Evribex.Core.Domain.Principal p) =>
        new(p.TenantId, SieveAiExtension.DomainOf(p.Name), false);

    /// <summary>
    /// Der Grund, warum aktivierte Regeln mit KI-Bedingung nicht gespeichert
    /// werden dürfen, oder null, wenn nichts dagegen spricht.
    /// </summary>
    public static async Task<string?> RulesDenyReasonAsync(
        HttpContext http, Evribex.Core.Domain.Principal p,
        IReadOnlyList<VisualRule>? rules, CancellationToken ct)
    {
        // A null list counts as empty and disabled rules are ignored, so both cases return null
        // without resolving any service.
        var hasAi = (rules ?? Array.Empty<VisualRule>()).Any(r => r.Enabled
            && r.Conditions.Any(c => c.Field == VisualField.Ai));
        if (!hasAi) return null;

        // When the resolver is not registered in the container, a fixed message is returned
        // instead of throwing.
        var resolver = http.RequestServices.GetService<AiSieveRuleResolver>();
        if (resolver is null) return "KI in Regeln ist auf diesem Server nicht verfügbar.";
        var reason = await resolver.DenyReasonAsync(ScopeOf(p), ct);
        // The resolver's own reason is wrapped in a sentence; a null reason means saving is
        // allowed.
        return reason is null ? null : $"KI in Regeln ist nicht verfügbar: {reason}.";
    }

    // Kategorien haben Vorrang vor einer Freitext-Frage.
    public static bool TryBuildQuery(AiRuleTestRequestDto req, out SieveAiQuery query, out string? error)
    {
        query = null!;
        error = null;
        // A given confidence is clamped to 0..100, so 150 becomes 100 and -5 becomes 0; when none
        // is given, null is passed on.
        var min = req.Confidence is { } cc ? (int?)Math.Clamp(cc, 0, 100) : null;

        // Entries are trimmed and blanks dropped, then duplicates are removed case-insensitively,
        // keeping the first spelling.
        var cats = (req.Categories ?? Array.Empty<string>()).Select(x => (x ?? string.Empty).Trim())
            .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (cats.Count > 0)
        {
            // The limits count distinct entries, so ["Spam", "spam", "Ads"] counts as 2 and
            // passes.
            if (cats.Count < 2 || cats.Count > 20)
            { error = "Bitte 2 bis 20 Kategorien angeben."; return false; }
            if (cats.Any(x => x.Length > 60))
            { error = "Eine Kategorie darf höchstens 60 Zeichen haben."; return false; }
            // The expected category is matched case-insensitively but stored in the list's
            // spelling, so "ads" becomes "Ads".
            var expected = cats.FirstOrDefault(x => x.Equals((req.Expected ?? string.Empty).Trim(),
                StringComparison.OrdinalIgnoreCase));
            if (expected is null) { error = "Die erwartete Kategorie muss in der Liste stehen."; return false; }
            query = new SieveAiQuery(null, cats, new[] { expected }, min);
            return true;
        }

        // The question path is only reached when no non-blank category was sent.
        var question = (req.Question ?? string.Empty).Trim();
        if (question.Length == 0 || question.Length > 500)
        { error = "Bitte eine Frage mit höchstens 500 Zeichen angeben."; return false; }
        query = new SieveAiQuery(question, Array.Empty<string>(), Array.Empty<string>(), min);
        return true;
    }

    /// <summary>
    /// Confidences are fractions turned into rounded percentages, so 0.876 becomes 88.
    /// </summary>
    private static object ToJson(AiRuleTestResult r) => new
    {
        // Ob die Regel mit dieser Antwort greifen würde.
        matched = r.Matched,
        answered = r.Decision.Answered,
        yes = r.Decision.Yes,
        label = r.Decision.Label,
        confidencePercent = Math.Round(r.Decision.Confidence * 100),
        // Die Grenze, die ohne einen eigenen Wert gilt.
        defaultMinPercent = Math.Round(r.Decision.DefaultMinConfidence * 100),
        detail = r.Decision.Detail,
        provider = r.Provider,
        cloud = r.IsCloud,
        sentMetadata = r.SentFields,
        excerpt = r.Excerpt,
        durationMs = r.DurationMs,
    };
}
