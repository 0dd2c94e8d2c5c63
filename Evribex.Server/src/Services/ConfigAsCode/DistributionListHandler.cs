/*
 * Exports, validates and applies distribution-list resources for config-as-code, each keyed by the
 * list's primary address. ExportAsync reads distribution-list and room principals from the store,
 * together with their members, aliases and directory visibility, and builds lowercased specs.
 * Normalize reshapes incoming specs so they line up with exported ones. ValidateAsync only
 * collects issues. ApplyAsync upserts the principal, its primary address, members, aliases and GAL
 * visibility, and DeleteAsync soft-deletes the list. The directory service is optional: when
 * ctx.Find returns null, hiddenFromGal exports as false and is ignored on apply.
 */
using System.Text.Json.Nodes;
using Evribex.Core.Domain;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>'DistributionList' kind: list name = its address, with members & posting policy.</summary>
internal sealed class DistributionListHandler : IConfigKindHandler
{
    /// <inheritdoc />
    public string Kind => "DistributionList";

    /// <inheritdoc />
    public string Area => "accounts";

    /// <inheritdoc />
    public int Order => 35;

    /// <inheritdoc />
    public bool Singleton => false;

    /// <inheritdoc />
    public bool Deletable => true;

    /// <inheritdoc />
    public IReadOnlyCollection<string> SecretFields => Array.Empty<string>();

    /// <inheritdoc />
    public string Description
        => "Distribution list with members, sender restriction (Public, MembersOnly, " +
           "SpecificSenderOnly) and aliases; metadata.name is its address.";

    /// <inheritdoc />
    public IReadOnlyDictionary<string, string> Fields { get; } = new Dictionary<string, string>
    {
        ["displayName"] = "string",
        ["active"] = "boolean",
        ["members"] = "array",
        ["senders"] = "string",
        ["specificSender"] = "string",
        ["aliases"] = "array",
        ["hiddenFromGal"] = "boolean",
    };

    /// <inheritdoc />
    public async Task<IReadOnlyList<ConfigResource>> ExportAsync(ConfigContext ctx)
    {
        var dir = ctx.Find<DirectoryService>();
        var principals = await ctx.Store.ListPrincipalsAsync(cancellationToken: ctx.Ct);
        var result = new List<ConfigResource>();
        // Rooms are exported under this kind alongside distribution lists; all other principal
        // types are skipped.
        foreach (var p in principals.Where(p => p.Type is PrincipalType.DistributionList or PrincipalType.Room))
        {
            var addresses = await ctx.Store.ListAddressesAsync(p.Id, ctx.Ct);
            // Aliases leave out the primary address, masked addresses and any address equal to the
            // list name, so the list's own address never appears as an alias. Members and aliases
            // are lowercased before being passed to Spec.SortedArray.
            result.Add(new ConfigResource
            {
                Kind = Kind,
                Name = p.Name.ToLowerInvariant(),
                Spec = new JsonObject
                {
                    ["displayName"] = p.DisplayName,
                    ["active"] = p.IsActive,
                    ["members"] = Spec.SortedArray(
                        (await ctx.Store.ListMembersAsync(p.Id, ctx.Ct)).Select(x => x.ToLowerInvariant())),
                    ["senders"] = p.ListMode.ToString(),
                    ["specificSender"] = p.ListSpecificSender,
                    ["aliases"] = Spec.SortedArray(addresses.Where(a => !a.IsPrimary && !a.IsMasked && !a.Address.Equals(p.Name, StringComparison.OrdinalIgnoreCase))
                        .Select(a => a.Address.ToLowerInvariant())),
                    ["hiddenFromGal"] = dir?.GetProfile(p.Id).Hidden ?? false,
                },
            });
        }
        return result;
    }

    /// <inheritdoc />
    public void Normalize(string name, JsonObject spec)
    {
        // ExportAsync emits members, aliases and addresses in lowercase, and specificSender is
        // lowercased here on the incoming side.
        Spec.NormalizeList(spec, "members", true);
        Spec.NormalizeList(spec, "aliases", true);
        Spec.Lower(spec, "specificSender");
    }

