namespace Evribex.Server.Services.Identity;

/// <summary>One per-account line of an LDAP sync run.</summary>
public sealed record LdapSyncItem(
    string Kind,
    string Action,
    string Email,
    string DisplayName,
    IReadOnlyList<string> Changes,
    string Message);

/// <summary>The result of one sync pass (preview or apply).</summary>
public sealed record LdapSyncReport(
    Guid SourceId,
    string Mode,
    bool Applied,
    bool Succeeded,
    string Error,
    string Server,
    int UsersSeen,
    int GroupsSeen,
    int ContactsSeen,
    int Created,
    int Updated,
    int Disabled,
    int Unchanged,
    int Skipped,
    IReadOnlyList<LdapSyncItem> Items,
    double DurationMs);
