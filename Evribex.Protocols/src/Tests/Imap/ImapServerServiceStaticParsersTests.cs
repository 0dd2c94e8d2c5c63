/*
 * xUnit tests that pin the static parsing and formatting helpers of ImapServerService, with one
 * nested class per helper, called directly without starting a listener. FormatAddressListEnvelope
 * is private, so its tests reach it by reflection through InvokeEnvelope.
 */
using Evribex.Protocols.Imap;
using Xunit;

namespace Evribex.Protocols.Tests.Imap;

/// <summary>
/// Pins the IMAP parser and string-encoding helpers exposed as <c>internal static</c> on
/// <see cref="ImapServerService"/> so tests can exercise them without standing up a listener.
/// </summary>
public static class ImapServerServiceStaticParsersTests
{
    public sealed class MergeRanges
    {
        [Fact]
        public void EmptyInputReturnsEmpty()
        {
            // The empty collection expression becomes an empty list, which takes MergeRanges'
            // early return for zero or one range.
            Assert.Empty(ImapServerService.MergeRanges([]));
        }

        [Fact]
        public void SingleRangeUnchanged()
        {
            var input = new List<(long lo, long hi)> { (5, 8) };
            Assert.Equal(new[] { (5L, 8L) }, ImapServerService.MergeRanges(input));
        }

        [Fact]
        public void DisjointRangesSortedAscending()
        {
            // The merger must not crash on disjoint inputs and must order them.
            var input = new List<(long lo, long hi)> { (10, 10), (1, 3), (50, 51) };
            // Sorting by lower bound puts (1,3) first even though it was listed second.
            Assert.Equal(new[] { (1L, 3L), (10L, 10L), (50L, 51L) },
                ImapServerService.MergeRanges(input));
        }

        [Fact]
        public void OverlappingRangesAreMerged()
        {
            var input = new List<(long lo, long hi)> { (1, 5), (4, 9), (20, 21) };
            // (4,9) joins (1,5) because 4 − 1 ≤ 5; (20,21) starts past 9 + 1 and stays separate.
            Assert.Equal(new[] { (1L, 9L), (20L, 21L) }, ImapServerService.MergeRanges(input));
        }

        [Fact]
        public void AdjacentRangesAreMergedNotOneOff()
        {
            // `1:5` and `6:10` are adjacent (off-by-one) and must collapse into `1:10`.
            var input = new List<(long lo, long hi)> { (1, 5), (6, 10) };
            // 6 − 1 = 5 equals the previous upper bound, which satisfies the merge test.
            Assert.Equal(new[] { (1L, 10L) }, ImapServerService.MergeRanges(input));
        }
    }

    public sealed class ParseSequenceSet
    {
        [Fact]
        public void StarExpandsToMaxStar()
        {
            Assert.Equal(new[] { (250L, 250L) }, ImapServerService.ParseSequenceSet("*", 250));
        }

        [Fact]
        public void RangeStarExpandsTo()
        {
            // The right-hand * becomes maxStar, here 250.
            Assert.Equal(new[] { (100L, 250L) }, ImapServerService.ParseSequenceSet("100:*", 250));
        }

        [Fact]
        public void CommaSeparatedAndStarMixesFine()
        {
            // A mixed shape must not lose the comma-separated tail.
            var result = ImapServerService.ParseSequenceSet("1:2,5,*", 10);
            // Parts come back in input order and are not merged; the trailing * becomes (10,10).
            Assert.Equal(new[] { (1L, 2L), (5L, 5L), (10L, 10L) }, result);
        }

        [Fact]
        public void MalformedTokenIsDropped()
        {
            // "abc" does not parse as a single value, so it becomes -1 and is dropped.
            Assert.Empty(ImapServerService.ParseSequenceSet("abc", 250));
        }
    }

    public sealed class FormatAddressListEnvelope
    {
        [Fact]
        public void EmptyOrNullReturnsNil()
        {
            Assert.Equal("NIL", InvokeEnvelope(null));
            Assert.Equal("NIL", InvokeEnvelope(""));
            // Whitespace-only input is treated like blank input.
            Assert.Equal("NIL", InvokeEnvelope("   "));
        }

        [Fact]
        public void InvalidInputReturnsNil()
        {
            // The input has no domain, and the parser options require one, so TryParse fails.
            Assert.Equal("NIL", InvokeEnvelope("not-an-address"));
        }

        [Fact]
        public void MailboxWithDisplayNameProducesEnvelopeTuple()
        {
            // The rendered value is (("Alan Tester" NIL "alan" "evribex.example")); the assertions
            // check only its pieces.
            var rendered = InvokeEnvelope("Alan Tester <alan@evribex.example>");
            Assert.Contains("Alan Tester", rendered);
            Assert.Contains("alan", rendered);
            Assert.Contains("evribex.example", rendered);
        }
    }

