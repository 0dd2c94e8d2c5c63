/*
 * Builds the dialect-specific DDL for the Backup MX tables and indexes, upgrades older databases
 * by adding later columns, and reads, writes and deletes rows of the domain registry.
 * SchemaStatements yields idempotent CREATE statements through CreateTable and CreateIndex, while
 * AddedColumns feeds AddMissingColumnsAsync, which issues one guarded ALTER per column; the shared
 * _dialect field picks both the type names and the guard syntax. Domain reads go through
 * QueryAsync with DomainCols and MapDomain, so the selected column list and the reader ordinals
 * must stay in step. Writes run inside WriteAsync: UpsertDomainAsync tries an UPDATE and falls
 * back to an INSERT in one transaction, and DeleteDomainAsync clears every domain-keyed table,
 * ending with the registry row.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Microsoft.Data.SqlClient;
using Evribex.Core.Domain;

namespace Evribex.Storage.BackupMx
{
    // Central domain registry and fleet tables for the hosted Backup MX service.
    public sealed partial class BackupMxStore : IBackupMxStore
    {
        // Per-dialect schema: Postgres uses UUID/TIMESTAMPTZ/TEXT/INTEGER/BIGINT, SqlServer uses
        // UNIQUEIDENTIFIER/DATETIMEOFFSET/NVARCHAR(MAX)/INT/BIGINT, every other dialect falls back to
        // TEXT/INTEGER. Booleans are stored as integers on all dialects (0 = false).
        private IEnumerable<string> SchemaStatements()
        {
            // Every id column takes the first slot, every timestamp the second, every unbounded
            // text the third, every flag or count the fourth and every byte size the fifth. On the
            // fallback dialect, ids and timestamps are therefore stored as TEXT and sizes as
            // INTEGER; for example, size_bytes becomes BIGINT on Postgres and SqlServer but
            // INTEGER elsewhere.
            var (G, Ts, X, I, L) = _dialect switch
            {
                StorageProviderType.Postgres => ("UUID", "TIMESTAMPTZ", "TEXT", "INTEGER", "BIGINT"),
                StorageProviderType.SqlServer => ("UNIQUEIDENTIFIER", "DATETIMEOFFSET", "NVARCHAR(MAX)", "INT", "BIGINT"),
                _ => ("TEXT", "TEXT", "TEXT", "INTEGER", "INTEGER"),
            };

            // Domain registry. The continuity_* trailing columns are the ones AddedColumns
            // backfills on databases created before they existed.
            yield return CreateTable(DomainsTable,
                $"domain_id {G} NOT NULL PRIMARY KEY, " +
                $"tenant_id {G} NOT NULL, " +
                $"domain_name {TextColumn(255)} NOT NULL, " +
                $"mode {TextColumn(32)} NOT NULL, " +
                $"enabled {I} NOT NULL, " +
                $"verification_token {TextColumn(128)} NOT NULL, " +
                $"verified_at_utc {Ts} NULL, " +
                $"verification_method {TextColumn(32)} NOT NULL, " +
                $"target_host {TextColumn(255)} NOT NULL, " +
                $"target_port {I} NOT NULL, " +
                $"allow_custom_target_host {I} NOT NULL, " +
                $"m365_cloud {TextColumn(32)} NOT NULL, " +
                $"entra_tenant_id {TextColumn(128)} NULL, " +
                $"graph_client_id {TextColumn(128)} NULL, " +
                $"credential_type {TextColumn(32)} NOT NULL, " +
                $"secret_source_id {G} NULL, " +
                $"certificate_thumbprint {TextColumn(128)} NULL, " +
                $"allow_plus_addressing {I} NOT NULL, " +
                $"hold_days {I} NOT NULL, " +
                $"drain_rate_per_min {I} NOT NULL, " +
                $"max_concurrent_connections {I} NOT NULL, " +
                $"vip_addresses_json {X} NOT NULL, " +
                $"alert_emails_json {X} NOT NULL, " +
                $"alert_webhook_url {TextColumn(1024)} NULL, " +
                $"alert_webhook_secret_protected {X} NULL, " +
                $"circuit_state {TextColumn(32)} NOT NULL, " +
                $"circuit_changed_at_utc {Ts} NOT NULL, " +
                $"consecutive_failures {I} NOT NULL, " +
                $"last_eop_error {X} NULL, " +
                $"last_canary_at_utc {Ts} NULL, " +
                $"last_self_test_at_utc {Ts} NULL, " +
                $"last_self_test_ok {I} NOT NULL, " +
                $"last_self_test_summary {X} NULL, " +
                $"last_sync_at_utc {Ts} NULL, " +
                $"last_sync_ok {I} NOT NULL, " +
                $"last_sync_error {X} NULL, " +
                $"sync_frozen {I} NOT NULL, " +
                $"graph_delta_users_link {X} NULL, " +
                $"graph_delta_groups_link {X} NULL, " +
                $"recipient_count {I} NOT NULL, " +
                $"created_at_utc {Ts} NOT NULL, " +
                $"updated_at_utc {Ts} NOT NULL, " +
                $"continuity_emergency_active {I} NULL, " +
                $"continuity_emergency_activated_at_utc {Ts} NULL, " +
                $"continuity_auto_activate_minutes {I} NULL, " +
                $"shadow_retention_days {I} NULL, " +
                $"continuity_journal_token {TextColumn(128)} NULL, " +
                $"continuity_require_microsoft_ip {I} NULL, " +
                $"continuity_dkim_selector {TextColumn(64)} NULL");
            // The unique index allows one registry row per domain name across all tenants, so
            // GetDomainByNameAsync can match at most one row, and inserting a second domain_id
            // under an existing name is rejected by the database.
            yield return CreateIndex("ux_bmx_domains_name", DomainsTable, "domain_name", unique: true);
            // Covers the tenant_id filter in ListDomainsAsync; the sort on domain_name is not part
            // of this index.
            yield return CreateIndex("ix_bmx_domains_tenant", DomainsTable, "tenant_id");

            // Recipient mirror per domain. PK domain_id + address.
            yield return CreateTable(RecipientsTable,
                $"domain_id {G} NOT NULL, " +
                $"address {TextColumn(320)} NOT NULL, " +
                $"source {TextColumn(32)} NOT NULL, " +
                $"external_object_id {TextColumn(256)} NULL, " +
                $"display_name {TextColumn(320)} NULL, " +
                $"is_vip {I} NOT NULL, " +
                $"first_seen_at_utc {Ts} NOT NULL, " +
                $"last_seen_at_utc {Ts} NOT NULL, " +
                $"soft_deleted_until_utc {Ts} NULL, " +
                "PRIMARY KEY (domain_id, address)");
            // Leads with domain_id so lookups of one domain's recipients by soft_deleted_until_utc
            // stay within that domain's slice of the index.
            yield return CreateIndex("ix_bmx_rcpt_softdel", RecipientsTable, "domain_id, soft_deleted_until_utc");
            // Lets a domain's recipients be found by the external object id without scanning by
            // address, which is the second key column of the primary key.
            yield return CreateIndex("ix_bmx_rcpt_extobj", RecipientsTable, "domain_id, external_object_id");

            // Central fleet queue, indexed per domain.
            yield return CreateTable(QueueTable,
                $"queue_id {G} NOT NULL PRIMARY KEY, " +
                $"domain_id {G} NOT NULL, " +
                $"tenant_id {G} NOT NULL, " +
                $"domain_name {TextColumn(255)} NOT NULL, " +
                $"envelope_from {TextColumn(320)} NOT NULL, " +
                $"recipients_json {X} NOT NULL, " +
                $"is_vip {I} NOT NULL, " +
                $"header_from_authenticated {I} NOT NULL, " +
                $"header_from_address {TextColumn(320)} NULL, " +
                $"subject {X} NULL, " +
                $"message_id_header {X} NULL, " +
                $"size_bytes {L} NOT NULL, " +
                $"encrypted_blob_path {X} NOT NULL, " +
                $"plain_sha256_hex {TextColumn(64)} NOT NULL, " +
                $"status {TextColumn(32)} NOT NULL, " +
                $"attempts {I} NOT NULL, " +
                $"created_at_utc {Ts} NOT NULL, " +
                $"next_attempt_at_utc {Ts} NOT NULL, " +
                $"hold_until_utc {Ts} NOT NULL, " +
                $"completed_at_utc {Ts} NULL, " +
                $"last_smtp_code {I} NULL, " +
                $"last_smtp_response {X} NULL, " +
                $"target_host_used {TextColumn(255)} NULL, " +
                $"tls_verified {I} NOT NULL");
            // Column order follows the equality-then-sort pattern: domain_id and status narrow the
            // rows, then is_vip DESC puts VIP rows (stored as 1) ahead of non-VIP rows (0), and
            // ties break on next_attempt_at_utc and then created_at_utc.
            yield return CreateIndex("ix_bmx_queue_due", QueueTable, "domain_id, status, is_vip DESC, next_attempt_at_utc, created_at_utc");
            // Orders one domain's queue rows by completion time regardless of status.
            yield return CreateIndex("ix_bmx_queue_completed", QueueTable, "domain_id, completed_at_utc");
            // Same as the previous index but with status between, for lookups that fix both domain
            // and status before ranging on completed_at_utc.
            yield return CreateIndex("ix_bmx_queue_dom_status_comp", QueueTable, "domain_id, status, completed_at_utc");

            // Hourly aggregate per domain.
            yield return CreateTable(HourlyStatsTable,
                $"domain_id {G} NOT NULL, " +
                $"bucket_hour_utc {Ts} NOT NULL, " +
                $"accepted_count {L} NOT NULL, " +
                $"rejected_unknown_rcpt {L} NOT NULL, " +
                $"rejected_spam_av {L} NOT NULL, " +
                $"delivered_to_eop {L} NOT NULL, " +
                $"deferred_eop_down {L} NOT NULL, " +
                $"max_queue_age_seconds {I} NOT NULL, " +
                "PRIMARY KEY (domain_id, bucket_hour_utc)");

            // Message-ID dedup. One row per (principal, message-id).
            yield return CreateTable(ShadowDedupTable,
                $"principal_id {G} NOT NULL, " +
                $"message_id_norm {TextColumn(320)} NOT NULL, " +
                $"domain_id {G} NOT NULL, " +
                $"blob_sha256_hex {TextColumn(64)} NOT NULL, " +
                $"stored_at_utc {Ts} NOT NULL, " +
                "PRIMARY KEY (principal_id, message_id_norm)");
            // The primary key starts with principal_id, so without this index any lookup by domain
            // or by stored_at_utc within a domain could not use an index.
            yield return CreateIndex("ix_bmx_shadow_dedup_dom_age", ShadowDedupTable, "domain_id, stored_at_utc");

            // Central continuity outbox.
            yield return CreateTable(ContinuityOutboxTable,
                $"outbox_id {G} NOT NULL PRIMARY KEY, " +
                $"domain_id {G} NOT NULL, " +
                $"tenant_id {G} NOT NULL, " +
                $"principal_id {G} NOT NULL, " +
                $"sender_address {TextColumn(320)} NOT NULL, " +
                $"internet_message_id {TextColumn(320)} NOT NULL, " +
                $"subject {X} NULL, " +
                $"recipients_json {X} NOT NULL, " +
                $"blob_sha256_hex {TextColumn(64)} NOT NULL, " +
                $"size_bytes {L} NOT NULL, " +
                $"status {TextColumn(32)} NOT NULL, " +
                $"attempts {I} NOT NULL, " +
                $"last_error {X} NULL, " +
                $"external_graph_id {TextColumn(256)} NULL, " +
                $"created_at_utc {Ts} NOT NULL, " +
                $"next_attempt_at_utc {Ts} NOT NULL, " +
                $"synced_at_utc {Ts} NULL");
            // Mirrors the queue's due index, but without a VIP column, so due outbox rows order
            // only by next attempt time and then creation time.
            yield return CreateIndex("ix_bmx_outbox_due", ContinuityOutboxTable, "domain_id, status, next_attempt_at_utc, created_at_utc");
        }

        // Columns added after initial rollout, applied to existing databases
        // (CREATE TABLE IF NOT EXISTS alone cannot alter an existing table) —
        // idempotent via AddMissingColumnsAsync.
        private IEnumerable<(string Table, string Column, string Type)> AddedColumns()
        {
            // Only the timestamp and integer types are needed here; they must match the types the
            // CREATE TABLE gives the same columns, or a database upgraded through this path would
            // differ from one created fresh.
            var (Ts, I) = _dialect switch
            {
                StorageProviderType.Postgres => ("TIMESTAMPTZ", "INTEGER"),
                StorageProviderType.SqlServer => ("DATETIMEOFFSET", "INT"),
                _ => ("TEXT", "INTEGER"),
            };
            // Each entry repeats a trailing column of the domains CREATE TABLE, so adding a new
            // column means listing it in both places. It must stay nullable because existing rows
            // receive no value.
            yield return (DomainsTable, "continuity_emergency_active", I);
            yield return (DomainsTable, "continuity_emergency_activated_at_utc", Ts);
            yield return (DomainsTable, "continuity_auto_activate_minutes", I);
            // Existing rows get NULL here, which MapDomain reads back as 30 days.
            yield return (DomainsTable, "shadow_retention_days", I);
            yield return (DomainsTable, "continuity_journal_token", AddedTextColumn(128));
            yield return (DomainsTable, "continuity_require_microsoft_ip", I);
            // Existing rows get NULL here, which MapDomain reads back as the selector
            // "nxfallback".
            yield return (DomainsTable, "continuity_dkim_selector", AddedTextColumn(64));
        }

        // Postgres: native IF NOT EXISTS; SqlServer: COL_LENGTH probe; other dialects: pragma_table_info probe.
        private async Task AddMissingColumnsAsync(DbConnection c, CancellationToken ct)
        {
            // Columns are handled one at a time, so a database missing only some of them gets just
            // those added.
            foreach (var (table, col, type) in AddedColumns())
            {
                // The Postgres and SqlServer forms carry their own existence check; the fallback
                // form has none and errors if the column exists, which is why the probe below runs
                // first for those dialects.
                string sql = _dialect switch
                {
                    StorageProviderType.Postgres => $"ALTER TABLE {table} ADD COLUMN IF NOT EXISTS {col} {type} NULL",
                    StorageProviderType.SqlServer => $"IF COL_LENGTH(N'dbo.{table}', N'{col}') IS NULL ALTER TABLE dbo.{table} ADD {col} {type} NULL",
                    _ => $"ALTER TABLE {table} ADD COLUMN {col} {type} NULL",
                };

                // Only the fallback dialect needs an explicit probe, because its ALTER statement
                // has no IF NOT EXISTS guard.
                if (_dialect != StorageProviderType.Postgres && _dialect != StorageProviderType.SqlServer)
                {
                    // Counts the table's columns whose name equals the parameter; a count of 1
                    // means the column is already present.
                    await using var probe = Cmd(c, null, $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = @n", ("@n", PS(col)));
                    // Convert.ToInt32 accepts whatever numeric type the provider returns for
                    // COUNT(*), and the invariant culture keeps that conversion independent of the
                    // machine locale.
                    if (Convert.ToInt32(await probe.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture) > 0)
                        continue;
                }

                // No transaction is passed, so each ALTER stands alone: if one fails, the columns
                // added before it remain, and a rerun skips them through the guards.
                await using var cmd = Cmd(c, null, sql);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }

        // Dialect wrappers for idempotent CREATE TABLE / CREATE INDEX.
        private string CreateTable(string name, string columns) => _dialect switch
        {
            StorageProviderType.SqlServer => $"IF OBJECT_ID(N'dbo.{name}', N'U') IS NULL CREATE TABLE dbo.{name} ({columns})",
            _ => $"CREATE TABLE IF NOT EXISTS {name} ({columns})",
        };

        /// <summary>
        /// The SqlServer guard and IF NOT EXISTS both test only the index name, so changing an
        /// index's columns while keeping its name leaves an existing database with the old
        /// definition.
        /// </summary>
        private string CreateIndex(string name, string table, string columns, bool unique = false) => _dialect switch
        {
            // SqlServer has no CREATE INDEX IF NOT EXISTS — guard it with sys.indexes instead.
            StorageProviderType.SqlServer => $"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'{name}' AND object_id = OBJECT_ID(N'dbo.{table}')) CREATE {(unique ? "UNIQUE " : "")}INDEX {name} ON dbo.{table} ({columns})",
            _ => $"CREATE {(unique ? "UNIQUE " : "")}INDEX IF NOT EXISTS {name} ON {table} ({columns})",
        };

        // Reader column order MUST match DomainCols (0..48).
        private static BackupMxDomain MapDomain(DbDataReader r) => new()
        {
            DomainId = ReadGuid(r[0]),
            TenantId = ReadGuid(r[1]),
            DomainName = ReadStr(r[2]),
            Mode = ReadStr(r[3]),
            Enabled = ReadBool(r[4]),
            VerificationToken = ReadStr(r[5]),
            VerifiedAtUtc = ReadTimeN(r[6]),
            VerificationMethod = ReadStr(r[7]),
            TargetHost = ReadStr(r[8]),
            TargetPort = ReadInt(r[9]),
            AllowCustomTargetHost = ReadBool(r[10]),
            M365Cloud = ReadStr(r[11]),
            EntraTenantId = ReadStrN(r[12]),
            GraphClientId = ReadStrN(r[13]),
            CredentialType = ReadStr(r[14]),
            SecretSourceId = ReadGuidN(r[15]),
            CertificateThumbprint = ReadStrN(r[16]),
            AllowPlusAddressing = ReadBool(r[17]),
            HoldDays = ReadInt(r[18]),
            DrainRatePerMin = ReadInt(r[19]),
            MaxConcurrentConnections = ReadInt(r[20]),
            VipAddresses = ReadJsonArray(r[21]),
            AlertEmails = ReadJsonArray(r[22]),
            AlertWebhookUrl = ReadStrN(r[23]),
            AlertWebhookSecretProtected = ReadStrN(r[24]),
            CircuitState = ReadStr(r[25]),
            CircuitChangedAtUtc = ReadTime(r[26]),
            ConsecutiveFailures = ReadInt(r[27]),
            LastEopError = ReadStrN(r[28]),
            LastCanaryAtUtc = ReadTimeN(r[29]),
            LastSelfTestAtUtc = ReadTimeN(r[30]),
            LastSelfTestOk = ReadBool(r[31]),
            LastSelfTestSummary = ReadStrN(r[32]),
            LastSyncAtUtc = ReadTimeN(r[33]),
            LastSyncOk = ReadBool(r[34]),
            LastSyncError = ReadStrN(r[35]),
            SyncFrozen = ReadBool(r[36]),
            GraphDeltaUsersLink = ReadStrN(r[37]),
            GraphDeltaGroupsLink = ReadStrN(r[38]),
            RecipientCount = ReadInt(r[39]),
            CreatedAtUtc = ReadTime(r[40]),
            UpdatedAtUtc = ReadTime(r[41]),
            ContinuityEmergencyActive = r[42] is not DBNull && r[42] != null && ReadBool(r[42]),
            ContinuityEmergencyActivatedAtUtc = ReadTimeN(r[43]),
            ContinuityAutoActivateMinutes = r[44] is DBNull || r[44] == null ? 0 : Math.Max(0, ReadInt(r[44])),
            ShadowRetentionDays = r[45] is DBNull || r[45] == null ? 30 : Math.Clamp(ReadInt(r[45]), 7, 365),
            ContinuityJournalToken = ReadStr(r[46]),
            ContinuityRequireMicrosoftIp = r[47] is DBNull || r[47] == null || ReadBool(r[47]),
            ContinuityDkimSelector = string.IsNullOrWhiteSpace(ReadStrN(r[48])) ? "nxfallback" : ReadStr(r[48]),
        };

        // Optional tenantId filter; null lists every domain.
        public async Task<IReadOnlyList<BackupMxDomain>> ListDomainsAsync(Guid? tenantId = null, CancellationToken ct = default)
        {
            // Both branches order by domain_name and then domain_id, so the list order is
            // repeatable even if two rows share a name on a database without the unique index.
            if (tenantId.HasValue)
                return await QueryAsync(
                    $"SELECT {DomainCols} FROM {T(DomainsTable)} WHERE tenant_id = @tid ORDER BY domain_name ASC, domain_id ASC",
                    new[] { ("@tid", PG(tenantId.Value)) },
                    MapDomain,
                    ct).ConfigureAwait(false);

            // An empty parameter array is passed because the unfiltered query has no placeholders.
            return await QueryAsync(
                $"SELECT {DomainCols} FROM {T(DomainsTable)} ORDER BY domain_name ASC, domain_id ASC",
                Array.Empty<(string, ParamSpec)>(),
                MapDomain,
                ct).ConfigureAwait(false);
        }

        /// <summary>
        /// domain_id is the primary key, so the query yields zero or one row; FirstOrDefault turns
        /// zero rows into null.
        /// </summary>
        public async Task<BackupMxDomain?> GetDomainByIdAsync(Guid domainId, CancellationToken ct = default) =>
            (await QueryAsync(
                $"SELECT {DomainCols} FROM {T(DomainsTable)} WHERE domain_id = @id",
                new[] { ("@id", PG(domainId)) },
                MapDomain,
                ct).ConfigureAwait(false)).FirstOrDefault();

        /// <summary>
        /// Returns null for a name that is blank after normalization or that has no registry row.
        /// </summary>
        public async Task<BackupMxDomain?> GetDomainByNameAsync(string domainName, CancellationToken ct = default)
        {
            // Uses the same normalization as UpsertDomainAsync, so a lookup matches the form the
            // name was stored in.
            var name = NormalizeDomain(domainName);
            // A blank name returns null without touching the database.
            if (name.Length == 0) return null;

            // The unique index on domain_name means at most one row can match here.
            return (await QueryAsync(
                $"SELECT {DomainCols} FROM {T(DomainsTable)} WHERE domain_name = @name",
                new[] { ("@name", PS(name)) },
                MapDomain,
                ct).ConfigureAwait(false)).FirstOrDefault();
        }

        // Insert-or-replace by domain_id; lowercases host/cloud/name on the way in.
        public Task UpsertDomainAsync(BackupMxDomain d, CancellationToken ct = default) =>
            WriteAsync(async c =>
            {
                // Normalized exactly as GetDomainByNameAsync does, so a domain written here can be
                // found again by name.
                var name = NormalizeDomain(d.DomainName);
                // The check runs before any transaction is opened, so an empty name changes
                // nothing.
                if (name.Length == 0) throw new ArgumentException("BackupMxDomain.DomainName must not be empty.", nameof(d));
                // One clock read is used for the stored update time.
                var now = DateTimeOffset.UtcNow;
                // Stored update times never fall behind the clock: a caller time of 10:00 with now
                // at 10:05 is stored as 10:05, while a caller time of 10:10 is kept as 10:10.
                var updatedAt = d.UpdatedAtUtc > now ? d.UpdatedAtUtc : now;
                // One parameter list serves both the UPDATE and the INSERT. Blank strings get
                // defaults, such as mode "backup_mx" and cloud "global". The target host is
                // trimmed of spaces and then dots and lowercased, so " MX.Example.COM. " becomes
                // "mx.example.com". Auto-activate minutes are clamped to 0..1440, so 2000 becomes
                // 1440. Retention days of 0 or less become 30 and are then clamped to 7..365, so 3
                // becomes 7 and 400 becomes 365.
                var ps = new List<(string, ParamSpec)>(42)
                {
                    ("@id", PG(d.DomainId)),
                    ("@tenant", PG(d.TenantId)),
                    ("@name", PS(name)),
                    ("@mode", PS(string.IsNullOrWhiteSpace(d.Mode) ? "backup_mx" : d.Mode.Trim())),
                    ("@enabled", PB(d.Enabled)),
                    ("@vtok", PS(d.VerificationToken ?? string.Empty)),
                    ("@vat", PT(d.VerifiedAtUtc)),
                    ("@vmeth", PS(string.IsNullOrWhiteSpace(d.VerificationMethod) ? "unverified" : d.VerificationMethod.Trim())),
                    ("@thost", PS((d.TargetHost ?? string.Empty).Trim().Trim('.').ToLowerInvariant())),
                    ("@tport", PI(d.TargetPort)),
                    ("@allowCustom", PB(d.AllowCustomTargetHost)),
                    ("@cloud", PS(string.IsNullOrWhiteSpace(d.M365Cloud) ? "global" : d.M365Cloud.Trim().ToLowerInvariant())),
                    ("@entra", PS(d.EntraTenantId)),
                    ("@client", PS(d.GraphClientId)),
                    ("@cred", PS(string.IsNullOrWhiteSpace(d.CredentialType) ? "secret" : d.CredentialType.Trim())),
                    ("@secId", PG(d.SecretSourceId)),
                    ("@thumb", PS(d.CertificateThumbprint)),
                    ("@plus", PB(d.AllowPlusAddressing)),
                    ("@hold", PI(d.HoldDays)),
                    ("@drain", PI(d.DrainRatePerMin)),
                    ("@maxConn", PI(d.MaxConcurrentConnections)),
                    ("@vips", PS(SerializeLowerArray(d.VipAddresses))),
                    ("@alerts", PS(SerializeLowerArray(d.AlertEmails))),
                    ("@whUrl", PS(d.AlertWebhookUrl)),
                    ("@whSec", PS(d.AlertWebhookSecretProtected)),
                    ("@cState", PS(string.IsNullOrWhiteSpace(d.CircuitState) ? "healthy" : d.CircuitState.Trim())),
                    ("@cChanged", PT(d.CircuitChangedAtUtc)),
                    ("@cFails", PI(d.ConsecutiveFailures)),
                    ("@eopErr", PS(d.LastEopError)),
                    ("@canary", PT(d.LastCanaryAtUtc)),
                    ("@stAt", PT(d.LastSelfTestAtUtc)),
                    ("@stOk", PB(d.LastSelfTestOk)),
                    ("@stSum", PS(d.LastSelfTestSummary)),
                    ("@syncAt", PT(d.LastSyncAtUtc)),
                    ("@syncOk", PB(d.LastSyncOk)),
                    ("@syncErr", PS(d.LastSyncError)),
                    ("@frozen", PB(d.SyncFrozen)),
                    ("@uDelta", PS(d.GraphDeltaUsersLink)),
                    ("@gDelta", PS(d.GraphDeltaGroupsLink)),
                    ("@rcptCnt", PI(d.RecipientCount)),
                    ("@created", PT(d.CreatedAtUtc)),
                    ("@updated", PT(updatedAt)),
                    // Insert uses the caller's UpdatedAtUtc so an explicitly stale caller
                    // timestamp survives the first write.
                    ("@insertUpdated", PT(d.UpdatedAtUtc)),
                    ("@cEmerg", PB(d.ContinuityEmergencyActive)),
                    ("@cEmergAt", PT(d.ContinuityEmergencyActivatedAtUtc)),
                    ("@cAutoMin", PI(Math.Clamp(d.ContinuityAutoActivateMinutes, 0, 1440))),
                    ("@sRetDays", PI(Math.Clamp(d.ShadowRetentionDays <= 0 ? 30 : d.ShadowRetentionDays, 7, 365))),
                    ("@cJnlTok", PS(d.ContinuityJournalToken ?? string.Empty)),
                    ("@cReqMsIp", PB(d.ContinuityRequireMicrosoftIp)),
                    ("@cDkimSel", PS(string.IsNullOrWhiteSpace(d.ContinuityDkimSelector) ? "nxfallback" : d.ContinuityDkimSelector.Trim().ToLowerInvariant())),
                };

                // Every column except domain_id and created_at_utc is rewritten, so an existing
                // row keeps its original creation time, and its update time comes from the
                // adjusted @updated value.
                var updateSql = $"""
                    UPDATE {T(DomainsTable)}
                    SET tenant_id = @tenant,
                        domain_name = @name,
                        mode = @mode,
                        enabled = @enabled,
                        verification_token = @vtok,
                        verified_at_utc = @vat,
                        verification_method = @vmeth,
                        target_host = @thost,
                        target_port = @tport,
                        allow_custom_target_host = @allowCustom,
                        m365_cloud = @cloud,
                        entra_tenant_id = @entra,
                        graph_client_id = @client,
                        credential_type = @cred,
                        secret_source_id = @secId,
                        certificate_thumbprint = @thumb,
                        allow_plus_addressing = @plus,
                        hold_days = @hold,
                        drain_rate_per_min = @drain,
                        max_concurrent_connections = @maxConn,
                        vip_addresses_json = @vips,
                        alert_emails_json = @alerts,
                        alert_webhook_url = @whUrl,
                        alert_webhook_secret_protected = @whSec,
                        circuit_state = @cState,
                        circuit_changed_at_utc = @cChanged,
                        consecutive_failures = @cFails,
                        last_eop_error = @eopErr,
                        last_canary_at_utc = @canary,
                        last_self_test_at_utc = @stAt,
                        last_self_test_ok = @stOk,
                        last_self_test_summary = @stSum,
                        last_sync_at_utc = @syncAt,
                        last_sync_ok = @syncOk,
                        last_sync_error = @syncErr,
                        sync_frozen = @frozen,
                        graph_delta_users_link = @uDelta,
                        graph_delta_groups_link = @gDelta,
                        recipient_count = @rcptCnt,
                        updated_at_utc = @updated,
                        continuity_emergency_active = @cEmerg,
                        continuity_emergency_activated_at_utc = @cEmergAt,
                        continuity_auto_activate_minutes = @cAutoMin,
                        shadow_retention_days = @sRetDays,
                        continuity_journal_token = @cJnlTok,
                        continuity_require_microsoft_ip = @cReqMsIp,
                        continuity_dkim_selector = @cDkimSel
                    WHERE domain_id = @id
                    """;

                // The column names come from DomainCols while the 49 placeholders are written out
                // by hand, so their order must match DomainCols exactly. The insert stores
                // @insertUpdated, the caller's unadjusted time, rather than @updated.
                var insertSql = $"""
                    INSERT INTO {T(DomainsTable)} ({DomainCols})
                    VALUES (
                        @id, @tenant, @name, @mode, @enabled, @vtok, @vat, @vmeth,
                        @thost, @tport, @allowCustom, @cloud, @entra, @client, @cred,
                        @secId, @thumb, @plus, @hold, @drain, @maxConn,
                        @vips, @alerts, @whUrl, @whSec, @cState, @cChanged,
                        @cFails, @eopErr, @canary, @stAt, @stOk, @stSum,
                        @syncAt, @syncOk, @syncErr, @frozen, @uDelta, @gDelta,
                        @rcptCnt, @created, @insertUpdated,
                        @cEmerg, @cEmergAt, @cAutoMin, @sRetDays, @cJnlTok, @cReqMsIp, @cDkimSel
                    )
                    """;

                // The UPDATE and any fallback INSERT share this transaction, so they commit
                // together or not at all.
                await using var tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);

                // The same parameter list is bound to both commands, so the names in both SQL
                // texts must match its entries.
                await using var u = Cmd(c, tx, updateSql, ps);
                // The affected-row count decides the path: at most one row can match because
                // domain_id is the primary key.
                var affected = await u.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                // Zero rows means no row has this domain_id yet. If the name already belongs to
                // another domain_id, the insert violates the unique name index, and the
                // uncommitted transaction is rolled back when it is disposed.
                if (affected == 0)
                {
                    // Only reached for a new domain_id, so created_at_utc is written only once, at
                    // first insert.
                    await using var ins = Cmd(c, tx, insertSql, ps);
                    await ins.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // Nothing is visible to other connections until this commit succeeds.
                await tx.CommitAsync(ct).ConfigureAwait(false);
                // The integer goes back to WriteAsync; callers of UpsertDomainAsync only await
                // completion.
                return 0;
            }, ct);

        // Removes the domain plus its dependent outbox/dedup/stat/queue/recipient rows in one
        // transaction (no FK cascade assumed on any dialect).
        public Task DeleteDomainAsync(Guid domainId, CancellationToken ct = default) =>
            WriteAsync(async c =>
            {
                // A single transaction spans all six deletes, so a failure on any table leaves
                // every table as it was once the transaction is disposed uncommitted.
                await using var tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);
                // Dependent tables are cleared before DomainsTable, so the registry row is the
                // last one removed. An unknown id deletes zero rows everywhere and still commits.
                foreach (var t in new[] { ContinuityOutboxTable, ShadowDedupTable, HourlyStatsTable, QueueTable, RecipientsTable, DomainsTable })
                {
                    // Every listed table has a domain_id column, so the same statement and
                    // parameter work for each one.
                    await using var d = Cmd(c, tx, $"DELETE FROM {T(t)} WHERE domain_id = @id", ("@id", PG(domainId)));
                    await d.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                // The commit comes only after all six deletes have run.
                await tx.CommitAsync(ct).ConfigureAwait(false);
                // The integer goes back to WriteAsync; callers of DeleteDomainAsync only await
                // completion.
                return 0;
            }, ct);
    }
}
