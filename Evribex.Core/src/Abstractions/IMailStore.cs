using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>
/// The pivotal persistence abstraction common to ALL providers. Every method
/// is filtered by the calling tenant — implementations MUST enforce tenant
/// isolation; the engine never accesses rows directly.
///
/// Concurrency: implementations are responsible for serialising conflicting
/// writes for the same aggregate.
///
/// All methods take a CancellationToken so request cancellation
/// propagates cleanly into the storage layer.
/// </summary>
public interface IMailStore
{
    /// <summary>Identifies which provider this is, for TenantContext construction.</summary>
    StorageProviderType ProviderType { get; }

    /// <summary>Runs schema migrations idempotently. Called once at startup.</summary>
    System.Threading.Tasks.Task InitializeSchemaAsync(
        System.Threading.CancellationToken cancellationToken = default);

    // ---- Tenants ----------------------------------------------------------

    System.Threading.Tasks.Task UpsertTenantAsync(
        Tenant tenant, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<Tenant?> GetTenantByIdAsync(
        System.Guid id, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<Tenant?> GetTenantBySlugAsync(
        string slug, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Tenant>> ListTenantsAsync(
        System.Threading.CancellationToken cancellationToken = default);

    // ---- Domains ----------------------------------------------------------

    System.Threading.Tasks.Task UpsertDomainAsync(
        MailDomain domain, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<MailDomain?> GetDomainByIdAsync(
        System.Guid id, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<MailDomain?> GetDomainByNameAsync(
        string name, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// A null tenantId drops only the explicit tenant filter; the calling-tenant isolation required
    /// of every method still applies.
    /// </summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<MailDomain>> ListDomainsAsync(
        System.Guid? tenantId = null,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Hard deletes a domain.</summary>
    System.Threading.Tasks.Task DeleteDomainAsync(
        System.Guid id, System.Threading.CancellationToken cancellationToken = default);

    // ---- Principals & addresses ------------------------------------------

    System.Threading.Tasks.Task UpsertPrincipalAsync(
        Principal principal, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<Principal?> GetPrincipalByIdAsync(
        System.Guid id, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// GetAddressOwnerAsync forwards here by default. Unless a backend overrides that method,
    /// resolving an alias at delivery and at SMTP auth works only if this lookup also matches
    /// aliases.
    /// </summary>
    System.Threading.Tasks.Task<Principal?> GetPrincipalByAddressAsync(
        string emailAddress, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Both id filters are optional. Principals marked deleted are left out unless includeDeleted
    /// is true.
    /// </summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Principal>> ListPrincipalsAsync(
        System.Guid? tenantId = null,
        System.Guid? domainId = null,
        bool includeDeleted = false,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Seat check: does one more (not-yet-counted) principal fit the deployment's
    /// license ceiling? The default allows it.
    /// </summary>
    System.Threading.Tasks.Task<bool> IsPrincipalWithinLicenseCeilingAsync(
        Principal principal, System.Threading.CancellationToken cancellationToken = default)
        { return System.Threading.Tasks.Task.FromResult(true); }

    /// <summary>
    /// Resolve which principal owns a given email address (primary or alias).
    /// Used both at delivery time (route recipient → principal) and at SMTP
    /// auth time (envelope return-path identity check).
    /// </summary>
    System.Threading.Tasks.Task<Principal?> GetAddressOwnerAsync(
        string emailAddress, System.Threading.CancellationToken cancellationToken = default)
        => GetPrincipalByAddressAsync(emailAddress, cancellationToken);

    /// <summary>
    /// Alias rows written here are among the addresses GetAddressOwnerAsync is expected to resolve.
    /// </summary>
    System.Threading.Tasks.Task UpsertAddressAsync(
        PrincipalAddress address, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<PrincipalAddress>> ListAddressesAsync(
        System.Guid principalId, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Keyed by the address string alone, not by an id or by its owner.
    /// </summary>
    System.Threading.Tasks.Task DeleteAddressAsync(
        string address, System.Threading.CancellationToken cancellationToken = default);

    // ---- Distribution-list membership (PrincipalListMembers) -------------

    /// <summary>
    /// Atomic full replacement of <paramref name="listPrincipalId"/>'s member
    /// roster: delete all its PrincipalListMembers rows and insert one per
    /// distinct address in <paramref name="memberAddresses"/>, in one
    /// transaction (no committed window where the list looks empty). Caller
    /// validates that the target is a Kind=MAILING_LIST principal.
    /// </summary>
    System.Threading.Tasks.Task SetListMembersAsync(
        System.Guid listPrincipalId,
        System.Collections.Generic.IReadOnlyList<string> memberAddresses,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns addresses, the same form SetListMembersAsync stores, not principal ids.
    /// </summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> ListMembersAsync(
        System.Guid listPrincipalId, System.Threading.CancellationToken cancellationToken = default);

    // ---- App passwords ----------------------------------------------------

    System.Threading.Tasks.Task InsertAppPasswordAsync(
        AppPassword appPassword, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<AppPassword>> ListAppPasswordsAsync(
        System.Guid principalId, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task DeleteAppPasswordAsync(
        System.Guid id, System.Threading.CancellationToken cancellationToken = default);

    // ---- Passkeys (WebAuthn) ----------------------------------------------

    System.Threading.Tasks.Task UpsertPasskeyAsync(
        PasskeyCredential credential, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// No principal id is taken; the credential id alone has to locate the passkey and, through it,
    /// its owner.
    /// </summary>
    System.Threading.Tasks.Task<PasskeyCredential?> GetPasskeyByCredentialIdAsync(
        string credentialIdBase64Url, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<PasskeyCredential>> ListPasskeysAsync(
        System.Guid principalId, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// The owner id accompanies the row id so the delete can be limited to that principal's own
    /// passkey.
    /// </summary>
    System.Threading.Tasks.Task DeletePasskeyAsync(
        System.Guid id, System.Guid principalId, System.Threading.CancellationToken cancellationToken = default);

    // ---- Sieve scripts ---------------------------------------------------

    System.Threading.Tasks.Task UpsertSieveScriptAsync(
        UserSieveScript script, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// At most one script comes back; null when the principal has none active.
    /// </summary>
    System.Threading.Tasks.Task<UserSieveScript?> GetActiveSieveScriptAsync(
        System.Guid principalId, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<UserSieveScript>> ListSieveScriptsAsync(
        System.Guid principalId, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// As with passkeys, the delete is scoped by owner as well as by id.
    /// </summary>
    System.Threading.Tasks.Task DeleteSieveScriptAsync(
        System.Guid id, System.Guid principalId, System.Threading.CancellationToken cancellationToken = default);

    // ---- Mailboxes --------------------------------------------------------

    System.Threading.Tasks.Task UpsertMailboxAsync(
        Mailbox mailbox, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<Mailbox?> GetMailboxByIdAsync(
        System.Guid id, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Names are looked up per principal, so the same folder name under two principals resolves to
    /// different mailboxes.
    /// </summary>
    System.Threading.Tasks.Task<Mailbox?> GetMailboxByNameAsync(
        System.Guid principalId, string name, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Mailbox>> ListMailboxesAsync(
        System.Guid principalId, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// The mail counterpart of EnsureDefaultDavCollectionsAsync, whose contract says it mirrors
    /// this method: idempotent seeding before first use.
    /// </summary>
    System.Threading.Tasks.Task EnsureDefaultMailboxesAsync(
        System.Guid principalId, System.Threading.CancellationToken cancellationToken = default);

    // ---- Blob store ref-counting -----------------------------------------

    /// <summary>
    /// Idempotently increment refcount on the existing blob, OR insert with
    /// refcount=1 if missing. Returns the descriptor after the operation.
    /// </summary>
    System.Threading.Tasks.Task<BlobDescriptor> UpsertBlobRefAsync(
        BlobDescriptor blob, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Blobs are keyed by SHA-256 hex, so identical content used by several messages is one
    /// descriptor whose refcount tracks its users.
    /// </summary>
    System.Threading.Tasks.Task<BlobDescriptor?> GetBlobDescriptorAsync(
        string sha256Hex, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Decrement refcount; caller is responsible for unlinking the disk file
    /// if the count reaches zero.
    /// </summary>
    System.Threading.Tasks.Task<int> DecrementBlobRefAsync(
        string sha256Hex, System.Threading.CancellationToken cancellationToken = default);

    // ---- OCR text cache ---------------------------------------------------

    /// <summary>
    /// The cached OCR/extracted text of an attachment blob, or null if not yet
    /// extracted.
    /// </summary>
    System.Threading.Tasks.Task<string?> GetCachedAttachmentTextAsync(
        string attachmentSha256Hex, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Keyed by the attachment's SHA-256, so identical attachments share one cached text. After
    /// this call, GetCachedAttachmentTextAsync returns the text instead of null.
    /// </summary>
    System.Threading.Tasks.Task SetCachedAttachmentTextAsync(
        string attachmentSha256Hex, string extractedText,
        System.Threading.CancellationToken cancellationToken = default);

    // ---- Messages ---------------------------------------------------------

    System.Threading.Tasks.Task<MailMessageMeta> AppendMessageAsync(
        MailMessageMeta message, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<MailMessageMeta?> GetMessageByIdAsync(
        System.Guid id, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Every default method in this interface that builds on this listing passes false.
    /// Soft-deleted messages therefore never appear in the default UID/flag listings, UID range
    /// fetches or JMAP pages.
    /// </summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<MailMessageMeta>> ListMessagesInMailboxAsync(
        System.Guid mailboxId, bool includeSoftDeleted = false,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// The per-mailbox UID/flag listing IMAP sync needs: every UID paired with
    /// its storage (IMAP-form) flags, ordered by UID. Backends may override this
    /// with a query that never deserialises the message bodies.
    /// </summary>
    async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<MessageUidFlags>> ListMessageUidFlagsAsync(
        System.Guid mailboxId, System.Threading.CancellationToken cancellationToken = default)
        => (await ListMessagesInMailboxAsync(mailboxId, false, cancellationToken).ConfigureAwait(false))
            .OrderBy(m => m.Uid)
            .Select(m => new MessageUidFlags(m.Uid, m.Flags))
            .ToList();

    /// <summary>
    /// Live messages in the mailbox whose UID falls in the normalized
    /// inclusive <paramref name="uidRanges"/>, ordered by UID. Backends may map
    /// these onto a native range predicate; this default scans and filters.
    /// </summary>
    async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<MailMessageMeta>> ListMessagesByUidRangesAsync(
        System.Guid mailboxId, System.Collections.Generic.IReadOnlyList<(long From, long To)> uidRanges,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Ranges are normalized before anything else, and Contains below is only ever handed this
        // normalized list, never the caller's raw input. Keep that pairing if either side changes.
        var ranges = Domain.MessageUidRanges.Normalize(uidRanges);
        // An empty normalized set matches nothing, so return before loading the whole mailbox
        // listing.
        if (ranges.Count == 0) return Array.Empty<MailMessageMeta>();
        // This default reads every live message in the mailbox and filters in memory, so its cost
        // grows with mailbox size rather than with the number of requested UIDs. Soft-deleted
        // messages are excluded. The explicit UID sort is needed because
        // ListMessagesInMailboxAsync promises no order.
        return (await ListMessagesInMailboxAsync(mailboxId, false, cancellationToken).ConfigureAwait(false))
            .Where(m => Domain.MessageUidRanges.Contains(ranges, m.Uid))
            .OrderBy(m => m.Uid)
            .ToList();
    }

    /// <summary>
    /// The message window for JMAP Email/query/get paging: one filtered,
    /// sorted page plus the matching-set total. This default evaluates the
    /// query over the full mailbox listing.
    /// </summary>
    async System.Threading.Tasks.Task<MessageListPage> ListMessagesPageAsync(
        System.Guid mailboxId, MessageListQuery query,
        System.Threading.CancellationToken cancellationToken = default)
        => MessageListEvaluator.Apply(
            await ListMessagesInMailboxAsync(mailboxId, false, cancellationToken).ConfigureAwait(false),
            query);

    /// <summary>
    /// Scoped to a principal rather than a mailbox; the entries returned are the candidates for
    /// RestoreSoftDeletedMessageAsync.
    /// </summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<MailMessageMeta>> ListSoftDeletedMessagesAsync(
        System.Guid principalId, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Same-tenant aggregate move. Clears SoftDeletedFromMailboxId
    /// and SoftDeletedAtUtc on every move (so a mid-Trash move to Archive
    /// can't leave a stale Restore-target pointer). Assigns a fresh
    /// target-mailbox UID.
    /// </summary>
    System.Threading.Tasks.Task<MailMessageMeta> MoveMessageAsync(
        System.Guid messageId, System.Guid targetMailboxId,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Cross-tenant move: changes BOTH MailboxId and TenantId. Caller is
    /// responsible for ensuring the destination principal exists in the
    /// target tenant. Clears SoftDeleted* columns the same way MoveMessageAsync
    /// does.
    /// </summary>
    System.Threading.Tasks.Task<MailMessageMeta> TransferMessageAsync(
        System.Guid messageId, System.Guid targetMailboxId,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-homes a SOFT-DELETED message into a live mailbox. Clears
    /// SoftDeleted* the same way MoveMessageAsync does and assigns a fresh
    /// target-mailbox UID.
    /// </summary>
    System.Threading.Tasks.Task<MailMessageMeta> RestoreSoftDeletedMessageAsync(
        System.Guid messageId, System.Guid targetMailboxId,
        System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task UpdateMessageFlagsAsync(
        System.Guid messageId, MessageFlags flags, string[] keywords,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Per-message OCR index lifecycle (enqueue / complete / fail).
    /// </summary>
    System.Threading.Tasks.Task UpdateMessageOcrStatusAsync(
        System.Guid messageId, OcrIndexStatus status,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// With hardDelete false the message stays reachable through ListSoftDeletedMessagesAsync and
    /// RestoreSoftDeletedMessageAsync; with true it is expunged.
    /// </summary>
    System.Threading.Tasks.Task SoftDeleteOrExpungeAsync(
        System.Guid messageId, bool hardDelete,
        System.Threading.CancellationToken cancellationToken = default);

    // ---- Message read: delivery log, technical evidence, authentication state ----

    /// <summary>Appends one entry to the message delivery log.</summary>
    System.Threading.Tasks.Task InsertDeliveryLogAsync(
        MessageDeliveryLogEntry entry, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// The store's own random salt for protecting evidence records; created once on first use and
    /// the same value afterwards.
    /// </summary>
    byte[] GetEncryptionSalt();

    /// <summary>
    /// Records the protected technical evidence of a message once; an existing record is kept.
    /// True when a record for the message is stored afterwards.
    /// </summary>
    System.Threading.Tasks.Task<bool> TrySetMailTechnicalEvidenceAsync(
        System.Guid principalId, System.Guid messageId, string protectedEvidenceJson,
        int calculatedTechnicalRisk, System.Threading.CancellationToken ct = default);

    /// <summary>Stores (or replaces) the signature state last seen for a message.</summary>
    System.Threading.Tasks.Task SetMessageAuthenticationStateAsync(
        System.Guid principalId, System.Guid messageId, bool signatureValid, bool isSigned, bool signerUnknown,
        System.Threading.CancellationToken ct = default);

    // ---- SMTP queue --------------------------------------------------------

    System.Threading.Tasks.Task EnqueueSmtpAsync(
        SmtpQueueItem item, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Atomic "claim one due item" — locks it for <paramref name="lockDuration"/>
    /// by bumping LockedUntilUtc, so concurrent processes don't collide.
    /// Returns null if no due item is available.
    /// </summary>
    System.Threading.Tasks.Task<SmtpQueueItem?> DequeueNextSmtpAsync(
        System.TimeSpan lockDuration, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Fetch a queue item by id.</summary>
    System.Threading.Tasks.Task<SmtpQueueItem?> GetQueueItemAsync(
        System.Guid queueItemId, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task CompleteOrDeferQueueItemAsync(
        System.Guid queueItemId, QueueItemStatus newStatus,
        System.DateTimeOffset? nextAttemptUtc,
        string? lastError,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Operator's view: pending/deferred items.</summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<SmtpQueueItem>> ListActiveQueueAsync(
        int limit = 200, System.Threading.CancellationToken cancellationToken = default);

    // ---- Security rules ---------------------------------------------------

    System.Threading.Tasks.Task UpsertSecurityRuleAsync(
        SecurityRule rule, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<SecurityRule>> ListSecurityRulesAsync(
        System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task DeleteSecurityRuleAsync(
        System.Guid id, System.Threading.CancellationToken cancellationToken = default);

    // ---- Rate limiting / throttling --------------------------------------

    System.Threading.Tasks.Task UpsertOutboundDailyStatAsync(
        OutboundDailyStat stat, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<OutboundDailyStat>> GetOutboundStatsSinceAsync(
        System.DateOnly sinceDate, System.Threading.CancellationToken cancellationToken = default);

    // ---- TLS certificates -----------------------------------------------

    System.Threading.Tasks.Task UpsertTlsCertificateAsync(
        TlsCertificateRecord certificate, System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<TlsCertificateRecord>> ListTlsCertificatesAsync(
        System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task DeleteTlsCertificateAsync(
        string domainName, System.Threading.CancellationToken cancellationToken = default);

    // ---- DAV resources (CalDAV calendars/events + CardDAV address
    // books/contacts) ------------------------------------------------------

    /// <summary>
    /// Idempotently seeds the principal's default collections, called before
    /// any listing so a principal's first DAV discovery succeeds; mirrors
    /// EnsureDefaultMailboxesAsync. The default does nothing.
    /// </summary>
    System.Threading.Tasks.Task EnsureDefaultDavCollectionsAsync(System.Guid principalId, System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// A null kind lists every kind. The default returns an empty list, which also makes the
    /// default SumDavItemCharsAsync return 0.
    /// </summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<DavCollection>> ListDavCollectionsAsync(
        System.Guid principalId, DavCollectionKind? kind = null, System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.FromResult<IReadOnlyList<DavCollection>>(Array.Empty<DavCollection>());

    /// <summary>
    /// The default returns null, the same answer as for a missing collection.
    /// </summary>
    System.Threading.Tasks.Task<DavCollection?> GetDavCollectionBySlugAsync(
        System.Guid principalId, DavCollectionKind kind, string slug, System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.FromResult<DavCollection?>(null);

    /// <summary>Upsert (create or update DisplayName/Description/TimeZoneId).</summary>
    System.Threading.Tasks.Task UpsertDavCollectionAsync(
        DavCollection collection, System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.CompletedTask;

    /// <summary>Hard-deletes the collection and cascades to its DavResources
    /// rows.</summary>
    System.Threading.Tasks.Task DeleteDavCollectionAsync(System.Guid collectionId, System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// Collection content listing — non-deleted items by default;
    /// includeDeleted=true also surfaces tombstones.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<DavResourceItem>> ListDavItemsAsync(
        System.Guid collectionId, bool includeDeleted = false, System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.FromResult<IReadOnlyList<DavResourceItem>>(Array.Empty<DavResourceItem>());

    /// <summary>Tombstones only, for an RFC 6578 sync-collection refresh.</summary>
    System.Threading.Tasks.Task<IReadOnlyList<DavResourceItem>> ListDeletedDavItemsAsync(
        System.Guid collectionId, System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.FromResult<IReadOnlyList<DavResourceItem>>(Array.Empty<DavResourceItem>());

    /// <summary>
    /// CalDAV time-range query: non-deleted calendar instances overlapping
    /// [endFromUtc, startToUtc) — an instance [Start, End) overlaps when
    /// End &gt; endFromUtc AND Start &lt; startToUtc. Optionally restricted to
    /// <paramref name="principalIds"/> and capped at <paramref name="limit"/>.
    /// The default returns no items.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<DavResourceItem>> ListCalendarItemsInWindowAsync(
        DateTimeOffset endFromUtc, DateTimeOffset startToUtc,
        IReadOnlyCollection<System.Guid>? principalIds = null, int limit = 20000,
        System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.FromResult<IReadOnlyList<DavResourceItem>>(Array.Empty<DavResourceItem>());

    /// <summary>Per-href GET/PUT/DELETE target lookup, tombstone included.</summary>
    System.Threading.Tasks.Task<DavResourceItem?> GetDavItemByHrefAsync(
        System.Guid collectionId, string hrefName, System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.FromResult<DavResourceItem?>(null);

    /// <summary>
    /// Unified write path for DAV items. The caller computes Item.ETag before
    /// calling. expectedEtag set (non-empty): CAS-replace — succeeds only if an
    /// existing, non-deleted row has EXACTLY that ETag; requireAbsent set:
    /// insert-only — succeeds only if no active row exists. Returns whether the
    /// write succeeded together with the current item, rather than throwing,
    /// so a caller can classify a conflict without try/catch flow control.
    /// The default reports failure.
    /// </summary>
    System.Threading.Tasks.Task<(bool Succeeded, DavResourceItem? Current)> PutDavItemAsync(
        DavResourceItem item, string? expectedEtag = null, bool requireAbsent = false,
        System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.FromResult<(bool, DavResourceItem?)>((false, item));

    /// <summary>Soft delete/tombstone (sets DeletedAtUtc) so a sync-collection
    /// refresh can still surface it.</summary>
    System.Threading.Tasks.Task<bool> DeleteDavItemAsync(
        System.Guid collectionId, string hrefName, string? expectedEtag = null, System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.FromResult(false);

    /// <summary>
    /// Clears the content of tombstones whose DeletedAtUtc is older than the
    /// given cutoff, freeing the raw body while a sync-collection refresh can
    /// still surface them. Returns the number of purged tombstones.
    /// </summary>
    System.Threading.Tasks.Task<int> PurgeDavTombstoneContentAsync(
        DateTimeOffset deletedBeforeUtc, System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.FromResult(0);

    /// <summary>
    /// Object count for the hard per-collection cap.
    /// </summary>
    async System.Threading.Tasks.Task<int> CountDavItemsAsync(System.Guid collectionId, System.Threading.CancellationToken cancellationToken = default)
        => (await ListDavItemsAsync(collectionId, false, cancellationToken).ConfigureAwait(false)).Count;

    /// <summary>
    /// Summed raw object length (chars) over all of a principal's
    /// collections; the default sums ListDavItemsAsync lengths.
    /// </summary>
    async System.Threading.Tasks.Task<long> SumDavItemCharsAsync(System.Guid principalId, System.Threading.CancellationToken cancellationToken = default)
    {
        // The total is a long because it sums across every item of every collection; an int would
        // overflow past about 2.1 billion chars.
        long total = 0;
        // A null kind asks for collections of every kind, calendars and address books alike. With
        // the default ListDavCollectionsAsync this list is empty, so the sum is 0 unless a backend
        // overrides the listing.
        var collections = await ListDavCollectionsAsync(principalId, null, cancellationToken).ConfigureAwait(false);
        foreach (var c in collections)
        {
            // Tombstones are left out, so deleted items stop counting toward the total even while
            // they remain for a sync-collection refresh. This issues one item listing per
            // collection.
            var items = await ListDavItemsAsync(c.Id, includeDeleted: false, cancellationToken).ConfigureAwait(false);
            // Example: two items of 1,200 and 800 chars add 2,000; a character outside the Basic
            // Multilingual Plane counts as 2.
            foreach (var it in items) total += it.RawData.Length;  // UTF-16 code-unit count
        }
        return total;
    }
}
