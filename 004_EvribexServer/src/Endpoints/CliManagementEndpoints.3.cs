using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using Evribex.Core.Domain;
using Evribex.Core.Crypto;
using Evribex.Storage.Caching;
using Evribex.Core.Abstractions;
using Evribex.Security;
using Evribex.Security.Auth;
using Evribex.Server.Endpoints;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static partial class CliManagementEndpoints
{
    public const string SchemaVersionHeader = "X-Evribex-Schema-Version";

    private static async Task<IResult> HandleCreateObjectAsync(
        string type,
        string? variant,
        JsonObject? body,
        HttpContext http,
        IMailStore store,
        HotPathCache hotCache,
        IClusterCoordinator cluster,
        WebAuthnAndStepUpService auth,
        CancellationToken ct)
    {
        var (caller, errorResult) = await RequireCallerAsync(http, auth, store, AdminRole.Operator, ct);
        if (errorResult is not null || caller is null) return errorResult!;

        var canonical = CanonicalType(type, out var parsed);
        // Explicit --variant flag wins over the variant parsed from the type segment.
        var v = variant ?? parsed;

        var spam = http.RequestServices.GetRequiredService<SpamGuardSettingsService>();
        var smtp = http.RequestServices.GetRequiredService<SmtpQueueSettingsService>();
        var rules = http.RequestServices.GetRequiredService<TransportRulesSettingsService>();
        var txPolicy = http.RequestServices.GetRequiredService<TransactionalSendPolicyService>();
        var repShield = http.RequestServices.GetRequiredService<ReputationShieldService>();
        var netDiag = http.RequestServices.GetRequiredService<ServerNetworkDiagnosticsService>();

        var (ok, httpStatus, error, message, set) = await UpsertOrPatchObjectAsync(
            isCreate: true,
            canonical: canonical,
            variant: v,
            idOrName: null,
            fields: body,
            caller: caller,
            store: store,
            hotCache: hotCache,
            cluster: cluster,
            spamSvc: spam,
            smtpSvc: smtp,
            trSvc: rules,
            txSvc: txPolicy,
            repSvc: repShield,
            netSvc: netDiag,
            dryRun: false,
            ct: ct);

        if (!ok)
        {
            return Results.Json(new { error = error ?? "CREATE_FAILED", message = message ?? "Create failed." }, statusCode: httpStatus);
        }

        http.Response.Headers[SchemaVersionHeader] = CachedSchema.Value.Version;
        return Results.Json(set, CompactJson, statusCode: 201);
    }

    public static string CanonicalType(string raw, out string? variant)
    {
        variant = null;
        var s = (raw ?? string.Empty).Trim();
        if (s.StartsWith("x:", StringComparison.OrdinalIgnoreCase)) s = s[2..];

        // Optional trailing variant (e.g. "ApiKey/all" or "smtp/outbound")
        var slash = s.IndexOf('/');
        if (slash > 0)
        {
            variant = s[(slash + 1)..].Trim();
            s = s[..slash].Trim();
        }

        return s.ToLowerInvariant() switch
        {
            "tenant" or "tenants" => "Tenant",
            "domain" or "domains" or "maildomain" => "Domain",
            "account" or "accounts" or "user" or "users" or "principal" or "principals" => "Account",
            "alias" or "aliases" => "Alias",
            "apikey" or "apikeys" or "api-key" or "api-keys" => "ApiKey",
            "route" or "routes" or "outboundroute" or "outbound-route" or "outboundroutes" => "Route",
            "spamguard" or "spam" => "SpamGuard",
            "smtpqueue" or "smtp" or "queuesettings" => "SmtpQueue",
            "transportrules" or "rules" or "transport" => "TransportRules",
            "transactionalsend" or "transactional-send" or "sendpolicy" or "api-warming" or "apiwarming" => "TransactionalSend",
            "reputationshield" or "reputation-shield" or "reputation" or "suppression" => "ReputationShield",
            "server" or "status" => "Server",
            _ => s,
        };
    }

    private static async Task<List<JsonObject>> QueryObjectsAsync(
        string canonical,
        string? filter,
        Principal caller,
        IMailStore store,
        SpamGuardSettingsService spamSvc,
        SmtpQueueSettingsService smtpSvc,
        TransportRulesSettingsService trSvc,
        TransactionalSendPolicyService txSvc,
        ReputationShieldService repSvc,
        ClusterLicenseService licenseSvc,
        ServerNetworkDiagnosticsService netSvc,
        CancellationToken ct)
    {
        var tenantScope = caller.Role != AdminRole.Admin ? caller.TenantId : null as Guid?;
        var results = new List<JsonObject>();

        switch (canonical)
        {
            case "Tenant":
                var tenants = await store.ListTenantsAsync(ct);
                foreach (var t in tenants.Where(t => tenantScope is null || t.Id == tenantScope))
                    results.Add(SerializeTenant(t));
                break;

            case "Domain":
                var domains = await store.ListDomainsAsync(tenantScope, ct);
                foreach (var d in domains)
                    results.Add(SerializeDomain(d));
                break;

            case "Account":
                var allPrincipals = await store.ListPrincipalsAsync(tenantScope, null, includeDeleted: false, ct);
                foreach (var p in allPrincipals.Where(p =>
                    (p.Type == PrincipalType.User || p.Type == PrincipalType.SharedMailbox)))
                {
                    var members = p.Type == PrincipalType.SharedMailbox
                        ? await store.ListMembersAsync(p.Id, ct)
                        : null;
                    results.Add(SerializeAccount(p, members));
                }
                break;

            case "Alias":
                var aliasPrincipals = await store.ListPrincipalsAsync(tenantScope, null, includeDeleted: false, ct);
                foreach (var p in aliasPrincipals.Where(p =>
                    (p.Type == PrincipalType.User || p.Type == PrincipalType.SharedMailbox)))
                {
                    var addrs = await store.ListAddressesAsync(p.Id, ct);
                    foreach (var a in addrs.Where(a => !a.IsPrimary))
                    {
                        results.Add(new JsonObject
                        {
                            ["address"] = a.Address,
                            ["target"] = p.Name,
                            ["principalId"] = p.Id.ToString(),
                            ["description"] = a.Description,
                            ["isMasked"] = a.IsMasked,
                            ["isEnabled"] = a.IsEnabled,
                            ["createdAtUtc"] = a.CreatedAtUtc,
                        });
                    }
                }
                break;

            case "ApiKey":
                var apiPrincipals = await store.ListPrincipalsAsync(tenantScope, null, includeDeleted: false, ct);
                foreach (var p in apiPrincipals.Where(p => p.Type == PrincipalType.ApiKey))
                {
                    var addrs = await store.ListAddressesAsync(p.Id, ct);
                    var appPwds = await store.ListAppPasswordsAsync(p.Id, ct);
                    var ap = appPwds.FirstOrDefault();
                    results.Add(SerializeApiKey(p, addrs, ap, txSvc.GetApiKeyDefaultCategory(p.Id)));
                }
                break;

            case "Route":
                var smtpSnap = smtpSvc.GetSnapshot();
                foreach (var r in smtpSnap.OutboundCustomRoutes)
                {
                    if (JsonSerializer.SerializeToNode(r, CompactJson) is JsonObject routeObj)
                        results.Add(routeObj);
                }
                break;

            case "Server":
            case "SpamGuard":
            case "SmtpQueue":
            case "TransportRules":
            case "TransactionalSend":
            case "ReputationShield":
                var single = await GetSingleObjectAsync(canonical, "singleton", caller, store, spamSvc, smtpSvc, trSvc, txSvc, repSvc, licenseSvc, netSvc, ct);
                if (single is not null) results.Add(single);
                break;

            default:
                return null!;
        }

        if (!string.IsNullOrWhiteSpace(filter))
        {
            foreach (var part in filter.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                var eqIdx = part.IndexOf('=');
                if (eqIdx > 0)
                {
                    var fKey = part[..eqIdx].Trim();
                    var fVal = part[(eqIdx + 1)..].Trim();
                    results = results
                        .Where(obj => MatchesField(obj, fKey, fVal))
                        .ToList();
                }
                else
                {
                    var needle = part.Trim();
                    results = results
                        .Where(obj => obj.ToJsonString().Contains(needle, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }
            }
        }

        return results;
    }

    private static async Task<JsonObject?> GetSingleObjectAsync(
        string canonical,
        string idOrName,
        Principal caller,
        IMailStore store,
        SpamGuardSettingsService spamSvc,
        SmtpQueueSettingsService smtpSvc,
        TransportRulesSettingsService trSvc,
        TransactionalSendPolicyService txSvc,
        ReputationShieldService repSvc,
        ClusterLicenseService licenseSvc,
        ServerNetworkDiagnosticsService netSvc,
        CancellationToken ct)
    {
        var tenantScope = caller.Role != AdminRole.Admin ? caller.TenantId : null as Guid?;
        var key = idOrName.Trim();

        switch (canonical)
        {
            case "Tenant":
                Tenant? t;
                if (Guid.TryParse(key, out var tid)) t = await store.GetTenantByIdAsync(tid, ct);
                else
                {
                    var all = await store.ListTenantsAsync(ct);
                    t = all.FirstOrDefault(x => x.Slug.Equals(key, StringComparison.OrdinalIgnoreCase) || x.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
                }
                if (t is null || (tenantScope is not null && t.Id != tenantScope)) return null;
                return SerializeTenant(t);

            case "Domain":
                var domains = await store.ListDomainsAsync(tenantScope, ct);
                var domain = Guid.TryParse(key, out var did)
                    ? domains.FirstOrDefault(x => x.Id == did)
                    : domains.FirstOrDefault(x => x.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
                return domain is null ? null : SerializeDomain(domain);

            case "Account":
                Principal? p;
                if (Guid.TryParse(key, out var pid)) p = await store.GetPrincipalByIdAsync(pid, ct);
                else p = await store.GetPrincipalByAddressAsync(key.ToLowerInvariant(), ct);
                if (p is null || p.DeletedAtUtc is not null || (p.Type != PrincipalType.User && p.Type != PrincipalType.SharedMailbox)) return null;
                if (tenantScope is not null && p.TenantId != tenantScope) return null;
                var members = p.Type == PrincipalType.SharedMailbox
                    ? await store.ListMembersAsync(p.Id, ct)
                    : null;
                return SerializeAccount(p, members);

            case "Alias":
                p = await store.GetPrincipalByAddressAsync(key.ToLowerInvariant(), ct);
                if (p is null || (tenantScope is not null && p.TenantId != tenantScope)) return null;
                var addrs = await store.ListAddressesAsync(p.Id, ct);
                var alias = addrs.FirstOrDefault(x => !x.IsPrimary && x.Address.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (alias is null) return null;
                return new JsonObject
                {
                    ["address"] = alias.Address,
                    ["target"] = p.Name,
                    ["principalId"] = p.Id.ToString(),
                    ["description"] = alias.Description,
                    ["isMasked"] = alias.IsMasked,
                    ["isEnabled"] = alias.IsEnabled,
                    ["createdAtUtc"] = alias.CreatedAtUtc,
                };

            case "ApiKey":
                var apiPrincipals = await store.ListPrincipalsAsync(tenantScope, null, includeDeleted: false, ct);
                p = Guid.TryParse(key, out var kid)
                    ? apiPrincipals.FirstOrDefault(x => x.Id == kid)
                    : apiPrincipals.FirstOrDefault(x => x.Type == PrincipalType.ApiKey &&
                        (x.Name.Equals(key, StringComparison.OrdinalIgnoreCase) || x.DisplayName.Equals(key, StringComparison.OrdinalIgnoreCase)));
                if (p is null) return null;
                var addrs2 = await store.ListAddressesAsync(p.Id, ct);
                var appPwds2 = await store.ListAppPasswordsAsync(p.Id, ct);
                var ap = appPwds2.FirstOrDefault();
                return SerializeApiKey(p, addrs2, ap, txSvc.GetApiKeyDefaultCategory(p.Id));

            case "Route":
                var route = smtpSvc.GetSnapshot().OutboundCustomRoutes
                    .FirstOrDefault(r => r.Domain.Equals(key, StringComparison.OrdinalIgnoreCase));
                return route is null ? null : JsonSerializer.SerializeToNode(route, CompactJson)?.AsObject();

            case "SpamGuard":
                return JsonSerializer.SerializeToNode(spamSvc.GetSnapshot(), CompactJson)?.AsObject();
            case "SmtpQueue":
                return JsonSerializer.SerializeToNode(smtpSvc.GetSnapshot(), CompactJson)?.AsObject();
            case "TransportRules":
                return JsonSerializer.SerializeToNode(trSvc.GetSnapshot(), CompactJson)?.AsObject();
            case "TransactionalSend":
                return JsonSerializer.SerializeToNode(txSvc.GetSnapshot(null), CompactJson)?.AsObject();
            case "ReputationShield":
                return JsonSerializer.SerializeToNode(
                    repSvc.GetSnapshot(revealEmails: caller.Role == AdminRole.Admin), CompactJson)?.AsObject();
            case "Server":
                var lic = await licenseSvc.GetSnapshotAsync(ct);
                var queue = await store.ListActiveQueueAsync(200, ct);
                return new JsonObject
                {
                    ["id"] = "singleton",
                    ["product"] = "Evribex",
                    ["serverHostName"] = netSvc.CurrentServerHostName,
                    ["storageProvider"] = store.ProviderType.ToString(),
                    ["activeQueueCount"] = queue.Count,
                    ["licenseState"] = lic.State.ToString(),
                    ["licensedMailboxes"] = lic.EffectiveAllowedMailboxes,
                    ["activeUserMailboxes"] = lic.ActiveUserMailboxes,
                };

            default: return null;
        }
    }

    private static async Task<(bool Ok, int HttpStatus, string? Error, string? Message, JsonObject? Data)>
        UpsertOrPatchObjectAsync(
            bool isCreate,
            string canonical,
            string? variant,
            string? idOrName,
            JsonObject? fields,
            Principal caller,
            IMailStore store,
            HotPathCache hotCache,
            IClusterCoordinator cluster,
            SpamGuardSettingsService spamSvc,
            SmtpQueueSettingsService smtpSvc,
            TransportRulesSettingsService trSvc,
            TransactionalSendPolicyService txSvc,
            ReputationShieldService repSvc,
            ServerNetworkDiagnosticsService netSvc,
            bool dryRun,
            CancellationToken ct,
            bool allowUpsertCreate = false)
    {
        static JsonObject SetJson(JsonObject src, bool dry, params (string key, string value)[] extras)
        {
            var o = src.DeepClone().AsObject();
            foreach (var ex in extras) o[ex.key] = ex.value;
            o["dryRun"] = dry;
            o["written"] = !dry;
            o["schemaVersion"] = CachedSchema.Value.Version;
            return o;
        }

        var tenantScope = caller.Role != AdminRole.Admin ? caller.TenantId : null as Guid?;

        switch (canonical)
        {
            case "Tenant":
            {
                var name = fields?["name"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(name))
                {
                    var existing = await store.GetSettingAsync("tenant.primary", ct);
                    if (existing is not null)
                    {
                        var prim = JsonSerializer.Deserialize<PrimaryTenantSettings>(existing.ValueJson, AppJsonSerializerOptions.CaseInsensitive);
                        if (prim?.TenantId is not null)
                        {
                            var t = await store.GetTenantByIdAsync(prim.TenantId.Value, ct);
                            name = t?.Name;
                        }
                    }
                    if (string.IsNullOrWhiteSpace(name)) name = "Primary Tenant";
                }

                if (dryRun) return (true, 200, null, null, SetJson(new JsonObject { ["name"] = name }, true));

                var tenants = await store.ListTenantsAsync(ct);
                var tenant = tenants.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (tenant is null)
                {
                    var now = DateTimeOffset.UtcNow;
                    var slug = name.ToLowerInvariant().Replace(' ', '-');
                    await store.UpsertTenantAsync(new Tenant(Guid.NewGuid(), slug, name, true, now, now), ct);
                    tenant = (await store.ListTenantsAsync(ct)).First(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    await hotCache.InvalidateSettingsAsync("tenant.*", ct);
                }

                return (true, 200, null, null, SetJson(SerializeTenant(tenant), false));
            }

            case "Domain":
            {
                var name = fields?["name"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(name)) return (false, 422, "VALIDATION_FAILED", "Domain name is required.", null);
                name = name.ToLowerInvariant().Trim();

                Guid? tenantId = fields?["tenantId"]?.GetValue<string>() is null
                    ? null
                    : Guid.TryParse(fields!["tenantId"]!.GetValue<string>(), out var tid) ? tid : null;

                if (tenantId is null)
                {
                    var allTenants = await store.ListTenantsAsync(ct);
                    var tenantName = fields?["tenant"]?.GetValue<string>() ?? fields?["tenantName"]?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(tenantName))
                    {
                        var t = allTenants.FirstOrDefault(x => x.Name.Equals(tenantName, StringComparison.OrdinalIgnoreCase));
                        if (t is null) return (false, 404, "TENANT_NOT_FOUND", $"Tenant '{tenantName}' was not found.", null);
                        tenantId = t.Id;
                    }
                }

                if (tenantScope is not null && tenantId is not null && tenantId != tenantScope)
                    return (false, 404, "TENANT_NOT_FOUND", $"Tenant '{tenantId}' was not found.", null);

                if (dryRun) return (true, 200, null, null, SetJson(new JsonObject { ["name"] = name, ["tenantId"] = tenantId?.ToString() }, true));

                if (!isCreate)
                {
                    var existing = await store.ListDomainsAsync(tenantScope, ct);
                    var existingDomain = existing.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (existingDomain is null) return (false, 404, "DOMAIN_NOT_FOUND", $"Domain '{name}' was not found.", null);
                    return (true, 200, null, null, SetJson(SerializeDomain(existingDomain), false));
                }

                if (tenantId is null) return (false, 409, "TENANT_CONTEXT_REQUIRED", "Domain creation requires a tenant. Pass --set tenant=<name> or --tenantId.", null);

                _ = await store.CreateDomainAsync(tenantId.Value, name, ct);
                await cluster.PublishAsync(new ClusterEvent(ClusterEventTypes.DomainChanged, caller.TenantId, new { Action = "created", Domain = name }), ct);
                await hotCache.InvalidateSettingsAsync("domain.*", ct);

                var all = await store.ListDomainsAsync(tenantId, ct);
                var domain = all.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase))!;
                return (true, 201, null, null, SetJson(SerializeDomain(domain), false));
            }

            case "Account":
            {
                var email = fields?["email"]?.GetValue<string>() ?? idOrName;
                if (string.IsNullOrWhiteSpace(email) && !isCreate)
                    return (false, 422, "VALIDATION_FAILED", "Email or principal ID is required to update an account.", null);

                if (dryRun) return (true, 200, null, null, SetJson(new JsonObject { ["email"] = email }, true));

                Principal? p;
                if (isCreate)
                {
                    if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
                        return (false, 422, "VALIDATION_FAILED", "A valid email address is required to create an account.", null);

                    var name = fields?["displayName"]?.GetValue<string>() ?? fields?["name"]?.GetValue<string>() ?? email ?? "User";
                    var pwPlain = fields?["password"]?.GetValue<string>() ?? SecureIds.TokenHex(10);
                    var domainName = email!.Split('@', 2)[1].ToLowerInvariant();

                    Guid tenantId;
                    var tenantOverride = fields?["tenantId"]?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(tenantOverride) && Guid.TryParse(tenantOverride, out var tid))
                    {
                        if (tenantScope is not null && tid != tenantScope)
                            return (false, 404, "TENANT_NOT_FOUND", $"Tenant '{tid}' was not found.", null);
                        tenantId = tid;
                    }
                    else
                    {
                        var allTenants = await store.ListTenantsAsync(ct);
                        var allDomains = await store.ListDomainsAsync(tenantScope, ct);
                        var domain = allDomains.FirstOrDefault(d => d.Name.Equals(domainName, StringComparison.OrdinalIgnoreCase));
                        if (domain is null)
                            return (false, 404, "DOMAIN_NOT_FOUND", $"Domain '{domainName}' was not found under any tenant.", null);
                        tenantId = domain.TenantId;
                    }

                    var type = isCreate && fields?["sharedMailbox"]?.GetValue<bool>() == true ? PrincipalType.SharedMailbox : PrincipalType.User;

                    var (hash, salt) = PasswordHasher.Hash(pwPlain);
                    var now = DateTimeOffset.UtcNow;
                    var user = new Principal(
                        Id: Guid.NewGuid(),
                        TenantId: tenantId,
                        Type: type,
                        Name: name,
                        DisplayName: name,
                        Description: fields?["description"]?.GetValue<string>(),
                        IsEnabled: fields?["enabled"]?.GetValue<bool>() ?? true,
                        MayLogin: fields?["mayLogin"]?.GetValue<bool>() ?? true,
                        PasswordHash: hash,
                        PasswordSalt: salt,
                        QuotaBytes: fields?["quotaBytes"]?.GetValue<long>() ?? 0,
                        UsedBytes: 0,
                        MessageCount: 0,
                        UnreadCount: 0,
                        SignatureEnabled: fields?["signatureEnabled"]?.GetValue<bool>() ?? true,
                        SignatureText: fields?["signature"]?.GetValue<string>(),
                        JobTitle: fields?["jobTitle"]?.GetValue<string>(),
                        ReportsTo: fields?["reportsTo"]?.GetValue<string>(),
                        MobilePhone: fields?["phoneMobile"]?.GetValue<string>(),
                        TotpSecretBase32: null,
                        TotpEnabled: false,
                        MfaChallengeRequired: false,
                        CreatedAtUtc: now,
                        UpdatedAtUtc: now);

                    await store.CreatePrincipalAsync(user, ct);

                    if (user.Type == PrincipalType.SharedMailbox && fields?["members"] is JsonArray membersArr && membersArr.Count > 0)
                    {
                        var memberLogins = membersArr.Select(e => e!.GetValue<string>().ToLowerInvariant()).Distinct().ToArray();
                        foreach (var login in memberLogins)
                        {
                            var member = await store.GetPrincipalByAddressAsync(login, ct);
                            if (member is null)
                                return (false, 404, "MEMBER_MAILBOX_NOT_FOUND", $"Shared mailbox member mailbox '{login}' was not found.", null);
                            var mType = member.Type switch
                            {
                                PrincipalType.SharedMailbox => PrincipalType.Group,
                                _ => PrincipalType.User,
                            };
                            await store.UpsertGroupMemberAsync(new PrincipalMember(user.Id, member.Id, mType), ct);
                        }
                    }

                    await hotCache.InvalidatePrincipalAsync(user.Id, [user.Name], ct);
                    await hotCache.InvalidateSettingsAsync("account.*", ct);
                    var larp = (await store.ListPrincipalsAsync(user.TenantId, null, includeDeleted: false, ct)).First(x => x.Id == user.Id);
                    var addr = await store.ListAddressesAsync(user.Id, ct);
                    return (true, 201, null, null, SetJson(
                        SerializeAccount(larp, null),
                        false, ("password", pwPlain), ("primaryEmail", addr.FirstOrDefault(a => a.IsPrimary)?.Address ?? email)));
                }
                else
                {
                    var idRaw = idOrName ?? email!;
                    p = Guid.TryParse(idRaw, out var pid) ? await store.GetPrincipalByIdAsync(pid, ct)
                        : await store.GetPrincipalByAddressAsync(idRaw.ToLowerInvariant(), ct);
                    if (p is null || p.DeletedAtUtc is not null || (p.Type != PrincipalType.User && p.Type != PrincipalType.SharedMailbox)
                        || (tenantScope is not null && p.TenantId != tenantScope))
                        return (false, 404, "ACCOUNT_NOT_FOUND", $"Account '{idRaw}' was not found or is not a user/shared mailbox.", null);

                    var tenantOverride = fields?["tenantId"]?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(tenantOverride) && Guid.TryParse(tenantOverride, out var tid))
                    {
                        if (tenantScope is not null && tid != tenantScope)
                            return (false, 404, "TENANT_NOT_FOUND", $"Tenant '{tid}' was not found.", null);
                        await store.ExecuteSqlAsync("UPDATE principals SET tenant_id = @TenantId WHERE id = @Id",
                            new Dictionary<string, object?> { ["@TenantId"] = tid, ["@Id"] = p.Id }, ct);
                        p = p with { TenantId = tid };
                    }

                    var updated = p with
                    {
                        DisplayName = fields?["displayName"]?.GetValue<string>() ?? p.DisplayName,
                        Description = fields?["description"]?.GetValue<string>() ?? p.Description,
                        IsEnabled = fields?["enabled"]?.GetValue<bool>() ?? p.IsEnabled,
                        MayLogin = fields?["mayLogin"]?.GetValue<bool>() ?? p.MayLogin,
                        QuotaBytes = fields?["quotaBytes"]?.GetValue<long>() ?? p.QuotaBytes,
                        SignatureEnabled = fields?["signatureEnabled"]?.GetValue<bool>() ?? p.SignatureEnabled,
                        SignatureText = fields?["signature"]?.GetValue<string>() ?? p.SignatureText,
                        JobTitle = fields?["jobTitle"]?.GetValue<string>() ?? p.JobTitle,
                        ReportsTo = fields?["reportsTo"]?.GetValue<string>() ?? p.ReportsTo,
                        MobilePhone = fields?["phoneMobile"]?.GetValue<string>() ?? p.MobilePhone,
                        UpdatedAtUtc = DateTimeOffset.UtcNow,
                    };

                    var pw = fields?["password"]?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(pw))
                    {
                        var (ph, ps) = PasswordHasher.Hash(pw);
                        updated = updated with { PasswordHash = ph, PasswordSalt = ps };
                    }

                    await store.UpdatePrincipalAsync(updated, ct);

                    // When a member list is present, the target becomes a shared
                    // mailbox: the members are replaced and the type is coerced.
                    if (fields?["members"] is JsonArray membersArr2)
                    {
                        var memberLogins = membersArr2.Select(e => e!.GetValue<string>().ToLowerInvariant()).Distinct().ToArray();
                        var updatedType = PrincipalType.SharedMailbox;
                        if (updatedType != p.Type)
                            await store.ExecuteSqlAsync("UPDATE principals SET type = @Type WHERE id = @Id",
                                new Dictionary<string, object?> { ["@Type"] = (int)updatedType, ["@Id"] = p.Id }, ct);
                        await store.ExecuteSqlAsync("DELETE FROM principal_members WHERE group_id = @Id",
                            new Dictionary<string, object?> { ["@Id"] = p.Id }, ct);
                        foreach (var login in memberLogins)
                        {
                            var member = await store.GetPrincipalByAddressAsync(login, ct);
                            if (member is null)
                                return (false, 404, "MEMBER_MAILBOX_NOT_FOUND", $"Member mailbox '{login}' was not found.", null);
                            var mType = member.Type switch
                            {
                                PrincipalType.SharedMailbox => PrincipalType.Group,
                                _ => PrincipalType.User,
                            };
                            await store.UpsertGroupMemberAsync(new PrincipalMember(p.Id, member.Id, mType), ct);
                        }
                    }

                    await hotCache.InvalidatePrincipalAsync(p.Id, [p.Name, p.Name], ct);
                    await hotCache.InvalidateSettingsAsync("account.*", ct);
                    if (fields?["members"] is not null)
                    {
                        var allMembers = await store.ListMembersAsync(p.Id, ct);
                        return (true, 200, null, null, SetJson(SerializeAccount(updated, allMembers), false));
                    }
                    updated = (await store.ListPrincipalsAsync(updated.TenantId, null, includeDeleted: false, ct)).First(x => x.Id == p.Id);
                    return (true, 200, null, null, SetJson(SerializeAccount(updated, await store.ListMembersAsync(p.Id, ct)), false));
                }
            }

            case "Alias":
            {
                var address = fields?["address"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(address)) return (false, 422, "VALIDATION_FAILED", "Alias address is required.", null);
                address = address.ToLowerInvariant();

                var target = fields?["targetEmail"]?.GetValue<string>() ?? fields?["target"]?.GetValue<string>() ?? fields?["targetUser"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(target)) return (false, 422, "VALIDATION_FAILED", "Target principal is required.", null);

                if (dryRun) return (true, 200, null, null, SetJson(new JsonObject { ["address"] = address, ["target"] = target }, true));

                var targetPrincipal = Guid.TryParse(target, out var pid) ? await store.GetPrincipalByIdAsync(pid, ct) :
                    (await store.GetPrincipalByAddressAsync(target.ToLowerInvariant(), ct))
                    ?? (await store.ListPrincipalsAsync(tenantScope, null, false, ct)).FirstOrDefault(x => x.Name.Equals(target, StringComparison.OrdinalIgnoreCase));
                if (targetPrincipal is null || (targetPrincipal.Type != PrincipalType.User && targetPrincipal.Type != PrincipalType.SharedMailbox)
                    || (tenantScope is not null && targetPrincipal.TenantId != tenantScope))
                    return (false, 404, "TARGET_ACCOUNT_NOT_FOUND", $"Target principal '{target}' was not found.", null);

                if (isCreate)
                {
                    await store.CreateAdditionalAddressAsync(new PrincipalAddress(
                        targetPrincipal.Id, address, false,
                        fields?["description"]?.GetValue<string>() ?? "CLI alias",
                        fields?["masked"]?.GetValue<bool>() ?? false,
                        fields?["enabled"]?.GetValue<bool>() ?? true,
                        PrincipalAddressProtocol.Smtp,
                        DateTimeOffset.UtcNow), ct);
                    await cluster.PublishAsync(new ClusterEvent(ClusterEventTypes.AccountChanged, targetPrincipal.TenantId, new { Action = "alias-created", Alias = address }), ct);
                    await hotCache.InvalidatePrincipalAsync(targetPrincipal.Id, [targetPrincipal.Name], ct);
                    var allAddrs = await store.ListAddressesAsync(targetPrincipal.Id, ct);
                    var alias = allAddrs.First(a => a.Address.Equals(address, StringComparison.OrdinalIgnoreCase) && !a.IsPrimary);
                    return (true, 201, null, null, SetJson(new JsonObject
                    {
                        ["address"] = alias.Address,
                        ["target"] = targetPrincipal.Name,
                        ["principalId"] = targetPrincipal.Id.ToString(),
                        ["description"] = alias.Description,
                        ["isMasked"] = alias.IsMasked,
                        ["isEnabled"] = alias.IsEnabled,
                        ["createdAtUtc"] = alias.CreatedAtUtc,
                    }, false));
                }
                else
                {
                    var existingAddr = (await store.ListAddressesAsync(targetPrincipal.Id, ct))
                        .FirstOrDefault(a => a.Address.Equals(address, StringComparison.OrdinalIgnoreCase) && !a.IsPrimary);

                    // Idempotent upsert: re-running an upsert for an alias should
                    // behave like a create when the alias is missing, instead of
                    // failing with ALIAS_NOT_FOUND forever.
                    if (existingAddr is null)
                    {
                        if (!allowUpsertCreate)
                            return (false, 404, "ALIAS_NOT_FOUND", $"Alias '{address}' was not found on target '{target}'.", null);
                        await store.CreateAdditionalAddressAsync(new PrincipalAddress(
                            targetPrincipal.Id, address, false,
                            fields?["description"]?.GetValue<string>() ?? "CLI alias",
                            fields?["masked"]?.GetValue<bool>() ?? false,
                            fields?["enabled"]?.GetValue<bool>() ?? true,
                            PrincipalAddressProtocol.Smtp,
                            DateTimeOffset.UtcNow), ct);
                        await cluster.PublishAsync(new ClusterEvent(ClusterEventTypes.AccountChanged, targetPrincipal.TenantId, new { Action = "alias-created", Alias = address }), ct);
                        await hotCache.InvalidatePrincipalAsync(targetPrincipal.Id, [targetPrincipal.Name], ct);
                        var allAddrs = await store.ListAddressesAsync(targetPrincipal.Id, ct);
                        var alias = allAddrs.First(a => a.Address.Equals(address, StringComparison.OrdinalIgnoreCase) && !a.IsPrimary);
                        return (true, 201, null, null, SetJson(new JsonObject
                        {
                            ["address"] = alias.Address,
                            ["target"] = targetPrincipal.Name,
                            ["principalId"] = targetPrincipal.Id.ToString(),
                            ["description"] = alias.Description,
                            ["isMasked"] = alias.IsMasked,
                            ["isEnabled"] = alias.IsEnabled,
                            ["createdAtUtc"] = alias.CreatedAtUtc,
                        }, false));
                    }

                    existingAddr = existingAddr with
                    {
                        Description = fields?["description"]?.GetValue<string>() ?? existingAddr.Description,
                        IsMasked = fields?["masked"]?.GetValue<bool>() ?? existingAddr.IsMasked,
                        IsEnabled = fields?["enabled"]?.GetValue<bool>() ?? existingAddr.IsEnabled,
                    };
                    await store.UpdateAdditionalAddressAsync(existingAddr, ct);
                    await hotCache.InvalidatePrincipalAsync(targetPrincipal.Id, [targetPrincipal.Name], ct);
                    return (true, 200, null, null, SetJson(new JsonObject
                    {
                        ["address"] = existingAddr.Address,
                        ["target"] = targetPrincipal.Name,
                        ["principalId"] = targetPrincipal.Id.ToString(),
                        ["description"] = existingAddr.Description,
                        ["isMasked"] = existingAddr.IsMasked,
                        ["isEnabled"] = existingAddr.IsEnabled,
                        ["createdAtUtc"] = existingAddr.CreatedAtUtc,
                    }, false));
                }
            }

            case "ApiKey":
            {
                var name = fields?["name"]?.GetValue<string>() ?? fields?["displayName"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(name)) return (false, 422, "VALIDATION_FAILED", "API key name is required.", null);

                if (dryRun) return (true, 200, null, null, SetJson(new JsonObject { ["name"] = name }, true));

                var tenants = await store.ListTenantsAsync(ct);
                var domains = await store.ListDomainsAsync(tenantScope, ct);
                Guid? tenantId = null;
                var tenantOverride = fields?["tenantId"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(tenantOverride) && Guid.TryParse(tenantOverride, out var tid))
                {
                    if (tenantScope is not null && tid != tenantScope)
                        return (false, 404, "TENANT_NOT_FOUND", $"Tenant '{tid}' was not found.", null);
                    tenantId = tid;
                }
                else
                {
                    var domainName = fields?["domain"]?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(domainName))
                        tenantId = domains.FirstOrDefault(d => d.Name.Equals(domainName, StringComparison.OrdinalIgnoreCase))?.TenantId;
                    if (tenantId is null) tenantId = tenantScope ?? tenants.FirstOrDefault()?.Id;
                }
                if (tenantId is null) return (false, 409, "TENANT_CONTEXT_REQUIRED", "No tenant available. Create a tenant or pass --set tenantId=<uuid>.", null);

                var apiCaller = new Principal(
                    Id: Guid.Empty, TenantId: tenantId.Value, Type: PrincipalType.System,
                    Name: "cli", DisplayName: "CLI", Description: null,
                    IsEnabled: true, MayLogin: false,
                    PasswordHash: null, PasswordSalt: null,
                    QuotaBytes: 0, UsedBytes: 0, MessageCount: 0, UnreadCount: 0,
                    SignatureEnabled: false, SignatureText: null,
                    JobTitle: null, ReportsTo: null, MobilePhone: null,
                    TotpSecretBase32: null, TotpEnabled: false, MfaChallengeRequired: false,
                    CreatedAtUtc: DateTimeOffset.UtcNow, UpdatedAtUtc: DateTimeOffset.UtcNow);

                var apiResult = await store.CreateApiKeyAsync(apiCaller, name, ct);
                var p = await store.GetPrincipalByIdAsync(apiResult.PrincipalId, ct);
                if (p is null) return (false, 500, "INTERNAL_ERROR", "Failed to create API key principal.", null);

                var addr = fields?["description"]?.GetValue<string>() ?? $"{name} API key";
                await store.ExecuteSqlAsync("UPDATE principals SET description = @Description WHERE id = @Id",
                    new Dictionary<string, object?> { ["@Description"] = addr, ["@Id"] = p.Id }, ct);

                await cluster.PublishAsync(new ClusterEvent(ClusterEventTypes.ApiKeyChanged, tenantId.Value, new { Action = "created", Name = name }), ct);
                await hotCache.InvalidateSettingsAsync("api-key.*", ct);

                var apiAll = await store.ListPrincipalsAsync(tenantId.Value, null, includeDeleted: false, ct);
                var zip = apiAll.FirstOrDefault(x => x.Id == p.Id)!;
                var addrs = await store.ListAddressesAsync(p.Id, ct);
                var appPwds = await store.ListAppPasswordsAsync(p.Id, ct);
                return (true, 201, null, null, SetJson(SerializeApiKey(zip, addrs, appPwds.FirstOrDefault(), apiResult.PlainToken, txSvc.GetApiKeyDefaultCategory(zip.Id)), false));
            }

            case "Route":
            {
                var domain = fields?["domain"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(domain))
                    return (false, 422, "VALIDATION_FAILED", "Domain is required for a route.", null);

                if (dryRun) return (true, 200, null, null, SetJson(new JsonObject { ["domain"] = domain }, true));

                domain = domain!.ToLowerInvariant();
                var smtpSnap0 = smtpSvc.GetSnapshot();
                var newRoute = new SmtpCustomRouteDto(
                    Domain: domain,
                    Addresses: fields?["addresses"]?.AsArray()?.Select(a => a!.GetValue<string>()).ToList() ?? [],
                    SmartHosts: fields?["host"]?.GetValue<string>() is { } h && int.TryParse(fields?["port"]?.GetValue<string>(), out var p2)
                        ? [new UpstreamSmartHostSettings(h, p2, true, false, false)]
                        : [],
                    RequireTls: fields?["requireTls"]?.GetValue<bool>() ?? false);

                smtpSvc.Save(new SmtpQueueSettingsSnapshotDto(
                    SmartHostEnabled: smtpSnap0.SmartHostEnabled,
                    AutoDiscoveryEnabled: smtpSnap0.AutoDiscoveryEnabled,
                    SmartHostAddress: smtpSnap0.SmartHostAddress,
                    ViaLocalPickup: smtpSnap0.ViaLocalPickup,
                    LocalDomainDelivery: smtpSnap0.LocalDomainDelivery,
                    PreferDirectDelivery: smtpSnap0.PreferDirectDelivery,
                    FallbackToRecipientMx: smtpSnap0.FallbackToRecipientMx,
                    SkipLocalHosts: smtpSnap0.SkipLocalHosts,
                    RetryInitialBackoffSeconds: smtpSnap0.RetryInitialBackoffSeconds,
                    RetryMaxBackoffSeconds: smtpSnap0.RetryMaxBackoffSeconds,
                    RetryMaxAgeHours: smtpSnap0.RetryMaxAgeHours,
                    RetryMaxAttempts: smtpSnap0.RetryMaxAttempts,
                    Upstreams: smtpSnap0.Upstreams,
                    TenantDomainRoutes: smtpSnap0.TenantDomainRoutes,
                    OutboundMode: smtpSnap0.OutboundMode,
                    DomainRoutingRules: smtpSnap0.DomainRoutingRules,
                    RecipientRoutingRules: smtpSnap0.RecipientRoutingRules,
                    SenderRoutingRules: smtpSnap0.SenderRoutingRules,
                    OutboundCustomRoutes: smtpSnap0.OutboundCustomRoutes.Where(r => !r.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase)).Append(newRoute).ToList(),
                    SmartRouterEnabled: smtpSnap0.SmartRouterEnabled,
                    SmartRouterDryRunMode: smtpSnap0.SmartRouterDryRunMode,
                    SmartRouterReputationLearningEnabled: smtpSnap0.SmartRouterReputationLearningEnabled,
                    SmartRouterLastKnownGoodEnabled: smtpSnap0.SmartRouterLastKnownGoodEnabled));
                await hotCache.InvalidateSettingsAsync("smtp.queue.settings", ct);

                return (true, isCreate ? 201 : 200, null, null, SetJson(new JsonObject { ["domain"] = domain }, false));
            }

            case "SpamGuard":
                return await PatchSingletonAsync(caller, spamSvc.GetSnapshot(), fields,
                    snap => JsonSerializer.Deserialize<SpamGuardSettingsSnapshotDto>(JsonSerializer.Serialize(snap, CompactJson), AppJsonSerializerOptions.CaseInsensitive)!,
                    snap => spamSvc.Save(snap),
                    hotCache, "spamguard.*", ct);

            case "SmtpQueue":
                return await PatchSingletonAsync(caller, smtpSvc.GetSnapshot(), fields,
                    snap => JsonSerializer.Deserialize<SmtpQueueSettingsSnapshotDto>(JsonSerializer.Serialize(snap, CompactJson), AppJsonSerializerOptions.CaseInsensitive)!,
                    snap => smtpSvc.Save(snap),
                    hotCache, "smtp.queue.settings", ct);

            case "TransportRules":
                return await PatchSingletonAsync(caller, trSvc.GetSnapshot(), fields,
                    snap => JsonSerializer.Deserialize<TransportRulesSnapshotDto>(JsonSerializer.Serialize(snap, CompactJson), AppJsonSerializerOptions.CaseInsensitive)!,
                    snap => trSvc.Save(snap),
                    hotCache, "smtp.rules.settings", ct);

            case "TransactionalSend":
            {
                variant ??= "api";
                variant = variant.ToLowerInvariant();
                if (variant is not ("warming" or "api" or "all"))
                    return (false, 400, "VALIDATION_FAILED", $"Invalid variant '/{variant}'. Use /api, /warming or /all.", null);

                JsonObject setNode;
                switch (variant)
                {
                    case "api":
                    {
                        var d = JsonSerializer.Deserialize<ApiSendPolicyPatchDto>(fields ?? new JsonObject(), CompactJson)
                            ?? new ApiSendPolicyPatchDto();
                        txSvc.UpsertApiDefaults(d);
                        setNode = JsonSerializer.SerializeToNode(txSvc.GetSnapshot(null)
                            .ApiSendPolicy, CompactJson)?.AsObject() ?? new JsonObject();
                        break;
                    }
                    case "warming":
                    {
                        var d = JsonSerializer.Deserialize<WarmingPatchDto>(fields ?? new JsonObject(), CompactJson)
                            ?? new WarmingPatchDto();
                        txSvc.UpsertWarming(d);
                        setNode = JsonSerializer.SerializeToNode(txSvc.GetSnapshot(null)
                            .WarmingSettings, CompactJson)?.AsObject() ?? new JsonObject();
                        break;
                    }
                    case "all":
                    {
                        var setW = fields?["setWarming"]?.AsObject();
                        if (setW is not null)
                        {
                            var d = JsonSerializer.Deserialize<WarmingPatchDto>(
                                setW.ToJsonString(), CompactJson) ?? new WarmingPatchDto();
                            txSvc.UpsertWarming(d);
                        }
                        var setA = fields?["setApi"]?.AsObject();
                        if (setA is not null)
                        {
                            var d = JsonSerializer.Deserialize<ApiSendPolicyPatchDto>(
                                setA.ToJsonString(), CompactJson) ?? new ApiSendPolicyPatchDto();
                            txSvc.UpsertApiDefaults(d);
                        }
                        setNode = JsonSerializer.SerializeToNode(txSvc.GetSnapshot(null), CompactJson)?.AsObject()
                            ?? new JsonObject();
                        break;
                    }
                    default:
                        return (false, 400, "VALIDATION_FAILED", $"Unknown variant '/{variant}'.", null);
                }

                await hotCache.InvalidateSettingsAsync("smtp.warming.settings", ct);
                await hotCache.InvalidateSettingsAsync("policy.transactional-send.settings", ct);
                return (true, 200, null, null, SetJson(setNode, false));
            }

            case "ReputationShield":
                return await PatchSingletonAsync(caller, repSvc.GetSnapshot(), fields,
                    snap => JsonSerializer.Deserialize<ReputationShieldSnapshotDto>(JsonSerializer.Serialize(snap, CompactJson), AppJsonSerializerOptions.CaseInsensitive)!,
                    snap => repSvc.Save(snap),
                    hotCache, "smtp.reputation.settings", ct);

            default:
                return (false, 400, "VALIDATION_FAILED", $"Unsupported object type '{canonical}'.", null);
        }
    }
}
