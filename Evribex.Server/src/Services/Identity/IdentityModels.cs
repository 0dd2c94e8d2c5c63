namespace Evribex.Server.Services.Identity;

/// <summary>
/// Kinds of identity source.
/// </summary>
public static class IdentitySourceKinds
{
    public const string Local = "local";

    public const string Ldap = "ldap";
    public const string Oidc = "oidc";

    /// <summary>
    /// Recognised, but not offered as a configurable source.
    /// </summary>
    public const string Scim = "scim";

    /// <summary>
    /// Local and Scim are not in this list.
    /// </summary>
    public static readonly string[] Configurable = [Ldap, Oidc];
}

/// <summary>
/// Attribute names a source manages.
/// </summary>
public static class ManagedFields
{
    /// <summary>
    /// The field lists below are built from these values, so changing one changes every list that
    /// holds it.
    /// </summary>
    public const string DisplayName = "displayName";
    public const string GivenName = "givenName";
    public const string Surname = "surname";
    public const string Email = "email";
    public const string Aliases = "aliases";
    public const string Department = "department";
    public const string Phone = "phone";
    public const string Mobile = "mobile";
    public const string Title = "title";
    public const string Company = "company";
    public const string Office = "office";
    public const string Active = "active";
    public const string Groups = "groups";
    public const string Password = "password";
    /// <summary>
    /// Photo is managed only by directory sources; the Scim list leaves it out.
    /// </summary>
    public const string Photo = "photo";
    public const string Members = "members";

    /// <summary>Fields of a user account managed by a directory source.</summary>
    public static readonly string[] Ldap =
    [
        DisplayName, GivenName, Surname, Email, Aliases, Department, Phone, Mobile, Title, Company, Office, Active, Groups, Password, Photo,
    ];

    /// <summary>The same fields as <see cref="Ldap"/>, without the photo.</summary>
    public static readonly string[] Scim =
    [
        DisplayName, GivenName, Surname, Email, Aliases, Department, Phone, Mobile, Title, Company, Office,
        Active, Groups, Password,
    ];

    /// <summary>
    /// Members appears only among the group fields; Password and Photo are never group fields.
    /// </summary>
    public static readonly string[] Group = [DisplayName, Email, Members, Active];
}

public sealed class IdentitySource
{
    /// <summary>
    /// Version 7 GUIDs are time-ordered, so source ids sort by creation.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();

    /// <summary>
    /// Throttle and directory-error events about this source carry this TenantId, not the
    /// DomainIds.
    /// </summary>
    public Guid TenantId { get; set; }

    /// <summary>Every tenant the source provisions accounts into. A source can be shared.</summary>
    public List<Guid> DomainIds { get; set; } = [];

    /// <summary>
    /// This name appears in warnings and server events on directory errors, next to the error text.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string Kind { get; set; } = IdentitySourceKinds.Ldap;
    /// <summary>
    /// When false, the verifier ignores the source and applies the domain login policy instead.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// This is null by default. The verifier binds only when Kind is ldap and this is set, so a
    /// source left at its defaults never checks passwords against the directory.
    /// </summary>
    public LdapSourceSettings? Ldap { get; set; }
    public OidcSourceSettings? Oidc { get; set; }
}

/// <summary>
/// The verifier clamps these values on use: MaxFailuresPerAccount to 1–100, LockoutMinutes to
/// 1–1440 and AuthCacheMinutes to at most 240. Larger or smaller stored values are kept as they
/// are.
/// </summary>
public sealed class LdapSourceSettings
{
    /// <summary>
    /// Directory vendor profile. Decides the user object filter and the id attribute.
    /// </summary>
    public string Template { get; set; } = "ad";

    /// <summary>
    /// Directory controllers / domain names.
    /// </summary>
    public List<string> Servers { get; set; } = [];

    /// <summary>Zero means "the default for <c>Security</c>".</summary>
    public int Port { get; set; }

    /// <summary><c>ldaps</c> (port 636), <c>starttls</c> (upgrade a port-389 connection) or
    /// <c>none</c> (cleartext).</summary>
    public string Security { get; set; } = "ldaps";

