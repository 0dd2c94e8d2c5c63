namespace Evribex.Sieve.Models;

/// <summary>
/// One compiled <see cref="VisualRule"/>: an <c>if … { … }</c> block emitted by
/// <see cref="VisualRuleCompiler"/> and uploaded via
/// <see cref="ManageSieveClient.PutScriptAsync"/>.
/// </summary>
/// <remarks>
/// Each visual rule becomes its own independent <c>if</c> block (not chained
/// <c>elsif</c>), so single messages can receive <b>multiple actions</b>
/// (e.g. file into a folder <b>and</b> apply a tag simultaneously).
/// The <see cref="StopProcessingMoreRules">StopProcessingMoreRules</see> flag
/// inserts a Sieve <c>stop;</c> command inside the block.
/// </remarks>
public sealed record VisualRule
{
	/// <summary>Stable identifier (UUID v7 hex). Auto-populated by the constructor.</summary>
	public string Id { get; init; } = Guid.CreateVersion7().ToString("N");

	/// <summary>Human-readable name shown in the GUI list and in Sieve comments.</summary>
	public required string Name { get; init; }
	/// <summary>
	/// Disabled rules are skipped entirely by the compiler and contribute nothing to the script.
	/// </summary>
	public bool Enabled { get; init; } = true;
	/// <summary>
	/// Combines multiple conditions; with All they are joined by allof, and with Any they are
	/// joined by anyof.
	/// </summary>
	public VisualMatchMode MatchMode { get; init; } = VisualMatchMode.All;
	/// <summary>Conditions evaluated against each incoming message. Empty list matches everything.</summary>
	public IReadOnlyList<VisualRuleCondition> Conditions { get; init; } = [];

	/// <summary>
	/// Actions executed when the rule matches. Multiple actions are all emitted
	/// within the same <c>if</c> block, so a single message can receive
	/// e.g. both a tag and a folder move simultaneously.
	/// </summary>
	public IReadOnlyList<VisualRuleAction> Actions { get; init; } = [];

	/// <summary>
	/// When <c>true</c> (default) the compiler emits <c>stop;</c> inside the
	/// <c>if</c> block, preventing further rule blocks from being evaluated.
	/// Set <c>false</c> to allow downstream rules to also match the message.
	/// </summary>
	public bool StopProcessingMoreRules { get; init; } = true;
}

/// <summary>One condition inside a <see cref="VisualRule"/>.</summary>
public sealed record VisualRuleCondition
{
	/// <summary>
	/// The Ai, size and attachment fields interpret Value differently from the header and body
	/// fields.
	/// </summary>
	public VisualField Field { get; init; } = VisualField.Subject;
	/// <summary>
	/// NotContains and NotEquals negate the whole compiled test, and the AI field follows the same
	/// rule.
	/// </summary>
	public VisualOperator Operator { get; init; } = VisualOperator.Contains;
	/// <summary>
	/// Only used when <see cref="Field"/> is <see cref="VisualField.Header">Header</see>:
	/// the raw RFC 5322 header name to match (e.g. <c>"X-Spam-Flag"</c>).
	/// </summary>
	public string? CustomHeaderName { get; init; }
	/// <summary>The string or numeric value to match against.</summary>
	public string Value { get; init; } = string.Empty;
	/// <summary>Category labels used by <see cref="VisualField.Ai">AI-assisted condition</see> through <c>vnd.evribex.ai</c>.</summary>
	public IReadOnlyList<string>? AiCategories { get; init; }
	/// <summary>Optional minimum AI confidence percentage at which the extension command must answer <c>yes</c>.</summary>
	public int? AiConfidence { get; init; }
}

/// <summary>One action inside a <see cref="VisualRule"/>. Multiple actions are allowed per rule.</summary>
public sealed record VisualRuleAction
{
	/// <summary>
	/// Types that take a value, apart from MoveToFolder, CopyToFolder and RejectWithMessage, emit
	/// nothing when Value is blank.
	/// </summary>
	public VisualActionType Type { get; init; } = VisualActionType.MoveToFolder;

	/// <summary>
	/// Primary value — folder name, tag string, redirect address, or rejection text
	/// depending on <see cref="Type"/>.
	/// </summary>
	public string Value { get; init; } = string.Empty;

	/// <summary>
	/// Secondary value — only used by <see cref="VisualActionType.AutoReply"/> to hold
	/// the vacation <c>:subject</c> line.
	/// </summary>
	public string? SecondaryValue { get; init; }
}
