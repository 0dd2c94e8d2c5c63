/*
 * Maps the HTTP API that the evribex-cli tool uses to manage the server: schema discovery,
 * listing, reading, creating, patching and deleting typed objects, DNS advice per domain, an
 * NDJSON snapshot export, and an /apply endpoint that replays such a plan. Every handler first
 * calls RequireCallerAsync and returns its error result early. It then normalises the route's type
 * name with CanonicalType and hands the work to shared helpers: QueryObjectsAsync,
 * GetSingleObjectAsync, HandleObjectAsync, HandleCreateObjectAsync and DryRunOrExecuteDeleteAsync.
 * Successful JSON reads and writes stamp the SchemaVersionHeader from CachedSchema, so the client
 * can tell whether the schema it holds is stale.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Services;
using Evribex.Storage.Caching;
using Evribex.Security.Auth;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Evribex.Server.Endpoints;

public static partial class CliManagementEndpoints
{
    /// <summary>
    /// Registers every route under /api/admin/cli. The schema, list, get and DNS routes pass
    /// AdminRole.TenantAdmin to RequireCallerAsync. Patch, delete, snapshot and apply pass
    /// AdminRole.ServerAdmin (ComplianceAdmin is the read-only auditor role here). The two create
    /// routes hand everything, including the caller
    /// check, to HandleCreateObjectAsync.
    /// </summary>
    public static void MapCliManagementEndpoints(this IEndpointRouteBuilder app)
    {
        // All routes below share this prefix, so "/schema" is served at /api/admin/cli/schema.
        var group = app.MapGroup("/api/admin/cli");

        // Returns the cached schema JSON as raw text, not re-serialized. The same cached version
        // string is later set as the header on the list, get and patch responses.
        group.MapGet("/schema", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            // Each handler follows this pattern: when RequireCallerAsync reports an error or no
            // caller, that error result is returned as is and nothing else runs.
            var (caller, authError) = await RequireCallerAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (authError is not null || caller is null)
            {
                return authError!;
            }
            
            // CachedSchema is read through .Value, so the JSON text and its version come from a
            // single shared tuple rather than being rebuilt per request.
            var (json, version) = CachedSchema.Value;
            http.Response.Headers[SchemaVersionHeader] = version;
            return Results.Text(json, "application/json; charset=utf-8");
        });

        // Lists objects of one type. The optional filter comes from the query string and is passed
        // through to QueryObjectsAsync without being checked here.
        group.MapGet("/objects/{type}", async (
            string type,
            string? filter,
            HttpContext http,
            IMailStore store,
            SpamGuardSettingsService spamSvc,
            SmtpQueueSettingsService smtpSvc,
            TransportRulesSettingsService trSvc,
            TransactionalSendPolicyService txSvc,
            ReputationShieldService repSvc,
            ClusterLicenseService licenseSvc,
            Evribex.Server.Services.ServerNetworkDiagnosticsService netSvc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (caller, authError) = await RequireCallerAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (authError is not null || caller is null)
            {
                return authError!;
            }

            // The variant that CanonicalType reports through its out parameter is discarded on
            // read routes; only the canonical type name is used.
            var canonicalType = CanonicalType(type, out _);
            var list = await QueryObjectsAsync(canonicalType, filter, caller!, store, spamSvc, smtpSvc, trSvc, txSvc, repSvc, licenseSvc, netSvc, ct);
            // QueryObjectsAsync signals an unsupported type by returning null. An empty list is
            // still a success and is serialized as [].
            if (list is null)
            {
                return Results.BadRequest(new { error = "UNKNOWN_TYPE", message = $"Unknown object type '{type}'. Run 'evribex-cli describe' to inspect supported types." });
            }

            http.Response.Headers[SchemaVersionHeader] = CachedSchema.Value.Version;
            return Results.Json(list, CompactJson);
        });

        // Fetches one object by id or name; GetSingleObjectAsync decides how idOrName is matched.
        group.MapGet("/objects/{type}/{idOrName}", async (
            string type,
            string idOrName,
            HttpContext http,
            IMailStore store,
            SpamGuardSettingsService spamSvc,
            SmtpQueueSettingsService smtpSvc,
            TransportRulesSettingsService trSvc,
            TransactionalSendPolicyService txSvc,
            ReputationShieldService repSvc,
            ClusterLicenseService licenseSvc,
            Evribex.Server.Services.ServerNetworkDiagnosticsService netSvc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (caller, authError) = await RequireCallerAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (authError is not null || caller is null)
            {
                return authError!;
            }

            var canonicalType = CanonicalType(type, out _);
            var obj = await GetSingleObjectAsync(canonicalType, idOrName, caller!, store, spamSvc, smtpSvc, trSvc, txSvc, repSvc, licenseSvc, netSvc, ct);
            // A null result covers any case where no object is returned, and the 404 message
            // quotes the canonical type together with the caller's idOrName as sent.
            if (obj is null)
            {
                return Results.NotFound(new { error = "NOT_FOUND", message = $"{canonicalType} '{idOrName}' was not found." });
            }

            http.Response.Headers[SchemaVersionHeader] = CachedSchema.Value.Version;
            return Results.Json(obj, CompactJson);
        });

        // Creation without a variant segment; HandleCreateObjectAsync receives null for the
        // variant.
        group.MapPost("/objects/{type}", (
            string type,
            JsonObject body,
            HttpContext http,
            IMailStore store,
            HotPathCache hotCache,
            Evribex.Core.Abstractions.IClusterCoordinator cluster,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) => HandleCreateObjectAsync(type, null, body, http, store, hotCache, cluster, auth, ct));

        // Same as the previous route, but the extra path segment is handed on as the variant, for
        // types that have several create forms.
        group.MapPost("/objects/{type}/{variant}", (
            string type,
            string variant,
            JsonObject body,
            HttpContext http,
            IMailStore store,
            HotPathCache hotCache,
            Evribex.Core.Abstractions.IClusterCoordinator cluster,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) => HandleCreateObjectAsync(type, variant, body, http, store, hotCache, cluster, auth, ct));

        // Partial update of an existing object. Unlike /apply, this passes no variant, dryRun
        // false and allowUpsertCreate false to HandleObjectAsync.
        group.MapPatch("/objects/{type}/{idOrName}", async (
            string type,
            string idOrName,
            JsonObject body,
            HttpContext http,
            IMailStore store,
            HotPathCache hotCache,
            Evribex.Core.Abstractions.IClusterCoordinator cluster,
            SpamGuardSettingsService spamSvc,
            SmtpQueueSettingsService smtpSvc,
            TransportRulesSettingsService trSvc,
            TransactionalSendPolicyService txSvc,
            ReputationShieldService repSvc,
            Evribex.Server.Services.ServerNetworkDiagnosticsService netSvc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (caller, authError) = await RequireCallerAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (authError is not null || caller is null)
            {
                return authError!;
            }

            var canonicalType = CanonicalType(type, out _);
            // A failure comes back in the tuple, and its status and code are passed straight to the
            // client below.
            var (success, errStatus, errCode, errMessage, modified) = await HandleObjectAsync(
                store,
                hotCache,
                cluster,
                spamSvc,
                smtpSvc,
                trSvc,
                txSvc,
                repSvc,
                netSvc,
                caller!,
                canonicalType,
                idOrName,
                body,
                null,
                isCreate: false,
                dryRun: false,
                allowUpsertCreate: false,
                ct);

            // On failure the HTTP status comes from HandleObjectAsync. A missing code or message
            // falls back to "UPDATE_FAILED" and "Update failed.".
            if (!success)
            {
                return Results.Json(new { error = errCode ?? "UPDATE_FAILED", message = errMessage ?? "Update failed." }, statusCode: errStatus);
            }

            // On success the body is the modified object returned by HandleObjectAsync, not the
            // request body.
            http.Response.Headers[SchemaVersionHeader] = CachedSchema.Value.Version;
            return Results.Json(modified, CompactJson);
        });

        // Deletes one object. The fourth argument to DryRunOrExecuteDeleteAsync is the dry-run
        // flag, and it is always false on this route.
        group.MapDelete("/objects/{type}/{idOrName}", async (
            string type,
            string idOrName,
            HttpContext http,
            IMailStore store,
            HotPathCache hotCache,
            Evribex.Core.Abstractions.IClusterCoordinator cluster,
            SmtpQueueSettingsService smtpSvc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (caller, authError) = await RequireCallerAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (authError is not null || caller is null)
            {
                return authError!;
            }

            var canonicalType = CanonicalType(type, out _);
            // SharingService is resolved optionally, so DryRunOrExecuteDeleteAsync may receive null here.
            var (success, errorStatus, errorMessage) = await DryRunOrExecuteDeleteAsync(caller!, canonicalType, idOrName, false, store, smtpSvc, http.RequestServices.GetService<Evribex.Server.Services.SharingService>(), hotCache, cluster, ct);
            if (!success)
            {
                // The status code comes from the delete helper, while the error code is always
                // "DELETE_FAILED" whatever the cause.
                return Results.Json(new { error = "DELETE_FAILED", message = errorMessage }, statusCode: errorStatus);
            }

            // The reply echoes the canonical type and the idOrName exactly as given in the path.
            return Results.Ok(new { ok = true, type = canonicalType, idOrName });
        });

        // DNS advice for a domain. live defaults to false when omitted, and format chooses between
        // zone-file text and JSON.
        group.MapGet("/dns/{domain}", async (
            string domain,
            string? format,
            bool? live,
            HttpContext http,
            IMailStore store,
            AdminTlsAndDnsAdvisorService dnsAdvisor,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (caller, authError) = await RequireCallerAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (authError is not null || caller is null)
            {
                return authError!;
            }

            // A ServerAdmin passes a null tenant scope; any other role passes its own TenantId to
            // the advisor.
            Guid? tenantScope = caller!.Role != AdminRole.ServerAdmin ? caller.TenantId : null;
            var response = await dnsAdvisor.BuildAdvisorAsync(domain, live ?? false, tenantScope, ct);
            // format is compared case-insensitively, so "BIND" or "Bind" also return the zone
            // file. Any other value, or none, gives JSON.
            if (string.Equals(format, "bind", StringComparison.OrdinalIgnoreCase))
            {
                return Results.Text(response.ZoneFileText, "text/plain; charset=utf-8");
            }

            // The CLI's table reads "records" (category, recordType, host, status,
            // recommendedValue); the advisor holds them as DnsRecords (Type, LiveStatus, Value).
            var json = JsonSerializer.SerializeToNode(response, CompactJson)!.AsObject();
            // The "records" property is overwritten after the whole response has been serialized,
            // so it replaces any "records" value the serializer produced. Each entry renames Type
            // to recordType, LiveStatus to status and Value to recommendedValue.
            json["records"] = new JsonArray(response.DnsRecords.Select(r => (JsonNode)new JsonObject
            {
                ["category"] = r.Category,
                ["recordType"] = r.Type,
                ["host"] = r.Host,
                ["status"] = r.LiveStatus,
                ["recommendedValue"] = r.Value
            }).ToArray());
            return Results.Json(json, CompactJson);
        });

        // Exports configuration as NDJSON, one "upsert" line per object, in an order that /apply
        // can replay. types is a comma list of type names; includeSecrets adds private keys,
        // password hashes and the webhook secret.
        group.MapGet("/snapshot", async (
            string? types,
            bool? includeSecrets,
            HttpContext http,
            IMailStore store,
            SpamGuardSettingsService spamSvc,
            SmtpQueueSettingsService smtpSvc,
            TransportRulesSettingsService trSvc,
            TransactionalSendPolicyService txSvc,
            ReputationShieldService repSvc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (caller, authError) = await RequireCallerAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (authError is not null || caller is null)
            {
                return authError!;
            }

            // withSecrets is true only when includeSecrets=true and the caller is a ServerAdmin.
            // The next check turns such a request from any other role into a 403 rather than
            // quietly leaving secrets out.
            var withSecrets = includeSecrets == true && caller!.Role == AdminRole.ServerAdmin;
            if (includeSecrets == true && caller!.Role != AdminRole.ServerAdmin)
            {
                return Results.Json(new { error = "FORBIDDEN", message = "Exporting secrets requires ServerAdmin privileges." }, statusCode: 403);
            }

            // Each requested name goes through CanonicalType and is matched ignoring case. For
            // example, "domain, account" becomes a set that lets only the Domain and Account
            // sections through. Empty entries and whitespace are dropped.
            HashSet<string>? filterSet = null;
            if (!string.IsNullOrWhiteSpace(types))
            {
                filterSet = types.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(t => CanonicalType(t, out _))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            // A null filter set means every section is written.
            bool ShouldAppendType(string typeName) => filterSet is null || filterSet.Contains(typeName);

            // For a ServerAdmin the scope is null; any other role is limited to its own TenantId
            // in the domain and principal queries below.
            var tenantScope = caller!.Role != AdminRole.ServerAdmin ? caller.TenantId : (Guid?)null;
            var ndjson = new StringBuilder(4096);
            var tenants = await store.ListTenantsAsync(ct);
            // Tenants are listed in full to resolve slugs for every later line. ToDictionary
            // throws if two tenants share an Id.
            var tenantSlugById = tenants.ToDictionary(t => t.Id, t => t.Slug);

            // Sections are written in the order Tenant, Domain, Account, Alias and then the
            // server-wide singletons, so when a plan is replayed, each object's tenant and domain
            // lines come before it.
            if (ShouldAppendType("Tenant"))
            {
                // Tenant lines are filtered in memory: a ServerAdmin sees every tenant, other
                // roles see only their own.
                foreach (var tenant in tenants.Where(t => caller.Role == AdminRole.ServerAdmin || t.Id == caller.TenantId))
                {
                    // quotaGb is the byte quota divided by 1024³, so 5,368,709,120 bytes is
                    // written as 5.
                    var fields = new JsonObject
                    {
                        ["slug"] = tenant.Slug,
                        ["name"] = tenant.Name,
                        ["isActive"] = tenant.IsActive,
                        ["maxDomains"] = tenant.MaxDomains,
                        ["maxPrincipals"] = tenant.MaxPrincipals,
                        ["quotaGb"] = tenant.QuotaBytes / (1024L * 1024 * 1024),
                        ["outboundDailyLimit"] = tenant.OutboundDailyLimit,
                        ["defaultLockMode"] = tenant.DefaultLockMode.ToString(),
                        ["defaultRetentionDays"] = tenant.DefaultRetentionDays
                    };
                    // Tenants are keyed by slug rather than Id, so a snapshot can be applied to
                    // another server whose ids differ.
                    AppendNdjsonLine(ndjson, "upsert", "Tenant", tenant.Slug, fields);
                }
            }

            // Domains are loaded even when the Domain section is filtered out, because the Account
            // section needs domainNameById.
            var domains = await store.ListDomainsAsync(tenantScope, ct);
            var domainNameById = domains.ToDictionary(d => d.Id, d => d.Name);
            if (ShouldAppendType("Domain"))
            {
                foreach (var d in domains)
                {
                    // A blank DkimSigningMode is exported as "Rsa2048" instead of empty.
                    // maxMessageSizeMb below divides bytes by 1024², so 26,214,400 bytes becomes
                    // 25.
                    var dmarcMirror = string.IsNullOrWhiteSpace(d.DkimSigningMode) ? "Rsa2048" : d.DkimSigningMode;
                    var fields = new JsonObject
                    {
                        ["name"] = d.Name,
                        ["tenant"] = tenantSlugById.GetValueOrDefault(d.TenantId, "default"),
                        ["isActive"] = d.IsActive,
                        ["postmasterAddress"] = d.PostmasterAddress,
                        ["dkimSigningMode"] = dmarcMirror,
                        ["dkimRsaSelector"] = d.DkimRsaSelector,
                        ["dkimEd25519Selector"] = d.DkimEd25519Selector,
                        ["quotaGb"] = d.QuotaBytes / (1024L * 1024 * 1024),
                        ["maxMessageSizeMb"] = d.MaxMessageSizeBytes / (1024L * 1024),
                        ["outboundDailyLimit"] = d.OutboundDailyLimit,
                        ["usePlusAddressing"] = d.UsePlusAddressing,
                        ["retentionLockMode"] = d.RetentionLockMode.ToString(),
                        ["retentionDays"] = d.RetentionDays
                    };

                    // The DKIM private key PEMs are added only in secret-bearing exports;
                    // otherwise these keys are missing from the line altogether.
                    if (withSecrets)
                    {
                        fields["dkimRsaPrivateKeyPem"] = d.DkimRsaPrivateKeyPem;
                        fields["dkimEd25519PrivateKeyPem"] = d.DkimEd25519PrivateKeyPem;
                    }

                    AppendNdjsonLine(ndjson, "upsert", "Domain", d.Name, fields);
                }
            }

            // Principals are loaded once and reused by both the Account and Alias sections.
            var principals = await store.ListPrincipalsAsync(tenantScope, null, false, ct);
            if (ShouldAppendType("Account"))
            {
                // Only users and distribution lists are exported. A list is written as type
                // "Account" with "@type" set to "List", and a user with "@type" "User".
                foreach (var p in principals.Where(db => db.Type == PrincipalType.User || db.Type == PrincipalType.DistributionList))
                {
                    var tName = p.Type == PrincipalType.DistributionList ? "List" : "User";
                    var fields = new JsonObject
                    {
                        ["@type"] = tName,
                        ["email"] = p.Name,
                        ["displayName"] = p.DisplayName,
                        ["tenant"] = tenantSlugById.GetValueOrDefault(p.TenantId, "default"),
                        ["domain"] = p.DomainId.HasValue ? domainNameById.GetValueOrDefault(p.DomainId.Value) : p.Name.Split('@').LastOrDefault(),
                        ["role"] = p.Role.ToString(),
                        ["isActive"] = p.IsActive,
                        ["quotaMb"] = p.QuotaBytes / (1024 * 1024),
                        ["outboundDailyLimit"] = p.OutboundDailyLimit,
                        ["forwardAddress"] = p.ForwardAddress,
                        ["forwardKeepOriginal"] = p.ForwardKeepOriginal,
                        ["vacationEnabled"] = p.VacationEnabled,
                        ["vacationSubject"] = p.VacationSubject
                    };

                    // Distribution-list members are fetched with one store call per list and
                    // written as a JSON array under "members".
                    if (p.Type == PrincipalType.DistributionList)
                    {
                        var memberList = await store.ListMembersAsync(p.Id, ct);
                        var membersArray = new JsonArray();
                        foreach (var m in memberList)
                        {
                            membersArray.Add(m);
                        }
                        fields["members"] = membersArray;
                    }

                    // A password hash is written only for secret-bearing exports, and only when it
                    // is not null or empty.
                    if (withSecrets && !string.IsNullOrEmpty(p.PasswordPhc))
                    {
                        fields["passwordPhc"] = p.PasswordPhc;
                    }

                    AppendNdjsonLine(ndjson, "upsert", "Account", p.Name, fields);
                }
            }

            // Aliases are each principal's non-primary addresses, keyed by the address itself and
            // pointing back to the principal's name. The primary address is already covered by the
            // Account line's email.
            if (ShouldAppendType("Alias"))
            {
                foreach (var p in principals.Where(d => d.Type == PrincipalType.User || d.Type == PrincipalType.DistributionList))
                {
                    // One store call per principal, made whenever the Alias section is included.
                    var pAddrs = await store.ListAddressesAsync(p.Id, ct);
                    foreach (var addr in pAddrs.Where(a => !a.IsPrimary))
                    {
                        var fields = new JsonObject
                        {
                            ["address"] = addr.Address,
                            ["target"] = p.Name,
                            ["description"] = addr.Description,
                            ["isMasked"] = addr.IsMasked,
                            ["isEnabled"] = addr.IsEnabled
                        };
                        AppendNdjsonLine(ndjson, "upsert", "Alias", addr.Address, fields);
                    }
                }
            }

            // Server-wide settings are exported only to a ServerAdmin and are keyed "singleton".
            // The same key is /apply's default when a plan line has no key or id.
            if (caller.Role == AdminRole.ServerAdmin)
            {
                if (ShouldAppendType("SpamGuard"))
                {
                    // The snapshot is copied into the update DTO so that the exported fields match
                    // what an upsert accepts. The fifth extension argument is passed as null
                    // instead of being read from the snapshot.
                    var spam = spamSvc.GetSnapshot();
                    var spamDto = new UpdateSpamGuardSettingsDto(
                        spam.EnableEmailAuthChecks,
                        spam.EnableGreylisting,
                        spam.GreylistRetryDelaySeconds,
                        spam.JunkScoreThreshold,
                        spam.RejectScoreThreshold,
                        spam.TagSubjectOnJunk,
                        spam.SubjectTagPrefix,
                        spam.EnableStructuralHeuristics,
                        spam.DnsblZones,
                        spam.DnsblHitScore,
                        spam.AllowedSendersOrDomains,
                        spam.BlockedSendersOrDomains,
                        spam.ClamAvEnabled,
                        spam.ClamAvHost,
                        spam.ClamAvPort,
                        spam.TrustedRelayCidrs,
                        spam.Extensions != null ? new SpamExtensionsUpdateDto(
                            spam.Extensions.Pyzor,
                            spam.Extensions.SpamTraps,
                            spam.Extensions.GeoIp,
                            spam.Extensions.AiClassifier,
                            null,
                            spam.Extensions.AiRules) : null);
                    
                    // If serialization yields a null node, an empty object is written, so the line
                    // is still valid NDJSON.
                    var fields = System.Text.Json.JsonSerializer.SerializeToNode(spamDto, CompactJson)?.AsObject() ?? new JsonObject();
                    AppendNdjsonLine(ndjson, "upsert", "SpamGuard", "singleton", fields);
                }

                if (ShouldAppendType("SmtpQueue"))
                {
                    // Only these eight queue settings are exported; custom outbound routes become
                    // separate Route lines below.
                    var smtp = smtpSvc.GetSnapshot();
                    var fields = new JsonObject
                    {
                        ["outboundQueuePaused"] = smtp.OutboundQueuePaused,
                        ["outboundWorkerConcurrency"] = smtp.OutboundWorkerConcurrency,
                        ["maxDeliveryAttempts"] = smtp.MaxDeliveryAttempts,
                        ["outboundSmartHost"] = smtp.OutboundSmartHost,
                        ["outboundSmartPort"] = smtp.OutboundSmartPort,
                        ["requireOutboundTls"] = smtp.RequireOutboundTls,
                        ["outboundTlsCertValidation"] = smtp.OutboundTlsCertValidation,
                        ["requireTlsForAuth"] = smtp.RequireTlsForAuth
                    };
                    AppendNdjsonLine(ndjson, "upsert", "SmtpQueue", "singleton", fields);
                }

                if (ShouldAppendType("Route"))
                {
                    // Each custom route is its own line keyed by its domain. The route's username
                    // is exported, but no password field is written.
                    var smtp = smtpSvc.GetSnapshot();
                    foreach (var route in smtp.OutboundCustomRoutes)
                    {
                        var fields = new JsonObject
                        {
                            ["domain"] = route.Domain,
                            ["targetHost"] = route.TargetHost,
                            ["targetPort"] = route.TargetPort,
                            ["tlsMode"] = route.TlsMode,
                            ["username"] = route.Username,
                            ["description"] = route.Description,
                            ["enabled"] = route.Enabled
                        };
                        AppendNdjsonLine(ndjson, "upsert", "Route", route.Domain, fields);
                    }
                }

                if (ShouldAppendType("TransportRules"))
                {
                    var transport = trSvc.GetSnapshot();
                    // Transport rules are serialized straight from the snapshot object rather than
                    // through an update DTO.
                    var fields = System.Text.Json.JsonSerializer.SerializeToNode(transport, CompactJson)?.AsObject() ?? new JsonObject();
                    AppendNdjsonLine(ndjson, "upsert", "TransportRules", "singleton", fields);
                }

                if (ShouldAppendType("TransactionalSend"))
                {
                    var tx = txSvc.GetSnapshot();
                    // The fourth DTO argument is passed as null instead of being copied from the
                    // snapshot.
                    var fields = System.Text.Json.JsonSerializer.SerializeToNode(new UpdateTransactionalSendPolicyDto(
                        tx.Enabled,
                        tx.WarmingEnabled,
                        tx.WarmingStartedAtUtc,
                        null,
                        tx.WarmingDailyRampPercents,
                        tx.MaxDeferHours,
                        tx.DefaultCategory,
                        tx.Categories,
                        tx.Providers), CompactJson)?.AsObject() ?? new JsonObject();
                    AppendNdjsonLine(ndjson, "upsert", "TransactionalSend", "singleton", fields);
                }

                if (ShouldAppendType("ReputationShield"))
                {
                    // withSecrets is passed to GetSnapshot, and WebhookSecret is also written only
                    // when withSecrets is set.
                    var rep = repSvc.GetSnapshot(withSecrets);
                    var fields = System.Text.Json.JsonSerializer.SerializeToNode(new UpdateReputationShieldDto(
                        rep.EnableSuppressionPreCheck,
                        rep.EnforceSuppressionOnSmtpRelay,
                        rep.AllSuppressedBehavior,
                        rep.AutoSuppressHardBounces,
                        rep.HardBounceSuppressionDays,
                        rep.AutoSuppressConsecutiveSoftBounces,
                        rep.SoftBounceEscalationThreshold,
                        rep.SoftBounceSuppressionDays,
                        rep.AutoSuppressFblComplaints,
                        rep.EnableOneClickUnsubscribe,
                        rep.OneClickUnsubscribeCategories,
                        rep.PublicBaseUrl,
                        rep.EnableBounceCircuitBreaker,
                        rep.CircuitBreakerMinSample,
                        rep.MaxHardBouncePercent,
                        rep.MaxComplaintPercent,
                        rep.AllowCriticalWhenTripped,
                        rep.EnableAdaptiveIspBackoff,
                        rep.IspCooldownMinutes,
                        rep.RequireDkimConfiguredForApiSend,
                        rep.EnableSandboxSinkDomain,
                        rep.SandboxSinkDomain,
                        rep.WebhookEnabled,
                        rep.WebhookUrl,
                        withSecrets ? rep.WebhookSecret : null,
                        rep.AllowInternalWebhookUrls), CompactJson)?.AsObject() ?? new JsonObject();
                    AppendNdjsonLine(ndjson, "upsert", "ReputationShield", "singleton", fields);
                }
            }

            // The whole export is built in memory and returned as a single text body.
            return Results.Text(ndjson.ToString(), "application/x-ndjson; charset=utf-8");
        });

        // Replays an NDJSON plan, such as /snapshot output, one operation at a time. A failed line
        // is recorded and does not stop the lines after it, and earlier lines are not undone. With
        // dryRun=true every helper runs in dry-run mode.
        group.MapPost("/apply", async (
            bool? dryRun,
            HttpContext http,
            IMailStore store,
            HotPathCache hotCache,
            Evribex.Core.Abstractions.IClusterCoordinator cluster,
            SpamGuardSettingsService spamSvc,
            SmtpQueueSettingsService smtpSvc,
            TransportRulesSettingsService trSvc,
            TransactionalSendPolicyService txSvc,
            ReputationShieldService repSvc,
            Evribex.Server.Services.ServerNetworkDiagnosticsService netSvc,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (caller, authError) = await RequireCallerAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (authError is not null || caller is null)
            {
                return authError!;
            }

            var isDryRun = dryRun == true;
            // The raw body is read as UTF-8 text instead of being bound as JSON, because a plan is
            // several JSON documents, one per line.
            var reader = new StreamReader(http.Request.Body, Encoding.UTF8);
            try
            {
                var planBody = await reader.ReadToEndAsync(ct);
                // A parse error rejects the whole plan with 400 before any operation runs.
                var operations = ParsePlanOperations(planBody, out var parseError);
                
                if (parseError is not null)
                {
                    return Results.BadRequest(new { error = "INVALID_PLAN", message = parseError });
                }

                int applied = 0;
                int deletedCount = 0;
                int errors = 0;
                var results = new List<object>(operations.Count);

                for (var i = 0; i < operations.Count; i++)
                {
                    var op = operations[i];
                    // op defaults to "upsert" and is trimmed and lowercased, so " DELETE " counts
                    // as a delete. Any value other than delete or destroy is handled as an upsert.
                    var opType = (op["op"]?.GetValue<string>() ?? "upsert").Trim().ToLowerInvariant();
                    var objType = op["type"]?.GetValue<string>() ?? string.Empty;
                    var canonicalType = CanonicalType(objType, out var variant);
                    // The key is "key", then "id", then "singleton", so settings lines with
                    // neither key nor id address the singleton objects.
                    var key = op["key"]?.GetValue<string>() ?? op["id"]?.GetValue<string>() ?? "singleton";
                    // When there is no "fields" object, the whole operation object, including its
                    // op and type properties, is handed on as the field set.
                    var fields = op["fields"] as JsonObject ?? op;

                    // "destroy" is accepted as a synonym for "delete".
                    if (opType == "delete" || opType == "destroy")
                    {
                        // Unlike the DELETE route, the status code in the tuple is ignored here;
                        // only the message reaches the per-line result.
                        var (success, _, errorMessage) = await DryRunOrExecuteDeleteAsync(caller!, canonicalType, key, isDryRun, store, smtpSvc, http.RequestServices.GetService<Evribex.Server.Services.SharingService>(), hotCache, cluster, ct);
                        if (success)
                        {
                            deletedCount++;
                            // Result lines are 1-based positions in the plan.
                            results.Add(new { line = i + 1, op = "delete", type = canonicalType, key, status = isDryRun ? "dry-run-delete" : "deleted" });
                        }
                        else
                        {
                            errors++;
                            results.Add(new { line = i + 1, op = "delete", type = canonicalType, key, status = "error", error = errorMessage });
                        }
                    }
                    else
                    {
                        // An upsert creates the object when it is missing, so a replayed snapshot
                        // builds each object after the lines it names.
                        var (success, _, _, errMsg, _) = await HandleObjectAsync(
                            store,
                            hotCache,
                            cluster,
                            spamSvc,
                            smtpSvc,
                            trSvc,
                            txSvc,
                            repSvc,
                            netSvc,
                            caller!,
                            canonicalType,
                            key,
                            fields,
                            variant,
                            isCreate: false,
                            dryRun: isDryRun,
                            allowUpsertCreate: true,
                            ct);

                        // Dry-run successes still add to appliedCount, so a dry run reports how
                        // many lines would apply.
                        if (success)
                        {
                            applied++;
                            results.Add(new { line = i + 1, op = "upsert", type = canonicalType, key, status = isDryRun ? "dry-run-ok" : "applied" });
                        }
                        else
                        {
                            errors++;
                            results.Add(new { line = i + 1, op = "upsert", type = canonicalType, key, status = "error", error = errMsg });
                        }
                    }
                }
                
                // The reply is 200 only when every line succeeded. Otherwise it is 422 with the
                // same body; for example, three lines with one failure give ok false and
                // errorCount 1.
                return Results.Json(new
                {
                    ok = errors == 0,
                    dryRun = isDryRun,
                    totalOperations = operations.Count,
                    appliedCount = applied,
                    deletedCount,
                    errorCount = errors,
                    results
                }, CompactJson, statusCode: errors == 0 ? 200 : 422);
            }
            finally
            {
                // The reader is disposed in finally, so it is released both on the early 400
                // return and when an operation throws.
                reader.Dispose();
            }
        });
    }
}
