/*
 * Stores administrative data in SQLite: firewall-style security rules, daily outbound recipient
 * counters, TLS certificates with their private keys, distribution-list membership and
 * per-principal DAV collections, plus a row mapper for SMTP queue items. Each method here that
 * issues its own INSERT or DELETE first awaits the instance-wide _writeLock, opens a fresh
 * connection, runs parameterized SQL and releases the lock in finally, so those writes run one at
 * a time; the read methods open a connection without taking the lock. Booleans are stored as 0/1,
 * enums as their integer values, timestamps through Iso/ParseIso and calendar dates as invariant
 * yyyy-MM-dd text.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Sqlite;

/// <summary>
/// Administrator-Zugriff: Concurrency (STORAGE §5.4).
/// Alle mutierenden Operationen über der Instanz-<c>_writeLock</c>.
/// </summary>
public sealed partial class SqliteMailStore
{
    /// <summary>
    /// Maps the row the reader is currently positioned on into an SmtpQueueItem; recipients are not
    /// read from this row but passed in by the caller, who must load them separately for the same
    /// id. Only tenant_id, locked_until_utc and last_error go through GetNullableString and may be
    /// NULL; every other column is read directly and is expected to hold a value. Status is a plain
    /// integer cast, so a stored number with no matching QueueItemStatus member still yields an
    /// enum value rather than an error.
    /// </summary>
    private static SmtpQueueItem ReadQueueItem(SqliteDataReader r, IReadOnlyList<SmtpQueueRecipient> rcpts)
    {
        return new SmtpQueueItem
        {
            Id = Guid.Parse(r.GetString(r.GetOrdinal("id"))),
            TenantId = ParseNullableGuid(GetNullableString(r, "tenant_id")),
            Priority = r.GetInt32(r.GetOrdinal("priority")),
            Status = (QueueItemStatus)r.GetInt32(r.GetOrdinal("status")),
            SenderAddress = r.GetString(r.GetOrdinal("sender_address")),
            BlobSha256Hex = r.GetString(r.GetOrdinal("blob_sha256_hex")),
            SizeBytes = r.GetInt64(r.GetOrdinal("size_bytes")),
            Attempts = r.GetInt32(r.GetOrdinal("attempts")),
            NextAttemptAtUtc = ParseIso(r.GetString(r.GetOrdinal("next_attempt_at_utc"))),
            LockedUntilUtc = ParseNullableIso(GetNullableString(r, "locked_until_utc")),
            LastError = GetNullableString(r, "last_error"),
            Recipients = rcpts,
            CreatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("created_at_utc"))),
        };
    }

    // --- Sicherheitsregelwerk ------------------------------------------------

    public async Task UpsertSecurityRuleAsync(SecurityRule rule, CancellationToken ct = default)
    {
        // The lock is awaited before the try block, so a cancelled wait throws without reaching
        // finally and never releases a slot this call did not take.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // Upsert keyed on id: on conflict every column except created_at_utc is overwritten,
            // so re-saving a rule keeps its first creation time. Example: a rule first stored with
            // CreatedAtUtc T1 and saved again with T2 still reads back T1.
            cmd.CommandText = """
                INSERT INTO security_rules (id, priority, name, cidr_network, action, permissions, is_auto_ban, comment, expires_at_utc, created_at_utc)
                VALUES ($id, $prio, $name, $cidr, $act, $perm, $ban, $comm, $exp, $created)
                ON CONFLICT(id) DO UPDATE SET
                    priority = excluded.priority, name = excluded.name, cidr_network = excluded.cidr_network,
                    action = excluded.action, permissions = excluded.permissions, is_auto_ban = excluded.is_auto_ban,
                    comment = excluded.comment, expires_at_utc = excluded.expires_at_utc;
                """;
            cmd.Parameters.AddWithValue("$id", rule.Id.ToString());
            cmd.Parameters.AddWithValue("$prio", rule.Priority);
            cmd.Parameters.AddWithValue("$name", rule.Name);
            cmd.Parameters.AddWithValue("$cidr", rule.CidrNetwork);
            // Action and Permissions are stored as their integer values; renumbering members of
            // SecurityAction or SecurityPermissionFlags would change the meaning of rows already
            // stored.
            cmd.Parameters.AddWithValue("$act", (int)rule.Action);
            cmd.Parameters.AddWithValue("$perm", (int)rule.Permissions);
            cmd.Parameters.AddWithValue("$ban", BoolToInt(rule.IsAutoBan));
            cmd.Parameters.AddWithValue("$comm", rule.Comment);
            // A rule without expiry ends up as SQL NULL here, which ListSecurityRulesAsync treats
            // as never expiring.
            cmd.Parameters.AddWithValue("$exp", DbNullIfNull(IsoOrNull(rule.ExpiresAtUtc)));
            cmd.Parameters.AddWithValue("$created", Iso(rule.CreatedAtUtc));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Returns only rules still in force: those with no expiry or an expiry later than the current
    /// UTC time, ordered by priority ascending so lower numbers come first. Expired rows are
    /// filtered out but stay in the table until DeleteSecurityRuleAsync removes them. The expiry
    /// test compares the stored text, so it depends on Iso writing every timestamp in the same
    /// sortable form.
    /// </summary>
    public async Task<IReadOnlyList<SecurityRule>> ListSecurityRulesAsync(CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM security_rules WHERE expires_at_utc IS NULL OR expires_at_utc > $now ORDER BY priority ASC";
        cmd.Parameters.AddWithValue("$now", Iso(DateTimeOffset.UtcNow));
        var list = new List<SecurityRule>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new SecurityRule
            {
                Id = Guid.Parse(r.GetString(r.GetOrdinal("id"))),
                Priority = r.GetInt32(r.GetOrdinal("priority")),
                Name = r.GetString(r.GetOrdinal("name")),
                CidrNetwork = r.GetString(r.GetOrdinal("cidr_network")),
                Action = (SecurityAction)r.GetInt32(r.GetOrdinal("action")),
                Permissions = (SecurityPermissionFlags)r.GetInt32(r.GetOrdinal("permissions")),
                IsAutoBan = r.GetInt32(r.GetOrdinal("is_auto_ban")) != 0,
                Comment = r.GetString(r.GetOrdinal("comment")),
                ExpiresAtUtc = ParseNullableIso(GetNullableString(r, "expires_at_utc")),
                CreatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("created_at_utc"))),
            });
        }
        return list;
    }

    /// <summary>
    /// Removes one rule by id; an id that does not exist simply affects no rows and raises no
    /// error.
    /// </summary>
    public async Task DeleteSecurityRuleAsync(Guid id, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM security_rules WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id.ToString());
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    // --- Outbound-Statistik -------------------------------------------------

    public async Task UpsertOutboundDailyStatAsync(OutboundDailyStat stat, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // One row per (stat_date, scope_key); a second call for the same pair replaces the
            // count instead of adding to it, so callers must pass the running total. Example:
            // upserting 40 and then 55 for the same day and scope leaves 55, not 95.
            cmd.CommandText = """
                INSERT INTO outbound_daily_stats (stat_date, scope_key, recipient_count, alert_flag, is_exempt)
                VALUES ($dt, $key, $cnt, $flag, $ex)
                ON CONFLICT(stat_date, scope_key) DO UPDATE SET
                    recipient_count = excluded.recipient_count,
                    alert_flag = excluded.alert_flag,
                    is_exempt = excluded.is_exempt;
                """;
            // The fixed invariant yyyy-MM-dd form makes the stored text sort in date order, which
            // the >= filter in GetOutboundStatsSinceAsync relies on.
            cmd.Parameters.AddWithValue("$dt", stat.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$key", stat.ScopeKey);
            cmd.Parameters.AddWithValue("$cnt", stat.RecipientCount);
            cmd.Parameters.AddWithValue("$flag", stat.AlertFlag);
            cmd.Parameters.AddWithValue("$ex", BoolToInt(stat.IsExempt));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Returns every scope's rows from sinceDate inclusive onward, oldest date first; rows sharing
    /// a date come back in no particular order. DateOnly.ParseExact throws if any stored stat_date
    /// is not in yyyy-MM-dd form.
    /// </summary>
    public async Task<IReadOnlyList<OutboundDailyStat>> GetOutboundStatsSinceAsync(DateOnly sinceDate, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM outbound_daily_stats WHERE stat_date >= $dt ORDER BY stat_date ASC";
        cmd.Parameters.AddWithValue("$dt", sinceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var list = new List<OutboundDailyStat>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new OutboundDailyStat
            {
                Date = DateOnly.ParseExact(r.GetString(r.GetOrdinal("stat_date")), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                ScopeKey = r.GetString(r.GetOrdinal("scope_key")),
                RecipientCount = r.GetInt64(r.GetOrdinal("recipient_count")),
                AlertFlag = r.GetString(r.GetOrdinal("alert_flag")),
                IsExempt = r.GetInt32(r.GetOrdinal("is_exempt")) != 0,
            });
        }
        return list;
    }

    // --- TLS-Zertifikate ---------------------------------------------------

    public async Task UpsertTlsCertificateAsync(TlsCertificateRecord cert, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO tls_certificates (domain_name, sans_json, cert_pem_chain, private_key_pem, issuer, not_before_utc, not_after_utc, is_auto_acme, updated_at_utc)
                VALUES ($dom, $sans, $cert, $key, $iss, $nb, $na, $acme, $upd)
                ON CONFLICT(domain_name) DO UPDATE SET
                    sans_json = excluded.sans_json,
                    cert_pem_chain = excluded.cert_pem_chain,
                    private_key_pem = excluded.private_key_pem,
                    issuer = excluded.issuer,
                    not_before_utc = excluded.not_before_utc,
                    not_after_utc = excluded.not_after_utc,
                    is_auto_acme = excluded.is_auto_acme,
                    updated_at_utc = excluded.updated_at_utc;
                """;
            // The domain is lowercased before it becomes the conflict key, so names differing only
            // in letter case collapse onto one row; DeleteTlsCertificateAsync lowercases the same
            // way so its lookup matches.
            cmd.Parameters.AddWithValue("$dom", cert.DomainName.ToLowerInvariant());
            // Subject alternative names are stored as one JSON array string and turned back into a
            // string[] by ListTlsCertificatesAsync.
            cmd.Parameters.AddWithValue("$sans", JsonSerializer.Serialize(cert.SubjectAlternativeNames));
            cmd.Parameters.AddWithValue("$cert", cert.CertPemChain);
            // The private key is kept as PEM text in the same row as the chain and is returned by
            // ListTlsCertificatesAsync together with it.
            cmd.Parameters.AddWithValue("$key", cert.PrivateKeyPem);
            cmd.Parameters.AddWithValue("$iss", cert.Issuer);
            cmd.Parameters.AddWithValue("$nb", Iso(cert.NotBeforeUtc));
            cmd.Parameters.AddWithValue("$na", Iso(cert.NotAfterUtc));
            cmd.Parameters.AddWithValue("$acme", BoolToInt(cert.IsAutoManagedAcme));
            cmd.Parameters.AddWithValue("$upd", Iso(cert.UpdatedAtUtc));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Reads all certificates, expired ones included, sorted by the lowercased domain name.
    /// </summary>
    public async Task<IReadOnlyList<TlsCertificateRecord>> ListTlsCertificatesAsync(CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM tls_certificates ORDER BY domain_name";
        var list = new List<TlsCertificateRecord>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // A sans_json value of JSON null deserializes to null and is replaced by an empty
            // array, so SubjectAlternativeNames is never null here.
            list.Add(new TlsCertificateRecord
            {
                DomainName = r.GetString(r.GetOrdinal("domain_name")),
                SubjectAlternativeNames = JsonSerializer.Deserialize<string[]>(r.GetString(r.GetOrdinal("sans_json"))) ?? [],
                CertPemChain = r.GetString(r.GetOrdinal("cert_pem_chain")),
                PrivateKeyPem = r.GetString(r.GetOrdinal("private_key_pem")),
                Issuer = r.GetString(r.GetOrdinal("issuer")),
                NotBeforeUtc = ParseIso(r.GetString(r.GetOrdinal("not_before_utc"))),
                NotAfterUtc = ParseIso(r.GetString(r.GetOrdinal("not_after_utc"))),
                IsAutoManagedAcme = r.GetInt32(r.GetOrdinal("is_auto_acme")) != 0,
                UpdatedAtUtc = ParseIso(r.GetString(r.GetOrdinal("updated_at_utc"))),
            });
        }
        return list;
    }

    /// <summary>
    /// Deletes by lowercased domain; an unknown domain affects no rows.
    /// </summary>
    public async Task DeleteTlsCertificateAsync(string domainName, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM tls_certificates WHERE domain_name = $dom";
            cmd.Parameters.AddWithValue("$dom", domainName.ToLowerInvariant());
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    // --- Verteilerlisten-Mitglieder -----------------------------------------

    public async Task SetListMembersAsync(Guid listPrincipalId, IReadOnlyList<string> memberAddresses, CancellationToken ct = default)
    {
        // Replaces the whole membership of one list rather than merging: all existing rows are
        // deleted, then the cleaned addresses are inserted. An empty or fully filtered input
        // therefore leaves the list with no members.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            // Delete and inserts share one transaction; if any insert or the cancellation token
            // throws before CommitAsync, disposing the uncommitted transaction rolls it back and
            // the previous members remain unchanged.
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            await using (var del = conn.CreateCommand())
            {
                del.Transaction = tx;
                del.CommandText = "DELETE FROM principal_members WHERE list_principal_id = $pid";
                del.Parameters.AddWithValue("$pid", listPrincipalId.ToString());
                await del.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // Each entry is trimmed and lowercased, entries without an '@' are dropped and
            // duplicates are removed. Example: input [" A@B ", "a@b", "none"] yields the single
            // address "a@b".
            foreach (var addr in memberAddresses
                .Select(m => m.Trim().ToLowerInvariant())
                .Where(m => m.Contains('@'))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Each insert gets its own command bound to the same transaction; without setting
                // Transaction the command would not run inside tx.
                await using var ins = conn.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = "INSERT INTO principal_members (list_principal_id, member_address) VALUES ($pid, $addr)";
                ins.Parameters.AddWithValue("$pid", listPrincipalId.ToString());
                ins.Parameters.AddWithValue("$addr", addr);
                await ins.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // Only this commit makes the new membership visible; until then readers see the old
            // rows.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Returns the stored member addresses of one list in ascending order, already lowercased by
    /// SetListMembersAsync; an unknown list id yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListMembersAsync(Guid listPrincipalId, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT member_address FROM principal_members WHERE list_principal_id = $pid ORDER BY member_address";
        cmd.Parameters.AddWithValue("$pid", listPrincipalId.ToString());
        var list = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(r.GetString(0));
        return list;
    }

    // --- DAV-Sammlungen (RFC 4791/6352) -------------------------------------

    /// <summary>
    /// Legt die Standardsammlungen eines benannten Postfach-Principals an, falls sie fehlen.
    /// Standard CalDAV/CardDAV-Konvention: je ein "default"-Kalender + "default"-Adressbuch.
    /// </summary>
    public async Task EnsureDefaultDavCollectionsAsync(Guid principalId, CancellationToken ct = default)
    {
        // One unfiltered query loads all of the principal's collections, and the four checks below
        // run against that single snapshot. For each of calendar, address book, notes and task
        // list, a collection with slug "default" (any letter case) counts as present; only missing
        // kinds are created, so a second call after a successful first one inserts nothing.
        var existing = await ListDavCollectionsAsync(principalId, ct: ct).ConfigureAwait(false);
        // Each missing default is written through UpsertDavCollectionAsync with a fixed display
        // name, description and color.
        if (!existing.Any(c => c.Kind == DavCollectionKind.Calendar && c.Slug.Equals("default", StringComparison.OrdinalIgnoreCase)))
            await UpsertDavCollectionAsync(new DavCollection { PrincipalId = principalId, Kind = DavCollectionKind.Calendar, Slug = "default", DisplayName = "Kalender", Description = "Standard-Kalender (CalDAV)", Color = "#2563B0" }, ct).ConfigureAwait(false);
        if (!existing.Any(c => c.Kind == DavCollectionKind.AddressBook && c.Slug.Equals("default", StringComparison.OrdinalIgnoreCase)))
            await UpsertDavCollectionAsync(new DavCollection { PrincipalId = principalId, Kind = DavCollectionKind.AddressBook, Slug = "default", DisplayName = "Kontakte", Description = "Standard-Adressbuch (CardDAV & ActiveSync)", Color = "#2563EB" }, ct).ConfigureAwait(false);
        // Standard-Notiz-Container für die Notizen-App-Synchronisation.
        if (!existing.Any(c => c.Kind == DavCollectionKind.Notes && c.Slug.Equals("default", StringComparison.OrdinalIgnoreCase)))
            await UpsertDavCollectionAsync(new DavCollection { PrincipalId = principalId, Kind = DavCollectionKind.Notes, Slug = "default", DisplayName = "Notizen", Description = "Synchronisierte Notizen (Apple Notes IMAP, CalDAV VJOURNAL & ActiveSync)", Color = "#F59E0B" }, ct).ConfigureAwait(false);
        // Standard-Aufgaben-Liste (VTODO).
        if (!existing.Any(c => c.Kind == DavCollectionKind.TaskList && c.Slug.Equals("default", StringComparison.OrdinalIgnoreCase)))
            await UpsertDavCollectionAsync(new DavCollection { PrincipalId = principalId, Kind = DavCollectionKind.TaskList, Slug = "default", DisplayName = "Aufgaben", Description = "Synchronisierte Aufgaben & Erinnerungen (CalDAV VTODO & ActiveSync)", Color = "#10B981" }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists a principal's DAV collections; with kind null all kinds come back ordered by kind then
    /// slug, otherwise only that kind ordered by slug. Rows are mapped by ReadDavCollection.
    /// </summary>
    public async Task<IReadOnlyList<DavCollection>> ListDavCollectionsAsync(Guid principalId, DavCollectionKind? kind = null, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The SQL text and the $kind parameter are chosen from the same null test, so the
        // parameter exists exactly when the query references it.
        cmd.CommandText = kind is null
            ? "SELECT * FROM dav_collections WHERE principal_id = $pid ORDER BY kind, slug"
            : "SELECT * FROM dav_collections WHERE principal_id = $pid AND kind = $kind ORDER BY slug";
        cmd.Parameters.AddWithValue("$pid", principalId.ToString());
        // The kind is bound as its integer value, matching how collections of that kind are
        // stored.
        if (kind is not null) cmd.Parameters.AddWithValue("$kind", (int)kind.Value);
        var list = new List<DavCollection>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadDavCollection(r));
        return list;
    }
}
