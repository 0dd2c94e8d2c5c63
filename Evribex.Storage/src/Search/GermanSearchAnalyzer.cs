using System.Text;

namespace Evribex.Storage.Search;

/// <summary>
/// Retrieval text analysis for the German knowledge base: a Snowball German stemmer plus
/// decompounding-aware token variants, so compounds ("Umsatzsteuerprüfung") match their
/// components ("Steuer") — without a custom Postgres parser or base-image changes.
/// Index a document's content as its space-joined stems, then search with
/// the OR'd query <see cref="QueryStem"/>s — BM25 ranks documents matching most/rare stems first.
/// </summary>
public static class GermanSearchAnalyzer
{
    /// <summary>
    /// Stemmer output floor. Snowball german drops umlauts ("häufig" → "haufig"), and stems
    /// shorter than this carry too little signal to search on.
    /// </summary>
    public const int MinStemLength = 4;

    /// <summary>
    /// Version of this stemming + decompounding scheme. Bump it whenever stemming or the
    /// expansion scheme changes. 2 = decompounding expansions in the index (compound-suffix
    /// tokens) plus query-side OR disjuncts.
    ///
    /// History: 1 = stemmer without MinStemLength.
    /// </summary>
    public const int StemsVersion = 2;

    /// <summary>
    /// Leading character of a reversed-token alternative in a document's stems vector
    /// (see <see cref="DocumentStems"/>). Query stems are always lowercase letters, so
    /// the disjunct can never collide with one.
    /// </summary>
    public const string ReversedMarker = "0";
    /// <summary>
    /// Minimum stem length to also index reversed.
    /// </summary>
    private const int MinReversedIndexLength = 6;
    /// <summary>
    /// Minimum query-stem length to search reversed — shorter matches produce too much noise.
    /// </summary>
    private const int MinReversedQueryLength = 5;
    /// <summary>Hard cap on distinct stems indexed per document.</summary>
    private const int MaxStemsPerDocument = 4096;

    /// <summary>Hard cap on the query text considered at all (API guard).</summary>
    public const int MaxQueryChars = 1024;
    /// <summary>Hard cap on distinct terms per query. Each term becomes an OR'd tsquery disjunct,
    /// so an unbounded term count would build arbitrarily large tsqueries.</summary>
    public const int MaxQueryTerms = 32;
    /// <summary>Hard cap on the length of a single query term.</summary>
    public const int MaxTermLength = 64;
    /// <summary>
    /// Minimum length of a query term/stem to expand into a prefix disjunct ("stem:*").
    /// Prefix matching exists for partial queries ("ums" → "umsatz"), but a single letter
    /// ("e", "s") would expand into hundreds of stems and turn searches into postings floods.
    /// Spellcheck expansion uses its own, deliberate rules and is not subject to this.
    /// </summary>
    public const int MinPrefixLength = 2;

    /// <summary>
    /// True if a query term/stem is long enough to search with prefix matching. Single
    /// letters are excluded (they'd expand into hundreds of stems); spellcheck expansion
    /// has its own deliberate rules and is not subject to this.
    /// </summary>
    public static bool AllowsPrefix(string term) => term.Length >= MinPrefixLength;

    /// <summary>
    /// The word terms of a raw query: split on whitespace and the characters tsquery
    /// treats as operators ('&amp;', '|', '!', ':', '(', ')', quotes …) so no user-controlled
    /// query can speak tsquery.
    /// </summary>
    private static readonly char[] QuerySeparators =
        ['\u0020', '\t', '\r', '\n', '"', '\'', ':', ';', '(', ')', '*', '^', '&', '|', '!', '<', '>', '\\', ',', '?'];

