namespace Evribex.Server.Services.Identity;

/// <summary>
/// A directory vendor profile: which objects are users, groups and contacts, which attribute is the
/// stable id, how logins, membership, disabled state and changes are read, and where each mapped
/// field lives by default.
/// </summary>
public sealed record LdapTemplate(
    string Id,
    string Name,
    string UserObjectFilter,
    string GroupObjectFilter,
    string? ContactObjectFilter,
    string IdAttribute,
    bool IdIsBinaryGuid,
    IReadOnlyList<string> LoginAttributes,
    IReadOnlyList<string> MemberAttributes,
    bool SupportsInChain,
    string DeltaAttribute,
    string DisabledMode,
    IReadOnlyDictionary<string, string> DefaultMap);

/// <summary>The built-in directory templates and the attribute rules shared by sync, login and password changes.</summary>
public static class LdapTemplates
{
    /// <summary>The fields an attribute map may target.</summary>
    public static readonly IReadOnlyList<string> Fields =
    [
        "login", "upn", "mail", "proxyAddresses", "aliases", "displayName", "givenName", "surname",
        "department", "phone", "mobile", "title", "company", "office", "manager", "employeeNumber",
        "photo", "groupMail",
    ];

    private static readonly LdapTemplate ActiveDirectory = new(
        "ad", "Active Directory",
        "(&(objectCategory=person)(objectClass=user))",
        "(objectClass=group)",
        "(objectClass=contact)",
        "objectGUID", true,
        ["sAMAccountName"],
        ["member"],
        SupportsInChain: true,
        DeltaAttribute: "uSNChanged",
        DisabledMode: "uac",
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["upn"] = "userPrincipalName", ["mail"] = "mail", ["proxyAddresses"] = "proxyAddresses",
            ["displayName"] = "displayName", ["givenName"] = "givenName", ["surname"] = "sn",
            ["department"] = "department", ["phone"] = "telephoneNumber", ["mobile"] = "mobile",
            ["title"] = "title", ["company"] = "company", ["office"] = "physicalDeliveryOfficeName",
            ["manager"] = "manager", ["employeeNumber"] = "employeeID", ["photo"] = "thumbnailPhoto",
            ["groupMail"] = "mail",
        });

    private static readonly LdapTemplate OpenLdap = new(
        "openldap", "OpenLDAP",
        "(objectClass=inetOrgPerson)",
        "(|(objectClass=groupOfNames)(objectClass=groupOfUniqueNames)(objectClass=posixGroup))",
        null,
        "entryUUID", false,
        ["uid"],
        ["member", "uniqueMember"],
        SupportsInChain: false,
        DeltaAttribute: "modifyTimestamp",
        DisabledMode: "pwdAccountLockedTime",
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["mail"] = "mail", ["aliases"] = "mailAlternateAddress", ["displayName"] = "displayName",
            ["givenName"] = "givenName", ["surname"] = "sn", ["department"] = "departmentNumber",
            ["phone"] = "telephoneNumber", ["mobile"] = "mobile", ["title"] = "title", ["company"] = "o",
            ["office"] = "roomNumber", ["manager"] = "manager", ["employeeNumber"] = "employeeNumber",
            ["photo"] = "jpegPhoto", ["groupMail"] = "mail",
        });

    /// <summary>The built-in templates.</summary>
    public static readonly IReadOnlyList<LdapTemplate> All =
    [
        ActiveDirectory,
        ActiveDirectory with { Id = "samba", Name = "Samba AD" },
        OpenLdap,
        OpenLdap with
        {
            Id = "freeipa", Name = "FreeIPA / 389 Directory Server",
            UserObjectFilter = "(&(objectClass=inetOrgPerson)(objectClass=posixAccount))",
            GroupObjectFilter = "(objectClass=groupOfNames)",
            IdAttribute = "ipaUniqueID",
            MemberAttributes = ["member"],
            DisabledMode = "nsAccountLock",
        },
        OpenLdap with { Id = "generic", Name = "Generic LDAP (inetOrgPerson)", DisabledMode = "shadowExpire" },
    ];

    /// <summary>The template with this id; an unknown or empty id gives Active Directory.</summary>
    public static LdapTemplate Get(string? id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? ActiveDirectory;

    /// <summary>
    /// The attribute that holds <paramref name="field"/>: the source's attribute map first (a blank
    /// entry switches the field off), then the template's default; null when neither names one.
    /// </summary>
    public static string? Attr(LdapTemplate t, IReadOnlyDictionary<string, string> map, string field)
    {
        if (map.TryGetValue(field, out var mapped))
            return string.IsNullOrWhiteSpace(mapped) ? null : mapped.Trim();
        return t.DefaultMap.TryGetValue(field, out var attribute) ? attribute : null;
    }

    /// <summary>Every attribute a user search needs to fill a record; the photo only when photos are synced.</summary>
    public static string[] UserAttributes(LdapTemplate t, IReadOnlyDictionary<string, string> map, bool syncPhotos)
    {
        var attributes = new List<string> { t.IdAttribute, "cn", "uid", "memberOf", t.DeltaAttribute };
        attributes.AddRange(t.LoginAttributes);
        foreach (var field in Fields)
        {
            if (field == "groupMail" || (field == "photo" && !syncPhotos)) continue;
            if (Attr(t, map, field) is { } a) attributes.Add(a);
        }
        attributes.AddRange(t.DisabledMode switch
        {
            "uac" => ["userAccountControl", "accountExpires"],
            "nsAccountLock" => ["nsAccountLock"],
            "shadowExpire" => ["shadowExpire"],
            "pwdAccountLockedTime" => ["pwdAccountLockedTime"],
            _ => Array.Empty<string>(),
        });
        return attributes.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>Every attribute a group search needs: id, names, addresses and members.</summary>
    public static string[] GroupAttributes(LdapTemplate t, IReadOnlyDictionary<string, string> map)
    {
        var attributes = new List<string> { t.IdAttribute, "cn", "displayName", "proxyAddresses", "memberUid" };
        if (Attr(t, map, "groupMail") is { } mail) attributes.Add(mail);
        attributes.AddRange(t.MemberAttributes);
        return attributes.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>The filter that finds the object with this external id (a GUID as its binary form where the template stores it so).</summary>
    public static string IdFilter(LdapTemplate t, string externalId)
    {
        if (t.IdIsBinaryGuid && Guid.TryParse(externalId, out var guid))
            return $"({t.IdAttribute}={LdapFilter.EscapeBinary(guid.ToByteArray())})";
        return $"({t.IdAttribute}={LdapFilter.Escape(externalId)})";
    }

    /// <summary>Members of a group; transitively where the directory evaluates the in-chain rule.</summary>
    public static string MemberOfFilter(LdapTemplate t, string groupDn) =>
        t.SupportsInChain
            ? $"(memberOf:{LdapFilter.MatchingRuleInChain}:={LdapFilter.Escape(groupDn)})"
            : $"(memberOf={LdapFilter.Escape(groupDn)})";

    /// <summary>
    /// Only objects changed since the last pass: above the recorded highest USN, or at or after the
    /// last modifyTimestamp. Null (no restriction) without a previous pass.
    /// </summary>
    public static string? DeltaFilter(LdapTemplate t, LdapSyncStatus? delta)
    {
        if (delta is null) return null;
        return t.DeltaAttribute switch
        {
            "uSNChanged" when delta.HighestUsn > 0 => $"(uSNChanged>={delta.HighestUsn + 1})",
            "modifyTimestamp" when !string.IsNullOrWhiteSpace(delta.LastModifyTimestamp) => $"(modifyTimestamp>={LdapFilter.Escape(delta.LastModifyTimestamp)})",
            _ => null,
        };
    }
}

/// <summary>A directory user as read by one search, normalized by the template.</summary>
public sealed record LdapUserRecord(
    string ExternalId,
    string DistinguishedName,
    string? Mail,
    IReadOnlyList<string> MailAliases,
    string DisplayName,
    string? Department,
    string? Phone,
    string? Title,
    IReadOnlyDictionary<string, string> Attributes,
    IReadOnlyList<string> LoginIdentifiers,
    bool Disabled,
    string? DisabledReason,
    byte[]? Photo,
    IReadOnlyList<string> GroupMembershipDns)
{
    public string Dn => DistinguishedName;
    public string? PrimaryEmail => Mail;
    public IReadOnlyList<string> Aliases => MailAliases;
    public IReadOnlyList<string> LoginNames => LoginIdentifiers;
}

/// <summary>A directory group: its address (if mail-enabled), aliases and member DNs / uids.</summary>
public sealed record LdapGroupRecord(
    string ExternalId,
    string Dn,
    string? Email,
    IReadOnlyList<string> Aliases,
    string DisplayName,
    IReadOnlyList<string> MemberDns,
    IReadOnlyList<string> MemberUids);

public static partial class LdapAttributeMapper
{
    /// <summary>
    /// A plain mail address: one '@' with a non-empty local part, and a domain with a dot inside,
    /// no spaces or angle brackets anywhere.
    /// </summary>
    public static bool IsAddress(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 320) return false;
        var at = value.IndexOf('@');
        if (at <= 0 || at != value.LastIndexOf('@')) return false;
        var domain = value[(at + 1)..];
        if (domain.Length < 3 || !domain.Contains('.') || domain.StartsWith('.') || domain.EndsWith('.')) return false;
        return !value.Any(c => char.IsWhiteSpace(c) || c is '<' or '>' or ',' or ';' or '"');
    }
}
