/*
 * Registers HTTP endpoints under /petitioner/delivery. They list delivery events, fetch one event,
 * list cluster-wide events and request a resend of one event. Each handler runs a pre-hook that
 * marks the response no-store and may end the request with its own result. It then returns 503 if
 * no service instance was bound, calls DeliveryInsightService, runs a post-hook and maps what
 * comes back to an HTTP result. The cluster listing also redirects a follower node to the leader
 * before it touches the service.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Server.Services;

internal static class DeliveryInsightMinimalApi
{
    /// <summary>
    /// Extension method that returns the same builder it was given, so route registrations can be
    /// chained.
    /// </summary>
    public static IEndpointRouteBuilder MapDeliveryInsightEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/petitioner/delivery");

        // Filters are bound from the query string by parameter name. An omitted limit becomes 50,
        // and the cursor is passed through unchanged.
        group.MapGet("/events", async (
            string? tag,
            string? status,
            string? batchId,
            DateTimeOffset? since,
            DateTimeOffset? until,
            int? limit,
            string? cursor,
            HttpContext http,
            DeliveryInsightService svc,
            System.Threading.CancellationToken ct) =>
        {
            var op = BeforeRead(http);
            if (op is not null) return op;
            if (svc is null) return Results.Problem(title: "Service unavailable", statusCode: StatusCodes.Status503ServiceUnavailable);

            var result = await svc.QueryEventsAsync(
                tag: tag,
                status: status,
                batchId: batchId,
                since: since,
                until: until,
                limit: limit ?? 50,
                cursor: cursor,
                cancellationToken: ct).ConfigureAwait(false);

            AfterRead(http);
            return Results.Ok(result);
        })
        .WithName("ListDeliveryEvents");

        // The after, sendId and time filters go to the service. An omitted limit becomes 100,
        // twice the events listing default.
        group.MapGet("/cluster-events", async (
            long? after,
            DateTimeOffset? since,
            DateTimeOffset? until,
            string? batchId,
            string? tag,
            Guid? sendId,
            int? limit,
            HttpContext http,
            DeliveryInsightService svc,
            Evribex.Core.Abstractions.IClusterCoordinator? cluster,
            System.Threading.CancellationToken ct) =>
        {
            var op = BeforeRead(http);
            if (op is not null) return op;
            if (svc is null) return Results.Problem(title: "Service unavailable", statusCode: StatusCodes.Status503ServiceUnavailable);
            // On a follower node, redirect to the leader, preserving the query string.
            if (cluster is not null && !cluster.IsLeader && !string.IsNullOrWhiteSpace(cluster.LeaderUrl))
                return Results.Redirect($"{cluster.LeaderUrl!.TrimEnd('/')}{http.Request.Path}{http.Request.QueryString}");

            // Only a leader, a node with no coordinator, or a follower without a known leader URL
            // gets here. A follower with a leader URL is redirected instead: a trailing slash on
            // that URL is trimmed so it joins the request path with a single slash, and the
            // original query string is appended as-is.
            var result = await svc.QueryClusterEventsAsync(
                after: after,
                since: since,
                until: until,
                batchId: batchId,
                tag: tag,
                sendId: sendId,
                limit: limit ?? 100,
                cancellationToken: ct).ConfigureAwait(false);

            AfterRead(http);
            return Results.Ok(result);
        })
        .WithName("ListDeliveryClusterEvents");

        // The guid route constraint means a non-guid id never reaches this handler.
        group.MapGet("/events/{id:guid}", async (System.Guid id, HttpContext http, DeliveryInsightService svc, System.Threading.CancellationToken ct) =>
        {
            var op = BeforeRead(http);
            if (op is not null) return op;
            if (svc is null) return Results.Problem(title: "Service unavailable", statusCode: StatusCodes.Status503ServiceUnavailable);

            var item = await svc.GetEventAsync(id, ct).ConfigureAwait(false);
            AfterRead(http);
            // A null lookup becomes 404, and anything else is returned as the body.
            return item is null ? Results.NotFound() : Results.Ok(item);
        })
        .WithName("GetDeliveryEvent");

        group.MapPost("/events/{id:guid}/resend", async (System.Guid id, HttpContext http, DeliveryInsightService svc, System.Threading.CancellationToken ct) =>
        {
            var op = BeforeResend(http);
            if (op is not null) return op;
            if (svc is null) return Results.Problem(title: "Service unavailable", statusCode: StatusCodes.Status503ServiceUnavailable);

            var outcome = await svc.ResendEventAsync(id, ct).ConfigureAwait(false);
            // The post-hook runs before the outcome is mapped, so it also runs for NotFound and
            // FailedEvent.
            AfterResend(http);
            // NotFound maps to 404 and FailedEvent to 409 with a machine-readable code. Every
            // other outcome maps to 202, echoing the route id as sendId.
            return outcome switch
            {
                Evribex.Server.Services.DeliveryResendOutcome.NotFound => Results.NotFound(),
                Evribex.Server.Services.DeliveryResendOutcome.FailedEvent => Results.Conflict(new { code = "FAILED_EVENT_RESEND_RESERVED", message = "Use a future failed-delivery resend flow instead of simulating success." }),
                _ => Results.Accepted(value: new { sendId = id, status = "accepted" }),
            };
        })
        .WithName("ResendDeliveryEvent");
        return app;
    }

    /// <summary>
    /// A pre-hook returning null lets the handler continue; a non-null result would be sent to the
    /// client unchanged. The after-hooks here do nothing.
    /// </summary>
    private static IResult? BeforeRead(HttpContext http) { http.Response.Headers.CacheControl = "no-store"; return null; }
    private static void AfterRead(HttpContext http) { }
    private static IResult? BeforeResend(HttpContext http) { http.Response.Headers.CacheControl = "no-store"; return null; }
    private static void AfterResend(HttpContext http) { }
}
