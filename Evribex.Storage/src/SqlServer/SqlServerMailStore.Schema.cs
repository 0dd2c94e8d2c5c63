/*
 * Prepares the mail store database at startup in three steps: provisioning the database where the
 * role allows it, a best-effort attempt at read-committed snapshot whose outcome lands in
 * SnapshotIsolation, and a single DDL batch. Step order matters, because the batch needs the
 * database to exist and snapshot setup uses a connection of its own.
 */
using Microsoft.Data.SqlClient;

namespace Evribex.Storage.SqlServer;

public sealed partial class SqlServerMailStore : Evribex.Core.Abstractions.IMailStore, ISmtpQueueRetentionStore
{
    /// <summary>
    /// Runs on every startup and is meant to be rerunnable: each CREATE TABLE, CREATE INDEX and
    /// ALTER is guarded by OBJECT_ID, sys.indexes or COL_LENGTH, so on an up-to-date database the
    /// schema batch changes nothing. Any schema change has to keep that property and be added as
    /// another guarded statement, never as a bare DDL line.
    /// </summary>
    public async Task InitializeSchemaAsync(CancellationToken ct = default)
    {
        // First provision the database itself, when the configured role is permitted to.
        await EnsureDatabaseExistsIfPermittedAsync(ct).ConfigureAwait(false);

        // Try to (re)assert READ_COMMITTED_SNAPSHOT on every startup — best-effort, never fatal:
        // a SqlException is recorded in the status instead of failing the startup.
        try
        {
            // Snapshot isolation is set up through its own connection string, not through the
            // connection opened below. A failure here therefore leaves that connection untouched.
            var snapshot = await SqlServerSnapshotIsolation.EnsureAsync(_connectionString, ct)
                .ConfigureAwait(false);
            // The status is assigned only after EnsureAsync returns, so a failed attempt never
            // leaves a partial result from it. The catch block records the failure instead.
            SnapshotIsolation = snapshot;
        }
        catch (SqlException ex)
        {
            // The failure status still names the database, taken from the connection string's
            // InitialCatalog, so the recorded status says which database the error refers to.
            var catalog = new SqlConnectionStringBuilder(_connectionString).InitialCatalog;
            // Only SqlException is turned into a status. Any other exception, including
            // cancellation through ct, propagates and stops the schema setup.
            SnapshotIsolation = new SqlServerSnapshotIsolation.Status(
                catalog, false, false, ex.Message);
        }

        // The connection is opened only after database provisioning, so on a first run the
        // database already exists when tables are created in it.
        await using SqlConnection conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        // Besides creating missing tables, the batch upgrades older databases. COL_LENGTH-guarded
        // ALTERs add domain columns that newer CREATE TABLE statements already include, with a
        // default so existing rows satisfy NOT NULL. An unfiltered idx_smtp_queue_ready is dropped
        // and rebuilt filtered to status 0 and 2. idx_messages_mailbox_date is dropped in favour
        // of idx_messages_mailbox_date_uid. Some owner columns, such as messages.principal_id and
        // dav_items.principal_id, carry no foreign key.
        await using SqlCommand cmd = conn.CreateCommand();
        // CommandTimeout is in seconds. 120 replaces the SqlClient default of 30, and it applies
        // to the whole batch below, not to each statement.
        cmd.CommandTimeout = 120; // the IF COL_LENGTH migrations below may be slow on a first upgrade
        // Order in this batch matters. Referenced tables come first (tenants before domains and
        // principals, principals before mailboxes, mailboxes before messages, smtp_queue before
        // its recipients, dav_collections before dav_items), and an index is only created after
        // its table exists. No transaction wraps the batch, so if one statement fails the earlier
        // ones stay applied. Because every step is guarded, the next startup picks up where the
        // failure stopped.
        cmd.CommandText = @"IF OBJECT_ID(N'dbo.tenants', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.tenants (
        id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        slug NVARCHAR(128) NOT NULL UNIQUE,
        name NVARCHAR(255) NOT NULL,
        is_active BIT NOT NULL,
        max_domains INT NOT NULL,
        max_principals INT NOT NULL,
        quota_bytes BIGINT NOT NULL,
        branding_logo_url NVARCHAR(1024) NULL,
        branding_primary_color NVARCHAR(64) NULL,
        default_lock_mode INT NOT NULL,
        default_retention_days INT NOT NULL,
        outbound_daily_limit INT NOT NULL,
        created_at_utc DATETIMEOFFSET(7) NOT NULL
    );
END;

IF OBJECT_ID(N'dbo.domains', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.domains (
        id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        tenant_id UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.tenants(id) ON DELETE CASCADE,
        name NVARCHAR(255) NOT NULL UNIQUE,
        primary_domain_id UNIQUEIDENTIFIER NULL,
        is_active BIT NOT NULL,
        postmaster_address NVARCHAR(320) NULL,
        catch_all_principal_id UNIQUEIDENTIFIER NULL,
        use_plus_addressing BIT NOT NULL,
        plus_addressing_char NVARCHAR(4) NOT NULL,
        max_message_size_bytes BIGINT NOT NULL,
        quota_bytes BIGINT NOT NULL,
        max_accounts INT NOT NULL,
        outbound_daily_limit INT NOT NULL,
        outbound_hourly_limit INT NOT NULL,
        is_bulk_exempt BIT NOT NULL,
        dkim_selector NVARCHAR(128) NOT NULL,
        dkim_algorithm NVARCHAR(64) NOT NULL,
        dkim_private_key_pem NVARCHAR(MAX) NULL,
        dkim_signing_mode NVARCHAR(64) NOT NULL CONSTRAINT DF_domains_dkim_signing_mode DEFAULT(N''),
        dkim_rsa_selector NVARCHAR(128) NOT NULL CONSTRAINT DF_domains_dkim_rsa_selector DEFAULT(N's2026'),
        dkim_rsa_private_key_pem NVARCHAR(MAX) NULL,
        dkim_ed25519_selector NVARCHAR(128) NOT NULL CONSTRAINT DF_domains_dkim_ed25519_selector DEFAULT(N'ed2026'),
        dkim_ed25519_private_key_pem NVARCHAR(MAX) NULL,
        bimi_enabled BIT NOT NULL CONSTRAINT DF_domains_bimi_enabled DEFAULT(0),
        bimi_selector NVARCHAR(128) NOT NULL CONSTRAINT DF_domains_bimi_selector DEFAULT(N'default'),
        bimi_logo_url NVARCHAR(1024) NULL,
        bimi_authority_url NVARCHAR(1024) NULL,
        bimi_hosted_svg NVARCHAR(MAX) NULL,
        bimi_hosted_vmc_pem NVARCHAR(MAX) NULL,
        retention_lock_mode INT NOT NULL,
        retention_days INT NOT NULL,
        mta_sts_mode NVARCHAR(16) NOT NULL CONSTRAINT DF_domains_mta_sts_mode DEFAULT(N''),
        mta_sts_max_age_seconds INT NOT NULL CONSTRAINT DF_domains_mta_sts_max_age DEFAULT(0),
        mta_sts_mx_hosts NVARCHAR(MAX) NOT NULL CONSTRAINT DF_domains_mta_sts_mx_hosts DEFAULT(N''),
        created_at_utc DATETIMEOFFSET(7) NOT NULL
    );
    CREATE INDEX idx_domains_tenant ON dbo.domains(tenant_id);
END;

IF OBJECT_ID(N'dbo.principals', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.principals (
        id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        tenant_id UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.tenants(id) ON DELETE CASCADE,
        domain_id UNIQUEIDENTIFIER NULL,
        type INT NOT NULL,
        role INT NOT NULL,
        name NVARCHAR(320) NOT NULL UNIQUE,
        display_name NVARCHAR(255) NOT NULL,
        password_phc NVARCHAR(512) NULL,
        totp_secret NVARCHAR(256) NULL,
        is_active BIT NOT NULL,
        quota_bytes BIGINT NOT NULL,
        used_bytes BIGINT NOT NULL,
        outbound_daily_limit INT NOT NULL,
        is_bulk_exempt BIT NOT NULL,
        forward_address NVARCHAR(320) NULL,
        forward_keep_original BIT NOT NULL,
        vacation_enabled BIT NOT NULL,
        vacation_subject NVARCHAR(512) NOT NULL,
        vacation_body NVARCHAR(MAX) NOT NULL,
        vacation_starts_at_utc DATETIMEOFFSET(7) NULL,
        vacation_expires_at_utc DATETIMEOFFSET(7) NULL,
        signature_html NVARCHAR(MAX) NOT NULL CONSTRAINT DF_principals_sig_html DEFAULT N'',
        signature_text NVARCHAR(MAX) NOT NULL CONSTRAINT DF_principals_sig_text DEFAULT N'',
        list_mode INT NOT NULL,
        list_specific_sender NVARCHAR(320) NULL,
        public_encryption_key_pem NVARCHAR(MAX) NULL,
        last_logon_at_utc DATETIMEOFFSET(7) NULL,
        deleted_at_utc DATETIMEOFFSET(7) NULL,
        created_at_utc DATETIMEOFFSET(7) NOT NULL
    );
    CREATE INDEX idx_principals_tenant ON dbo.principals(tenant_id);
    CREATE INDEX idx_principals_domain ON dbo.principals(domain_id);
END;

IF OBJECT_ID(N'dbo.principal_addresses', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.principal_addresses (
        address NVARCHAR(320) NOT NULL PRIMARY KEY,
        principal_id UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.principals(id) ON DELETE CASCADE,
        tenant_id UNIQUEIDENTIFIER NOT NULL,
        is_primary BIT NOT NULL,
        is_masked BIT NOT NULL,
        description NVARCHAR(512) NOT NULL,
        is_enabled BIT NOT NULL,
        created_at_utc DATETIMEOFFSET(7) NOT NULL
    );
    CREATE INDEX idx_principal_addresses_pid ON dbo.principal_addresses(principal_id);
END;

IF OBJECT_ID(N'dbo.app_passwords', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.app_passwords (
        id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        principal_id UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.principals(id) ON DELETE CASCADE,
        label NVARCHAR(255) NOT NULL,
        token_hash_hex VARCHAR(128) NOT NULL,
        allowed_cidrs_json NVARCHAR(MAX) NOT NULL,
        expires_at_utc DATETIMEOFFSET(7) NULL,
        last_used_at_utc DATETIMEOFFSET(7) NULL,
        created_at_utc DATETIMEOFFSET(7) NOT NULL
    );
    CREATE INDEX idx_app_passwords_pid ON dbo.app_passwords(principal_id);
END;

IF OBJECT_ID(N'dbo.mailboxes', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.mailboxes (
        id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        principal_id UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.principals(id) ON DELETE CASCADE,
        parent_id UNIQUEIDENTIFIER NULL,
        name NVARCHAR(255) NOT NULL,
        special_use INT NOT NULL,
        is_subscribed BIT NOT NULL,
        uid_validity BIGINT NOT NULL,
        uid_next BIGINT NOT NULL,
        highest_mod_seq BIGINT NOT NULL,
        message_count INT NOT NULL,
        unseen_count INT NOT NULL,
        total_bytes BIGINT NOT NULL,
        acl_json NVARCHAR(MAX) NOT NULL,
        metadata_json NVARCHAR(MAX) NOT NULL,
        created_at_utc DATETIMEOFFSET(7) NOT NULL,
        CONSTRAINT UQ_mailboxes_scope UNIQUE (principal_id, parent_id, name)
    );
    CREATE INDEX idx_mailboxes_pid ON dbo.mailboxes(principal_id);
END;

IF OBJECT_ID(N'dbo.blobs', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.blobs (
        sha256_hex VARCHAR(64) NOT NULL PRIMARY KEY,
        md5_base64 VARCHAR(64) NOT NULL,
        size_raw_bytes BIGINT NOT NULL,
        size_stored_bytes BIGINT NOT NULL,
        compression INT NOT NULL,
        backend INT NOT NULL,
        lock_mode INT NOT NULL,
        legal_hold BIT NOT NULL,
        retain_until_utc DATETIMEOFFSET(7) NULL,
        ref_count INT NOT NULL,
        created_at_utc DATETIMEOFFSET(7) NOT NULL
    );
END;

IF OBJECT_ID(N'dbo.attachment_ocr_cache', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.attachment_ocr_cache (
        attachment_sha256_hex VARCHAR(64) NOT NULL PRIMARY KEY,
        extracted_text NVARCHAR(MAX) NOT NULL,
        created_at_utc DATETIMEOFFSET(7) NOT NULL
    );
END;

IF OBJECT_ID(N'dbo.messages', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.messages (
        id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        principal_id UNIQUEIDENTIFIER NOT NULL,
        mailbox_id UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.mailboxes(id) ON DELETE CASCADE,
        uid BIGINT NOT NULL,
        mod_seq BIGINT NOT NULL,
        blob_sha256_hex VARCHAR(64) NOT NULL,
        size_bytes BIGINT NOT NULL,
        internal_date_utc DATETIMEOFFSET(7) NOT NULL,
        flags INT NOT NULL,
        keywords_json NVARCHAR(MAX) NOT NULL,
        from_address NVARCHAR(512) NOT NULL,
        to_addresses NVARCHAR(MAX) NOT NULL,
        cc_addresses NVARCHAR(MAX) NOT NULL,
        subject NVARCHAR(1024) NOT NULL,
        message_id_header NVARCHAR(512) NOT NULL,
        has_attachments BIT NOT NULL,
        ocr_status INT NOT NULL,
        spam_score FLOAT NOT NULL,
        retain_until_utc DATETIMEOFFSET(7) NULL,
        integrity_chain_hash_hex VARCHAR(128) NULL,
        deleted_at_utc DATETIMEOFFSET(7) NULL,
        created_at_utc DATETIMEOFFSET(7) NOT NULL,
        CONSTRAINT UQ_messages_mailbox_uid UNIQUE (mailbox_id, uid)
    );
    CREATE INDEX idx_messages_mailbox ON dbo.messages(mailbox_id, deleted_at_utc, uid);
    CREATE INDEX idx_messages_principal_modseq ON dbo.messages(principal_id, mod_seq);
END;

IF OBJECT_ID(N'dbo.smtp_queue', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.smtp_queue (
        id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        tenant_id UNIQUEIDENTIFIER NULL,
        priority INT NOT NULL,
        status INT NOT NULL,
        sender_address NVARCHAR(320) NOT NULL,
        blob_sha256_hex VARCHAR(64) NOT NULL,
        size_bytes BIGINT NOT NULL,
        attempts INT NOT NULL,
        next_attempt_at_utc DATETIMEOFFSET(7) NOT NULL,
        locked_until_utc DATETIMEOFFSET(7) NULL,
        last_error NVARCHAR(MAX) NULL,
        created_at_utc DATETIMEOFFSET(7) NOT NULL
    );
    CREATE INDEX idx_smtp_queue_ready ON dbo.smtp_queue(priority DESC, next_attempt_at_utc ASC) INCLUDE (status, locked_until_utc) WHERE status IN (0, 2);
    CREATE INDEX idx_smtp_queue_terminal_age ON dbo.smtp_queue(created_at_utc) WHERE status IN (3, 4, 5);
END;

IF OBJECT_ID(N'dbo.smtp_queue_recipients', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.smtp_queue_recipients (
        id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        queue_item_id UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.smtp_queue(id) ON DELETE CASCADE,
        recipient_address NVARCHAR(320) NOT NULL,
        original_address NVARCHAR(320) NOT NULL,
        status INT NOT NULL,
        remote_response NVARCHAR(MAX) NULL
    );
    CREATE INDEX idx_smtp_queue_rcpts ON dbo.smtp_queue_recipients(queue_item_id);
END;

IF OBJECT_ID(N'dbo.security_rules', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.security_rules (
        id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        priority INT NOT NULL,
        name NVARCHAR(255) NOT NULL,
        cidr_network VARCHAR(64) NOT NULL,
        action INT NOT NULL,
        permissions INT NOT NULL,
        is_auto_ban BIT NOT NULL,
        comment NVARCHAR(1024) NOT NULL,
        expires_at_utc DATETIMEOFFSET(7) NULL,
        created_at_utc DATETIMEOFFSET(7) NOT NULL
    );
END;

IF OBJECT_ID(N'dbo.outbound_daily_stats', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.outbound_daily_stats (
        stat_date DATE NOT NULL,
        scope_key NVARCHAR(320) NOT NULL,
        recipient_count BIGINT NOT NULL,
        alert_flag NVARCHAR(32) NOT NULL,
        is_exempt BIT NOT NULL,
        PRIMARY KEY (stat_date, scope_key)
    );
END;

IF OBJECT_ID(N'dbo.passkey_credentials', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.passkey_credentials (
        id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        principal_id UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.principals(id) ON DELETE CASCADE,
        credential_id_b64url VARCHAR(512) NOT NULL UNIQUE,
        public_key_cose_b64 NVARCHAR(MAX) NOT NULL,
        sign_count BIGINT NOT NULL,
        label NVARCHAR(255) NOT NULL,
        transports_json NVARCHAR(MAX) NOT NULL,
        last_used_at_utc DATETIMEOFFSET(7) NULL,
        created_at_utc DATETIMEOFFSET(7) NOT NULL
    );
    CREATE INDEX idx_passkeys_pid ON dbo.passkey_credentials(principal_id);
END;

IF OBJECT_ID(N'dbo.sieve_scripts', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.sieve_scripts (
        id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        principal_id UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.principals(id) ON DELETE CASCADE,
        name NVARCHAR(160) NOT NULL,
        visual_rules_json NVARCHAR(MAX) NOT NULL,
        sieve_source NVARCHAR(MAX) NOT NULL,
        is_active BIT NOT NULL,
        updated_at_utc DATETIMEOFFSET(7) NOT NULL,
        created_at_utc DATETIMEOFFSET(7) NOT NULL,
        CONSTRAINT UQ_sieve_principal_name UNIQUE (principal_id, name)
    );
    CREATE INDEX idx_sieve_pid ON dbo.sieve_scripts(principal_id, is_active);
END;

IF OBJECT_ID(N'dbo.tls_certificates', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.tls_certificates (
        domain_name NVARCHAR(255) NOT NULL PRIMARY KEY,
        sans_json NVARCHAR(MAX) NOT NULL,
        cert_pem_chain NVARCHAR(MAX) NOT NULL,
        private_key_pem NVARCHAR(MAX) NOT NULL,
        issuer NVARCHAR(512) NOT NULL,
        not_before_utc DATETIMEOFFSET(7) NOT NULL,
        not_after_utc DATETIMEOFFSET(7) NOT NULL,
        is_auto_acme BIT NOT NULL,
        updated_at_utc DATETIMEOFFSET(7) NOT NULL
    );
END;

IF OBJECT_ID(N'dbo.dav_collections', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.dav_collections (
        id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        principal_id UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.principals(id) ON DELETE CASCADE,
        kind INT NOT NULL,
        slug NVARCHAR(160) NOT NULL,
        display_name NVARCHAR(255) NOT NULL,
        description NVARCHAR(1024) NOT NULL,
        color NVARCHAR(32) NOT NULL,
        sync_seq BIGINT NOT NULL,
        updated_at_utc DATETIMEOFFSET(7) NOT NULL,
        CONSTRAINT UQ_dav_collections_scope UNIQUE (principal_id, kind, slug)
    );
    CREATE INDEX idx_dav_collections_pid ON dbo.dav_collections(principal_id, kind);
END;

IF OBJECT_ID(N'dbo.dav_items', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.dav_items (
        id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        collection_id UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.dav_collections(id) ON DELETE CASCADE,
        principal_id UNIQUEIDENTIFIER NOT NULL,
        href_name NVARCHAR(255) NOT NULL,
        uid NVARCHAR(255) NOT NULL,
        etag NVARCHAR(128) NOT NULL,
        content_type NVARCHAR(128) NOT NULL,
        raw_data NVARCHAR(MAX) NOT NULL,
        summary NVARCHAR(1024) NOT NULL,
        secondary_text NVARCHAR(1024) NOT NULL,
        start_utc DATETIMEOFFSET(7) NULL,
        end_utc DATETIMEOFFSET(7) NULL,
        deleted_at_utc DATETIMEOFFSET(7) NULL,
        sync_seq BIGINT NOT NULL,
        updated_at_utc DATETIMEOFFSET(7) NOT NULL,
        CONSTRAINT UQ_dav_items_href UNIQUE (collection_id, href_name)
    );
    CREATE INDEX idx_dav_items_col ON dbo.dav_items(collection_id, deleted_at_utc, sync_seq);
END;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'idx_dav_items_collection_sync' AND object_id = OBJECT_ID(N'dbo.dav_items'))
    CREATE INDEX idx_dav_items_collection_sync ON dbo.dav_items(collection_id, sync_seq);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'idx_dav_items_end' AND object_id = OBJECT_ID(N'dbo.dav_items'))
    CREATE INDEX idx_dav_items_end ON dbo.dav_items(end_utc) INCLUDE (start_utc, collection_id) WHERE deleted_at_utc IS NULL;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'idx_dav_items_tombstones' AND object_id = OBJECT_ID(N'dbo.dav_items'))
    CREATE INDEX idx_dav_items_tombstones ON dbo.dav_items(deleted_at_utc) WHERE deleted_at_utc IS NOT NULL;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'idx_messages_mailbox_active_uid' AND object_id = OBJECT_ID(N'dbo.messages'))
    CREATE INDEX idx_messages_mailbox_active_uid ON dbo.messages(mailbox_id, deleted_at_utc, uid) INCLUDE (flags, size_bytes);
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'idx_messages_mailbox_date' AND object_id = OBJECT_ID(N'dbo.messages'))
    DROP INDEX idx_messages_mailbox_date ON dbo.messages;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'idx_messages_mailbox_date_uid' AND object_id = OBJECT_ID(N'dbo.messages'))
    CREATE INDEX idx_messages_mailbox_date_uid ON dbo.messages(mailbox_id, deleted_at_utc, internal_date_utc, uid);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'idx_messages_mailbox_size' AND object_id = OBJECT_ID(N'dbo.messages'))
    CREATE INDEX idx_messages_mailbox_size ON dbo.messages(mailbox_id, deleted_at_utc, size_bytes);

IF OBJECT_ID(N'dbo.principal_members', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.principal_members (
        list_principal_id UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.principals(id) ON DELETE CASCADE,
        member_address NVARCHAR(320) NOT NULL,
        PRIMARY KEY (list_principal_id, member_address)
    );
END;

IF OBJECT_ID(N'dbo.message_delivery_log', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.message_delivery_log (
        id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        principal_id UNIQUEIDENTIFIER NOT NULL,
        mailbox_id UNIQUEIDENTIFIER NOT NULL,
        message_id UNIQUEIDENTIFIER NOT NULL,
        smtp_transaction_id NVARCHAR(256) NULL,
        smtp_session_id NVARCHAR(256) NULL,
        event_type INT NOT NULL,
        client_ip NVARCHAR(64) NULL,
        mailbox_folder_name NVARCHAR(512) NULL,
        event_metadata_json NVARCHAR(MAX) NOT NULL,
        created_at_utc DATETIMEOFFSET NOT NULL
    );
    CREATE INDEX idx_message_delivery_log_message ON dbo.message_delivery_log(message_id, created_at_utc);
END;

IF OBJECT_ID(N'dbo.message_technical_evidence', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.message_technical_evidence (
        message_id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        principal_id UNIQUEIDENTIFIER NOT NULL,
        protected_evidence_json NVARCHAR(MAX) NOT NULL,
        calculated_technical_risk INT NOT NULL,
        created_at_utc DATETIMEOFFSET NOT NULL
    );
END;

IF OBJECT_ID(N'dbo.message_authentication_state', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.message_authentication_state (
        message_id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        principal_id UNIQUEIDENTIFIER NOT NULL,
        signature_valid BIT NOT NULL,
        is_signed BIT NOT NULL,
        signer_unknown BIT NOT NULL,
        updated_at_utc DATETIMEOFFSET NOT NULL
    );
END;

IF OBJECT_ID(N'dbo.store_secrets', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.store_secrets (
        name NVARCHAR(128) NOT NULL PRIMARY KEY,
        value VARBINARY(256) NOT NULL
    );
END;

IF COL_LENGTH(N'dbo.domains', N'bimi_enabled') IS NULL
    ALTER TABLE dbo.domains ADD bimi_enabled BIT NOT NULL CONSTRAINT DF_domains_bimi_enabled_mig DEFAULT(0);
IF COL_LENGTH(N'dbo.domains', N'bimi_selector') IS NULL
    ALTER TABLE dbo.domains ADD bimi_selector NVARCHAR(128) NOT NULL CONSTRAINT DF_domains_bimi_selector_mig DEFAULT(N'default');
IF COL_LENGTH(N'dbo.domains', N'bimi_logo_url') IS NULL
    ALTER TABLE dbo.domains ADD bimi_logo_url NVARCHAR(1024) NULL;
IF COL_LENGTH(N'dbo.domains', N'bimi_authority_url') IS NULL
    ALTER TABLE dbo.domains ADD bimi_authority_url NVARCHAR(1024) NULL;
IF COL_LENGTH(N'dbo.domains', N'bimi_hosted_svg') IS NULL
    ALTER TABLE dbo.domains ADD bimi_hosted_svg NVARCHAR(MAX) NULL;
IF COL_LENGTH(N'dbo.domains', N'bimi_hosted_vmc_pem') IS NULL
    ALTER TABLE dbo.domains ADD bimi_hosted_vmc_pem NVARCHAR(MAX) NULL;
IF COL_LENGTH(N'dbo.domains', N'dkim_signing_mode') IS NULL
    ALTER TABLE dbo.domains ADD dkim_signing_mode NVARCHAR(64) NOT NULL CONSTRAINT DF_domains_dkim_signing_mode_mig DEFAULT(N'');
IF COL_LENGTH(N'dbo.domains', N'dkim_rsa_selector') IS NULL
    ALTER TABLE dbo.domains ADD dkim_rsa_selector NVARCHAR(128) NOT NULL CONSTRAINT DF_domains_dkim_rsa_selector_mig DEFAULT(N's2026');
IF COL_LENGTH(N'dbo.domains', N'dkim_rsa_private_key_pem') IS NULL
    ALTER TABLE dbo.domains ADD dkim_rsa_private_key_pem NVARCHAR(MAX) NULL;
IF COL_LENGTH(N'dbo.domains', N'dkim_ed25519_selector') IS NULL
    ALTER TABLE dbo.domains ADD dkim_ed25519_selector NVARCHAR(128) NOT NULL CONSTRAINT DF_domains_dkim_ed25519_selector_mig DEFAULT(N'ed2026');
IF COL_LENGTH(N'dbo.domains', N'dkim_ed25519_private_key_pem') IS NULL
    ALTER TABLE dbo.domains ADD dkim_ed25519_private_key_pem NVARCHAR(MAX) NULL;
IF COL_LENGTH(N'dbo.domains', N'mta_sts_mode') IS NULL
    ALTER TABLE dbo.domains ADD mta_sts_mode NVARCHAR(16) NOT NULL CONSTRAINT DF_domains_mta_sts_mode_mig DEFAULT(N'');
IF COL_LENGTH(N'dbo.domains', N'mta_sts_max_age_seconds') IS NULL
    ALTER TABLE dbo.domains ADD mta_sts_max_age_seconds INT NOT NULL CONSTRAINT DF_domains_mta_sts_max_age_mig DEFAULT(0);
IF COL_LENGTH(N'dbo.domains', N'mta_sts_mx_hosts') IS NULL
    ALTER TABLE dbo.domains ADD mta_sts_mx_hosts NVARCHAR(MAX) NOT NULL CONSTRAINT DF_domains_mta_sts_mx_hosts_mig DEFAULT(N'');

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'idx_smtp_queue_ready' AND object_id = OBJECT_ID(N'dbo.smtp_queue') AND has_filter = 0)
    DROP INDEX idx_smtp_queue_ready ON dbo.smtp_queue;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'idx_smtp_queue_ready' AND object_id = OBJECT_ID(N'dbo.smtp_queue'))
    CREATE INDEX idx_smtp_queue_ready ON dbo.smtp_queue(priority DESC, next_attempt_at_utc ASC) INCLUDE (status, locked_until_utc) WHERE status IN (0, 2);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'idx_smtp_queue_terminal_age' AND object_id = OBJECT_ID(N'dbo.smtp_queue'))
    CREATE INDEX idx_smtp_queue_terminal_age ON dbo.smtp_queue(created_at_utc) WHERE status IN (3, 4, 5);";
        // The entire schema script goes in one round trip. If ct is cancelled mid-batch, the
        // statements already run stay in place, and the guards let a later run finish the rest.
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
