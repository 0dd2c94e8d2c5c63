/*
 * Writes per-message records for the mail store: a delivery log row for each event, one technical
 * evidence row per message, the latest authentication state per message, and a store-wide random
 * salt. Each method opens its own pooled connection and runs parameterized statements. Unique keys
 * with ON CONFLICT enforce the write-once and last-write-wins rules. The salt is read through the
 * database once and then cached on the instance.
 */
using System.Security.Cryptography;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Npgsql;

namespace Evribex.Storage.Postgres;

/// <summary>Delivery log, technical evidence and authentication state of read messages for <see cref="PostgresMailStore"/>.</summary>
public sealed partial class PostgresMailStore : IMailStore, ISmtpQueueRetentionStore, IAsyncDisposable
{
    private const string EncryptionSaltName = "evidence-encryption-salt";
    /// <summary>
    /// Guards both the salt cache and its first load, so concurrent callers on this instance run
    /// the load once.
    /// </summary>
    private readonly object _encryptionSaltGate = new();
    private byte[]? _encryptionSalt;

    public async Task InsertDeliveryLogAsync(MessageDeliveryLogEntry entry, CancellationToken cancellationToken = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO message_delivery_log
(id, principal_id, mailbox_id, message_id, smtp_transaction_id, smtp_session_id, event_type, client_ip, mailbox_folder_name, event_metadata_json, created_at_utc)
VALUES (@id, @pid, @mb, @mid, @tx, @sess, @type, @ip, @folder, @json, @at)";
        cmd.Parameters.AddWithValue("id", entry.Id);
        cmd.Parameters.AddWithValue("pid", entry.PrincipalId);
        cmd.Parameters.AddWithValue("mb", entry.MailboxId);
        cmd.Parameters.AddWithValue("mid", entry.MessageMetadataId);
        // Optional fields are written as SQL NULL, and missing metadata JSON becomes an empty
        // object.
        cmd.Parameters.AddWithValue("tx", (object?)entry.SmtpTransactionId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("sess", (object?)entry.SmtpSessionId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("type", (int)entry.EventType);
        // The client address is stored in its text form.
        cmd.Parameters.AddWithValue("ip", (object?)entry.ClientIpAddress?.ToString() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("folder", (object?)entry.MailboxFolderName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("json", entry.EventMetadataJson ?? "{}");
        // Converted to UTC before binding, so a local-time value is stored as the same instant.
        cmd.Parameters.AddWithValue("at", entry.CreatedAtUtc.ToUniversalTime());
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous, and the lock is held for the whole load. After the first success, the cached
    /// array is returned without touching the database. Insert-if-absent followed by a read makes
    /// every instance converge on the first salt written.
    /// </summary>
    public byte[] GetEncryptionSalt()
    {
        lock (_encryptionSaltGate)
        {
            if (_encryptionSalt is not null) return _encryptionSalt;
            using var conn = _dataSource.OpenConnection();
            using (var insert = conn.CreateCommand())
            {
                insert.CommandText = "INSERT INTO store_secrets (name, value) VALUES (@n, @v) ON CONFLICT (name) DO NOTHING";
                insert.Parameters.AddWithValue("n", EncryptionSaltName);
                // Fresh random bytes are offered on each load, and ON CONFLICT discards them when
                // a salt already exists.
                insert.Parameters.AddWithValue("v", RandomNumberGenerator.GetBytes(32));
                insert.ExecuteNonQuery();
            }
            using var select = conn.CreateCommand();
            select.CommandText = "SELECT value FROM store_secrets WHERE name = @n";
            select.Parameters.AddWithValue("n", EncryptionSaltName);
            // The insert just above guarantees a row, and the value is read back as a byte array.
            _encryptionSalt = (byte[])select.ExecuteScalar()!;
            return _encryptionSalt;
        }
    }

    /// <summary>
    /// Returns true when a row for this message and principal exists after the insert, whether it
    /// was written now or earlier. Because the conflict key is message_id alone, evidence already
    /// stored under another principal makes this return false without writing.
    /// </summary>
    public async Task<bool> TrySetMailTechnicalEvidenceAsync(Guid principalId, Guid messageId, string protectedEvidenceJson,
        int calculatedTechnicalRisk, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using (var insert = conn.CreateCommand())
        {
            insert.CommandText = @"INSERT INTO message_technical_evidence
(message_id, principal_id, protected_evidence_json, calculated_technical_risk, created_at_utc)
VALUES (@mid, @pid, @json, @risk, @at) ON CONFLICT (message_id) DO NOTHING";
            insert.Parameters.AddWithValue("mid", messageId);
            insert.Parameters.AddWithValue("pid", principalId);
            insert.Parameters.AddWithValue("json", protectedEvidenceJson);
            insert.Parameters.AddWithValue("risk", calculatedTechnicalRisk);
            insert.Parameters.AddWithValue("at", DateTimeOffset.UtcNow);
            await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        await using var select = conn.CreateCommand();
        select.CommandText = "SELECT COUNT(*) FROM message_technical_evidence WHERE message_id = @mid AND principal_id = @pid";
        select.Parameters.AddWithValue("mid", messageId);
        select.Parameters.AddWithValue("pid", principalId);
        return Convert.ToInt64(await select.ExecuteScalarAsync(ct).ConfigureAwait(false)) > 0;
    }

    /// <summary>
    /// Last write wins: a repeat call for the same message replaces every field, the principal
    /// included.
    /// </summary>
    public async Task SetMessageAuthenticationStateAsync(Guid principalId, Guid messageId, bool signatureValid, bool isSigned,
        bool signerUnknown, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO message_authentication_state
(message_id, principal_id, signature_valid, is_signed, signer_unknown, updated_at_utc)
VALUES (@mid, @pid, @valid, @signed, @unknown, @at)
ON CONFLICT (message_id) DO UPDATE SET principal_id = EXCLUDED.principal_id, signature_valid = EXCLUDED.signature_valid,
    is_signed = EXCLUDED.is_signed, signer_unknown = EXCLUDED.signer_unknown, updated_at_utc = EXCLUDED.updated_at_utc";
        cmd.Parameters.AddWithValue("mid", messageId);
        cmd.Parameters.AddWithValue("pid", principalId);
        cmd.Parameters.AddWithValue("valid", signatureValid);
        cmd.Parameters.AddWithValue("signed", isSigned);
        cmd.Parameters.AddWithValue("unknown", signerUnknown);
        // updated_at_utc is this server's clock at the time of the call.
        cmd.Parameters.AddWithValue("at", DateTimeOffset.UtcNow);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
