using System.Threading.RateLimiting;

namespace Evribex.Server.Endpoints;

public static class ConcurrencyLimitEndpointExtensions
{
    /// <summary>
    /// At most <paramref name="permitLimit"/> requests of the route run at once, across all callers;
    /// up to <paramref name="queueLimit"/> more wait for a free slot, oldest first, and any beyond
    /// those are answered 429 with Retry-After. It stands beside a rate-limiting policy, which counts
    /// requests per window and caller, while this bounds the work in flight.
    /// </summary>
    public static TBuilder RequireConcurrencyLimit<TBuilder>(this TBuilder builder, int permitLimit = 32, int queueLimit = 64)
        where TBuilder : IEndpointConventionBuilder
    {
        var limiter = new ConcurrencyLimiter(new ConcurrencyLimiterOptions
        {
            PermitLimit = permitLimit,
            QueueLimit = queueLimit,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
        });
        builder.AddEndpointFilter(async (context, next) =>
        {
            using var lease = await limiter.AcquireAsync(1, context.HttpContext.RequestAborted);
            if (!lease.IsAcquired)
            {
                context.HttpContext.Response.Headers.RetryAfter = "1";
                return Results.Json(new { ok = false, error = "TOO_MANY_CONCURRENT_REQUESTS", message = "Too many sends are running at once; retry shortly." }, statusCode: StatusCodes.Status429TooManyRequests);
            }
            return await next(context);
        });
        return builder;
    }
}
