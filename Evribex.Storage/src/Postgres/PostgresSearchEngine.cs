using Npgsql;
using Evribex.Core.Abstractions;
using Evribex.Storage.Search;
using Microsoft.Extensions.Options;

namespace Evribex.Storage.Postgres;

/// <summary>
/// PostgreSQL full-text search backend. Keeps the same externally
/// visible semantics as the SQLite engine, with PG-specific type
/// handling and query syntax.
/// </summary>
public sealed class PostgresSearchEngine : ISearchEngine, IAsyncDisposable
{
    private const int BackfillBatchSize = 500;
    /// <summary>
    /// Key of the transaction-scoped advisory lock that serializes concurrent
    /// schema initialization across engine instances.
    /// </summary>
    private const long SchemaLockKey = 7960239220641129320L;
    /// <summary>
    /// The 'simple' configuration does no language stemming, so stems come precomputed from the
    /// analyzer through the stems column. Weights A to D rank subject above sender and attachment
    /// names, then body, then recipients and stems. The last, unweighted part adds the principal's
    /// scope lexeme. It must stay identical to Scope(), for example "p" followed by the 32 hex
    /// digits of the id without dashes, or scoped queries match nothing.
    /// </summary>
    private const string TsvExpression =
        "setweight(to_tsvector('simple', coalesce(subject, '')), 'A') ||\r\n" +
        "setweight(to_tsvector('simple', coalesce(sender, '') || ' ' || coalesce(attachment_names, '')), 'B') ||\r\n" +
        "setweight(to_tsvector('simple', coalesce(body_text, '') || ' ' || coalesce(attachment_text, '')), 'C') ||\r\n" +
        "setweight(to_tsvector('simple', coalesce(recipients_to, '') || ' ' || coalesce(recipients_cc, '')), 'D') ||\r\n" +
        "setweight(to_tsvector('simple', coalesce(stems, '')), 'D') ||\r\n" +
        "to_tsvector('simple', 'p' || replace(principal_id::text, '-', ''))";
    private readonly NpgsqlDataSource _dataSource;
    /// <summary>
    /// This is true only when the engine created the data source itself. DisposeAsync relies on it
    /// to leave a shared data source open.
    /// </summary>
    private readonly bool _ownsDataSource;

    /// <summary>
    /// Builds an engine that owns its own <see cref="NpgsqlDataSource"/>,
    /// built from <see cref="StorageOptions.PostgresConnectionString"/>. It is disposed
    /// together with the engine.
    /// </summary>
    public PostgresSearchEngine(IOptions<StorageOptions> options)
    {
        var connectionString = options.Value.PostgresConnectionString;
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException(
                $"Storage:{nameof(StorageOptions.PostgresConnectionString)} must be configured " +
                $"when {nameof(StorageOptions.Provider)} is " +
                $"{nameof(Core.Domain.StorageProviderType.Postgres)}.");
        }

