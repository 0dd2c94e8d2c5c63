/*
 * Maps mail accounts to and from config-as-code resources of kind Account, keyed by the
 * lower-cased primary address. ExportAsync reads principals, addresses, directory profiles and
 * room settings into a JSON spec, and Normalize rewrites a spec into the same canonical shape so
 * that compared values line up. ValidateAsync collects issues without changing anything.
 * ApplyAsync and DeleteAsync then write the change through the store, throwing on the same
 * conflicts that validation reports. The soft-deleted state written by SoftDeleteAsync is why the
 * other methods treat an owner with DeletedAtUtc set as absent.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using MimeKit;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Server.Endpoints;
using Evribex.Storage;
using static Evribex.Server.Services.ConfigAsCode.Spec;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// Account — mailbox (types: user, shared, room, equipment) with role, quota, aliases,
/// forwarding, out-of-office and room settings; <c>metadata.name</c> is the primary
/// e-mail address. Secret: password (writing only — never exported). Type room/equipment
/// live on <c>RoomService</c> (spec.room).
/// </summary>
internal sealed class AccountHandler : IConfigKindHandler
{
    /// <summary>
    /// Bytes per megabyte, used both ways: an exported QuotaBytes of 5368709120 divides to quotaMb
    /// 5120, and an applied quotaMb of 2048 multiplies back to 2147483648 bytes.
    /// </summary>
    private const long Mb = 1024 * 1024;

    public string Kind => "Account";
    public string Area => "accounts";
    public int Order => 30;
    public bool Singleton => false;
    public bool Deletable => true;
    /// <summary>
    /// The password is the only secret path. Export never writes it, ApplyAsync reads it from
    /// change.Secrets, and SecretMatchesAsync compares it against the stored hash.
    /// </summary>
    public IReadOnlyCollection<string> SecretFields => ["password"];

    public string Description =>
        "Mailbox (type user, shared, room or equipment) with role, quota, aliases, forwarding, " +
        "out-of-office and room settings; metadata.name is the primary address.";

    // type room/equipment come from the principal type, shared from the directory profile.
    internal static string TypeOf(Principal p, DirectoryService? directory) => p.Type switch
    {
        PrincipalType.Room => "room",
        PrincipalType.Equipment => "equipment",
        _ => directory?.GetProfile(p.Id).Kind == "shared" ? "shared" : "user",
    };

    /// <summary>
    /// The accepted values for spec.type, checked in ValidateAsync and shown in its error message.
    /// </summary>
    internal static readonly string[] Types = ["user", "shared", "room", "equipment"];

    /// <summary>
    /// Builds one resource per user, room or equipment principal; other principal types are
    /// skipped.
    /// </summary>
    public async Task<IReadOnlyList<ConfigResource>> ExportAsync(ConfigContext ctx)
    {
        // Either service may be absent; without a directory every account exports as user with
        // hiddenFromGal false, and without a room service no room block is written.
        var directory = ctx.Find<DirectoryService>();
        var rooms = ctx.Find<RoomService>();
        var principals = await ctx.Store.ListPrincipalsAsync(null, null, false, ctx.Ct);
        var list = new List<ConfigResource>();
        // Principals of any other type are filtered out here, so they never appear in an export.
        foreach (var p in principals.Where(p => p.Type is PrincipalType.User or PrincipalType.Room or PrincipalType.Equipment))
        {
            // Addresses are listed per principal, which costs one store call for each account
            // exported.
            var addresses = await ctx.Store.ListAddressesAsync(p.Id, ctx.Ct);
            // A user principal reports "shared" only when its directory profile kind says so;
            // rooms and equipment come straight from the principal type.
            var type = TypeOf(p, directory);
            var spec = new JsonObject
            {
                ["type"] = type,
                ["displayName"] = p.DisplayName,
                ["role"] = p.Role.ToString(),
                ["active"] = p.IsActive,
                ["quotaMb"] = p.QuotaBytes / Mb,
                ["outboundDailyLimit"] = p.OutboundDailyLimit,
                ["aliases"] = SortedArray(
                    addresses.Where(a => !a.IsPrimary && !a.IsMasked && !a.Address.Equals(p.Name, StringComparison.OrdinalIgnoreCase))
                             .Select(a => a.Address.ToLowerInvariant())),
                ["forwarding"] = string.IsNullOrWhiteSpace(p.ForwardAddress) ? null : new JsonObject
                {
                    ["address"] = p.ForwardAddress.ToLowerInvariant(),
                    ["keepCopy"] = p.ForwardKeepOriginal,
                },
                ["outOfOffice"] = new JsonObject
                {
                    ["enabled"] = p.VacationEnabled,
                    ["subject"] = p.VacationSubject,
                    ["body"] = p.VacationBody,
                    ["startsAt"] = p.VacationStartsAtUtc?.ToString("O"),
                    ["endsAt"] = p.VacationExpiresAtUtc?.ToString("O"),
                },
                ["hiddenFromGal"] = directory?.GetProfile(p.Id).Hidden ?? false,
            };
            // The room block is written for both room and equipment types, and only when the room
            // service exists.
            if (type is "room" or "equipment" && rooms is not null)
            {
                var room = rooms.Get(p.Id);
                spec["room"] = new JsonObject
                {
                    ["category"] = room.Category,
                    ["identifier"] = room.Identifier,
                    ["capacity"] = room.Capacity,
                    ["building"] = room.Building,
                    ["floor"] = room.Floor,
                    ["equipment"] = SortedArray(room.Equipment),
                    ["description"] = room.Description,
                    ["autoAccept"] = room.AutoAccept,
                    ["allowConflicts"] = room.AllowConflicts,
                    ["maxDurationMinutes"] = room.MaxDurationMinutes,
                    ["bookingWindowDays"] = room.BookingWindowDays,
                    ["allowedBookers"] = room.AllowedBookers,
                };
            }
            // The name is lower-cased so that it matches the key used by ValidateAsync, ApplyAsync
            // and DeleteAsync, which all lower-case change.Name.
            list.Add(new ConfigResource
            {
                Kind = Kind,
                Name = p.Name.ToLowerInvariant(),
                Spec = spec,
            });
        }
        return list;
    }

    /// <summary>
    /// Puts a spec into the form that export produces, so an unchanged account compares equal to
    /// its exported resource.
    /// </summary>
    public void Normalize(string name, JsonObject spec)
    {
        // Aliases are normalized with the list helper; room equipment below uses lower: false, so
        // equipment names keep their case while alias addresses do not.
        NormalizeList(spec, "aliases");
        Lower(spec, "type");
        // Only the forwarding address is lower-cased; keepCopy is left as written.
        if (spec["forwarding"] is JsonObject f) Lower(f, "address");
        if (spec["room"] is JsonObject room && room["equipment"] is JsonArray)
            NormalizeList(room, "equipment", lower: false);
        // Each date is rewritten as a UTC round-trip string. A value with no offset is taken as
        // UTC, and one with +02:00 is shifted back two hours. Empty or unparsable values are left
        // untouched so that validation and apply still see them.
        if (spec["outOfOffice"] is JsonObject ooo)
            foreach (var key in new[] { "startsAt", "endsAt" })
            {
                var v = Str(ooo, key);
                if (v is { Length: > 0 } && DateTimeOffset.TryParse(v, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var ts))
                    ooo[key] = ts.ToUniversalTime().ToString("O");
            }
    }

    /// <summary>
    /// Appends problems to issues instead of throwing, and stops at the first structural failure (a
    /// delete request or a bad name) because later checks depend on a parsed domain.
    /// </summary>
    public async Task ValidateAsync(ConfigContext ctx, ConfigChange change, JsonObject m, List<ConfigIssue> issues)
    {
        var email = change.Name.ToLowerInvariant();
        // A delete is checked only for self-deletion, alias names and admin lockout; a missing
        // owner adds no issue here, although DeleteAsync throws for it.
        if (change.Action == ConfigAction.Delete)
        {
            var owner = await ctx.Store.GetAddressOwnerAsync(email, ctx.Ct);
            if (owner is not null && owner.Id == ctx.Caller.Id)
                issues.Add(ConfigIssue.Error("The account running this apply cannot be deleted by it.", Kind, change.Name));
            // The caller check above and the alias check both run; the lockout check runs only
            // when the name is the owner's primary address.
            if (owner is not null && !owner.Name.Equals(email, StringComparison.OrdinalIgnoreCase))
                issues.Add(ConfigIssue.Error($"'{email}' is an alias on '{owner.Name}', not an account primary address.", Kind, change.Name));
            else if (owner is not null && await AdminEndpoints.CheckAdminLockoutReasonAsync(
                         ctx.Store, ctx.Caller, owner, owner.Role, false, owner.Type, ctx.Ct) is { } delLock)
                issues.Add(ConfigIssue.Error(delLock.Message, Kind, change.Name));
            // Spec fields are not checked for deletes.
            return;
        }

        var at = email.LastIndexOf('@');
        // at <= 0 rejects both a name with no '@' (-1) and one starting with '@' (0) before
        // MimeKit parsing is tried.
        if (at <= 0 || !MailboxAddress.TryParse(email, out _))
        {
            issues.Add(ConfigIssue.Error("metadata.name must be the primary e-mail address.", Kind, change.Name));
            return;
        }
        // Everything after the last '@' is the domain; for a name whose '@' is at index 3, the
        // domain starts at index 4.
        var domain = email[(at + 1)..];
        var maildomain = await ctx.DomainByNameAsync(domain);
        // A domain that does not exist yet passes if a Domain resource with that name is planned
        // in the same apply. The tenant check only applies to domains that already exist.
        if (maildomain is null && !ctx.Planned.Contains(ConfigFormat.KeyOf("Domain", domain)))
            issues.Add(ConfigIssue.Error($"Domain '{domain}' does not exist and is not in the file.", Kind, change.Name));
        else if (maildomain is not null && ctx.TenantScope is { } primaryScope && maildomain.TenantId != primaryScope)
            issues.Add(ConfigIssue.Error($"Domain '{domain}' does not belong to your tenant.", Kind, change.Name));

        // A missing type means "user", the same default ApplyAsync uses.
        var type = Str(m, "type") ?? "user";
        if (!Types.Contains(type))
            issues.Add(ConfigIssue.Error($"type must be one of {string.Join(", ", Types)}.", Kind, change.Name, "type"));
        // Moving between user and shared is allowed. Crossing between the mailbox group and the
        // room/equipment group is rejected, and so is the reverse.
        if (change.Action == ConfigAction.Update && change.Current is not null)
        {
            var current = Str(change.Current, "type");
            var currentRoom = current is "room" or "equipment";
            var newRoom = type is "room" or "equipment";
            if (current is not null && currentRoom != newRoom)
                issues.Add(ConfigIssue.Error("A mailbox cannot turn into a room or equipment (or back); create a new account.",
                    Kind, change.Name, "type"));
        }
        if (!IsEnum<AdminRole>(Str(m, "role")))
            issues.Add(ConfigIssue.Error($"role must be one of {string.Join(", ", System.Enum.GetNames<AdminRole>())}.", Kind, change.Name, "role"));
        // A role is only checked against the caller's rights when it is given; an unparsable role
        // is checked as User after the error above.
        if (Str(m, "role") is { } r && !AdminRoles.CanAssignRole(ctx.Caller, Enum<AdminRole>(r, AdminRole.User)))
            issues.Add(ConfigIssue.Error("Only a server administrator can grant ServerAdmin or ComplianceAuditor.", Kind, change.Name, "role"));
        // Only a negative quota is rejected; 0 passes.
        if (Long(m, "quotaMb") is < 0)
            issues.Add(ConfigIssue.Error("quotaMb must be 0 or more.", Kind, change.Name, "quotaMb"));
        if (m["forwarding"] is JsonObject fwd && Str(fwd, "address") is { } fa && !MailboxAddress.TryParse(fa, out _))
            issues.Add(ConfigIssue.Error("forwarding.address is not an e-mail address.", Kind, change.Name, "forwarding.address"));

        // The owner is looked up again here because the delete branch above returned before this
        // point.
        var existing = await ctx.Store.GetAddressOwnerAsync(email, ctx.Ct);
        // A soft-deleted owner counts as absent, the same as in apply.
        if (existing is { DeletedAtUtc: not null }) existing = null;
        // Create must not reuse a live address. An update of an existing account gets the
        // console's lockout rules, checked with the proposed role, active flag and type.
        if (change.Action == ConfigAction.Create && existing is not null)
            issues.Add(ConfigIssue.Error($"The address already belongs to '{existing.Name}' ({existing.Type}).", Kind, change.Name));
        else if (existing is not null)
        {
            // Same lockout rules as the console for reconciled updates too.
            var pt = type switch { "room" => PrincipalType.Room, "equipment" => PrincipalType.Equipment, _ => PrincipalType.User };
            // If role is absent, the current role is checked, which matches ApplyAsync's fallback.
            var role = Enum<AdminRole>(Str(m, "role"), existing.Role);
            var reason = await AdminEndpoints.CheckAdminLockoutReasonAsync(
                ctx.Store, ctx.Caller, existing, role, Bool(m, "active") ?? true, pt, ctx.Ct);
            if (reason is { } r0) issues.Add(ConfigIssue.Error(r0.Message, Kind, change.Name));
        }
        // Each alias must parse as an address with '@', sit on a known or planned domain within
        // the caller's tenant, and not belong to another live account.
        foreach (var alias in Strings(m, "aliases"))
        {
            // A malformed alias skips the domain and ownership checks, because its domain part
            // cannot be taken.
            if (!MailboxAddress.TryParse(alias, out _) || !alias.Contains('@'))
            {
                issues.Add(ConfigIssue.Error($"Alias '{alias}' is not an e-mail address.", Kind, change.Name, "aliases"));
                continue;
            }
            // the alias domain must exist on the server and belong to your tenant
            var adomain = await ctx.DomainByNameAsync(alias[(alias.LastIndexOf('@') + 1)..]);
            if (adomain is null && !ctx.Planned.Contains(ConfigFormat.KeyOf("Domain", alias[(alias.LastIndexOf('@') + 1)..])))
                issues.Add(ConfigIssue.Error($"The domain of alias '{alias}' does not exist on this server.", Kind, change.Name, "aliases"));
            else if (ctx.TenantScope is { } scope && (await ctx.DomainByNameAsync(alias[(alias.LastIndexOf('@') + 1)..]))?.TenantId != scope)
                issues.Add(ConfigIssue.Error($"The domain of alias '{alias}' does not belong to your tenant.", Kind, change.Name, "aliases"));
            var owner = await ctx.Store.GetAddressOwnerAsync(alias, ctx.Ct);
            // An alias already on this same account, or on a soft-deleted one, is not a conflict.
            if (owner is not null && !owner.DeletedAtUtc.HasValue && !owner.Name.Equals(email, StringComparison.OrdinalIgnoreCase))
                issues.Add(ConfigIssue.Error($"Alias '{alias}' already belongs to '{owner.Name}'.", Kind, change.Name, "aliases"));
        }
    }

    /// <summary>
    /// Returns null for any path other than password. It returns false when the account is unknown
    /// or has no hash, and otherwise returns whether the value verifies against the stored PHC
    /// string.
    /// </summary>
    public async Task<bool?> SecretMatchesAsync(ConfigContext ctx, string name, string path, string value)
    {
        if (path != "password") return null;
        var p = await ctx.Store.GetPrincipalByAddressAsync(name.ToLowerInvariant(), ctx.Ct);
        var phc = p?.PasswordPhc;
        return phc is { Length: > 0 } && PasswordHasher.Verify(value, phc);
    }

    /// <summary>
    /// Creates or updates the principal and its primary address. It then reconciles aliases and,
    /// where present, the directory profile and room settings. Failures throw
    /// InvalidOperationException.
    /// </summary>
    public async Task ApplyAsync(ConfigContext ctx, ConfigChange change, JsonObject m)
    {
        var email = change.Name.ToLowerInvariant();
        var owner = await ctx.Store.GetAddressOwnerAsync(email, ctx.Ct);
        // A soft-deleted owner is treated as absent, so applying its address builds a fresh
        // principal record instead of reviving the deleted one.
        if (owner is { DeletedAtUtc: not null }) owner = null;
        if (owner is not null && !owner.Name.Equals(email, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"Address '{email}' is already assigned as an alias to account '{owner.Name}'.");
        // The domain must exist by now; a Domain resource that validation accepted as planned is
        // expected to have been applied before this.
        var domain = email[(email.LastIndexOf('@') + 1)..];
        var md = await ctx.DomainByNameAsync(domain)
                 ?? throw new InvalidOperationException($"Domain '{domain}' not found.");

        var type = Str(m, "type") ?? "user";
        var pt = type switch { "room" => PrincipalType.Room, "equipment" => PrincipalType.Equipment, _ => PrincipalType.User };
        // Role falls back to the current role, or to User for a new account; active defaults to
        // true.
        var role = Enum<AdminRole>(Str(m, "role"), owner?.Role ?? AdminRole.User);
        var active = Bool(m, "active") ?? true;
        // Safety net — the console's lockout rules also apply to config-as-code.
        if (owner is not null && await AdminEndpoints.CheckAdminLockoutReasonAsync(
                ctx.Store, ctx.Caller, owner, role, active, pt, ctx.Ct) is { } lockout)
            throw new InvalidOperationException(lockout.Message);
        // A missing outOfOffice block becomes an empty object, so omitting it turns vacation off
        // and clears subject, body and dates, unlike the room block where absent keys keep their
        // values.
        var ooo = m["outOfOffice"] as JsonObject ?? new JsonObject();
        var forwarding = m["forwarding"] as JsonObject;
        // An existing hash is kept unless a password secret is supplied. A new account without one
        // gets a hash of 18 random bytes as 36 hex characters, a password nobody is told.
        var hash = owner?.PasswordPhc;
        if (change.Secrets.TryGetValue("password", out var pw))
            hash = PasswordHasher.Hash(pw);
        else if (owner is null)
            hash = PasswordHasher.Hash(Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(18)));

        // The with-expression overwrites every listed field, so a field left out of the spec falls
        // back to the current value or a default, as each line shows. Clearing DeletedAtUtc
        // restores a record that was soft-deleted.
        var p = (owner ?? new Principal { TenantId = md.TenantId, Name = email }) with
        {
            TenantId = owner?.TenantId ?? md.TenantId,
            DomainId = owner?.DomainId ?? md.Id,
            Type = pt,
            Role = role,
            Name = email,
            DisplayName = Str(m, "displayName") ?? owner?.DisplayName ?? email[..email.IndexOf('@')],
            PasswordPhc = hash,
            IsActive = active,
            QuotaBytes = (Long(m, "quotaMb") is { } qmb) ? qmb * Mb : owner?.QuotaBytes ?? 5L * 1024 * 1024 * 1024,
            OutboundDailyLimit = Int(m, "outboundDailyLimit") ?? owner?.OutboundDailyLimit ?? 500,
            ForwardAddress = forwarding is null ? null : Str(forwarding, "address"),
            ForwardKeepOriginal = forwarding is null || (Bool(forwarding, "keepCopy") ?? true),
            VacationEnabled = Bool(ooo, "enabled") ?? false,
            VacationSubject = Str(ooo, "subject") ?? string.Empty,
            VacationBody = Str(ooo, "body") ?? string.Empty,
            VacationStartsAtUtc = DateOrNull(ooo, "startsAt"),
            VacationExpiresAtUtc = DateOrNull(ooo, "endsAt"),
            DeletedAtUtc = null,
        };
        // The principal is written before its address so that the address can refer to p.Id.
        await ctx.Store.UpsertPrincipalAsync(p, ctx.Ct);
        // The primary address is enabled or disabled together with the account.
        await ctx.Store.UpsertAddressAsync(new PrincipalAddress
        {
            // Canonical case — matches the console, sync-aliases and mobile onboarding.
            Address = email,
            PrincipalId = p.Id,
            TenantId = p.TenantId,
            IsPrimary = true,
            IsEnabled = p.IsActive,
        }, ctx.Ct);

        // A re-created account gets back the real, persistent mailboxes — otherwise it
        // would inherit the old one's data through the deterministic fallback.
        if (owner is null)
        {
            // Runs only when a new principal was built, including when it replaces a soft-deleted
            // one.
            var demoted = await PrimaryAddressRepair.DemoteOtherPrimariesAsync(ctx.Store, p, ctx.Ct);
            if (demoted > 0)
                ctx.Logger.LogWarning("Promoted {Address} to account {Principal}: demoted {Count} other primary address(es).",
                    p.Name, p.Name, demoted);
            await ctx.Store.EnsureDefaultMailboxesAsync(p.Id, ctx.Ct);
            await ctx.Store.EnsureDefaultDavCollectionsAsync(p.Id, ctx.Ct);
        }

        // Aliases are reconciled after the principal exists, so new aliases point at p.Id.
        await SyncAliasesAsync(ctx, p, Strings(m, "aliases"));

        // Directory profile: kind follows type (room/equipment are overlaid from
        // RoomService); "hiddenFromGal" is written, the rest of the profile — photo,
        // title, organization, attached collections — survives the apply.
        var directory = ctx.Find<DirectoryService>();
        if (directory is not null)
        {
            var profile = directory.GetProfile(p.Id);
            // "shared" sets the directory kind, and "room" keeps whatever kind is there. User and
            // equipment fall to the default arm, which clears a shared kind and keeps any other.
            var kind = type switch
            {
                "shared" => "shared",
                "room" => profile.Kind,
                // A demotion (another type) drops the directory type.
                _ => profile.Kind == "shared" ? null : profile.Kind,
            };
            // hiddenFromGal is optional; when it is absent the stored flag stays.
            var hidden = Bool(m, "hiddenFromGal") ?? profile.Hidden;
            // The profile is only saved when kind or hidden actually changes, so an unchanged
            // apply does not write it.
            if (profile.Kind != kind || profile.Hidden != hidden)
            {
                profile.Kind = kind;
                profile.Hidden = hidden;
                await directory.SetProfileAsync(p.Id, profile, ctx.Ct);
            }
        }
        // The room/equipment data — absent keys keep the values; the scalar settings live in RoomService.
        if (type is "room" or "equipment" && ctx.Find<RoomService>() is { } rooms)
        {
            // A missing room block is treated as empty, so every setting keeps its current value.
            // An equipment array, when present, replaces the whole list.
            var room = m["room"] as JsonObject ?? new JsonObject();
            var current = rooms.Get(p.Id);
            await rooms.SaveAsync(p.Id, new RoomSettings
            {
                Category = Str(room, "category") ?? current.Category,
                Identifier = Str(room, "identifier") ?? current.Identifier,
                Capacity = Int(room, "capacity") ?? current.Capacity,
                Building = Str(room, "building") ?? current.Building,
                Floor = Str(room, "floor") ?? current.Floor,
                Equipment = room["equipment"] is JsonArray ? Strings(room, "equipment") : current.Equipment,
                Description = Str(room, "description") ?? current.Description,
                AutoAccept = Bool(room, "autoAccept") ?? current.AutoAccept,
                AllowConflicts = Bool(room, "allowConflicts") ?? current.AllowConflicts,
                MaxDurationMinutes = Int(room, "maxDurationMinutes") ?? current.MaxDurationMinutes,
                BookingWindowDays = Int(room, "bookingWindowDays") ?? current.BookingWindowDays,
                AllowedBookers = Str(room, "allowedBookers") ?? current.AllowedBookers,
            }, ctx.Ct);
        }
        // Runs after the profile and room writes so that later directory reads see them.
        directory?.Invalidate();
    }

    /// <summary>
    /// Brings an account's aliases in line with the spec: non-primary, non-masked addresses
    /// <b>not</b> in the list are removed; new aliases are checked for a collision with
    /// another account <b>before</b> they are added.
    /// </summary>
    internal static async Task SyncAliasesAsync(ConfigContext ctx, Principal p, List<string> wanted)
    {
        // Aliases are trimmed and lower-cased. Empty entries and the account's own primary name
        // are dropped, and ordinal set comparison is correct because everything is lower case.
        var want = wanted.Select(a => a.Trim().ToLowerInvariant())
                         .Where(a => a.Length > 0 && a != p.Name.ToLowerInvariant())
                         .ToHashSet(StringComparer.Ordinal);
        var have = await ctx.Store.ListAddressesAsync(p.Id, ctx.Ct);
        // Primary and masked addresses are never removed here, whether or not they are listed.
        foreach (var extra in have.Where(a => !a.IsPrimary && !a.IsMasked
                     && !want.Contains(a.Address.ToLowerInvariant()) && !a.Address.Equals(p.Name, StringComparison.OrdinalIgnoreCase)))
            await ctx.Store.DeleteAddressAsync(extra.Address, ctx.Ct);
        // Only aliases the account does not already have are added. A collision throws at this
        // point, after the removals above and any earlier additions have been written.
        foreach (var a in want.Where(a => !have.Any(h => h.Address.Equals(a, StringComparison.OrdinalIgnoreCase))))
        {
            var taken = await ctx.Store.GetAddressOwnerAsync(a, ctx.Ct);
            if (taken is not null && taken.Id != p.Id)
                throw new InvalidOperationException($"Alias '{a}' already belongs to '{taken.Name}'.");
            await ctx.Store.UpsertAddressAsync(new PrincipalAddress
            {
                Address = a, PrincipalId = p.Id, TenantId = p.TenantId, IsPrimary = false, IsEnabled = true,
            }, ctx.Ct);
        }
    }

    /// <summary>
    /// Soft delete of a mailbox: aliases are removed, the primary address is disabled,
    /// the account is deactivated and marked deleted, its sharing grants are revoked
    /// and the directory is refreshed.
    /// </summary>
    internal static async Task SoftDeleteAsync(ConfigContext ctx, Principal p)
    {
        // The primary address is kept but disabled, so GetAddressOwnerAsync still finds the
        // soft-deleted principal. That is why validation and apply check DeletedAtUtc.
        var addresses = await ctx.Store.ListAddressesAsync(p.Id, ctx.Ct);
        foreach (var a in addresses)
            if (!a.IsPrimary) await ctx.Store.DeleteAddressAsync(a.Address, ctx.Ct);
            else await ctx.Store.UpsertAddressAsync(a with { IsEnabled = false }, ctx.Ct);
        // The principal row stays in the store, marked inactive and deleted.
        await ctx.Store.UpsertPrincipalAsync(p with { IsActive = false, DeletedAtUtc = DateTimeOffset.UtcNow }, ctx.Ct);
        // Sharing grants are only revoked when the sharing service exists.
        if (ctx.Find<SharingService>() is { } sharing)
            await sharing.RemoveGrantsOfPrincipalAsync(p.Id, ctx.Ct);
        ctx.Find<DirectoryService>()?.Invalidate();
    }

    /// <summary>
    /// Performs the same checks as the delete branch of ValidateAsync, but throws on the first one
    /// that fails and also throws when no owner exists.
    /// </summary>
    public async Task DeleteAsync(ConfigContext ctx, ConfigChange change)
    {
        var email = change.Name.ToLowerInvariant();
        var p = await ctx.Store.GetAddressOwnerAsync(email, ctx.Ct)
                ?? throw new InvalidOperationException("Account not found.");
        if (!p.Name.Equals(email, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"'{email}' is an alias on '{p.Name}', not an account primary address.");
        // Never remove the account that runs this apply — no fresh token can be issued later.
        if (p.Id == ctx.Caller.Id)
            throw new InvalidOperationException("The account running this apply cannot be deleted by it.");
        // Same lockout rules as deleting from the console.
        if (await AdminEndpoints.CheckAdminLockoutReasonAsync(
                ctx.Store, ctx.Caller, p, p.Role, false, p.Type, ctx.Ct) is { } lockout)
            throw new InvalidOperationException(lockout.Message);
        await SoftDeleteAsync(ctx, p);
    }

    /// <summary>
    /// Maps the top-level spec keys to their JSON value types. The password secret is not among
    /// them.
    /// </summary>
    public IReadOnlyDictionary<string, string> Fields { get; } = new Dictionary<string, string>
    {
        ["type"] = "string", ["displayName"] = "string", ["role"] = "string", ["active"] = "boolean",
        ["quotaMb"] = "integer", ["outboundDailyLimit"] = "integer", ["aliases"] = "array",
        ["forwarding"] = "object", ["outOfOffice"] = "object",
        ["hiddenFromGal"] = "boolean",
        ["room"] = "object",
    };

    // nullable read; missing, empty or unparsable value -> null
    internal static DateTimeOffset? DateOrNull(JsonObject o, string k) =>
        Str(o, k) is { Length: > 0 } s
        && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToUniversalTime() : null;
}
