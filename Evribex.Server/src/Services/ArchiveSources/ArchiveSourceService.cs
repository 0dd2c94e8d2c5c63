using System.Text.Json;
using Evribex.Security;

namespace Evribex.Server.Services.ArchiveSources;

/// <summary>Body of the create/update request; every field optional.</summary>
public sealed class ArchiveSourceUpsertRequest
{
    /// <summary>
    /// All fields are nullable so an update can leave any field unchanged when it is omitted.
    /// </summary>
    public Guid? TenantId { get; set; }
    public string? Kind { get; set; }
    public string? Name { get; set; }
    public bool? Enabled { get; set; }
    /// <summary>The settings JSON object (validated against the kind's schema).</summary>
    public JsonElement? Settings { get; set; }
    public int? RetentionDays { get; set; }
    public string? LockMode { get; set; }
    public bool? LegalHold { get; set; }
    public int? ScheduleMinutes { get; set; }
    public bool? AutoDiscover { get; set; }
    public string? JournalDomain { get; set; }
    /// <summary>Secret role → plaintext. Encrypted at rest; never returned by reads.</summary>
    public Dictionary<string, string>? Secrets { get; set; }
}

/// <summary>
/// <see cref="ArchiveResult{T}"/> is a domain-result shape: <see cref="Ok"/> is true when no
/// <see cref="Error"/> is set; <see cref="Status"/> carries the HTTP status and
/// <see cref="Message"/> a human-readable explanation.
/// </summary>
public sealed record ArchiveResult<T>(T? Value, int Status = StatusCodes.Status200OK,
    string? Error = null, string? Message = null)
{
    public bool Ok => Error is null;
    /// <summary>
    /// Fail always sets Value to default, so a failed result carries no value; because Ok only
    /// checks Error, callers must pass a non-null error or the result reads as success.
    /// </summary>
    public static ArchiveResult<T> Fail(int status, string error, string message) => new(default, status, error, message);
}

/// <summary>License meter: mailboxes consuming a seat vs allowed seats.</summary>
public sealed record ArchiveLicenseStatus(int Used, int Allowed, int Free)
{
    /// <summary>
    /// Clamped at zero so an over-allocated meter reports no remaining seats instead of a negative
    /// count, e.g. Used 12, Allowed 10 gives 0, not -2.
    /// </summary>
    public int Remaining => Math.Max(0, Allowed - Used);
}