    /// <summary>The distinct word terms of a query, bounded by the MaxQueryChars/Terms/Length
    /// caps, with leading and trailing '-' and '.' trimmed. Dedupe keeps the OR chain short;
    /// order drives nothing but determinism.</summary>
    public static IReadOnlyList<string> QueryTerms(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        // The text is cut before splitting, so a word at the 1024-character boundary may arrive
        // shortened.
        if (text.Length > MaxQueryChars) text = text[..MaxQueryChars];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<string> terms = new();
        foreach (string raw in text.Split(QuerySeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The trim happens after splitting, so an inner "-" or "." stays: "e-mail." becomes
            // "e-mail". Such terms later fail IsWord.
            string term = raw.Trim('-', '.');
            if (term.Length == 0) continue;
            if (term.Length > MaxTermLength) term = term[..MaxTermLength];
            // The dedupe key is the term after the length cut and ignores case, so "Steuer" and
            // "STEUER" give one term, and the first spelling is kept.
            if (!seen.Add(term)) continue;
            terms.Add(term);
            // The count includes only kept terms, so separators, empty pieces and duplicates do
            // not use up the 32 slots.
            if (terms.Count >= MaxQueryTerms) break;
        }
        return terms;
    }

    /// <summary>The stem of a query term, or null when it carries no search signal (no letters,
    /// or below the <see cref="MinStemLength"/> floor — see there). A null return
    /// means the whole term should be dropped from the query.</summary>
    public static string? QueryStem(string term)
    {
        if (!IsWord(term)) return null;
        string stem = Stem(term);
        // Length is checked after stemming: "Haus" stems to "hau" (3) and is dropped, even though
        // the term itself has four letters.
        return stem.Length >= MinStemLength ? stem : null;
    }

    /// <summary>Letter runs of a text that are between 2 and <see cref="MaxTermLength"/> characters long.</summary>
    public static IEnumerable<string> Words(string text)
    {
        var start = -1;
        for (var i = 0; i <= text.Length; i++)
        {
            // Hyphens and digits split words, so "E-Mail" gives only "Mail".
            var isLetter = i < text.Length && char.IsLetter(text[i]);
            if (isLetter && start < 0)
            {
                start = i;
            }
            else if (!isLetter && start >= 0)
            {
                // A letter run that reaches the end of the text is emitted because the loop goes
                // to i == text.Length and treats that as a non-letter. Runs longer than
                // MaxTermLength are skipped, not cut.
                if (i - start >= 2 && i - start <= MaxTermLength) yield return text[start..i];
                start = -1;
            }
        }
    }

    /// <summary>Reversed-decompounding tokens for a text: the <see cref="ReversedMarker"/>-prefixed
    /// reversals of its stems ≥ <see cref="MinReversedIndexLength"/>, in order of occurrence,
    /// with repeats retained (multiset). See <see cref="DocumentStems"/> for the mechanism.</summary>
    public static IEnumerable<string> ReversedStemTokens(string? text)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        foreach (var word in Words(text))
        {
            var stem = Stem(word);
            if (stem.Length >= MinReversedIndexLength) yield return Reversed(stem);
        }
    }

