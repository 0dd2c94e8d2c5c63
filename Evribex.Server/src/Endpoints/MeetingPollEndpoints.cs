/*
 * Maps the meeting-poll HTTP API: one signed-in snippet route and two routes keyed only by a poll
 * token. All three delegate to MeetingPollService, and all share the same rate-limit policy.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Security.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static partial class MeetingPollEndpoints
{
    public static IEndpointRouteBuilder MapMeetingPollEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // Every route in this group inherits the "m365" rate-limit policy.
        var group = endpoints.MapGroup("/api/meeting-polls").RequireRateLimiting("m365");

        // Here id has no route placeholder, so it binds from the query string. The body may be
        // omitted, in which case the language passed on is null.
        group.MapPost("/snippet", async (string id, Evribex.Server.Services.MeetingPollSnippetRequestDto? req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, MeetingPollService polls, CancellationToken ct) =>
        {
                var me = await auth.GetUserEmailAsync(http, ct);
                // A missing or blank caller email stops the request with 401 before any poll
                // lookup.
                if (string.IsNullOrWhiteSpace(me)) return Results.Unauthorized();
                var snippet = await polls.TryGetStepAttendanceSnippetAsync(id, me, req?.Language, ct);
                if (snippet is null) return Results.NotFound(new OutlookAddInGetResponseDto("Not found", "Event not found", null, null));
                return Results.Ok(snippet);
        });

        // The guid constraint makes non-GUID tokens miss this route, yet token still arrives as a
        // string.
        group.MapGet("/{token:guid}", async (string token, string? lang, HttpContext http, MeetingPollService polls, CancellationToken ct) =>
        {
                var res = await polls.GetAsync(token, lang, BuildUnitOfWork(http), ct);
                return ToMinimalResult(res);
        });

        // No caller identity is resolved here; only the token and request body reach the service.
        group.MapPost("/{token:guid}/response", async (string token, Evribex.Server.Services.PublicPollRequestCodeDto req, HttpContext http, MeetingPollService polls, CancellationToken ct) =>
        {
            var res = await polls.PostAsync(token, req, BuildUnitOfWork(http), ct);
            return ToMinimalResult(res);
        });

        return endpoints;
    }
}
