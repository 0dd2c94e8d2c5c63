namespace Evribex.Server.Hubs;

/// <summary>A trace item as served to the SignalR / API consumers.</summary>
public sealed record AdminEventTraceItem(
    long Id, DateTimeOffset TimestampUtc,
    string Protocol, string Level, string Direction,
    string? StatusCode, string? RemoteIp, string? SessionId,
    string? Actor, string? Category, string Message,
    Guid? TenantId = null);
