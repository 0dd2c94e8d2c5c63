using System.Globalization;
using System.Text;
using Evribex.Sieve.Models;

namespace Evribex.Sieve;

/// <summary>
/// Compiles a <see cref="IReadOnlyList{T}">list</see> of
/// <see cref="VisualRule"/> objects plus optional
/// <see cref="VacationSchedule"/> and <see cref="ForwardingRule"/> singletons
/// into a single Sieve script (RFC 5228) ready to be passed to
/// <see cref="ManageSieveClient.PutScriptAsync"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Ordering within the generated script:</b>
/// </para>
/// <list type="number">
///   <item><description>
///     Out-of-office vacation auto-reply (<paramref name="vacation"/>) is emitted
///     <b>first</b>, using the RFC 5230 <c>vacation</c> action wrapped in a
///     <c>currentdate</c> test when a start and/or expiry datetime is set.
///   </description></item>
///   <item><description>
///     Account forwarding (<paramref name="forwarding"/>) is emitted second.
///     When <see cref="ForwardingRule.KeepLocalCopy">KeepLocalCopy</see> is <c>true</c>,
///     the RFC 3894 <c>:copy</c> tag is applied to <c>redirect</c>.
///   </description></item>
///   <item><description>
///     Each enabled <see cref="VisualRule"/> is emitted in the order it appears in
///     <paramref name="rules"/>, wrapped in its own <b>independent</b>
///     <c>if … { … }</c> block (later independent
///     <c>if</c> blocks are all evaluated regardless of whether an earlier one fired,
///     unless a block contains <c>stop;</c>).
///   </description></item>
/// </list>
/// <para>
/// <b>Capability negotiation:</b> the <c>require</c> line at the top of the output
/// declares every extension the script actually uses (e.g. <c>fileinto</c>,
/// <c>imap4flags</c>, <c>body</c>, <c>vacation</c>, <c>copy</c>, <c>date</c>,
/// <c>relational</c>, <c>reject</c>, <c>vnd.evribex.ai</c>).
/// </para>
/// </remarks>
public static class VisualRuleCompiler
{
	/// <summary>
	/// Compiles the given rule list, optional vacation reply, and optional forwarding
	/// rule into a complete Sieve script string.
	/// </summary>
	/// <param name="rules">
	/// Visual rules to compile. Disabled rules and rules with no configured actions
	/// are emitted as nothing.
	/// </param>
	/// <param name="vacation">
	/// Optional out-of-office configuration. When <c>null</c>,
	/// <see cref="VacationSchedule.Enabled">Enabled</see> is <c>false</c>, or
	/// <see cref="VacationSchedule.Body">Body</see> is blank, no <c>vacation</c>
	/// block is emitted.
	/// </param>
	/// <param name="forwarding">
	/// Optional account-level forwarding rule. When <c>null</c> or its
	/// <see cref="ForwardingRule.ForwardToAddress">ForwardToAddress</see> is blank,
	/// no <c>redirect</c> block is emitted.
	/// </param>
	/// <returns>
	/// A UTF-8 Sieve script string ending with a newline, ready to pass to
	/// <see cref="ManageSieveClient.PutScriptAsync"/>.
	/// </returns>
	public static string Compile(
		IReadOnlyList<VisualRule> rules,
		VacationSchedule? vacation = null,
		ForwardingRule? forwarding = null)
	{
		// `require` must list exactly what the body actually uses — SortedSet gives
		// deterministic (alphabetically sorted) output, which is also more human-readable.
		var requires = new SortedSet<string>(StringComparer.Ordinal);
		// Rule, vacation and forwarding blocks are buffered here so the require line, known only
		// after every block has registered its capabilities, can be written ahead of them.
		var body = new StringBuilder();

		// ----------------------------------------------------------------------
		// Vacation / Out-of-Office — emitted FIRST so the catch-all auto-reply
		// fires before any user rule can `stop` processing or `discard` the message.
		// ----------------------------------------------------------------------
		if (vacation is not null && vacation.Enabled && !string.IsNullOrWhiteSpace(vacation.Body))
		{
			requires.Add("vacation");

			var tests = new List<string>();
			if (vacation.StartsAtUtc is { } startUtc)
			{
				requires.Add("date");
				requires.Add("relational");
				// The timestamp is normalized to UTC and written with a literal Z, which matches
				// the +0000 zone given to currentdate; for example 2024-03-01 09:00 local at UTC+1
				// becomes 2024-03-01T08:00:00Z.
				var iso = startUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
				// The ge comparison needs the relational extension on top of date, so both are
				// registered whenever a bound is set.
				tests.Add("currentdate :zone \"+0000\" :value \"ge\" \"iso8601\" \"" + EscapeSieveString(iso) + "\"");
			}

			if (vacation.ExpiresAtUtc is { } endUtc)
			{
				requires.Add("date");
				requires.Add("relational");
				var iso = endUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
				tests.Add("currentdate :zone \"+0000\" :value \"le\" \"iso8601\" \"" + EscapeSieveString(iso) + "\"");
			}

			// An out-of-range interval is pulled into 1..90, so a setting of 0 becomes 1 and a
			// setting of 365 becomes 90.
			var days = Math.Clamp(vacation.DaysBetweenReplies, 1, 90);
			var subject = string.IsNullOrWhiteSpace(vacation.Subject) ? "Automatic reply" : vacation.Subject;
			var vacLine = $"vacation :days {days} :subject \"{EscapeSieveString(subject)}\" \"{EscapeSieveString(vacation.Body)}\";";

			body.AppendLine("# --- Out-of-Office Auto-Reply ---");
			// One bound is tested directly, two are joined with allof, and with no bounds the
			// vacation action runs unconditionally.
			if (tests.Count == 1)
			{
				body.Append("if ").Append(tests[0]).AppendLine(" {");
				body.Append("    ").AppendLine(vacLine);
				body.AppendLine("}");
			}
			else if (tests.Count > 1)
			{
				body.Append("if allof (").Append(string.Join(", ", tests)).AppendLine(") {");
				body.Append("    ").AppendLine(vacLine);
				body.AppendLine("}");
			}
			else
			{
				body.AppendLine(vacLine);
			}
			body.AppendLine();
		}

		// ----------------------------------------------------------------------
		// Account forwarding — second, before user rules.
		// ----------------------------------------------------------------------
		if (forwarding is not null && !string.IsNullOrWhiteSpace(forwarding.ForwardToAddress))
		{
			body.AppendLine("# --- Account Forwarding ---");
			if (forwarding.KeepLocalCopy)
			{
				requires.Add("copy");
				// The address is trimmed before escaping, so surrounding whitespace never ends up
				// inside the redirect target.
				body.Append("redirect :copy \"").Append(EscapeSieveString(forwarding.ForwardToAddress.Trim())).AppendLine("\";");
			}
			else
			{
				body.Append("redirect \"").Append(EscapeSieveString(forwarding.ForwardToAddress.Trim())).AppendLine("\";");
			}
			body.AppendLine();
		}

		// ----------------------------------------------------------------------
		// Per-rule `if` blocks — independent (not elsif/else) so that a single
		// message can satisfy multiple conditions and receive all matching actions.
		// ----------------------------------------------------------------------
		foreach (var rule in rules)
		{
			// Disabled rules and rules without actions produce neither a comment nor an if block,
			// so their conditions never add anything to require.
			if (!rule.Enabled || rule.Actions.Count == 0) continue;

			// A rule name containing a line break would otherwise end the Sieve comment and turn
			// the rest of the name into script text.
			body.Append("# Rule: ").AppendLine(SanitizeComment(rule.Name));

			var testExpr = BuildRuleTestExpression(rule, requires);
			body.Append("if ").Append(testExpr).AppendLine(" {");

			foreach (var act in rule.Actions)
			{
				EmitAction(body, act, requires);
			}

			if (rule.StopProcessingMoreRules)
			{
				// This is placed after the actions so that they run before processing halts; rules
				// that come later in the list are skipped only for messages that matched this
				// block.
				body.AppendLine("    stop;");
			}

			body.AppendLine("}");
			body.AppendLine();
		}

		var sb = new StringBuilder();
		sb.AppendLine("# Generated by evribex Visual Rule Compiler (https://evribex.com)");
		// When nothing needs an extension, the require line is left out entirely, because an empty
		// require list is not emitted.
		if (requires.Count > 0)
		{
			sb.Append("require [").Append(string.Join(", ", requires.Select(r => "\"" + r + "\""))).AppendLine("];");
			sb.AppendLine();
		}

		sb.Append(body);
		// Trailing blank lines from the last block are trimmed, and the script always ends with
		// exactly one newline.
		return sb.ToString().TrimEnd() + "\n";
	}

