using System;

namespace Evribex.Protocols.Notes;

/// <summary>A parsed CalDAV TASK VTODO component.</summary>
public sealed record ParsedTaskItem(
    string HrefName,
    string? Uid,
    string? ETag,
    string? Title,
    string? Description,
    DateTimeOffset? StartUtc,
    DateTimeOffset? DueUtc,
    bool Completed,
    DateTimeOffset? CompletedUtc,
    int Priority,
    DateTimeOffset UpdatedAtUtc,
    string RawIcs);
