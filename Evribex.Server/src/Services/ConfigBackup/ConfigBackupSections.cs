/*
 * Holds the section names of a snapshot and three fixed sets grouping them; a name can sit in
 * several sets, and server-files belongs to none.
 */
using System.Collections.Generic;

namespace Evribex.Server.Services.ConfigBackup;

/// <summary>Section names of a configuration backup snapshot and how they are grouped.</summary>
public static class ConfigBackupSections
{
    public const string ConfigPrefix = "config:";
    public const string Dkim = "dkim";
    public const string Passwords = "passwords";
    public const string TlsCertificates = "tls-certificates";
    public const string ApiKeys = "api-keys";
    public const string Sieve = "sieve";
    public const string ServerFiles = "server-files";
    public const string Licence = "licence";

    /// <summary>
    /// Ordinal sets are case-sensitive, so "DKIM" is not a member.
    /// </summary>
    public static readonly IReadOnlySet<string> TenantSections =
        new HashSet<string>(StringComparer.Ordinal) { Dkim, Passwords, Sieve };

    public static readonly IReadOnlySet<string> SecretSections =
        new HashSet<string>(StringComparer.Ordinal) { Dkim, Passwords, TlsCertificates, ApiKeys, Licence };

    /// <summary>
    /// Each member is also secret; dkim and tls-certificates are secret but not listed here.
    /// </summary>
    public static readonly IReadOnlySet<string> ExplicitOnlySections =
        new HashSet<string>(StringComparer.Ordinal) { Licence, Passwords, ApiKeys };
}
