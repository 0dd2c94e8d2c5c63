using System;

namespace Evribex.Protocols.Notes;

/// <summary>A parsed CalDAV NOTE VJOURNAL component.</summary>
public sealed record ParsedNoteItem(
    string HrefName,
    string? Uid,
    string? ETag,
    string Title,
    string? Body,
    string? Category,
    DateTimeOffset UpdatedAtUtc,
    string RawIcs);
