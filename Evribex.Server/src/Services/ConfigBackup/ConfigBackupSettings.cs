namespace Evribex.Server.Services.ConfigBackup;

/// <summary>
/// One row of the backup settings: the backup key and the retention
/// and automatic-backup policy (spec → backups.md §2.1).
/// </summary>
public sealed class ConfigBackupSettings
{
    /// <summary>Identifier of the backup key; null until a key is
    /// generated or restored.</summary>
    public string? KeyId { get; set; }

    /// <summary>Public half of the backup key; null until a key is
    /// configured.</summary>
    public string? PublicKey { get; set; }

    /// <summary>The private key sealed under the operator's passphrase;
    /// null until a key is configured.</summary>
    public PassphraseSealed? SealedPrivateKey { get; set; }

    /// <summary>How the key was set up; null until a key is set.</summary>
    public string? KeyMode { get; set; }

    /// <summary>
    /// Null by default; KeyConfigured does not read it, so a configured key can still lack a
    /// creation time.
    /// </summary>
    public DateTimeOffset? KeyCreatedUtc { get; set; }

    public string? KeyCreatedBy { get; set; }

    /// <summary>True once a public key and its sealed private half
    /// are in place.</summary>
    public bool KeyConfigured =>
        PublicKey is { Length: > 0 } && SealedPrivateKey is not null;

    /// <summary>
    /// Number of most recent backups to keep; 30 by default. It is stored separately from
    /// KeepDailyDays.
    /// </summary>
    public int KeepLast { get; set; } = 30;

    /// <summary>Days of one-per-day thinning (backups.md §2.1).</summary>
    public int KeepDailyDays { get; set; } = 90;

    /// <summary>
    /// Automatic backup after configuration changes; on by default.
    /// </summary>
    public bool AutoAfterChanges { get; set; } = true;

    /// <summary>
    /// Debounce window in minutes for automatic backups; 10 by default. Only the property is
    /// defined here, so nothing in this class rejects zero or negative values.
    /// </summary>
    public int DebounceMinutes { get; set; } = 10;

    /// <summary>
    /// Automatic backup before an update; on by default.
    /// </summary>
    public bool AutoBeforeUpdate { get; set; } = true;

    /// <summary>Pending-restore countdown length in hours; 24 by
    /// default.</summary>
    public int PendingExpiryHours { get; set; } = 24;
}
