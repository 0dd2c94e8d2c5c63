using System.Collections.Concurrent;
using System.Text;
using System.Security.Cryptography;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Migration;
using Evribex.Protocols.Notes;
using Evribex.Storage;
using Evribex.Storage.Caching;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Security.EmailAuth;

namespace Evribex.Server.Services;

/// <summary>
/// Migration von Microsoft Exchange (EWS) in den Evribex-Server.
/// Postfächer werden mit den Admin-Zugangsdaten über Impersonation gelesen, angelegt werden
/// Domains, Konten, Aliase, Ordner, Mails sowie CalDAV-/CardDAV-Einträge. Je Konto liegt eine
/// Indexdatei mit den bereits importierten Exchange-Ids — ein erneuter Lauf ergänzt nur,
/// was neu dazugekommen ist, und überspringt vorhandene identische Mails über den
/// Inhaltshash (dedupe). Der Fortschritt bleibt als Verlauf im Speicher
/// (begrenzt aufbewahrt).
/// </summary>
public sealed class ExchangeMigrationService
{
    private readonly IMailStore _mailStore;
    private readonly IBlobStore _blobStore;
    private readonly MailDeliveryPipeline _deliveryPipeline;
    private readonly HotPathCache _hotCache;
    private readonly IMailEventBus _eventBus;
    private readonly IOptions<StorageOptions> _storageOptions;
    private readonly ILogger<ExchangeMigrationService> _logger;
    private readonly IExceptionRecorder _exceptions;

    /// <summary>Test-Hook: ersetzt den HttpMessageHandler des EWS-Clients.</summary>
    public Func<HttpMessageHandler>? HandlerFactory { get; set; }

    private readonly ConcurrentDictionary<Guid, ExchangeMigrationJob> _jobs = new();

    /// <summary>Max. EWS-Elemente je GetItem-Aufruf für MIME-Inhalt.</summary>
    private const int MimeBatch = 10;
    /// <summary>Max. EWS-Elemente je GetItem-Aufruf für Eigenschaften
    /// (Notizen, Aufgaben, Kontakte ohne vCard).</summary>
    private const int PropBatch = 50;

    public ExchangeMigrationService(IMailStore mailStore, IBlobStore blobStore,
        MailDeliveryPipeline deliveryPipeline, HotPathCache hotCache, IMailEventBus eventBus,
        IOptions<StorageOptions> storageOptions, ILogger<ExchangeMigrationService> logger, IExceptionRecorder? exceptionRecorder = null)
    {
        _mailStore = mailStore;
        _blobStore = blobStore;
        _deliveryPipeline = deliveryPipeline;
        _hotCache = hotCache;
        _eventBus = eventBus;
        _storageOptions = storageOptions;
        _logger = logger;
        _exceptions = exceptionRecorder ?? NullExceptionRecorder.Instance;
    }

    /// <summary>
    /// The list is a snapshot with the newest jobs first.
    /// </summary>
    public IReadOnlyList<ExchangeMigrationJob> Jobs =>
        _jobs.Values.OrderByDescending(j => j.StartedUtc).ToList();

    public ExchangeMigrationJob? GetJob(Guid id) => _jobs.TryGetValue(id, out var j) ? j : null;

    public bool Cancel(Guid id)
    {
        // Only a job whose State is "running" can be cancelled. Unknown ids and finished jobs
        // return false.
        if (!_jobs.TryGetValue(id, out var job) || job.State != "running") return false;
        job.Cts.Cancel();
        return true;
    }

    private EwsMigrationClient CreateClient(ExchangeConnectionDto c) => new(
        EwsMigrationClient.NormalizeEwsUrl(c.EwsUrl),
        EwsMigrationClient.ParseCredential(c.AdminUsername, c.AdminPassword),
        c.AllowUntrustedCertificate, HandlerFactory?.Invoke());

