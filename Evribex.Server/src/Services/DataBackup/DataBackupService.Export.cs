/*
 * Streams one snapshot table into an encrypted, gzip-compressed JSON-lines file and returns its
 * catalog entry. In a scoped run, file spaces and file nodes add the ids of their kept rows to the
 * resolved sets, and later tables filter on those sets. The blobs table likewise filters on hashes
 * collected from tables exported before it, so tables must be exported in dependency order. While
 * rows stream, blob hashes are gathered for the blob transfer, and locked or held blobs and
 * retained messages go to the archive.
 */
using System.Data.Common;
using System.Text;
using System.Text.Json;

namespace Evribex.Server.Services.DataBackup;

public sealed partial class DataBackupService
{
    /// <summary>Columns that name a blob by its SHA-256 (messages, file nodes and versions).</summary>
    private static readonly string[] BlobRefColumns = ["blob_sha256_hex", "blob_sha"];

    /// <summary>
    /// Exports one table of the snapshot as gzip JSON lines (a header with the columns, then one
    /// array per row) into the version, encrypted. A scoped run keeps only the rows of its
    /// tenants, domains, accounts and their file spaces; a table that cannot be tied to the scope
    /// returns null and is listed as excluded. Referenced blobs are collected for the blob
    /// transfer, and retained or held messages and blobs go to the archive manifest.
    /// </summary>
    private async Task<DataBackupCatalogTable?> ExportTableAsync(DatabaseSnapshot snapshot, string table, string vp,
        byte[] dataKey, string dataKeyId, ResolvedScope resolved, BlobHashSpill blobRefs, ArchiveSink archive,
        IBackupTargetStore store, CancellationToken ct)
    {
        await using var reader = await snapshot.OpenTableAsync(table, ct).ConfigureAwait(false);
        var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        // The column lookup is case-insensitive and returns -1 when the column is absent. Every
        // use below checks for -1 before indexing a row.
        int Col(string name) => Array.FindIndex(names, n => n.Equals(name, StringComparison.OrdinalIgnoreCase));

        // keep stays null in a server-wide run, so every row is exported. remember records the ids
        // of kept rows for tables that later tables filter on.
        Func<object?[], bool>? keep = null;
        Action<object?[]>? remember = null;
        if (!resolved.IsServer)
        {
            var lower = table.ToLowerInvariant();
            int c;
            // The first matching rule wins. Named tables are matched by name first. Other tables
            // are then tied by their principal, owner principal, space, node, domain and finally
            // tenant column, so a table with both principal_id and domain_id is filtered by
            // principal only.
            if (lower == "tenants" && (c = Col("id")) >= 0) keep = Scoped(c, resolved.Tenants);
            else if (lower == "domains" && (c = Col("id")) >= 0) keep = Scoped(c, resolved.Domains);
            else if (lower == "principals" && (c = Col("id")) >= 0) keep = Scoped(c, resolved.Principals!);
            else if (lower == "blobs" && (c = Col("sha256_hex")) >= 0) keep = Scoped(c, resolved.ReferencedBlobs);
            else if (lower == "file_spaces" && (c = Col("owner_principal_id")) >= 0)
            {
                keep = Scoped(c, resolved.Principals!);
                var id = Col("id");
                // remember runs only for rows that passed keep, so the spaces set holds only
                // spaces of scoped principals. A row whose id has no text adds nothing.
                if (id >= 0) remember = row => { if (DatabaseSnapshot.Text(row[id]) is { } t) resolved.Spaces.Add(t); };
            }
            else if (lower == "file_nodes" && (c = Col("space_id")) >= 0)
            {
                keep = Scoped(c, resolved.Spaces);
                var id = Col("id");
                if (id >= 0) remember = row => { if (DatabaseSnapshot.Text(row[id]) is { } t) resolved.Nodes.Add(t); };
            }
            else if ((c = Col("principal_id")) >= 0 || (c = Col("owner_principal_id")) >= 0) keep = Scoped(c, resolved.Principals!);
            else if ((c = Col("space_id")) >= 0) keep = Scoped(c, resolved.Spaces);
            else if ((c = Col("node_id")) >= 0) keep = Scoped(c, resolved.Nodes);
            else if ((c = Col("domain_id")) >= 0) keep = Scoped(c, resolved.Domains);
            else if ((c = Col("tenant_id")) >= 0) keep = Scoped(c, resolved.Tenants);
            else return null;
        }

        var blobCols = BlobRefColumns.Select(Col).Where(i => i >= 0).ToArray();
        var isBlobs = table.Equals("blobs", StringComparison.OrdinalIgnoreCase);
        var isMessages = table.Equals("messages", StringComparison.OrdinalIgnoreCase);
        int shaCol = Col("sha256_hex"), sizeCol = Col("size_raw_bytes"), lockCol = Col("lock_mode"), holdCol = Col("legal_hold"),
            retainCol = Col("retain_until_utc"), idCol = Col("id"), principalCol = Col("principal_id"), mailboxCol = Col("mailbox_id"),
            dateCol = Col("internal_date_utc"), msgBlobCol = Col("blob_sha256_hex");
        var archivedMessages = new List<DataBackupArchiveMessage>();

        long rows = 0;
        var file = "tables/" + table.ToLowerInvariant() + ".jsonl.gz.nxb";
        var info = await WriteEncryptedAsync(vp + file, async sink =>
        {
            // The first line is one JSON object holding each column's name and database type name.
            // Flushing and resetting the writer, then writing a newline, puts each record on its
            // own line.
            await using var w = new Utf8JsonWriter(sink);
            w.WriteStartObject();
            w.WriteStartArray("columns");
            for (var i = 0; i < names.Length; i++)
            {
                w.WriteStartObject();
                w.WriteString("name", names[i]);
                w.WriteString("type", reader.GetDataTypeName(i));
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
            await w.FlushAsync(ct).ConfigureAwait(false);
            w.Reset();
            await sink.WriteAsync("\n"u8.ToArray(), ct).ConfigureAwait(false);

            // One buffer array is reused for every row. The filter, remember and archive steps
            // read it before the next row overwrites it.
            var row = new object?[names.Length];
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                for (var i = 0; i < row.Length; i++)
                    row[i] = await reader.IsDBNullAsync(i, ct).ConfigureAwait(false) ? null : reader.GetValue(i);
                if (keep is not null && !keep(row)) continue;
                remember?.Invoke(row);
                foreach (var bc in blobCols)
                {
                    // Valid hashes go lowercased into blobRefs, while the scope set receives them
                    // in their original casing.
                    if (DatabaseSnapshot.Text(row[bc]) is { } sha && DataBackupFormat.IsSha256(sha.ToLowerInvariant()))
                    {
                        blobRefs.Add(sha.ToLowerInvariant());
                        if (!resolved.IsServer) resolved.ReferencedBlobs.Add(sha);
                    }
                }
                if (isBlobs && shaCol >= 0)
                    ArchiveBlob(row);
                // Only messages with a non-null retain-until value are archived. An id or
                // principal that does not parse becomes Guid.Empty, and a date that does not parse
                // becomes default.
                if (isMessages && retainCol >= 0 && row[retainCol] is not null && idCol >= 0)
                    archivedMessages.Add(new DataBackupArchiveMessage
                    {
                        Id = Guid.TryParse(DatabaseSnapshot.Text(row[idCol]), out var mid) ? mid : Guid.Empty,
                        PrincipalId = principalCol >= 0 && Guid.TryParse(DatabaseSnapshot.Text(row[principalCol]), out var pid) ? pid : Guid.Empty,
                        Mailbox = mailboxCol >= 0 ? DatabaseSnapshot.Text(row[mailboxCol]) : null,
                        Sha256 = msgBlobCol >= 0 ? DatabaseSnapshot.Text(row[msgBlobCol]) ?? string.Empty : string.Empty,
                        InternalDateUtc = dateCol >= 0 && DateTimeOffset.TryParse(DatabaseSnapshot.Text(row[dateCol]), out var at) ? at : default,
                        RetainUntilUtc = DateTimeOffset.TryParse(DatabaseSnapshot.Text(row[retainCol]), out var ru) ? ru : null,
                    });

                w.WriteStartArray();
                foreach (var v in row) DatabaseSnapshot.WriteValue(w, v);
                w.WriteEndArray();
                await w.FlushAsync(ct).ConfigureAwait(false);
                w.Reset();
                await sink.WriteAsync("\n"u8.ToArray(), ct).ConfigureAwait(false);
                rows++;
            }
        }, gzip: true, dataKey, dataKeyId, store, ct).ConfigureAwait(false);

        // Retained messages are collected during the row loop and handed to the archive only after
        // the encrypted table file has been written.
        foreach (var m in archivedMessages)
            await archive.AddMessageAsync(m, ct).ConfigureAwait(false);

        // The row count is a long but the catalog field is an int, so the count is clamped to
        // int.MaxValue.
        return new DataBackupCatalogTable
        {
            Name = table, File = file, Rows = (int)Math.Min(rows, int.MaxValue),
            Bytes = info.PlainSize, StoredBytes = info.StoredSize, StoredSha256 = info.StoredSha, PlainSha256 = info.PlainSha,
        };

        void ArchiveBlob(object?[] row)
        {
            // A blob is archived only when its lock mode parses to a non-zero value, or its legal
            // hold text is "1", "true" or "True". For example, lock mode 0 with legal hold "false"
            // is skipped, and a lock mode that does not parse counts as 0.
            var lockMode = lockCol >= 0 && int.TryParse(DatabaseSnapshot.Text(row[lockCol]), out var lm) ? lm : 0;
            var held = holdCol >= 0 && DatabaseSnapshot.Text(row[holdCol]) is "1" or "true" or "True";
            if (lockMode == 0 && !held) return;
            archive.Blobs.Add(new DataBackupArchiveBlob
            {
                Sha256 = DatabaseSnapshot.Text(row[shaCol]) ?? string.Empty,
                Size = sizeCol >= 0 && long.TryParse(DatabaseSnapshot.Text(row[sizeCol]), out var size) ? size : 0,
                LockMode = lockMode,
                LegalHold = held,
                RetainUntilUtc = retainCol >= 0 ? DatabaseSnapshot.Text(row[retainCol]) : null,
            });
        }
    }
}
