/*
 * Encrypts secrets for archive sources and backup MX through the keyring and stores them in the
 * archive source store, keyed by source id and name. Each ciphertext is bound to a purpose string
 * made of a namespace, the source id and the unprefixed name. Backup-MX entries share storage with
 * archive-source entries but use their own namespace and a "bmx." name prefix. When no prefixed
 * entry exists, backup-MX reads fall back to an unprefixed entry under the archive-source
 * namespace. ForBackupMx returns a wrapper that exposes that backup-MX read path through the
 * archive secret interface.
 */
using Evribex.Storage.Archive;
namespace Evribex.Server.Services.ArchiveSources;

/// <summary>
/// Verschlüsselt die Geheimnisse von Archivquellen und Backup-MX mit dem Server-Schlüsselbund
/// und legt sie in der Datenbank ab.
/// </summary>
public sealed class ArchiveSecretStore(ArchiveSourceStore store, ServerSecretKeyring keyring) : IArchiveSecretStore
{
    /// <summary>Maximale Länge eines gespeicherten Secret-Namens (inklusive Präfix).</summary>
    public const int MaxNameLength = 100;
    /// <summary>Maximale Länge eines Secret-Wertes.</summary>
    public const int MaxValueLength = 65536;
    /// <summary>Namensraum des Verschlüsselungszwecks für Archivquellen.</summary>
    public const string ArchiveSourceNamespace = "archive-source-secret";
    /// <summary>Namensraum des Verschlüsselungszwecks für Backup-MX.</summary>
    public const string BackupMxNamespace = "backup-mx-secret";
    /// <summary>Präfix gespeicherter Backup-MX-Secret-Namen.</summary>
    public const string BackupMxKeyPrefix = "bmx.";

    private readonly ArchiveSourceStore store = store;

    private readonly ServerSecretKeyring keyring = keyring;

    /// <summary>Zweckbindung der Verschlüsselung aus Namensraum, Quelle und Name.</summary>
    private static string Purpose(string purposeNamespace, Guid sourceId, string name)
        => $"{purposeNamespace}:{sourceId:N}:{name}";

    /// <summary>Erlaubt sind nicht leere Namen bis zur Maximallänge aus ASCII-Buchstaben, Ziffern, '-', '.' und '_'.</summary>
    public static bool IsValidName(string name)
        => !string.IsNullOrWhiteSpace(name) && name.Length <= MaxNameLength &&
           name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    public Task<string?> GetSecretAsync(Guid sourceId, string name, CancellationToken ct)
        => GetNamespacedSecretAsync(sourceId, name, ArchiveSourceNamespace, null, false, ct);

    /// <summary>Speichert ein Secret verschlüsselt; ein leerer Wert löscht es.</summary>
    public Task SetSecretAsync(Guid sourceId, string name, string? value, CancellationToken ct)
        => SetNamespacedSecretAsync(sourceId, name, value, ArchiveSourceNamespace, null, ct);

    public IArchiveSecretStore ForBackupMx() => new BackupMxScopedSecretStore(this);

    public Task<string?> GetBackupMxSecretAsync(Guid secretSourceId, string name, CancellationToken ct)
        => GetNamespacedSecretAsync(secretSourceId, name, BackupMxNamespace, BackupMxKeyPrefix, true, ct);

    public Task SetBackupMxSecretAsync(Guid secretSourceId, string name, string? value, CancellationToken ct)
        => SetNamespacedSecretAsync(secretSourceId, name, value, BackupMxNamespace, BackupMxKeyPrefix, ct);

    private async Task<string?> GetNamespacedSecretAsync(Guid sourceId, string name, string purposeNamespace, string? keyPrefix, bool legacyFallback, CancellationToken ct)
    {
        if (!IsValidName(name))
        {
            return null;
        }
        // The prefix adds four characters, so a valid 98-character backup-MX name becomes 102
        // characters; reads then return null and writes throw.
        string storedName = string.IsNullOrEmpty(keyPrefix) ? name : keyPrefix + name;
        if (storedName.Length > MaxNameLength) return null;
        if (await store.GetSecretAsync(sourceId, storedName, ct).ConfigureAwait(false) is { } protectedValue)
        {
            return await keyring.UnprotectAsync(Purpose(purposeNamespace, sourceId, name), protectedValue, ct).ConfigureAwait(false);
        }
        // Älterer Bestand: Secret ohne Präfix im Namensraum der Archivquellen gespeichert.
        if (legacyFallback && !string.IsNullOrEmpty(keyPrefix) &&
            await store.GetSecretAsync(sourceId, name, ct).ConfigureAwait(false) is { } legacyProtected)
        {
            return await keyring.UnprotectAsync(
                Purpose(ArchiveSourceNamespace, sourceId, name), legacyProtected, ct).ConfigureAwait(false);
        }

        return null;
    }

    private async Task SetNamespacedSecretAsync(Guid sourceId, string name, string? value, string purposeNamespace, string? keyPrefix, CancellationToken ct)
    {
        if (!IsValidName(name))
        {
            throw new ArgumentException("Invalid secret name.", nameof(name));
        }
        string storedName = string.IsNullOrEmpty(keyPrefix) ? name : keyPrefix + name;
        if (storedName.Length > MaxNameLength)
        {
            throw new ArgumentException("Secret name too long.", nameof(name));
        }
        // Null or empty deletes the entry; this check runs before the length limit, so deleting
        // never throws for the value.
        if (string.IsNullOrEmpty(value))
        {
            await store.DeleteSecretAsync(sourceId, storedName, ct).ConfigureAwait(false);
            return;
        }
        if (value.Length > MaxValueLength)
        {
            throw new ArgumentException("Secret too long.", nameof(value));
        }
        // The ciphertext is stored under the prefixed name, while encryption uses the purpose
        // built from the unprefixed name.
        await store.SetSecretAsync(sourceId, storedName, await keyring.ProtectAsync(
            Purpose(purposeNamespace, sourceId, name), value, ct).ConfigureAwait(false), ct).ConfigureAwait(false);
    }

    /// <summary>Listet die gespeicherten Secret-Namen einer Quelle (Backup-MX-Namen mit Präfix).</summary>
    public Task<List<string>> ListNamesAsync(Guid sourceId, CancellationToken ct)
        => store.ListSecretNamesAsync(sourceId, ct);

    /// <summary>Lesezugriff auf die Backup-MX-Secrets über die Archiv-Secret-Schnittstelle.</summary>
    private sealed class BackupMxScopedSecretStore(ArchiveSecretStore inner) : IArchiveSecretStore
    {
        public Task<string?> GetSecretAsync(Guid sourceId, string name, CancellationToken ct)
            => inner.GetBackupMxSecretAsync(sourceId, name, ct);
    }
}
