namespace Evribex.Server.Services.Identity;

/// <summary>
/// Kerberos / SPNEGO sign-in: with an uploaded keytab ("keytab") or the Windows machine account
/// ("machine"). The keytab is stored sealed; only its entry list is kept in clear for display.
/// </summary>
public sealed class KerberosSettings
{
    public bool Enabled { get; set; }
    /// <summary>"keytab" or "machine".</summary>
    public string Mode { get; set; } = "keytab";
    /// <summary>The primary realm, upper case.</summary>
    public string Realm { get; set; } = string.Empty;
    public List<string> AdditionalRealms { get; set; } = [];
    public List<string> Kdcs { get; set; } = [];
    public List<string> ServicePrincipals { get; set; } = [];
    /// <summary>Web sign-in tries Kerberos on its own, without the user asking.</summary>
    public bool AutoWebSignIn { get; set; }
    /// <summary>"NAME" (primary realm) or "REALM=NAME".</summary>
    public List<string> NetbiosAliases { get; set; } = [];
    public string? KeytabProtected { get; set; }
    public List<KeytabEntryInfo> KeytabEntries { get; set; } = [];
    public DateTimeOffset? KeytabUploadedUtc { get; set; }
    public DateTimeOffset? UpdatedAtUtc { get; set; }
}

/// <summary>One key of an uploaded keytab, as shown to the admin: principal, key version, encryption type.</summary>
public sealed record KeytabEntryInfo(string Principal, int Version, string EncryptionType);

/// <summary>One line of the Kerberos self-check: level ("ok", "warn", "error") and the text in German and English.</summary>
public sealed record KerberosCheckItem(string Level, string De, string En);