    public bool AllowUntrustedCertificate { get; set; }
    public int TimeoutSeconds { get; set; } = 10;

    /// <summary>Search base, e.g. <c>DC=example,DC=com</c>.</summary>
    public string BaseDn { get; set; } = string.Empty;

    /// <summary>Additional search bases. When set, accounts are searched beneath these instead of the
    /// single <c>BaseDn</c>. Empty means "search from <c>BaseDn</c>".</summary>
    public List<string> UserSearchBases { get; set; } = [];

    /// <summary>Service account used for searches. Empty means anonymous binds.</summary>
    public string BindDn { get; set; } = string.Empty;

    public bool AllowPasswordChange { get; set; }
    public bool AllowAdminPasswordReset { get; set; }

    /// <summary>Encrypted service account password; never stored in clear.</summary>
    public string? BindPasswordProtected { get; set; }

    /// <summary>
    /// The password check searches with the template's object filter and id filter; this filter
    /// does not enter that search.
    /// </summary>
    public string UserFilter { get; set; } = string.Empty;

    /// <summary>
    /// Group that defines who gets a Evribex account. Empty means "the whole directory".
    /// </summary>
    public string MailGroupDn { get; set; } = string.Empty;

    /// <summary>Extra filter ANDed onto the user filter, e.g. <c>(mail=*@example.com)</c>.</summary>
    public string GroupFilter { get; set; } = string.Empty;

    /// <summary>
    /// Filter for contact-only entries (people with an address but no account). Empty disables
    /// contacts.
    /// </summary>
    public string ContactFilter { get; set; } = string.Empty;

    /// <summary>Sync interval in minutes (the background cadence).</summary>
    public int SyncIntervalMinutes { get; set; } = 15;

    public bool SyncEnabled { get; set; } = true;

    public int FullSyncHour { get; set; } = 2;

    public bool SyncGroups { get; set; } = true;
    public bool SyncContacts { get; set; } = true;
    public bool SyncPhotos { get; set; } = true;

    /// <summary>Match an incoming directory user to an existing local account by e-mail before creating.</summary>
    public bool AdoptExistingByEmail { get; set; } = true;

    /// <summary>
    /// This is counted in days. The link's MissingSinceUtc records when the object first went
    /// missing.
    /// </summary>
    public int DeletedGraceDays { get; set; } = 30;

    /// <summary>
    /// 5 * 1024 gives 5120 MB, that is 5 GiB.
    /// </summary>
    public int DefaultQuotaMb { get; set; } = 5 * 1024;

    /// <summary>How long a successful directory password verification stays valid, so clients that reconnect
    /// per command (IMAP) do not hit the directory on every round trip. Capped at 240 minutes. The cached
    /// credential is a keyed hash held in memory only. Zero disables it.</summary>
    public int AuthCacheMinutes { get; set; } = 15;

    /// <summary>Failed binds per account after which further attempts are refused without contacting the directory.</summary>
    public int MaxFailuresPerAccount { get; set; } = 5;

    /// <summary>How long that lockout lasts.</summary>
    public int LockoutMinutes { get; set; } = 15;

    /// <summary>
    /// Keys compare ignoring case, so "Mail" and "mail" are one entry.
    /// </summary>
    public Dictionary<string, string> AttributeMap { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string> LoginAttributes { get; set; } = [];
}

/// <summary>
/// One role the identity provider grants, and what it maps to in Evribex.
/// </summary>
public sealed class OidcRoleMapping
{
    /// <summary>
    /// The claim name defaults to roles.
    /// </summary>
    public string Claim { get; set; } = "roles";
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// This is the role granted when the claim carries Value; it defaults to User.
    /// </summary>
    public string Role { get; set; } = "User";
}

/// <summary>
/// OpenID Connect source settings.
/// </summary>
public sealed class OidcSourceSettings
{
    public string? Provider { get; set; }

    /// <summary>
    /// Discovery authority. Set this instead of <c>MetadataUrl</c> unless the path is nonstandard.
    /// </summary>
    public string? Authority { get; set; }

