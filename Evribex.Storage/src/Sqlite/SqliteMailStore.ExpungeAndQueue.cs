/*
 * Message state changes and an outbound SMTP queue for the SQLite store. Every write method waits
 * on `_writeLock`, opens its own connection and releases the lock in `finally`;
 * `ListActiveQueueAsync` reads without the lock. Deleting a message and recounting its mailbox's
 * counters run in one transaction so they commit together. A queue item flows from
 * `EnqueueSmtpAsync` (item plus recipients in one transaction) to `DequeueNextSmtpAsync` (claims
 * one due item under a time-limited lease) to `CompleteOrDeferQueueItemAsync` (records the outcome
 * and clears the lease), and `PurgeCompletedSmtpQueueAsync` later deletes old finished items in
 * batches. Queue rows are read first and their recipients are attached afterwards with a `with`
 * copy.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Evribex.Core.Domain;

#pragma warning disable S1144, S3218

namespace Evribex.Storage.Sqlite;

/// <summary>Internal Sqlite ACID + SMTP queue methods for <see cref="SqliteMailStore"/>.</summary>
public sealed partial class SqliteMailStore
{
	/// <inheritdoc />
	public async Task UpdateMessageOcrStatusAsync(Guid messageId, Core.Domain.OcrIndexStatus status, CancellationToken ct = default)
	{
		// The wait comes before `try`, so a wait cancelled by `ct` never reaches `Release` for a
		// lock it did not take.
		await _writeLock.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			await using var conn = await OpenAsync(ct).ConfigureAwait(false);
			await using var cmd = conn.CreateCommand();
			// An unknown id updates zero rows and raises no error. The status is stored as the
			// enum's integer value.
			cmd.CommandText = "UPDATE messages SET ocr_status = $st WHERE id = $id";
			cmd.Parameters.AddWithValue("$st", (int)status);
			cmd.Parameters.AddWithValue("$id", messageId.ToString());
			await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
		}
		finally
		{
			_writeLock.Release();
		}
	}

	/// <inheritdoc />
	public async Task SoftDeleteOrExpungeAsync(Guid messageId, bool hardDelete, CancellationToken ct = default)
	{
		await _writeLock.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			await using var conn = await OpenAsync(ct).ConfigureAwait(false);
			// Without a commit, disposing `tx` rolls back, so an exception anywhere below leaves
			// both the delete and the counters unchanged.
			await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

			// Acquire Mailbox ID BEFORE we delete
			Guid? mbId = null;
			// The mailbox id must be read before the delete, because after a hard delete the row
			// is gone. If the message does not exist, `mbId` stays null, the statement below
			// matches nothing and the counter refresh is skipped.
			await using (var sel = conn.CreateCommand())
			{
				sel.Transaction = tx;
				sel.CommandText = "SELECT mailbox_id FROM messages WHERE id = $id";
				sel.Parameters.AddWithValue("$id", messageId.ToString());
				if (await sel.ExecuteScalarAsync(ct).ConfigureAwait(false) is string s) mbId = Guid.Parse(s);
			}

			await using (var cmd = conn.CreateCommand())
			{
				cmd.Transaction = tx;
				if (hardDelete)
				{
					// The retention test means a row whose `retain_until_utc` is still in the
					// future is left in place. The affected-row count is not checked, so the
					// caller gets no signal that the delete was skipped.
					cmd.CommandText = "DELETE FROM messages WHERE id = $id AND (retain_until_utc IS NULL OR retain_until_utc <= $now)";
					cmd.Parameters.AddWithValue("$id", messageId.ToString());
					cmd.Parameters.AddWithValue("$now", Iso(DateTimeOffset.UtcNow));
				}
				else
				{
					// The `deleted_at_utc IS NULL` guard keeps the first deletion timestamp when
					// the method is called again for the same message.
					cmd.CommandText = "UPDATE messages SET deleted_at_utc = $now WHERE id = $id AND deleted_at_utc IS NULL";
					cmd.Parameters.AddWithValue("$id", messageId.ToString());
					cmd.Parameters.AddWithValue("$now", Iso(DateTimeOffset.UtcNow));
				}
				await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
			}

			// This runs whenever the message existed, even if the statement above changed no row.
			// In that case the counters are recomputed to the same values, but `highest_mod_seq`
			// still advances.
			if (mbId.HasValue)
			{
				await RefreshMailboxCountersSqliteAsync(conn, tx, mbId.Value, ct).ConfigureAwait(false);
			}

			await tx.CommitAsync(ct).ConfigureAwait(false);
		}
		finally
		{
			_writeLock.Release();
		}
	}

	/// <summary>
	/// Recomputes the mailbox counters from scratch over its non-deleted messages instead of
	/// adjusting them by a delta. It must run on the caller's connection and transaction. COALESCE
	/// turns the NULL that SUM gives over no rows into 0. Example: live messages of 100, 200 and
	/// 300 bytes with flags 1, 0 and 2 give message_count 3, unseen_count 2 (the two whose bit with
	/// value 1 is clear) and total_bytes 600. Every call adds 1 to `highest_mod_seq`.
	/// </summary>
	private static async Task RefreshMailboxCountersSqliteAsync(SqliteConnection conn, SqliteTransaction tx, Guid mailboxId, CancellationToken ct)
	{
		await using var cmd = conn.CreateCommand();
		cmd.Transaction = tx;
		cmd.CommandText = """
		UPDATE mailboxes
		SET message_count = agg.total_count,
		    unseen_count  = agg.unseen_count,
		    total_bytes   = agg.total_bytes,
		    highest_mod_seq = mailboxes.highest_mod_seq + 1
		FROM (
		    SELECT COUNT(*) AS total_count,
		           COALESCE(SUM(CASE WHEN (flags & 1) = 0 THEN 1 ELSE 0 END), 0) AS unseen_count,
		           COALESCE(SUM(size_bytes), 0) AS total_bytes
		    FROM messages
		    WHERE mailbox_id = $mbid AND deleted_at_utc IS NULL
		) AS agg
		WHERE mailboxes.id = $mbid;
		""";
		cmd.Parameters.AddWithValue("$mbid", mailboxId.ToString());
		await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Maps one `messages` row. Columns read with `GetString` must be non-NULL, or the read throws;
	/// nullable columns go through `GetNullableString`. A stored JSON `null` for keywords becomes
	/// an empty array.
	/// </summary>
	private static MailMessageMeta ReadMessage(SqliteDataReader r) => new()
	{
		Id = Guid.Parse(r.GetString(r.GetOrdinal("id"))),
		PrincipalId = Guid.Parse(r.GetString(r.GetOrdinal("principal_id"))),
		MailboxId = Guid.Parse(r.GetString(r.GetOrdinal("mailbox_id"))),
		Uid = r.GetInt64(r.GetOrdinal("uid")),
		ModSeq = r.GetInt64(r.GetOrdinal("mod_seq")),
		BlobSha256Hex = r.GetString(r.GetOrdinal("blob_sha256_hex")),
		SizeBytes = r.GetInt64(r.GetOrdinal("size_bytes")),
		InternalDateUtc = ParseIso(r.GetString(r.GetOrdinal("internal_date_utc"))),
		Flags = (MessageFlags)r.GetInt32(r.GetOrdinal("flags")),
		Keywords = JsonSerializer.Deserialize<string[]>(r.GetString(r.GetOrdinal("keywords_json"))) ?? Array.Empty<string>(),
		FromAddress = r.GetString(r.GetOrdinal("from_address")),
		ToAddresses = r.GetString(r.GetOrdinal("to_addresses")),
		CcAddresses = r.GetString(r.GetOrdinal("cc_addresses")),
		Subject = r.GetString(r.GetOrdinal("subject")),
		MessageIdHeader = r.GetString(r.GetOrdinal("message_id_header")),
		HasAttachments = r.GetInt32(r.GetOrdinal("has_attachments")) != 0,
		OcrStatus = (OcrIndexStatus)r.GetInt32(r.GetOrdinal("ocr_status")),
		SpamScore = r.GetDouble(r.GetOrdinal("spam_score")),
		RetainUntilUtc = ParseNullableIso(GetNullableString(r, "retain_until_utc")),
		IntegrityChainHashHex = GetNullableString(r, "integrity_chain_hash_hex"),
		DeletedAtUtc = ParseNullableIso(GetNullableString(r, "deleted_at_utc")),
		CreatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("created_at_utc")))
	};

	/* ------------------------------------------------------------------- SMTP Queue methods ------------------------------------------------------------------- */

	/// <inheritdoc />
	public async Task EnqueueSmtpAsync(SmtpQueueItem item, CancellationToken ct = default)
	{
		// The item row and all its recipient rows share one transaction. If any insert fails, for
		// example on a duplicate id, nothing is committed.
		await _writeLock.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			await using var conn = await OpenAsync(ct).ConfigureAwait(false);
			await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

			await using (var cmd = conn.CreateCommand())
			{
				cmd.Transaction = tx;
				cmd.CommandText = "INSERT INTO smtp_queue (id, tenant_id, priority, status, sender_address, blob_sha256_hex, size_bytes, attempts, next_attempt_at_utc, locked_until_utc, last_error, created_at_utc)\n" +
								  "VALUES ($id, $tid, $prio, $st, $sender, $blob, $size, $att, $next, $lock, $err, $created);";
				cmd.Parameters.AddWithValue("$id", item.Id.ToString());
				// Optional values pass through `DbNullIfNull`, so a missing tenant, lease or error
				// is stored as SQL NULL.
				cmd.Parameters.AddWithValue("$tid", DbNullIfNull(item.TenantId?.ToString()));
				cmd.Parameters.AddWithValue("$prio", item.Priority);
				cmd.Parameters.AddWithValue("$st", (int)item.Status);
				cmd.Parameters.AddWithValue("$sender", item.SenderAddress);
				cmd.Parameters.AddWithValue("$blob", item.BlobSha256Hex);
				cmd.Parameters.AddWithValue("$size", item.SizeBytes);
				cmd.Parameters.AddWithValue("$att", item.Attempts);
				cmd.Parameters.AddWithValue("$next", Iso(item.NextAttemptAtUtc));
				cmd.Parameters.AddWithValue("$lock", DbNullIfNull(IsoOrNull(item.LockedUntilUtc)));
				cmd.Parameters.AddWithValue("$err", DbNullIfNull(item.LastError));
				cmd.Parameters.AddWithValue("$created", Iso(item.CreatedAtUtc));
				await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
			}

			// With an empty recipient list, only the item row is committed.
			foreach (var rcpt in item.Recipients)
			{
				await using var cmd = conn.CreateCommand();
				cmd.Transaction = tx;
				cmd.CommandText = "INSERT INTO smtp_queue_recipients (id, queue_item_id, recipient_address, original_address, status, remote_response)\n" +
								  "VALUES ($id, $qid, $rcpt, $orig, $st, $resp);";
				cmd.Parameters.AddWithValue("$id", rcpt.Id.ToString());
				cmd.Parameters.AddWithValue("$qid", item.Id.ToString());
				cmd.Parameters.AddWithValue("$rcpt", rcpt.RecipientAddress);
				cmd.Parameters.AddWithValue("$orig", rcpt.OriginalAddress);
				cmd.Parameters.AddWithValue("$st", (int)rcpt.Status);
				cmd.Parameters.AddWithValue("$resp", DbNullIfNull(rcpt.RemoteResponse));
				await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
			}

			await tx.CommitAsync(ct).ConfigureAwait(false);
		}
		finally
		{
			_writeLock.Release();
		}
	}

	/// <inheritdoc />
	public async Task<SmtpQueueItem?> DequeueNextSmtpAsync(TimeSpan lockDuration, CancellationToken ct = default)
	{
		await _writeLock.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			await using var conn = await OpenAsync(ct).ConfigureAwait(false);
			var now = DateTimeOffset.UtcNow;
			var lockUntil = now.Add(lockDuration);

			await using var cmd = conn.CreateCommand();
			// A single `UPDATE … RETURNING` picks and claims the row in one statement. An item
			// qualifies if it is queued or deferred, or processing with an expired lease; it must
			// also be due and not under a live lease. Ties are broken by highest priority, then
			// earliest due time. `attempts` is incremented at claim time, so an item whose worker
			// never reports back still counts the attempt. Example: a 5-minute `lockDuration` at
			// 12:00 leases the item until 12:05. A call at 12:03 skips it, and a call at 12:05 or
			// later can claim it again.
			cmd.CommandText = """
			UPDATE smtp_queue
			SET status = $proc,
			    locked_until_utc = $lockUntil,
			    attempts = attempts + 1
			WHERE id = (
			    SELECT id FROM smtp_queue
			    WHERE (status IN ($queued, $deferred) OR (status = $proc AND locked_until_utc <= $now))
			      AND next_attempt_at_utc <= $now
			      AND (locked_until_utc IS NULL OR locked_until_utc <= $now)
			    ORDER BY priority DESC, next_attempt_at_utc ASC
			    LIMIT 1
			)
			RETURNING *;
			""";
			cmd.Parameters.AddWithValue("$proc", (int)QueueItemStatus.Processing);
			cmd.Parameters.AddWithValue("$queued", (int)QueueItemStatus.Queued);
			cmd.Parameters.AddWithValue("$deferred", (int)QueueItemStatus.Deferred);
			cmd.Parameters.AddWithValue("$now", Iso(now));
			cmd.Parameters.AddWithValue("$lockUntil", Iso(lockUntil));

			SmtpQueueItem? item = null;
			await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
			{
				if (await r.ReadAsync(ct).ConfigureAwait(false))
				{
					// The `RETURNING *` row has the same columns as a `SELECT *`, so the shared
					// reader applies. Recipients start empty and are loaded once the reader is
					// closed.
					item = ReadQueueItem(r, Array.Empty<SmtpQueueRecipient>());
				}
			}

			// Null means no item is due or free right now.
			if (item is null) return null;

			var rcpts = await LoadQueueRecipientsAsync(conn, item.Id, ct).ConfigureAwait(false);
			// The recipient read runs after the update and outside any transaction, but still
			// under the write lock.
			return item with { Recipients = rcpts };
		}
		finally
		{
			_writeLock.Release();
		}
	}

	/// <inheritdoc />
	public async Task CompleteOrDeferQueueItemAsync(Guid queueItemId, QueueItemStatus newStatus, DateTimeOffset? nextAttemptUtc, string? lastError, CancellationToken ct = default)
	{
		await _writeLock.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			await using var conn = await OpenAsync(ct).ConfigureAwait(false);
			await using var cmd = conn.CreateCommand();
			// A null `nextAttemptUtc` keeps the stored due time. `last_error` is always
			// overwritten, so passing null clears an earlier error. The lease is cleared in every
			// case, so the item can be claimed again once it is due. An unknown id is a silent
			// no-op.
			cmd.CommandText = "UPDATE smtp_queue\n" +
							  "SET status = $st,\n" +
							  "    next_attempt_at_utc = COALESCE($next, next_attempt_at_utc),\n" +
							  "    locked_until_utc = NULL,\n" +
							  "    last_error = $err\n" +
							  "WHERE id = $id;";
			cmd.Parameters.AddWithValue("$st", (int)newStatus);
			cmd.Parameters.AddWithValue("$next", DbNullIfNull(IsoOrNull(nextAttemptUtc)));
			cmd.Parameters.AddWithValue("$err", DbNullIfNull(lastError));
			cmd.Parameters.AddWithValue("$id", queueItemId.ToString());
			await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
		}
		finally
		{
			_writeLock.Release();
		}
	}

	/// <inheritdoc />
	public async Task<int> PurgeCompletedSmtpQueueAsync(DateTimeOffset olderThanUtc, int maxBatchSize = 1000, CancellationToken ct = default)
	{
		// Clamps the batch size: 0 becomes 1 and 10000 becomes 5000.
		var lim = Math.Clamp(maxBatchSize, 1, 5000);

		await _writeLock.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			await using var conn = await OpenAsync(ct).ConfigureAwait(false);

			// Delete old queue items based on created_at_utc older than the cutoff threshold
			await using var cmd = conn.CreateCommand();
			// Only statuses 3, 4 and 5 are purged, oldest `created_at_utc` first. The returned
			// count is the number of rows deleted by this batch, so a caller can repeat the call
			// until the count is below the batch size.
			cmd.CommandText = "DELETE FROM smtp_queue\n" +
							  "WHERE id IN (\n" +
							  "    SELECT id FROM smtp_queue\n" +
							  "    WHERE status IN (3, 4, 5)\n" +
							  "      AND created_at_utc < $cutoff\n" +
							  "    ORDER BY created_at_utc ASC\n" +
							  "    LIMIT $lim\n" +
							  ");";
			cmd.Parameters.AddWithValue("$cutoff", Iso(olderThanUtc));
			cmd.Parameters.AddWithValue("$lim", lim);
			return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
		}
		finally
		{
			_writeLock.Release();
		}
	}

	/// <inheritdoc />
	public async Task<IReadOnlyList<SmtpQueueItem>> ListActiveQueueAsync(int limit = 200, CancellationToken ct = default)
	{
		// Read-only query: no need to serialise against the write lock.
		await using var conn = await OpenAsync(ct).ConfigureAwait(false);
		await using var cmd = conn.CreateCommand();

		// `status IN (0, 1, 2)` literal-substitutes QueueItemStatus.{Queued, Processing, Deferred}.
		cmd.CommandText = """
		SELECT * FROM smtp_queue
		WHERE status IN (0, 1, 2)
		ORDER BY priority DESC, next_attempt_at_utc ASC
		LIMIT $lim;
		""";
		// `limit` is passed as given, without clamping.
		cmd.Parameters.AddWithValue("$lim", limit);

		var items = new List<SmtpQueueItem>();
		await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
		{
			while (await r.ReadAsync(ct).ConfigureAwait(false))
			{
				items.Add(ReadQueueItem(r, Array.Empty<SmtpQueueRecipient>()));
			}
		}

		// With no items there is nothing to attach, so the recipient query is skipped.
		if (items.Count == 0)
		{
			return items;
		}

		// Hydrate recipients for all queue items in a single batched query instead
		// of issuing one round-trip per item.
		var recipientsByItem = await LoadQueueRecipientsBatchAsync(conn, items, ct).ConfigureAwait(false);
		for (int i = 0; i < items.Count; i++)
		{
			// Items with no recipient rows keep the empty array given by `ReadQueueItem`.
			if (recipientsByItem.TryGetValue(items[i].Id, out var rcpts))
			{
				items[i] = items[i] with { Recipients = rcpts };
			}
		}
		return items;
	}

	/// <summary>Fetch all recipient rows for the supplied queue items in one query, grouped by queue_item_id.</summary>
	private static async Task<Dictionary<Guid, List<SmtpQueueRecipient>>> LoadQueueRecipientsBatchAsync(
		SqliteConnection conn,
		IReadOnlyList<SmtpQueueItem> items,
		CancellationToken ct)
	{
		// Returns recipients grouped by queue item id; ids with no recipient rows have no key.
		var map = new Dictionary<Guid, List<SmtpQueueRecipient>>(items.Count);
		// Chunk to keep the IN-list well under SQLite's bound-parameter limit.
		const int batchSize = 500;
		// Each chunk builds its own command with placeholders `$q0` to `$qN`. For example, 1,200
		// items give three queries of 500, 500 and 200 ids.
		foreach (var batch in items.Chunk(batchSize))
		{
			await using var cmd = conn.CreateCommand();
			var ph = new StringBuilder();
			for (int i = 0; i < batch.Length; i++)
			{
				if (i > 0) ph.Append(',');
				var p = "$q" + i;
				ph.Append(p);
				cmd.Parameters.AddWithValue(p, batch[i].Id.ToString());
			}
			// Only the generated placeholder names go into the SQL text; the ids themselves are
			// bound as parameters.
			cmd.CommandText = $"SELECT * FROM smtp_queue_recipients WHERE queue_item_id IN ({ph})";

			await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
			// Column ordinals are looked up once per reader instead of once per row.
			int idOrd = r.GetOrdinal("id"), qidOrd = r.GetOrdinal("queue_item_id"),
				rcptOrd = r.GetOrdinal("recipient_address"), origOrd = r.GetOrdinal("original_address"),
				stOrd = r.GetOrdinal("status"), respOrd = r.GetOrdinal("remote_response");
			while (await r.ReadAsync(ct).ConfigureAwait(false))
			{
				var qid = Guid.Parse(r.GetString(qidOrd));
				// Creates the list the first time a queue item id is seen, then appends to it for
				// later rows of the same item.
				if (!map.TryGetValue(qid, out var lst))
				{
					lst = new List<SmtpQueueRecipient>();
					map[qid] = lst;
				}
				lst.Add(new SmtpQueueRecipient
				{
					Id = Guid.Parse(r.GetString(idOrd)),
					QueueItemId = qid,
					RecipientAddress = r.GetString(rcptOrd),
					OriginalAddress = r.GetString(origOrd),
					Status = (QueueItemStatus)r.GetInt32(stOrd),
					RemoteResponse = r.IsDBNull(respOrd) ? null : r.GetString(respOrd)
				});
			}
		}
		return map;
	}

	/// <summary>
	/// Single-item version used by `DequeueNextSmtpAsync`. It runs on the caller's connection and
	/// returns an empty list when the item has no recipients.
	/// </summary>
	private static async Task<IReadOnlyList<SmtpQueueRecipient>> LoadQueueRecipientsAsync(SqliteConnection conn, Guid qid, CancellationToken ct)
	{
		await using var cmd = conn.CreateCommand();
		cmd.CommandText = "SELECT * FROM smtp_queue_recipients WHERE queue_item_id = $qid";
		cmd.Parameters.AddWithValue("$qid", qid.ToString());
		var list = new List<SmtpQueueRecipient>();
		await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
		while (await r.ReadAsync(ct).ConfigureAwait(false))
		{
			list.Add(new SmtpQueueRecipient
			{
				Id = Guid.Parse(r.GetString(r.GetOrdinal("id"))),
				QueueItemId = qid,
				RecipientAddress = r.GetString(r.GetOrdinal("recipient_address")),
				OriginalAddress = r.GetString(r.GetOrdinal("original_address")),
				Status = (QueueItemStatus)r.GetInt32(r.GetOrdinal("status")),
				RemoteResponse = GetNullableString(r, "remote_response")
			});
		}
		return list;
	}
}

#pragma warning restore S1144, S3218
