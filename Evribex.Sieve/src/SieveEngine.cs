/*
 * Interprets Sieve mail-filtering scripts in two phases. A hand-written lexer turns source text
 * into tokens, and a recursive-descent parser builds an immutable tree of statement and test
 * records, throwing SieveSyntaxException when the script breaks its length, token, nesting or
 * statement limits. Execution walks that tree against a SieveMessageContext and gathers keep,
 * discard, reject, folder, redirect, flag and vacation decisions in one EvalState per run, which
 * is then copied into a SieveEvaluationResult. Tests short-circuit, and string comparisons draw on
 * a shared work budget whose exhaustion turns the current leaf test false. The ai test is the only
 * truly asynchronous path; the synchronous Evaluate runs the same async code with no resolver.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Domain;

namespace Evribex.Sieve;

/// <summary>
/// The RFC 5228 Sieve interpreter (spec §8.3 Interoperability Layer).
/// Provider-agnostic: execution is fully deterministic, and the only
/// optional dependency is <see cref="ISieveAiResolver"/> for the IA
/// extension tests, which fail closed (regla 16) when unavailable.
/// </summary>
public sealed class SieveEngine
{
    /// <summary>Maximum number of <c>redirect</c> statements applied per execution (resource control, regla 6).</summary>
    public const int MaxRedirectsPerExecution = 4;

    /// <summary>
    /// Global wildcard-work budget for one execution. Every pattern character and
    /// every candidate character examined by <c>:matches</c> consumes it; when it
    /// runs out the test evaluates to false. This bounds the cost of adversarial
    /// scripts + messages independently of the byte-size limits (which stay looser
    /// to remain compatible with real-world scripts).
    /// </summary>
    public const long MatchWorkBudget = 20_000_000;

    /// <summary>
    /// Thrown internally when the "matches" work budget is exhausted; caught at the
    /// single test-evaluation site so the test (and script) safely fails.
    /// </summary>
    private sealed class MatchBudgetExceededException : Exception;

    // Maximum statements produced/executed per script (bounds memory and time).
    private const int MaxAstStatements = 500;

    // Maximum script size in characters (memory/defensive limit).
    private const int MaxScriptChars = 262_144;

    // Maximum tokens in a program (bounds memory and lexing time).
    private const int MaxTokens = 8192;

    // Maximum nesting depth for blocks and tests (bounds memory and stack depth).
    private const int MaxParserDepth = 32;

    /// <summary>
    /// Parses a Sieve script into an AST, enforcing the Evribex HostRequest
    /// non-conformities (no unknown extensions, aligned with Sieve-server.md §9.2).
    /// </summary>
    /// <exception cref="SieveSyntaxException">Syntax or conformity error.</exception>
    public static SieveScriptAst Parse(string sieveSource)
    {
        // The null and length checks run before tokenizing, so an oversized script is rejected
        // without building any tokens: 262,144 characters pass and 262,145 throw.
        ArgumentNullException.ThrowIfNull(sieveSource);
        if (sieveSource.Length > MaxScriptChars)
        {
            throw new SieveSyntaxException(
                $"Sieve script exceeds maximum allowed length of {MaxScriptChars} characters.");
        }

        // Tokenizing finishes over the whole source before parsing starts. The parser relies on
        // the trailing Eof token that Tokenize always appends to know where the script ends.
        var tokens = Tokenize(sieveSource);
        var parser = new Parser(tokens);
        return parser.ParseScript();
    }

    /// <summary>
    /// Validates a script without error exceptions: returns <c>ok</c> and, if it fails,
    /// the error description (used by Scripts/validate).
    /// </summary>
    public static (bool Ok, string? Error) Validate(string sieveSource)
    {
        // Only SieveSyntaxException becomes an (false, message) result. The ArgumentNullException
        // that Parse throws for a null source still propagates to the caller.
        try
        {
            Parse(sieveSource);
            return (true, null);
        }
        catch (SieveSyntaxException ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Indicates whether the script uses the IA extension (bounds the AI cost).</summary>
    public static bool UsesAi(string sieveSource)
    {
        // The script is parsed again on every call. UsesAi is true only when at least one ai test
        // was fully validated by the parser.
        try
        {
            return Parse(sieveSource).UsesAi;
        }
        catch (SieveSyntaxException)
        {
            return false; // A script that does not parse does not use AI.
        }
    }

    /// <summary>
    /// Target addresses of every <c>redirect</c> statement defined anywhere in the script
    /// (spec regla 20: declared auto-forwarding is not a spoofed <c>To</c> header and is
    /// exempt from outbound anti-loop headers).
    /// </summary>
    public static IReadOnlyList<string> CollectRedirectTargets(string sieveSource)
    {
        // Targets keep their first-seen order and spelling. An address that differs from an
        // earlier one only in letter case is dropped, so the list holds each target once.
        var result = new List<string>();

        // Walk visits every if, elsif and else body whatever their conditions, so a redirect in a
        // branch that could never run is still listed. The per-execution redirect limit plays no
        // part here.
        void Walk(IReadOnlyList<SieveStatement> statements)
        {
            foreach (var statement in statements)
            {
                // Only redirect and if statements matter here. Every other statement has no nested
                // body and no target, so it falls through the switch unchanged.
                switch (statement)
                {
                    case RedirectStmt r:
                        if (!result.Contains(r.Address, StringComparer.OrdinalIgnoreCase))
                        {
                            result.Add(r.Address);
                        }

                        break;
                    case IfStmt ifs:
                        foreach (var branch in ifs.Branches)
                        {
                            Walk(branch.Body);
                        }

                        if (ifs.ElseBody is not null)
                        {
                            Walk(ifs.ElseBody);
                        }

                        break;
                }
            }
        }

        // Parse errors surface here as SieveSyntaxException; unlike Validate and UsesAi, this
        // method does not catch them.
        Walk(Parse(sieveSource).Statements);
        return result;
    }

    /// <summary>
    /// Executes a script synchronously (no <c>ai</c> test: such a test would invoke
    /// a provider, so it is only evaluated in <see cref="EvaluateAsync(SieveScriptAst, SieveMessageContext, ISieveAiResolver?, CancellationToken)"/>).
    /// </summary>
    public SieveEvaluationResult Evaluate(string sieveSource, SieveMessageContext context)
        => Evaluate(Parse(sieveSource), context);

    /// <summary>Executes a parsed script synchronously (no <c>ai</c> test: those fail closed).</summary>
    public SieveEvaluationResult Evaluate(SieveScriptAst ast, SieveMessageContext context)
    {
        // With a null resolver, every ai test evaluates false without awaiting anything, so the
        // ValueTask normally completes at once and its Result is read directly. If it faulted
        // instead, AsTask().GetAwaiter().GetResult() rethrows the original exception rather than
        // an AggregateException.
        var pending = EvaluateAsync(ast, context, null, CancellationToken.None);
        return pending.IsCompletedSuccessfully
            ? pending.Result
            : pending.AsTask().GetAwaiter().GetResult();
    }

    /// <summary>Executes a script by source, awaiting the IA extension through <paramref name="ai"/>.</summary>
    public ValueTask<SieveEvaluationResult> EvaluateAsync(
        string sieveSource,
        SieveMessageContext context,
        ISieveAiResolver? ai,
        CancellationToken ct = default)
        => EvaluateAsync(Parse(sieveSource), context, ai, ct);

    /// <summary>Executes a parsed script, awaiting the IA extension through <paramref name="ai"/>.</summary>
    public async ValueTask<SieveEvaluationResult> EvaluateAsync(
        SieveScriptAst ast,
        SieveMessageContext context,
        ISieveAiResolver? ai,
        CancellationToken ct = default)
    {
        // A fresh EvalState per call means the match budget, step count, trace and all decisions
        // start from their defaults each time. Nothing carries over between runs.
        var state = new EvalState(context) { Ai = ai, Ct = ct };
        await ExecuteBlockAsync(ast.Statements, state).ConfigureAwait(false);

        // Discard and reject both override any keep. For example, `fileinto "X"; keep;` leaves
        // ImplicitKeep false but ExplicitKeep true, giving keep = true with TargetFolders ["X"].
        // With `keep; discard;` Discard ends true, so keep = false.
        var keep = !state.Discard
            && state.RejectReason is null
            && (state.ExplicitKeep || state.ImplicitKeep);

        // Lists and the keyword set are copied into arrays, so the result does not change if this
        // state object were touched again. Flags is an enum value and is copied by assignment.
        return new SieveEvaluationResult
        {
            KeepInInbox = keep,
            Discard = state.Discard,
            RejectReason = state.RejectReason,
            TargetFolders = state.TargetFolders.ToArray(),
            RedirectAddresses = state.RedirectAddresses.ToArray(),
            Flags = state.Flags,
            Keywords = state.Keywords.ToArray(),
            VacationReply = state.VacationReply,
            ScriptHasVacation = ast.HasVacation,
            ExecutionTrace = state.Trace,
            RedirectLimitExceeded = state.RedirectLimitExceeded
        };
    }

    // ===================================================================
    // Execution
    // ===================================================================

    private sealed class EvalState
    {
        /// <summary>
        /// The mutable decision record for one run. Delivery starts out as an implicit keep, and
        /// the wildcard budget starts full at MatchWorkBudget.
        /// </summary>
        public EvalState(SieveMessageContext context)
        {
            Context = context;
            ImplicitKeep = true;
            MatchBudget = MatchWorkBudget;
        }

        public SieveMessageContext Context { get; }
        public bool ImplicitKeep { get; set; }
        public bool ExplicitKeep { get; set; }
        public bool Discard { get; set; }
        public bool Stopped { get; set; }
        public string? RejectReason { get; set; }
        public List<string> TargetFolders { get; } = [];
        public List<string> RedirectAddresses { get; } = [];
        /// <summary>
        /// Counts every statement reached across all nested blocks, including require and the if
        /// statement that owns a block, against MaxAstStatements.
        /// </summary>
        public int ExecutedSteps { get; set; }

        /// <summary>
        /// Remaining wildcard-work budget for <c>:matches</c>; replenished per
        /// execution. Bounds CPU even for scripts that fit inside the byte limits.
        /// </summary>
        public long MatchBudget { get; set; }
        /// <summary>
        /// New messages start with Recent set. Only setflag can clear it, because Set mode resets
        /// the flags to None before adding the listed ones.
        /// </summary>
        public MessageFlags Flags { get; set; } = MessageFlags.Recent;
        public HashSet<string> Keywords { get; } = new(StringComparer.OrdinalIgnoreCase);
        public SieveVacationAction? VacationReply { get; set; }
        public List<string> Trace { get; } = [];
        public bool RedirectLimitExceeded { get; set; }
        public ISieveAiResolver? Ai { get; init; }
        public CancellationToken Ct { get; init; }
    }

    /// <summary>
    /// Runs statements in order, sharing one EvalState with every nested block. Stopped is checked
    /// before each statement, so a stop or reject deep inside an if also ends the enclosing blocks
    /// at their next iteration.
    /// </summary>
    private static async ValueTask ExecuteBlockAsync(IReadOnlyList<SieveStatement> statements, EvalState state)
    {
        foreach (var statement in statements)
        {
            if (state.Stopped)
            {
                return;
            }

            // Reaching the cap behaves like stop. Decisions already taken stay in the result, and
            // the trace records why execution ended.
            if (++state.ExecutedSteps > MaxAstStatements)
            {
                state.Trace.Add("step-limit-reached");
                state.Stopped = true;
                return;
            }

            switch (statement)
            {
                case RequireStmt:
                    continue; // Capabilities validated at parse time.

                // An explicit keep clears an earlier discard but leaves ImplicitKeep untouched, so
                // `discard; keep;` ends as keep. A discard after keep wins again, because the
                // statements are applied in order.
                case KeepStmt:
                    state.ExplicitKeep = true;
                    state.Discard = false;
                    state.Trace.Add("keep");
                    continue;

                // Discard cancels the implicit keep only. Folders and redirect addresses collected
                // earlier stay in the result.
                case DiscardStmt:
                    state.Discard = true;
                    state.ImplicitKeep = false;
                    state.Trace.Add("discard");
                    continue;

                case StopStmt:
                    state.Trace.Add("stop");
                    state.Stopped = true;
                    // Returning leaves only this block. Enclosing ExecuteBlockAsync loops see
                    // Stopped on their next statement and return too.
                    return;

                case RejectStmt r:
                    // A non-null RejectReason forces KeepInInbox to false in EvaluateAsync even
                    // after an explicit keep. The parser maps both reject and ereject to this
                    // record.
                    state.RejectReason = r.Reason;
                    state.ImplicitKeep = false;
                    state.Stopped = true;
                    state.Trace.Add($"reject: {r.Reason}");
                    return;

                case FileIntoStmt fi:
                    // Folder deduplication uses the list's default, case-sensitive comparison, so
                    // "Work" and "work" are both kept. The trace still records every fileinto,
                    // duplicates included.
                    if (!state.TargetFolders.Contains(fi.Folder))
                    {
                        state.TargetFolders.Add(fi.Folder);
                    }

                    if (!fi.IsCopy)
                    {
                        state.ImplicitKeep = false; // :copy preserves the implicit keep.
                    }

                    state.Trace.Add(fi.IsCopy ? $"fileinto :copy \"{fi.Folder}\"" : $"fileinto \"{fi.Folder}\"");
                    continue;

                case RedirectStmt rd:
                    // An address that repeats an earlier one, ignoring case, is not stored again
                    // and does not count toward the limit. It still cancels the implicit keep
                    // unless :copy is given.
                    if (!state.RedirectAddresses.Contains(rd.Address, StringComparer.OrdinalIgnoreCase))
                    {
                        // With four distinct addresses already stored, a fifth distinct one sets
                        // RedirectLimitExceeded and is skipped entirely. Because of the continue,
                        // it also leaves the implicit keep as it was.
                        if (state.RedirectAddresses.Count >= MaxRedirectsPerExecution)
                        {
                            // Resource control (regla 6): first N addresses, not all.
                            state.RedirectLimitExceeded = true;
                            state.Trace.Add($"redirect-limit-reached: \"{rd.Address}\" ignored");
                            continue;
                        }

                        state.RedirectAddresses.Add(rd.Address);
                    }

                    if (!rd.IsCopy)
                    {
                        state.ImplicitKeep = false;
                    }

                    state.Trace.Add(rd.IsCopy ? $"redirect :copy \"{rd.Address}\"" : $"redirect \"{rd.Address}\"");
                    continue;

                case FlagStmt fl:
                    ApplyFlags(fl, state);
                    continue;

                case VacationStmt vac:
                    TryScheduleVacation(vac, state);
                    continue;

                case IfStmt ifs:
                    // Branches are tested in order and only the first true one runs. Later
                    // conditions are never evaluated, so they consume no match budget and make no
                    // ai calls. The else body runs only when no condition held.
                    var matched = false;
                    foreach (var branch in ifs.Branches)
                    {
                        if (await EvaluateTestAsync(branch.Condition, state).ConfigureAwait(false))
                        {
                            matched = true;
                            await ExecuteBlockAsync(branch.Body, state).ConfigureAwait(false);
                            break;
                        }
                    }

                    if (!matched && ifs.ElseBody is not null)
                    {
                        await ExecuteBlockAsync(ifs.ElseBody, state).ConfigureAwait(false);
                    }

                    continue;
            }
        }
    }

    private static void ApplyFlags(FlagStmt flg, EvalState state)
    {
        // setflag first clears system flags and keywords, then applies the list like addflag. For
        // example, setflag "\\Seen Junk" leaves Flags = Seen and Keywords = {Junk}, and Recent is
        // gone.
        if (flg.Mode == FlagOpMode.Set)
        {
            state.Flags = MessageFlags.None;
            state.Keywords.Clear();
        }

        foreach (var entry in flg.Flags)
        {
            // One list entry may carry several flags separated by spaces. Only the space character
            // splits them, and empty pieces are dropped.
            foreach (var token in entry.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // The Sieve string "\\Seen" reaches this point as a single backslash followed by
                // Seen, because the lexer unescapes the doubled backslash. Matching is
                // case-insensitive through ToLowerInvariant.
                var sys = token.ToLowerInvariant() switch
                {
                    "\\seen" => MessageFlags.Seen,
                    "\\answered" => MessageFlags.Answered,
                    "\\flagged" => MessageFlags.Flagged,
                    "\\deleted" => MessageFlags.Deleted,
                    "\\draft" => MessageFlags.Draft,
                    _ => MessageFlags.None
                };

                // Any token that is not one of the five system flags is treated as a keyword. The
                // keyword set ignores case, so "Junk" and "junk" are a single entry.
                if (sys != MessageFlags.None)
                {
                    if (flg.Mode == FlagOpMode.Remove)
                    {
                        state.Flags &= ~sys;
                    }
                    else
                    {
                        state.Flags |= sys;
                    }
                }
                else if (flg.Mode == FlagOpMode.Remove)
                {
                    state.Keywords.Remove(token);
                }
                else
                {
                    state.Keywords.Add(token);
                }
            }
        }

        // The trace shows the original list entries, not the split tokens, prefixed by the
        // lower-cased mode, for example "removeflag [...]".
        state.Trace.Add($"{flg.Mode.ToString().ToLowerInvariant()}flag [{string.Join(", ", flg.Flags)}]");
    }

    /// <summary>
    /// Loop-safety for <c>vacation</c> (spec §3.2.9): we do not respond when the sender
    /// is a mailer-daemon/noreply, when the message declares itself automatic,
    /// has a bulk/list precedence, comes from a mailing list, or would be a
    /// reply to the sender itself. At most one reply per run (per recipient).
    /// </summary>
    private static void TryScheduleVacation(VacationStmt vac, EvalState state)
    {
        // Only the first vacation that passes every check produces a reply. A suppressed one
        // leaves VacationReply null, so a later vacation statement runs the same checks again.
        if (state.VacationReply is not null)
        {
            return;
        }

        var ctx = state.Context;
        // Sender checks use the trimmed envelope sender. An empty or null-path sender, the
        // recipient itself, a mailer-daemon or postmaster prefix, or "noreply"/"no-reply" anywhere
        // in the address (for example a local part such as news-noreply) suppresses the reply.
        var from = ctx.EnvelopeFrom.Trim();

        if (string.IsNullOrEmpty(from) || from == "<>"
            || from.Equals(ctx.EnvelopeTo, StringComparison.OrdinalIgnoreCase)
            || from.StartsWith("mailer-daemon@", StringComparison.OrdinalIgnoreCase)
            || from.StartsWith("postmaster@", StringComparison.OrdinalIgnoreCase)
            || from.Contains("noreply", StringComparison.OrdinalIgnoreCase)
            || from.Contains("no-reply", StringComparison.OrdinalIgnoreCase))
        {
            state.Trace.Add("vacation-suppressed: loop-safe sender");
            return;
        }

        // Any Auto-Submitted value other than "no", compared ignoring case and surrounding spaces,
        // suppresses the reply. A message without the header passes this check.
        foreach (var v in ctx.GetHeaderValues("Auto-Submitted"))
        {
            if (!v.Trim().Equals("no", StringComparison.OrdinalIgnoreCase))
            {
                state.Trace.Add("vacation-suppressed: Auto-Submitted header");
                return;
            }
        }

        foreach (var v in ctx.GetHeaderValues("Precedence"))
        {
            var p = v.Trim().ToLowerInvariant();
            if (p is "bulk" or "list" or "junk")
            {
                state.Trace.Add("vacation-suppressed: Precedence header");
                return;
            }
        }

        // The mere presence of List-Id or List-Unsubscribe is enough, whatever its value.
        if (ctx.GetHeaderValues("List-Id").Count > 0
            || ctx.GetHeaderValues("List-Unsubscribe").Count > 0)
        {
            state.Trace.Add("vacation-suppressed: mailing-list header");
            return;
        }

        // The reply goes to the envelope sender. A blank :subject falls back to a fixed default,
        // and the interval is clamped, so :days 0 becomes 1 and :days 365 becomes 90.
        state.VacationReply = new SieveVacationAction(
            RecipientAddress: from,
            Subject: string.IsNullOrWhiteSpace(vac.Subject) ? "Auto: Out of Office" : vac.Subject,
            Body: vac.Reason,
            DaysBetweenReplies: Math.Clamp(vac.Days, 1, 90));
        state.Trace.Add($"vacation -> {from}");
    }

    /// <summary>
    /// Combinators recurse and short-circuit here, and ai tests are awaited. All other tests go
    /// through the synchronous EvaluateTest inside the budget guard.
    /// </summary>
    private static async ValueTask<bool> EvaluateTestAsync(SieveTest test, EvalState state)
    {
        switch (test)
        {
            case NotTest n:
                return !await EvaluateTestAsync(n.Inner, state).ConfigureAwait(false);
            case AllOfTest a:
                {
                    // allof stops at the first false test, so later tests in the list cost no
                    // budget and make no ai calls.
                    foreach (var t in a.Tests)
                    {
                        if (!await EvaluateTestAsync(t, state).ConfigureAwait(false))
                        {
                            return false;
                        }
                    }

                    return true;
                }
            case AnyOfTest o:
                {
                    // anyof stops at the first true test. An empty list cannot occur, because
                    // ParseTestList always reads at least one test.
                    foreach (var t in o.Tests)
                    {
                        if (await EvaluateTestAsync(t, state).ConfigureAwait(false))
                        {
                            return true;
                        }
                    }

                    return false;
                }
            case AiTest a:
                // ai tests do not draw on the match budget. Exceptions from the resolver,
                // including cancellation through Ct, are not caught and propagate out of
                // EvaluateAsync.
                return await EvaluateAiAsync(a.Query, state).ConfigureAwait(false);
            default:
                {
                    // Graceful degradation: an exhausted match budget makes the test false.
                    try
                    {
                        // The budget exception is caught per leaf test, so inside allof or anyof
                        // only that leaf becomes false while evaluation of its siblings continues.
                        // Once the budget is negative, every later test that charges it throws at
                        // once. bool, exists and size tests never charge and keep working.
                        return EvaluateTest(test, state);
                    }
                    catch (MatchBudgetExceededException)
                    {
                        state.Trace.Add($"match-budget-exceeded: {test.GetType().Name} treated as false");
                        return false;
                    }
                }
        }
    }

    /// <summary>Charges the length of <paramref name="candidate"/> against the global work budget.</summary>
    private static void ChargeCandidate(string candidate, EvalState state)
    {
        // Charges each candidate once, before any key is tried. A budget of exactly zero is still
        // allowed; only a negative value throws.
        state.MatchBudget -= candidate.Length;
        if (state.MatchBudget < 0)
        {
            throw new MatchBudgetExceededException();
        }
    }

    private static async ValueTask<bool> EvaluateAiAsync(SieveAiQuery query, EvalState state)
    {
        // Without a resolver the test is false, as the synchronous Evaluate path always is.
        if (state.Ai is null)
        {
            state.Trace.Add("ai-unavailable: no resolver, treated as false");
            return false;
        }

        state.Trace.Add("ai-consulted");
        var decision = await state.Ai.AskAsync(query, state.Context, state.Ct).ConfigureAwait(false);
        // The answer text is for the trace only: "unavailable" when the resolver did not answer,
        // the label for category queries, and yes or no otherwise. The match itself is decided by
        // query.Match.
        var answer = !decision.Answered ? "unavailable" : query.IsCategory ? decision.Label : decision.Yes ? "yes" : "no";
        state.Trace.Add($"{query.Describe()} -> {answer} (conf={decision.Confidence})");
        return query.Match(decision).Hit;
    }

    private static bool EvaluateTest(SieveTest test, EvalState state)
    {
        var ctx = state.Context;
        switch (test)
        {
            case BoolTest b:
                return b.Value;

            case ExistsTest e:
                // Every listed header must be present; a name with no values counts as missing. No
                // budget is charged here.
                return e.HeaderNames.All(h => ctx.GetHeaderValues(h).Count > 0);

            case SizeTest s:
                // Both comparisons are strict. With SizeBytes 100, both `size :over 100` and `size
                // :under 100` are false.
                return s.IsOver ? ctx.SizeBytes > s.Bytes : ctx.SizeBytes < s.Bytes;

            case HeaderTest h:
                // True on the first header name, value and key combination that matches. Each
                // value is charged once here, and MatchValue charges again for every key it tries.
                foreach (var name in h.HeaderNames)
                {
                    foreach (var value in ctx.GetHeaderValues(name))
                    {
                        ChargeCandidate(value, state);
                        foreach (var key in h.Keys)
                        {
                            if (MatchValue(value, key, h.MatchType, h.RelationalOp, state))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;

            case BodyTest b:
                // The body is charged once in full, and then each key is tried in turn until one
                // matches. Relational :value is not available for body tests, so null is passed.
                ChargeCandidate(ctx.BodyText, state);
                return b.Keys.Any(key => MatchValue(ctx.BodyText, key, b.MatchType, null, state));

            case AddressOrEnvelopeTest a:
                var raw = new List<string>();
                foreach (var field in a.Fields)
                {
                    // For envelope only the fields "from" and "to" (ignoring case) yield a value;
                    // other field names add nothing. For address, each header value contributes
                    // one address extracted by ExtractEmailAddress.
                    if (a.IsEnvelope)
                    {
                        if (field.Equals("from", StringComparison.OrdinalIgnoreCase))
                        {
                            raw.Add(ctx.EnvelopeFrom);
                        }
                        else if (field.Equals("to", StringComparison.OrdinalIgnoreCase))
                        {
                            raw.Add(ctx.EnvelopeTo);
                        }
                    }
                    else
                    {
                        foreach (var headerValue in ctx.GetHeaderValues(field))
                        {
                            raw.Add(ExtractEmailAddress(headerValue));
                        }
                    }
                }

                foreach (var item in raw)
                {
                    // The selected part is charged per address, so several addresses over several
                    // keys draw on the budget separately.
                    var part = ExtractAddressPart(item, a.AddressPart);
                    ChargeCandidate(part, state);
                    foreach (var key in a.Keys)
                    {
                        if (MatchValue(part, key, a.MatchType, null, state))
                        {
                            return true;
                        }
                    }
                }

                return false;

            case CurrentDateTest cd:
                // With :zone the evaluation time is shifted to that offset; otherwise it is used
                // in UTC. For example, at 23:30 UTC with :zone "+0100", "day" already gives the
                // following calendar day.
                var now = cd.ZoneOffsetMinutes is { } z
                    ? ctx.EvaluationTimeUtc.ToOffset(TimeSpan.FromMinutes(z))
                    : ctx.EvaluationTimeUtc.ToUniversalTime();
                // Date-part names are matched case-insensitively. Any unrecognised name yields the
                // full ISO timestamp converted back to UTC, so :zone has no effect on it. No
                // candidate charge happens here; only the key length is charged, inside
                // MatchValue.
                var part2 = cd.DatePart.ToLowerInvariant() switch
                {
                    "date" => now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    "year" => now.ToString("yyyy", CultureInfo.InvariantCulture),
                    "month" => now.ToString("MM", CultureInfo.InvariantCulture),
                    "day" => now.ToString("dd", CultureInfo.InvariantCulture),
                    _ => now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                };

                foreach (var key in cd.Keys)
                {
                    if (MatchValue(part2, key, cd.MatchType, cd.RelationalOp, state))
                    {
                        return true;
                    }
                }

                return false;

            default:
                // Combinators and ai tests are resolved in EvaluateTestAsync and never reach this
                // switch, so this branch is a fallback only.
                return false; // AiTest is handled out of band (asynchronously).
        }
    }

    /// <summary>
    /// Sieve wildcard with a global "matches" budget. An empty budget makes the
    /// test fail (false), keeping the Pre-Rule Engine deterministic and bounded in
    /// CPU against scripts crafted for ReDoS.
    /// </summary>
    private static bool MatchValue(
        string candidate,
        string pattern,
        MatchType matchType,
        string? relationalOp,
        EvalState state)
    {
        if (matchType == MatchType.Matches)
        {
            // The budget is copied to a local because a property cannot be passed by ref.
            // WildcardMatch returns false both on a real mismatch and on exhaustion, so the
            // negative-budget check after the call tells the two apart and throws.
            var budget = state.MatchBudget;
            var ok = WildcardMatch(candidate.AsSpan(), pattern.AsSpan(), ref budget);
            state.MatchBudget = budget;
            if (budget < 0)
            {
                throw new MatchBudgetExceededException();
            }

            return ok;
        }

        // Literal comparisons are charged against the same budget so that
        // exists/address/envelope/currentdate are bounded too.
        state.MatchBudget -= pattern.Length;
        if (state.MatchBudget < 0)
        {
            throw new MatchBudgetExceededException();
        }

        // Relational operators apply only with :value, and they compare strings ignoring case
        // rather than as numbers, so "10" is lt "9" because '1' sorts before '9'. An unknown
        // operator is false. :value without an operator falls through to equality.
        if (matchType == MatchType.Value && !string.IsNullOrEmpty(relationalOp))
        {
            var cmp = string.Compare(candidate, pattern, StringComparison.OrdinalIgnoreCase);
            return relationalOp switch
            {
                "gt" => cmp > 0,
                "ge" => cmp >= 0,
                "lt" => cmp < 0,
                "le" => cmp <= 0,
                "eq" => cmp == 0,
                "ne" => cmp != 0,
                _ => false
            };
        }

        // Contains is a case-insensitive substring test, so an empty key matches any candidate.
        // Is, and :value without an operator, use case-insensitive equality.
        return matchType == MatchType.Contains
            ? candidate.Contains(pattern, StringComparison.OrdinalIgnoreCase)
            : candidate.Equals(pattern, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Unbounded wildcard match (tests and legacy internal callers).</summary>
    internal static bool WildcardMatch(ReadOnlySpan<char> text, ReadOnlySpan<char> pattern)
    {
        // Starting from long.MaxValue, the budget never runs out in practice, so the result
        // depends on the pattern alone.
        long budget = long.MaxValue;
        return WildcardMatch(text, pattern, ref budget);
    }

    /// <summary>
    /// Deterministic "matches" wildcard with a decrementing budget (spec §8.3, regla 8
    /// resource control). Every pattern and candidate examined consumes the budget; once
    /// exhausted it returns false. <c>\*</c> and <c>\?</c> are literal.
    /// </summary>
    internal static bool WildcardMatch(ReadOnlySpan<char> text, ReadOnlySpan<char> pattern, ref long budget)
    {
        // Greedy two-pointer match that keeps one backtrack point, the most recent star. The
        // budget drops once per loop iteration, re-examinations after backtracking included, so
        // the cost is bounded even though the worst case is text length times pattern length.
        // Example: "a*c" against "abbc" matches 'a', records the star, fails 'c' against each 'b',
        // shifts the star's span each time, then matches the final 'c'.
        var ti = 0;
        var pi = 0;
        var starIndex = -1;
        var tiAtStar = 0;

        while (ti < text.Length)
        {
            if (--budget < 0)
            {
                return false;
            }

            // A backslash followed by another character matches that character literally, ignoring
            // case; this is how the lexer's preserved \* and \? arrive. A trailing lone backslash
            // fails this test and is then compared as an ordinary character by the next branch.
            if (pi < pattern.Length && pattern[pi] == '\\' && pi + 1 < pattern.Length)
            {
                // Character escaped as literal (it does not count as a wildcard).
                if (char.ToUpperInvariant(text[ti]) != char.ToUpperInvariant(pattern[pi + 1]))
                {
                    // Fall to the star/false branch below.
                }
                else
                {
                    ti++;
                    pi += 2;
                    continue;
                }
            }
            else if (pi < pattern.Length && pattern[pi] != '*'
                && (pattern[pi] == '?' || char.ToUpperInvariant(text[ti]) == char.ToUpperInvariant(pattern[pi])))
            {
                ti++;
                pi++;
                continue;
            }

            // A star first matches nothing: the pattern advances, the text stays, and the position
            // is remembered for backtracking.
            if (pi < pattern.Length && pattern[pi] == '*')
            {
                starIndex = pi++;
                tiAtStar = ti;
                continue;
            }

            // On a mismatch after a star, the star absorbs one more text character and matching
            // resumes just after the star.
            if (starIndex != -1)
            {
                pi = starIndex + 1;
                ti = ++tiAtStar;
                continue;
            }

            return false;
        }

        // Once the text is consumed, only trailing stars may remain. So "*" matches empty text,
        // "?" does not, and empty text consumes no budget at all.
        while (pi < pattern.Length && pattern[pi] == '*')
        {
            pi++;
        }

        return pi == pattern.Length;
    }

    private static string ExtractEmailAddress(string rawHeader)
    {
        // Only the first angle-bracket pair is used. A value of the form Name <local@domain>
        // yields the trimmed text between the brackets; without a closing bracket after '<', the
        // whole value is trimmed and stripped of surrounding double quotes.
        var lt = rawHeader.IndexOf('<');
        var gt = lt >= 0 ? rawHeader.IndexOf('>', lt + 1) : -1;
        return (lt >= 0 && gt > lt)
            ? rawHeader[(lt + 1)..gt].Trim()
            : rawHeader.Trim().Trim('"');
    }

    private static string ExtractAddressPart(string email, string part)
    {
        // The split uses the last '@', so everything before it is the local part. A value with no
        // '@' is returned whole for every part, and "all" or any unknown part also returns the
        // whole address.
        var at = email.LastIndexOf('@');
        if (at < 0)
        {
            return email;
        }

        return part switch
        {
            "localpart" => email[..at],
            "domain" => email[(at + 1)..],
            _ => email
        };
    }

    // ===================================================================
    // Lexer
    // ===================================================================

    private readonly record struct Token(TokKind Kind, string Text, long NumberValue, int Line);

    /// <summary>
    /// Token kinds produced by Tokenize. Text is lower-cased for Ident and Tag, and NumberValue is
    /// set only for Number tokens.
    /// </summary>
    private enum TokKind
    {
        Ident,
        Tag,
        String,
        Number,
        LBrace,
        RBrace,
        LParen,
        RParen,
        LBracket,
        RBracket,
        Comma,
        Semi,
        Eof
    }

    /// <summary>
    /// A single left-to-right scan over the source. Line counts newlines for error messages, and
    /// each branch leaves i on the first character it has not consumed.
    /// </summary>
    private static List<Token> Tokenize(string src)
    {
        var tokens = new List<Token>();
        var i = 0;
        var line = 1;

        while (i < src.Length)
        {
            var c = src[i];

            if (c == '\n')
            {
                line++;
                i++;
                continue;
            }

            // Newlines are handled first so the line count stays right; all other whitespace,
            // including carriage returns, is skipped.
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            // Comments: "#" to end of line and "/* ... */" (RFC 5228 §2.3).
            if (c == '#')
            {
                // A hash comment runs up to the newline but leaves it in place, so the newline
                // branch still counts the line.
                while (i < src.Length && src[i] != '\n')
                {
                    i++;
                }

                continue;
            }

            if (c == '/' && i + 1 < src.Length && src[i + 1] == '*')
            {
                i += 2;
                while (i + 1 < src.Length && (src[i] != '*' || src[i + 1] != '/'))
                {
                    if (src[i] == '\n')
                    {
                        line++;
                    }

                    i++;
                }

                if (i + 1 >= src.Length)
                {
                    throw new SieveSyntaxException($"Unterminated comment at line {line}.");
                }

                i += 2;
                continue;
            }

            // The limit is checked only before a significant token. Whitespace and comments never
            // count toward it.
            if (tokens.Count > MaxTokens)
            {
                throw new SieveSyntaxException(
                    $"Sieve script exceeded maximum allowed complexity ({MaxTokens} tokens) at line {line}.");
            }

            switch (c)
            {
                case '{':
                    tokens.Add(new Token(TokKind.LBrace, "{", 0, line));
                    i++;
                    continue;
                case '}':
                    tokens.Add(new Token(TokKind.RBrace, "}", 0, line));
                    i++;
                    continue;
                case '(':
                    tokens.Add(new Token(TokKind.LParen, "(", 0, line));
                    i++;
                    continue;
                case ')':
                    tokens.Add(new Token(TokKind.RParen, ")", 0, line));
                    i++;
                    continue;
                case '[':
                    tokens.Add(new Token(TokKind.LBracket, "[", 0, line));
                    i++;
                    continue;
                case ']':
                    tokens.Add(new Token(TokKind.RBracket, "]", 0, line));
                    i++;
                    continue;
                case ',':
                    tokens.Add(new Token(TokKind.Comma, ",", 0, line));
                    i++;
                    continue;
                case ';':
                    tokens.Add(new Token(TokKind.Semi, ";", 0, line));
                    i++;
                    continue;
            }

            // Quoted strings may span lines. A backslash escape drops the backslash and keeps the
            // next character, except before '*' or '?', where both are kept so WildcardMatch
            // treats them as literals. For example, the source text "a\\b" gives a\b, while "a\*b"
            // gives a\*b.
            if (c == '"')
            {
                i++;
                var sb = new StringBuilder();
                while (i < src.Length && src[i] != '"')
                {
                    if (src[i] == '\n')
                    {
                        line++;
                    }

                    if (src[i] == '\\' && i + 1 < src.Length)
                    {
                        // Sieve quoted-string escapes: \" and \\ (the Evribex
                        // backend now emits RFC-correct sieveQuotedString output).
                        // Wildcards \* and \? must already survive inside :matches
                        // patterns, so they are preserved verbatim.
                        var next = src[i + 1];
                        if (next is '*' or '?')
                        {
                            sb.Append('\\').Append(next);
                        }
                        else
                        {
                            sb.Append(next);
                        }

                        i += 2;
                    }
                    else
                    {
                        sb.Append(src[i]);
                        i++;
                    }
                }

                // Running off the end without a closing quote is an error that reports the line
                // where scanning ended.
                if (i >= src.Length)
                {
                    throw new SieveSyntaxException($"Unterminated string at line {line}.");
                }

                i++; // closing quote
                tokens.Add(new Token(TokKind.String, sb.ToString(), 0, line));
                continue;
            }

            // Tag parameters MUST NOT be separated from ':' (RFC 5228 §2.12).
            if (c == ':')
            {
                // Tags are letters, digits or underscores directly after the colon, lower-cased,
                // so ":Copy" becomes "copy". A bare colon is an error.
                var start = i + 1;
                i = start;
                while (i < src.Length && (char.IsLetterOrDigit(src[i]) || src[i] == '_'))
                {
                    i++;
                }

                if (i == start)
                {
                    throw new SieveSyntaxException($"Invalid tag ':' at line {line}.");
                }

                tokens.Add(new Token(TokKind.Tag, src[start..i].ToLowerInvariant(), 0, line));
                continue;
            }

            if (char.IsAsciiDigit(c))
            {
                var start = i;
                while (i < src.Length && char.IsAsciiDigit(src[i]))
                {
                    i++;
                }

                // NumberStyles.None accepts only the digits already scanned. A value above
                // long.MaxValue becomes a syntax error rather than an exception.
                if (!long.TryParse(src[start..i], NumberStyles.None, CultureInfo.InvariantCulture, out var num))
                {
                    throw new SieveSyntaxException($"Numeric literal overflow at line {line}.");
                }

                if (i < src.Length)
                {
                    // RFC 5228 quantifiers K/M/G apply to independent digit tokens.
                    try
                    {
                        // An optional K, M or G, in either case, multiplies by powers of 1024, so
                        // "100K" is 102,400 and "2M" is 2,097,152. The token Text keeps the source
                        // spelling with its suffix, while NumberValue holds the scaled value.
                        switch (char.ToUpperInvariant(src[i]))
                        {
                            case 'K':
                                num = checked(num * 1024L);
                                i++;
                                break;
                            case 'M':
                                num = checked(num * 1024L * 1024L);
                                i++;
                                break;
                            case 'G':
                                num = checked(num * 1024L * 1024L * 1024L);
                                i++;
                                break;
                        }
                    }
                    catch (OverflowException)
                    {
                        throw new SieveSyntaxException($"Quantifier numeric overflow at line {line}.");
                    }
                }

                tokens.Add(new Token(TokKind.Number, src[start..i], num, line));
                continue;
            }

            // Identifiers are lower-cased before they are stored, so commands and tests are
            // recognised whatever their case in the source.
            if (char.IsLetter(c) || c == '_')
            {
                var start = i;
                while (i < src.Length && (char.IsLetterOrDigit(src[i]) || src[i] == '_'))
                {
                    i++;
                }

                var ident = src[start..i];

                // RFC 5228 §8.2 multiline strings ("text:" then raw lines until a lone
                // "."). Dot-stuffing: a terminator line reading "." ends the string,
                // ".." unstuffs to "."; an unterminated "text:" runs to the end of
                // the script.
                if (ident.Equals("text", StringComparison.OrdinalIgnoreCase) && i < src.Length && src[i] == ':')
                {
                    // The rest of the "text:" line after the colon is skipped, and the string
                    // content starts on the following line.
                    i++;
                    while (i < src.Length && src[i] != '\n')
                    {
                        i++;
                    }

                    if (i < src.Length)
                    {
                        line++;
                        i++;
                    }

                    var sb = new StringBuilder();
                    while (i < src.Length)
                    {
                        var lineStart = i;
                        while (i < src.Length && src[i] != '\n')
                        {
                            i++;
                        }

                        // Each line loses trailing carriage returns. A line that is exactly "."
                        // ends the string, and a leading ".." loses one dot. The lines "Hi", "..x"
                        // and "." therefore give "Hi", a newline, then ".x".
                        var content = src[lineStart..i].TrimEnd('\r');
                        if (i < src.Length)
                        {
                            line++;
                            i++;
                        }

                        if (content == ".")
                        {
                            break;
                        }

                        sb.AppendLine(content.StartsWith("..", StringComparison.Ordinal) ? content[1..] : content);
                    }

                    // Lines are joined with AppendLine, and trailing CR and LF are trimmed from
                    // the whole string, so the value never ends with a newline.
                    tokens.Add(new Token(TokKind.String, sb.ToString().TrimEnd('\r', '\n'), 0, line));
                    continue;
                }

                tokens.Add(new Token(TokKind.Ident, ident.ToLowerInvariant(), 0, line));
                continue;
            }

            // Any other character outside strings and comments, such as '@' or '=', is rejected.
            throw new SieveSyntaxException($"Unexpected character '{c}' at line {line}.");
        }

        // The Eof sentinel lets Current be read without bounds checks. Parser methods only advance
        // past tokens whose kind they have already checked.
        tokens.Add(new Token(TokKind.Eof, string.Empty, 0, line));
        return tokens;
    }

    // ===================================================================
    // Parser (AST construction with syntactic validation)
    // ===================================================================

    // --- AST (public, regla 25) ---

    /// <summary>AST of a validated Sieve script (spec §10.2).</summary>
    public sealed record SieveScriptAst(IReadOnlyList<SieveStatement> Statements)
    {
        /// <summary>
        /// Capability names are stored lower-cased. UsesAi and HasVacation are set from what the
        /// parser saw anywhere in the script, whether or not that code would ever run.
        /// </summary>
        public IReadOnlyCollection<string> RequiredCapabilities { get; init; } = [];
        public bool UsesAi { get; init; }
        public bool HasVacation { get; init; }
    }

    /// <summary>Base statement of the Sieve AST.</summary>
    public abstract record SieveStatement;

    /// <summary>
    /// Kept in the tree so the statement order is preserved; execution skips it.
    /// </summary>
    private sealed record RequireStmt(IReadOnlyList<string> Capabilities) : SieveStatement;

    private sealed record KeepStmt : SieveStatement;

    private sealed record DiscardStmt : SieveStatement;

    private sealed record StopStmt : SieveStatement;

    /// <summary>
    /// Also produced for ereject.
    /// </summary>
    private sealed record RejectStmt(string Reason) : SieveStatement;

    /// <summary>
    /// IsCopy decides whether filing also cancels the implicit keep.
    /// </summary>
    private sealed record FileIntoStmt(string Folder, bool IsCopy) : SieveStatement;

    private sealed record RedirectStmt(string Address, bool IsCopy) : SieveStatement;

    private sealed record FlagStmt(FlagOpMode Mode, IReadOnlyList<string> Flags) : SieveStatement;

    /// <summary>
    /// Days is the raw :days value, defaulting to 7; it is clamped only when a reply is scheduled.
    /// </summary>
    private sealed record VacationStmt(
        int Days,
        string? Subject,
        IReadOnlyList<string> Addresses,
        string Reason) : SieveStatement;

    /// <summary>
    /// One condition with the block that runs when it is the first true one.
    /// </summary>
    private sealed record IfBranch(SieveTest Condition, IReadOnlyList<SieveStatement> Body);

    /// <summary>
    /// Branches holds the if followed by each elsif in source order; ElseBody is null when there is
    /// no else.
    /// </summary>
    private sealed record IfStmt(IReadOnlyList<IfBranch> Branches, IReadOnlyList<SieveStatement>? ElseBody)
        : SieveStatement;

    /// <summary>Base test of Sieve.</summary>
    private abstract record SieveTest;

    private sealed record BoolTest(bool Value) : SieveTest;
    private sealed record NotTest(SieveTest Inner) : SieveTest;
    private sealed record AllOfTest(IReadOnlyList<SieveTest> Tests) : SieveTest;
    private sealed record AnyOfTest(IReadOnlyList<SieveTest> Tests) : SieveTest;
    private sealed record ExistsTest(IReadOnlyList<string> HeaderNames) : SieveTest;
    /// <summary>
    /// IsOver selects :over (strictly greater than) or :under (strictly less than).
    /// </summary>
    private sealed record SizeTest(bool IsOver, long Bytes) : SieveTest;

    private sealed record HeaderTest(
        MatchType MatchType,
        string? RelationalOp,
        IReadOnlyList<string> HeaderNames,
        IReadOnlyList<string> Keys) : SieveTest;

    private sealed record BodyTest(
        MatchType MatchType,
        IReadOnlyList<string> Keys) : SieveTest;

    /// <summary>
    /// AddressPart is "all", "localpart" or "domain". Fields are header names for address, or
    /// "from"/"to" for envelope.
    /// </summary>
    private sealed record AddressOrEnvelopeTest(
        bool IsEnvelope,
        string AddressPart,
        MatchType MatchType,
        IReadOnlyList<string> Fields,
        IReadOnlyList<string> Keys) : SieveTest;

    /// <summary>
    /// ZoneOffsetMinutes is null when no :zone is given, which means the time is evaluated in UTC.
    /// </summary>
    private sealed record CurrentDateTest(
        int? ZoneOffsetMinutes,
        MatchType MatchType,
        string? RelationalOp,
        string DatePart,
        IReadOnlyList<string> Keys) : SieveTest;

    private sealed record AiTest(SieveAiQuery Query) : SieveTest;

    /// <summary>
    /// Value is the relational match, and it needs a RelationalOp to be anything other than
    /// equality.
    /// </summary>
    private enum MatchType
    {
        Is,
        Contains,
        Matches,
        Value
    }

    /// <summary>
    /// Set replaces the current flags, Add merges into them, and Remove subtracts from them.
    /// </summary>
    private enum FlagOpMode
    {
        Add,
        Set,
        Remove
    }

    private sealed class Parser
    {
        private readonly List<Token> _tokens;
        private int _pos;
        /// <summary>
        /// One depth counter is shared by blocks and tests, so a nested if inside an allof inside a
        /// block counts every level toward MaxParserDepth.
        /// </summary>
        private int _depth;
        /// <summary>
        /// Counts statements across the whole script, nested ones included.
        /// </summary>
        private int _stmtCount;
        private bool _usesAi;
        private bool _hasVacation;
        /// <summary>
        /// Filled by require statements as they are parsed, so a capability is known only to code
        /// that appears after its require.
        /// </summary>
        private readonly HashSet<string> _capabilities;

        public Parser(List<Token> tokens)
        {
            _tokens = tokens;
            _capabilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        private Token Current => _tokens[_pos];

        public SieveScriptAst ParseScript()
        {
            var statements = new List<SieveStatement>();
            // Top-level statements are read until Eof; any stray token makes ParseStatement fail
            // on its Ident expectation.
            while (Current.Kind != TokKind.Eof)
            {
                statements.Add(ParseStatement());
            }

            return new SieveScriptAst(statements)
            {
                RequiredCapabilities = _capabilities.Select(c => c.ToLowerInvariant()).ToArray(),
                UsesAi = _usesAi,
                HasVacation = _hasVacation
            };
        }

        private List<SieveStatement> ParseBlock()
        {
            // Depth is raised before the brace is checked, and the finally block restores it even
            // when parsing fails inside the block.
            if (++_depth > MaxParserDepth)
            {
                throw new SieveSyntaxException(
                    $"Sieve block nesting depth exceeded maximum allowed ({MaxParserDepth}) at line {Current.Line}.");
            }

            try
            {
                Expect(TokKind.LBrace);
                var list = new List<SieveStatement>();
                // The loop also stops at Eof, so a missing closing brace surfaces as an Expect
                // error rather than an endless loop.
                while (Current.Kind != TokKind.RBrace && Current.Kind != TokKind.Eof)
                {
                    list.Add(ParseStatement());
                }

                Expect(TokKind.RBrace);
                return list;
            }
            finally
            {
                _depth--;
            }
        }

        private SieveStatement ParseStatement()
        {
            // The count rises before the statement is read, so the 501st statement anywhere in the
            // script is rejected.
            if (++_stmtCount > MaxAstStatements)
            {
                throw new SieveSyntaxException(
                    $"Sieve script exceeded maximum allowed statement count ({MaxAstStatements}) at line {Current.Line}.");
            }

            var tok = Expect(TokKind.Ident);
            switch (tok.Text)
            {
                case "require":
                    var caps = ParseStringList();
                    Expect(TokKind.Semi);
                    // Evribex HostRequest non-conformity (§9.2): no unknown extensions.
                    foreach (var cap in caps)
                    {
                        // Only the vnd.evribex. namespace is restricted, and vnd.evribex.ai is
                        // its one accepted member. Other capability names are recorded without any
                        // check.
                        if (cap.StartsWith("vnd.evribex.", StringComparison.OrdinalIgnoreCase)
                            && !cap.Equals("vnd.evribex.ai", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new SieveSyntaxException(
                                $"Unsupported extension \"{cap}\" at line {tok.Line}.");
                        }

                        // Recording the capability here is what lets a later ai test pass the
                        // check in ParseAiTest.
                        _capabilities.Add(cap);
                    }

                    return new RequireStmt(caps);

                case "keep":
                    Expect(TokKind.Semi);
                    return new KeepStmt();

                case "discard":
                    Expect(TokKind.Semi);
                    return new DiscardStmt();

                case "stop":
                    Expect(TokKind.Semi);
                    return new StopStmt();

                case "ereject":
                case "reject":
                    var reason = Expect(TokKind.String).Text;
                    Expect(TokKind.Semi);
                    return new RejectStmt(reason);

                case "fileinto":
                    var isCopy1 = false;
                    // Tags may come in any order. The argument of :flags is parsed and discarded,
                    // and other tags are consumed without taking an argument.
                    while (Current.Kind == TokKind.Tag)
                    {
                        var t = Advance();
                        if (t.Text == "copy")
                        {
                            isCopy1 = true;
                        }
                        else if (t.Text == "flags")
                        {
                            ParseStringList();
                        }
                    }

                    var folder = Expect(TokKind.String).Text;
                    Expect(TokKind.Semi);
                    return new FileIntoStmt(folder, isCopy1);

                case "redirect":
                    var isCopy2 = false;
                    // Only :copy changes the statement. Other tags are consumed without taking an
                    // argument.
                    while (Current.Kind == TokKind.Tag)
                    {
                        var t = Advance();
                        if (t.Text == "copy")
                        {
                            isCopy2 = true;
                        }
                    }

                    var address = Expect(TokKind.String).Text;
                    Expect(TokKind.Semi);
                    return new RedirectStmt(address, isCopy2);

                case "addflag":
                case "setflag":
                case "removeflag":
                    // addflag is the default mode, since only the three flag commands reach this
                    // switch.
                    FlagOpMode mode = tok.Text switch
                    {
                        "setflag" => FlagOpMode.Set,
                        "removeflag" => FlagOpMode.Remove,
                        _ => FlagOpMode.Add
                    };

                    var flags = ParseStringList();
                    Expect(TokKind.Semi);
                    return new FlagStmt(mode, flags);

                case "vacation":
                    var days = 7;
                    string? vSubject = null;
                    IReadOnlyList<string> vAddresses = [];
                    // :from and :handle take a string that is consumed and dropped, and :mime
                    // takes none. An unrecognised tag is consumed without an argument.
                    while (Current.Kind == TokKind.Tag)
                    {
                        var t = Advance().Text;
                        switch (t)
                        {
                            case "days":
                                var d = Expect(TokKind.Number);
                                days = (int)d.NumberValue;
                                break;
                            case "subject":
                                vSubject = Expect(TokKind.String).Text;
                                break;
                            case "addresses":
                                vAddresses = ParseStringList();
                                break;
                            case "from":
                            case "handle":
                                Expect(TokKind.String);
                                break;
                            case "mime":
                                break; // :mime takes no argument.
                        }
                    }

                    var vReason = Expect(TokKind.String).Text;
                    Expect(TokKind.Semi);
                    // Set whenever a vacation statement parses, even inside a branch that never
                    // runs.
                    _hasVacation = true;
                    return new VacationStmt(days, vSubject, vAddresses, vReason);

                case "if":
                    {
                        var branches = new List<IfBranch>();
                        var condition = ParseTest();
                        var body = ParseBlock();
                        branches.Add(new IfBranch(condition, body));

                        // elsif and else are recognised only directly after a block. On their own
                        // they reach the default case as unsupported commands.
                        while (Current.Kind == TokKind.Ident && Current.Text == "elsif")
                        {
                            Advance();
                            var c = ParseTest();
                            var b = ParseBlock();
                            branches.Add(new IfBranch(c, b));
                        }

                        IReadOnlyList<SieveStatement>? elseBody = null;
                        if (Current.Kind == TokKind.Ident && Current.Text == "else")
                        {
                            Advance();
                            elseBody = ParseBlock();
                        }

                        return new IfStmt(branches, elseBody);
                    }

                default:
                    throw new SieveSyntaxException($"Unsupported Sieve command '{tok.Text}' at line {tok.Line}.");
            }
        }

        private SieveTest ParseTest()
        {
            // Each nested test, through not, allof or anyof, raises the shared depth, so deep test
            // nesting is bounded just like blocks.
            if (++_depth > MaxParserDepth)
            {
                throw new SieveSyntaxException(
                    $"Sieve test nesting depth exceeded maximum allowed ({MaxParserDepth}) at line {Current.Line}.");
            }

            try
            {
                return ParseTestCore();
            }
            finally
            {
                _depth--;
            }
        }

        private SieveTest ParseTestCore()
        {
            var tok = Expect(TokKind.Ident);
            switch (tok.Text)
            {
                case "true":
                    return new BoolTest(true);

                case "false":
                    return new BoolTest(false);

                case "not":
                    return new NotTest(ParseTest());

                case "allof":
                    return new AllOfTest(ParseTestList());

                case "anyof":
                    return new AnyOfTest(ParseTestList());

                case "exists":
                    return new ExistsTest(ParseStringList());

                case "size":
                    // A size test needs :over or :under followed by a number; for example, `size
                    // :over 1M` compares against 1,048,576 bytes.
                    var lt = Expect(TokKind.Tag);
                    bool over;
                    switch (lt.Text)
                    {
                        case "over":
                            over = true;
                            break;
                        case "under":
                            over = false;
                            break;
                        default:
                            throw new SieveSyntaxException($"Expected :over or :under in size test at line {lt.Line}.");
                    }

                    var num = Expect(TokKind.Number);
                    return new SizeTest(over, num.NumberValue);

                case "header":
                    // Match tags come before the header names, which in turn come before the keys.
                    // Any single string stands for a one-item list.
                    var (matchType, relOp) = ParseMatchTags();
                    var headerNames = ParseStringList();
                    var keys = ParseStringList();
                    return new HeaderTest(matchType, relOp, headerNames, keys);

                case "body":
                    var bodyMatch = MatchType.Is;
                    // :comparator and :content are consumed and do not affect matching. An
                    // unrecognised tag is consumed without an argument, and the last match tag
                    // given wins.
                    while (Current.Kind == TokKind.Tag)
                    {
                        var t = Advance();
                        switch (t.Text)
                        {
                            case "is":
                                bodyMatch = MatchType.Is;
                                break;
                            case "contains":
                                bodyMatch = MatchType.Contains;
                                break;
                            case "matches":
                                bodyMatch = MatchType.Matches;
                                break;
                            case "comparator":
                                Expect(TokKind.String);
                                break;
                            case "content":
                                ParseStringList();
                                break;
                        }
                    }

                    var bodyKeys = ParseStringList();
                    return new BodyTest(bodyMatch, bodyKeys);

                case "address":
                case "envelope":
                    // Defaults are :is and the whole address. The last match tag and the last
                    // address-part tag win.
                    var aeMatch = MatchType.Is;
                    var addressPart = "all";
                    while (Current.Kind == TokKind.Tag)
                    {
                        var t = Advance();
                        switch (t.Text)
                        {
                            case "is":
                                aeMatch = MatchType.Is;
                                break;
                            case "contains":
                                aeMatch = MatchType.Contains;
                                break;
                            case "matches":
                                aeMatch = MatchType.Matches;
                                break;
                            case "all":
                            case "localpart":
                            case "domain":
                                addressPart = t.Text;
                                break;
                            case "comparator":
                                Expect(TokKind.String);
                                break;
                        }
                    }

                    var aeFields = ParseStringList();
                    var aeKeys = ParseStringList();
                    return new AddressOrEnvelopeTest(tok.Text == "envelope", addressPart, aeMatch, aeFields, aeKeys);

                case "currentdate":
                    int? zone = null;
                    var cdMatch = MatchType.Is;
                    string? cdRelOp = null;
                    while (Current.Kind == TokKind.Tag)
                    {
                        var t = Advance();
                        switch (t.Text)
                        {
                            case "zone":
                                {
                                    var z = Expect(TokKind.String).Text;
                                    // A malformed zone becomes offset 0 rather than an error,
                                    // while an out-of-range one throws inside
                                    // ParseZoneOffsetMinutes.
                                    zone = ParseZoneOffsetMinutes(z);
                                    break;
                                }

                            case "originalzone":
                                break; // originalzone is not supported; it remains UTC.
                            case "is":
                                cdMatch = MatchType.Is;
                                break;
                            case "contains":
                                cdMatch = MatchType.Contains;
                                break;
                            case "matches":
                                cdMatch = MatchType.Matches;
                                break;
                            case "value":
                                cdMatch = MatchType.Value;
                                // The relational operator is lower-cased here, so MatchValue can
                                // compare it against lower-case names.
                                var op = Expect(TokKind.String);
                                cdRelOp = op.Text.ToLowerInvariant();
                                break;
                            case "comparator":
                                Expect(TokKind.String);
                                break;
                        }
                    }

                    // The date part is a single string; the keys that follow may be a single
                    // string or a list.
                    var datePart = Expect(TokKind.String).Text;
                    var cdKeys = ParseStringList();
                    return new CurrentDateTest(zone, cdMatch, cdRelOp, datePart, cdKeys);

                case "ai":
                    return ParseAiTest(tok);

                default:
                    throw new SieveSyntaxException($"Unsupported Sieve test '{tok.Text}' at line {tok.Line}.");
            }
        }

        /// <summary>
        /// Parses the <c>ai</c> test (spec §2.2 rule 13). The struct is validated
        /// syntactically here; the evaluation through <see cref="ISieveAiResolver"/> is
        /// asynchronous and lives in the <see cref="SieveEngine"/> execution phase.
        /// </summary>
        private AiTest ParseAiTest(Token tok)
        {
            // Capabilities take effect in source order. An ai test is accepted only after the
            // require that names vnd.evribex.ai has been parsed.
            if (!_capabilities.Contains("vnd.evribex.ai"))
            {
                throw new SieveSyntaxException(
                    $"Test 'ai' at line {tok.Line} needs require \"vnd.evribex.ai\".");
            }

            // Unlike the other tests, an unknown tag here is a syntax error, and repeating
            // :question or :category is rejected.
            string? question = null;
            List<string>? categories = null;
            int? confidence = null;

            while (Current.Kind == TokKind.Tag)
            {
                var t = Advance();
                switch (t.Text)
                {
                    case "question":
                        if (question is not null)
                        {
                            throw new SieveSyntaxException($"Duplicate :question at line {t.Line}.");
                        }

                        question = Expect(TokKind.String).Text.Trim();
                        break;

                    case "category":
                        if (categories is not null)
                        {
                            throw new SieveSyntaxException($"Duplicate :category at line {t.Line}.");
                        }

                        categories = ParseStringList().Select(c => c.Trim()).ToList();
                        break;

                    case "confidence":
                        var conf = Expect(TokKind.Number).NumberValue;
                        if (conf is < 0 or > 100)
                        {
                            throw new SieveSyntaxException($":confidence must be 0 to 100 at line {t.Line}.");
                        }

                        confidence = (int)conf;
                        break;

                    default:
                        throw new SieveSyntaxException($"Unknown tag ':{t.Text}' in test 'ai' at line {t.Line}.");
                }
            }

            // The equality check is true both when neither tag is present and when both are, so an
            // ai test needs exactly one of them.
            if ((question is null) == (categories is null))
            {
                throw new SieveSyntaxException(
                    $"Test 'ai' at line {tok.Line} needs exactly one of :question or :category.");
            }

            IReadOnlyList<string> expects = [];

            if (question is not null)
            {
                if (question.Length == 0)
                {
                    throw new SieveSyntaxException($"Empty :question at line {tok.Line}.");
                }

                if (question.Length > 500)
                {
                    throw new SieveSyntaxException(
                        $":question longer than 500 characters at line {tok.Line}.");
                }

                // A question test is boolean, so a key list after it is rejected.
                if (Current.Kind is TokKind.String or TokKind.LBracket)
                {
                    throw new SieveSyntaxException(
                        $"Test 'ai :question' at line {tok.Line} takes no key list.");
                }
            }
            else
            {
                // The limits apply after trimming: between 2 and 20 categories, each 1 to 60
                // characters long, and unique ignoring case.
                if (categories!.Count < 2
                    || categories.Count > 20)
                {
                    throw new SieveSyntaxException(
                        $":category needs 2 to 20 entries at line {tok.Line}.");
                }

                if (categories.Any(c => c.Length == 0 || c.Length > 60))
                {
                    throw new SieveSyntaxException(
                        $"Each category needs 1 to 60 characters at line {tok.Line}.");
                }

                if (categories.Distinct(StringComparer.OrdinalIgnoreCase).Count() != categories.Count)
                {
                    throw new SieveSyntaxException($"Duplicate category at line {tok.Line}.");
                }

                if (Current.Kind is not (TokKind.String or TokKind.LBracket))
                {
                    throw new SieveSyntaxException(
                        $"Test 'ai :category' at line {tok.Line} needs the expected category.");
                }

                // The expected keys are trimmed and must all appear in the :category list ignoring
                // case. With :category ["spam", "news"], the key "news" is accepted and "promo" is
                // rejected.
                expects = ParseStringList().Select(k => k.Trim()).ToArray();
                foreach (var expected in expects)
                {
                    if (!categories!.Contains(expected, StringComparer.OrdinalIgnoreCase))
                    {
                        throw new SieveSyntaxException(
                            $"Expected category \"{expected}\" is not in the :category list at line {tok.Line}.");
                    }
                }
            }

            // Set only after every check has passed, so a script that fails to parse never reports
            // that it uses ai.
            _usesAi = true;
            return new AiTest(new SieveAiQuery(
                question,
                categories ?? [],
                expects,
                confidence));
        }

        private (MatchType MatchType, string? RelationalOp) ParseMatchTags()
        {
            // Defaults to :is. When several match tags appear, the last one wins, so ":is
            // :contains" means contains.
            var matchType = MatchType.Is;
            string? relOp = null;

            while (Current.Kind == TokKind.Tag)
            {
                var t = Advance();
                switch (t.Text)
                {
                    case "is":
                        matchType = MatchType.Is;
                        break;
                    case "contains":
                        matchType = MatchType.Contains;
                        break;
                    case "matches":
                        matchType = MatchType.Matches;
                        break;
                    case "value":
                        matchType = MatchType.Value;
                        var el = Expect(TokKind.String);
                        relOp = el.Text.ToLowerInvariant();
                        break;
                    case "comparator":
                        Expect(TokKind.String);
                        break;
                }
            }

            return (matchType, relOp);
        }

        private List<SieveTest> ParseTestList()
        {
            Expect(TokKind.LParen);
            // At least one test is required. A trailing comma makes the next ParseTest fail on its
            // Ident expectation.
            var tests = new List<SieveTest> { ParseTest() };
            while (Current.Kind == TokKind.Comma)
            {
                Advance();
                tests.Add(ParseTest());
            }

            Expect(TokKind.RParen);
            return tests;
        }

        private List<string> ParseStringList()
        {
            // A bare string stands for a one-item list. A bracketed list needs at least one
            // string, so "[]" is rejected.
            if (Current.Kind == TokKind.String)
            {
                return [Advance().Text];
            }

            Expect(TokKind.LBracket);
            var items = new List<string> { Expect(TokKind.String).Text };
            while (Current.Kind == TokKind.Comma)
            {
                Advance();
                items.Add(Expect(TokKind.String).Text);
            }

            Expect(TokKind.RBracket);
            return items;
        }

        /// <summary>
        /// Converts "+HHMM"/"-HHMM" to minutes (regla 25: explicit contract).
        /// Allowed range: -1400..+1400 inclusive, i.e. at most 840 minutes (≈ RFC 5228 currentdate :zone).
        /// A malformed tag falls back to 0 (UTC).
        /// </summary>
        private static int ParseZoneOffsetMinutes(string z)
        {
            // Only the exact form of a sign followed by four digits is parsed. "+0530" gives 330,
            // "-1400" gives -840, "+1430" (870 minutes) and "+0099" (99 minutes) throw, and any
            // other shape gives 0.
            if (z.Length == 5 && (z[0] == '+' || z[0] == '-') &&
                int.TryParse(z.AsSpan(1, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var h) &&
                int.TryParse(z.AsSpan(3, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var m))
            {
                var total = (h * 60) + m;
                if (m > 59 || total > 840)
                {
                    throw new SieveSyntaxException($"Invalid :zone offset '{z}' (allowed range -1400 to +1400).");
                }

                return z[0] == '-' ? -total : total;
            }

            return 0;
        }

        private Token Expect(TokKind kind)
        {
            // Consumes the token only when its kind matches. Otherwise it throws and names the
            // token actually found and its line.
            if (Current.Kind != kind)
            {
                throw new SieveSyntaxException(
                    $"Expected {kind} but found '{Current.Text}' ({Current.Kind}) at line {Current.Line}.");
            }

            return _tokens[_pos++];
        }

        /// <summary>
        /// No kind check is made here; callers use it only after inspecting Current.
        /// </summary>
        private Token Advance() => _tokens[_pos++];
    }
}
