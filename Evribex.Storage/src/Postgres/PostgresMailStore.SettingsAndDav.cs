/*
 * Stores and reads security rules, daily outbound recipient counts, TLS certificates, mailing-list
 * members and DAV collections in PostgreSQL. Methods that touch the database open their own
 * connection from _dataSource, run parameterized SQL and dispose connection, command and reader
 * when they return. Writes are upserts on the conflict keys named in the SQL. Scope keys, domain
 * names, slugs and member addresses are lowercased before they are written, and the lookups shown
 * lowercase their input the same way. EnsureDefaultDavCollectionsAsync shares no state with the
 * other methods; it reads through ListDavCollectionsAsync and writes through
 * UpsertDavCollectionAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Npgsql;

namespace Evribex.Storage.Postgres;

public sealed partial class PostgresMailStore : IMailStore, ISmtpQueueRetentionStore, IAsyncDisposable
{
    // ── Security Rules ──
    public async Task UpsertSecurityRuleAsync(SecurityRule rule, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // On an id conflict every column except created_at_utc is overwritten, so re-saving a rule
        // keeps its original creation time even if rule.CreatedAtUtc differs.
        cmd.CommandText = @"INSERT INTO security_rules (id, priority, name, cidr_network, action, permissions, is_auto_ban, comment, expires_at_utc, created_at_utc)
VALUES (@id, @prio, @name, @cidr, @act, @perm, @ban, @comm, @exp, @created)
ON CONFLICT(id) DO UPDATE SET
    priority = EXCLUDED.priority, name = EXCLUDED.name, cidr_network = EXCLUDED.cidr_network,
    action = EXCLUDED.action, permissions = EXCLUDED.permissions, is_auto_ban = EXCLUDED.is_auto_ban,
    comment = EXCLUDED.comment, expires_at_utc = EXCLUDED.expires_at_utc;";
        cmd.Parameters.AddWithValue("id", rule.Id);
        cmd.Parameters.AddWithValue("prio", rule.Priority);
        cmd.Parameters.AddWithValue("name", rule.Name);
        cmd.Parameters.AddWithValue("cidr", rule.CidrNetwork);
        // Action and Permissions are stored as their integer values and cast back in
        // ListSecurityRulesAsync, so renumbering those enum members changes the meaning of rows
        // already stored.
        cmd.Parameters.AddWithValue("act", (int)rule.Action);
        cmd.Parameters.AddWithValue("perm", (int)rule.Permissions);
        cmd.Parameters.AddWithValue("ban", rule.IsAutoBan);
        cmd.Parameters.AddWithValue("comm", rule.Comment);
        cmd.Parameters.AddWithValue("exp", DbNullUtc(rule.ExpiresAtUtc));
        cmd.Parameters.AddWithValue("created", rule.CreatedAtUtc.UtcDateTime);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SecurityRule>> ListSecurityRulesAsync(CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Expiry is checked against the database clock (NOW()), not the application clock, and
        // expired rows are only hidden, not removed. A rule with a null expiry is always returned.
        // Lower priority numbers come first, so priority 1 is listed before priority 10.
        cmd.CommandText = "SELECT * FROM security_rules WHERE expires_at_utc IS NULL OR expires_at_utc > NOW() ORDER BY priority ASC";
        var list = new List<SecurityRule>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // Columns are looked up by name because the query uses SELECT *, so the table's column
            // order does not matter to this mapping.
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
                CreatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("created_at_utc"))
            });
        }
        return list;
    }

    public async Task DeleteSecurityRuleAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // An id with no matching row deletes nothing and raises no error.
        cmd.CommandText = "DELETE FROM security_rules WHERE id = @id";
        cmd.Parameters.AddWithValue("id", id);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    // ── Quota Tracking ──
    public async Task UpsertOutboundDailyStatAsync(OutboundDailyStat stat, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The row for a (date, scope) pair is replaced, not added to: upserting a count of 40 and
        // then 55 for the same day leaves 55. Callers must pass the running total.
        cmd.CommandText = @"INSERT INTO outbound_daily_stats (stat_date, scope_key, recipient_count, alert_flag, is_exempt)
VALUES (@dt, @key, @cnt, @flag, @ex)
ON CONFLICT(stat_date, scope_key) DO UPDATE SET
    recipient_count = EXCLUDED.recipient_count,
    alert_flag = EXCLUDED.alert_flag,
    is_exempt = EXCLUDED.is_exempt;";
        cmd.Parameters.AddWithValue("dt", stat.Date);
        cmd.Parameters.AddWithValue("key", stat.ScopeKey.ToLowerInvariant());
        cmd.Parameters.AddWithValue("cnt", stat.RecipientCount);
        cmd.Parameters.AddWithValue("flag", stat.AlertFlag);
        cmd.Parameters.AddWithValue("ex", stat.IsExempt);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<OutboundDailyStat>> GetOutboundStatsSinceAsync(DateOnly sinceDate, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The date bound is inclusive. Rows are sorted only by date, so the query does not fix the
        // order of different scope keys on the same day.
        cmd.CommandText = "SELECT * FROM outbound_daily_stats WHERE stat_date >= @dt ORDER BY stat_date ASC";
        cmd.Parameters.AddWithValue("dt", sinceDate);
        var list = new List<OutboundDailyStat>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new OutboundDailyStat
            {
                Date = r.GetFieldValue<DateOnly>(r.GetOrdinal("stat_date")),
                ScopeKey = r.GetString(r.GetOrdinal("scope_key")),
                RecipientCount = r.GetInt64(r.GetOrdinal("recipient_count")),
                AlertFlag = r.GetString(r.GetOrdinal("alert_flag")),
                IsExempt = r.GetBoolean(r.GetOrdinal("is_exempt"))
            });
        }
        return list;
    }

    // ── Certificates ──
    public async Task UpsertTlsCertificateAsync(TlsCertificateRecord cert, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The conflict key is domain_name, so each domain holds at most one certificate. Saving a
        // new one replaces the chain, key and validity dates of the old one.
        cmd.CommandText = @"INSERT INTO tls_certificates (domain_name, sans_json, cert_pem_chain, private_key_pem, issuer, not_before_utc, not_after_utc, is_auto_acme, updated_at_utc)
VALUES (@dom, @sans, @cert, @key, @iss, @nb, @na, @acme, @upd)
ON CONFLICT(domain_name) DO UPDATE SET
    sans_json = EXCLUDED.sans_json,
    cert_pem_chain = EXCLUDED.cert_pem_chain,
    private_key_pem = EXCLUDED.private_key_pem,
    issuer = EXCLUDED.issuer,
    not_before_utc = EXCLUDED.not_before_utc,
    not_after_utc = EXCLUDED.not_after_utc,
    is_auto_acme = EXCLUDED.is_auto_acme,
    updated_at_utc = EXCLUDED.updated_at_utc;";
        // Domains are stored lowercased; DeleteTlsCertificateAsync lowercases its argument too, so
        // mixed-case input still matches.
        cmd.Parameters.AddWithValue("dom", cert.DomainName.ToLowerInvariant());
        // The parameter is given the Jsonb type explicitly so the serialized string is sent as
        // jsonb rather than as plain text.
        cmd.Parameters.Add(new NpgsqlParameter("sans", NpgsqlTypes.NpgsqlDbType.Jsonb) { Value = System.Text.Json.JsonSerializer.Serialize(cert.SubjectAlternativeNames) });
        cmd.Parameters.AddWithValue("cert", cert.CertPemChain);
        cmd.Parameters.AddWithValue("key", cert.PrivateKeyPem);
        cmd.Parameters.AddWithValue("iss", cert.Issuer);
        cmd.Parameters.AddWithValue("nb", cert.NotBeforeUtc.UtcDateTime);
        cmd.Parameters.AddWithValue("na", cert.NotAfterUtc.UtcDateTime);
        cmd.Parameters.AddWithValue("acme", cert.IsAutoManagedAcme);
        cmd.Parameters.AddWithValue("upd", cert.UpdatedAtUtc.UtcDateTime);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<TlsCertificateRecord>> ListTlsCertificatesAsync(CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // SELECT * returns the private key PEM as well, and the mapping below copies it into each
        // record.
        cmd.CommandText = "SELECT * FROM tls_certificates ORDER BY domain_name";
        var list = new List<TlsCertificateRecord>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new TlsCertificateRecord
            {
                DomainName = r.GetString(r.GetOrdinal("domain_name")),
                SubjectAlternativeNames = System.Text.Json.JsonSerializer.Deserialize<string[]>(r.GetString(r.GetOrdinal("sans_json"))) ?? Array.Empty<string>(),
                CertPemChain = r.GetString(r.GetOrdinal("cert_pem_chain")),
                PrivateKeyPem = r.GetString(r.GetOrdinal("private_key_pem")),
                Issuer = r.GetString(r.GetOrdinal("issuer")),
                NotBeforeUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("not_before_utc")),
                NotAfterUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("not_after_utc")),
                IsAutoManagedAcme = r.GetBoolean(r.GetOrdinal("is_auto_acme")),
                UpdatedAtUtc = r.GetFieldValue<DateTimeOffset>(r.GetOrdinal("updated_at_utc"))
            });
        }
        return list;
    }

    public async Task DeleteTlsCertificateAsync(string domainName, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM tls_certificates WHERE domain_name = @dom";
        cmd.Parameters.AddWithValue("dom", domainName.ToLowerInvariant());
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    // ── Principal members (mailing lists) ──────────────────────────
    public async Task SetListMembersAsync(Guid listPrincipalId, IReadOnlyList<string> memberAddresses, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        // The delete and all inserts share one transaction. If an insert or the commit fails, the
        // transaction is disposed without a commit and rolled back, so the previous member list
        // stays intact.
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        await using (var del = conn.CreateCommand())
        {
            // Each command must be attached to tx explicitly, or it would not take part in the
            // transaction.
            del.Transaction = tx;
            del.CommandText = "DELETE FROM principal_members WHERE list_principal_id = @pid";
            del.Parameters.AddWithValue("pid", listPrincipalId);
            await del.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        // The set is case-insensitive, but addresses are already lowercased before they are added,
        // so the comparer only repeats that normalization.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in memberAddresses)
        {
            var addr = raw.Trim().ToLowerInvariant();
            if (!addr.Contains('@') || !seen.Add(addr)) continue;
            await using var ins = conn.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = "INSERT INTO principal_members (list_principal_id, member_address) VALUES (@pid, @addr)";
            ins.Parameters.AddWithValue("pid", listPrincipalId);
            ins.Parameters.AddWithValue("addr", addr);
            await ins.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<string>> ListMembersAsync(Guid listPrincipalId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Returns an empty list when the list has no members or does not exist. Addresses come
        // back as stored, which is lowercased and sorted.
        cmd.CommandText = "SELECT member_address FROM principal_members WHERE list_principal_id = @pid ORDER BY member_address";
        cmd.Parameters.AddWithValue("pid", listPrincipalId);
        var list = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(r.GetString(0));
        return list;
    }
    public async Task EnsureDefaultDavCollectionsAsync(Guid principalId, CancellationToken ct = default)
    {
        // One read is followed by up to four separate upserts, with no transaction around them. If
        // two calls race, both may try to insert the same default. The (principal_id, kind, slug)
        // conflict key turns the second into an update that increments sync_seq instead of
        // creating a duplicate.
        var existing = await ListDavCollectionsAsync(principalId, ct: ct).ConfigureAwait(false);
        // Each of the four kinds is checked on its own, so a principal that already has only a
        // default calendar gets the other three collections and keeps its calendar unchanged.
        if (!existing.Any(c => c.Kind == DavCollectionKind.Calendar && c.Slug.Equals("default", StringComparison.OrdinalIgnoreCase)))
        {
            await UpsertDavCollectionAsync(new DavCollection
            {
                PrincipalId = principalId, Kind = DavCollectionKind.Calendar, Slug = "default",
                DisplayName = "Kalender", Description = "Standard-Kalender (CalDAV)", Color = "#2563B0"
            }, ct).ConfigureAwait(false);
        }
        if (!existing.Any(c => c.Kind == DavCollectionKind.AddressBook && c.Slug.Equals("default", StringComparison.OrdinalIgnoreCase)))
        {
            await UpsertDavCollectionAsync(new DavCollection
            {
                PrincipalId = principalId, Kind = DavCollectionKind.AddressBook, Slug = "default",
                DisplayName = "Kontakte", Description = "Standard-Adressbuch (CardDAV & ActiveSync)", Color = "#2563EB"
            }, ct).ConfigureAwait(false);
        }
        if (!existing.Any(c => c.Kind == DavCollectionKind.Note && c.Slug.Equals("default", StringComparison.OrdinalIgnoreCase)))
        {
            await UpsertDavCollectionAsync(new DavCollection
            {
                PrincipalId = principalId, Kind = DavCollectionKind.Note, Slug = "default",
                DisplayName = "Notizen", Description = "Synchronisierte Notizen (Apple Notes IMAP, CalDAV VJOURNAL & ActiveSync)",
                Color = "#F59E0B"
            }, ct).ConfigureAwait(false);
        }
        if (!existing.Any(c => c.Kind == DavCollectionKind.TaskList && c.Slug.Equals("default", StringComparison.OrdinalIgnoreCase)))
        {
            await UpsertDavCollectionAsync(new DavCollection
            {
                PrincipalId = principalId, Kind = DavCollectionKind.TaskList, Slug = "default",
                DisplayName = "Aufgaben", Description = "Synchronisierte Aufgaben & Erinnerungen (CalDAV VTODO & ActiveSync)",
                Color = "#10B981"
            }, ct).ConfigureAwait(false);
        }
    }

    public async Task<IReadOnlyList<DavCollection>> ListDavCollectionsAsync(Guid principalId, DavCollectionKind? kind = null, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // With a kind filter the rows are ordered by slug alone; without it, by the kind's integer
        // value and then by slug.
        cmd.CommandText = kind.HasValue
            ? "SELECT * FROM dav_collections WHERE principal_id = @pid AND kind = @kind ORDER BY slug"
            : "SELECT * FROM dav_collections WHERE principal_id = @pid ORDER BY kind, slug";
        cmd.Parameters.AddWithValue("pid", principalId);
        if (kind.HasValue) cmd.Parameters.AddWithValue("kind", (int)kind.Value);
        var list = new List<DavCollection>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadDavCollection(r));
        return list;
    }

    public async Task<DavCollection?> GetDavCollectionBySlugAsync(Guid principalId, DavCollectionKind kind, string slug, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM dav_collections WHERE principal_id = @pid AND kind = @kind AND slug = @slug LIMIT 1";
        cmd.Parameters.AddWithValue("pid", principalId);
        cmd.Parameters.AddWithValue("kind", (int)kind);
        // The slug is trimmed and lowercased the same way UpsertDavCollectionAsync stores it, so "
        // Default " finds the row stored as "default".
        cmd.Parameters.AddWithValue("slug", slug.Trim().ToLowerInvariant());
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Returns null when no collection matches.
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadDavCollection(r) : null;
    }

    public async Task UpsertDavCollectionAsync(DavCollection collection, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO dav_collections (id, principal_id, kind, slug, display_name, description, color, sync_seq, updated_at_utc)
VALUES (@id, @pid, @kind, @slug, @name, @desc, @color, @seq, @upd)
ON CONFLICT(principal_id, kind, slug) DO UPDATE SET
    display_name = EXCLUDED.display_name,
    description = EXCLUDED.description,
    color = EXCLUDED.color,
    sync_seq = dav_collections.sync_seq + 1,
    updated_at_utc = EXCLUDED.updated_at_utc;";
        cmd.Parameters.AddWithValue("id", collection.Id);
        cmd.Parameters.AddWithValue("pid", collection.PrincipalId);
        cmd.Parameters.AddWithValue("kind", (int)collection.Kind);
        cmd.Parameters.AddWithValue("slug", collection.Slug.Trim().ToLowerInvariant());
        cmd.Parameters.AddWithValue("name", collection.DisplayName);
        cmd.Parameters.AddWithValue("desc", collection.Description);
        cmd.Parameters.AddWithValue("color", collection.Color);
        // Seq initial mind. 1, damit neue Collections präsensent anfangen.
        cmd.Parameters.AddWithValue("seq", Math.Max(1L, collection.SyncSeq));
        // The timestamp comes from the application clock at call time. Any UpdatedAtUtc value on
        // the passed collection is not used.
        cmd.Parameters.AddWithValue("upd", DateTimeOffset.UtcNow.UtcDateTime);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
