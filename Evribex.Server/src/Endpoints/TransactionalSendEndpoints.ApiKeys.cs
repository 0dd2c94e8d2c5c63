using Microsoft.AspNetCore.Mvc;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Storage.Caching;
using Evribex.Security.Auth;

namespace Evribex.Server.Endpoints;

public static partial class TransactionalSendEndpoints
{
    private static async Task<IResult> CreateApiKeyAsync(HttpContext http,
        WebAuthnAndStepUpService auth, IMailStore store, CancellationToken ct,
        [FromBody] CreateApiKeyRequestDto req,
        TransactionalSendPolicyService txPolicy,
        HotPathCache hotCache, IClusterCoordinator cluster)
    {
        var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        if (principal is null || (principal.Role != AdminRole.ServerAdmin && principal.Role != AdminRole.TenantAdmin))
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        if (await RequireSecuritySensitiveStepUpAsync(http, auth, principal, ct) is { } stepUpDenied)
            return stepUpDenied;

        // Only a ServerAdmin may target another tenant; an empty TenantId in the request, or any
        // TenantAdmin request, falls back to the caller's own tenant.
        var tenantId = principal.Role == AdminRole.ServerAdmin && req.TenantId != Guid.Empty ? req.TenantId : principal.TenantId;

        // Enforce valid role definition
        if (!AdminRoles.IsDefined(req.Role))
        {
            return Results.BadRequest(new { error = "INVALID_ROLE", message = "Unbekannte Rolle." });
        }

        // Enforce principle of least privilege when issuing privileged API keys.
        if (!AdminRoles.CanAssignRole(principal, req.Role))
        {
            return Results.Json(
                new { error = "FORBIDDEN_ROLE", message = "Nur ein ServerAdmin darf ServerAdmin- oder ComplianceAuditor-API-Schlüssel ausstellen." },
                statusCode: StatusCodes.Status403Forbidden);
        }

        // A transactional (SendOnly) key must be bound to exactly one mail
        // address – its sender. We fail closed: no usable sender, no key.
        if (req.Role == AdminRole.User &&
            (string.IsNullOrWhiteSpace(req.SenderAddress) || !req.SenderAddress.Contains('@')))
        {
            return Results.BadRequest(new { error = "INVALID_SENDER", message = "Für einen Sende-API-Schlüssel bitte eine gültige Absenderadresse angeben." });
        }

        // Validate the sender against the tenant.
        var senderError = await PublicApiV1AdminEndpoints.CheckSenderAsync(store, principal, tenantId, req.SenderAddress, ct);
        if (senderError is not null)
            return Results.BadRequest(new { error = "INVALID_SENDER", message = senderError });

        // Validate DomainId if provided.
        if (req.DomainId is Guid did)
        {
            // ServerAdmins may bind a key to any domain; other callers must own the domain, and a
            // foreign domain is reported as not found rather than forbidden.
            if (principal.Role != AdminRole.ServerAdmin)
            {
                var dom = await store.GetDomainByIdAsync(did, ct);
                if (dom is null || dom.TenantId != tenantId) return Results.NotFound(new { error = "DOMAIN_NOT_FOUND", message = "Domain nicht gefunden." });
            }
        }

        // The email domain used for the synthetic API-key mailbox address.
        // Falls back to the sender's domain, then to "cli.local".
        var synthDomain = "cli.local";
        if (!string.IsNullOrWhiteSpace(req.SenderAddress) && req.SenderAddress.Contains('@'))
        {
            synthDomain = req.SenderAddress.Split('@').Last().Trim().ToLowerInvariant();
        }
        else if (req.DomainId is not null)
        {
            var dom = await store.GetDomainByIdAsync(req.DomainId.Value, ct);
            if (dom is not null) synthDomain = dom.Name.ToLowerInvariant();
        }

        // The API key is realised as a synthetic, INVISIBLE mailbox principal
        // created silently in the background — the admin is never asked for a mail
        // address. A given sender address is additionally registered for the key.
        var addr = !string.IsNullOrWhiteSpace(req.SenderAddress) && req.SenderAddress.Contains('@')
            ? req.SenderAddress.Trim().ToLowerInvariant()
            : null;

        // The ownership check runs before any write, so a conflict leaves no principal or key
        // behind.
        if (addr is not null)
        {
            // An address that already has an owner can never be claimed by a key.
            var owner = await store.GetAddressOwnerAsync(addr, ct);
            if (owner is not null)
            {
                return Results.Conflict(new
                {
                    error = "SENDER_IN_USE",
                    message = $"Die Absenderadresse '{addr}' ist bereits dem Konto '{owner.Name}' zugeordnet. Bitte eine eigene Adresse für den API-Key wählen.",
                });
            }
        }

        // Version 7 GUID doubles as principal Id and key id, and its N-format gives a unique
        // synthetic local part such as apikey-<32 hex>.
        var keyId = Guid.CreateVersion7();
        var syntheticLocal = $"apikey-{keyId:N}";
        var syntheticAddr = $"{syntheticLocal}@{synthDomain}";

        var label = string.IsNullOrWhiteSpace(req.Label)
            ? (req.Role == AdminRole.User ? "Transactional Send API Key" : "CLI & Management API Key")
            : req.Label.Trim();

        // Blank and null entries are dropped and duplicates collapse case-insensitively; an empty
        // list is stored as-is.
        var allowed = (req.AllowedCidrs ?? Array.Empty<string>())
            .Select(c => c?.Trim() ?? string.Empty).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        // A non-positive or missing value means no expiry; anything above 3650 days is capped at
        // 3650.
        var expires = req.ExpiresInDays is int d && d > 0 ? DateTimeOffset.UtcNow.AddDays(Math.Min(d, 3650)) : (DateTimeOffset?)null;

        // Create the synthetic, hidden principal that anchors the key.
        // IsBulkExempt waives the outbound rate limits: an API key is an automated
        // sender, and its own budget settings (daily limit below, monthly quota
        // further down) replace them.
        var apiPrincipal = new Principal
        {
            Id = keyId, // reuse the key Id so the smk_{Id}_ token finds the principal
            TenantId = tenantId,
            DomainId = req.DomainId,
            Type = PrincipalType.ApiKey,
            Role = req.Role,
            Name = syntheticAddr,
            DisplayName = label,
            PasswordPhc = null,
            OutboundDailyLimit = Math.Max(10, req.OutboundDailyLimit ?? MaxIdempotencyEntries),
            IsBulkExempt = true,
        };
        var fullToken = await IssueApiKeyAsync(store, apiPrincipal, label, allowed, expires, addr, ct);

        // Optional per-key default category applied when a client omits the category.
        if (!string.IsNullOrWhiteSpace(req.DefaultCategory))
            await txPolicy.SetApiKeyDefaultCategoryAsync(apiPrincipal.Id, req.DefaultCategory, ct);

        // Optional monthly send budget — create the quota row with an 80% warning threshold.
        long? effectiveMonthlyQuotaLimit = null;
        // The quota is written only when the streams service is registered; otherwise no quota row
        // is created and the response reports a null monthly limit.
        if (req.OutboundMonthlyLimit is > 0)
        {
            var es = http.RequestServices.GetService<EspStreamsAndIpPoolService>();
            if (es is not null)
            {
                long intended = req.OutboundMonthlyLimit.Value;

                // Enforce plan-based monthly send cap unless ServerAdmin
                if (principal.Role != AdminRole.ServerAdmin)
                {
                    // A missing plan limit leaves the requested value unchanged; a plan of 5000
                    // turns a request of 8000 into 5000.
                    var planMonth = es.GetTenantMonthlyLimit(tenantId);
                    if (planMonth is not null && intended > planMonth.Value)
                        intended = planMonth.Value;
                }

                await es.SetApiKeyMonthlyQuotaAsync(apiPrincipal.Id, tenantId, intended, warnAtPercent: 80, ct);
                effectiveMonthlyQuotaLimit = intended;
            }
        }

        // The local hot cache is rebuilt first, and other nodes are told to drop theirs only when
        // clustering is active, so the new key and sender address become usable across the
        // cluster.
        LogStepUpUsage(http, principal, "key:create", $"apiKeyId={keyId}");
        await hotCache.RefreshAsync(ct);
        if (cluster.IsClusterActive) await cluster.BroadcastInvalidationAsync("hotcache", ct);

        // The default category is read back from the policy service, so the response shows the
        // stored value rather than the raw request text.
        return Results.Ok(new { id = keyId, principalId = apiPrincipal.Id, token = fullToken, role = apiPrincipal.Role.ToString(), senderAddress = addr, defaultCategory = txPolicy.GetApiKeyDefaultCategory(apiPrincipal.Id), monthlyQuotaLimit = effectiveMonthlyQuotaLimit, allowedCidrs = allowed, expiresAtUtc = expires, label });
    }

