/*
 * Stores mail principals, their email addresses and their app passwords in SQL Server. Each public
 * method opens its own connection through OpenConnectionAsync and disposes it in a finally block.
 * Writes that claim an address run in one transaction. AssertAddressAvailableAsync first locks any
 * row that conflicts, then a MERGE writes the row, so two concurrent claims on the same address
 * run one after the other rather than both passing the check. Principals read here go through
 * ReadPrincipal, which attaches stored state; UpsertPrincipalAsync later asks that state which
 * columns to keep as they are. Names and addresses are lowercased both when written and when
 * looked up.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.SqlServer;

public sealed partial class SqlServerMailStore : IMailStore, ISmtpQueueRetentionStore
{
    /// <summary>
    /// Inserts or updates a principal in one transaction: an optional address check, the principal
    /// MERGE, then the primary address sync. If any step throws, CommitAsync is never reached and
    /// the transaction is disposed uncommitted, so SQL Server rolls back the earlier statements.
    /// </summary>
    public async Task UpsertPrincipalAsync(Principal p, CancellationToken ct = default)
    {
        var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        try
        {
            var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            try
            {
                // Only a live principal whose name contains '@' claims that name as an address. A
                // soft-deleted principal, or a name such as "admin", skips both the check and the
                // address sync below. Passing checkSoftDeletedName: true means another principal
                // that still holds this name blocks it, even if that principal is soft-deleted.
                if (p.DeletedAtUtc is null && p.Name.Contains('@'))
                {
                    await AssertAddressAvailableAsync(conn, tx, p.Name.ToLowerInvariant(), p.Id, checkSoftDeletedName: true, ct).ConfigureAwait(false);
                }

                // The MERGE matches on id. HOLDLOCK keeps the range lock, so two concurrent
                // inserts of the same new id cannot both take the NOT MATCHED branch. On update,
                // each column paired with a @k_ flag keeps its stored value when the flag is 1;
                // every other listed column is always overwritten from p. The tenant_id and
                // created_at_utc columns are written only by the INSERT branch, so an update never
                // changes them.
                const string sql = @"MERGE dbo.principals WITH (HOLDLOCK) AS t
USING (SELECT @id AS id) AS s ON t.id = s.id
WHEN MATCHED THEN UPDATE SET
    domain_id = @did, type = @type, role = CASE WHEN @k_role = 1 THEN t.role ELSE @role END,
    name = @name, display_name = @disp, password_phc = CASE WHEN @k_password_phc = 1 THEN t.password_phc ELSE @pw END,
    totp_secret = CASE WHEN @k_totp_secret = 1 THEN t.totp_secret ELSE @totp END, is_active = CASE WHEN @k_is_active = 1 THEN t.is_active ELSE @act END, quota_bytes = CASE WHEN @k_quota_bytes = 1 THEN t.quota_bytes ELSE @quota END,
    used_bytes = CASE WHEN @k_used_bytes = 1 THEN t.used_bytes ELSE @used END, outbound_daily_limit = CASE WHEN @k_outbound_daily_limit = 1 THEN t.outbound_daily_limit ELSE @outd END,
    is_bulk_exempt = CASE WHEN @k_is_bulk_exempt = 1 THEN t.is_bulk_exempt ELSE @exempt END, forward_address = CASE WHEN @k_forward_address = 1 THEN t.forward_address ELSE @fwd END,
    forward_keep_original = @fwdk, vacation_enabled = @vac,
    vacation_subject = @vacs, vacation_body = @vacb,
    vacation_starts_at_utc = @vacstart, vacation_expires_at_utc = @vace,
    signature_html = @sightml, signature_text = @sigtxt,
    list_mode = @lmode, list_specific_sender = @lsend,
    public_encryption_key_pem = @pubk,
    last_logon_at_utc = @logon, deleted_at_utc = CASE WHEN @k_deleted_at_utc = 1 THEN t.deleted_at_utc ELSE @del END
WHEN NOT MATCHED THEN INSERT
    (id, tenant_id, domain_id, type, role, name, display_name, password_phc, totp_secret, is_active, quota_bytes, used_bytes, outbound_daily_limit, is_bulk_exempt, forward_address, forward_keep_original, vacation_enabled, vacation_subject, vacation_body, vacation_starts_at_utc, vacation_expires_at_utc, signature_html, signature_text, list_mode, list_specific_sender, public_encryption_key_pem, last_logon_at_utc, deleted_at_utc, created_at_utc)
    VALUES (@id, @tid, @did, @type, @role, @name, @disp, @pw, @totp, @act, @quota, @used, @outd, @exempt, @fwd, @fwdk, @vac, @vacs, @vacb, @vacstart, @vace, @sightml, @sigtxt, @lmode, @lsend, @pubk, @logon, @del, @created);";
                await using var cmd = conn.CreateCommand();
                // SqlClient requires every command on a connection with an open local transaction
                // to carry that transaction, or execution fails.
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@id", p.Id);
                cmd.Parameters.AddWithValue("@tid", p.TenantId);
                cmd.Parameters.AddWithValue("@did", DbNullGuid(p.DomainId));
                cmd.Parameters.AddWithValue("@type", (int)p.Type);
                cmd.Parameters.AddWithValue("@role", (int)p.Role);
                // Stored lowercased so it matches the lowercase comparisons used in every lookup
                // and in the primary address row below.
                cmd.Parameters.AddWithValue("@name", p.Name.ToLowerInvariant());
                cmd.Parameters.AddWithValue("@disp", p.DisplayName);
                cmd.Parameters.AddWithValue("@pw", DbNull(p.PasswordPhc));
                cmd.Parameters.AddWithValue("@totp", DbNull(p.TotpSecret));
                cmd.Parameters.AddWithValue("@act", p.IsActive);
                cmd.Parameters.AddWithValue("@quota", p.QuotaBytes);
                cmd.Parameters.AddWithValue("@used", p.UsedBytes);
                cmd.Parameters.AddWithValue("@outd", p.OutboundDailyLimit);
                cmd.Parameters.AddWithValue("@exempt", p.IsBulkExempt);
                cmd.Parameters.AddWithValue("@fwd", DbNull(p.ForwardAddress));
                cmd.Parameters.AddWithValue("@fwdk", p.ForwardKeepOriginal);
                cmd.Parameters.AddWithValue("@vac", p.VacationEnabled);
                cmd.Parameters.AddWithValue("@vacs", p.VacationSubject);
                cmd.Parameters.AddWithValue("@vacb", p.VacationBody);
                cmd.Parameters.Add(CreateDateTimeOffsetParam("@vacstart", p.VacationStartsAtUtc));
                cmd.Parameters.Add(CreateDateTimeOffsetParam("@vace", p.VacationExpiresAtUtc));
                cmd.Parameters.AddWithValue("@sightml", p.SignatureHtml);
                cmd.Parameters.AddWithValue("@sigtxt", p.SignatureText);
                cmd.Parameters.AddWithValue("@lmode", (int)p.ListMode);
                cmd.Parameters.AddWithValue("@lsend", DbNull(p.ListSpecificSender));
                cmd.Parameters.AddWithValue("@pubk", DbNull(p.PublicEncryptionKeyPem));
                cmd.Parameters.Add(CreateDateTimeOffsetParam("@logon", p.LastLogonAtUtc));
                cmd.Parameters.Add(CreateDateTimeOffsetParam("@del", p.DeletedAtUtc));
                // Used only by the INSERT branch of the MERGE.
                cmd.Parameters.AddWithValue("@created", p.CreatedAtUtc);
                // The keep flags come from the state PrincipalStoredState attached when this
                // principal was read. For example, when keep.PasswordPhc is true, password_phc is
                // set to t.password_phc and @pw has no effect on an existing row. The INSERT
                // branch ignores all flags.
                var keep = p.StoredState.KeepColumnsFor(p);
                cmd.Parameters.AddWithValue("@k_role", keep.Role);
                cmd.Parameters.AddWithValue("@k_password_phc", keep.PasswordPhc);
                cmd.Parameters.AddWithValue("@k_totp_secret", keep.TotpSecret);
                cmd.Parameters.AddWithValue("@k_is_active", keep.IsActive);
                cmd.Parameters.AddWithValue("@k_quota_bytes", keep.QuotaBytes);
                cmd.Parameters.AddWithValue("@k_used_bytes", keep.UsedBytes);
                cmd.Parameters.AddWithValue("@k_outbound_daily_limit", keep.OutboundDailyLimit);
                cmd.Parameters.AddWithValue("@k_is_bulk_exempt", keep.IsBulkExempt);
                cmd.Parameters.AddWithValue("@k_forward_address", keep.ForwardAddress);
                cmd.Parameters.AddWithValue("@k_deleted_at_utc", keep.DeletedAtUtc);

                // Updates the row if this id exists, otherwise inserts it. Either way the row is
                // visible only inside the transaction until the commit.
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

                // MERGE writes the principal's primary address row.
                if (p.DeletedAtUtc is null && p.Name.Contains('@'))
                {
                    // An existing row for this address is reassigned to this principal and marked
                    // primary. The check above has already confirmed that no other live principal
                    // owns it. The row's description, masking and enabled flag are left unchanged
                    // on that path.
                    // Any other primary row of this principal (its name before a rename) becomes
                    // an alias first.
                    const string addrSql = @"UPDATE dbo.principal_addresses SET is_primary = 0 WHERE principal_id = @pid AND is_primary = 1 AND address <> @addr;
MERGE dbo.principal_addresses WITH (HOLDLOCK) AS t
USING (SELECT @addr AS address) AS s ON t.address = s.address
WHEN MATCHED THEN UPDATE SET principal_id = @pid, is_primary = 1
WHEN NOT MATCHED THEN INSERT (address, principal_id, tenant_id, is_primary, is_masked, description, is_enabled, created_at_utc)
    VALUES (@addr, @pid, @tid, 1, 0, N'Primary', 1, @created);";
                    // The address is lowercased the same way as @name, so the primary row and
                    // principals.name stay equal. A new row is created enabled and unmasked, with
                    // the description 'Primary'. @created is used only when inserting.
                    await using var addrCmd = conn.CreateCommand();
                    addrCmd.Transaction = tx;
                    addrCmd.CommandText = addrSql;
                    addrCmd.Parameters.AddWithValue("@addr", p.Name.ToLowerInvariant());
                    addrCmd.Parameters.AddWithValue("@pid", p.Id);
                    addrCmd.Parameters.AddWithValue("@tid", p.TenantId);
                    addrCmd.Parameters.AddWithValue("@created", p.CreatedAtUtc);
                    await addrCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // Commits the principal row and its address rows together, so a failure in the
                // address sync leaves the principal unchanged as well.
                await tx.CommitAsync(ct).ConfigureAwait(false);
            }
            finally { await tx.DisposeAsync(); }
        }
        finally
        {
            // The connection is disposed only after the transaction, in the outer finally, so it
            // is released even when BeginTransactionAsync throws.
            await conn.DisposeAsync();
        }
    }

    // The admin-created principal already occupies its own primary
    // address (insert), so a conflict check must look only at OTHER rows.
    private static async Task AssertAddressAvailableAsync(SqlConnection conn, SqlTransaction tx, string lowerAddress, Guid targetPrincipalId, bool checkSoftDeletedName, CancellationToken ct)
    {
        // There are two query variants. With checkSoftDeletedName true, another principal whose
        // name equals the address blocks it whether or not it is deleted, while an alias row
        // blocks only if its owner is live. With false, both kinds of match count only for live
        // principals. UPDLOCK and HOLDLOCK hold the locks until the caller's transaction ends, so
        // a second transaction checking the same address waits here. It then sees the row the
        // first one wrote.
        await using var check = conn.CreateCommand();
        check.Transaction = tx;
        check.CommandText = checkSoftDeletedName
            ? @"SELECT TOP (1) id, name
FROM dbo.principals WITH (UPDLOCK, HOLDLOCK)
WHERE id <> @pid
  AND (name = @addr OR (deleted_at_utc IS NULL AND id IN (SELECT principal_id FROM dbo.principal_addresses WITH (UPDLOCK, HOLDLOCK) WHERE address = @addr)));"
            : @"SELECT TOP (1) id, name
FROM dbo.principals WITH (UPDLOCK, HOLDLOCK)
WHERE deleted_at_utc IS NULL AND id <> @pid
  AND (name = @addr OR id IN (SELECT principal_id FROM dbo.principal_addresses WITH (UPDLOCK, HOLDLOCK) WHERE address = @addr));";
        check.Parameters.AddWithValue("@pid", targetPrincipalId);
        check.Parameters.AddWithValue("@addr", lowerAddress);
        await using var r = await check.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // A read hit means another principal owns the address by name or by alias. A miss returns
        // normally and lets the caller write.
        if (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            var cid = r.GetGuid(0);
            var cname = r.GetString(1);
            // The last argument records whether the conflict is a name match. Checking "a@x"
            // against a principal named "a@x" passes true. If the match is instead principal
            // "b@x", which owns the alias "a@x", it passes false.
            throw new AddressConflictException(lowerAddress, cid, cname,
                cname.Equals(lowerAddress, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// There is no deleted_at_utc filter, so a soft-deleted principal is still returned by id.
    /// ReadPrincipal reads columns by name, so the column order from SELECT * does not matter.
    /// </summary>
    public async Task<Principal?> GetPrincipalByIdAsync(Guid id, CancellationToken ct = default)
    {
        var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM dbo.principals WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadPrincipal(r) : null;
        }
        finally { await conn.DisposeAsync(); }
    }

    // Identity + login both accept any enabled email address bound to the
    // principal (primary or alias).
    public async Task<Principal?> GetPrincipalByAddressAsync(string emailAddress, CancellationToken ct = default)
    {
        var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = conn.CreateCommand();
            // A principal matches by its name, or by an address row that is enabled; disabled
            // alias rows are ignored, and the name match consults no address row at all. TOP (1)
            // has no ORDER BY, so if several live principals match, which one is returned is not
            // defined.
            cmd.CommandText = @"SELECT TOP (1) p.*
FROM dbo.principals p
WHERE p.deleted_at_utc IS NULL
  AND (p.name = @val OR p.id IN (SELECT principal_id FROM dbo.principal_addresses WHERE address = @val AND is_enabled = 1));";
            cmd.Parameters.AddWithValue("@val", emailAddress.ToLowerInvariant());
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadPrincipal(r) : null;
        }
        finally { await conn.DisposeAsync(); }
    }

    /// <summary>
    /// Same query as GetPrincipalByAddressAsync except that is_enabled is not checked. A disabled
    /// alias therefore still resolves to its live owner here.
    /// </summary>
    public async Task<Principal?> GetAddressOwnerAsync(string emailAddress, CancellationToken ct = default)
    {
        var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT TOP (1) p.*
FROM dbo.principals p
WHERE p.deleted_at_utc IS NULL
  AND (p.name = @val OR p.id IN (SELECT principal_id FROM dbo.principal_addresses WHERE address = @val));";
            cmd.Parameters.AddWithValue("@val", emailAddress.ToLowerInvariant());
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadPrincipal(r) : null;
        }
        finally { await conn.DisposeAsync(); }
    }

    public async Task<IReadOnlyList<Principal>> ListPrincipalsAsync(Guid? tenantId = null, Guid? domainId = null, bool includeDeleted = false, CancellationToken ct = default)
    {
        var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = conn.CreateCommand();
            var where = new List<string>();
            if (!includeDeleted) where.Add("deleted_at_utc IS NULL");
            if (tenantId is { } t) { where.Add("tenant_id = @tid"); cmd.Parameters.AddWithValue("@tid", t); }
            if (domainId is { } d) { where.Add("domain_id = @did"); cmd.Parameters.AddWithValue("@did", d); }
            var sql = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : string.Empty;
            cmd.CommandText = $"SELECT * FROM dbo.principals {sql} ORDER BY name";
            var list = new List<Principal>();
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadPrincipal(r));
            return list;
        }
        finally { await conn.DisposeAsync(); }
    }

    /// <summary>Upsert a principal_addresses row after checking that no other
    /// principal holds the address; a collision surfaces as an
    /// AddressConflictException. Tier C.</summary>
    public async Task UpsertAddressAsync(PrincipalAddress address, CancellationToken ct = default)
    {
        // Lowercased once, so the conflict check and the stored key use the same string.
        var lowerAddr = address.Address.ToLowerInvariant();
        var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        try
        {
            var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            try
            {
                // The target principal is excluded from the check, so upserting one of its own
                // addresses again passes. With checkSoftDeletedName false, a soft-deleted
                // principal whose name equals the address does not block adding it as an alias.
                await AssertAddressAvailableAsync(conn, tx, lowerAddr, address.PrincipalId, checkSoftDeletedName: false, ct).ConfigureAwait(false);

                // The address is the MERGE key. On a match, the owner, primary flag, masking,
                // description and enabled flag are all replaced from the argument; tenant_id and
                // created_at_utc are written only on insert. This path takes is_primary from the
                // caller and touches no other address row.
                const string sql = @"MERGE dbo.principal_addresses WITH (HOLDLOCK) AS t
USING (SELECT @addr AS address) AS s ON t.address = s.address
WHEN MATCHED THEN UPDATE SET
    principal_id = @pid, is_primary = @prim,
    is_masked = @mask, description = @desc, is_enabled = @en
WHEN NOT MATCHED THEN INSERT
    (address, principal_id, tenant_id, is_primary, is_masked, description, is_enabled, created_at_utc)
    VALUES (@addr, @pid, @tid, @prim, @mask, @desc, @en, @created);";
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@addr", lowerAddr);
                cmd.Parameters.AddWithValue("@pid", address.PrincipalId);
                cmd.Parameters.AddWithValue("@tid", address.TenantId);
                cmd.Parameters.AddWithValue("@prim", address.IsPrimary);
                cmd.Parameters.AddWithValue("@mask", address.IsMasked);
                cmd.Parameters.AddWithValue("@desc", address.Description);
                cmd.Parameters.AddWithValue("@en", address.IsEnabled);
                cmd.Parameters.AddWithValue("@created", address.CreatedAtUtc);
                // Runs in the same transaction as the check, so the locks taken there are still
                // held when the row is written.
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                await tx.CommitAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                await tx.DisposeAsync();
            }
        }
        finally { await conn.DisposeAsync(); }
    }

    public async Task<IReadOnlyList<PrincipalAddress>> ListAddressesAsync(Guid principalId, CancellationToken ct = default)
    {
        var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = conn.CreateCommand();
            // Returns the primary row or rows first, then the others alphabetically. A principal
            // with no address rows yields an empty list.
            cmd.CommandText = "SELECT * FROM dbo.principal_addresses WHERE principal_id = @pid ORDER BY is_primary DESC, address";
            cmd.Parameters.AddWithValue("@pid", principalId);
            var list = new List<PrincipalAddress>();
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                // Columns are looked up by name on every row, so the table's column order does not
                // matter.
                list.Add(new PrincipalAddress
                {
                    Address = r.GetString(r.GetOrdinal("address")),
                    PrincipalId = r.GetGuid(r.GetOrdinal("principal_id")),
                    TenantId = r.GetGuid(r.GetOrdinal("tenant_id")),
                    IsPrimary = r.GetBoolean(r.GetOrdinal("is_primary")),
                    IsMasked = r.GetBoolean(r.GetOrdinal("is_masked")),
                    Description = r.GetString(r.GetOrdinal("description")),
                    IsEnabled = r.GetBoolean(r.GetOrdinal("is_enabled")),
                    CreatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("created_at_utc"))
                });
            }
            return list;
        }
        finally { await conn.DisposeAsync(); }
    }

    public async Task DeleteAddressAsync(string address, CancellationToken ct = default)
    {
        var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = conn.CreateCommand();
            // Only non-primary rows are deleted. Passing a primary address, or one that does not
            // exist, affects zero rows and returns without error. The primary row changes only
            // through UpsertPrincipalAsync, which demotes the old primary and writes the new one.
            cmd.CommandText = "DELETE FROM dbo.principal_addresses WHERE address = @addr AND is_primary = 0";
            cmd.Parameters.AddWithValue("@addr", address.ToLowerInvariant());
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { await conn.DisposeAsync(); }
    }

    /// <summary>
    /// Every principal read in this class passes through here, so it carries the StoredState that
    /// UpsertPrincipalAsync later queries with KeepColumnsFor.
    /// </summary>
    private static Principal ReadPrincipal(SqlDataReader r)
    {
        return PrincipalStoredState.Attach(ReadPrincipalCore(r));
    }

    /// <summary>
    /// Integer columns are cast straight to PrincipalType, AdminRole and DistributionListMode with
    /// no range check. Nullable columns are read through the GetNullable helpers, and all other
    /// columns with non-null getters.
    /// </summary>
    private static Principal ReadPrincipalCore(SqlDataReader r)
    {
        return new Principal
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
            CreatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("created_at_utc"))
        };
    }

    /// <summary>
    /// A single INSERT with no transaction and no conflict check. The token is stored only as the
    /// hash hex supplied by the caller. AllowedCidrs is serialized to JSON text, so whatever reads
    /// allowed_cidrs_json must deserialize it back from that form.
    /// </summary>
    public async Task InsertAppPasswordAsync(AppPassword ap, CancellationToken ct = default)
    {
        var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO dbo.app_passwords (id, principal_id, label, token_hash_hex, allowed_cidrs_json, expires_at_utc, last_used_at_utc, created_at_utc)
VALUES (@id, @pid, @lbl, @hash, @cidrs, @exp, @used, @created);";
            cmd.Parameters.AddWithValue("@id", ap.Id);
            cmd.Parameters.AddWithValue("@pid", ap.PrincipalId);
            cmd.Parameters.AddWithValue("@lbl", ap.Label);
            cmd.Parameters.AddWithValue("@hash", ap.TokenHashHex);
            cmd.Parameters.AddWithValue("@cidrs", JsonSerializer.Serialize(ap.AllowedCidrs));
            cmd.Parameters.Add(CreateDateTimeOffsetParam("@exp", ap.ExpiresAtUtc));
            cmd.Parameters.Add(CreateDateTimeOffsetParam("@used", ap.LastUsedAtUtc));
            cmd.Parameters.AddWithValue("@created", ap.CreatedAtUtc);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { await conn.DisposeAsync(); }
    }
}
