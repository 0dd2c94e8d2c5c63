/*
 * Validates and persists archive source settings and keeps the state that depends on them in step.
 * A create or update runs the request through ApplyAsync, then upserts the source, writes its
 * secrets and records an audit entry. A successful create, update or delete ends by refreshing the
 * journal gateway and raising Changed. EnsureMailboxAsync and SetMailboxEnabledAsync both take one
 * shared semaphore, so only one caller at a time reads the licence count and acts on it. Connector
 * calls are looked up by source kind, and their failures become short error texts or recorded sync
 * runs. Sync scheduling moves due times in the store and raises RunRequested for whichever
 * listener handles it.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Storage.Archive;
using Evribex.Core;

namespace Evribex.Server.Services.ArchiveSources;

/// <summary>
/// Administers archive sources that import mail from other systems (journal, IMAP, Microsoft 365, Google):
/// the sources themselves, their archived mailboxes, the licence allowance for archived mailboxes,
/// legal holds, connection tests, mailbox discovery and sync scheduling.
/// </summary>
public sealed class ArchiveSourceService(
    ArchiveSourceStore store, ArchiveSecretStore secrets, ArchiveIngestSink sink,
    IMailStore mail, IBlobStore blobs,
    IEnumerable<IArchiveConnector> connectors,
    IServiceProvider services, ILogger<ArchiveSourceService> logger,
    TimeProvider? time = null)
{
    /// <summary>
    /// These limits are enforced by ApplyAsync. MaxSettingsLength also caps each secret value.
    /// MaxScheduleMinutes is 7 * 24 * 60 = 10,080 minutes, and MaxRetentionDays is 100 years of 365
    /// days.
    /// </summary>
    public const int MaxNameLength = 200;
    public const int MaxSettingsLength = 65_536;
    public const int MinScheduleMinutes = 5;
    public const int MaxScheduleMinutes = 7 * 24 * 60;
    public const int MaxRetentionDays = 36_500;

    /// <summary>Well-known external id of the per-source catch-all mailbox for journal messages whose
    /// recipients belong to no archived mailbox of that source.</summary>
    public const string UnassignedExternalId = "journal:unassigned";

    /// <summary>
    /// Every timestamp written by this service comes from this clock, so a supplied TimeProvider
    /// controls all of them.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    /// <summary>
    /// When several connectors report the same Kind, the last one in enumeration order wins, where
    /// a plain ToDictionary would throw on the duplicate key.
    /// </summary>
    private readonly Dictionary<ArchiveSourceKind, IArchiveConnector> _connectors =
        connectors.GroupBy(c => c.Kind).ToDictionary(g => g.Key, g => g.Last());
    /// <summary>
    /// Count 1 makes this an async mutex around "read licence count, then create or enable a
    /// mailbox". It only serialises callers of this service instance.
    /// </summary>
    private readonly SemaphoreSlim _licenseLock = new(1, 1);

    public ArchiveSourceStore Store => store;
    public ArchiveSecretStore Secrets => secrets;
    public ArchiveIngestSink Sink => sink;
    /// <summary>
    /// Returns null when no connector is registered for the kind. TestAsync and DiscoverAsync turn
    /// that null into an error result.
    /// </summary>
    public IArchiveConnector? ConnectorFor(ArchiveSourceKind kind) => _connectors.GetValueOrDefault(kind);
    public IReadOnlyCollection<ArchiveSourceKind> RegisteredKinds => _connectors.Keys;

    public static bool TryParseKind(string? value, out ArchiveSourceKind kind)
    {
        // On any failure the out value is left at Journal, which KindOf relies on as its fallback.
        kind = ArchiveSourceKind.Journal;
        var text = (value ?? string.Empty).Trim();
        // Enum.TryParse accepts numeric text, so a leading digit is rejected up front. For
        // example, "3" fails here instead of mapping to whatever member has value 3.
        if (text.Length == 0 || char.IsDigit(text[0])) return false;
        // Both aliases map to Microsoft365 in any letter case, after trimming. For example, " M365
        // " becomes Microsoft365.
        if (text.Equals("m365", StringComparison.OrdinalIgnoreCase)
            || text.Equals("microsoft-365", StringComparison.OrdinalIgnoreCase))
        {
            kind = ArchiveSourceKind.Microsoft365;
            return true;
        }
        // Parsing ignores case, so "imap" works. IsDefined rejects numeric results that match no
        // member, such as "-1", which passes the digit check above because it starts with '-'.
        return Enum.TryParse(text, true, out kind) && Enum.IsDefined(kind);
    }

    /// <summary><c>Kind</c> is stored as text; unknown values fall back to Journal.</summary>
    public static ArchiveSourceKind KindOf(ArchiveSourceRecord s) =>
        TryParseKind(s.Kind, out var k) ? k : ArchiveSourceKind.Journal;

    /// <summary>
    /// `is &gt; 0` is false for null, zero and negative values, so all three reach the connector as
    /// null retention.
    /// </summary>
    public static ArchiveSourceInfo ToInfo(ArchiveSourceRecord s) => new(
        s.Id, s.TenantId, KindOf(s), s.Name, s.Enabled, s.SettingsJson,
        s.RetentionDays is > 0 ? s.RetentionDays : null);

    /// <summary>
    /// A fresh context is built per call, with a logger whose category ends in the parsed kind, for
    /// example "Evribex.ArchiveSources.Imap".
    /// </summary>
    public ArchiveSourceContext ContextFor(ArchiveSourceRecord s) => new(
        ToInfo(s), secrets,
        services.GetRequiredService<ILoggerFactory>().CreateLogger("Evribex.ArchiveSources." + KindOf(s)),
        _time);

    /// <summary>
    /// Copies only the identifying fields (id, source, external id, address) of the mailbox row.
    /// </summary>
    public static ArchivedMailboxRef ToRef(ArchivedMailboxRecord m) => new(m.Id, m.SourceId, m.ExternalId, m.Address);

    /// <summary>Raised after a source or mailbox change; handler failures are only logged.</summary>
    public event Action? Changed;

    /// <summary>Raised when mailboxes were scheduled for an immediate sync.</summary>
    public event Action? RunRequested;

    internal void NotifyChanged()
    {
        // A throwing subscriber cannot fail the admin operation. As with any multicast delegate,
        // handlers after the one that threw are not invoked.
        try { Changed?.Invoke(); }
        catch (Exception ex) { logger.LogWarning(ex, "Archive source change handler failed."); }
    }

    /// <summary>
    /// Refreshes the journal ingest gateway right away (its background loop retries on failure), then
    /// raises <see cref="Changed"/>.
    /// </summary>
    private async Task NotifyChangedAsync(CancellationToken ct)
    {
        // The gateway is optional. Without it, only Changed is raised. Cancellation is not caught
        // and still propagates to the caller.
        if (services.GetService<JournalIngestGateway>() is { } gateway)
        {
            try { await gateway.RefreshAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Immediate JournalIngestGateway refresh failed; background loop will retry.");
            }
        }
        NotifyChanged();
    }

    // -------------------------------------------------------------- governance

    public async Task<ArchiveLicenseStatus> GetLicenseStatusAsync(CancellationToken ct)
    {
        // The store's count of licensed mailboxes is narrowed to int for the status record.
        var used = (int)await store.CountLicensedMailboxesAsync(ct).ConfigureAwait(false);
        return new ArchiveLicenseStatus(used, await AllowedAsync(ct).ConfigureAwait(false), 10);
    }

    /// <summary>
    /// Returns the licence snapshot's allowance. It returns 10, the free allowance named in the log
    /// text, when no LicenseFeatureGate is registered or reading its state throws anything other
    /// than cancellation.
    /// </summary>
    private async Task<int> AllowedAsync(CancellationToken ct)
    {
        try
        {
            if (services.GetService<LicenseFeatureGate>() is { } gate)
            {
                var state = await gate.GetStateAsync(ct).ConfigureAwait(false);
                return state.Snapshot.ArchivedMailboxesAllowed;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Licence state unavailable; archived mailboxes limited to the free allowance.");
        }
        return 10;
    }

    /// <summary>
    /// Builds the German limit text shown to the user from the status's Used and Allowed counts.
    /// </summary>
    public static string LicenseLimitMessage(ArchiveLicenseStatus s) =>
        $"Das Lizenzkontingent für archivierte Postfächer ist erreicht ({s.Used} von {s.Allowed} aktiv). "
        + "Weitere archivierte Postfächer können mit einer Business- oder Enterprise-Lizenz für die gewünschte "
        + "Anzahl aktiviert werden (Admin > Lizenz & Cluster).";

    // -------------------------------------------------------------- CRUD

    public async Task<ArchiveResult<ArchiveSourceRecord>> CreateAsync(
        Principal actor, ArchiveSourceUpsertRequest req, CancellationToken ct)
    {
        // A missing or unparseable kind fails here, because TryParseKind rejects null and empty
        // text.
        if (!TryParseKind(req.Kind, out var kind))
            return ArchiveResult<ArchiveSourceRecord>.Fail(400, "INVALID_KIND", "Kind must be Journal, Imap, Microsoft365 or Google.");
        // Only a server admin may target another tenant through req.TenantId. A null or empty Guid
        // falls back to the actor's own tenant, and CanActOnTenant is still checked afterwards.
        var tenant = actor.Role == AdminRole.ServerAdmin && req.TenantId is { } t && t != Guid.Empty
            ? t : actor.TenantId;
        if (!AdminRoles.CanActOnTenant(actor, tenant))
            return ArchiveResult<ArchiveSourceRecord>.Fail(403, "FORBIDDEN", "The source belongs to another tenant.");
        var tenantRow = await mail.GetTenantByIdAsync(tenant, ct).ConfigureAwait(false);
        if (tenantRow is null)
            return ArchiveResult<ArchiveSourceRecord>.Fail(404, "TENANT_NOT_FOUND", "Tenant not found.");

        // These are defaults that ApplyAsync may overwrite from the request. The empty Name is a
        // placeholder, because ApplyAsync requires a name whenever isNew is true.
        var source = new ArchiveSourceRecord
        {
            TenantId = tenant,
            Kind = kind.ToString(),
            Name = string.Empty,
            Enabled = false,
            AutoDiscover = kind == ArchiveSourceKind.Journal,
            LockMode = BlobLockMode.Compliance,
            CreatedAtUtc = _time.GetUtcNow(),
        };
        // All validation happens before any write, so a rejected request stores nothing.
        var apply = await ApplyAsync(actor, source, req, isNew: true, ct).ConfigureAwait(false);
        if (!apply.Ok) return apply;

        // Secrets and the journal catch-all mailbox are written after the source row and keyed by
        // its id. If one of those later writes throws, the source row stays stored without them.
        await store.UpsertSourceAsync(source, ct).ConfigureAwait(false);
        await SaveSecretsAsync(source.Id, req.Secrets, ct).ConfigureAwait(false);
        // EnsureUnassignedMailboxAsync takes its address from the JournalAddress that ApplyAsync
        // has just normalised.
        if (kind == ArchiveSourceKind.Journal)
            await EnsureUnassignedMailboxAsync(source, ct).ConfigureAwait(false);
        // The audit detail lists settings only; secret values are never included.
        Audit(actor, "ArchiveSource.Create", source,
            $"kind={source.Kind}, name={source.Name}, enabled={source.Enabled}, retention={source.RetentionDays}, lock={source.LockMode}, legalHold={source.LegalHold}");
        await NotifyChangedAsync(ct).ConfigureAwait(false);
        return new ArchiveResult<ArchiveSourceRecord>(source);
    }

    public async Task<ArchiveResult<ArchiveSourceRecord>> UpdateAsync(
        Principal actor, Guid id, ArchiveSourceUpsertRequest req, CancellationToken ct)
    {
        var source = await store.GetSourceAsync(id, ct).ConfigureAwait(false);
        // A missing source and a source of a foreign tenant get the same 404, so the response does
        // not tell the two apart.
        if (source is null || !AdminRoles.CanActOnTenant(actor, source.TenantId))
            return ArchiveResult<ArchiveSourceRecord>.Fail(404, "NOT_FOUND", "Archive source not found.");
        // Kind may be omitted. If it is given, it must parse and equal the stored kind;
        // unparseable text also yields KIND_IMMUTABLE.
        if (req.Kind is not null && (!TryParseKind(req.Kind, out var k) || k != KindOf(source)))
            return ArchiveResult<ArchiveSourceRecord>.Fail(400, "KIND_IMMUTABLE", "The kind of a source cannot be changed.");
        // Captured before ApplyAsync mutates the record, so the off-to-on transition of the hold
        // can be detected.
        var holdBefore = source.LegalHold;
        var apply = await ApplyAsync(actor, source, req, isNew: false, ct).ConfigureAwait(false);
        if (!apply.Ok) return apply;

        await store.UpsertSourceAsync(source, ct).ConfigureAwait(false);
        await SaveSecretsAsync(source.Id, req.Secrets, ct).ConfigureAwait(false);
        // Turning the hold on marks everything this source has already archived.
        var appliedHold = 0;
        // Only the off-to-on transition touches blobs. Turning the hold off changes only the flag,
        // and objects already held are left as they are.
        if (source.LegalHold && !holdBefore)
            appliedHold = await ApplyLegalHoldAsync(source, ct).ConfigureAwait(false);
        Audit(actor, "ArchiveSource.Update", source,
            $"enabled={source.Enabled}, retention={source.RetentionDays}, lock={source.LockMode}, legalHold={source.LegalHold}"
            + (appliedHold > 0 ? $", legal hold set on {appliedHold} archived objects" : string.Empty)
            + (req.Secrets is { Count: > 0 } ? ", secrets changed: " + string.Join(' ', req.Secrets.Keys) : string.Empty));
        await NotifyChangedAsync(ct).ConfigureAwait(false);
        return new ArchiveResult<ArchiveSourceRecord>(source);
    }

    /// <summary>Deletes a source that has no archived messages. The principals of its archived mailboxes are
    /// deactivated and marked deleted.</summary>
    public async Task<ArchiveResult<bool>> DeleteAsync(Principal actor, Guid id, CancellationToken ct)
    {
        var source = await store.GetSourceAsync(id, ct).ConfigureAwait(false);
        if (source is null || !AdminRoles.CanActOnTenant(actor, source.TenantId))
            return ArchiveResult<bool>.Fail(404, "NOT_FOUND", "Archive source not found.");
        // Any archived item blocks deletion with 409, and nothing is changed in that case.
        if (await store.CountItemsAsync(id, ct).ConfigureAwait(false) > 0)
            return ArchiveResult<bool>.Fail(409, "SOURCE_HAS_ARCHIVE",
                "This source has archived messages. Archived mail stays under retention: disable the source instead of deleting it.");
        // Each mailbox principal that still exists is soft-deleted: deactivated and stamped with
        // DeletedAtUtc, not removed. Mailboxes without a principal, or whose principal is gone,
        // are skipped.
        foreach (var mailbox in await store.ListMailboxesAsync(id, null, ct).ConfigureAwait(false))
        {
            if (mailbox.PrincipalId is { } principalId
                && await mail.GetPrincipalByIdAsync(principalId, ct).ConfigureAwait(false) is { } principal)
                await mail.UpsertPrincipalAsync(principal with { IsActive = false, DeletedAtUtc = _time.GetUtcNow() }, ct).ConfigureAwait(false);
        }
        await store.DeleteSourceAsync(id, ct).ConfigureAwait(false);
        Audit(actor, "ArchiveSource.Delete", source, $"kind={source.Kind}, name={source.Name}");
        await NotifyChangedAsync(ct).ConfigureAwait(false);
        return new ArchiveResult<bool>(true);
    }

    private async Task SaveSecretsAsync(Guid sourceId, Dictionary<string, string>? values, CancellationToken ct)
    {
        // A null dictionary leaves stored secrets untouched. Names are trimmed the same way
        // ApplyAsync validated them.
        if (values is null) return;
        foreach (var (name, value) in values)
            await secrets.SetSecretAsync(sourceId, name.Trim(), value, ct).ConfigureAwait(false);
    }

    /// <summary>Fills the source from the request. <paramref name="source"/> must already carry its persistent
    /// identity (id, tenant, kind, created-at) - technical fields (cursor, stats, last error) stay untouched.</summary>
    private async Task<ArchiveResult<ArchiveSourceRecord>> ApplyAsync(
        Principal actor, ArchiveSourceRecord source, ArchiveSourceUpsertRequest req, bool isNew, CancellationToken ct)
    {
        // The kind always comes from the stored record, never from the request.
        var kind = KindOf(source);
        // A name is required on create even when the request omits it. On update, a null name
        // keeps the old one. For example, "  Ex  " is stored as "Ex".
        if (req.Name is not null || isNew)
        {
            var name = (req.Name ?? string.Empty).Trim();
            if (name.Length == 0)
                return Fail("NAME_REQUIRED", "A source needs a name.");
            if (name.Length > MaxNameLength)
                return Fail("NAME_TOO_LONG", $"The name may have at most {MaxNameLength} characters.");
            source.Name = name;
        }
        if (req.RetentionDays is { } retention)
        {
            // Zero clears the retention: 0 becomes null, 365 is kept, and -1 or 36,501 are
            // rejected.
            if (retention is < 0 or > MaxRetentionDays)
                return Fail("INVALID_RETENTION", $"Retention must be between 0 and {MaxRetentionDays} days.");
            source.RetentionDays = retention == 0 ? null : retention;
        }
        if (req.LockMode is not null)
        {
            // A digit must not pass for a valid enum ('2' would convert to 2 = Compliance).
            if (!Enum.TryParse(req.LockMode, true, out BlobLockMode mode) || !Enum.IsDefined(mode) || char.IsDigit(req.LockMode.Trim().FirstOrDefault()))
                return Fail("INVALID_LOCK_MODE", "Lock mode must be Normal, Governance or Compliance.");
            source.LockMode = mode;
        }
        // A null LegalHold in the request leaves the current flag unchanged.
        if (req.LegalHold is { } hold) source.LegalHold = hold;
        if (req.ScheduleMinutes is { } minutes)
        {
            // Both bounds are inclusive. For example, 4 is rejected and 5 or 10,080 are accepted.
            if (minutes is < MinScheduleMinutes or > MaxScheduleMinutes)
                return Fail("INVALID_SCHEDULE", $"The interval must be between {MinScheduleMinutes} minutes and 7 days.");
            source.ScheduleMinutes = minutes;
        }
        if (req.AutoDiscover is { } auto) source.AutoDiscover = auto;
        // Secrets are only checked here and are written later by SaveSecretsAsync. The first bad
        // entry rejects the whole request before any secret is stored.
        if (req.Secrets is not null)
            foreach (var (name, value) in req.Secrets)
            {
                var t = (name ?? string.Empty).Trim();
                // Names starting with "bmx." are refused in any letter case, in addition to the
                // store's own name rules.
                if (!ArchiveSecretStore.IsValidName(t) || t.StartsWith("bmx.", StringComparison.OrdinalIgnoreCase))
                    return Fail("INVALID_SECRET_NAME", "Secret names may contain letters, digits, '.', '_' and '-' (at most 100 characters).");
                if (value is not null && value.Length > MaxSettingsLength)
                    return Fail("SECRET_TOO_LONG", "A secret may have at most 64 KB.");
            }
        // A given Settings object replaces the stored JSON as a whole. The size limit counts
        // characters of the raw JSON text.
        if (req.Settings is { } settings)
        {
            if (settings.ValueKind != JsonValueKind.Object)
                return Fail("INVALID_SETTINGS", "Settings must be a JSON object.");
            var text = settings.GetRawText();
            if (text.Length > MaxSettingsLength)
                return Fail("SETTINGS_TOO_LARGE", "Settings may have at most 64 KB.");
            source.SettingsJson = text;
        }

        // Parses the merged SettingsJson, either new or stored. An update that omits Settings
        // therefore still revalidates the stored journal settings and can fail on them.
        if (kind == ArchiveSourceKind.Journal)
        {
            var js = JournalSourceSettings.Parse(source.SettingsJson);
            if (string.IsNullOrWhiteSpace(js.JournalAddress))
            {
                // Without an explicit journal address, an address with a token is generated on the
                // requested domain.
                var requestedDomain = (req.JournalDomain ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant();
                if (requestedDomain.Length == 0 || !MailDeliveryPipeline.IsValidEnvelopeAddress("journal@" + requestedDomain))
                    return Fail("JOURNAL_ADDRESS_REQUIRED", "A journal source needs a journal address or a domain for a generated address.");
                js.JournalAddress = JournalSourceSettings.GenerateAddress(requestedDomain);
            }
            // The normalisation applies to explicit and generated addresses alike.
            js.JournalAddress = js.JournalAddress.Trim().ToLowerInvariant();
            if (!MailDeliveryPipeline.IsValidEnvelopeAddress(js.JournalAddress))
                return Fail("INVALID_JOURNAL_ADDRESS", "The journal address is not a valid e-mail address.");
            // A tenant admin may only use a journal address on a domain owned by his own tenant; platform
            // admins may use any host.
            if (actor.Role != AdminRole.ServerAdmin)
            {
                // The host is the text after the last '@'. With no '@', or '@' at index 0, the
                // host is empty, and the ownership check below fails because the empty string has
                // no dot.
                var at = js.JournalAddress.LastIndexOf('@');
                var journalHost = at > 0 ? js.JournalAddress[(at + 1)..] : string.Empty;
                if (!await IsDomainOwnedByTenantAsync(journalHost, source.TenantId, ct).ConfigureAwait(false))
                    return ArchiveResult<ArchiveSourceRecord>.Fail(403, "JOURNAL_DOMAIN_FORBIDDEN",
                        "The domain of the journal address must exist on this server and belong to your tenant.");
            }
            // Domains are normalised and deduplicated. For example, ["@A.com", "a.com", " "]
            // becomes ["a.com"].
            js.Domains = js.Domains
                .Select(d => d.Trim().TrimStart('@').ToLowerInvariant()).Where(d => d.Length > 0).Distinct().ToList();
            // Only addresses in these domains become archived mailboxes, so a journal source needs at least one.
            if (js.Domains.Count == 0)
                return Fail("JOURNAL_DOMAINS_REQUIRED", "Name the domains of the journaled system (only their addresses become archived mailboxes).");
            // A generated address carries a secret token and so counts as protected.
            var generated = JournalSourceSettings.HasAddressToken(js.JournalAddress);
            foreach (var network in js.AllowedSenderNetworks.Where(n => !string.IsNullOrWhiteSpace(n)))
            {
                var entry = network.Trim();
                var candidate = entry.Contains('/') ? entry : entry + (entry.Contains(':') ? "/128" : "/32");
                if (!IPNetwork.TryParse(candidate, out var range))
                    return Fail("INVALID_NETWORK", $"'{entry}' is no IP address or CIDR range.");
                // The breadth check is skipped when the address carries a token. Every entry must
                // still parse as an address or range.
                if (!generated && !JournalSourceSettings.IsRestrictiveNetwork(range))
                    return Fail("JOURNAL_UNPROTECTED", $"Network '{entry}' is too broad without a high-entropy token in the journal address (0.0.0.0/0, ::/0, IPv4 < /8, IPv6 < /16 are not allowed).");
            }
            js.AllowedSenderNetworks = js.AllowedSenderNetworks.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct().ToList();
            js.AllowedEnvelopeSenders = js.AllowedEnvelopeSenders.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct().ToList();
            // Any unknown or null format is stored as "auto".
            js.Format = (js.Format ?? "auto").Trim().ToLowerInvariant() switch
            {
                "envelope" => "envelope",
                "bcc" => "bcc",
                _ => "auto",
            };
            // A final check runs on the fully normalised settings. Its failure reuses the code of
            // the too-broad-network error.
            if (!js.HasInjectionProtection())
                return Fail("JOURNAL_UNPROTECTED", "Protect the journal address: allow only restrictive sending IP ranges, or use a generated address with a secret token.");
            // The journal address must not also be the address of a mailbox or alias.
            if (await mail.GetPrincipalByAddressAsync(js.JournalAddress, ct).ConfigureAwait(false) is not null)
                return ArchiveResult<ArchiveSourceRecord>.Fail(409, "JOURNAL_ADDRESS_IN_USE", "The journal address belongs to a mailbox or alias. Use an address without a mailbox.");
            // Journal addresses are unique across all journal sources of all tenants.
            foreach (var other in await store.ListSourcesAsync(null, nameof(ArchiveSourceKind.Journal), ct).ConfigureAwait(false))
                if (other.Id != source.Id && string.Equals(other.JournalAddress, js.JournalAddress, StringComparison.OrdinalIgnoreCase))
                    return ArchiveResult<ArchiveSourceRecord>.Fail(409, "JOURNAL_ADDRESS_IN_USE", "Another archive source already uses this journal address.");
            // The address is kept both in its own column and in the re-serialised settings JSON,
            // so the normalisations above are persisted.
            source.JournalAddress = js.JournalAddress;
            source.SettingsJson = js.ToJson();
        }
        else
        {
            // A non-journal source never keeps a journal address.
            source.JournalAddress = null;
        }
        // Enabled is only applied once every check above has passed.
        if (req.Enabled is { } enabled) source.Enabled = enabled;
        return new ArchiveResult<ArchiveSourceRecord>(source);
    }

    /// <summary>True when the domain name (or a parent domain of it) exists and is owned by the tenant.
    /// Unknown domains fail.</summary>
    private async Task<bool> IsDomainOwnedByTenantAsync(string domainName, Guid tenantId, CancellationToken ct)
    {
        // Walks from the full name up through its parents, and the first domain that exists
        // decides the result. For example, "mx.sub.example.com" tries mx.sub.example.com, then
        // sub.example.com, then example.com, and stops before "com". A nearer domain owned by
        // another tenant therefore yields false even if a parent belongs to this tenant.
        var candidate = domainName.Trim().TrimEnd('.').ToLowerInvariant();
        while (candidate.Contains('.'))
        {
            if (await mail.GetDomainByNameAsync(candidate, ct).ConfigureAwait(false) is { } row)
                return row.TenantId == tenantId;
            var dot = candidate.IndexOf('.');
            // Ensures the remainder after the dot is non-empty before continuing.
            if (dot < 0 || dot + 1 >= candidate.Length) break;
            candidate = candidate[(dot + 1)..];
        }
        return false;
    }

    /// <summary>Sets the legal hold on every archived blob of the source and marks the blob descriptor rows
    /// accordingly. Returns the number of objects touched.</summary>
    private async Task<int> ApplyLegalHoldAsync(ArchiveSourceRecord source, CancellationToken ct)
    {
        // Counts only objects whose hold call succeeded. A failing blob is logged and skipped, so
        // the rest are still processed, while cancellation ends the loop and propagates.
        var applied = 0;
        foreach (var sha in await store.ListSourceShasAsync(source.Id, ct).ConfigureAwait(false))
            try
            {
                await blobs.SetLegalHoldAsync(sha, true, ct).ConfigureAwait(false);
                // The descriptor row is rewritten only when it exists and is not already held.
                if (await mail.GetBlobDescriptorAsync(sha, ct).ConfigureAwait(false) is { LegalHold: false } d)
                    await mail.UpsertBlobRefAsync(d with { LegalHold = true, RefCount = 0 }, ct).ConfigureAwait(false);
                applied++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Legal hold on archived blob {Sha} of source {Source} failed.", sha, source.Id);
            }
        return applied;
    }

    /// <summary>
    /// Returns null both for a missing source and for one the actor may not read, so callers cannot
    /// tell the two apart.
    /// </summary>
    public async Task<ArchiveSourceRecord?> GetForReadAsync(Principal actor, Guid id, CancellationToken ct)
    {
        var s = await store.GetSourceAsync(id, ct).ConfigureAwait(false);
        return s is not null && AdminRoles.CanReadTenant(actor, s.TenantId) ? s : null;
    }

    /// <summary>
    /// Same as GetForReadAsync, but requires permission to act on the tenant, not just to read it.
    /// </summary>
    public async Task<ArchiveSourceRecord?> GetForWriteAsync(Principal actor, Guid id, CancellationToken ct)
    {
        var s = await store.GetSourceAsync(id, ct).ConfigureAwait(false);
        return s is not null && AdminRoles.CanActOnTenant(actor, s.TenantId) ? s : null;
    }

    /// <summary>
    /// Anyone but a server admin is confined to their own tenant, whatever filter is passed. A
    /// server admin with a null filter lists all tenants.
    /// </summary>
    public Task<List<ArchiveSourceRecord>> ListForAsync(Principal actor, Guid? tenantFilter, CancellationToken ct) =>
        store.ListSourcesAsync(actor.Role == AdminRole.ServerAdmin ? tenantFilter : actor.TenantId, null, ct);

    /// <summary>Creates or updates the archived mailbox of a source for an external id. A new mailbox is only
    /// enabled while the licence allowance has room; otherwise it is stored disabled with a licence status.
    /// If the insert does not go through, the row stored under the external id (or the new row) is returned;
    /// the caller checks <see cref="ArchivedMailboxRecord.PrincipalId"/>.</summary>
    public async Task<ArchivedMailboxRecord> EnsureMailboxAsync(
        ArchiveSourceRecord source, string externalId, string address, string? displayName,
        bool enable, CancellationToken ct)
    {
        // The external id is trimmed and clipped to 400 characters before every lookup and the
        // insert, so all of them use the same key.
        externalId = Clip(externalId.Trim(), 400);
        var existing = await store.GetMailboxByExternalIdAsync(source.Id, externalId, ct).ConfigureAwait(false);
        // Existing rows take a lock-free path. Only a non-empty address (lower-cased, clipped to
        // 320) and a non-blank display name are updated, and Enabled is never changed here.
        if (existing is not null)
        {
            var changed = false;
            var address2 = Clip(address.Trim().ToLowerInvariant(), 320);
            if (address2.Length > 0 && existing.Address != address2) { existing.Address = address2; changed = true; }
            if (!string.IsNullOrWhiteSpace(displayName) && existing.DisplayName != displayName)
            { existing.DisplayName = Clip(displayName.Trim(), 400); changed = true; }
            if (changed) await store.UpsertMailboxAsync(existing, ct).ConfigureAwait(false);
            return existing;
        }
        // Double-checked creation: the row is looked up again under the lock, because another
        // caller may have inserted it since the first lookup.
        await _licenseLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            existing = await store.GetMailboxByExternalIdAsync(source.Id, externalId, ct).ConfigureAwait(false);
            if (existing is not null) return existing; // lost the race
            // The licence is consulted only when enabling is requested. With enable false, the row
            // is stored disabled and carries no licence marker. With 10 allowed and 10 used,
            // Remaining is not above zero, so the row is stored disabled with LastStatus
            // "license".
            var licensed = enable && (await GetLicenseStatusAsync(ct).ConfigureAwait(false)).Remaining > 0;
            var row = new ArchivedMailboxRecord
            {
                SourceId = source.Id,
                TenantId = source.TenantId,
                ExternalId = externalId,
                Address = Clip(address.Trim().ToLowerInvariant(), 320),
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : Clip(displayName.Trim(), 400),
                Enabled = licensed,
                LastStatus = enable && !licensed ? "license" : null,
                LastError = enable && !licensed ? "Licence limit for archived mailboxes reached." : null,
                NextSyncUtc = _time.GetUtcNow(),
                CreatedAtUtc = _time.GetUtcNow(),
            };
            // A false result means the insert did not go through. The row stored under that
            // external id is then read back, falling back to the unsaved row.
            var inserted = await store.UpsertMailboxAsync(row, ct).ConfigureAwait(false);
            if (!inserted)
            {
                var clash = await store.GetMailboxByExternalIdAsync(source.Id, externalId, ct).ConfigureAwait(false);
                return clash ?? row;
            }
            // A principal is created for every inserted row, whether or not the licence allowed
            // enabling it.
            await sink.EnsurePrincipalAsync(row, ct).ConfigureAwait(false);
            return row;
        }
        finally
        {
            _licenseLock.Release();
        }
    }

    /// <summary>The system catch-all mailbox of a source: always enabled, receives journal messages whose
    /// recipients belong to no archived mailbox.</summary>
    public async Task<ArchivedMailboxRecord> EnsureUnassignedMailboxAsync(ArchiveSourceRecord source, CancellationToken ct)
    {
        // Runs without the licence lock and without a licence check, and the row is stored
        // enabled.
        if (await store.GetMailboxByExternalIdAsync(source.Id, UnassignedExternalId, ct).ConfigureAwait(false) is { } existing)
            return existing;
        var row = new ArchivedMailboxRecord
        {
            SourceId = source.Id,
            TenantId = source.TenantId,
            ExternalId = UnassignedExternalId,
            Address = source.JournalAddress ?? "journal",
            DisplayName = "Journal ohne Zuordnung (" + source.Name + ")",
            Enabled = true,
            IsSystem = true,
            CreatedAtUtc = _time.GetUtcNow(),
        };
        var inserted = await store.UpsertMailboxAsync(row, ct).ConfigureAwait(false);
        // Handles a failed insert the same way as EnsureMailboxAsync: read back the stored row,
        // else return the unsaved one.
        if (!inserted)
        {
            var clash = await store.GetMailboxByExternalIdAsync(source.Id, UnassignedExternalId, ct).ConfigureAwait(false);
            return clash ?? row;
        }
        await sink.EnsurePrincipalAsync(row, ct).ConfigureAwait(false);
        return row;
    }

    /// <summary>Activates or pauses one archived mailbox. Enabling respects the licence allowance and
    /// reschedules the mailbox so the next worker tick picks it up.</summary>
    public async Task<ArchiveResult<ArchivedMailboxRecord>> SetMailboxEnabledAsync(
        Principal actor, Guid sourceId, Guid mailboxId, bool enabled, CancellationToken ct)
    {
        var source = await GetForWriteAsync(actor, sourceId, ct).ConfigureAwait(false);
        // The mailbox is only loaded once write access to the source is confirmed. A mailbox of
        // another source gets the same 404.
        var mailbox = source is null ? null : await store.GetMailboxAsync(mailboxId, ct).ConfigureAwait(false);
        if (source is null || mailbox is null || mailbox.SourceId != source.Id)
            return ArchiveResult<ArchivedMailboxRecord>.Fail(404, "NOT_FOUND", "Archived mailbox not found.");
        if (mailbox.IsSystem)
            return ArchiveResult<ArchivedMailboxRecord>.Fail(409, "SYSTEM_MAILBOX", "The journal catch-all store is always active.");
        // An unchanged state is a no-op, with no audit entry and no RunRequested.
        if (mailbox.Enabled == enabled)
            return new ArchiveResult<ArchivedMailboxRecord>(mailbox);
        await _licenseLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (enabled)
            {
                // Re-check under the lock: concurrent admin clicks or archive imports must not overshoot
                // the licensed mailbox count.
                var license = await GetLicenseStatusAsync(ct).ConfigureAwait(false);
                // Disabling never consults the licence, so it always frees a place.
                if (license.Remaining <= 0)
                    return ArchiveResult<ArchivedMailboxRecord>.Fail(409, "ARCHIVE_LICENSE_LIMIT", LicenseLimitMessage(license));
            }
            mailbox.Enabled = enabled;
            // Enabling clears the licence marker.
            if (enabled && mailbox.LastStatus == "license") { mailbox.LastStatus = null; mailbox.LastError = null; }
            await store.UpsertMailboxAsync(mailbox, ct).ConfigureAwait(false);
            if (enabled)
            {
                // Keeps the cursor and last sync time, and sets the next sync to the current time.
                await store.UpdateMailboxSyncAsync(mailbox.Id, new ArchivedMailboxSyncState(
                    mailbox.Cursor, mailbox.LastSyncUtc, _time.GetUtcNow(), mailbox.LastStatus, mailbox.LastError, 0), ct).ConfigureAwait(false);
                await sink.EnsurePrincipalAsync(mailbox, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _licenseLock.Release();
        }
        // The audit entry and the event come after the lock is released.
        Audit(actor, enabled ? "ArchiveSource.MailboxEnable" : "ArchiveSource.MailboxDisable", source,
            $"mailbox={mailbox.Address} ({mailbox.Id})");
        // Only enabling asks for an immediate run.
        if (enabled) RunRequested?.Invoke();
        return new ArchiveResult<ArchivedMailboxRecord>(mailbox);
    }

    // -------------------------------------------------------------- operation

    /// <summary>Live connection test with the stored secrets; a failure is logged and reported as a short
    /// error text.</summary>
    public async Task<ConnectionTestResult> TestAsync(Principal actor, ArchiveSourceRecord s, CancellationToken ct)
    {
        var connector = ConnectorFor(KindOf(s));
        // A missing connector returns a failed result without an audit entry.
        if (connector is null)
            return new ConnectionTestResult(false, $"No connector for {s.Kind} is installed on this server.", Array.Empty<string>());
        ConnectionTestResult result;
        // Any failure except cancellation becomes a failed result carrying SafeError's short text,
        // and it is audited like any other outcome.
        try { result = await connector.TestAsync(ContextFor(s), ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Connection test of archive source {Source} failed.", s.Id);
            result = new ConnectionTestResult(false, SafeError(ex), Array.Empty<string>());
        }
        Audit(actor, "ArchiveSource.Test", s, result.Ok ? "ok" : "failed: " + result.Error);
        return result;
    }

    /// <summary>Discovers the source's mailboxes and stores them as archived mailboxes.</summary>
    public async Task<ArchiveResult<IReadOnlyList<ArchivedMailboxRecord>>> DiscoverAsync(
        Principal actor, ArchiveSourceRecord s, CancellationToken ct)
    {
        var connector = ConnectorFor(KindOf(s));
        if (connector is null)
            return ArchiveResult<IReadOnlyList<ArchivedMailboxRecord>>.Fail(409, "NO_CONNECTOR",
                $"No connector for {s.Kind} is installed on this server.");
        // Every discovery is recorded as a sync run.
        var run = new ArchiveSyncRunRecord
        {
            SourceId = s.Id,
            TenantId = s.TenantId,
            Trigger = "discover",
            StartedUtc = _time.GetUtcNow(),
            Node = Environment.MachineName,
        };
        IReadOnlyList<DiscoveredMailbox> found;
        try
        {
            found = await connector.DiscoverAsync(ContextFor(s), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            run.Status = "failed";
            run.Error = SafeError(ex);
            run.FinishedUtc = _time.GetUtcNow();
            // Saved with CancellationToken.None, so the caller's token cannot abort writing the
            // failed run.
            await store.SaveRunAsync(run, CancellationToken.None).ConfigureAwait(false);
            return ArchiveResult<IReadOnlyList<ArchivedMailboxRecord>>.Fail(502, "DISCOVER_FAILED", run.Error);
        }
        var result = new List<ArchivedMailboxRecord>();
        var created = 0;
        // Blank ids are skipped, and of entries with the same ExternalId (exact, case-sensitive
        // comparison) only the first is kept.
        foreach (var d in found.Where(d => !string.IsNullOrWhiteSpace(d.ExternalId)).DistinctBy(d => d.ExternalId))
        {
            // Pre-check so the run counts newly discovered mailboxes; EnsureMailboxAsync re-checks under the
            // licence lock.
            var isNew = await store.GetMailboxByExternalIdAsync(s.Id, d.ExternalId.Trim(), ct).ConfigureAwait(false) is null;
            // AutoDiscover decides the enable flag. With it off, new mailboxes are stored disabled
            // and without the licence marker.
            result.Add(await EnsureMailboxAsync(s, d.ExternalId, d.Address ?? string.Empty, d.DisplayName,
                s.AutoDiscover, ct).ConfigureAwait(false));
            if (isNew) created++;
        }
        run.Status = "ok";
        run.Stored = created;
        // The "found" count includes blank and duplicate entries. For example, 5 found with one
        // duplicate and 2 new gives "5 mailboxes found, 2 new".
        run.Warning = $"{found.Count} mailboxes found, {created} new";
        run.FinishedUtc = _time.GetUtcNow();
        await store.SaveRunAsync(run, CancellationToken.None).ConfigureAwait(false);
        Audit(actor, "ArchiveSource.Discover", s, run.Warning);
        return new ArchiveResult<IReadOnlyList<ArchivedMailboxRecord>>(result);
    }

    /// <summary>Schedules one mailbox (or all) of a source for the next archive sync tick.</summary>
    public async Task<int> RunNowAsync(Principal actor, ArchiveSourceRecord s, Guid? mailboxId, CancellationToken ct)
    {
        // A null mailboxId schedules every mailbox of the source. The due time is set one second
        // before now. RunRequested is raised even when the store scheduled none.
        var count = await store.ScheduleMailboxesAsync(s.Id, mailboxId, _time.GetUtcNow().AddSeconds(-1), ct).ConfigureAwait(false);
        Audit(actor, "ArchiveSource.RunNow", s, mailboxId is null ? $"{count} mailboxes" : $"mailbox {mailboxId}");
        RunRequested?.Invoke();
        return count;
    }

    /// <summary>The archived mailbox behind an archive principal, or null for any other principal.</summary>
    public async Task<ArchivedMailboxRecord?> MailboxOfPrincipalAsync(Principal p, CancellationToken ct) =>
        p.Type == PrincipalType.Service && p.Name.StartsWith("xarchive-", StringComparison.Ordinal)
            ? await store.GetMailboxByPrincipalAsync(p.Id, ct).ConfigureAwait(false)
            : null;

    /// <summary>Archived mailbox principals the actor may see, narrowed to one archived mailbox (checked
    /// against the source if both are given) or to one source. Rows whose principal was removed yield
    /// nothing.</summary>
    public async Task<IReadOnlyList<Principal>> PrincipalsInScopeAsync(
        Principal actor, Guid? sourceId, Guid? mailboxId, CancellationToken ct)
    {
        var result = new List<Principal>();
        IEnumerable<ArchivedMailboxRecord> mailboxes;
        // A mailbox id takes precedence. If a source id is also given and does not match the
        // mailbox's source, the result is empty.
        if (mailboxId is { } mb)
        {
            var row = await store.GetMailboxAsync(mb, ct).ConfigureAwait(false);
            mailboxes = row is not null && (sourceId is not { } s || row.SourceId == s) ? [row] : [];
        }
        else if (sourceId is { } src)
        {
            mailboxes = await store.ListMailboxesAsync(src, null, ct).ConfigureAwait(false);
        }
        else
        {
            // With neither id given, nothing is returned rather than every mailbox.
            return result;
        }
        foreach (var mailbox in mailboxes)
        {
            // Mailboxes of tenants the actor may not read, and mailboxes without a principal, are
            // skipped silently.
            if (!AdminRoles.CanReadTenant(actor, mailbox.TenantId) || mailbox.PrincipalId is not { } principalId) continue;
            if (await mail.GetPrincipalByIdAsync(principalId, ct).ConfigureAwait(false) is { } p) result.Add(p);
        }
        return result;
    }

    /// <summary>Resolves an "archived:&lt;mailboxId&gt;" account string to the mailbox's principal; unknown or
    /// removed mailboxes resolve to null like any unknown account.</summary>
    public async Task<Principal?> ResolveArchivedAccountAsync(string account, CancellationToken ct)
    {
        var text = (account ?? string.Empty).Trim();
        // The prefix is matched in any case, and the remainder must parse as a Guid. For example,
        // "Archived:<guid>" resolves, while "archived:abc" returns null.
        if (!text.StartsWith("archived:", StringComparison.OrdinalIgnoreCase)) return null;
        if (!Guid.TryParse(text["archived:".Length..], out var mailboxId)) return null;
        var mailbox = await store.GetMailboxAsync(mailboxId, ct).ConfigureAwait(false);
        return mailbox?.PrincipalId is { } principalId
            ? await mail.GetPrincipalByIdAsync(principalId, ct).ConfigureAwait(false)
            : null;
    }

    /// <summary>
    /// Checks only the prefix, so "archived:abc" counts as archived syntax even though
    /// ResolveArchivedAccountAsync returns null for it.
    /// </summary>
    public static bool IsArchivedAccountSyntax(string? account) =>
        (account ?? string.Empty).Trim().StartsWith("archived:", StringComparison.OrdinalIgnoreCase);

    /// <summary>Exception type and message, clipped to 500 characters.</summary>
    public static string SafeError(Exception ex)
    {
        // Produces "TypeName: message" and cuts it after the first 500 characters. No stack trace
        // or inner exception is included.
        var text = $"{ex.GetType().Name}: {ex.Message}";
        return text.Length <= 500 ? text : text[..500];
    }

    /// <summary>
    /// A hard cut at max characters, without any ellipsis.
    /// </summary>
    private static string Clip(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>
    /// Auditing is optional; without a SecurityAuditLogService registered, nothing is recorded. The
    /// entry carries the actor name, the action, the source id in "D" format, "-", the source name
    /// plus the detail, and the tenant.
    /// </summary>
    private void Audit(Principal actor, string action, ArchiveSourceRecord s, string detail) =>
        services.GetService<SecurityAuditLogService>()?.Record(
            actor.Name, action, s.Id.ToString("D"), "-", $"source={s.Name}; {detail}", s.TenantId);

    /// <summary>
    /// Validation failures use this fixed 400 status. The 403 and 409 results in ApplyAsync are
    /// built directly instead.
    /// </summary>
    internal static ArchiveResult<ArchiveSourceRecord> Fail(string code, string message) =>
        ArchiveResult<ArchiveSourceRecord>.Fail(400, code, message);
}
