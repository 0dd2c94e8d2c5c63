/*
 * Keeps a per-principal weighted token index of messages in SQLite, updates it, and answers
 * searches from it. Indexing splits the subject, addresses, body and attachment fields into
 * lowercased tokens, each with the highest weight among the fields it appears in, plus stemmed
 * compound tokens. It writes the document row and its token rows in one transaction while holding
 * _writeLock. A search matches every query term as a token prefix, sums the best weights per
 * message, applies the date, size and text filters, and returns HTML-encoded snippets. On the
 * first page it may widen the match with compound suffixes and then with spelling corrections.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Storage.Search;

namespace Evribex.Storage.Sqlite;

/// <summary>
/// SQLite <see cref="ISearchEngine"/>: a weighted token index in the main evribex.db file, the
/// same model as the SQL Server engine (one row per document, one row per distinct token with its
/// best field weight). Writes share the file's write lock with the mail store.
/// </summary>
public sealed partial class SqliteSearchEngine : ISearchEngine
{
    private readonly string _dbPath;
    private readonly string _connectionString;
    private readonly SemaphoreSlim _writeLock;

    public SqliteSearchEngine(IOptions<StorageOptions> options)
    {
        var dataDir = Path.GetFullPath(options.Value.DataDirectory);
        Directory.CreateDirectory(dataDir);
        // The normalized path is the key for both the connection string and the write lock, so
        // every instance opening this file gets the same lock.
        _dbPath = SqliteConnectionManager.NormalizePath(Path.Combine(dataDir, LegacySqliteDatabaseMigrator.DatabaseFileName));
        _connectionString = SqliteConnectionManager.BuildConnectionString(_dbPath);
        _writeLock = SqliteConnectionManager.GetWriteLock(_dbPath);
    }

    private Task<SqliteConnection> OpenAsync(CancellationToken ct) =>
        SqliteConnectionManager.OpenAsync(_dbPath, _connectionString, ct);

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so calling this on each start leaves existing tables and
    /// data untouched.
    /// </summary>
    public async Task InitializeSchemaAsync(CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS search_docs (
                    message_id TEXT PRIMARY KEY,
                    principal_id TEXT NOT NULL,
                    mailbox_id TEXT NOT NULL,
                    uid INTEGER NOT NULL,
                    internal_date_utc TEXT NOT NULL,
                    size_bytes INTEGER NOT NULL,
                    sender TEXT NOT NULL,
                    recipients_to TEXT NOT NULL,
                    recipients_cc TEXT NOT NULL,
                    subject TEXT NOT NULL,
                    body_text TEXT NOT NULL,
                    attachment_names TEXT NOT NULL,
                    attachment_text TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_search_docs_scope ON search_docs(principal_id, mailbox_id, internal_date_utc DESC);

                CREATE TABLE IF NOT EXISTS search_tokens (
                    principal_id TEXT NOT NULL,
                    token TEXT NOT NULL,
                    message_id TEXT NOT NULL REFERENCES search_docs(message_id) ON DELETE CASCADE,
                    weight REAL NOT NULL,
                    PRIMARY KEY (principal_id, token, message_id)
                );
                CREATE INDEX IF NOT EXISTS idx_search_tokens_msg ON search_tokens(message_id);
                """;
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Upserts the document and replaces all of its tokens in one transaction.
    /// </summary>
    public async Task IndexMessageAsync(IndexedDocument doc, CancellationToken ct = default)
    {
        // Tokens are built before the lock is taken, so tokenizing does not keep other writers
        // waiting.
        var tokenWeights = BuildWeightedTokens(
            doc.Subject, doc.From, doc.AttachmentNames, doc.BodyText, doc.AttachmentText, doc.To, doc.Cc);

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            // Disposing an uncommitted transaction rolls it back, so a failure leaves the old
            // document and tokens in place.
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // As on the other providers, an update keeps the stored principal, date and size;
                // only ReassignMessageAsync moves a document to another principal.
                cmd.CommandText = """
                    INSERT INTO search_docs (message_id, principal_id, mailbox_id, uid, internal_date_utc, size_bytes, sender, recipients_to, recipients_cc, subject, body_text, attachment_names, attachment_text)
                    VALUES ($mid, $pid, $mbid, $uid, $date, $size, $from, $to, $cc, $subj, $body, $anames, $atext)
                    ON CONFLICT(message_id) DO UPDATE SET
                        mailbox_id = excluded.mailbox_id,
                        uid = excluded.uid,
                        sender = excluded.sender,
                        recipients_to = excluded.recipients_to,
                        recipients_cc = excluded.recipients_cc,
                        subject = excluded.subject,
                        body_text = excluded.body_text,
                        attachment_names = excluded.attachment_names,
                        attachment_text = excluded.attachment_text;
                    DELETE FROM search_tokens WHERE message_id = $mid;
                    """;
                cmd.Parameters.AddWithValue("$mid", doc.MessageId.ToString());
                cmd.Parameters.AddWithValue("$pid", doc.PrincipalId.ToString());
                cmd.Parameters.AddWithValue("$mbid", doc.MailboxId.ToString());
                cmd.Parameters.AddWithValue("$uid", doc.Uid);
                cmd.Parameters.AddWithValue("$date", Iso(doc.InternalDateUtc));
                cmd.Parameters.AddWithValue("$size", doc.SizeBytes);
                cmd.Parameters.AddWithValue("$from", doc.From ?? string.Empty);
                cmd.Parameters.AddWithValue("$to", doc.To ?? string.Empty);
                cmd.Parameters.AddWithValue("$cc", doc.Cc ?? string.Empty);
                cmd.Parameters.AddWithValue("$subj", doc.Subject ?? string.Empty);
                cmd.Parameters.AddWithValue("$body", doc.BodyText ?? string.Empty);
                cmd.Parameters.AddWithValue("$anames", doc.AttachmentNames ?? string.Empty);
                cmd.Parameters.AddWithValue("$atext", doc.AttachmentText ?? string.Empty);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The DELETE in the command above has already removed the old token rows, so only the
            // new set remains after this.
            await InsertTokensAsync(conn, tx, doc.PrincipalId, doc.MessageId, tokenWeights, ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Replaces attachment_text and rebuilds the message's tokens from the stored fields plus the
    /// new text. An unknown message id changes nothing.
    /// </summary>
    public async Task UpdateAttachmentOcrTextAsync(Guid messageId, string aggregatedAttachmentText, CancellationToken ct = default)
    {
        // Works only on a document that is already indexed. The stored fields are read back so the
        // tokens can be rebuilt without the caller passing them again.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            Guid principalId;
            string subject, sender, attachmentNames, bodyText, to, cc;
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // RETURNING yields the updated row's other fields in the same statement. No row
                // comes back when the message id is unknown.
                cmd.CommandText = """
                    UPDATE search_docs SET attachment_text = $atext WHERE message_id = $mid
                    RETURNING principal_id, subject, sender, attachment_names, body_text, recipients_to, recipients_cc;
                    """;
                cmd.Parameters.AddWithValue("$atext", aggregatedAttachmentText ?? string.Empty);
                cmd.Parameters.AddWithValue("$mid", messageId.ToString());
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                if (!await r.ReadAsync(ct).ConfigureAwait(false))
                {
                    // Returning leaves the transaction uncommitted, so disposing it rolls back and
                    // nothing changes.
                    return;
                }
                // The tokens below are written under the stored principal, not a caller-supplied
                // one.
                principalId = Guid.Parse(r.GetString(0));
                subject = r.GetString(1);
                sender = r.GetString(2);
                attachmentNames = r.GetString(3);
                bodyText = r.GetString(4);
                to = r.GetString(5);
                cc = r.GetString(6);
            }

            // The reader is disposed with the block above, before this second command runs on the
            // same connection.
            await using (var del = conn.CreateCommand())
            {
                del.Transaction = tx;
                del.CommandText = "DELETE FROM search_tokens WHERE message_id = $mid";
                del.Parameters.AddWithValue("$mid", messageId.ToString());
                await del.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // Uses the same field order and weights as IndexMessageAsync, so a rebuilt index
            // matches a fresh one.
            var tokenWeights = BuildWeightedTokens(subject, sender, attachmentNames, bodyText, aggregatedAttachmentText ?? string.Empty, to, cc);
            await InsertTokensAsync(conn, tx, principalId, messageId, tokenWeights, ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// An unknown message id deletes nothing and does not fail.
    /// </summary>
    public async Task RemoveMessageAsync(Guid messageId, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // Tokens are deleted explicitly as well, since foreign-key enforcement depends on the
            // connection's pragma.
            cmd.CommandText = "DELETE FROM search_tokens WHERE message_id = $mid; DELETE FROM search_docs WHERE message_id = $mid;";
            cmd.Parameters.AddWithValue("$mid", messageId.ToString());
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// The date, size and text fields stay as they are. An unknown id updates no rows.
    /// </summary>
    public async Task ReassignMessageAsync(Guid messageId, Guid principalId, Guid mailboxId, long uid, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // Tokens carry their own principal_id, which searches filter on, so both tables move
            // together.
            cmd.CommandText = """
                UPDATE search_docs SET principal_id = $pid, mailbox_id = $mbid, uid = $uid WHERE message_id = $mid;
                UPDATE search_tokens SET principal_id = $pid WHERE message_id = $mid;
                """;
            cmd.Parameters.AddWithValue("$pid", principalId.ToString());
            cmd.Parameters.AddWithValue("$mbid", mailboxId.ToString());
            cmd.Parameters.AddWithValue("$uid", uid);
            cmd.Parameters.AddWithValue("$mid", messageId.ToString());
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Read-only, so no write lock is taken. The first pass matches each term, its stem and its
    /// prefixes. Later passes replace the result only under the conditions below.
    /// </summary>
    public async Task<IReadOnlyList<SearchHit>> SearchAsync(SearchQuery query, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);

        var queryTerms = ExtractQueryTerms(query.Text);
        // With no corrections, each term is its own single alternative.
        var termAlternatives = queryTerms.Select(t => (IReadOnlyList<string>)new[] { t }).ToList();
        var hits = await RunSearchAsync(conn, query, queryTerms, termAlternatives, compounds: false, ct).ConfigureAwait(false);

        // The wider passes run on the first page only, so later pages keep stable offsets.
        if (queryTerms.Count > 0 && query.Offset <= 0)
        {
            // Same clamp as RunSearchAsync, so the short-page test compares against the real page
            // size. For example, with Limit 20 and 5 plain hits the compound pass runs, and it
            // replaces the result only if it finds more than 5.
            var limit = Math.Clamp(query.Limit, 1, 1000);
            if (hits.Count < limit)
            {
                var withCompounds = await RunSearchAsync(conn, query, queryTerms, termAlternatives, compounds: true, ct).ConfigureAwait(false);
                if (withCompounds.Count > hits.Count) hits = withCompounds;
            }

            if (hits.Count == 0)
            {
                // Each term keeps itself and adds up to three corrections. The pass runs again
                // with compounds only if at least one term got a correction.
                var corrected = new List<IReadOnlyList<string>>(queryTerms.Count);
                var anyCorrected = false;
                foreach (var term in queryTerms)
                {
                    var alternatives = await CorrectionsAsync(conn, query.PrincipalId, term, ct).ConfigureAwait(false);
                    anyCorrected |= alternatives.Count > 0;
                    corrected.Add(new[] { term }.Concat(alternatives).ToList());
                }
                if (anyCorrected)
                    hits = await RunSearchAsync(conn, query, queryTerms, corrected, compounds: true, ct).ConfigureAwait(false);
            }
        }

        return hits;
    }

    /// <summary>
    /// Suggests spellings for one term from the principal's own token vocabulary.
    /// </summary>
    private static async Task<IReadOnlyList<string>> CorrectionsAsync(SqliteConnection conn, Guid principalId, string term, CancellationToken ct)
    {
        // Terms too short for any typo, or holding non-letters, get no corrections.
        if (GermanSearchAnalyzer.AllowedTypos(term.Length) == 0 || !term.All(char.IsLetter))
            return Array.Empty<string>();

        await using var cmd = conn.CreateCommand();
        // Because a token has one row per message, COUNT(*) is the number of messages holding it.
        // At most 5000 distinct tokens sharing the correction prefix are read.
        cmd.CommandText = "SELECT token, COUNT(*) FROM search_tokens WHERE principal_id = $pid AND token LIKE $prefix ESCAPE '\\' GROUP BY token LIMIT 5000";
        cmd.Parameters.AddWithValue("$pid", principalId.ToString());
        cmd.Parameters.AddWithValue("$prefix", EscapeLike(GermanSearchAnalyzer.CorrectionPrefix(term)) + "%");

        var vocab = new List<(string Token, long Doc)>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            vocab.Add((r.GetString(0), r.GetInt64(1)));

        return GermanSearchAnalyzer.Corrections(term, vocab, max: 3);
    }

    /// <summary>
    /// Builds and runs one SQL query for one pass. All user values go in as parameters, and only
    /// the fixed condition text is joined into the SQL.
    /// </summary>
    private static async Task<IReadOnlyList<SearchHit>> RunSearchAsync(
        SqliteConnection conn, SearchQuery query, List<string> queryTerms, List<IReadOnlyList<string>> termAlternatives,
        bool compounds, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        // The principal condition is always present, so a search never reaches another principal's
        // documents.
        var filter = new List<string> { "d.principal_id = $pid" };
        cmd.Parameters.AddWithValue("$pid", query.PrincipalId.ToString());

        if (query.MailboxId is { } mailbox) { filter.Add("d.mailbox_id = $mbid"); cmd.Parameters.AddWithValue("$mbid", mailbox.ToString()); }
        if (query.SinceUtc is { } since) { filter.Add("d.internal_date_utc >= $since"); cmd.Parameters.AddWithValue("$since", Iso(since)); }
        if (query.BeforeUtc is { } before) { filter.Add("d.internal_date_utc < $before"); cmd.Parameters.AddWithValue("$before", Iso(before)); }
        if (query.MinSizeBytes is { } minSz) { filter.Add("d.size_bytes >= $minsz"); cmd.Parameters.AddWithValue("$minsz", minSz); }
        if (query.MaxSizeBytes is { } maxSz) { filter.Add("d.size_bytes <= $maxsz"); cmd.Parameters.AddWithValue("$maxsz", maxSz); }
        // Header and attachment filters are case-by-case substring matches. The value is escaped,
        // then wrapped in % on both sides.
        if (!string.IsNullOrWhiteSpace(query.From)) { filter.Add("d.sender LIKE $from ESCAPE '\\'"); cmd.Parameters.AddWithValue("$from", "%" + EscapeLike(query.From) + "%"); }
        if (!string.IsNullOrWhiteSpace(query.To)) { filter.Add("d.recipients_to LIKE $to ESCAPE '\\'"); cmd.Parameters.AddWithValue("$to", "%" + EscapeLike(query.To) + "%"); }
        if (!string.IsNullOrWhiteSpace(query.Subject)) { filter.Add("d.subject LIKE $subj ESCAPE '\\'"); cmd.Parameters.AddWithValue("$subj", "%" + EscapeLike(query.Subject) + "%"); }
        if (!string.IsNullOrWhiteSpace(query.AttachmentText)) { filter.Add("d.attachment_text LIKE $att ESCAPE '\\'"); cmd.Parameters.AddWithValue("$att", "%" + EscapeLike(query.AttachmentText) + "%"); }

        // For example, Limit 0 becomes 1, Limit 5000 becomes 1000, and Offset -3 becomes 0.
        cmd.Parameters.AddWithValue("$lim", Math.Clamp(query.Limit, 1, 1000));
        cmd.Parameters.AddWithValue("$off", Math.Max(0, query.Offset));

        if (queryTerms.Count > 0)
        {
            // One subquery per term yields each message at most once with its best weight; every
            // term has to match, and the score is the sum of the best weights.
            var matchedPerTerm = new List<string>(queryTerms.Count);
            // Parameter names carry both the term index i and the alternative index j, so every
            // placeholder in the query is unique.
            for (var i = 0; i < queryTerms.Count; i++)
            {
                var groupConds = new List<string>();
                foreach (var (term, j) in termAlternatives[i].Select((t, j) => (t, j)))
                {
                    var tokParam = $"$tok{i}_{j}";
                    // Matches any indexed token that starts with the alternative, so "rech" finds
                    // "rechnung".
                    cmd.Parameters.AddWithValue(tokParam, EscapeLike(term) + "%");
                    groupConds.Add($"token LIKE {tokParam} ESCAPE '\\'");

                    var stem = GermanSearchAnalyzer.QueryStem(term);
                    // The stem is added only when it differs from the lowercased term, which
                    // avoids a duplicate condition.
                    if (stem != null && stem != term.ToLowerInvariant())
                    {
                        var stemParam = $"$stm{i}_{j}";
                        cmd.Parameters.AddWithValue(stemParam, EscapeLike(stem) + "%");
                        groupConds.Add($"token LIKE {stemParam} ESCAPE '\\'");
                    }

                    if (compounds && GermanSearchAnalyzer.QueryCompoundSuffix(term) is { } suffix)
                    {
                        var sufParam = $"$suf{i}_{j}";
                        cmd.Parameters.AddWithValue(sufParam, EscapeLike(suffix) + "%");
                        groupConds.Add($"token LIKE {sufParam} ESCAPE '\\'");
                    }
                }
                // Token rows are unique per principal, token and message, so MAX picks the best
                // weight across all tokens this term's conditions matched in one message.
                matchedPerTerm.Add($"SELECT message_id, MAX(weight) AS w FROM search_tokens WHERE principal_id = $pid AND ({string.Join(" OR ", groupConds)}) GROUP BY message_id");
            }

            // Each per-term subquery yields a message at most once, so COUNT(*) is the number of
            // terms matched. For example, with terms "rechnung" and "mai" and best weights 4.0 and
            // 1.2, a message scores 5.2, while a message matching only "mai" has count 1 and is
            // dropped.
            cmd.Parameters.AddWithValue("$reqTerms", queryTerms.Count);
            cmd.CommandText = $"""
                WITH matched AS (
                    SELECT m.message_id, SUM(m.w) AS score
                    FROM (
                        {string.Join("\n        UNION ALL\n        ", matchedPerTerm)}
                    ) m
                    GROUP BY m.message_id
                    HAVING COUNT(*) >= $reqTerms
                )
                SELECT d.message_id, d.mailbox_id, d.uid, m.score, d.subject, substr(d.body_text, 1, 400), substr(d.attachment_text, 1, 300)
                FROM matched m
                INNER JOIN search_docs d ON d.message_id = m.message_id
                WHERE {string.Join(" AND ", filter)}
                ORDER BY m.score DESC, d.internal_date_utc DESC
                LIMIT $lim OFFSET $off;
                """;

            // Only the first 400 body and 300 attachment characters are read, and HighlightSnippet
            // shortens them further.
            var hits = new List<SearchHit>();
            await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    var subject = reader.GetString(4);
                    var body = reader.GetString(5);
                    var attachment = reader.GetString(6);
                    // Body text is preferred. Attachment text is shown only when the body is
                    // blank.
                    var snippetSource = !string.IsNullOrWhiteSpace(body) ? $"{subject} - {body}" : $"{subject} - {attachment}";
                    hits.Add(new SearchHit(
                        Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), reader.GetInt64(2), reader.GetDouble(3),
                        HighlightSnippet(snippetSource, queryTerms)));
                }
            }
            return hits;
        }

        // Without terms only the filters apply, newest first, with a flat score.
        cmd.CommandText = $"""
            SELECT d.message_id, d.mailbox_id, d.uid, 1.0 AS score, d.subject
            FROM search_docs d
            WHERE {string.Join(" AND ", filter)}
            ORDER BY d.internal_date_utc DESC
            LIMIT $lim OFFSET $off;
            """;
        var plainHits = new List<SearchHit>();
        await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                plainHits.Add(new SearchHit(
                    Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), reader.GetInt64(2), reader.GetDouble(3),
                    reader.IsDBNull(4) ? null : WebUtility.HtmlEncode(reader.GetString(4))));
            }
        }
        return plainHits;
    }

    /// <summary>
    /// Writes one row per token inside the caller's transaction.
    /// </summary>
    private static async Task InsertTokensAsync(
        SqliteConnection conn, SqliteTransaction tx, Guid principalId, Guid messageId,
        Dictionary<string, float> tokenWeights, CancellationToken ct)
    {
        // An empty map writes nothing. The caller has already deleted the old tokens, so the
        // message ends up with none.
        if (tokenWeights.Count == 0) return;
        // One prepared statement reused per token; inside a transaction SQLite inserts are cheap.
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // OR REPLACE overwrites a row with the same principal, token and message instead of
        // failing on the primary key.
        cmd.CommandText = "INSERT OR REPLACE INTO search_tokens (principal_id, token, message_id, weight) VALUES ($pid, $t, $mid, $w)";
        cmd.Parameters.AddWithValue("$pid", principalId.ToString());
        cmd.Parameters.AddWithValue("$mid", messageId.ToString());
        // Typed parameters are created once, and only their values change in the loop.
        var tokParam = cmd.Parameters.Add("$t", SqliteType.Text);
        var weightParam = cmd.Parameters.Add("$w", SqliteType.Real);
        foreach (var (tok, weight) in tokenWeights)
        {
            tokParam.Value = tok;
            weightParam.Value = weight;
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fields are added in descending weight order. When the 4096-token cap is reached, the subject
    /// and addresses are already in and the lower-weight fields are cut. The map ignores case, so
    /// "Rechnung" in the subject (4.0) and "rechnung" in the body (1.2) keep 4.0.
    /// </summary>
    private static Dictionary<string, float> BuildWeightedTokens(
        string subject, string sender, string attachmentNames, string bodyText, string attachmentText, string to, string cc)
    {
        // Same field weights and caps as the SQL Server engine: a token keeps the best weight of
        // any field it appears in, and the map holds at most 4096 tokens.
        var map = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        AddTokens(map, subject, 4.0f, maxTokensFromField: 512);
        AddTokens(map, sender, 2.5f, maxTokensFromField: 256);
        AddTokens(map, attachmentNames, 2.5f, maxTokensFromField: 256);
        AddTokens(map, bodyText, 1.2f, maxTokensFromField: 2048);
        AddTokens(map, attachmentText, 1.2f, maxTokensFromField: 2048);
        AddTokens(map, to, 1.0f, maxTokensFromField: 256);
        AddTokens(map, cc, 1.0f, maxTokensFromField: 256);
        // Compound tokens come last with lower weights, so they never lower a weight set by the
        // plain tokens.
        AddCompoundTokens(map, subject, weight: 2.0f);
        AddCompoundTokens(map, attachmentNames, weight: 1.2f);
        AddCompoundTokens(map, bodyText, weight: 0.8f);
        AddCompoundTokens(map, attachmentText, weight: 0.8f);
        return map;
    }

    private static void AddCompoundTokens(Dictionary<string, float> map, string input, float weight)
    {
        var added = 0;
        // Each token from ReversedStemTokens is counted before the length check, so tokens longer
        // than 128 characters still use up the per-field budget of 1024.
        foreach (var reversed in GermanSearchAnalyzer.ReversedStemTokens(input))
        {
            if (map.Count >= 4096 || ++added > 1024) return;
            if (reversed.Length > 128) continue;
            if (!map.TryGetValue(reversed, out var existing) || weight > existing)
                map[reversed] = weight;
        }
    }

    /// <summary>
    /// Only matches that pass the length check count toward maxTokensFromField, but repeated tokens
    /// count each time. A body with 2048 matches stops there even if many are repeats.
    /// </summary>
    private static void AddTokens(Dictionary<string, float> map, string input, float weight, int maxTokensFromField)
    {
        if (string.IsNullOrWhiteSpace(input) || map.Count >= 4096) return;
        var added = 0;
        foreach (Match m in WordTokenizer().Matches(input))
        {
            // Lowercased invariantly, so stored tokens and query terms compare the same way in SQL
            // LIKE prefixes.
            var tok = m.Value.ToLowerInvariant();
            if (tok.Length < 2 || tok.Length > 128) continue;
            if (!map.TryGetValue(tok, out var existing) || weight > existing)
                map[tok] = weight;
            if (++added >= maxTokensFromField) break;
            if (map.Count >= 4096) return;
        }
    }

    /// <summary>
    /// Query terms use the same tokenizer and length limits as indexing. Blank input yields no
    /// terms and a filter-only search.
    /// </summary>
    private static List<string> ExtractQueryTerms(string? rawInput)
    {
        var terms = new List<string>();
        if (string.IsNullOrWhiteSpace(rawInput)) return terms;
        foreach (Match m in WordTokenizer().Matches(rawInput))
        {
            var tok = m.Value.ToLowerInvariant();
            if (tok.Length < 2 || tok.Length > 128) continue;
            // Keeps the first eight distinct terms in input order. For example, "Rechnung rechnung
            // Mai" gives "rechnung" and "mai".
            if (terms.Contains(tok, StringComparer.OrdinalIgnoreCase)) continue;
            terms.Add(tok);
            if (terms.Count >= 8) break;
        }
        return terms;
    }

    /// <summary>Escapes LIKE wildcards for use with <c>ESCAPE '\'</c>.</summary>
    private static string EscapeLike(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>UTC round-trip text, so string order is time order.</summary>
    private static string Iso(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Cuts to 240 characters plus an ellipsis, then marks each term occurrence and the word
    /// characters after it. Matching runs on the raw text, and every segment is HTML-encoded
    /// separately, so only the inserted mark tags stay unencoded.
    /// </summary>
    private static string HighlightSnippet(string source, List<string> terms)
    {
        var s = source.Length > 240 ? source[..240] + "…" : source;
        if (terms.Count == 0) return WebUtility.HtmlEncode(s);
        // Terms are regex-escaped, so the characters . and - inside a term match literally.
        var pattern = "(?:" + string.Join("|", terms.Select(Regex.Escape)) + @")\w*";
        var sb = new StringBuilder();
        var last = 0;
        // For example, with the term "rech", "Ihre Rechnung" becomes "Ihre <mark>Rechnung</mark>".
        foreach (Match m in Regex.Matches(s, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            sb.Append(WebUtility.HtmlEncode(s[last..m.Index]));
            sb.Append("<mark>").Append(WebUtility.HtmlEncode(m.Value)).Append("</mark>");
            last = m.Index + m.Length;
        }
        sb.Append(WebUtility.HtmlEncode(s[last..]));
        return sb.ToString();
    }

    /// <summary>
    /// A token starts with a letter or digit and continues with 1 to 127 letters, digits, dots,
    /// underscores or hyphens, so tokens are 2 to 128 characters long. For example, "host.de" stays
    /// one token, while "@" splits text into separate tokens.
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{N}][\p{L}\p{N}._-]{1,127}", RegexOptions.CultureInvariant)]
    private static partial Regex WordTokenizer();
}
