using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols;
using Evribex.Security.Auth;
using Evribex.Security.Tls;
using Evribex.Server.Auth;
using Evribex.Server.Services.Identity;
using Evribex.Server.Services;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

public static partial class AdminEndpoints
{
    /// <summary>
    /// Ändert die primäre E-Mail-Adresse eines Kontos (Principal). Die bisherige Hauptadresse
    /// wird als Alias behalten, und die Caches werden aktualisiert.
    /// </summary>
    /// <remarks>
    /// ## Ablauf
    /// 1. **Autorisierung** – Es wird geprüft, ob die aufrufende Sitzung Administrator-Rechte hat
    ///    (<see cref="AdminRole.ServerAdmin"/>) und das Zielkonto bearbeiten darf. Für Nicht-Server-Admins
    ///    muss die Adresse im eigenen Tenant liegen.
    /// 2. **Validierung** – Die gewünschte Adresse wird normalisiert (Trim, Kleinschreibung) und auf
    ///    gültiges Format geprüft. Adressen mit Alias-Domainnamen werden abgelehnt, ebenso Adressen,
    ///    die bereits einem anderen Konto gehören.
    /// 3. **Principal-Update** – Der Principal wird mit dem neuen Namen gespeichert. Die Domain-ID wird
    ///    bei Bedarf neu zugeordnet.
    /// 4. **Alias-Verwaltung** – Die bisherige Hauptadresse wird als Alias (IsPrimary = false) gepflegt,
    ///    die neue Adresse als primärer Adresseintrag; andere primäre Einträge werden herabgestuft.
    /// 5. **Cache-Invalidierung** – Der HotPath-Cache wird neu geladen, und bei aktivem Cluster-Modus
    ///    wird eine Invalidierung an alle Knoten gesendet.
    /// </remarks>
    /// <param name="http">Der aktuelle HTTP-Kontext.</param>
    /// <param name="auth">Authentifizierungsdienst zur Prüfung der Admin-Rechte.</param>
    /// <param name="store">Speicher-Schnittstelle für Principals, Domains und Adressen.</param>
    /// <param name="hotCache">Cache für schnellen Zugriff auf aktive Adressen (wird nach der Änderung neu geladen).</param>
    /// <param name="cluster">Cluster-Koordinator für die Invalidierung auf allen Knoten.</param>
    /// <param name="id">ID des Zielkontos.</param>
    /// <param name="req">Payload mit der neuen primären Adresse.</param>
    /// <param name="ct">Abbruchstoken.</param>
    /// <returns>
    /// * `ok: true` bei Erfolg inkl. Liste aller Adressen des Kontos.
    /// * Fehlerfälle: fehlendes Admin-Recht, nicht vorhandenes Konto, ungültige Adresse,
    ///   falscher Tenant-Scope, Alias-Domainname oder bereits belegte Adresse.
    /// </returns>
    public static async Task<IResult> SetPrimaryAddressAsync(
        HttpContext http,
        WebAuthnAndStepUpService auth,
        IMailStore store,
        HotPathCache hotCache,
        IClusterCoordinator cluster,
        Guid id,
        SetPrimaryAddressAdminDto req,
        CancellationToken ct)
    {
        var (principal, denied) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
        if (denied is not null) return denied;

        var target = await store.GetPrincipalByIdAsync(id, ct);
        if (target is null) return Results.NotFound();

        // Checked before the payload is validated, so a forbidden target gets 403 whatever the
        // address.
        if (CannotMutateTarget(principal, target)) return Results.Forbid();

        // A null address becomes empty and fails validation with 400. Lowercasing here makes every
        // later comparison and stored value lowercase.
        var cleanAddr = (req.Address ?? string.Empty).Trim().ToLowerInvariant();
        if (!MailNameRules.IsValidAddress(cleanAddr))
            return Results.BadRequest(new { error = "INVALID_ADDRESS", message = "Bitte eine gültige primäre E-Mail-Adresse angeben." });

        // Server admins may set addresses outside their own tenant.
        if (!AdminRoles.IsServerAdmin(principal))
        {
            var addrDenied = await TenantScopeGuard.CheckAddressInTenantAsync(
                store, cleanAddr, principal!.TenantId, ct);
            if (addrDenied is not null) return addrDenied;
        }

        var aliasDenied = await CheckAliasDomainAddressAsync(store, cleanAddr, ct);
        if (aliasDenied is not null) return aliasDenied;

        var owner = await store.GetAddressOwnerAsync(cleanAddr, ct);
        // An owner that is the target itself is allowed, so an existing alias of this account can
        // be promoted.
        if (owner is not null && owner.Id != target.Id)
        {
            // The owner's principal name equal to the address means it is that account's primary;
            // anything else is one of its aliases.
            var kind = owner.Name.Equals(cleanAddr, StringComparison.OrdinalIgnoreCase)
                ? "Hauptadresse" : "Alias";
            return Results.Conflict(new
            {
                error = "ADDRESS_IN_USE",
                message = $"Die Adresse '{cleanAddr}' gehört bereits als {kind} zu einem anderen Konto ({owner.Name})."
            });
        }

        var addrDomain = cleanAddr[(cleanAddr.LastIndexOf('@') + 1)..];
        var domains = await store.ListDomainsAsync(target.TenantId, ct);
        var newDomain = domains.FirstOrDefault(d => d.Name.Equals(addrDomain, StringComparison.OrdinalIgnoreCase));

        var oldPrimary = target.Name;
        var updated = target with
        {
            Name = cleanAddr,
            DomainId = newDomain?.Id ?? target.DomainId,
        };
        await store.UpsertPrincipalAsync(updated, ct);

        // Skipped when the old name is blank or the same address in another case; otherwise the
        // address would first be written as a non-primary alias.
        if (!string.IsNullOrWhiteSpace(oldPrimary) && !oldPrimary.Equals(cleanAddr, StringComparison.OrdinalIgnoreCase))
        {
            var existing = await store.ListAddressesAsync(target.Id, ct);
            var aliasRow = existing.FirstOrDefault(a => a.Address.Equals(oldPrimary, StringComparison.OrdinalIgnoreCase));
            await store.UpsertAddressAsync(new PrincipalAddress
            {
                Address = oldPrimary,
                PrincipalId = target.Id,
                TenantId = target.TenantId,
                IsPrimary = false,
                IsMasked = false,
                Description = string.IsNullOrWhiteSpace(aliasRow?.Description)
                    || aliasRow.Description == "Primary"
                        ? "Alias"
                        : aliasRow.Description,
                IsEnabled = true,
            }, ct);
        }

        var existingAddrs = await store.ListAddressesAsync(target.Id, ct);
        var primaryAddrRow = existingAddrs.FirstOrDefault(a => a.Address.Equals(cleanAddr, StringComparison.OrdinalIgnoreCase));
        await store.UpsertAddressAsync(new PrincipalAddress
        {
            Address = cleanAddr,
            PrincipalId = target.Id,
            TenantId = target.TenantId,
            IsPrimary = true,
            IsMasked = false,
            Description = "Primary",
            IsEnabled = true,
        }, ct);

        // Runs after the new primary row is written, so demoting the others leaves exactly the new
        // address as primary.
        await PrimaryAddressRepair.DemoteOtherPrimariesAsync(store, updated, ct);
        // Refreshed only after all writes so the cache sees the final rows; other nodes update
        // only through the broadcast.
        await hotCache.RefreshAsync(ct);
        if (cluster.IsClusterActive)
            await cluster.BroadcastInvalidationAsync("hotcache", ct);

        // Read again so the response reflects the alias, primary and demotion writes.
        var addrs = await store.ListAddressesAsync(target.Id, ct);
        return Results.Ok(new { ok = true, address = cleanAddr, addresses = addrs });
    }
}
