/*
 * Immutable positional records holding inputs for backup settings, keys, creation and restore;
 * every parameter has a default, so any may be omitted.
 */
using System.Collections.Generic;

namespace Evribex.Server.Endpoints
{
    public sealed record ConfigBackupSettingsRequest(
        int? KeepLast = null,
        int? KeepDailyDays = null,
        bool? AutoAfterChanges = null,
        int? DebounceMinutes = null,
        bool? AutoBeforeUpdate = null,
        int? PendingExpiryHours = null);

    public sealed record ConfigBackupKeyRequest(string? Mode = null, string? Passphrase = null);

    public sealed record ConfigBackupCreateRequest(string? Label = null, string? Passphrase = null);

    /// <summary>
    /// Prune, Force and ReactivateRevokedKeys default to false, whereas nullable DryRun can stay
    /// unset.
    /// </summary>
    public sealed record ConfigBackupRestoreDto(
        List<string>? Sections = null,
        string? Domain = null,
        bool Prune = false,
        string? Passphrase = null,
        bool? DryRun = null,
        bool Force = false,
        string? Client = null,
        bool ReactivateRevokedKeys = false);
}
