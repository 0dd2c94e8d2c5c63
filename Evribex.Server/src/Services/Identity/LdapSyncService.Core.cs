/*
 * Schedules and runs directory synchronisation for LDAP identity sources, and also offers a
 * connection test and an account search. A hosted loop wakes every minute and, while holding a
 * cluster leader lock, runs a full or delta pass for each enabled LDAP source that is due.
 * RunAsync serialises every pass, scheduled or manual, through one semaphore. Each pass reads a
 * snapshot in one bound session. It then feeds users, mail-enabled groups and, on full passes,
 * vanished links through the provisioner, and finally commits links, contacts, the updated sync
 * status and a log entry together. Preview runs (apply false) count and report results without
 * collecting links or committing.
 */
namespace Evribex.Server.Services.Identity;

using System.Globalization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage.Caching;

/// <summary>
/// Runs the configured LDAP directory sync sources on a schedule, with one instance running
/// the schedule cluster-wide. It also tests a source's connection and looks up directory accounts.
/// </summary>
public sealed partial class LdapSyncService : BackgroundService {
    private readonly IdentitySourceService _identity;
    private readonly ExternalAccountProvisioner _provisioner;
    private readonly ILdapConnector _connector;
    private readonly DirectoryService? _directory;
    private readonly IMailStore _store;
    private readonly HotPathCache _hotCache;
    private readonly IClusterCoordinator _cluster;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<LdapSyncService> _logger;
    /// <summary>
    /// Held for the whole of each pass, so scheduled and manual runs never overlap within this
    /// process; the cluster lock in RunDueAsync only guards the schedule across instances.
    /// </summary>
    private readonly SemaphoreSlim _runLock = new(1, 1);

    public LdapSyncService(IdentitySourceService identity, ExternalAccountProvisioner provisioner, ILdapConnector connector, IMailStore store, HotPathCache hotCache, IClusterCoordinator cluster, IMailEventBus eventBus, ILogger<LdapSyncService> logger, DirectoryService? directory = null) {
        _identity = identity;
        _provisioner = provisioner;
        _connector = connector;
        _store = store;
        _hotCache = hotCache;
        _cluster = cluster;
        _eventBus = eventBus;
        _logger = logger;
        _directory = directory;
    }

    /// <summary>
    /// Lock id shared by every instance; whichever instance acquires it runs the due sources for
    /// that tick.
    /// </summary>
    public const long SyncLeaderLockId = 8555202677L;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        try {
            // The first pass starts 30 seconds after the service starts; a cancellation during
            // this wait ends the service through the outer catch.
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false);

