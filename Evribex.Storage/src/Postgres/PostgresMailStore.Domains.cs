/*
 * Maps tenants, mail domains and principals between PostgreSQL rows and domain objects, as one
 * part of the partial PostgresMailStore. Every public method opens its own connection from the
 * shared _dataSource, runs parameterized SQL, and disposes the connection, command and reader when
 * it returns. Domain writes are single-statement upserts keyed on id, and domain reads turn each
 * row back into a MailDomain through ReadDomain, so the upsert's column list and ReadDomain must
 * stay in step. A principal save runs in one transaction: an address availability check, the
 * principal upsert, then the primary address row, committed together. Domain and principal names
 * are lowercased before storage, and lookups by name lowercase their argument the same way.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Npgsql;

namespace Evribex.Storage.Postgres;

/// <summary>
/// PostgreSQL-backed mail store.
/// </summary>
public sealed partial class PostgresMailStore : IMailStore, ISmtpQueueRetentionStore, IAsyncDisposable
{
    /// <summary>
    /// Builds a Tenant from the reader's current row, so the caller must already have advanced the
    /// reader with ReadAsync. Each column is found by name through GetOrdinal, so the column order
    /// of the query does not matter. default_lock_mode is stored as an int and cast straight to
    /// BlobLockMode. Only the two branding fields go through GetNullableString; every other column
    /// is read with a non-nullable getter.
    /// </summary>
    private static Tenant ReadTenant(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        Slug = r.GetString(r.GetOrdinal("slug")),
        Name = r.GetString(r.GetOrdinal("name")),
        IsActive = r.GetBoolean(r.GetOrdinal("is_active")),
        MaxDomains = r.GetInt32(r.GetOrdinal("max_domains")),
        MaxPrincipals = r.GetInt32(r.GetOrdinal("max_principals")),
        QuotaBytes = r.GetInt64(r.GetOrdinal("quota_bytes")),
        BrandingLogoUrl = GetNullableString(r, "branding_logo_url"),
        BrandingPrimaryColor = GetNullableString(r, "branding_primary_color"),
        DefaultLockMode = (BlobLockMode)r.GetInt32(r.GetOrdinal("default_lock_mode")),
        DefaultRetentionDays = r.GetInt32(r.GetOrdinal("default_retention_days")),
        OutboundDailyLimit = r.GetInt32(r.GetOrdinal("outbound_daily_limit")),
        CreatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("created_at_utc")),
    };

    /// <summary>
    /// Inserts the domain, or on an existing id overwrites every column except id, tenant_id and
    /// created_at_utc, which keep their first-insert values, so a domain cannot be moved to another
    /// tenant through this method. Null and blank inputs are replaced with defaults before binding,
    /// so the row read back through ReadDomain can differ from the object passed in.
    /// </summary>
    public async Task UpsertDomainAsync(MailDomain domain, CancellationToken ct = default)
    {
        // Each call takes its own connection from the shared data source, and await using releases
        // it when the method exits, including when an exception is thrown.
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The conflict target is id only. A column added to the INSERT list but not to the SET
        // list is written on the first insert and then never changes on later saves.
        cmd.CommandText = """
            INSERT INTO domains (id, tenant_id, name, primary_domain_id, is_active, postmaster_address, catch_all_principal_id, use_plus_addressing, plus_addressing_char, max_message_size_bytes, quota_bytes, max_accounts, outbound_daily_limit, outbound_hourly_limit, is_bulk_exempt, dkim_selector, dkim_algorithm, dkim_private_key_pem, dkim_signing_mode, dkim_rsa_selector, dkim_rsa_private_key_pem, dkim_ed25519_selector, dkim_ed25519_private_key_pem, bimi_enabled, bimi_selector, bimi_logo_url, bimi_authority_url, bimi_hosted_svg, bimi_hosted_vmc_pem, retention_lock_mode, retention_days, mta_sts_mode, mta_sts_max_age_seconds, mta_sts_mx_hosts, created_at_utc)
            VALUES (@id, @tid, @name, @prim, @active, @post, @catch, @plus, @pchar, @maxmsg, @quota, @maxacc, @outd, @outh, @exempt, @dkimsel, @dkimalg, @dkimkey, @dkimmode, @dkimrsasel, @dkimrsakey, @dkimedsel, @dkimedkey, @bimien, @bimisel, @bimilogo, @bimiauth, @bimisvg, @bimivmc, @lock, @ret, @stsmode, @stsage, @stsmx, @created)
            ON CONFLICT(id) DO UPDATE SET
                name = EXCLUDED.name, primary_domain_id = EXCLUDED.primary_domain_id, is_active = EXCLUDED.is_active,
                postmaster_address = EXCLUDED.postmaster_address, catch_all_principal_id = EXCLUDED.catch_all_principal_id,
                use_plus_addressing = EXCLUDED.use_plus_addressing, plus_addressing_char = EXCLUDED.plus_addressing_char,
                max_message_size_bytes = EXCLUDED.max_message_size_bytes, quota_bytes = EXCLUDED.quota_bytes,
                max_accounts = EXCLUDED.max_accounts, outbound_daily_limit = EXCLUDED.outbound_daily_limit,
                outbound_hourly_limit = EXCLUDED.outbound_hourly_limit, is_bulk_exempt = EXCLUDED.is_bulk_exempt,
                dkim_selector = EXCLUDED.dkim_selector, dkim_algorithm = EXCLUDED.dkim_algorithm,
                dkim_private_key_pem = EXCLUDED.dkim_private_key_pem,
                dkim_signing_mode = EXCLUDED.dkim_signing_mode,
                dkim_rsa_selector = EXCLUDED.dkim_rsa_selector,
                dkim_rsa_private_key_pem = EXCLUDED.dkim_rsa_private_key_pem,
                dkim_ed25519_selector = EXCLUDED.dkim_ed25519_selector,
                dkim_ed25519_private_key_pem = EXCLUDED.dkim_ed25519_private_key_pem,
                bimi_enabled = EXCLUDED.bimi_enabled, bimi_selector = EXCLUDED.bimi_selector,
                bimi_logo_url = EXCLUDED.bimi_logo_url, bimi_authority_url = EXCLUDED.bimi_authority_url,
                bimi_hosted_svg = EXCLUDED.bimi_hosted_svg, bimi_hosted_vmc_pem = EXCLUDED.bimi_hosted_vmc_pem,
                retention_lock_mode = EXCLUDED.retention_lock_mode,
                retention_days = EXCLUDED.retention_days,
                mta_sts_mode = EXCLUDED.mta_sts_mode,
                mta_sts_max_age_seconds = EXCLUDED.mta_sts_max_age_seconds,
                mta_sts_mx_hosts = EXCLUDED.mta_sts_mx_hosts;
            """;
        cmd.Parameters.AddWithValue("id", domain.Id);
        cmd.Parameters.AddWithValue("tid", domain.TenantId);
        // Stored lowercased so that GetDomainByNameAsync, which lowercases its argument, matches
        // whatever casing callers use: Example.COM is written as, and found by, example.com.
        cmd.Parameters.AddWithValue("name", domain.Name.ToLowerInvariant());
        cmd.Parameters.AddWithValue("prim", DbNullGuid(domain.PrimaryDomainId));
        cmd.Parameters.AddWithValue("active", domain.IsActive);
        cmd.Parameters.AddWithValue("post", DbNull(domain.PostmasterAddress));
        cmd.Parameters.AddWithValue("catch", DbNullGuid(domain.CatchAllPrincipalId));
        cmd.Parameters.AddWithValue("plus", domain.UsePlusAddressing);
        // The char is bound as a one-character string, and ReadDomain restores it by taking
        // element [0] of that string.
        cmd.Parameters.AddWithValue("pchar", domain.PlusAddressingChar.ToString());
        cmd.Parameters.AddWithValue("maxmsg", domain.MaxMessageSizeBytes);
        cmd.Parameters.AddWithValue("quota", domain.QuotaBytes);
        cmd.Parameters.AddWithValue("maxacc", domain.MaxAccounts);
        cmd.Parameters.AddWithValue("outd", domain.OutboundDailyLimit);
        cmd.Parameters.AddWithValue("outh", domain.OutboundHourlyLimit);
        cmd.Parameters.AddWithValue("exempt", domain.IsBulkExempt);
        cmd.Parameters.AddWithValue("dkimsel", domain.DkimSelector);
        cmd.Parameters.AddWithValue("dkimalg", domain.DkimAlgorithm);
        cmd.Parameters.AddWithValue("dkimkey", DbNull(domain.DkimPrivateKeyPem));
        // A null signing mode is stored as an empty string rather than a database null, and
        // ReadDomain maps a null column back to empty too, so both sides use empty for an unset
        // mode.
        cmd.Parameters.AddWithValue("dkimmode", domain.DkimSigningMode ?? string.Empty);
        // A null, empty or whitespace selector falls back to the fixed literal that ReadDomain
        // also substitutes for a null column. A non-blank selector is stored exactly as given,
        // without trimming or lowercasing.
        cmd.Parameters.AddWithValue("dkimrsasel", string.IsNullOrWhiteSpace(domain.DkimRsaSelector) ? "s2026" : domain.DkimRsaSelector);
        cmd.Parameters.AddWithValue("dkimrsakey", DbNull(domain.DkimRsaPrivateKeyPem));
        // Same fallback rule as the RSA selector, using the literal that ReadDomain applies to a
        // null ed25519 selector.
        cmd.Parameters.AddWithValue("dkimedsel", string.IsNullOrWhiteSpace(domain.DkimEd25519Selector) ? "ed2026" : domain.DkimEd25519Selector);
        cmd.Parameters.AddWithValue("dkimedkey", DbNull(domain.DkimEd25519PrivateKeyPem));
        cmd.Parameters.AddWithValue("bimien", domain.BimiEnabled);
        // Unlike the DKIM selectors, the BIMI selector is trimmed and lowercased, so " Brand " is
        // stored as brand. A blank value becomes default.
        cmd.Parameters.AddWithValue("bimisel", string.IsNullOrWhiteSpace(domain.BimiSelector) ? "default" : domain.BimiSelector.Trim().ToLowerInvariant());
        cmd.Parameters.AddWithValue("bimilogo", DbNull(domain.BimiLogoUrl));
        cmd.Parameters.AddWithValue("bimiauth", DbNull(domain.BimiAuthorityUrl));
        cmd.Parameters.AddWithValue("bimisvg", DbNull(domain.BimiHostedSvg));
        cmd.Parameters.AddWithValue("bimivmc", DbNull(domain.BimiHostedVmcPem));
        // Stored as the enum's integer value and cast back with (BlobLockMode) in ReadDomain, so
        // renumbering BlobLockMode members would change the meaning of rows already stored.
        cmd.Parameters.AddWithValue("lock", (int)domain.RetentionLockMode);
        cmd.Parameters.AddWithValue("ret", domain.RetentionDays);
        cmd.Parameters.AddWithValue("stsmode", domain.MtaStsMode ?? string.Empty);
        cmd.Parameters.AddWithValue("stsage", domain.MtaStsMaxAgeSeconds);
        cmd.Parameters.AddWithValue("stsmx", domain.MtaStsMxHosts ?? string.Empty);
        // Bound as a UTC DateTime, while ReadDomain reads the column back as a DateTimeOffset.
        cmd.Parameters.AddWithValue("created", domain.CreatedAtUtc.UtcDateTime);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the domain with this id, or null when no row matches. Only the first row of the
    /// reader is consumed.
    /// </summary>
    public async Task<MailDomain?> GetDomainByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM domains WHERE id = @id";
        cmd.Parameters.AddWithValue("id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadDomain(r) : null;
    }

    /// <summary>
    /// The name is lowercased to match how UpsertDomainAsync stores it. With LIMIT 1 and no ORDER
    /// BY, the query does not fix which row is returned if several rows share a name.
    /// </summary>
    public async Task<MailDomain?> GetDomainByNameAsync(string name, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM domains WHERE name = @name LIMIT 1";
        cmd.Parameters.AddWithValue("name", name.ToLowerInvariant());
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadDomain(r) : null;
    }

    /// <summary>
    /// Given a tenant id, returns only that tenant's domains; given null, returns every domain.
    /// Both branches sort by name, and the result is an empty list, not null, when nothing matches.
    /// </summary>
    public async Task<IReadOnlyList<MailDomain>> ListDomainsAsync(Guid? tenantId = null, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        if (tenantId is not null)
        {
            cmd.CommandText = "SELECT * FROM domains WHERE tenant_id = @tid ORDER BY name";
            cmd.Parameters.AddWithValue("tid", tenantId.Value);
        }
        else
        {
            cmd.CommandText = "SELECT * FROM domains ORDER BY name";
        }

        var list = new List<MailDomain>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) { list.Add(ReadDomain(r)); }

        return list;
    }

    /// <summary>
    /// Deletes by id and ignores the affected-row count, so an unknown id completes without error.
    /// </summary>
    public async Task DeleteDomainAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM domains WHERE id = @id";
        cmd.Parameters.AddWithValue("id", id);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Inverse of the upsert's column mapping: every column that UpsertDomainAsync writes is read
    /// here by name. Nullable text columns that the upsert fills with defaults get the same
    /// defaults here: empty string for the signing mode and MTA-STS fields, the fixed DKIM selector
    /// literals, and default for BIMI. Rows holding null therefore still yield those values.
    /// PlusAddressingChar is the first character of the stored string.
    /// </summary>
    private static MailDomain ReadDomain(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        TenantId = r.GetGuid(r.GetOrdinal("tenant_id")),
        Name = r.GetString(r.GetOrdinal("name")),
        PrimaryDomainId = GetNullableGuid(r, "primary_domain_id"),
        IsActive = r.GetBoolean(r.GetOrdinal("is_active")),
        PostmasterAddress = GetNullableString(r, "postmaster_address"),
        CatchAllPrincipalId = GetNullableGuid(r, "catch_all_principal_id"),
        UsePlusAddressing = r.GetBoolean(r.GetOrdinal("use_plus_addressing")),
        PlusAddressingChar = r.GetString(r.GetOrdinal("plus_addressing_char"))[0],
        MaxMessageSizeBytes = r.GetInt64(r.GetOrdinal("max_message_size_bytes")),
        QuotaBytes = r.GetInt64(r.GetOrdinal("quota_bytes")),
        MaxAccounts = r.GetInt32(r.GetOrdinal("max_accounts")),
        OutboundDailyLimit = r.GetInt32(r.GetOrdinal("outbound_daily_limit")),
        OutboundHourlyLimit = r.GetInt32(r.GetOrdinal("outbound_hourly_limit")),
        IsBulkExempt = r.GetBoolean(r.GetOrdinal("is_bulk_exempt")),
        DkimSelector = r.GetString(r.GetOrdinal("dkim_selector")),
        DkimAlgorithm = r.GetString(r.GetOrdinal("dkim_algorithm")),
        DkimPrivateKeyPem = GetNullableString(r, "dkim_private_key_pem"),
        DkimSigningMode = GetNullableString(r, "dkim_signing_mode") ?? string.Empty,
        DkimRsaSelector = GetNullableString(r, "dkim_rsa_selector") ?? "s2026",
        DkimRsaPrivateKeyPem = GetNullableString(r, "dkim_rsa_private_key_pem"),
        DkimEd25519Selector = GetNullableString(r, "dkim_ed25519_selector") ?? "ed2026",
        DkimEd25519PrivateKeyPem = GetNullableString(r, "dkim_ed25519_private_key_pem"),
        BimiEnabled = r.GetBoolean(r.GetOrdinal("bimi_enabled")),
        BimiSelector = GetNullableString(r, "bimi_selector") ?? "default",
        BimiLogoUrl = GetNullableString(r, "bimi_logo_url"),
        BimiAuthorityUrl = GetNullableString(r, "bimi_authority_url"),
        BimiHostedSvg = GetNullableString(r, "bimi_hosted_svg"),
        BimiHostedVmcPem = GetNullableString(r, "bimi_hosted_vmc_pem"),
        RetentionLockMode = (BlobLockMode)r.GetInt32(r.GetOrdinal("retention_lock_mode")),
        RetentionDays = r.GetInt32(r.GetOrdinal("retention_days")),
        MtaStsMode = GetNullableString(r, "mta_sts_mode") ?? string.Empty,
        MtaStsMaxAgeSeconds = r.GetInt32(r.GetOrdinal("mta_sts_max_age_seconds")),
        MtaStsMxHosts = GetNullableString(r, "mta_sts_mx_hosts") ?? string.Empty,
        CreatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("created_at_utc")),
    };

    /// <summary>
    /// Saves a principal in one transaction and, when the principal is not soft-deleted and its
    /// name contains '@', also saves its primary address row. If any step throws, the transaction
    /// is disposed without CommitAsync and Npgsql rolls it back, so neither the principal nor the
    /// address change survives. On an id conflict, ten columns can be held at their stored values
    /// by flags from StoredState.KeepColumnsFor, and tenant_id and created_at_utc are never
    /// updated.
    /// </summary>
    public async Task UpsertPrincipalAsync(Principal p, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        // The transaction starts before the availability check, so the check, the upsert and the
        // address write all run on one connection and commit or roll back together.
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        // Enforce address uniqueness for a single-address mailbox up front.
        if (p.DeletedAtUtc is null && p.Name.Contains('@'))
        {
            // Runs before any write, so an exception from the check ends the save with nothing
            // changed. It receives the lowercased name, the form later stored in both principals
            // and principal_addresses, together with the principal's own id.
            await AssertAddressAvailableAsync(conn, tx, p.Name.ToLowerInvariant(), p.Id, checkSoftDeletedName: true, ct)
                .ConfigureAwait(false);
        }

        await using (var cmd = conn.CreateCommand())
        {
            // Enlists the upsert in the transaction opened above, so it commits or rolls back with
            // the availability check and the address row.
            cmd.Transaction = tx;
            // Each CASE WHEN @k_x THEN principals.x ELSE EXCLUDED.x END keeps the existing column
            // when its flag is true and takes the new value otherwise. For example, with
            // k_password_phc true, a save carrying a different PasswordPhc leaves the stored value
            // unchanged. Columns without a CASE, such as the vacation and signature fields, are
            // overwritten on every conflict.
            cmd.CommandText = """
                INSERT INTO principals (id, tenant_id, domain_id, type, role, name, display_name, password_phc, totp_secret, is_active, quota_bytes, used_bytes, outbound_daily_limit, is_bulk_exempt, forward_address, forward_keep_original, vacation_enabled, vacation_subject, vacation_body, vacation_starts_at_utc, vacation_expires_at_utc, signature_html, signature_text, list_mode, list_specific_sender, public_encryption_key_pem, last_logon_at_utc, deleted_at_utc, created_at_utc)
                VALUES (@id, @tid, @did, @type, @role, @name, @disp, @pw, @totp, @act, @quota, @used, @outd, @exempt, @fwd, @fwdk, @vac, @vacs, @vacb, @vacstart, @vace, @sightml, @sigtxt, @lmode, @lsend, @pubk, @logon, @del, @created)
                ON CONFLICT(id) DO UPDATE SET
                    domain_id = EXCLUDED.domain_id, type = EXCLUDED.type, role = CASE WHEN @k_role THEN principals.role ELSE EXCLUDED.role END,
                    name = EXCLUDED.name, display_name = EXCLUDED.display_name, password_phc = CASE WHEN @k_password_phc THEN principals.password_phc ELSE EXCLUDED.password_phc END,
                    totp_secret = CASE WHEN @k_totp_secret THEN principals.totp_secret ELSE EXCLUDED.totp_secret END, is_active = CASE WHEN @k_is_active THEN principals.is_active ELSE EXCLUDED.is_active END, quota_bytes = CASE WHEN @k_quota_bytes THEN principals.quota_bytes ELSE EXCLUDED.quota_bytes END,
                    used_bytes = CASE WHEN @k_used_bytes THEN principals.used_bytes ELSE EXCLUDED.used_bytes END, outbound_daily_limit = CASE WHEN @k_outbound_daily_limit THEN principals.outbound_daily_limit ELSE EXCLUDED.outbound_daily_limit END,
                    is_bulk_exempt = CASE WHEN @k_is_bulk_exempt THEN principals.is_bulk_exempt ELSE EXCLUDED.is_bulk_exempt END, forward_address = CASE WHEN @k_forward_address THEN principals.forward_address ELSE EXCLUDED.forward_address END,
                    forward_keep_original = EXCLUDED.forward_keep_original, vacation_enabled = EXCLUDED.vacation_enabled,
                    vacation_subject = EXCLUDED.vacation_subject, vacation_body = EXCLUDED.vacation_body,
                    vacation_starts_at_utc = EXCLUDED.vacation_starts_at_utc, vacation_expires_at_utc = EXCLUDED.vacation_expires_at_utc,
                    signature_html = EXCLUDED.signature_html, signature_text = EXCLUDED.signature_text,
                    list_mode = EXCLUDED.list_mode, list_specific_sender = EXCLUDED.list_specific_sender,
                    public_encryption_key_pem = EXCLUDED.public_encryption_key_pem,
                    last_logon_at_utc = EXCLUDED.last_logon_at_utc, deleted_at_utc = CASE WHEN @k_deleted_at_utc THEN principals.deleted_at_utc ELSE EXCLUDED.deleted_at_utc END;
                """;
            cmd.Parameters.AddWithValue("id", p.Id);
            cmd.Parameters.AddWithValue("tid", p.TenantId);
            cmd.Parameters.AddWithValue("did", DbNullGuid(p.DomainId));
            cmd.Parameters.AddWithValue("type", (int)p.Type);
            cmd.Parameters.AddWithValue("role", (int)p.Role);
            // Lowercased in the same way as the address bound for principal_addresses below, so an
            // address-style name and its address row compare equal.
            cmd.Parameters.AddWithValue("name", p.Name.ToLowerInvariant());
            cmd.Parameters.AddWithValue("disp", p.DisplayName);
            cmd.Parameters.AddWithValue("pw", DbNull(p.PasswordPhc));
            cmd.Parameters.AddWithValue("totp", DbNull(p.TotpSecret));
            cmd.Parameters.AddWithValue("act", p.IsActive);
            cmd.Parameters.AddWithValue("quota", p.QuotaBytes);
            cmd.Parameters.AddWithValue("used", p.UsedBytes);
            cmd.Parameters.AddWithValue("outd", p.OutboundDailyLimit);
            cmd.Parameters.AddWithValue("exempt", p.IsBulkExempt);
            cmd.Parameters.AddWithValue("fwd", DbNull(p.ForwardAddress));
            cmd.Parameters.AddWithValue("fwdk", p.ForwardKeepOriginal);
            cmd.Parameters.AddWithValue("vac", p.VacationEnabled);
            cmd.Parameters.AddWithValue("vacs", p.VacationSubject);
            cmd.Parameters.AddWithValue("vacb", p.VacationBody);
            // The nullable timestamps go through DbNullUtc, while created_at_utc is bound directly
            // from UtcDateTime further down.
            cmd.Parameters.AddWithValue("vacstart", DbNullUtc(p.VacationStartsAtUtc));
            cmd.Parameters.AddWithValue("vace", DbNullUtc(p.VacationExpiresAtUtc));
            cmd.Parameters.AddWithValue("sightml", p.SignatureHtml);
            cmd.Parameters.AddWithValue("sigtxt", p.SignatureText);
            cmd.Parameters.AddWithValue("lmode", (int)p.ListMode);
            cmd.Parameters.AddWithValue("lsend", DbNull(p.ListSpecificSender));
            cmd.Parameters.AddWithValue("pubk", DbNull(p.PublicEncryptionKeyPem));
            cmd.Parameters.AddWithValue("logon", DbNullUtc(p.LastLogonAtUtc));
            cmd.Parameters.AddWithValue("del", DbNullUtc(p.DeletedAtUtc));
            cmd.Parameters.AddWithValue("created", p.CreatedAtUtc.UtcDateTime);
            // The keep flags come from the principal's StoredState, evaluated against the
            // principal itself, and are bound as booleans. They only take effect in the conflict
            // branch, because a fresh insert uses the new value for every column.
            var keep = p.StoredState.KeepColumnsFor(p);
            cmd.Parameters.AddWithValue("k_role", keep.Role);
            cmd.Parameters.AddWithValue("k_password_phc", keep.PasswordPhc);
            cmd.Parameters.AddWithValue("k_totp_secret", keep.TotpSecret);
            cmd.Parameters.AddWithValue("k_is_active", keep.IsActive);
            cmd.Parameters.AddWithValue("k_quota_bytes", keep.QuotaBytes);
            cmd.Parameters.AddWithValue("k_used_bytes", keep.UsedBytes);
            cmd.Parameters.AddWithValue("k_outbound_daily_limit", keep.OutboundDailyLimit);
            cmd.Parameters.AddWithValue("k_is_bulk_exempt", keep.IsBulkExempt);
            cmd.Parameters.AddWithValue("k_forward_address", keep.ForwardAddress);
            cmd.Parameters.AddWithValue("k_deleted_at_utc", keep.DeletedAtUtc);

            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Same condition as the availability check. Soft-deleted principals and names without '@'
        // write no address row and leave existing address rows as they are.
        if (p.DeletedAtUtc is null && p.Name.Contains('@'))
        {
            await using var addrCmd = conn.CreateCommand();
            addrCmd.Transaction = tx;
            // On conflict, only principal_id and is_primary change, so an existing row keeps its
            // description, is_masked, is_enabled and created_at_utc. Re-saving the same principal
            // therefore leaves any edits made to its primary address row in place.
            // Any other primary row of this principal (its name before a rename) becomes an alias.
            addrCmd.CommandText = """
                UPDATE principal_addresses SET is_primary = FALSE WHERE principal_id = @pid AND is_primary AND address <> @addr;
                INSERT INTO principal_addresses (address, principal_id, tenant_id, is_primary, is_masked, description, is_enabled, created_at_utc)
                VALUES (@addr, @pid, @tid, TRUE, FALSE, 'Primary', TRUE, @created)
                ON CONFLICT(address) DO UPDATE SET principal_id = EXCLUDED.principal_id, is_primary = TRUE;
                """;
            // Bound lowercase, matching the name stored in principals and the value passed to the
            // availability check.
            addrCmd.Parameters.AddWithValue("addr", p.Name.ToLowerInvariant());
            addrCmd.Parameters.AddWithValue("pid", p.Id);
            addrCmd.Parameters.AddWithValue("tid", p.TenantId);
            // A newly inserted address row takes the principal's creation time, not the current
            // time.
            addrCmd.Parameters.AddWithValue("created", p.CreatedAtUtc.UtcDateTime);
            await addrCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Makes the availability check, the principal upsert and the address write permanent
        // together. Cancellation or an error before this point leaves the transaction uncommitted,
        // and disposing it rolls everything back.
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }
}
