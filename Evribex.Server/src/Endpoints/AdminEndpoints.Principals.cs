/*
 * Admin HTTP handlers that read, soft-delete or change one principal by id, along with its
 * aliases, second factors, sessions, app passwords and passkeys. Each handler first calls
 * RequireAdminAsync with TenantAdmin as the minimum role, returns its error result unchanged if
 * there is one, then loads the target principal and checks that the caller may act on it. Changes
 * are written through IMailStore. Handlers that change addresses then refresh HotPathCache and,
 * when a cluster is active, broadcast a "hotcache" invalidation. Handlers that touch credentials
 * revoke the principal's sessions and send a revocation notice.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Auth;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Storage.Caching;
using Evribex.Server.Services.Identity;
using Evribex.Protocols.Notes;

namespace Evribex.Server.Endpoints;

public static partial class AdminEndpoints
{
    private static async Task<IResult> GetPrincipalAsync(
        Guid id,
        HttpContext http,
        IMailStore store,
        WebAuthnAndStepUpService auth,
        CancellationToken ct)
    {
        // The tuple holds either the authenticated admin or a ready-made error result, and the
        // error must be returned before adminUser is used.
        var (adminUser, error) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (error is not null)
            return error;

        // A soft-deleted principal is treated as absent here, so an account removed by
        // DeletePrincipalAsync answers 404 rather than showing stale details.
        var u = await store.GetPrincipalByIdAsync(id, ct);
        if (u is null || u.DeletedAtUtc is not null)
            return Results.NotFound();
        // Tenant scoping for reads: only a ServerAdmin may view principals of another tenant.
        if (adminUser.Role != AdminRole.ServerAdmin && u.TenantId != adminUser.TenantId)
            return Results.Forbid();

        var addresses = await store.ListAddressesAsync(u.Id, ct);
        // Members are loaded only for distribution lists, and mailboxes and the active Sieve
        // script only for users; other types get empty lists or null.
        IReadOnlyList<string> members = u.Type == PrincipalType.DistributionList
            ? await store.ListMembersAsync(u.Id, ct)
            : Array.Empty<string>();
        var appPws = await store.ListAppPasswordsAsync(u.Id, ct);
        var passkeys = await store.ListPasskeysAsync(u.Id, ct);
        IReadOnlyList<Mailbox> mailboxes = u.Type == PrincipalType.User
            ? await store.ListMailboxesAsync(u.Id, ct)
            : Array.Empty<Mailbox>();
        var sieve = u.Type == PrincipalType.User
            ? await store.GetActiveSieveScriptAsync(u.Id, ct)
            : null;
        // The service is optional; when it is not registered, LocalUsername is serialized as null.
        var identitySource = http.RequestServices.GetService<IdentitySourceService>();

        // Secrets are not returned. The TOTP secret becomes only a TotpEnabled flag, app passwords
        // and passkeys are reduced to metadata, internal Notes mirror mailboxes are hidden, and a
        // missing Sieve script yields an empty string.
        return Results.Ok(new
        {
            u.Id,
            u.TenantId,
            u.DomainId,
            Type = u.Type.ToString(),
            u.Name,
            LocalUsername = identitySource?.GetLocalUsername(u.Id),
            u.DisplayName,
            Role = u.Role.ToString(),
            u.IsActive,
            u.QuotaBytes,
            u.UsedBytes,
            u.OutboundDailyLimit,
            u.IsBulkExempt,
            u.ForwardAddress,
            u.ForwardKeepOriginal,
            u.VacationEnabled,
            u.VacationSubject,
            u.VacationBody,
            u.VacationStartsAtUtc,
            u.VacationExpiresAtUtc,
            u.SignatureText,
            u.SignatureHtml,
            ListMode = u.ListMode.ToString(),
            u.ListSpecificSender,
            u.PublicEncryptionKeyPem,
            TotpEnabled = !string.IsNullOrEmpty(u.TotpSecret),
            u.LastLogonAtUtc,
            u.CreatedAtUtc,
            addresses,
            members,
            AppPasswords = appPws.Select(a => new { a.Id, a.Label, a.LastUsedAtUtc, a.ExpiresAtUtc, a.CreatedAtUtc }),
            Passkeys = passkeys.Select(pk => new { pk.Id, pk.Label, pk.LastUsedAtUtc, pk.CreatedAtUtc }),
            Mailboxes = mailboxes
                .Where(f => !AppleImapNotesBridge.IsInternalNotesMirrorMailbox(f))
                .Select(f => new
                {
                    f.Id,
                    f.Name,
                    SpecialUse = f.SpecialUse.ToString(),
                    f.MessageCount,
                    f.UnseenCount,
                    f.TotalBytes,
                }),
            SieveSource = sieve?.SieveSource ?? string.Empty,
        });
    }

    /// <summary>
    /// Soft-deletes a principal: the record is kept but marked inactive and deleted, its addresses
    /// are removed or disabled, sharing grants and the local username are cleared, sessions are
    /// revoked and routing caches are refreshed.
    /// </summary>
    private static async Task<IResult> DeletePrincipalAsync(
        Guid id,
        HttpContext http,
        IMailStore store,
        HotPathCache hotCache,
        IClusterCoordinator cluster,
        WebAuthnAndStepUpService auth,
        CancellationToken ct)
    {
        var (adminUser, error) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (error is not null)
            return error;

        // Checked before loading the target, so an admin can never delete the account they are
        // signed in with; the caller gets 400 with CANNOT_DELETE_SELF.
        if (adminUser.Id == id)
            return Results.BadRequest(new { code = "CANNOT_DELETE_SELF", message = "Das aktuell angemeldete Admin-Konto kann nicht selbst gelöscht werden." });

        var existing = await store.GetPrincipalByIdAsync(id, ct);
        if (existing is null)
            return Results.NotFound();
        if (CannotMutateTarget(adminUser, existing))
            return Results.Forbid();

        // Any non-null result from the lockout check is returned unchanged and stops the delete
        // before anything is written.
        var lockout = await CheckAdminLockoutAsync(store, adminUser, existing, existing.Role, false, existing.Type, ct);
        if (lockout is not null)
            return lockout;

        var addresses = await store.ListAddressesAsync(id, ct);
        // Aliases are deleted outright. The primary address is kept but disabled, so it stays
        // recorded against the deleted principal.
        foreach (var pa in addresses)
        {
            if (!pa.IsPrimary)
                await store.DeleteAddressAsync(pa.Address, ct);
            else
                await store.UpsertAddressAsync(pa with { IsEnabled = false }, ct);
        }

        // Setting DeletedAtUtc is what makes GetPrincipalAsync report this principal as not found
        // afterwards.
        await store.UpsertPrincipalAsync(existing with
        {
            IsActive = false,
            DeletedAtUtc = DateTimeOffset.UtcNow,
        }, ct);

        // Both clean-up services are resolved optionally, and each step runs only when its service
        // is registered.
        if (http.RequestServices.GetService(typeof(SharingService)) is SharingService sharing)
            await sharing.RemoveGrantsOfPrincipalAsync(id, ct);

        var identitySource = http.RequestServices.GetService<IdentitySourceService>();
        if (identitySource is not null)
            await identitySource.RemoveLocalUsernameAsync(id, ct);

        auth.RevokeAllSessionsForPrincipal(id);
        await NotifySessionRevokedAsync(http, id, ct);
        // The cache is refreshed after the address changes so routing no longer uses the removed
        // or disabled addresses. The broadcast makes other nodes do the same.
        await hotCache.RefreshAsync(ct);
        if (cluster.IsClusterActive)
            await cluster.BroadcastInvalidationAsync("hotcache", ct);

        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Clears the TOTP secret and, if requested, deletes every passkey. Existing sessions are then
    /// revoked so any current login must authenticate again.
    /// </summary>
    private static async Task<IResult> ResetTwoFactorAsync(
        Guid id,
        ResetTwoFactorAdminDto req,
        HttpContext http,
        IMailStore store,
        WebAuthnAndStepUpService auth,
        CancellationToken ct)
    {
        var (adminUser, error) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (error is not null)
            return error;

        var target = await store.GetPrincipalByIdAsync(id, ct);
        if (target is null)
            return Results.NotFound();
        if (CannotMutateTarget(adminUser, target))
            return Results.Forbid();

        await store.UpsertPrincipalAsync(target with { TotpSecret = null }, ct);

        // The null-conditional check means a missing request body resets TOTP only and leaves
        // passkeys untouched.
        if (req?.ClearPasskeys == true)
        {
            var passkeys = await store.ListPasskeysAsync(id, ct);
            foreach (var pk in passkeys)
                await store.DeletePasskeyAsync(pk.Id, id, ct);
        }

        auth.RevokeAllSessionsForPrincipal(id);
        await NotifySessionRevokedAsync(http, id, ct);
        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Makes no store change. It only revokes the principal's sessions and notifies listeners,
    /// after the same admin and scope checks as the other handlers.
    /// </summary>
    private static async Task<IResult> RevokeSessionsAsync(
        Guid id,
        HttpContext http,
        IMailStore store,
        WebAuthnAndStepUpService auth,
        CancellationToken ct)
    {
        var (adminUser, error) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (error is not null)
            return error;

        var target = await store.GetPrincipalByIdAsync(id, ct);
        if (target is null)
            return Results.NotFound();
        if (CannotMutateTarget(adminUser, target))
            return Results.Forbid();

        auth.RevokeAllSessionsForPrincipal(id);
        await NotifySessionRevokedAsync(http, id, ct);
        return Results.Ok(new { ok = true });
    }

    private static async Task<IResult> AddAliasAsync(
        Guid id,
        UpsertAliasAdminDto req,
        HttpContext http,
        IMailStore store,
        HotPathCache hotCache,
        IClusterCoordinator cluster,
        WebAuthnAndStepUpService auth,
        CancellationToken ct)
    {
        var (adminUser, error) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (error is not null)
            return error;

        var existing = await store.GetPrincipalByIdAsync(id, ct);
        if (existing is null)
            return Results.NotFound();
        if (CannotMutateTarget(adminUser, existing))
            return Results.Forbid();

        var cleanAddr = (req.Address ?? string.Empty).Trim().ToLowerInvariant();
        if (!MailNameRules.IsValidAddress(cleanAddr))
            return Results.BadRequest(new { code = "INVALID_ADDRESS", message = "Bitte eine gültige Alias-E-Mail-Adresse eingeben." });

        // Tenant admins may only add addresses that fall within their own tenant; server admins
        // skip this check.
        if (!AdminRoles.IsServerAdmin(adminUser))
        {
            var scopeError = await TenantScopeGuard.CheckAddressInTenantAsync(store, cleanAddr, adminUser.TenantId, ct);
            if (scopeError is not null)
                return scopeError;
        }

        var domainError = await CheckAliasDomainAddressAsync(store, cleanAddr, ct);
        if (domainError is not null)
            return domainError;

        // The principal's Name is compared as its primary address, so adding the primary address
        // as an alias is rejected with 409.
        if (cleanAddr.Equals(existing.Name, StringComparison.OrdinalIgnoreCase))
            return Results.Conflict(new
            {
                code = "IS_PRIMARY_ADDRESS",
                message = "Die Adresse '" + cleanAddr + "' ist bereits die Hauptadresse dieses Kontos.",
            });

        // An address owned by another principal gives 409 ADDRESS_IN_USE, and the message says
        // whether it is that account's Name ("Hauptadresse") or an alias. An address already owned
        // by this principal goes on to the upsert, which rewrites its description and enabled
        // flag.
        var owner = await store.GetAddressOwnerAsync(cleanAddr, ct);
        if (owner is not null && owner.Id != existing.Id)
        {
            var kind = owner.Name.Equals(cleanAddr, StringComparison.OrdinalIgnoreCase) ? "Hauptadresse" : "Alias";
            return Results.Conflict(new
            {
                code = "ADDRESS_IN_USE",
                message = $"Die Adresse '{cleanAddr}' ist bereits als {kind} dem Konto '{owner.Name}' zugeordnet.",
            });
        }

        // IsPrimary always evaluates to false here because the equal-to-Name case has already
        // returned. A blank description is stored as "Alias".
        var pa = new PrincipalAddress
        {
            Address = cleanAddr,
            PrincipalId = existing.Id,
            TenantId = existing.TenantId,
            IsPrimary = cleanAddr.Equals(existing.Name, StringComparison.OrdinalIgnoreCase),
            IsMasked = false,
            Description = string.IsNullOrWhiteSpace(req.Description) ? "Alias" : req.Description.Trim(),
            IsEnabled = req.IsEnabled,
        };
        await store.UpsertAddressAsync(pa, ct);
        await hotCache.RefreshAsync(ct);
        if (cluster.IsClusterActive)
            await cluster.BroadcastInvalidationAsync("hotcache", ct);

        return Results.Ok(pa);
    }

    /// <summary>
    /// Deletes only an address that matches, case-insensitively, a non-primary address of this
    /// principal. Unknown or primary addresses are left alone and the response is still ok, so
    /// repeating the call is harmless.
    /// </summary>
    private static async Task<IResult> DeleteAliasAsync(
        Guid id,
        string address,
        HttpContext http,
        IMailStore store,
        HotPathCache hotCache,
        IClusterCoordinator cluster,
        WebAuthnAndStepUpService auth,
        CancellationToken ct)
    {
        var (adminUser, error) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (error is not null)
            return error;

        var target = await store.GetPrincipalByIdAsync(id, ct);
        if (target is null)
            return Results.NotFound();
        if (CannotMutateTarget(adminUser, target))
            return Results.Forbid();

        var addresses = await store.ListAddressesAsync(id, ct);
        if (addresses.Any(a => !a.IsPrimary && a.Address.Equals(address, StringComparison.OrdinalIgnoreCase)))
        {
            // The caller's string is passed as given, not the stored casing of the matched entry.
            await store.DeleteAddressAsync(address, ct);
            await hotCache.RefreshAsync(ct);
            if (cluster.IsClusterActive)
                await cluster.BroadcastInvalidationAsync("hotcache", ct);
        }

        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Because the store delete takes no principal id, the listing check here makes sure the app
    /// password belongs to the principal in the route. A password that does not belong to it is
    /// skipped silently and the response is ok.
    /// </summary>
    private static async Task<IResult> DeleteAppPasswordAsync(
        Guid id,
        Guid appPwId,
        HttpContext http,
        IMailStore store,
        WebAuthnAndStepUpService auth,
        CancellationToken ct)
    {
        var (adminUser, error) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (error is not null)
            return error;

        var target = await store.GetPrincipalByIdAsync(id, ct);
        if (target is null)
            return Results.NotFound();
        if (CannotMutateTarget(adminUser, target))
            return Results.Forbid();

        var appPws = await store.ListAppPasswordsAsync(id, ct);
        if (appPws.Any(a => a.Id == appPwId))
            await store.DeleteAppPasswordAsync(appPwId, ct);

        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// No ownership listing is done here; the store call receives both the passkey id and the
    /// principal id, and the handler returns ok once that call completes.
    /// </summary>
    private static async Task<IResult> DeletePasskeyAsync(
        Guid id,
        Guid passkeyId,
        HttpContext http,
        IMailStore store,
        WebAuthnAndStepUpService auth,
        CancellationToken ct)
    {
        var (adminUser, error) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (error is not null)
            return error;

        var target = await store.GetPrincipalByIdAsync(id, ct);
        if (target is null)
            return Results.NotFound();
        if (CannotMutateTarget(adminUser, target))
            return Results.Forbid();

        await store.DeletePasskeyAsync(passkeyId, id, ct);
        return Results.Ok(new { ok = true });
    }
}
