/*
 * Stores multi-tenant mail-server data in PostgreSQL, with tenant creation, update and lookup
 * carried out here. Every data method follows the same path: it borrows a pooled connection from
 * the single shared NpgsqlDataSource, sends one parameterized command, and disposes both the
 * command and the connection when it returns. InitializeSchemaAsync creates or upgrades the tables
 * and indexes that the queries depend on, so it has to run against a database before any other
 * method is used there. The tenant methods rely on a lowercase-slug convention: writes lowercase
 * the slug, and lookups compare lowercased values, so slug lookups ignore case.
 */
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Evribex.Storage.Postgres;

/// <summary>
/// PostgreSQL IMailStore implementation. All queries use parameterized commands (never string-interpolated
/// user input).
/// </summary>
public sealed partial class PostgresMailStore : IMailStore, ISmtpQueueRetentionStore, IAsyncDisposable
{
    /// <summary>
    /// The one data source shared by every method; each call opens and disposes its own connection
    /// from it. DisposeAsync disposes this field no matter which constructor supplied it, so the
    /// store owns it in both cases.
    /// </summary>
    private readonly NpgsqlDataSource _dataSource;
    /// <summary>
    /// Reports the Postgres provider, so code that holds an IMailStore can tell which backend it
    /// has.
    /// </summary>
    public StorageProviderType ProviderType => StorageProviderType.Postgres;

    /// <summary>
    /// Builds a private data source from configuration. A bad setting therefore fails when the
    /// store is constructed instead of on the first query.
    /// </summary>
    public PostgresMailStore(IOptions<StorageOptions> options)
    {
        var connStr = options.Value.PostgresConnectionString;
        // A null, empty or whitespace-only connection string is rejected here, because
        // NpgsqlDataSource.Create would otherwise fail later with a less specific error, or not
        // until a connection is opened.
        if (string.IsNullOrWhiteSpace(connStr))
        {
            throw new InvalidOperationException("Storage:PostgresConnectionString must be configured when Provider is Postgres.");
        }
        // The data source parses the connection string once and manages the connection pool that
        // the later OpenConnectionAsync calls draw from.
        _dataSource = NpgsqlDataSource.Create(connStr);
    }

    /// <summary>
    /// Takes a data source the caller has already built. It is not null-checked, so a null value
    /// only fails on the first query. It is also disposed together with the store, so the caller
    /// must not keep using it after DisposeAsync.
    /// </summary>
    public PostgresMailStore(NpgsqlDataSource dataSource) => _dataSource = dataSource;

    /// <summary>
    /// Disposing the data source closes its pool. Any method called on the store after this fails
    /// when it tries to open a connection.
    /// </summary>
    public async ValueTask DisposeAsync() => await _dataSource.DisposeAsync();

