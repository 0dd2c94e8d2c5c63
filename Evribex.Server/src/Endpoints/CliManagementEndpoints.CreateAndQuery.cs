/*
 * Creates and queries administrative objects for the CLI management API. CanonicalType turns a
 * free-form type segment, which may carry an "x:" prefix, a plural or alias name and a "/variant"
 * suffix, into one canonical name that the handlers then switch on. Collection types are read from
 * IMailStore and scoped to the caller's tenant, with no scope for server admins. Settings types
 * are single snapshots read from their services and serialized with CompactJson. QueryObjectsAsync
 * builds the full list and then narrows it with a comma-separated filter, while
 * GetSingleObjectAsync resolves one object by GUID or by a name-like key.
 */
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
    /// <summary>
    /// Name of the response header that carries the cached schema version; it is set on successful
    /// creates together with the created object.
    /// </summary>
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
        // Creating any object type requires ServerAdmin, and other callers are refused before any
        // service is resolved.
        var (caller, errorResult) = await RequireCallerAsync(http, auth, store, AdminRole.ServerAdmin, ct);
        if (errorResult is not null || caller is null) return errorResult!;

        var canonical = CanonicalType(type, out var parsed);
        // Explicit --variant flag wins over the variant parsed from the type segment.
        var v = variant ?? parsed;

        // GetRequiredService throws if a service is not registered, so all six services must be
        // registered even when the type being created does not use them.
        var spam = http.RequestServices.GetRequiredService<SpamGuardSettingsService>();
        var smtp = http.RequestServices.GetRequiredService<SmtpQueueSettingsService>();
        var rules = http.RequestServices.GetRequiredService<TransportRulesSettingsService>();
        var txPolicy = http.RequestServices.GetRequiredService<TransactionalSendPolicyService>();
        var repShield = http.RequestServices.GetRequiredService<ReputationShieldService>();
        var netDiag = http.RequestServices.GetRequiredService<ServerNetworkDiagnosticsService>();

        // The fields come straight from the request body, which may be null. The create is real
        // because dryRun is false, and allowUpsertCreate is false.
        var (ok, httpStatus, error, message, set) = await HandleObjectAsync(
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
            allowUpsertCreate: false,
            ct: ct);

        // A failure uses the status code chosen by HandleObjectAsync, with "CREATE_FAILED" and a
        // generic message filling in when it supplies none.
        if (!ok)
        {
            return Results.Json(new { error = error ?? "CREATE_FAILED", message = message ?? "Create failed." }, statusCode: httpStatus);
        }

        http.Response.Headers[SchemaVersionHeader] = CachedSchema.Value.Version;
        // Success returns 201 with the object set serialized by CompactJson.
        return Results.Json(set, CompactJson, statusCode: 201);
    }

    /// <summary>
    /// Example: " x:ApiKeys/all " is trimmed, loses its "x:" prefix, splits at the slash into
    /// variant "all" and type "ApiKeys", and maps to "ApiKey". A slash at index 0 is not a
    /// separator. Null input becomes an empty string. Unknown names come back trimmed but in their
    /// original case, so the switches on canonical names fall to their default branch.
    /// </summary>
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

        // Matching is case-insensitive because the key is lower-cased; each arm lists every
        // accepted spelling of one canonical name.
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
        // A null tenant scope means no restriction and is used only for server admins; the store
        // listings below all receive it.
        var tenantScope = caller.Role != AdminRole.ServerAdmin ? caller.TenantId : null as Guid?;
        var results = new List<JsonObject>();

        switch (canonical)
        {
            case "Tenant":
                var tenants = await store.ListTenantsAsync(ct);
                // The tenant list is not scoped by the store, so a tenant admin's view is narrowed
                // to their own tenant here in memory.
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
                // Accounts are users and shared mailboxes. Only shared mailboxes trigger a member
                // lookup; users pass null members.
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
                // Aliases are the non-primary addresses of users and shared mailboxes, one result
                // per address, each naming its owning principal.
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
                    // Only the first app password of each API-key principal is serialized; a key
                    // with none passes null.
                    var ap = appPwds.FirstOrDefault();
                    results.Add(SerializeApiKey(p, addrs, ap, txSvc.GetApiKeyDefaultCategory(p.Id)));
                }
                break;

            case "Route":
                // Routes come from the SMTP queue settings snapshot, not from the store, and are
                // not tenant-scoped. An entry that does not serialize to a JSON object is skipped.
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
                // Each settings type yields at most one object, fetched through
                // GetSingleObjectAsync with the fixed key "singleton".
                var single = await GetSingleObjectAsync(canonical, "singleton", caller, store, spamSvc, smtpSvc, trSvc, txSvc, repSvc, licenseSvc, netSvc, ct);
                if (single is not null) results.Add(single);
                break;

            default:
                // An unrecognised canonical type returns null instead of a list.
                return null!;
        }

        // Filter parts are comma-separated and applied in turn, so they combine with AND. A
        // "key=value" part is tested by MatchesField. A part without '=' or starting with it is a
        // case-insensitive substring search over the object's JSON text. For example, "name=a,b"
        // keeps objects whose name field matches "a" and whose JSON contains "b".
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
        // The scope rule is the same as in QueryObjectsAsync. A match outside a tenant admin's
        // scope returns null, just as a missing object does.
        var tenantScope = caller.Role != AdminRole.ServerAdmin ? caller.TenantId : null as Guid?;
        var key = idOrName.Trim();

        switch (canonical)
        {
            case "Tenant":
                Tenant? t;
                // A GUID key is looked up by id; any other key is matched case-insensitively
                // against slug or name across all tenants, and the scope is checked afterwards.
                if (Guid.TryParse(key, out var tid)) t = await store.GetTenantByIdAsync(tid, ct);
                else
                {
                    var all = await store.ListTenantsAsync(ct);
                    t = all.FirstOrDefault(x => x.Slug.Equals(key, StringComparison.OrdinalIgnoreCase) || x.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
                }
                if (t is null || (tenantScope is not null && t.Id != tenantScope)) return null;
                return SerializeTenant(t);

            case "Domain":
                // Domains are listed within the caller's scope first, so a domain outside the
                // tenant is simply not found. A GUID key matches by id, any other key by name
                // ignoring case.
                var domains = await store.ListDomainsAsync(tenantScope, ct);
                var domain = Guid.TryParse(key, out var did)
                    ? domains.FirstOrDefault(x => x.Id == did)
                    : domains.FirstOrDefault(x => x.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
                return domain is null ? null : SerializeDomain(domain);

            case "Account":
                Principal? p;
                if (Guid.TryParse(key, out var pid)) p = await store.GetPrincipalByIdAsync(pid, ct);
                else p = await store.GetPrincipalByAddressAsync(key.ToLowerInvariant(), ct);
                // Deleted principals, and principals that are neither users nor shared mailboxes,
                // are treated as not found.
                if (p is null || p.DeletedAtUtc is not null || (p.Type != PrincipalType.User && p.Type != PrincipalType.SharedMailbox)) return null;
                if (tenantScope is not null && p.TenantId != tenantScope) return null;
                var members = p.Type == PrincipalType.SharedMailbox
                    ? await store.ListMembersAsync(p.Id, ct)
                    : null;
                return SerializeAccount(p, members);

            case "Alias":
                // The address lookup finds the owning principal. The alias must then be one of
                // that principal's non-primary addresses, so a primary address returns null.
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
                // A GUID key matches by id within the scoped principal list; any other key matches
                // an ApiKey principal by name or display name, ignoring case.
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
                // Routes are keyed by domain, compared case-insensitively.
                var route = smtpSvc.GetSnapshot().OutboundCustomRoutes
                    .FirstOrDefault(r => r.Domain.Equals(key, StringComparison.OrdinalIgnoreCase));
                return route is null ? null : JsonSerializer.SerializeToNode(route, CompactJson)?.AsObject();

            case "SpamGuard":
                // The settings types ignore the key and return their current snapshot; if
                // serialization yields no node, the result is null.
                return JsonSerializer.SerializeToNode(spamSvc.GetSnapshot(), CompactJson)?.AsObject();
            case "SmtpQueue":
                return JsonSerializer.SerializeToNode(smtpSvc.GetSnapshot(), CompactJson)?.AsObject();
            case "TransportRules":
                return JsonSerializer.SerializeToNode(trSvc.GetSnapshot(), CompactJson)?.AsObject();
            case "TransactionalSend":
                return JsonSerializer.SerializeToNode(txSvc.GetSnapshot(null), CompactJson)?.AsObject();
            case "ReputationShield":
                // Whether the caller is a server admin is passed to the reputation snapshot.
                return JsonSerializer.SerializeToNode(
                    repSvc.GetSnapshot(caller.Role == AdminRole.ServerAdmin), CompactJson)?.AsObject();
            case "Server":
                var lic = await licenseSvc.GetSnapshotAsync(ct);
                // At most 200 queue entries are fetched, so activeQueueCount never exceeds 200.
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

            // Unrecognised types find nothing.
            default: return null;
        }
    }
}
