/*
 * Exposes authenticated HTTP routes under /api/esp for reading, creating and updating ESP
 * audiences and campaigns, reading campaign stats, and activating, sending or scheduling
 * campaigns. Read routes query IMailStore directly and return anonymous projections, so each
 * handler's object initializer fixes the JSON fields the client sees. Write routes first check
 * required fields and normalise the request, then pass an entity to EspAudienceAndCampaignService
 * and turn its ArgumentException into a 400. The activate and send routes use the service's
 * (result, error) tuples, where a non-null error becomes a 400 message.
 */
using Evribex.Core.Abstractions;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using System.Security.Claims;

namespace Evribex.Server.Endpoints;

/// <summary>
/// API for ESP audiences and campaigns (requires auth).
/// </summary>
public static class EspAudienceEndpoints
{
    /// <summary>Map audience and campaign routes.</summary>
    public static void MapEspAudienceEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route mapped on this group gets the /api/esp prefix and requires an authorized
        // user, so unauthenticated calls are rejected before any handler body runs.
        var group = app.MapGroup("/api/esp").RequireAuthorization();

        // Audiences
        group.MapGet("/audiences", async (Guid? programId, HttpContext http, IMailStore store, WebAuthnAndStepUpService stepUpService, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            // A missing programId and Guid.Empty give the same result: 200 with an empty array,
            // not a validation error, so callers always get a list back.
            if (!programId.HasValue || programId.Value == Guid.Empty)
                return Results.Ok(Array.Empty<object>());
            var list = await store.GetEspAudiencesByProgramAsync(programId.Value, ct).ConfigureAwait(false);
            // The projection repeats the single-audience response below, so a field added to one
            // should be added to the other to keep the list and detail shapes the same.
            return Results.Ok(list.Select(a => new
            {
                a.Id,
                a.ProgramId,
                a.Name,
                a.FiltersJson,
                a.ExcludedUserIdsJson,
                a.IncludedUserIdsJson,
                a.CreatedAt,
                a.UpdatedAt
            }));
        });

        // The :guid constraint means a non-GUID id never matches this route, so only well-formed
        // ids reach the store lookup.
        group.MapGet("/audiences/{id:guid}", async (Guid id, IMailStore store, CancellationToken ct) =>
        {
            var a = await store.GetEspAudienceAsync(id, ct).ConfigureAwait(false);
            // A null from the store is the only case that gives 404; an existing audience is
            // projected with the same fields as the list route.
            return a is null ? Results.NotFound() : Results.Ok(new
            {
                a.Id,
                a.ProgramId,
                a.Name,
                a.FiltersJson,
                a.ExcludedUserIdsJson,
                a.IncludedUserIdsJson,
                a.CreatedAt,
                a.UpdatedAt
            });
        });

        // The body is declared nullable so that a missing or empty JSON body still reaches the
        // handler and gets the "Program is required." message instead of a binding failure.
        group.MapPost("/audiences", async (EspAudienceUpsertDto? req, HttpContext http, IMailStore store, WebAuthnAndStepUpService stepUpService, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            // The checks run in a fixed order (program, then name), so a request missing both
            // reports only the program error.
            if (req is null || !req.ProgramId.HasValue || req.ProgramId.Value == Guid.Empty)
                return Results.BadRequest(new { message = "Program is required." });
            if (string.IsNullOrWhiteSpace(req.Name))
                return Results.BadRequest(new { message = "Name is required." });
            // Id Guid.Empty becomes null, so an absent id and an all-zero id reach the service the
            // same way. FiltersJson falls back to "{}" only when it is null. A whitespace-only
            // value such as "  " trims to "" and is passed on as an empty string.
            var body = new EspAudience
            {
                Id = req.Id == Guid.Empty ? null : req.Id,
                ProgramId = req.ProgramId.Value,
                Name = req.Name.Trim(),
                FiltersJson = req.FiltersJson?.Trim() ?? "{}",
                ExcludedUserIdsJson = req.ExcludedUserIdsJson?.Trim(),
                IncludedUserIdsJson = req.IncludedUserIdsJson?.Trim()
            };
            // Only ArgumentException from the service becomes a 400. Any other exception
            // propagates out of the handler.
            try
            {
                var created = await svc.CreateOrUpdateAudienceAsync(body, ct).ConfigureAwait(false);
                return Results.Ok(new
                {
                    created.Id,
                    created.ProgramId,
                    created.Name,
                    created.FiltersJson,
                    created.ExcludedUserIdsJson,
                    created.IncludedUserIdsJson,
                    created.CreatedAt,
                    created.UpdatedAt
                });
            }
            catch (ArgumentException ex)
            {
                // The exception message goes back to the client as-is, so service argument
                // messages are user-visible.
                return Results.BadRequest(new { message = ex.Message });
            }
        });

