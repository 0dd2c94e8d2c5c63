/*
 * Part of the SQLite mail store: one helper brings the domains table up to date, and a query loads
 * one SMTP queue item by id together with its recipients. The helper reads the table's current
 * column names first, then runs an ALTER only for each listed column not yet present, so running
 * it again changes nothing. The queue lookup reads the row, disposes that reader, and only then
 * loads the recipients over the same connection.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Sqlite;

public sealed partial class SqliteMailStore : IMailStore, ISmtpQueueRetentionStore
{
    private static async Task EnsureDomainColumnsAsync(SqliteConnection conn, CancellationToken ct)
    {
        // Case-insensitive because SQLite treats column names without regard to case, so a
        // differently cased existing column still counts as present.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(domains);";
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // Column 1 of each table_info row holds the column name.
                existing.Add(reader.GetString(1));
            }
        }

        (string Column, string Ddl)[] columns =
        {
            ("bimi_enabled", "ALTER TABLE domains ADD COLUMN bimi_enabled INTEGER NOT NULL DEFAULT 0;"),
            ("bimi_selector", "ALTER TABLE domains ADD COLUMN bimi_selector TEXT NOT NULL DEFAULT 'default';"),
            ("bimi_logo_url", "ALTER TABLE domains ADD COLUMN bimi_logo_url TEXT NULL;"),
            ("bimi_authority_url", "ALTER TABLE domains ADD COLUMN bimi_authority_url TEXT NULL;"),
            ("bimi_hosted_svg", "ALTER TABLE domains ADD COLUMN bimi_hosted_svg TEXT NULL;"),
            ("bimi_hosted_vmc_pem", "ALTER TABLE domains ADD COLUMN bimi_hosted_vmc_pem TEXT NULL;"),
            ("dkim_signing_mode", "ALTER TABLE domains ADD COLUMN dkim_signing_mode TEXT NOT NULL DEFAULT '';"),
            ("dkim_rsa_selector", "ALTER TABLE domains ADD COLUMN dkim_rsa_selector TEXT NOT NULL DEFAULT 's2026';"),
            ("dkim_rsa_private_key_pem", "ALTER TABLE domains ADD COLUMN dkim_rsa_private_key_pem TEXT NULL;"),
            ("dkim_ed25519_selector", "ALTER TABLE domains ADD COLUMN dkim_ed25519_selector TEXT NOT NULL DEFAULT 'ed2026';"),
            ("dkim_ed25519_private_key_pem", "ALTER TABLE domains ADD COLUMN dkim_ed25519_private_key_pem TEXT NULL;"),
            ("mta_sts_mode", "ALTER TABLE domains ADD COLUMN mta_sts_mode TEXT NOT NULL DEFAULT '';"),
            ("mta_sts_max_age_seconds", "ALTER TABLE domains ADD COLUMN mta_sts_max_age_seconds INTEGER NOT NULL DEFAULT 0;"),
            ("mta_sts_mx_hosts", "ALTER TABLE domains ADD COLUMN mta_sts_mx_hosts TEXT NOT NULL DEFAULT '';")
        };

        // Each ALTER runs on its own, in list order, so a failure stops the loop with earlier
        // columns already added. NOT NULL columns carry defaults because SQLite requires one to
        // add such a column to a table that may already hold rows.
        foreach (var (column, ddl) in columns)
        {
            if (existing.Contains(column))
            {
                continue;
            }

            await using var alter = conn.CreateCommand();
            alter.CommandText = ddl;
            await alter.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    public async Task<SmtpQueueItem?> GetQueueItemAsync(Guid queueItemId, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using (var cmd = conn.CreateCommand())
        {
            // The id is bound as the Guid's default string form, so stored ids must use that form
            // to match.
            cmd.CommandText = "SELECT * FROM smtp_queue WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", queueItemId.ToString());

            SmtpQueueItem item;
            await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                if (!await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    return null;
                }

                // Recipients start empty here and are filled in after the reader closes.
                item = ReadQueueItem(reader, Array.Empty<SmtpQueueRecipient>());
            }

            // The reader's block has disposed it by now, so the recipient query runs with no open
            // reader on the connection. The with expression returns a copy carrying the loaded
            // recipients.
            return item with { Recipients = await LoadQueueRecipientsAsync(conn, item.Id, ct).ConfigureAwait(false) };
        }
    }
}