            // The do-while runs a pass right after the start delay and then once per one-minute
            // tick; each pass only decides which sources are due.
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1)); // per-source due times come from the source config
            do {
                // A failed pass is logged and the loop continues, so one error does not stop the
                // schedule; cancellation is let through so the loop can end.
                try { await RunDueAsync(stoppingToken).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) {
                    _logger.LogWarning(ex, "Scheduled directory sync failed.");
                }
            } while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
        }
    }

    /// <summary>The full and delta schedules of the directory sources, one leader lock.</summary>
    private async Task RunDueAsync(CancellationToken ct) {
        // Only enabled sources of kind ldap with sync switched on take part; when there are none,
        // the leader lock is not requested.
        var due = _identity.ListSources()
            .Where(s => s.Enabled && s.Kind == "ldap" && s.Ldap is { SyncEnabled: true })
            .ToList();
        if (due.Count == 0) return;

        // Exactly one instance runs the schedule cluster-wide.
        await using var lease = await _cluster.TryAcquireLeaderLockAsync(SyncLeaderLockId, ct).ConfigureAwait(false);
        // Null means another instance holds the lock. The lease is disposed when this method
        // returns, after all due sources have run in turn.
        if (lease is null) return;

        // Local time, because FullSyncHour is compared against the local hour.
        var now = DateTimeOffset.Now;
        foreach (var source in due) {
            // Example with FullSyncHour 2: at 03:00 local, a last full sync from the previous
            // local day makes full true, while one from earlier today keeps it false. A source
            // that has never had a full sync, or whose last one is older than 26 hours, gets a
            // full sync at any hour.
            var status = _identity.GetSyncStatus(source.Id);
            // FullSyncHour is wall-clock local; "ran today" compares the LOCAL calendar date,
            // so a late-evening full sync is not repeated just because its UTC timestamp rolled over.
            bool full = status?.LastFullSyncUtc is null
                || (now.Hour >= source.Ldap!.FullSyncHour && status.LastFullSyncUtc.Value.ToLocalTime().Date < now.Date)
                || status.LastFullSyncUtc.Value < DateTimeOffset.UtcNow.AddHours(-26); // self-heal a skipped day
            // The later of the two timestamps, with nulls skipped, since a full pass also counts
            // as a recent read; it is null only when neither has run.
            var lastRun = new[]{ status?.LastDeltaSyncUtc, status?.LastFullSyncUtc }.Max();
            // The interval is at least five minutes: a setting of 1 acts as 5, so with the last
            // run 4 minutes ago no delta starts yet.
            var deltaDue = lastRun is null || lastRun.Value.AddMinutes(Math.Max(5, source.Ldap!.SyncIntervalMinutes)) <= DateTimeOffset.UtcNow;
            // A due full pass replaces the delta for this tick; sources run one after another,
            // each waiting on the process-wide run lock.
            if (full) await RunAsync(source.Id, full: true, apply: true, actor: "scheduler", ct).ConfigureAwait(false);
            else if (deltaDue) await RunAsync(source.Id, full: false, apply: true, actor: "scheduler", ct).ConfigureAwait(false);
        }
    }

    /// <summary>Test a configuration against the live directory — nothing is modified.</summary>
    public async Task<LdapTestResult> TestConnectionAsync(IdentitySource source, CancellationToken ct = default) {
        var s = source.Ldap;
        // A source without LDAP settings fails at once, with no server details and no warnings.
        if (s is null)
            return new(false, null, "Not an LDAP source.", null, null, null, Array.Empty<string>());
        var warnings = new List<string>();
        // Security and certificate warnings are collected, but they never fail the test on their
        // own.
        if (string.Equals(s.Security, "none", StringComparison.OrdinalIgnoreCase))
            warnings.Add("Unencrypted LDAP: passwords cross the network in clear text. Use LDAPS or StartTLS.");
        if (s.AllowUntrustedCertificate)
            warnings.Add("Certificate check is off. Import the DC certificate (or its CA) and switch the check on again.");
        // Each non-blank filter is parsed locally before connecting; the first one that fails ends
        // the test, and the message names which filter it was.
        foreach (var (name, rawFilter) in new[]{
            ("user filter", s.UserFilter), ("group filter", s.GroupFilter), ("contact filter", s.ContactFilter)}) {
            if (!string.IsNullOrWhiteSpace(rawFilter) && !LdapFilter.TryParse(rawFilter, out _, out var filterError))
                return new(false, null, $"Invalid {name}: {filterError}", null, null, null, warnings);
        }
        var bindPassword = await _identity.GetBindPasswordAsync(source, ct).ConfigureAwait(false);
        // Both a non-empty password and a bind DN are required before any network contact.
        if (bindPassword is not { Length: > 0 } || string.IsNullOrWhiteSpace(s.BindDn))
            return new(false, null, "Service account (bind DN and password) missing.", null, null, null, warnings);
        try {
            // The connector calls are synchronous, so the session work runs on a pool thread; the
            // token can stop that work only before it starts.
            return await Task.Run(() => {
                using var session = _connector.Connect(s, s.BindDn, bindPassword);
                var root = session.ReadRootDse();
                var template = LdapTemplates.Get(s.Template);
                // No delta status is passed, so the filter covers all matching accounts; the
                // counts from every search base are summed.
                var found = Bases(s).Sum(b => session.Search(b, UserFilter(s, template, null), ["cn"], 25).Count);
                if (found == 0) warnings.Add("The user filter finds no accounts below the base DN.");
                // Server type comes from vendorName; failing that, the presence of
                // highestCommittedUSN reports it as Active Directory compatible. The naming
                // context prefers defaultNamingContext over namingContexts.
                return new LdapTestResult(true, session.Server, null,
                    root?.Get("vendorName") ?? (root?.Get("highestCommittedUSN") is not null ? "Active Directory compatible" : null),
                    root?.Get("defaultNamingContext") ?? root?.Get("namingContexts"),
                    found, warnings);
            }, ct).ConfigureAwait(false);
        } catch (LdapDirectoryException ex) {
            // Only directory errors become a failed result, which keeps the warnings gathered so
            // far; other exceptions propagate.
            return new(false, null, ex.Message, null, null, null, warnings);
        }
    }

    /// <summary>Look up directory accounts by login name, mail or display name.</summary>
    public async Task<IReadOnlyList<LdapUserRecord>> FindUsersAsync(IdentitySource source, string query, CancellationToken ct = default) {
        // Unlike TestConnectionAsync, missing settings or a missing password throw instead of
        // returning a result.
        var s = source.Ldap ?? throw new LdapDirectoryException("Not an LDAP source.");
        var bindPassword = await _identity.GetBindPasswordAsync(source, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(bindPassword))
            throw new LdapDirectoryException("Service account password missing.");
        var template = LdapTemplates.Get(s.Template);
        // The trimmed query is escaped before it is placed inside the substring patterns below.
        var q = LdapFilter.Escape(query.Trim());
        // Searches the login attributes plus the mapped mail and display-name attributes and cn;
        // OfType drops unmapped nulls and Distinct removes repeats that differ only in case.
        var attributes = template.LoginAttributes
            .Concat(new[]{LdapTemplates.Attr(template, s.AttributeMap, "mail"),
                LdapTemplates.Attr(template, s.AttributeMap, "displayName"), "cn"})
            .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase);
        // Example: with attributes uid, mail and cn and the query ann, the clause is
        // (|(uid=*ann*)(mail=*ann*)(cn=*ann*)), combined by AND with the normal user filter.
        var any = "(|" + string.Concat(attributes.Select(a => $"({a}=*{q}*)")) + ")";
        return await Task.Run(() => {
            using var session = _connector.Connect(s, s.BindDn, bindPassword);
            var list = new List<LdapUserRecord>();
            foreach (var baseDn in Bases(s))
            foreach (var entry in session.Search(baseDn, LdapFilter.AndAll(UserFilter(s, template, null), any), LdapTemplates.UserAttributes(template, s.AttributeMap, syncPhotos: false), 25)) {
                var user = LdapAttributeMapper.MapUser(entry, template, s.AttributeMap, DateTimeOffset.UtcNow);
                // Entries the mapper rejects by returning null are dropped.
                if (user is not null) list.Add(user);
            }
            // Every base search gets the same 25, so several bases can together return more;
            // Take(25) caps the combined list in base order.
            return (IReadOnlyList<LdapUserRecord>)list.Take(25).ToArray();
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Run one sync and optionally apply it. Serialized process-wide.</summary>
    public async Task<LdapSyncReport> RunAsync(Guid sourceId, bool full, bool apply, string actor, CancellationToken ct = default) {
        var source = _identity.GetSource(sourceId);
        // An unknown id, a non-LDAP kind or missing settings return a failed report without taking
        // the run lock.
        if (source?.Ldap is null || source.Kind != "ldap") return Failed(sourceId, full, apply, "Unknown LDAP source.");
        // Waits for any running pass. A cancelled wait throws before the lock is held, so the
        // finally never releases a lock it did not take.
        await _runLock.WaitAsync(ct).ConfigureAwait(false);
        try { return await RunCoreAsync(source, full, apply, actor, ct).ConfigureAwait(false); }
        finally { _runLock.Release(); }
    }

    /// <summary>
    /// One pass: reads the directory, provisions users and groups (preview when
    /// <paramref name="apply"/> is false), marks links no longer in the directory on a full pass,
    /// and commits links, contacts, the delta mark and a log entry in one update.
    /// </summary>
    private async Task<LdapSyncReport> RunCoreAsync(IdentitySource source, bool full, bool apply, string actor, CancellationToken ct) {
        // The start time serves as the stored sync timestamp and as the base for durations.
        var started = DateTimeOffset.UtcNow;
        var s = source.Ldap!;
        var template = LdapTemplates.Get(s.Template);
        var previous = _identity.GetSyncStatus(source.Id);
        // A delta needs a mark from the same server; otherwise the pass reads everything.
        var delta = full ? null : previous;
        // A missing password becomes an empty string instead of stopping the pass here.
        var pw = await _identity.GetBindPasswordAsync(source, ct).ConfigureAwait(false) ?? string.Empty;
        DirectorySnapshot snapshot;
        try {
            // The whole directory read finishes before any provisioning, so a read failure leaves
            // accounts untouched.
            snapshot = ReadDirectory(source, template, pw, delta, full);
        } catch (LdapDirectoryException ex) {
            var failed = Failed(source.Id, full, apply, ex.Message);
            // Only an applied run records the failure, as a log entry with no links, no contacts
            // and no status; a preview just returns the failed report.
            if (apply)
                await _identity.CommitSyncAsync(source.Id, [], null, null, new IdentitySyncLogEntry {
                    SourceId = source.Id, TenantId = source.TenantId, StartedAtUtc = started, Mode = full ? "full" : "delta",
                    Succeeded = false, Summary = ex.Message, Actor = actor,
                    DurationMs = (DateTimeOffset.UtcNow - started).TotalMilliseconds }, ct).ConfigureAwait(false);
            return failed;
        }

        // Carries the source, tenant, domains, the adopt-by-email setting and the default quota
        // into every provisioner call.
        var ctx = new ProvisioningContext(source.Id, IdentitySourceKinds.Ldap, source.TenantId, source.DomainIds,
            s.AdoptExistingByEmail, s.DefaultQuotaMb);
        var items = new List<LdapSyncItem>();
        var links = new List<PrincipalIdentityLink>();
        int created = 0, updated = 0, disabled = 0, unchanged = 0, skipped = 0;
        // Tallies each result: created or adopted, updated or enabled, disabled, matched or
        // unchanged, and anything else as skipped. Links are kept only when applying, and report
        // items hold changes, skips and errors up to MaxReportItems.
        void Count(ProvisionResult r, string kind, string displayName) {
            switch (r.Action) {
                case "created" or "adopted": created++; break;
                case "updated" or "enabled": updated++; break;
                case "disabled": disabled++; break;
                case "matched" or "unchanged": unchanged++; break;
                default: skipped++; break;
            }
            if (r.Link is not null && apply) links.Add(r.Link);
            if (items.Count < MaxReportItems && (r.IsChange || r.Action is "skipped" or "error"))
                items.Add(new LdapSyncItem(kind, r.Action, r.Email, displayName, r.Changes, r.Message ?? string.Empty));
        }

        // Holds the external ids seen in this pass, compared ordinally; a full pass uses it to
        // find links whose ids the directory no longer returns. Groups without mail never enter
        // the set.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var u in snapshot.Users) {
            ct.ThrowIfCancellationRequested();
            seen.Add(u.ExternalId);
            // A missing primary mail is passed as an empty string; the enabled flag is the inverse
            // of the directory's disabled flag.
            var spec = new ExternalAccountSpec(u.ExternalId, u.PrimaryEmail ?? string.Empty, u.Aliases, u.DisplayName, !u.Disabled,
                u.Department, u.Phone, u.Title, u.Attributes, u.LoginNames, u.Dn, u.Photo, s.SyncPhotos, u.DisabledReason);
            Count(await _provisioner.UpsertUserAsync(ctx, spec, apply, ct).ConfigureAwait(false), "user", u.DisplayName);
        }
        // Groups are read on full passes only, so a delta pass skips this loop; groups without
        // mail are never provisioned.
        foreach (var g in snapshot.Groups.Where(g => g.Email is not null)) {
            ct.ThrowIfCancellationRequested();
            seen.Add(g.ExternalId);
            // Members come from the in-chain expansion where the directory offers it, else from the
            // member DNs and uids of the group entry.
            var memberDns = snapshot.InChainMembers.TryGetValue(g.Dn, out var chain) ? chain : g.MemberDns.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Maps user DNs to primary mails, case-insensitively, using only the users of this
            // snapshot; a member DN that is not among them yields null and is dropped.
            var byDn = snapshot.Users.Where(u => u.PrimaryEmail is not null).ToDictionary(u => u.Dn, u => u.PrimaryEmail!, StringComparer.OrdinalIgnoreCase);
            // Mails found through DNs and through uids are merged, nulls are removed and
            // case-insensitive duplicates collapse, so a user listed by both DN and uid appears
            // once.
            var members = memberDns.Select(dn => byDn.GetValueOrDefault(dn))
                .Concat(g.MemberUids.Select(uid => snapshot.EmailByUid.GetValueOrDefault(uid)))
                .Where(e => e is not null).Select(e => e!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var spec = new ExternalGroupSpec(g.ExternalId, g.Email!, g.Aliases, g.DisplayName, members, g.Dn);
            Count(await _provisioner.UpsertGroupAsync(ctx, spec, apply, ct).ConfigureAwait(false), "group", g.DisplayName);
        }
        // Only a full pass sees the whole directory, so only it can tell which links vanished.
        if (full) {
            // Every link of the source whose external id was not seen goes through
            // MarkMissingAsync with the configured grace days; each one is counted as a user in
            // the report.
            foreach (var link in _identity.LinksOfSource(source.Id).Where(l => !seen.Contains(l.ExternalId))) {
                ct.ThrowIfCancellationRequested();
                Count(await _provisioner.MarkMissingAsync(link, s.DeletedGraceDays, apply, ct).ConfigureAwait(false), "user", link.ExternalId);
            }
        }

        var duration = (DateTimeOffset.UtcNow - started).TotalMilliseconds;
        if (apply) {
            // Reuses the stored status, so fields this pass did not read keep their values.
            var status = previous ?? new LdapSyncStatus();
            // A zero USN keeps the earlier mark together with its server, so a new mark is always
            // stored with the server that produced it.
            status.HighestUsn = snapshot.HighestUsn > 0 ? snapshot.HighestUsn : status.HighestUsn;
            status.UsnServer = snapshot.HighestUsn > 0 ? snapshot.Server : status.UsnServer;
            // Null when no entry carried modifyTimestamp; in that case the previous timestamp
            // stays.
            status.LastModifyTimestamp = snapshot.MaxModifyTimestamp ?? status.LastModifyTimestamp;
            if (full) status.LastFullSyncUtc = started; else status.LastDeltaSyncUtc = started;
            status.LastError = null;
            // Links, contacts (null on delta passes), status and log entry go in one commit;
            // Messages keeps at most 100 skip and error lines.
            await _identity.CommitSyncAsync(source.Id, links, snapshot.Contacts, status, new IdentitySyncLogEntry {
                SourceId = source.Id, TenantId = source.TenantId, StartedAtUtc = started, Mode = full ? "full" : "delta",
                Succeeded = true, Actor = actor, DurationMs = duration,
                Created = created, Updated = updated, Disabled = disabled, Skipped = skipped,
                Summary = $"{snapshot.Users.Count} users, {snapshot.Groups.Count} groups: {created} created, {updated} updated, {disabled} disabled, {skipped} skipped",
                Messages = items.Where(i => i.Action is "skipped" or "error").Take(100).Select(i => $"{i.Email}: {i.Message}").ToList(),
            }, ct).ConfigureAwait(false);
            // The hot-path cache is refreshed only when something was created, updated or
            // disabled.
            if (created + updated + disabled > 0) await _hotCache.RefreshAsync(ct).ConfigureAwait(false);
        }

        // Previews get the same report, so callers can inspect counts and items without a commit.
        return new LdapSyncReport(source.Id, full ? "full" : "delta", apply, true, string.Empty, snapshot.Server,
            snapshot.Users.Count, snapshot.Groups.Count, snapshot.Contacts?.Count ?? 0,
            created, updated, disabled, unchanged, skipped, items, duration);
    }

    /// <summary>
    /// A failed report carries the error text, no server and zero for every count.
    /// </summary>
    private static LdapSyncReport Failed(Guid sourceId, bool full, bool apply, string error)
        => new(sourceId, full ? "full" : "delta", apply, false, error, null, 0, 0, 0, 0, 0, 0, 0, 0, Array.Empty<LdapSyncItem>(), 0);

    /// <summary>The directory's search bases — every configured user search base, or the base DN.</summary>
    private static IReadOnlyList<string> Bases(LdapSourceSettings s)
        => s.UserSearchBases.Where(b => !string.IsNullOrWhiteSpace(b)).ToArray() is { Length: > 0 } bases
            ? bases : new[]{s.BaseDn};

    /// <summary>Users matching the configured filter, the mail group, and the delta window.</summary>
    public static string UserFilter(LdapSourceSettings s, LdapTemplate t, LdapSyncStatus? delta)
        => LdapFilter.AndAll(
            t.UserObjectFilter,
            s.UserFilter,
            string.IsNullOrWhiteSpace(s.MailGroupDn) ? null : LdapTemplates.MemberOfFilter(t, s.MailGroupDn.Trim()),
            LdapTemplates.DeltaFilter(t, delta));

    /// <summary>
    /// What one sync reads from the directory in a single bound session.
    /// </summary>
    private sealed record DirectorySnapshot(string Server, List<LdapUserRecord> Users, List<LdapGroupRecord> Groups,
        Dictionary<string, HashSet<string>> InChainMembers, Dictionary<string, string> EmailByUid, List<ExternalContact>? Contacts,
        long HighestUsn, string? MaxModifyTimestamp);

    /// <summary>Reads everything one pass needs from the directory in a single bound session:
    /// all users and — for a full pass — groups, their in-chain members, and contacts.</summary>
    private DirectorySnapshot ReadDirectory(IdentitySource source, LdapTemplate t, string pw, LdapSyncStatus? delta, bool full) {
        var s = source.Ldap!;
        // One session serves every search below and is disposed when the snapshot is returned or a
        // search throws.
        using var session = _connector.Connect(s, s.BindDn, pw);

        // Stays 0 unless the template tracks uSNChanged and the root DSE returns a parsable
        // highestCommittedUSN. It is read before the user search, so the stored mark is no higher
        // than any change made during that search.
        var highestUsn = 0L;
        if (t.DeltaAttribute == "uSNChanged") {
            var usn = session.ReadRootDse()?.Get("highestCommittedUSN");
            if (usn is not null) long.TryParse(usn, NumberStyles.Integer, CultureInfo.InvariantCulture, out highestUsn);
        }
        var now = DateTimeOffset.UtcNow;
        var users = new List<LdapUserRecord>();
        var emailByDn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? maxModify = null;
        // Photos are requested only when the source syncs them.
        var attributes = LdapTemplates.UserAttributes(t, s.AttributeMap, syncPhotos: s.SyncPhotos);
        // On a delta pass the filter includes the delta clause built from the previous status; on
        // a full pass delta is null.
        var userFilter = UserFilter(s, t, delta);
        foreach (var baseDn in Bases(s))
        foreach (var entry in session.Search(baseDn, userFilter, attributes)) {
            var user = LdapAttributeMapper.MapUser(entry, t, s.AttributeMap, now);
            if (user is null) continue;
            if (users.Any(x => x.ExternalId == user.ExternalId)) continue; // one account even inside overlapping OUs
            users.Add(user);
            // Mails are indexed by the entry's uid for groups that list members by uid; entries
            // without a uid or a mail are not indexed.
            var uid = entry.Get("uid");
            if (uid is not null && user.PrimaryEmail is not null) emailByDn[uid] = user.PrimaryEmail;
            if (t.DeltaAttribute == "modifyTimestamp") {
                var modify = entry.Get("modifyTimestamp");
                // Ordinal maximum: null compares lowest, so the first value found becomes the
                // starting point, and afterwards the greatest string wins.
                if (modify is not null && string.CompareOrdinal(modify, maxModify) > 0) maxModify = modify;
            }
        }

        var groups = new List<LdapGroupRecord>();
        var chainGroupMembers = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase); // group dn → user dns
        List<ExternalContact>? contacts = null;
        // Groups, in-chain members and contacts are read only on full passes.
        if (full && s.SyncGroups) {
            var groupFilter = LdapFilter.AndAll(t.GroupObjectFilter, s.GroupFilter);
            // Groups are searched under BaseDn only, not under the user search bases.
            foreach (var entry in session.Search(s.BaseDn, groupFilter, LdapTemplates.GroupAttributes(t, s.AttributeMap))) {
                var group = LdapAttributeMapper.MapGroup(entry, t, s.AttributeMap);
                if (group is not null) groups.Add(group);
            }
            // Templates with in-chain support resolve membership with one user search per
            // mail-enabled group and base; RunCoreAsync uses this result instead of the group's
            // own member DNs.
            if (t.SupportsInChain) {
                foreach (var group in groups.Where(g => g.Email is not null)) {
                    var members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var baseDn in Bases(s))
                    foreach (var member in session.Search(baseDn, LdapFilter.AndAll(t.UserObjectFilter, LdapTemplates.MemberOfFilter(t, group.Dn)),
                        ["distinguishedName"]))
                        members.Add(member.DistinguishedName);
                    chainGroupMembers[group.Dn] = members;
                }
            }
        }
        if (full && s.SyncContacts) {
            // A configured contact filter replaces the template's; if both are blank, contacts
            // stay null and the commit receives none.
            var contactFilter = string.IsNullOrWhiteSpace(s.ContactFilter) ? t.ContactObjectFilter : s.ContactFilter;
            if (!string.IsNullOrWhiteSpace(contactFilter)) {
                contacts = new List<ExternalContact>();
                // targetAddress is added to the usual user attributes, with photos off.
                var attrs = LdapTemplates.UserAttributes(t, s.AttributeMap, syncPhotos: false)
                    .Append("targetAddress").ToArray();
                foreach (var entry in session.Search(s.BaseDn, LdapFilter.Normalize(contactFilter), attrs)) {
                    var contact = LdapAttributeMapper.MapContact(entry, t, s.AttributeMap, source.Id, source.TenantId);
                    if (contact is not null) contacts.Add(contact);
                }
            }
        }
        // Server is the session's server, which is the one stored alongside the USN mark.
        return new DirectorySnapshot(session.Server, users, groups, chainGroupMembers, emailByDn, contacts, highestUsn, maxModify);
    }

    /// <summary>
    /// Caps the report items kept per pass; the counts keep rising beyond it.
    /// </summary>
    public const int MaxReportItems = 1000;
}