        // Campaigns (draft, queued, etc.)
        group.MapGet("/campaigns", async (Guid? programId, HttpContext http, IMailStore store, WebAuthnAndStepUpService stepUpService, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            // This matches the audience list: no program, or the empty GUID, gives an empty 200
            // list.
            if (!programId.HasValue || programId.Value == Guid.Empty)
                return Results.Ok(Array.Empty<object>());
            // The second argument is always passed as null here, so this route has no way to
            // narrow the result beyond the program id.
            var list = await store.GetEspCampaignsByProgramAsync(programId.Value, null, ct).ConfigureAwait(false);
            // The list exposes delivery progress (SentCount, LastBatchCursor, LastError and its
            // time) next to the content fields, so the campaign's progress and last failure can be
            // read without a separate call.
            return Results.Ok(list.Select(c => new
            {
                c.Id,
                c.ProgramId,
                c.AudienceId,
                c.Name,
                c.Subject,
                c.BodyHtml,
                c.BodyText,
                c.State,
                c.TotalRecipientCount,
                c.SentCount,
                c.ScheduledAt,
                c.ActivatedAt,
                c.CompletedAt,
                c.LastBatchCursor,
                c.LastError,
                c.LastErrorAt,
                c.CreatedAt,
                c.UpdatedAt
            }));
        });

        group.MapGet("/campaigns/{id:guid}", async (Guid id, IMailStore store, CancellationToken ct) =>
        {
            var c = await store.GetEspCampaignAsync(id, ct).ConfigureAwait(false);
            // Same field set as the list projection; keep the two in step when adding fields.
            return c is null ? Results.NotFound() : Results.Ok(new
            {
                c.Id,
                c.ProgramId,
                c.AudienceId,
                c.Name,
                c.Subject,
                c.BodyHtml,
                c.BodyText,
                c.State,
                c.TotalRecipientCount,
                c.SentCount,
                c.ScheduledAt,
                c.ActivatedAt,
                c.CompletedAt,
                c.LastBatchCursor,
                c.LastError,
                c.LastErrorAt,
                c.CreatedAt,
                c.UpdatedAt
            });
        });

        // Returns a reduced view of one campaign with a derived percentage; like the detail route,
        // an unknown id gives 404.
        group.MapGet("/campaigns/{id:guid}/stats", async (Guid id, IMailStore store, CancellationToken ct) =>
        {
            var c = await store.GetEspCampaignAsync(id, ct).ConfigureAwait(false);
            if (c is null) return Results.NotFound();
            // The value is SentCount as a percentage of TotalRecipientCount. The double cast
            // avoids integer division: 50 sent of 200 gives 25.0, where integer math would give 0.
            // A total of 0 (or below) gives 0, so there is no division by zero. The result is
            // rounded to one decimal in the response, so 1 of 3 gives 33.3.
            var openRate = c.TotalRecipientCount > 0 ? (double)c.SentCount / c.TotalRecipientCount * 100 : 0;
            return Results.Ok(new
            {
                c.Id,
                c.ProgramId,
                c.Name,
                c.State,
                c.TotalRecipientCount,
                c.SentCount,
                OpenRatePercent = Math.Round(openRate, 1),
                c.ScheduledAt,
                c.ActivatedAt,
                c.CompletedAt,
                c.LastBatchCursor,
                c.LastError
            });
        });