    /// <inheritdoc />
    public async Task ValidateAsync(ConfigContext ctx, ConfigChange change, JsonObject m, List<ConfigIssue> issues)
    {
        // Deletes skip validation entirely; DeleteAsync checks the owner and type itself when the
        // change is applied.
        if (change.Action == ConfigAction.Delete)
        {
            return;
        }
        var email = change.Name.ToLowerInvariant();
        // Both checks must pass. A name such as "sales" has no '@' and fails, and the method
        // returns early because no domain can be derived from it.
        if (!email.Contains('@') || !MimeKit.MailboxAddress.TryParse(email, out _))
        {
            issues.Add(ConfigIssue.Error("metadata.name must be the list address.", Kind, change.Name));
            return;
        }
        var domain = email[(email.LastIndexOf('@') + 1)..];
        var existing = await ctx.DomainByNameAsync(domain);
        // A Domain resource planned in the same file satisfies this check even if the domain does
        // not exist yet.
        if (existing is null && !ctx.Planned.Contains(ConfigFormat.KeyOf("Domain", domain)))
        {
            issues.Add(ConfigIssue.Error($"Domain '{domain}' does not exist and is not in the file.",
                Kind, change.Name));
        }
        if (!Spec.IsEnum<DistributionListMode>(Spec.Str(m, "senders")))
        {
            issues.Add(ConfigIssue.Error($"senders must be one of {string.Join(", ", Enum.GetNames<DistributionListMode>())}.",
                Kind, change.Name, "senders"));
        }
        foreach (var member in Spec.Strings(m, "members").Where(x => !MimeKit.MailboxAddress.TryParse(x, out _) || !x.Contains('@')))
        {
            issues.Add(ConfigIssue.Error($"Member '{member}' is not an e-mail address.", Kind, change.Name, "members"));
        }
        var owner = await ctx.Store.GetAddressOwnerAsync(email, ctx.Ct);
        // Only a Create is rejected when the address already has an owner; other non-delete actions
        // may target the existing list.
        if (change.Action == ConfigAction.Create && owner is not null)
        {
            issues.Add(ConfigIssue.Error($"The address already belongs to '{owner.Name}' ({owner.Type}).",
                Kind, change.Name));
        }
        foreach (var alias in Spec.Strings(m, "aliases"))
        {
            // An alias passes if nobody owns it or if the owner's name is this list's address.
            // This lets a re-applied spec keep its own aliases without errors.
            var other = await ctx.Store.GetAddressOwnerAsync(alias, ctx.Ct);
            if (other is not null && !other.Name.Equals(email, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(ConfigIssue.Error($"Alias '{alias}' already belongs to '{other.Name}'.",
                    Kind, change.Name, "aliases"));
            }
        }
    }

    /// <inheritdoc />
    public async Task ApplyAsync(ConfigContext ctx, ConfigChange change, JsonObject m)
    {
        var email = change.Name.ToLowerInvariant();
        var live = await ctx.Store.GetAddressOwnerAsync(email, ctx.Ct);
        // A soft-deleted owner is treated as absent, so a new principal is built instead of
        // reusing the deleted one.
        if (live is not null && live.DeletedAtUtc is not null)
        {
            live = null;
        }
        if (live is not null)
        {
            // Only a list or room whose name is exactly this address may be updated. An address
            // held by another principal, or only as an alias, throws here; ValidateAsync reports
            // such a conflict only for Create.
            if (live.Type is not (PrincipalType.DistributionList or PrincipalType.Room) ||
                !live.Name.Equals(email, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Address '{email}' already belongs to '{live.Name}' ({live.Type}).");
            }
        }
        var domainName = email[(email.LastIndexOf('@') + 1)..];
        var domain = await ctx.DomainByNameAsync(domainName)
            ?? throw new InvalidOperationException($"Domain '{domainName}' not found.");

        // Fallbacks: DisplayName uses the spec value, then the live value, then the local part
        // ("sales@x" gives "sales"). IsActive becomes true when "active" is absent, even for an
        // inactive list. ListMode falls back to the live mode or Public. ListSpecificSender is
        // taken from the spec as is, and DeletedAtUtc is cleared to restore a soft-deleted list.
        var p = live ?? new Principal { TenantId = domain.TenantId, Name = email, Type = PrincipalType.DistributionList };
        p = p with
        {
            DomainId = live?.DomainId ?? domain.Id,
            DisplayName = Spec.Str(m, "displayName") ?? live?.DisplayName ?? email[..email.IndexOf('@')],
            IsActive = Spec.Bool(m, "active") ?? true,
            ListMode = Spec.Enum(Spec.Str(m, "senders"), live?.ListMode ?? DistributionListMode.Public),
            ListSpecificSender = Spec.Str(m, "specificSender"),
            DeletedAtUtc = null,
        };
        // The principal is upserted before the address, members and aliases that refer to it
        // through p.Id.
        await ctx.Store.UpsertPrincipalAsync(p, ctx.Ct);
        // The primary address is enabled only while the list is active.
        await ctx.Store.UpsertAddressAsync(new PrincipalAddress
        {
            Address = email, PrincipalId = p.Id, TenantId = p.TenantId,
            IsPrimary = true, IsEnabled = p.IsActive,
        }, ctx.Ct);

        await ctx.Store.SetListMembersAsync(p.Id, Spec.Strings(m, "members"), ctx.Ct);
        await AccountHandler.SyncAliasesAsync(ctx, p, Spec.Strings(m, "aliases"));
        var dir = ctx.Find<DirectoryService>();
        // GAL visibility changes only when the spec sets hiddenFromGal and a directory service
        // exists. The profile write is skipped when the value is unchanged, but Invalidate is
        // still called.
        if (dir is not null && Spec.Bool(m, "hiddenFromGal") is { } hidden)
        {
            var profile = dir.GetProfile(p.Id);
            if (profile.Hidden != hidden)
            {
                profile.Hidden = hidden;
                await dir.SetProfileAsync(p.Id, profile, ctx.Ct);
            }
            dir.Invalidate();
        }
    }

    /// <inheritdoc />
    public async Task DeleteAsync(ConfigContext ctx, ConfigChange change)
    {
        var email = change.Name.ToLowerInvariant();
        // The owner of the address is looked up; a missing owner, a non-list owner, or an address
        // that is only an alias of the list all throw instead of deleting anything.
        var p = await ctx.Store.GetAddressOwnerAsync(email, ctx.Ct)
            ?? throw new InvalidOperationException("List not found.");
        if (p.Type is not (PrincipalType.DistributionList or PrincipalType.Room) ||
            !p.Name.Equals(email, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"'{email}' is not a distribution list primary address.");
        }
        // Removal is delegated to AccountHandler.SoftDeleteAsync.
        await AccountHandler.SoftDeleteAsync(ctx, p);
    }
}