	// ----------------------------------------------------------------------
	// Condition assembly — builds the Sieve test expression for one rule.
	// ----------------------------------------------------------------------

	/// <summary>
	/// Builds the Sieve test expression for <paramref name="rule"/>:
	/// the single condition expression when there is exactly one, or
	/// an <c>allof</c>/<c>anyof</c> compound when there are multiple.
	/// </summary>
	private static string BuildRuleTestExpression(VisualRule rule, SortedSet<string> requires)
	{
		// A rule with no conditions compiles to the test true and matches every message.
		if (rule.Conditions.Count == 0) return "true";

		var parts = new List<string>(rule.Conditions.Count);
		foreach (var cond in rule.Conditions)
		{
			parts.Add(BuildSingleCondition(cond, requires));
		}

		if (parts.Count == 1) return parts[0];
		// Any MatchMode other than Any falls back to allof.
		return (rule.MatchMode == VisualMatchMode.Any ? "anyof" : "allof") + " (" + string.Join(", ", parts) + ")";
	}

	/// <summary>
	/// Emits the Sieve fragment for one condition — a single <c>header</c>,
	/// <c>body</c>, <c>size</c>, or <c>exists</c> test, optionally wrapped in <c>not</c>.
	/// </summary>
	private static string BuildSingleCondition(VisualRuleCondition cond, SortedSet<string> requires)
	{
		// Size tests use a different Sieve syntax: size :over N / size :under N (no header name, no value string).
		if (cond.Field == VisualField.SizeOverBytes)
		{
			// Non-numeric input yields 0 and negative input is raised to 0, so "abc" or "-5"
			// produces size :over 0.
			var bytes = long.TryParse(cond.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ob)
				? Math.Max(0, ob)
				: 0;
			// `size :over N` means "message size strictly over N bytes".
			return $"size :over {bytes}";
		}

		if (cond.Field == VisualField.SizeUnderBytes)
		{
			var bytes = long.TryParse(cond.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ub)
				? Math.Max(0, ub)
				: 0;
			// `size :under N` means "message size strictly under N bytes".
			return $"size :under {bytes}";
		}

		// HasAttachment tests for the X-Evribex-Has-Attachment header; a value of
		// "false" inverts the test.
		if (cond.Field == VisualField.HasAttachment)
		{
			// Only the case-insensitive text "false" inverts the test; an empty value or any other
			// text tests for the header being present.
			var want = !string.Equals(cond.Value, "false", StringComparison.OrdinalIgnoreCase);
			return want
				? "exists \"X-Evribex-Has-Attachment\""
				: "not exists \"X-Evribex-Has-Attachment\"";
		}

		// AI routing conditions use the vnd.evribex.ai extension.
		if (cond.Field == VisualField.Ai)
		{
			return BuildAiCondition(cond, requires);
		}

		// Header / From / To / Cc / Subject.
		var fields = cond.Field switch
		{
			VisualField.From => "\"From\"",
			VisualField.To => "\"To\"",
			VisualField.Cc => "\"Cc\"",
			VisualField.Recipient => "[\"To\", \"Cc\", \"Delivered-To\"]",
			VisualField.Subject => "\"Subject\"",
			VisualField.Header => "\"" + EscapeSieveString(string.IsNullOrWhiteSpace(cond.CustomHeaderName) ? "Subject" : cond.CustomHeaderName.Trim()) + "\"",
			_ => "\"Subject\""
		};

		var fieldExpr = fields;
		// Negated operators reuse the positive match type and wrap the finished test in not, so
		// NotContains becomes not header :contains.
		var isNegation = cond.Operator is VisualOperator.NotContains or VisualOperator.NotEquals;

		string match = cond.Operator switch
		{
			VisualOperator.Equals or VisualOperator.NotEquals => ":is",
			VisualOperator.StartsWith => ":matches",
			VisualOperator.EndsWith => ":matches",
			VisualOperator.MatchesWildcard => ":matches",
			_ => ":contains"
		};

		// StartsWith and EndsWith escape * and ? so the user's text is matched literally, and then
		// add the single wildcard; for example a*b with StartsWith becomes a\*b*. MatchesWildcard
		// keeps the user's wildcards.
		string v = cond.Operator switch
		{
			VisualOperator.Equals or VisualOperator.NotEquals => EscapeSieveString(cond.Value),
			VisualOperator.StartsWith => EscapeSieveWildcardLiteral(cond.Value) + "*",
			VisualOperator.EndsWith => "*" + EscapeSieveWildcardLiteral(cond.Value),
			VisualOperator.MatchesWildcard => EscapeSieveString(cond.Value),
			_ => EscapeSieveString(cond.Value)
		};

		if (cond.Field == VisualField.Body)
		{
			requires.Add("body");
			// Only the Body field needs the body extension; the header tests used for every other
			// field need none.
			var bodyExpr = $"body :text {match} \"{v}\"";
			return isNegation ? "not " + bodyExpr : bodyExpr;
		}

		var headerExpr = $"header {match} {fieldExpr} \"{v}\"";
		return isNegation ? "not " + headerExpr : headerExpr;
	}