        // Create-or-update through POST: a non-empty Id in the body is passed to the service, and
        // an empty one becomes null.
        group.MapPost("/campaigns", async (EspCampaignUpsertDto? req, HttpContext http, IMailStore store, WebAuthnAndStepUpService stepUpService, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            // Program, name and subject are checked in that order, and each failure returns its
            // own message.
            if (req is null || !req.ProgramId.HasValue || req.ProgramId.Value == Guid.Empty)
                return Results.BadRequest(new { message = "Program is required." });
            if (string.IsNullOrWhiteSpace(req.Name))
                return Results.BadRequest(new { message = "Name is required." });
            if (string.IsNullOrWhiteSpace(req.Subject))
                return Results.BadRequest(new { message = "Subject is required." });
            // State is always set to Draft here, whatever the caller sends. AudienceId Guid.Empty
            // becomes null, so "no audience" can be sent either way. Whether a missing audience is
            // allowed is left to the service.
            var body = new EspCampaign
            {
                Id = req.Id == Guid.Empty ? null : req.Id,
                ProgramId = req.ProgramId.Value,
                AudienceId = req.AudienceId == Guid.Empty ? null : req.AudienceId,
                Name = req.Name.Trim(),
                Subject = req.Subject.Trim(),
                BodyHtml = req.BodyHtml?.Trim(),
                BodyText = req.BodyText?.Trim(),
                State = EspCampaignState.Draft,
                ScheduledAt = req.ScheduledAt
            };
            // As with audiences, only ArgumentException is turned into a 400 with the service's
            // message.
            try
            {
                var created = await svc.CreateOrUpdateCampaignAsync(body, ct).ConfigureAwait(false);
                return Results.Ok(new
                {
                    created.Id,
                    created.ProgramId,
                    created.AudienceId,
                    created.Name,
                    created.Subject,
                    created.BodyHtml,
                    created.BodyText,
                    created.State,
                    created.TotalRecipientCount,
                    created.SentCount,
                    created.ScheduledAt,
                    created.CreatedAt,
                    created.UpdatedAt
                });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { message = ex.Message });
            }
        });

        // The route id always overrides any Id in the body. The handler repeats POST validation
        // and also submits State as Draft on every update.
        group.MapPut("/campaigns/{id:guid}", async (Guid id, EspCampaignUpsertDto req, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            if (req is null || !req.ProgramId.HasValue || req.ProgramId.Value == Guid.Empty)
                return Results.BadRequest(new { message = "Program is required." });
            if (string.IsNullOrWhiteSpace(req.Name))
                return Results.BadRequest(new { message = "Name is required." });
            if (string.IsNullOrWhiteSpace(req.Subject))
                return Results.BadRequest(new { message = "Subject is required." });
            var body = new EspCampaign
            {
                Id = id,
                ProgramId = req.ProgramId.Value,
                AudienceId = req.AudienceId == Guid.Empty ? null : req.AudienceId,
                Name = req.Name.Trim(),
                Subject = req.Subject.Trim(),
                BodyHtml = req.BodyHtml?.Trim(),
                BodyText = req.BodyText?.Trim(),
                State = EspCampaignState.Draft,
                ScheduledAt = req.ScheduledAt
            };
            try
            {
                var updated = await svc.CreateOrUpdateCampaignAsync(body, ct).ConfigureAwait(false);
                return Results.Ok(new
                {
                    updated.Id,
                    updated.ProgramId,
                    updated.AudienceId,
                    updated.Name,
                    updated.Subject,
                    updated.BodyHtml,
                    updated.BodyText,
                    updated.State,
                    updated.TotalRecipientCount,
                    updated.SentCount,
                    updated.ScheduledAt,
                    updated.CreatedAt,
                    updated.UpdatedAt
                });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { message = ex.Message });
            }
        });

        // The service reports failure through err. When err is null the handler treats activated
        // as non-null, which is what the null-forgiving operator below relies on.
        group.MapPost("/campaigns/{id:guid}/activate", async (Guid id, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (activated, err) = await svc.ActivateCampaignAsync(id, ct).ConfigureAwait(false);
            if (err is not null)
                return Results.BadRequest(new { message = err });
            // The response shows only the id, the resulting state and the recipient count the
            // service returned.
            return Results.Ok(new
            {
                activated!.Id,
                activated.State,
                activated.TotalRecipientCount
            });
        });

        // One route with two outcomes: a non-blank ScheduledAt schedules the campaign for later,
        // and anything else (a missing body, a null or blank value) activates it at once.
        group.MapPost("/campaigns/{id:guid}/send", async (Guid id, EspCampaignSendRequestDto? req, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            // The null-conditional access lets a request with no body fall through to the
            // immediate-activation path.
            if (!string.IsNullOrWhiteSpace(req?.ScheduledAt))
            {
                // With a null format provider, parsing uses the current culture. RoundtripKind
                // keeps the time zone marker: a trailing Z yields a UTC DateTime, and a string
                // with no zone yields Unspecified kind. Unparseable input returns 400 before the
                // service is called.
                if (!DateTime.TryParse(req.ScheduledAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var at))
                    return Results.BadRequest(new { message = "Invalid ScheduledAt format." });
                // Scheduling returns before the activation code, so one request never both
                // schedules and activates.
                var (scheduled, schedErr) = await svc.ScheduleCampaignAsync(id, at, ct).ConfigureAwait(false);
                if (schedErr is not null)
                    return Results.BadRequest(new { message = schedErr });
                return Results.Ok(new
                {
                    scheduled!.Id,
                    scheduled.State,
                    scheduled.ScheduledAt
                });
            }
            // Reached only when no usable ScheduledAt was given; it calls the same service method
            // as the activate route.
            var (activated, err) = await svc.ActivateCampaignAsync(id, ct).ConfigureAwait(false);
            if (err is not null)
                return Results.BadRequest(new { message = err });
            // This is the activate route's response plus a message field telling the caller that
            // delivery is queued rather than finished.
            return Results.Ok(new
            {
                activated!.Id,
                activated.State,
                activated.TotalRecipientCount,
                message = "Campaign queued. Delivery runs as credits allow."
            });
        });
    }
}

