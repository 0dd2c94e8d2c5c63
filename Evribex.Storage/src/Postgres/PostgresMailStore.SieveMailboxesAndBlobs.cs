/*
 * Stores and reads Sieve scripts, mailboxes and content-addressed blob records in PostgreSQL, and
 * deletes passkey credentials, as part of the partial PostgresMailStore class. Each public method
 * opens its own connection from _dataSource, runs one parameterized command (the Sieve upsert runs
 * two inside one transaction) and disposes everything before returning, so calls share no state
 * beyond the data source. Private Read* helpers turn the current reader row into domain objects by
 * column name, so every SELECT that feeds them must return the full row.
 * EnsureDefaultMailboxesAsync builds on ListMailboxesAsync and UpsertMailboxAsync, and blob
 * reference counts rise through UpsertBlobRefAsync and fall through DecrementBlobRefAsync.
 */
using System.Text.Json;
using Npgsql;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Postgres;

public sealed partial class PostgresMailStore : IMailStore, ISmtpQueueRetentionStore, IAsyncDisposable
{
    /// <summary>
    /// Deletes a passkey only when both the id and the owning principal match, so a caller cannot
    /// remove another principal's credential by id alone; a missing or non-matching row is a silent
    /// no-op because the affected-row count is ignored.
    /// </summary>
    public async Task DeletePasskeyAsync(Guid id, Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM passkey_credentials WHERE id = @id AND principal_id = @pid";
        cmd.Parameters.AddWithValue("id", id);
        cmd.Parameters.AddWithValue("pid", principalId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps a passkey_credentials row; sign_count is read as a 64-bit integer and narrowed to uint,
    /// and a stored JSON null for transports becomes an empty array rather than null.
    /// </summary>
    private static PasskeyCredential ReadPasskey(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        PrincipalId = r.GetGuid(r.GetOrdinal("principal_id")),
        CredentialIdBase64Url = r.GetString(r.GetOrdinal("credential_id_b64url")),
        PublicKeyCoseBase64 = r.GetString(r.GetOrdinal("public_key_cose_b64")),
        SignCount = (uint)r.GetInt64(r.GetOrdinal("sign_count")),
        Label = r.GetString(r.GetOrdinal("label")),
        Transports = JsonSerializer.Deserialize<string[]>(r.GetString(r.GetOrdinal("transports_json"))) ?? [],
        LastUsedAtUtc = GetNullableUtc(r, "last_used_at_utc"),
        CreatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("created_at_utc")),
    };

    /// <summary>
    /// Saves a script by (principal, lowercased name), keeping at most one active script per
    /// principal when the incoming script is active; both steps share one transaction, so a failure
    /// before commit leaves the previously active script untouched.
    /// </summary>
    public async Task UpsertSieveScriptAsync(UserSieveScript script, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        // Clears the active flag on every script of the principal first, including the row about
        // to be upserted; the upsert below then sets is_active back to true on that row. Inactive
        // scripts skip this, so saving one never changes which script is active.
        if (script.IsActive)
        {
            await using var deact = conn.CreateCommand();
            deact.Transaction = tx;
            deact.CommandText = "UPDATE sieve_scripts SET is_active = FALSE WHERE principal_id = @pid";
            deact.Parameters.AddWithValue("pid", script.PrincipalId);
            await deact.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // On a name conflict only the rules, source, active flag and update time are replaced; the
        // stored id and created_at_utc stay those of the first insert, so script.Id may differ
        // from the row's id after this call.
        cmd.CommandText = @"INSERT INTO sieve_scripts (id, principal_id, name, visual_rules_json, sieve_source, is_active, updated_at_utc, created_at_utc)
VALUES (@id, @pid, @name, @vis, @src, @act, @upd, @created)
ON CONFLICT(principal_id, name) DO UPDATE SET
    visual_rules_json = EXCLUDED.visual_rules_json,
    sieve_source = EXCLUDED.sieve_source,
    is_active = EXCLUDED.is_active,
    updated_at_utc = EXCLUDED.updated_at_utc;";
        cmd.Parameters.AddWithValue("id", script.Id);
        cmd.Parameters.AddWithValue("pid", script.PrincipalId);
        // Lowercasing makes the (principal_id, name) conflict case-insensitive: saving "Vacation"
        // and later "vacation" updates one row.
        cmd.Parameters.AddWithValue("name", script.Name.ToLowerInvariant());
        // Blank or whitespace rules JSON is stored as an empty JSON array so the jsonb column
        // always holds valid JSON.
        cmd.Parameters.Add(new NpgsqlParameter("vis", NpgsqlTypes.NpgsqlDbType.Jsonb) { Value = string.IsNullOrWhiteSpace(script.VisualRulesJson) ? "[]" : script.VisualRulesJson });
        cmd.Parameters.AddWithValue("src", script.SieveSource);
        cmd.Parameters.AddWithValue("act", script.IsActive);
        cmd.Parameters.AddWithValue("upd", script.UpdatedAtUtc.UtcDateTime);
        cmd.Parameters.AddWithValue("created", script.CreatedAtUtc.UtcDateTime);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the first active script the query yields, or null when the principal has none
    /// active.
    /// </summary>
    public async Task<UserSieveScript?> GetActiveSieveScriptAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM sieve_scripts WHERE principal_id = @pid AND is_active = TRUE LIMIT 1";
        cmd.Parameters.AddWithValue("pid", principalId);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadSieveScript(r) : null;
    }

    public async Task<IReadOnlyList<UserSieveScript>> ListSieveScriptsAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Active scripts sort first (true before false under DESC), then by name.
        cmd.CommandText = "SELECT * FROM sieve_scripts WHERE principal_id = @pid ORDER BY is_active DESC, name";
        cmd.Parameters.AddWithValue("pid", principalId);
        var list = new List<UserSieveScript>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadSieveScript(r));
        return list;
    }