	// ----------------------------------------------------------------------
	// AI condition builder
	// ----------------------------------------------------------------------

	private static string BuildAiCondition(VisualRuleCondition cond, SortedSet<string> requires)
	{
		var negate = cond.Operator is VisualOperator.NotContains or VisualOperator.NotEquals;
		// A confidence of 150 is written as 100 and a confidence of -3 as 0; when the confidence
		// is null, the tag is left out.
		var confidence = cond.AiConfidence is { } c ? $" :confidence {Math.Clamp(c, 0, 100)}" : "";
		// Labels are flattened to one line, clipped to 60 characters, stripped of blanks,
		// de-duplicated case-insensitively, and limited to the first 20.
		var categories = (cond.AiCategories ?? Array.Empty<string>())
			.Select(x => Clip(SingleLine(x), 60))
			.Where(x => x.Length > 0)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Take(20)
			.ToList();

		string core;
		if (categories.Count > 0)
		{
			var expected = Clip(SingleLine(cond.Value), 60);
			// The label is emitted in its stored spelling, taken from the category list, rather
			// than in the casing the user typed in Value.
			var matched = categories.FirstOrDefault(x => x.Equals(expected, StringComparison.OrdinalIgnoreCase));
			if (categories.Count < 2)
			{
				// A classifier with only one possible label is a misconfiguration; fail closed.
				return "false";
			}
			// An expected value that is not among the labels can never be answered, so the
			// condition compiles to false instead.
			if (matched is null)
			{
				return "false";
			}
			var labels = string.Join(", ", categories.Select(x => "\"" + EscapeSieveString(x) + "\""));
			core = $"ai :category [{labels}]{confidence} \"{EscapeSieveString(matched)}\"";
		}
		else
		{
			var question = Clip(SingleLine(cond.Value), 500);
			if (question.Length == 0)
			{
				// An empty question is a GUI configuration error, but failing closed at
				// runtime is safer than accidentally matching every message.
				return "false";
			}
			core = $"ai :question \"{EscapeSieveString(question)}\"{confidence}";
		}

		// The extension is registered only when an ai test is actually emitted; the early returns
		// of false add nothing to require.
		requires.Add("vnd.evribex.ai");
		return negate ? "not " + core : core;
	}