    /// <summary>Liest die übernehmbaren Ordner eines Postfachs samt Elementanzahl
    /// (Vorschau vor dem Start).</summary>
    public async Task<IReadOnlyList<FolderPreview>> PreviewAsync(ExchangeConnectionDto c,
        string? mailbox, CancellationToken ct)
    {
        using var ews = CreateClient(c);
        if (c.UseImpersonation && !string.IsNullOrWhiteSpace(mailbox))
            ews.ImpersonatedMailbox = mailbox.Trim();
        var folders = await ews.ListFoldersAsync(ct).ConfigureAwait(false);
        var paths = BuildPaths(folders);
        // The preview uses the same filters as the mail import: no root, no unknown kinds, no
        // folders outside the root and no skipped system folders.
        return folders.Where(f => f.Distinguished != "msgfolderroot" && f.Kind != EwsFolderKind.Other &&
                paths.ContainsKey(f.Id) && !IsSkippedMailFolder(f, paths))
            .Select(f => new FolderPreview(paths[f.Id], f.Kind.ToString().ToLowerInvariant(), f.TotalCount))
            .OrderBy(f => f.Kind).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public sealed record FolderPreview(string Path, string Kind, int Items);

    /// <summary>Startet eine Migration im Hintergrund.</summary>
    public ExchangeMigrationJob Start(ExchangeMigrationRequestDto req, Principal admin)
    {
        if (req.Mailboxes.Count == 0) throw new ArgumentException("No mailboxes selected.");
        if (!req.Connection.UseImpersonation && req.Mailboxes.Count > 1)
            throw new ArgumentException("Without impersonation only the mailbox of the given account can be migrated.");
        // Validierung: URL gültig?
        _ = EwsMigrationClient.NormalizeEwsUrl(req.Connection.EwsUrl);

        var job = new ExchangeMigrationJob
        {
            Source = EwsMigrationClient.NormalizeEwsUrl(req.Connection.EwsUrl).Host,
            StartedBy = admin.Name,
            Mailboxes = req.Mailboxes.Select(m => new ExchangeMailboxProgress
            {
                Address = m.PrimaryAddress.Trim().ToLowerInvariant(),
                DisplayName = m.DisplayName?.Trim() ?? string.Empty
            }).ToList()
        };
        // Finished jobs beyond the nine most recent are dropped before the new one is added.
        // Running jobs are never removed here. The job list lives only in memory.
        foreach (var old in _jobs.Values.Where(j => j.State != "running")
                                        .OrderByDescending(j => j.StartedUtc).Skip(9))
            _jobs.TryRemove(old.Id, out _);
        _jobs[job.Id] = job;
        // The job runs detached. RunAsync catches its own exceptions and records the outcome on
        // the job.
        _ = Task.Run(() => RunAsync(job, req, admin.TenantId));
        return job;
    }

    public async Task RunAsync(ExchangeMigrationJob job, ExchangeMigrationRequestDto req, Guid tenantId)
    {
        var ct = job.Cts.Token;
        try
        {
            using var ews = CreateClient(req.Connection);
            for (var i = 0; i < req.Mailboxes.Count; i++)
            {
                // job.Mailboxes was built from req.Mailboxes in the same order, so index i refers
                // to the same mailbox in both lists.
                var progress = job.Mailboxes[i];
                // After a cancel the loop keeps running only to mark each remaining mailbox
                // "cancelled". Their StartedUtc and FinishedUtc stay unset.
                if (ct.IsCancellationRequested) { progress.State = "cancelled"; continue; }
                progress.State = "running";
                progress.StartedUtc = DateTimeOffset.UtcNow;
                try
                {
                    // Without impersonation the client reads the mailbox of the login account.
                    // Start therefore allows only one mailbox in that case.
                    ews.ImpersonatedMailbox = req.Connection.UseImpersonation ? progress.Address : null;
                    await MigrateMailboxAsync(ews, req, req.Mailboxes[i], progress, tenantId, ct)
                        .ConfigureAwait(false);
                    progress.State = "done";
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    progress.State = "cancelled";
                }
                catch (Exception ex)
                {
                    progress.State = "failed";
                    progress.Error(ex is EwsException e ? FriendlyEwsError(e) : ex.Message);
                    _exceptions.Record(ex, "Migration", "Exchange:" + progress.Address, Evribex.Core.Diagnostics.ExceptionSeverity.Error, null, progress.Address);
                }
                finally
                {
                    progress.CurrentFolder = string.Empty;
                    progress.FinishedUtc = DateTimeOffset.UtcNow;
                }
            }
            // Cancellation takes precedence over failures. "failed" needs every mailbox to have
            // failed; Start guarantees at least one mailbox, so All is never true on an empty
            // list.
            job.State = ct.IsCancellationRequested ? "cancelled"
                : job.Mailboxes.All(m => m.State == "failed") ? "failed"
                : job.Mailboxes.Any(m => m.State == "failed") ? "done-with-errors" : "done";
        }
        catch (Exception ex)
        {
            job.State = "failed";
            job.Error = ex.Message;
            _logger.LogWarning(ex, "Exchange migration job {Job} failed", job.Id);
        }
        finally
        {
            job.FinishedUtc = DateTimeOffset.UtcNow;
            // CancellationToken.None makes the cache refresh run even for a cancelled job, since
            // accounts and aliases may already have been created.
            await _hotCache.RefreshAsync(CancellationToken.None).ConfigureAwait(false);
            var done = job.Mailboxes;
            _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Migration",
                $"Exchange migration from {job.Source}: {done.Count(m => m.State == "done")}/{done.Count} mailboxes, " +
                $"{done.Sum(m => m.MailImported)} mails, {done.Sum(m => m.Calendar)} appointments, " +
                $"{done.Sum(m => m.Contacts)} contacts, {done.Sum(m => m.Notes)} notes, {done.Sum(m => m.Tasks)} tasks."));
        }
    }

    /// <summary>EWS-Fehler → verständliche Fehlermeldung.</summary>
    public static string FriendlyEwsError(EwsException e) => e.Code switch
    {
        "Unauthorized" => "Anmeldung am Exchange fehlgeschlagen (Benutzername oder Passwort).",
        "ErrorImpersonateUserDenied" or
        "ErrorImpersonationDenied" => "Dem Admin-Konto fehlt die Rolle ApplicationImpersonation (siehe Hinweis im Admin).",
        "ErrorNonExistentMailbox" => "Postfach existiert auf dem Exchange nicht.",
        "ErrorMailboxMoveInProgress" => "Postfach wird auf dem Exchange gerade verschoben.",
        _ => e.Message
    };

    private async Task MigrateMailboxAsync(EwsMigrationClient ews, ExchangeMigrationRequestDto req,
        ExchangeMigrationMailboxDto source, ExchangeMailboxProgress progress, Guid tenantId, CancellationToken ct)
    {
        progress.CurrentFolder = "#folders";
        // Folders are listed before the account is ensured. If EWS rejects the mailbox (login,
        // impersonation, nonexistent mailbox), no local account or domain gets created.
        var folders = await ews.ListFoldersAsync(ct).ConfigureAwait(false);
        var user = await EnsureAccountAsync(req, source, progress, tenantId, ct).ConfigureAwait(false);
        var paths = BuildPaths(folders);

        if (req.IncludeMail)
            await MigrateMailAsync(ews, user, folders, paths, progress, ct).ConfigureAwait(false);

        // The default DAV collections must exist before the loop, so standard folders resolve to
        // the "default" slug in ResolveCollectionAsync.
        await _mailStore.EnsureDefaultDavCollectionsAsync(user.Id, ct).ConfigureAwait(false);
        // Mail folders fall into the "_ => false" case here, so they are not processed a second
        // time.
        foreach (var f in folders.Where(f => paths.ContainsKey(f.Id) && f.Distinguished != "msgfolderroot"))
        {
            ct.ThrowIfCancellationRequested();
            var include = f.Kind switch
            {
                EwsFolderKind.Calendar => req.IncludeCalendar,
                EwsFolderKind.Contacts => req.IncludeContacts,
                EwsFolderKind.Notes => req.IncludeNotes,
                EwsFolderKind.Tasks => req.IncludeTasks,
                _ => false
            };
            if (!include) continue;
            progress.CurrentFolder = paths[f.Id];
            await MigrateDavFolderAsync(ews, user, f, paths[f.Id], progress, ct).ConfigureAwait(false);
        }
    }

    // --- Konto --------------------------------------------------------------------

    private async Task<Principal> EnsureAccountAsync(ExchangeMigrationRequestDto req,
        ExchangeMigrationMailboxDto source, ExchangeMailboxProgress progress, Guid tenantId, CancellationToken ct)
    {
        var primary = source.PrimaryAddress.Trim().ToLowerInvariant();
        var user = await _mailStore.GetPrincipalByAddressAsync(primary, ct).ConfigureAwait(false);
        if (user is null)
        {
            if (!req.CreateMissingAccounts)
                throw new InvalidOperationException($"Konto {primary} existiert nicht (Anlegen ist ausgeschaltet).");
            // The account takes the tenant of the domain. For an existing domain that may differ
            // from the admin's tenantId, which is only used when a domain is created.
            var domain = await EnsureDomainAsync(primary, req.CreateMissingDomains, tenantId, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Domain von {primary} existiert nicht (Anlegen ist ausgeschaltet).");
            var password = GeneratePassword();
            user = new Principal
            {
                TenantId = domain.TenantId,
                DomainId = domain.Id,
                Type = PrincipalType.User,
                Role = AdminRole.None,
                Name = primary,
                DisplayName = string.IsNullOrWhiteSpace(source.DisplayName) ? primary : source.DisplayName.Trim(),
                PasswordPhc = PasswordHasher.Hash(password),
                IsActive = true
            };
            await _mailStore.UpsertPrincipalAsync(user, ct).ConfigureAwait(false);
            await _mailStore.UpsertAddressAsync(
                new PrincipalAddress { Address = primary, PrincipalId = user.Id, TenantId = user.TenantId, IsPrimary = true }, ct)
                .ConfigureAwait(false);
            progress.AccountCreated = true;
            // The plain initial password is kept only in the in-memory progress, and only for
            // accounts created in this run.
            progress.InitialPassword = password;
        }
        if (string.IsNullOrEmpty(progress.DisplayName)) progress.DisplayName = user.DisplayName ?? string.Empty;
        await _mailStore.EnsureDefaultMailboxesAsync(user.Id, ct).ConfigureAwait(false);

        // Weitere SMTP-Adressen als Aliase (nur eigene Postfächer, vorhandene werden nicht übernommen).
        foreach (var address in source.Addresses ?? Array.Empty<string>())
        {
            var a = address.Trim().ToLowerInvariant();
            // Entries that are empty, equal to the primary address or contain no '@' are not
            // aliases.
            if (a.Length == 0 || a == primary || !a.Contains('@')) continue;
            var owner = await _mailStore.GetPrincipalByAddressAsync(a, ct).ConfigureAwait(false);
            if (owner is not null)
            {
                // An address that already belongs to this user is skipped silently. One owned by
                // another principal is reported.
                if (owner.Id != user.Id) progress.Error($"Adresse {a} gehört bereits {owner.Name}, nicht übernommen.");
                continue;
            }
            var domain = await EnsureDomainAsync(a, req.CreateMissingDomains, user.TenantId, ct).ConfigureAwait(false);
            if (domain is null)
            {
                progress.Error($"Domain von {a} existiert nicht, Adresse nicht übernommen.");
                continue;
            }
            await _mailStore.UpsertAddressAsync(new PrincipalAddress
            {
                Address = a, PrincipalId = user.Id, TenantId = user.TenantId, IsPrimary = false, IsEnabled = true,
                Description = "Exchange-Migration"
            }, ct).ConfigureAwait(false);
            progress.AliasesAdded.Add(a);
        }
        // The cache is refreshed only when an account or alias was actually added.
        if (progress.AccountCreated || progress.AliasesAdded.Count > 0)
            await _hotCache.RefreshAsync(ct).ConfigureAwait(false);
        return user;
    }

    private async Task<MailDomain?> EnsureDomainAsync(string address, bool create, Guid tenantId, CancellationToken ct)
    {
        var domainName = address[(address.IndexOf('@') + 1)..].ToLowerInvariant();
        var existing = await _mailStore.GetDomainByNameAsync(domainName, ct).ConfigureAwait(false);
        if (existing is not null || !create) return existing;
        var key = DkimSignerService.GenerateEd25519(domainName);
        var d = new MailDomain
        {
            TenantId = tenantId,
            Name = domainName,
            DkimSelector = key.Selector,
            DkimAlgorithm = key.Algorithm,
            DkimPrivateKeyPem = key.PrivateKeyPem
        };
        // The domain gets the Ed25519 key generated above as well as the second key added by
        // EnsureDualDkimKeys. The out value is discarded.
        d = DkimSignerService.EnsureDualDkimKeys(d, out _, "ed25519-sha256");
        await _mailStore.UpsertDomainAsync(d, ct).ConfigureAwait(false);
        return d;
    }

    // --- Mails --------------------------------------------------------------------

    /// <summary>Exchange-Systemordner (englisch/deutsch) auf oberster Ebene, deren Inhalt
    /// nicht übernommen wird.</summary>
    private static readonly HashSet<string> SkippedTopLevel = new(StringComparer.OrdinalIgnoreCase)
    {
        "Sync Issues", "Synchronisierungsprobleme", "Outbox", "Postausgang",
        "Conversation History", "Unterhaltungsverlauf", "RSS Feeds", "RSS-Feeds",
        "RSS Subscriptions", "RSS-Abonnements", "Yammer Root", "Files", "Dateien",
        "Social Activity Notifications", "Benachrichtigungen zu sozialen Aktivitäten",
        "ExternalContacts", "PersonMetadata", "Recoverable Items"
    };

    private async Task MigrateMailAsync(EwsMigrationClient ews, Principal user,
        IReadOnlyList<EwsFolder> folders, IReadOnlyDictionary<string, string> paths,
        ExchangeMailboxProgress progress, CancellationToken ct)
    {
        var boxes = (await _mailStore.ListMailboxesAsync(user.Id, ct).ConfigureAwait(false)).ToList();
        var seenHashes = new Dictionary<Guid, HashSet<string>>();
        var imported = LoadImportedIndex(user.Id);
        var localByExchangeId = new Dictionary<string, Mailbox>(StringComparer.Ordinal);
        var byId = folders.ToDictionary(f => f.Id, StringComparer.Ordinal);
        // First throws when there is no msgfolderroot. The exception fails this mailbox through
        // the per-mailbox catch in RunAsync.
        var rootId = folders.First(f => f.Distinguished == "msgfolderroot").Id;

        // Eltern vor Kindern: Anzahl der Pfadtrenner als Tiefe.
        var ordered = folders
            .Where(f => f.Kind == EwsFolderKind.Mail && paths.ContainsKey(f.Id) &&
                        f.Distinguished != "msgfolderroot" && !IsSkippedMailFolder(f, paths))
            .OrderBy(f => paths[f.Id].Count(ch => ch == '/')).ToList();

        await using var indexWriter = OpenImportedIndexWriter(user.Id);
        foreach (var f in ordered)
        {
            ct.ThrowIfCancellationRequested();
            progress.CurrentFolder = paths[f.Id];
            var special = SpecialFor(f.Distinguished);
            Mailbox target;
            // Distinguished Exchange folders land in the existing special-use mailbox whatever
            // their display name is. For example, a localized inbox name still ends up in the
            // local Inbox.
            if (special != SpecialUseFolder.None && boxes.FirstOrDefault(b => b.SpecialUse == special) is { } existing)
                target = existing;
            else
            {
                var parentLocal = f.ParentId != rootId && localByExchangeId.TryGetValue(f.ParentId, out var parent)
                    ? (Guid?)parent.Id : null;
                // If the parent is a known Exchange folder without a local mailbox, the child is
                // skipped too. That happens when the parent was skipped or is not a mail folder.
                // Because parents are ordered first, a missing entry here means the parent was
                // already given up on.
                if (f.ParentId != rootId && parentLocal is null && byId.ContainsKey(f.ParentId))
                    continue; // Eltern konnten nicht angelegt werden → überspringen
                var name = string.IsNullOrWhiteSpace(f.DisplayName) ? "Ordner" : f.DisplayName.Trim().Replace('/', '-');
                // Reusing a mailbox with the same name under the same parent, compared
                // case-insensitively, keeps reruns from creating duplicate folders.
                var same = boxes.FirstOrDefault(b => b.ParentId == parentLocal && b.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                           ?? boxes.FirstOrDefault(b => parentLocal == null && b.ParentId == null && b.SpecialUse != SpecialUseFolder.None &&
                                                        b.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                           ?? await CreateMailboxAsync(user.Id, parentLocal, name, boxes, progress, ct).ConfigureAwait(false);
                target = same;
            }
            // The mapping is recorded even for empty folders, so their children can still find a
            // local parent.
            localByExchangeId[f.Id] = target;
            if (f.TotalCount == 0) continue;

            // The known hashes are loaded once per local mailbox and shared by every Exchange
            // folder that maps onto it. Otherwise two source folders merged into one target could
            // import the same mail twice.
            if (!seenHashes.TryGetValue(target.Id, out var hashes))
            {
                var existingMeta = await _mailStore.ListMessagesInMailboxAsync(target.Id, true, ct).ConfigureAwait(false);
                hashes = existingMeta.Select(m => m.BlobSha256Hex).ToHashSet(StringComparer.OrdinalIgnoreCase);
                seenHashes[target.Id] = hashes;
            }

            var refs = await ews.ListItemIdsAsync(f.Id, ct).ConfigureAwait(false);
            // Ids already in the import index are never fetched and count as skipped.
            var todo = refs.Where(r => !imported.Contains(IndexKey(r.Id))).Select(r => r.Id).ToList();
            progress.MailSkipped += refs.Count - todo.Count;

            foreach (var batch in todo.Chunk(MimeBatch))
            {
                ct.ThrowIfCancellationRequested();
                var items = await ews.GetMimeItemsAsync(batch, ct).ConfigureAwait(false);
                foreach (var (item, error, id) in items)
                {
                    if (item?.Mime is null)
                    {
                        progress.Error($"{paths[f.Id]}: Element nicht lesbar ({error ?? "kein MIME-Inhalt"}).");
                        continue;
                    }
                    try
                    {
                        using var ms = new MemoryStream(item.Mime, writable: false);
                        // The blob store computes the content hash that the dedupe check compares
                        // with existing messages.
                        var blob = await _blobStore.PutAsync(ms, null, ct).ConfigureAwait(false);
                        // HashSet.Add returns false when the same content is already in this local
                        // mailbox, either from before or from earlier in this run. That item
                        // counts as skipped but is still indexed.
                        if (hashes.Add(blob.Sha256Hex))
                        {
                            // A second stream is needed because PutAsync has already consumed the
                            // first one.
                            using var parse = new MemoryStream(item.Mime, writable: false);
                            var msg = await MimeMessage.LoadAsync(parse, ct).ConfigureAwait(false);
                            var flags = (item.IsRead ? MessageFlags.Seen : MessageFlags.None)
                                      | (item.IsFlagged ? MessageFlags.Flagged : MessageFlags.None);
                            await _deliveryPipeline
                                .StoreAndIndexIntoMailboxAsync(user, target, msg, item.Mime, blob, flags, Array.Empty<string>(), null, ct)
                                .ConfigureAwait(false);
                            progress.MailImported++;
                            progress.Bytes += item.Mime.Length;
                        }
                        else progress.MailSkipped++;
                        // The index key is written only after the item was stored or recognised as
                        // a duplicate. Items that threw, or were unreadable and skipped above,
                        // stay out of the index and are fetched again on the next run.
                        var key = IndexKey(id);
                        if (imported.Add(key)) await indexWriter.WriteLineAsync(key).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex) { progress.Error($"{paths[f.Id]}: {ex.Message}"); }
                }
                // Flushing after every batch bounds what a crash or cancellation can lose to the
                // current batch's index lines. Those items are fetched again on the next run and
                // then caught by the content hash check.
                await indexWriter.FlushAsync(ct).ConfigureAwait(false);
            }
        }
    }

    private async Task<Mailbox> CreateMailboxAsync(Guid principalId, Guid? parentId, string name,
        List<Mailbox> cache, ExchangeMailboxProgress progress, CancellationToken ct)
    {
        var mb = new Mailbox { PrincipalId = principalId, ParentId = parentId, Name = name, SpecialUse = SpecialUseFolder.None };
        await _mailStore.UpsertMailboxAsync(mb, ct).ConfigureAwait(false);
        // The new mailbox is appended to the shared list, so later folders in this run can match
        // it by name.
        cache.Add(mb);
        progress.FoldersCreated++;
        return mb;
    }

    private static SpecialUseFolder SpecialFor(string? distinguished) => distinguished switch
    {
        "inbox" => SpecialUseFolder.Inbox,
        "sentitems" => SpecialUseFolder.Sent,
        "drafts" => SpecialUseFolder.Drafts,
        "deleteditems" => SpecialUseFolder.Trash,
        "junkemail" => SpecialUseFolder.Junk,
        _ => SpecialUseFolder.None
    };

    private static bool IsSkippedMailFolder(EwsFolder f, IReadOnlyDictionary<string, string> paths)
    {
        // Distinguished folders and non-mail folders are never skipped. Callers must make sure
        // paths contains f.Id.
        if (f.Kind != EwsFolderKind.Mail || f.Distinguished is not null) return false;
        if (f.FolderClass.StartsWith("IPF.Note.OutlookHomepage", StringComparison.OrdinalIgnoreCase))
            return true; // Outlook-Startseite
        // Example: "Sync Issues/Conflicts" gives the top segment "Sync Issues", so every folder
        // below a skipped system folder is skipped too.
        var top = paths[f.Id].Split('/')[0];
        return SkippedTopLevel.Contains(top);
    }

    // --- Hilfen ------------------------------------------------------------------

    internal static DateTimeOffset? ParseIcsTime(string? v)
    {
        // Values without an offset are taken as UTC. Null or unparsable input yields null.
        if (!DateTimeOffset.TryParse(v, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var d)) return null;
        return d.ToUniversalTime();
    }

    // --- Ordnerpfade -------------------------------------------------------------
    /// <summary>Baut aus der flachen EWS-Ordnerliste die Pfade relativ zum Postfach-Stamm
    /// (msgfolderroot). Ordner außerhalb des Stamms fehlen im Ergebnis.</summary>
    public static Dictionary<string, string> BuildPaths(IReadOnlyList<EwsFolder> folders)
    {
        var byId = folders.ToDictionary(f => f.Id, StringComparer.Ordinal);
        var rootId = folders.FirstOrDefault(f => f.Distinguished == "msgfolderroot")?.Id;
        var paths = new Dictionary<string, string>(StringComparer.Ordinal);
        if (rootId is null) return paths;
        paths[rootId] = string.Empty;
        foreach (var f in folders)
        {
            var segments = new List<string>();
            var cur = f;
            // The guard limits the walk to 64 levels and ends parent cycles. Folders deeper than
            // that get no path.
            var guard = 0;
            while (cur is not null && cur.Id != rootId && guard++ < 64)
            {
                segments.Add(cur.DisplayName.Replace('/', '-'));
                // An unknown parent sets cur to null, and such folders are left out of the result.
                byId.TryGetValue(cur.ParentId, out cur);
            }
            // The root keeps its empty path. Example: root → "Inbox" → "Projects" gives
            // "Inbox/Projects".
            if (cur?.Id == rootId && f.Id != rootId)
            {
                segments.Reverse();
                paths[f.Id] = string.Join('/', segments);
            }
        }
        return paths;
    }

    private async Task MigrateDavFolderAsync(EwsMigrationClient ews, Principal user, EwsFolder f,
        string path, ExchangeMailboxProgress progress, CancellationToken ct)
    {
        var kind = f.Kind switch
        {
            EwsFolderKind.Calendar => DavCollectionKind.Calendar,
            EwsFolderKind.Contacts => DavCollectionKind.AddressBook,
            EwsFolderKind.Notes => DavCollectionKind.Notes,
            _ => DavCollectionKind.Tasks
        };
        var col = await ResolveCollectionAsync(user.Id, kind, f, ct).ConfigureAwait(false);
        var refs = await ews.ListItemIdsAsync(f.Id, ct).ConfigureAwait(false);
        // Calendars and contacts come as exported iCalendar or vCard MIME in small batches. Notes
        // and tasks are built from properties in larger batches.
        var viaMime = kind is DavCollectionKind.Calendar or DavCollectionKind.AddressBook;
        var count = 0;
        // Distribution lists are not imported.
        foreach (var batch in refs.Where(r => !r.ItemClass.StartsWith("IPM.DistList", StringComparison.OrdinalIgnoreCase))
                                  .Select(r => r.Id).Chunk(viaMime ? MimeBatch : PropBatch))
        {
            ct.ThrowIfCancellationRequested();
            var items = viaMime
                ? await ews.GetMimeItemsAsync(batch, ct).ConfigureAwait(false)
                : await ews.GetPropertyItemsAsync(batch, ct).ConfigureAwait(false);
            var fallbackIds = new List<string>();
            foreach (var (item, error, id) in items)
            {
                if (item is null) { progress.Error($"{path}: Element nicht lesbar ({error})."); continue; }
                try
                {
                    string? raw = kind switch
                    {
                        DavCollectionKind.Calendar => ExtractPart(item.Mime, "BEGIN:VCALENDAR", "END:VCALENDAR", "text/calendar"),
                        DavCollectionKind.AddressBook => ExtractPart(item.Mime, "BEGIN:VCARD", "END:VCARD", "text/vcard", "text/x-vcard", "text/directory"),
                        DavCollectionKind.Notes => BuildNote(item),
                        _ => BuildTask(item)
                    };
                    if (raw is null)
                    {
                        // Contacts whose MIME holds no vCard are fetched again as properties and
                        // converted by BuildVCard. BuildNote and BuildTask never return null, so
                        // only appointments reach the error below.
                        if (kind == DavCollectionKind.AddressBook) { fallbackIds.Add(id); continue; }
                        progress.Error($"{path}: Termin ohne iCalendar-Inhalt übersprungen.");
                        continue;
                    }
                    if (await PutDavAsync(user, col, kind, item.Id, raw, ct).ConfigureAwait(false)) count++;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex) { progress.Error($"{path}: {ex.Message}"); }
            }
            if (fallbackIds.Count > 0)
            {
                foreach (var (item, error, _) in await ews.GetPropertyItemsAsync(fallbackIds, ct).ConfigureAwait(false))
                {
                    if (item is null) { progress.Error($"{path}: Kontakt nicht lesbar ({error})."); continue; }
                    if (await PutDavAsync(user, col, kind, item.Id, BuildVCard(item), ct).ConfigureAwait(false)) count++;
                }
            }
        }
        switch (kind)
        {
            case DavCollectionKind.Calendar: progress.Calendar += count; break;
            case DavCollectionKind.AddressBook: progress.Contacts += count; break;
            case DavCollectionKind.Notes: progress.Notes += count; break;
            default: progress.Tasks += count; break;
        }
        // The change event is published only when at least one item was written.
        if (count > 0) _eventBus.Publish(new GroupwareChangedEvent(user.Id, kind, col.Slug));
    }

    /// <summary>Standardordner landen in der Default-Sammlung, alle anderen in einer eigenen
    /// ex-Sammlung je Ordner; vorhandene Sammlungen werden weitergenutzt.</summary>
    private async Task<DavCollection> ResolveCollectionAsync(Guid principalId, DavCollectionKind kind,
        EwsFolder f, CancellationToken ct)
    {
        // The standard folders share the "default" collection. Any other folder gets "ex-" plus a
        // hash of its Exchange id, which is stable across runs, so reruns reuse the same
        // collection.
        var slug = f.Distinguished is "calendar" or "contacts" or "notes" or "tasks" ? "default" : "ex-" + ShortHash(f.Id);
        var col = await _mailStore.GetDavCollectionBySlugAsync(principalId, kind, slug, ct).ConfigureAwait(false);
        if (col is not null) return col;
        col = new DavCollection { PrincipalId = principalId, Kind = kind, Slug = slug,
            DisplayName = string.IsNullOrWhiteSpace(f.DisplayName) ? "Exchange" : f.DisplayName.Trim() };
        await _mailStore.UpsertDavCollectionAsync(col, ct).ConfigureAwait(false);
        // The collection is read back after the upsert to get the stored record. The local object
        // is only a fallback.
        return await _mailStore.GetDavCollectionBySlugAsync(principalId, kind, slug, ct).ConfigureAwait(false) ?? col;
    }

    private async Task<bool> PutDavAsync(Principal user, DavCollection col, DavCollectionKind kind,
        string exchangeId, string raw, CancellationToken ct)
    {
        // The UID from the content decides the href. Only items without a UID fall back to a hash
        // of the Exchange id.
        var uid = AppleImapNotesBridge.ExtractIcsProp(raw, "UID");
        if (string.IsNullOrWhiteSpace(uid)) uid = "ex-" + ShortHash(exchangeId);
        var base64 = SafeHref(uid);
        var extension = kind == DavCollectionKind.AddressBook ? ".vcf" : ".ics";
        var href = base64 + extension;
        var existing = await _mailStore.GetDavItemByHrefAsync(col.Id, href, ct).ConfigureAwait(false);
        // An unchanged, non-deleted item is left alone and does not count. A soft-deleted item is
        // written again under its existing Id.
        if (existing is not null && existing.DeletedAtUtc is null && SameContent(existing.RawData, raw))
            return false;
        var isCard = kind == DavCollectionKind.AddressBook;
        var summary = AppleImapNotesBridge.ExtractIcsProp(raw, isCard ? "FN" : "SUMMARY");
        var secondary = isCard
            ? string.Join(" · ", new[] { "EMAIL", "ORG", "TEL" }.Select(p => AppleImapNotesBridge.ExtractIcsProp(raw, p))
                                                                 .Where(s => !string.IsNullOrWhiteSpace(s)))
            : AppleImapNotesBridge.ExtractIcsProp(raw, "LOCATION");
        await _mailStore.PutDavItemAsync(new DavResourceItem
        {
            Id = existing?.Id ?? Guid.CreateVersion7(), CollectionId = col.Id, PrincipalId = user.Id,
            HrefName = href, Uid = uid, ETag = "\"pending\"",
            ContentType = isCard ? "text/vcard; charset=utf-8" : "text/calendar; charset=utf-8",
            RawData = raw, Summary = summary, SecondaryText = secondary,
            StartUtc = isCard ? null : AppleImapNotesBridge.ParseIcsTime(AppleImapNotesBridge.ExtractIcsProp(raw, "DTSTART")),
            EndUtc = isCard ? null : AppleImapNotesBridge.ParseIcsTime(AppleImapNotesBridge.ExtractIcsProp(raw, "DTEND"))
        }, null, false, ct).ConfigureAwait(false);
        return true;
    }

    public static string? ExtractPart(byte[]? mime, string begin, string end, params string[] contentTypes)
    {
        if (mime is null || mime.Length == 0) return null;
        var text = Encoding.UTF8.GetString(mime);
        var i = text.IndexOf(begin, StringComparison.OrdinalIgnoreCase);
        // Content that starts with the block, with only whitespace before it, is used directly.
        // Otherwise the matching MIME parts are searched, and as a last resort the first match
        // anywhere in the raw text is taken.
        if (i >= 0 && text[..i].Trim().Length == 0) return Slice(text, i, end);
        try
        {
            using var ms = new MemoryStream(mime, writable: false);
            var message = MimeMessage.Load(ms);
            foreach (var part in message.BodyParts.OfType<MimePart>())
            {
                if (!contentTypes.Any(ct => part.ContentType.MimeType.Equals(ct, StringComparison.OrdinalIgnoreCase))) continue;
                var body = part is TextPart tp ? tp.Text : ReadPart(part);
                var idx = body.IndexOf(begin, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0) return Slice(body, idx, end);
            }
        }
        catch (FormatException) { /* kein MIME */ }
        return i >= 0 ? Slice(text, i, end) : null;
    }

    private static string ReadPart(MimePart part)
    {
        using var ms = new MemoryStream();
        part.Content?.DecodeTo(ms);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static string Slice(string text, int start, string end)
    {
        // The last end marker is used, so the whole outer block is kept. Without an end marker
        // after the start, the rest of the text is taken.
        var lastEnd = text.LastIndexOf(end, StringComparison.OrdinalIgnoreCase);
        var slice = lastEnd > start ? text[start..(lastEnd + end.Length)] : text[start..];
        // Line endings become CRLF with exactly one trailing CRLF. Example: "a\nb\r\n\r\n" gives
        // "a\r\nb\r\n".
        return slice.Replace("\r\n", "\n").Replace("\n", "\r\n").TrimEnd() + "\r\n";
    }

    /// <summary>Exchange-Notiz → VJOURNAL; ohne Betreff dient die erste Textzeile als Titel.</summary>
    private static string BuildNote(EwsItem item)
    {
        var subject = item.Props.GetValueOrDefault("Subject") ?? string.Empty;
        var body = (item.Props.GetValueOrDefault("Body") ?? string.Empty).Replace("\r\n", "\n").Trim();
        // Without a subject, the first body line becomes the title; "Notiz" is used only when that
        // is empty too.
        if (subject.Length == 0) subject = body.Split('\n')[0].Trim();
        if (subject.Length == 0) subject = "Notiz";
        return AppleImapNotesBridge.BuildVJournalIcs("ex-" + ShortHash(item.Id), subject, body,
            item.Categories.FirstOrDefault(), null);
    }

    /// <summary>Exchange-Aufgabe → VTODO inkl. Status, Erledigungsdatum und Priorität.</summary>
    private static string BuildTask(EwsItem item)
    {
        var status = item.Props.GetValueOrDefault("Status") ?? string.Empty;
        var imp = item.Props.GetValueOrDefault("Importance") ?? string.Empty;
        // High maps to 1 and Low maps to 9. Anything else maps to 0, which iCalendar treats as
        // undefined priority.
        var priority = imp.Equals("High", StringComparison.OrdinalIgnoreCase) ? 1
            : imp.Equals("Low", StringComparison.OrdinalIgnoreCase) ? 9 : 0;
        var body = (item.Props.GetValueOrDefault("Body") ?? string.Empty).Replace("\r\n", "\n").Trim();
        return AppleImapNotesBridge.BuildVTodoIcs("ex-" + ShortHash(item.Id),
            item.Props.GetValueOrDefault("Subject") is { Length: > 0 } s ? s : "Aufgabe",
            body.Length > 0 ? body : null,
            ParseIcsTime(item.Props.GetValueOrDefault("StartDate")),
            ParseIcsTime(item.Props.GetValueOrDefault("DueDate")),
            status.Equals("Completed", StringComparison.OrdinalIgnoreCase),
            ParseIcsTime(item.Props.GetValueOrDefault("CompleteDate")), priority);
    }

    public static string BuildVCard(EwsItem item)
    {
        // Backslashes are escaped first, so the backslashes added for ';', ',' and newlines are
        // not doubled.
        string Esc(string u) => u.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");
        var p = item.Props;
        var fn = p.GetValueOrDefault("DisplayName") ?? p.GetValueOrDefault("FileAs") ?? string.Empty;
        var given = p.GetValueOrDefault("CompleteName.FirstName") ?? p.GetValueOrDefault("GivenName") ?? string.Empty;
        var sur = p.GetValueOrDefault("CompleteName.LastName") ?? p.GetValueOrDefault("Surname") ?? string.Empty;
        if (fn.Length == 0) fn = (given + " " + sur).Trim();
        // FirstOrDefault on an empty list yields a default tuple whose Item2 is null, so "Kontakt"
        // is used.
        if (fn.Length == 0) fn = item.Emails.FirstOrDefault().Item2 ?? "Kontakt";

        var sb = new StringBuilder("BEGIN:VCARD\r\nVERSION:3.0\r\n");
        sb.Append($"UID:ex-{ShortHash(item.Id)}\r\n");
        sb.Append($"FN:{Esc(fn)}\r\n");
        // N lists the family name first and then the given name.
        sb.Append($"N:{Esc(sur)};{Esc(given)};;;\r\n");
        if (p.GetValueOrDefault("CompanyName") is { Length: > 0 } org)
            sb.Append($"ORG:{Esc(org)}{(p.GetValueOrDefault("Department") is { Length: > 0 } d ? ";" + Esc(d) : "")}\r\n");
        if (p.GetValueOrDefault("JobTitle") is { Length: > 0 } title)
            sb.Append($"TITLE:{Esc(title)}\r\n");
        foreach (var (_, raw) in item.Emails)
        {
            // An "SMTP:" prefix is stripped. Values without '@' are not written.
            var value = raw.StartsWith("SMTP:", StringComparison.OrdinalIgnoreCase) ? raw[5..] : raw;
            if (value.Contains('@')) sb.Append($"EMAIL;TYPE=INTERNET:{Esc(value)}\r\n");
        }
        foreach (var (key, num) in item.Phones)
        {
            var type = key switch { "MobilePhone" => "CELL", "HomePhone" or "HomePhone2" => "HOME", "BusinessFax" or "HomeFax" or "OtherFax" => "FAX", _ => "WORK" };
            sb.Append($"TEL;TYPE={type}:{Esc(num)}\r\n");
        }
        if (p.ContainsKey("Address.Street") || p.ContainsKey("Address.City"))
        {
            var type = p.GetValueOrDefault("Address.Key") == "Home" ? "HOME" : "WORK";
            sb.Append($"ADR;TYPE={type}:;;{Esc(p.GetValueOrDefault("Address.Street") ?? "")};" +
                      $"{Esc(p.GetValueOrDefault("Address.City") ?? "")};{Esc(p.GetValueOrDefault("Address.State") ?? "")};" +
                      $"{Esc(p.GetValueOrDefault("Address.PostalCode") ?? "")};{Esc(p.GetValueOrDefault("Address.CountryOrRegion") ?? "")}\r\n");
        }
        if (p.GetValueOrDefault("Body") is { Length: > 0 } note) sb.Append($"NOTE:{Esc(note.Trim())}\r\n");
        sb.Append("END:VCARD\r\n");
        return sb.ToString();
    }

    /// <summary>Vergleich ignoriert Zeitstempel-Zeilen, die sich bei jedem Export ändern
    /// (sonst würde jeder Lauf alle Einträge neu schreiben).</summary>
    private static bool SameContent(string? a, string b)
    {
        // Lines are compared one by one after dropping timestamp lines. A null stored value never
        // matches.
        IEnumerable<string> Lines(string s) => s.Replace("\r\n", "\n").Split('\n')
            .Where(l => !l.StartsWith("DTSTAMP:", StringComparison.OrdinalIgnoreCase)
                     && !l.StartsWith("LAST-MODIFIED:", StringComparison.OrdinalIgnoreCase)
                     && !l.StartsWith("CREATED:", StringComparison.OrdinalIgnoreCase)
                     && !l.StartsWith("REV:", StringComparison.OrdinalIgnoreCase));
        return a is not null && Lines(a).SequenceEqual(Lines(b));
    }

    private static string ShortHash(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)))[..24].ToLowerInvariant();

    /// <summary>HREF-Segment aus der UID; ungünstige oder überlange UIDs werden gehasht
    /// (Exchange-Event-UIDs erreichen leicht über 200 Byte).</summary>
    private static string SafeHref(string uid)
    {
        // Only UIDs of 1 to 120 characters drawn from letters, digits, '-', '_', '.' and '@' are
        // used unchanged in the href.
        var ok = uid.Length > 0 && uid.Length <= 120 &&
                 uid.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '@');
        return ok ? uid : "ex-" + ShortHash(uid);
    }

    private static string GeneratePassword()
    {
        // The alphabet leaves out I, O, l, 0 and 1. The result has the form XXXX-XXXX-XXXX-XXXX:
        // 16 random characters and 3 dashes.
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
        var sb = new StringBuilder();
        for (var i = 0; i < 16; i++)
        {
            if (i is 4 or 8 or 12) sb.Append('-');
            sb.Append(chars[RandomNumberGenerator.GetInt32(chars.Length)]);
        }
        return sb.ToString();
    }

    // --- Import-Index ------------------------------------------------------------

    private static string IndexKey(string exchangeItemId) => ShortHash(exchangeItemId);

    private string IndexPath(Guid principalId)
    {
        var dir = Path.Combine(_storageOptions.Value.DataDirectory, "migration", "exchange");
        // CreateDirectory does nothing when the directory already exists.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"{principalId:N}.idx");
    }

    private HashSet<string> LoadImportedIndex(Guid principalId)
    {
        var path = IndexPath(principalId);
        // The file holds one key per line, and empty lines are ignored. The index covers mail
        // only; DAV items are compared by content instead.
        return File.Exists(path)
            ? File.ReadLines(path).Where(l => l.Length > 0).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
    }

    private StreamWriter OpenImportedIndexWriter(Guid principalId) =>
        new(new FileStream(IndexPath(principalId), FileMode.Append, FileAccess.Write, FileShare.Read));
}
