using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Sieve;

namespace Evribex.Protocols.Delivery;

// devplan.md §21.12: outbound SMTP relay needs step-up before a *new* unapproved external
// recipient. Approved set = active account forward + redirect targets in any of the caller's
// active Sieve scripts — read from the scripts, not a separate table (§12.2).
public static class ExternalForwardingGuard {
    public const string ErrorCode = "EXTERNAL_FORWARDING_STEP_UP";
    public const string ProtocolRejectMessage = "New external redirect targets must be confirmed in the webmail with 2FA or a passkey (Settings > Forwarding or Rules).";

    public static IReadOnlyList<string> RedirectTargets(string? sieveSource) {
        if (string.IsNullOrWhiteSpace(sieveSource)) return Array.Empty<string>();
        try {
            return SieveEngine.CollectRedirectTargets(sieveSource);
        } catch (SieveSyntaxException) {
            return Array.Empty<string>();
        }
    }

    public static async Task<IReadOnlyList<string>> FindUnapprovedExternalTargetsAsync(
        IMailStore store, Principal principal, IEnumerable<string> targets, CancellationToken ct = default) {
        var wanted = targets.Select(t => (t ?? string.Empty).Trim().Trim('<', '>').ToLowerInvariant())
            .Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With no usable targets there is nothing to approve, so the store is never queried.
        if (wanted.Count == 0) return Array.Empty<string>();

        // Approved addresses are only trimmed, not lowercased, so lookups must ignore case to
        // match the normalised targets.
        var approved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(principal.ForwardAddress)) approved.Add(principal.ForwardAddress.Trim());
        var scripts = await store.ListSieveScriptsAsync(principal.Id, ct).ConfigureAwait(false);
        // The list call is not filtered, so only the active scripts are read here.
        foreach (var script in scripts.Where(s => s.IsActive))
            foreach (var t in RedirectTargets(script.SieveSource))
                approved.Add(t.Trim().Trim('<', '>'));

        var result = new List<string>();
        foreach (var target in wanted) {
            // An exact approved match skips the domain lookup entirely.
            if (approved.Contains(target)) continue;
            // A recipient domain the tenant hosts locally is not external mail-out: the normal
            // local-delivery path owns it (a same-tenant redirect or forward target must never be
            // rejected here as though it were relay traffic). An unknown domain stays fail-closed.
            if (await IsSameTenantAddressAsync(store, principal, target, ct).ConfigureAwait(false))
                continue;
            result.Add(target);
        }
        return result;
    }

    static async Task<bool> IsSameTenantAddressAsync(IMailStore store, Principal principal, string address, CancellationToken ct) {
        var at = address.LastIndexOf('@');
        // No '@', a leading '@' or a trailing '@' leaves no local part or domain, so the address
        // is treated as external.
        if (at <= 0 || at == address.Length - 1) return false;
        var domain = await store.GetDomainByNameAsync(address[(at + 1)..], ct).ConfigureAwait(false);
        // A domain owned by another tenant, or not found, keeps the target in the result.
        return domain != null && domain.TenantId == principal.TenantId;
    }
}
