using Npgsql;
using Evribex.Security;

namespace Evribex.Server.Services;

/// <summary>One access rule: a viewer access level to an entity.</summary>
public sealed class ResourceAccessRule
{
    public const string See = "see";
    public const string Book = "book";
    public static readonly string[] AccessLevels = [See, Book];

    /// <summary>
    /// Version 7 ids begin with a timestamp, so they sort roughly by creation time.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid TenantId { get; set; }
    public string Note { get; set; }
    /// <summary>
    /// New rules grant booking unless Access is set to See.
    /// </summary>
    public string Access { get; set; } = Book;
    public GalVisibilityRef Viewer { get; set; } = new();
    public List<GalVisibilityRef> Targets { get; set; } = [];
    public List<string> Categories { get; set; } = [];
    public string? CreatedBy { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed record ResourceAccessDecision(
    bool CanSee,
    bool CanBook,
    string Source,
    IReadOnlyList<Guid> RuleIds)
{
    /// <summary>No rules defined for the tenant: callers keep today's behavior.</summary>
    public const string Legacy = "legacy";
    /// <summary>Authoritative decision from one or more matching rules.</summary>
    public const string Rules = "rules";
    /// <summary>The subject is outside the inspected entity's tenant.</summary>
    public const string OtherTenant = "otherTenant";

    /// <summary>
    /// Exact, case-sensitive match, so Source must hold the Legacy constant itself for callers to
    /// keep the old behavior.
    /// </summary>
    public bool IsLegacy => Source == Legacy;
}
