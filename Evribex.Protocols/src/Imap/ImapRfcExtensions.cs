/*
 * Reads IMAP command lines, folds any client literals into a single command string, and parses or
 * formats the LIST, STATUS, SELECT, FETCH, UID-set and ACL syntax that the server handles.
 * ReadCommandWithLiteralsAsync is the stateful entry point: it pulls lines and literal bytes from
 * a PipeReader and rewrites each literal as a quoted string, so later parsing sees plain text. The
 * parse methods all share SplitTopLevelTokens, FindMatchingCloseParen and UnquoteImapString, which
 * split on whitespace while keeping quoted strings and parenthesised groups whole. The ACL helpers
 * share CanonicalRightsOrder, so every rights string they produce lists its letters in one fixed
 * order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Pipelines;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Domain;
using Evribex.Protocols.Smtp;

namespace Evribex.Protocols.Imap;

internal static class ImapRfcExtensions
{
  public const int PreAuthLiteralMinusLimit = 4096;
  public const int PostAuthCommandLiteralLimit = 65536;
  public const int MaxLiteralsPerCommand = 16;
  public const int MaxAssembledCommandLength = 131072;
  /// <summary>
  /// Holds every letter from the canonical order, so it grants all fourteen rights.
  /// </summary>
  public const string OwnMailboxAllRights = CanonicalRightsOrder;
  public const string ListRightsOptionalTokens =
      "l r s w i p k x t e c d a";

  /// <summary>
  /// Sets the output order for every rights string and the set of accepted right letters, both in
  /// TryApplyAclModification and in FormatCanonicalRights.
  /// </summary>
  private const string CanonicalRightsOrder = "lrswipkxtecdan";

  /// <summary>
  /// Reads the next command line; when it ends with {size} / {size+} it announces
  /// the literal and buffers the literal payload. The returned string is the command
  /// with the literal substituted back as an IMAP quoted string, so the existing
  /// per-command parser handles it unchanged.
  /// </summary>
  public static async Task<ImapCommandReadResult> ReadCommandWithLiteralsAsync(
      PipeReader reader,
      Func<string, Task> sendLineAsync,
      bool isAuthenticated,
      CancellationToken ct)
  {
    // A null line means the stream ended before a full CRLF line arrived.
    var line = await EsmtpServerService.ReadCrLfLineAsync(reader, 32768, ct).ConfigureAwait(false);
    if (line == null)
    {
      return new ImapCommandReadResult(ImapLiteralReadStatus.Eof, null, null, null);
    }

    // A line with no trailing literal is returned as it is, with a null tag, because no error can
    // yet refer to it.
    if (!TryParseTrailingLiteral(line, out _, out _, out _))
    {
      return new ImapCommandReadResult(ImapLiteralReadStatus.Ok, line, null, null);
    }

    var assembled = line;
    // The tag is captured before the line is rewritten, so every error result below can be tagged.
    var tag = ExtractTag(assembled);
    var literalCount = 0;

    // Each pass consumes one literal, and the rebuilt string may end in another one. For example,
    // "A1 LOGIN {4}", then the bytes "user", then the line " {4}", then "pass", then the line ""
    // becomes "A1 LOGIN "user" "pass"" after two passes.
    while (TryParseTrailingLiteral(assembled, out var braceIndex, out var litSize, out var nonSync))
    {
      // An APPEND message body is not buffered here. The returned string still ends in "{n}", and
      // the caller reads the body itself.
      if (IsAppendBodyLiteralPosition(assembled, braceIndex))
      {
        break;
      }

      // The count includes the current literal, so the seventeenth literal is rejected.
      if (++literalCount > MaxLiteralsPerCommand)
      {
        return new ImapCommandReadResult(
            nonSync ? ImapLiteralReadStatus.BadSyntaxMinus : ImapLiteralReadStatus.BadSyntax,
            null,
            tag,
            "Too many literals in a single command");
      }

      var limit = isAuthenticated
          ? PostAuthCommandLiteralLimit
          : PreAuthLiteralMinusLimit;
      // A non-synchronizing literal that is too large gets BadSyntaxMinus. The client has already
      // started sending its bytes, so it gets a different status from a synchronizing literal.
      if (litSize < 0 || litSize > limit)
      {
        var errMsg = isAuthenticated
            ? $"Command literal exceeds {limit}-byte limit"
            : $"Literal exceeds {PreAuthLiteralMinusLimit}-byte LITERAL- pre-authentication limit";
        return new ImapCommandReadResult(
            nonSync ? ImapLiteralReadStatus.BadSyntaxMinus : ImapLiteralReadStatus.LiteralTooLarge,
            null,
            tag,
            errMsg);
      }

      // The continuation is sent only for synchronizing literals. A "{n+}" client sends its bytes
      // without waiting.
      if (!nonSync)
      {
        await sendLineAsync("+ Ready for literal data").ConfigureAwait(false);
      }

      var literalBytes = await EsmtpServerService
          .ReadExactBytesAsync(reader, (int)litSize, ct, limit)
          .ConfigureAwait(false);
      // Any zero byte rejects the whole command, because the literal is about to become a quoted
      // string.
      if (Array.IndexOf(literalBytes, (byte)0) >= 0)
      {
        return new ImapCommandReadResult(
            ImapLiteralReadStatus.BadSyntax, null, tag, "NUL byte is not permitted in command literal");
      }

      var decoded = Encoding.UTF8.GetString(literalBytes);
      // Re-encoding the literal as a quoted string lets the existing argument parser read it like
      // any other quoted value.
      var quotedLiteral = "\"" + ImapServerService.EscapeQuoted(decoded) + "\"";

      // Dropping everything from the brace onward removes the "{n}" or "{n+}" marker from the
      // text.
      var prefixBeforeBrace = assembled.Substring(0, braceIndex);
      // After the literal bytes, the rest of the command arrives as a new CRLF-terminated line,
      // which may be empty.
      var nextLine = await EsmtpServerService.ReadCrLfLineAsync(reader, 32768, ct).ConfigureAwait(false);
      if (nextLine == null)
      {
        return new ImapCommandReadResult(
            ImapLiteralReadStatus.Eof, null, tag, null);
      }

      // The check runs before concatenation, so the oversized string is never built.
      if (prefixBeforeBrace.Length + quotedLiteral.Length + nextLine.Length > MaxAssembledCommandLength)
      {
        return new ImapCommandReadResult(
            ImapLiteralReadStatus.BadSyntax, null, tag, "Assembled command length exceeds server limit");
      }

      assembled = prefixBeforeBrace + quotedLiteral + nextLine;
    }

    return new ImapCommandReadResult(ImapLiteralReadStatus.Ok, assembled, tag, null);
  }

  /// <summary>
  /// Finds a "{digits}" or "{digits+}" at the end of the line. For "A1 LOGIN {12+}" it returns
  /// braceIndex 9, size 12 and isNonSync true.
  /// </summary>
  internal static bool TryParseTrailingLiteral(string line, out int braceIndex, out long size, out bool isNonSync)
  {
    braceIndex = -1;
    size = 0;
    isNonSync = false;

    if (string.IsNullOrEmpty(line) || line[^1] != '}')
    {
      return false;
    }

    // The scan walks backwards from the character just before the closing brace.
    var end = line.Length - 2;
    if (end >= 0 && line[end] == '+')
    {
      isNonSync = true;
      end--;
    }

    var digitsEnd = end;
    while (end >= 0 && char.IsAsciiDigit(line[end]))
    {
      end--;
    }

    // This rejects a missing opening brace and also "{}" or "{+}", where no digits lie between the
    // braces.
    if (end < 0 || line[end] != '{' || digitsEnd < end + 1)
    {
      return false;
    }

    // The brace must follow a space or "(" so that an atom such as "x{5}" is not taken as a
    // literal.
    if (end == 0 || (line[end - 1] != ' ' && line[end - 1] != '('))
    {
      return false;
    }

    // A brace that sits inside an open quoted string is text, not a literal marker.
    if (IsInsideQuotedString(line, end))
    {
      return false;
    }

    // NumberStyles.None allows digits only. A value too large for a long fails here and is treated
    // as no literal.
    if (!long.TryParse(line.AsSpan(end + 1, digitsEnd - end), NumberStyles.None, CultureInfo.InvariantCulture, out size))
    {
      return false;
    }

    braceIndex = end;
    return true;
  }

  /// <summary>
  /// Returns true when the brace follows "tag APPEND mailbox…". "A1 APPEND INBOX {10}" gives true,
  /// while "A1 APPEND {5}" gives false, so a mailbox name sent as a literal is still folded in.
  /// </summary>
  internal static bool IsAppendBodyLiteralPosition(string line, int braceIndex)
  {
    var prefix = line.Substring(0, braceIndex).Trim();
    var spaceIdx = prefix.IndexOf(' ');
    if (spaceIdx < 0)
    {
      return false;
    }

    var afterTag = prefix.Substring(spaceIdx + 1).TrimStart();
    var verbEnd = afterTag.IndexOf(' ');
    var verb = verbEnd < 0 ? afterTag : afterTag.Substring(0, verbEnd);
    if (!verb.Equals("APPEND", StringComparison.OrdinalIgnoreCase))
    {
      return false;
    }

    var mailboxAndFlags = verbEnd < 0 ? string.Empty : afterTag.Substring(verbEnd + 1).Trim();
    return mailboxAndFlags.Length > 0;
  }

  /// <summary>
  /// Returns "*" when the line has no space, so a tag is still available for the error response.
  /// </summary>
  private static string ExtractTag(string line)
  {
    var trimmed = line.TrimStart();
    var spaceIdx = trimmed.IndexOf(' ');
    return spaceIdx >= 0 ? trimmed.Substring(0, spaceIdx) : "*";
  }

  /// <summary>
  /// Counts unescaped quotes before the given index. Inside quotes a backslash skips the next
  /// character, so an escaped quote does not toggle the state.
  /// </summary>
  private static bool IsInsideQuotedString(string s, int index)
  {
    var inQuote = false;
    for (var i = 0; i < index; i++)
    {
      if (s[i] == '\\' && inQuote)
      {
        i++;
        continue;
      }

      if (s[i] == '"')
      {
        inQuote = !inQuote;
      }
    }

    return inQuote;
  }

  /// <summary>
  /// For '"" "*" RETURN (CHILDREN STATUS (MESSAGES UNSEEN))', remainingArgs becomes '"" "*"',
  /// children is true and the status items are MESSAGES and UNSEEN. When RETURN is missing, is not
  /// followed by "(" or is unbalanced, all flags are false and remainingArgs is the whole trimmed
  /// input.
  /// </summary>
  public static ImapListReturnOptions ExtractListReturnOptions(string listArgs, out string remainingArgs)
  {
    remainingArgs = listArgs.Trim();
    var returnIdx = FindTopLevelKeyword(remainingArgs, "RETURN");
    if (returnIdx < 0)
    {
      return new ImapListReturnOptions(false, false, false, Array.Empty<string>());
    }

    var afterReturn = remainingArgs.Substring(returnIdx + "RETURN".Length).Trim();
    if (!afterReturn.StartsWith('('))
    {
      return new ImapListReturnOptions(false, false, false, Array.Empty<string>());
    }

    var closeIdx = FindMatchingCloseParen(afterReturn, 0);
    if (closeIdx < 0)
    {
      return new ImapListReturnOptions(false, false, false, Array.Empty<string>());
    }

    var optionsBody = afterReturn.Substring(1, closeIdx - 1).Trim();
    // The RETURN clause is cut from the arguments only after its parentheses have been found to be
    // balanced.
    remainingArgs = remainingArgs.Substring(0, returnIdx).Trim();

    var subscribed = false;
    var children = false;
    var specialUse = false;
    var statusItems = new List<string>();

    var tokens = SplitTopLevelTokens(optionsBody);
    for (var i = 0; i < tokens.Count; i++)
    {
      var token = tokens[i];
      if (token.Equals("SUBSCRIBED", StringComparison.OrdinalIgnoreCase))
      {
        subscribed = true;
      }
      else if (token.Equals("CHILDREN", StringComparison.OrdinalIgnoreCase))
      {
        children = true;
      }
      else if (token.Equals("SPECIAL-USE", StringComparison.OrdinalIgnoreCase))
      {
        specialUse = true;
      }
      else if (token.Equals("STATUS", StringComparison.OrdinalIgnoreCase) && i + 1 < tokens.Count)
      {
        // STATUS counts only when it is followed by a parenthesised group. Otherwise the next
        // token is read as an ordinary option.
        if (tokens[i + 1] is { } statusTok && statusTok.StartsWith('(') && statusTok.EndsWith(')'))
        {
          i++;
          var inner = statusTok.Substring(1, statusTok.Length - 2);
          statusItems.AddRange(ParseStatusItems(inner));
        }
      }
    }

    return new ImapListReturnOptions(subscribed, children, specialUse, statusItems);
  }

  /// <summary>
  /// A missing pattern defaults to "*". An empty parenthesised pattern list yields one empty
  /// pattern, so the caller always gets at least one entry.
  /// </summary>
  public static (string Reference, List<string> Patterns) ParseListReferenceAndPatterns(string listArgs)
  {
    var tokens = SplitTopLevelTokens(listArgs);
    if (tokens.Count == 0)
    {
      return (string.Empty, new List<string>(1) { "*" });
    }

    var reference = UnquoteImapString(tokens[0]);
    if (tokens.Count == 1)
    {
      return (reference, new List<string>(1) { "*" });
    }

    var patterns = new List<string>();
    var patternToken = tokens[1];
    if (patternToken.StartsWith('(') && patternToken.EndsWith(')'))
    {
      var inner = patternToken.Substring(1, patternToken.Length - 2);
      foreach (var item in ImapServerService.TokenizeImapArgs(inner))
      {
        if (item.Length > 0)
        {
          patterns.Add(item);
        }
      }
    }
    else
    {
      patterns.Add(UnquoteImapString(patternToken));
    }

    if (patterns.Count == 0)
    {
      patterns.Add(string.Empty);
    }

    return (reference, patterns);
  }

  /// <summary>
  /// Drops surrounding parentheses and spaces, splits on spaces, and upper-cases each item. For
  /// example, "(messages uidnext)" gives MESSAGES and UIDNEXT.
  /// </summary>
  public static List<string> ParseStatusItems(string rawItems)
  {
    var items = new List<string>();
    foreach (var token in rawItems.Trim('(', ')', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
      items.Add(token.ToUpperInvariant());
    }

    return items;
  }

  public static string FormatStatusLine(
      string displayMailboxName,
      Mailbox box,
      IReadOnlyList<string> requestedItems)
  {
    var parts = new List<string>(requestedItems.Count);
    foreach (var item in requestedItems)
    {
      // Items appear in the order they were requested. Items this switch does not know are left
      // out without an error.
      switch (item.ToUpperInvariant())
      {
        case "MESSAGES":
          parts.Add($"MESSAGES {box.MessageCount}");
          break;
        case "RECENT":
          // RECENT is always reported as 0.
          parts.Add("RECENT 0");
          break;
        case "UNSEEN":
          parts.Add($"UNSEEN {box.UnseenCount}");
          break;
        case "UIDNEXT":
          parts.Add($"UIDNEXT {box.UidNext}");
          break;
        case "UIDVALIDITY":
          parts.Add($"UIDVALIDITY {box.UidValidity}");
          break;
        case "HIGHESTMODSEQ":
          parts.Add($"HIGHESTMODSEQ {box.HighestModSeq}");
          break;
        case "SIZE":
          parts.Add($"SIZE {box.TotalBytes}");
          break;
      }
    }

    return $"* STATUS \"{ImapServerService.EscapeQuoted(displayMailboxName)}\" ({string.Join(' ', parts)})";
  }

  /// <summary>
  /// Empty arguments select INBOX. The parenthesised groups after the mailbox name are scanned for
  /// CONDSTORE and QRESYNC. On a QRESYNC error, the mailbox name and any CONDSTORE found so far are
  /// still returned alongside the message.
  /// </summary>
  public static ImapSelectCommandArgs ParseSelectArgs(string argsStr)
  {
    var tokens = SplitTopLevelTokens(argsStr);
    if (tokens.Count == 0)
    {
      return new ImapSelectCommandArgs("INBOX", false, null, null);
    }

    var mailboxName = UnquoteImapString(tokens[0]);
    var condStore = false;
    ImapQresyncSelectParams? qresync = null;

    for (var i = 1; i < tokens.Count; i++)
    {
      var token = tokens[i];
      if (!token.StartsWith('(') || !token.EndsWith(')'))
      {
        continue;
      }

      var inner = token.Substring(1, token.Length - 2);
      var items = SplitTopLevelTokens(inner);
      for (var j = 0; j < items.Count; j++)
      {
        if (items[j].Equals("CONDSTORE", StringComparison.OrdinalIgnoreCase))
        {
          condStore = true;
          continue;
        }

        if (!items[j].Equals("QRESYNC", StringComparison.OrdinalIgnoreCase))
        {
          continue;
        }

        if (j + 1 >= items.Count || !items[j + 1].StartsWith('(') || !items[j + 1].EndsWith(')'))
        {
          return new ImapSelectCommandArgs(mailboxName, condStore, null, "Malformed QRESYNC parameter list");
        }

        // The QRESYNC list is (uidvalidity modseq [known-uids] [(seq-set uid-set)]). For example,
        // "(5 100 1:20)" gives uidValidity 5, knownModSeq 100 and knownUids "1:20".
        var qresyncInner = items[++j];
        var qresyncItems = SplitTopLevelTokens(qresyncInner.Substring(1, qresyncInner.Length - 2));
        if (qresyncItems.Count < 2
            || !long.TryParse(qresyncItems[0], NumberStyles.None, CultureInfo.InvariantCulture, out var uidValidity)
            || uidValidity <= 0
            || !long.TryParse(qresyncItems[1], NumberStyles.None, CultureInfo.InvariantCulture, out var knownModSeq)
            || knownModSeq < 0)
        {
          return new ImapSelectCommandArgs(mailboxName, condStore, null, "Invalid QRESYNC uidvalidity or mod-sequence");
        }

        string? knownUids = null;
        string? knownSequenceSpec = null;
        string? knownUidSpec = null;
        var offset = 2;
        // A known-UID set, if present, is the first item after the two numbers that does not start
        // with "(".
        if (offset < qresyncItems.Count && !qresyncItems[offset].StartsWith('('))
        {
          knownUids = qresyncItems[offset++];
        }

        if (offset < qresyncItems.Count && qresyncItems[offset].StartsWith('(') && qresyncItems[offset].EndsWith(')'))
        {
          var seqMatch = qresyncItems[offset];
          var seqItems = SplitTopLevelTokens(seqMatch.Substring(1, seqMatch.Length - 2));
          // The seq-match group must hold exactly a sequence set and a UID set.
          if (seqItems.Count != 2)
          {
            return new ImapSelectCommandArgs(mailboxName, condStore, null, "Invalid QRESYNC seq-match-data");
          }

          knownSequenceSpec = seqItems[0];
          knownUidSpec = seqItems[1];
        }

        qresync = new ImapQresyncSelectParams(uidValidity, knownModSeq, knownUids, knownSequenceSpec, knownUidSpec);
      }
    }

    return new ImapSelectCommandArgs(mailboxName, condStore, qresync, null);
  }

  /// <summary>
  /// The first token is the item spec, and each later parenthesised group is read as a modifier
  /// list. For "(FLAGS) (CHANGEDSINCE 12 VANISHED)" the result is spec "(FLAGS)", changedSince 12
  /// and vanished true.
  /// </summary>
  public static ImapFetchCommandArgs ParseFetchSpecAndModifiers(string fetchSpec)
  {
    var tokens = SplitTopLevelTokens(fetchSpec);
    if (tokens.Count == 0)
    {
      return new ImapFetchCommandArgs(string.Empty, null, false, null);
    }

    var spec = tokens[0];
    long? changedSinceMod = null;
    var vanished = false;

    for (var i = 1; i < tokens.Count; i++)
    {
      var modifierToken = tokens[i];
      if (!modifierToken.StartsWith('(') || !modifierToken.EndsWith(')'))
      {
        continue;
      }

      var modInner = modifierToken.Substring(1, modifierToken.Length - 2);
      var mods = SplitTopLevelTokens(modInner);
      for (var j = 0; j < mods.Count; j++)
      {
        if (mods[j].Equals("CHANGEDSINCE", StringComparison.OrdinalIgnoreCase))
        {
          if (j + 1 >= mods.Count || !long.TryParse(mods[j + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var parsedMod))
          {
            return new ImapFetchCommandArgs(spec, null, false, "Invalid CHANGEDSINCE mod-sequence");
          }

          changedSinceMod = parsedMod;
          // Skips the mod-sequence value so that it is not read as a modifier name.
          j++;
        }
        else if (mods[j].Equals("VANISHED", StringComparison.OrdinalIgnoreCase))
        {
          vanished = true;
        }
      }
    }

    return new ImapFetchCommandArgs(spec, changedSinceMod, vanished, null);
  }

  /// <summary>
  /// Zero and negative UIDs are dropped, then the rest are deduplicated and sorted before runs are
  /// merged. For example, {7,3,4,5,9,0,4} becomes "3:5,7,9", and input with no positive UID becomes
  /// an empty string.
  /// </summary>
  public static string FormatCompressedUidSet(IEnumerable<long> uids)
  {
    var sorted = uids.Where(u => u > 0).Distinct().OrderBy(u => u).ToList();
    if (sorted.Count == 0)
    {
      return string.Empty;
    }

    var sb = new StringBuilder();
    var rangeStart = sorted[0];
    var rangeEnd = sorted[0];
    for (var i = 1; i < sorted.Count; i++)
    {
      var uid = sorted[i];
      // Only a UID exactly one past the current run extends it. Any gap closes the run and starts
      // a new one.
      if (uid == rangeEnd + 1)
      {
        rangeEnd = uid;
        continue;
      }

      AppendUidRange(sb, rangeStart, rangeEnd);
      rangeStart = uid;
      rangeEnd = uid;
    }

    AppendUidRange(sb, rangeStart, rangeEnd);
    return sb.ToString();
  }

  private static void AppendUidRange(StringBuilder sb, long start, long end)
  {
    if (sb.Length > 0)
    {
      sb.Append(',');
    }

    if (start == end)
    {
      sb.Append(start.ToString(CultureInfo.InvariantCulture));
    }
    else
    {
      sb.Append(start.ToString(CultureInfo.InvariantCulture)).Append(':').Append(end.ToString(CultureInfo.InvariantCulture));
    }
  }

  /// <summary>
  /// Each permission flag adds a fixed group of right letters. Read, Write, Delete and Manage
  /// together give "lrswikxtea".
  /// </summary>
  public static string MapSharePermissionsToAclRights(SharePermissions permissions)
  {
    var set = new HashSet<char>();
    if (permissions.HasFlag(SharePermissions.Read))
    {
      set.Add('l');
      set.Add('r');
      set.Add('s');
    }

    if (permissions.HasFlag(SharePermissions.Write))
    {
      set.Add('w');
      set.Add('i');
    }

    if (permissions.HasFlag(SharePermissions.Delete))
    {
      set.Add('t');
      set.Add('e');
    }

    if (permissions.HasFlag(SharePermissions.Manage))
    {
      set.Add('a');
      set.Add('k');
      set.Add('x');
    }

    return FormatCanonicalRights(set);
  }

  /// <summary>
  /// Keys are matched case-insensitively, so two keys that differ only in case keep the later
  /// value. Blank keys or values are skipped. Any JsonException, including one caused by a
  /// non-string value, yields an empty map rather than a partial one.
  /// </summary>
  public static Dictionary<string, string> ParseAclJson(string? aclJson)
  {
    var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    if (string.IsNullOrWhiteSpace(aclJson))
    {
      return dict;
    }

    try
    {
      var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(aclJson);
      if (parsed == null)
      {
        return dict;
      }

      foreach (var (identifier, rights) in parsed)
      {
        if (!string.IsNullOrWhiteSpace(identifier) && !string.IsNullOrWhiteSpace(rights))
        {
          dict[identifier.Trim()] = rights.Trim();
        }
      }
    }
    catch (JsonException)
    {
      return dict;
    }

    return dict;
  }

  public static string SerializeAclJson(IReadOnlyDictionary<string, string> entries)
  {
    // Produces the same flat identifier-to-rights object that ParseAclJson reads back.
    return JsonSerializer.Serialize(entries);
  }

  /// <summary>
  /// Applies RFC 4314 SETACL modification semantics (+/- prefixed or complete replacement).
  /// </summary>
  public static bool TryApplyAclModification(string currentRights, string modRights, out string newRights)
  {
    // newRights stays empty whenever the method returns false.
    newRights = string.Empty;
    if (modRights == null)
    {
      return false;
    }

    var mode = '\0';
    var remainder = modRights.AsSpan();
    if (remainder.Length > 0 && (remainder[0] == '+' || remainder[0] == '-'))
    {
      mode = remainder[0];
      remainder = remainder.Slice(1);
    }

    HashSet<char> set;
    // "+" and "-" start from the current rights. Characters of currentRights are compared as they
    // are, so a letter outside the canonical set, including an upper-case one, is dropped.
    if (mode is '+' or '-')
    {
      set = new HashSet<char>();
      foreach (var ch in currentRights)
      {
        if (CanonicalRightsOrder.Contains(ch))
        {
          set.Add(ch);
        }
      }
    }
    else
    {
      // Without a prefix, the given rights replace the current ones entirely. An empty modRights
      // therefore yields no rights and returns true.
      set = new HashSet<char>();
    }

    foreach (var ch in remainder)
    {
      // New rights are lower-cased. One unknown letter fails the whole change. For example,
      // current "lrs" with "+wI" gives "lrswi", and "-r" gives "ls".
      var lower = char.ToLowerInvariant(ch);
      if (!CanonicalRightsOrder.Contains(lower))
      {
        return false;
      }

      if (mode == '-')
      {
        set.Remove(lower);
      }
      else
      {
        set.Add(lower);
      }
    }

    newRights = FormatCanonicalRights(set);
    return true;
  }

  /// <summary>
  /// Walks the canonical order rather than the set, so the output order does not depend on
  /// insertion order. Letters outside that order are never written.
  /// </summary>
  private static string FormatCanonicalRights(HashSet<char> set)
  {
    if (set.Count == 0)
    {
      return string.Empty;
    }

    var sb = new StringBuilder(set.Count);
    foreach (var ch in CanonicalRightsOrder)
    {
      if (set.Contains(ch))
      {
        sb.Append(ch);
      }
    }

    return sb.ToString();
  }

  /// <summary>
  /// Splits on whitespace but keeps a quoted string, with its quotes, and a parenthesised group,
  /// with its parentheses, as single tokens. For 'INBOX (CONDSTORE) "a b"' it returns INBOX,
  /// (CONDSTORE) and "a b".
  /// </summary>
  internal static List<string> SplitTopLevelTokens(string input)
  {
    var items = new List<string>();
    var pos = 0;
    while (pos < input.Length)
    {
      while (pos < input.Length && char.IsWhiteSpace(input[pos]))
      {
        pos++;
      }

      if (pos >= input.Length)
      {
        break;
      }

      // An unterminated quote takes the rest of the input as one token.
      if (input[pos] == '"')
      {
        var start = pos++;
        while (pos < input.Length && input[pos] != '"')
        {
          if (input[pos] == '\\' && pos + 1 < input.Length)
          {
            pos++;
          }

          pos++;
        }

        if (pos < input.Length && input[pos] == '"')
        {
          pos++;
        }

        items.Add(input.Substring(start, pos - start));
        continue;
      }

      if (input[pos] == '(')
      {
        var start = pos;
        var closeIdx = FindMatchingCloseParen(input, pos);
        if (closeIdx < 0)
        {
          // Unbalanced parentheses make the rest of the input one final token.
          items.Add(input.Substring(start));
          break;
        }

        items.Add(input.Substring(start, closeIdx - start + 1));
        pos = closeIdx + 1;
        continue;
      }

      var tokenStart = pos;
      while (pos < input.Length
             && !char.IsWhiteSpace(input[pos])
             && input[pos] != '('
             && input[pos] != ')')
      {
        // A bracket section such as BODY[HEADER.FIELDS (TO)] is skipped as a whole, so the space
        // and parentheses inside it do not end the atom.
        if (input[pos] == '[')
        {
          var nextCloseBracket = input.IndexOf(']', pos + 1);
          if (nextCloseBracket > pos)
          {
            pos = nextCloseBracket + 1;
            continue;
          }
        }

        pos++;
      }

      // A lone ")" ends an atom with zero length. Stepping past it makes it a one-character token
      // and keeps the loop moving.
      if (pos == tokenStart)
      {
        pos++;
      }

      items.Add(input.Substring(tokenStart, pos - tokenStart));
    }

    return items;
  }

  /// <summary>
  /// Only a token that both starts and ends with a quote is unquoted, and each backslash escape
  /// inside it gives the next character. Any other token is returned unchanged.
  /// </summary>
  internal static string UnquoteImapString(string token)
  {
    if (token.Length >= 2 && token[0] == '"' && token[^1] == '"')
    {
      var sb = new StringBuilder(token.Length - 2);
      for (var i = 1; i < token.Length - 1; i++)
      {
        if (token[i] == '\\' && i + 1 < token.Length - 1)
        {
          i++;
        }

        sb.Append(token[i]);
      }

      return sb.ToString();
    }

    return token;
  }

  /// <summary>
  /// Expects the character at openIndex to be "(". Returns the index that brings the depth back to
  /// zero, ignoring parentheses inside quoted strings, or -1 if no such index exists.
  /// </summary>
  private static int FindMatchingCloseParen(string s, int openIndex)
  {
    var depth = 0;
    var inQuote = false;
    for (var i = openIndex; i < s.Length; i++)
    {
      var ch = s[i];
      if (inQuote)
      {
        if (ch == '\\' && i + 1 < s.Length)
        {
          i++;
        }
        else if (ch == '"')
        {
          inQuote = false;
        }

        continue;
      }

      if (ch == '"')
      {
        inQuote = true;
      }
      else if (ch == '(')
      {
        depth++;
      }
      else if (ch == ')')
      {
        depth--;
        if (depth == 0)
        {
          return i;
        }
      }
    }

    return -1;
  }

  /// <summary>
  /// Returns the index of the first case-insensitive match outside quotes and parentheses. The
  /// match must have a space or the start before it, and a space, "(" or the end after it, so
  /// "RETURN(" matches but "XRETURN" does not.
  /// </summary>
  private static int FindTopLevelKeyword(string s, string keyword)
  {
    var depth = 0;
    var inQuote = false;
    for (var i = 0; i <= s.Length - keyword.Length; i++)
    {
      var ch = s[i];
      if (inQuote)
      {
        if (ch == '\\' && i + 1 < s.Length)
        {
          i++;
        }
        else if (ch == '"')
        {
          inQuote = false;
        }

        continue;
      }

      if (ch == '"')
      {
        inQuote = true;
        continue;
      }

      if (ch == '(')
      {
        depth++;
      }
      else if (ch == ')')
      {
        // A stray ")" cannot push the depth below zero, so later text still counts as top level.
        depth = Math.Max(0, depth - 1);
      }
      else if (depth == 0 && s.AsSpan(i, keyword.Length).Equals(keyword.AsSpan(), StringComparison.OrdinalIgnoreCase))
      {
        var precededBySpace = i == 0 || char.IsWhiteSpace(s[i - 1]);
        var trailingEnd = i + keyword.Length;
        var followedBySpace = trailingEnd == s.Length || char.IsWhiteSpace(s[trailingEnd]) || s[trailingEnd] == '(';
        if (precededBySpace && followedBySpace)
        {
          return i;
        }
      }
    }

    return -1;
  }
}
