/*
 * Applies one directory (Graph) snapshot of a domain's recipients to the store in a single
 * transaction. The public method packs its arguments into a GraphRecipientSync object and hands
 * its SyncDomainRecipientsAsync to WriteAsync, which supplies the connection. The sync reads the
 * domain's VIP list and current recipient rows, then merges duplicate incoming addresses and
 * updates or inserts them. A shrink check may then freeze the domain and stop early. Otherwise it
 * soft-deletes missing graph rows, purges expired ones, and records the new count and delta links
 * on the domain row.
 */
using System.Data.Common;
using Evribex.Core;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Evribex.Storage.BackupMx;

public sealed partial class BackupMxStore : IBackupMxStore
{
    public Task<(int Upserted, bool SoftDeletedAny)> ApplyGraphRecipientsSnapshotAsync(
        Guid domainId,
        IReadOnlyList<BackupMxRecipient> graphRecipients,
        IReadOnlyCollection<string> explicitRemovedObjectIds,
        bool isFullSnapshot,
        string? usersDeltaLink,
        string? groupsDeltaLink,
        DateTimeOffset syncedAtUtc,
        bool forceShrink = false,
        CancellationToken ct = default)
    {
        // The arguments are captured in one object so the delegate passed to WriteAsync needs only
        // the connection it is given.
        var sync = new GraphRecipientSync
        {
            store = this,
            ct = ct,
            domainId = domainId,
            graphRecipients = graphRecipients,
            explicitRemovedObjectIds = explicitRemovedObjectIds,
            isFullSnapshot = isFullSnapshot,
            usersDeltaLink = usersDeltaLink,
            groupsDeltaLink = groupsDeltaLink,
            syncedAtUtc = syncedAtUtc,
            forceShrink = forceShrink,
        };
        // The tuple produced by SyncDomainRecipientsAsync is returned unchanged; it holds the
        // domain's recipient count and whether the fail-safe freeze was taken.
        return WriteAsync<(int Upserted, bool SoftDeletedAny)>(async c => await sync.SyncDomainRecipientsAsync(c).ConfigureAwait(false), ct);
    }

    /// <summary>The arguments of one ApplyGraphRecipientsSnapshotAsync call, with the sync that runs on them.</summary>
    private sealed partial class GraphRecipientSync
    {
        public required BackupMxStore store;
        public CancellationToken ct;
        public Guid domainId;
        /// <summary>
        /// A null list is treated as an empty snapshot, so a full snapshot with null recipients can
        /// trip the shrink check below.
        /// </summary>
        public IReadOnlyList<BackupMxRecipient>? graphRecipients;
        public IReadOnlyCollection<string>? explicitRemovedObjectIds;
        public bool isFullSnapshot;
        public string? usersDeltaLink;
        public string? groupsDeltaLink;
        public DateTimeOffset syncedAtUtc;
        public bool forceShrink;

