/*
 * Persists tenants and the database schema in one SQLite file inside the configured data
 * directory, and is the core part of a partial class whose other parts add the remaining stores
 * and helpers. The constructor resolves the file path, connection string and a shared write lock
 * from SqliteConnectionManager. Every method opens its own short-lived connection through
 * OpenAsync. Writes (schema setup and tenant upsert) hold the write lock for their whole run,
 * while the tenant reads in this part do not take it. InitializeSchemaAsync creates any missing
 * tables and indexes, then brings older databases up to the current column set and index shape.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Sqlite;

/// <summary>
/// SQLite file-based implementation of <see cref="IMailStore"/>.
/// </summary>
public sealed partial class SqliteMailStore : IMailStore, ISmtpQueueRetentionStore
{
    /// <summary>
    /// Absolute, normalized path of the database file; it is also the key used to fetch the write
    /// lock and to open connections.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// Built once from _dbPath and reused by every OpenAsync call.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Comes from SqliteConnectionManager.GetWriteLock for this path rather than being created
    /// here, so each write in this class waits on it and always releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _writeLock;

    public StorageProviderType ProviderType => StorageProviderType.Sqlite;

    /// <summary>
    /// The order of steps matters: the directory must exist before the migrator runs, and the
    /// migrator runs before the path, connection string and lock are derived, so no connection is
    /// opened here.
    /// </summary>
    public SqliteMailStore(IOptions<StorageOptions> options)
    {
        // A zero or negative SqliteCacheSizeKb leaves the manager's current default untouched.
        // Because DefaultCacheSizeKb is static, a positive value applies to the whole process, not
        // just this instance.
        if (options.Value.SqliteCacheSizeKb > 0)
        {
            SqliteConnectionManager.DefaultCacheSizeKb = options.Value.SqliteCacheSizeKb;
        }
        // A relative DataDirectory is resolved against the process's current directory, so "data"
        // becomes an absolute path under wherever the host was started.
        var dataDir = Path.GetFullPath(options.Value.DataDirectory);
        // Creates any missing parent folders and does nothing if the directory already exists.
        Directory.CreateDirectory(dataDir);
        LegacySqliteDatabaseMigrator.MigrateIfNeeded(dataDir);
        // The file name is fixed; only the directory is configurable.
        _dbPath = SqliteConnectionManager.NormalizePath(Path.Combine(dataDir, "evribex.db"));
        _connectionString = SqliteConnectionManager.BuildConnectionString(_dbPath);
        _writeLock = SqliteConnectionManager.GetWriteLock(_dbPath);
    }

    /// <summary>
    /// Each call yields a new connection that the caller disposes with await using, so no
    /// connection is shared between calls.
    /// </summary>
    private Task<SqliteConnection> OpenAsync(CancellationToken ct) =>
        SqliteConnectionManager.OpenAsync(_dbPath, _connectionString, ct);

    /// <summary>
    /// Safe to run on every start: each CREATE statement uses IF NOT EXISTS, and the two follow-up
    /// steps change only what is missing or has the old shape. The write lock keeps schema changes
    /// from overlapping with upserts that go through this class.
    /// </summary>
    public async Task InitializeSchemaAsync(CancellationToken cancellationToken = default)
    {
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // One connection serves the whole batch and both migration steps, so they run in order
            // on the same connection.
            await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // On an existing database, CREATE TABLE IF NOT EXISTS leaves older tables as they are,
            // so columns added later to domains and the partial form of idx_smtp_queue_ready only
            // appear through the two steps after this batch. The batch also drops
            // idx_messages_mailbox_date before creating idx_messages_mailbox_date_uid.
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS tenants (
    id TEXT PRIMARY KEY,
    slug TEXT NOT NULL UNIQUE COLLATE NOCASE,
    name TEXT NOT NULL,
    is_active INTEGER NOT NULL,
    max_domains INTEGER NOT NULL,
    max_principals INTEGER NOT NULL,
    quota_bytes INTEGER NOT NULL,
    branding_logo_url TEXT NULL,
    branding_primary_color TEXT NULL,
    default_lock_mode INTEGER NOT NULL,
    default_retention_days INTEGER NOT NULL,
    outbound_daily_limit INTEGER NOT NULL,
    created_at_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS domains (
    id TEXT PRIMARY KEY,
    tenant_id TEXT NOT NULL REFERENCES tenants(id) ON DELETE CASCADE,
    name TEXT NOT NULL UNIQUE COLLATE NOCASE,
    primary_domain_id TEXT NULL,
    is_active INTEGER NOT NULL,
    postmaster_address TEXT NULL,
    catch_all_principal_id TEXT NULL,
    use_plus_addressing INTEGER NOT NULL,
    plus_addressing_char TEXT NOT NULL,
    max_message_size_bytes INTEGER NOT NULL,
    quota_bytes INTEGER NOT NULL,
    max_accounts INTEGER NOT NULL,
    outbound_daily_limit INTEGER NOT NULL,
    outbound_hourly_limit INTEGER NOT NULL,
    is_bulk_exempt INTEGER NOT NULL,
    dkim_selector TEXT NOT NULL,
    dkim_algorithm TEXT NOT NULL,
    dkim_private_key_pem TEXT NULL,
    dkim_signing_mode TEXT NOT NULL DEFAULT '',
    dkim_rsa_selector TEXT NOT NULL DEFAULT 's2026',
    dkim_rsa_private_key_pem TEXT NULL,
    dkim_ed25519_selector TEXT NOT NULL DEFAULT 'ed2026',
    dkim_ed25519_private_key_pem TEXT NULL,
    bimi_enabled INTEGER NOT NULL DEFAULT 0,
    bimi_selector TEXT NOT NULL DEFAULT 'default',
    bimi_logo_url TEXT NULL,
    bimi_authority_url TEXT NULL,
    bimi_hosted_svg TEXT NULL,
    bimi_hosted_vmc_pem TEXT NULL,
    retention_lock_mode INTEGER NOT NULL,
    retention_days INTEGER NOT NULL,
    mta_sts_mode TEXT NOT NULL DEFAULT '',
    mta_sts_max_age_seconds INTEGER NOT NULL DEFAULT 0,
    mta_sts_mx_hosts TEXT NOT NULL DEFAULT '',
    created_at_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_domains_tenant ON domains(tenant_id);

CREATE TABLE IF NOT EXISTS principals (
    id TEXT PRIMARY KEY,
    tenant_id TEXT NOT NULL REFERENCES tenants(id) ON DELETE CASCADE,
    domain_id TEXT NULL REFERENCES domains(id) ON DELETE SET NULL,
    type INTEGER NOT NULL,
    role INTEGER NOT NULL,
    name TEXT NOT NULL UNIQUE COLLATE NOCASE,
    display_name TEXT NOT NULL,
    password_phc TEXT NULL,
    totp_secret TEXT NULL,
    is_active INTEGER NOT NULL,
    quota_bytes INTEGER NOT NULL,
    used_bytes INTEGER NOT NULL,
    outbound_daily_limit INTEGER NOT NULL,
    is_bulk_exempt INTEGER NOT NULL,
    forward_address TEXT NULL,
    forward_keep_original INTEGER NOT NULL,
    vacation_enabled INTEGER NOT NULL,
    vacation_subject TEXT NOT NULL,
    vacation_body TEXT NOT NULL,
    vacation_starts_at_utc TEXT NULL,
    vacation_expires_at_utc TEXT NULL,
    signature_html TEXT NOT NULL DEFAULT '',
    signature_text TEXT NOT NULL DEFAULT '',
    list_mode INTEGER NOT NULL,
    list_specific_sender TEXT NULL,
    public_encryption_key_pem TEXT NULL,
    last_logon_at_utc TEXT NULL,
    deleted_at_utc TEXT NULL,
    created_at_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_principals_tenant ON principals(tenant_id);
CREATE INDEX IF NOT EXISTS idx_principals_domain ON principals(domain_id);

CREATE TABLE IF NOT EXISTS principal_addresses (
    address TEXT PRIMARY KEY COLLATE NOCASE,
    principal_id TEXT NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
    tenant_id TEXT NOT NULL,
    is_primary INTEGER NOT NULL,
    is_masked INTEGER NOT NULL,
    description TEXT NOT NULL,
    is_enabled INTEGER NOT NULL,
    created_at_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_principal_addresses_pid ON principal_addresses(principal_id);

CREATE TABLE IF NOT EXISTS app_passwords (
    id TEXT PRIMARY KEY,
    principal_id TEXT NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
    label TEXT NOT NULL,
    token_hash_hex TEXT NOT NULL,
    allowed_cidrs_json TEXT NOT NULL,
    expires_at_utc TEXT NULL,
    last_used_at_utc TEXT NULL,
    created_at_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_app_passwords_pid ON app_passwords(principal_id);

CREATE TABLE IF NOT EXISTS mailboxes (
    id TEXT PRIMARY KEY,
    principal_id TEXT NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
    parent_id TEXT NULL,
    name TEXT NOT NULL,
    special_use INTEGER NOT NULL,
    is_subscribed INTEGER NOT NULL,
    uid_validity INTEGER NOT NULL,
    uid_next INTEGER NOT NULL,
    highest_mod_seq INTEGER NOT NULL,
    message_count INTEGER NOT NULL,
    unseen_count INTEGER NOT NULL,
    total_bytes INTEGER NOT NULL,
    acl_json TEXT NOT NULL,
    metadata_json TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    UNIQUE(principal_id, parent_id, name)
);
CREATE INDEX IF NOT EXISTS idx_mailboxes_pid ON mailboxes(principal_id);

CREATE TABLE IF NOT EXISTS blobs (
    sha256_hex TEXT PRIMARY KEY,
    md5_base64 TEXT NOT NULL,
    size_raw_bytes INTEGER NOT NULL,
    size_stored_bytes INTEGER NOT NULL,
    compression INTEGER NOT NULL,
    backend INTEGER NOT NULL,
    lock_mode INTEGER NOT NULL,
    legal_hold INTEGER NOT NULL,
    retain_until_utc TEXT NULL,
    ref_count INTEGER NOT NULL,
    created_at_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS attachment_ocr_cache (
    attachment_sha256_hex TEXT PRIMARY KEY,
    extracted_text TEXT NOT NULL,
    created_at_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS messages (
    id TEXT PRIMARY KEY,
    principal_id TEXT NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
    mailbox_id TEXT NOT NULL REFERENCES mailboxes(id) ON DELETE CASCADE,
    uid INTEGER NOT NULL,
    mod_seq INTEGER NOT NULL,
    blob_sha256_hex TEXT NOT NULL,
    size_bytes INTEGER NOT NULL,
    internal_date_utc TEXT NOT NULL,
    flags INTEGER NOT NULL,
    keywords_json TEXT NOT NULL,
    from_address TEXT NOT NULL,
    to_addresses TEXT NOT NULL,
    cc_addresses TEXT NOT NULL,
    subject TEXT NOT NULL,
    message_id_header TEXT NOT NULL,
    has_attachments INTEGER NOT NULL,
    ocr_status INTEGER NOT NULL,
    spam_score REAL NOT NULL,
    retain_until_utc TEXT NULL,
    integrity_chain_hash_hex TEXT NULL,
    deleted_at_utc TEXT NULL,
    created_at_utc TEXT NOT NULL,
    UNIQUE(mailbox_id, uid)
);
CREATE INDEX IF NOT EXISTS idx_messages_mailbox ON messages(mailbox_id, deleted_at_utc, uid);
CREATE INDEX IF NOT EXISTS idx_messages_mailbox_active_uid ON messages(mailbox_id, deleted_at_utc, uid, flags, size_bytes);
CREATE INDEX IF NOT EXISTS idx_messages_principal_modseq ON messages(principal_id, mod_seq);
DROP INDEX IF EXISTS idx_messages_mailbox_date;
CREATE INDEX IF NOT EXISTS idx_messages_mailbox_date_uid ON messages(mailbox_id, deleted_at_utc, internal_date_utc, uid);
CREATE INDEX IF NOT EXISTS idx_messages_mailbox_size ON messages(mailbox_id, deleted_at_utc, size_bytes);

CREATE TABLE IF NOT EXISTS smtp_queue (
    id TEXT PRIMARY KEY,
    tenant_id TEXT NULL,
    priority INTEGER NOT NULL,
    status INTEGER NOT NULL,
    sender_address TEXT NOT NULL,
    blob_sha256_hex TEXT NOT NULL,
    size_bytes INTEGER NOT NULL,
    attempts INTEGER NOT NULL,
    next_attempt_at_utc TEXT NOT NULL,
    locked_until_utc TEXT NULL,
    last_error TEXT NULL,
    created_at_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_smtp_queue_ready ON smtp_queue(priority DESC, next_attempt_at_utc ASC) WHERE status IN (0, 2);
CREATE INDEX IF NOT EXISTS idx_smtp_queue_terminal_age ON smtp_queue(created_at_utc) WHERE status IN (3, 4, 5);

CREATE TABLE IF NOT EXISTS smtp_queue_recipients (
    id TEXT PRIMARY KEY,
    queue_item_id TEXT NOT NULL REFERENCES smtp_queue(id) ON DELETE CASCADE,
    recipient_address TEXT NOT NULL,
    original_address TEXT NOT NULL,
    status INTEGER NOT NULL,
    remote_response TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_smtp_queue_rcpts ON smtp_queue_recipients(queue_item_id);

CREATE TABLE IF NOT EXISTS security_rules (
    id TEXT PRIMARY KEY,
    priority INTEGER NOT NULL,
    name TEXT NOT NULL,
    cidr_network TEXT NOT NULL,
    action INTEGER NOT NULL,
    permissions INTEGER NOT NULL,
    is_auto_ban INTEGER NOT NULL,
    comment TEXT NOT NULL,
    expires_at_utc TEXT NULL,
    created_at_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS outbound_daily_stats (
    stat_date TEXT NOT NULL,
    scope_key TEXT NOT NULL COLLATE NOCASE,
    recipient_count INTEGER NOT NULL,
    alert_flag TEXT NOT NULL,
    is_exempt INTEGER NOT NULL,
    PRIMARY KEY (stat_date, scope_key)
);

CREATE TABLE IF NOT EXISTS passkey_credentials (
    id TEXT PRIMARY KEY,
    principal_id TEXT NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
    credential_id_b64url TEXT NOT NULL UNIQUE,
    public_key_cose_b64 TEXT NOT NULL,
    sign_count INTEGER NOT NULL,
    label TEXT NOT NULL,
    transports_json TEXT NOT NULL,
    last_used_at_utc TEXT NULL,
    created_at_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_passkeys_pid ON passkey_credentials(principal_id);

CREATE TABLE IF NOT EXISTS sieve_scripts (
    id TEXT PRIMARY KEY,
    principal_id TEXT NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
    name TEXT NOT NULL COLLATE NOCASE,
    visual_rules_json TEXT NOT NULL,
    sieve_source TEXT NOT NULL,
    is_active INTEGER NOT NULL,
    updated_at_utc TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    UNIQUE(principal_id, name)
);
CREATE INDEX IF NOT EXISTS idx_sieve_pid ON sieve_scripts(principal_id, is_active);

CREATE TABLE IF NOT EXISTS tls_certificates (
    domain_name TEXT PRIMARY KEY COLLATE NOCASE,
    sans_json TEXT NOT NULL,
    cert_pem_chain TEXT NOT NULL,
    private_key_pem TEXT NOT NULL,
    issuer TEXT NOT NULL,
    not_before_utc TEXT NOT NULL,
    not_after_utc TEXT NOT NULL,
    is_auto_acme INTEGER NOT NULL,
    updated_at_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS dav_collections (
    id TEXT PRIMARY KEY,
    principal_id TEXT NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
    kind INTEGER NOT NULL,
    slug TEXT NOT NULL COLLATE NOCASE,
    display_name TEXT NOT NULL,
    description TEXT NOT NULL,
    color TEXT NOT NULL,
    sync_seq INTEGER NOT NULL,
    updated_at_utc TEXT NOT NULL,
    UNIQUE(principal_id, kind, slug)
);
CREATE INDEX IF NOT EXISTS idx_dav_collections_pid ON dav_collections(principal_id, kind);

CREATE TABLE IF NOT EXISTS dav_items (
    id TEXT PRIMARY KEY,
    collection_id TEXT NOT NULL REFERENCES dav_collections(id) ON DELETE CASCADE,
    principal_id TEXT NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
    href_name TEXT NOT NULL COLLATE NOCASE,
    uid TEXT NOT NULL,
    etag TEXT NOT NULL,
    content_type TEXT NOT NULL,
    raw_data TEXT NOT NULL,
    summary TEXT NOT NULL,
    secondary_text TEXT NOT NULL,
    start_utc TEXT NULL,
    end_utc TEXT NULL,
    deleted_at_utc TEXT NULL,
    sync_seq INTEGER NOT NULL,
    updated_at_utc TEXT NOT NULL,
    UNIQUE(collection_id, href_name)
);
CREATE INDEX IF NOT EXISTS idx_dav_items_col ON dav_items(collection_id, deleted_at_utc, sync_seq);
CREATE INDEX IF NOT EXISTS idx_dav_items_collection_sync ON dav_items(collection_id, sync_seq);
CREATE INDEX IF NOT EXISTS idx_dav_items_end ON dav_items(end_utc) WHERE deleted_at_utc IS NULL;
CREATE INDEX IF NOT EXISTS idx_dav_items_tombstones ON dav_items(deleted_at_utc) WHERE deleted_at_utc IS NOT NULL;

CREATE TABLE IF NOT EXISTS principal_members (
    list_principal_id TEXT NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
    member_address TEXT NOT NULL COLLATE NOCASE,
    PRIMARY KEY (list_principal_id, member_address)
);

CREATE TABLE IF NOT EXISTS message_delivery_log (
    id TEXT PRIMARY KEY,
    principal_id TEXT NOT NULL,
    mailbox_id TEXT NOT NULL,
    message_id TEXT NOT NULL,
    smtp_transaction_id TEXT NULL,
    smtp_session_id TEXT NULL,
    event_type INTEGER NOT NULL,
    client_ip TEXT NULL,
    mailbox_folder_name TEXT NULL,
    event_metadata_json TEXT NOT NULL,
    created_at_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_message_delivery_log_message ON message_delivery_log(message_id, created_at_utc);

CREATE TABLE IF NOT EXISTS message_technical_evidence (
    message_id TEXT PRIMARY KEY,
    principal_id TEXT NOT NULL,
    protected_evidence_json TEXT NOT NULL,
    calculated_technical_risk INTEGER NOT NULL,
    created_at_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS message_authentication_state (
    message_id TEXT PRIMARY KEY,
    principal_id TEXT NOT NULL,
    signature_valid INTEGER NOT NULL,
    is_signed INTEGER NOT NULL,
    signer_unknown INTEGER NOT NULL,
    updated_at_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS store_secrets (
    name TEXT PRIMARY KEY,
    value BLOB NOT NULL
);";

            // Microsoft.Data.Sqlite runs each statement in the batch in turn, so every table
            // exists before the migration steps below read their definitions.
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await EnsureDomainColumnsMigratedAsync(conn, cancellationToken).ConfigureAwait(false);
            // Runs after the batch has created idx_smtp_queue_ready when it was missing, so on a
            // fresh database the probe finds the partial definition and leaves it alone.
            await EnsureSmtpQueueIndexesMigratedAsync(conn, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so a failed DDL statement or a cancellation does not leave
            // later writers waiting forever.
            _writeLock.Release();
        }
    }

    /// <summary>
    /// The check is textual: any stored index SQL containing WHERE, in any letter case, counts as
    /// already partial.
    /// </summary>
    private static async Task EnsureSmtpQueueIndexesMigratedAsync(SqliteConnection conn, CancellationToken ct)
    {
        // Older databases may carry a non-partial `idx_smtp_queue_ready` covering
        // every row in the queue. The ready-row queries only look at statuses 0
        // and 2, so the index is rebuilt as a partial one.
        //
        // Detect the un-migrated shape by inspecting sqlite_master's stored index
        // SQL for a WHERE clause.
        string? existingDef = null;
        await using (var probe = conn.CreateCommand())
        {
            probe.CommandText =
                "SELECT sql FROM sqlite_master WHERE type = 'index' AND name = 'idx_smtp_queue_ready';";
            // ExecuteScalarAsync returns null when no index of that name exists, so existingDef
            // stays null and nothing is rebuilt.
            object? v = await probe.ExecuteScalarAsync(ct).ConfigureAwait(false);
            existingDef = v as string;
        }

        // Example: a stored definition ending in "ON smtp_queue(priority DESC, next_attempt_at_utc
        // ASC)" has no WHERE and is rebuilt; the definition created by the batch above contains
        // WHERE and is skipped.
        if (existingDef is not null && !existingDef.Contains("WHERE", StringComparison.OrdinalIgnoreCase))
        {
            await using var rebuild = conn.CreateCommand();
            // Both statements go in one command. The DROP must come first, because otherwise
            // CREATE INDEX IF NOT EXISTS would see the old index and keep it.
            rebuild.CommandText =
                "DROP INDEX IF EXISTS idx_smtp_queue_ready;\r\n" +
                "CREATE INDEX IF NOT EXISTS idx_smtp_queue_ready ON smtp_queue(priority DESC, next_attempt_at_utc ASC) WHERE status IN (0, 2);";
            await rebuild.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only missing columns are added, which makes this step a no-op on a fresh database and on any
    /// database that already has every column listed.
    /// </summary>
    private static async Task EnsureDomainColumnsMigratedAsync(SqliteConnection conn, CancellationToken ct)
    {
        // Inspect the existing column set so we only ALTER TABLE on truly
        // missing columns. SQLite has no `ADD COLUMN IF NOT EXISTS`; this keeps
        // the migration idempotent across restarts AND correct on a fresh DB
        // (where the CREATE TABLE above already includes the columns and not
        // re-running the ALTER is what avoids the "duplicate column" error).
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var probe = conn.CreateCommand())
        {
            probe.CommandText = "PRAGMA table_info(domains);";
            await using var r = await probe.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // The ordinal is looked up once and reused for every row.
            int ordIdx = r.GetOrdinal("name");
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                // The set ignores case, matching SQLite's case-insensitive column names, so a
                // column stored as DKIM_SIGNING_MODE still counts as present.
                existing.Add(r.GetString(ordIdx));
            }
        }

        // (column name, ALTER DDL) — keep in step with the CREATE TABLE schema above.
        (string Name, string Ddl)[] pending = new[]
        {
            ("dkim_signing_mode",         "ALTER TABLE domains ADD COLUMN dkim_signing_mode TEXT NOT NULL DEFAULT '';"),
            ("dkim_rsa_selector",         "ALTER TABLE domains ADD COLUMN dkim_rsa_selector TEXT NOT NULL DEFAULT 's2026';"),
            ("dkim_rsa_private_key_pem",  "ALTER TABLE domains ADD COLUMN dkim_rsa_private_key_pem TEXT NULL;"),
            ("dkim_ed25519_selector",         "ALTER TABLE domains ADD COLUMN dkim_ed25519_selector TEXT NOT NULL DEFAULT 'ed2026';"),
            ("dkim_ed25519_private_key_pem",  "ALTER TABLE domains ADD COLUMN dkim_ed25519_private_key_pem TEXT NULL;"),
            ("bimi_enabled",              $"ALTER TABLE domains ADD COLUMN bimi_enabled INTEGER NOT NULL DEFAULT 0;"),
            ("bimi_selector",             $"ALTER TABLE domains ADD COLUMN bimi_selector TEXT NOT NULL DEFAULT 'default';"),
            ("bimi_logo_url",             "ALTER TABLE domains ADD COLUMN bimi_logo_url TEXT NULL;"),
            ("bimi_authority_url",        "ALTER TABLE domains ADD COLUMN bimi_authority_url TEXT NULL;"),
            ("bimi_hosted_svg",           "ALTER TABLE domains ADD COLUMN bimi_hosted_svg TEXT NULL;"),
            ("bimi_hosted_vmc_pem",       "ALTER TABLE domains ADD COLUMN bimi_hosted_vmc_pem TEXT NULL;"),
            ("mta_sts_mode",              "ALTER TABLE domains ADD COLUMN mta_sts_mode TEXT NOT NULL DEFAULT '';"),
            ("mta_sts_max_age_seconds",   "ALTER TABLE domains ADD COLUMN mta_sts_max_age_seconds INTEGER NOT NULL DEFAULT 0;"),
            ("mta_sts_mx_hosts",          "ALTER TABLE domains ADD COLUMN mta_sts_mx_hosts TEXT NOT NULL DEFAULT '';")
        };

        // Columns are added in list order, one ALTER per command. On a rerun, any column added
        // earlier is skipped.
        foreach (var (name, ddl) in pending)
        {
            if (existing.Contains(name)) continue;
            await using var alter = conn.CreateCommand();
            // SQLite only allows ADD COLUMN with NOT NULL when a non-null default is given. That
            // is why every NOT NULL entry in the list carries a DEFAULT, which also fills existing
            // rows.
            alter.CommandText = ddl;
            await alter.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    // ==================== TENANTS ====================

    public async Task UpsertTenantAsync(Tenant tenant, CancellationToken ct = default)
    {
        // Same lock as schema setup, so an upsert cannot run in the middle of
        // InitializeSchemaAsync through this class.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // The conflict target is id only. A new id whose slug matches another tenant's slug in
            // any letter case breaks the NOCASE unique constraint and raises an error instead of
            // updating. created_at_utc is left out of the update list, so an existing tenant keeps
            // its first creation time.
            cmd.CommandText = @"INSERT INTO tenants (id, slug, name, is_active, max_domains, max_principals, quota_bytes, branding_logo_url, branding_primary_color, default_lock_mode, default_retention_days, outbound_daily_limit, created_at_utc)
VALUES ($id, $slug, $name, $active, $maxd, $maxp, $quota, $logo, $color, $lock, $ret, $outlimit, $created)
ON CONFLICT(id) DO UPDATE SET
    slug = excluded.slug, name = excluded.name, is_active = excluded.is_active,
    max_domains = excluded.max_domains, max_principals = excluded.max_principals,
    quota_bytes = excluded.quota_bytes, branding_logo_url = excluded.branding_logo_url,
    branding_primary_color = excluded.branding_primary_color,
    default_lock_mode = excluded.default_lock_mode, default_retention_days = excluded.default_retention_days,
    outbound_daily_limit = excluded.outbound_daily_limit;";
            // The Guid is stored as text in its default hyphenated lowercase form.
            // GetTenantByIdAsync formats ids the same way, and the id column compares
            // case-sensitively, so this shared format is what lets lookups match.
            cmd.Parameters.AddWithValue("$id", tenant.Id.ToString());
            cmd.Parameters.AddWithValue("$slug", tenant.Slug);
            cmd.Parameters.AddWithValue("$name", tenant.Name);
            // Booleans are stored as integers and read back as nonzero equals true in ReadTenant.
            cmd.Parameters.AddWithValue("$active", BoolToInt(tenant.IsActive));
            cmd.Parameters.AddWithValue("$maxd", tenant.MaxDomains);
            cmd.Parameters.AddWithValue("$maxp", tenant.MaxPrincipals);
            cmd.Parameters.AddWithValue("$quota", tenant.QuotaBytes);
            // DbNullIfNull is used for the two columns declared NULL in the schema.
            cmd.Parameters.AddWithValue("$logo", DbNullIfNull(tenant.BrandingLogoUrl));
            cmd.Parameters.AddWithValue("$color", DbNullIfNull(tenant.BrandingPrimaryColor));
            // The enum is stored by its integer value, so changing the values in BlobLockMode
            // would change the meaning of rows already saved.
            cmd.Parameters.AddWithValue("$lock", (int)tenant.DefaultLockMode);
            cmd.Parameters.AddWithValue("$ret", tenant.DefaultRetentionDays);
            cmd.Parameters.AddWithValue("$outlimit", tenant.OutboundDailyLimit);
            // Written only on the insert path; see the update list above.
            cmd.Parameters.AddWithValue("$created", Iso(tenant.CreatedAtUtc));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<Tenant?> GetTenantByIdAsync(Guid id, CancellationToken ct = default)
    {
        // The primary key on id means at most one row can match.
        return await QuerySingleTenantAsync("SELECT * FROM tenants WHERE id = $val", id.ToString(), ct).ConfigureAwait(false);
    }

    public async Task<Tenant?> GetTenantBySlugAsync(string slug, CancellationToken ct = default)
    {
        // The slug column is declared COLLATE NOCASE, and SQLite uses that collation for this
        // comparison, so "Acme" finds a tenant stored as "acme".
        return await QuerySingleTenantAsync("SELECT * FROM tenants WHERE slug = $val", slug, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads without the write lock. An empty table gives an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<Tenant>> ListTenantsAsync(CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The name column uses the default binary collation, so uppercase names sort before
        // lowercase ones: "Zeta" comes before "alpha".
        cmd.CommandText = "SELECT * FROM tenants ORDER BY name";
        var list = new List<Tenant>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadTenant(r));
        return list;
    }

    /// <summary>
    /// Callers pass fixed SQL that refers to $val, and only the value comes in as a parameter. Only
    /// the first row is read; no row means null.
    /// </summary>
    private async Task<Tenant?> QuerySingleTenantAsync(string sql, string paramVal, CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$val", paramVal);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadTenant(r) : null;
    }

    /// <summary>
    /// Columns are looked up by name rather than position, so the column order from SELECT * does
    /// not matter. A stored id that is not a valid Guid makes Guid.Parse throw.
    /// </summary>
    private static Tenant ReadTenant(SqliteDataReader r) => new()
    {
        Id = Guid.Parse(r.GetString(r.GetOrdinal("id"))),
        Slug = r.GetString(r.GetOrdinal("slug")),
        Name = r.GetString(r.GetOrdinal("name")),
        IsActive = r.GetInt32(r.GetOrdinal("is_active")) != 0,
        MaxDomains = r.GetInt32(r.GetOrdinal("max_domains")),
        MaxPrincipals = r.GetInt32(r.GetOrdinal("max_principals")),
        QuotaBytes = r.GetInt64(r.GetOrdinal("quota_bytes")),
        BrandingLogoUrl = GetNullableString(r, "branding_logo_url"),
        BrandingPrimaryColor = GetNullableString(r, "branding_primary_color"),
        DefaultLockMode = (BlobLockMode)r.GetInt32(r.GetOrdinal("default_lock_mode")),
        DefaultRetentionDays = r.GetInt32(r.GetOrdinal("default_retention_days")),
        OutboundDailyLimit = r.GetInt32(r.GetOrdinal("outbound_daily_limit")),
        CreatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("created_at_utc")))
    };
}
