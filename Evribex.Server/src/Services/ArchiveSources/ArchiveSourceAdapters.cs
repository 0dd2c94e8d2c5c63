using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Text.Json;
using MimeKit;
using Evribex.Security;

namespace Evribex.Server.Services.ArchiveSources;

/// <summary>Result of a single ingest attempt (see <see cref="ArchiveIngestor"/>).</summary>
public sealed record IngestOutcome(IngestStatus Status, string? Sha256, string? Reason);

/// <summary>Aggregate result of one <see cref="IArchiveSourceAdapter.SyncAsync"/> pass.</summary>
public sealed record SyncResult(
    string? NextCursor, int Stored, int Duplicates, int Rejected,
    bool MoreAvailable, TimeSpan? RetryAfter, string? Warning);

/// <summary>Outcome of an adapter connectivity test (settings + secrets only — no message data).</summary>
public sealed record ConnectionTestResult(bool Ok, string? Error, IReadOnlyList<string> Details);
