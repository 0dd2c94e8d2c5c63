/*
 * Builds visual rules in code, compiles them with VisualRuleCompiler into Sieve text, and runs
 * that text through SieveEngine against one fixed invoice message. Only the subject, the
 * attachment flag and extra headers vary per test. The result's target folders, keep, discard,
 * reject reason, flags and trace show what the compiled script did. One test instead feeds a
 * hand-written script with a syntax error to both Validate and Evaluate.
 */
using Evribex.Sieve;
using Evribex.Sieve.Models;
using Xunit;

namespace Evribex.Tests.Sieve;

/// <summary>
/// Sieve at delivery: a visual rule compiled to a script, run on a message, and a broken script refused
/// at upload.
/// </summary>
public class VisualRuleDeliveryTests
{
    /// <summary>
    /// Header names are matched case-insensitively, and extra headers replace or add by name, so an
    /// extra 'subject' entry would overwrite the Subject set here. The envelope, size and body are
    /// the same in every test.
    /// </summary>
    private static SieveMessageContext Message(string subject, bool hasAttachments = false,
        Dictionary<string, IReadOnlyList<string>>? extraHeaders = null)
    {
        var headers = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["From"] = ["Billing <billing@shop.example>"],
            ["To"] = ["alice@evribex.test"],
            ["Subject"] = [subject],
        };
        // Null extraHeaders falls back to an empty collection, leaving the three default headers.
        foreach (var (name, values) in extraHeaders ?? []) headers[name] = values;
        return new SieveMessageContext
        {
            EnvelopeFrom = "billing@shop.example",
            EnvelopeTo = "alice@evribex.test",
            SizeBytes = 2048,
            HasAttachments = hasAttachments,
            BodyText = "Please find your invoice attached.",
            Headers = headers,
        };
    }

    [Fact]
    public void Compiled_visual_rule_files_matching_message_into_folder()
    {
        var script = VisualRuleCompiler.Compile(
        [
            new VisualRule
            {
                Name = "Invoices",
                Conditions = [new VisualRuleCondition { Field = VisualField.Subject, Operator = VisualOperator.Contains, Value = "invoice" }],
                Actions = [new VisualRuleAction { Type = VisualActionType.MoveToFolder, Value = "Finance" }],
            },
        ]);

        // fileinto must be declared in the compiled script's require line.
        Assert.Contains("require [\"fileinto\"];", script);
        // 'Your Invoice #42' matches 'invoice' despite the capital I, so Contains compares without
        // regard to case.
        var result = new SieveEngine().Evaluate(script, Message("Your Invoice #42"));

        Assert.Equal(["Finance"], result.TargetFolders);
        // MoveToFolder files the message away, so it is not also kept in the inbox.
        Assert.False(result.KeepInInbox);
        Assert.False(result.Discard);
        Assert.Null(result.RejectReason);
    }

    [Fact]
    public void Script_with_syntax_error_is_refused_with_its_error()
    {
        const string broken = "require \"fileinto\";\nif header :contains \"Subject\" \"invoice\" {\n  fileinto \"Finance\"\n}\n";

        // Validate reports failure as a (false, message) pair instead of throwing.
        var (ok, error) = SieveEngine.Validate(broken);

        Assert.False(ok);
        Assert.Equal("Expected Semi but found '}' (RBrace) at line 4.", error);
        // ManageSieve checks an upload by evaluating it; the same error reaches the client.
        var ex = Assert.Throws<SieveSyntaxException>(() => new SieveEngine().Evaluate(broken, Message("x")));
        Assert.Equal(error, ex.Message);
    }

    [Fact]
    public void Stop_ends_later_rules_and_copy_keeps_the_inbox()
    {
        var script = VisualRuleCompiler.Compile(
        [
            new VisualRule
            {
                // The condition ends with '@shop.example>' because the From header value includes
                // the closing angle bracket.
                Name = "Archive a copy",
                Conditions = [new VisualRuleCondition { Field = VisualField.From, Operator = VisualOperator.EndsWith, Value = "@shop.example>" }],
                Actions = [new VisualRuleAction { Type = VisualActionType.CopyToFolder, Value = "Shops" }],
                StopProcessingMoreRules = false,
            },
            new VisualRule
            {
                Name = "Read and stop",
                Conditions = [new VisualRuleCondition { Field = VisualField.Subject, Operator = VisualOperator.Contains, Value = "invoice" }],
                Actions = [new VisualRuleAction { Type = VisualActionType.MarkAsRead }],
            },
            new VisualRule
            {
                Name = "Never reached",
                Actions = [new VisualRuleAction { Type = VisualActionType.DiscardSilently }],
            },
        ]);

        // Rule one copies and goes on. Rule two marks the message read and, with
        // StopProcessingMoreRules left at its default, is expected to stop. Rule three has no
        // conditions and would discard.
        var result = new SieveEngine().Evaluate(script, Message("Invoice"));

        Assert.Equal(["Shops"], result.TargetFolders);
        // Copying to Shops keeps the inbox delivery as well.
        Assert.True(result.KeepInInbox);
        // False because the discard rule never ran.
        Assert.False(result.Discard);
        Assert.True(result.Flags.HasFlag(Evribex.Core.Domain.MessageFlags.Seen));
        Assert.Contains("stop", result.ExecutionTrace);
    }

    [Fact]
    public void Negated_operator_and_wildcard_literal_match_as_written()
    {
        var script = VisualRuleCompiler.Compile(
        [
            new VisualRule
            {
                // Under MatchMode.All both conditions must hold; From has no 'newsletter', so here
                // the subject alone decides.
                Name = "Starred subject, not from billing",
                MatchMode = VisualMatchMode.All,
                Conditions =
                [
                    new VisualRuleCondition { Field = VisualField.Subject, Operator = VisualOperator.StartsWith, Value = "[*]" },
                    new VisualRuleCondition { Field = VisualField.From, Operator = VisualOperator.NotContains, Value = "newsletter" },
                ],
                Actions = [new VisualRuleAction { Type = VisualActionType.MoveToFolder, Value = "Starred" }],
            },
        ]);
        var engine = new SieveEngine();

        // "*" typed by the user is a literal star, not a wildcard.
        Assert.Equal(["Starred"], engine.Evaluate(script, Message("[*] Invoice")).TargetFolders);
        // '[x] Invoice' does not match, so the star is not a wildcard standing for any character.
        Assert.Empty(engine.Evaluate(script, Message("[x] Invoice")).TargetFolders);
    }

    [Fact]
    public void Ends_with_matches_a_subject_that_starts_with_a_star()
    {
        var script = VisualRuleCompiler.Compile(
        [
            new VisualRule
            {
                Name = "Reports",
                Conditions = [new VisualRuleCondition { Field = VisualField.Subject, Operator = VisualOperator.EndsWith, Value = "weekly report" }],
                Actions = [new VisualRuleAction { Type = VisualActionType.MoveToFolder, Value = "Reports" }],
            },
        ]);

        // The subject begins with a star; EndsWith still matches on the literal tail 'weekly
        // report'.
        Assert.Equal(["Reports"], new SieveEngine().Evaluate(script, Message("*Draft* weekly report")).TargetFolders);
    }

    [Fact]
    public void Attachment_condition_reads_the_message_not_a_sender_header()
    {
        var script = VisualRuleCompiler.Compile(
        [
            new VisualRule
            {
                Name = "Attachments",
                Conditions = [new VisualRuleCondition { Field = VisualField.HasAttachment, Value = "true" }],
                Actions = [new VisualRuleAction { Type = VisualActionType.MoveToFolder, Value = "Attachments" }],
            },
        ]);
        var engine = new SieveEngine();
        // A header that claims an attachment, merged into the message headers by the helper.
        var spoofed = new Dictionary<string, IReadOnlyList<string>> { ["X-Evribex-Has-Attachment"] = ["true"] };

        Assert.Equal(["Attachments"], engine.Evaluate(script, Message("a", hasAttachments: true)).TargetFolders);
        // The condition reads HasAttachments from the message context, so the header alone files
        // nothing.
        Assert.Empty(engine.Evaluate(script, Message("a", hasAttachments: false, spoofed)).TargetFolders);
    }
}
