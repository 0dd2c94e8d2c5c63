/*
 * Turns a directory entry plus a template and field map into user, group and contact records, with
 * no I/O. Each Map method first derives an external id with ExternalIdOf and skips the entry when
 * there is none. It then resolves logical field names to attribute names through
 * LdapTemplates.Attr, so one set of rules serves several directory schemas. Addresses is shared by
 * user and contact mapping, IsDisabled reads the template's lock scheme against a clock the caller
 * passes in, and ExpandMembers flattens the group records that MapGroup produces.
 */
using System.Globalization;

namespace Evribex.Server.Services.Identity;

/// <summary>Pure mapping rules: vendor directory entry + template → normalized record. No I/O.</summary>
public static partial class LdapAttributeMapper
{
    /// <summary>
    /// Exactly 256 × 1024 bytes. MapUser leaves Photo null for a larger or empty value rather than
    /// truncating it.
    /// </summary>
    public const int MaxPhotoBytes = 262_144;               // ~256 KB, enforced at sync
    private const int UacAccountDisable = 0x2;              // ADS_UF_ACCOUNTDISABLE
    /// <summary>
    /// Equal to long.MaxValue. IsDisabled treats this value and 0 as "never expires".
    /// </summary>
    private const long AccountExpiresNever = 9223372036854775807L;

    /// <summary>
    /// A null result makes every Map method skip the entry. A 16-byte binary id and its textual
    /// Guid form both come out in "D" format, so either form of the same id yields the same string.
    /// A non-binary id is only trimmed.
    /// </summary>
    public static string? ExternalIdOf(LdapEntry e, LdapTemplate t)
    {
        if (t.IdIsBinaryGuid)
        {
            var raw = e.GetBytes(t.IdAttribute);
            if (raw is { Length: 16 }) return new Guid(raw).ToString("D");
            // Some stacks hand back the textual form; accept it too, normalized.
            var text = e.Get(t.IdAttribute);
            return Guid.TryParse(text, out var g) ? g.ToString("D") : null;
        }
        var value = e.Get(t.IdAttribute);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>Returns (primarySmtp, aliases). Reads proxyAddresses (SMTP: primary, smtp: alias) then mail.</summary>
    public static (string? Primary, List<string> Aliases) Addresses(
        LdapEntry e, LdapTemplate t, IReadOnlyDictionary<string, string> map)
    {
        // Example: an uppercase SMTP: value X plus a mail value equal to X in another case give
        // primary x and no extra alias, because Clean lowercases both before they are compared.
        string? primary = null;
        var aliases = new List<string>();
        var proxyAttr = LdapTemplates.Attr(t, map, "proxyAddresses");
        if (proxyAttr is not null)
            foreach (var p in e.GetAll(proxyAttr))
            {
                // This ordinal branch catches every SMTP: value, so an invalid primary never falls
                // through to the alias branch. The first valid SMTP: entry becomes primary and
                // later ones become aliases. Mixed-case prefixes such as Smtp: go to the alias
                // branch.
                if (p.StartsWith("SMTP:", StringComparison.Ordinal))
                {
                    var a = Clean(p[5..]);
                    if (IsAddress(a)) { if (primary is null) primary = a; else aliases.Add(a); }
                }
                else if (p.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase))
                {
                    var a = Clean(p[5..]);
                    if (IsAddress(a)) aliases.Add(a);
                }
            }

        // mail becomes primary only when proxyAddresses supplied none. Otherwise it is added as an
        // alias unless it equals the primary.
        var mailAttr = LdapTemplates.Attr(t, map, "mail");
        var mail = mailAttr is null ? null : e.Get(mailAttr);
        if (mail is not null && IsAddress(Clean(mail)))
        {
            var m = Clean(mail);
            if (primary is null) primary = m;
            else if (m != primary) aliases.Add(m);
        }

        var aliasAttr = LdapTemplates.Attr(t, map, "aliases");
        if (aliasAttr is not null)
            foreach (var a in e.GetAll(aliasAttr))
            {
                // An smtp: prefix in any case is stripped. Bare addresses are taken as they are.
                var v = Clean(a.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase) ? a[5..] : a);
                if (IsAddress(v)) aliases.Add(v);
            }

