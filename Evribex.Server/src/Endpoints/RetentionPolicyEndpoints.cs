/*
 * Registers the HTTP routes for retention administration under /api/admin/retention and for end
 * users' per-folder retention under /api/mail/retention. Each handler authenticates, resolves
 * which tenant the caller may see or change, checks any referenced ids against that tenant, and
 * then hands the work to RetentionPolicyEngine. Read routes go through RequireReadScopedAsync;
 * write routes go through AdminEndpoints.RequireAdminAsync with TenantAdmin, then a per-resource
 * tenant check. The helpers at the bottom fix the tenant scope for policy writes and for run or
 * simulate requests, and turn engine results into HTTP responses. Authentication must run before
 * any scope check, because every scope check needs the resolved actor.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Security.Auth;

namespace Evribex.Server.Endpoints;

public static class RetentionPolicyEndpoints
{
    /// <summary>
    /// Maps both route groups. The admin and webmail groups share no state; they only use the
    /// services that each handler receives through injection.
    /// </summary>
    public static void MapRetentionPolicyEndpoints(this IEndpointRouteBuilder app)
    {
        MapAdminEndpoints(app);
        MapWebmailEndpoints(app);
    }

    /// <summary>
    /// Every admin write route follows the same order: authenticate as at least TenantAdmin, load
    /// the target if it has an id, confirm the actor may act on its tenant, then call the engine.
    /// Skipping the load-then-check step would let an id from another tenant reach the engine.
    /// </summary>
    private static void MapAdminEndpoints(IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/admin/retention");

        // Dashboard read that bundles the policy list with summary figures for the resolved tenant
        // scope.
        group.MapGet("/policies", async (Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (actor, scopedTenant, err) = await RequireReadScopedAsync(http, auth, store, tenantId, ct);
            if (err is not null) return err;
            var policies = engine.ListPolicies(scopedTenant);
            // This pending count is taken before any status filter applies, so it always counts
            // every pending batch in scope.
            var pending = engine.ListDispositions(scopedTenant, RetentionDispositionStatus.Pending).Count;
            // Only five runs are fetched. The first one the engine returns supplies the last-run
            // figures below, and with no runs those figures fall back to null or 0.
            var recentRuns = engine.ListRuns(scopedTenant, 5);
            return Results.Ok(new
            {
                isServerAdmin = AdminRoles.IsServerAdmin(actor),
                scopedTenantId = scopedTenant,
                policies,
                stats = new
                {
                    total = policies.Count,
                    enabled = policies.Count(p => p.Enabled),
                    pendingDispositions = pending,
                    lastRunUtc = recentRuns.FirstOrDefault()?.CompletedAtUtc,
                    purgedLastRun = recentRuns.FirstOrDefault()?.HardPurgeCount ?? 0,
                    blockedLastRun = (recentRuns.FirstOrDefault()?.BlockedByLegalHold ?? 0)
                        + (recentRuns.FirstOrDefault()?.BlockedByWormRetention ?? 0)
                }
            });
        });

        // Creates a policy. The tenant and every referenced scope id are checked before the engine
        // is called, and success answers 201 through ToHttpResult.
        group.MapPost("/policies", async (UpsertRetentionPolicyDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (actor, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null) return err;
            var scopeErr = await CheckPolicyWriteScopeAsync(store, actor, req, ct);
            if (scopeErr is not null) return scopeErr;

            var res = await engine.CreatePolicyAsync(actor, req, http.Connection.RemoteIpAddress?.ToString(), ct);
            return ToHttpResult(res, 201);
        });

        group.MapPut("/policies/{id:guid}", async (Guid id, UpsertRetentionPolicyDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (actor, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null) return err;
            // The policy is loaded first so the tenant check runs against the stored tenant, not
            // against whatever the request body claims.
            var existing = engine.GetPolicy(id);
            if (existing is null) return Results.NotFound(new { code = "NOT_FOUND", message = "Retention policy not found." });
            if (!AdminRoles.CanActOnTenant(actor, existing.TenantId))
                return ForbiddenTenant();

            // The incoming TenantId is replaced with the stored one, so an update can never move a
            // policy to another tenant. The scope ids are then checked against that stored tenant.
            var normalizedReq = req with { TenantId = existing.TenantId };
            var scopeErr = await CheckPolicyWriteScopeAsync(store, actor, normalizedReq, ct);
            if (scopeErr is not null) return scopeErr;

            var res = await engine.UpdatePolicyAsync(actor, id, normalizedReq, http.Connection.RemoteIpAddress?.ToString(), ct);
            return ToHttpResult(res);
        });

        // Deleting needs the same existence and tenant checks as updating. There is no body, so no
        // further scope checks apply.
        group.MapDelete("/policies/{id:guid}", async (Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (actor, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null) return err;
            var existing = engine.GetPolicy(id);
            if (existing is null) return Results.NotFound(new { code = "NOT_FOUND", message = "Retention policy not found." });
            if (!AdminRoles.CanActOnTenant(actor, existing.TenantId))
                return ForbiddenTenant();
            var res = await engine.DeletePolicyAsync(actor, id, http.Connection.RemoteIpAddress?.ToString(), ct);
            return ToHttpResult(res);
        });

        // Dry run. A missing body becomes an empty trigger. Previews are allowed here, so the
        // request may carry an unsaved policy to evaluate.
        group.MapPost("/simulate", async (RetentionTriggerDto? req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (actor, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null) return err;
            // The null-forgiving operator on requestDto is sound because
            // BuildScopedRunRequestAsync returns a non-null request whenever the error is null.
            var (requestDto, scopeErr) = await BuildScopedRunRequestAsync(store, engine, actor, req ?? new RetentionTriggerDto(), allowPreview: true, ct);
            if (scopeErr is not null) return scopeErr;

            var report = await engine.SimulateAsync(requestDto!, ct);
            return Results.Ok(report);
        });

        // Real run. Previews are turned off, so any PreviewPolicy in the body is ignored and only
        // stored policies are applied.
        group.MapPost("/run", async (RetentionTriggerDto? req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (actor, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null) return err;
            var (requestDto, scopeErr) = await BuildScopedRunRequestAsync(store, engine, actor, req ?? new RetentionTriggerDto(), allowPreview: false, ct);
            if (scopeErr is not null) return scopeErr;

            try
            {
                var report = await engine.RunNowAsync(requestDto!, http.Connection.RemoteIpAddress?.ToString(), ct);
                return Results.Ok(report);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { code = "RETENTION_RUN_BUSY", message = ex.Message });
            }
        });

        // Lists disposition batches. A status that is missing, blank or "all" means no filter.
        group.MapGet("/dispositions", async (string? status, Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (_, scopedTenant, err) = await RequireReadScopedAsync(http, auth, store, tenantId, ct);
            if (err is not null) return err;
            RetentionDispositionStatus? st = null;
            if (!string.IsNullOrWhiteSpace(status) && !status.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                // Enum.TryParse also accepts numbers, so "99" would parse into a value with no
                // name. IsDefined rejects that, and only named statuses reach the engine.
                if (!Enum.TryParse<RetentionDispositionStatus>(status.Trim(), ignoreCase: true, out var parsedStatus)
                    || !Enum.IsDefined(parsedStatus))
                    return Results.BadRequest(new { code = "INVALID_STATUS", message = "Status must be Pending, Executed, PartiallyExecuted, Rejected, or All." });
                st = parsedStatus;
            }
            var rows = engine.ListDispositions(scopedTenant, st);
            // The pending count is fetched again without the filter, so it stays the same whatever
            // status was asked for.
            return Results.Ok(new { pendingCount = engine.ListDispositions(scopedTenant, RetentionDispositionStatus.Pending).Count, batches = rows });
        });

        // Approves a batch after the tenant check on the stored batch. Note and AsOfUtc are
        // optional and pass through as null when the body is missing.
        group.MapPost("/dispositions/{id:guid}/approve", async (Guid id, RetentionDispositionReviewRequestDto? req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (actor, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null) return err;
            var existing = engine.GetDisposition(id);
            if (existing is null) return Results.NotFound(new { code = "NOT_FOUND", message = "Disposition batch not found." });
            if (!AdminRoles.CanActOnTenant(actor, existing.TenantId))
                return ForbiddenTenant();
            var res = await engine.ApproveDispositionAsync(actor, id, req?.Note, http.Connection.RemoteIpAddress?.ToString(), req?.AsOfUtc, ct);
            return ToHttpResult(res);
        });

        // Rejects a batch with the same checks as approval. It takes no AsOfUtc.
        group.MapPost("/dispositions/{id:guid}/reject", async (Guid id, RetentionDispositionReviewRequestDto? req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (actor, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null) return err;
            var existing = engine.GetDisposition(id);
            if (existing is null) return Results.NotFound(new { code = "NOT_FOUND", message = "Disposition batch not found." });
            if (!AdminRoles.CanActOnTenant(actor, existing.TenantId))
                return ForbiddenTenant();
            var res = await engine.RejectDispositionAsync(actor, id, req?.Note, http.Connection.RemoteIpAddress?.ToString(), ct);
            return ToHttpResult(res);
        });

        // Lists runs, 100 by default when no limit is given. The limit is passed to the engine as
        // received.
        group.MapGet("/runs", async (int? limit, Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (_, scopedTenant, err) = await RequireReadScopedAsync(http, auth, store, tenantId, ct);
            if (err is not null) return err;
            return Results.Ok(new { runs = engine.ListRuns(scopedTenant, limit ?? 100) });
        });

        // Shows the effective folder policies for one account. The tenant is checked against the
        // loaded account, not against a query parameter.
        group.MapGet("/effective/{principalId:guid}", async (Guid principalId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (actor, _, err) = await RequireReadScopedAsync(http, auth, store, null, ct);
            if (err is not null) return err;
            var target = await store.GetPrincipalByIdAsync(principalId, ct);
            // Accounts that are soft-deleted count as not found, the same as ids that do not
            // exist.
            if (target is null || target.DeletedAtUtc is not null)
                return Results.NotFound(new { code = "NOT_FOUND", message = "Account not found." });
            if (!AdminRoles.CanReadTenant(actor, target.TenantId))
                return ForbiddenTenant();
            var effective = await engine.GetEffectiveFolderPoliciesAsync(target, ct);
            return Results.Ok(new { principalId = target.Id, name = target.Name, displayName = target.DisplayName, type = target.Type.ToString(), tenantId = target.TenantId, policies = effective });
        });

        // Gives the pickers in the policy editor their choices: tenants, top-level domains, active
        // user and room accounts, and active shared mailboxes. SharingService is optional and may
        // be absent.
        group.MapGet("/targets", async (Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SharingService? sharing, CancellationToken ct) =>
        {
            var (actor, scopedTenant, err) = await RequireReadScopedAsync(http, auth, store, tenantId, ct);
            if (err is not null) return err;

            // A server admin sees every tenant. Anyone else sees only their own tenant, and a null
            // lookup result is filtered out, so the array may be empty.
            var tenants = AdminRoles.IsServerAdmin(actor)
                ? await store.ListTenantsAsync(ct)
                : new[] { await store.GetTenantByIdAsync(actor.TenantId, ct) }
                    .Where(t => t is not null)
                    .Cast<Evribex.Core.Domain.Tenant>()
                    .ToArray();
            var domains = await store.ListDomainsAsync(scopedTenant, ct);
            var principals = await store.ListPrincipalsAsync(scopedTenant, cancellationToken: ct);

            // "is User or Room" binds tighter than &&, so IsActive applies to both types.
            var accounts = principals
                .Where(p => p.IsActive && p.Type is PrincipalType.User or PrincipalType.Room)
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .Select(p => new { id = p.Id, tenantId = p.TenantId, name = p.Name, displayName = p.DisplayName, type = p.Type.ToString() })
                .ToArray();
            // Shared mailboxes are listed apart from other accounts, and each carries a hasGrants
            // flag for mailbox shares it owns.
            var sharedMailboxes = principals
                .Where(p => p.IsActive && p.Type == PrincipalType.SharedMailbox)
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .Select(p => new
                {
                    id = p.Id,
                    tenantId = p.TenantId,
                    domainId = p.DomainId,
                    name = p.Name,
                    displayName = p.DisplayName,
                    hasGrants = sharing?.ListGrantsByOwner(p.Id, ShareResourceKind.Mailbox).Count > 0
                })
                .ToArray();

            return Results.Ok(new
            {
                tenants = tenants.Select(t => new { id = t.Id, name = t.Name, slug = t.Slug }),
                domains = domains
                    .Where(d => d.PrimaryDomainId is null)
                    .Select(d => new
                    {
                        id = d.Id,
                        tenantId = d.TenantId,
                        name = d.Name,
                        lockMode = d.RetentionLockMode,
                        retentionDays = d.RetentionDays
                    }),
                accounts,
                sharedMailboxes
            });
        });

        // Lists legal holds for the resolved read scope.
        group.MapGet("/legal-holds", async (Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (_, scopedTenant, err) = await RequireReadScopedAsync(http, auth, store, tenantId, ct);
            if (err is not null) return err;
            return Results.Ok(new { legalHolds = engine.ListLegalHolds(scopedTenant) });
        });

        // Creates or updates a legal hold. A server admin may name any non-empty tenant. For
        // anyone else the tenant is forced to their own, whatever the body says.
        group.MapPost("/legal-holds", async (UpsertRetentionLegalHoldDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (actor, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null) return err;
            var targetTenant = AdminRoles.IsServerAdmin(actor) && req.TenantId is { } tid && tid != Guid.Empty
                ? tid
                : actor.TenantId;
            if (!AdminRoles.CanActOnTenant(actor, targetTenant))
                return ForbiddenTenant();
            // The record copy carries the resolved tenant, so the engine never sees the TenantId
            // from the request.
            var scoped = req with { TenantId = targetTenant };
            var res = await engine.UpsertLegalHoldAsync(actor, scoped, http.Connection.RemoteIpAddress?.ToString(), ct);
            return ToHttpResult(res);
        });

        // Deleting a hold loads it first so the tenant check uses the hold's stored tenant.
        group.MapDelete("/legal-holds/{id:guid}", async (Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (actor, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null) return err;
            var existing = engine.GetLegalHold(id);
            if (existing is null) return Results.NotFound(new { code = "NOT_FOUND", message = "Legal hold not found." });
            if (!AdminRoles.CanActOnTenant(actor, existing.TenantId))
                return ForbiddenTenant();
            var res = await engine.DeleteLegalHoldAsync(actor, id, http.Connection.RemoteIpAddress?.ToString(), ct);
            return ToHttpResult(res);
        });

        // Any user with admin-area access may read the global schedule. The isServerAdmin flag
        // lets the UI decide whether to offer editing.
        group.MapGet("/schedule", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (actor, _, err) = await RequireReadScopedAsync(http, auth, store, null, ct);
            if (err is not null) return err;
            return Results.Ok(new { isServerAdmin = AdminRoles.IsServerAdmin(actor), schedule = engine.GetSchedule() });
        });

        group.MapPut("/schedule", async (RetentionScheduleSettings req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (actor, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null) return err;
            // The schedule is global rather than per tenant, so a tenant admin who passes
            // RequireAdminAsync is still turned away here.
            if (!AdminRoles.IsServerAdmin(actor))
                return TenantScopeGuard.ServerAdminOnly("den globalen Retention-Zeitplan zu aendern");
            var updated = await engine.UpdateScheduleAsync(actor, req, http.Connection.RemoteIpAddress?.ToString(), ct);
            return Results.Ok(updated);
        });
    }

    /// <summary>
    /// End-user routes need only an authenticated principal, with no admin role. The engine
    /// receives the caller as principal, and mailboxes are addressed only by id.
    /// </summary>
    private static void MapWebmailEndpoints(IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/mail/retention");
        group.MapGet("/folders", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (user, _) = await Evribex.Server.Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            var policies = await engine.GetEffectiveFolderPoliciesAsync(user, ct);
            var tags = engine.GetAvailablePersonalTags(user.TenantId);
            // The default retention days and legal-hold flag are read from the first effective
            // policy. With no policies they fall back to 0 and false.
            return Results.Ok(new { principalId = user.Id, defaultRetentionDays = policies.FirstOrDefault()?.GoBdRetentionDays ?? 0, legalHoldActive = policies.FirstOrDefault()?.LegalHoldActive == true, policies, availableTags = tags });
        });

        group.MapPut("/folders/{mailboxId:guid}/tag", async (Guid mailboxId, SetFolderRetentionTagDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, RetentionPolicyEngine engine, CancellationToken ct) =>
        {
            var (user, _) = await Evribex.Server.Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // The engine validates the mailbox and tag against the user. On success the folder
            // list is read again, so the response shows the tag that was just applied.
            var res = await engine.SetUserFolderTagAsync(user, mailboxId, req, http.Connection.RemoteIpAddress?.ToString(), ct);
            if (!res.Ok) return ToHttpResult(res);
            var effective = await engine.GetEffectiveFolderPoliciesAsync(user, ct);
            return Results.Ok(new { policy = res.Value, folders = effective });
        });
    }

    /// <summary>
    /// Shared gate for admin reads. It returns the actor and the tenant to filter by, or an error.
    /// A server admin gets the requested tenant, or null when none or Guid.Empty was given. Any
    /// other admin always gets their own tenant, and a request for a different tenant must pass
    /// CanReadTenant.
    /// </summary>
    private static async Task<(Principal? actor, Guid? scopedTenant, IResult? err)> RequireReadScopedAsync(
        HttpContext http, WebAuthnAndStepUpService auth, IMailStore store, Guid? requestedTenantId, CancellationToken ct)
    {
        var (actor, _) = await Evribex.Server.Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        if (actor is null) return (null, null, Results.Unauthorized());
        // Admin-area access is checked before tenant scoping. A signed-in user without it gets 403
        // FORBIDDEN, not TENANT_FORBIDDEN.
        if (!AdminRoles.HasAdminAreaAccess(actor.Role))
            return (null, null, Results.Json(new { code = "FORBIDDEN", message = "Admin privileges required." }, statusCode: 403));
        if (AdminRoles.IsServerAdmin(actor))
            return (actor, requestedTenantId is { } tid && tid != Guid.Empty ? tid : (Guid?)null, null);
        // Even when CanReadTenant allows the requested tenant, a non-server admin is still scoped
        // to actor.TenantId below. The requested id only decides whether the call is refused.
        if (requestedTenantId is { } requested && requested != Guid.Empty && !AdminRoles.CanReadTenant(actor, requested))
            return (null, null, ForbiddenTenant());
        return (actor, actor.TenantId, null);
    }

    /// <summary>
    /// Checks every tenant-bound id in a policy request against one resolved tenant and returns the
    /// first error, or null. Both the create and update routes and the preview path use it.
    /// </summary>
    private static async Task<IResult?> CheckPolicyWriteScopeAsync(IMailStore store, Principal actor, UpsertRetentionPolicyDto req, CancellationToken ct)
    {
        // Only a server admin may target another tenant. Everyone else resolves to their own.
        var tenantId = AdminRoles.IsServerAdmin(actor) && req.TenantId is { } requestedTenant && requestedTenant != Guid.Empty
            ? requestedTenant
            : actor.TenantId;
        if (!AdminRoles.CanActOnTenant(actor, tenantId))
            return ForbiddenTenant();
        // A non-server admin who names a foreign tenant is refused outright, not quietly
        // redirected to their own tenant as the line above alone would do.
        if (!AdminRoles.IsServerAdmin(actor) && req.TenantId is { } tid && tid != Guid.Empty && tid != actor.TenantId)
            return ForbiddenTenant();

        if (req.Scope == RetentionScopeKind.Domain && req.ScopeId is { } domainId && domainId != Guid.Empty)
        {
            var domainErr = await TenantScopeGuard.CheckDomainIdInTenantAsync(store, domainId, tenantId, ct);
            if (domainErr is not null) return domainErr;
        }
        // Group, mailbox and shared-mailbox scopes point at a principal, so their ScopeId must
        // belong to the tenant.
        if ((req.Scope == RetentionScopeKind.Group || req.Scope == RetentionScopeKind.Mailbox || req.Scope == RetentionScopeKind.SharedMailbox)
            && req.ScopeId is { } principalId && principalId != Guid.Empty)
        {
            var principalErr = await TenantScopeGuard.CheckPrincipalIdInTenantAsync(store, principalId, tenantId, ct);
            if (principalErr is not null) return principalErr;
        }
        // PrincipalId is checked apart from ScopeId, because a rule can name a target principal
        // whatever its scope.
        if (req.PrincipalId is { } ruleTargetId && ruleTargetId != Guid.Empty)
        {
            var ruleTargetErr = await TenantScopeGuard.CheckPrincipalIdInTenantAsync(store, ruleTargetId, tenantId, ct);
            if (ruleTargetErr is not null) return ruleTargetErr;
        }
        // A folder scope is checked through the principal that owns the mailbox. If no mailbox is
        // found for the id, no check is made here.
        if (req.Scope == RetentionScopeKind.Folder && req.ScopeId is { } mailboxId && mailboxId != Guid.Empty)
        {
            var mailbox = await store.GetMailboxByIdAsync(mailboxId, ct);
            if (mailbox is not null)
            {
                var folderErr = await TenantScopeGuard.CheckPrincipalIdInTenantAsync(store, mailbox.PrincipalId, tenantId, ct);
                if (folderErr is not null) return folderErr;
            }
        }
        // A principal-type scope given only as text is checked as an address when it contains '@'.
        // For example, ScopeTarget "a@x" with a null ScopeId is checked against the tenant.
        if ((req.Scope == RetentionScopeKind.Group || req.Scope == RetentionScopeKind.Mailbox || req.Scope == RetentionScopeKind.SharedMailbox)
            && req.ScopeId is null && !string.IsNullOrWhiteSpace(req.ScopeTarget) && req.ScopeTarget.Contains('@'))
        {
            var addrErr = await TenantScopeGuard.CheckAddressInTenantAsync(store, req.ScopeTarget, tenantId, ct);
            if (addrErr is not null) return addrErr;
        }
        return null;
    }

    /// <summary>
    /// Turns a trigger body into a RetentionRunRequest limited to what the actor may touch. A null
    /// tenant in the result is produced only for a server admin who named no tenant, policy or
    /// preview.
    /// </summary>
    private static async Task<(RetentionRunRequest? request, IResult? err)> BuildScopedRunRequestAsync(
        IMailStore store, RetentionPolicyEngine engine, Principal actor, RetentionTriggerDto dto, bool allowPreview, CancellationToken ct)
    {
        Guid? scopedTenant;
        if (AdminRoles.IsServerAdmin(actor))
            scopedTenant = dto.TenantId is { } tid && tid != Guid.Empty ? tid : (Guid?)null;
        else
        {
            if (dto.TenantId is { } requestedTid && requestedTid != Guid.Empty && !AdminRoles.CanActOnTenant(actor, requestedTid))
                return (null, ForbiddenTenant());
            scopedTenant = actor.TenantId;
        }

        // The domain and principal checks need a tenant, so they run only once scopedTenant is
        // known.
        if (dto.DomainId is { } dId && dId != Guid.Empty && scopedTenant is { } t1)
        {
            var domainErr = await TenantScopeGuard.CheckDomainIdInTenantAsync(store, dId, t1, ct);
            if (domainErr is not null) return (null, domainErr);
        }
        if (dto.PrincipalId is { } pid && pid != Guid.Empty && scopedTenant is { } t2)
        {
            var principalErr = await TenantScopeGuard.CheckPrincipalIdInTenantAsync(store, pid, t2, ct);
            if (principalErr is not null) return (null, principalErr);
        }
        if (dto.PolicyId is { } polId && polId != Guid.Empty)
        {
            var pol = engine.GetPolicy(polId);
            if (pol is null) return (null, Results.NotFound(new { code = "NOT_FOUND", message = "Retention policy not found." }));
            if (!AdminRoles.CanActOnTenant(actor, pol.TenantId))
                return (null, ForbiddenTenant());
            // A server admin with no tenant named is narrowed to the chosen policy's tenant.
            // Actors who already have a tenant keep it.
            scopedTenant ??= pol.TenantId;
        }

        RetentionPolicyRule? preview = null;
        // The preview rule is built only for simulation. It goes through the same write-scope
        // check as a real policy, so an unsaved rule cannot point outside the actor's tenant.
        if (allowPreview && dto.PreviewPolicy is not null)
        {
            var pErr = await CheckPolicyWriteScopeAsync(store, actor, dto.PreviewPolicy, ct);
            if (pErr is not null) return (null, pErr);
            var tenantId = AdminRoles.IsServerAdmin(actor) && dto.PreviewPolicy.TenantId is { } pt && pt != Guid.Empty
                ? pt
                : scopedTenant ?? actor.TenantId;
            // Guid.Empty marks the rule as unsaved. The defaults match a new policy: priority 100,
            // and approval and soft-deleted inclusion switched on only for HardPurge.
            preview = new RetentionPolicyRule
            {
                Id = Guid.Empty,
                TenantId = tenantId,
                Name = string.IsNullOrWhiteSpace(dto.PreviewPolicy.Name) ? "Preview Policy" : dto.PreviewPolicy.Name.Trim(),
                Enabled = true,
                Scope = dto.PreviewPolicy.Scope,
                ScopeId = dto.PreviewPolicy.ScopeId,
                PrincipalId = dto.PreviewPolicy.PrincipalId,
                ScopeTarget = dto.PreviewPolicy.ScopeTarget,
                FolderFilter = dto.PreviewPolicy.FolderFilter,
                RetentionTagId = dto.PreviewPolicy.RetentionTagId,
                Action = dto.PreviewPolicy.Action,
                RetentionDays = dto.PreviewPolicy.Action is RetentionAction.NeverDelete or RetentionAction.NeverArchive ? 0 : Math.Clamp(dto.PreviewPolicy.RetentionDays ?? 365, 1, 36500),
                RequireDispositionApproval = dto.PreviewPolicy.RequireDispositionApproval ?? (dto.PreviewPolicy.Action == RetentionAction.HardPurge),
                ExcludeFromGoBdArchive = dto.PreviewPolicy.ExcludeFromGoBdArchive == true,
                PurgeOnlyFunctionalMailbox = dto.PreviewPolicy.PurgeOnlyFunctionalMailbox == true,
                IncludeSoftDeleted = dto.PreviewPolicy.IncludeSoftDeleted ?? (dto.PreviewPolicy.Action == RetentionAction.HardPurge),
                Priority = dto.PreviewPolicy.Priority ?? 100,
            };
            // Without a tenant from elsewhere, the preview's tenant becomes the run scope, so the
            // simulation never spans every tenant.
            if (scopedTenant is null) scopedTenant = tenantId;
        }

        // When no limits are given, a run caps samples at 50 and messages at 50,000. TriggeredBy
        // records the actor's name.
        return (new RetentionRunRequest(
            TenantId: scopedTenant,
            DomainId: dto.DomainId,
            PrincipalId: dto.PrincipalId,
            PolicyId: dto.PolicyId,
            PreviewRule: preview,
            AsOfUtc: dto.AsOfUtc,
            MaxSampleItems: dto.MaxSampleItems ?? 50,
            MaxMessagesPerRun: dto.MaxMessagesPerRun ?? 50_000,
            TriggeredBy: actor.Name), null);
    }

    /// <summary>
    /// The tenant-mismatch 403 carries the message in German and in English.
    /// </summary>
    private static IResult ForbiddenTenant() =>
        Results.Json(new { code = "TENANT_FORBIDDEN", messageDe = "Diese Ressource gehoert zu einem anderen Mandanten.", messageEn = "This resource belongs to another tenant." }, statusCode: 403);

    /// <summary>
    /// Maps engine results to HTTP. With the default 200, success becomes Ok. Any other status,
    /// such as 201, becomes Json with that status code, without a Location header. A failure uses
    /// the engine's own status, code and message.
    /// </summary>
    private static IResult ToHttpResult<T>(RetentionOpResult<T> res, int okStatus = 200)
    {
        if (res.Ok)
        {
            return okStatus == 200 ? Results.Ok(res.Value) : Results.Json(res.Value, statusCode: okStatus);
        }
        return Results.Json(new { code = res.Error, message = res.Message }, statusCode: res.Status);
    }
}
