/*
 * Synchronizes human accounts, mailing lists and vanished directory objects from an external
 * identity source into the mail store. Each public method finds the target principal through an
 * explicit principal ID or the stored identity link, and otherwise through whoever owns the
 * address. It then checks ownership, tenant, domain and license rules, and builds a fresh copy of
 * the identity link along with a list of human-readable change lines. When apply is false, nothing
 * is written to the store, the directory or the photo storage, but the same status and change list
 * are returned. The updated link copy goes back to the caller inside the ProvisionResult.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;

namespace Evribex.Server.Services.Identity;

/// <summary>Creates or updates local accounts from source data.</summary>
/// <remarks>
/// Without identity link information, matching is by name: a human account can be taken over
/// only when <see cref="ProvisioningContext.AdoptExistingByEmail"/> is on and the address belongs
/// to the tenant; a local server admin is never taken over (break-glass). Groups are an exception –
/// an existing local list at the address is taken over.
/// </remarks>
public sealed class ExternalAccountProvisioner
{
    /// <summary>
    /// Mail store used for principals, addresses, domains, list members and default mailboxes.
    /// </summary>
    private readonly IMailStore _store;
    /// <summary>
    /// Supplies the identity links by principal or by external ID, and stores photos.
    /// </summary>
    private readonly IdentitySourceService _identity;
    /// <summary>
    /// Consulted before a user account is created active or switched to active.
    /// </summary>
    private readonly ClusterLicenseService _license;
    /// <summary>
    /// Optional. When it is null, profile attributes are never compared or written, but photos are
    /// still saved.
    /// </summary>
    private readonly DirectoryService? _directory;

    public ExternalAccountProvisioner(IMailStore store, IdentitySourceService identity,
        ClusterLicenseService license, DirectoryService? directory = null)
    {
        _store = store;
        _identity = identity;
        _license = license;
        _directory = directory;
    }

    /// <summary>Synchronizes one human account or shared mailbox.</summary>
    public async Task<ProvisionResult> UpsertUserAsync(
        ProvisioningContext ctx, ExternalAccountSpec spec, bool apply,
        CancellationToken ct = default, Guid? principalId = null)
    {
        var email = spec.PrimaryEmail.Trim().ToLowerInvariant();
        // An invalid address is rejected before any lookup, so no link or principal is touched.
        if (!LdapAttributeMapper.IsAddress(email))
        {
            return new("skipped", email, null, null,
                Array.Empty<string>(), "No valid mail address.");
        }

        // Object bound to the directory: looked up by external ID, or by the given principal ID.
        var link = principalId is { } lp ? _identity.GetLink(lp)
            : _identity.FindByExternalId(ctx.SourceId, spec.ExternalId);
        // An explicit principalId wins. In that case the link is that principal's own link, which
        // may be null. Without principalId and without a link, the principal stays null and
        // address matching below takes over.
        var principal = principalId is { } p
            ? await _store.GetPrincipalByIdAsync(p, ct)
            : link is not null ? await _store.GetPrincipalByIdAsync(link.PrincipalId, ct) : null;
        if (principal?.DeletedAtUtc is not null)
        {
            principal = null; // deleted accounts are restored manually, never re-created on their own
        }
        // The break-glass check is needed here only when a principalId was passed and that
        // principal has no link. A principal reached through a link is already bound.
        if (principal is not null && principalId is not null && _identity.GetLink(principal.Id) is null
            && principal.Role == AdminRole.ServerAdmin)
        {
            return new("skipped", email, principal, null,
                Array.Empty<string>(), "Local server admin (break-glass) is never taken over.");
        }

        // Set only when an unlinked local account is taken over by its address.
        var adopts = false;
        if (principal is null)
        {
            // No bound principal, so look for any account that already holds the address.
            var owner = await _store.GetAddressOwnerAsync(email, ct);
            if (owner is not null)
            {
                var ownerLink = _identity.GetLink(owner.Id);
                // The owner is bound to a different source or external ID. The external ID is
                // compared ignoring case.
                if (ownerLink is not null && (ownerLink.SourceId != ctx.SourceId
                                              || !string.Equals(ownerLink.ExternalId, spec.ExternalId,
                                                  StringComparison.OrdinalIgnoreCase)))
                {
                    return new("conflict", email, owner, null,
                        Array.Empty<string>(), "The address belongs to an account of another identity object.");
                }
                if (owner.TenantId != ctx.TenantId)
                {
                    return new("conflict", email, owner, null,
                        Array.Empty<string>(), "The address belongs to another tenant.");
                }
                if (owner.Type != PrincipalType.User)
                {
                    return new("conflict", email, owner, null,
                        Array.Empty<string>(), $"The address belongs to a {owner.Type}.");
                }
                // An unlinked owner must hold the address as its name, not as an alias. A linked
                // owner with the same identity passes even when the address is only an alias.
                if (ownerLink is null && !owner.Name.Equals(email, StringComparison.OrdinalIgnoreCase))
                {
                    return new("conflict", email, owner, null,
                        Array.Empty<string>(), $"The address {email} is already an alias on account {owner.Name}.");
                }
                if (ownerLink is null && owner.Role == AdminRole.ServerAdmin)
                {
                    return new("skipped", email, owner, null,
                        Array.Empty<string>(), "Local server admin (break-glass) is never taken over.");
                }
                // Taking over an unlinked local account must be switched on in the context.
                if (ownerLink is null && !ctx.AdoptExistingByEmail)
                {
                    return new("conflict", email, owner, null,
                        Array.Empty<string>(), "A local account with this address exists (taking over is switched off).");
                }
                // If ownerLink is non-null here, it matches this source and external ID. The
                // account is then already bound and adopts stays false.
                principal = owner;
                adopts = ownerLink is null;
            }
        }

        // The domain must exist, belong to the context tenant, and be listed in ctx.DomainIds
        // whenever that list is non-empty.
        var domain = await ResolveDomainAsync(ctx, email, ct);
        if (domain is null)
        {
            return new("skipped", email, principal, link,
                Array.Empty<string>(), $"Domain of {email} is not hosted for this source.");
        }

        // Covers a principal found by address; with no principal at all, the lookup uses
        // Guid.Empty.
        link ??= _identity.GetLink(principal?.Id ?? Guid.Empty);
        // Keeps the stored link for conflict results and for the previously reported source
        // addresses. All edits go to a copy, so the stored instance is left as it was.
        var sourceLink = link;
        link = CopyLink(link) ?? new PrincipalIdentityLink { SourceId = ctx.SourceId, Kind = ctx.Kind };
        link.SourceId = ctx.SourceId;
        link.Kind = ctx.Kind;
        link.ExternalId = spec.ExternalId;
        link.ExternalDn = spec.Dn ?? link.ExternalDn;
        link.LoginNames = (spec.LoginNames ?? Array.Empty<string>())
            .Select(n => n.ToLowerInvariant()).Where(n => n != email).Distinct().ToList();
        // The spec attributes replace the old ones completely. Keys are case-insensitive.
        link.Attributes = new Dictionary<string, string>(spec.Attributes ?? new Dictionary<string, string>(),
            StringComparer.OrdinalIgnoreCase);
        link.SourceDisabled = !spec.Active;
        if (!string.IsNullOrWhiteSpace(spec.DisabledReason))
        {
            // The reason overwrites any disabledReason key that came in with the spec attributes.
            link.Attributes["disabledReason"] = spec.DisabledReason!;
        }
        // The object is present in the source again, so any missing state from MarkMissingAsync is
        // cleared.
        link.MissingSinceUtc = null;
        link.PendingDecision = false;
        link.LastSyncedUtc = DateTimeOffset.UtcNow;

        var wantAliases = spec.Aliases.Select(a => a.Trim().ToLowerInvariant())
            .Where(a => a != email && LdapAttributeMapper.IsAddress(a)).Distinct().ToList();

        var changes = new List<string>();
        if (principal is null)
        {
            if (spec.Active)
            {
                // Only an account created active is checked against the license; an inactive one
                // is created without a check. Item1 is the allow flag and Item3 is the message.
                var check = await _license.CheckCanProvisionMailboxAsync(null, true, PrincipalType.User, ct);
                if (!check.Item1)
                {
                    return new("skipped", email, null, null,
                        Array.Empty<string>(), $"License: {check.Item3}");
                }
            }
            // The principal is built in memory even in a dry run, and its Id is written into the
            // link before anything is stored.
            var created = new Principal
            {
                TenantId = ctx.TenantId, DomainId = domain.Id, Type = PrincipalType.User,
                Name = email, DisplayName = spec.DisplayName, Role = AdminRole.None,
                // A random, nonsensical password: password auth of a database user stays impossible.
                // Access goes through the directory bind only.
                PasswordPhc = PasswordHasher.Hash("ext-" + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N")),
                IsActive = spec.Active,
                QuotaBytes = Math.Max(1, ctx.DefaultQuotaMb) * 1024L * 1024L,
            };
            link.PrincipalId = created.Id;
            link.LinkedAtUtc = DateTimeOffset.UtcNow;
            link.SourceAddresses = new List<string> { email }.Concat(wantAliases).ToList();
            changes.Add($"create {email}");
            if (wantAliases.Count > 0)
            {
                changes.Add($"aliases: {string.Join(", ", wantAliases)}");
            }
            if (apply)
            {
                await _store.UpsertPrincipalAsync(created, ct);
                await _store.UpsertAddressAsync(new PrincipalAddress
                {
                    Address = email, PrincipalId = created.Id, TenantId = ctx.TenantId,
                    IsPrimary = true, IsEnabled = true,
                }, ct);
                // ApplyAliasesAsync leaves out aliases owned by other accounts, and the primary
                // address is put first.
                link.SourceAddresses = (await ApplyAliasesAsync(created, wantAliases, Array.Empty<string>(), ct)).Prepend(email).ToList();
                await _store.EnsureDefaultMailboxesAsync(created.Id, ct);
                // Writes the directory profile and stores the photo hash in the returned link.
                await ApplyProfileAsync(created!.Id, spec, link, ct);
            }
            // A dry run also reports "created", together with the principal that would be stored.
            return new("created", email, created, link, changes, null);
        }

        link.PrincipalId = principal.Id;
        if (adopts)
        {
            link.LinkedAtUtc = DateTimeOffset.UtcNow;
        }
        // updated starts as the same reference, and every `with` makes a new instance. This lets
        // ReferenceEquals at the apply step detect whether anything changed.
        var wantActive = spec.Active;
        var updated = principal;
        // A rename of the primary address is allowed only when the new address is free or already
        // belongs to this principal.
        if (!string.Equals(principal.Name, email, StringComparison.OrdinalIgnoreCase))
        {
            var owner = await _store.GetAddressOwnerAsync(email, ct);
            if (owner is not null && owner.Id != principal.Id)
            {
                return new("conflict", email, principal, sourceLink,
                    Array.Empty<string>(), $"New primary address {email} belongs to {owner.Name}.");
            }
            changes.Add($"primary address: {principal.Name} -> {email} (old address stays as alias)");
            updated = updated with { Name = email, DomainId = domain.Id };
        }
        // Ordinal comparison, so a change in case alone also counts as a new display name.
        if (!string.Equals(principal.DisplayName, spec.DisplayName, StringComparison.Ordinal))
        {
            changes.Add($"display name: {principal.DisplayName} -> {spec.DisplayName}");
            updated = updated with { DisplayName = spec.DisplayName };
        }
        // Enabling needs a license slot. Disabling is refused when it would leave no active human
        // ServerAdmin.
        if (principal.IsActive != wantActive)
        {
            if (wantActive)
            {
                var check = await _license.CheckCanProvisionMailboxAsync(principal, true, principal.Type, ct);
                if (!check.Item1)
                {
                    return new("skipped", email, principal, sourceLink,
                        Array.Empty<string>(), $"License: {check.Item3}");
                }
            }
            else if (await IsLastActiveHumanServerAdminAsync(principal, ct))
            {
                return new("skipped", email, principal, sourceLink,
                    Array.Empty<string>(), "Cannot disable the last active ServerAdmin.");
            }
            // For example, "disable (on leave)" when a reason was given, and plain "disable"
            // otherwise.
            changes.Add(wantActive ? "enable" : $"disable{(spec.DisabledReason is null ? "" : $" ({spec.DisabledReason})")}");
            updated = updated with { IsActive = wantActive };
        }
        // Only addresses the source reported last time are candidates for removal. Addresses added
        // by hand, and so never in SourceAddresses, are kept.
        var currentAddresses = sourceLink?.SourceAddresses ?? new List<string>();
        var current = await _store.ListAddressesAsync(principal.Id, ct);
        var currentSet = current.Select(a => a.Address.ToLowerInvariant()).ToHashSet();
        // Only aliases the principal does not already hold are added.
        var addAliases = wantAliases.Where(a => !currentSet.Contains(a)).ToList();
        // An alias is removed only if it was reported before, is neither the new primary nor the
        // current name, is no longer wanted, and still sits on this principal. For example,
        // previous [a@x, old@x], wanted [] and email a@x give removal of old@x.
        var removeAliases = currentAddresses.Where(a => a != email && a != principal.Name.ToLowerInvariant()
                                                                   && !wantAliases.Contains(a) && currentSet.Contains(a)).ToList();
        if (addAliases.Count > 0)
        {
            changes.Add($"add aliases: {string.Join(", ", addAliases)}");
        }
        if (removeAliases.Count > 0)
        {
            changes.Add($"remove aliases: {string.Join(", ", removeAliases)}");
        }
        // Always false without a directory service, so no profile change is listed then.
        if (ProfileChanged(principal.Id, spec))
        {
            changes.Add("directory attributes");
        }
        if (adopts)
        {
            // Placed first so that the takeover leads the change list.
            changes.Insert(0, "take over local account");
        }
        link.SourceAddresses = new List<string> { email }.Concat(wantAliases).ToList();

        if (apply)
        {
            if (!ReferenceEquals(updated, principal))
            {
                await _store.UpsertPrincipalAsync(updated, ct);
            }
            // Compared against the old name, so the new primary address is stored only on a
            // rename.
            if (!string.Equals(principal.Name, email, StringComparison.OrdinalIgnoreCase))
            {
                await _store.UpsertAddressAsync(new PrincipalAddress
                {
                    Address = email, PrincipalId = principal.Id, TenantId = principal.TenantId,
                    IsPrimary = true, IsEnabled = true,
                }, ct);
                // Runs after the new primary address is stored, with the renamed principal, so the
                // other primaries are demoted relative to it.
                await PrimaryAddressRepair.DemoteOtherPrimariesAsync(_store, updated, ct);
            }
            // Passes updated so that the removal guard compares against the new name and never
            // deletes it.
            var aliasResult = await ApplyAliasesAsync(updated, wantAliases, removeAliases, ct);
            link.SourceAddresses = new List<string> { email }.Concat(aliasResult).ToList();
            await ApplyProfileAsync(principal.Id, spec, link, ct);
        }
        // Status priority is adopted, then unchanged, then enabled or disabled, then updated. For
        // example, a takeover that also disables the account reports "adopted". A change in active
        // state always adds a change line, so it never ends up as "unchanged".
        return new(adopts ? "adopted"
                          : changes.Count == 0 ? "unchanged"
                          : principal.IsActive != wantActive
                              ? (wantActive ? "enabled" : "disabled")
                              : "updated",
            email, updated, link, changes, null);
    }

    /// <summary>Synchronizes a group (mailing list).</summary>
    public async Task<ProvisionResult> UpsertGroupAsync(
        ProvisioningContext ctx, ExternalGroupSpec spec, bool apply,
        CancellationToken ct = default, Guid? principalId = null)
    {
        // Same normalization as for user addresses.
        var email = spec.Email.Trim().ToLowerInvariant();
        if (!LdapAttributeMapper.IsAddress(email))
        {
            return new("skipped", email, null, null,
                Array.Empty<string>(), "Group without a valid mail address.");
        }
        // Unlike for users, the domain is checked before any principal lookup.
        var domain = await ResolveDomainAsync(ctx, email, ct);
        if (domain is null)
        {
            return new("skipped", email, null, null,
                Array.Empty<string>(), $"Domain of {email} is not hosted for this source.");
        }

        // Same resolution order as for users: an explicit principalId, otherwise the link for this
        // source and external ID.
        var link = principalId is { } lp ? _identity.GetLink(lp)
            : _identity.FindByExternalId(ctx.SourceId, spec.ExternalId);
        var group = principalId is { } p
            ? await _store.GetPrincipalByIdAsync(p, ct)
            : link is not null ? await _store.GetPrincipalByIdAsync(link.PrincipalId, ct) : null;
        // A deleted list counts as absent, which falls through to address matching or creation.
        if (group?.DeletedAtUtc is not null)
        {
            group = null;
        }
        if (group is null)
        {
            var owner = await _store.GetAddressOwnerAsync(email, ct);
            if (owner is not null)
            {
                var ownerLink = _identity.GetLink(owner.Id);
                // Takeover needs all of the following: a distribution list, the same tenant, the
                // address held as its name, and either no link or a link to this source and
                // external ID. Here the external ID is compared case-sensitively.
                if ((owner.Type is PrincipalType.DistributionList)
                    && owner.TenantId == ctx.TenantId
                    && owner.Name.Equals(email, StringComparison.OrdinalIgnoreCase)
                    && (ownerLink is null
                        || (ownerLink.SourceId == ctx.SourceId
                            && ownerLink.ExternalId == spec.ExternalId)))
                {
                    group = owner; // an existing local list or room list is taken over
                }
                else
                {
                    return new("conflict", email, owner, null,
                        Array.Empty<string>(), "The address belongs to another account or list.");
                }
            }
        }

        // Members are lowercased, deduplicated and sorted ordinally, so the SequenceEqual below
        // compares them as sets.
        var members = spec.MemberEmails.Select(m => m.ToLowerInvariant()).Distinct()
            .OrderBy(m => m, StringComparer.Ordinal).ToList();
        var sourceLink = link;
        // A brand-new link gets the current time as LinkedAtUtc; a copied link keeps its original
        // time.
        link = CopyLink(link) ?? new PrincipalIdentityLink { LinkedAtUtc = DateTimeOffset.UtcNow };
        link.SourceId = ctx.SourceId;
        link.Kind = ctx.Kind;
        link.ExternalId = spec.ExternalId;
        // Unlike for users, a missing DN overwrites the stored one with null.
        link.ExternalDn = spec.Dn;
        link.LastSyncedUtc = DateTimeOffset.UtcNow;
        link.MissingSinceUtc = null;
        link.PendingDecision = false;
        // Lists report only their primary address as a source address.
        link.SourceAddresses = new List<string> { email };

        var changes = new List<string>();
        if (group is null)
        {
            var created = new Principal
            {
                TenantId = ctx.TenantId, DomainId = domain.Id, Type = PrincipalType.DistributionList, Name = email,
                DisplayName = spec.DisplayName,
            };
            link.PrincipalId = created.Id;
            changes.Add($"create list {email} ({members.Count} members)");
            if (apply)
            {
                await _store.UpsertPrincipalAsync(created, ct);
                await _store.UpsertAddressAsync(new PrincipalAddress
                {
                    Address = email, PrincipalId = created.Id, TenantId = ctx.TenantId,
                    IsPrimary = true, IsEnabled = true,
                }, ct);
                // The full member list is written only when applying.
                await _store.SetListMembersAsync(created.Id, members, ct);
            }
            return new("created", email, created, link, changes, null);
        }

        link.PrincipalId = group.Id;
        var updated = group;
        if (!string.Equals(group.DisplayName, spec.DisplayName, StringComparison.Ordinal))
        {
            changes.Add($"display name: {group.DisplayName} -> {spec.DisplayName}");
            updated = updated with { DisplayName = spec.DisplayName };
        }
        // Any inactive list reached here is reactivated. This method never disables a list.
        if (!group.IsActive)
        {
            changes.Add("enable");
            updated = updated with { IsActive = true };
        }
        // A change of list address is allowed only when the new address is free or already belongs
        // to this list.
        if (!string.Equals(group.Name, email, StringComparison.OrdinalIgnoreCase))
        {
            var owner = await _store.GetAddressOwnerAsync(email, ct);
            if (owner is not null && owner.Id != group.Id)
            {
                return new("conflict", email, group, sourceLink,
                    Array.Empty<string>(), $"New list address {email} belongs to {owner.Name}.");
            }
            changes.Add($"address: {group.Name} -> {email}");
            updated = updated with { Name = email, DomainId = domain.Id };
        }
        // Stored members are normalized the same way, so that only real differences count.
        var currentMembers = (await _store.ListMembersAsync(group.Id, ct))
            .Select(m => m.ToLowerInvariant()).OrderBy(m => m, StringComparer.Ordinal).ToList();
        var membersChanged = !currentMembers.SequenceEqual(members);
        if (membersChanged)
        {
            // Except counts distinct entries. For example, current [a, b] and wanted [b, c] give
            // "members: +1 -1".
            var added = members.Except(currentMembers).Count();
            var removed = currentMembers.Except(members).Count();
            changes.Add($"members: +{added} -{removed}");
        }

        if (apply)
        {
            if (!ReferenceEquals(updated, group))
            {
                await _store.UpsertPrincipalAsync(updated, ct);
            }
            // The new address is stored as primary and the other primaries are demoted, in the
            // same order as for users.
            if (!string.Equals(group.Name, email, StringComparison.OrdinalIgnoreCase))
            {
                await _store.UpsertAddressAsync(new PrincipalAddress
                {
                    Address = email, PrincipalId = group.Id, TenantId = group.TenantId,
                    IsPrimary = true, IsEnabled = true,
                }, ct);
                await PrimaryAddressRepair.DemoteOtherPrimariesAsync(_store, updated, ct);
            }
            if (membersChanged)
            {
                // The member list is replaced only when it actually differs.
                await _store.SetListMembersAsync(group.Id, members, ct);
            }
        }
        // "adopted" means an existing list had no stored link before. Newly created lists have
        // already returned "created".
        var linked = sourceLink is null;
        return new(linked ? "adopted" : changes.Count == 0 ? "unchanged" : "updated",
            email, updated, link, changes, null);
    }

    /// <summary>Disables a binding that vanished from the directory, starting the grace period.</summary>
    public async Task<ProvisionResult> MarkMissingAsync(
        PrincipalIdentityLink link, int graceDays, bool apply, CancellationToken ct = default)
    {
        // A missing or deleted principal needs no handling, so it is reported as skipped.
        var principal = await _store.GetPrincipalByIdAsync(link.PrincipalId, ct);
        if (principal is null || principal.DeletedAtUtc is not null)
        {
            return new("skipped", principal?.Name ?? link.ExternalId, principal, null,
                Array.Empty<string>(), "Account already deleted.");
        }
        // Checked first. It only matters for an active, undeleted human ServerAdmin, because any
        // other principal yields false.
        if (await IsLastActiveHumanServerAdminAsync(principal, ct))
        {
            return new("skipped", principal.Name, principal, link,
                Array.Empty<string>(), "Cannot disable the last active ServerAdmin.");
        }

        var now = DateTimeOffset.UtcNow;
        // The link parameter is non-null, so the copy is too.
        var newLink = CopyLink(link)!;
        // The first call stamps the current time on the copy, and later calls keep that stamp. The
        // grace period therefore counts from the first miss, provided the caller stores the
        // returned link.
        var since = newLink.MissingSinceUtc ?? (newLink.MissingSinceUtc = now).Value;
        // Negative graceDays count as 0. For example, missing for 10 days with graceDays 7 is
        // pending; with graceDays 0 it is pending on the first call.
        var pending = since.AddDays(Math.Max(0, graceDays)) <= now;

        var changes = new List<string>();
        if (principal.IsActive)
        {
            changes.Add("disable (object no longer in the directory)");
        }
        // The message appears only on the call where pending first becomes true.
        if (pending && !link.PendingDecision)
        {
            changes.Add($"grace period of {graceDays} days over: waiting for the admin decision");
        }
        newLink.PendingDecision = pending;

        // The disable write happens only once; an account that is already inactive causes no store
        // call.
        if (apply && principal.IsActive)
        {
            await _store.UpsertPrincipalAsync(principal with { IsActive = false }, ct);
        }
        // Reports "disabled" whenever there is a change line, even if the only change is the start
        // of the pending decision.
        return new(changes.Count == 0 ? "unchanged" : "disabled",
            principal.Name, principal, newLink, changes, null);
    }

    private async Task<MailDomain?> ResolveDomainAsync(ProvisioningContext ctx, string email, CancellationToken ct)
    {
        // Callers pass addresses already checked by IsAddress. The domain part is everything after
        // the first '@'.
        var at = email.IndexOf('@');
        var domainName = email[(at + 1)..];
        var domain = await _store.GetDomainByNameAsync(domainName, ct);
        // A domain of another tenant is treated like an unknown one.
        if (domain is null || domain.TenantId != ctx.TenantId)
        {
            return null;
        }
        if (ctx.DomainIds.Count > 0 && !ctx.DomainIds.Contains(domain.Id))
        {
            return null;
        }
        return domain;
    }

    /// <summary>The directory must not remove the last server administrator.</summary>
    private async Task<bool> IsLastActiveHumanServerAdminAsync(Principal p, CancellationToken ct)
    {
        // Anything other than an active, undeleted human ServerAdmin cannot be the last one, so no
        // scan is needed.
        if (p.Type != PrincipalType.User || p.Role != AdminRole.ServerAdmin
            || !p.IsActive || p.DeletedAtUtc is not null)
        {
            return false;
        }
        // Scans the principals from ListPrincipalsAsync for any other active, undeleted human
        // ServerAdmin.
        var all = await _store.ListPrincipalsAsync(null, null, false, ct);
        return !all.Any(other => other.Id != p.Id && other.Type == PrincipalType.User
            && other.Role == AdminRole.ServerAdmin && other.IsActive && other.DeletedAtUtc is null);
    }

    /// <summary>Adds aliases not tied to another account; removes those the directory no longer reports.</summary>
    private async Task<List<string>> ApplyAliasesAsync(
        Principal p, IReadOnlyList<string> aliases, IReadOnlyList<string> remove, CancellationToken ct)
    {
        // Collects the aliases that end up on p: new ones and ones p already held. Aliases owned
        // by another account are skipped silently and left out, so they are not recorded as source
        // addresses.
        var owned = new List<string>();
        foreach (var alias in aliases)
        {
            var owner = await _store.GetAddressOwnerAsync(alias, ct);
            if (owner is not null && owner.Id != p.Id)
            {
                continue;
            }
            if (owner is null)
            {
                await _store.UpsertAddressAsync(new PrincipalAddress
                {
                    Address = alias, PrincipalId = p.Id, TenantId = p.TenantId,
                    IsPrimary = false, IsEnabled = true, Description = "Identity source",
                }, ct);
            }
            owned.Add(alias);
        }
        foreach (var alias in remove)
        {
            var owner = await _store.GetAddressOwnerAsync(alias, ct);
            // An address is deleted only if it still belongs to p and is not its primary name.
            if (owner?.Id == p.Id && !alias.Equals(p.Name, StringComparison.OrdinalIgnoreCase))
            {
                await _store.DeleteAddressAsync(alias, ct);
            }
        }
        return owned;
    }

    /// <summary>Whether the designated directory attributes differ from the values already applied.</summary>
    private bool ProfileChanged(Guid principalId, ExternalAccountSpec spec)
    {
        if (_directory is null)
        {
            return false;
        }
        var current = _directory.GetProfile(principalId);
        // Null and empty count as equal, and the comparison is ordinal. For example, Title null
        // versus "" is no change, but "cto" versus "CTO" is a change.
        return !string.Equals(current.Department ?? "", spec.Department ?? "", StringComparison.Ordinal)
            || !string.Equals(current.Phone ?? "", spec.Phone ?? "", StringComparison.Ordinal)
            || !string.Equals(current.Title ?? "", spec.Title ?? "", StringComparison.Ordinal);
    }

    private async Task ApplyProfileAsync(Guid principalId, ExternalAccountSpec spec,
        PrincipalIdentityLink link, CancellationToken ct)
    {
        // The rebuilt profile keeps Hidden and Kind and overwrites only department, phone and
        // title.
        if (_directory is not null && ProfileChanged(principalId, spec))
        {
            var current = _directory.GetProfile(principalId);
            await _directory.SetProfileAsync(principalId, new DirectoryProfile
            {
                Hidden = current.Hidden,
                Kind = current.Kind,
                Department = spec.Department,
                Phone = spec.Phone,
                Title = spec.Title,
            }, ct);
        }
        // The photo is stored only when the spec says its state is known, and the returned hash is
        // recorded in the link.
        if (spec.PhotoKnown)
        {
            link.PhotoSha256 = await _identity.SavePhotoAsync(principalId, spec.Photo, ct);
        }
    }

    /// <summary>
    /// New lists and a new dictionary are made, so edits to the copy never reach the stored link.
    /// Null in gives null out.
    /// </summary>
    private static PrincipalIdentityLink? CopyLink(PrincipalIdentityLink? l) => l is null ? null : new()
    {
        PrincipalId = l.PrincipalId, SourceId = l.SourceId, Kind = l.Kind, ExternalId = l.ExternalId,
        ExternalDn = l.ExternalDn, LoginNames = l.LoginNames.ToList(),
        SourceAddresses = l.SourceAddresses.ToList(),
        Attributes = new Dictionary<string, string>(l.Attributes, StringComparer.OrdinalIgnoreCase),
        SourceDisabled = l.SourceDisabled, PhotoSha256 = l.PhotoSha256, LinkedAtUtc = l.LinkedAtUtc,
        LastSyncedUtc = l.LastSyncedUtc, MissingSinceUtc = l.MissingSinceUtc, PendingDecision = l.PendingDecision,
    };
}
