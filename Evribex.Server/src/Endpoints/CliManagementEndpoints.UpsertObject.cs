/*
 * Creates or updates one management object for the command-line management API, chosen by the
 * canonical type name. Directory objects (Tenant, Domain, Account, Alias, ApiKey) are built by
 * merging request fields over the stored row and then over fixed defaults. They are checked
 * against the caller's role and tenant scope, and on a real run they are written through
 * IMailStore, followed by a hot-cache refresh and, when a cluster is active, a "hotcache"
 * invalidation broadcast. Server-wide settings (SpamGuard, SmtpQueue, Route, TransportRules,
 * TransactionalSend, ReputationShield, Server) are delegated to their settings services. Every
 * branch returns the same tuple of success flag, HTTP status, error code, message and a JSON view
 * of the resulting object, and dryRun skips all writes.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Security.Spam;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Security.EmailAuth;

namespace Evribex.Server.Endpoints;

/// <summary>
/// <c>POST /cli/v1/objects/{type}</c> – jamesctl-compatible named CRUD ("Keymap").
/// Every object type is checked against the caller's role and tenant scope,
/// written to the store and followed by a hot-cache refresh and, in a
/// cluster, an invalidation broadcast.
/// </summary>
public static partial class CliManagementEndpoints
{
    /// <summary>
    /// Upserts one management object. <paramref name="fields"/> carries the
    /// object attributes (jamesctl "CreateUpdateFields"), e.g.
    /// <c>{"name":"firma.de","isActive":true}</c> or
    /// <c>{"email":"info@firma.de","password":"…","members":["a@x","csv:/p"]}</c>.
    /// <c>dryRun</c> validates and returns the would-be object without
    /// persisting. For create verbs an existing object yields
    /// <c>409 ALREADY_EXISTS</c>; update verbs on a missing object yield
    /// <c>404</c> unless <c>allowUpsertCreate</c> is set.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("csharpsquid", "S3776", Justification = "The CLI keymap dispatches every management resource (Tenant/Domain/Account/Alias/…) per verb: the branchy validation and mutation must stay inline per branch so audit, hot-cache refresh and cluster invalidation are enforced uniformly (same pattern as the other cohesive endpoint mappers).")]
    public static async Task<(bool Ok, int StatusCode, string? Code, string? Message, JsonObject? Object)>
        HandleObjectAsync(
            IMailStore store,
            Evribex.Storage.Caching.HotPathCache hotCache,
            IClusterCoordinator cluster,
            SpamGuardSettingsService spamSvc,
            SmtpQueueSettingsService smtpSvc,
            TransportRulesSettingsService trSvc,
            TransactionalSendPolicyService txSvc,
            ReputationShieldService repSvc,
            ServerNetworkDiagnosticsService netSvc,
            Principal caller,
            string canonical,
            string? idOrName,
            JsonObject fields,
            string? variant,
            bool isCreate,
            bool dryRun,
            bool allowUpsertCreate,
            CancellationToken ct)
    {
        // Tenant scope for scoped lookups and cross-tenant checks: null for a ServerAdmin,
        // otherwise the caller's own tenant id.
        var scope = caller.Role != AdminRole.ServerAdmin ? caller.TenantId : (Guid?)null;

        // Each case below is self-contained and returns directly; an unrecognised canonical name
        // ends in the default case with 400 UNKNOWN_TYPE.
        switch (canonical)
        {
            // -------------------------------------------------- Tenant (Top-Top)
            case "Tenant":
            {
                // Tenants sit above every other scope, so only the ServerAdmin role may create or
                // change them, and this check comes before any store access.
                if (caller.Role != AdminRole.ServerAdmin)
                    return (false, 403, "FORBIDDEN",
                        "Managing tenants requires ServerAdmin privileges.", null);

                // The slug comes from the "slug" field, else from idOrName, and is trimmed and
                // lower-cased; when idOrName is a GUID and no slug field is sent, the slug is the
                // GUID text, which is not empty and passes the next check.
                var slug = (GetStr(fields, "slug") ?? idOrName ?? string.Empty)
                    .Trim().ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(slug))
                    return (false, 400, "INVALID_SLUG",
                        "Tenant 'slug' is required.", null);

                var tenants = await store.ListTenantsAsync(ct);
                Guid tid;
                // A GUID in idOrName selects the tenant by id; any other value matches the slug
                // case-insensitively, so "Acme" finds a tenant stored as "acme".
                var existing = Guid.TryParse(idOrName, out tid)
                    ? tenants.FirstOrDefault(t => t.Id == tid)
                    : tenants.FirstOrDefault(t => t.Slug.Equals(slug,
                        StringComparison.OrdinalIgnoreCase));

                // Create verbs reject an existing tenant; update verbs reject a missing one unless
                // allowUpsertCreate lets the update create it.
                if (isCreate && existing is not null)
                    return (false, 409, "ALREADY_EXISTS",
                        $"Tenant '{slug}' already exists.", null);
                if (!isCreate && !allowUpsertCreate && existing is null)
                    return (false, 404, "NOT_FOUND",
                        $"Tenant '{idOrName}' not found.", null);

                // TryEnum falls back to the stored lock mode, or None for a new tenant, when the
                // field is absent or not a valid BlobLockMode name.
                var lockMode = TryEnum(GetStr(fields, "defaultLockMode"),
                    existing?.DefaultLockMode ?? BlobLockMode.None);
                // Each property takes the request field first, then the stored value, then a
                // default; the slug of an existing tenant is always kept, so the slug field cannot
                // rename it. The new-tenant defaults are 100 domains, 10,000 principals, 25,000
                // outbound messages a day and 100 GiB (107374182400 bytes); quotaGb 2 gives 2 *
                // 1024^3 = 2147483648 bytes.
                var tenant = new Tenant
                {
                    Id = existing?.Id ?? Guid.CreateVersion7(),
                    Slug = existing?.Slug ?? slug,
                    Name = GetStr(fields, "name") ?? existing?.Name ?? slug,
                    IsActive = GetBool(fields, "isActive") ?? existing?.IsActive ?? true,
                    MaxDomains = GetInt(fields, "maxDomains") ?? existing?.MaxDomains ?? 100,
                    MaxPrincipals = GetInt(fields, "maxPrincipals") ?? existing?.MaxPrincipals ?? 10_000,
                    QuotaBytes = GetLong(fields, "quotaGb") is { } qg
                        ? qg * 1024L * 1024L * 1024L
                        : existing?.QuotaBytes ?? 100L * 1024L * 1024L * 1024L,
                    OutboundDailyLimit = GetInt(fields, "outboundDailyLimit") ?? existing?.OutboundDailyLimit ?? 25_000,
                    DefaultLockMode = lockMode,
                    DefaultRetentionDays = GetInt(fields, "defaultRetentionDays") ?? existing?.DefaultRetentionDays ?? 0,
                    CreatedAtUtc = existing?.CreatedAtUtc ?? DateTimeOffset.UtcNow
                };

                // A dry run skips all three writes but still returns the merged tenant below, so
                // the caller sees exactly what would be stored.
                if (!dryRun)
                {
                    // Writes first, then refreshes the local hot cache so it reads the new row,
                    // then broadcasts to other cluster nodes; the same order is used by every
                    // directory branch.
                    await store.UpsertTenantAsync(tenant, ct);
                    await hotCache.RefreshAsync(ct);
                    if (cluster.IsClusterActive)
                        await cluster.BroadcastInvalidationAsync("hotcache", ct);
                }
                // Returned on both real and dry runs with status 200, including for newly created
                // tenants.
                return (true, 200, null, null, SerializeTenant(tenant));
            }

            // ------------------------------------------------ Domain (jamesctl-Top)
            case "Domain":
            {
                // The name comes from the "name" field, else from idOrName unless that is a GUID;
                // an empty result is filled from the stored domain further down.
                var name = (GetStr(fields, "name") ?? (Guid.TryParse(idOrName, out _) ? null : idOrName)
                    ?? string.Empty).Trim().ToLowerInvariant();
                // Lists domains with the caller's scope (null for a ServerAdmin), and the existing
                // domain is then picked from that list by id or by case-insensitive name.
                var allDomains = await store.ListDomainsAsync(scope, ct);
                var existing = Guid.TryParse(idOrName, out var did)
                    ? allDomains.FirstOrDefault(d => d.Id == did)
                    : allDomains.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

                if (isCreate && existing is not null)
                    return (false, 409, "ALREADY_EXISTS",
                        $"Domain '{name}' already exists.", null);
                if (!isCreate && !allowUpsertCreate && existing is null)
                    return (false, 404, "NOT_FOUND",
                        $"Domain '{idOrName}' not found.", null);
                // An update addressed only by GUID with no "name" field keeps the stored name, so
                // it passes the dot check.
                if (string.IsNullOrWhiteSpace(name)) name = existing?.Name ?? string.Empty;
                // A first, cheap check: an empty name or one without a dot, such as "localhost",
                // gives 400 before any further store lookup.
                if (string.IsNullOrWhiteSpace(name) || !name.Contains('.'))
                    return (false, 400, "INVALID_DOMAIN",
                        "A valid domain name (e.g. firma.de) is required.", null);
                // The store lookup by name receives no scope argument, and a hit on a different
                // domain id, or any hit when no domain was found above, is a name clash.
                var clash = await store.GetDomainByNameAsync(name, ct);
                // For example, renaming domain A to a name already held by domain B gives 409,
                // while saving A under its own name passes because clash.Id equals A's id.
                if (clash is not null
                    && (existing?.Id is not { } eid || clash.Id != eid))
                    return (false, 409, "ALREADY_EXISTS",
                        $"Domain '{name}' already exists.", null);

                // Creating a domain, or changing its name other than by letter case, needs a
                // ServerAdmin; other roles may only update settings of an existing domain under
                // its current name.
                if ((existing is null || !existing.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    && !AdminRoles.IsServerAdmin(caller))
                    return (false, 403, "SERVER_ADMIN_ONLY",
                        "Only a ServerAdmin can create or rename domains.", null);

                // The full name-syntax check runs only for new or renamed names, so an existing
                // domain keeps updating under its stored name even if that name fails the current
                // rules.
                if ((existing is null || !existing.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    && !MailNameRules.IsValidDomainName(name))
                    return (false, 400, "INVALID_DOMAIN",
                        $"'{name}' is not a valid domain name.", null);

                // The owning tenant is kept for an existing domain, and a new one lands in the
                // caller's tenant unless a ServerAdmin sends a "tenant" field.
                var tenantId = existing?.TenantId ?? caller.TenantId;
                // Only a ServerAdmin may move or place a domain in another tenant; the "tenant"
                // field is read as a GUID id or, failing that, as a case-insensitive slug.
                if (caller.Role == AdminRole.ServerAdmin
                    && GetStr(fields, "tenant") is { Length: > 0 } tRef)
                {
                    var tenants = await store.ListTenantsAsync(ct);
                    var t = Guid.TryParse(tRef, out var parsedTid)
                        ? tenants.FirstOrDefault(x => x.Id == parsedTid)
                        : tenants.FirstOrDefault(x => x.Slug.Equals(tRef,
                            StringComparison.OrdinalIgnoreCase));
                    // A reference that matches no tenant is ignored and the tenant chosen above is
                    // kept, without an error.
                    if (t is not null) tenantId = t.Id;
                }

                // "dkimSigningMode" wins over the shorter "dkimMode" alias; the chosen mode is
                // also passed to the DKIM key step.
                var mode = GetStr(fields, "dkimSigningMode")
                    ?? GetStr(fields, "dkimMode");
                // PrimaryDomainId, CatchAllPrincipalId, PlusAddressingChar and the legacy DKIM
                // selector, algorithm and key are copied from the stored row and cannot be set
                // here. Sizes convert from MiB and GiB: maxMessageSizeMb 25 gives 26214400 bytes;
                // the defaults are 50 MiB (52428800) and 50 GiB (53687091200), and the default
                // selectors are built from the current UTC year.
                var domain = new MailDomain
                {
                    Id = existing?.Id ?? Guid.CreateVersion7(),
                    TenantId = tenantId,
                    Name = name,
                    PrimaryDomainId = existing?.PrimaryDomainId,
                    IsActive = GetBool(fields, "isActive") ?? existing?.IsActive ?? true,
                    PostmasterAddress = GetStr(fields, "postmasterAddress")
                                        ?? existing?.PostmasterAddress
                                        ?? $"postmaster@{name}",
                    CatchAllPrincipalId = existing?.CatchAllPrincipalId,
                    UsePlusAddressing = GetBool(fields, "usePlusAddressing")
                                        ?? existing?.UsePlusAddressing ?? true,
                    PlusAddressingChar = existing?.PlusAddressingChar ?? '+',
                    MaxMessageSizeBytes = GetLong(fields, "maxMessageSizeMb") is { } mx
                        ? mx * 1024L * 1024
                        : existing?.MaxMessageSizeBytes ?? 50L * 1024 * 1024,
                    QuotaBytes = GetLong(fields, "quotaGb") is { } qd
                        ? qd * 1024L * 1024 * 1024
                        : existing?.QuotaBytes ?? 50L * 1024 * 1024 * 1024,
                    MaxAccounts = GetInt(fields, "maxAccounts") ?? existing?.MaxAccounts ?? 1000,
                    OutboundDailyLimit = GetInt(fields, "outboundDailyLimit") ?? existing?.OutboundDailyLimit ?? 5000,
                    OutboundHourlyLimit = GetInt(fields, "outboundHourlyLimit") ?? existing?.OutboundHourlyLimit ?? 1000,
                    DkimSelector = existing?.DkimSelector ?? $"s{DateTime.UtcNow.Year}",
                    DkimAlgorithm = existing?.DkimAlgorithm ?? "rsa-sha256",
                    DkimPrivateKeyPem = existing?.DkimPrivateKeyPem,
                    DkimSigningMode = mode ?? existing?.DkimSigningMode ?? "Rsa2048",
                    DkimRsaSelector = GetStr(fields, "dkimRsaSelector")
                                       ?? existing?.DkimRsaSelector
                                       ?? $"s{DateTime.UtcNow.Year}",
                    DkimRsaPrivateKeyPem = GetStr(fields, "dkimRsaPrivateKeyPem")
                                           ?? existing?.DkimRsaPrivateKeyPem,
                    DkimEd25519Selector = GetStr(fields, "dkimEd25519Selector")
                                          ?? existing?.DkimEd25519Selector
                                          ?? $"ed{DateTime.UtcNow.Year}",
                    DkimEd25519PrivateKeyPem = GetStr(fields, "dkimEd25519PrivateKeyPem")
                                               ?? existing?.DkimEd25519PrivateKeyPem,
                    RetentionLockMode = TryEnum(GetStr(fields, "retentionLockMode"),
                                         existing?.RetentionLockMode ?? BlobLockMode.None),
                    RetentionDays = GetInt(fields, "retentionDays") ?? existing?.RetentionDays ?? 0,
                    CreatedAtUtc = existing?.CreatedAtUtc ?? DateTimeOffset.UtcNow,
                };
                var keysGenerated = false;
                // The instance returned by EnsureDualDkimKeys, not `domain`, is the one stored and
                // serialized; the step runs before the dryRun check, so a dry run shows the same
                // key result.
                var domainWithKeys = DkimSignerService.EnsureDualDkimKeys(domain, out keysGenerated, mode);

                // Nothing is written on a dry run, and the response still comes from
                // domainWithKeys.
                if (!dryRun)
                {
                    await store.UpsertDomainAsync(domainWithKeys, ct);
                    await hotCache.RefreshAsync(ct);
                    if (cluster.IsClusterActive)
                        await cluster.BroadcastInvalidationAsync("hotcache", ct);
                }
                // Returned as status 200 for both create and update.
                return (true, 200, null, null, SerializeDomain(domainWithKeys));
            }

            // -------------------------------------- Account (Local-Part / Principal)
            case "Account":
            {
                var email = (GetStr(fields, "email")
                    ?? GetStr(fields, "name")
                    ?? (Guid.TryParse(idOrName, out _) ? null : idOrName)
                    ?? string.Empty).Trim().ToLowerInvariant();

                // jamesctl addresses accounts by id; the JMAP/CLI mutator by email.
                Principal? existing;
                // A GUID in idOrName loads the principal by id; any other value resolves the
                // principal that owns the email address.
                if (Guid.TryParse(idOrName, out var pid))
                {
                    existing = await store.GetPrincipalByIdAsync(pid, ct);
                }
                else
                {
                    // With no usable email there is nothing to look up, so the account is treated
                    // as new.
                    existing = !string.IsNullOrWhiteSpace(email)
                        ? await store.GetAddressOwnerAsync(email, ct)
                        : null;
                }
                // A soft-deleted principal counts as absent, so a create can go ahead and receives
                // a new id rather than reviving the deleted row.
                if (existing?.DeletedAtUtc is not null)
                    existing = null;

                // Scope and role checks run before the exists/not-found checks, so a
                // non-ServerAdmin aiming at another tenant's account gets 403 and learns nothing
                // about whether it exists.
                if (existing is not null && scope is not null && existing.TenantId != scope)
                    return (false, 403, "FORBIDDEN",
                        "Cross-tenant account modification is not permitted.", null);
                // CanManagePrincipal guards the target itself; CanAssignRole further down guards
                // the role being granted.
                if (existing is not null && !AdminRoles.CanManagePrincipal(caller, existing))
                    return (false, 403, "FORBIDDEN_TARGET",
                        "Only a ServerAdmin can change ServerAdmin or ComplianceAuditor accounts.", null);
                if (isCreate && existing is not null)
                    return (false, 409, "ALREADY_EXISTS",
                        $"Account '{email}' already exists.", null);
                if (!isCreate && !allowUpsertCreate && existing is null)
                    return (false, 404, "NOT_FOUND",
                        $"Account '{idOrName}' not found.", null);
                // An update addressed by GUID without an email field keeps the stored login name.
                if (string.IsNullOrWhiteSpace(email))
                    email = existing?.Name ?? string.Empty;
                // The only shape check that applies to every caller is the presence of '@'; the
                // stricter IsValidAddress check runs only for non-ServerAdmins.
                if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
                    return (false, 400, "INVALID_EMAIL",
                        "A valid 'email' (e.g. info@firma.de) is required.", null);

                var domPart = email.Split('@').Last();
                // Callers below ServerAdmin must use a syntactically valid address in a domain of
                // their own tenant, and an explicit "domain" field must name that same domain.
                if (!AdminRoles.IsServerAdmin(caller))
                {
                    var belongs = MailNameRules.IsValidAddress(email)
                        && await TenantScopeGuard.IsAddressInTenantAsync(
                            store, email, caller.TenantId, ct);
                    if (!belongs)
                        return (false, 403, "DOMAIN_NOT_IN_TENANT",
                            $"'{email}' is not in a domain of your tenant.", null);

                    // A Domain-Admin may not name a domain other than the one
                    // the address lives in.
                    var domField = GetStr(fields, "domain");
                    // The comparison is trimmed and case-insensitive, so " X.Example " matches
                    // "x.example"; an absent or empty field is not checked.
                    if (domField is { Length: > 0 }
                        && !domField.Trim().Equals(domPart,
                            StringComparison.OrdinalIgnoreCase))
                        return (false, 400, "DOMAIN_MISMATCH",
                            "The 'domain' field must match the domain of 'email'.", null);
                }

                // The domain record is looked up within the caller's scope and supplies TenantId
                // and DomainId for a new account.
                var allDomains = await store.ListDomainsAsync(scope, ct);
                var domain = allDomains.FirstOrDefault(d =>
                    d.Name.Equals(domPart, StringComparison.OrdinalIgnoreCase));
                // A new account needs its domain to exist; an existing account may keep its stored
                // domain ids even when none matches. Because of this check, `domain!` below is
                // reached only when the domain is non-null.
                if (domain is null && existing is null)
                    return (false, 400, "DOMAIN_NOT_FOUND",
                        $"Domain '{domPart}' does not exist yet. Create the Domain first.", null);

                // jamesctl @type: "list" or "group" makes a list, anything else a user.
                var type = (variant ?? GetStr(fields, "@type") ?? GetStr(fields, "type")
                            ?? (existing?.Type == PrincipalType.DistributionList ? "List" : "User"))
                    .Trim();
                // Only "list" or "group", in any case, make a DistributionList; every other value,
                // such as "User" or a typo, makes a User. A stored list with no type field maps to
                // "List" and stays a list.
                var pType = type.Equals("list", StringComparison.OrdinalIgnoreCase)
                            || type.Equals("group", StringComparison.OrdinalIgnoreCase)
                    ? PrincipalType.DistributionList
                    : PrincipalType.User;

                // The default role is the stored role, or User for a new account; TryRoleField
                // returns false when the field names an unknown role.
                var validRole = TryRoleField(fields, existing?.Role ?? AdminRole.User, out var role);
                if (!validRole)
                    return (false, 400, "INVALID_ROLE",
                        "Unknown role. Allowed: User, TenantAdmin, ServerAdmin, ComplianceAuditor.", null);
                // Applies on both create and update, including when the role is unchanged.
                if (!AdminRoles.CanAssignRole(caller, role))
                    return (false, 403, "FORBIDDEN_ROLE",
                        "Only a ServerAdmin can grant the ServerAdmin or ComplianceAuditor role.", null);

                // Computed before the checks below because the lockout check needs the intended
                // active state.
                var isActive = GetBool(fields, "isActive")
                               ?? existing?.IsActive ?? true;
                // Both checks only matter for updates: a changed email must not belong to another
                // live principal, and the change must not leave the server without a required
                // admin.
                if (existing is not null)
                {
                    // The clash is ignored when the owner is this same account or is soft-deleted.
                    var clashAddr = await store.GetAddressOwnerAsync(email, ct);
                    if (clashAddr is not null && clashAddr.DeletedAtUtc is null
                        && clashAddr.Id != existing.Id)
                        return (false, 409, "ADDRESS_IN_USE",
                            $"Address '{email}' already belongs to account '{clashAddr.Name}'.", null);

                    // A non-null result is a (code, message) pair that is returned as 409.
                    var lockout = await AdminEndpoints.CheckAdminLockoutReasonAsync(
                        store, caller, existing, role, isActive, pType, ct);
                    if (lockout is not null)
                        return (false, 409, lockout.Value.Item1, lockout.Value.Item2, null);
                }

                // Optional new password (jamesctl "password"); otherwise keep
                // the hash – or give a fresh account a random placeholder.
                var pw = GetStr(fields, "password");
                // Precedence: a plaintext "password" is hashed; otherwise "passwordPhc" is stored
                // as given; otherwise the stored hash is kept.
                var pwhash = !string.IsNullOrWhiteSpace(pw) ? PasswordHasher.Hash(pw)
                    : GetStr(fields, "passwordPhc") is { } phc ? phc
                    : existing?.PasswordPhc;
                // A new User with no password at all receives the hash of 16 random bytes written
                // as 32 hex characters; the plaintext is not kept or returned.
                if (pType == PrincipalType.User && existing is null
                    && string.IsNullOrWhiteSpace(pwhash))
                    pwhash = PasswordHasher.Hash(
                        Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)));

                // The id, tenant, domain, TOTP secret, used bytes and creation time come from the
                // stored row when there is one. quotaMb 512 gives 536870912 bytes, and the default
                // is 5368709120 bytes (5 GiB).
                var principal = new Principal
                {
                    Id = existing?.Id ?? Guid.CreateVersion7(),
                    TenantId = existing?.TenantId ?? domain!.TenantId,
                    DomainId = existing?.DomainId ?? domain?.Id,
                    Type = pType,
                    Role = role,
                    Name = email,
                    DisplayName = GetStr(fields, "displayName")
                                  ?? existing?.DisplayName
                                  ?? email.Split('@')[0],
                    PasswordPhc = pwhash,
                    TotpSecret = existing?.TotpSecret,
                    IsActive = isActive,
                    QuotaBytes = GetLong(fields, "quotaMb") is { } qm
                        ? qm * 1024L * 1024L
                        : existing?.QuotaBytes ?? 5368709120L,
                    UsedBytes = existing?.UsedBytes ?? 0,
                    OutboundDailyLimit = GetInt(fields, "outboundDailyLimit") ?? existing?.OutboundDailyLimit ?? 500,
                    ForwardAddress = fields.ContainsKey("forwardAddress")
                        ? GetStr(fields, "forwardAddress")
                        : existing?.ForwardAddress,
                    ForwardKeepOriginal = GetBool(fields, "forwardKeepOriginal")
                                          ?? existing?.ForwardKeepOriginal ?? true,
                    VacationEnabled = GetBool(fields, "vacationEnabled")
                                      ?? existing?.VacationEnabled ?? false,
                    VacationSubject = GetStr(fields, "vacationSubject")
                                      ?? existing?.VacationSubject ?? string.Empty,
                    VacationBody = GetStr(fields, "vacationBody")
                                   ?? existing?.VacationBody ?? string.Empty,
                    CreatedAtUtc = existing?.CreatedAtUtc ?? DateTimeOffset.UtcNow,
                };

                // jamesctl list-members: an explicit target set; a "list" with
                // no "members" key keeps its current set.
                var members = GetStringArray(fields, "members");

                // On a dry run, nothing below runs, so no address row, mailboxes or list members
                // are written.
                if (!dryRun)
                {
                    try
                    {
                        await store.UpsertPrincipalAsync(principal, ct);
                    }
                    catch (Exception ex)
                    {
                        // Only the principal write is inside the try; a failure there returns 422
                        // with the exception message, and the later address and mailbox writes are
                        // not attempted.
                        return (false, 422, "QUOTA_OR_STORE_ERROR", ex.Message, null);
                    }
                    // An address is mailbox-addressable only through a
                    // principal_address row; keep the login address and the
                    // primary mailbox address in sync.
                    await store.UpsertAddressAsync(new PrincipalAddress
                    {
                        Address = principal.Name,
                        PrincipalId = principal.Id,
                        TenantId = principal.TenantId,
                        IsPrimary = true,
                        IsEnabled = principal.IsActive,
                    }, ct);
                    // Users receive their default mailboxes; lists replace their members only when
                    // a "members" array was read from the request.
                    if (pType == PrincipalType.User)
                        await store.EnsureDefaultMailboxesAsync(principal.Id, ct);
                    else if (members is not null)
                        await store.SetListMembersAsync(principal.Id, members, ct);

                    // The cache refresh comes after the address and membership writes so the
                    // refreshed cache includes them.
                    await hotCache.RefreshAsync(ct);
                    if (cluster.IsClusterActive)
                        await cluster.BroadcastInvalidationAsync("hotcache", ct);
                }
                // The members echoed back are those from the request, or null when none were sent,
                // not a reread of the stored list.
                return (true, 200, null, null,
                    SerializeAccount(principal, members));
            }

            // -------------------------------- Alias (jamesctl alias-db-backend)
            case "Alias":
            {
                // The alias address comes from "address" or idOrName; the target is optional and
                // is normalised in the same way.
                var address = (GetStr(fields, "address") ?? idOrName ?? string.Empty)
                    .Trim().ToLowerInvariant();
                var aliasTarget = GetStr(fields, "target")?.Trim().ToLowerInvariant();

                // Unlike the Account branch, the full address syntax check applies to every
                // caller, ServerAdmin included.
                if (string.IsNullOrWhiteSpace(address) || !MailNameRules.IsValidAddress(address))
                    return (false, 400, "INVALID_ALIAS",
                        "A valid 'address' email is required.", null);
                // Non-ServerAdmins may only create aliases in domains of their own tenant.
                if (!AdminRoles.IsServerAdmin(caller))
                {
                    var belongs = await TenantScopeGuard.IsAddressInTenantAsync(
                        store, address, caller.TenantId, ct);
                    if (!belongs)
                        return (false, 403, "DOMAIN_NOT_IN_TENANT",
                            $"'{address}' is not in a domain of your tenant.", null);
                }

                // The current owner of the address, if any; it decides both the implicit target
                // and the collision check.
                var existingAddress = await store.GetAddressOwnerAsync(address, ct);

                Principal? targetPrincipal;
                // An explicit target is resolved by address; without one, the alias stays on its
                // current owner, which lets a caller change only the flags of an existing alias.
                if (!string.IsNullOrWhiteSpace(aliasTarget))
                {
                    targetPrincipal = await store.GetPrincipalByAddressAsync(aliasTarget, ct);
                }
                else
                {
                    targetPrincipal = existingAddress;
                }

                // This covers both an unknown target and a new alias sent without a target.
                if (targetPrincipal is null)
                    return (false, 400, "TARGET_NOT_FOUND",
                        $"Target account '{aliasTarget}' was not found.", null);
                // The target must lie in the caller's tenant; a ServerAdmin has no scope and skips
                // this check.
                if (scope is not null && targetPrincipal.TenantId != scope)
                    return (false, 403, "FORBIDDEN",
                        "Cross-tenant alias modification is not permitted.", null);

                // An alias cannot be moved from one principal to another; the address must be free
                // or already belong to the target.
                if (existingAddress is not null && existingAddress.Id != targetPrincipal.Id)
                    return (false, 409, "ADDRESS_IN_USE",
                        $"Address '{address}' already belongs to '{existingAddress.Name}'.", null);
                if (address.Equals(targetPrincipal.Name, StringComparison.OrdinalIgnoreCase))
                    return (false, 409, "IS_PRIMARY_ADDRESS",
                        $"Address '{address}' is already the primary address of '{targetPrincipal.Name}'.", null);

                // Flags and description left out keep the stored alias row's values.
                var storedAlias = existingAddress is null ? null
                    : (await store.ListAddressesAsync(existingAddress.Id, ct)).FirstOrDefault(a =>
                        a.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
                // Always written as a non-primary row; isMasked, description and isEnabled fall
                // back to the stored row, then to false, empty and true.
                var newAddress = new PrincipalAddress
                {
                    Address = address,
                    PrincipalId = targetPrincipal.Id,
                    TenantId = targetPrincipal.TenantId,
                    IsPrimary = false,
                    IsMasked = GetBool(fields, "isMasked") ?? storedAlias?.IsMasked ?? false,
                    Description = GetStr(fields, "description") ?? storedAlias?.Description ?? string.Empty,
                    IsEnabled = GetBool(fields, "isEnabled") ?? storedAlias?.IsEnabled ?? true
                };

                // A dry run skips the write, and the response is built from the same newAddress.
                if (!dryRun)
                {
                    await store.UpsertAddressAsync(newAddress, ct);
                    await hotCache.RefreshAsync(ct);
                    if (cluster.IsClusterActive)
                        await cluster.BroadcastInvalidationAsync("hotcache", ct);
                }

                // The target in the response is the principal's login name, even when the request
                // named the target by one of its other addresses.
                var rsp = new System.Text.Json.Nodes.JsonObject
                {
                    ["address"] = newAddress.Address,
                    ["target"] = targetPrincipal.Name, // jamesctl target is a principal name
                    ["description"] = newAddress.Description,
                    ["isMasked"] = newAddress.IsMasked,
                    ["isEnabled"] = newAddress.IsEnabled
                };
                // Status 200 covers both a new alias and an updated one.
                return (true, 200, null, null, rsp);
            }

            // -------------------- API key (jamesctl api-key: immutable)
            case "ApiKey":
            {
                // Any non-create verb is refused before the body is read, so an API key's role,
                // sender and limits are fixed once it is minted.
                if (!isCreate) // create-only resource; replace = delete + create
                    return (false, 400, "IMMUTABLE_KEY",
                        "API keys are immutable; create a new key and delete the old one to rotate.", null);

                // Optional stored-token role (default TenantAdmin); granting an
                // elevated role is restricted exactly like account management.
                if (!TryRoleField(fields, AdminRole.TenantAdmin, out var keyRole))
                    return (false, 400, "INVALID_ROLE",
                        "Unknown role. Allowed: User, TenantAdmin, ServerAdmin, ComplianceAuditor.", null);
                // An unknown role gives 400 and an elevated role without ServerAdmin gives 403,
                // the same as in the Account branch.
                if (!AdminRoles.CanAssignRole(caller, keyRole))
                    return (false, 403, "FORBIDDEN_ROLE",
                        "Only a ServerAdmin can mint a ServerAdmin or ComplianceAuditor API key.", null);

                // Role=User tokens submit as that address (internal fallback).
                var senderAddress = GetStr(fields, "senderAddress")?.Trim().ToLowerInvariant();
                // A sender address is optional for elevated keys, but when one is given, a
                // non-ServerAdmin must own its domain through their tenant.
                if (!string.IsNullOrWhiteSpace(senderAddress)
                    && !AdminRoles.IsServerAdmin(caller))
                {
                    // The check does not verify address syntax; only the '@' test below applies to
                    // it.
                    var inTenant = await TenantScopeGuard.IsAddressInTenantAsync(
                        store, senderAddress, caller.TenantId, ct);
                    if (!inTenant)
                        return (false, 403, "DOMAIN_NOT_IN_TENANT",
                            $"'{senderAddress}' is not in a domain of your tenant.", null);
                }

                // Submit-only guardrail: Role=User keys MUST name a sender.
                if (keyRole == AdminRole.User
                    && (string.IsNullOrWhiteSpace(senderAddress)
                        || !senderAddress.Contains('@')))
                    return (false, 400, "INVALID_SENDER",
                        "Role=User transactional keys require 'senderAddress'.", null);

                // Sender-collision guardrail: a sender address must not
                // already belong to another principal. Checked up front so a
                // dryRun reports the collision too.
                if (!string.IsNullOrWhiteSpace(senderAddress))
                {
                    // Any existing owner of the sender address blocks the key, so a transactional
                    // sender address is never shared with a mailbox or another key.
                    var senderOwner = await store.GetAddressOwnerAsync(senderAddress, ct);
                    if (senderOwner is not null)
                        return (false, 409, "SENDER_IN_USE",
                            $"Sender address '{senderAddress}' already belongs to '{senderOwner.Name}'.", null);
                }

                // One id serves as the principal id, the app-password owner and the embedded part
                // of the display token.
                var mintedId = Guid.CreateVersion7();
                // 20 random bytes give a 40-character lower-case hex secret; only its hash is
                // stored.
                var secret = Convert.ToHexStringLower(
                    System.Security.Cryptography.RandomNumberGenerator.GetBytes(20));
                // "N" formats the GUID as 32 hex digits without hyphens, giving a synthetic login
                // name unique to this key.
                var apiSubjectName = $"apikey-{mintedId:N}@cli.local";
                var label = GetStr(fields, "label") ?? "CLI API Key";

                // Missing allowedCidrs becomes an empty list.
                var cidrs = GetStringArray(fields, "allowedCidrs") ?? System.Array.Empty<string>();
                var expiresIn = GetInt(fields, "expiresInDays");
                // expiresInDays 30 expires the key 30 days from now; zero, negative or absent
                // gives no expiry.
                DateTimeOffset? expiresAt = expiresIn is > 0
                    ? DateTimeOffset.UtcNow.AddDays(expiresIn.Value)
                    : null;

                // A new principal of type ApiKey in the caller's tenant, with 10,000 outbound
                // messages a day unless the request sets outboundDailyLimit.
                var subject = new Principal
                {
                    Id = mintedId,
                    TenantId = caller.TenantId,
                    Type = PrincipalType.ApiKey,
                    Role = keyRole,
                    Name = apiSubjectName,
                    DisplayName = label,
                    OutboundDailyLimit = GetInt(fields, "outboundDailyLimit") ?? 10_000,
                    // API keys authenticate a workload, not a mailbox.
                    IsBulkExempt = true,
                };

                // Stores the hash of the secret, never the secret itself, together with the CIDR
                // list and expiry.
                var stored = new AppPassword
                {
                    PrincipalId = mintedId,
                    Label = label,
                    TokenHashHex = SecretTokenHasher.HashToken(secret),
                    AllowedCidrs = cidrs,
                    ExpiresAtUtc = expiresAt,
                };

                // Read before the dryRun check so a dry run can still echo the requested category.
                var defaultCategory = GetStr(fields, "defaultCategory");
                // On a dry run, nothing is stored, yet the response below still includes a freshly
                // generated token, which cannot be used because its hash was never saved.
                if (!dryRun)
                {
                    // The principal is written before the app password, which refers to it by
                    // PrincipalId, and before the category, which is keyed by the same id.
                    await store.UpsertPrincipalAsync(subject, ct);
                    await store.InsertAppPasswordAsync(stored, ct);
                    if (!string.IsNullOrWhiteSpace(defaultCategory))
                        await txSvc.SetApiKeyDefaultCategoryAsync(mintedId, defaultCategory, ct);
                    // A transactional sender must resolve to this key's
                    // subject (login-address row, no mailbox access).
                    if (!string.IsNullOrWhiteSpace(senderAddress))
                    {
                        // Checked again right before writing; if the address already resolves to a
                        // principal, no address row is added and the earlier check is not repeated
                        // as an error.
                        var senderExisting = await store.GetPrincipalByAddressAsync(senderAddress, ct);
                        if (senderExisting is null)
                            await store.UpsertAddressAsync(new PrincipalAddress
                            {
                                Address = senderAddress,
                                PrincipalId = mintedId,
                                TenantId = caller.TenantId,
                                IsPrimary = false,
                                Description = label
                            }, ct);
                    }
                    // Refreshed only after every row for the key exists, so the cache never holds
                    // a key without its sender address.
                    await hotCache.RefreshAsync(ct);
                    if (cluster.IsClusterActive)
                        await cluster.BroadcastInvalidationAsync("hotcache", ct);
                }
                // The effective default category (dry-run: requested value).
                var resolvedCategory = txSvc.GetApiKeyDefaultCategory(mintedId) ?? defaultCategory;

                // The copy-once display token is smk_<subjectId>_<secret>.
                var resp = SerializeApiKey(subject, System.Array.Empty<PrincipalAddress>(), stored, resolvedCategory!);
                // The plaintext secret appears only in this response field, in the form smk_
                // followed by 32 hex digits, an underscore and 40 hex digits, and cannot be
                // recovered afterwards.
                resp["apiKey"] = $"smk_{mintedId:N}_{secret}";
                // API key creation answers 201, also on a dry run.
                return (true, 201, null, null, resp);
            }

            // ---------------- SpamGuard (server config, update/get) --------
            case "SpamGuard":
            {
                // SpamGuard settings are server-wide, so only ServerAdmins may change them.
                if (caller.Role != AdminRole.ServerAdmin)
                    return (false, 403, "FORBIDDEN",
                        "Updating SpamGuard requires ServerAdmin privileges.", null);

                // The whole fields object is bound to the update DTO, and null members mean "leave
                // unchanged"; this runs before the dryRun check, so a wrongly typed field raises a
                // JsonException even in a dry run.
                var dto = JsonSerializer.Deserialize<Services.UpdateSpamGuardSettingsDto>(fields, CompactJson)
                          ?? new Services.UpdateSpamGuardSettingsDto(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
                // A dry run returns the current snapshot, not a preview with the requested changes
                // applied.
                if (dryRun)
                {
                    var dsnap = spamSvc.GetSnapshot();
                    return (true, 200, null, null,
                        JsonSerializer.SerializeToNode(dsnap, CompactJson)?.AsObject());
                }
                // The service applies the update and returns the resulting snapshot, which is
                // serialized as the response.
                var snap = await spamSvc.UpdateSettingsAsync(dto, ct);
                return (true, 200, null, null,
                    JsonSerializer.SerializeToNode(snap, CompactJson)?.AsObject());
            }

            // ---------------- SmtpQueue (server config: SMTP relay posture) -
            case "SmtpQueue":
            {
                // SMTP queue settings are server-wide, so only ServerAdmins may change them.
                if (caller.Role != AdminRole.ServerAdmin)
                    return (false, 403, "FORBIDDEN",
                        "Updating SmtpQueue requires ServerAdmin privileges.", null);

                // If deserialization yields null, the fallback DTO passes null for every argument
                // except the one fixed false, so applying it changes nothing beyond that argument.
                var dto = JsonSerializer.Deserialize<UpdateSmtpQueueSettingsDto>(fields, CompactJson)
                          ?? new UpdateSmtpQueueSettingsDto(
                              null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                              false,
                              null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                              null, null, null, null, null);
                // Only a real run applies the update; validation errors from the service are
                // reported as 400 INVALID_SMTPQUEUE.
                if (!dryRun)
                {
                    // The service returns whether the update was accepted, an error text and the
                    // resulting snapshot.
                    var (queueOk, queueError, queueSnapshot) = await smtpSvc.UpdateAsync(dto, ct);
                    if (!queueOk)
                        return (false, 400, "INVALID_SMTPQUEUE", queueError, null);
                    return (true, 200, null, null,
                        JsonSerializer.SerializeToNode(queueSnapshot, CompactJson)?.AsObject());
                }
                // A dry run returns the unchanged current settings.
                return (true, 200, null, null,
                    JsonSerializer.SerializeToNode(smtpSvc.GetSnapshot(), CompactJson)?.AsObject());
            }

            // ---------------- Outbound routing (relay mappings) -------------
            case "Route":
            {
                // Routes are stored inside the server-wide SMTP queue settings, so only
                // ServerAdmins may manage them.
                if (caller.Role != AdminRole.ServerAdmin)
                    return (false, 403, "FORBIDDEN",
                        "Managing outbound routes requires ServerAdmin privileges.", null);

                // The route key is the destination domain, taken from "domain" or idOrName and
                // lower-cased.
                var dom = (GetStr(fields, "domain") ?? idOrName ?? string.Empty)
                    .Trim().ToLowerInvariant();
                // Requires a dot, as in "partner.example"; an empty or single-label value gives
                // 400.
                if (string.IsNullOrWhiteSpace(dom) || !dom.Contains('.'))
                    return (false, 400, "INVALID_DOMAIN",
                        "A valid destination 'domain' (e.g. partner.example) is required.", null);

                // Routes live inside the SMTP queue settings, keyed by Domain and matched
                // case-insensitively.
                var current = smtpSvc.GetSnapshot();
                // Works on a copy of the current route list, which is then sent back whole as the
                // new list.
                var list = current.OutboundCustomRoutes.ToList();
                // At most the first case-insensitive match is replaced; idx is -1 when the domain
                // has no route yet.
                var idx = list.FindIndex(x => x.Domain.Equals(dom, StringComparison.OrdinalIgnoreCase));
                if (isCreate && idx >= 0)
                    return (false, 409, "ALREADY_EXISTS", $"Route for '{dom}' already exists.", null);
                if (!isCreate && !allowUpsertCreate && idx < 0)
                    return (false, 404, "NOT_FOUND", $"Route for '{dom}' not found.", null);

                // The stored row, or null for a new route.
                var united = idx >= 0 ? list[idx] : null;

                // Field principle: a key that IS present in the request
                // applies; an absent key keeps the current value (defaults
                // only for new rows). password/clearPassword and
                // description are accepted and persisted.
                var targetHost = fields.ContainsKey("targetHost") ? GetStr(fields, "targetHost") ?? string.Empty : united?.TargetHost ?? string.Empty;
                // A new route defaults to port 25, tlsMode "StartTlsOptional", priority 100,
                // enabled, no smart-host bypass and no description.
                var port = GetInt(fields, "targetPort") ?? united?.TargetPort ?? 25;
                var tlsMode = GetStr(fields, "tlsMode") ?? united?.TlsMode ?? "StartTlsOptional";
                // Because presence is tested with ContainsKey, sending "username": null clears the
                // username, while leaving the key out keeps it.
                var username = fields.ContainsKey("username") ? GetStr(fields, "username") : united?.Username;
                // A password is sent only when given; hasPassword carries the stored state so the
                // service can tell a kept password from a new or cleared one.
                var password = GetStr(fields, "password");
                var hasPassword = united?.HasPassword ?? false;
                var clearPassword = GetBool(fields, "clearPassword") ?? false;
                var description = GetStr(fields, "description") ?? united?.Description ?? string.Empty;
                var routeEnabled = GetBool(fields, "enabled") ?? united?.Enabled ?? true;
                // A string such as "a.example; b.example" splits on commas, semicolons and spaces
                // into two trimmed entries; an empty string gives an empty list, while an absent
                // key keeps the stored list.
                IReadOnlyList<string>? senderDomains = fields.ContainsKey("senderDomains")
                    ? (GetStr(fields, "senderDomains") ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    : united?.SenderDomains;
                var priority = GetInt(fields, "priority") ?? united?.Priority ?? 100;
                var bypass = GetBool(fields, "bypassSmartHost") ?? united?.BypassSmartHost ?? false;

                // Positional construction, so the argument order must match the SmtpCustomRouteDto
                // constructor.
                var route = new SmtpCustomRouteDto(dom, targetHost, port, tlsMode, username,
                    password, hasPassword, clearPassword, description, routeEnabled,
                    senderDomains, priority, bypass);
                // A dry run leaves the list untouched and returns the route as built from the
                // request.
                if (!dryRun)
                {
                    // Replaces the matched row in place or appends the new one.
                    if (idx >= 0) list[idx] = route; else list.Add(route);
                    // Apart from the fixed false, the route list is the only non-null argument, so
                    // the update is meant to change only the custom routes.
                    var (routeOk, routeError, next) = await smtpSvc.UpdateAsync(new UpdateSmtpQueueSettingsDto(
                        null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                        false,
                        null, null,
                        list,
                        null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                        null, null), ct);
                    // A rejected list gives 400 INVALID_ROUTE with the service's message, and
                    // nothing is applied.
                    if (!routeOk)
                        return (false, 400, "INVALID_ROUTE", routeError, null);
                    // Rereads the route from the saved snapshot so the response shows the stored
                    // form; it falls back to the built route if the domain is missing from the
                    // result.
                    route = next.OutboundCustomRoutes.FirstOrDefault(x => x.Domain.Equals(dom,
                        StringComparison.OrdinalIgnoreCase)) ?? route;
                    // Create verbs answer 201 and updates answer 200.
                    return (true, isCreate ? 201 : 200, null, null,
                        JsonSerializer.SerializeToNode(route, CompactJson)?.AsObject());
                }
                // The dry-run response always uses 200, even for a create verb.
                return (true, 200, null, null,
                    JsonSerializer.SerializeToNode(route, CompactJson)?.AsObject());
            }

            // ---------------- TransportRules (server config) ---------------
            case "TransportRules":
            {
                // Transport rules are server-wide, so only ServerAdmins may change them.
                if (caller.Role != AdminRole.ServerAdmin)
                    return (false, 403, "FORBIDDEN",
                        "Updating TransportRules requires ServerAdmin privileges.", null);

                // Null DTO members mean "leave unchanged"; an all-null fallback replaces a null
                // deserialization result.
                var dto = JsonSerializer.Deserialize<UpdateTransportRulesDto>(fields, CompactJson)
                          ?? new UpdateTransportRulesDto(null, null, null, null, null, null, null);
                // The result and error handling follow the SmtpQueue branch, with the code
                // INVALID_TRANSPORTRULES.
                if (!dryRun)
                {
                    var (rulesOk, rulesError, rulesSnapshot) = await trSvc.UpdateAsync(dto, ct);
                    if (!rulesOk)
                        return (false, 400, "INVALID_TRANSPORTRULES", rulesError, null);
                    return (true, 200, null, null,
                        JsonSerializer.SerializeToNode(rulesSnapshot, CompactJson)?.AsObject());
                }
                // A dry run returns the current rules unchanged.
                return (true, 200, null, null,
                    JsonSerializer.SerializeToNode(trSvc.GetSnapshot(), CompactJson)?.AsObject());
            }

            // ---------------- TransactionalSend ----------------------------
            case "TransactionalSend":
            {
                // Uses the AdminRoles helper rather than comparing Role directly, and answers with
                // SERVER_ADMIN_ONLY instead of FORBIDDEN.
                if (!AdminRoles.IsServerAdmin(caller))
                    return (false, 403, "SERVER_ADMIN_ONLY",
                        "Updating the server-wide TransactionalSend policy requires ServerAdmin privileges.", null);

                // A non-empty 'preset' applies that preset instead of a field update.
                var presetName = GetStr(fields, "preset");
                // The preset shortcut runs only on a real run; a dry run with a preset falls
                // through to the field path below and returns the current snapshot.
                if (presetName is { Length: > 0 } && !dryRun)
                {
                    // The service applies the named preset and returns the resulting policy, and
                    // any other fields in the request are ignored.
                    var appliedPreset = await txSvc.ApplyPresetAsync(presetName, ct);
                    return (true, 200, null, null,
                        JsonSerializer.SerializeToNode(appliedPreset, CompactJson)?.AsObject());
                }

                // Null DTO members mean "leave unchanged", as in the other settings branches.
                var dto = JsonSerializer.Deserialize<UpdateTransactionalSendPolicyDto>(fields, CompactJson)
                          ?? new UpdateTransactionalSendPolicyDto(null, null, null, null, null, null, null, null, null);
                if (!dryRun)
                {
                    var (policyOk, policyError, policySnapshot) = await txSvc.UpdatePolicyAsync(dto, ct);
                    if (!policyOk)
                        return (false, 400, "INVALID_TRANSACTIONAL_SEND", policyError, null);
                    return (true, 200, null, null,
                        JsonSerializer.SerializeToNode(policySnapshot, CompactJson)?.AsObject());
                }
                // A dry run returns the current policy unchanged.
                return (true, 200, null, null,
                    JsonSerializer.SerializeToNode(txSvc.GetSnapshot(), CompactJson)?.AsObject());
            }

            // ---------------- ReputationShield (server config) -------------
            case "ReputationShield":
            {
                // Gated by the same AdminRoles helper as TransactionalSend, returning
                // SERVER_ADMIN_ONLY.
                if (!AdminRoles.IsServerAdmin(caller))
                    return (false, 403, "SERVER_ADMIN_ONLY",
                        "Updating the server-wide ReputationShield policy requires ServerAdmin privileges.", null);

                // A non-empty 'preset' applies that preset instead of a field update.
                var repPreset = GetStr(fields, "preset");
                // As with TransactionalSend, a preset is applied only on a real run and replaces
                // any field update.
                if (repPreset is { Length: > 0 } && !dryRun)
                {
                    // The service also receives a flag computed from the caller's role, passed the
                    // same way to every ReputationShield service call in this branch.
                    var applied = await repSvc.ApplyPresetAsync(repPreset,
                        caller.Role == AdminRole.ServerAdmin, ct);
                    return (true, 200, null, null,
                        JsonSerializer.SerializeToNode(applied, CompactJson)?.AsObject());
                }

                // The field update path binds the fields to the update DTO; an all-null fallback
                // changes nothing.
                var dto = JsonSerializer.Deserialize<UpdateReputationShieldDto>(fields, CompactJson)
                          ?? new UpdateReputationShieldDto(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
                if (!dryRun)
                {
                    var (shieldOk, shieldError, shieldSnapshot) = await repSvc.UpdatePolicyAsync(dto,
                        caller.Role == AdminRole.ServerAdmin, ct);
                    if (!shieldOk)
                        return (false, 400, "INVALID_REPUTATION_SHIELD", shieldError, null);
                    return (true, 200, null, null,
                        JsonSerializer.SerializeToNode(shieldSnapshot, CompactJson)?.AsObject());
                }
                // A dry run returns the current snapshot, passing the same role flag as the
                // update.
                return (true, 200, null, null,
                    JsonSerializer.SerializeToNode(repSvc.GetSnapshot(caller.Role == AdminRole.ServerAdmin),
                        CompactJson)?.AsObject());
            }

            // Server settings are a singleton object, and only the host name is changeable here.
            case "Server":
            {
                // Server settings require the ServerAdmin role.
                if (caller.Role != AdminRole.ServerAdmin)
                    return (false, 403, "FORBIDDEN",
                        "Updating Server settings requires ServerAdmin privileges.", null);

                // Only a non-empty serverHostName on a real run is applied, trimmed of surrounding
                // whitespace; any other field is ignored.
                var serverHostName = GetStr(fields, "serverHostName");
                if (serverHostName is { Length: > 0 } && !dryRun)
                    await netSvc.UpdateServerHostNameAsync(serverHostName.Trim(), ct);

                // The response reads the host name back from the service, so a dry run shows the
                // current name, not the requested one.
                return (true, 200, null, null, new JsonObject
                {
                    ["id"] = "singleton",
                    ["serverHostName"] = netSvc.CurrentServerHostName,
                });
            }

            // Unknown type names are a client error, and no store access happens.
            default:
                return (false, 400, "UNKNOWN_TYPE",
                    $"Unsupported object type '{canonical}'.", null);
        }
    }
}
