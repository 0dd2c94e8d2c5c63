/*
 * Stores and reads app passwords, passkey credentials, per-principal sieve scripts and mailboxes
 * in SQL Server. Every method that touches the database opens its own connection through
 * OpenConnectionAsync and runs parameterised T-SQL, while EnsureDefaultMailboxesAsync only calls
 * the other methods. Reads map rows through the shared helpers ReadPasskey, ReadSieveScript and
 * ReadMailbox, so single-row and list queries build identical objects. Upserts use MERGE WITH
 * (HOLDLOCK), and each table matches on a different key. The sieve upsert alone uses a
 * transaction, so that deactivating the other scripts and saving the new one succeed or fail
 * together.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.SqlServer;

/// <summary>
/// SQL Server mail store using T-SQL + ADO.NET with Microsoft.Data.SqlClient.
/// </summary>
public sealed partial class SqlServerMailStore : IMailStore, ISmtpQueueRetentionStore
{
    // ═══ App Passwords ═══

    public async Task<IReadOnlyList<AppPassword>> ListAppPasswordsAsync(Guid principalId, CancellationToken ct = default)
    {
        // The await using declarations dispose in reverse order (reader, command, connection), so
        // the reader is closed before its connection goes away.
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Newest passwords come first, because the rows are ordered by created_at_utc descending.
        cmd.CommandText = "SELECT * FROM dbo.app_passwords WHERE principal_id = @pid ORDER BY created_at_utc DESC";
        cmd.Parameters.AddWithValue("@pid", principalId);
        var list = new List<AppPassword>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // Columns are read by name through GetOrdinal, so the order of SELECT * does not
            // matter. The ?? fallback turns a stored JSON literal null into an empty array, but
            // the column is read with GetString, so it must hold a non-NULL string.
            list.Add(new AppPassword
            {
                Id = r.GetGuid(r.GetOrdinal("id")),
                PrincipalId = r.GetGuid(r.GetOrdinal("principal_id")),
                Label = r.GetString(r.GetOrdinal("label")),
                TokenHashHex = r.GetString(r.GetOrdinal("token_hash_hex")),
                AllowedCidrs = JsonSerializer.Deserialize<string[]>(r.GetString(r.GetOrdinal("allowed_cidrs_json"))) ?? Array.Empty<string>(),
                ExpiresAtUtc = GetNullableUtc(r, "expires_at_utc"),
                LastUsedAtUtc = GetNullableUtc(r, "last_used_at_utc"),
                CreatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("created_at_utc")),
            });
        }
        return list;
    }

    /// <summary>
    /// Deletes by id alone. An id with no row affects nothing, and the affected-row count is
    /// discarded, so no error is raised.
    /// </summary>
    public async Task DeleteAppPasswordAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM dbo.app_passwords WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    // ═══ Passkey Credentials (WebAuthn / FIDO2) ═══

    public async Task UpsertPasskeyAsync(PasskeyCredential pk, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The MERGE matches on credential_id_b64url, and HOLDLOCK keeps that key locked from the
        // match test through the write, so two concurrent upserts of one credential cannot both
        // take the INSERT branch. On a match only sign_count, label and last_used_at_utc change,
        // so pk.Id, principal, public key, transports and creation time are used only when the
        // credential is first inserted.
        cmd.CommandText =
            "MERGE dbo.passkey_credentials WITH (HOLDLOCK) AS t\r\n" +
            "USING (SELECT @cid AS credential_id_b64url) AS s ON t.credential_id_b64url = s.credential_id_b64url\r\n" +
            "WHEN MATCHED THEN UPDATE SET\r\n" +
            "    sign_count = @cnt,\r\n" +
            "    label = @lbl,\r\n" +
            "    last_used_at_utc = @used\r\n" +
            "WHEN NOT MATCHED THEN INSERT\r\n" +
            "    (id, principal_id, credential_id_b64url, public_key_cose_b64, sign_count, label, transports_json, last_used_at_utc, created_at_utc)\r\n" +
            "    VALUES (@id, @pid, @cid, @pub, @cnt, @lbl, @tr, @used, @created);";
        cmd.Parameters.AddWithValue("@id", pk.Id);
        cmd.Parameters.AddWithValue("@pid", pk.PrincipalId);
        cmd.Parameters.AddWithValue("@cid", pk.CredentialIdBase64Url);
        cmd.Parameters.AddWithValue("@pub", pk.PublicKeyCoseBase64);
        // The uint counter is widened to long, so values above int.MaxValue, for example
        // 3,000,000,000, still bind without overflow. ReadPasskey reads it with GetInt64 and casts
        // it back to uint.
        cmd.Parameters.AddWithValue("@cnt", (long)pk.SignCount);
        cmd.Parameters.AddWithValue("@lbl", pk.Label);
        // Transports are stored as JSON array text, for example ["usb","nfc"], and ReadPasskey
        // deserializes that text back into a string array.
        cmd.Parameters.AddWithValue("@tr", JsonSerializer.Serialize(pk.Transports));
        cmd.Parameters.Add(CreateDateTimeOffsetParam("@used", pk.LastUsedAtUtc));
        cmd.Parameters.AddWithValue("@created", pk.CreatedAtUtc);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<PasskeyCredential?> GetPasskeyByCredentialIdAsync(string credentialIdBase64Url, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // UpsertPasskeyAsync keeps one row per credential id, so at most one match is expected
        // here. TOP (1) simply stops after the first row.
        cmd.CommandText = "SELECT TOP (1) * FROM dbo.passkey_credentials WHERE credential_id_b64url = @cid";
        cmd.Parameters.AddWithValue("@cid", credentialIdBase64Url);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Returns null when no row matches. Otherwise the reader is already on the row that
        // ReadPasskey maps.
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadPasskey(r) : null;
    }

    public async Task<IReadOnlyList<PasskeyCredential>> ListPasskeysAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM dbo.passkey_credentials WHERE principal_id = @pid ORDER BY created_at_utc DESC";
        cmd.Parameters.AddWithValue("@pid", principalId);
        var list = new List<PasskeyCredential>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadPasskey(r));
        return list;
    }

    /// <summary>
    /// Requiring both id and principal_id means a principal can remove only its own credential. A
    /// mismatched pair deletes zero rows and returns normally.
    /// </summary>
    public async Task DeletePasskeyAsync(Guid id, Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM dbo.passkey_credentials WHERE id = @id AND principal_id = @pid";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@pid", principalId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Expects the reader to be positioned on a row from dbo.passkey_credentials, and is shared by
    /// the single-credential and list queries.
    /// </summary>
    private static PasskeyCredential ReadPasskey(SqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        PrincipalId = r.GetGuid(r.GetOrdinal("principal_id")),
        CredentialIdBase64Url = r.GetString(r.GetOrdinal("credential_id_b64url")),
        PublicKeyCoseBase64 = r.GetString(r.GetOrdinal("public_key_cose_b64")),
        SignCount = (uint)r.GetInt64(r.GetOrdinal("sign_count")),
        Label = r.GetString(r.GetOrdinal("label")),
        Transports = JsonSerializer.Deserialize<string[]>(r.GetString(r.GetOrdinal("transports_json"))) ?? Array.Empty<string>(),
        LastUsedAtUtc = GetNullableUtc(r, "last_used_at_utc"),
        CreatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("created_at_utc")),
    };

    // ═══ Sieve Scripts ═══

    public async Task UpsertSieveScriptAsync(UserSieveScript script, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        // Both commands below run on this transaction. If either one throws, CommitAsync is never
        // reached, and disposing the uncommitted transaction rolls it back, so the other scripts
        // keep their earlier is_active values.
        var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // If this script becomes active, deactivate others for the same principal first.
            if (script.IsActive)
            {
                await using var deact = conn.CreateCommand();
                deact.Transaction = tx;
                deact.CommandText = "UPDATE dbo.sieve_scripts SET is_active = 0 WHERE principal_id = @pid";
                deact.Parameters.AddWithValue("@pid", script.PrincipalId);
                await deact.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Matches on principal plus lowercased name, so the same name for a different
            // principal is a separate row. On a match, id and created_at_utc are kept, which means
            // script.Id is used only when the script is inserted.
            cmd.CommandText =
                "MERGE dbo.sieve_scripts WITH (HOLDLOCK) AS t\r\n" +
                "USING (SELECT @pid AS principal_id, @name AS name) AS s\r\n" +
                "   ON t.principal_id = s.principal_id AND t.name = s.name\r\n" +
                "WHEN MATCHED THEN UPDATE SET\r\n" +
                "    visual_rules_json = @vis,\r\n" +
                "    sieve_source = @src,\r\n" +
                "    is_active = @act,\r\n" +
                "    updated_at_utc = @upd\r\n" +
                "WHEN NOT MATCHED THEN INSERT\r\n" +
                "    (id, principal_id, name, visual_rules_json, sieve_source, is_active, updated_at_utc, created_at_utc)\r\n" +
                "    VALUES (@id, @pid, @name, @vis, @src, @act, @upd, @created);";
            cmd.Parameters.AddWithValue("@id", script.Id);
            cmd.Parameters.AddWithValue("@pid", script.PrincipalId);
            // Lowercasing makes "Vacation" and "vacation" the same script. Because the stored name
            // is the lowercased form, ReadSieveScript returns the name in lowercase.
            cmd.Parameters.AddWithValue("@name", script.Name.ToLowerInvariant());
            // A null, empty or whitespace-only value is stored as "[]", so the column always holds
            // a JSON array text.
            cmd.Parameters.AddWithValue("@vis", string.IsNullOrWhiteSpace(script.VisualRulesJson) ? "[]" : script.VisualRulesJson);
            cmd.Parameters.AddWithValue("@src", script.SieveSource);
            cmd.Parameters.AddWithValue("@act", script.IsActive);
            cmd.Parameters.AddWithValue("@upd", script.UpdatedAtUtc);
            cmd.Parameters.AddWithValue("@created", script.CreatedAtUtc);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        finally { await tx.DisposeAsync(); }
    }

    public async Task<UserSieveScript?> GetActiveSieveScriptAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Normally at most one script is active, because of the deactivation step in
        // UpsertSieveScriptAsync. TOP (1) takes the first row if more than one ever matches, and
        // the method returns null when none is active.
        cmd.CommandText = "SELECT TOP (1) * FROM dbo.sieve_scripts WHERE principal_id = @pid AND is_active = 1";
        cmd.Parameters.AddWithValue("@pid", principalId);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadSieveScript(r) : null;
    }

    public async Task<IReadOnlyList<UserSieveScript>> ListSieveScriptsAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Sorting is_active descending puts the active script (1) before inactive ones (0).
        // Scripts with the same flag are then sorted by name.
        cmd.CommandText = "SELECT * FROM dbo.sieve_scripts WHERE principal_id = @pid ORDER BY is_active DESC, name";
        cmd.Parameters.AddWithValue("@pid", principalId);
        var list = new List<UserSieveScript>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadSieveScript(r));
        return list;
    }

    public async Task DeleteSieveScriptAsync(Guid id, Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Like the passkey delete, this removes the row only when both id and owner match.
        // Otherwise it is a silent no-op.
        cmd.CommandText = "DELETE FROM dbo.sieve_scripts WHERE id = @id AND principal_id = @pid";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@pid", principalId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every value is read with a non-nullable getter, so each mapped column must be non-NULL.
    /// UpsertSieveScriptAsync makes sure of this for visual_rules_json by storing "[]" in place of
    /// empty input.
    /// </summary>
    private static UserSieveScript ReadSieveScript(SqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        PrincipalId = r.GetGuid(r.GetOrdinal("principal_id")),
        Name = r.GetString(r.GetOrdinal("name")),
        VisualRulesJson = r.GetString(r.GetOrdinal("visual_rules_json")),
        SieveSource = r.GetString(r.GetOrdinal("sieve_source")),
        IsActive = r.GetBoolean(r.GetOrdinal("is_active")),
        UpdatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("updated_at_utc")),
        CreatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("created_at_utc")),
    };

    // ═══ Mailboxes ═══

    public async Task UpsertMailboxAsync(Mailbox mb, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Matches on id only. On a match, only parent, name, special use, subscription, ACL and
        // metadata change. Principal, the uid and modseq values, the counts, total bytes and
        // creation time are written only on insert, so this method can never change them on an
        // existing mailbox.
        cmd.CommandText =
            "MERGE dbo.mailboxes WITH (HOLDLOCK) AS t\r\n" +
            "USING (SELECT @id AS id) AS s ON t.id = s.id\r\n" +
            "WHEN MATCHED THEN UPDATE SET\r\n" +
            "    parent_id = @par, name = @name, special_use = @su,\r\n" +
            "    is_subscribed = @sub, acl_json = @acl, metadata_json = @meta\r\n" +
            "WHEN NOT MATCHED THEN INSERT\r\n" +
            "    (id, principal_id, parent_id, name, special_use, is_subscribed, uid_validity, uid_next, highest_mod_seq, message_count, unseen_count, total_bytes, acl_json, metadata_json, created_at_utc)\r\n" +
            "    VALUES (@id, @pid, @par, @name, @su, @sub, @uidv, @uidn, @modseq, @cnt, @unseen, @bytes, @acl, @meta, @created);";
        cmd.Parameters.AddWithValue("@id", mb.Id);
        cmd.Parameters.AddWithValue("@pid", mb.PrincipalId);
        cmd.Parameters.AddWithValue("@par", DbNullGuid(mb.ParentId));
        cmd.Parameters.AddWithValue("@name", mb.Name);
        // The enum is stored as its integer value, and ListMailboxesAsync ranks mailboxes by that
        // integer.
        cmd.Parameters.AddWithValue("@su", (int)mb.SpecialUse);
        cmd.Parameters.AddWithValue("@sub", mb.IsSubscribed);
        cmd.Parameters.AddWithValue("@uidv", mb.UidValidity);
        cmd.Parameters.AddWithValue("@uidn", mb.UidNext);
        cmd.Parameters.AddWithValue("@modseq", mb.HighestModSeq);
        cmd.Parameters.AddWithValue("@cnt", mb.MessageCount);
        cmd.Parameters.AddWithValue("@unseen", mb.UnseenCount);
        cmd.Parameters.AddWithValue("@bytes", mb.TotalBytes);
        cmd.Parameters.AddWithValue("@acl", mb.AclJson);
        cmd.Parameters.AddWithValue("@meta", mb.MetadataJson);
        cmd.Parameters.AddWithValue("@created", mb.CreatedAtUtc);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<Mailbox?> GetMailboxByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM dbo.mailboxes WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadMailbox(r) : null;
    }

    public async Task<Mailbox?> GetMailboxByNameAsync(Guid principalId, string name, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // LOWER is applied on both sides, so the lookup ignores case: "inbox" finds a stored
        // "INBOX". If names differ only by case, TOP (1) returns whichever row comes first.
        cmd.CommandText = "SELECT TOP (1) * FROM dbo.mailboxes WHERE principal_id = @pid AND LOWER(name) = LOWER(@name)";
        cmd.Parameters.AddWithValue("@pid", principalId);
        cmd.Parameters.AddWithValue("@name", name);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadMailbox(r) : null;
    }

    public async Task<IReadOnlyList<Mailbox>> ListMailboxesAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT * FROM dbo.mailboxes\r\n" +
            "WHERE principal_id = @pid\r\n" +
            "ORDER BY CASE special_use WHEN 1 THEN 0 WHEN 2 THEN 1 WHEN 3 THEN 2 WHEN 6 THEN 3 WHEN 5 THEN 4 WHEN 4 THEN 5 ELSE 6 END, LOWER(name);";
        cmd.Parameters.AddWithValue("@pid", principalId);
        var list = new List<Mailbox>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadMailbox(r));
        return list;
    }

    public async Task EnsureDefaultMailboxesAsync(Guid principalId, CancellationToken ct = default)
    {
        // The list is read once, before any mailbox is created. The checks below compare against
        // this snapshot only.
        var existing = await ListMailboxesAsync(principalId, ct).ConfigureAwait(false);
        // Runs on every call, before any default mailbox is considered, whether or not anything
        // turns out to be missing.
        await EnsureDefaultDavCollectionsAsync(principalId, ct).ConfigureAwait(false);
        var defaults = new[]
        {
            ("INBOX", SpecialUseFolder.Inbox),
            ("Sent", SpecialUseFolder.Sent),
            ("Drafts", SpecialUseFolder.Drafts),
            ("Junk", SpecialUseFolder.Junk),
            ("Trash", SpecialUseFolder.Trash),
            ("Archive", SpecialUseFolder.Archive),
        };
        foreach (var (name, use) in defaults)
        {
            // A default is skipped when any existing mailbox has its special use or its name
            // ignoring case. For example, an existing "Spam" with the Junk use prevents "Junk",
            // and a plain "trash" with another use prevents "Trash".
            if (!existing.Any(m => m.SpecialUse == use || m.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                // Each missing default is created through its own UpsertMailboxAsync call, with no
                // shared transaction. If one fails, the earlier ones stay created, and a later
                // call re-lists the mailboxes and fills only the gaps.
                await UpsertMailboxAsync(new Mailbox { PrincipalId = principalId, Name = name, SpecialUse = use }, ct).ConfigureAwait(false);
            }
        }
    }
}
