/*
 * Stores and loads principals, their email addresses, app passwords and passkey credentials in
 * PostgreSQL for the mail store. Each public method opens its own connection from _dataSource,
 * runs one parameterized command and maps the resulting rows to domain objects. UpsertAddressAsync
 * is the one method that uses a transaction, so that its availability check through
 * AssertAddressAvailableAsync and its write see the same state. Email addresses are lowercased
 * before they are written or compared. Principal rows are built by ReadPrincipalCore and passed
 * through PrincipalStoredState.Attach before they are returned.
 */
using Npgsql;
using NpgsqlTypes;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace Evribex.Storage.Postgres;

public sealed partial class PostgresMailStore : IMailStore, ISmtpQueueRetentionStore, IAsyncDisposable
{
    // ── Identity ───────────────────────────────────────────────────────────

    private static async Task AssertAddressAvailableAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, string lowerAddress, Guid targetPrincipalId, bool checkSoftDeletedName, CancellationToken ct)
    {
        // Throws AddressConflictException when some principal other than targetPrincipalId already
        // holds lowerAddress, either as its login name or as an entry in principal_addresses. It
        // returns normally when no row matches. The command is bound to the caller's transaction,
        // so the check runs inside the caller's unit of work.
        await using var check = conn.CreateCommand();
        check.Transaction = tx;
        // With checkSoftDeletedName true, a soft-deleted principal whose name equals the address
        // still blocks it, but only live principals count as alias owners. With it false,
        // soft-deleted principals are ignored in both branches. The id <> @pid filter lets a
        // principal re-save an address it already owns without conflicting with itself.
        check.CommandText = checkSoftDeletedName
            ? "SELECT id, name FROM principals\r\nWHERE id <> @pid\r\n  AND (name = @addr OR (deleted_at_utc IS NULL AND id IN (SELECT principal_id FROM principal_addresses WHERE address = @addr)))\r\nLIMIT 1;"
            : "SELECT id, name FROM principals\r\nWHERE deleted_at_utc IS NULL AND id <> @pid\r\n  AND (name = @addr OR id IN (SELECT principal_id FROM principal_addresses WHERE address = @addr))\r\nLIMIT 1;";
        check.Parameters.AddWithValue("pid", targetPrincipalId);
        check.Parameters.AddWithValue("addr", lowerAddress);

        await using var r = await check.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // LIMIT 1 means only one conflicting owner is reported. The last argument is true when the
        // clash is with that owner's name rather than one of its aliases, compared
        // case-insensitively.
        if (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            var owner = r.GetGuid(0);
            var ownerName = r.GetString(1);
            throw new AddressConflictException(lowerAddress, owner, ownerName, ownerName.Equals(lowerAddress, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Has no deleted_at_utc filter, so a soft-deleted principal is still returned by id. Null
    /// comes back only when no row has that id.
    /// </summary>
    public async Task<Principal?> GetPrincipalByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM principals WHERE id = @id";
        cmd.Parameters.AddWithValue("id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadPrincipal(r) : null;
    }

    public async Task<Principal?> GetPrincipalByAddressAsync(string emailAddress, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Matches a live principal either by its name or by an enabled alias. Disabled aliases and
        // soft-deleted principals never match here. LIMIT 1 keeps a single row even if both
        // branches find one.
        cmd.CommandText = """
            SELECT p.* FROM principals p
            WHERE p.deleted_at_utc IS NULL AND p.name = @val
            UNION ALL
            SELECT p.* FROM principals p
            WHERE p.deleted_at_utc IS NULL
              AND p.id IN (SELECT principal_id FROM principal_addresses WHERE address = @val AND is_enabled = TRUE)
            LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("val", emailAddress.ToLowerInvariant());
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadPrincipal(r) : null;
    }

    public async Task<Principal?> GetAddressOwnerAsync(string emailAddress, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Same as the lookup above except there is no is_enabled filter. A disabled alias still
        // reports its owner here, while GetPrincipalByAddressAsync would return null for it.
        cmd.CommandText = """
            SELECT p.* FROM principals p
            WHERE p.deleted_at_utc IS NULL AND p.name = @val
            UNION ALL
            SELECT p.* FROM principals p
            WHERE p.deleted_at_utc IS NULL
              AND p.id IN (SELECT principal_id FROM principal_addresses WHERE address = @val)
            LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("val", emailAddress.ToLowerInvariant());
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadPrincipal(r) : null;
    }

    public async Task<IReadOnlyList<Principal>> ListPrincipalsAsync(Guid? tenantId = null, Guid? domainId = null,
        bool includeDeleted = false, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Only fixed SQL fragments go into the WHERE text, and every value travels as a parameter.
        // For example, tenantId set and includeDeleted false gives "WHERE deleted_at_utc IS NULL
        // AND tenant_id = @tid". With includeDeleted true and no ids, the clause is empty and
        // every principal is listed by name.
        var where = new List<string>();
        if (!includeDeleted) where.Add("deleted_at_utc IS NULL");
        if (tenantId.HasValue) { where.Add("tenant_id = @tid"); cmd.Parameters.AddWithValue("tid", tenantId.Value); }
        if (domainId.HasValue) { where.Add("domain_id = @did"); cmd.Parameters.AddWithValue("did", domainId.Value); }
        var clause = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : string.Empty;
        cmd.CommandText = $"SELECT * FROM principals {clause} ORDER BY name";
        var list = new List<Principal>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadPrincipal(r));
        return list;
    }

    public async Task UpsertAddressAsync(PrincipalAddress address, CancellationToken ct = default)
    {
        // Lowercasing here makes the ON CONFLICT(address) key and the availability check agree
        // with the lowercased lookups elsewhere.
        var lowerAddr = address.Address.ToLowerInvariant();
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        // Passing false means a soft-deleted principal's name does not block the address, and
        // neither do aliases held by soft-deleted principals.
        await AssertAddressAvailableAsync(conn, tx, lowerAddr, address.PrincipalId, false, ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // On an existing address the row is reassigned and its flags overwritten, but tenant_id
        // and created_at_utc keep their first values. Because the check only rejects live owners,
        // an alias still held by a soft-deleted principal is moved to address.PrincipalId here.
        cmd.CommandText = """
            INSERT INTO principal_addresses (address, principal_id, tenant_id, is_primary, is_masked, description, is_enabled, created_at_utc)
            VALUES (@addr, @pid, @tid, @prim, @mask, @desc, @en, @created)
            ON CONFLICT(address) DO UPDATE SET
                principal_id = EXCLUDED.principal_id, is_primary = EXCLUDED.is_primary,
                is_masked = EXCLUDED.is_masked, description = EXCLUDED.description, is_enabled = EXCLUDED.is_enabled;
            """;
        cmd.Parameters.AddWithValue("addr", lowerAddr);
        cmd.Parameters.AddWithValue("pid", address.PrincipalId);
        cmd.Parameters.AddWithValue("tid", address.TenantId);
        cmd.Parameters.AddWithValue("prim", address.IsPrimary);
        cmd.Parameters.AddWithValue("mask", address.IsMasked);
        cmd.Parameters.AddWithValue("desc", address.Description);
        cmd.Parameters.AddWithValue("en", address.IsEnabled);
        // UtcDateTime turns the DateTimeOffset into a DateTime of Utc kind before it is sent.
        cmd.Parameters.AddWithValue("created", address.CreatedAtUtc.UtcDateTime);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        // If AssertAddressAvailableAsync or the insert throws, this commit is skipped and
        // disposing the transaction rolls it back, so no partial write remains.
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PrincipalAddress>> ListAddressesAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The primary address comes first, then the rest in alphabetical order.
        cmd.CommandText = "SELECT * FROM principal_addresses WHERE principal_id = @pid ORDER BY is_primary DESC, address";
        cmd.Parameters.AddWithValue("pid", principalId);
        var list = new List<PrincipalAddress>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(new PrincipalAddress
            {
                Address = r.GetString(r.GetOrdinal("address")),
                PrincipalId = r.GetGuid(r.GetOrdinal("principal_id")),
                TenantId = r.GetGuid(r.GetOrdinal("tenant_id")),
                IsPrimary = r.GetBoolean(r.GetOrdinal("is_primary")),
                IsMasked = r.GetBoolean(r.GetOrdinal("is_masked")),
                Description = r.GetString(r.GetOrdinal("description")),
                IsEnabled = r.GetBoolean(r.GetOrdinal("is_enabled")),
                CreatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("created_at_utc")),
            });
        return list;
    }

    public async Task DeleteAddressAsync(string address, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Primary addresses are never removed by this statement. An unknown or primary address
        // simply affects zero rows, with no error raised.
        cmd.CommandText = "DELETE FROM principal_addresses WHERE address = @addr AND is_primary = FALSE";
        cmd.Parameters.AddWithValue("addr", address.ToLowerInvariant());
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every principal returned by the queries in this class goes through this wrapper, so each one
    /// is attached to PrincipalStoredState.
    /// </summary>
    private static Principal ReadPrincipal(NpgsqlDataReader r) =>
        PrincipalStoredState.Attach(ReadPrincipalCore(r));

    /// <summary>
    /// Columns are found by name with GetOrdinal, so the column order of SELECT * does not matter.
    /// Integer columns are cast straight to their enums with no range check. Nullable columns are
    /// read through the GetNullable helpers.
    /// </summary>
    private static Principal ReadPrincipalCore(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        TenantId = r.GetGuid(r.GetOrdinal("tenant_id")),
        DomainId = GetNullableGuid(r, "domain_id"),
        Type = (PrincipalType)r.GetInt32(r.GetOrdinal("type")),
        Role = (AdminRole)r.GetInt32(r.GetOrdinal("role")),
        Name = r.GetString(r.GetOrdinal("name")),
        DisplayName = r.GetString(r.GetOrdinal("display_name")),
        PasswordPhc = GetNullableString(r, "password_phc"),
        TotpSecret = GetNullableString(r, "totp_secret"),
        IsActive = r.GetBoolean(r.GetOrdinal("is_active")),
        QuotaBytes = r.GetInt64(r.GetOrdinal("quota_bytes")),
        UsedBytes = r.GetInt64(r.GetOrdinal("used_bytes")),
        OutboundDailyLimit = r.GetInt32(r.GetOrdinal("outbound_daily_limit")),
        IsBulkExempt = r.GetBoolean(r.GetOrdinal("is_bulk_exempt")),
        ForwardAddress = GetNullableString(r, "forward_address"),
        ForwardKeepOriginal = r.GetBoolean(r.GetOrdinal("forward_keep_original")),
        VacationEnabled = r.GetBoolean(r.GetOrdinal("vacation_enabled")),
        VacationSubject = r.GetString(r.GetOrdinal("vacation_subject")),
        VacationBody = r.GetString(r.GetOrdinal("vacation_body")),
        VacationStartsAtUtc = GetNullableUtc(r, "vacation_starts_at_utc"),
        VacationExpiresAtUtc = GetNullableUtc(r, "vacation_expires_at_utc"),
        SignatureHtml = r.GetString(r.GetOrdinal("signature_html")),
        SignatureText = r.GetString(r.GetOrdinal("signature_text")),
        ListMode = (DistributionListMode)r.GetInt32(r.GetOrdinal("list_mode")),
        ListSpecificSender = GetNullableString(r, "list_specific_sender"),
        PublicEncryptionKeyPem = GetNullableString(r, "public_encryption_key_pem"),
        LastLogonAtUtc = GetNullableUtc(r, "last_logon_at_utc"),
        DeletedAtUtc = GetNullableUtc(r, "deleted_at_utc"),
        CreatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("created_at_utc")),
    };

    // ── App Passwords ──────────────────────────────────────────────────────

    public async Task InsertAppPasswordAsync(AppPassword ap, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // There is no ON CONFLICT clause, so inserting an existing id makes PostgreSQL raise a
        // unique-violation error instead of updating the row.
        cmd.CommandText = """
            INSERT INTO app_passwords (id, principal_id, label, token_hash_hex, allowed_cidrs_json, expires_at_utc, last_used_at_utc, created_at_utc)
            VALUES (@id, @pid, @lbl, @hash, @cidrs, @exp, @used, @created);
            """;
        cmd.Parameters.AddWithValue("id", ap.Id);
        cmd.Parameters.AddWithValue("pid", ap.PrincipalId);
        cmd.Parameters.AddWithValue("lbl", ap.Label);
        cmd.Parameters.AddWithValue("hash", ap.TokenHashHex);
        // The CIDR list is serialized to a JSON string and sent explicitly typed as jsonb; an
        // empty list is stored as "[]".
        cmd.Parameters.Add(new NpgsqlParameter("cidrs", NpgsqlDbType.Jsonb) { Value = JsonSerializer.Serialize(ap.AllowedCidrs) });
        cmd.Parameters.AddWithValue("exp", DbNullUtc(ap.ExpiresAtUtc));
        cmd.Parameters.AddWithValue("used", DbNullUtc(ap.LastUsedAtUtc));
        cmd.Parameters.AddWithValue("created", ap.CreatedAtUtc.UtcDateTime);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AppPassword>> ListAppPasswordsAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Newest app passwords come first.
        cmd.CommandText = "SELECT * FROM app_passwords WHERE principal_id = @pid ORDER BY created_at_utc DESC";
        cmd.Parameters.AddWithValue("pid", principalId);
        var list = new List<AppPassword>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(new AppPassword
            {
                Id = r.GetGuid(r.GetOrdinal("id")),
                PrincipalId = r.GetGuid(r.GetOrdinal("principal_id")),
                Label = r.GetString(r.GetOrdinal("label")),
                TokenHashHex = r.GetString(r.GetOrdinal("token_hash_hex")),
                AllowedCidrs = JsonSerializer.Deserialize<string[]>(r.GetString(r.GetOrdinal("allowed_cidrs_json"))) ?? [],
                ExpiresAtUtc = GetNullableUtc(r, "expires_at_utc"),
                LastUsedAtUtc = GetNullableUtc(r, "last_used_at_utc"),
                CreatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("created_at_utc")),
            });
        return list;
    }

    public async Task DeleteAppPasswordAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Deleting an id that does not exist affects no rows and raises no error.
        cmd.CommandText = "DELETE FROM app_passwords WHERE id = @id";
        cmd.Parameters.AddWithValue("id", id);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    // ── Passkey Credentials ─────────────────────────────────────────────────

    public async Task UpsertPasskeyAsync(PasskeyCredential pk, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The conflict key is credential_id_b64url. On a repeat credential only sign_count, label
        // and last_used_at_utc change. The id, principal_id, public key, transports and
        // created_at_utc keep the values from the first insert, so an upsert cannot move a
        // credential to another principal.
        cmd.CommandText = """
            INSERT INTO passkey_credentials (id, principal_id, credential_id_b64url, public_key_cose_b64, sign_count, label, transports_json, last_used_at_utc, created_at_utc)
            VALUES (@id, @pid, @cid, @pub, @cnt, @lbl, @tr, @used, @created)
            ON CONFLICT(credential_id_b64url) DO UPDATE SET
                sign_count = EXCLUDED.sign_count,
                label = EXCLUDED.label,
                last_used_at_utc = EXCLUDED.last_used_at_utc;
            """;
        cmd.Parameters.AddWithValue("id", pk.Id);
        cmd.Parameters.AddWithValue("pid", pk.PrincipalId);
        cmd.Parameters.AddWithValue("cid", pk.CredentialIdBase64Url);
        cmd.Parameters.AddWithValue("pub", pk.PublicKeyCoseBase64);
        // SignCount is cast to long so that it is sent as a 64-bit integer parameter.
        cmd.Parameters.AddWithValue("cnt", (long)pk.SignCount);
        cmd.Parameters.AddWithValue("lbl", pk.Label);
        // Transports are sent as a JSON array typed jsonb, the same way the app-password CIDRs
        // are.
        cmd.Parameters.Add(new NpgsqlParameter("tr", NpgsqlDbType.Jsonb) { Value = JsonSerializer.Serialize(pk.Transports) });
        cmd.Parameters.AddWithValue("used", DbNullUtc(pk.LastUsedAtUtc));
        cmd.Parameters.AddWithValue("created", pk.CreatedAtUtc.UtcDateTime);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<PasskeyCredential?> GetPasskeyByCredentialIdAsync(string credentialIdBase64Url, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Returns null when no credential has this id; LIMIT 1 caps the result at one row.
        cmd.CommandText = "SELECT * FROM passkey_credentials WHERE credential_id_b64url = @cid LIMIT 1";
        cmd.Parameters.AddWithValue("cid", credentialIdBase64Url);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadPasskey(r) : null;
    }

    public async Task<IReadOnlyList<PasskeyCredential>> ListPasskeysAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Newest passkeys come first, and each row is mapped by ReadPasskey.
        cmd.CommandText = "SELECT * FROM passkey_credentials WHERE principal_id = @pid ORDER BY created_at_utc DESC";
        cmd.Parameters.AddWithValue("pid", principalId);
        var list = new List<PasskeyCredential>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(ReadPasskey(r));
        return list;
    }
}