/// <summary>Request to upsert an ESP audience.</summary>
public sealed class EspAudienceUpsertDto
{
    /// <summary>Audience id (null for new).</summary>
    public Guid? Id { get; set; }
    /// <summary>Program to own this audience (required).</summary>
    public Guid? ProgramId { get; set; }
    /// <summary>Display name.</summary>
    public string Name { get; set; } = "";
    /// <summary>JSON filter object: { "tags": ["vip"], "segmentKeys": ["x:y"] }.</summary>
    public string? FiltersJson { get; set; }
    /// <summary>Optional JSON array of user ids to always exclude.</summary>
    public string? ExcludedUserIdsJson { get; set; }
    /// <summary>Optional JSON array of user ids to always include (only these receive).</summary>
    public string? IncludedUserIdsJson { get; set; }
}

/// <summary>Request to upsert an ESP campaign.</summary>
public sealed class EspCampaignUpsertDto
{
    /// <summary>Campaign id (null for new).</summary>
    public Guid? Id { get; set; }
    /// <summary>Program (required).</summary>
    public Guid? ProgramId { get; set; }
    /// <summary>Target audience (required).</summary>
    public Guid? AudienceId { get; set; }
    /// <summary>Display name.</summary>
    public string Name { get; set; } = "";
    /// <summary>Email subject.</summary>
    public string? Subject { get; set; }
    /// <summary>Body HTML.</summary>
    public string? BodyHtml { get; set; }
    /// <summary>Body plain text.</summary>
    public string? BodyText { get; set; }
    /// <summary>Optional send-at time (ISO 8601).</summary>
    public DateTime? ScheduledAt { get; set; }
}

/// <summary>Request to send or schedule a campaign.</summary>
public sealed class EspCampaignSendRequestDto
{
    /// <summary>Optional ISO 8601 send-at time; when set, campaign is scheduled instead of activated.</summary>
    public string? ScheduledAt { get; set; }
}
