namespace Evribex.Server.Services;

/// <remarks>Operator-maintained NIS-2 governance settings. Most fields are operator metadata: the entity
/// category, the organisation, the responsible CSIRT authority and the security contact and policy.
/// AutoDailyBlobScrub switches the daily blob scrub. The verification fields (LastBackupVerifiedUtc /
/// LastBackupVerifiedBy / LastBackupNotes) record when an operator last confirmed a backup, by whom, and
/// any notes from that verification.</remarks>
public sealed record Nis2GovernanceSettingsDto(
    string EntityCategory = "wichtig",
    string OrganizationName = "",
    string CsirtAuthority = "BSI (Deutschland) - NIS-2 Meldestelle",
    string SecurityContactEmail = "",
    string SecurityPolicyUrl = "",
    bool AutoDailyBlobScrub = true,
    DateTimeOffset? LastBackupVerifiedUtc = null,
    string? LastBackupVerifiedBy = null,
    string? LastBackupNotes = null,
    DateTimeOffset? LastConfigSnapshotUtc = null);
