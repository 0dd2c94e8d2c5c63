namespace Evribex.Server.Services.Identity;

/// <summary>The security/status read-model for an account.</summary>
public sealed record IdentityDescription(
    string Source,
    Guid? SourceId,
    string SourceName,
    string Provider,
    string ExternalId,
    IReadOnlyList<string> ManagedFields,
    bool PasswordManagedExternally,
    bool LocalPasswordWeb,
    bool LocalPasswordProtocols,
    bool AppPasswordRecommended,
    bool BreakGlass,
    DateTimeOffset? LastSyncedUtc,
    DateTimeOffset? MissingSinceUtc,
    bool PendingDecision,
    bool SourceDisabled);