    /// <summary>The indexed representation of a document: one space-joined token per distinct
    /// stem; stems shorter than 2 characters and repeats are dropped. Stems ≥
    /// <see cref="MinReversedIndexLength"/> additionally index a reversed token under the
    /// <see cref="ReversedMarker"/> prefix: prefix matching only covers a term's end, and in the
    /// reversed token a compound's tail becomes a prefix. Stops after
    /// <see cref="MaxStemsPerDocument"/> distinct stems.</summary>
    public static string DocumentStems(params string[] fields)
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        StringBuilder sb = new();
        foreach (var field in fields)
        {
            if (string.IsNullOrEmpty(field)) continue;
            foreach (var word in Words(field))
            {
                var stem = Stem(word);
                // Repeats are dropped, so token counts do not reflect word frequency in the
                // document.
                if (stem.Length < 2 || !seen.Add(stem)) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(stem);
                if (stem.Length >= MinReversedIndexLength)
                {
                    // Reversed compound head, reachable by the prefix (compound-tail) query
                    // atoms built by QueryCompoundSuffix — see the remark above.
                    sb.Append(' ').Append(Reversed(stem));
                }
                // The check comes after the append, so the stem that reaches the cap is still
                // written, together with its reversed token.
                if (seen.Count >= MaxStemsPerDocument) return sb.ToString();
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// The reversed stem of a query term whose stem is at least
    /// <see cref="MinReversedQueryLength"/>, for use as a prefix query atom in
    /// reversed space — compound-suffix matching. Below that stem length
    /// random matches swamp the ranking.
    /// </summary>
    public static string? QueryCompoundSuffix(string term)
    {
        if (!IsWord(term)) return null;
        var stem = Stem(term);
        // MinReversedQueryLength (5) is below the index threshold (6), so a five-letter query tail
        // can match the end of longer indexed stems.
        return stem.Length >= MinReversedQueryLength ? Reversed(stem) : null;
    }

    private static string Reversed(string stem)
    {
        var ch = stem.ToCharArray();
        Array.Reverse(ch);
        // Example: "steuer" becomes "0reuets", so a query for the tail "steuer" matches the
        // reversed "umsatzsteuer" ("0reuetsztasmu") as a prefix.
        return ReversedMarker + new string(ch);
    }

    private static bool IsWord(string term) => term.Length >= 2 && term.All(char.IsLetter);

    // --- Snowball German stemmer -----------------------------------------------------------

    private static bool IsVowel(char c) => "aeiouyäöü".Contains(c);

    private static int RegionStart(string s, int from)
    {
        for (var i = from + 1; i < s.Length; i++)
            if (!IsVowel(s[i]) && IsVowel(s[i - 1])) return i + 1;
        return s.Length;
    }

    /// <summary>Whether the region starts no later than s[^<paramref name="suffixLength"/> ..] — i.e. the suffix lies within it.</summary>
    private static bool InRegion(string s, int suffixLength, int region) => s.Length - suffixLength >= region;

    public static string Stem(string word)
    {
        // Lowercasing and ß→ss come first, so the umlaut rewrite and the suffix tests only see
        // lowercase letters.
        var s = new StringBuilder(word.ToLowerInvariant().Replace("ß", "ss"));

        // Umlaut encoding (a/o/u before 'e' → ä/ö/ü), so 'ae'/'oe'/'ue' spellings match too.
        for (var i = 0; i + 1 < s.Length; i++)
        {
            if (s[i + 1] != 'e') continue;
            char? umlaut = s[i] switch
            {
                'a' => 'ä',
                'o' => 'ö',
                'u' when i == 0 || s[i - 1] != 'q' => 'ü',
                _ => null,
            };
            if (umlaut is char u)
            {
                s[i] = u;
                // Removing the 'e' shortens the builder, so the loop rechecks the new s[i+1] and
                // the bound i + 1 < s.Length. "quelle" keeps its 'ue' because of the 'q' guard.
                s.Remove(i + 1, 1);
            }
        }

        // u/y between vowels treated as consonants (marked uppercase until the final step).
        for (var i = 1; i + 1 < s.Length; i++)
        {
            if (IsVowel(s[i - 1]) && IsVowel(s[i + 1]))
            {
                // The uppercase U/Y is not in IsVowel, so these letters count as consonants when
                // the regions are found.
                if (s[i] == 'u') s[i] = 'U';
                else if (s[i] == 'y') s[i] = 'Y';
            }
        }

        var t = s.ToString();
        // R1 starts after the first non-vowel that follows a vowel, but never before index 3: for
        // "ab" R1 = 2 (the length), for "abend" RegionStart gives 3.
        var r1 = Math.Max(RegionStart(t, 0), Math.Min(3, t.Length));
        // R2 repeats the same scan from R1, so R2 >= R1. When R1 is at the end, R2 is the string
        // length, and no suffix is inside either region.
        var r2 = RegionStart(t, r1);

        t = Step1(t, r1);
        t = Step2(t, r1);
        t = Step3(t, r1, r2);
        // This runs after the three steps, so the regions and suffix tests see the umlauts and the
        // uppercase u/y markers. Only the final output turns ä/ö/ü into plain vowels.
        return t.Replace('U', 'u').Replace('Y', 'y').Replace('ä', 'a').Replace('ö', 'o').Replace('ü', 'u');
    }

    private static bool IsSEnding(char c) => "bdfghklmnrt".Contains(c);

    private static string Step1(string s, int r1)
    {
        var suffix = new[] { "ern", "em", "er", "en", "es", "e", "s" }
            .Where(s.EndsWith).OrderByDescending(x => x.Length).FirstOrDefault();
        // If the longest matching suffix is outside R1, the step does nothing. Shorter suffixes
        // are not tried.
        if (suffix is null || !InRegion(s, suffix.Length, r1)) return s;
        switch (suffix)
        {
            // Longest match wins because of OrderByDescending. With "ern", "er" and "en" both
            // present, "ern" is removed whole.
            case "em" or "ern" or "er": return s[..^suffix.Length];
            case "e" or "en" or "es":
                s = s[..^suffix.Length];
                // "-niss" loses its second 's'.
                return s.EndsWith("niss", StringComparison.Ordinal) ? s[..^1] : s;
            default:
                // Drop 's' only after certain letters.
                return s.Length >= 2 && IsSEnding(s[^2]) ? s[..^1] : s;
        }
    }

    private static string Step2(string s, int r1)
    {
        var suffix = new[] { "est", "en", "er", "st" }
            .Where(s.EndsWith).OrderByDescending(x => x.Length).FirstOrDefault();
        if (suffix is null || !InRegion(s, suffix.Length, r1)) return s;
        if (suffix == "st")
        {
            // -st only after a valid s-ending other than 'r', in words of at least 6 letters.
            return s.Length >= 6 && IsSEnding(s[^3]) && s[^3] != 'r' ? s[..^2] : s;
        }
        return s[..^suffix.Length];
    }

    private static string Step3(string s, int r1, int r2)
    {
        var suffix = new[] { "isch", "lich", "heit", "keit", "end", "ung", "ig", "ik" }
            .Where(s.EndsWith).OrderByDescending(x => x.Length).FirstOrDefault();
        if (suffix is null || !InRegion(s, suffix.Length, r2)) return s;
        switch (suffix)
        {
            case "end" or "ung":
                s = s[..^suffix.Length];
                // A preceding "ig" not after 'e' is removed too.
                if (s.EndsWith("ig", StringComparison.Ordinal) && InRegion(s, 2, r2) && (s.Length < 3 || s[^3] != 'e'))
                    return s[..^2];
                return s;
            case "ig" or "ik" or "isch":
                // The suffix stays when an 'e' comes right before it. With no letter before it
                // (the length check), the suffix is removed.
                return s.Length > suffix.Length && s[^(suffix.Length + 1)] == 'e' ? s : s[..^suffix.Length];
            case "lich" or "heit":
                s = s[..^suffix.Length];
                // This "er"/"en" test uses R1, not R2, like the outer suffix test.
                return (s.EndsWith("er", StringComparison.Ordinal) || s.EndsWith("en", StringComparison.Ordinal)) && InRegion(s, 2, r1)
                    ? s[..^2]
                    : s;
            default: // keit
                s = s[..^suffix.Length];
                if (s.EndsWith("lich", StringComparison.Ordinal) && InRegion(s, 4, r2)) return s[..^4];
                if (s.EndsWith("ig", StringComparison.Ordinal) && InRegion(s, 2, r2)) return s[..^2];
                return s;
        }
    }

    // --- spellcheck ----------------------------------------------------------------------
    // Typo correction expands a misspelled query term into its nearest real vocabulary words.
    // Pure helpers below keep the edit-distance and token rules in one deterministic place.

    /// <summary>
    /// Maximum edit distance (optimal-string-alignment — counts an adjacent transposition
    /// as ONE typo) allowed for a term, graduated by the term's own length:
    /// 1–4 chars: 0, 5–8: 1, ≥ 9: 2.
    /// </summary>
    public static int AllowedTypos(int length) => length >= 9 ? 2 : length >= 5 ? 1 : 0;

    /// <summary>
    /// The bounded spell-results list: at most <paramref name="max"/> corrections, all at the
    /// minimal OSA distance, most frequent first instead of raw vocabulary iteration order.
    /// The offending term never corrects to itself.
    /// </summary>
    public static IReadOnlyList<string> Corrections(string term, IEnumerable<(string Word, long Df)> vocabulary, int max = 3)
    {
        var t = term.ToLowerInvariant();
        var allowed = AllowedTypos(t.Length);
        // Terms of 1–4 characters are never corrected.
        if (allowed == 0) return [];
        var scored = vocabulary
            .Where(v => v.Word.Length >= 2 && Math.Abs(v.Word.Length - t.Length) <= allowed && v.Word != t)
            .Select(v => (v.Word, v.Df, D: OsaDistance(t, v.Word.ToLowerInvariant(), allowed)))
            .Where(v => v.D <= allowed)
            .ToList();
        if (scored.Count == 0) return [];
        var best = scored.Min(v => v.D);
        // Rank by frequency before taking, so the most frequent candidates win rather than
        // whatever order the vocabulary arrived in.
        return scored.Where(v => v.D == best).OrderByDescending(v => v.Df).Take(max).Select(v => v.Word).ToList();
    }

    /// <summary>The lowercased first (up to) three characters of a query term.</summary>
    public static string CorrectionPrefix(string term) => term.ToLowerInvariant()[..Math.Min(3, term.Length)];

    /// <summary>Optimal-string-alignment distance, abandoned as soon as every shortest path
    /// exceeds <paramref name="max"/> (returns max + 1) — callers only ever ask "within token
    /// distance or not", so full matrix work beyond that is wasted.</summary>
    public static int OsaDistance(string a, string b, int max)
    {
        // Each length difference needs at least that many edits, so the matrix is never built.
        if (Math.Abs(a.Length - b.Length) > max) return max + 1;
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            var rowMin = int.MaxValue;
            for (var j = 1; j <= b.Length; j++)
            {
                var c = a[i - 1] == b[j - 1] ? 0 : 1;
                var cell = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + c);
                // Adjacent transposition: "ab"→"ba" costs 1 here, where plain Levenshtein would
                // count 2.
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    cell = Math.Min(cell, d[i - 2, j - 2] + 1);
                d[i, j] = cell;
                rowMin = Math.Min(rowMin, cell);
            }
            // Each row's minimum never goes down in later rows, so once it is above max, the final
            // cell must be too.
            if (rowMin > max) return max + 1;
        }
        return d[a.Length, b.Length];
    }
}
