/*
 * Persists Sieve filter scripts, mailboxes, content-addressed blob reference counts and an
 * attachment text cache in SQLite, one parameterized command per operation. Every write method
 * takes `_writeLock` before opening a connection and releases it in a finally block, so writes
 * through this store run one at a time; reads open their own connection and skip the lock. Rows
 * are mapped to domain objects by column name, with GUIDs and timestamps stored as text and
 * booleans as 0/1. `EnsureDefaultMailboxesAsync` builds on `ListMailboxesAsync` and
 * `UpsertMailboxAsync`, and `UpsertBlobRefAsync` reads its result back through
 * `GetBlobDescriptorAsync` while still holding the lock.
 */
using Microsoft.Data.Sqlite;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Sqlite;

public sealed partial class SqliteMailStore : IMailStore, ISmtpQueueRetentionStore
{
    // === Sieve scripts ===

    public async Task UpsertSieveScriptAsync(UserSieveScript script, CancellationToken ct = default)
    {
        // The wait sits outside the try, so a wait cancelled through `ct` throws before the try
        // and never reaches the `Release` in finally.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            // The deactivation and the upsert share one transaction, so both commit together or
            // neither does. If anything throws before the commit, disposing `tx` rolls both back.
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

            // Saving an active script first clears `is_active` on every script of the principal,
            // leaving at most this one active. Saving an inactive script leaves the other scripts'
            // flags untouched.
            if (script.IsActive)
            {
                await using (var deact = conn.CreateCommand())
                {
                    deact.Transaction = tx;
                    deact.CommandText = "UPDATE sieve_scripts SET is_active = 0 WHERE principal_id = $pid";
                    deact.Parameters.AddWithValue("$pid", script.PrincipalId.ToString());
                    await deact.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            }

            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Rows are keyed by (`principal_id`, `name`). On a name clash the stored `id` and
                // `created_at_utc` are kept, and only the content, active flag and update time are
                // overwritten.
                cmd.CommandText = @"INSERT INTO sieve_scripts (id, principal_id, name, visual_rules_json, sieve_source, is_active, updated_at_utc, created_at_utc)
VALUES ($id, $pid, $name, $vis, $src, $act, $upd, $created)
ON CONFLICT(principal_id, name) DO UPDATE SET
    visual_rules_json = excluded.visual_rules_json,
    sieve_source = excluded.sieve_source,
    is_active = excluded.is_active,
    updated_at_utc = excluded.updated_at_utc;";
                // `$id` and `$created` take effect only when a new row is inserted. On conflict
                // they are ignored, so a caller's new `Id` is not written to an existing script.
                cmd.Parameters.AddWithValue("$id", script.Id.ToString());
                cmd.Parameters.AddWithValue("$pid", script.PrincipalId.ToString());
                cmd.Parameters.AddWithValue("$name", script.Name);
                cmd.Parameters.AddWithValue("$vis", script.VisualRulesJson);
                cmd.Parameters.AddWithValue("$src", script.SieveSource);
                cmd.Parameters.AddWithValue("$act", BoolToInt(script.IsActive));
                cmd.Parameters.AddWithValue("$upd", Iso(script.UpdatedAtUtc));
                cmd.Parameters.AddWithValue("$created", Iso(script.CreatedAtUtc));
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The commit makes the changes visible. Without this call, disposing `tx` rolls back
            // both the deactivation and the upsert.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<UserSieveScript?> GetActiveSieveScriptAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // `LIMIT 1` returns a single row even if several are flagged active. Rows written only
        // through `UpsertSieveScriptAsync` have at most one active script per principal.
        cmd.CommandText = "SELECT * FROM sieve_scripts WHERE principal_id = $pid AND is_active = 1 LIMIT 1";
        cmd.Parameters.AddWithValue("$pid", principalId.ToString());
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadSieveScript(r) : null;
    }

    public async Task<IReadOnlyList<UserSieveScript>> ListSieveScriptsAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // `is_active DESC` puts the active script (value 1) first, then sorts the rest by name.
        cmd.CommandText = "SELECT * FROM sieve_scripts WHERE principal_id = $pid ORDER BY is_active DESC, name";
        cmd.Parameters.AddWithValue("$pid", principalId.ToString());
        var list = new List<UserSieveScript>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) { list.Add(ReadSieveScript(r)); }
        return list;
    }

    public async Task DeleteSieveScriptAsync(Guid id, Guid principalId, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // Matching on both `id` and `principal_id` means an id owned by another principal
            // deletes nothing. A missing row is not an error either.
            cmd.CommandText = "DELETE FROM sieve_scripts WHERE id = $id AND principal_id = $pid";
            cmd.Parameters.AddWithValue("$id", id.ToString());
            cmd.Parameters.AddWithValue("$pid", principalId.ToString());
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Columns are looked up by name, so the column order of `SELECT *` does not matter.
    /// `Guid.Parse` throws on a malformed stored id.
    /// </summary>
    private static UserSieveScript ReadSieveScript(SqliteDataReader r) => new()
    {
        Id = Guid.Parse(r.GetString(r.GetOrdinal("id"))),
        PrincipalId = Guid.Parse(r.GetString(r.GetOrdinal("principal_id"))),
        Name = r.GetString(r.GetOrdinal("name")),
        VisualRulesJson = r.GetString(r.GetOrdinal("visual_rules_json")),
        SieveSource = r.GetString(r.GetOrdinal("sieve_source")),
        IsActive = r.GetInt32(r.GetOrdinal("is_active")) != 0,
        UpdatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("updated_at_utc"))),
        CreatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("created_at_utc"))),
    };

    public async Task UpsertMailboxAsync(Mailbox mb, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // A new id inserts every column. An existing id updates only parent, name, special
            // use, subscription, ACL and metadata, so the stored UID values, mod-seq and
            // message/unseen/byte counters keep their database values.
            cmd.CommandText = @"INSERT INTO mailboxes (id, principal_id, parent_id, name, special_use, is_subscribed, uid_validity, uid_next, highest_mod_seq, message_count, unseen_count, total_bytes, acl_json, metadata_json, created_at_utc)
VALUES ($id, $pid, $par, $name, $su, $sub, $uidv, $uidn, $modseq, $cnt, $unseen, $bytes, $acl, $meta, $created)
ON CONFLICT(id) DO UPDATE SET
    parent_id = excluded.parent_id, name = excluded.name, special_use = excluded.special_use,
    is_subscribed = excluded.is_subscribed, acl_json = excluded.acl_json, metadata_json = excluded.metadata_json;";
            cmd.Parameters.AddWithValue("$id", mb.Id.ToString());
            cmd.Parameters.AddWithValue("$pid", mb.PrincipalId.ToString());
            // A root mailbox (`ParentId` null) is stored as SQL NULL rather than as text.
            // `ReadMailbox` turns it back into null.
            cmd.Parameters.AddWithValue("$par", DbNullIfNull(mb.ParentId?.ToString()));
            cmd.Parameters.AddWithValue("$name", mb.Name);
            cmd.Parameters.AddWithValue("$su", (int)mb.SpecialUse);
            cmd.Parameters.AddWithValue("$sub", BoolToInt(mb.IsSubscribed));
            cmd.Parameters.AddWithValue("$uidv", mb.UidValidity);
            cmd.Parameters.AddWithValue("$uidn", mb.UidNext);
            cmd.Parameters.AddWithValue("$modseq", mb.HighestModSeq);
            cmd.Parameters.AddWithValue("$cnt", mb.MessageCount);
            cmd.Parameters.AddWithValue("$unseen", mb.UnseenCount);
            cmd.Parameters.AddWithValue("$bytes", mb.TotalBytes);
            cmd.Parameters.AddWithValue("$acl", mb.AclJson);
            cmd.Parameters.AddWithValue("$meta", mb.MetadataJson);
            cmd.Parameters.AddWithValue("$created", Iso(mb.CreatedAtUtc));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<Mailbox?> GetMailboxByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM mailboxes WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadMailbox(r) : null;
    }

    public async Task<Mailbox?> GetMailboxByNameAsync(Guid principalId, string name, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // `LOWER` on both sides makes the name match case-insensitive. SQLite's built-in `LOWER`
        // folds only ASCII letters, so "inbox" finds "INBOX", but non-ASCII case variants do not
        // match.
        cmd.CommandText = "SELECT * FROM mailboxes WHERE principal_id = $pid AND LOWER(name) = LOWER($name) LIMIT 1";
        cmd.Parameters.AddWithValue("$pid", principalId.ToString());
        cmd.Parameters.AddWithValue("$name", name);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadMailbox(r) : null;
    }

    public async Task<IReadOnlyList<Mailbox>> ListMailboxesAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The CASE ranks `special_use` codes 1, 2, 3, 6, 5, 4 as 0 through 5, and every other code
        // as 6. For example, a mailbox with code 6 sorts before one with code 5, and ties fall
        // back to a case-insensitive name sort.
        cmd.CommandText = "SELECT * FROM mailboxes WHERE principal_id = $pid ORDER BY CASE special_use WHEN 1 THEN 0 WHEN 2 THEN 1 WHEN 3 THEN 2 WHEN 6 THEN 3 WHEN 5 THEN 4 WHEN 4 THEN 5 ELSE 6 END, name COLLATE NOCASE";
        cmd.Parameters.AddWithValue("$pid", principalId.ToString());
        var list = new List<Mailbox>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) { list.Add(ReadMailbox(r)); }
        return list;
    }

    public async Task EnsureDefaultMailboxesAsync(Guid principalId, CancellationToken ct = default)
    {
        // The existing list is read once, before any defaults are created. The six defaults differ
        // from each other in both name and special use, so they never block one another.
        var existing = await ListMailboxesAsync(principalId, ct).ConfigureAwait(false);
        await EnsureDefaultDavCollectionsAsync(principalId, ct).ConfigureAwait(false);

        (string Name, SpecialUseFolder Use)[] defaults =
        [
            ("INBOX", SpecialUseFolder.Inbox),
            ("Sent", SpecialUseFolder.Sent),
            ("Drafts", SpecialUseFolder.Drafts),
            ("Junk", SpecialUseFolder.Junk),
            ("Trash", SpecialUseFolder.Trash),
            ("Archive", SpecialUseFolder.Archive),
        ];

        foreach (var d in defaults)
        {
            // A default is skipped if any mailbox already has its special use or its name,
            // ignoring case. For example, an existing "sent" folder with no special use still
            // prevents creating "Sent".
            if (!existing.Any(m => m.SpecialUse == d.Use || m.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase)))
            {
                // Each creation goes through `UpsertMailboxAsync`, so the write lock is taken and
                // released once per missing folder, not once for the whole batch.
                await UpsertMailboxAsync(new Mailbox
                {
                    PrincipalId = principalId, Name = d.Name, SpecialUse = d.Use,
                }, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Maps a `mailboxes` row by column name. `parent_id` may be NULL, and `special_use` is cast
    /// straight to the enum without a range check.
    /// </summary>
    private static Mailbox ReadMailbox(SqliteDataReader r) => new()
    {
        Id = Guid.Parse(r.GetString(r.GetOrdinal("id"))),
        PrincipalId = Guid.Parse(r.GetString(r.GetOrdinal("principal_id"))),
        ParentId = ParseNullableGuid(GetNullableString(r, "parent_id")),
        Name = r.GetString(r.GetOrdinal("name")),
        SpecialUse = (SpecialUseFolder)r.GetInt32(r.GetOrdinal("special_use")),
        IsSubscribed = r.GetInt32(r.GetOrdinal("is_subscribed")) != 0,
        UidValidity = r.GetInt64(r.GetOrdinal("uid_validity")),
        UidNext = r.GetInt64(r.GetOrdinal("uid_next")),
        HighestModSeq = r.GetInt64(r.GetOrdinal("highest_mod_seq")),
        MessageCount = r.GetInt32(r.GetOrdinal("message_count")),
        UnseenCount = r.GetInt32(r.GetOrdinal("unseen_count")),
        TotalBytes = r.GetInt64(r.GetOrdinal("total_bytes")),
        AclJson = r.GetString(r.GetOrdinal("acl_json")),
        MetadataJson = r.GetString(r.GetOrdinal("metadata_json")),
        CreatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("created_at_utc"))),
    };

    // === Blob refcounts ===

    public async Task<BlobDescriptor> UpsertBlobRefAsync(BlobDescriptor blob, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // The first insert of a hash stores its metadata with `ref_count` 1. Later inserts of
            // the same hash keep the original size, checksum, compression, backend and
            // `created_at_utc`, and increment `ref_count`. `lock_mode` and `legal_hold` take the
            // larger integer, so once a hold is set, later calls cannot clear it.
            cmd.CommandText = @"INSERT INTO blobs (sha256_hex, md5_base64, size_raw_bytes, size_stored_bytes, compression, backend, lock_mode, legal_hold, retain_until_utc, ref_count, created_at_utc)
VALUES ($sha, $md5, $raw, $stored, $comp, $back, $lock, $hold, $ret, 1, $created)
ON CONFLICT(sha256_hex) DO UPDATE SET
    ref_count = blobs.ref_count + 1,
    lock_mode = MAX(blobs.lock_mode, excluded.lock_mode),
    legal_hold = MAX(blobs.legal_hold, excluded.legal_hold),
    retain_until_utc = CASE
        WHEN excluded.retain_until_utc IS NULL THEN blobs.retain_until_utc
        WHEN blobs.retain_until_utc IS NULL OR excluded.retain_until_utc > blobs.retain_until_utc THEN excluded.retain_until_utc
        ELSE blobs.retain_until_utc
    END;";
            cmd.Parameters.AddWithValue("$sha", blob.Sha256Hex);
            cmd.Parameters.AddWithValue("$md5", blob.Md5Base64);
            cmd.Parameters.AddWithValue("$raw", blob.SizeRawBytes);
            cmd.Parameters.AddWithValue("$stored", blob.SizeStoredBytes);
            cmd.Parameters.AddWithValue("$comp", (int)blob.Compression);
            cmd.Parameters.AddWithValue("$back", (int)blob.Backend);
            cmd.Parameters.AddWithValue("$lock", (int)blob.LockMode);
            cmd.Parameters.AddWithValue("$hold", BoolToInt(blob.LegalHold));
            cmd.Parameters.AddWithValue("$ret", DbNullIfNull(IsoOrNull(blob.RetainUntilUtc)));
            cmd.Parameters.AddWithValue("$created", Iso(blob.CreatedAtUtc));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

            // The row is read back while the lock is still held, so the returned `RefCount`
            // includes this call's increment. The null-forgiving operator relies on the row having
            // just been written.
            return (await GetBlobDescriptorAsync(blob.Sha256Hex, ct).ConfigureAwait(false))!;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// This method takes no lock, so called alone it can observe a count between another caller's
    /// writes.
    /// </summary>
    public async Task<BlobDescriptor?> GetBlobDescriptorAsync(string sha256Hex, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM blobs WHERE sha256_hex = $sha";
        cmd.Parameters.AddWithValue("$sha", sha256Hex);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await r.ReadAsync(ct).ConfigureAwait(false)) { return null; }
        return new BlobDescriptor
        {
            Sha256Hex = r.GetString(r.GetOrdinal("sha256_hex")),
            Md5Base64 = r.GetString(r.GetOrdinal("md5_base64")),
            SizeRawBytes = r.GetInt64(r.GetOrdinal("size_raw_bytes")),
            SizeStoredBytes = r.GetInt64(r.GetOrdinal("size_stored_bytes")),
            Compression = (BlobCompressionMode)r.GetInt32(r.GetOrdinal("compression")),
            Backend = (BlobBackendType)r.GetInt32(r.GetOrdinal("backend")),
            LockMode = (BlobLockMode)r.GetInt32(r.GetOrdinal("lock_mode")),
            LegalHold = r.GetInt32(r.GetOrdinal("legal_hold")) != 0,
            RetainUntilUtc = ParseNullableIso(GetNullableString(r, "retain_until_utc")),
            RefCount = r.GetInt32(r.GetOrdinal("ref_count")),
            CreatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("created_at_utc"))),
        };
    }

    public async Task<int> DecrementBlobRefAsync(string sha256Hex, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // `MAX(0, ...)` stops the count at zero, so extra decrements leave 0 instead of a
            // negative number. Both statements run in one command, and the scalar comes from the
            // `SELECT`, because the `UPDATE` yields no rows.
            cmd.CommandText = @"UPDATE blobs SET ref_count = MAX(0, ref_count - 1) WHERE sha256_hex = $sha;
SELECT ref_count FROM blobs WHERE sha256_hex = $sha;";
            cmd.Parameters.AddWithValue("$sha", sha256Hex);
            var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // An unknown hash updates nothing and the `SELECT` returns no row, so `result` is null
            // and the method returns 0, the same as a fully released blob.
            return result is long l ? (int)l : 0;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    // === Attachment OCR cache ===

    public async Task<string?> GetCachedAttachmentTextAsync(string attachmentSha256Hex, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The cache is keyed by the attachment's SHA-256 hex string.
        cmd.CommandText = "SELECT extracted_text FROM attachment_ocr_cache WHERE attachment_sha256_hex = $sha";
        cmd.Parameters.AddWithValue("$sha", attachmentSha256Hex);
        var value = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // When no cache row exists for the hash, `ExecuteScalarAsync` yields null, which is
        // returned as a cache miss.
        return (string?)value;
    }
}