    /// <summary>
    /// Same ownership rule as passkeys: the row is removed only if it belongs to principalId,
    /// otherwise nothing happens and no error is raised.
    /// </summary>
    public async Task DeleteSieveScriptAsync(Guid id, Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM sieve_scripts WHERE id = @id AND principal_id = @pid";
        cmd.Parameters.AddWithValue("id", id);
        cmd.Parameters.AddWithValue("pid", principalId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps a sieve_scripts row; visual_rules_json is read as text, which is why upserts never
    /// store SQL NULL there.
    /// </summary>
    private static UserSieveScript ReadSieveScript(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        PrincipalId = r.GetGuid(r.GetOrdinal("principal_id")),
        Name = r.GetString(r.GetOrdinal("name")),
        VisualRulesJson = r.GetString(r.GetOrdinal("visual_rules_json")),
        SieveSource = r.GetString(r.GetOrdinal("sieve_source")),
        IsActive = r.GetBoolean(r.GetOrdinal("is_active")),
        UpdatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("updated_at_utc")),
        CreatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("created_at_utc")),
    };

    /// <summary>
    /// Inserts a mailbox or, when the id exists, updates only its parent, name, special use,
    /// subscription and the two JSON columns. UID validity, UID next, mod-seq, counts, byte total
    /// and creation time are written only on first insert, so this method cannot change them for an
    /// existing mailbox.
    /// </summary>
    public async Task UpsertMailboxAsync(Mailbox mb, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO mailboxes (id, principal_id, parent_id, name, special_use, is_subscribed, uid_validity, uid_next, highest_mod_seq, message_count, unseen_count, total_bytes, acl_json, metadata_json, created_at_utc)
VALUES (@id, @pid, @par, @name, @su, @sub, @uidv, @uidn, @modseq, @cnt, @unseen, @bytes, @acl, @meta, @created)
ON CONFLICT(id) DO UPDATE SET
    parent_id = EXCLUDED.parent_id, name = EXCLUDED.name, special_use = EXCLUDED.special_use,
    is_subscribed = EXCLUDED.is_subscribed, acl_json = EXCLUDED.acl_json, metadata_json = EXCLUDED.metadata_json;";
        cmd.Parameters.AddWithValue("id", mb.Id);
        cmd.Parameters.AddWithValue("pid", mb.PrincipalId);
        // DbNullGuid converts the nullable ParentId for the parameter; a root mailbox has no
        // parent.
        cmd.Parameters.AddWithValue("par", DbNullGuid(mb.ParentId));
        cmd.Parameters.AddWithValue("name", mb.Name);
        // The enum is stored as its integer value, and ReadMailbox casts it back.
        cmd.Parameters.AddWithValue("su", (int)mb.SpecialUse);
        cmd.Parameters.AddWithValue("sub", mb.IsSubscribed);
        cmd.Parameters.AddWithValue("uidv", mb.UidValidity);
        cmd.Parameters.AddWithValue("uidn", mb.UidNext);
        cmd.Parameters.AddWithValue("modseq", mb.HighestModSeq);
        cmd.Parameters.AddWithValue("cnt", mb.MessageCount);
        cmd.Parameters.AddWithValue("unseen", mb.UnseenCount);
        cmd.Parameters.AddWithValue("bytes", mb.TotalBytes);
        cmd.Parameters.Add(new NpgsqlParameter("acl", NpgsqlTypes.NpgsqlDbType.Jsonb) { Value = mb.AclJson });
        cmd.Parameters.Add(new NpgsqlParameter("meta", NpgsqlTypes.NpgsqlDbType.Jsonb) { Value = mb.MetadataJson });
        cmd.Parameters.AddWithValue("created", mb.CreatedAtUtc.UtcDateTime);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<Mailbox?> GetMailboxByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM mailboxes WHERE id = @id";
        cmd.Parameters.AddWithValue("id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadMailbox(r) : null;
    }

    /// <summary>
    /// Matches the name case-insensitively on both sides, so "inbox" finds "INBOX"; if several
    /// names differ only by case, one of them is returned.
    /// </summary>
    public async Task<Mailbox?> GetMailboxByNameAsync(Guid principalId, string name, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM mailboxes WHERE principal_id = @pid AND LOWER(name) = LOWER(@name) LIMIT 1";
        cmd.Parameters.AddWithValue("pid", principalId);
        cmd.Parameters.AddWithValue("name", name);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadMailbox(r) : null;
    }

    public async Task<IReadOnlyList<Mailbox>> ListMailboxesAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Special-use codes 1, 2, 3, 6, 5, 4 get ranks 0 to 5 and every other code ranks 6, then
        // names sort case-insensitively; for example a mailbox with code 6 lists before one with
        // code 5 even though 6 is larger.
        cmd.CommandText = "SELECT * FROM mailboxes WHERE principal_id = @pid ORDER BY CASE special_use WHEN 1 THEN 0 WHEN 2 THEN 1 WHEN 3 THEN 2 WHEN 6 THEN 3 WHEN 5 THEN 4 WHEN 4 THEN 5 ELSE 6 END, LOWER(name)";
        cmd.Parameters.AddWithValue("pid", principalId);
        var list = new List<Mailbox>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadMailbox(r));
        return list;
    }

    /// <summary>
    /// Creates each of the six default mailboxes the principal lacks, after ensuring the default
    /// DAV collections. The existing list is read once before the loop; since the six defaults have
    /// distinct names and special uses, mailboxes inserted during the loop never need to be
    /// rechecked.
    /// </summary>
    public async Task EnsureDefaultMailboxesAsync(Guid principalId, CancellationToken ct = default)
    {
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
        foreach (var (name, use) in defaults)
        {
            // A default is skipped if any mailbox already has its special use or its name ignoring
            // case; for example, a user folder named "trash" with no special use still suppresses
            // the default Trash.
            if (existing.Any(m => m.SpecialUse == use || m.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Only principal, name and special use are set here; the id and remaining columns come
            // from the Mailbox initializer defaults.
            await UpsertMailboxAsync(new Mailbox { PrincipalId = principalId, Name = name, SpecialUse = use }, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Maps a mailboxes row, casting stored integers back to SpecialUseFolder and reading parent_id
    /// through the nullable helper.
    /// </summary>
    private static Mailbox ReadMailbox(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        PrincipalId = r.GetGuid(r.GetOrdinal("principal_id")),
        ParentId = GetNullableGuid(r, "parent_id"),
        Name = r.GetString(r.GetOrdinal("name")),
        SpecialUse = (SpecialUseFolder)r.GetInt32(r.GetOrdinal("special_use")),
        IsSubscribed = r.GetBoolean(r.GetOrdinal("is_subscribed")),
        UidValidity = r.GetInt64(r.GetOrdinal("uid_validity")),
        UidNext = r.GetInt64(r.GetOrdinal("uid_next")),
        HighestModSeq = r.GetInt64(r.GetOrdinal("highest_mod_seq")),
        MessageCount = r.GetInt32(r.GetOrdinal("message_count")),
        UnseenCount = r.GetInt32(r.GetOrdinal("unseen_count")),
        TotalBytes = r.GetInt64(r.GetOrdinal("total_bytes")),
        AclJson = r.GetString(r.GetOrdinal("acl_json")),
        MetadataJson = r.GetString(r.GetOrdinal("metadata_json")),
        CreatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("created_at_utc")),
    };

    /// <summary>
    /// Records one more reference to a blob keyed by its SHA-256 hex and returns the merged row as
    /// stored. A new hash starts at ref_count 1; an existing one is incremented and its retention
    /// only tightens: the higher lock mode wins, legal hold is ORed, and the later retain-until
    /// wins (PostgreSQL GREATEST ignores NULLs, so a NULL never clears a stored date). MD5, sizes,
    /// compression, backend and creation time keep their first-stored values. Example: stored ref
    /// 2, lock 1, hold false, then an upsert with lock 2, hold false gives ref 3, lock 2, hold
    /// false.
    /// </summary>
    public async Task<BlobDescriptor> UpsertBlobRefAsync(BlobDescriptor blob, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO blobs (sha256_hex, md5_base64, size_raw_bytes, size_stored_bytes, compression, backend, lock_mode, legal_hold, retain_until_utc, ref_count, created_at_utc)
VALUES (@sha, @md5, @raw, @stored, @comp, @back, @lock, @hold, @ret, 1, @created)
ON CONFLICT(sha256_hex) DO UPDATE SET
    ref_count = blobs.ref_count + 1,
    lock_mode = GREATEST(blobs.lock_mode, EXCLUDED.lock_mode),
    legal_hold = (blobs.legal_hold OR EXCLUDED.legal_hold),
    retain_until_utc = GREATEST(blobs.retain_until_utc, EXCLUDED.retain_until_utc)
RETURNING *;";
        cmd.Parameters.AddWithValue("sha", blob.Sha256Hex);
        cmd.Parameters.AddWithValue("md5", blob.Md5Base64);
        cmd.Parameters.AddWithValue("raw", blob.SizeRawBytes);
        cmd.Parameters.AddWithValue("stored", blob.SizeStoredBytes);
        cmd.Parameters.AddWithValue("comp", (int)blob.Compression);
        cmd.Parameters.AddWithValue("back", (int)blob.Backend);
        cmd.Parameters.AddWithValue("lock", (int)blob.LockMode);
        cmd.Parameters.AddWithValue("hold", blob.LegalHold);
        cmd.Parameters.AddWithValue("ret", DbNullUtc(blob.RetainUntilUtc));
        cmd.Parameters.AddWithValue("created", blob.CreatedAtUtc.UtcDateTime);

        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // INSERT ... RETURNING always yields exactly one row, whether inserted or updated, so the
        // result of ReadAsync is not checked.
        await r.ReadAsync(ct).ConfigureAwait(false);
        return ReadBlob(r);
    }

    public async Task<BlobDescriptor?> GetBlobDescriptorAsync(string sha256Hex, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM blobs WHERE sha256_hex = @sha";
        cmd.Parameters.AddWithValue("sha", sha256Hex);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadBlob(r) : null;
    }

    /// <summary>
    /// Lowers the reference count by one, never below zero, and returns the new value; stored 1
    /// becomes 0, and stored 0 stays 0.
    /// </summary>
    public async Task<int> DecrementBlobRefAsync(string sha256Hex, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE blobs SET ref_count = GREATEST(0, ref_count - 1) WHERE sha256_hex = @sha
RETURNING ref_count;";
        cmd.Parameters.AddWithValue("sha", sha256Hex);
        var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // A hash with no row makes the scalar null, which is also reported as 0, so callers cannot
        // tell "no such blob" from "no references left".
        return result is int t ? t : 0;
    }

    /// <summary>
    /// Maps a blobs row, casting stored integers back to the compression, backend and lock-mode
    /// enums.
    /// </summary>
    private static BlobDescriptor ReadBlob(NpgsqlDataReader r) => new()
    {
        Sha256Hex = r.GetString(r.GetOrdinal("sha256_hex")),
        Md5Base64 = r.GetString(r.GetOrdinal("md5_base64")),
        SizeRawBytes = r.GetInt64(r.GetOrdinal("size_raw_bytes")),
        SizeStoredBytes = r.GetInt64(r.GetOrdinal("size_stored_bytes")),
        Compression = (BlobCompressionMode)r.GetInt32(r.GetOrdinal("compression")),
        Backend = (BlobBackendType)r.GetInt32(r.GetOrdinal("backend")),
        LockMode = (BlobLockMode)r.GetInt32(r.GetOrdinal("lock_mode")),
        LegalHold = r.GetBoolean(r.GetOrdinal("legal_hold")),
        RetainUntilUtc = GetNullableUtc(r, "retain_until_utc"),
        RefCount = r.GetInt32(r.GetOrdinal("ref_count")),
        CreatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("created_at_utc")),
    };
}
