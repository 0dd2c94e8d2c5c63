/*
 * Stores tenants and mail domains in the SQL Server tables dbo.tenants and dbo.domains. Each
 * public method opens its own connection through OpenConnectionAsync, runs parameterized commands,
 * and disposes the connection, command and reader before it returns. Writes use a MERGE keyed on
 * id, so one call either inserts or updates. Reads turn rows into objects through ReadTenant and
 * ReadDomain, which must stay in step with the column lists in the MERGE statements. Defaults
 * applied on write, such as selectors and empty strings, are applied again on read, so rows
 * holding NULL still come back with the same values.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Microsoft.Data.SqlClient;

namespace Evribex.Storage.SqlServer;

/// <summary>SQL Server implementation of <see cref="IMailStore"/>.</summary>
public sealed partial class SqlServerMailStore : IMailStore, ISmtpQueueRetentionStore
{
    // =====================================================================
    //   Tenants
    // =====================================================================

    public async Task UpsertTenantAsync(Tenant tenant, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // HOLDLOCK holds a range lock for the whole MERGE, so two concurrent upserts of the same
        // new id cannot both take the NOT MATCHED branch and insert twice. The UPDATE branch
        // leaves id and created_at_utc untouched.
        cmd.CommandText = @"MERGE dbo.tenants WITH (HOLDLOCK) AS t
USING (SELECT @id AS id) AS s ON t.id = s.id
WHEN MATCHED THEN UPDATE SET
    slug = @slug, name = @name, is_active = @active,
    max_domains = @maxd, max_principals = @maxp,
    quota_bytes = @quota, branding_logo_url = @logo,
    branding_primary_color = @color,
    default_lock_mode = @lock, default_retention_days = @ret,
    outbound_daily_limit = @outlimit
WHEN NOT MATCHED THEN INSERT
    (id, slug, name, is_active, max_domains, max_principals, quota_bytes, branding_logo_url, branding_primary_color, default_lock_mode, default_retention_days, outbound_daily_limit, created_at_utc)
    VALUES (@id, @slug, @name, @active, @maxd, @maxp, @quota, @logo, @color, @lock, @ret, @outlimit, @created);";
        cmd.Parameters.AddWithValue("@id", tenant.Id);
        // The slug is lowercased before storage, so "Acme" is saved as "acme";
        // GetTenantBySlugAsync also lowercases both sides when it compares.
        cmd.Parameters.AddWithValue("@slug", tenant.Slug.ToLowerInvariant());
        cmd.Parameters.AddWithValue("@name", tenant.Name);
        cmd.Parameters.AddWithValue("@active", tenant.IsActive);
        cmd.Parameters.AddWithValue("@maxd", tenant.MaxDomains);
        cmd.Parameters.AddWithValue("@maxp", tenant.MaxPrincipals);
        cmd.Parameters.AddWithValue("@quota", tenant.QuotaBytes);
        cmd.Parameters.AddWithValue("@logo", DbNull(tenant.BrandingLogoUrl));
        cmd.Parameters.AddWithValue("@color", DbNull(tenant.BrandingPrimaryColor));
        // The enum is stored as its integer value and ReadTenant casts it back, so renumbering
        // BlobLockMode members would change the meaning of rows already stored.
        cmd.Parameters.AddWithValue("@lock", (int)tenant.DefaultLockMode);
        cmd.Parameters.AddWithValue("@ret", tenant.DefaultRetentionDays);
        cmd.Parameters.AddWithValue("@outlimit", tenant.OutboundDailyLimit);
        // @created is only used by the INSERT branch, so a later upsert keeps the original
        // creation time whatever CreatedAtUtc the caller passes.
        cmd.Parameters.AddWithValue("@created", tenant.CreatedAtUtc);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<Tenant?> GetTenantByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM dbo.tenants WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Only the first row is read. With no match, ReadAsync returns false and the method
        // returns null.
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadTenant(r) : null;
    }

    public async Task<Tenant?> GetTenantBySlugAsync(string slug, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // LOWER on both sides makes the match case-insensitive whatever case the caller passes.
        // TOP (1) returns a single tenant even if several slugs differ only by case.
        cmd.CommandText = "SELECT TOP (1) * FROM dbo.tenants WHERE LOWER(slug) = LOWER(@slug)";
        cmd.Parameters.AddWithValue("@slug", slug);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadTenant(r) : null;
    }

    public async Task<IReadOnlyList<Tenant>> ListTenantsAsync(CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Rows are sorted by name. An empty table yields an empty list rather than null.
        cmd.CommandText = "SELECT * FROM dbo.tenants ORDER BY name";
        var list = new List<Tenant>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadTenant(r));
        return list;
    }

    /// <summary>
    /// Columns are found by name through GetOrdinal, so the column order of SELECT * does not
    /// matter. A NULL in any column not read through GetNullableString makes its typed getter
    /// throw.
    /// </summary>
    private static Tenant ReadTenant(SqlDataReader r) => new()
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
        CreatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("created_at_utc")),
    };

    // =====================================================================
    //   Domains
    // =====================================================================

    public async Task UpsertDomainAsync(MailDomain domain, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // This MERGE follows the same upsert pattern as the tenant one. tenant_id and
        // created_at_utc appear only in the INSERT branch, so an update never moves a domain to
        // another tenant or changes its creation time.
        cmd.CommandText = @"MERGE dbo.domains WITH (HOLDLOCK) AS t
USING (SELECT @id AS id) AS s ON t.id = s.id
WHEN MATCHED THEN UPDATE SET
    name = @name, primary_domain_id = @prim, is_active = @active,
    postmaster_address = @post, catch_all_principal_id = @catch,
    use_plus_addressing = @plus, plus_addressing_char = @pchar,
    max_message_size_bytes = @maxmsg, quota_bytes = @quota,
    max_accounts = @maxacc, outbound_daily_limit = @outd,
    outbound_hourly_limit = @outh, is_bulk_exempt = @exempt,
    dkim_selector = @dkimsel, dkim_algorithm = @dkimalg,
    dkim_private_key_pem = @dkimkey,
    dkim_signing_mode = @dkimmode,
    dkim_rsa_selector = @dkimrsasel,
    dkim_rsa_private_key_pem = @dkimrsakey,
    dkim_ed25519_selector = @dkimedsel,
    dkim_ed25519_private_key_pem = @dkimedkey,
    bimi_enabled = @bimien, bimi_selector = @bimisel,
    bimi_logo_url = @bimilogo, bimi_authority_url = @bimiauth,
    bimi_hosted_svg = @bimisvg, bimi_hosted_vmc_pem = @bimivmc,
    retention_lock_mode = @lock,
    retention_days = @ret,
    mta_sts_mode = @stsmode,
    mta_sts_max_age_seconds = @stsage,
    mta_sts_mx_hosts = @stsmx
WHEN NOT MATCHED THEN INSERT
    (id, tenant_id, name, primary_domain_id, is_active, postmaster_address, catch_all_principal_id, use_plus_addressing, plus_addressing_char, max_message_size_bytes, quota_bytes, max_accounts, outbound_daily_limit, outbound_hourly_limit, is_bulk_exempt, dkim_selector, dkim_algorithm, dkim_private_key_pem, dkim_signing_mode, dkim_rsa_selector, dkim_rsa_private_key_pem, dkim_ed25519_selector, dkim_ed25519_private_key_pem, bimi_enabled, bimi_selector, bimi_logo_url, bimi_authority_url, bimi_hosted_svg, bimi_hosted_vmc_pem, retention_lock_mode, retention_days, mta_sts_mode, mta_sts_max_age_seconds, mta_sts_mx_hosts, created_at_utc)
    VALUES (@id, @tid, @name, @prim, @active, @post, @catch, @plus, @pchar, @maxmsg, @quota, @maxacc, @outd, @outh, @exempt, @dkimsel, @dkimalg, @dkimkey, @dkimmode, @dkimrsasel, @dkimrsakey, @dkimedsel, @dkimedkey, @bimien, @bimisel, @bimilogo, @bimiauth, @bimisvg, @bimivmc, @lock, @ret, @stsmode, @stsage, @stsmx, @created);";
        cmd.Parameters.AddWithValue("@id", domain.Id);
        cmd.Parameters.AddWithValue("@tid", domain.TenantId);
        // The name is stored lowercased. GetDomainByNameAsync lowercases its input and compares
        // with plain equality, so lookups depend on names being saved through this method.
        cmd.Parameters.AddWithValue("@name", domain.Name.ToLowerInvariant());
        cmd.Parameters.AddWithValue("@prim", DbNullGuid(domain.PrimaryDomainId));
        cmd.Parameters.AddWithValue("@active", domain.IsActive);
        cmd.Parameters.AddWithValue("@post", DbNull(domain.PostmasterAddress));
        cmd.Parameters.AddWithValue("@catch", DbNullGuid(domain.CatchAllPrincipalId));
        cmd.Parameters.AddWithValue("@plus", domain.UsePlusAddressing);
        // The char is stored as a one-character string, for example '+' becomes "+". ReadDomain
        // takes index 0 back out, so an empty value in that column would throw on read.
        cmd.Parameters.AddWithValue("@pchar", domain.PlusAddressingChar.ToString());
        cmd.Parameters.AddWithValue("@maxmsg", domain.MaxMessageSizeBytes);
        cmd.Parameters.AddWithValue("@quota", domain.QuotaBytes);
        cmd.Parameters.AddWithValue("@maxacc", domain.MaxAccounts);
        cmd.Parameters.AddWithValue("@outd", domain.OutboundDailyLimit);
        cmd.Parameters.AddWithValue("@outh", domain.OutboundHourlyLimit);
        cmd.Parameters.AddWithValue("@exempt", domain.IsBulkExempt);
        cmd.Parameters.AddWithValue("@dkimsel", domain.DkimSelector);
        cmd.Parameters.AddWithValue("@dkimalg", domain.DkimAlgorithm);
        cmd.Parameters.AddWithValue("@dkimkey", DbNull(domain.DkimPrivateKeyPem));
        // A null signing mode is written as an empty string, never NULL, and ReadDomain also maps
        // NULL to empty. Callers therefore only ever see an empty string.
        cmd.Parameters.AddWithValue("@dkimmode", domain.DkimSigningMode ?? string.Empty);
        // A null, empty or whitespace RSA selector is replaced by "s2026". On read, only a NULL
        // column falls back to the same value.
        cmd.Parameters.AddWithValue("@dkimrsasel", string.IsNullOrWhiteSpace(domain.DkimRsaSelector) ? "s2026" : domain.DkimRsaSelector);
        cmd.Parameters.AddWithValue("@dkimrsakey", DbNull(domain.DkimRsaPrivateKeyPem));
        // A blank Ed25519 selector becomes "ed2026", the same fallback ReadDomain uses for a NULL
        // column.
        cmd.Parameters.AddWithValue("@dkimedsel", string.IsNullOrWhiteSpace(domain.DkimEd25519Selector) ? "ed2026" : domain.DkimEd25519Selector);
        cmd.Parameters.AddWithValue("@dkimedkey", DbNull(domain.DkimEd25519PrivateKeyPem));
        cmd.Parameters.AddWithValue("@bimien", domain.BimiEnabled);
        // The selector is trimmed and lowercased, so " Brand " is stored as "brand". A blank one
        // is stored as "default", which is also the read-side fallback for NULL.
        cmd.Parameters.AddWithValue("@bimisel", string.IsNullOrWhiteSpace(domain.BimiSelector) ? "default" : domain.BimiSelector.Trim().ToLowerInvariant());
        cmd.Parameters.AddWithValue("@bimilogo", DbNull(domain.BimiLogoUrl));
        cmd.Parameters.AddWithValue("@bimiauth", DbNull(domain.BimiAuthorityUrl));
        cmd.Parameters.AddWithValue("@bimisvg", DbNull(domain.BimiHostedSvg));
        cmd.Parameters.AddWithValue("@bimivmc", DbNull(domain.BimiHostedVmcPem));
        // The retention lock mode is stored as an integer, as with the tenant default, and
        // ReadDomain casts it back to BlobLockMode.
        cmd.Parameters.AddWithValue("@lock", (int)domain.RetentionLockMode);
        cmd.Parameters.AddWithValue("@ret", domain.RetentionDays);
        // The MTA-STS mode and MX host list are written as empty strings when null. ReadDomain
        // maps NULL to empty too, so neither property comes back null.
        cmd.Parameters.AddWithValue("@stsmode", domain.MtaStsMode ?? string.Empty);
        cmd.Parameters.AddWithValue("@stsage", domain.MtaStsMaxAgeSeconds);
        cmd.Parameters.AddWithValue("@stsmx", domain.MtaStsMxHosts ?? string.Empty);
        cmd.Parameters.AddWithValue("@created", domain.CreatedAtUtc);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<MailDomain?> GetDomainByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM dbo.domains WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Only the first row is read. If the id does not exist, the method returns null.
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadDomain(r) : null;
    }

    public async Task<MailDomain?> GetDomainByNameAsync(string name, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT TOP (1) * FROM dbo.domains WHERE name = @name";
        // The argument is lowercased to match the stored form, so "Example.COM" finds
        // "example.com". TOP (1) limits the result to a single row.
        cmd.Parameters.AddWithValue("@name", name.ToLowerInvariant());
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadDomain(r) : null;
    }

    /// <summary>
    /// With no tenantId, domains of every tenant are returned together, ordered by name. With a
    /// tenantId, only that tenant's domains are returned.
    /// </summary>
    public async Task<IReadOnlyList<MailDomain>> ListDomainsAsync(Guid? tenantId = null,
        CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        if (tenantId.HasValue)
        {
            cmd.CommandText = "SELECT * FROM dbo.domains WHERE tenant_id = @tid ORDER BY name";
            cmd.Parameters.AddWithValue("@tid", tenantId.Value);
        }
        else
        {
            cmd.CommandText = "SELECT * FROM dbo.domains ORDER BY name";
        }
        var list = new List<MailDomain>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadDomain(r));
        return list;
    }

    public async Task DeleteDomainAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        // BeginTransactionAsync returns a DbTransaction, so it is cast to SqlTransaction. Each
        // command below must have Transaction set, because SqlClient rejects commands on a
        // connection with a pending local transaction that do not join it.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        // Detach principals from this domain before deleting the domain row.
        await using (var clearCmd = conn.CreateCommand())
        {
            clearCmd.Transaction = tx;
            // Principal rows are kept; only their domain_id is cleared, so none still points at
            // the domain id being removed.
            clearCmd.CommandText = "UPDATE dbo.principals SET domain_id = NULL WHERE domain_id = @id";
            clearCmd.Parameters.AddWithValue("@id", id);
            await clearCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        await using (var clearCmd = conn.CreateCommand())
        {
            clearCmd.Transaction = tx;
            // Deleting an id that does not exist affects zero rows and is not treated as an error;
            // the transaction still commits.
            clearCmd.CommandText = "DELETE FROM dbo.domains WHERE id = @id";
            clearCmd.Parameters.AddWithValue("@id", id);
            await clearCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        // The commit runs only after both statements succeed. If either throws, the transaction is
        // disposed without a commit and rolls back, so principals are never left detached while
        // the domain row still exists.
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Columns are read by name. The NULL fallbacks for signing mode, selectors and MTA-STS fields
    /// mirror the defaults UpsertDomainAsync writes, so a row saved before those columns were
    /// filled still yields usable values.
    /// </summary>
    private static MailDomain ReadDomain(SqlDataReader r) => new()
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
        CreatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("created_at_utc")),
    };
}