        _dataSource = NpgsqlDataSource.Create(connectionString);
        _ownsDataSource = true;
    }

    /// <summary>
    /// Builds an engine that shares a given <see cref="NpgsqlDataSource"/>.
    /// Disposal of the engine leaves the shared data source alone.
    /// </summary>
    public PostgresSearchEngine(NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource;
        _ownsDataSource = false;
    }

    public ValueTask DisposeAsync() =>
        _ownsDataSource ? _dataSource.DisposeAsync() : ValueTask.CompletedTask;

    /// <summary>
    /// The principal's scope lexeme as stored in the <c>tsv</c> column: the
    /// 32-digit lowercase hexadecimal form of the id with a leading letter.
    /// Every text query is ANDed with it, so a document indexed under a
    /// principal's id is only ever matchable by that principal.
    /// </summary>
    private static string Scope(Guid principalId) => "p" + principalId.ToString("N");

    /// <summary>
    /// Idempotent, concurrency safe schema creation; safe to call on every start.
    /// A generated column cannot be altered in place, so when an existing table
    /// lacks the <c>stems</c> column, the <c>tsv</c> column is dropped and
    /// recreated with the current expression.
    /// </summary>
    public async Task InitializeSchemaAsync(CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        // The advisory lock is transaction scoped and is released by the commit or rollback.
        // Concurrent initializers therefore run the DDL below one after another.
        await using (var lockCmd = new NpgsqlCommand("SELECT pg_advisory_xact_lock(@k)", conn, tx))
        {
            lockCmd.Parameters.AddWithValue("k", SchemaLockKey);
            await lockCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await using (var initCmd = new NpgsqlCommand(
            $"""
            CREATE TABLE IF NOT EXISTS search_docs (
                message_id UUID PRIMARY KEY,
                principal_id UUID NOT NULL,
                mailbox_id UUID NOT NULL,
                uid BIGINT NOT NULL,
                internal_date_utc TIMESTAMPTZ NOT NULL,
                size_bytes BIGINT NOT NULL,
                sender TEXT NOT NULL,
                recipients_to TEXT NOT NULL,
                recipients_cc TEXT NOT NULL,
                subject TEXT NOT NULL,
                body_text TEXT NOT NULL,
                attachment_names TEXT NOT NULL,
                attachment_text TEXT NOT NULL,
                stems TEXT,
                stems_ver INT NOT NULL DEFAULT 0,
                tsv TSVECTOR GENERATED ALWAYS AS ({TsvExpression}) STORED
            );
            CREATE INDEX IF NOT EXISTS idx_search_docs_scope ON search_docs(principal_id, mailbox_id, internal_date_utc DESC);
            """, conn, tx))
        {
            await initCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Upgrade of an older table: add the stems column, then drop and
        // recreate the generated tsv column (and its GIN index, which is
        // rebuilt below) so the expression includes the stems.
        await using (var need = new NpgsqlCommand(
            "SELECT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name = 'search_docs' AND column_name = 'stems' AND table_schema = current_schema())",
            conn, tx))
        {
            // EXISTS always yields a boolean row, so the scalar is not null here.
            var has = (bool) (await need.ExecuteScalarAsync(ct).ConfigureAwait(false))!;
            if (!has)
            {
                // The GIN index depends on tsv, so it is dropped before the column. The stems
                // column must exist before tsv is recreated, because the expression references it.
                await using var rebuild = new NpgsqlCommand(
                    $"DROP INDEX IF EXISTS idx_search_docs_tsv;\r\n" +
                    $"ALTER TABLE search_docs ADD COLUMN stems TEXT;\r\n" +
                    $"ALTER TABLE search_docs DROP COLUMN tsv;\r\n" +
                    $"ALTER TABLE search_docs ADD COLUMN tsv TSVECTOR GENERATED ALWAYS AS ({TsvExpression}) STORED;",
                    conn, tx);
                await rebuild.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }

        // Partial index over the rows whose stems were produced by an older
        // stemmer version.
        await using (var pending = new NpgsqlCommand(
            "ALTER TABLE search_docs ADD COLUMN IF NOT EXISTS stems_ver INT NOT NULL DEFAULT 0;\r\n" +
            "CREATE INDEX IF NOT EXISTS idx_search_docs_stems_pending_v2 ON search_docs(message_id) WHERE stems_ver < 2;",
            conn, tx))
        {
            // Tables created before stems_ver existed get the column first, with 0 marking every
            // row as pending. The partial index that filters on it is created after that. Its
            // predicate must match the backfill's stems_ver < 2.
            await pending.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // GIN index over the full-text column.
        await using (var cmd = new NpgsqlCommand(
            "CREATE INDEX IF NOT EXISTS idx_search_docs_tsv ON search_docs USING GIN (tsv);",
            conn, tx))
        {
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);

        // Bring outdated stems up to the current version in the background.
        _ = Task.Run(() => BackfillStemsAsync(System.Threading.CancellationToken.None));
    }

    /// <summary>
    /// Lazy, idempotent catch-up of stored stems to the current version, in
    /// batches. Failures are swallowed; the next start tries again.
    /// </summary>
    private async Task BackfillStemsAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var batch = new List<(Guid Id, string Stems)>();
                // The select runs on its own pooled connection, and its reader is closed before
                // the update connection opens. The batch is fully buffered first.
                await using (var sel = _dataSource.CreateCommand(
                    "SELECT message_id, subject, sender, attachment_names, body_text, attachment_text " +
                    "FROM search_docs WHERE stems_ver < 2 LIMIT $1"))
                {
                    sel.Parameters.AddWithValue(BackfillBatchSize);
                    await using var r = await sel.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    while (await r.ReadAsync(ct).ConfigureAwait(false))
                        batch.Add((r.GetGuid(0),
                            GermanSearchAnalyzer.DocumentStems(
                                r.GetString(1), r.GetString(2), r.GetString(3),
                                r.GetString(4), r.GetString(5))));
                }
                // The loop ends only once no row below version 2 remains. Each pass rewrites the
                // rows it read, so the same rows are not selected twice unless the update fails.
                if (batch.Count == 0) break;

                // One connection and one round trip carry all the updates of a batch, which holds
                // up to BackfillBatchSize statements.
                await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
                await using var npgBatch = new NpgsqlBatch(conn);
                foreach (var (id, stems) in batch)
                {
                    var stmt = new NpgsqlBatchCommand(
                        "UPDATE search_docs SET stems = $1, stems_ver = $3 WHERE message_id = $2 AND stems_ver < $3");
                    stmt.Parameters.AddWithValue(stems);
                    stmt.Parameters.AddWithValue(id);
                    stmt.Parameters.AddWithValue(2);
                    npgBatch.BatchCommands.Add(stmt);
                }
                await npgBatch.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }
        catch
        {
            // Best effort.
        }
    }

    public async Task IndexMessageAsync(IndexedDocument doc, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // On conflict, principal_id, internal_date_utc and size_bytes keep their stored values.
        // Only ReassignMessageAsync changes the principal. Stems are recomputed and stamped with
        // version 2 on every write.
        cmd.CommandText = """
            INSERT INTO search_docs (message_id, principal_id, mailbox_id, uid, internal_date_utc, size_bytes, sender, recipients_to, recipients_cc, subject, body_text, attachment_names, attachment_text, stems, stems_ver)
            VALUES (@mid, @pid, @mbid, @uid, @date, @size, @from, @to, @cc, @subj, @body, @anames, @atext, @stems, @ver)
            ON CONFLICT(message_id) DO UPDATE SET
                mailbox_id = EXCLUDED.mailbox_id,
                uid = EXCLUDED.uid,
                sender = EXCLUDED.sender,
                recipients_to = EXCLUDED.recipients_to,
                recipients_cc = EXCLUDED.recipients_cc,
                subject = EXCLUDED.subject,
                body_text = EXCLUDED.body_text,
                attachment_names = EXCLUDED.attachment_names,
                attachment_text = EXCLUDED.attachment_text,
                stems = EXCLUDED.stems,
                stems_ver = EXCLUDED.stems_ver;
            """;
        cmd.Parameters.AddWithValue("mid", doc.MessageId);
        cmd.Parameters.AddWithValue("pid", doc.PrincipalId);
        cmd.Parameters.AddWithValue("mbid", doc.MailboxId);
        cmd.Parameters.AddWithValue("uid", doc.Uid);
        // UtcDateTime yields a DateTime of kind Utc, which Npgsql writes to a TIMESTAMPTZ column.
        cmd.Parameters.AddWithValue("date", doc.InternalDateUtc.UtcDateTime);
        cmd.Parameters.AddWithValue("size", doc.SizeBytes);
        cmd.Parameters.AddWithValue("from", doc.From);
        cmd.Parameters.AddWithValue("to", doc.To);
        cmd.Parameters.AddWithValue("cc", doc.Cc);
        cmd.Parameters.AddWithValue("subj", doc.Subject);
        cmd.Parameters.AddWithValue("body", doc.BodyText);
        cmd.Parameters.AddWithValue("anames", doc.AttachmentNames);
        cmd.Parameters.AddWithValue("atext", doc.AttachmentText);
        cmd.Parameters.AddWithValue("stems", GermanSearchAnalyzer.DocumentStems(
            doc.Subject, doc.From, doc.AttachmentNames, doc.BodyText, doc.AttachmentText));
        cmd.Parameters.AddWithValue("ver", 2);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task UpdateAttachmentOcrTextAsync(Guid messageId, string aggregatedAttachmentText, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);

        // Recompute the stems from the stored fields plus the new attachment
        // text so they stay in step with it.
        string? stems = null;
        await using (var sel = conn.CreateCommand())
        {
            sel.CommandText = "SELECT subject, sender, attachment_names, body_text FROM search_docs WHERE message_id = @mid";
            sel.Parameters.AddWithValue("mid", messageId);
            await using var r = await sel.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (await r.ReadAsync(ct).ConfigureAwait(false))
                stems = GermanSearchAnalyzer.DocumentStems(
                    r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), aggregatedAttachmentText);
        }
        // A null stems value means no row exists for this message. In that case nothing is updated
        // and the text is not stored.
        if (stems is null) return;

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE search_docs SET attachment_text = @atext, stems = @stems, stems_ver = @ver WHERE message_id = @mid";
        cmd.Parameters.AddWithValue("ver", 2);
        cmd.Parameters.AddWithValue("atext", aggregatedAttachmentText);
        cmd.Parameters.AddWithValue("stems", stems);
        cmd.Parameters.AddWithValue("mid", messageId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task RemoveMessageAsync(Guid messageId, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM search_docs WHERE message_id = @mid";
        cmd.Parameters.AddWithValue("mid", messageId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task ReassignMessageAsync(Guid messageId, Guid principalId, Guid mailboxId, long uid, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE search_docs SET principal_id = @pid, mailbox_id = @mbid, uid = @uid WHERE message_id = @mid";
        cmd.Parameters.AddWithValue("pid", principalId);
        cmd.Parameters.AddWithValue("mbid", mailboxId);
        cmd.Parameters.AddWithValue("uid", uid);
        cmd.Parameters.AddWithValue("mid", messageId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SearchHit>> SearchAsync(SearchQuery query, CancellationToken ct = default)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);

        // Each query term becomes its own group; the groups are ANDed, and
        // within a group the exact form and its stem are ORed.
        var tokens = GermanSearchAnalyzer.QueryTerms(query.Text).Select(TsLexeme).Where(t => t.Length > 0).ToList();
        // Each single-element group holds only the exact term. BuildTermExpr adds the stem and
        // compound alternatives.
        var principal = tokens.Select(t => new[] { t }).ToList<IReadOnlyList<string>>();
        var hits = await RunSearchAsync(conn, query, principal, compounds: false, ct).ConfigureAwait(false);
        // Retries only apply to the first page of a text query. Later pages and filter-only
        // queries return the plain result directly, so paging stays consistent with the first run.
        if (tokens.Count == 0 || query.Offset > 0) return hits;

        // Fewer hits than a full page: retry with compound suffixes as well
        // and keep whichever result is larger.
        if (hits.Count < Math.Clamp(query.Limit, 1, 1000))
        {
            var prefixed = await RunSearchAsync(conn, query, principal, compounds: true, ct).ConfigureAwait(false);
            // The compound run can only add alternatives within each group. The larger result is
            // kept, and ties keep the plain result.
            if (prefixed.Count > hits.Count) hits = prefixed;
        }
        if (hits.Count > 0) return hits;

        // Still nothing: retry with each term extended by its typo corrections,
        // taken from the principal's own indexed vocabulary.
        var fuzzy = new List<IReadOnlyList<string>>(tokens.Count);
        var any = false;
        foreach (var t in tokens)
        {
            // Corrections are looked up per term. A term without any still takes part in the AND
            // with itself alone.
            var corr = await CorrectionsAsync(conn, query.PrincipalId, t, ct).ConfigureAwait(false);
            any |= corr.Count > 0;
            fuzzy.Add(new[] { t }.Concat(corr).ToArray());
        }
        // When no term has any correction, the fuzzy run would repeat the compound run. The empty
        // result is returned instead.
        return any ? await RunSearchAsync(conn, query, fuzzy, compounds: true, ct).ConfigureAwait(false) : hits;
    }

    /// <summary>
    /// Up to three corrections for a term: lexemes of the principal's newest
    /// documents that lie within <see cref="GermanSearchAnalyzer.AllowedTypos"/> of it.
    /// </summary>
    private static async Task<IReadOnlyList<string>> CorrectionsAsync(
        NpgsqlConnection conn, Guid principalId, string term, CancellationToken ct)
    {
        // No corrections are returned for terms too short to allow a typo. Terms containing
        // non-letters are skipped too, which also keeps LIKE wildcard characters out of the prefix
        // pattern.
        if (GermanSearchAnalyzer.AllowedTypos(term.Length) == 0 || !term.All(char.IsLetter))
            return Array.Empty<string>();

        await using var cmd = conn.CreateCommand();
        // principal_id is a typed Guid, so embedding it in the ts_stat subquery
        // is safe. Only the 20000 newest documents of the principal are scanned.
        cmd.CommandText =
            $"SELECT word, ndoc FROM ts_stat('SELECT tsv FROM search_docs " +
            $"WHERE principal_id = ''{principalId:D}'' ORDER BY internal_date_utc DESC LIMIT 20000')\r\n" +
            $"WHERE word LIKE @prefix\r\nLIMIT 5000";
        // The prefix narrows the vocabulary to candidates that share the term's start. The inner
        // LIMIT and this one bound the ts_stat work.
        cmd.Parameters.AddWithValue("prefix", GermanSearchAnalyzer.CorrectionPrefix(term) + "%");
        var vocab = new List<(string, long)>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            vocab.Add((r.GetString(0), r.GetInt32(1)));
        return GermanSearchAnalyzer.Corrections(term, vocab, 3);
    }

    private static async Task<IReadOnlyList<SearchHit>> RunSearchAsync(
        NpgsqlConnection conn, SearchQuery query, List<IReadOnlyList<string>> termAlternatives, bool compounds, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        var where = new List<string>();

        // Every search is restricted to the principal's own documents.
        where.Add("d.principal_id = @pid");
        cmd.Parameters.AddWithValue("pid", query.PrincipalId);

        if (query.MailboxId.HasValue)
        {
            where.Add("d.mailbox_id = @mbid");
            cmd.Parameters.AddWithValue("mbid", query.MailboxId.Value);
        }
        if (query.SinceUtc.HasValue)
        {
            where.Add("d.internal_date_utc >= @since");
            cmd.Parameters.AddWithValue("since", query.SinceUtc.Value.UtcDateTime);
        }
        if (query.BeforeUtc.HasValue)
        {
            where.Add("d.internal_date_utc < @before");
            cmd.Parameters.AddWithValue("before", query.BeforeUtc.Value.UtcDateTime);
        }
        if (query.MinSizeBytes.HasValue)
        {
            where.Add("d.size_bytes >= @minsz");
            cmd.Parameters.AddWithValue("minsz", query.MinSizeBytes.Value);
        }
        if (query.MaxSizeBytes.HasValue)
        {
            where.Add("d.size_bytes <= @maxsz");
            cmd.Parameters.AddWithValue("maxsz", query.MaxSizeBytes.Value);
        }
        if (!string.IsNullOrWhiteSpace(query.From))
        {
            where.Add("d.sender ILIKE @from");
            cmd.Parameters.AddWithValue("from", $"%{query.From}%");
        }
        if (!string.IsNullOrWhiteSpace(query.To))
        {
            where.Add("d.recipients_to ILIKE @to");
            cmd.Parameters.AddWithValue("to", $"%{query.To}%");
        }
        if (!string.IsNullOrWhiteSpace(query.Subject))
        {
            where.Add("d.subject ILIKE @subj");
            cmd.Parameters.AddWithValue("subj", $"%{query.Subject}%");
        }
        if (!string.IsNullOrWhiteSpace(query.AttachmentText))
        {
            where.Add("d.attachment_text ILIKE @att");
            cmd.Parameters.AddWithValue("att", $"%{query.AttachmentText}%");
        }

        cmd.Parameters.AddWithValue("lim", Math.Clamp(query.Limit, 1, 1000));
        // A negative offset is treated as 0.
        cmd.Parameters.AddWithValue("off", Math.Max(0, query.Offset));

        if (termAlternatives.Count > 0)
        {
            // Each group is ANDed: all query terms must match, and any alternative inside a group
            // is enough.
            var tsq = string.Join(" & ", termAlternatives.Select(a => BuildTermExpr(a, compounds)));
            where.Add("d.tsv @@ to_tsquery('simple', @tsq)");
            // The scope lexeme is ANDed into the match so that a tsv only matches when it carries
            // this principal's lexeme, in addition to the principal_id filter.
            cmd.Parameters.AddWithValue("tsq", Scope(query.PrincipalId) + " & " + tsq);
            // The rank and headline query leaves out the scope lexeme. It would be present in
            // every candidate and only adds noise to the score and snippet.
            cmd.Parameters.AddWithValue("rq", tsq);
            cmd.CommandText =
                $"SELECT d.message_id, d.mailbox_id, d.uid,\r\n" +
                $"       CAST(ts_rank(d.tsv, to_tsquery('simple', @rq)) AS DOUBLE PRECISION) AS score,\r\n" +
                $"       ts_headline('simple', d.subject || ' - ' || left(d.body_text, 400), to_tsquery('simple', @rq), 'StartSel=<mark>, StopSel=</mark>, MaxWords=20, MinWords=8') AS snip\r\n" +
                $"FROM search_docs d\r\nWHERE {string.Join(" AND ", where)}\r\nORDER BY score DESC, d.internal_date_utc DESC\r\nLIMIT @lim OFFSET @off;";
        }
        else
        {
            // Without terms, the search uses filters only. It sorts newest first and gives every
            // hit the same score of 1.0.
            cmd.CommandText =
                $"SELECT d.message_id, d.mailbox_id, d.uid, 1.0::DOUBLE PRECISION AS score, d.subject AS snip\r\n" +
                $"FROM search_docs d\r\nWHERE {string.Join(" AND ", where)}\r\nORDER BY d.internal_date_utc DESC\r\nLIMIT @lim OFFSET @off;";
        }

        var hits = new List<SearchHit>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            hits.Add(new SearchHit(r.GetGuid(0), r.GetGuid(1), r.GetInt64(2), r.GetDouble(3),
                r.IsDBNull(4) ? null : r.GetString(4)));
        }
        return hits;
    }

    /// <summary>
    /// ORs together, for every alternative, the term itself (with a trailing
    /// <c>:*</c> prefix operator when the analyzer allows prefix matching), its
    /// stem as a prefix and, when <paramref name="compounds"/> is set, its
    /// compound suffix as a prefix.
    /// </summary>
    private static string BuildTermExpr(IReadOnlyList<string> alternatives, bool compounds)
    {
        var tokens = new List<string>();
        foreach (var a in alternatives)
        {
            // A term the analyzer allows as a prefix is matched by words that start with it.
            // Otherwise, only the exact lexeme matches.
            tokens.Add(GermanSearchAnalyzer.AllowsPrefix(a) ? a + ":*" : a);
            var stem = GermanSearchAnalyzer.QueryStem(a);
            if (stem != null) tokens.Add(stem + ":*");
            if (compounds)
            {
                var suffix = GermanSearchAnalyzer.QueryCompoundSuffix(a);
                if (suffix != null) tokens.Add(suffix + ":*");
            }
        }
        // Distinct drops repeats, such as a stem equal to the term, or the same correction reached
        // through two alternatives.
        return "(" + string.Join(" | ", tokens.Distinct()) + ")";
    }

    /// <summary>
    /// Turns a term from <see cref="GermanSearchAnalyzer.QueryTerms"/> into a
    /// lexeme that is safe inside <c>to_tsquery</c>: the characters with a
    /// meaning in tsquery syntax (<c>!"&amp;'()*:&lt;&gt;\|</c>) are dropped,
    /// so input such as <c>C&amp;A</c> cannot cause a syntax error, and the
    /// result is lower-cased.
    /// </summary>
    private static string TsLexeme(string term) => new string(
        term.Where(c => c is not ('!' or '"' or '&' or '\'' or '(' or ')' or '*' or ':' or '<' or '>' or '\\' or '|'))
            .ToArray()).ToLowerInvariant();
}
