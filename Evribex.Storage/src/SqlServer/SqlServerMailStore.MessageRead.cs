/*
 * Stores per-message records for the mail store: delivery log rows, one technical evidence row per
 * message, and a signature authentication state that is replaced on each write. It also creates
 * and caches one random salt shared by every process using the database. Each async method opens
 * its own connection and runs a single statement batch.
 */
using System.Security.Cryptography;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Microsoft.Data.SqlClient;

namespace Evribex.Storage.SqlServer;

/// <summary>Delivery log, technical evidence and authentication state of read messages for <see cref="SqlServerMailStore"/>.</summary>
public sealed partial class SqlServerMailStore : IMailStore, ISmtpQueueRetentionStore
{
    private const string EncryptionSaltName = "evidence-encryption-salt";
    private readonly object _encryptionSaltGate = new();
    /// <summary>
    /// Null until the first GetEncryptionSalt call, then reused for the life of this instance;
    /// reads and writes happen only under _encryptionSaltGate.
    /// </summary>
    private byte[]? _encryptionSalt;

    public async Task InsertDeliveryLogAsync(MessageDeliveryLogEntry entry, CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO dbo.message_delivery_log
(id, principal_id, mailbox_id, message_id, smtp_transaction_id, smtp_session_id, event_type, client_ip, mailbox_folder_name, event_metadata_json, created_at_utc)
VALUES (@id, @pid, @mb, @mid, @tx, @sess, @type, @ip, @folder, @json, @at)";
        cmd.Parameters.AddWithValue("@id", entry.Id);
        cmd.Parameters.AddWithValue("@pid", entry.PrincipalId);
        cmd.Parameters.AddWithValue("@mb", entry.MailboxId);
        cmd.Parameters.AddWithValue("@mid", entry.MessageMetadataId);
        cmd.Parameters.AddWithValue("@tx", (object?)entry.SmtpTransactionId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sess", (object?)entry.SmtpSessionId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@type", (int)entry.EventType);
        // The address is stored in its string form; optional fields missing from the entry become
        // SQL NULL.
        cmd.Parameters.AddWithValue("@ip", (object?)entry.ClientIpAddress?.ToString() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@folder", (object?)entry.MailboxFolderName ?? DBNull.Value);
        // The column is NOT NULL, so missing metadata is stored as an empty JSON object.
        cmd.Parameters.AddWithValue("@json", entry.EventMetadataJson ?? "{}");
        cmd.Parameters.AddWithValue("@at", entry.CreatedAtUtc.ToUniversalTime());
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public byte[] GetEncryptionSalt()
    {
        // Synchronous, and the lock is held across both database round trips, so concurrent first
        // callers wait and the salt is loaded once per instance.
        lock (_encryptionSaltGate)
        {
            if (_encryptionSalt is not null) return _encryptionSalt;
            using var conn = new SqlConnection(_connectionString);
            conn.Open();
            using (var insert = conn.CreateCommand())
            {
                // UPDLOCK and HOLDLOCK keep the name locked from the check to the insert, so among
                // processes racing on an empty table only the first insert lands. The select below
                // then returns that winner's bytes, so every process derives the same salt.
                insert.CommandText = @"INSERT INTO dbo.store_secrets (name, value)
SELECT @n, @v WHERE NOT EXISTS (SELECT 1 FROM dbo.store_secrets WITH (UPDLOCK, HOLDLOCK) WHERE name = @n)";
                insert.Parameters.AddWithValue("@n", EncryptionSaltName);
                insert.Parameters.AddWithValue("@v", RandomNumberGenerator.GetBytes(32));
                insert.ExecuteNonQuery();
            }
            using var select = conn.CreateCommand();
            select.CommandText = "SELECT value FROM dbo.store_secrets WHERE name = @n";
            select.Parameters.AddWithValue("@n", EncryptionSaltName);
            _encryptionSalt = (byte[])select.ExecuteScalar()!;
            return _encryptionSalt;
        }
    }

    public async Task<bool> TrySetMailTechnicalEvidenceAsync(Guid principalId, Guid messageId, string protectedEvidenceJson,
        int calculatedTechnicalRisk, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using (var insert = conn.CreateCommand())
        {
            // Insert-if-absent: evidence already present for the message is never overwritten, and
            // a second call inserts nothing.
            insert.CommandText = @"INSERT INTO dbo.message_technical_evidence
(message_id, principal_id, protected_evidence_json, calculated_technical_risk, created_at_utc)
SELECT @mid, @pid, @json, @risk, @at
WHERE NOT EXISTS (SELECT 1 FROM dbo.message_technical_evidence WITH (UPDLOCK, HOLDLOCK) WHERE message_id = @mid)";
            insert.Parameters.AddWithValue("@mid", messageId);
            insert.Parameters.AddWithValue("@pid", principalId);
            insert.Parameters.AddWithValue("@json", protectedEvidenceJson);
            insert.Parameters.AddWithValue("@risk", calculatedTechnicalRisk);
            insert.Parameters.AddWithValue("@at", DateTimeOffset.UtcNow);
            await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        await using var select = conn.CreateCommand();
        // True when the message's evidence row belongs to this principal, whether it was inserted
        // now or earlier. False when another principal wrote it first.
        select.CommandText = "SELECT COUNT(*) FROM dbo.message_technical_evidence WHERE message_id = @mid AND principal_id = @pid";
        select.Parameters.AddWithValue("@mid", messageId);
        select.Parameters.AddWithValue("@pid", principalId);
        return Convert.ToInt64(await select.ExecuteScalarAsync(ct).ConfigureAwait(false)) > 0;
    }

    public async Task SetMessageAuthenticationStateAsync(Guid principalId, Guid messageId, bool signatureValid, bool isSigned,
        bool signerUnknown, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Update first and insert only when no row matched. The hints hold the key range, so two
        // concurrent writers for one message cannot both insert. The principal is overwritten
        // along with the flags.
        cmd.CommandText = @"UPDATE dbo.message_authentication_state WITH (UPDLOCK, HOLDLOCK)
SET principal_id = @pid, signature_valid = @valid, is_signed = @signed, signer_unknown = @unknown, updated_at_utc = @at
WHERE message_id = @mid;
IF @@ROWCOUNT = 0
    INSERT INTO dbo.message_authentication_state (message_id, principal_id, signature_valid, is_signed, signer_unknown, updated_at_utc)
    VALUES (@mid, @pid, @valid, @signed, @unknown, @at);";
        cmd.Parameters.AddWithValue("@mid", messageId);
        cmd.Parameters.AddWithValue("@pid", principalId);
        cmd.Parameters.AddWithValue("@valid", signatureValid);
        cmd.Parameters.AddWithValue("@signed", isSigned);
        cmd.Parameters.AddWithValue("@unknown", signerUnknown);
        cmd.Parameters.AddWithValue("@at", DateTimeOffset.UtcNow);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
