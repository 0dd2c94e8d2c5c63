using Evribex.Core;

namespace Evribex.Server.Endpoints;

public static class MailFilterRuleCore
{
    /// <summary>
    /// Throws ArgumentException on a blank name, a blank failure action or an empty condition list;
    /// the endpoints turn that message into a 400 response.
    /// </summary>
    public static MailFilterRule ToDomain(this VisualRuleDto d)
    {
        if (string.IsNullOrWhiteSpace(d.Name)) throw new ArgumentException("Each rule needs a name.");
        if (string.IsNullOrWhiteSpace(d.FailureAction)) throw new ArgumentException("Failure action is required (e.g. continue, none, stop, discard, keep).");
        if (d.Conditions == null || d.Conditions.Count == 0) throw new ArgumentException("Each rule must have at least one condition.");
        var failure = d.FailureAction.Trim().ToLowerInvariant();
        var forwards = new List<string>();
        MailFilterActionKind trueAct = MailFilterActionKind.Continue;
        // The success text is compared ignoring case. "fileinto" selects FileInto and demands a
        // mailbox. "redirect" with a non-blank address keeps Continue and records the trimmed
        // address in Forwards. Anything else leaves Continue with no forward.
        if (string.Equals(d.SuccessAction, "fileinto", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(d.FileIntoMailbox)) throw new ArgumentException("When using fileinto, specify a target mailbox.");
            trueAct = MailFilterActionKind.FileInto;
        }
        else if (string.Equals(d.SuccessAction, "redirect", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(d.RedirectAddress))
        {
            forwards.Add(d.RedirectAddress!.Trim());
        }

        // The mailbox name is attached whenever it is non-blank, whatever the success kind.
        var def = new MailFilterAction(trueAct, string.IsNullOrWhiteSpace(d.FileIntoMailbox) ? null : d.FileIntoMailbox!.Trim());
        // The failure text is trimmed and lowercased first, so " STOP " maps to Stop; an
        // unrecognised word falls through to Continue.
        var failAct = failure switch
        {
            "none" => new MailFilterAction(MailFilterActionKind.None, null),
            "stop" => new MailFilterAction(MailFilterActionKind.Stop, null),
            "discard" => new MailFilterAction(MailFilterActionKind.Discard, null),
            "keep" => new MailFilterAction(MailFilterActionKind.Keep, null),
            _ => new MailFilterAction(MailFilterActionKind.Continue, null)
        };
        return new MailFilterRule
        {
            Name = d.Name.Trim(), DefaultAction = def, Forwards = forwards, FailureAction = failAct,
            Conditions = d.Conditions.Select(c => c.ToDomainCondition()).ToList()
        };
    }

    public static async System.Threading.Tasks.Task<List<TestRuleResultResponse>> TestRulesAsync(
        Evribex.Core.Abstractions.IMailStore store, string userId, IReadOnlyList<MailFilterRule> rules, System.Threading.CancellationToken ct)
    {
        var inbox = await store.GetInboxMessagesAsync(userId, ct).ConfigureAwait(false);
        var userFolders = (await store.GetMessageFoldersForUserAsync(userId, ct).ConfigureAwait(false)).Select(f => f.Name).ToList();
        // Paths come from all of the user's messages, with blanks dropped and duplicates removed
        // ignoring case, so "Inbox" and "INBOX" count once.
        var mailboxes = (await store.GetMessagesForUserAsync(userId, ct).ConfigureAwait(false)).Select(m => m.FolderPath).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var results = new List<TestRuleResultResponse>();
        foreach (var r in rules)
        {
            // A rule without conditions yields a single unmatched entry instead of being
            // evaluated.
            if (r.Conditions.Count == 0) { results.Add(new() { FilterRuleName = r.Name, Matched = false, Reason = "no-conditions" }); continue; }
            // Only matches add entries, one per matching message: a rule matching nothing adds
            // none, and one matching three messages adds three.
            foreach (var m in inbox)
            {
                // Sizes above int.MaxValue are clamped, e.g. 3,000,000,000 becomes 2,147,483,647.
                var v = new Evribex.Protocols.Sieve.MessageContextVariables(m.FromAddress, m.ToAddresses, ccAddresses: null, (int)Math.Min(int.MaxValue, m.Size), m.Subject, m.Date, null, mailboxes, userFolders, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);
                if (Evribex.Protocols.Sieve.MailFilterSieveEvaluator.EvaluateAll(v, r.Conditions)) results.Add(new() { FilterRuleName = r.Name, Matched = true, Reason = "matched" });
            }
        }
        return results;
    }
}