    /// <summary>
    /// Full <c>.well-known/openid-configuration</c> URL, used when the provider's path cannot be
    /// derived from <c>Authority</c>.
    /// </summary>
    public string? MetadataUrl { get; set; }

    public string? ClientId { get; set; }

    /// <summary>
    /// Encrypted client secret. Optional: a public client using PKCE needs none.
    /// </summary>
    public string? ClientSecretProtected { get; set; }

    public string? Scopes { get; set; }

    /// <summary>
    /// Claim values that map to a Evribex role.
    /// </summary>
    public List<OidcRoleMapping> RoleMappings { get; set; } = [];

    /// <summary>Permitted email-claim names, in priority order.</summary>
    public List<string> EmailClaims { get; set; } = [];

    public string ButtonLabel { get; set; } = "Sign in with your identity provider";
    public bool ShowOnLoginPage { get; set; }
    public bool AutoProvision { get; set; }

    public string? RedirectBaseUrl { get; set; }

    /// <summary>
    /// Entra-style <c>tid</c> values that are permitted.
    /// </summary>
    public List<string> AllowedTenantIds { get; set; } = [];

    public bool ScimEnabled { get; set; }

    /// <summary>SHA-256 of the SCIM bearer token.</summary>
    public string? ScimTokenSha256 { get; set; }

    /// <summary>
    /// Allows <c>http://</c> metadata, for a development identity provider only.
    /// </summary>
    public bool AllowInsecureMetadata { get; set; }

    /// <summary>
    /// Accept OAuth 2.0 <c>access_token</c>s where an ID token is otherwise accepted.
    /// </summary>
    public bool AcceptAccessTokens { get; set; }

    /// <summary>Which <c>aud</c> values are accepted for access tokens.</summary>
    public List<string> AccessTokenAudiences { get; set; } = [];

    /// <summary>The issuers accepted for access tokens.</summary>
    public List<string> AccessTokenIssuers { get; set; } = [];
}

/// <summary>
/// Per-tenant login policy.
/// </summary>
public sealed class DomainLoginPolicy
{
    /// <summary>
    /// The verifier looks up the policy by the principal's DomainId.
    /// </summary>
    public Guid DomainId { get; set; }

    /// <summary>
    /// NetBIOS domain name for down-level logins (<c>CORP\alice</c>).
    /// </summary>
    public string NetBiosName { get; set; } = string.Empty;

    /// <summary>
    /// Whether a local password is accepted at the web login.
    /// </summary>
    public bool AllowLocalPasswordWeb { get; set; } = true;

    /// <summary>
    /// Same control for the mail protocols.
    /// </summary>
    public bool AllowLocalPasswordProtocols { get; set; } = true;

    /// <summary>
    /// Protocols (<see cref="AuthProtocols"/>) that accept nothing but a modern token. Empty refuses
    /// nothing at the password check.
    /// </summary>
    public List<string> ModernAuthOnlyProtocols { get; set; } = [];

    /// <summary>True when nothing differs from the defaults.</summary>
    public bool IsDefault => AllowLocalPasswordWeb && AllowLocalPasswordProtocols
                             && ModernAuthOnlyProtocols.Count == 0
                             && string.IsNullOrWhiteSpace(NetBiosName);
}

/// <summary>
/// A directory or SSO identity bound to one Evribex account.
/// </summary>
public sealed class PrincipalIdentityLink
{
    public Guid PrincipalId { get; set; }
    public Guid SourceId { get; set; }

    /// <summary>One of <see cref="IdentitySourceKinds"/>.</summary>
    public string Kind { get; set; } = IdentitySourceKinds.Ldap;

    /// <summary>The directory GUID (<c>objectGUID</c>) or the OIDC subject — the immutable identity
    /// that survives renames.</summary>
    public string ExternalId { get; set; } = string.Empty;

    public List<string> LoginNames { get; set; } = [];

    /// <summary>Address aliases imported with the identity.</summary>
    public List<string> SourceAddresses { get; set; } = [];

