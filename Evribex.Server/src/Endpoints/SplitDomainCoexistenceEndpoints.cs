/*
 * Registers HTTP endpoints for split-domain coexistence, where one mail domain is shared between
 * this server and a remote mail platform. An admin group under /api/admin/coexistence lists,
 * reads, upserts and deletes per-domain configs, and runs preflight checks, route and free/busy
 * simulations, cutover and rollback. Each admin route delegates to SplitDomainCoexistenceService
 * after an admin check and a tenant check. A separate mail-user endpoint resolves free/busy for a
 * batch of addresses, answering local and out-of-scope addresses directly and grouping the rest
 * per domain for remote queries. Shared helpers count live mailboxes, flatten masked config views
 * into JSON, parse optional enums and classify relay or endpoint hosts as private.
 */
using System.Net;
using Microsoft.AspNetCore.Http.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Static holder for the route mappings and their helpers; it keeps no state, so every request
/// works only from the injected services and the request itself.
/// </summary>
public static class SplitDomainCoexistenceEndpoints
{
    /// <summary>
    /// Extension entry point called on the app's route builder; it adds the admin routes first and
    /// then the mail-user route.
    /// </summary>
    public static void MapSplitDomainCoexistenceEndpoints(this IEndpointRouteBuilder app)
    {
        MapAdminEndpoints(app);
        MapMailUserEndpoints(app);
    }

    /// <summary>
    /// The per-domain admin routes first require at least TenantAdmin, normalize the domain from
    /// the route, load the local domain and the stored config, and check tenant access before
    /// calling the service.
    /// </summary>
    private static void MapAdminEndpoints(IEndpointRouteBuilder app)
    {
        // All routes in this group share the prefix, so "/domains/{domain}" becomes
        // /api/admin/coexistence/domains/{domain}.
        var g = app.MapGroup("/api/admin/coexistence");

        g.MapGet("/domains", async (Guid? tenantId, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService auth, SplitDomainCoexistenceService coexistence, CancellationToken ct) =>
        {
            // A null admin means the check failed, and denied then carries the response to return;
            // denied is read only in that case.
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.TenantAdmin, ct);
            if (admin is null) return denied!;

            var isServerAdmin = AdminRoles.IsServerAdmin(admin);
            // Server admins may filter by the optional tenantId query value or pass none to see
            // everything; tenant admins are always pinned to their own tenant and the query value
            // is ignored.
            var scopeTenant = isServerAdmin ? tenantId : admin.TenantId;

            // 1. Get domains from local store
            var localDomains = await mailStore.ListDomainsAsync(scopeTenant, ct);
            // Keys are case-insensitive, so two names differing only in case would make
            // ToDictionary throw.
            var localByName = localDomains.ToDictionary(d => d.Name, StringComparer.OrdinalIgnoreCase);

            // 2. Get domains from coexistence config
            var configList = coexistence.ListConfigs();
            // ListConfigs is not tenant-filtered, which is why config-only names are merged in
            // below only for the unfiltered server-admin view.
            var configByName = configList.ToDictionary(c => c.DomainName, StringComparer.OrdinalIgnoreCase);

            // 3. Union: discover domains that only exist in the coexistence config
            var targetDomainNames = new HashSet<string>(localByName.Keys, StringComparer.OrdinalIgnoreCase);
            // Example: a server admin with no tenantId and a config for a domain missing from the
            // local store sees that domain listed without local data; with tenantId set, or for a
            // tenant admin, only local domains of the scope appear.
            if (isServerAdmin && scopeTenant is null)
            {
                foreach (var pilotName in configByName.Keys)
                {
                    targetDomainNames.Add(pilotName);
                }
            }

            var views = new List<object>(targetDomainNames.Count);
            // Sorted case-insensitively so the list order is stable across calls, whatever the
            // hash set order.
            foreach (var domainName in targetDomainNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                // Either lookup may miss; the masked view and the counts both accept a null local
                // domain or a null config.
                localByName.TryGetValue(domainName, out var localDomain);
                configByName.TryGetValue(domainName, out var cfg);

                // Counts are fetched per domain one after another, so a long list costs one
                // principal listing per local domain.
                var (localCount, remoteCount) = await CountDomainMailboxesAsync(mailStore, localDomain, cfg, ct);
                // The name is passed separately so a domain found in only one of the two sources
                // still carries its name in the view.
                var maskedView = SplitDomainCoexistenceService.ToMaskedView(cfg, localDomain, domainName);
                views.Add(ProjectConfigView(maskedView, localCount, remoteCount));
            }

            // isServerAdmin is returned so the caller can tell which scope rule produced the list.
            return Results.Ok(new { isServerAdmin, data = views });
        });

