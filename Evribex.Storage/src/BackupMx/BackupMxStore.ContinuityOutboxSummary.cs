/*
 * Counts one domain's continuity outbox rows by status and holds shared column lists and dialect
 * helpers used across the store's partial class. The summary opens a read connection, runs one
 * aggregate query with status names bound as parameters, and maps the three counts into a summary
 * record. The column lists give the queue and outbox fields with the prefix each dialect needs in
 * a RETURNING or OUTPUT clause.
 */
using System.Data.Common;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Evribex.Core.Domain;

namespace Evribex.Storage.BackupMx;

public sealed partial class BackupMxStore : IBackupMxStore
{
    public async Task<BackupMxContinuityOutboxSummary> GetContinuityOutboxSummaryAsync(Guid domainId, CancellationToken ct = default)
    {
        await using var c = await OpenReadAsync(ct).ConfigureAwait(false);
        // Pending and processing share one bucket. COALESCE turns the NULL that SUM yields over
        // zero matching rows into 0, so a domain with no outbox rows reports 0, 0, 0.
        await using var cmd = Cmd(c, null, $@"SELECT
    COALESCE(SUM(CASE WHEN status IN (@sPend, @sProc) THEN 1 ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN status = @sSynced THEN 1 ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN status = @sFailed THEN 1 ELSE 0 END), 0)
FROM {T(ContinuityOutboxTable)}
WHERE domain_id = @dom",
            ("@dom", PG(domainId)),
            ("@sPend", PS("pending")),
            ("@sProc", PS("processing")),
            ("@sSynced", PS("synced")),
            ("@sFailed", PS("failed")));

        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // An aggregate without GROUP BY returns one row, so this fallback only guards an empty
        // reader.
        if (!await r.ReadAsync(ct).ConfigureAwait(false))
            return new BackupMxContinuityOutboxSummary(0, 0, 0);

        return new BackupMxContinuityOutboxSummary(
            ReadInt(r[0]),
            ReadInt(r[1]),
            ReadInt(r[2]));
    }

    private static readonly TimeSpan SoftDeleteGraceWindow = TimeSpan.FromHours(72);

    /// <summary>
    /// Postgres RETURNING refers to the table alias q, while SQL Server OUTPUT reads the INSERTED
    /// pseudo-table. Keep each pair of lists in the same column order.
    /// </summary>
    private static readonly string PostgresReturningQueueCols =
        PrefixColumns(
            "queue_id, domain_id, tenant_id, domain_name, envelope_from, recipients_json, is_vip, header_from_authenticated, header_from_address, subject, message_id_header, size_bytes, encrypted_blob_path, plain_sha256_hex, status, attempts, created_at_utc, next_attempt_at_utc, hold_until_utc, completed_at_utc, last_smtp_code, last_smtp_response, target_host_used, tls_verified",
            "q.");

    private static readonly string SqlServerOutputQueueCols =
        PrefixColumns(
            "queue_id, domain_id, tenant_id, domain_name, envelope_from, recipients_json, is_vip, header_from_authenticated, header_from_address, subject, message_id_header, size_bytes, encrypted_blob_path, plain_sha256_hex, status, attempts, created_at_utc, next_attempt_at_utc, hold_until_utc, completed_at_utc, last_smtp_code, last_smtp_response, target_host_used, tls_verified",
            "INSERTED.");

    private static readonly string PostgresReturningOutboxCols =
        PrefixColumns(
            "outbox_id, domain_id, tenant_id, principal_id, sender_address, internet_message_id, subject, recipients_json, blob_sha256_hex, size_bytes, status, attempts, last_error, external_graph_id, created_at_utc, next_attempt_at_utc, synced_at_utc",
            "o.");

    private static readonly string SqlServerOutputOutboxCols =
        PrefixColumns(
            "outbox_id, domain_id, tenant_id, principal_id, sender_address, internet_message_id, subject, recipients_json, blob_sha256_hex, size_bytes, status, attempts, last_error, external_graph_id, created_at_utc, next_attempt_at_utc, synced_at_utc",
            "INSERTED.");

    /// <summary>
    /// Pairs a parameter value with its kind.
    /// </summary>
    private readonly record struct ParamSpec(object Value, ParamKind Kind);

    /// <summary>
    /// SQL Server gets a bounded NVARCHAR(n). Other dialects use TEXT and ignore n.
    /// </summary>
    private string TextColumn(int n) => _dialect == StorageProviderType.SqlServer ? $"NVARCHAR({n})" : "TEXT";
    private string AddedTextColumn(int n) => _dialect == StorageProviderType.SqlServer ? $"NVARCHAR({n})" : "TEXT";
}
