/*
 * Exercises SieveEngine through vacation replies and redirects: each test builds a script, either
 * compiled from a vacation schedule and forwarding rule by VisualRuleCompiler or written as raw
 * Sieve text, then evaluates it against a message context built by the Message helper. The tests
 * check the reply the engine produces, whether it suppresses replies to automatic senders, whether
 * the vacation window is read against the context's evaluation time, and how redirect targets are
 * deduplicated and capped.
 */
using Evribex.Sieve;
using Evribex.Sieve.Models;
using Xunit;

namespace Evribex.Tests.Sieve;

/// <summary>Vacation replies and redirects: who gets an answer, and how far a script may forward.</summary>
public class SieveReplyAndRedirectTests
{
    /// <summary>
    /// Fills in a fixed recipient and, when no headers are given, a case-insensitive header map
    /// holding only Subject; passing headers replaces that map, so Subject is then absent.
    /// </summary>
    private static SieveMessageContext Message(string envelopeFrom, Dictionary<string, IReadOnlyList<string>>? headers = null) => new()
    {
        EnvelopeFrom = envelopeFrom,
        EnvelopeTo = "alice@evribex.test",
        Headers = headers ?? new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Subject"] = ["Hello"],
        },
    };

    [Fact]
    public void Vacation_schedule_answers_the_sender_once_and_skips_automatic_mail()
    {
        // An empty rule list leaves the vacation schedule and the forward as the script's only
        // actions.
        var script = VisualRuleCompiler.Compile([],
            new VacationSchedule(true, "Away", "Back on Monday.", DaysBetweenReplies: 365),
            new ForwardingRule("bob@elsewhere.example", KeepLocalCopy: true));
        var engine = new SieveEngine();

        var answered = engine.Evaluate(script, Message("carol@partner.example"));

        // The schedule asked for 365 days between replies, but the expected action carries 90.
        Assert.Equal(new SieveVacationAction("carol@partner.example", "Away", "Back on Monday.", 90), answered.VacationReply);
        Assert.True(answered.ScriptHasVacation);
        // The forward keeps a local copy.
        Assert.Equal(["bob@elsewhere.example"], answered.RedirectAddresses);
        Assert.True(answered.KeepInInbox);

        var automatic = engine.Evaluate(script, Message("carol@partner.example",
            new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase) { ["Auto-Submitted"] = ["auto-replied"] }));
        Assert.Null(automatic.VacationReply);
        // The reply is withheld because the message carries an Auto-Submitted header, and the
        // reason is recorded in the execution trace.
        Assert.Contains("vacation-suppressed: Auto-Submitted header", automatic.ExecutionTrace);

        // A MAILER-DAEMON envelope sender gets no reply even though the message has no
        // Auto-Submitted header.
        Assert.Null(engine.Evaluate(script, Message("MAILER-DAEMON@partner.example")).VacationReply);
    }

    [Fact]
    public void Vacation_window_is_tested_against_the_evaluation_time()
    {
        var script = VisualRuleCompiler.Compile([],
            new VacationSchedule(true, "Away", "Out.",
                StartsAtUtc: new DateTimeOffset(2030, 7, 1, 0, 0, 0, TimeSpan.Zero),
                ExpiresAtUtc: new DateTimeOffset(2030, 7, 14, 23, 59, 0, TimeSpan.FromHours(2))));
        var engine = new SieveEngine();
        // The record copy replaces only EvaluationTimeUtc, so the window is tested against that
        // value and not the wall clock.
        SieveMessageContext At(DateTimeOffset when) => Message("carol@partner.example") with { EvaluationTimeUtc = when };

        // This is 23:00 UTC on 30 June, one hour before the window opens at 00:00 UTC on 1 July.
        Assert.Null(engine.Evaluate(script, At(new DateTimeOffset(2030, 6, 30, 23, 0, 0, TimeSpan.Zero))).VacationReply);
        // The expiry of 23:59 at +02:00 is 21:59 UTC, so the end of the window is inclusive.
        Assert.NotNull(engine.Evaluate(script, At(new DateTimeOffset(2030, 7, 14, 21, 59, 0, TimeSpan.Zero))).VacationReply);
        // The expiry was given at +02:00, so 22:00 UTC is already past it.
        Assert.Null(engine.Evaluate(script, At(new DateTimeOffset(2030, 7, 14, 22, 0, 0, TimeSpan.Zero))).VacationReply);
    }

    [Fact]
    public void Redirects_stop_at_four_distinct_addresses()
    {
        const string script = """
            redirect "a@x.example";
            redirect "A@X.example";
            redirect "b@x.example";
            redirect "c@x.example";
            redirect "d@x.example";
            redirect "e@x.example";
            """;

        var result = new SieveEngine().Evaluate(script, Message("carol@partner.example"));

        Assert.Equal(["a@x.example", "b@x.example", "c@x.example", "d@x.example"], result.RedirectAddresses);
        Assert.True(result.RedirectLimitExceeded);
        // The redirects cancel the implicit keep, because this script has no keep action.
        Assert.False(result.KeepInInbox);
        // CollectRedirectTargets also drops the case-variant duplicate, but it applies no limit,
        // so all five distinct addresses are listed.
        Assert.Equal(["a@x.example", "b@x.example", "c@x.example", "d@x.example", "e@x.example"],
            SieveEngine.CollectRedirectTargets(script));
    }
}
