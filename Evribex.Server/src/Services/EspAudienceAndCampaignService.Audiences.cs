/*
 * Keeps per-tenant audience contact books and an in-memory suppression index keyed by tenant and
 * normalized email, and runs the background loop that drives feedback sync and scheduled
 * campaigns. Audiences and topic preferences live in a cluster-aware JSON state store, while each
 * audience's contacts are kept as a separate JSON document on disk and, when clustering is active,
 * as a shared cluster value. Contact books load lazily on first use under a per-book semaphore and
 * are then fed into `_fastTopicIndex`, which the metadata rebuild also writes, so
 * `IsTopicUnsubscribed` can answer without I/O. Every contact change goes through
 * `MutateAudienceContactsAsync`, which rewrites the whole book and then refreshes the audience
 * counts in metadata. At startup the service loads cluster state, rebuilds the index and warms all
 * books, then wakes on each delivery-events signal or every 10 seconds.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Protocols.Smtp;
using Evribex.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

/// <summary>
///   E-AMIL audiences, double opt-in confirmations, topic preferences, campaigns and managed
///   suppressions.
/// </summary>
public sealed partial class EspAudienceAndCampaignService : BackgroundService, IEspTopicSuppressionCheck
{
    public const string DoiTokenPurpose = "esp-doi-v1";
    public const string PreferencesTokenPurpose = "esp-prefs-v1";
    public const string IpHashPurpose = "esp-gdpr-ip-hash-v1";

    /// <summary>
    /// Scope passed to BroadcastInvalidationAsync after every contacts write and after an audience
    /// deletion.
    /// </summary>
    public const string ContactsInvalidationScope = "espaudiencecontacts";

    private readonly string _audiencesDir;
    private readonly ClusterJsonStateStore<EspAudienceMetaState> _meta;
    private readonly IClusterCoordinator _cluster;
    private readonly IMailStore _mailStore;
    private readonly IMailEventBus _eventBus;
    private readonly ServerSecretKeyring _keyring;
    private readonly WebhookService _webhooks;
    private readonly EmailTemplateService _templates;
    private readonly EmailTrackingAndDomainsService _tracking;
    private readonly ReputationShieldService _reputationShield;
    private readonly DeliveryInsightService _insight;
    private readonly DeliveryInterventionService _interventions;
    private readonly IServiceProvider _services;
    private readonly IOptions<SmtpOptions> _smtpOpts;
    private readonly ILogger<EspAudienceAndCampaignService> _logger;

    /// <summary>
    /// One cache per tenant and audience; GetLoadedBookAsync creates each entry empty and fills it
    /// on first load, and DeleteAudienceAsync removes it.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid TenantId, Guid AudienceId), AudienceBookCache> _books = new();
    /// <summary>
    /// Value pairs a marketing-off flag with a case-insensitive set of unsubscribed topic IDs. Both
    /// the metadata rebuild and contact indexing write here, so the last writer for a key decides
    /// what lookups see.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid TenantId, string EmailLower), (bool MarketingUnsubscribed, HashSet<string> TopicIds)> _fastTopicIndex = new();

    /// <summary>
    /// All of these sources are cancelled when the background loop exits.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid TenantId, Guid CampaignId), CancellationTokenSource> _runningCampaigns = new();

    /// <summary>
    /// Stays -1 if startup fails before the maximum event sequence is read.
    /// </summary>
    private long _lastSyncedEventSeq = -1;

    /// <summary>
    /// Allows 1 to 64 characters: a lowercase letter or digit, then lowercase letters, digits,
    /// dots, underscores or hyphens. For example "news.weekly" matches, but "-news" and "News" do
    /// not.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9._\\-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex TopicSlugRegex();

    public EspAudienceAndCampaignService(
        IClusterCoordinator cluster,
        IMailStore mailStore,
        IMailEventBus eventBus,
        ServerSecretKeyring keyring,
        WebhookService webhooks,
        EmailTemplateService templates,
        EmailTrackingAndDomainsService tracking,
        ReputationShieldService reputationShield,
        DeliveryInsightService insight,
        DeliveryInterventionService interventions,
        IServiceProvider services,
        IOptions<StorageOptions> storage,
        IOptions<SmtpOptions> smtpOpts,
        ILogger<EspAudienceAndCampaignService> logger)
    {
        _cluster = cluster;
        _mailStore = mailStore;
        _eventBus = eventBus;
        _keyring = keyring;
        _webhooks = webhooks;
        _templates = templates;
        _tracking = tracking;
        _reputationShield = reputationShield;
        _insight = insight;
        _interventions = interventions;
        _services = services;
        _smtpOpts = smtpOpts;
        _logger = logger;

        // Contact documents are stored under DataDirectory/esp/audiences; CreateDirectory does
        // nothing if the folder already exists.
        _audiencesDir = Path.Combine(storage.Value.DataDirectory, "esp", "audiences");
        Directory.CreateDirectory(_audiencesDir);

        _meta = new ClusterJsonStateStore<EspAudienceMetaState>(
            Path.Combine(storage.Value.DataDirectory, "esp-audiences-meta.json"),
            "esp:audiences:meta:v1", "espaudiencesmeta", cluster, logger, StateJson);
        // Fills the index from whatever the store holds at construction, so lookups answer before
        // ExecuteAsync has run.
        RebuildFastTopicIndexFromMeta();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Order matters here: cluster state is pulled first, the index is rebuilt from it, and
            // only then are books warmed so their contacts overwrite the metadata entries.
            await _meta.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            RebuildFastTopicIndexFromMeta();
            await WarmAudienceIndexesAsync(stoppingToken).ConfigureAwait(false);
            // Records the current maximum delivery-event sequence as the starting point for the
            // feedback sync.
            var seq = await _insight.Store.GetMaxEventSeqAsync(stoppingToken).ConfigureAwait(false);
            _lastSyncedEventSeq = seq;
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            // Other failures are only logged, so the loops below still run on whatever state was
            // loaded.
            _logger.LogWarning(ex, "EspAudienceAndCampaignService startup initialization encountered an error.");
        }

        // The returned task is not awaited, so listening runs alongside the loop below, with the
        // index rebuild passed as the change callback.
        _meta.ListenAsync(_eventBus, stoppingToken, RebuildFastTopicIndexFromMeta);

        // Starts at zero, and each DeliveryEventsAppendedEvent adds one count, so several quick
        // events lead to several loop passes.
        using var syncSignal = new SemaphoreSlim(0);
        // Task.Run gets CancellationToken.None so the pump always starts; it ends when the
        // subscription observes stoppingToken.
        var busPump = Task.Run(async () =>
        {
            try
            {
                await foreach (var mailEvent in _eventBus.SubscribeAsync(ct: stoppingToken).ConfigureAwait(false))
                {
                    if (mailEvent is DeliveryEventsAppendedEvent)
                    {
                        // Release can throw, for example once the semaphore has been disposed; the
                        // pump ignores that.
                        try { syncSignal.Release(); } catch { }
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        }, CancellationToken.None);

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The wait returns false on a 10-second timeout and the work below runs anyway, so
                // syncing and dispatch also happen with no signal.
                await syncSignal.WaitAsync(TimeSpan.FromSeconds(10), stoppingToken).ConfigureAwait(false);
                await SyncFeedbackProviderEventsIntoContactStatusAsync(stoppingToken).ConfigureAwait(false);
                await DispatchDueScheduledCampaignsAsync(stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally
        {
            // Running campaigns are cancelled first. Awaiting the pump next means it has finished
            // before the using statement disposes the semaphore.
            foreach (var kv in _runningCampaigns) { try { kv.Value.Cancel(); } catch { } }
            try { await busPump.ConfigureAwait(false); } catch { }
        }
    }

    private async Task WarmAudienceIndexesAsync(CancellationToken ct)
    {
        foreach (var aud in _meta.Current.Audiences)
        {
            var book = await GetLoadedBookAsync(aud.Id, aud.TenantId, ct).ConfigureAwait(false);
            // Indexing here also covers books that were already loaded before this call, since
            // GetLoadedBookAsync indexes contacts only when it first loads a book.
            foreach (var c in book.ByEmail.Values)
            {
                IndexContactInMemory(aud.TenantId, c);
            }
        }
    }

    private void RebuildFastTopicIndexFromMeta()
    {
        // The rebuild only adds or overwrites entries. Entries whose email vanished from
        // TopicPreferences, or that came from audience contacts, are left as they are.
        // Bounced and complained contacts of loaded books are kept marketing-off afterwards.
        foreach (var entry in _meta.Current.TopicPreferences)
        {
            var emailKey = NormalizeEmail(entry.Email);
            if (emailKey.Length == 0) continue;
            var topics = new HashSet<string>(entry.UnsubscribedTopics, StringComparer.OrdinalIgnoreCase);
            _fastTopicIndex[(entry.TenantId, emailKey)] = (entry.MarketingUnsubscribed, topics);
        }

        foreach (var kv in _books)
        {
            var book = kv.Value;
            if (!book.Loaded) continue;
            // Blocking wait, because this method is synchronous. Calling it while already holding
            // a book's lock would block forever, since SemaphoreSlim is not re-entrant.
            book.Lock.Wait();
            try
            {
                foreach (var c in book.ByEmail.Values)
                {
                    if (c.Status is not ("bounced" or "complained")) continue;
                    var emailKey = NormalizeEmail(c.Email);
                    if (emailKey.Length == 0) continue;
                    // An existing entry keeps its topic set and only has the flag forced on; a new
                    // entry takes the contact's own topics.
                    _fastTopicIndex.AddOrUpdate((kv.Key.TenantId, emailKey),
                        _ => (true, new HashSet<string>(c.UnsubscribedTopics, StringComparer.OrdinalIgnoreCase)),
                        (_, cur) => (true, cur.TopicIds));
                }
            }
            finally
            {
                book.Lock.Release();
            }
        }
    }

    private void IndexContactInMemory(Guid tenantId, AudienceContact c)
    {
        var emailKey = NormalizeEmail(c.Email);
        if (emailKey.Length == 0) return;

        var mktOff = c.Status is "unsubscribed"
                                 or "bounced"
                                 or "complained";

        // Both branches replace the whole value, so the entry ends up reflecting only this
        // contact.
        _fastTopicIndex.AddOrUpdate((tenantId, emailKey),
            _ => (mktOff, new HashSet<string>(c.UnsubscribedTopics, StringComparer.OrdinalIgnoreCase)),
            (_, _) => (mktOff, new HashSet<string>(c.UnsubscribedTopics, StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>Quick synchronous O(1) suppression lookup for broadcast pipeline pre-flight checks.</summary>
    public bool IsTopicUnsubscribed(Guid tenantId, string recipientEmail, string? topicId)
    {
        var emailKey = NormalizeEmail(recipientEmail);
        // An email that normalizes to empty, or has no entry at all, is never reported as
        // suppressed.
        if (emailKey.Length == 0) return false;

        if (!_fastTopicIndex.TryGetValue((tenantId, emailKey), out var prefs))
            return false;

        if (prefs.MarketingUnsubscribed) return true;
        // A blank topic checks only the marketing flag. For example, with entry (false, {"news"}),
        // a topic of " News " is trimmed and lowercased to "news" and returns true.
        return !string.IsNullOrWhiteSpace(topicId) && prefs.TopicIds.Contains(topicId.Trim().ToLowerInvariant());
    }

    public async Task RecordTopicOrMarketingUnsubscribeAsync(
        Guid tenantId,
        string recipientEmail,
        string? topicId,
        Guid? sendId,
        CancellationToken ct = default)
    {
        var email = NormalizeEmail(recipientEmail);
        if (email.Length == 0) return;

        // A blank topic means the recipient unsubscribes from all marketing rather than from one
        // topic.
        var cleanTopic = string.IsNullOrWhiteSpace(topicId) ? null : topicId.Trim().ToLowerInvariant();
        var now = DateTimeOffset.UtcNow;

        await _meta.UpdateAsync(s =>
        {
            // There is one preference entry per tenant and email, matched case-insensitively and
            // created on first use.
            var entry = s.TopicPreferences.FirstOrDefault(x =>
                x.TenantId == tenantId && x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                entry = new TenantRecipientTopicEntry { TenantId = tenantId, Email = email };
                s.TopicPreferences.Add(entry);
            }

            // A topic is added only once, compared case-insensitively.
            if (cleanTopic == null)
                entry.MarketingUnsubscribed = true;
            else if (!entry.UnsubscribedTopics.Contains(cleanTopic, StringComparer.OrdinalIgnoreCase))
                entry.UnsubscribedTopics.Add(cleanTopic);

            entry.UpdatedAtUtc = now;
            return s;
        }, ct).ConfigureAwait(false);

        // Rebuilding here lets the lookup see the new preference at once, before any contacts are
        // touched.
        RebuildFastTopicIndexFromMeta();

        // Every audience of the tenant is loaded if needed, but only books that contain the email
        // are rewritten.
        foreach (var audience in ListAudiences(tenantId))
        {
            await MutateAudienceContactsAsync(audience, dict =>
            {
                // Returning false tells MutateAudienceContactsAsync to skip the write.
                if (!dict.TryGetValue(email, out var contact)) return false;
                if (cleanTopic == null)
                {
                    // Only a full marketing unsubscribe changes the status; a topic unsubscribe
                    // leaves it as it was.
                    contact.Status = "unsubscribed";
                    contact.UnsubscribedAtUtc = now;
                }
                else if (!contact.UnsubscribedTopics.Contains(cleanTopic, StringComparer.OrdinalIgnoreCase))
                {
                    contact.UnsubscribedTopics.Add(cleanTopic);
                }

                contact.UpdatedAtUtc = now;
                // Called while the book lock is held, which is allowed because
                // IndexContactInMemory takes no lock.
                IndexContactInMemory(tenantId, contact);
                return true;
            }, ct).ConfigureAwait(false);
        }

        // The insight store is told only about full marketing unsubscribes that carry a non-empty
        // send ID.
        if (sendId is Guid pluginMsgId && pluginMsgId != Guid.Empty && cleanTopic == null)
        {
            await _insight.RecordUnsubscribeAsync(pluginMsgId, email, ct).ConfigureAwait(false);
        }

        // The event ID includes the tenant, the email, the topic or "*" for a full unsubscribe,
        // and the tick count, so repeated unsubscribes get distinct IDs.
        await _webhooks.PublishAsync(new WebhookEvent(
            WebhookService.EventId($"aud-unsub:{tenantId:N}:{email}:{cleanTopic ?? "*"}:{now.UtcTicks}"),
            "audience.unsubscribed",
            now,
            tenantId,
            Array.Empty<Guid>(),
            new { recipientEmail = email, topicId = cleanTopic, marketingOnly = cleanTopic == null, sendId, unsubscribedAtUtc = now }), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Tenant-scoped file name, for example "{tenant:N}_{audience:N}.json". The legacy form below
    /// uses only the audience ID.
    /// </summary>
    private string AudienceContactsPath(Guid tenantId, Guid audienceId) =>
        Path.Combine(_audiencesDir, $"{tenantId:N}_{audienceId:N}.json");

    private string LegacyAudienceContactsPath(Guid audienceId) =>
        Path.Combine(_audiencesDir, $"{audienceId:N}.json");

    private static string AudienceClusterKey(Guid tenantId, Guid audienceId) =>
        $"esp:audience:contacts:{tenantId:N}:{audienceId:N}";

    private static string LegacyAudienceClusterKey(Guid audienceId) =>
        $"esp:audience:contacts:{audienceId:N}";

    /// <summary>
    /// Double-checked lazy load. Once Loaded is true the book is returned without taking its lock.
    /// </summary>
    private async Task<AudienceBookCache> GetLoadedBookAsync(Guid audienceId, Guid tenantId, CancellationToken ct)
    {
        var book = _books.GetOrAdd((tenantId, audienceId), _ => new AudienceBookCache());
        if (book.Loaded) return book;

        await book.Lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after the lock is acquired, because another caller may have finished
            // the load while this one waited.
            if (book.Loaded) return book;

            AudienceContactFileDocument? doc = null;

            // Sources are tried in this order: tenant-scoped cluster value, legacy cluster value,
            // tenant-scoped file, legacy file. The first document that parses and names both this
            // tenant and this audience wins.
            if (_cluster.IsClusterActive)
            {
                var shared = await _cluster.GetSharedValueAsync(AudienceClusterKey(tenantId, audienceId), ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(shared))
                {
                    try
                    {
                        var parsed = JsonSerializer.Deserialize<AudienceContactFileDocument>(shared, StateJson);
                        // A document that cannot be parsed, or that names another tenant or
                        // audience, is ignored without logging.
                        if (parsed != null && parsed.TenantId == tenantId && parsed.AudienceId == audienceId)
                            doc = parsed;
                    }
                    catch { }
                }

                if (doc == null)
                {
                    var legacyShared = await _cluster.GetSharedValueAsync(LegacyAudienceClusterKey(audienceId), ct).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(legacyShared))
                    {
                        try
                        {
                            var parsed = JsonSerializer.Deserialize<AudienceContactFileDocument>(legacyShared, StateJson);
                            if (parsed != null && parsed.TenantId == tenantId && parsed.AudienceId == audienceId)
                                doc = parsed;
                        }
                        catch { }
                    }
                }
            }

            var path = AudienceContactsPath(tenantId, audienceId);
            // The disk file is also read in cluster mode when the cluster held nothing usable.
            if (doc == null && File.Exists(path))
            {
                try
                {
                    var parsed = JsonSerializer.Deserialize<AudienceContactFileDocument>(
                        ClusterJsonStateStore<EspAudienceMetaState>.ReadShared(path), StateJson);
                    if (parsed != null && parsed.TenantId == tenantId && parsed.AudienceId == audienceId)
                        doc = parsed;
                    else if (parsed != null)
                        _logger.LogWarning("Rejected audience contacts file {File} due to tenant/audience mismatch.", Path.GetFileName(path));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not load audience contacts file {File}.", Path.GetFileName(path));
                }
            }

            if (doc == null)
            {
                var legacyPath = LegacyAudienceContactsPath(audienceId);
                if (File.Exists(legacyPath))
                {
                    try
                    {
                        var parsed = JsonSerializer.Deserialize<AudienceContactFileDocument>(
                            ClusterJsonStateStore<EspAudienceMetaState>.ReadShared(legacyPath), StateJson);
                        if (parsed != null && parsed.TenantId == tenantId && parsed.AudienceId == audienceId)
                            doc = parsed;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Could not load legacy audience contacts file {File}.", Path.GetFileName(legacyPath));
                    }
                }
            }

            // When no source yields a document, the book is marked loaded with no contacts, and
            // later calls do not look again.
            var byEmail = new Dictionary<string, AudienceContact>(StringComparer.OrdinalIgnoreCase);
            foreach (var contact in doc?.Contacts ?? new List<AudienceContact>())
            {
                // Emails are normalized and used as the dictionary keys. Blank ones are dropped,
                // and when two emails normalize to the same key the later contact replaces the
                // earlier one.
                var emailKey = NormalizeEmail(contact.Email);
                if (emailKey.Length == 0) continue;
                contact.Email = emailKey;
                byEmail[emailKey] = contact;
                IndexContactInMemory(tenantId, contact);
            }

            book.ByEmail = byEmail;
            // Loaded is set only after ByEmail has been assigned, which the unlocked check at the
            // top relies on.
            book.Loaded = true;
            return book;
        }
        finally
        {
            book.Lock.Release();
        }
    }

    private async Task MutateAudienceContactsAsync(
        EspAudience audience,
        Func<Dictionary<string, AudienceContact>, bool> mutator,
        CancellationToken ct)
    {
        int totalCount;
        int subscribedCount;

        var book = await GetLoadedBookAsync(audience.Id, audience.TenantId, ct).ConfigureAwait(false);
        await book.Lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The mutator runs under the book lock and reports whether it changed anything.
            var changed = mutator(book.ByEmail);
            totalCount = book.ByEmail.Count;
            subscribedCount = book.ByEmail.Values.Count(c => c.Status == "subscribed");
            // Returning inside try exits the whole method once the finally has released the lock,
            // so with no change neither the document nor the counts are written.
            if (!changed) return;

            // The whole book is rewritten on every change, with contacts sorted case-insensitively
            // by email.
            var doc = new AudienceContactFileDocument
            {
                AudienceId = audience.Id,
                TenantId = audience.TenantId,
                Contacts = book.ByEmail.Values.OrderBy(c => c.Email, StringComparer.OrdinalIgnoreCase).ToList()
            };
            var json = JsonSerializer.Serialize(doc, CompactJson);
            // Writes go only to the tenant-scoped path, never to the legacy one.
            await ClusterJsonStateStore<EspAudienceMetaState>.WriteAtomicAsync(
                AudienceContactsPath(audience.TenantId, audience.Id), json, ct).ConfigureAwait(false);

            if (_cluster.IsClusterActive)
            {
                // The shared value is set before the invalidation is broadcast.
                await _cluster.SetSharedValueAsync(AudienceClusterKey(audience.TenantId, audience.Id), json, ct).ConfigureAwait(false);
                await _cluster.BroadcastInvalidationAsync(ContactsInvalidationScope, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            book.Lock.Release();
        }

        if (audience.TotalContacts != totalCount || audience.SubscribedContacts != subscribedCount)
        {
            await _meta.UpdateAsync(s =>
            {
                var stored = s.Audiences.FirstOrDefault(x => x.TenantId == audience.TenantId && x.Id == audience.Id);
                if (stored != null)
                {
                    stored.TotalContacts = totalCount;
                    stored.SubscribedContacts = subscribedCount;
                    stored.UpdatedAtUtc = DateTimeOffset.UtcNow;
                }
                return s;
            }, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns a new list ordered by name, case-insensitive.
    /// </summary>
    public IReadOnlyList<EspAudience> ListAudiences(Guid tenantId) =>
        _meta.Current.Audiences
            .Where(a => a.TenantId == tenantId)
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public EspAudience? GetAudience(Guid tenantId, Guid audienceId) =>
        _meta.Current.Audiences.FirstOrDefault(a => a.TenantId == tenantId && a.Id == audienceId);

    public async Task<(EspAudience? Audience, string? ErrorCode, string? ErrorMessage)> UpsertAudienceAsync(
        Guid tenantId,
        Guid? id,
        string? name,
        string? description,
        string? defaultLocale,
        bool doubleOptInDefault,
        CancellationToken ct = default)
    {
        var cleanName = (name ?? string.Empty).Trim();
        // The trimmed name must be 1 to 160 characters.
        if (string.IsNullOrEmpty(cleanName) || cleanName.Length > 160)
            return (null, "INVALID_AUDIENCE_NAME", "Audience name is required (1-160 characters).");

        // The locale defaults to "de", is lowercased, and is cut to 16 characters.
        var loc = string.IsNullOrWhiteSpace(defaultLocale) ? "de" : defaultLocale.Trim().ToLowerInvariant();
        if (loc.Length > 16) loc = loc.Substring(0, 16);

        EspAudience? saved = null;
        string? errCode = null;
        string? errMsg = null;

        await _meta.UpdateAsync(s =>
        {
            // An explicit ID that belongs to another tenant is rejected, and the state is left
            // unchanged.
            if (id is Guid requestedId && requestedId != Guid.Empty
                && s.Audiences.Any(a => a.Id == requestedId && a.TenantId != tenantId))
            {
                errCode = "AUDIENCE_ID_CONFLICT";
                errMsg = "Audience ID is already in use.";
                return s;
            }

            // An empty or missing ID always creates a new audience with Guid.CreateVersion7. An
            // explicit ID not yet known for this tenant creates an audience with that ID.
            var audience = id is Guid eid && eid != Guid.Empty
                ? s.Audiences.FirstOrDefault(a => a.TenantId == tenantId && a.Id == eid)
                : null;
            var now = DateTimeOffset.UtcNow;
            if (audience == null)
            {
                audience = new EspAudience
                {
                    Id = id is Guid newId && newId != Guid.Empty ? newId : Guid.CreateVersion7(),
                    TenantId = tenantId,
                    CreatedAtUtc = now
                };
                s.Audiences.Add(audience);
            }

            // These fields are overwritten on both create and update, with the description cut to
            // 500 characters by Truncate.
            audience.Name = cleanName;
            audience.Description = Truncate(description, 500);
            audience.DefaultLocale = loc;
            audience.DoubleOptInDefault = doubleOptInDefault;
            audience.UpdatedAtUtc = now;
            saved = audience;
            return s;
        }, ct).ConfigureAwait(false);

        // errCode, errMsg and saved are set inside the update callback and read here after it
        // completes.
        return errCode != null ? (null, errCode, errMsg) : (saved, null, null);
    }

    public async Task<bool> DeleteAudienceAsync(Guid tenantId, Guid audienceId, CancellationToken ct = default)
    {
        var removed = false;
        await _meta.UpdateAsync(s =>
        {
            // The result reports only whether metadata held the audience; cleanup failures below
            // are swallowed and do not change it.
            removed = s.Audiences.RemoveAll(a => a.TenantId == tenantId && a.Id == audienceId) > 0;
            return s;
        }, ct).ConfigureAwait(false);

        if (removed)
        {
            // The cached book is dropped so that a later load cannot serve deleted contacts. The
            // shared cluster value is cleared; other nodes' caches are not touched here.
            _books.TryRemove((tenantId, audienceId), out _);
            try
            {
                var path = AudienceContactsPath(tenantId, audienceId);
                if (File.Exists(path)) File.Delete(path);

                if (_cluster.IsClusterActive)
                {
                    // An empty shared value is treated as absent by GetLoadedBookAsync, which then
                    // falls through to the legacy key and the files.
                    await _cluster.SetSharedValueAsync(AudienceClusterKey(tenantId, audienceId), string.Empty, ct).ConfigureAwait(false);
                    await _cluster.BroadcastInvalidationAsync(ContactsInvalidationScope, ct).ConfigureAwait(false);
                }

                var legacyPath = LegacyAudienceContactsPath(audienceId);
                if (File.Exists(legacyPath))
                {
                    var legacy = JsonSerializer.Deserialize<AudienceContactFileDocument>(
                        ClusterJsonStateStore<EspAudienceMetaState>.ReadShared(legacyPath), StateJson);
                    // The legacy file name carries no tenant, so the file is deleted only if its
                    // contents name this tenant and audience.
                    if (legacy != null && legacy.TenantId == tenantId && legacy.AudienceId == audienceId)
                        File.Delete(legacyPath);
                }
            }
            catch { }
        }

        return removed;
    }
}
