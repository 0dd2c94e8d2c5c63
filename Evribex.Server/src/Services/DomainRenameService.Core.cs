/*
 * Renames a mail domain and moves everything addressed under it to the new name. The domain is
 * loaded, the new name is normalised and validated, and aliases and taken names are refused. Next,
 * every principal's address rows that end in "@old" are gathered, and both moved addresses and
 * moved logins are checked for collisions. Only after all checks pass are writes made, in this
 * order: the domain record, the address rows, the principals' names, forwards and list senders,
 * and then distribution-list members. Optionally the old name is finally registered as an alias of
 * the renamed domain.
 */
using System.Text.RegularExpressions;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Services;

/// <summary>
/// Renames a mail domain together with the addresses, logins, forwards and list
/// members that end in it. Collisions are checked before anything is written.
/// </summary>
public sealed partial class DomainRenameService
{
    /// <summary>Validity aligned with <see cref="DomainService"/>.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("^(?=.{4,253}$)([a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\\.)+[a-z]{2,63}$")]
    private static partial System.Text.RegularExpressions.Regex DomainNameRegex();

    private readonly IMailStore _store;

    public DomainRenameService(IMailStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Null becomes empty, so it fails the regex and is refused as INVALID_NAME; for example "
    /// Example.COM. " becomes "example.com".
    /// </summary>
    public static string NormalizeName(string name) => (name ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();

    public async Task<DomainRenameResult> RenameAsync(System.Guid domainId, string newName, bool keepOldAsAlias, System.Threading.CancellationToken ct)
    {
        var domain = await _store.GetDomainByIdAsync(domainId, ct).ConfigureAwait(false)
                     ?? throw new DomainRenameException("NOT_FOUND", "Domain nicht gefunden.");

        var oldName = domain.Name.ToLowerInvariant();
        newName = NormalizeName(newName);

        if (!DomainNameRegex().IsMatch(newName))
        {
            throw new DomainRenameException("INVALID_NAME", $"'{newName}' ist kein gültiger Domainname.");
        }
        // Both sides are lowercase here, so a change of case alone counts as the same name.
        if (newName == oldName)
        {
            throw new DomainRenameException("SAME_NAME", "Der neue Name ist identisch mit dem alten.");
        }

        // An alias has no mailboxes of its own: its addresses belong to the
        // primary, so renaming one here would only disturb the pairing.
        if (domain.PrimaryDomainId.HasValue)
        {
            throw new DomainRenameException("IS_ALIAS", "Alias-Domains lassen sich nicht umbenennen. Bitte die Alias-Domain löschen und neu anlegen.");
        }

        if (await _store.GetDomainByNameAsync(newName, ct).ConfigureAwait(false) != null)
        {
            throw new DomainRenameException("NAME_TAKEN", $"Die Domain {newName} existiert bereits.");
        }

        var oldSuffix = "@" + oldName;

        // Each principal is walked once: its name, forwarding target and list
        // sender may all reference the old domain.
        var principals = await _store.ListPrincipalsAsync(null, null, true, ct).ConfigureAwait(false);

        // Every address row under the old domain is collected first and checked
        // against collisions before anything is written.
        var addresses = new List<(PrincipalAddress Row, string Moved)>();
        foreach (var principal in principals)
        {
            var existing = await _store.ListAddressesAsync(principal.Id, ct).ConfigureAwait(false);
            foreach (var row in existing)
            {
                if (MoveAddress(row.Address, oldSuffix, newName) is { } moved)
                {
                    addresses.Add((row, moved));
                }
            }
        }

        // A moved address may already exist on the same principal; it is refused only when another
        // principal owns it.
        foreach (var (row, moved) in addresses)
        {
            var owner = await _store.GetPrincipalByAddressAsync(moved, ct).ConfigureAwait(false);
            if (owner != null && owner.Id != row.PrincipalId)
            {
                throw new DomainRenameException("ADDRESS_TAKEN", $"Die Adresse {moved} gehört bereits {owner.Name}.");
            }
        }

        // A renamed principal must not land on the login of another one;
        // refused before anything is written.
        foreach (var principal in principals)
        {
            var movedName = MoveAddress(principal.Name, oldSuffix, newName);
            // Checked against the in-memory principal list, ignoring case, so a login that already
            // uses the new domain blocks the whole rename.
            if (movedName != null && principals.Any(o => o.Id != principal.Id && o.Name.Equals(movedName, System.StringComparison.OrdinalIgnoreCase)))
            {
                throw new DomainRenameException("ADDRESS_TAKEN", $"Ein Konto mit dem Namen {movedName} existiert bereits.");
            }
        }

        // The existing record keeps its Id and only its name changes; the postmaster address is
        // moved only when it sits under the old domain, and the BIMI URLs have their
        // "/bimi/<old>/" path segment rewritten.
        await _store.UpsertDomainAsync(domain with
        {
            Name = newName,
            PostmasterAddress = MoveAddress(domain.PostmasterAddress, oldSuffix, newName) ?? domain.PostmasterAddress,
            BimiLogoUrl = MoveUrl(domain.BimiLogoUrl, oldName, newName),
            BimiAuthorityUrl = MoveUrl(domain.BimiAuthorityUrl, oldName, newName),
        }, ct).ConfigureAwait(false);

        foreach (var (row, moved) in addresses)
        {
            // The new row is written before the old one is deleted, so the principal always keeps
            // at least one form of the address.
            await _store.UpsertAddressAsync(row with { Address = moved }, ct).ConfigureAwait(false);
            await _store.DeleteAddressAsync(row.Address, ct).ConfigureAwait(false);
        }

        // membersRewritten counts lists whose members changed, not single members; list-sender
        // rewrites are written but not counted.
        int principalsRenamed = 0, membersRewritten = 0, forwardsRewritten = 0;
        foreach (var principal in principals)
        {
            var movedName = MoveAddress(principal.Name, oldSuffix, newName);
            var movedForward = MoveAddress(principal.ForwardAddress, oldSuffix, newName);
            var movedSender = MoveAddress(principal.ListSpecificSender, oldSuffix, newName);

            if (movedName != null || movedForward != null || movedSender != null)
            {
                await _store.UpsertPrincipalAsync(principal with
                {
                    Name = movedName ?? principal.Name,
                    ForwardAddress = movedForward ?? principal.ForwardAddress,
                    ListSpecificSender = movedSender ?? principal.ListSpecificSender,
                }, ct).ConfigureAwait(false);

                if (movedName != null)
                {
                    principalsRenamed++;
                }
                if (movedForward != null)
                {
                    forwardsRewritten++;
                }
            }

            if (principal.Type is PrincipalType.DistributionList)
            {
                var members = await _store.ListMembersAsync(principal.Id, ct).ConfigureAwait(false);
                if (members.Any(MovesUnder))
                {
                    // Distinct drops the duplicate that appears when a list held both "a@old" and
                    // "a@new", because both end up as "a@new".
                    await _store.SetListMembersAsync(principal.Id, members.Select(MoveOrKeep).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList(), ct).ConfigureAwait(false);
                    membersRewritten++;
                }
            }
        }

        // With "keep as alias" the old name becomes an alias of the renamed
        // domain, so logins under the old name keep working.
        if (keepOldAsAlias)
        {
            // The alias points back to the renamed domain through PrimaryDomainId, which the
            // IS_ALIAS check above relies on to refuse renaming it later.
            await _store.UpsertDomainAsync(new MailDomain
            {
                TenantId = domain.TenantId,
                Name = oldName,
                PrimaryDomainId = domain.Id,
                IsActive = true,
                PostmasterAddress = "postmaster@" + oldName,
            }, ct).ConfigureAwait(false);
        }

        // The address count is the number of rows moved across all principals, including ones
        // collected from principals that were not themselves renamed.
        return new DomainRenameResult(oldName, newName, addresses.Count, principalsRenamed, membersRewritten, forwardsRewritten, keepOldAsAlias);

        static string? MoveAddress(string? address, string oldSuffix, string newName)
        {
            if (string.IsNullOrEmpty(address) || !address.EndsWith(oldSuffix, System.StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return address[..^oldSuffix.Length].ToLowerInvariant() + "@" + newName;
        }

        static string? MoveUrl(string? url, string oldName, string newName) =>
            url?.Replace("/bimi/" + oldName + "/", "/bimi/" + newName + "/", System.StringComparison.OrdinalIgnoreCase);

        // Captures oldSuffix and newName from RenameAsync so it can be passed as a one-argument
        // predicate to Any and Select.
        bool MovesUnder(string member) => MoveAddress(member, oldSuffix, newName) != null;

        string MoveOrKeep(string member) => MoveAddress(member, oldSuffix, newName) ?? member;
    }
}
