/*
 * Maps the mailbox-at-rest HTTP endpoints as two route groups: webmail routes under
 * /api/mail/at-rest act on the signed-in account, and admin routes under /api/admin/at-rest edit
 * the encryption policy and per-account exceptions. Every handler first resolves the caller,
 * either as an authenticated principal or as an admin of the required role, and answers 401 or the
 * admin check's own result when that fails. Work is then handed to MailboxAtRestService, and to
 * MailboxAtRestJobService for background encryption jobs. Successful changes answer with a freshly
 * built status, policy view or account list, so the client never has to fetch again after a write.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Security.Auth;
using Evribex.Security.MailCrypto;
using Evribex.Server.Auth;
using Evribex.Server.Services.Crypto.AtRest;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Mailbox-at-rest surface: the per-account webmail endpoints and the tenant-scoped admin
/// policy endpoints. Both go through the same <see cref="MailboxAtRestService"/>.
/// </summary>
public static class MailboxAtRestEndpoints
{
    /// <summary>
    /// Builds the uniform error body with the fields error and message, using status 400 unless the
    /// caller passes another code.
    /// </summary>
    private static IResult Fail(string error, string? message, int status = 400) =>
        Results.Json(new { error, message }, (System.Text.Json.JsonSerializerOptions?)null, null, status);

    /// <summary>
    /// Registers both route groups and is called once on the application's route builder.
    /// </summary>
    public static void MapMailboxAtRestEndpoints(this IEndpointRouteBuilder app)
    {
        MapWebmail(app);
        MapAdmin(app);
    }

    // ---------------------------------------------------------------- webmail (the owner)

    private static void MapWebmail(IEndpointRouteBuilder app)
    {
        // All webmail routes act on the caller's own account only; the account id always comes
        // from the authenticated principal, never from the route.
        RouteGroupBuilder group = app.MapGroup("/api/mail/at-rest");

        group.MapGet("", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            MailboxAtRestService atRest, MailboxAtRestJobService jobs, CancellationToken ct) =>
        {
            (Principal? principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
                return Results.Unauthorized();
            // The status reply merges the service's view of the account with the live job state
            // for the same principal id.
            return Results.Ok(await atRest.StatusAsync(principal, jobs.Status(principal.Id), ct));
        });

        group.MapPut("/key", async (AtRestKeyDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            MailboxAtRestService atRest, MailboxAtRestJobService jobs, CancellationToken ct) =>
        {
            (Principal? principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
                return Results.Unauthorized();

            (bool ok, string error, string message) = await atRest.SetKeyAsync(principal, req, ct);
            // A rejected key is always answered with 400, whatever error code the service returns.
            return ok ? Results.Ok(await atRest.StatusAsync(principal, jobs.Status(principal.Id), ct))
                      : Fail(error, message);
        });

        group.MapPut("/settings", async (AtRestSettingsDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, MailboxAtRestService atRest, MailboxAtRestJobService jobs, CancellationToken ct) =>
        {
            (Principal? principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
                return Results.Unauthorized();

            (bool ok, string error, string message) = await atRest.UpdateSettingsAsync(principal, req, ct);
            // Any error code not named below falls through to 400.
            if (ok)
                return Results.Ok(await atRest.StatusAsync(principal, jobs.Status(principal.Id), ct));
            // Policy refusals answer 403, a missing acknowledgement 409.
            return Fail(error, message,
                error is "LEGAL_HOLD" or "WORM_RETENTION" or "ARCHIVE_OBLIGATION" or "POLICY_FORBIDDEN" ? 403
                : error == "ACK_REQUIRED" ? 409 : 400);
        });

        // The body is nullable, so a POST without a body runs the test but never delivers the
        // sample.
        group.MapPost("/test", async (AtRestTestDto? req, HttpContext http, IMailStore store, IBlobStore blobs,
            WebAuthnAndStepUpService auth, MailboxAtRestService atRest, MailDeliveryPipeline pipeline,
            CancellationToken ct) =>
        {
            (Principal? principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
                return Results.Unauthorized();

            (object? result, MimeKit.MimeMessage? sample, string error, string message) = await atRest.TestAsync(principal, ct);
            // TestAsync signals failure by returning a null result or a null sample, and both must
            // be present to continue.
            if (result is null || sample is null)
                return Fail(error, message);

            // Optionally deliver the sample into the account's own inbox through the regular
            // store-and-index path.
            bool delivered = false;
            if (req?.Deliver ?? false)
            {
                // Creating the default mailboxes first guarantees that an Inbox exists; without it
                // First would throw on an account that has never been provisioned.
                await store.EnsureDefaultMailboxesAsync(principal.Id, ct);
                IReadOnlyList<Mailbox> mailboxes = await store.ListMailboxesAsync(principal.Id, ct);
                Mailbox inbox = mailboxes.First(m => m.SpecialUse == SpecialUseFolder.Inbox);

                // The sample is serialized once, so the stored blob and the bytes handed to the
                // pipeline are identical.
                byte[] raw = MailboxAtRestEncryptor.ToBytes(sample);
                // The blob is written before indexing because the pipeline needs its descriptor to
                // link the stored message to the blob.
                BlobDescriptor descriptor = await blobs.PutAsync(new MemoryStream(raw), new BlobWriteRequest(), ct);

                // The sample is stored unflagged, with no keywords, exactly like ordinary new
                // mail.
                await pipeline.StoreAndIndexIntoMailboxAsync(principal, inbox, sample, raw, descriptor,
                    MessageFlags.None, Array.Empty<string>(), null, ct);
                delivered = true;
            }
            return Results.Ok(new { result, delivered });
        });

        group.MapPost("/job", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            MailboxAtRestService atRest, MailboxAtRestJobService jobs, CancellationToken ct) =>
        {
            (Principal? principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
                return Results.Unauthorized();

            // A job is only started for an account whose encryption is active.
            if (!await atRest.IsActiveForAsync(principal, ct))
                return Fail("NOT_ACTIVE", "Bitte die Postfach-Verschlüsselung zuerst einschalten.");

            // Start returns false when a job for this principal is already running, which becomes
            // a 409 instead of a second job.
            return jobs.Start(principal)
                ? Results.Ok(new { job = jobs.Status(principal.Id) })
                : Fail("JOB_RUNNING", "Die Verschlüsselung des Postfachs läuft bereits.", 409);
        });

        group.MapDelete("/job", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            MailboxAtRestJobService jobs, CancellationToken ct) =>
        {
            (Principal? principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
                return Results.Unauthorized();
            // Cancel returns false when there is nothing to cancel, so the reply is 404 rather
            // than an error body.
            return jobs.Cancel(principal.Id)
                ? Results.Ok(new { job = jobs.Status(principal.Id) })
                : Results.NotFound();
        });
    }

    // ---------------------------------------------------------------- admin policy (tenant-local)

    private static void MapAdmin(IEndpointRouteBuilder app)
    {
        // Admin routes are tenant-local: TenantAdmin is the minimum role, and each handler narrows
        // what a tenant admin may see or change.
        RouteGroupBuilder group = app.MapGroup("/api/admin/at-rest");

        group.MapGet("/policy", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            MailboxAtRestService atRest, CancellationToken ct) =>
        {
            (Principal? admin, IResult? fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            // A failed admin check is passed through unchanged, so its status code comes from
            // RequireAdminAsync.
            if (fail is not null || admin is null)
                return fail;

            return Results.Ok(await PolicyView(admin, store, atRest, ct));
        });

        group.MapPut("/policy", async (AtRestAdminPolicyDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, MailboxAtRestService atRest, CancellationToken ct) =>
        {
            (_, IResult? fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (fail is not null)
                return fail;

            // UpdateAsync takes a function that edits and returns the policy state, and every
            // policy write goes through it.
            await atRest.UpdateAsync(state =>
            {
                // A null AllowByDefault leaves the default untouched, so the body can omit it.
                if (req.AllowByDefault is { } allow)
                    state.AllowByDefault = allow;
                return state;
            }, ct);

            // The full, unfiltered view is safe to return here because only server admins reach
            // this line.
            return Results.Ok(atRest.PolicyJson(null, null));
        });

        group.MapPut("/policy/domains/{domain}", async (string domain, AtRestScopePolicyDto req, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, MailboxAtRestService atRest, CancellationToken ct) =>
        {
            (Principal? admin, IResult? fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (fail is not null || admin is null)
                return fail;

            // Domain keys are stored trimmed and lower-cased, so " Example.COM " and "example.com"
            // address the same entry.
            string name = domain.Trim().ToLowerInvariant();
            MailDomain? found = await store.GetDomainByNameAsync(name, ct);
            if (found is null)
                return Fail("UNKNOWN_DOMAIN", "Diese Domain ist auf dem Server nicht angelegt.", 404);
            // A tenant admin may only set policy for domains owned by their own tenant, while a
            // server admin may set it for any domain.
            if (admin.Role != AdminRole.ServerAdmin && found.TenantId != admin.TenantId)
                return Fail("FORBIDDEN", null, 403);

            await atRest.UpdateAsync(state =>
            {
                // An Allow of null deletes the domain's entry instead of storing a value.
                if (req.Allow is { } allow) state.Domains[name] = allow;
                else state.Domains.Remove(name);
                return state;
            }, ct);
            return Results.Ok(await PolicyView(admin, store, atRest, ct));
        });

        group.MapPut("/policy/tenants/{tenantId:guid}", async (Guid tenantId, AtRestScopePolicyDto req, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, MailboxAtRestService atRest, CancellationToken ct) =>
        {
            (Principal? admin, IResult? fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (fail is not null || admin is null)
                return fail;
            // The scope check runs before the existence lookup, so a tenant admin naming another
            // tenant gets 403 whether that tenant exists or not.
            if (admin.Role != AdminRole.ServerAdmin && tenantId != admin.TenantId)
                return Fail("FORBIDDEN", null, 403);
            if (await store.GetTenantByIdAsync(tenantId, ct) is null)
                return Fail("UNKNOWN_TENANT", "Diesen Mandanten gibt es nicht.", 404);

            await atRest.UpdateAsync(state =>
            {
                // As with domains, a null Allow removes the tenant's entry.
                if (req.Allow is { } allow) state.Tenants[tenantId] = allow;
                else state.Tenants.Remove(tenantId);
                return state;
            }, ct);
            return Results.Ok(await PolicyView(admin, store, atRest, ct));
        });

        group.MapGet("/accounts", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            MailboxAtRestService atRest, MailboxAtRestJobService jobs, CancellationToken ct) =>
        {
            (Principal? admin, IResult? fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (fail is not null || admin is null)
                return fail;

            // jobs.Status is passed as a delegate so the service can look up the job state of each
            // listed account by id.
            return Results.Ok(await atRest.AccountsAsync(admin, jobs.Status, ct));
        });

        group.MapPut("/accounts/{id:guid}", async (Guid id, AtRestAccountDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, MailboxAtRestService atRest, MailboxAtRestJobService jobs, CancellationToken ct) =>
        {
            (Principal? admin, IResult? fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (fail is not null || admin is null)
                return fail;

            // The target account is loaded first so its tenant can be compared with the admin's
            // tenant.
            Principal? account = await store.GetPrincipalByIdAsync(id, ct);
            if (account is null)
                return Results.NotFound();
            if (admin.Role != AdminRole.ServerAdmin && account.TenantId != admin.TenantId)
                return Fail("FORBIDDEN", null, 403);
            // GetValueOrDefault treats an omitted AllowDespiteArchiving as false, so only an
            // explicit true needs the acknowledgement; for example, true with AcknowledgeWarning
            // false yields 409, and true with it true proceeds.
            if (req.AllowDespiteArchiving.GetValueOrDefault() && !req.AcknowledgeWarning)
                return Fail("ACK_REQUIRED", "Ausnahme nur mit Bestätigung: Verschlüsselte Nachrichten sind für GoBD-Prüfung, eDiscovery und Legal Hold nicht mehr lesbar, solange niemand den privaten Schlüssel des Nutzers herausgibt.", 409);

            await atRest.UpdateAccountAsync(admin, id, req, ct);
            // The reply is the whole account list as this admin may see it, not just the changed
            // entry.
            return Results.Ok(await atRest.AccountsAsync(admin, jobs.Status, ct));
        });
    }

    /// <summary>
    /// The mandate as the operator's screen shows it: the scopes the caller may see. A tenant
    /// admin gets only their own tenant and a domain universe drawn from their own domains.
    /// </summary>
    internal static async Task<object> PolicyView(Principal admin, IMailStore store, MailboxAtRestService atRest,
        CancellationToken ct)
    {
        // Passing null for both filters gives a server admin every domain and tenant scope.
        if (admin.Role == AdminRole.ServerAdmin)
            return atRest.PolicyJson(null, null);
        IReadOnlyList<MailDomain> own = await store.ListDomainsAsync(admin.TenantId, ct);
        // Names are lower-cased and the set also compares case-insensitively, so matching does not
        // depend on how a domain was stored.
        HashSet<string> ownDomains = own.Select(d => d.Name.ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The tenant filter holds only the admin's own tenant, so other tenants' entries are left
        // out of the view.
        return atRest.PolicyJson(ownDomains, new HashSet<Guid> { admin.TenantId });
    }
}
