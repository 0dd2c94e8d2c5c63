/*
 * Compiles one visual rule with an AI condition that moves the message to Sales, and runs it
 * through the Sieve engine. The resolver returns a fixed decision and records each query it
 * receives. The tests pin down the confidence floor, category matching, the cases that fail
 * closed, and the upload check that asks the resolver whether the AI extension may be used in a
 * scope.
 */
using Evribex.Sieve;
using Evribex.Sieve.Models;
using Xunit;

namespace Evribex.Tests.Sieve;

/// <summary>AI conditions in rules: asked through the resolver, held to the confidence floor, closed without one.</summary>
public class SieveAiConditionTests
{
    /// <summary>Answers every question with a fixed decision and records what it was asked.</summary>
    private sealed class FixedResolver(SieveAiDecision answer, string? denyReason = null) : ISieveAiResolver
    {
        /// <summary>
        /// Each AskAsync call adds the query and the message, so tests can inspect what the engine
        /// passed.
        /// </summary>
        public List<(SieveAiQuery Query, SieveMessageContext Message)> Asked { get; } = [];

        public bool ExtensionOffered => true;

        /// <summary>
        /// A null deny reason allows the extension; any text denies it.
        /// </summary>
        public ValueTask<string?> DenyReasonAsync(SieveAiScope scope, CancellationToken ct = default) => new(denyReason);

        public ValueTask<SieveAiDecision> AskAsync(SieveAiQuery query, SieveMessageContext message, CancellationToken ct = default)
        {
            Asked.Add((query, message));
            return new(answer);
        }
    }

    private static readonly SieveMessageContext Message = new()
    {
        EnvelopeFrom = "carol@partner.example",
        EnvelopeTo = "alice@evribex.test",
        Headers = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase) { ["Subject"] = ["Quote"] },
    };

    /// <summary>
    /// Every script in these tests is this single rule; only its condition changes.
    /// </summary>
    private static string Script(VisualRuleCondition condition) => VisualRuleCompiler.Compile(
    [
        new VisualRule
        {
            Name = "AI",
            Conditions = [condition],
            Actions = [new VisualRuleAction { Type = VisualActionType.MoveToFolder, Value = "Sales" }],
        },
    ]);

    [Fact]
    public async Task Question_condition_files_the_message_only_above_its_confidence()
    {
        var script = Script(new VisualRuleCondition { Field = VisualField.Ai, Value = "Is this a sales lead?", AiConfidence = 80 });
        // UsesAi detects the AI condition in the compiled text.
        Assert.True(SieveEngine.UsesAi(script));
        var engine = new SieveEngine();

        // The confidence 0.8 equals the floor of 80, and the message is filed; 0.79 below does not
        // file it, so the floor is inclusive.
        var sure = new FixedResolver(new SieveAiDecision(true, true, string.Empty, 0.8, "local", string.Empty));
        var filed = await engine.EvaluateAsync(script, Message, sure);
        Assert.Equal(["Sales"], filed.TargetFolders);
        // The engine hands the resolver the same message context object the test passed in.
        Assert.Same(Message, Assert.Single(sure.Asked).Message);
        Assert.Equal("Is this a sales lead?", sure.Asked[0].Query.Question);
        // The delivery pipeline publishes trace lines that start with "ai :".
        Assert.Contains(filed.ExecutionTrace, l => l.StartsWith("ai :question \"Is this a sales lead?\" :confidence 80", StringComparison.Ordinal));

        var unsure = new FixedResolver(new SieveAiDecision(true, true, string.Empty, 0.79, "local", string.Empty));
        Assert.Empty((await engine.EvaluateAsync(script, Message, unsure)).TargetFolders);

        // A decision reporting no provider leaves the message unfiled.
        var unavailable = new FixedResolver(SieveAiDecision.Unavailable("no provider"));
        Assert.Empty((await engine.EvaluateAsync(script, Message, unavailable)).TargetFolders);

        // Without a resolver the condition fails closed.
        Assert.Empty(engine.Evaluate(script, Message).TargetFolders);
    }

    [Fact]
    public async Task Category_condition_matches_the_expected_label_and_not_others()
    {
        // The value "billing" is matched against the listed categories regardless of case; the
        // query below carries the listed spelling "Billing".
        var script = Script(new VisualRuleCondition { Field = VisualField.Ai, Value = "billing", AiCategories = ["Billing", "Support", "Sales"] });
        var engine = new SieveEngine();

        // The upper-case answer still matches, and with no AiConfidence set, a 0.5 answer files
        // the message.
        var billing = new FixedResolver(new SieveAiDecision(true, false, "BILLING", 0.5, "local", string.Empty));
        Assert.Equal(["Sales"], (await engine.EvaluateAsync(script, Message, billing)).TargetFolders);
        Assert.Equal(["Billing"], billing.Asked[0].Query.ExpectedLabels);

        // A different label does not match, even at 0.99.
        var support = new FixedResolver(new SieveAiDecision(true, false, "Support", 0.99, "local", string.Empty));
        Assert.Empty((await engine.EvaluateAsync(script, Message, support)).TargetFolders);
    }

    [Fact]
    public async Task Upload_of_an_ai_script_needs_a_resolver_that_allows_it()
    {
        var script = Script(new VisualRuleCondition { Field = VisualField.Ai, Value = "Is this a sales lead?" });
        var scope = new SieveAiScope(null, "evribex.test", false);
        var allowing = new FixedResolver(SieveAiDecision.Unavailable("unused"));
        var denying = new FixedResolver(SieveAiDecision.Unavailable("unused"), denyReason: "not enabled");

        // Called as an extension on the resolver; a null deny reason means the upload is allowed.
        Assert.Null(await allowing.UploadDenyReasonAsync(script, scope));
        Assert.Equal("Extension \"vnd.evribex.ai\" is not available: not enabled", await denying.UploadDenyReasonAsync(script, scope));
        // With no resolver at all, the text says the extension is not available on this server.
        Assert.Equal("Extension \"vnd.evribex.ai\" is not available on this server.",
            await SieveAiExtension.UploadDenyReasonAsync(null, script, scope));
        // A script without the extension passes even where AI is denied.
        Assert.Null(await denying.UploadDenyReasonAsync("keep;", scope));

        // Validate alone rejects an unknown vendor extension and an ai test without its require
        // line.
        Assert.False(SieveEngine.Validate("require \"vnd.evribex.other\";").Ok);
        Assert.False(SieveEngine.Validate("if ai :question \"x\" { keep; }").Ok);
    }
}
