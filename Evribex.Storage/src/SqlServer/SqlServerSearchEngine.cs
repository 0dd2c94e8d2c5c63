/*
 * Implements mail search on SQL Server with two tables: search_docs holds one row per message with
 * its header and text fields, and search_tokens holds weighted word tokens per principal that
 * point back to that row. The writers (IndexMessageAsync, UpdateAttachmentOcrTextAsync and the
 * background backfill) derive tokens with BuildWeightedTokens and replace a message's token rows
 * inside one transaction through BulkInsertTokensAsync. SearchAsync turns query text into at most
 * eight terms and calls RunSearchAsync. It widens the match with compound suffixes and then with
 * typo corrections only when the narrower pass returns too little. InitializeSchemaAsync creates
 * the tables the other methods use and starts the backfill.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Storage.Search;

namespace Evribex.Storage.SqlServer;

public sealed partial class SqlServerSearchEngine : ISearchEngine
{
  /// <summary>
  /// Each operation opens and disposes its own connection from this string, so the engine holds no
  /// open connection between calls.
  /// </summary>
  private readonly string _connectionString;

  /// <summary>
  /// Resolves the connection string from StorageOptions and throws when it is missing; blank values
  /// are then rejected by the string constructor's own check.
  /// </summary>
  public SqlServerSearchEngine(IOptions<StorageOptions> options)
    : this(options.Value.SqlServerConnectionString
       ?? throw new InvalidOperationException("Storage:SqlServerConnectionString must be configured when Provider is SqlServer."))
  {
  }

  public SqlServerSearchEngine(string connectionString)
  {
    if (string.IsNullOrWhiteSpace(connectionString))
      throw new InvalidOperationException("Storage:SqlServerConnectionString must be configured when Provider is SqlServer.");
    _connectionString = connectionString;
  }

  /// <summary>
  /// Every statement is guarded by an existence check, so repeated calls leave an existing schema
  /// untouched apart from the one-time column and index additions.
  /// </summary>
  public async Task InitializeSchemaAsync(CancellationToken ct = default)
  {
    await using var conn = new SqlConnection(_connectionString);
    await conn.OpenAsync(ct).ConfigureAwait(false);
    await using var cmd = conn.CreateCommand();
    // The final ALTER adds stems_ver to a search_docs table that lacks it, with default 0, which
    // marks every existing row for the backfill. Deleting a document removes its tokens through
    // the ON DELETE CASCADE foreign key.
    cmd.CommandText = """
      IF OBJECT_ID(N'dbo.search_docs', N'U') IS NULL
      BEGIN
          CREATE TABLE dbo.search_docs (
              message_id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
              principal_id UNIQUEIDENTIFIER NOT NULL,
              mailbox_id UNIQUEIDENTIFIER NOT NULL,
              uid BIGINT NOT NULL,
              internal_date_utc DATETIMEOFFSET(7) NOT NULL,
              size_bytes BIGINT NOT NULL,
              sender NVARCHAR(512) NOT NULL,
              recipients_to NVARCHAR(MAX) NOT NULL,
              recipients_cc NVARCHAR(MAX) NOT NULL,
              subject NVARCHAR(1024) NOT NULL,
              body_text NVARCHAR(MAX) NOT NULL,
              attachment_names NVARCHAR(MAX) NOT NULL,
              attachment_text NVARCHAR(MAX) NOT NULL,
              stems_ver INT NOT NULL CONSTRAINT df_search_docs_stems_ver DEFAULT 0
          );
          CREATE INDEX idx_search_docs_scope ON dbo.search_docs(principal_id, mailbox_id, internal_date_utc DESC);
      END;

      IF OBJECT_ID(N'dbo.search_tokens', N'U') IS NULL
      BEGIN
          CREATE TABLE dbo.search_tokens (
              principal_id UNIQUEIDENTIFIER NOT NULL,
              token NVARCHAR(128) COLLATE Latin1_General_100_CI_AI NOT NULL,
              message_id UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.search_docs(message_id) ON DELETE CASCADE,
              weight REAL NOT NULL,
              PRIMARY KEY (principal_id, token, message_id)
          );
          CREATE INDEX idx_search_tokens_msg ON dbo.search_tokens(message_id);
      END;

      IF COL_LENGTH(N'dbo.search_docs', N'stems_ver') IS NULL
          ALTER TABLE dbo.search_docs ADD stems_ver INT NOT NULL CONSTRAINT df_search_docs_stems_ver_mig DEFAULT 0;
      """;
    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

    // The stems_ver index is created in a second batch, after the first batch has made sure the
    // column exists; it serves the backfill's stems_ver < 2 filter.
    await using var idxCmd = conn.CreateCommand();
    idxCmd.CommandText = """
      IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'idx_search_docs_stems_ver' AND object_id = OBJECT_ID(N'dbo.search_docs'))
          CREATE INDEX idx_search_docs_stems_ver ON dbo.search_docs(stems_ver);
      """;
    await idxCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

    // Starts the backfill without awaiting it and without the caller's token. Initialization
    // therefore returns once the schema exists, while old rows are re-tokenized in the background.
    _ = Task.Run(() => BackfillCompoundTokensAsync(CancellationToken.None));
  }

  /// <summary>
  /// Repeats until no row has stems_ver below 2: it reads up to 200 such rows, rebuilds their
  /// tokens in memory, then rewrites each message in its own transaction. Because each rewrite sets
  /// stems_ver to 2, the next SELECT moves on to other rows. Any exception ends the loop, and the
  /// empty catch discards it.
  /// </summary>
  private async Task BackfillCompoundTokensAsync(CancellationToken ct)
  {
    try
    {
      while (true)
      {
        var batch = new List<(Guid id, Guid principal, Dictionary<string, float> tokens)>();
        // The read connection closes at the end of this block, before any writes, so the reader is
        // not held open while rows are updated.
        await using (var conn = new SqlConnection(_connectionString))
        {
          await conn.OpenAsync(ct).ConfigureAwait(false);
          await using var sel = conn.CreateCommand();
          sel.CommandText = "SELECT TOP 200 message_id, principal_id, subject, sender, attachment_names, body_text, attachment_text, recipients_to, recipients_cc FROM dbo.search_docs WHERE stems_ver < @ver";
          sel.Parameters.AddWithValue("@ver", 2);
          await using var r = await sel.ExecuteReaderAsync(ct).ConfigureAwait(false);
          while (await r.ReadAsync(ct).ConfigureAwait(false))
          {
            batch.Add((r.GetGuid(0), r.GetGuid(1), BuildWeightedTokens(
              r.GetString(2), r.GetString(3), r.GetString(4),
              r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8))));
          }
        }
        // No rows left below version 2 means the backfill is complete.
        if (batch.Count == 0) return;

        foreach (var (id, principal, tokens) in batch)
        {
          await using var conn = new SqlConnection(_connectionString);
          await conn.OpenAsync(ct).ConfigureAwait(false);
          await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
          await using (var sel = conn.CreateCommand())
          {
            sel.Transaction = tx;
            // Deleting old tokens, stamping version 2 and inserting new tokens share one
            // transaction. If any step fails, the uncommitted transaction is discarded and the row
            // keeps its old version for a later run.
            sel.CommandText = "DELETE FROM dbo.search_tokens WHERE message_id = @mid; UPDATE dbo.search_docs SET stems_ver = @ver WHERE message_id = @mid;";
            sel.Parameters.AddWithValue("@mid", id);
            sel.Parameters.AddWithValue("@ver", 2);
            await sel.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
          }
          await BulkInsertTokensAsync(conn, tx, principal, id, tokens, ct).ConfigureAwait(false);
          await tx.CommitAsync(ct).ConfigureAwait(false);
        }
      }
    }
    catch
    {
    }
  }

  /// <summary>
  /// Upserts the message row and replaces its entire token set in one transaction, so the row and
  /// its tokens commit together.
  /// </summary>
  public async Task IndexMessageAsync(IndexedDocument doc, CancellationToken ct = default)
  {
    // Tokens are built before the connection opens, which keeps the tokenizing work outside the
    // transaction.
    var tokenWeights = BuildWeightedTokens(
      doc.Subject, doc.From, doc.AttachmentNames, doc.BodyText, doc.AttachmentText, doc.To, doc.Cc);

    await using var conn = new SqlConnection(_connectionString);
    await conn.OpenAsync(ct).ConfigureAwait(false);
    await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

    await using (var cmd = conn.CreateCommand())
    {
      cmd.Transaction = tx;
      // HOLDLOCK stops two concurrent calls for the same message id from both taking the insert
      // branch. On update, principal_id, internal_date_utc and size_bytes keep their stored
      // values; ReassignMessageAsync is the path that changes principal and mailbox together.
      cmd.CommandText = """
        MERGE dbo.search_docs WITH (HOLDLOCK) AS t
        USING (SELECT @mid AS message_id) AS s ON t.message_id = s.message_id
        WHEN MATCHED THEN UPDATE SET
            mailbox_id = @mbid,
            uid = @uid,
            sender = @from,
            recipients_to = @to,
            recipients_cc = @cc,
            subject = @subj,
            body_text = @body,
            attachment_names = @anames,
            attachment_text = @atext,
            stems_ver = @ver
        WHEN NOT MATCHED THEN INSERT
            (message_id, principal_id, mailbox_id, uid, internal_date_utc, size_bytes, sender, recipients_to, recipients_cc, subject, body_text, attachment_names, attachment_text, stems_ver)
            VALUES (@mid, @pid, @mbid, @uid, @date, @size, @from, @to, @cc, @subj, @body, @anames, @atext, @ver);

        DELETE FROM dbo.search_tokens WHERE message_id = @mid;
        """;
      cmd.Parameters.AddWithValue("@mid", doc.MessageId);
      cmd.Parameters.AddWithValue("@pid", doc.PrincipalId);
      cmd.Parameters.AddWithValue("@mbid", doc.MailboxId);
      cmd.Parameters.AddWithValue("@uid", doc.Uid);
      cmd.Parameters.AddWithValue("@date", doc.InternalDateUtc);
      cmd.Parameters.AddWithValue("@size", doc.SizeBytes);
      cmd.Parameters.AddWithValue("@from", doc.From);
      cmd.Parameters.AddWithValue("@to", doc.To);
      cmd.Parameters.AddWithValue("@cc", doc.Cc);
      cmd.Parameters.AddWithValue("@subj", doc.Subject);
      cmd.Parameters.AddWithValue("@body", doc.BodyText);
      cmd.Parameters.AddWithValue("@anames", doc.AttachmentNames);
      cmd.Parameters.AddWithValue("@atext", doc.AttachmentText);
      // Marks the row as tokenized under the current scheme, matching the backfill's stems_ver < 2
      // test, so the backfill skips it.
      cmd.Parameters.AddWithValue("@ver", 2);
      await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    await BulkInsertTokensAsync(conn, tx, doc.PrincipalId, doc.MessageId, tokenWeights, ct).ConfigureAwait(false);
    await tx.CommitAsync(ct).ConfigureAwait(false);
  }

  /// <summary>
  /// Replaces attachment_text and rebuilds the tokens from the stored fields plus the new text. The
  /// UPDATE's OUTPUT clause returns the other fields in the same round trip. An unknown message id
  /// rolls back and returns without error.
  /// </summary>
  public async Task UpdateAttachmentOcrTextAsync(Guid messageId, string aggregatedAttachmentText, CancellationToken ct = default)
  {
    await using var conn = new SqlConnection(_connectionString);
    await conn.OpenAsync(ct).ConfigureAwait(false);
    await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

    Guid principalId;
    string subject;
    string sender;
    string attachmentNames;
    string bodyText;
    string to;
    string cc;

    await using (var cmd = conn.CreateCommand())
    {
      cmd.Transaction = tx;
      cmd.CommandText = """
        UPDATE dbo.search_docs
        SET attachment_text = @atext, stems_ver = @ver
        OUTPUT INSERTED.principal_id, INSERTED.subject, INSERTED.sender, INSERTED.attachment_names, INSERTED.body_text, INSERTED.recipients_to, INSERTED.recipients_cc
        WHERE message_id = @mid;
        """;
      cmd.Parameters.AddWithValue("@atext", aggregatedAttachmentText);
      cmd.Parameters.AddWithValue("@ver", 2);
      cmd.Parameters.AddWithValue("@mid", messageId);
      await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
      if (!await r.ReadAsync(ct).ConfigureAwait(false))
      {
        await tx.RollbackAsync(ct).ConfigureAwait(false);
        return;
      }
      principalId = r.GetGuid(0);
      subject = r.GetString(1);
      sender = r.GetString(2);
      attachmentNames = r.GetString(3);
      bodyText = r.GetString(4);
      to = r.GetString(5);
      cc = r.GetString(6);
    }

    // Without this delete, tokens that existed before would collide with the primary key on
    // (principal_id, token, message_id) during the insert.
    await using (var cmd = conn.CreateCommand())
    {
      cmd.Transaction = tx;
      cmd.CommandText = "DELETE FROM dbo.search_tokens WHERE message_id = @mid";
      cmd.Parameters.AddWithValue("@mid", messageId);
      await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    var tokenWeights = BuildWeightedTokens(subject, sender, attachmentNames, bodyText, aggregatedAttachmentText, to, cc);
    await BulkInsertTokensAsync(conn, tx, principalId, messageId, tokenWeights, ct).ConfigureAwait(false);
    await tx.CommitAsync(ct).ConfigureAwait(false);
  }

  /// <summary>
  /// Token rows are removed together with the document through the ON DELETE CASCADE foreign key on
  /// search_tokens.
  /// </summary>
  public async Task RemoveMessageAsync(Guid messageId, CancellationToken ct = default)
  {
    await using var conn = new SqlConnection(_connectionString);
    await conn.OpenAsync(ct).ConfigureAwait(false);
    await using var cmd = conn.CreateCommand();
    cmd.CommandText = "DELETE FROM dbo.search_docs WHERE message_id = @mid";
    cmd.Parameters.AddWithValue("@mid", messageId);
    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
  }

  /// <summary>
  /// The token rows are updated too because every text search filters search_tokens by principal_id
  /// and joins documents on the same principal. Otherwise the message would stop matching text
  /// queries for its new owner.
  /// </summary>
  public async Task ReassignMessageAsync(Guid messageId, Guid principalId, Guid mailboxId, long uid, CancellationToken ct = default)
  {
    await using var conn = new SqlConnection(_connectionString);
    await conn.OpenAsync(ct).ConfigureAwait(false);
    await using var cmd = conn.CreateCommand();
    cmd.CommandText = """
      UPDATE dbo.search_docs SET principal_id = @pid, mailbox_id = @mbid, uid = @uid WHERE message_id = @mid;
      UPDATE dbo.search_tokens SET principal_id = @pid WHERE message_id = @mid;
      """;
    cmd.Parameters.AddWithValue("@pid", principalId);
    cmd.Parameters.AddWithValue("@mbid", mailboxId);
    cmd.Parameters.AddWithValue("@uid", uid);
    cmd.Parameters.AddWithValue("@mid", messageId);
    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
  }

  /// <summary>
  /// Runs up to three passes, each a full RunSearchAsync call. Example: with limit 50, a plain pass
  /// returning 10 hits triggers the compound pass; if that finds 14, the 14 are kept. Typo
  /// corrections are tried only if no hits remain.
  /// </summary>
  public async Task<IReadOnlyList<SearchHit>> SearchAsync(SearchQuery query, CancellationToken ct = default)
  {
    await using var conn = new SqlConnection(_connectionString);
    await conn.OpenAsync(ct).ConfigureAwait(false);

    var queryTerms = ExtractQueryTerms(query.Text);
    var termAlternatives = queryTerms.Select(t => (IReadOnlyList<string>)new[] { t }).ToList();

    var hits = await RunSearchAsync(conn, query, queryTerms, termAlternatives, compounds: false, ct).ConfigureAwait(false);

    // Widening is limited to the first page and to queries with terms; later pages always come
    // from the plain pass.
    if (queryTerms.Count > 0 && query.Offset <= 0)
    {
      var limit = Math.Clamp(query.Limit, 1, 1000);
      if (hits.Count < limit)
      {
        var withCompounds = await RunSearchAsync(
          conn, query, queryTerms, termAlternatives, compounds: true, ct).ConfigureAwait(false);
        // The compound pass only adds OR conditions, and its result replaces the plain one only
        // when it found more rows.
        if (withCompounds.Count > hits.Count) hits = withCompounds;
      }

      if (hits.Count == 0)
      {
        var corrected = new List<IReadOnlyList<string>>(queryTerms.Count);
        var anyCorrected = false;
        foreach (var term in queryTerms)
        {
          // Each term keeps itself as the first alternative, so a corrected query still matches
          // the original spelling. The rerun happens only if at least one term received a
          // correction.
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
  /// Returns no alternatives for terms GermanSearchAnalyzer allows no typos for, or that contain
  /// any non-letter. Otherwise it loads up to 5000 of this principal's tokens sharing the
  /// analyzer's correction prefix. Each comes with its row count, which is the number of messages
  /// holding it because of the primary key. The analyzer then picks at most three.
  /// </summary>
  private static async Task<IReadOnlyList<string>> CorrectionsAsync(
    SqlConnection conn, Guid principalId, string term, CancellationToken ct)
  {
    if (GermanSearchAnalyzer.AllowedTypos(term.Length) == 0 || !term.All(char.IsLetter))
      return Array.Empty<string>();

    await using var cmd = conn.CreateCommand();
    cmd.CommandText = "SELECT TOP 5000 token, COUNT(*) FROM dbo.search_tokens WHERE principal_id = @pid AND token LIKE @prefix GROUP BY token";
    cmd.Parameters.AddWithValue("@pid", principalId);
    cmd.Parameters.AddWithValue("@prefix", EscapeLike(GermanSearchAnalyzer.CorrectionPrefix(term)) + "%");

    var vocab = new List<(string Token, long Doc)>();
    await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
    while (await r.ReadAsync(ct).ConfigureAwait(false))
      vocab.Add((r.GetString(0), r.GetInt32(1)));

    return GermanSearchAnalyzer.Corrections(term, vocab, max: 3);
  }

  private static async Task<IReadOnlyList<SearchHit>> RunSearchAsync(
    SqlConnection conn, SearchQuery query, List<string> queryTerms, List<IReadOnlyList<string>> termAlternatives,
    bool compounds, CancellationToken ct)
  {
    await using var cmd = conn.CreateCommand();
    // Every query is scoped to the principal. Optional filters are appended as parameterized
    // predicates joined with AND, and LIKE values are escaped, then wrapped in % for a substring
    // match.
    var filter = new List<string> { "d.principal_id = @pid" };
    cmd.Parameters.AddWithValue("@pid", query.PrincipalId);

    if (query.MailboxId is { } mailbox) { filter.Add("d.mailbox_id = @mbid"); cmd.Parameters.AddWithValue("@mbid", mailbox); }
    if (query.SinceUtc is { } since) { filter.Add("d.internal_date_utc >= @since"); cmd.Parameters.AddWithValue("@since", since); }
    if (query.BeforeUtc is { } before) { filter.Add("d.internal_date_utc < @before"); cmd.Parameters.AddWithValue("@before", before); }
    if (query.MinSizeBytes is { } minSz) { filter.Add("d.size_bytes >= @minsz"); cmd.Parameters.AddWithValue("@minsz", minSz); }
    if (query.MaxSizeBytes is { } maxSz) { filter.Add("d.size_bytes <= @maxsz"); cmd.Parameters.AddWithValue("@maxsz", maxSz); }
    if (!string.IsNullOrWhiteSpace(query.From)) { filter.Add("d.sender LIKE @from"); cmd.Parameters.AddWithValue("@from", "%" + EscapeLike(query.From) + "%"); }
    if (!string.IsNullOrWhiteSpace(query.To)) { filter.Add("d.recipients_to LIKE @to"); cmd.Parameters.AddWithValue("@to", "%" + EscapeLike(query.To) + "%"); }
    if (!string.IsNullOrWhiteSpace(query.Subject)) { filter.Add("d.subject LIKE @subj"); cmd.Parameters.AddWithValue("@subj", "%" + EscapeLike(query.Subject) + "%"); }
    if (!string.IsNullOrWhiteSpace(query.AttachmentText)) { filter.Add("d.attachment_text LIKE @att"); cmd.Parameters.AddWithValue("@att", "%" + EscapeLike(query.AttachmentText) + "%"); }

    // Limit is clamped to 1..1000 and a negative offset becomes 0, the same clamp SearchAsync uses
    // when deciding whether to widen.
    var limit = Math.Clamp(query.Limit, 1, 1000);
    var offset = Math.Max(0, query.Offset);
    cmd.Parameters.AddWithValue("@lim", limit);
    cmd.Parameters.AddWithValue("@off", offset);

    if (queryTerms.Count > 0)
    {
      // Builds one subquery per term. Each alternative contributes a prefix LIKE on the term
      // itself, on its stem when the analyzer's stem differs from the lowercased term, and in the
      // compound pass on its compound suffix. All of these are ORed, and MAX(weight) keeps one
      // best weight per message for that term.
      var matchedPerTerm = new List<string>(queryTerms.Count);
      for (var i = 0; i < queryTerms.Count; i++)
      {
        var groupConds = new List<string>();
        foreach (var (term, j) in termAlternatives[i].Select((t, j) => (t, j)))
        {
          // Names carry both the term and alternative indexes, for example @tok1_0 and @stm1_0, so
          // they stay unique across the whole statement.
          var tokParam = $"@tok{i}_{j}";
          cmd.Parameters.AddWithValue(tokParam, EscapeLike(term) + "%");
          groupConds.Add($"token LIKE {tokParam}");

          var stem = GermanSearchAnalyzer.QueryStem(term);
          if (stem != null && stem != term.ToLowerInvariant())
          {
            var stemParam = $"@stm{i}_{j}";
            cmd.Parameters.AddWithValue(stemParam, EscapeLike(stem) + "%");
            groupConds.Add($"token LIKE {stemParam}");
          }

          if (compounds && GermanSearchAnalyzer.QueryCompoundSuffix(term) is { } suffix)
          {
            var sufParam = $"@suf{i}_{j}";
            cmd.Parameters.AddWithValue(sufParam, EscapeLike(suffix) + "%");
            groupConds.Add($"token LIKE {sufParam}");
          }
        }

        matchedPerTerm.Add($"SELECT message_id, MAX(weight) AS w FROM dbo.search_tokens WHERE principal_id = @pid AND ({string.Join(" OR ", groupConds)}) GROUP BY message_id");
      }

      // HAVING COUNT(*) >= @reqTerms requires a message to appear in every term's subquery, since
      // each subquery returns at most one row per message. Example: for terms rechnung and mai,
      // weights 4.0 and 1.2 give a score of 5.2, while a message matching only rechnung is
      // dropped.
      cmd.Parameters.AddWithValue("@reqTerms", queryTerms.Count);
      cmd.CommandText = $"""
        ;WITH Matched AS (
            SELECT m.message_id, CAST(SUM(m.w) AS FLOAT) AS score
            FROM (
                {string.Join("\n        UNION ALL\n        ", matchedPerTerm)}
            ) m
            GROUP BY m.message_id
            HAVING COUNT(*) >= @reqTerms
        )
        SELECT d.message_id, d.mailbox_id, d.uid, m.score, d.subject, LEFT(d.body_text, 400), LEFT(d.attachment_text, 300)
        FROM Matched m
        INNER JOIN dbo.search_docs d ON d.message_id = m.message_id
        WHERE {string.Join(" AND ", filter)}
        ORDER BY m.score DESC, d.internal_date_utc DESC
        OFFSET @off ROWS FETCH NEXT @lim ROWS ONLY;
        """;

      var hits = new List<SearchHit>();
      await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
      {
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
          var subject = reader.GetString(4);
          var body = reader.GetString(5);
          var attachment = reader.GetString(6);
          // The snippet uses the body when it has text and otherwise falls back to attachment
          // text; HighlightSnippet then cuts it to 240 characters.
          var snippetSource = !string.IsNullOrWhiteSpace(body) ? $"{subject} - {body}" : $"{subject} - {attachment}";
          hits.Add(new SearchHit(
            reader.GetGuid(0), reader.GetGuid(1), reader.GetInt64(2), reader.GetDouble(3),
            HighlightSnippet(snippetSource, queryTerms)));
        }
      }
      return hits;
    }

    // With no terms the token tables are skipped: every document passing the filters is returned
    // newest first, with a constant score of 1.0 and the HTML-encoded subject as snippet.
    cmd.CommandText = $"""
      SELECT d.message_id, d.mailbox_id, d.uid, CAST(1.0 AS FLOAT) AS score, d.subject
      FROM dbo.search_docs d
      WHERE {string.Join(" AND ", filter)}
      ORDER BY d.internal_date_utc DESC
      OFFSET @off ROWS FETCH NEXT @lim ROWS ONLY;
      """;

    var plainHits = new List<SearchHit>();
    await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
    {
      while (await reader.ReadAsync(ct).ConfigureAwait(false))
      {
        plainHits.Add(new SearchHit(
          reader.GetGuid(0), reader.GetGuid(1), reader.GetInt64(2), reader.GetDouble(3),
          reader.IsDBNull(4) ? null : WebUtility.HtmlEncode(reader.GetString(4))));
      }
    }
    return plainHits;
  }

  private static async Task BulkInsertTokensAsync(
    SqlConnection conn, SqlTransaction tx, Guid principalId, Guid messageId,
    Dictionary<string, float> tokenWeights, CancellationToken ct)
  {
    if (tokenWeights.Count == 0) return;

    var entries = tokenWeights.ToArray();
    const int rowsPerBatch = 400;
    var offset = 0;

    while (offset < entries.Length)
    {
      var take = Math.Min(rowsPerBatch, entries.Length - offset);
      var valuesSql = new StringBuilder("INSERT INTO dbo.search_tokens (principal_id, token, message_id, weight) VALUES ");

      await using var cmd = conn.CreateCommand();
      cmd.Transaction = tx;
      cmd.Parameters.AddWithValue("@pid", principalId);
      cmd.Parameters.AddWithValue("@mid", messageId);

      for (var i = 0; i < take; i++)
      {
        if (i > 0) valuesSql.Append(',');
        var (tok, weight) = entries[offset + i];
        valuesSql.Append($"(@pid, @t{i}, @mid, @w{i})");
        cmd.Parameters.Add(new SqlParameter($"@t{i}", System.Data.SqlDbType.NVarChar, 128) { Value = tok });
        cmd.Parameters.Add(new SqlParameter($"@w{i}", System.Data.SqlDbType.Real) { Value = weight });
      }

      cmd.CommandText = valuesSql.ToString();
      await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
      // Stepping by the full batch size also ends the loop after a partial last batch, because
      // offset then passes the array length.
      offset += rowsPerBatch;
    }
  }

  /// <summary>
  /// Merges all fields into one map in which a token keeps the highest weight of any field it
  /// appears in. Example: a word in both subject (4.0) and body (1.2) is stored with 4.0. The
  /// comparer ignores case and diacritics, in line with the token column's CI_AI collation, so
  /// spellings differing only in these become one entry instead of two rows colliding on the
  /// primary key.
  /// </summary>
  private static Dictionary<string, float> BuildWeightedTokens(
    string subject, string sender, string attachmentNames, string bodyText, string attachmentText, string to, string cc)
  {
    var map = new Dictionary<string, float>(StringComparer.Create(CultureInfo.InvariantCulture,
      CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth));
    AddTokens(map, subject, 4.0f, maxTokensFromField: 512);
    AddTokens(map, sender, 2.5f, maxTokensFromField: 256);
    AddTokens(map, attachmentNames, 2.5f, maxTokensFromField: 256);
    AddTokens(map, bodyText, 1.2f, maxTokensFromField: 2048);
    AddTokens(map, attachmentText, 1.2f, maxTokensFromField: 2048);
    AddTokens(map, to, 1.0f, maxTokensFromField: 256);
    AddTokens(map, cc, 1.0f, maxTokensFromField: 256);
    // Compound tokens are added after the plain ones and only replace an entry when their weight
    // is higher.
    AddCompoundTokens(map, subject, weight: 2.0f);
    AddCompoundTokens(map, attachmentNames, weight: 1.2f);
    AddCompoundTokens(map, bodyText, weight: 0.8f);
    AddCompoundTokens(map, attachmentText, weight: 0.8f);
    return map;
  }

  private static void AddCompoundTokens(Dictionary<string, float> map, string input, float weight)
  {
    var added = 0;
    foreach (var reversed in GermanSearchAnalyzer.ReversedStemTokens(input))
    {
      // Stops after 1024 tokens from this field or once the map holds 4096 entries, the same total
      // cap AddTokens uses. Tokens over 128 characters are skipped because the column holds at
      // most 128.
      if (map.Count >= 4096 || ++added > 1024) return;
      if (reversed.Length > 128) continue;
      if (!map.TryGetValue(reversed, out var existing) || weight > existing)
        map[reversed] = weight;
    }
  }

  private static void AddTokens(Dictionary<string, float> map, string input, float weight, int maxTokensFromField)
  {
    // Tokens come from WordTokenizer, are lowercased and are kept only at 2 to 128 characters.
    // Repeats of an already-seen token still count toward maxTokensFromField; tokens skipped for
    // their length do not.
    if (string.IsNullOrWhiteSpace(input) || map.Count >= 4096) return;
    var added = 0;
    foreach (Match m in WordTokenizer().Matches(input))
    {
      var tok = m.Value.ToLowerInvariant();
      var len = tok.Length;
      if (len < 2 || len > 128) continue;
      if (!map.TryGetValue(tok, out var existing) || weight > existing)
        map[tok] = weight;
      if (++added >= maxTokensFromField) break;
      if (map.Count >= 4096) return;
    }
  }

  /// <summary>
  /// Lowercases and deduplicates query words using the same tokenizer and length range as indexing,
  /// and keeps at most the first 8 distinct terms.
  /// </summary>
  private static List<string> ExtractQueryTerms(string rawInput)
  {
    var terms = new List<string>();
    if (string.IsNullOrWhiteSpace(rawInput)) return terms;
    foreach (Match m in WordTokenizer().Matches(rawInput))
    {
      var tok = m.Value.ToLowerInvariant();
      var len = tok.Length;
      if (len < 2 || len > 128) continue;
      if (terms.Contains(tok, StringComparer.OrdinalIgnoreCase)) continue;
      terms.Add(tok);
      if (terms.Count >= 8) break;
    }
    return terms;
  }

  /// <summary>
  /// Wraps LIKE wildcards in brackets so they match literally. [ is replaced first so that the
  /// brackets added for % and _ are not escaped again. Example: 50%_off becomes 50[%][_]off.
  /// </summary>
  private static string EscapeLike(string value) =>
    value.Replace("[", "[[]", StringComparison.Ordinal)
      .Replace("%", "[%]", StringComparison.Ordinal)
      .Replace("_", "[_]", StringComparison.Ordinal);

  /// <summary>
  /// Matches terms against the raw text and HTML-encodes each piece separately, so only the mark
  /// tags are markup. Example: term rech on "Rechnung &lt;neu&gt;" yields
  /// &lt;mark&gt;Rechnung&lt;/mark&gt; &amp;lt;neu&amp;gt;.
  /// </summary>
  private static string HighlightSnippet(string source, List<string> terms)
  {
    var s = source.Length > 240 ? source[..240] + "…" : source;
    if (terms.Count == 0) return WebUtility.HtmlEncode(s);
    // Each escaped term is extended by \w* so the whole word is marked, which mirrors the prefix
    // matching used in SQL.
    var pattern = "(?:" + string.Join("|", terms.Select(Regex.Escape)) + @")\w*";
    var sb = new StringBuilder();
    var last = 0;
    foreach (Match m in Regex.Matches(s, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
    {
      sb.Append(WebUtility.HtmlEncode(s[last..m.Index]));
      sb.Append("<mark>").Append(WebUtility.HtmlEncode(m.Value)).Append("</mark>");
      last = m.Index + m.Length;
    }
    sb.Append(WebUtility.HtmlEncode(s[last..]));
    return sb.ToString();
  }

  [GeneratedRegex(@"[\p{L}\p{N}][\p{L}\p{N}._-]{1,127}", RegexOptions.CultureInvariant)]
  private static partial Regex WordTokenizer();
}