    /// <summary>
    /// Creates every table and index the store uses, and can be rerun safely: each CREATE uses IF
    /// NOT EXISTS, and the ALTER TABLE ... ADD COLUMN IF NOT EXISTS lines add newer columns to an
    /// existing domains or principals table. The NOT NULL columns among them carry defaults, so the
    /// existing rows receive those values and the ALTER does not fail.
    /// </summary>
    public async Task InitializeSchemaAsync(CancellationToken ct = default)
    {
        // await using returns the connection to the pool even when the script throws partway
        // through. ConfigureAwait(false) avoids resuming on a captured synchronization context.
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The whole DDL script is sent as one multi-statement command. Statement order matters:
        // the mailboxes constraint UNIQUE NULLS NOT DISTINCT treats two NULL parent_id values as
        // equal, so two top-level folders with the same name for one principal collide. In the DO
        // block at the end, an existing idx_smtp_queue_ready without a WHERE clause is dropped,
        // because the earlier CREATE INDEX IF NOT EXISTS skips any index that already has that
        // name. The final CREATE then builds the partial index, which covers only status 0 or 2
        // rows.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS tenants (
                id UUID PRIMARY KEY,
                slug TEXT NOT NULL UNIQUE,
                name TEXT NOT NULL,
                is_active BOOLEAN NOT NULL,
                max_domains INTEGER NOT NULL,
                max_principals INTEGER NOT NULL,
                quota_bytes BIGINT NOT NULL,
                branding_logo_url TEXT NULL,
                branding_primary_color TEXT NULL,
                default_lock_mode INTEGER NOT NULL,
                default_retention_days INTEGER NOT NULL,
                outbound_daily_limit INTEGER NOT NULL,
                created_at_utc TIMESTAMPTZ NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS idx_tenants_slug_lower ON tenants (LOWER(slug));

            CREATE TABLE IF NOT EXISTS domains (
                id UUID PRIMARY KEY,
                tenant_id UUID NOT NULL REFERENCES tenants(id) ON DELETE CASCADE,
                name TEXT NOT NULL UNIQUE,
                primary_domain_id UUID NULL,
                is_active BOOLEAN NOT NULL,
                postmaster_address TEXT NULL,
                catch_all_principal_id UUID NULL,
                use_plus_addressing BOOLEAN NOT NULL,
                plus_addressing_char TEXT NOT NULL,
                max_message_size_bytes BIGINT NOT NULL,
                quota_bytes BIGINT NOT NULL,
                max_accounts INTEGER NOT NULL,
                outbound_daily_limit INTEGER NOT NULL,
                outbound_hourly_limit INTEGER NOT NULL,
                is_bulk_exempt BOOLEAN NOT NULL,
                dkim_selector TEXT NOT NULL,
                dkim_algorithm TEXT NOT NULL,
                dkim_private_key_pem TEXT NULL,
                dkim_signing_mode TEXT NOT NULL DEFAULT '',
                dkim_rsa_selector TEXT NOT NULL DEFAULT 's2026',
                dkim_rsa_private_key_pem TEXT NULL,
                dkim_ed25519_selector TEXT NOT NULL DEFAULT 'ed2026',
                dkim_ed25519_private_key_pem TEXT NULL,
                bimi_enabled BOOLEAN NOT NULL DEFAULT FALSE,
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
                created_at_utc TIMESTAMPTZ NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_domains_tenant ON domains(tenant_id);

            CREATE TABLE IF NOT EXISTS principals (
                id UUID PRIMARY KEY,
                tenant_id UUID NOT NULL REFERENCES tenants(id) ON DELETE CASCADE,
                domain_id UUID NULL REFERENCES domains(id) ON DELETE SET NULL,
                type INTEGER NOT NULL,
                role INTEGER NOT NULL,
                name TEXT NOT NULL UNIQUE,
                display_name TEXT NOT NULL,
                password_phc TEXT NULL,
                totp_secret TEXT NULL,
                is_active BOOLEAN NOT NULL,
                quota_bytes BIGINT NOT NULL,
                used_bytes BIGINT NOT NULL,
                outbound_daily_limit INTEGER NOT NULL,
                is_bulk_exempt BOOLEAN NOT NULL,
                forward_address TEXT NULL,
                forward_keep_original BOOLEAN NOT NULL,
                vacation_enabled BOOLEAN NOT NULL,
                vacation_subject TEXT NOT NULL,
                vacation_body TEXT NOT NULL,
                vacation_starts_at_utc TIMESTAMPTZ NULL,
                vacation_expires_at_utc TIMESTAMPTZ NULL,
                signature_html TEXT NOT NULL DEFAULT '',
                signature_text TEXT NOT NULL DEFAULT '',
                list_mode INTEGER NOT NULL,
                list_specific_sender TEXT NULL,
                public_encryption_key_pem TEXT NULL,
                last_logon_at_utc TIMESTAMPTZ NULL,
                deleted_at_utc TIMESTAMPTZ NULL,
                created_at_utc TIMESTAMPTZ NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_principals_tenant ON principals(tenant_id);
            CREATE INDEX IF NOT EXISTS idx_principals_domain ON principals(domain_id);

            CREATE TABLE IF NOT EXISTS principal_addresses (
                address TEXT PRIMARY KEY,
                principal_id UUID NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
                tenant_id UUID NOT NULL,
                is_primary BOOLEAN NOT NULL,
                is_masked BOOLEAN NOT NULL,
                description TEXT NOT NULL,
                is_enabled BOOLEAN NOT NULL,
                created_at_utc TIMESTAMPTZ NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_principal_addresses_pid ON principal_addresses(principal_id);

            CREATE TABLE IF NOT EXISTS app_passwords (
                id UUID PRIMARY KEY,
                principal_id UUID NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
                label TEXT NOT NULL,
                token_hash_hex TEXT NOT NULL,
                allowed_cidrs_json JSONB NOT NULL,
                expires_at_utc TIMESTAMPTZ NULL,
                last_used_at_utc TIMESTAMPTZ NULL,
                created_at_utc TIMESTAMPTZ NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_app_passwords_pid ON app_passwords(principal_id);

            CREATE TABLE IF NOT EXISTS mailboxes (
                id UUID PRIMARY KEY,
                principal_id UUID NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
                parent_id UUID NULL,
                name TEXT NOT NULL,
                special_use INTEGER NOT NULL,
                is_subscribed BOOLEAN NOT NULL,
                uid_validity BIGINT NOT NULL,
                uid_next BIGINT NOT NULL,
                highest_mod_seq BIGINT NOT NULL,
                message_count INTEGER NOT NULL,
                unseen_count INTEGER NOT NULL,
                total_bytes BIGINT NOT NULL,
                acl_json JSONB NOT NULL,
                metadata_json JSONB NOT NULL,
                created_at_utc TIMESTAMPTZ NOT NULL,
                UNIQUE NULLS NOT DISTINCT (principal_id, parent_id, name)
            );
            CREATE INDEX IF NOT EXISTS idx_mailboxes_pid ON mailboxes(principal_id);

            CREATE TABLE IF NOT EXISTS blobs (
                sha256_hex TEXT PRIMARY KEY,
                md5_base64 TEXT NOT NULL,
                size_raw_bytes BIGINT NOT NULL,
                size_stored_bytes BIGINT NOT NULL,
                compression INTEGER NOT NULL,
                backend INTEGER NOT NULL,
                lock_mode INTEGER NOT NULL,
                legal_hold BOOLEAN NOT NULL,
                retain_until_utc TIMESTAMPTZ NULL,
                ref_count INTEGER NOT NULL,
                created_at_utc TIMESTAMPTZ NOT NULL
            );

            CREATE TABLE IF NOT EXISTS attachment_ocr_cache (
                attachment_sha256_hex TEXT PRIMARY KEY,
                extracted_text TEXT NOT NULL,
                created_at_utc TIMESTAMPTZ NOT NULL
            );

            CREATE TABLE IF NOT EXISTS messages (
                id UUID PRIMARY KEY,
                principal_id UUID NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
                mailbox_id UUID NOT NULL REFERENCES mailboxes(id) ON DELETE CASCADE,
                uid BIGINT NOT NULL,
                mod_seq BIGINT NOT NULL,
                blob_sha256_hex TEXT NOT NULL,
                size_bytes BIGINT NOT NULL,
                internal_date_utc TIMESTAMPTZ NOT NULL,
                flags INTEGER NOT NULL,
                keywords_json JSONB NOT NULL,
                from_address TEXT NOT NULL,
                to_addresses TEXT NOT NULL,
                cc_addresses TEXT NOT NULL,
                subject TEXT NOT NULL,
                message_id_header TEXT NOT NULL,
                has_attachments BOOLEAN NOT NULL,
                ocr_status INTEGER NOT NULL,
                spam_score DOUBLE PRECISION NOT NULL,
                retain_until_utc TIMESTAMPTZ NULL,
                integrity_chain_hash_hex TEXT NULL,
                deleted_at_utc TIMESTAMPTZ NULL,
                created_at_utc TIMESTAMPTZ NOT NULL,
                UNIQUE(mailbox_id, uid)
            );
            CREATE INDEX IF NOT EXISTS idx_messages_mailbox ON messages(mailbox_id, deleted_at_utc, uid);
            CREATE INDEX IF NOT EXISTS idx_messages_mailbox_active_uid ON messages(mailbox_id, deleted_at_utc, uid) INCLUDE (flags, size_bytes);
            CREATE INDEX IF NOT EXISTS idx_messages_principal_modseq ON messages(principal_id, mod_seq);
            DROP INDEX IF EXISTS idx_messages_mailbox_date;
            CREATE INDEX IF NOT EXISTS idx_messages_mailbox_date_uid ON messages(mailbox_id, deleted_at_utc, internal_date_utc, uid);
            CREATE INDEX IF NOT EXISTS idx_messages_mailbox_size ON messages(mailbox_id, deleted_at_utc, size_bytes);

            CREATE TABLE IF NOT EXISTS smtp_queue (
                id UUID PRIMARY KEY,
                tenant_id UUID NULL,
                priority INTEGER NOT NULL,
                status INTEGER NOT NULL,
                sender_address TEXT NOT NULL,
                blob_sha256_hex TEXT NOT NULL,
                size_bytes BIGINT NOT NULL,
                attempts INTEGER NOT NULL,
                next_attempt_at_utc TIMESTAMPTZ NOT NULL,
                locked_until_utc TIMESTAMPTZ NULL,
                last_error TEXT NULL,
                created_at_utc TIMESTAMPTZ NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_smtp_queue_ready ON smtp_queue(priority DESC, next_attempt_at_utc ASC) WHERE status IN (0, 2);
            CREATE INDEX IF NOT EXISTS idx_smtp_queue_terminal_age ON smtp_queue(created_at_utc) WHERE status IN (3, 4, 5);

            CREATE TABLE IF NOT EXISTS smtp_queue_recipients (
                id UUID PRIMARY KEY,
                queue_item_id UUID NOT NULL REFERENCES smtp_queue(id) ON DELETE CASCADE,
                recipient_address TEXT NOT NULL,
                original_address TEXT NOT NULL,
                status INTEGER NOT NULL,
                remote_response TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_smtp_queue_rcpts ON smtp_queue_recipients(queue_item_id);

            CREATE TABLE IF NOT EXISTS security_rules (
                id UUID PRIMARY KEY,
                priority INTEGER NOT NULL,
                name TEXT NOT NULL,
                cidr_network TEXT NOT NULL,
                action INTEGER NOT NULL,
                permissions INTEGER NOT NULL,
                is_auto_ban BOOLEAN NOT NULL,
                comment TEXT NOT NULL,
                expires_at_utc TIMESTAMPTZ NULL,
                created_at_utc TIMESTAMPTZ NOT NULL
            );

            CREATE TABLE IF NOT EXISTS outbound_daily_stats (
                stat_date DATE NOT NULL,
                scope_key TEXT NOT NULL,
                recipient_count BIGINT NOT NULL,
                alert_flag TEXT NOT NULL,
                is_exempt BOOLEAN NOT NULL,
                PRIMARY KEY (stat_date, scope_key)
            );

            CREATE TABLE IF NOT EXISTS passkey_credentials (
                id UUID PRIMARY KEY,
                principal_id UUID NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
                credential_id_b64url TEXT NOT NULL UNIQUE,
                public_key_cose_b64 TEXT NOT NULL,
                sign_count BIGINT NOT NULL,
                label TEXT NOT NULL,
                transports_json JSONB NOT NULL,
                last_used_at_utc TIMESTAMPTZ NULL,
                created_at_utc TIMESTAMPTZ NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_passkeys_pid ON passkey_credentials(principal_id);

            CREATE TABLE IF NOT EXISTS sieve_scripts (
                id UUID PRIMARY KEY,
                principal_id UUID NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
                name TEXT NOT NULL,
                visual_rules_json JSONB NOT NULL,
                sieve_source TEXT NOT NULL,
                is_active BOOLEAN NOT NULL,
                updated_at_utc TIMESTAMPTZ NOT NULL,
                created_at_utc TIMESTAMPTZ NOT NULL,
                UNIQUE(principal_id, name)
            );
            CREATE INDEX IF NOT EXISTS idx_sieve_pid ON sieve_scripts(principal_id, is_active);

            CREATE TABLE IF NOT EXISTS tls_certificates (
                domain_name TEXT PRIMARY KEY,
                sans_json JSONB NOT NULL,
                cert_pem_chain TEXT NOT NULL,
                private_key_pem TEXT NOT NULL,
                issuer TEXT NOT NULL,
                not_before_utc TIMESTAMPTZ NOT NULL,
                not_after_utc TIMESTAMPTZ NOT NULL,
                is_auto_acme BOOLEAN NOT NULL,
                updated_at_utc TIMESTAMPTZ NOT NULL
            );

            CREATE TABLE IF NOT EXISTS dav_collections (
                id UUID PRIMARY KEY,
                principal_id UUID NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
                kind INTEGER NOT NULL,
                slug TEXT NOT NULL,
                display_name TEXT NOT NULL,
                description TEXT NOT NULL,
                color TEXT NOT NULL,
                sync_seq BIGINT NOT NULL,
                updated_at_utc TIMESTAMPTZ NOT NULL,
                UNIQUE(principal_id, kind, slug)
            );
            CREATE INDEX IF NOT EXISTS idx_dav_collections_pid ON dav_collections(principal_id, kind);

            CREATE TABLE IF NOT EXISTS dav_items (
                id UUID PRIMARY KEY,
                collection_id UUID NOT NULL REFERENCES dav_collections(id) ON DELETE CASCADE,
                principal_id UUID NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
                href_name TEXT NOT NULL,
                uid TEXT NOT NULL,
                etag TEXT NOT NULL,
                content_type TEXT NOT NULL,
                raw_data TEXT NOT NULL,
                summary TEXT NOT NULL,
                secondary_text TEXT NOT NULL,
                start_utc TIMESTAMPTZ NULL,
                end_utc TIMESTAMPTZ NULL,
                deleted_at_utc TIMESTAMPTZ NULL,
                sync_seq BIGINT NOT NULL,
                updated_at_utc TIMESTAMPTZ NOT NULL,
                UNIQUE(collection_id, href_name)
            );
            CREATE INDEX IF NOT EXISTS idx_dav_items_col ON dav_items(collection_id, deleted_at_utc, sync_seq);
            CREATE INDEX IF NOT EXISTS idx_dav_items_collection_sync ON dav_items(collection_id, sync_seq);
            CREATE INDEX IF NOT EXISTS idx_dav_items_collection_lower_href ON dav_items(collection_id, LOWER(href_name));
            CREATE INDEX IF NOT EXISTS idx_dav_items_end ON dav_items(end_utc) WHERE deleted_at_utc IS NULL;
            CREATE INDEX IF NOT EXISTS idx_dav_items_tombstones ON dav_items(deleted_at_utc) WHERE deleted_at_utc IS NOT NULL;

            CREATE TABLE IF NOT EXISTS principal_members (
                list_principal_id UUID NOT NULL REFERENCES principals(id) ON DELETE CASCADE,
                member_address TEXT NOT NULL,
                PRIMARY KEY (list_principal_id, member_address)
            );

            CREATE TABLE IF NOT EXISTS message_delivery_log (
                id UUID PRIMARY KEY,
                principal_id UUID NOT NULL,
                mailbox_id UUID NOT NULL,
                message_id UUID NOT NULL,
                smtp_transaction_id TEXT NULL,
                smtp_session_id TEXT NULL,
                event_type INT NOT NULL,
                client_ip TEXT NULL,
                mailbox_folder_name TEXT NULL,
                event_metadata_json TEXT NOT NULL,
                created_at_utc TIMESTAMPTZ NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_message_delivery_log_message ON message_delivery_log(message_id, created_at_utc);

            CREATE TABLE IF NOT EXISTS message_technical_evidence (
                message_id UUID PRIMARY KEY,
                principal_id UUID NOT NULL,
                protected_evidence_json TEXT NOT NULL,
                calculated_technical_risk INT NOT NULL,
                created_at_utc TIMESTAMPTZ NOT NULL
            );

            CREATE TABLE IF NOT EXISTS message_authentication_state (
                message_id UUID PRIMARY KEY,
                principal_id UUID NOT NULL,
                signature_valid BOOLEAN NOT NULL,
                is_signed BOOLEAN NOT NULL,
                signer_unknown BOOLEAN NOT NULL,
                updated_at_utc TIMESTAMPTZ NOT NULL
            );

            CREATE TABLE IF NOT EXISTS store_secrets (
                name TEXT PRIMARY KEY,
                value BYTEA NOT NULL
            );

            ALTER TABLE domains ADD COLUMN IF NOT EXISTS bimi_enabled BOOLEAN NOT NULL DEFAULT FALSE;
            ALTER TABLE domains ADD COLUMN IF NOT EXISTS bimi_selector TEXT NOT NULL DEFAULT 'default';
            ALTER TABLE domains ADD COLUMN IF NOT EXISTS bimi_logo_url TEXT NULL;
            ALTER TABLE domains ADD COLUMN IF NOT EXISTS bimi_authority_url TEXT NULL;
            ALTER TABLE domains ADD COLUMN IF NOT EXISTS bimi_hosted_svg TEXT NULL;
            ALTER TABLE domains ADD COLUMN IF NOT EXISTS bimi_hosted_vmc_pem TEXT NULL;
            ALTER TABLE domains ADD COLUMN IF NOT EXISTS dkim_signing_mode TEXT NOT NULL DEFAULT '';
            ALTER TABLE domains ADD COLUMN IF NOT EXISTS dkim_rsa_selector TEXT NOT NULL DEFAULT 's2026';
            ALTER TABLE domains ADD COLUMN IF NOT EXISTS dkim_rsa_private_key_pem TEXT NULL;
            ALTER TABLE domains ADD COLUMN IF NOT EXISTS dkim_ed25519_selector TEXT NOT NULL DEFAULT 'ed2026';
            ALTER TABLE domains ADD COLUMN IF NOT EXISTS dkim_ed25519_private_key_pem TEXT NULL;
            ALTER TABLE domains ADD COLUMN IF NOT EXISTS mta_sts_mode TEXT NOT NULL DEFAULT '';
            ALTER TABLE domains ADD COLUMN IF NOT EXISTS mta_sts_max_age_seconds INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE domains ADD COLUMN IF NOT EXISTS mta_sts_mx_hosts TEXT NOT NULL DEFAULT '';
            ALTER TABLE principals ADD COLUMN IF NOT EXISTS signature_html TEXT NOT NULL DEFAULT '';
            ALTER TABLE principals ADD COLUMN IF NOT EXISTS signature_text TEXT NOT NULL DEFAULT '';

            DO $$
            BEGIN
                IF EXISTS (
                    SELECT 1 FROM pg_indexes
                    WHERE schemaname = current_schema()
                      AND tablename = 'smtp_queue'
                      AND indexname = 'idx_smtp_queue_ready'
                      AND indexdef NOT ILIKE '%WHERE%'
                ) THEN
                    DROP INDEX IF EXISTS idx_smtp_queue_ready;
                END IF;
            END $$;
            CREATE INDEX IF NOT EXISTS idx_smtp_queue_ready ON smtp_queue(priority DESC, next_attempt_at_utc ASC) WHERE status IN (0, 2);
            CREATE INDEX IF NOT EXISTS idx_smtp_queue_terminal_age ON smtp_queue(created_at_utc) WHERE status IN (3, 4, 5);
            """;
        // Runs the script and returns no result. If any statement fails, the exception reaches the
        // caller, and the remaining statements in the text do not take effect as a normal
        // completion.
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts the tenant, or replaces every stored field except created_at_utc when a row with the
    /// same id exists, so the first creation time is kept across updates. A different id that
    /// reuses an existing slug still breaks the unique slug indexes and raises an error; it is not
    /// turned into an update.
    /// </summary>
    public async Task UpsertTenantAsync(Tenant tenant, CancellationToken ct = default)
    {
        // Each call opens its own pooled connection, so concurrent upserts from different callers
        // share no connection state.
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // All values travel as parameters; none of the tenant's text is spliced into the SQL.
        // EXCLUDED refers to the row this statement tried to insert.
        cmd.CommandText = """
            INSERT INTO tenants (id, slug, name, is_active, max_domains, max_principals, quota_bytes, branding_logo_url, branding_primary_color, default_lock_mode, default_retention_days, outbound_daily_limit, created_at_utc)
            VALUES (@id, @slug, @name, @active, @maxd, @maxp, @quota, @logo, @color, @lock, @ret, @outlimit, @created)
            ON CONFLICT(id) DO UPDATE SET
                slug = EXCLUDED.slug, name = EXCLUDED.name, is_active = EXCLUDED.is_active,
                max_domains = EXCLUDED.max_domains, max_principals = EXCLUDED.max_principals,
                quota_bytes = EXCLUDED.quota_bytes, branding_logo_url = EXCLUDED.branding_logo_url,
                branding_primary_color = EXCLUDED.branding_primary_color,
                default_lock_mode = EXCLUDED.default_lock_mode, default_retention_days = EXCLUDED.default_retention_days,
                outbound_daily_limit = EXCLUDED.outbound_daily_limit;
            """;
        // The Guid id is the conflict key for ON CONFLICT(id), so calling again with the same
        // Tenant.Id updates that row instead of adding one.
        cmd.Parameters.AddWithValue("id", tenant.Id);
        // Storing the slug lowercased keeps the data consistent with idx_tenants_slug_lower and
        // with the lookup in GetTenantBySlugAsync. For example, a tenant saved with slug "Acme" is
        // stored as "acme" and found by "ACME". A null Slug throws here, before any SQL runs.
        cmd.Parameters.AddWithValue("slug", tenant.Slug.ToLowerInvariant());
        cmd.Parameters.AddWithValue("name", tenant.Name);
        cmd.Parameters.AddWithValue("active", tenant.IsActive);
        cmd.Parameters.AddWithValue("maxd", tenant.MaxDomains);
        cmd.Parameters.AddWithValue("maxp", tenant.MaxPrincipals);
        // quota_bytes is a BIGINT column, which holds the full range of a 64-bit quota value.
        cmd.Parameters.AddWithValue("quota", tenant.QuotaBytes);
        // The two branding columns accept NULL, so these optional values go through DbNull before
        // they are bound.
        cmd.Parameters.AddWithValue("logo", DbNull(tenant.BrandingLogoUrl));
        cmd.Parameters.AddWithValue("color", DbNull(tenant.BrandingPrimaryColor));
        // The lock mode is stored as its integer enum value in an INTEGER column. Renumbering the
        // enum would change the meaning of rows already stored.
        cmd.Parameters.AddWithValue("lock", (int)tenant.DefaultLockMode);
        // Retention days and the outbound daily limit are written exactly as given; this method
        // applies no range check to them.
        cmd.Parameters.AddWithValue("ret", tenant.DefaultRetentionDays);
        cmd.Parameters.AddWithValue("outlimit", tenant.OutboundDailyLimit);
        // UtcDateTime converts the offset to UTC, so the stored instant does not depend on the
        // caller's offset. For example, 10:00+02:00 is written as 08:00 UTC. On an update the
        // value is bound but ignored, because the SET list leaves created_at_utc out.
        cmd.Parameters.AddWithValue("created", tenant.CreatedAtUtc.UtcDateTime);
        // Completes without a return value whether the row was inserted or updated; the caller
        // cannot tell which one happened.
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Looks up one tenant by primary key. Because id is the primary key, at most one row can
    /// match, and the method returns null when no row does.
    /// </summary>
    public async Task<Tenant?> GetTenantByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // SELECT * returns every tenants column, including any added later, and ReadTenant maps
        // that row to a Tenant.
        cmd.CommandText = "SELECT * FROM tenants WHERE id = @id";
        cmd.Parameters.AddWithValue("id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // A single ReadAsync is enough because the key is unique. If it returns false, the table
        // has no such id and the result is null.
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadTenant(r) : null;
    }

    /// <summary>
    /// Looks up a tenant by slug without regard to case, and returns null when no tenant matches.
    /// </summary>
    public async Task<Tenant?> GetTenantBySlugAsync(string slug, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Lowering both sides makes "ACME" match a stored "acme", and the LOWER(slug) expression
        // matches idx_tenants_slug_lower. That unique index already allows at most one match, so
        // LIMIT 1 only caps the result at a single row.
        cmd.CommandText = "SELECT * FROM tenants WHERE LOWER(slug) = LOWER(@slug) LIMIT 1";
        // The caller's slug is bound as given and lowered only inside SQL, so this method does not
        // depend on how the caller cased it.
        cmd.Parameters.AddWithValue("slug", slug);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadTenant(r) : null;
    }

    /// <summary>
    /// Returns every tenant in one unpaged query, so the list grows with the table. An empty table
    /// gives an empty list, never null.
    /// </summary>
    public async Task<IReadOnlyList<Tenant>> ListTenantsAsync(CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // ORDER BY name sorts by the database column collation, not by .NET string comparison, so
        // the order can differ from an in-memory sort of the same names.
        cmd.CommandText = "SELECT * FROM tenants ORDER BY name";
        var list = new List<Tenant>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadTenant(r));
        return list;
    }
}
