using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Auth;

/// <summary>
/// The ONE keying rule for an outbound-queue lock — shared by every endpoint that locks,
/// unlocks, or clears it.
///
/// If lock and clear derive their key even slightly differently, lock can create exactly the
/// state unlock cannot release. So the rule lives here, once.
/// </summary>
public static class OutboundLockScopes
{
    /// <summary>The account id of a canonical user:&lt;account-guid&gt; scope, or null.</summary>
    public static Guid? AccountIdOf(string scopeKey)
    {
        var k = (scopeKey ?? string.Empty).Trim();
        // Only the guid form counts; "user:alice@…" gives null.
        if (!k.StartsWith("user:", StringComparison.OrdinalIgnoreCase) || !Guid.TryParse(k["user:".Length..], out var id)) return null;
        return id;
    }

    /// <summary>
    /// The account this scope names, if it is a user: scope at all. tenant: and domain: scopes
    /// never resolve to an account. Deleted accounts resolve to null.
    /// </summary>
    public static async Task<Principal?> AccountOfAsync(IMailStore store, string scopeKey, CancellationToken ct)
    {
        // Unlike AccountIdOf, a null key throws here.
        var k = scopeKey.Trim();
        if (!k.StartsWith("user:", StringComparison.OrdinalIgnoreCase)) return null;

        Principal? p;
        if (AccountIdOf(k) is { } id)
        {
            p = await store.GetPrincipalByIdAsync(id, ct); // canonical: user:<account-guid>
        }
        else if (k.Length > "user:".Length && k.Contains('@'))
        {
            p = await store.GetPrincipalByAddressAsync(k["user:".Length..].ToLowerInvariant(), ct);
        }
        else return null;

        // A soft-deleted account is reported as missing, so its keys are not expanded.
        return p is { DeletedAtUtc: null } ? p : null;
    }

    /// <summary>
    /// Every key under which that account's streams are recorded: the key given, the canonical
    /// user:&lt;account-guid&gt;, the account name, and every alias address.
    /// </summary>
    public static async Task<HashSet<string>> KeysToClearAsync(IMailStore store, string scopeKey, Principal? account, CancellationToken ct)
    {
        // Without a resolved account only the literal key is cleared.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { scopeKey.Trim() };
        if (account is null) return keys;

        // The ":N" format gives 32 hex digits with no hyphens. Guid.TryParse in AccountIdOf
        // accepts this form as well.
        keys.Add($"user:{account.Id:N}");
        keys.Add("user:" + account.Name.ToLowerInvariant());
        // Each alias adds a key, so a stream recorded under any alias is cleared too.
        var addresses = await store.ListAddressesAsync(account.Id, ct);
        foreach (var addr in addresses) keys.Add("user:" + addr.Address.ToLowerInvariant());
        return keys;
    }
}
