using System.Collections.Generic;

namespace Evribex.Server.Services.ConfigBackup;

/// <summary>
/// Manifest of a configuration backup snapshot. Manifests are plaintext: counts, names
/// and digests, never values.
/// </summary>
public sealed class ConfigBackupManifest
{
#pragma warning disable CA1819
    /// <summary>
    /// Format and FormatVersion identify the layout; a reader can check them before looking at any
    /// other field.
    /// </summary>
    public string Format { get; set; } = "evribex-config-backup";
    public int FormatVersion { get; set; } = 1;
    public string Id { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public string Reason { get; set; } = "manual";
    public string ServerVersion { get; set; } = string.Empty;
    public string Scope { get; set; } = "server";
    public string? Label { get; set; }
    public Guid? TenantId { get; set; }
    public string? TenantSlug { get; set; }

    /// <summary>Section → file name within the snapshot folder.</summary>
    public SortedDictionary<string, string> Files { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Section → record/file count, so contents show without decrypting.</summary>
    public SortedDictionary<string, int> SectionCounts { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Section → digest of its secret content.</summary>
    public SortedDictionary<string, string> SecretDigests { get; set; } = new(StringComparer.Ordinal);

    public string ContentHash { get; set; } = string.Empty;
    public ConfigBackupSecretsInfo Secrets { get; set; } = new();
#pragma warning restore CA1819
}

/// <summary>
/// Describes how the secret part of a snapshot is sealed: the algorithm and the key wraps
/// that hold its data key.
/// </summary>
public sealed class ConfigBackupSecretsInfo
{
    public bool Included { get; set; }
    public string Algorithm { get; set; } = "AES-256-GCM";

    /// <summary>
    /// Which symmetric key sealed this backup.
    /// </summary>
    public string? KeyMode { get; set; }
#pragma warning disable CA1819
    public List<KeyWrap> Wraps { get; set; } = new();

    /// <summary>The data key wrapped only to the server's own key.</summary>
    public List<KeyWrap> ServerOnlyWraps { get; set; } = new();
#pragma warning restore CA1819
    /// <summary>A PBKDF2 container holding a sealed private key, when present.</summary>
    public PassphraseSealed? SealedPrivateKey { get; set; }
    public string? Note { get; set; }
}

/// <summary>
/// Decrypted secret contents of a snapshot.
/// </summary>
public sealed class ConfigBackupSecretBundle
{
#pragma warning disable CA1819
    /// <summary>
    /// Keys are ordinal and sorted, so bundle order does not depend on insertion order.
    /// </summary>
    public SortedDictionary<string, DkimKeys> Dkim { get; set; } = new(StringComparer.Ordinal);
    public SortedDictionary<string, AccountCredential> Passwords { get; set; } = new(StringComparer.Ordinal);
    public List<Evribex.Core.Domain.TlsCertificateRecord> TlsCertificates { get; set; } = new();
    public List<ApiKeyBackup> ApiKeys { get; set; } = new();
#pragma warning restore CA1819

    /// <summary>File name → file contents.</summary>
#pragma warning disable CA1819
    public SortedDictionary<string, string> Files { get; set; } = new(StringComparer.Ordinal);
#pragma warning restore CA1819
}

/// <summary>DKIM private keys (PEM) plus their selectors.</summary>
public sealed record DkimKeys(
    string RsaSelector,
    string RsaPrivateKeyPem,
    string Ed25519Selector,
    string Ed25519PrivateKeyPem,
    string LegacySelector,
    string LegacyPrivateKeyPem,
    string SigningMode);

/// <summary>A password credential and TOTP secret of one account.</summary>
public sealed record AccountCredential(string PasswordPhc, string TotpSecret);