    public sealed class TokenizeImapArgs
    {
        [Fact]
        public void BareAtomsSplitOnWhitespace()
        {
            Assert.Equal(["FROM", "alice@example.com"], ImapServerService.TokenizeImapArgs("FROM alice@example.com"));
        }

        [Fact]
        public void QuotedTokenStaysAtomic()
        {
            Assert.Equal(
                ["SUBJECT", "Project status"],
                ImapServerService.TokenizeImapArgs("SUBJECT \"Project status\""));
        }

        [Fact]
        public void EmbeddedEscapedQuoteIsPreserved()
        {
            // RFC 3501 §4.3 quoted strings allow backslash-escaped quotes inside them,
            // so the tokenizer must not split on the inner quote.
            Assert.Equal(
                ["SUBJECT", "She said \"hi\""],
                ImapServerService.TokenizeImapArgs("SUBJECT \"She said \\\"hi\\\"\""));
        }

        [Fact]
        public void MixedQuotedAndBareAtomParse()
        {
            Assert.Equal(
                ["UNSEEN", "1:*"],
                ImapServerService.TokenizeImapArgs("UNSEEN 1:*"));
        }

        [Fact]
        public void LeadingAndTrailingWhitespaceWouldYieldNoEmptyTokens()
        {
            // Whitespace is skipped before each token and at the end, so no empty token is
            // produced.
            Assert.Equal(["A"], ImapServerService.TokenizeImapArgs("  A  "));
        }
    }

    private static string InvokeEnvelope(string? raw)
    {
        // The method is looked up by name, so renaming it makes the NotNull assertion fail at run
        // time rather than breaking the build.
        var method = typeof(ImapServerService).GetMethod(
            "FormatAddressListEnvelope",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        Assert.NotNull(method);
        return (string)method!.Invoke(null, [raw])!;
    }

    public sealed class EscapeQuoted
    {
        [Theory]
        [InlineData("")]
        [InlineData(null)]
        public void EmptyAndNullReturnEmpty(string? input)
        {
            Assert.Equal(string.Empty, ImapServerService.EscapeQuoted(input));
        }

        [Fact]
        public void PlainLatin1PassesThrough()
        {
            Assert.Equal("Project status 100% complete", ImapServerService.EscapeQuoted("Project status 100% complete"));
        }

        [Fact]
        public void DoubleQuotesAreBackslashEscaped()
        {
            // RFC 3501 §4.3 quoted form needs the embedded `"` to round-trip safely.
            Assert.Equal("Review \\\"Quarterly\\\"", ImapServerService.EscapeQuoted("Review \"Quarterly\""));
        }

        [Fact]
        public void EmbeddedBackslashIsDoubled()
        {
            Assert.Equal("path\\\\to\\\\file", ImapServerService.EscapeQuoted("path\\to\\file"));
        }

        [Fact]
        public void ControlCharactersBecomeSpace()
        {
            // Unescaped CR/LF inside an IMAP quoted string would damage framing; replacing
            // with space keeps the line otherwise readable. Tabs pass through unchanged.
            Assert.Equal("hello world", ImapServerService.EscapeQuoted("hello\rworld"));
            Assert.Equal("hello world", ImapServerService.EscapeQuoted("hello\nworld"));
            Assert.Equal("hello\tworld", ImapServerService.EscapeQuoted("hello\tworld"));
        }
    }

    public sealed class ImapCountSearchTokens
    {
        [Fact]
        public void cs1_BareAtomsCounted()
        {
            // NEW counts as an atom even though ExecuteImapSearchAsync has no case for it; the
            // counter does not check key names.
            Assert.Equal(5, ImapServerService.CountImapSearchTokens("ALL UNSEEN FLAGGED DELETED NEW"));
        }

        [Fact]
        public void cs2_NestedParensCounted()
        {
            // The count is "(" FROM alice "(" TO bob, which is 6; closing parentheses are not
            // counted.
            Assert.Equal(6, ImapServerService.CountImapSearchTokens("(FROM alice) (TO bob)"));
            // OR counts 1, and each parenthesised operand counts 1 whatever it contains.
            Assert.Equal(3, ImapServerService.CountImapSearchTokens("OR (FROM a) (TO b)"));
        }

        [Fact]
        public void cs3_QuotedStringsCountAsOneToken()
        {
            // SUBJECT, FROM and test are counted; the quoted argument adds nothing.
            Assert.Equal(3, ImapServerService.CountImapSearchTokens("SUBJECT \"foo bar baz\" FROM test"));
        }

        [Fact]
        public void cs4_InvalidArgumentCheck()
        {
            // null! suppresses the nullable warning so that the method's own null check can be
            // exercised.
            Assert.Throws<InvalidOperationException>(() => ImapServerService.CountImapSearchTokens(null!));
        }
    }
}