    /// <summary>
    /// Stores a key: its hidden principal, one app password and, when given, its sender address;
    /// returns the token, which exists only in the caller's answer.
    /// </summary>
    internal static async Task<string> IssueApiKeyAsync(IMailStore store, Principal apiPrincipal, string label,
        string[] allowed, DateTimeOffset? expires, string? addr, CancellationToken ct)
    {
        // The raw key is 20 random bytes rendered as 40 lowercase hex characters; only its hash is
        // stored, so the plaintext token exists solely in this response and cannot be recovered
        // later.
        var rawKey = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(20));
        var hash = Evribex.Core.Crypto.SecretTokenHasher.HashToken(rawKey);

        // The principal must exist before the app password and address rows that reference its Id.
        await store.UpsertPrincipalAsync(apiPrincipal, ct);

        await store.InsertAppPasswordAsync(new AppPassword
        {
            PrincipalId = apiPrincipal.Id,
            Label = label,
            TokenHashHex = hash,
            AllowedCidrs = allowed,
            ExpiresAtUtc = expires,
        }, ct);

        // Register the real sender address so the system can look up the API key
        // when routing: `GetAddressOwnerAsync("sender@tenant.example")` → the synthetic principal.
        if (addr is not null)
        {
            await store.UpsertAddressAsync(new PrincipalAddress
            {
                Address = addr,
                PrincipalId = apiPrincipal.Id,
                TenantId = apiPrincipal.TenantId,
                IsPrimary = false,
                Description = label,
            }, ct);
        }

        // Token layout is smk_{32-hex key id}_{40-hex secret}; the id part must match the
        // principal Id so lookup can find the principal before hashing the secret.
        return $"smk_{apiPrincipal.Id:N}_{rawKey}";
    }

}
