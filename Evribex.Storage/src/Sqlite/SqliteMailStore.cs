/*
 * Stores mail domains and principals in SQLite and reads domains back. Each write waits on
 * _writeLock, opens its own connection through OpenAsync and releases the lock in a finally block.
 * Reads open their own connection and never take the lock. Domains round-trip through
 * UpsertDomainAsync and ReadDomain, which apply the same fallback values to selector and mode
 * columns. UpsertPrincipalAsync runs three steps inside one transaction before committing: an
 * address-availability check, the principal upsert with per-column keep flags, and syncing of the
 * primary address row.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Sqlite;

/// <summary>
/// Embedded SQLite <see cref="IMailStore"/>. A single-writer semaphore serialises all writes.
/// </summary>
public sealed partial class SqliteMailStore : IMailStore, ISmtpQueueRetentionStore
{
    // ---------------- Domains ----------------
    public async Task UpsertDomainAsync(MailDomain domain, CancellationToken ct = default)
    {
        // The lock is acquired before the try block, so Release in finally only runs once the wait
        // has succeeded. If the wait is cancelled, the method throws without releasing a slot it
        // never held.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // On an id conflict every column is overwritten except id, tenant_id and
            // created_at_utc. The tenant and creation time of a domain are therefore fixed by its
            // first insert, and later upserts cannot move it to another tenant.
            cmd.CommandText = @"
INSERT INTO domains (id, tenant_id, name, primary_domain_id, is_active, postmaster_address, catch_all_principal_id, use_plus_addressing, plus_addressing_char, max_message_size_bytes, quota_bytes, max_accounts, outbound_daily_limit, outbound_hourly_limit, is_bulk_exempt, dkim_selector, dkim_algorithm, dkim_private_key_pem, dkim_signing_mode, dkim_rsa_selector, dkim_rsa_private_key_pem, dkim_ed25519_selector, dkim_ed25519_private_key_pem, bimi_enabled, bimi_selector, bimi_logo_url, bimi_authority_url, bimi_hosted_svg, bimi_hosted_vmc_pem, retention_lock_mode, retention_days, mta_sts_mode, mta_sts_max_age_seconds, mta_sts_mx_hosts, created_at_utc)
VALUES ($id, $tid, $name, $prim, $active, $post, $catch, $plus, $pchar, $maxmsg, $quota, $maxacc, $outd, $outh, $exempt, $dkimsel, $dkimalg, $dkimkey, $dkimmode, $dkimrsasel, $dkimrsakey, $dkimedsel, $dkimedkey, $bimien, $bimisel, $bimilogo, $bimiauth, $bimisvg, $bimivmc, $lock, $ret, $stsmode, $stsage, $stsmx, $created)
ON CONFLICT(id) DO UPDATE SET
    name = excluded.name, primary_domain_id = excluded.primary_domain_id, is_active = excluded.is_active,
    postmaster_address = excluded.postmaster_address, catch_all_principal_id = excluded.catch_all_principal_id,
    use_plus_addressing = excluded.use_plus_addressing, plus_addressing_char = excluded.plus_addressing_char,
    max_message_size_bytes = excluded.max_message_size_bytes, quota_bytes = excluded.quota_bytes,
    max_accounts = excluded.max_accounts, outbound_daily_limit = excluded.outbound_daily_limit,
    outbound_hourly_limit = excluded.outbound_hourly_limit, is_bulk_exempt = excluded.is_bulk_exempt,
    dkim_selector = excluded.dkim_selector, dkim_algorithm = excluded.dkim_algorithm,
    dkim_private_key_pem = excluded.dkim_private_key_pem,
    dkim_signing_mode = excluded.dkim_signing_mode,
    dkim_rsa_selector = excluded.dkim_rsa_selector,
    dkim_rsa_private_key_pem = excluded.dkim_rsa_private_key_pem,
    dkim_ed25519_selector = excluded.dkim_ed25519_selector,
    dkim_ed25519_private_key_pem = excluded.dkim_ed25519_private_key_pem,
    bimi_enabled = excluded.bimi_enabled, bimi_selector = excluded.bimi_selector,
    bimi_logo_url = excluded.bimi_logo_url, bimi_authority_url = excluded.bimi_authority_url,
    bimi_hosted_svg = excluded.bimi_hosted_svg, bimi_hosted_vmc_pem = excluded.bimi_hosted_vmc_pem,
    retention_lock_mode = excluded.retention_lock_mode,
    retention_days = excluded.retention_days,
    mta_sts_mode = excluded.mta_sts_mode,
    mta_sts_max_age_seconds = excluded.mta_sts_max_age_seconds,
    mta_sts_mx_hosts = excluded.mta_sts_mx_hosts;";
            cmd.Parameters.AddWithValue("$id", domain.Id.ToString());
            cmd.Parameters.AddWithValue("$tid", domain.TenantId.ToString());
            // The name is lowercased on write, and GetDomainByNameAsync lowercases its argument,
            // so the two meet on the same form. For example, "Example.COM" is stored and looked up
            // as "example.com".
            cmd.Parameters.AddWithValue("$name", domain.Name.ToLowerInvariant());
            cmd.Parameters.AddWithValue("$prim", DbNullIfNull(domain.PrimaryDomainId?.ToString()));
            cmd.Parameters.AddWithValue("$active", BoolToInt(domain.IsActive));
            cmd.Parameters.AddWithValue("$post", DbNullIfNull(domain.PostmasterAddress));
            cmd.Parameters.AddWithValue("$catch", DbNullIfNull(domain.CatchAllPrincipalId?.ToString()));
            cmd.Parameters.AddWithValue("$plus", BoolToInt(domain.UsePlusAddressing));
            // The single character is stored as a one-character string. ReadDomain takes index 0
            // to turn it back into a char, and this method always writes exactly one character.
            cmd.Parameters.AddWithValue("$pchar", domain.PlusAddressingChar.ToString());
            cmd.Parameters.AddWithValue("$maxmsg", domain.MaxMessageSizeBytes);
            cmd.Parameters.AddWithValue("$quota", domain.QuotaBytes);
            cmd.Parameters.AddWithValue("$maxacc", domain.MaxAccounts);
            cmd.Parameters.AddWithValue("$outd", domain.OutboundDailyLimit);
            cmd.Parameters.AddWithValue("$outh", domain.OutboundHourlyLimit);
            cmd.Parameters.AddWithValue("$exempt", BoolToInt(domain.IsBulkExempt));
            cmd.Parameters.AddWithValue("$dkimsel", domain.DkimSelector);
            cmd.Parameters.AddWithValue("$dkimalg", domain.DkimAlgorithm);
            cmd.Parameters.AddWithValue("$dkimkey", DbNullIfNull(domain.DkimPrivateKeyPem));
            // A null signing mode is stored as an empty string. ReadDomain also maps a NULL column
            // to an empty string, so callers see "" rather than null for this field.
            cmd.Parameters.AddWithValue("$dkimmode", domain.DkimSigningMode ?? string.Empty);
            // A null, empty or whitespace-only RSA selector is replaced by a fixed default string.
            // ReadDomain substitutes the same string when the column is NULL, so both paths agree
            // on the default.
            cmd.Parameters.AddWithValue("$dkimrsasel", string.IsNullOrWhiteSpace(domain.DkimRsaSelector) ? "s2026" : domain.DkimRsaSelector);
            cmd.Parameters.AddWithValue("$dkimrsakey", DbNullIfNull(domain.DkimRsaPrivateKeyPem));
            // Same fallback rule as the RSA selector, with its own fixed default that ReadDomain
            // also uses for a NULL column.
            cmd.Parameters.AddWithValue("$dkimedsel", string.IsNullOrWhiteSpace(domain.DkimEd25519Selector) ? "ed2026" : domain.DkimEd25519Selector);
            cmd.Parameters.AddWithValue("$dkimedkey", DbNullIfNull(domain.DkimEd25519PrivateKeyPem));
            cmd.Parameters.AddWithValue("$bimien", BoolToInt(domain.BimiEnabled));
            // A non-blank BIMI selector is trimmed and lowercased, so " Brand " becomes "brand". A
            // blank one becomes "default", which is also ReadDomain's fallback.
            cmd.Parameters.AddWithValue("$bimisel", string.IsNullOrWhiteSpace(domain.BimiSelector) ? "default" : domain.BimiSelector.Trim().ToLowerInvariant());
            cmd.Parameters.AddWithValue("$bimilogo", DbNullIfNull(domain.BimiLogoUrl));
            cmd.Parameters.AddWithValue("$bimiauth", DbNullIfNull(domain.BimiAuthorityUrl));
            cmd.Parameters.AddWithValue("$bimisvg", DbNullIfNull(domain.BimiHostedSvg));
            cmd.Parameters.AddWithValue("$bimivmc", DbNullIfNull(domain.BimiHostedVmcPem));
            // The enum is stored as its integer value and cast back in ReadDomain. Changing the
            // numeric values of BlobLockMode would change the meaning of rows already stored.
            cmd.Parameters.AddWithValue("$lock", (int)domain.RetentionLockMode);
            cmd.Parameters.AddWithValue("$ret", domain.RetentionDays);
            // The MTA-STS mode and MX host list follow the signing-mode rule: null is stored as an
            // empty string and read back as an empty string.
            cmd.Parameters.AddWithValue("$stsmode", domain.MtaStsMode ?? string.Empty);
            cmd.Parameters.AddWithValue("$stsage", domain.MtaStsMaxAgeSeconds);
            cmd.Parameters.AddWithValue("$stsmx", domain.MtaStsMxHosts ?? string.Empty);
            // The creation time takes effect only when a new row is inserted. The conflict branch
            // leaves created_at_utc unchanged.
            cmd.Parameters.AddWithValue("$created", Iso(domain.CreatedAtUtc));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Releasing in finally means a failing SQL statement still frees the lock. Otherwise
            // every later write would wait forever.
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Delegates to QuerySingleDomainAsync, whose SQL must bind its single value as $val.
    /// </summary>
    public async Task<MailDomain?> GetDomainByIdAsync(Guid id, CancellationToken ct = default)
        => await QuerySingleDomainAsync("SELECT * FROM domains WHERE id = $val", id.ToString(), ct).ConfigureAwait(false);

    /// <summary>
    /// The argument is lowercased to match names stored by UpsertDomainAsync.
    /// </summary>
    public async Task<MailDomain?> GetDomainByNameAsync(string name, CancellationToken ct = default)
        => await QuerySingleDomainAsync("SELECT * FROM domains WHERE name = $val", name.ToLowerInvariant(), ct).ConfigureAwait(false);

    /// <summary>
    /// A null tenantId lists domains of all tenants, and a value restricts the list to one tenant.
    /// Both queries order by name.
    /// </summary>
    public async Task<IReadOnlyList<MailDomain>> ListDomainsAsync(Guid? tenantId = null, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        if (tenantId is not null)
        {
            cmd.CommandText = "SELECT * FROM domains WHERE tenant_id = $tid ORDER BY name";
            cmd.Parameters.AddWithValue("$tid", tenantId.Value.ToString());
        }
        else
        {
            cmd.CommandText = "SELECT * FROM domains ORDER BY name";
        }
        var list = new List<MailDomain>();
        // Each row is mapped through ReadDomain. An empty result returns an empty list, not null.
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadDomain(r));
        return list;
    }

    /// <summary>
    /// Deleting an id that does not exist affects zero rows and raises no error.
    /// </summary>
    public async Task DeleteDomainAsync(Guid id, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM domains WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id.ToString());
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Returns the first matching row mapped by ReadDomain, or null when the query yields no rows.
    /// </summary>
    private async Task<MailDomain?> QuerySingleDomainAsync(string sql, string val, CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$val", val);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadDomain(r) : null;
    }

    /// <summary>
    /// Columns are located by name through GetOrdinal, so the column order of SELECT * does not
    /// matter. Integer flag columns read as true for any nonzero value. Nullable text goes through
    /// GetNullableString, with fallbacks matching what UpsertDomainAsync writes for blank input.
    /// </summary>
    private static MailDomain ReadDomain(SqliteDataReader r) => new()
    {
        Id = Guid.Parse(r.GetString(r.GetOrdinal("id"))),
        TenantId = Guid.Parse(r.GetString(r.GetOrdinal("tenant_id"))),
        Name = r.GetString(r.GetOrdinal("name")),
        PrimaryDomainId = ParseNullableGuid(GetNullableString(r, "primary_domain_id")),
        IsActive = r.GetInt32(r.GetOrdinal("is_active")) != 0,
        PostmasterAddress = GetNullableString(r, "postmaster_address"),
        CatchAllPrincipalId = ParseNullableGuid(GetNullableString(r, "catch_all_principal_id")),
        UsePlusAddressing = r.GetInt32(r.GetOrdinal("use_plus_addressing")) != 0,
        PlusAddressingChar = r.GetString(r.GetOrdinal("plus_addressing_char"))[0],
        MaxMessageSizeBytes = r.GetInt64(r.GetOrdinal("max_message_size_bytes")),
        QuotaBytes = r.GetInt64(r.GetOrdinal("quota_bytes")),
        MaxAccounts = r.GetInt32(r.GetOrdinal("max_accounts")),
        OutboundDailyLimit = r.GetInt32(r.GetOrdinal("outbound_daily_limit")),
        OutboundHourlyLimit = r.GetInt32(r.GetOrdinal("outbound_hourly_limit")),
        IsBulkExempt = r.GetInt32(r.GetOrdinal("is_bulk_exempt")) != 0,
        DkimSelector = r.GetString(r.GetOrdinal("dkim_selector")),
        DkimAlgorithm = r.GetString(r.GetOrdinal("dkim_algorithm")),
        DkimPrivateKeyPem = GetNullableString(r, "dkim_private_key_pem"),
        DkimSigningMode = GetNullableString(r, "dkim_signing_mode") ?? string.Empty,
        DkimRsaSelector = GetNullableString(r, "dkim_rsa_selector") ?? "s2026",
        DkimRsaPrivateKeyPem = GetNullableString(r, "dkim_rsa_private_key_pem"),
        DkimEd25519Selector = GetNullableString(r, "dkim_ed25519_selector") ?? "ed2026",
        DkimEd25519PrivateKeyPem = GetNullableString(r, "dkim_ed25519_private_key_pem"),
        BimiEnabled = r.GetInt32(r.GetOrdinal("bimi_enabled")) != 0,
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
        CreatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("created_at_utc"))),
    };

    // ---------------- Principals ----------------
    public async Task UpsertPrincipalAsync(Principal p, CancellationToken ct = default)
    {
        // Same locking pattern as the domain writes. The lock is held across the whole
        // transaction, so no other write from this store can run between the availability check
        // and the insert.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            // All three steps share this transaction. If any step throws, the transaction is
            // disposed without a commit, and nothing from this call is kept.
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

            // SQLite's PRIMARY KEY address constraint doesn't know about cross-table uniqueness
            // or soft-delete semantics, so we enforce the invariant ourselves before INSERT.
            if (p.DeletedAtUtc is null && p.Name.Contains('@'))
                await AssertAddressAvailableAsync(conn, tx, p.Name.ToLowerInvariant(), p.Id, checkSoftDeletedName: true, ct).ConfigureAwait(false);

            // The availability check only runs for a live principal whose name contains '@'. Names
            // without '@' skip both the check and the address sync below.
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Columns wrapped in CASE WHEN $k_... keep their stored value on conflict whenever
            // that flag is true, and take the incoming value when it is false. Columns without a
            // flag are always overwritten. tenant_id and created_at_utc are never updated. For
            // example, with keep.PasswordPhc true, password_phc stays as stored even if
            // p.PasswordPhc differs.
            cmd.CommandText = @"INSERT INTO principals (id, tenant_id, domain_id, type, role, name, display_name, password_phc, totp_secret, is_active, quota_bytes, used_bytes, outbound_daily_limit, is_bulk_exempt, forward_address, forward_keep_original, vacation_enabled, vacation_subject, vacation_body, vacation_starts_at_utc, vacation_expires_at_utc, signature_html, signature_text, list_mode, list_specific_sender, public_encryption_key_pem, last_logon_at_utc, deleted_at_utc, created_at_utc)
VALUES ($id, $tid, $did, $type, $role, $name, $disp, $pw, $totp, $act, $quota, $used, $outd, $exempt, $fwd, $fwdk, $vac, $vacs, $vacb, $vacstart, $vace, $sightml, $sigtxt, $lmode, $lsend, $pubk, $logon, $del, $created)
ON CONFLICT(id) DO UPDATE SET
    domain_id = excluded.domain_id, type = excluded.type, role = CASE WHEN $k_role THEN role ELSE excluded.role END,
    name = excluded.name, display_name = excluded.display_name, password_phc = CASE WHEN $k_password_phc THEN password_phc ELSE excluded.password_phc END,
    totp_secret = CASE WHEN $k_totp_secret THEN totp_secret ELSE excluded.totp_secret END, is_active = CASE WHEN $k_is_active THEN is_active ELSE excluded.is_active END, quota_bytes = CASE WHEN $k_quota_bytes THEN quota_bytes ELSE excluded.quota_bytes END,
    used_bytes = CASE WHEN $k_used_bytes THEN used_bytes ELSE excluded.used_bytes END, outbound_daily_limit = CASE WHEN $k_outbound_daily_limit THEN outbound_daily_limit ELSE excluded.outbound_daily_limit END,
    is_bulk_exempt = CASE WHEN $k_is_bulk_exempt THEN is_bulk_exempt ELSE excluded.is_bulk_exempt END, forward_address = CASE WHEN $k_forward_address THEN forward_address ELSE excluded.forward_address END,
    forward_keep_original = excluded.forward_keep_original, vacation_enabled = excluded.vacation_enabled,
    vacation_subject = excluded.vacation_subject, vacation_body = excluded.vacation_body,
    vacation_starts_at_utc = excluded.vacation_starts_at_utc, vacation_expires_at_utc = excluded.vacation_expires_at_utc,
    signature_html = excluded.signature_html, signature_text = excluded.signature_text,
    list_mode = excluded.list_mode, list_specific_sender = excluded.list_specific_sender,
    public_encryption_key_pem = excluded.public_encryption_key_pem,
    last_logon_at_utc = excluded.last_logon_at_utc, deleted_at_utc = CASE WHEN $k_deleted_at_utc THEN deleted_at_utc ELSE excluded.deleted_at_utc END;";
            cmd.Parameters.AddWithValue("$id", p.Id.ToString());
            cmd.Parameters.AddWithValue("$tid", p.TenantId.ToString());
            cmd.Parameters.AddWithValue("$did", DbNullIfNull(p.DomainId?.ToString()));
            cmd.Parameters.AddWithValue("$type", (int)p.Type);
            cmd.Parameters.AddWithValue("$role", (int)p.Role);
            // The lowercased name is the same string passed to the availability check and written
            // to principal_addresses, so all three agree on case.
            cmd.Parameters.AddWithValue("$name", p.Name.ToLowerInvariant());
            cmd.Parameters.AddWithValue("$disp", p.DisplayName);
            cmd.Parameters.AddWithValue("$pw", DbNullIfNull(p.PasswordPhc));
            cmd.Parameters.AddWithValue("$totp", DbNullIfNull(p.TotpSecret));
            cmd.Parameters.AddWithValue("$act", BoolToInt(p.IsActive));
            cmd.Parameters.AddWithValue("$quota", p.QuotaBytes);
            cmd.Parameters.AddWithValue("$used", p.UsedBytes);
            cmd.Parameters.AddWithValue("$outd", p.OutboundDailyLimit);
            cmd.Parameters.AddWithValue("$exempt", BoolToInt(p.IsBulkExempt));
            cmd.Parameters.AddWithValue("$fwd", DbNullIfNull(p.ForwardAddress));
            cmd.Parameters.AddWithValue("$fwdk", BoolToInt(p.ForwardKeepOriginal));
            cmd.Parameters.AddWithValue("$vac", BoolToInt(p.VacationEnabled));
            cmd.Parameters.AddWithValue("$vacs", p.VacationSubject);
            cmd.Parameters.AddWithValue("$vacb", p.VacationBody);
            cmd.Parameters.AddWithValue("$vacstart", DbNullIfNull(IsoOrNull(p.VacationStartsAtUtc)));
            cmd.Parameters.AddWithValue("$vace", DbNullIfNull(IsoOrNull(p.VacationExpiresAtUtc)));
            cmd.Parameters.AddWithValue("$sightml", p.SignatureHtml);
            cmd.Parameters.AddWithValue("$sigtxt", p.SignatureText);
            cmd.Parameters.AddWithValue("$lmode", (int)p.ListMode);
            cmd.Parameters.AddWithValue("$lsend", DbNullIfNull(p.ListSpecificSender));
            cmd.Parameters.AddWithValue("$pubk", DbNullIfNull(p.PublicEncryptionKeyPem));
            cmd.Parameters.AddWithValue("$logon", DbNullIfNull(IsoOrNull(p.LastLogonAtUtc)));
            cmd.Parameters.AddWithValue("$del", DbNullIfNull(IsoOrNull(p.DeletedAtUtc)));
            cmd.Parameters.AddWithValue("$created", Iso(p.CreatedAtUtc));
            // The keep flags come from the principal's StoredState. They are bound as booleans,
            // which Microsoft.Data.Sqlite sends to SQLite as integers 0 or 1 for the CASE tests.
            var keep = p.StoredState.KeepColumnsFor(p);
            cmd.Parameters.AddWithValue("$k_role", keep.Role);
            cmd.Parameters.AddWithValue("$k_password_phc", keep.PasswordPhc);
            cmd.Parameters.AddWithValue("$k_totp_secret", keep.TotpSecret);
            cmd.Parameters.AddWithValue("$k_is_active", keep.IsActive);
            cmd.Parameters.AddWithValue("$k_quota_bytes", keep.QuotaBytes);
            cmd.Parameters.AddWithValue("$k_used_bytes", keep.UsedBytes);
            cmd.Parameters.AddWithValue("$k_outbound_daily_limit", keep.OutboundDailyLimit);
            cmd.Parameters.AddWithValue("$k_is_bulk_exempt", keep.IsBulkExempt);
            cmd.Parameters.AddWithValue("$k_forward_address", keep.ForwardAddress);
            cmd.Parameters.AddWithValue("$k_deleted_at_utc", keep.DeletedAtUtc);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

            // Keep principal_addresses in step with the primary mailbox.
            if (p.DeletedAtUtc is null && p.Name.Contains('@'))
            {
                await using var addrCmd = conn.CreateCommand();
                addrCmd.Transaction = tx;
                // ON CONFLICT(address) reassigns an existing row to this principal and marks it
                // primary. The availability check run earlier in the same transaction is what
                // stops this from taking an address from another live owner.
                // Any other primary row this principal still holds (its name before a rename) is
                // first made an alias, so only the current name stays primary.
                addrCmd.CommandText = @"UPDATE principal_addresses SET is_primary = 0 WHERE principal_id = $pid AND is_primary = 1 AND address <> $addr;
INSERT INTO principal_addresses (address, principal_id, tenant_id, is_primary, is_masked, description, is_enabled, created_at_utc)
VALUES ($addr, $pid, $tid, 1, 0, 'Primary', 1, $created)
ON CONFLICT(address) DO UPDATE SET principal_id = excluded.principal_id, is_primary = 1;";
                // The address row uses the same lowercased name as the principal's name column.
                addrCmd.Parameters.AddWithValue("$addr", p.Name.ToLowerInvariant());
                addrCmd.Parameters.AddWithValue("$pid", p.Id.ToString());
                addrCmd.Parameters.AddWithValue("$tid", p.TenantId.ToString());
                // The creation time is only used when a new address row is inserted. The conflict
                // branch changes only principal_id and is_primary.
                addrCmd.Parameters.AddWithValue("$created", Iso(p.CreatedAtUtc));
                await addrCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // This is the only point where the check, principal write and address write become
            // durable together.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private static async Task AssertAddressAvailableAsync(SqliteConnection conn, SqliteTransaction tx, string lowerAddress, Guid targetPrincipalId, bool checkSoftDeletedName, CancellationToken ct)
    {
        await using var check = conn.CreateCommand();
        check.Transaction = tx;
        check.CommandText = checkSoftDeletedName
            ? @"SELECT id, name FROM principals
WHERE id <> $pid
  AND (name = $addr OR (deleted_at_utc IS NULL AND id IN (SELECT principal_id FROM principal_addresses WHERE address = $addr)))
LIMIT 1;"
            : @"SELECT id, name FROM principals
WHERE deleted_at_utc IS NULL AND id <> $pid
  AND (name = $addr OR id IN (SELECT principal_id FROM principal_addresses WHERE address = $addr))
LIMIT 1;";
        // The caller passes the address already lowercased, matching how names and addresses are
        // written in this file.
        check.Parameters.AddWithValue("$pid", targetPrincipalId.ToString());
        check.Parameters.AddWithValue("$addr", lowerAddress);
        await using var r = await check.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // No matching row means the address is free, and the method returns without effect.
        if (!await r.ReadAsync(ct).ConfigureAwait(false))
            return;

        // Column 0 is principals.id, stored as a Guid string by UpsertPrincipalAsync.
        var ownerId = Guid.Parse(r.GetString(0));
        var ownerName = r.GetString(1);
        throw new AddressConflictException(lowerAddress, ownerId, ownerName, ownerName.Equals(lowerAddress, StringComparison.OrdinalIgnoreCase));
    }
}
