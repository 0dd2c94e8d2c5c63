/*
 * Resolves one recipient address into local principals, external addresses to relay, or an SMTP
 * rejection line, along with flags for restricted-list traversal and report-only handling. Each
 * lookup stage is tried in order: syntax, domain, SRS bounce reversal, alias domain, tagged return
 * path, spam trap, inbound-parse discard, exact mailbox, plus addressing, catch-all, then split
 * routing. Distribution lists and tagged return paths recurse with depth + 1, so MaxRuleLoops
 * bounds every nested chain. Nested results are merged and de-duplicated before returning.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Delivery;

public sealed partial class MailDeliveryPipeline
{
    /// <inheritdoc />
    public async Task<ResolvedRecipientSet> ResolveRecipientAddressAsync(string rawRecipient,
        string envelopeFrom, int depth, CancellationToken ct)
    {
        // Once the limit is reached the address resolves to nothing with no rejection line, so a
        // list that nests into itself ends quietly instead of recursing without bound.
        if (depth >= MaxRuleLoops)
            return new ResolvedRecipientSet(
                Array.Empty<Principal>(),
                Array.Empty<string>(),
                RejectionSmtpLine: null,
                RestrictedListTraversed: false,
                ReportOnly: false);

        var bare = ExtractBareEmail(rawRecipient);
        // LastIndexOf splits at the final '@'. The check rejects a missing '@' (-1), an empty
        // local part (0) and an empty domain (index at the end).
        var atIndex = bare.LastIndexOf('@');
        if (atIndex <= 0 || atIndex == bare.Length - 1 || !IsValidEnvelopeAddress(bare))
        {
            return new ResolvedRecipientSet(
                Array.Empty<Principal>(),
                Array.Empty<string>(),
                RejectionSmtpLine: "550 5.1.3 Bad recipient address syntax",
                RestrictedListTraversed: false,
                ReportOnly: false);
        }

        var localPart = bare[..atIndex];
        var domainName = bare[(atIndex + 1)..];
        // The cache is optional. A miss, or no cache at all, falls through to the store, and
        // domainFromCache records the source so a stale cached entry can be reloaded later.
        var domain = _hotPathCache?.GetDomain(domainName);
        var domainFromCache = domain is not null;
        if (!domainFromCache)
            domain = await _mailStore.GetDomainByNameAsync(domainName, ct).ConfigureAwait(false);

        // An unknown or inactive domain is not local, so the address is returned as external
        // rather than rejected here.
        if (domain is null || !domain.IsActive)
        {
            return new ResolvedRecipientSet(
                Array.Empty<Principal>(),
                new[] { bare },
                RejectionSmtpLine: null,
                RestrictedListTraversed: false,
                ReportOnly: false);
        }

        // A bounce to a rewritten return address goes back to its original sender.
        if (localPart.StartsWith("srs0=", StringComparison.OrdinalIgnoreCase))
        {
            // A bounce address that cannot be reversed gets a permanent rejection instead of
            // falling through to a normal mailbox lookup.
            if (!_srs.TryReverseBounce(bare, out var originalSender))
                return new ResolvedRecipientSet(
                    Array.Empty<Principal>(),
                    Array.Empty<string>(),
                    RejectionSmtpLine: "550 5.1.0 Invalid or expired SRS bounce address",
                    RestrictedListTraversed: false,
                    ReportOnly: false);

            // The bounce goes to the original sender's principal if one is stored; otherwise that
            // address is returned as external.
            var originalPrincipal = await _mailStore.GetPrincipalByAddressAsync(originalSender, ct).ConfigureAwait(false);
            return originalPrincipal is not null
                ? new ResolvedRecipientSet(
                    new[] { originalPrincipal },
                    Array.Empty<string>(),
                    RejectionSmtpLine: null,
                    RestrictedListTraversed: false,
                    ReportOnly: false)
                : new ResolvedRecipientSet(
                    Array.Empty<Principal>(),
                    new[] { originalSender },
                    RejectionSmtpLine: null,
                    RestrictedListTraversed: false,
                    ReportOnly: false);
        }

        // An alias domain resolves against its active primary domain.
        if (domain.PrimaryDomainId.HasValue)
        {
            // If the primary domain is missing or inactive, resolution continues on the alias
            // domain unchanged. Otherwise only the domain is swapped, so "bob@alias" becomes
            // "bob@primary" with the same local part.
            var primary = await _mailStore.GetDomainByIdAsync(domain.PrimaryDomainId.Value, ct).ConfigureAwait(false);
            if (primary is not null && primary.IsActive)
            {
                domain = primary;
                domainName = primary.Name;
                bare = $"{localPart}@{domainName}";
            }
        }

        // A tagged return path is resolved by recursing on the bare handle. If that yields a
        // rejection or no local mailbox, the message is swallowed with the report-only flag
        // set and no SMTP error. Any external addresses from that inner result are dropped.
        if (TryStripVerpTag(localPart, out var verpHandle) && (_inboundReports?.IsReturnPath(bare) ?? false))
        {
            // The inner call uses the possibly rewritten primary domain name and counts toward the
            // depth limit.
            var innerFallback = await ResolveRecipientAddressAsync($"{verpHandle}@{domainName}", envelopeFrom, depth + 1, ct).ConfigureAwait(false);
            if (innerFallback.RejectionSmtpLine is not null || innerFallback.LocalUsers.Count == 0)
                return new ResolvedRecipientSet(
                    Array.Empty<Principal>(),
                    Array.Empty<string>(),
                    RejectionSmtpLine: null,
                    RestrictedListTraversed: false,
                    ReportOnly: true);

            // A successful inner result is passed through unchanged, including its restricted-list
            // flag.
            return innerFallback;
        }

        // A trap address is accepted with no recipients and no SMTP error, so the session sees
        // success.
        if (_spamTraps is not null && _spamTraps.IsTrapAddress(bare))
            return new ResolvedRecipientSet(
                Array.Empty<Principal>(),
                Array.Empty<string>(),
                RejectionSmtpLine: null,
                RestrictedListTraversed: false,
                ReportOnly: false);

        // The parse match is computed once. DiscardTrap drops the message now, while
        // DiscardUnknown is consulted only after every mailbox lookup has failed.
        var parseResolution = _inboundParse?.MatchRecipient(bare);
        if (parseResolution is not null && parseResolution.Mode == Evribex.Core.Abstractions.InboundParseMatchMode.DiscardTrap)
            return new ResolvedRecipientSet(
                Array.Empty<Principal>(),
                Array.Empty<string>(),
                RejectionSmtpLine: null,
                RestrictedListTraversed: false,
                ReportOnly: false);

        var active = await _mailStore.GetPrincipalByAddressAsync(bare, ct).ConfigureAwait(false);
        // The reload only affects the plus-addressing and catch-all settings used below; the
        // exact-address lookup is not retried.
        if (active is null && domainFromCache)
        {
            // A cached domain may be stale; reload it before falling back.
            var refreshed = await _mailStore.GetDomainByNameAsync(domainName, ct).ConfigureAwait(false);
            // A failed reload keeps the cached domain.
            domain = refreshed ?? domain;
        }

        if (active is null && domain.UsePlusAddressing)
        {
            // IndexOf finds the first separator, and index > 0 needs at least one character before
            // it. For example, "bob+news" with '+' gives 3 and looks up "bob@domain", while
            // "+news" gives 0 and is skipped.
            var plusIdx = localPart.IndexOf(domain.PlusAddressingChar);
            if (plusIdx > 0)
                active = await _mailStore.GetPrincipalByAddressAsync(
                    $"{localPart[..plusIdx]}@{domainName}", ct).ConfigureAwait(false);
        }

        // The catch-all is used only after both the exact and the plus-stripped lookups fail.
        if (active is null && domain.CatchAllPrincipalId.HasValue)
            active = await _mailStore.GetPrincipalByIdAsync(domain.CatchAllPrincipalId.Value, ct).ConfigureAwait(false);

        // Inactive or soft-deleted principals, including a catch-all target, are handled exactly
        // like unknown addresses.
        if (active is null || !active.IsActive || active.DeletedAtUtc.HasValue)
        {
            if (parseResolution is not null && parseResolution.Mode == Evribex.Core.Abstractions.InboundParseMatchMode.DiscardUnknown)
                return new ResolvedRecipientSet(
                    Array.Empty<Principal>(),
                    Array.Empty<string>(),
                    RejectionSmtpLine: null,
                    RestrictedListTraversed: false,
                    ReportOnly: false);

            // With no split router this is false. When the router says to relay, the unknown
            // address is forwarded as external instead of rejected.
            if (_splitRouter?.TryResolveSplitRoute(bare, null).ShouldRelayToRemote ?? false)
                return new ResolvedRecipientSet(
                    Array.Empty<Principal>(),
                    new[] { bare },
                    RejectionSmtpLine: null,
                    RestrictedListTraversed: false,
                    ReportOnly: false);

            return new ResolvedRecipientSet(
                Array.Empty<Principal>(),
                Array.Empty<string>(),
                RejectionSmtpLine: "550 5.1.1 User unknown in local recipient table",
                RestrictedListTraversed: false,
                ReportOnly: false);
        }

        // Any principal that is not a list is a single local recipient.
        if (active.Type != PrincipalType.DistributionList)
            return new ResolvedRecipientSet(
                new[] { active },
                Array.Empty<string>(),
                RejectionSmtpLine: null,
                RestrictedListTraversed: false,
                ReportOnly: false);

        var members = await _mailStore.ListMembersAsync(active.Id, ct).ConfigureAwait(false);
        var normSender = ExtractBareEmail(envelopeFrom);
        // The flag starts true for restricted modes and is ORed with each nested result, so it
        // reports a restricted list anywhere in the expansion tree.
        var restrictedAccumulator = active.ListMode is DistributionListMode.Moderated or DistributionListMode.SpecificList;

        // SpecificList admits only its configured sender, and Moderated admits only senders who
        // are themselves members. Both compare the bare envelope sender case-insensitively, and a
        // refusal rejects the whole list.
        if ((active.ListMode == DistributionListMode.SpecificList
                && !string.Equals(normSender, active.ListSpecificSender, StringComparison.OrdinalIgnoreCase))
            || (active.ListMode == DistributionListMode.Moderated
                && !members.Any(m => m.Equals(normSender, StringComparison.OrdinalIgnoreCase))))
            return new ResolvedRecipientSet(
                Array.Empty<Principal>(),
                Array.Empty<string>(),
                RejectionSmtpLine: DistributionListNotAuthorizedLine,
                RestrictedListTraversed: true,
                ReportOnly: false);

        var locals = new List<Principal>();
        var externals = new List<string>();
        foreach (var member in members)
        {
            // Skipping the list's own address avoids direct self-expansion. Longer cycles are
            // stopped only by the depth limit.
            if (member.Equals(bare, StringComparison.OrdinalIgnoreCase))
                continue;
            // A nested rejection line is discarded, so a failing member contributes nothing while
            // the other members still receive the message.
            var nested = await ResolveRecipientAddressAsync(member, envelopeFrom, depth + 1, ct).ConfigureAwait(false);
            locals.AddRange(nested.LocalUsers);
            externals.AddRange(nested.ExternalAddresses);
            restrictedAccumulator |= nested.RestrictedListTraversed;
        }

        // Overlapping lists can yield the same recipient twice, so locals are de-duplicated by Id
        // and externals case-insensitively.
        return new ResolvedRecipientSet(
            locals.DistinctBy(u => u.Id).ToArray(),
            externals.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            RejectionSmtpLine: null,
            RestrictedListTraversed: restrictedAccumulator,
            ReportOnly: false);
    }
}
