/*
 * Stores and reads SMTP queue items with their recipients, IP security rules, daily outbound
 * recipient counts and TLS certificate records in SQL Server tables. Each public method opens its
 * own connection through OpenConnectionAsync and runs one or more parameterized commands on it.
 * Rows are mapped into domain records. Queue items and their recipients sit in two tables, joined
 * in memory by queue item id. Upserts use MERGE WITH (HOLDLOCK) keyed on rule id, on date plus
 * scope key, or on domain name. Scope keys and domain names are lowercased before they reach the
 * database, so differently cased inputs map to the same row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.SqlServer;

/// <summary>
/// SQL Server ADO.NET implementation of mail storage.
/// Opens a fresh connection per operation.
/// </summary>
public sealed partial class SqlServerMailStore : IMailStore, ISmtpQueueRetentionStore
{
    public async Task<IReadOnlyList<SmtpQueueItem>> ListActiveQueueAsync(int limit = 200, CancellationToken ct = default)
    {
        // Returns up to limit items with status 0, 1 or 2, ordered by highest priority first and
        // then by earliest next attempt. The item reader is closed at the end of its using block
        // before the recipient batch query runs on the same connection.
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT TOP (@lim) *\r\nFROM dbo.smtp_queue\r\nWHERE status IN (0, 1, 2)\r\nORDER BY priority DESC, next_attempt_at_utc ASC;";
        // Limits below 1 are raised to 1. For example, limit 0 or -5 still returns at most one row
        // instead of none.
        cmd.Parameters.AddWithValue("@lim", Math.Max(1, limit));

        var items = new List<SmtpQueueItem>();
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                // Each item starts with an empty recipient list. The list is replaced further down
                // once all recipients have been loaded in a batch.
                items.Add(ReadQueueItem(r, Array.Empty<SmtpQueueRecipient>()));
            }
        }

        // With no items there is nothing to attach. Returning here skips a call that would run no
        // query anyway.
        if (items.Count == 0)
        {
            return items;
        }

        var recipientsByItem = await LoadQueueRecipientsBatchAsync(conn, items, ct).ConfigureAwait(false);
        for (int i = 0; i < items.Count; i++)
        {
            if (recipientsByItem.TryGetValue(items[i].Id, out var recipients))
            {
                // The item is replaced by a copy with its recipients set. Items that have no
                // recipient rows keep the empty array assigned earlier.
                items[i] = items[i] with { Recipients = recipients };
            }
        }

        return items;
    }

    private static async Task<Dictionary<Guid, List<SmtpQueueRecipient>>> LoadQueueRecipientsBatchAsync(
        SqlConnection conn,
        IReadOnlyList<SmtpQueueItem> items,
        CancellationToken ct)
    {
        // Groups the recipient rows of all given items by queue item id, using one query per chunk
        // of 1000 items. Each id becomes its own parameter, @q0 to @q999, which keeps every
        // command well under SQL Server's limit of 2100 parameters. For example, 2500 items
        // produce three queries with 1000, 1000 and 500 parameters. Ids that have no recipient
        // rows get no entry in the map.
        var map = new Dictionary<Guid, List<SmtpQueueRecipient>>(items.Count);
        foreach (var chunk in items.Chunk(1000))
        {
            // Each chunk gets a new command, so parameter names restart at @q0 without clashing
            // with an earlier chunk.
            await using var cmd = conn.CreateCommand();
            var sb = new StringBuilder();
            for (int i = 0; i < chunk.Length; i++)
            {
                if (i > 0) sb.Append(',');
                var pName = "@q" + i;
                sb.Append(pName);
                cmd.Parameters.AddWithValue(pName, chunk[i].Id);
            }
            // The IN list holds only the generated parameter names. The id values themselves
            // travel as parameters.
            cmd.CommandText = $"SELECT * FROM dbo.smtp_queue_recipients WHERE queue_item_id IN ({sb})";

            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // Column ordinals are resolved once per reader rather than once per row.
            var idOrd = r.GetOrdinal("id");
            var qidOrd = r.GetOrdinal("queue_item_id");
            var rcptOrd = r.GetOrdinal("recipient_address");
            var origOrd = r.GetOrdinal("original_address");
            var stOrd = r.GetOrdinal("status");
            var respOrd = r.GetOrdinal("remote_response");
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                var qid = r.GetGuid(qidOrd);
                if (!map.TryGetValue(qid, out var list))
                {
                    // The first recipient seen for a queue id creates that id's list. Later rows
                    // for the same id append to it.
                    map[qid] = list = new List<SmtpQueueRecipient>();
                }
                list.Add(new SmtpQueueRecipient
                {
                    Id = r.GetGuid(idOrd),
                    QueueItemId = qid,
                    RecipientAddress = r.GetString(rcptOrd),
                    OriginalAddress = r.GetString(origOrd),
                    Status = (QueueItemStatus)r.GetInt32(stOrd),
                    RemoteResponse = r.IsDBNull(respOrd) ? null : r.GetString(respOrd)
                });
            }
        }
        return map;
    }


    public async Task<SmtpQueueItem?> GetQueueItemAsync(Guid queueItemId, CancellationToken ct = default)
    {
        // Returns null when no queue row has this id.
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM dbo.smtp_queue WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", queueItemId);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        
        if (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // Recipients are loaded on the same connection while the item reader is still
            // positioned on its row. The item is mapped only after they return.
            var rcpts = await LoadQueueRecipientsAsync(conn, queueItemId, ct).ConfigureAwait(false);
            return ReadQueueItem(r, rcpts);
        }
        return null;
    }

    private static async Task<IReadOnlyList<SmtpQueueRecipient>> LoadQueueRecipientsAsync(SqlConnection conn, Guid qid, CancellationToken ct)
    {
        // Loads the recipients of a single queue item. QueueItemId is taken from the argument
        // rather than read from the column.
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM dbo.smtp_queue_recipients WHERE queue_item_id = @qid";
        cmd.Parameters.AddWithValue("@qid", qid);
        
        var list = new List<SmtpQueueRecipient>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new SmtpQueueRecipient
            {
                Id = r.GetGuid(r.GetOrdinal("id")),
                QueueItemId = qid,
                RecipientAddress = r.GetString(r.GetOrdinal("recipient_address")),
                OriginalAddress = r.GetString(r.GetOrdinal("original_address")),
                Status = (QueueItemStatus)r.GetInt32(r.GetOrdinal("status")),
                RemoteResponse = GetNullableString(r, "remote_response")
            });
        }
        return list;
    }

    private static SmtpQueueItem ReadQueueItem(SqlDataReader r, IReadOnlyList<SmtpQueueRecipient> rcpts)
    {
        // Maps the row the reader is currently positioned on, so the caller must already have
        // called ReadAsync and gotten true. Only tenant_id, locked_until_utc and last_error are
        // read through the nullable helpers. The other columns use typed getters that expect a
        // non-null value.
        return new SmtpQueueItem
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            TenantId = GetNullableGuid(r, "tenant_id"),
            Priority = r.GetInt32(r.GetOrdinal("priority")),
            Status = (QueueItemStatus)r.GetInt32(r.GetOrdinal("status")),
            SenderAddress = r.GetString(r.GetOrdinal("sender_address")),
            BlobSha256Hex = r.GetString(r.GetOrdinal("blob_sha256_hex")),
            SizeBytes = r.GetInt64(r.GetOrdinal("size_bytes")),
            Attempts = r.GetInt32(r.GetOrdinal("attempts")),
            NextAttemptAtUtc = r.GetDateTimeOffset(r.GetOrdinal("next_attempt_at_utc")),
            LockedUntilUtc = GetNullableUtc(r, "locked_until_utc"),
            LastError = GetNullableString(r, "last_error"),
            Recipients = rcpts,
            CreatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("created_at_utc"))
        };
    }

    // -----------------------------------------------------------------------
    // 2. Security Rules Management
    // -----------------------------------------------------------------------

    public async Task UpsertSecurityRuleAsync(SecurityRule rule, CancellationToken ct = default)
    {
        // Inserts the rule, or overwrites the existing row that has the same id. created_at_utc is
        // set only on insert, so an update keeps the original creation time. HOLDLOCK holds the
        // key range from the match check through the write, so two concurrent upserts of the same
        // new id cannot both take the insert branch.
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"MERGE dbo.security_rules WITH (HOLDLOCK) AS t
USING (SELECT @id AS id) AS s ON t.id = s.id
WHEN MATCHED THEN UPDATE SET
    priority = @prio, name = @name, cidr_network = @cidr,
    action = @act, permissions = @perm, is_auto_ban = @ban,
    comment = @comm, expires_at_utc = @exp
WHEN NOT MATCHED THEN INSERT
    (id, priority, name, cidr_network, action, permissions, is_auto_ban, comment, expires_at_utc, created_at_utc)
    VALUES (@id, @prio, @name, @cidr, @act, @perm, @ban, @comm, @exp, @created);";
        cmd.Parameters.AddWithValue("@id", rule.Id);
        cmd.Parameters.AddWithValue("@prio", rule.Priority);
        cmd.Parameters.AddWithValue("@name", rule.Name);
        cmd.Parameters.AddWithValue("@cidr", rule.CidrNetwork);
        // Action and Permissions are stored as their integer values and cast back on read.
        // Renumbering either enum would change the meaning of rows already stored.
        cmd.Parameters.AddWithValue("@act", (int)rule.Action);
        cmd.Parameters.AddWithValue("@perm", (int)rule.Permissions);
        cmd.Parameters.AddWithValue("@ban", rule.IsAutoBan);
        cmd.Parameters.AddWithValue("@comm", rule.Comment);
        // The expiry may be null, since it is read back with GetNullableUtc, so it is added
        // through the dedicated parameter helper.
        cmd.Parameters.Add(CreateDateTimeOffsetParam("@exp", rule.ExpiresAtUtc));
        cmd.Parameters.AddWithValue("@created", rule.CreatedAtUtc);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SecurityRule>> ListSecurityRulesAsync(CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        
        await using var cmd = conn.CreateCommand();
        // Returns only rules with no expiry, or with an expiry later than the database server's
        // current time; the application clock is not used. Expired rows stay in the table until
        // deleted. Rules are ordered by ascending priority number.
        cmd.CommandText = "SELECT * FROM dbo.security_rules WHERE expires_at_utc IS NULL OR expires_at_utc > SYSDATETIMEOFFSET() ORDER BY priority ASC";
        
        var list = new List<SecurityRule>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new SecurityRule
            {
                Id = r.GetGuid(r.GetOrdinal("id")),
                Priority = r.GetInt32(r.GetOrdinal("priority")),
                Name = r.GetString(r.GetOrdinal("name")),
                CidrNetwork = r.GetString(r.GetOrdinal("cidr_network")),
                Action = (SecurityAction)r.GetInt32(r.GetOrdinal("action")),
                Permissions = (SecurityPermissionFlags)r.GetInt32(r.GetOrdinal("permissions")),
                IsAutoBan = r.GetBoolean(r.GetOrdinal("is_auto_ban")),
                Comment = r.GetString(r.GetOrdinal("comment")),
                ExpiresAtUtc = GetNullableUtc(r, "expires_at_utc"),
                CreatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("created_at_utc"))
            });
        }
        return list;
    }

    public async Task DeleteSecurityRuleAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        
        await using var cmd = conn.CreateCommand();
        // Deleting an id that has no row affects zero rows and raises no error.
        cmd.CommandText = "DELETE FROM dbo.security_rules WHERE id = @id";
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    // -----------------------------------------------------------------------
    // 3. Outbound Quota Aggregation
    // -----------------------------------------------------------------------

    public async Task UpsertOutboundDailyStatAsync(OutboundDailyStat stat, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        
        await using var cmd = conn.CreateCommand();
        // Keyed on the date plus the lowercased scope key. On a match the count is replaced, not
        // added to. For example, a stored count of 40 and a stat with RecipientCount 45 leaves 45.
        cmd.CommandText = @"MERGE dbo.outbound_daily_stats WITH (HOLDLOCK) AS t
USING (SELECT @dt AS stat_date, @key AS scope_key) AS s
   ON t.stat_date = s.stat_date AND t.scope_key = s.scope_key
WHEN MATCHED THEN UPDATE SET
    recipient_count = @cnt,
    alert_flag = @flag,
    is_exempt = @ex
WHEN NOT MATCHED THEN INSERT
    (stat_date, scope_key, recipient_count, alert_flag, is_exempt)
    VALUES (@dt, @key, @cnt, @flag, @ex);";
        // The DateOnly becomes midnight of that day and is sent as a SQL date, so no time part is
        // stored.
        cmd.Parameters.Add(new SqlParameter("@dt", SqlDbType.Date) { Value = stat.Date.ToDateTime(TimeOnly.MinValue) });
        // Lowercasing makes "Example.COM" and "example.com" update the same row. Rows come back
        // with the lowercased key.
        cmd.Parameters.AddWithValue("@key", stat.ScopeKey.ToLowerInvariant());
        cmd.Parameters.AddWithValue("@cnt", stat.RecipientCount);
        cmd.Parameters.AddWithValue("@flag", stat.AlertFlag);
        cmd.Parameters.AddWithValue("@ex", stat.IsExempt);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<OutboundDailyStat>> GetOutboundStatsSinceAsync(DateOnly sinceDate, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        
        await using var cmd = conn.CreateCommand();
        // The since date is inclusive and rows from every scope are returned. Ordering is by date
        // only, so the order of rows within one day is not fixed.
        cmd.CommandText = "SELECT * FROM dbo.outbound_daily_stats WHERE stat_date >= @dt ORDER BY stat_date ASC";
        cmd.Parameters.Add(new SqlParameter("@dt", SqlDbType.Date) { Value = sinceDate.ToDateTime(TimeOnly.MinValue) });
        
        var list = new List<OutboundDailyStat>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new OutboundDailyStat
            {
                Date = DateOnly.FromDateTime(r.GetDateTime(r.GetOrdinal("stat_date"))),
                ScopeKey = r.GetString(r.GetOrdinal("scope_key")),
                RecipientCount = r.GetInt64(r.GetOrdinal("recipient_count")),
                AlertFlag = r.GetString(r.GetOrdinal("alert_flag")),
                IsExempt = r.GetBoolean(r.GetOrdinal("is_exempt"))
            });
        }
        return list;
    }

    // -----------------------------------------------------------------------
    // 4. TLS Certificates Lifecycle
    // -----------------------------------------------------------------------

    public async Task UpsertTlsCertificateAsync(TlsCertificateRecord cert, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        
        await using var cmd = conn.CreateCommand();
        // Keyed on the lowercased domain name. A match overwrites every stored field, including
        // the certificate chain and private key. Subject alternative names are stored as JSON
        // text.
        cmd.CommandText = @"MERGE dbo.tls_certificates WITH (HOLDLOCK) AS t
USING (SELECT @dom AS domain_name) AS s ON t.domain_name = s.domain_name
WHEN MATCHED THEN UPDATE SET
    sans_json = @sans,
    cert_pem_chain = @cert,
    private_key_pem = @key,
    issuer = @iss,
    not_before_utc = @nb,
    not_after_utc = @na,
    is_auto_acme = @acme,
    updated_at_utc = @upd
WHEN NOT MATCHED THEN INSERT
    (domain_name, sans_json, cert_pem_chain, private_key_pem, issuer, not_before_utc, not_after_utc, is_auto_acme, updated_at_utc)
    VALUES (@dom, @sans, @cert, @key, @iss, @nb, @na, @acme, @upd);";
        cmd.Parameters.AddWithValue("@dom", cert.DomainName.ToLowerInvariant());
        // The names are serialized as a JSON string array and read back with
        // Deserialize<string[]>. A stored JSON null therefore reads back as an empty array.
        cmd.Parameters.AddWithValue("@sans", JsonSerializer.Serialize(cert.SubjectAlternativeNames));
        cmd.Parameters.AddWithValue("@cert", cert.CertPemChain);
        cmd.Parameters.AddWithValue("@key", cert.PrivateKeyPem);
        cmd.Parameters.AddWithValue("@iss", cert.Issuer);
        cmd.Parameters.AddWithValue("@nb", cert.NotBeforeUtc);
        cmd.Parameters.AddWithValue("@na", cert.NotAfterUtc);
        cmd.Parameters.AddWithValue("@acme", cert.IsAutoManagedAcme);
        cmd.Parameters.AddWithValue("@upd", cert.UpdatedAtUtc);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<TlsCertificateRecord>> ListTlsCertificatesAsync(CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        
        await using var cmd = conn.CreateCommand();
        // Returns all stored certificates, expired ones included, sorted by domain name under the
        // database collation.
        cmd.CommandText = "SELECT * FROM dbo.tls_certificates ORDER BY domain_name";
        
        var list = new List<TlsCertificateRecord>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new TlsCertificateRecord
            {
                DomainName = r.GetString(r.GetOrdinal("domain_name")),
                SubjectAlternativeNames = JsonSerializer.Deserialize<string[]>(r.GetString(r.GetOrdinal("sans_json"))) ?? Array.Empty<string>(),
                CertPemChain = r.GetString(r.GetOrdinal("cert_pem_chain")),
                PrivateKeyPem = r.GetString(r.GetOrdinal("private_key_pem")),
                Issuer = r.GetString(r.GetOrdinal("issuer")),
                NotBeforeUtc = r.GetDateTimeOffset(r.GetOrdinal("not_before_utc")),
                NotAfterUtc = r.GetDateTimeOffset(r.GetOrdinal("not_after_utc")),
                IsAutoManagedAcme = r.GetBoolean(r.GetOrdinal("is_auto_acme")),
                UpdatedAtUtc = r.GetDateTimeOffset(r.GetOrdinal("updated_at_utc"))
            });
        }
        return list;
    }

    public async Task DeleteTlsCertificateAsync(string domainName, CancellationToken ct = default)
    {
        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM dbo.tls_certificates WHERE domain_name = @dom";
        // Lowercased to match the form the upsert stores. A domain with no row is deleted without
        // error.
        cmd.Parameters.AddWithValue("@dom", domainName.ToLowerInvariant());
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
