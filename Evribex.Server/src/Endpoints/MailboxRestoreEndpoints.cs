/*
 * Exposes HTTP endpoints for restoring mailbox items from compliance sources and for users
 * restoring their own deleted items. Every compliance handler first authenticates through
 * HttpAuthHelper, answering 401 when no principal is returned. It then checks
 * MailboxRestoreService.MayRestore, or the ServerAdmin role for the global policy PUT, before
 * handing work to MailboxRestoreService or RestorePolicyService. GET and POST browse share
 * BrowseAsync, which loads items at a resolved point in time, builds a folder tree, filters, sorts
 * and pages them. Browse, preview and job creation run inside a RestoreCallerScope opened with the
 * caller's id, and policy changes are written to the security audit log.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Protect;
namespace Evribex.Server.Endpoints;
public static class MailboxRestoreEndpoints
{
    /// <summary>
    /// Registers two route groups. The compliance group gates each handler on MayRestore, except
    /// the global policy PUT, which requires ServerAdmin. The self-restore group requires only an
    /// authenticated principal and leaves the decision to the effective restore policy.
    /// </summary>
    public static void MapMailboxRestoreEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/compliance/restore");

        g.MapGet("/sources", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, MailboxRestoreService restore,
            RestorePolicyService policy, CancellationToken ct) =>
        {
            // The second element of the returned tuple is not needed by any handler here, so it is
            // discarded.
            var (user, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user == null) return Results.Unauthorized();
            if (!MailboxRestoreService.MayRestore(user)) return Results.StatusCode(403);
            // defaultFolder is derived from the current UTC time, so two calls can return
            // different names.
            return Results.Ok(new
            {
                sources = restore.Sources.Select(s => new { id = s.Id, available = s.IsAvailable }),
                recoverableItemsDays = policy.Settings.RecoverableItemsDays,
                defaultFolder = MailboxRestoreService.DefaultFolderName(DateTimeOffset.UtcNow)
            });
        });

        // Available snapshots / recovery points for one account.
        g.MapGet("/points", async (string source, string account, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, MailboxRestoreService restore,
            CancellationToken ct) =>
        {
            var (user, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user == null) return Results.Unauthorized();
            if (!MailboxRestoreService.MayRestore(user)) return Results.StatusCode(403);
            // SourceById returns null for an unknown id, which becomes a 400. Unlike BrowseAsync,
            // this handler does not reject an unavailable source; it returns the availability flag
            // alongside whatever points the source lists.
            var src = restore.SourceById(source);
            if (src == null)
                return Results.BadRequest(new { error = "INVALID_SOURCE", message = "Source must be archive, recoverable or backup." });
            // A null owner means the account could not be resolved for this caller, and Fail turns
            // the service's failure into a JSON body carrying the service's status code.
            var (owner, fail) = await restore.ResolveOwnerAsync(user, account, null, ct);
            if (owner == null) return Fail(fail);
            var points = await src.ListPointsInTimeAsync(owner, ct);
            return Results.Ok(new { source = src.Id, available = src.IsAvailable, points });
        });

        // Query-string parameters are packed into the same record that POST /browse binds from its
        // body. The last record field is left null here, so only the POST form can supply it.
        g.MapGet("/browse", async (string source, string account, string? pointId,
            DateTimeOffset? asOfUtc, string? folder, string? q, string? kind, int? limit, int? offset,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            MailboxRestoreService restore, CancellationToken ct) =>
        {
            var dto = new RestoreBrowseDto(source, account, pointId, asOfUtc, folder, q, kind, limit, offset, null);
            return await BrowseAsync(dto, http, store, auth, restore, ct);
        });

        g.MapPost("/browse", async (RestoreBrowseDto dto, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, MailboxRestoreService restore, CancellationToken ct)
            => await BrowseAsync(dto, http, store, auth, restore, ct));

        // Preview runs the same request shape as job creation but returns counts and the item list
        // without starting a job. Item kinds are lower-cased through KindName.
        g.MapPost("/preview", async (MailboxRestoreRequest req, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, MailboxRestoreService restore,
            CancellationToken ct) =>
        {
            var (user, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user == null) return Results.Unauthorized();
            if (!MailboxRestoreService.MayRestore(user)) return Results.StatusCode(403);
            // The scope is disposed when the handler returns, so it covers the awaited
            // PreviewAsync call.
            using var caller = RestoreCallerScope.Begin(user.Id);
            var (preview, pFail) = await restore.PreviewAsync(user, req, ct);
            if (preview == null) return Fail(pFail);
            return Results.Ok(new
            {
                source = preview.Source,
                sourceAccount = preview.SourceAccount,
                targetAccount = preview.TargetAccount,
                targetMode = preview.TargetMode,
                targetFolder = preview.TargetFolder,
                asOfUtc = preview.AsOfUtc,
                total = preview.Total,
                toRestore = preview.ToRestore,
                duplicates = preview.Duplicates,
                byKind = preview.ByKind,
                items = preview.Items.Select(i => new
                {
                    id = i.Id,
                    kind = KindName(i.Kind),
                    folder = i.Folder,
                    subject = i.Subject,
                    dateUtc = i.DateUtc,
                    duplicate = i.Duplicate
                })
            });
        });

        // ------------- background jobs -------------

        g.MapGet("/jobs", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, MailboxRestoreService restore,
            CancellationToken ct) =>
        {
            var (user, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user == null) return Results.Unauthorized();
            if (!MailboxRestoreService.MayRestore(user)) return Results.StatusCode(403);

            // Each job that restore.List yields for this caller is projected through JobView, the
            // same shape returned by create and get.
            return Results.Ok(new { items = restore.List(user).Select(JobView) });
        });

        g.MapPost("/jobs", async (MailboxRestoreRequest req, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, MailboxRestoreService restore,
            CancellationToken ct) =>
        {
            var (user, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user == null) return Results.Unauthorized();
            if (!MailboxRestoreService.MayRestore(user)) return Results.StatusCode(403);
            using var caller = RestoreCallerScope.Begin(user.Id);
            // The remote address is passed as a string, or as null when the connection has none. A
            // created job is answered with 202 rather than 200, and its body is the JobView of the
            // new job.
            var (job, fail) = await restore.CreateAsync(user, req, http.Connection.RemoteIpAddress?.ToString(), ct);
            if (job == null) return Fail(fail);
            return Results.Json(JobView(job), statusCode: 202);
        });

        g.MapGet("/jobs/{id:guid}", async (Guid id, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, MailboxRestoreService restore,
            CancellationToken ct) =>
        {
            var (user, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user == null) return Results.Unauthorized();
            if (!MailboxRestoreService.MayRestore(user)) return Results.StatusCode(403);
            // The guid route constraint means a malformed id never reaches this handler. A null
            // result from Get, for an unknown job or one not returned for this user, becomes a
            // 404.
            var job = restore.Get(id, user);
            return job == null ? Results.NotFound() : Results.Ok(JobView(job));
        });

        g.MapGet("/policy", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, RestorePolicyService policy, CancellationToken ct) =>
        {
            var (user, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user == null) return Results.Unauthorized();
            if (!MailboxRestoreService.MayRestore(user)) return Results.StatusCode(403);

            // A caller who may restore but is not a ServerAdmin still sees settings, with canEdit
            // false. In that case the domain list covers only domains they can manage.
            var domains = await VisibleDomainsAsync(user, store, ct);
            return Results.Ok(new
            {
                settings = policy.Settings,
                canEdit = user.Role == AdminRole.ServerAdmin,
                domains = domains.Select(d => new
                {
                    name = d.Name,
                    @override = policy.DomainOverrides.GetValueOrDefault(d.Name),
                    effective = policy.GetEffective("x@" + d.Name)
                })
            });
        });

        g.MapPut("/policy", async (RestorePolicyUpdateDto dto, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, RestorePolicyService policy,
            SecurityAuditLogService audit, CancellationToken ct) =>
        {
            var (user, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user == null) return Results.Unauthorized();
            // Global settings are stricter than the other policy routes: MayRestore is not enough,
            // only ServerAdmin may change them.
            if (user.Role != AdminRole.ServerAdmin) return Results.StatusCode(403);

            var s = await policy.UpdateSettingsAsync(dto.SelfServiceEnabled, dto.SelfServiceDays,
                dto.RecoverableItemsDays, ct);
            // The audit text is built from the settings returned by UpdateSettingsAsync, not from
            // the request, so it records what was stored. It reads, for example, "SelfService=on;
            // Days=14; RecoverableItemsDays=30".
            audit.Record(user.Name, "Protect.RestorePolicy", "server", http.Connection.RemoteIpAddress,
                $"SelfService={(s.SelfServiceEnabled ? "on" : "off")}; Days={s.SelfServiceDays}; " +
                $"RecoverableItemsDays={s.RecoverableItemsDays}", user.TenantId);
            return Results.Ok(s);
        });

        g.MapPut("/policy/domains/{domain}", async (string domain, RestoreDomainPolicyDto dto,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            RestorePolicyService policy, SecurityAuditLogService audit, CancellationToken ct) =>
        {
            var (user, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user == null) return Results.Unauthorized();
            if (!MailboxRestoreService.MayRestore(user)) return Results.StatusCode(403);

            // The domain name is trimmed and lower-cased before lookup. An unknown domain gets a
            // 404 before the CanManageDomain check can produce a 403.
            var maildomain = await store.GetDomainByNameAsync(domain.Trim().ToLowerInvariant(), ct);
            if (maildomain == null) return Results.NotFound();
            if (!AdminRoles.CanManageDomain(user, maildomain)) return Results.StatusCode(403);

            // Null fields in the request are kept as null in the override and logged as "inherit",
            // meaning the server-wide setting applies to that field.
            await policy.SetDomainOverrideAsync(maildomain.Name,
                new RestoreDomainOverride(dto.SelfServiceEnabled, dto.SelfServiceDays), ct);
            // The effective policy is read after the override is saved, so the audit line and the
            // response show the combined result.
            var eff = policy.GetEffective("x@" + maildomain.Name);
            audit.Record(user.Name, "Protect.RestorePolicy", maildomain.Name, http.Connection.RemoteIpAddress,
                $"Domain override: SelfService={dto.SelfServiceEnabled?.ToString() ?? "inherit"}; " +
                $"Days={dto.SelfServiceDays?.ToString() ?? "inherit"}; " +
                $"Effective={(eff.Enabled ? "on" : "off")}/{eff.Days}",
                maildomain.TenantId);
            return Results.Ok(new
            {
                name = maildomain.Name,
                @override = policy.DomainOverrides.GetValueOrDefault(maildomain.Name),
                effective = eff
            });
        });

        // ------------- user self restore: policy + own items -------------

        var me = app.MapGroup("/api/mail/self-restore");

        me.MapGet("/policy", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, RestorePolicyService policy,
            CancellationToken ct) =>
        {
            // Any authenticated user may read their own effective self-service policy. No restore
            // permission is required.
            var (user, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user == null) return Results.Unauthorized();

            var eff = policy.GetEffective(user.Name);
            return Results.Ok(new { enabled = eff.Enabled, days = eff.Days });
        });

        me.MapGet("", async (int? offset, int? limit, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, MailboxRestoreService restore, CancellationToken ct) =>
        {
            var (user, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user == null) return Results.Unauthorized();
            // Missing paging values default to offset 0 and limit 500. They are passed to the
            // service without clamping here.
            var r = await restore.ListSelfServiceAsync(user, ct, offset ?? 0, limit ?? 500);
            return Results.Ok(new
            {
                enabled = r.Enabled,
                days = r.Days,
                total = r.Total,
                offset = r.Offset,
                items = r.Items.Select(ItemView)
            });
        });

        me.MapPost("", async (SelfRestoreRequestDto dto, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, MailboxRestoreService restore,
            CancellationToken ct) =>
        {
            var (user, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user == null) return Results.Unauthorized();
            var ids = dto.Ids;
            // The pattern rejects both a null list and an empty one.
            if (ids is not { Count: > 0 })
                return Results.BadRequest(new { error = "IDS_REQUIRED", message = "Choose the items to restore." });
            // A null result is how the service signals that self-service is switched off for this
            // user, which becomes a 403 with a JSON body rather than a bare status.
            var r = await restore.SelfRestoreAsync(user, dto.Ids, http.Connection.RemoteIpAddress?.ToString(), ct);
            if (r == null)
                return Results.Json(new { error = "SELF_RESTORE_DISABLED",
                    message = "Restoring deleted items yourself is switched off by your administrator." }, statusCode: 403);
            return Results.Ok(r);
        });
    }

    /// <summary>
    /// The steps run in a fixed order: authenticate, check permission, validate the source and its
    /// availability, resolve the owner, resolve the as-of time, then load all items once.
    /// Everything after the load is done in memory.
    /// </summary>
    static async Task<IResult> BrowseAsync(RestoreBrowseDto d, HttpContext http,
        IMailStore store, WebAuthnAndStepUpService auth, MailboxRestoreService restore,
        CancellationToken ct)
    {
        var (user, _) = await Auth.HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        if (user == null) return Results.Unauthorized();
        if (!MailboxRestoreService.MayRestore(user)) return Results.StatusCode(403);
        using var caller = RestoreCallerScope.Begin(user.Id);

        var src = restore.SourceById(d.Source);
        if (src == null)
            return Results.BadRequest(new { error = "INVALID_SOURCE", message = "Source must be archive, recoverable or backup." });
        // A known but unavailable source gets 409, which keeps it distinct from an invalid id
        // (400).
        if (!src.IsAvailable)
            return Results.Json(new { error = "SOURCE_UNAVAILABLE",
                message = "This source is not available on this server (no data backup yet)." }, statusCode: 409);

        var (owner, fail) = await restore.ResolveOwnerAsync(user, d.Account, null, ct);
        if (owner == null) return Fail(fail);

        // The as-of time is resolved from either the point id or the explicit timestamp. The
        // resolved value is echoed back in the response.
        var asOf = await restore.ResolveAsOfAsync(src, owner, d.PointId, d.AsOfUtc, ct);
        IReadOnlyList<RestoreItem> items;
        // Only RestoreSecretException is turned into a 400 carrying its own code and message; any
        // other exception propagates.
        try { items = await src.BrowseAsync(owner, d.PointId, asOf, null, d.BackupPassphrase, ct); }
        catch (RestoreSecretException x) { return Results.BadRequest(new { error = x.Code, message = x.Message }); }

        // folder tree with per-folder item counts (mail and calendar separately)
        var tree = items.GroupBy(i => (i.Folder, kind: i.Kind != RestoreItemKind.Mail))
            .Select(g => new
            {
                path = g.Key.Folder,
                kind = g.Key.kind ? KindName(g.First().Kind) : "mail",
                count = g.Count()
            })
            .OrderBy(f => f.kind == "mail" ? 0 : 1).ThenBy(f => f.path, StringComparer.OrdinalIgnoreCase).ToList();

        // These filters shape only the item list. The folder tree above is built from every loaded
        // item, so its counts ignore folder, kind and query. Its grouping key folds all non-mail
        // kinds into one flag, so a folder is labelled by the kind of its first non-mail item.
        IEnumerable<RestoreItem> filtered = items
            .Where(i => RestoreSourceHelpers.InFolder(i.Folder, d.Folder));
        // A Kind value that does not parse as RestoreItemKind is ignored, not rejected, and the
        // match is case-insensitive.
        if (!string.IsNullOrWhiteSpace(d.Kind) &&
            Enum.TryParse<RestoreItemKind>(d.Kind, true, out var k))
            filtered = filtered.Where(i => i.Kind == k);
        if (!string.IsNullOrWhiteSpace(d.Q))
            filtered = filtered.Where(i => MailboxRestoreService.Matches(i, d.Q.Trim()));

        // The list is sorted newest first and materialised before paging, so total counts every
        // match and paging is stable within one call.
        var ordered = filtered.OrderByDescending(i => i.DateUtc).ToList();
        // Limit defaults to 200 and is held to the range 1..1000: 0 becomes 1 and 5000 becomes
        // 1000. A negative offset becomes 0.
        var limit = Math.Clamp(d.Limit ?? 200, 1, 1000);
        var offset = Math.Max(0, d.Offset ?? 0);
        return Results.Ok(new
        {
            source = src.Id,
            account = owner.Name,
            asOfUtc = asOf,
            folders = tree,
            total = ordered.Count,
            items = ordered.Skip(offset).Take(limit).Select(ItemView)
        });
    }

    /// <summary>
    /// Shared by every handler that receives a Failure, it copies the service's error code, message
    /// and HTTP status into a JSON response.
    /// </summary>
    static IResult Fail(MailboxRestoreService.Failure f)
        => Results.Json(new { error = f.Error, message = f.Message }, statusCode: f.Status);

    /// <summary>
    /// Produces the lower-case enum name, for example Mail becomes "mail". That is the same
    /// spelling the browse tree uses for mail folders.
    /// </summary>
    static string KindName(RestoreItemKind k) => k.ToString().ToLowerInvariant();

    // Domains the caller administers, for the per-domain policy overrides
    // (super admins see the domains of every tenant).
    static async Task<IReadOnlyList<MailDomain>> VisibleDomainsAsync(Principal user,
        IMailStore store, CancellationToken ct)
    {
        // A null tenant filter is passed for ServerAdmin. The result is then restricted to domains
        // without a PrimaryDomainId that CanManageDomain allows, sorted by name ignoring case.
        var all = await store.ListDomainsAsync(
            user.Role == AdminRole.ServerAdmin ? null : user.TenantId, ct);
        return all.Where(d => d.PrimaryDomainId == null
            && AdminRoles.CanManageDomain(user, d)).OrderBy(d => d.Name,
            StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Item projection shared by browse results and the self-restore listing, so both return the
    /// same fields.
    /// </summary>
    static object ItemView(RestoreItem i) => new
    {
        id = i.Id,
        kind = KindName(i.Kind),
        folder = i.Folder,
        subject = i.Subject,
        from = i.From,
        dateUtc = i.DateUtc,
        deletedUtc = i.DeletedUtc,
        sha256 = i.Sha256,
        messageId = i.MessageId,
        uid = i.Uid,
        size = i.Size,
        retainUntilUtc = i.RetainUntilUtc
    };

    /// <summary>
    /// Job projection shared by the list, create and get job endpoints. It flattens the source and
    /// as-of time out of the stored request.
    /// </summary>
    static object JobView(MailboxRestoreJob j) => new
    {
        id = j.Id,
        status = j.Status,
        createdUtc = j.CreatedUtc,
        createdBy = j.CreatedBy,
        description = j.Description,
        source = j.Request.Source,
        asOfUtc = j.Request.AsOfUtc,
        sourceAccount = j.SourceAccount,
        targetAccount = j.TargetAccount,
        targetMode = j.TargetMode,
        targetFolder = j.TargetFolder,
        total = j.Total,
        processed = j.Processed,
        restored = j.Restored,
        duplicates = j.Duplicates,
        failed = j.Failed,
        restoredByKind = j.RestoredByKind,
        errors = j.Errors,
        error = j.Error,
        startedUtc = j.StartedUtc,
        completedUtc = j.CompletedUtc
    };
}