    /// <summary>
    /// Keys compare ignoring case, so attribute names differing only in case collapse into one.
    /// </summary>
    public Dictionary<string, string> Attributes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Distinguished name captured at the last sync; used for the bind when no service account is configured.
    /// </summary>
    public string? ExternalDn { get; set; }

    public DateTimeOffset LinkedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastSyncedUtc { get; set; }

    /// <summary>True when the source marked the account disabled or locked.</summary>
    public bool SourceDisabled { get; set; }

    /// <summary>SHA-256 of the last imported photo.</summary>
    public string? PhotoSha256 { get; set; }

    /// <summary>When the directory object first went missing, for the grace period.</summary>
    public DateTimeOffset? MissingSinceUtc { get; set; }

    public bool PendingDecision { get; set; }
}

/// <summary>
/// A contact published by an identity source.
/// </summary>
public sealed class ExternalContact
{
    public Guid SourceId { get; set; }
    public Guid TenantId { get; set; }
    public string ExternalId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Department { get; set; }
    public string? Phone { get; set; }
    public string? Title { get; set; }
    public string? Company { get; set; }
}

/// <summary>
/// Per-source replication state, so an operator can tell a quiet directory from a broken connection.
/// </summary>
public sealed class LdapSyncStatus
{
    /// <summary>
    /// Directory update sequence numbers are 64-bit, hence a long.
    /// </summary>
    public long HighestUsn { get; set; }
    /// <summary>
    /// A USN is only comparable on the server that issued it, so that server is stored with the
    /// value.
    /// </summary>
    public string? UsnServer { get; set; }
    public string? LastModifyTimestamp { get; set; }
    public DateTimeOffset? LastFullSyncUtc { get; set; }
    public DateTimeOffset? LastDeltaSyncUtc { get; set; }
    public string? LastError { get; set; }
}

/// <summary>
/// One import or synchronisation run, kept so an administrator can see which entries were rejected
/// and why.
/// </summary>
public sealed class IdentitySyncLogEntry
{
    /// <summary>
    /// Version 7 GUIDs are time-ordered, so log ids sort by creation.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid SourceId { get; set; }
    public Guid TenantId { get; set; }
    public DateTimeOffset StartedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// A run defaults to full mode.
    /// </summary>
    public string Mode { get; set; } = "full";

    /// <summary>
    /// This is true by default, so a failed run must set it explicitly.
    /// </summary>
    public bool Succeeded { get; set; } = true;

    public string Summary { get; set; } = string.Empty;
    public double DurationMs { get; set; }
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Disabled { get; set; }
    public int Skipped { get; set; }
    public List<string> Messages { get; set; } = [];

    /// <summary>Who invoked the operation.</summary>
    public string? Actor { get; set; }
}

/// <summary>
/// Identity sources and per-tenant login settings.
/// </summary>
public sealed class IdentityConfigState
{
    public List<IdentitySource> Sources { get; set; } = [];

    /// <summary>Keyed by tenant; absent means the defaults.</summary>
    public Dictionary<Guid, DomainLoginPolicy> DomainPolicies { get; set; } = [];

    public Dictionary<Guid, string> LocalUsernames { get; set; } = [];

    public KerberosSettings Kerberos { get; set; } = new();
    public OAuthServerSettings OAuth { get; set; } = new();
}

public sealed class IdentityLinkState
{
    /// <summary>
    /// This is keyed by principal id, so a principal holds at most one link.
    /// </summary>
    public Dictionary<Guid, PrincipalIdentityLink> Links { get; set; } = [];
    /// <summary>
    /// Keys compare ordinally, so bindings that differ only in case are distinct.
    /// </summary>
    public Dictionary<string, Guid> SsoBindings { get; set; } = new(StringComparer.Ordinal);
    public List<ExternalContact> Contacts { get; set; } = [];
    public Dictionary<Guid, LdapSyncStatus> SyncStatus { get; set; } = [];
    public List<IdentitySyncLogEntry> Log { get; set; } = [];
}
