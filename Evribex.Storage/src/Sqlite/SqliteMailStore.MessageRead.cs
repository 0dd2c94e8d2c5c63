/*
 * Writes a message's delivery-log rows, technical evidence and signature state, and hands out one
 * lasting encryption salt, all in the store's SQLite database. Every write first waits on the
 * shared _writeLock and releases it in a finally block, so write statements never overlap. The
 * salt is kept in store_secrets and cached in _encryptionSalt, which _encryptionSaltGate guards.
 * Evidence is written only once per row, while the authentication state of a message is
 * overwritten on every call.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Evribex.Core.Domain;

namespace Evribex.Storage.Sqlite;

/// <summary>Delivery log, technical evidence and authentication state of read messages for <see cref="SqliteMailStore"/>.</summary>
public sealed partial class SqliteMailStore
{
    /// <summary>
    /// Row name under which the salt is kept in store_secrets.
    /// </summary>
    private const string EncryptionSaltName = "evidence-encryption-salt";
    /// <summary>
    /// Monitor held for the whole first load, so only one thread reads or creates the salt.
    /// </summary>
    private readonly object _encryptionSaltGate = new();
    /// <summary>
    /// Cached salt; null until the first GetEncryptionSalt call finishes, then returned as is.
    /// </summary>
    private byte[]? _encryptionSalt;

    /// <inheritdoc />
    public async Task InsertDeliveryLogAsync(MessageDeliveryLogEntry entry, CancellationToken cancellationToken = default)
    {
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO message_delivery_log
(id, principal_id, mailbox_id, message_id, smtp_transaction_id, smtp_session_id, event_type, client_ip, mailbox_folder_name, event_metadata_json, created_at_utc)
VALUES ($id, $pid, $mb, $mid, $tx, $sess, $type, $ip, $folder, $json, $at);";
            // Ids are stored as their default Guid text form.
            cmd.Parameters.AddWithValue("$id", entry.Id.ToString());
            cmd.Parameters.AddWithValue("$pid", entry.PrincipalId.ToString());
            cmd.Parameters.AddWithValue("$mb", entry.MailboxId.ToString());
            cmd.Parameters.AddWithValue("$mid", entry.MessageMetadataId.ToString());
            // Optional values become DBNull so the column gets SQL NULL rather than an empty
            // value.
            cmd.Parameters.AddWithValue("$tx", (object?)entry.SmtpTransactionId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$sess", (object?)entry.SmtpSessionId ?? DBNull.Value);
            // The event type is stored as its numeric enum value.
            cmd.Parameters.AddWithValue("$type", (int)entry.EventType);
            cmd.Parameters.AddWithValue("$ip", (object?)entry.ClientIpAddress?.ToString() ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$folder", (object?)entry.MailboxFolderName ?? DBNull.Value);
            // A missing metadata payload is stored as an empty JSON object, so the column never
            // holds NULL.
            cmd.Parameters.AddWithValue("$json", entry.EventMetadataJson ?? "{}");
            // Converted to UTC and written as round-trip text, so any offset on the entry is
            // normalized first.
            cmd.Parameters.AddWithValue("$at", entry.CreatedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <inheritdoc />
    public byte[] GetEncryptionSalt()
    {
        // The monitor is taken before _writeLock. A second caller waits here and then gets the
        // cached value.
        lock (_encryptionSaltGate)
        {
            if (_encryptionSalt is not null) return _encryptionSalt;
            _writeLock.Wait();
            try
            {
                // Blocks on the async open because this method is synchronous.
                using var conn = OpenAsync(CancellationToken.None).GetAwaiter().GetResult();
                using (var insert = conn.CreateCommand())
                {
                    // INSERT OR IGNORE creates the salt only when no row with this name exists. A
                    // later call's fresh 32 random bytes are dropped, and the SELECT below returns
                    // the first stored value.
                    insert.CommandText = "INSERT OR IGNORE INTO store_secrets (name, value) VALUES ($n, $v);";
                    insert.Parameters.AddWithValue("$n", EncryptionSaltName);
                    insert.Parameters.AddWithValue("$v", RandomNumberGenerator.GetBytes(32));
                    insert.ExecuteNonQuery();
                }
                using var select = conn.CreateCommand();
                select.CommandText = "SELECT value FROM store_secrets WHERE name = $n;";
                select.Parameters.AddWithValue("$n", EncryptionSaltName);
                // The row is present after the insert above, so the value is read back as a blob.
                _encryptionSalt = (byte[])select.ExecuteScalar()!;
            }
            finally
            {
                _writeLock.Release();
            }
            return _encryptionSalt;
        }
    }

    /// <inheritdoc />
    public async Task<bool> TrySetMailTechnicalEvidenceAsync(Guid principalId, Guid messageId, string protectedEvidenceJson,
        int calculatedTechnicalRisk, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            // INSERT OR IGNORE never overwrites evidence. When a constraint rejects the row, the
            // stored JSON, risk and timestamp stay.
            await using (var insert = conn.CreateCommand())
            {
                insert.CommandText = @"INSERT OR IGNORE INTO message_technical_evidence
(message_id, principal_id, protected_evidence_json, calculated_technical_risk, created_at_utc)
VALUES ($mid, $pid, $json, $risk, $at);";
                insert.Parameters.AddWithValue("$mid", messageId.ToString());
                insert.Parameters.AddWithValue("$pid", principalId.ToString());
                insert.Parameters.AddWithValue("$json", protectedEvidenceJson);
                insert.Parameters.AddWithValue("$risk", calculatedTechnicalRisk);
                insert.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await using var select = conn.CreateCommand();
            // The count is taken after the insert, so it covers a row written now and one written
            // earlier.
            select.CommandText = "SELECT COUNT(*) FROM message_technical_evidence WHERE message_id = $mid AND principal_id = $pid;";
            select.Parameters.AddWithValue("$mid", messageId.ToString());
            select.Parameters.AddWithValue("$pid", principalId.ToString());
            // Returns true when at least one row holds both ids, whether or not this call inserted
            // it. Returns false only when none does.
            return Convert.ToInt64(await select.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture) > 0;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task SetMessageAuthenticationStateAsync(Guid principalId, Guid messageId, bool signatureValid, bool isSigned,
        bool signerUnknown, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // An upsert keyed on message_id. A repeated call replaces the principal, all three
            // flags and the timestamp with the latest values.
            cmd.CommandText = @"INSERT INTO message_authentication_state
(message_id, principal_id, signature_valid, is_signed, signer_unknown, updated_at_utc)
VALUES ($mid, $pid, $valid, $signed, $unknown, $at)
ON CONFLICT(message_id) DO UPDATE SET principal_id = excluded.principal_id, signature_valid = excluded.signature_valid,
    is_signed = excluded.is_signed, signer_unknown = excluded.signer_unknown, updated_at_utc = excluded.updated_at_utc;";
            cmd.Parameters.AddWithValue("$mid", messageId.ToString());
            cmd.Parameters.AddWithValue("$pid", principalId.ToString());
            // The flags are stored as 1 or 0.
            cmd.Parameters.AddWithValue("$valid", signatureValid ? 1 : 0);
            cmd.Parameters.AddWithValue("$signed", isSigned ? 1 : 0);
            cmd.Parameters.AddWithValue("$unknown", signerUnknown ? 1 : 0);
            cmd.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