        // With no primary so far, the first alias is promoted. The returned list is deduplicated
        // and excludes the primary, so the promoted alias is not repeated.
        if (primary is null && aliases.Count > 0) primary = aliases[0];
        return (primary, aliases.Distinct(StringComparer.Ordinal).Where(a => a != primary).ToList());
    }

    public static LdapUserRecord? MapUser(LdapEntry e, LdapTemplate t, IReadOnlyDictionary<string, string> map, DateTimeOffset now)
    {
        var id = ExternalIdOf(e, t);
        if (id is null) return null;
        var (mail, aliases) = Addresses(e, t, map);
        var given = Attr("givenName"); var surname = Attr("surname");
        var displayName = Attr("displayName");
        // Fallback chain: given and surname joined and trimmed (a given name alone gives just that
        // name), then cn, the primary mail, and finally the id. This means the display name is
        // never null.
        if (displayName is null)
        {
            displayName = given is not null || surname is not null ? $"{given} {surname}".Trim() : null;
            displayName ??= NullIfEmpty(e.Get("cn")) ?? mail ?? id;
        }

        // Take skips blank values and stores trimmed ones, so an absent attribute leaves no key.
        var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Take(string key, string? v) { if (!string.IsNullOrWhiteSpace(v)) attrs[key] = v!.Trim(); }
        Take("givenName", given); Take("surname", surname);
        Take("mobile", Attr("mobile")); Take("company", Attr("company")); Take("office", Attr("office"));
        Take("manager", Attr("manager")); Take("employeeNumber", Attr("employeeNumber"));

        // Login identifiers, lowercased, deduped.
        var logins = new List<string>();
        // Candidates are the template's LoginAttributes plus the mapped upn and login fields.
        // OfType drops unmapped (null) fields, and an attribute name repeated in any case is read
        // only once.
        foreach (var la in t.LoginAttributes.Concat(new[] { LdapTemplates.Attr(t, map, "upn"),
            LdapTemplates.Attr(t, map, "login") })
            .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var v = NullIfEmpty(e.Get(la));
            // Lowercasing here lets the ordinal Distinct at construction drop the same login when
            // it is found through two attributes.
            if (v is not null) logins.Add(v.Trim().ToLowerInvariant());
        }
        var upnAttr = LdapTemplates.Attr(t, map, "upn");
        // Unlike the lowercased login copy, the UPN in attrs keeps its original casing.
        if (upnAttr is not null && NullIfEmpty(e.Get(upnAttr)) is { } upn) attrs["upn"] = upn;

        var (disabled, reason) = IsDisabled(e, t, now);

        byte[]? photo = null;
        var photoAttr = LdapTemplates.Attr(t, map, "photo");
        if (photoAttr is not null && e.GetBytes(photoAttr) is { } raw
            && raw.Length is > 0 and <= MaxPhotoBytes)
            photo = raw;

        return new LdapUserRecord(
            ExternalId: id,
            DistinguishedName: e.DistinguishedName,
            Mail: mail,
            MailAliases: aliases,
            DisplayName: displayName,
            Department: Attr("department"),
            Phone: Attr("phone"),
            Title: Attr("title"),
            Attributes: attrs,
            LoginIdentifiers: logins.Distinct(StringComparer.Ordinal).ToArray(),
            Disabled: disabled,
            DisabledReason: reason,
            Photo: photo,
            GroupMembershipDns: e.GetAll("memberOf"));

        // Shared by every field above. Returns null for an unmapped field or a blank value, and
        // trimmed text otherwise.
        string? Attr(string field)
        {
            var a = LdapTemplates.Attr(t, map, field);
            return a is null ? null : NullIfEmpty(e.Get(a));
        }
    }

    /// <summary>
    /// Reads proxyAddresses by its fixed name rather than through the map. Only the first uppercase
    /// SMTP: entry is kept, and later ones are ignored rather than treated as aliases. The mapped
    /// groupMail is used only when no primary was found. Members come from every template member
    /// attribute, deduplicated case-insensitively, and memberUid values are passed through
    /// separately.
    /// </summary>
    public static LdapGroupRecord? MapGroup(LdapEntry e, LdapTemplate t, IReadOnlyDictionary<string, string> map)
    {
        var id = ExternalIdOf(e, t);
        if (id is null) return null;
        string? primary = null;
        var aliases = new List<string>();
        foreach (var p in e.GetAll("proxyAddresses"))
        {
            if (p.StartsWith("SMTP:", StringComparison.Ordinal) && IsAddress(Clean(p[5..])))
            { if (primary is null) primary = Clean(p[5..]); }
            else if (p.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase) && IsAddress(Clean(p[5..])))
                aliases.Add(Clean(p[5..]));
        }
        var mailAttr = LdapTemplates.Attr(t, map, "groupMail");
        if (mailAttr is not null && NullIfEmpty(e.Get(mailAttr)) is { } mail && IsAddress(Clean(mail)))
            if (primary is null) primary = Clean(mail);

        var members = t.MemberAttributes.SelectMany(e.GetAll).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var displayName = NullIfEmpty(e.Get("displayName")) ?? NullIfEmpty(e.Get("cn")) ?? primary ?? id;
        return new LdapGroupRecord(id, e.DistinguishedName, primary,
            aliases.Where(a => a != primary).Distinct().ToArray(), displayName, members, e.GetAll("memberUid"));
    }

    /// <summary>
    /// Returns null when there is no id or no valid address, so contacts without a reachable
    /// mailbox are skipped. Aliases are discarded.
    /// </summary>
    public static ExternalContact? MapContact(LdapEntry e, LdapTemplate t, IReadOnlyDictionary<string, string> map,
        Guid sourceId, Guid tenantId)
    {
        var id = ExternalIdOf(e, t);
        if (id is null) return null;
        var (mail, _) = Addresses(e, t, map);
        // External contacts carry the external SMTP target in targetAddress.
        if (mail is null)
        {
            // Only an smtp:-prefixed targetAddress, in any case, is used. Other address types
            // leave mail null, and the check below then skips the entry.
            var target = e.Get("targetAddress");
            if (target is not null && target.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase)) mail = Clean(target[5..]);
        }
        if (mail is null || !IsAddress(mail)) return null;
        return new ExternalContact
        {
            ExternalId = id, SourceId = sourceId, TenantId = tenantId,
            Email = mail,
            DisplayName = Attr("displayName") ?? NullIfEmpty(e.Get("cn")) ?? mail,
            Department = Attr("department"), Phone = Attr("phone"), Title = Attr("title"), Company = Attr("company"),
        };

        string? Attr(string field)
        {
            var a = LdapTemplates.Attr(t, map, field);
            return a is null ? null : NullIfEmpty(e.Get(a));
        }
    }

    /// <summary>
    /// A null or unrecognised DisabledMode falls to default and reports the account as enabled.
    /// Reason is null whenever Disabled is false.
    /// </summary>
    public static (bool Disabled, string? Reason) IsDisabled(LdapEntry e, LdapTemplate t, DateTimeOffset now)
    {
        switch (t.DisabledMode)
        {
            case "uac":
                // The disable bit is tested before expiry, so an account that is both disabled and
                // expired reports the disable reason.
                if (long.TryParse(e.Get("userAccountControl"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var uac)
                    && (uac & UacAccountDisable) != 0)
                    return (true, "userAccountControl: ACCOUNTDISABLE");
                // The value is a Windows file time (100-ns ticks since 1601 UTC). An expiry equal
                // to now already counts as reached.
                if (long.TryParse(e.Get("accountExpires"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var exp)
                    && exp > 0 && exp != AccountExpiresNever)
                {
                    try
                    {
                        if (DateTime.FromFileTimeUtc(exp) <= now.UtcDateTime) return (true, "accountExpires reached");
                    }
                    catch (ArgumentOutOfRangeException) { /* nonsense value: treat as no expiry */ }
                }
                return (false, null);
            case "nsAccountLock":
                return string.Equals(e.Get("nsAccountLock"), "true", StringComparison.OrdinalIgnoreCase)
                    ? (true, "nsAccountLock") : (false, null);
            case "shadowExpire":
                // A value N expires at UnixEpoch plus N days, and the comparison includes now.
                // Zero, negative or unparseable values never expire.
                if (long.TryParse(e.Get("shadowExpire"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var days)
                    && days > 0 && DateTimeOffset.UnixEpoch.AddDays(days) <= now)
                    return (true, "shadowExpire reached");
                return (false, null);
            case "pwdAccountLockedTime":
                // Any value present counts as locked, whatever its content.
                return e.GetAll("pwdAccountLockedTime").Count > 0 ? (true, "pwdAccountLockedTime") : (false, null);
            default:
                return (false, null);
        }
    }

    /// <summary>Flattens nested group membership (members pointing at other groups) into user DNs.</summary>
    public static HashSet<string> ExpandMembers(string groupDn, IReadOnlyDictionary<string, LdapGroupRecord> groupsByDn, int maxDepth = 16)
    {
        // Depth-first walk: a member DN that is a key in groupsByDn is recursed into as a group,
        // and anything else is collected as a user. seen stops cycles and repeated subgroups. With
        // the default maxDepth of 16, groups at depths 0 to 16 are expanded. The start group is
        // never in the result, and an unknown groupDn yields an empty set.
        var users = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Walk(string dn, int depth)
        {
            // The depth test runs before seen.Add, so a group cut off by depth is not marked as
            // seen.
            if (depth > maxDepth || !seen.Add(dn)) return;
            if (!groupsByDn.TryGetValue(dn, out var group)) return;
            foreach (var m in group.MemberDns)
                if (groupsByDn.ContainsKey(m)) Walk(m, depth + 1);
                else users.Add(m);
        }
        Walk(groupDn, 0);
        return users;
    }

    /// <summary>
    /// Every address comparison in this file works on this trimmed, lowercased form.
    /// </summary>
    private static string Clean(string a) => a.Trim().ToLowerInvariant();
    private static string? NullIfEmpty(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
