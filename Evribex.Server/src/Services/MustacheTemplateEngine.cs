/*
 * Renders text templates in a Mustache-like syntax against a variable map, in two stages that
 * share only two static caches. Compile turns the source into a tree of immutable node records
 * through the recursive ParseNodes and caches the tree by the exact template text. Render walks
 * that tree with EvaluateNodes, appending to one StringBuilder. Names in tags are looked up by
 * ResolvePath, TryResolveSegments and TryGetProperty through a chain of ScopeFrame objects, one
 * pushed per loop item or section value; these read JSON elements, JSON nodes, dictionaries, lists
 * and public properties of ordinary objects. One EvaluationBudget object is passed through every
 * recursive call so that the step, output, depth and loop limits hold across the whole render, and
 * syntax and limit failures come back as codes and messages.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services;

/// <summary>
/// A safe subset of the Mustache templating language used to render text
/// from a caller-supplied template and a bound variable map. This is intentionally NOT a
/// general-purpose Mustache implementation and is deliberately NOT built on a sandboxed
/// regex/C# expression evaluator (the pattern to avoid).
///
/// Supported constructs: plain text, <c>{{expr}}</c> (HTML-escaped), <c>{{{expr}}}</c> and
/// <c>{{&amp;expr}}</c> (raw), <c>{{#path}}...{{/path}}</c> (loop over collections, render-if-truthy
/// for scalars/objects), <c>{{#if path}}...{{else if path}}...{{else}}...{{/if}}</c>,
/// <c>{{#unless path}}...{{/unless}}</c>, <c>{{^path}}...{{/path}}</c> (inverted sections),
/// <c>{{#each path}}...{{else}}...{{/each}}</c>, and dotted paths like <c>{{user.name}}</c>,
/// <c>{{.}}</c>, <c>{{this}}</c>, <c>{{../parent.field}}</c>, and built-in helpers such as
/// <c>{{upper path}}</c>, <c>{{lower path}}</c>, <c>{{default path "fallback"}}</c>,
/// <c>{{@index}}</c>, <c>{{@first}}</c>, <c>{{@last}}</c>.
///
/// Safety properties (hard structural limits, enforced during AST construction and evaluation):
/// <list type="bullet">
///   <item><description>Template source is capped at <see cref="MaxTemplateLength"/> characters.</description></item>
///   <item><description>AST node count is capped at <see cref="MaxAstNodes"/>.</description></item>
///   <item><description>Nesting depth of block tags is capped at <see cref="MaxNestingDepth"/>.</description></item>
///   <item><description>Per-loop iteration is capped at <see cref="MaxLoopIterations"/> items.</description></item>
///   <item><description>The total evaluation-step budget is capped at <see cref="MaxEvaluationSteps"/> AST-node visits per render.</description></item>
///   <item><description>Rendered output is capped at <see cref="MaxOutputChars"/> characters.</description></item>
///   <item><description>Compiled ASTs are cached in a concurrency-safe, size-capped dictionary keyed
///   by the raw template string (second and subsequent renders of the same template skip parsing entirely).
///   The cap is 2048 entries; when the limit is reached the cache is
///   cleared entirely. Templates ≤ 65536 chars are eligible for caching.</description></item>
///   <item><description>POCO dot-access reflection uses a per-type PropertyInfo cache; JSON elements and
///   JSON objects bypass reflection entirely.</description></item>
///   <item><description>Conditional branches and loop iterations consume budget, preventing long-running loops
///   from bypassing iteration limits.</description></item>
/// </list>
/// All syntax errors, nesting errors, and limit violations are returned as clean strings rather
/// than exceptions, so callers can surface them deterministically.
/// </summary>
public static class MustacheTemplateEngine
{
    /// <summary>
    /// Hard limits shared by the parser and the evaluator. MaxNestingDepth is checked as depth
    /// greater than 16 with the root at depth 0, so up to 16 nested block levels are accepted and a
    /// seventeenth fails.
    /// </summary>
    public const int MaxTemplateLength = 512 * 1024;
    public const int MaxAstNodes = 10_000;
    public const int MaxNestingDepth = 16;
    /// <summary>
    /// Checked against a collection's full length before any item renders, so an oversized list
    /// fails outright rather than being cut short.
    /// </summary>
    public const int MaxLoopIterations = 2_000;
    /// <summary>
    /// One step is spent for each node visited, each if-branch condition tested and each loop item.
    /// For example, {{#each items}}{{name}}{{/each}} over three items costs 1 for the block, 3 for
    /// the items and 3 for the variable nodes, 7 in all.
    /// </summary>
    public const int MaxEvaluationSteps = 50_000;
    public const int MaxOutputChars = 2 * 1024 * 1024;

    /// <summary>
    /// Parsed trees keyed by the exact template text, compared ordinally, so templates that differ
    /// only in case are cached separately. Concurrent renders share these trees, which works
    /// because evaluation only reads them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<AstNode>> AstCache
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-type map of the readable, non-indexed public instance properties, built on the first
    /// lookup for a type; an inner map is not changed after it is added.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> PropertyCache = new();
    private const int MaxCachedTemplates = 2048;
    /// <summary>
    /// Only templates up to 65536 characters are looked up in or stored in the AST cache; longer
    /// ones, up to MaxTemplateLength, are parsed on every call.
    /// </summary>
    private const int MaxCacheableTemplateChars = 64 * 1024;
    private const int MaxCachedReflectionTypes = 1024;
    /// <summary>
    /// A reference type, so every recursive EvaluateNodes call decrements the same counter; a
    /// struct passed by value would give each nested block its own fresh copy.
    /// </summary>
    private sealed class EvaluationBudget
    {
        public int Remaining = MaxEvaluationSteps;
    }

    /// <summary>
    /// Returns null when the template parses and the parser's message otherwise; a successful check
    /// also fills the AST cache, so a later Render of the same short template skips parsing.
    /// </summary>
    public static string? ValidateSyntax(string template) => Compile(template).Error;

    private static (IReadOnlyList<AstNode>? Ast, string? Error) Compile(string template)
    {
        // A null template compiles to an empty node list with no error.
        if (template is null) return ([], null);
        if (template.Length > MaxTemplateLength) return (null, $"Template exceeds maximum size of {MaxTemplateLength} characters.");
        // The cache is consulted before any parsing, and a hit returns the stored tree as is.
        if (template.Length <= MaxCacheableTemplateChars
            && AstCache.TryGetValue(template, out var cachedAst))
            return (cachedAst, null);
        var nodeCount = 0;
        var pos = 0;
        // nodeCount and pos are shared by reference through the whole recursive descent, so the
        // node cap applies to the entire template and each nested call resumes where its caller
        // stopped.
        var (ast, closing, error) = ParseNodes(template, ref pos, 0, ref nodeCount, null);
        if (error is not null) return (null, error);
        if (closing is not null) return (null, "Unexpected tag '{{" + closing + "}}' without matching opening block.");
        if (ast is not null && template.Length <= MaxCacheableTemplateChars)
        {
            // A full cache is emptied wholesale rather than losing single entries, and then the
            // new tree is added; TryAdd simply does nothing if another thread stored the same
            // template first.
            if (AstCache.Count >= MaxCachedTemplates) AstCache.Clear();
            AstCache.TryAdd(template, ast);
        }
        return (ast, null);
    }

    /// <summary>
    /// Returns either the rendered output with both error fields null, or null output with an error
    /// code and a readable detail. Compile errors map to INVALID_TEMPLATE_SYNTAX; evaluation errors
    /// carry codes such as TEMPLATE_LOOP_LIMIT or MISSING_TEMPLATE_VARIABLE.
    /// </summary>
    public static (string? Output, string? ErrorCode, string? ErrorDetail) Render(
        string template,
        IReadOnlyDictionary<string, object?>? variables,
        bool htmlEscape,
        bool strictVariables,
        CancellationToken ct = default)
    {
        var (ast, compileError) = Compile(template);
        if (compileError is not null || ast is null)
            return (null, "INVALID_TEMPLATE_SYNTAX", compileError ?? "Invalid template syntax.");

        // The variable map becomes the root of the scope chain; a null map is replaced by an empty
        // case-insensitive dictionary, so lookups simply find nothing.
        var rootFrame = new ScopeFrame
        {
            Value = (object?)variables ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase),
        };
        var rootScope = rootFrame;

        // The starting capacity is the template length plus 128, capped at 65536: a 1000-character
        // template starts at 1128, and the builder grows past that as needed.
        var sb = new StringBuilder(Math.Min(template.Length + 128, MaxCacheableTemplateChars));
        // A fresh budget for each render, so the step limit applies per call and not per cached
        // template.
        var budget = new EvaluationBudget();
        var evalError = EvaluateNodes(ast, rootScope, sb, htmlEscape, strictVariables, 0, budget, ct);
        if (evalError is not null) return (null, evalError.Value.Code, evalError.Value.Detail);
        return (sb.ToString(), null, null);
    }

    /// <summary>
    /// Recursive descent over the raw text. Each call collects nodes until it meets a closing or
    /// else-like tag, which it returns as ClosingTag so that the caller that opened the block can
    /// check it. expectedClose is the opener's text and is null only at top level. Any error stops
    /// parsing at once and travels up as the third element, with Nodes null.
    /// </summary>
    private static (List<AstNode>? Nodes, string? ClosingTag, string? Error) ParseNodes(
        string src, ref int pos, int depth, ref int nodeCount, string? expectedClose)
    {
        // Checked on entry, so a body nested too deeply fails before any of its text is read.
        if (depth > MaxNestingDepth)
            return (null, null, $"Maximum template block nesting depth ({MaxNestingDepth}) exceeded.");

        var nodes = new List<AstNode>();
        var len = src.Length;

        while (pos < len)
        {
            // Text up to the next opening pair becomes one TextNode; a template with no tags
            // yields a single TextNode.
            var tagStart = src.IndexOf("{{", pos, StringComparison.Ordinal);
            if (tagStart < 0)
            {
                if (++nodeCount > MaxAstNodes) return (null, null, "Template has too many tokens.");
                nodes.Add(new TextNode(src[pos..]));
                pos = len;
                break;
            }

            if (tagStart > pos)
            {
                if (++nodeCount > MaxAstNodes) return (null, null, "Template has too many tokens.");
                nodes.Add(new TextNode(src[pos..tagStart]));
            }

            // The long comment form must be tested before the short one because both begin with
            // {{!. It ends at the first --}}, so a bare }} may appear inside it. Comments produce
            // no nodes.
            if (tagStart + 5 <= len && src.AsSpan(tagStart, 5).SequenceEqual("{{!--".AsSpan()))
            {
                var commentEnd = src.IndexOf("--}}", tagStart + 5, StringComparison.Ordinal);
                if (commentEnd < 0)
                    return (null, null, "Unclosed '{{!--' comment.");
                pos = commentEnd + 4;
                continue;
            }

            // The short comment ends at the first }}, so it cannot contain that pair.
            if (tagStart + 3 <= len && src[tagStart + 2] == '!')
            {
                var commentEnd = src.IndexOf("}}", tagStart + 3, StringComparison.Ordinal);
                if (commentEnd < 0)
                    return (null, null, "Unclosed '{{!' comment.");
                pos = commentEnd + 2;
                continue;
            }

            // Triple braces mark an unescaped variable that ends at the first }}}. The strict
            // comparison needs at least one character after the three braces; a template ending in
            // {{{ falls through and is reported as an unclosed {{ tag.
            if (tagStart + 3 < len && src[tagStart + 2] == '{')
            {
                var rawClose = src.IndexOf("}}}", tagStart + 3, StringComparison.Ordinal);
                if (rawClose < 0)
                    return (null, null, "Unclosed '{{{' raw variable tag.");
                var rawExpr = src[(tagStart + 3)..rawClose].Trim();
                pos = rawClose + 3;
                if (string.IsNullOrEmpty(rawExpr))
                    return (null, null, "Empty '{{{' expression.");
                if (++nodeCount > MaxAstNodes) return (null, null, "Template has too many tokens.");
                nodes.Add(new VarNode(rawExpr, Raw: true));
                continue;
            }

            // Every other tag ends at the first }} after its opening pair. The trimmed inner text
            // decides the tag kind below, and an empty {{ }} produces nothing.
            var tagClose = src.IndexOf("}}", tagStart + 2, StringComparison.Ordinal);
            if (tagClose < 0)
                return (null, null, "Unclosed '{{' tag.");

            var content = src[(tagStart + 2)..tagClose].Trim();
            pos = tagClose + 2;

            if (string.IsNullOrEmpty(content)) continue;

            // A closing tag ends the current body. It is returned as a slash plus the trimmed
            // name, so {{/ each }} becomes /each, and the opener compares that string exactly. At
            // top level there is no opener, so it is an error.
            if (content[0] == '/')
            {
                var closing = content[1..].Trim();
                if (expectedClose is null)
                    return (null, null, "Unexpected closing tag '{{/" + closing + "}}' without an open block.");
                return (nodes, "/" + closing, null);
            }

            // else, ^ and any tag that starts with else and a space also end a body, but only
            // inside a block; at top level they fall through and become ordinary variable tags.
            if (expectedClose is not null
                && (content.Equals("else", StringComparison.Ordinal)
                    || content.Equals("^", StringComparison.Ordinal)
                    || content.StartsWith("else ", StringComparison.Ordinal)))
            {
                return (nodes, content, null);
            }

            var firstChar = content[0];

            // {{&expr}} is the second raw form and behaves like triple braces.
            if (firstChar == '&')
            {
                var expr = content[1..].Trim();
                if (string.IsNullOrEmpty(expr))
                    return (null, null, "Empty '{{&' expression.");
                if (++nodeCount > MaxAstNodes) return (null, null, "Template has too many tokens.");
                nodes.Add(new VarNode(expr, Raw: true));
                continue;
            }

            // Block openers: the first word selects if or unless, each, or otherwise a generic
            // section named by the whole remaining text.
            if (firstChar == '#')
            {
                var inner = content[1..].Trim();
                var (keyword, rest) = SplitFirstWord(inner);

                if (keyword.Equals("if", StringComparison.Ordinal)
                    || keyword.Equals("unless", StringComparison.Ordinal))
                {
                    if (string.IsNullOrWhiteSpace(rest))
                        return (null, null, "'{{#" + keyword + "}}' requires a condition expression.");

                    // unless is an if whose first condition is inverted; later else-if branches
                    // are never inverted. So {{#unless a}}x{{else if b}}y{{/unless}} renders y
                    // only when both a and b are truthy.
                    var invert = keyword.Equals("unless", StringComparison.Ordinal);
                    var branches = new List<ConditionalBranch>(2);
                    List<AstNode> elseBodyIf = [];

                    var conditionExpr = rest;
                    var currentInvert = invert;

                    while (true)
                    {
                        // Each pass parses one branch body. The tag that ends it decides the next
                        // step: the matching close ends the block, any other close is an error,
                        // "else if" starts a new branch, and else or ^ begins the final else body.
                        var (body, innerClose, err) = ParseNodes(src, ref pos, depth + 1, ref nodeCount, keyword);
                        if (err is not null) return (null, null, err);

                        branches.Add(new ConditionalBranch(conditionExpr, currentInvert, body!));

                        if (innerClose is null)
                            return (null, null, "Unclosed '{{#" + keyword + "}}' block.");

                        if (innerClose.Equals("/" + keyword, StringComparison.Ordinal))
                            break;

                        if (innerClose.StartsWith('/'))
                            return (null, null, "Expected '{{/" + keyword + "}}' to close block, got '{{" + innerClose + "}}'.");

                        // else if X sets the condition for the next pass; any other else-prefixed
                        // clause, such as else unless, is rejected.
                        if (innerClose.StartsWith("else ", StringComparison.Ordinal))
                        {
                            var condStr = innerClose["else ".Length..].Trim();
                            var (condKeyword, condRest) = SplitFirstWord(condStr);
                            if (!condKeyword.Equals("if", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(condRest))
                                return (null, null, "Unsupported '{{" + innerClose + "}}' clause.");

                            conditionExpr = condRest;
                            currentInvert = false;
                            continue;
                        }

                        // After else or ^ exactly one more body is read, and it must end with the
                        // matching close; a second else there is an error.
                        var (elseBody, elseClose, elseErr) = ParseNodes(src, ref pos, depth + 1, ref nodeCount, keyword);
                        if (elseErr is not null) return (null, null, elseErr);
                        if (elseClose is null || !elseClose.Equals("/" + keyword, StringComparison.Ordinal))
                            return (null, null, "Expected '{{/" + keyword + "}}' to close block, got '{{" + elseClose + "}}'.");
                        elseBodyIf = elseBody!;
                        break;
                    }

                    // The whole if/unless chain counts as one node, on top of the nodes inside its
                    // bodies.
                    if (++nodeCount > MaxAstNodes) return (null, null, "Template has too many tokens.");
                    nodes.Add(new IfBlockNode(branches, elseBodyIf));
                    continue;
                }

                // each takes its collection expression from the rest of the tag, while its closing
                // tag is just {{/each}}, with no expression.
                if (keyword.Equals("each", StringComparison.Ordinal))
                {
                    if (string.IsNullOrWhiteSpace(rest))
                        return (null, null, "'{{#each}}' requires a collection expression.");

                    var (itemBody, itemClose, itemErr) = ParseNodes(src, ref pos, depth + 1, ref nodeCount, "each");
                    if (itemErr is not null) return (null, null, itemErr);
                    if (itemClose is null) return (null, null, "Unclosed '{{#each}}' block.");
                    // A close for some other name is an error. else, ^ or an else-prefixed tag,
                    // including else if, ends the item body and starts the body shown for an empty
                    // or missing collection.
                    if (itemClose.StartsWith('/') && !itemClose.Equals("/each", StringComparison.Ordinal))
                        return (null, null, "Expected '{{/each}}' to close block, got '{{" + itemClose + "}}'.");

                    var emptyBody = new List<AstNode>();
                    if (!itemClose.Equals("/each", StringComparison.Ordinal))
                    {
                        var (ebody, eclose, eerr) = ParseNodes(src, ref pos, depth + 1, ref nodeCount, "each");
                        if (eerr is not null) return (null, null, eerr);
                        if (eclose is null || !eclose.Equals("/each", StringComparison.Ordinal))
                            return (null, null, "Expected '{{/each}}' to close block, got '{{" + eclose + "}}'.");
                        emptyBody = ebody!;
                    }

                    if (++nodeCount > MaxAstNodes) return (null, null, "Template has too many tokens.");
                    nodes.Add(new EachBlockNode(rest, itemBody!, emptyBody));
                    continue;
                }

                {
                    if (string.IsNullOrWhiteSpace(keyword))
                        return (null, null, "Empty '{{#' block tag.");

                    // Generic section: the closing tag must repeat the complete opening text, so
                    // {{#user.address}} needs {{/user.address}}. The inner text is passed as
                    // expectedClose so that nested calls know they are inside a block.
                    var (bodyS, closingS, errS) = ParseNodes(src, ref pos, depth + 1, ref nodeCount, inner);
                    if (errS is not null) return (null, null, errS);
                    if (closingS is null) return (null, null, "Unclosed '{{#" + inner + "}}' section.");
                    if (closingS.StartsWith('/') && !closingS.Equals("/" + inner, StringComparison.Ordinal))
                        return (null, null, "Expected '{{/" + inner + "}}' to close section.");

                    var elseBodyS = new List<AstNode>();
                    // An else or ^ inside the section starts a second body, rendered when the
                    // value is falsy.
                    if (!closingS.Equals("/" + inner, StringComparison.Ordinal))
                    {
                        var (ebody, eclose, eerr) = ParseNodes(src, ref pos, depth + 1, ref nodeCount, inner);
                        if (eerr is not null) return (null, null, eerr);
                        if (eclose is null || !eclose.Equals("/" + inner, StringComparison.Ordinal))
                            return (null, null, "Expected '{{/" + inner + "}}' to close section.");
                        elseBodyS = ebody!;
                    }

                    if (++nodeCount > MaxAstNodes) return (null, null, "Template has too many tokens.");
                    nodes.Add(new SectionBlockNode(inner, Inverted: false, bodyS!, elseBodyS));
                    continue;
                }
            }

            // A lone ^ is excluded here: inside a block it was already taken as an else, and at
            // top level it becomes a variable tag. The close must match the inner text exactly.
            if (firstChar == '^' && content.Length > 1)
            {
                var inner = content[1..].Trim();
                var (bodyI, closingI, errI) = ParseNodes(src, ref pos, depth + 1, ref nodeCount, inner);
                if (errI is not null) return (null, null, errI);
                if (closingI is null || !closingI.Equals("/" + inner, StringComparison.Ordinal))
                    return (null, null, "Unclosed '{{^" + inner + "}}' inverted section.");

                if (++nodeCount > MaxAstNodes) return (null, null, "Template has too many tokens.");
                nodes.Add(new SectionBlockNode(inner, Inverted: true, bodyI!, []));
                continue;
            }

            // Anything else is an escaped variable tag. Helper calls such as upper name are kept
            // as raw text and split only at render time.
            if (++nodeCount > MaxAstNodes) return (null, null, "Template has too many tokens.");
            nodes.Add(new VarNode(content, Raw: false));
        }

        // The text ran out while a block was still open; the message names the innermost open
        // block.
        if (expectedClose is not null)
            return (null, null, "Unclosed '{{#" + expectedClose + "}}' block at end of template.");

        return (nodes, null, null);
    }

    /// <summary>
    /// Walks one list of nodes in the given scope, appends to sb, and returns the first error as a
    /// code and detail, or null on success. Nested bodies recurse with depth + 1 and the same
    /// budget, so a failure deep inside returns straight up through every caller and nothing more
    /// is appended.
    /// </summary>
    private static (string Code, string Detail)? EvaluateNodes(
        IReadOnlyList<AstNode> nodes,
        ScopeFrame scope,
        StringBuilder sb,
        bool htmlEscape,
        bool strictVariables,
        int depth,
        EvaluationBudget budget,
        CancellationToken ct)
    {
        // Applies the parser's depth limit to evaluation as well.
        if (depth > MaxNestingDepth)
            return ("TEMPLATE_DEPTH_EXCEEDED", $"Maximum template evaluation depth ({MaxNestingDepth}) exceeded.");

        foreach (var node in nodes)
        {
            // Cancellation, budget and output size are checked before each node. The size check
            // runs before appending, so it halts a render once the text has already passed the
            // cap.
            if (ct.IsCancellationRequested)
                return ("TEMPLATE_RENDER_CANCELLED", "Template rendering was cancelled.");
            if (--budget.Remaining < 0)
                return ("TEMPLATE_COMPLEXITY_LIMIT",
                    $"Template evaluation exceeded the maximum step budget ({MaxEvaluationSteps}).");
            if (sb.Length > MaxOutputChars)
                return ("TEMPLATE_OUTPUT_TOO_LARGE",
                    $"Rendered template output exceeds {MaxOutputChars} characters.");

            switch (node)
            {
                case TextNode text:
                    sb.Append(text.Text);
                    break;

                case VarNode varNode:
                {
                    // In strict mode a name that resolves nowhere is an error, while a name that
                    // exists with a null value is found and renders as empty. Outside strict mode
                    // missing names render nothing.
                    var (found, raw, token) = EvaluateExpressionToString(varNode.Expression, scope, strictVariables);
                    if (!found && strictVariables && token is not null)
                        return ("MISSING_TEMPLATE_VARIABLE", $"Missing required template variable '{token}'.");

                    if (string.IsNullOrEmpty(raw)) break;
                    // HTML encoding applies only when the caller asks for it and the tag is not
                    // one of the raw forms.
                    sb.Append(htmlEscape && !varNode.Raw ? System.Net.WebUtility.HtmlEncode(raw) : raw);
                    break;
                }

                // Branches are tested in order and only the first truthy one renders. Conditions
                // are resolved as plain paths, so helpers are not applied there, and a missing
                // name is just falsy, even in strict mode.
                case IfBlockNode ifBlock:
                {
                    var matched = false;
                    foreach (var branch in ifBlock.Branches)
                    {
                        if (ct.IsCancellationRequested)
                            return ("TEMPLATE_RENDER_CANCELLED", "Template rendering was cancelled.");
                        if (--budget.Remaining < 0)
                            return ("TEMPLATE_COMPLEXITY_LIMIT",
                                $"Template evaluation exceeded the maximum step budget ({MaxEvaluationSteps}).");

                        var (_, condVal) = ResolvePath(scope, branch.ConditionExpr ?? string.Empty);
                        var conditionTruthy = IsTruthy(condVal);
                        if (branch.InvertCondition) conditionTruthy = !conditionTruthy;

                        if (conditionTruthy)
                        {
                            matched = true;
                            var err = EvaluateNodes(branch.Body, scope, sb, htmlEscape, strictVariables, depth + 1, budget, ct);
                            if (err is not null) return err;
                            break;
                        }
                    }

                    // The else body runs only when no branch matched.
                    if (!matched && ifBlock.ElseBody.Count > 0)
                    {
                        var err = EvaluateNodes(ifBlock.ElseBody, scope, sb, htmlEscape, strictVariables, depth + 1, budget, ct);
                        if (err is not null) return err;
                    }

                    break;
                }

                case EachBlockNode eachBlock:
                {
                    // A missing name, a value that is not a list and an empty list all lead to the
                    // empty body; each never treats a single object as a one-item list.
                    var (_, coll) = ResolvePath(scope, eachBlock.CollectionExpr);
                    var list = MaterializeList(coll);

                    if (list is null or { Count: 0 })
                    {
                        if (eachBlock.EmptyBody.Count > 0)
                        {
                            var err = EvaluateNodes(eachBlock.EmptyBody, scope, sb, htmlEscape, strictVariables, depth + 1, budget, ct);
                            if (err is not null) return err;
                        }
                        break;
                    }

                    // The whole list is measured before any item renders, so a 2001-item list
                    // produces no item output at all.
                    if (list.Count > MaxLoopIterations)
                        return ("TEMPLATE_LOOP_LIMIT",
                            $"Collection '{eachBlock.CollectionExpr}' exceeds the limit of {MaxLoopIterations} items.");

                    for (var i = 0; i < list.Count; i++)
                    {
                        if (ct.IsCancellationRequested)
                            return ("TEMPLATE_RENDER_CANCELLED", "Template rendering was cancelled.");
                        if (--budget.Remaining < 0)
                            return ("TEMPLATE_COMPLEXITY_LIMIT",
                                $"Template evaluation exceeded the maximum step budget ({MaxEvaluationSteps}).");

                        // Each item gets its own frame, linked to the enclosing scope and carrying
                        // the position used by @index, @first and @last. Names not found on the
                        // item fall back to outer frames.
                        var frame = new ScopeFrame { Value = list[i], Parent = scope, Index = i, First = i == 0, Last = i == list.Count - 1 };
                        var err = EvaluateNodes(eachBlock.ItemBody, frame, sb, htmlEscape, strictVariables, depth + 1, budget, ct);
                        if (err is not null) return err;
                    }

                    break;
                }

                case SectionBlockNode sectionBlock:
                {
                    // Falsy values skip the body or render the else body, lists repeat the body
                    // once per item, and any other truthy value renders it once with that value as
                    // the current scope.
                    var (_, sectVal) = ResolvePath(scope, sectionBlock.SectionExpr);
                    var truthy = IsTruthy(sectVal);

                    if (sectionBlock.Inverted)
                    {
                        if (!truthy)
                        {
                            var err = EvaluateNodes(sectionBlock.Body, scope, sb, htmlEscape, strictVariables, depth + 1, budget, ct);
                            if (err is not null) return err;
                        }
                        break;
                    }

                    if (!truthy)
                    {
                        if (sectionBlock.ElseBody.Count > 0)
                        {
                            var err = EvaluateNodes(sectionBlock.ElseBody, scope, sb, htmlEscape, strictVariables, depth + 1, budget, ct);
                            if (err is not null) return err;
                        }
                        break;
                    }

                    // An empty list counts as falsy and was handled above, so a list reaching this
                    // point has at least one item.
                    var sectList = MaterializeList(sectVal);
                    if (sectList is not null)
                    {
                        if (sectList.Count > MaxLoopIterations)
                            return ("TEMPLATE_LOOP_LIMIT",
                                $"Section '{sectionBlock.SectionExpr}' exceeds {MaxLoopIterations} items.");
                        for (var i = 0; i < sectList.Count; i++)
                        {
                            if (ct.IsCancellationRequested)
                                return ("TEMPLATE_RENDER_CANCELLED", "Template rendering was cancelled.");
                            if (--budget.Remaining < 0)
                                return ("TEMPLATE_COMPLEXITY_LIMIT",
                                    $"Template evaluation exceeded the maximum step budget ({MaxEvaluationSteps}).");
                            var frame = new ScopeFrame { Value = sectList[i], Parent = scope, Index = i, First = i == 0, Last = i == sectList.Count - 1 };
                            var err = EvaluateNodes(sectionBlock.Body, frame, sb, htmlEscape, strictVariables, depth + 1, budget, ct);
                            if (err is not null) return err;
                        }
                    }
                    else
                    {
                        // A truthy value that is not a list, such as an object or the number 5,
                        // becomes the current scope for one rendering. Its frame has no Index, so
                        // @index inside still reports an enclosing loop.
                        var frame = new ScopeFrame { Value = sectVal!, Parent = scope };
                        var err = EvaluateNodes(sectionBlock.Body, frame, sb, htmlEscape, strictVariables, depth + 1, budget, ct);
                        if (err is not null) return err;
                    }

                    break;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns Found with the formatted text, or Found false with the failing token so that strict
    /// mode can name it. A known helper name followed by at least one argument is applied;
    /// otherwise the whole expression is one path, so {{upper}} alone looks up a variable called
    /// upper.
    /// </summary>
    private static (bool Found, string Raw, string? MissingToken) EvaluateExpressionToString(
        string expr, ScopeFrame scope, bool strictVariables)
    {
        var tokens = TokenizeHelperExpression(expr);

        if (tokens.Count >= 2)
        {
            var helper = tokens[0];

            // upper and lower use only the first argument and convert with the invariant culture;
            // a quoted literal argument never counts as missing.
            if (helper.Equals("upper", StringComparison.Ordinal))
            {
                var (found, val) = ResolveTokenOrLiteral(scope, tokens[1]);
                if (!found && strictVariables && !IsQuotedLiteral(tokens[1]))
                    return (false, string.Empty, tokens[1]);
                return (true, FormatScalar(val).ToUpperInvariant(), null);
            }

            if (helper.Equals("lower", StringComparison.Ordinal))
            {
                var (found, val) = ResolveTokenOrLiteral(scope, tokens[1]);
                if (!found && strictVariables && !IsQuotedLiteral(tokens[1]))
                    return (false, string.Empty, tokens[1]);
                return (true, FormatScalar(val).ToLowerInvariant(), null);
            }

            // default renders its first argument if that formats to non-empty text, otherwise its
            // second argument, otherwise nothing, and it never reports a missing name. With name
            // absent, null or empty, default name "n/a" renders n/a.
            if (helper.Equals("default", StringComparison.Ordinal))
            {
                var (pathFound, pathVal) = ResolveTokenOrLiteral(scope, tokens[1]);
                var pathAsString = pathFound ? FormatScalar(pathVal) : string.Empty;
                if (!string.IsNullOrEmpty(pathAsString))
                    return (true, pathAsString, null);

                if (tokens.Count >= 3)
                {
                    var (_, fallback) = ResolveTokenOrLiteral(scope, tokens[2]);
                    return (true, FormatScalar(fallback), null);
                }
                return (true, string.Empty, null);
            }
        }

        // Not a helper: the trimmed expression is resolved as a path through the scope chain.
        var (found2, rawObj) = ResolvePath(scope, expr);
        if (!found2)
            return (false, string.Empty, expr);

        return (true, FormatScalar(rawObj), null);
    }

    /// <summary>
    /// A quoted token yields its text without the surrounding quotes and always counts as found.
    /// </summary>
    private static (bool Found, object? Value) ResolveTokenOrLiteral(ScopeFrame scope, string token)
    {
        if (IsQuotedLiteral(token))
            return (true, token[1..^1]);

        return ResolvePath(scope, token);
    }

    private static bool IsQuotedLiteral(string token) =>
        token.Length >= 2
        && ((token[0] == '"' && token[^1] == '"') || (token[0] == '\'' && token[^1] == '\''));

    /// <summary>
    /// Splits on whitespace but keeps each quoted run as one token with its quotes restored, so
    /// default name "no name" gives the three tokens default, name and "no name". Inside quotes a
    /// backslash keeps only the next character, so 'it\'s' becomes 'it's', and an unterminated
    /// quote still gets a closing quote appended.
    /// </summary>
    private static List<string> TokenizeHelperExpression(string expr)
    {
        var tokens = new List<string>(4);
        var i = 0;
        while (i < expr.Length)
        {
            while (i < expr.Length && char.IsWhiteSpace(expr[i])) i++;
            if (i >= expr.Length) break;

            var c = expr[i];
            if (c == '"' || c == '\'')
            {
                var quote = expr[i++];
                var sb = new StringBuilder();
                sb.Append(quote);
                while (i < expr.Length && expr[i] != quote)
                {
                    if (expr[i] == '\\' && i + 1 < expr.Length)
                    {
                        i++;
                        sb.Append(expr[i++]);
                    }
                    else
                    {
                        sb.Append(expr[i++]);
                    }
                }
                sb.Append(quote);
                if (i < expr.Length && expr[i] == quote) i++;
                tokens.Add(sb.ToString());
            }
            else
            {
                var start = i;
                while (i < expr.Length && !char.IsWhiteSpace(expr[i])) i++;
                tokens.Add(expr[start..i]);
            }
        }
        return tokens;
    }

    /// <summary>
    /// Splits at the first whitespace character and trims the rest, so "if  user.active" gives if
    /// and user.active; text with no whitespace returns itself and an empty remainder.
    /// </summary>
    private static (string Keyword, string Remainder) SplitFirstWord(string s)
    {
        var i = 0;
        while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
        if (i < s.Length)
            return (s[..i], s[(i + 1)..].Trim());
        return (s, string.Empty);
    }

    /// <summary>
    /// Returns whether the path exists, with its JSON-unwrapped value. Plain names are searched
    /// outward from the current frame to the root, so inside a loop {{title}} finds a root-level
    /// title when the item has none. ../ prefixes restrict the search to one ancestor, and this.
    /// restricts it to the current frame.
    /// </summary>
    private static (bool Found, object? Value) ResolvePath(ScopeFrame scope, string rawPath)
    {
        var path = rawPath.Trim();

        if (path is "." or "this")
            return (true, UnwrapJsonValue(scope.Value));

        // Loop metadata comes from the nearest frame that has it, so inside a section nested in an
        // each it still reports the loop's position; outside any loop it is not found.
        if (path == "@index")
        {
            for (var f = scope; f is not null; f = f.Parent)
                if (f.Index.HasValue) return (true, f.Index.Value);
            return (false, null);
        }
        if (path == "@first")
        {
            for (var f = scope; f is not null; f = f.Parent)
                if (f.First.HasValue) return (true, f.First.Value);
            return (false, null);
        }
        if (path == "@last")
        {
            for (var f = scope; f is not null; f = f.Parent)
                if (f.Last.HasValue) return (true, f.Last.Value);
            return (false, null);
        }

        var start = scope;
        var hasParentPrefix = false;
        // Each ../ climbs one frame, and climbing past the root makes the path not found. For
        // example, ../../x from a frame two loops deep looks only at the root.
        while (path.StartsWith("../", StringComparison.Ordinal))
        {
            hasParentPrefix = true;
            start = start?.Parent;
            path = path[3..];
        }
        if (start is null) return (false, null);

        // A bare ../ leaves an empty remainder and yields the parent frame's value itself.
        if (path is "." or "this" or "")
            return (true, UnwrapJsonValue(start.Value));

        if (path.StartsWith("this.", StringComparison.Ordinal))
        {
            path = path[5..];
            return TryResolveSegments(start.Value, path.Split('.', StringSplitOptions.RemoveEmptyEntries));
        }

        // Empty segments are dropped, so a..b is read as a.b.
        var segments = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0) return (false, null);

        // With an explicit parent prefix there is no outward fallback; only that one frame is
        // searched.
        if (hasParentPrefix)
            return TryResolveSegments(start.Value, segments);

        for (var f = start; f is not null; f = f.Parent)
        {
            var (found, val) = TryResolveSegments(f.Value, segments);
            if (found) return (true, val);
        }

        return (false, null);
    }

    /// <summary>
    /// Follows the segments one property at a time and unwraps JSON at each step. A null part-way
    /// along means not found, while a null at the end is found with a null value.
    /// </summary>
    private static (bool Found, object? Value) TryResolveSegments(object? current, string[] segments)
    {
        var cursor = UnwrapJsonValue(current);
        for (var i = 0; i < segments.Length; i++)
        {
            if (cursor is null) return (false, null);
            var (found, val) = TryGetProperty(cursor, segments[i]);
            if (!found) return (false, null);
            cursor = UnwrapJsonValue(val);
        }
        return (true, cursor);
    }

    /// <summary>
    /// Each case tries the exact key first and then a case-insensitive scan that returns the first
    /// match in enumeration order. Numeric segments index arrays and lists but accept digits only,
    /// with no sign or spaces, so items.0 reaches the first item and items.-1 is not found.
    /// </summary>
    private static (bool Found, object? Value) TryGetProperty(object target, string key)
    {
        switch (target)
        {
            case JsonElement je:
                if (je.ValueKind == JsonValueKind.Object)
                {
                    if (je.TryGetProperty(key, out var jsonVal)) return (true, jsonVal);
                    foreach (var prop in je.EnumerateObject())
                    {
                        if (prop.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                            return (true, prop.Value);
                    }
                }
                else if (je.ValueKind == JsonValueKind.Array && int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                {
                    // JSON array elements are reached by walking the array up to the index, and an
                    // index past the end is not found.
                    var i = 0;
                    foreach (var item in je.EnumerateArray())
                    {
                        if (i == index) return (true, item);
                        i++;
                    }
                }
                return (false, null);

            case JsonObject jo:
                if (jo.TryGetPropertyValue(key, out var jn)) return (true, jn);
                foreach (var kvp in jo)
                {
                    if (kvp.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                        return (true, kvp.Value);
                }
                return (false, null);

            // The two read-only dictionary shapes are tried before the non-generic IDictionary; a
            // Dictionary<string, object?> matches the first of them.
            case IReadOnlyDictionary<string, object?> objDict:
                if (objDict.TryGetValue(key, out var v1)) return (true, v1);
                foreach (var kvp in objDict)
                {
                    if (kvp.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                        return (true, kvp.Value);
                }
                return (false, null);

            case IReadOnlyDictionary<string, string?> strDict:
                if (strDict.TryGetValue(key, out var v2)) return (true, v2);
                foreach (var kvp in strDict)
                {
                    if (kvp.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                        return (true, kvp.Value);
                }
                return (false, null);

            case IDictionary idict:
                if (idict.Contains(key)) return (true, idict[key]);
                foreach (DictionaryEntry de in idict)
                {
                    if (de.Key is string ks && ks.Equals(key, StringComparison.OrdinalIgnoreCase))
                        return (true, de.Value);
                }
                return (false, null);

            // An IList whose key is not a valid in-range index falls through to the reflection
            // case, so list.Count resolves through the public Count property.
            case IList list when int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var index2) && index2 >= 0 && index2 < list.Count:
                return (true, list[index2]);

            // Ordinary objects expose only public readable properties without index parameters,
            // matched case-insensitively; fields and methods are never reachable. When two
            // properties differ only in case, the first one listed keeps the name.
            default:
                var type = target.GetType();
                if (!PropertyCache.TryGetValue(type, out var propMap))
                {
                    // At 1024 cached types the whole cache is emptied before the new type is
                    // added. Two threads building the map for the same type each use their own
                    // copy, and only one copy is stored.
                    if (PropertyCache.Count >= MaxCachedReflectionTypes)
                        PropertyCache.Clear();
                    propMap = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
                    foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (prop.CanRead && prop.GetIndexParameters().Length == 0)
                            propMap.TryAdd(prop.Name, prop);
                    }
                    PropertyCache.TryAdd(type, propMap);
                }

                if (propMap.TryGetValue(key, out var pp))
                    return (true, pp.GetValue(target));

                return (false, null);
        }
    }

    /// <summary>
    /// Converts JSON leaves to CLR values so that the rest of the code can test and format them:
    /// null and undefined become null, booleans bool, strings string, and numbers long when they
    /// fit in 64 bits and double otherwise, so 3 becomes 3L and 3.5 becomes 3.5. JSON objects and
    /// arrays pass through unchanged.
    /// </summary>
    private static object? UnwrapJsonValue(object? val)
    {
        if (val is JsonElement je)
        {
            return je.ValueKind switch
            {
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => je.GetString(),
                JsonValueKind.Number => je.TryGetInt64(out var l) ? l : je.GetDouble(),
                _ => je,
            };
        }

        if (val is JsonValue jv)
        {
            // Tried in the order bool, long, double, string. A JsonValue matching none of these (a
            // constructed node holding an int, decimal or date, say) gives its CLR value.
            if (jv.TryGetValue(out bool b)) return b;
            if (jv.TryGetValue(out long l)) return l;
            if (jv.TryGetValue(out double d)) return d;
            if (jv.TryGetValue(out string? s)) return s;
            if (jv.TryGetValue(out object? o)) return o;
        }

        return val;
    }

    /// <summary>
    /// null, false, empty strings, numeric zero, NaN and empty collections are falsy. A JSON object
    /// element is truthy even when empty, and a JSON array element is truthy only when it has
    /// items. The IEnumerable case reads at most one element, and dictionaries that are not an
    /// ICollection drop through to the final truthy default.
    /// </summary>
    public static bool IsTruthy(object? raw)
    {
        var val = UnwrapJsonValue(raw);
        return val switch
        {
            null => false,
            bool b => b,
            string s => s.Length > 0,
            sbyte sb => sb != 0,
            byte b2 => b2 != 0,
            short s2 => s2 != 0,
            ushort u2 => u2 != 0,
            int i2 => i2 != 0,
            uint u3 => u3 != 0,
            long l => l != 0,
            ulong u4 => u4 != 0,
            float f => f != 0f && !float.IsNaN(f),
            double d => d != 0d && !double.IsNaN(d),
            decimal m => m != 0m,
            JsonElement je => je.ValueKind != JsonValueKind.Array || je.GetArrayLength() > 0,
            JsonArray ja => ja.Count > 0,
            ICollection coll => coll.Count > 0,
            IEnumerable enumerable when !(val is IDictionary || val is IReadOnlyDictionary<string, object?> || val is IReadOnlyDictionary<string, string?>) => enumerable.Cast<object>().Any(),
            _ => true,
        };
    }

    /// <summary>
    /// Returns the value as a list of unwrapped items, or null when the value is not list-like.
    /// Strings, dictionaries and JSON objects are excluded even though they are enumerable, so a
    /// string is never looped character by character.
    /// </summary>
    private static List<object?>? MaterializeList(object? raw)
    {
        if (raw is null || raw is string or IDictionary or IReadOnlyDictionary<string, object?> or IReadOnlyDictionary<string, string?> or JsonObject)
            return null;

        if (raw is JsonElement je)
        {
            if (je.ValueKind != JsonValueKind.Array) return null;
            var list = new List<object?>(je.GetArrayLength());
            foreach (var item in je.EnumerateArray())
                list.Add(UnwrapJsonValue(item));
            return list;
        }

        if (raw is JsonArray ja)
            return [.. ja.Select(x => UnwrapJsonValue(x))];

        if (raw is IEnumerable enumerable)
        {
            var list = new List<object?>();
            foreach (var item in enumerable)
            {
                list.Add(UnwrapJsonValue(item));
                // Enumeration stops once the list holds MaxLoopIterations + 2 items. That is
                // enough for the caller's length check to fail, without draining a very long or
                // endless sequence.
                if (list.Count > MaxLoopIterations + 1) break;
            }
            return list;
        }

        return null;
    }

    /// <summary>
    /// Turns a resolved value into output text that does not depend on the server culture. Dates
    /// and times become UTC in a fixed year-month-day hour:minute:second form followed by UTC, and
    /// a DateTime of unspecified kind is treated as local time when converted. Other formattable
    /// values use the invariant culture, so 1.5 stays 1.5, booleans become lowercase, and JSON
    /// objects or arrays render as nothing. The date cases sit above IFormattable because both date
    /// types are themselves formattable.
    /// </summary>
    private static string FormatScalar(object? raw)
    {
        var val = UnwrapJsonValue(raw);
        return val switch
        {
            null => string.Empty,
            string s => s,
            bool b => b ? "true" : "false",
            DateTimeOffset dto => dto.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture),
            DateTime dt => dt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture),
            IFormattable fmt => fmt.ToString(null, CultureInfo.InvariantCulture),
            JsonElement je => je.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? string.Empty : je.ToString(),
            JsonNode => string.Empty,
            _ => val.ToString() ?? string.Empty,
        };
    }

    /// <summary>
    /// Immutable tree nodes produced by the parser. The lists inside them are not changed after
    /// parsing, which lets cached trees be shared between renders.
    /// </summary>
    private abstract record AstNode;
    private sealed record TextNode(string Text) : AstNode;
    private sealed record VarNode(string Expression, bool Raw) : AstNode;
    /// <summary>
    /// ConditionExpr is the path tested for one branch; InvertCondition is set only on the first
    /// branch of an unless block.
    /// </summary>
    private sealed record ConditionalBranch(string? ConditionExpr, bool InvertCondition, List<AstNode> Body);
    private sealed record IfBlockNode(List<ConditionalBranch> Branches, List<AstNode> ElseBody) : AstNode;
    /// <summary>
    /// EmptyBody holds what follows an else in an each block; it renders when the collection is
    /// missing, not a list, or empty.
    /// </summary>
    private sealed record EachBlockNode(string CollectionExpr, List<AstNode> ItemBody, List<AstNode> EmptyBody) : AstNode;
    /// <summary>
    /// Used for both {{#path}} and {{^path}}; inverted sections always have an empty ElseBody.
    /// </summary>
    private sealed record SectionBlockNode(string SectionExpr, bool Inverted, List<AstNode> Body, List<AstNode> ElseBody) : AstNode;

    /// <summary>
    /// One link in the scope chain. The root frame holds the variable map, and each loop item and
    /// each rendered non-list section pushes a frame whose Parent is the enclosing scope.
    /// </summary>
    private sealed class ScopeFrame
    {
        public required object? Value { get; init; }
        public ScopeFrame? Parent { get; init; }
        public int? Index { get; init; }
        public bool? First { get; init; }
        public bool? Last { get; init; }
    }
}