	private static string SingleLine(string s) => (s ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
	/// <summary>
	/// Clipping can cut a value in the middle of a word, and any whitespace left at the cut is
	/// trimmed.
	/// </summary>
	private static string Clip(string s, int max) => s.Length <= max ? s : s[..max].TrimEnd();

	// ----------------------------------------------------------------------
	// Action emitter — maps one VisualRuleAction to a Sieve command line.
	// ----------------------------------------------------------------------
	/// <summary>
	/// Emits the Sieve command line for one rule action and registers any required
	/// capability extensions.
	/// </summary>
	private static void EmitAction(StringBuilder sb, VisualRuleAction action, SortedSet<string> requires)
	{
		switch (action.Type)
		{
			case VisualActionType.MoveToFolder:
				requires.Add("fileinto");
				sb.Append("    fileinto \"").Append(EscapeSieveString(action.Value)).AppendLine("\";");
				break;
			case VisualActionType.CopyToFolder:
				requires.Add("fileinto");
				requires.Add("copy");
				sb.Append("    fileinto :copy \"").Append(EscapeSieveString(action.Value)).AppendLine("\";");
				break;
			case VisualActionType.MarkAsRead:
				requires.Add("imap4flags");
				// In C# source this is four backslashes, which produces \\Seen in the script;
				// Sieve unescapes that to the IMAP flag \Seen.
				sb.AppendLine("    addflag \"\\\\Seen\";");
				break;
			case VisualActionType.MarkFlagged:
				requires.Add("imap4flags");
				sb.AppendLine("    addflag \"\\\\Flagged\";");
				break;
			case VisualActionType.AddTag:
				if (!string.IsNullOrWhiteSpace(action.Value))
				{
					requires.Add("imap4flags");
					sb.Append("    addflag \"").Append(EscapeSieveString(action.Value.Trim())).AppendLine("\";");
				}
				break;
			case VisualActionType.ForwardTo:
				if (!string.IsNullOrWhiteSpace(action.Value))
				{
					// A redirect without :copy cancels the implicit keep, so the message is not
					// filed locally unless another action files it.
					sb.Append("    redirect \"").Append(EscapeSieveString(action.Value.Trim())).AppendLine("\";");
				}
				break;
			case VisualActionType.ForwardCopyTo:
				if (!string.IsNullOrWhiteSpace(action.Value))
				{
					requires.Add("copy");
					sb.Append("    redirect :copy \"").Append(EscapeSieveString(action.Value.Trim())).AppendLine("\";");
				}
				break;
			case VisualActionType.AutoReply:
				if (!string.IsNullOrWhiteSpace(action.Value))
				{
					requires.Add("vacation");
					var subject = string.IsNullOrWhiteSpace(action.SecondaryValue) ? "Automatic reply" : action.SecondaryValue;
					// Each rule-level auto-reply uses a fixed 1-day interval, independent of the
					// interval set in the account vacation schedule.
					sb.Append("    vacation :days 1 :subject \"").Append(EscapeSieveString(subject!)).Append("\" \"").Append(EscapeSieveString(action.Value)).AppendLine("\";");
				}
				break;
			case VisualActionType.RejectWithMessage:
				requires.Add("reject");
				// An empty value still rejects the message, using a generic text, rather than
				// skipping the action.
				sb.Append("    reject \"").Append(EscapeSieveString(string.IsNullOrWhiteSpace(action.Value) ? "Message rejected by recipient policy." : action.Value)).AppendLine("\";");
				break;
			case VisualActionType.DiscardSilently:
				sb.AppendLine("    discard;");
				break;
		}
	}

	/// <summary>Collapses CR/LF characters to spaces so the comment occupies exactly one line.</summary>
	private static string SanitizeComment(string s)
		=> s.Replace('\r', ' ').Replace('\n', ' ').Trim();

	/// <summary>Escapes backslash and double-quote so they don't break the Sieve string token.</summary>
	private static string EscapeSieveString(string s)
		=> s.Replace("\\", "\\\\", StringComparison.Ordinal)
			.Replace("\"", "\\\"", StringComparison.Ordinal);

	/// <summary>
	/// The order matters: the string is escaped first, so the backslashes added before * and ? are
	/// not doubled by the second pass.
	/// </summary>
	private static string EscapeSieveWildcardLiteral(string s)
		=> EscapeSieveString(s)
			.Replace("*", "\\*", StringComparison.Ordinal)
			.Replace("?", "\\?", StringComparison.Ordinal);
}