        public async Task<(int RecipientCount, bool FailSafeFrozen)> SyncDomainRecipientsAsync(DbConnection connection)
        {
            // Every read and write below shares this transaction and it is committed on only two
            // paths; an exception disposes it uncommitted, so none of the run's changes persist.
            await using var transaction = (DbTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
            // One ToUniversalTime() at the top rather than on every timestamp write, so every
            // timestamp column written below receives the same UTC value.
            var nowUtc = syncedAtUtc.ToUniversalTime();
            var outboundSnapshot = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The domain's vip_addresses_json lists addresses that are treated as VIP for both
            // updated and inserted rows.
            await using (var snapshotCommand = store.Cmd(connection, transaction, $"SELECT vip_addresses_json FROM {store.T(DomainsTable)} WHERE domain_id = @dom", ("@dom", store.PG(domainId))))
            {
                var scalar = await snapshotCommand.ExecuteScalarAsync(ct).ConfigureAwait(false);
                // A NULL column leaves the VIP set empty rather than failing.
                if (scalar is not null and not DBNull)
                {
                    foreach (var entry in ReadJsonArray(scalar))
                    {
                        var normalized = NormalizeAddress(entry);
                        if (normalized.Length > 0) outboundSnapshot.Add(normalized);
                    }
                }
            }

            var existingRecipients = new Dictionary<string, BackupMxRecipient>(StringComparer.OrdinalIgnoreCase);
            var existingActiveCount = 0;
            await using (var recipientsCommand = store.Cmd(connection, transaction, $"SELECT {RecipientCols} FROM {store.T(RecipientsTable)} WHERE domain_id = @dom", ("@dom", store.PG(domainId))))
            await using (var recipientsReader = await recipientsCommand.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                while (await recipientsReader.ReadAsync(ct).ConfigureAwait(false))
                {
                    var recipient = MapRecipient(recipientsReader);
                    // Keyed case-insensitively, so two stored rows differing only in case collapse
                    // to the last one read.
                    existingRecipients[recipient.Address] = recipient;
                    // Only active graph-sourced rows count toward the baseline used by the shrink
                    // check; manual and soft-deleted rows are excluded.
                    if (IsGraphSource(recipient.Source) && recipient.SoftDeletedUntilUtc is null) existingActiveCount++;
                }
            }

            var recipientsToApply = new Dictionary<string, BackupMxRecipient>(StringComparer.OrdinalIgnoreCase);
            var incomingObjectIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (graphRecipients is not null)
            {
                foreach (var recipient in graphRecipients)
                {
                    var address = NormalizeAddress(recipient.Address);
                    // An address that normalizes to empty is dropped entirely, and its object id
                    // is not collected either.
                    if (address.Length == 0) continue;
                    // An unrecognised source is forced to graph_user, so every applied recipient
                    // is graph-managed, and recognised ones are stored trimmed and lowercased.
                    var source = IsGraphSource(recipient.Source) ? recipient.Source.Trim().ToLowerInvariant() : "graph_user";
                    // Object ids are gathered from every incoming entry, including duplicates
                    // merged below; a delta run uses them to spot an object that moved to a new
                    // address.
                    if (!string.IsNullOrWhiteSpace(recipient.ExternalObjectId)) incomingObjectIds.Add(recipient.ExternalObjectId.Trim());
                    // Duplicate addresses merge: VIP is ORed, and the first non-blank display name
                    // and object id win.
                    if (recipientsToApply.TryGetValue(address, out var existing))
                    {
                        recipientsToApply[address] = existing with
                        {
                            IsVip = existing.IsVip || recipient.IsVip,
                            DisplayName = string.IsNullOrWhiteSpace(existing.DisplayName) ? recipient.DisplayName : existing.DisplayName,
                            ExternalObjectId = string.IsNullOrWhiteSpace(existing.ExternalObjectId) ? recipient.ExternalObjectId : existing.ExternalObjectId,
                        };
                    }
                    else recipientsToApply[address] = recipient with { DomainId = domainId, Address = address, Source = source };
                }
            }
            // Flags a full snapshot that shrinks by more than a fifth against at least 5 active
            // rows. With 10 active rows, 7 incoming gives 35 < 40 and freezes, while 8 gives 40
            // and proceeds. Long arithmetic keeps the products from overflowing, and forceShrink
            // bypasses the check.
            var looksLikeBadSnapshot = isFullSnapshot && !forceShrink && existingActiveCount >= 5 && recipientsToApply.Count * 5L < existingActiveCount * 4L;
            var upsertActiveSql = $@"UPDATE {store.T(RecipientsTable)}
SET source = @src,
    external_object_id = @ext,
    display_name = @dn,
    is_vip = @vip,
    last_seen_at_utc = @last,
    soft_deleted_until_utc = NULL
WHERE domain_id = @dom AND address = @addr";
            var insertActiveSql = $@"INSERT INTO {store.T(RecipientsTable)} ({RecipientCols})
VALUES (@dom, @addr, @src, @ext, @dn, @vip, @first, @last, NULL)";
            // Updates and inserts run before the shrink check, so incoming recipients are written
            // even when the run freezes.
            foreach (var (address, incoming) in recipientsToApply)
            {
                // The UPDATE leaves first_seen untouched and clears any soft-delete.
                if (existingRecipients.TryGetValue(address, out var existing))
                {
                    // Never overwrite a manual/local row: the graph sync must not adopt it,
                    // un-soft-delete it, or refresh its fields.
                    if (IsManualSource(existing.Source)) continue;
                    // A VIP flag already on the row, on the incoming recipient, or in the
                    // domain's outbound VIP list keeps the row a VIP.
                    var isDirectoryVip = existing.IsVip || incoming.IsVip || outboundSnapshot.Contains(address);
                    // Rehydrate a possibly-soft-deleted row rather than leaving it as if it never came back.
                    await using (var updateCommand = store.Cmd(connection, transaction, upsertActiveSql, ("@dom", store.PG(domainId)), ("@addr", PS(address)), ("@src", PS(incoming.Source)), ("@ext", PS(incoming.ExternalObjectId)), ("@dn", PS(incoming.DisplayName)), ("@vip", PB(isDirectoryVip)), ("@last", store.PT(nowUtc))))
                    await updateCommand.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    continue;
                }
                // A new row takes VIP from the incoming recipient or the outbound list, and
                // first_seen and last_seen both get nowUtc.
                var isVip = incoming.IsVip || outboundSnapshot.Contains(address);
                await using var insertCommand = store.Cmd(connection, transaction, insertActiveSql, ("@dom", store.PG(domainId)), ("@addr", PS(address)), ("@src", PS(incoming.Source)), ("@ext", PS(incoming.ExternalObjectId)), ("@dn", PS(incoming.DisplayName)), ("@vip", PB(isVip)), ("@first", store.PT(nowUtc)), ("@last", store.PT(nowUtc)));
                await insertCommand.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            // The freeze path skips soft-deletes, the purge and the delta-link update, committing
            // only the upserts and the frozen status with its error message.
            if (looksLikeBadSnapshot)
            {
                // Counted inside the transaction, so the rows just written are included.
                var liveCount = await store.CountActiveNonBlockedRecipientsCoreAsync(connection, transaction, domainId, nowUtc, ct).ConfigureAwait(false);
                await using (var freezeCommand = store.Cmd(connection, transaction, $@"UPDATE {store.T(DomainsTable)}
SET recipient_count = @cnt,
    sync_frozen = 1,
    last_sync_at_utc = @now,
    last_sync_ok = 0,
    last_sync_error = @err,
    updated_at_utc = @now
WHERE domain_id = @dom", ("@cnt", PI(liveCount)), ("@now", store.PT(nowUtc)), ("@err", PS(FailSafeFreezeErrorMessage)), ("@dom", store.PG(domainId))))
                await freezeCommand.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                await transaction.CommitAsync(ct).ConfigureAwait(false);
                return (liveCount, true);
            }
            // Explicit removals are trimmed and deduplicated case-insensitively; blank ids are
            // ignored.
            var removedObjectIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (explicitRemovedObjectIds is not null)
            {
                foreach (var objectId in explicitRemovedObjectIds)
                {
                    if (!string.IsNullOrWhiteSpace(objectId)) removedObjectIds.Add(objectId.Trim());
                }
            }
            // Soft-deleted rows keep existing until this deadline, and the purge below removes
            // them once a run's nowUtc reaches it.
            var softDeleteUntilUtc = nowUtc.Add(SoftDeleteGraceWindow);
            var softDeleteMissingSql = $@"UPDATE {store.T(RecipientsTable)}
SET soft_deleted_until_utc = @grace
WHERE domain_id = @dom AND address = @addr AND soft_deleted_until_utc IS NULL";
            foreach (var (address, currentRecipient) in existingRecipients)
            {
                // Only graph-managed rows are subject to object-id/full-snapshot soft-delete; manual rows
                // must survive any Graph snapshot outcome.
                if (!IsGraphSource(currentRecipient.Source) || recipientsToApply.ContainsKey(address) || (!isFullSnapshot && (string.IsNullOrWhiteSpace(currentRecipient.ExternalObjectId) || (!removedObjectIds.Contains(currentRecipient.ExternalObjectId.Trim()) && !incomingObjectIds.Contains(currentRecipient.ExternalObjectId.Trim())))) || currentRecipient.SoftDeletedUntilUtc is not null) continue;
                await using var softDeleteCommand = store.Cmd(connection, transaction, softDeleteMissingSql, ("@grace", store.PT(softDeleteUntilUtc)), ("@dom", store.PG(domainId)), ("@addr", PS(address)));
                await softDeleteCommand.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            // Only graph-sourced rows whose grace deadline is at or before nowUtc are deleted;
            // manual rows are never purged here.
            await using (var purgeCommand = store.Cmd(connection, transaction, $"DELETE FROM {store.T(RecipientsTable)}\nWHERE domain_id = @dom\n  AND source LIKE 'graph_%'\n  AND soft_deleted_until_utc IS NOT NULL\n  AND soft_deleted_until_utc <= @now", ("@dom", store.PG(domainId)), ("@now", store.PT(nowUtc))))
            await purgeCommand.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // Recounted after soft-deletes and purge so the domain row reflects the final state.
            var finalCount = await store.CountActiveNonBlockedRecipientsCoreAsync(connection, transaction, domainId, nowUtc, ct).ConfigureAwait(false);
            // A full snapshot stores the given links even when null, while a delta run keeps the
            // stored link when null is passed, through COALESCE.
            var usersLinkClause = isFullSnapshot ? "graph_delta_users_link = @uLink" : "graph_delta_users_link = COALESCE(@uLink, graph_delta_users_link)";
            var groupsLinkClause = isFullSnapshot ? "graph_delta_groups_link = @gLink" : "graph_delta_groups_link = COALESCE(@gLink, graph_delta_groups_link)";
            // A successful run clears the freeze flag and any previous error, so a domain frozen
            // earlier is unfrozen here.
            await using (var updateDomainCommand = store.Cmd(connection, transaction, $@"UPDATE {store.T(DomainsTable)}
SET recipient_count = @cnt,
    sync_frozen = 0,
    last_sync_at_utc = @now,
    last_sync_ok = 1,
    last_sync_error = NULL,
    {usersLinkClause},
    {groupsLinkClause},
    updated_at_utc = @now
WHERE domain_id = @dom", ("@cnt", PI(finalCount)), ("@now", store.PT(nowUtc)), ("@uLink", PS(usersDeltaLink)), ("@gLink", PS(groupsDeltaLink)), ("@dom", store.PG(domainId))))
            await updateDomainCommand.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            // The count returned matches the count written to the domain row, and false marks that
            // no freeze occurred.
            return (finalCount, false);
        }
    }
}
