/*
 * Stores and loads mail principals, their email addresses, app passwords and passkey credentials
 * in SQLite. Each method opens its own connection through OpenAsync and disposes it before
 * returning. Reads run without locking. Every insert, update and delete first waits on the shared
 * _writeLock and releases it in a finally block, so writes from one store instance run one at a
 * time. Principal lookups by id or address go through QuerySinglePrincipalAsync, which binds one
 * $val parameter and maps the first row with ReadPrincipal. Addresses are lowercased with
 * ToLowerInvariant both when written and when queried, so matching is case-insensitive only to the
 * extent of that folding.
 */
using Microsoft.Data.Sqlite;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Sqlite;

public sealed partial class SqliteMailStore : IMailStore, ISmtpQueueRetentionStore
{
    /// <summary>
    /// Has no deleted_at_utc filter, so a soft-deleted principal is still returned here, unlike the
    /// address lookups below.
    /// </summary>
    public async Task<Principal?> GetPrincipalByIdAsync(Guid id, CancellationToken ct = default)
    {
        return await QuerySinglePrincipalAsync(
            "SELECT * FROM principals WHERE id = $val",
            id.ToString(),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches either the principal's own name or one of its enabled addresses, and skips deleted
    /// principals. $val appears twice in the SQL, and the single named parameter fills both places.
    /// If one principal's name and another's address both match, LIMIT 1 with no ORDER BY leaves
    /// the choice to SQLite.
    /// </summary>
    public async Task<Principal?> GetPrincipalByAddressAsync(string emailAddress, CancellationToken ct = default)
    {
        return await QuerySinglePrincipalAsync(
            """
            SELECT p.* FROM principals p
            WHERE p.deleted_at_utc IS NULL
              AND (p.name = $val OR p.id IN (SELECT principal_id FROM principal_addresses WHERE address = $val AND is_enabled = 1))
            LIMIT 1;
            """,
            emailAddress.ToLowerInvariant(),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Same query as GetPrincipalByAddressAsync but without the is_enabled filter, so a disabled
    /// address still reports the principal that holds it.
    /// </summary>
    public async Task<Principal?> GetAddressOwnerAsync(string emailAddress, CancellationToken ct = default)
    {
        return await QuerySinglePrincipalAsync(
            """
            SELECT p.* FROM principals p
            WHERE p.deleted_at_utc IS NULL
              AND (p.name = $val OR p.id IN (SELECT principal_id FROM principal_addresses WHERE address = $val))
            LIMIT 1;
            """,
            emailAddress.ToLowerInvariant(),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Each filter adds its own SQL clause and its own parameter together, so a parameter is only
    /// bound when the SQL references it.
    /// </summary>
    public async Task<IReadOnlyList<Principal>> ListPrincipalsAsync(
        Guid? tenantId = null,
        Guid? domainId = null,
        bool includeDeleted = false,
        CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();

        // Example: tenantId set, domainId null and includeDeleted false produce "WHERE
        // deleted_at_utc IS NULL AND tenant_id = $tid". With includeDeleted true and no ids there
        // is no WHERE, and every principal is returned.
        var clauses = new List<string>();
        if (!includeDeleted)
        {
            clauses.Add("deleted_at_utc IS NULL");
        }

        if (tenantId is not null)
        {
            clauses.Add("tenant_id = $tid");
            cmd.Parameters.AddWithValue("$tid", tenantId.Value.ToString());
        }

        if (domainId is not null)
        {
            clauses.Add("domain_id = $did");
            cmd.Parameters.AddWithValue("$did", domainId.Value.ToString());
        }

        var where = clauses.Count > 0
            ? "WHERE " + string.Join(" AND ", clauses)
            : string.Empty;

        // Only fixed clause text is interpolated here, and every caller value travels as a
        // parameter.
        cmd.CommandText = $"SELECT * FROM principals {where} ORDER BY name";

        var list = new List<Principal>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(ReadPrincipal(r));
        }

        return list;
    }

    /// <summary>
    /// Inserts a new address row or rewrites the existing row for the same lowercased address.
    /// </summary>
    public async Task UpsertAddressAsync(PrincipalAddress address, CancellationToken ct = default)
    {
        // The lock is taken before the availability check and held through the write. Other writes
        // from this store instance therefore cannot change principal_addresses between the check
        // and the upsert.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var lowerAddr = address.Address.ToLowerInvariant();
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            // Runs the availability check for the lowercased address and the target principal on
            // the same connection, before anything is written.
            await AssertAddressAvailableAsync(conn, null, lowerAddr, address.PrincipalId, false, ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // On conflict, the row moves to the new principal_id, and its flags and description
            // are replaced. tenant_id and created_at_utc keep the values from the first insert.
            cmd.CommandText = """
                              INSERT INTO principal_addresses (address, principal_id, tenant_id, is_primary, is_masked, description, is_enabled, created_at_utc)
                              VALUES ($addr, $pid, $tid, $prim, $mask, $desc, $en, $created)
                              ON CONFLICT(address) DO UPDATE SET
                                  principal_id = excluded.principal_id, is_primary = excluded.is_primary,
                                  is_masked = excluded.is_masked, description = excluded.description, is_enabled = excluded.is_enabled;
                              """;
            cmd.Parameters.AddWithValue("$addr", lowerAddr);
            cmd.Parameters.AddWithValue("$pid", address.PrincipalId.ToString());
            cmd.Parameters.AddWithValue("$tid", address.TenantId.ToString());
            cmd.Parameters.AddWithValue("$prim", BoolToInt(address.IsPrimary));
            cmd.Parameters.AddWithValue("$mask", BoolToInt(address.IsMasked));
            cmd.Parameters.AddWithValue("$desc", address.Description);
            cmd.Parameters.AddWithValue("$en", BoolToInt(address.IsEnabled));
            cmd.Parameters.AddWithValue("$created", Iso(address.CreatedAtUtc));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<IReadOnlyList<PrincipalAddress>> ListAddressesAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The primary address comes first, then the others in alphabetical order.
        cmd.CommandText = "SELECT * FROM principal_addresses WHERE principal_id = $pid ORDER BY is_primary DESC, address";
        cmd.Parameters.AddWithValue("$pid", principalId.ToString());
        var list = new List<PrincipalAddress>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new PrincipalAddress
            {
                Address = r.GetString(r.GetOrdinal("address")),
                PrincipalId = Guid.Parse(r.GetString(r.GetOrdinal("principal_id"))),
                TenantId = Guid.Parse(r.GetString(r.GetOrdinal("tenant_id"))),
                IsPrimary = r.GetInt32(r.GetOrdinal("is_primary")) != 0,
                IsMasked = r.GetInt32(r.GetOrdinal("is_masked")) != 0,
                Description = r.GetString(r.GetOrdinal("description")),
                IsEnabled = r.GetInt32(r.GetOrdinal("is_enabled")) != 0,
                CreatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("created_at_utc"))),
            });
        }

        return list;
    }

    /// <summary>
    /// Deletes only a non-primary address. A primary address, or one not stored, matches zero rows
    /// and the call returns without error.
    /// </summary>
    public async Task DeleteAddressAsync(string address, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM principal_addresses WHERE address = $addr AND is_primary = 0";
            // Lowercased to match how UpsertAddressAsync stored the key.
            cmd.Parameters.AddWithValue("$addr", address.ToLowerInvariant());
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Only the first row is read. An empty result yields null. The reader, command and connection
    /// are disposed by await using on both paths.
    /// </summary>
    private async Task<Principal?> QuerySinglePrincipalAsync(string sql, string val, CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$val", val);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // ReadAsync returns false when no row matched, so the mapper never runs on an empty
        // result.
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadPrincipal(r) : null;
    }

    /// <summary>
    /// Both principal readers in this file come through here, so every loaded Principal is passed
    /// to PrincipalStoredState.Attach before it is returned.
    /// </summary>
    private static Principal ReadPrincipal(SqliteDataReader r)
        => PrincipalStoredState.Attach(ReadPrincipalCore(r));

    /// <summary>
    /// Maps one row by column name. Integer columns are cast straight to PrincipalType, AdminRole
    /// and DistributionListMode, and C# does not check that the value is a defined member. Columns
    /// read with GetString rather than GetNullableString must be non-NULL or the read fails.
    /// </summary>
    private static Principal ReadPrincipalCore(SqliteDataReader r)
    {
        return new Principal
        {
            Id = Guid.Parse(r.GetString(r.GetOrdinal("id"))),
            TenantId = Guid.Parse(r.GetString(r.GetOrdinal("tenant_id"))),
            DomainId = ParseNullableGuid(GetNullableString(r, "domain_id")),
            Type = (PrincipalType)r.GetInt32(r.GetOrdinal("type")),
            Role = (AdminRole)r.GetInt32(r.GetOrdinal("role")),
            Name = r.GetString(r.GetOrdinal("name")),
            DisplayName = r.GetString(r.GetOrdinal("display_name")),
            PasswordPhc = GetNullableString(r, "password_phc"),
            TotpSecret = GetNullableString(r, "totp_secret"),
            IsActive = r.GetInt32(r.GetOrdinal("is_active")) != 0,
            QuotaBytes = r.GetInt64(r.GetOrdinal("quota_bytes")),
            UsedBytes = r.GetInt64(r.GetOrdinal("used_bytes")),
            OutboundDailyLimit = r.GetInt32(r.GetOrdinal("outbound_daily_limit")),
            IsBulkExempt = r.GetInt32(r.GetOrdinal("is_bulk_exempt")) != 0,
            ForwardAddress = GetNullableString(r, "forward_address"),
            ForwardKeepOriginal = r.GetInt32(r.GetOrdinal("forward_keep_original")) != 0,
            VacationEnabled = r.GetInt32(r.GetOrdinal("vacation_enabled")) != 0,
            VacationSubject = r.GetString(r.GetOrdinal("vacation_subject")),
            VacationBody = r.GetString(r.GetOrdinal("vacation_body")),
            VacationStartsAtUtc = ParseNullableIso(GetNullableString(r, "vacation_starts_at_utc")),
            VacationExpiresAtUtc = ParseNullableIso(GetNullableString(r, "vacation_expires_at_utc")),
            SignatureHtml = r.GetString(r.GetOrdinal("signature_html")),
            SignatureText = r.GetString(r.GetOrdinal("signature_text")),
            ListMode = (DistributionListMode)r.GetInt32(r.GetOrdinal("list_mode")),
            ListSpecificSender = GetNullableString(r, "list_specific_sender"),
            PublicEncryptionKeyPem = GetNullableString(r, "public_encryption_key_pem"),
            LastLogonAtUtc = ParseNullableIso(GetNullableString(r, "last_logon_at_utc")),
            DeletedAtUtc = ParseNullableIso(GetNullableString(r, "deleted_at_utc")),
            CreatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("created_at_utc"))),
        };
    }

    // ── App Passwords ──────────────────────────────────────────────────────

    public async Task InsertAppPasswordAsync(AppPassword ap, CancellationToken ct = default)
    {
        // A plain insert with no conflict clause, so a repeated row is left to the table's
        // constraints.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO app_passwords (id, principal_id, label, token_hash_hex, allowed_cidrs_json, expires_at_utc, last_used_at_utc, created_at_utc)
                VALUES ($id, $pid, $lbl, $hash, $cidrs, $exp, $used, $created);
                """;
            cmd.Parameters.AddWithValue("$id", ap.Id.ToString());
            cmd.Parameters.AddWithValue("$pid", ap.PrincipalId.ToString());
            cmd.Parameters.AddWithValue("$lbl", ap.Label);
            cmd.Parameters.AddWithValue("$hash", ap.TokenHashHex);
            // The CIDR list is stored as a JSON array. ListAppPasswordsAsync turns it back into a
            // string array, and a stored JSON null becomes an empty array.
            cmd.Parameters.AddWithValue("$cidrs", System.Text.Json.JsonSerializer.Serialize(ap.AllowedCidrs));
            // A missing timestamp is converted to a database NULL instead of binding a C# null.
            // ParseNullableIso reverses this when reading.
            cmd.Parameters.AddWithValue("$exp", DbNullIfNull(IsoOrNull(ap.ExpiresAtUtc)));
            cmd.Parameters.AddWithValue("$used", DbNullIfNull(IsoOrNull(ap.LastUsedAtUtc)));
            cmd.Parameters.AddWithValue("$created", Iso(ap.CreatedAtUtc));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    public async Task<IReadOnlyList<AppPassword>> ListAppPasswordsAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The most recently created password comes first. The ordering relies on the
        // created_at_utc text sorting in time order.
        cmd.CommandText = "SELECT * FROM app_passwords WHERE principal_id = $pid ORDER BY created_at_utc DESC";
        cmd.Parameters.AddWithValue("$pid", principalId.ToString());
        var list = new List<AppPassword>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new AppPassword
            {
                Id = Guid.Parse(r.GetString(r.GetOrdinal("id"))),
                PrincipalId = Guid.Parse(r.GetString(r.GetOrdinal("principal_id"))),
                Label = r.GetString(r.GetOrdinal("label")),
                TokenHashHex = r.GetString(r.GetOrdinal("token_hash_hex")),
                AllowedCidrs = System.Text.Json.JsonSerializer.Deserialize<string[]>(r.GetString(r.GetOrdinal("allowed_cidrs_json"))) ?? [],
                ExpiresAtUtc = ParseNullableIso(GetNullableString(r, "expires_at_utc")),
                LastUsedAtUtc = ParseNullableIso(GetNullableString(r, "last_used_at_utc")),
                CreatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("created_at_utc"))),
            });
        }
        return list;
    }

    /// <summary>
    /// Deletes by id alone. Unlike DeletePasskeyAsync, no principal id is checked.
    /// </summary>
    public async Task DeleteAppPasswordAsync(Guid id, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM app_passwords WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id.ToString());
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    // ── Passkeys (WebAuthn) ───────────────────────────────────────────────

    public async Task UpsertPasskeyAsync(PasskeyCredential pk, CancellationToken ct = default)
    {
        // Stores a passkey, or refreshes the usage data of an existing one with the same
        // credential id.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // On a repeated credential_id_b64url, only sign_count, label and last_used_at_utc
            // change. id, principal_id, the public key, transports and created_at_utc stay as
            // first written, so an upsert under a different principal does not move the
            // credential.
            cmd.CommandText = """
                INSERT INTO passkey_credentials (id, principal_id, credential_id_b64url, public_key_cose_b64, sign_count, label, transports_json, last_used_at_utc, created_at_utc)
                VALUES ($id, $pid, $cid, $pub, $cnt, $lbl, $tr, $used, $created)
                ON CONFLICT(credential_id_b64url) DO UPDATE SET
                    sign_count = excluded.sign_count,
                    label = excluded.label,
                    last_used_at_utc = excluded.last_used_at_utc;
                """;
            cmd.Parameters.AddWithValue("$id", pk.Id.ToString());
            cmd.Parameters.AddWithValue("$pid", pk.PrincipalId.ToString());
            cmd.Parameters.AddWithValue("$cid", pk.CredentialIdBase64Url);
            cmd.Parameters.AddWithValue("$pub", pk.PublicKeyCoseBase64);
            // SignCount is a uint and is widened to long so that its whole range fits a SQLite
            // INTEGER. ReadPasskey casts it back to uint.
            cmd.Parameters.AddWithValue("$cnt", (long)pk.SignCount);
            cmd.Parameters.AddWithValue("$lbl", pk.Label);
            // Transports are kept as a JSON array. ReadPasskey maps a stored JSON null back to an
            // empty array.
            cmd.Parameters.AddWithValue("$tr", System.Text.Json.JsonSerializer.Serialize(pk.Transports));
            cmd.Parameters.AddWithValue("$used", DbNullIfNull(IsoOrNull(pk.LastUsedAtUtc)));
            cmd.Parameters.AddWithValue("$created", Iso(pk.CreatedAtUtc));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    public async Task<PasskeyCredential?> GetPasskeyByCredentialIdAsync(string credentialIdBase64Url, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Looks up a credential by its base64url id, which is the conflict key of the upsert
        // above.
        cmd.CommandText = "SELECT * FROM passkey_credentials WHERE credential_id_b64url = $cid LIMIT 1";
        cmd.Parameters.AddWithValue("$cid", credentialIdBase64Url);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadPasskey(r) : null;
    }

    public async Task<IReadOnlyList<PasskeyCredential>> ListPasskeysAsync(Guid principalId, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The newest passkey comes first, ordered the same way as app passwords.
        cmd.CommandText = "SELECT * FROM passkey_credentials WHERE principal_id = $pid ORDER BY created_at_utc DESC";
        cmd.Parameters.AddWithValue("$pid", principalId.ToString());
        var list = new List<PasskeyCredential>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(ReadPasskey(r));
        }

        return list;
    }

    /// <summary>
    /// Removes a passkey only when it belongs to the given principal.
    /// </summary>
    public async Task DeletePasskeyAsync(Guid id, Guid principalId, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // If id and principalId do not match the same row, zero rows are deleted and no error
            // is raised.
            cmd.CommandText = "DELETE FROM passkey_credentials WHERE id = $id AND principal_id = $pid";
            cmd.Parameters.AddWithValue("$id", id.ToString());
            cmd.Parameters.AddWithValue("$pid", principalId.ToString());
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Shared by GetPasskeyByCredentialIdAsync and ListPasskeysAsync, so both return passkeys built
    /// the same way from a row.
    /// </summary>
    private static PasskeyCredential ReadPasskey(SqliteDataReader r) => new PasskeyCredential
    {
        Id = Guid.Parse(r.GetString(r.GetOrdinal("id"))),
        PrincipalId = Guid.Parse(r.GetString(r.GetOrdinal("principal_id"))),
        CredentialIdBase64Url = r.GetString(r.GetOrdinal("credential_id_b64url")),
        PublicKeyCoseBase64 = r.GetString(r.GetOrdinal("public_key_cose_b64")),
        SignCount = (uint)r.GetInt64(r.GetOrdinal("sign_count")),
        Label = r.GetString(r.GetOrdinal("label")),
        Transports = System.Text.Json.JsonSerializer.Deserialize<string[]>(r.GetString(r.GetOrdinal("transports_json"))) ?? [],
        LastUsedAtUtc = ParseNullableIso(GetNullableString(r, "last_used_at_utc")),
        CreatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("created_at_utc"))),
    };
}