        g.MapGet("/domains/{domain}", async (string domain, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService auth, SplitDomainCoexistenceService coexistence, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.TenantAdmin, ct);
            if (admin is null) return denied!;

            // The route value is unescaped and normalized before validation, so an encoded or
            // differently written name resolves to the same stored domain.
            var cleanDomain = SplitDomainCoexistenceService.NormalizeDomain(Uri.UnescapeDataString(domain));
            if (!SplitDomainCoexistenceService.IsValidDomainName(cleanDomain))
            {
                // Validation happens before any store lookup, so a malformed name never reaches
                // the mail store or the service.
                return Fail(400, "INVALID_DOMAIN", "Ungültiger Domainname.");
            }

            var localDomain = await mailStore.GetDomainByNameAsync(cleanDomain, ct);
            var cfg = coexistence.GetConfig(cleanDomain);

            // For a tenant admin, a name unknown to both stores gives 404, while a domain owned by
            // another tenant or existing only as a config gives 403.
            if (!CanAdminAccessDomain(admin, localDomain, cfg))
            {
                return localDomain is null && cfg is null 
                    ? Fail(404, "NOT_FOUND", $"Domain '{cleanDomain}' wurde nicht gefunden.")
                    : ForbiddenTenant();
            }

            // Reached only by callers who passed the access check, in practice server admins, who
            // get 404 when the name is known to neither store.
            if (localDomain is null && cfg is null)
            {
                return Fail(404, "NOT_FOUND", $"Domain '{cleanDomain}' wurde nicht gefunden.");
            }

            var (localCount, remoteCount) = await CountDomainMailboxesAsync(mailStore, localDomain, cfg, ct);
            return Results.Ok(ProjectConfigView(SplitDomainCoexistenceService.ToMaskedView(cfg, localDomain, cleanDomain), localCount, remoteCount));
        });

        // Validates every optional field before anything is written; the first failing rule
        // returns its own error code, and only a fully valid request reaches UpsertConfigAsync.
        g.MapPut("/domains/{domain}", async (string domain, SplitDomainUpsertHttpDto req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService auth, SplitDomainCoexistenceService coexistence, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.TenantAdmin, ct);
            if (admin is null) return denied!;

            var cleanDomain = SplitDomainCoexistenceService.NormalizeDomain(Uri.UnescapeDataString(domain));
            if (!SplitDomainCoexistenceService.IsValidDomainName(cleanDomain))
            {
                return Fail(400, "INVALID_DOMAIN", "Bitte einen gültigen Domainnamen (z. B. firma.de) angeben.");
            }

            var localDomain = await mailStore.GetDomainByNameAsync(cleanDomain, ct);
            var cfg = coexistence.GetConfig(cleanDomain);

            // Security boundary check: non-server admins must own the tenant of this domain
            var isServerAdmin = AdminRoles.IsServerAdmin(admin);
            // Tenant admins may only configure domains that already exist locally in their tenant;
            // a config-only domain or one owned by another tenant gives 403 before any field is
            // checked.
            if (!isServerAdmin)
            {
                if (localDomain is null || localDomain.TenantId != admin.TenantId)
                {
                    return ForbiddenTenant();
                }
            }

            SplitDomainMode? mode = null;
            // Blank enum fields parse to null and pass; only a non-blank value that names no
            // defined member is rejected.
            if (!TryParseOptionalEnum(req.Mode, out mode))
            {
                return Fail(400, "INVALID_MODE", "Ungültiger Modus. Erlaubt: Disabled, Coexistence, CutoverComplete.");
            }

            CoexistenceRemotePlatform? platform = null;
            if (!TryParseOptionalEnum(req.RemotePlatform, out platform))
            {
                return Fail(400, "INVALID_PLATFORM", "Ungültige Remote-Plattform. Erlaubt: ExchangeOnPrem, Microsoft365, GenericSmtp.");
            }

            CoexistenceRelayTlsMode? tlsMode = null;
            if (!TryParseOptionalEnum(req.RemoteRelayTlsMode, out tlsMode))
            {
                return Fail(400, "INVALID_TLS_MODE", "Ungültiger TLS-Modus. Erlaubt: StartTlsRequired, StartTlsOptional, None.");
            }

            // A missing port is not checked; 0 or 70000, for example, is rejected, while 25 or 587
            // passes.
            if (req.RemoteRelayPort is { } port && (port <= 0 || port > 65535))
            {
                return Fail(400, "INVALID_PORT", "RemoteRelayPort muss zwischen 1 und 65535 liegen.");
            }

            // A blank loop header is allowed and passed through unchanged.
            if (!string.IsNullOrWhiteSpace(req.LoopGuardHeader) && !SplitDomainCoexistenceService.IsValidHeaderName(req.LoopGuardHeader))
            {
                return Fail(400, "INVALID_LOOP_HEADER", "LoopGuardHeader darf nur ASCII-Buchstaben, Ziffern, Bindestriche und Unterstriche enthalten.");
            }

            // Enforce SSRF restrictions for non-admins
            if (!isServerAdmin && !string.IsNullOrWhiteSpace(req.RemoteRelayHost))
            {
                // Only non-server admins with a non-blank relay host are checked; the host is
                // resolved at save time, and any private, loopback or unresolvable result blocks
                // the save with 403.
                var isPrivate = await IsPrivateOrLoopbackHostAsync(req.RemoteRelayHost, ct);
                if (isPrivate)
                {
                    return Fail(403, "SSRF_BLOCKED", "Private oder Loopback-Relay-Hosts dürfen nur von Server-Administratoren konfiguriert werden.");
                }
            }

            FreeBusyFederationUpsertDto? fbUpsert = null;
            if (req.FreeBusyFederation is { } fb)
            {
                // The parsed protocol is declared inline because it is needed only for the
                // free/busy DTO built below.
                if (!TryParseOptionalEnum(fb.Protocol, out FreeBusyFederationProtocol? fbProto))
                {
                    return Fail(400, "INVALID_FREEBUSY_PROTOCOL", "Ungültiges Free/Busy-Protokoll. Erlaubt: Ews, MicrosoftGraph.");
                }

                // A null flag counts as false, so only an explicit true from a tenant admin is
                // refused.
                if ((fb.AllowUntrustedCertificate ?? false) && !isServerAdmin)
                {
                    return Fail(403, "SERVER_ADMIN_REQUIRED", "Selbstsignierte Zertifikate dürfen nur von Server-Administratoren freigegeben werden.");
                }

                if (!string.IsNullOrWhiteSpace(fb.EndpointUrl))
                {
                    // The URL shape is validated for every caller, server admins included; the
                    // HTTPS and host rules below apply only to tenant admins.
                    if (!SplitDomainCoexistenceService.IsValidEndpointUrl(fb.EndpointUrl))
                    {
                        return Fail(400, "INVALID_FREEBUSY_URL", "Ungültige Free/Busy-Endpunkt-URL.");
                    }

                    if (!isServerAdmin)
                    {
                        var parsed = new Uri(fb.EndpointUrl.Trim());
                        if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                        {
                            return Fail(400, "HTTPS_REQUIRED", "Free/Busy-Endpunkte müssen HTTPS verwenden.");
                        }

                        // DnsSafeHost gives the host without IPv6 brackets, which the
                        // private-address check can parse or resolve directly.
                        var isPrivate = await IsPrivateOrLoopbackHostAsync(parsed.DnsSafeHost, ct);
                        if (isPrivate)
                        {
                            return Fail(403, "SSRF_BLOCKED", "Interne Free/Busy-Endpunkte dürfen nur von Server-Administratoren konfiguriert werden.");
                        }
                    }
                }

                // Built only when the request carries a free/busy block; otherwise null is passed
                // to the upsert. The parsed protocol replaces the raw string, and every other
                // field is copied unchanged.
                fbUpsert = new FreeBusyFederationUpsertDto(
                    fb.Enabled,
                    fbProto,
                    fb.EndpointUrl,
                    fb.TenantId,
                    fb.ClientId,
                    fb.Username,
                    fb.Secret,
                    fb.ClearSecret,
                    fb.CacheSeconds,
                    fb.AllowUntrustedCertificate
                );
            }

            try
            {
                // The admin's Name is recorded as the actor. An ArgumentException from the service
                // becomes a 400 with its message under VALIDATION_ERROR.
                var saved = await coexistence.UpsertConfigAsync(cleanDomain, new SplitDomainUpsertRequest(
                    Mode: mode,
                    RemotePlatform: platform,
                    RemoteRelayHost: req.RemoteRelayHost,
                    RemoteRelayPort: req.RemoteRelayPort,
                    RemoteRelayTlsMode: tlsMode,
                    RemoteRelayUsername: req.RemoteRelayUsername,
                    RemoteRelayPassword: req.RemoteRelayPassword,
                    ClearRemoteRelayPassword: req.ClearRemoteRelayPassword,
                    LoopGuardHeader: req.LoopGuardHeader,
                    MaxHopCount: req.MaxHopCount,
                    KnownRemoteMailboxes: req.KnownRemoteMailboxes,
                    ForwardAllUnknownLocalUsers: req.ForwardAllUnknownLocalUsers,
                    FreeBusyFederation: fbUpsert,
                    LastDeltaSyncUtc: req.LastDeltaSyncUtc
                ), admin.Name, ct);

                // Counts use the saved config rather than the one loaded earlier, so the response
                // reflects the new mode and mailbox list.
                var (localCount, remoteCount) = await CountDomainMailboxesAsync(mailStore, localDomain, saved, ct);
                return Results.Ok(ProjectConfigView(SplitDomainCoexistenceService.ToMaskedView(saved, localDomain, cleanDomain), localCount, remoteCount));
            }
            catch (ArgumentException ex)
            {
                return Fail(400, "VALIDATION_ERROR", ex.Message);
            }
        });

        // Removes only the coexistence config; the local domain is read solely for the tenant
        // check.
        g.MapDelete("/domains/{domain}", async (string domain, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService auth, SplitDomainCoexistenceService coexistence, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.TenantAdmin, ct);
            if (admin is null) return denied!;

            var cleanDomain = SplitDomainCoexistenceService.NormalizeDomain(Uri.UnescapeDataString(domain));
            var localDomain = await mailStore.GetDomainByNameAsync(cleanDomain, ct);
            var cfg = coexistence.GetConfig(cleanDomain);

            // A missing config is reported before the tenant check, so this route gives 404 for
            // any domain without a config, whoever calls.
            if (cfg is null)
            {
                return Fail(404, "NOT_FOUND", $"Für Domain '{cleanDomain}' existiert keine Koexistenz-Konfiguration.");
            }

            if (!CanAdminAccessDomain(admin, localDomain, cfg))
            {
                return ForbiddenTenant();
            }

            // The service result is checked again because the config may disappear between the
            // read above and the delete; that case also yields 404.
            var removed = await coexistence.DeleteConfigAsync(cleanDomain, admin.Name, ct);
            return removed ? Results.Ok(new { removed, cleanDomain }) : Fail(404, "NOT_FOUND", $"Für Domain '{cleanDomain}' existiert keine Koexistenz-Konfiguration.");
        });

        // Runs the service's preflight check and returns its report together with a freshly
        // projected config.
        g.MapPost("/domains/{domain}/preflight", async (string domain, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService auth, SplitDomainCoexistenceService coexistence, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.TenantAdmin, ct);
            if (admin is null) return denied!;

            var cleanDomain = SplitDomainCoexistenceService.NormalizeDomain(Uri.UnescapeDataString(domain));
            var localDomain = await mailStore.GetDomainByNameAsync(cleanDomain, ct);
            var cfg = coexistence.GetConfig(cleanDomain);

            // Preflight runs even when no config exists, as long as the caller may access the
            // domain; the outcome then depends on the service.
            if (!CanAdminAccessDomain(admin, localDomain, cfg))
            {
                return ForbiddenTenant();
            }

            var report = await coexistence.RunPreFlightCheckAsync(cleanDomain, ct);
            
            // Re-project the configuration view to include the fresh CutoverState & counts
            var refreshedCfg = coexistence.GetConfig(cleanDomain);
            // The cfg read before the check serves only the access test; counts and the view use
            // the config read again after the check.
            var (localCount, remoteCount) = await CountDomainMailboxesAsync(mailStore, localDomain, refreshedCfg, ct);

            return Results.Ok(new
            {
                report,
                config = ProjectConfigView(SplitDomainCoexistenceService.ToMaskedView(refreshedCfg, localDomain, cleanDomain), localCount, remoteCount)
            });
        });

        // Simulates routing of one recipient through the domain's split config without sending
        // mail, optionally with injected headers.
        g.MapPost("/domains/{domain}/test-route", async (string domain, SplitDomainTestRouteHttpDto req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService auth, SplitDomainCoexistenceService coexistence, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.TenantAdmin, ct);
            if (admin is null) return denied!;

            var cleanDomain = SplitDomainCoexistenceService.NormalizeDomain(Uri.UnescapeDataString(domain));
            var localDomain = await mailStore.GetDomainByNameAsync(cleanDomain, ct);
            var cfg = coexistence.GetConfig(cleanDomain);

            if (!CanAdminAccessDomain(admin, localDomain, cfg))
            {
                return ForbiddenTenant();
            }

            // Checked after the access test, so a caller without access gets 403 even when the
            // email is missing.
            if (string.IsNullOrWhiteSpace(req.Email))
            {
                return Fail(400, "MISSING_EMAIL", "Bitte eine Empfängeradresse für die Routen-Simulation angeben.");
            }

            // Header names are trimmed and compared case-insensitively; a later duplicate
            // overwrites an earlier one, a null value becomes an empty string, and blank names are
            // dropped.
            var injectedHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (req.Headers is not null)
            {
                foreach (var header in req.Headers)
                {
                    if (!string.IsNullOrWhiteSpace(header.Key))
                    {
                        injectedHeaders[header.Key.Trim()] = header.Value ?? string.Empty;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(req.HopHeaderValue))
            {
                // The hop value goes under the configured loop-guard header, or
                // X-Evribex-Split-Hop when there is no config or header, and overwrites any header
                // of that name from req.Headers.
                var hopHeaderName = string.IsNullOrWhiteSpace(cfg?.LoopGuardHeader) ? "X-Evribex-Split-Hop" : cfg.LoopGuardHeader.Trim();
                injectedHeaders[hopHeaderName] = req.HopHeaderValue.Trim();
            }

            // The raw req.Email is passed; any trimming or address parsing is left to the service.
            var result = await coexistence.SimulateRouteAsync(cleanDomain, req.Email, injectedHeaders, ct);

            // TlsMode is turned into its name so the JSON holds a string; all other fields are
            // copied as returned.
            return Results.Ok(new
            {
                outcome = result.Outcome,
                recipientEmail = result.RecipientEmail,
                domainName = result.DomainName,
                deliveredLocally = result.DeliveredLocally,
                localPrincipalDisplayName = result.LocalPrincipalDisplayName,
                shouldRelayToRemote = result.ShouldRelayToRemote,
                loopDetected = result.LoopDetected,
                remoteHost = result.RemoteHost,
                remotePort = result.RemotePort,
                tlsMode = result.TlsMode.ToString(),
                hasRelayAuth = result.HasRelayAuth,
                loopHeaderName = result.LoopHeaderName,
                observedHopCount = result.ObservedHopCount,
                maxHopCount = result.MaxHopCount,
                nextHopValue = result.NextHopValue,
                smtpPreview = result.SmtpPreview,
                reason = result.Reason
            });
        });

        // Admin-side free/busy test against the domain's remote endpoint for one or more
        // addresses.
        g.MapPost("/domains/{domain}/test-freebusy", async (string domain, SplitDomainTestFreeBusyHttpDto req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService auth, SplitDomainCoexistenceService coexistence, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.TenantAdmin, ct);
            if (admin is null) return denied!;

            var cleanDomain = SplitDomainCoexistenceService.NormalizeDomain(Uri.UnescapeDataString(domain));
            var localDomain = await mailStore.GetDomainByNameAsync(cleanDomain, ct);
            var cfg = coexistence.GetConfig(cleanDomain);

            if (!CanAdminAccessDomain(admin, localDomain, cfg))
            {
                return ForbiddenTenant();
            }

            // The single Email is trimmed, while Emails entries are appended as given, without
            // trimming or removing duplicates.
            var emailsToQuery = new List<string>();
            if (!string.IsNullOrWhiteSpace(req.Email))
            {
                emailsToQuery.Add(req.Email.Trim());
            }
            if (req.Emails is not null)
            {
                emailsToQuery.AddRange(req.Emails);
            }

            if (emailsToQuery.Count == 0)
            {
                return Fail(400, "MISSING_EMAIL", "Bitte mindestens eine Remote-E-Mail-Adresse angeben.");
            }

            // Missing bounds default to now and to 24 hours after the start; this route applies no
            // cap to the window length.
            var startUtc = req.StartUtc?.ToUniversalTime() ?? DateTimeOffset.UtcNow;
            var endUtc = req.EndUtc?.ToUniversalTime() ?? startUtc.AddHours(24);

            // Passes true for both trailing flags, where the mail-user route passes false for
            // both; the service result is returned unchanged.
            var result = await coexistence.QueryRemoteFreeBusyAsync(cleanDomain, emailsToQuery, startUtc, endUtc, ct, true, true);

            return Results.Ok(result);
        });

        // Asks the service to switch the domain to cutover; a failure comes back as a result
        // object rather than an exception.
        g.MapPost("/domains/{domain}/cutover", async (string domain, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService auth, SplitDomainCoexistenceService coexistence, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.TenantAdmin, ct);
            if (admin is null) return denied!;

            var cleanDomain = SplitDomainCoexistenceService.NormalizeDomain(Uri.UnescapeDataString(domain));
            var localDomain = await mailStore.GetDomainByNameAsync(cleanDomain, ct);
            var cfg = coexistence.GetConfig(cleanDomain);

            if (!CanAdminAccessDomain(admin, localDomain, cfg))
            {
                return ForbiddenTenant();
            }

            var transition = await coexistence.ExecuteCutoverAsync(cleanDomain, admin.Name, ct);
            if (!transition.Ok)
            {
                // Only the NOT_FOUND code maps to 404; every other failure is 400, with
                // CUTOVER_FAILED when the service supplies no code.
                var status = transition.ErrorCode == "NOT_FOUND" ? 404 : 400;
                return Fail(status, transition.ErrorCode ?? "CUTOVER_FAILED", transition.Message);
            }

            // Counts use the config returned by the transition, so once the mode is
            // CutoverComplete the remote count is 0.
            var (localCount, remoteCount) = await CountDomainMailboxesAsync(mailStore, localDomain, transition.Config, ct);
            return Results.Ok(new
            {
                ok = true,
                message = transition.Message,
                config = ProjectConfigView(SplitDomainCoexistenceService.ToMaskedView(transition.Config, localDomain, cleanDomain), localCount, remoteCount)
            });
        });

        // Mirrors cutover, using RollbackCutoverAsync and ROLLBACK_FAILED as the fallback code.
        g.MapPost("/domains/{domain}/rollback", async (string domain, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService auth, SplitDomainCoexistenceService coexistence, CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.TenantAdmin, ct);
            if (admin is null) return denied!;

            var cleanDomain = SplitDomainCoexistenceService.NormalizeDomain(Uri.UnescapeDataString(domain));
            var localDomain = await mailStore.GetDomainByNameAsync(cleanDomain, ct);
            var cfg = coexistence.GetConfig(cleanDomain);

            if (!CanAdminAccessDomain(admin, localDomain, cfg))
            {
                return ForbiddenTenant();
            }

            var transition = await coexistence.RollbackCutoverAsync(cleanDomain, admin.Name, ct);
            if (!transition.Ok)
            {
                var status = transition.ErrorCode == "NOT_FOUND" ? 404 : 400;
                return Fail(status, transition.ErrorCode ?? "ROLLBACK_FAILED", transition.Message);
            }

            // As with cutover, the view is built from the config the rollback returned.
            var (localCount, remoteCount) = await CountDomainMailboxesAsync(mailStore, localDomain, transition.Config, ct);
            return Results.Ok(new
            {
                ok = true,
                message = transition.Message,
                config = ProjectConfigView(SplitDomainCoexistenceService.ToMaskedView(transition.Config, localDomain, cleanDomain), localCount, remoteCount)
            });
        });
    }

    /// <summary>
    /// One route for any authenticated mail user, with no admin role required.
    /// </summary>
    private static void MapMailUserEndpoints(IEndpointRouteBuilder app)
    {
        app.MapPost("/api/mail/coexistence/freebusy", async (MailCoexistenceFreeBusyHttpDto req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService auth, CalendarSettingsService calendarSettings, SplitDomainCoexistenceService coexistence, CancellationToken ct) =>
        {
            // An unauthenticated request gets a bare 401; the second tuple item is not used.
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, mailStore, ct);
            if (user is null) return Results.Unauthorized();

            var fromUtc = req.StartUtc?.ToUniversalTime() ?? DateTimeOffset.UtcNow;
            var toUtc = req.EndUtc?.ToUniversalTime() ?? fromUtc.AddDays(1);

            // Guard: window must be positive and at most 42 days
            if (toUtc <= fromUtc) toUtc = fromUtc.AddDays(1);
            // Example: an end 50 days after the start is cut to 42 days; an end at or before the
            // start becomes start plus one day.
            if (toUtc - fromUtc > TimeSpan.FromDays(42)) toUtc = fromUtc.AddDays(42);

            var scope = calendarSettings.Current.FreeBusyScope;
            // With scope "off" the route still answers 200, with ok false, no people and the
            // clamped window echoed back.
            if (string.Equals(scope, "off", StringComparison.OrdinalIgnoreCase))
            {
                return Results.Ok(new
                {
                    ok = false,
                    scope,
                    windowStartUtc = fromUtc,
                    windowEndUtc = toUtc,
                    anyDegraded = false,
                    warnings = Array.Empty<string>(),
                    people = Array.Empty<object>()
                });
            }

            // Each entry is reduced to a bare lowercased address, entries without '@' are dropped,
            // duplicates are removed, and at most the first 40 distinct addresses are kept; a null
            // list yields none.
            var requested = (req.Emails ?? Array.Empty<string>())
                .Select(e => MailDeliveryPipeline.ExtractBareEmail(e ?? string.Empty).Trim().ToLowerInvariant())
                .Where(e => e.Contains('@'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(40) // cap to prevent abuse
                .ToArray();

            // Per-request state: domain lookups are cached by name, remote addresses are grouped
            // per domain, and each answered address lands in immediateResults.
            var localDomainCache = new Dictionary<string, MailDomain?>(StringComparer.OrdinalIgnoreCase);
            var remoteByDomain = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var immediateResults = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            foreach (var email in requested)
            {
                var atIdx = email.LastIndexOf('@');
                var domainName = email[(atIdx + 1)..];

                // 1. Look up local domain in cache or database
                if (!localDomainCache.TryGetValue(domainName, out var localDomain))
                {
                    // A miss is cached as null too, so an unknown domain is not looked up again
                    // within this request.
                    localDomain = await mailStore.GetDomainByNameAsync(domainName, ct);
                    localDomainCache[domainName] = localDomain;
                }

                // 2. Visibility Scope filtering (tenant and domain isolation!)
                var scopeVisible = localDomain is not null && localDomain.IsActive && localDomain.TenantId == user.TenantId;
                // The tenant rule already requires an active local domain in the user's tenant;
                // scope "domain" further limits visibility to the user's own domain.
                if (scopeVisible && string.Equals(scope, "domain", StringComparison.OrdinalIgnoreCase))
                {
                    scopeVisible = localDomain!.Id == user.DomainId;
                }

                // Out-of-scope addresses are reported as external with no slots, the same shape as
                // an address without remote federation.
                if (!scopeVisible)
                {
                    // Blocked by policy, out of user tenant, or hidden domain
                    immediateResults[email] = new
                    {
                        email,
                        status = "external",
                        source = "none",
                        fromCache = false,
                        slots = Array.Empty<object>()
                    };
                    continue;
                }

                // 3. Check if principal exists locally (and is active)
                var localUser = await mailStore.GetPrincipalByAddressAsync(email, ct);
                // An active, non-deleted local principal is marked local with empty slots; its
                // calendar is not read here.
                if (localUser is not null && localUser.IsActive && localUser.DeletedAtUtc is null)
                {
                    immediateResults[email] = new
                    {
                        email,
                        status = "local",
                        source = "local",
                        fromCache = false,
                        slots = Array.Empty<object>()
                    };
                    continue;
                }

                // 4. Route unmatched local or remote email by domain coexistence config
                var splitCfg = coexistence.GetConfig(domainName);
                if (splitCfg is null ||
                    splitCfg.Mode != SplitDomainMode.Coexistence ||
                    splitCfg.FreeBusyFederation is null ||
                    !splitCfg.FreeBusyFederation.Enabled)
                {
                    // A remote lookup happens only when the domain is in Coexistence mode with
                    // federation present and enabled; Disabled or CutoverComplete configs end here
                    // as external.
                    immediateResults[email] = new
                    {
                        email,
                        status = "external",
                        source = "none",
                        fromCache = false,
                        slots = Array.Empty<object>()
                    };
                    continue;
                }

                // Group by domain for the remote free/busy query
                if (!remoteByDomain.TryGetValue(domainName, out var list))
                {
                    // The first address for a domain creates its group, so each domain gets
                    // exactly one remote query below.
                    list = [];
                    remoteByDomain[domainName] = list;
                }
                list.Add(email);
            }

            bool anyDegraded = false;
            var warnings = new List<string>();

            // 5. Query remote free/busy per domain
            foreach (var (domainName, emails) in remoteByDomain)
            {
                // One query covers all addresses of a domain. Any degraded result sets anyDegraded
                // for the whole response, and non-blank warnings are collected in domain order.
                var result = await coexistence.QueryRemoteFreeBusyAsync(domainName, emails, fromUtc, toUtc, ct, false, false);
                if (result.Degraded) anyDegraded = true;
                if (!string.IsNullOrWhiteSpace(result.Warning))
                {
                    warnings.Add(result.Warning);
                }

                foreach (var person in result.People)
                {
                    // Keyed by the email the service returns; the case-insensitive dictionary lets
                    // it match the lowercased requested address. Source is "remote_" plus the
                    // lowercased protocol string, so a protocol of Ews yields remote_ews.
                    immediateResults[person.Email] = new
                    {
                        email = person.Email,
                        status = person.Status,
                        source = "remote_" + result.Protocol.ToLowerInvariant(),
                        fromCache = person.FromCache,
                        error = person.Error,
                        slots = person.Slots.Select(s => new
                        {
                            startUtc = s.StartUtc,
                            endUtc = s.EndUtc,
                            allDay = s.AllDay,
                            status = s.Status
                        }).ToArray()
                    };
                }
            }

            // Assemble final response sorted in requested order
            var finalPeople = requested.Select(e =>
            {
                // The response follows the order of the requested array; an address the remote
                // query did not return falls back to external.
                return immediateResults.TryGetValue(e, out var res)
                    ? res
                    : new { email = e, status = "external", source = "none", fromCache = false, slots = Array.Empty<object>() };
            }).ToArray();

            return Results.Ok(new
            {
                ok = true,
                scope = scope,
                windowStartUtc = fromUtc,
                windowEndUtc = toUtc,
                anyDegraded,
                warnings,
                people = finalPeople
            });
        });
    }

    // ------------------------------------------------------------------
    // Helper Utility Functions
    // ------------------------------------------------------------------

    private static bool CanAdminAccessDomain(Principal admin, MailDomain? localDomain, SplitDomainConfig? cfg)
    {
        // Server admins pass for any domain. The config argument is not consulted, so everyone
        // else needs a local domain in their own tenant.
        if (AdminRoles.IsServerAdmin(admin)) return true;
        return localDomain is not null && localDomain.TenantId == admin.TenantId;
    }

    /// <summary>
    /// Returns the number of active, non-deleted User, Room and Equipment principals of the local
    /// domain, plus the number of known remote mailboxes not already present locally.
    /// </summary>
    private static async Task<(int localMailboxes, int remoteKnown)> CountDomainMailboxesAsync(
        IMailStore mailStore,
        MailDomain? localDomain,
        SplitDomainConfig? cfg,
        CancellationToken ct)
    {
        var localCount = 0;
        var localSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (localDomain is not null)
        {
            var locals = await mailStore.ListPrincipalsAsync(localDomain.TenantId, localDomain.Id, false, ct);
            foreach (var p in locals)
            {
                // Inactive or soft-deleted principals, and principals of other types, are neither
                // counted nor added to localSet.
                if (!p.IsActive || p.DeletedAtUtc.HasValue) continue;
                if (p.Type is PrincipalType.User or PrincipalType.Room or PrincipalType.Equipment)
                {
                    localCount++;
                    localSet.Add(p.Name.Trim().ToLowerInvariant());
                }
            }
        }

        // In CutoverComplete mode the remote count is 0; otherwise it counts known remote entries
        // that no local principal name matches case-insensitively. Example: locals alice and bob
        // with known remote [Alice, carol] give a remote count of 1.
        var remoteCount = cfg?.Mode == SplitDomainMode.CutoverComplete ? 0 : (cfg?.KnownRemoteMailboxes ?? new List<string>()).Count(a => !localSet.Contains(a));

        return (localCount, remoteCount);
    }

    /// <summary>
    /// Flattens a masked view into the JSON shape shared by all admin responses; enums become their
    /// names, and secrets appear only as has-flags and masked values.
    /// </summary>
    private static object ProjectConfigView(SplitDomainConfigView view, int liveLocalMailboxes, int liveRemainingRemote)
    {
        // A config without cutover state still produces a full cutoverState object built from
        // defaults.
        var cutover = view.CutoverState ?? new SplitDomainCutoverState();
        
        // Dynamic safeguard: if live database has more mailboxes than cached manifest, use live count!
        var totalDomainMailboxes = Math.Max(liveLocalMailboxes + liveRemainingRemote, cutover.TotalDomainMailboxes);
        // Migrated is the live local count, not a stored value.
        var migratedMailboxes = liveLocalMailboxes;
        // Applies the CutoverComplete rule here as well, so the view shows 0 even when the caller
        // passed a non-zero remote count.
        var remainingRemote = view.Mode == SplitDomainMode.CutoverComplete ? 0 : liveRemainingRemote;

        return new
        {
            domainName = view.DomainName,
            configured = view.Configured,
            localDomainExists = view.LocalDomainExists,
            localDomainActive = view.LocalDomainActive,
            tenantId = view.TenantId,
            mode = view.Mode.ToString(),
            remotePlatform = view.RemotePlatform.ToString(),
            remoteRelayHost = view.RemoteRelayHost,
            remoteRelayPort = view.RemoteRelayPort,
            remoteRelayTlsMode = view.RemoteRelayTlsMode.ToString(),
            remoteRelayUsername = view.RemoteRelayUsername,
            hasRemoteRelayPassword = view.HasRemoteRelayPassword,
            remoteRelayPasswordMasked = view.RemoteRelayPasswordMasked,
            loopGuardHeader = view.LoopGuardHeader,
            maxHopCount = view.MaxHopCount,
            knownRemoteMailboxes = view.KnownRemoteMailboxes,
            forwardAllUnknownLocalUsers = view.ForwardAllUnknownLocalUsers,
            freeBusyFederation = new
            {
                enabled = view.FreeBusyFederation.Enabled,
                protocol = view.FreeBusyFederation.Protocol.ToString(),
                endpointUrl = view.FreeBusyFederation.EndpointUrl,
                tenantId = view.FreeBusyFederation.TenantId,
                clientId = view.FreeBusyFederation.ClientId,
                username = view.FreeBusyFederation.Username,
                hasSecret = view.FreeBusyFederation.HasSecret,
                secretMasked = view.FreeBusyFederation.SecretMasked,
                cacheSeconds = view.FreeBusyFederation.CacheSeconds,
                allowUntrustedCertificate = view.FreeBusyFederation.AllowUntrustedCertificate
            },
            cutoverState = new
            {
                preFlightPassed = cutover.PreFlightPassed,
                preFlightCheckedUtc = cutover.PreFlightCheckedUtc,
                lastPreFlightReport = cutover.LastPreFlightReport,
                totalDomainMailboxes = totalDomainMailboxes,
                migratedMailboxes = migratedMailboxes,
                remainingRemote = remainingRemote,
                lastDeltaSyncUtc = cutover.LastDeltaSyncUtc,
                cutoverCompletedUtc = cutover.CutoverCompletedUtc,
                cutoverActorEmail = cutover.CutoverActorEmail,
                lastRollbackUtc = cutover.LastRollbackUtc,
                lastRollbackActorEmail = cutover.LastRollbackActorEmail,
                auditNotes = cutover.AuditNotes ?? new List<string>()
            },
            createdAtUtc = view.CreatedAtUtc,
            updatedAtUtc = view.UpdatedAtUtc,
            updatedBy = view.UpdatedBy
        };
    }

    /// <summary>
    /// Returns true with null for blank input, and true with a value for a defined member matched
    /// case-insensitively after trimming. Enum.IsDefined rejects numeric strings such as "99",
    /// which TryParse would accept as an undefined value.
    /// </summary>
    private static bool TryParseOptionalEnum<TEnum>(string? raw, out TEnum? value) where TEnum : struct, Enum
    {
        value = null;
        if (string.IsNullOrWhiteSpace(raw)) return true;

        if (Enum.TryParse<TEnum>(raw.Trim(), true, out var parsed) && Enum.IsDefined(parsed))
        {
            value = parsed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// True when the host is blank, localhost, fails to parse or resolve, or resolves to any
    /// loopback, unspecified, private, link-local, CGNAT or IPv6 local address.
    /// </summary>
    private static async Task<bool> IsPrivateOrLoopbackHostAsync(string host, CancellationToken ct)
    {
        var cleanHost = SplitDomainCoexistenceService.NormalizeHost(host);
        if (string.IsNullOrWhiteSpace(cleanHost) || cleanHost.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        System.Net.IPAddress[] resolved;
        try
        {
            // A literal IP skips DNS; a name is resolved, and every returned address is checked
            // below.
            if (System.Net.IPAddress.TryParse(cleanHost, out var directIp))
            {
                resolved = [directIp];
            }
            else
            {
                resolved = await System.Net.Dns.GetHostAddressesAsync(cleanHost, ct);
            }
        }
        catch
        {
            // Any exception, including a failed lookup, counts as private, so an unresolvable host
            // is refused.
            return true;
        }

        // One private address among several is enough for true; false requires every address to be
        // public.
        foreach (var ip in resolved)
        {
            // Normalize IPv4-mapped IPv6 to true IPv4
            var normalized = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

            if (System.Net.IPAddress.IsLoopback(normalized) || normalized.Equals(System.Net.IPAddress.Any) || normalized.Equals(System.Net.IPAddress.IPv6Any))
            {
                return true;
            }

            if (normalized.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                var bytes = normalized.GetAddressBytes();
                // 0.0.0.0/8
                if (bytes[0] == 0) return true;
                // 10.0.0.0/8
                if (bytes[0] == 10) return true;
                // 127.0.0.0/8
                if (bytes[0] == 127) return true;
                // 172.16.0.0/12
                if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
                // 192.168.0.0/16
                if (bytes[0] == 192 && bytes[1] == 168) return true;
                // 169.254.0.0/16 (Zeroconf / Link-Local)
                if (bytes[0] == 169 && bytes[1] == 254) return true;
                // 100.64.0.0/10 (CGNAT)
                if (bytes[0] == 100 && (bytes[1] & 0xC0) == 0x40) return true;
            }
            else
            {
                // IPv6 link-local and site-local checks
                if (normalized.IsIPv6LinkLocal || normalized.IsIPv6SiteLocal || (normalized.GetAddressBytes()[0] & 0xFE) == 0xFC)
                {
                    // Masking the first byte with 0xFE matches both fc and fd, which is the
                    // fc00::/7 unique-local range.
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Every error response uses this JSON body of error code and message, sent with the given
    /// status.
    /// </summary>
    private static IResult Fail(int statusCode, string error, string message) =>
        Results.Json(new { error, message }, statusCode: statusCode);

    /// <summary>
    /// Shared 403 for a tenant mismatch, with a fixed message.
    /// </summary>
    private static IResult ForbiddenTenant() =>
        Fail(403, "FORBIDDEN_TENANT", "Kein Zugriff auf diese Domain außerhalb des eigenen Mandanten.");
}
