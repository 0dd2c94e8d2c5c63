using System.Net;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Crypto;
using Evribex.Core.Licensing;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Storage.Caching;
using Evribex.Server.Services.Identity;

namespace Evribex.Server.Endpoints;

public static partial class AdminEndpoints
{
    /// <summary>
    /// Protected account upsert. Re-validates the admin session, enforces tenant
    /// visibility on the target's address and domain, and refuses newly granted roles
    /// without business features as well as mailboxes the license does not cover.
    /// </summary>
    public static async Task<IResult> UpsertPrincipal(HttpContext http, WebAuthnAndStepUpService auth, IMailStore store,
        UpsertPrincipalRequest req, ClusterLicenseService licenseSvc,
        HotPathCache hotCache, IClusterCoordinator cluster,
        CancellationToken ct)
    {
        var (actor, guard) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
        if (guard is not null) return guard;

        var email = (req.Email ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            return Results.BadRequest(new { code = "INVALID_EMAIL", message = "Bitte eine gültige E-Mail-Adresse angeben." });
        if (!AdminRoles.IsDefined(req.Role))
            return Results.BadRequest(new { code = "INVALID_ROLE", message = "Unbekannte Rolle." });
        if (!AdminRoles.CanAssignRole(actor, req.Role))
            return Results.Json(new { code = "FORBIDDEN", message = "Nur ein ServerAdmin kann die Rollen ServerAdmin und ComplianceAuditor vergeben." }, statusCode: 403);

        // Reject Provider-Admins creating/renaming accounts outside their tenant.
        if (!AdminRoles.IsServerAdmin(actor))
        {
            // The domain check runs only when the address check passes, so the first failure is
            // the one reported.
            guard = await TenantScopeGuard.CheckAddressInTenantAsync(store, email, actor.TenantId, ct);
            if (guard is null)
                guard = await TenantScopeGuard.CheckDomainIdInTenantAsync(store, req.DomainId, actor.TenantId, ct);
            if (guard is not null) return guard;
        }

        // This runs for every actor, ServerAdmin included, before any ownership lookup.
        guard = await CheckAliasDomainAddressAsync(store, email, ct);
        if (guard is not null) return guard;

        // Address-uniqueness check (covers main addresses AND aliases).
        var addrOwner = await store.GetAddressOwnerAsync(email, ct);
        Principal? target = null;
        if (req.Id.HasValue)
        {
            target = await store.GetPrincipalByIdAsync(req.Id.Value, ct);
            if (target is null)
            {
                return Results.NotFound(new { code = "NOT_FOUND", message = "Konto nicht gefunden." });
            }
            if (CannotMutateTarget(actor, target))
            {
                return Results.Forbid();
            }

            // Soft-deleted owners are ignored, so an address freed by deletion can be reused; when
            // the owner is the target itself, saving the same address again is allowed.
            if (addrOwner is { DeletedAtUtc: null } && addrOwner.Id != target.Id)
            {
                var kind = addrOwner.Name.Equals(email, StringComparison.OrdinalIgnoreCase) ? "Hauptadresse" : "Alias";
                return Results.Conflict(new
                {
                    code = "ADDRESS_IN_USE",
                    message = $"Die Adresse '{email}' ist bereits als {kind} dem Konto '{addrOwner.Name}' zugeordnet."
                });
            }
        }
        else if (addrOwner is { DeletedAtUtc: null })
        {
            var kind = addrOwner.Name.Equals(email, StringComparison.OrdinalIgnoreCase) ? "Hauptadresse" : "Alias";
            return Results.Conflict(new
            {
                code = "ADDRESS_IN_USE",
                message = $"Die Adresse '{email}' ist bereits als {kind} dem Konto '{addrOwner.Name}' zugeordnet. " +
                          "Bitte zuerst den Alias dort entfernen oder das bestehende Konto bearbeiten."
            });
        }

        // License guard: newly granting a business role requires business features.
        if ((req.Role == AdminRole.ServerAdmin || req.Role == AdminRole.ComplianceAuditor)
            && target?.Role != req.Role
            && !await http.RequestServices.GetRequiredService<LicenseFeatureGate>().BusinessFeaturesAvailableAsync(ct))
        {
            return BusinessLicenseRequired();
        }

        // Type falls back to the stored type, then User, so an update without Type never changes
        // the kind of account.
        var type = req.Type ?? (target?.Type ?? PrincipalType.User);
        if (target is not null)
        {
            // Lockout checks apply only to existing accounts and use the effective type, not the
            // raw request value.
            guard = await CheckAdminLockoutAsync(store, actor, target, req.Role, req.IsActive, type, ct);
            if (guard is not null) return guard;
        }

        // The target is passed so the licence check can tell a new or reactivated mailbox from one
        // already counted.
        var (canProvision, blockedReason, blockedMessage, snapshot) = await licenseSvc.CheckCanProvisionMailboxAsync(target, req.IsActive, type, ct);
        if (!canProvision)
        {
            return Results.Json(new { code = blockedReason, message = blockedMessage, license = snapshot }, statusCode: 402);
        }

        // With no new password the existing hash is kept, and a new account stays null; a
        // whitespace-only InitialPassword counts as absent.
        string? phc = target?.PasswordPhc;
        if (!string.IsNullOrWhiteSpace(req.InitialPassword))
        {
            phc = PasswordHasher.Hash(req.InitialPassword);
        }

        // SignatureText (plain text) and SignatureHtml are independent fields:
        //   • SignatureText non-null → derive a minimal HTML representation from it
        //     (escaped, <br> for newlines).
        //   • SignatureText null    → keep the existing stored SignatureHtml, or String.Empty
        //     for new accounts.
        var signatureText = req.SignatureText ?? target?.SignatureText ?? string.Empty;
        var signatureHtml = req.SignatureText is not null
            ? (string.IsNullOrWhiteSpace(signatureText)
                ? string.Empty
                : $"<p>{WebUtility.HtmlEncode(signatureText).Replace("\n", "<br>")}</p>")
            : target?.SignatureHtml ?? string.Empty;

        // New principals: a ServerAdmin may pick the tenant via TenantId; everyone else
        // creates into their own tenant.
        var principal = (target ?? new Principal
        {
            TenantId = actor.Role == AdminRole.ServerAdmin ? req.TenantId : actor.TenantId,
            Name = email
        }) with
        {
            DomainId = req.DomainId ?? target?.DomainId,
            Type = type,
            Name = email,
            DisplayName = req.DisplayName.Trim(),
            PasswordPhc = phc,
            // Distribution lists never hold an admin role.
            Role = type == PrincipalType.DistributionList ? AdminRole.None : req.Role,
            QuotaBytes = Math.Max(0L, req.QuotaMb) * 1024L * 1024L,
            OutboundDailyLimit = req.OutboundDailyLimit,
            IsBulkExempt = req.IsBulkExempt,
            IsActive = req.IsActive,
            ForwardAddress = req.ForwardAddress is null
                ? target?.ForwardAddress
                : (string.IsNullOrWhiteSpace(req.ForwardAddress) ? null : req.ForwardAddress.Trim().ToLowerInvariant()),
            ForwardKeepOriginal = req.ForwardKeepOriginal ?? target?.ForwardKeepOriginal ?? true,
            VacationEnabled = req.VacationEnabled ?? target?.VacationEnabled ?? false,
            VacationSubject = req.VacationSubject ?? target?.VacationSubject ?? string.Empty,
            VacationBody = req.VacationBody ?? target?.VacationBody ?? string.Empty,
            VacationStartsAtUtc = req.VacationEnabled is null
                ? (req.VacationStartsAtUtc ?? target?.VacationStartsAtUtc)
                : req.VacationStartsAtUtc,
            VacationExpiresAtUtc = req.VacationEnabled is null
                ? (req.VacationExpiresAtUtc ?? target?.VacationExpiresAtUtc)
                : req.VacationExpiresAtUtc,
            SignatureText = signatureText,
            SignatureHtml = signatureHtml,
            ListMode = req.ListMode ?? target?.ListMode ?? DistributionListMode.Open,
            ListSpecificSender = req.ListSpecificSender is null
                ? target?.ListSpecificSender
                : (string.IsNullOrWhiteSpace(req.ListSpecificSender) ? null : req.ListSpecificSender.Trim().ToLowerInvariant()),
            PublicEncryptionKeyPem = req.PublicEncryptionKeyPem is null
                ? target?.PublicEncryptionKeyPem
                : (string.IsNullOrWhiteSpace(req.PublicEncryptionKeyPem) ? null : req.PublicEncryptionKeyPem.Trim()),
            DeletedAtUtc = null
        };

        // Directory-managed accounts: the identity source decides which admin edits apply.
        var identity = http.RequestServices.GetService<IdentitySourceService>();
        // Only existing accounts can be managed; the guard runs after the merged principal is
        // built, so it may override any field set above from the request.
        var isManaged = target is not null && (identity?.IsManaged(target.Id) ?? false);
        if (isManaged)
        {
            principal = identity!.ApplyAdminGuard(target!, principal);
        }

        // Login name: set for user accounts, removed for every other type.
        if (req.Username is not null && identity is not null)
        {
            if (type == PrincipalType.User)
            {
                var (ok, error) = await identity.SetLocalUsernameAsync(principal, req.Username, store, ct);
                if (!ok) return Results.BadRequest(new { code = "INVALID_USERNAME", message = error });
            }
            else
            {
                await identity.RemoveLocalUsernameAsync(principal.Id, ct);
            }
        }

        await store.UpsertPrincipalAsync(principal, ct);
        await store.UpsertAddressAsync(new PrincipalAddress { Address = principal.Name, PrincipalId = principal.Id, TenantId = principal.TenantId, IsPrimary = true, IsEnabled = req.IsActive }, ct);
        await PrimaryAddressRepair.DemoteOtherPrimariesAsync(store, principal, ct);
        // The primary address is written before other primaries are demoted, so the account never
        // passes through a state with no primary address; a rename leaves the old name as a
        // non-primary address.
        if (type == PrincipalType.User)
            await store.EnsureDefaultMailboxesAsync(principal.Id, ct);
        // Members of a directory-managed account are left untouched even when the request sends a
        // list; a null list keeps the stored members, while an empty list clears them.
        if (req.Members is not null && !isManaged)
        {
            var membersToSet = req.Members
                .Select(m => m.Trim().ToLowerInvariant())
                .Where(m => m.Contains('@'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            await store.SetListMembersAsync(principal.Id, membersToSet, ct);
        }

        // Caches refresh after all writes so lookups see the new addresses and members; other
        // cluster nodes are told to drop theirs.
        await hotCache.RefreshAsync(ct);
        if (cluster.IsClusterActive)
            await cluster.BroadcastInvalidationAsync("hotcache", ct);

        // A disabled account, or a credentials update, locks the holder out immediately:
        // revoke every live session so they're bounced to the sign-in screen on their next request.
        if (!req.IsActive || !string.IsNullOrWhiteSpace(req.InitialPassword))
        {
            auth.RevokeAllSessionsForPrincipal(principal.Id);
            await NotifySessionRevokedAsync(http, principal.Id, ct);
        }

        // A genuine password change (stored phc differs from the existing one) also kills
        // every app password, so leaked device passwords do not survive a rotation.
        // KeepAppPasswords opts the operator out; writing back the same phc is not a
        // rotation and does not revoke either.
        if (target is not null && !req.KeepAppPasswords && principal.PasswordPhc != target.PasswordPhc)
            await auth.RevokeAllAppPasswordsAsync(principal.Id, ct);

        return Results.Ok(new
        {
            id = principal.Id,
            name = principal.Name,
            username = identity?.GetLocalUsername(principal.Id),
            displayName = principal.DisplayName,
            type = principal.Type.ToString()
        });
    }
}
