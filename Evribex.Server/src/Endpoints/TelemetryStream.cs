/*
 * Feeds the live SMTP telemetry stream. TelemetryEventMapper turns each server event into a named
 * item, a per-client TelemetryStreamFilter built from query values decides whether that client
 * receives it, and a TelemetryRateLimiter caps how many items per second go out. Only
 * message-trace events produce items.
 */
using Evribex.Core.Events;

namespace Evribex.Server.Endpoints;

/// <summary>One event of the live SMTP telemetry stream: the SSE event name and its payload.</summary>
public sealed record TelemetryEventItem(string Type, object Data);

/// <summary>Turns bus events into telemetry items; events without a telemetry form map to null.</summary>
public static class TelemetryEventMapper
{
    /// <summary>
    /// Projects the trace into an anonymous object that becomes the payload, without the tenant id;
    /// every other event type maps to null and yields no item.
    /// </summary>
    public static TelemetryEventItem? Map(ServerEvent ev) => ev switch
    {
        MessageTraceRecordedEvent t => new TelemetryEventItem("message", new
        {
            t.Id,
            t.TimestampUtc,
            t.Direction,
            t.Status,
            t.Sender,
            t.Recipient,
            t.Subject,
            t.SizeBytes,
            t.RemoteHostOrIp,
            t.SmtpStatusCode,
            t.SmtpResponse,
            t.SpamScore
        }),
        _ => null
    };
}

/// <summary>The client's stream filter: event types, direction, status, free text and tenant.</summary>
public sealed class TelemetryStreamFilter
{
    public HashSet<string> Types { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string? Direction { get; private init; }
    public string? Status { get; private init; }
    public string? Query { get; private init; }
    public Guid? TenantId { get; private init; }

    public static TelemetryStreamFilter Parse(string? types, string? direction, string? status, string? q, Guid? tenantId)
    {
        var filter = new TelemetryStreamFilter
        {
            Direction = string.IsNullOrWhiteSpace(direction) ? null : direction.Trim(),
            Status = string.IsNullOrWhiteSpace(status) ? null : status.Trim(),
            Query = string.IsNullOrWhiteSpace(q) ? null : q.Trim(),
            TenantId = tenantId
        };
        // Types are comma-separated, trimmed and deduplicated ignoring case; when none remain, the
        // filter defaults to "message".
        foreach (var t in (types ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            filter.Types.Add(t);
        if (filter.Types.Count == 0)
            filter.Types.Add("message");
        return filter;
    }

    public bool Matches(TelemetryEventItem item, ServerEvent ev)
    {
        if (!Types.Contains(item.Type))
            return false;
        // Events that are not message traces pass only when no tenant filter is set.
        if (ev is not MessageTraceRecordedEvent t)
            return TenantId is null;
        if (TenantId is not null && t.TenantId != TenantId)
            return false;
        if (Direction is not null && !string.Equals(t.Direction, Direction, StringComparison.OrdinalIgnoreCase))
            return false;
        if (Status is not null && !string.Equals(t.Status, Status, StringComparison.OrdinalIgnoreCase))
            return false;
        // Free text matches sender, recipient or subject, ignoring case; a null subject never
        // matches.
        return Query is null
            || t.Sender.Contains(Query, StringComparison.OrdinalIgnoreCase)
            || t.Recipient.Contains(Query, StringComparison.OrdinalIgnoreCase)
            || (t.Subject?.Contains(Query, StringComparison.OrdinalIgnoreCase) ?? false);
    }
}

/// <summary>Token bucket allowing <c>perSecond</c> events per second.</summary>
public sealed class TelemetryRateLimiter(int perSecond, TimeProvider? time)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    /// <summary>
    /// The bucket starts full, so the first perSecond calls succeed at once.
    /// </summary>
    private double _tokens = perSecond;
    private long _last = (time ?? TimeProvider.System).GetTimestamp();

    public bool TryTake()
    {
        var now = _time.GetTimestamp();
        // Refills by elapsed seconds times the rate, capped at one second's worth. With perSecond
        // 10 and an empty bucket, 0.25 s later there are 2.5 tokens; one call takes one and leaves
        // 1.5.
        _tokens = Math.Min(perSecond, _tokens + _time.GetElapsedTime(_last, now).TotalSeconds * perSecond);
        _last = now;
        // Fewer than one whole token refuses without consuming anything, so partial tokens keep
        // accumulating.
        if (_tokens < 1)
            return false;
        _tokens -= 1;
        return true;
    }
}
