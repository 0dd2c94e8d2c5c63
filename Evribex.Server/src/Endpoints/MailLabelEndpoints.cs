using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// Per-user mail labels (colored checkboxes) — the account-wide list stored with each
/// principal's webmail UI settings. GET returns it (null/flag when it is still the built-in
/// default); PUT replaces it; POST /rename renames a label EVERYWHERE it is applied by
/// rewriting the keyword on every message that carries it; POST /delete removes it from the
/// list and, on request, from every message; POST /reset goes back to the built-in default.
public static class MailLabelEndpoints
{
    // Deliberately modest caps — a label list is a small set.
    public const int MaxLabels = 50;
    public const int MaxNameLength = 40;

    public static void MapMailLabelEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/mail/labels");

        group.MapGet("", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
                                WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            var labels = settings.GetLabels(principal.Id);
            // `isDefault` tells the web app the account never saved its own list.
            return Results.Ok(new { labels = labels ?? MailLabelDef.Defaults, isDefault = labels is null, colors = MailLabelDef.Colors });
        });

        group.MapPut("", async (MailLabelListDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
                                WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // A missing Labels array is saved as an empty list. That is an explicit "no labels"
            // and differs from null, which means the built-in default.
            var error = Validate(req.Labels ?? Array.Empty<MailLabelDef>(), out var clean);
            if (error is not null) return error;
            await settings.SetLabelsAsync(principal.Id, clean, ct);
            return Results.Ok(new { labels = clean, isDefault = false, colors = MailLabelDef.Colors });
        });

        group.MapPost("/rename", async (MailLabelRenameDto req, HttpContext http, IMailStore store,
                                        Evribex.Core.Events.IMailEventBus eventBus, WebAuthnAndStepUpService auth,
                                        WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();

            var from = (req.From ?? string.Empty).Trim();
            var to = (req.To ?? string.Empty).Trim();
            // Only the new name is validated. The old name only has to match an existing entry, so
            // a stored name that breaks today's rules can still be renamed away.
            if (NameError(to) is { } nameError)
                return Results.BadRequest(new { error = "INVALID_LABEL", message = nameError });

            // When the account has no saved list, the defaults are copied with ToList, so editing
            // them never changes MailLabelDef.Defaults. Saving then turns the account into one
            // with its own list.
            var list = (settings.GetLabels(principal.Id) ?? MailLabelDef.Defaults).ToList();
            int idx = list.FindIndex(l => l.Name.Equals(from, StringComparison.OrdinalIgnoreCase));
            if (idx < 0)
                return Results.NotFound(new { error = "LABEL_NOT_FOUND", message = "Label not found." });
            // The label at idx is left out of the clash check, so a case-only rename such as
            // "work" to "Work" is allowed instead of colliding with itself.
            if (list.Where((l, i) => i != idx).Any(l => l.Name.Equals(to, StringComparison.OrdinalIgnoreCase)))
                return Results.Conflict(new { error = "LABEL_EXISTS", message = "A label with this name already exists." });

            // The `with` copy keeps the label's colour and changes only its name.
            list[idx] = list[idx] with { Name = to };
            // The list is saved before any messages are touched, so the list is already renamed
            // even if the keyword rewrite fails or is cancelled partway.
            await settings.SetLabelsAsync(principal.Id, list, ct);

            // Fold the keyword everywhere it is applied.
            int changed = string.Equals(from, to, StringComparison.Ordinal)
                ? 0
                : await RewriteKeywordAsync(store, eventBus, principal.Id, from: from, to: to, ct);
            // When From and To differ only in case, the ordinal comparison is false, so messages
            // are still rewritten to the new spelling.
            return Results.Ok(new { labels = list, isDefault = false, colors = MailLabelDef.Colors, messagesUpdated = changed });
        });

        group.MapPost("/delete", async (MailLabelDeleteDto req, HttpContext http, IMailStore store,
                                        Evribex.Core.Events.IMailEventBus eventBus, WebAuthnAndStepUpService auth,
                                        WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();

            var name = (req.Name ?? string.Empty).Trim();
            var list = (settings.GetLabels(principal.Id) ?? MailLabelDef.Defaults).ToList();
            // RemoveAll returns the number of entries removed, and zero means no label matched,
            // case-insensitively.
            if (list.RemoveAll(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) == 0)
                return Results.NotFound(new { error = "LABEL_NOT_FOUND", message = "Label not found." });
            await settings.SetLabelsAsync(principal.Id, list, ct);

            // Without RemoveFromMessages the keyword stays on every message; only the entry in the
            // list goes away.
            int changed = req.RemoveFromMessages
                ? await RewriteKeywordAsync(store, eventBus, principal.Id, from: name, to: null, ct)
                : 0;
            return Results.Ok(new { labels = list, isDefault = false, colors = MailLabelDef.Colors, messagesUpdated = changed });
        });

        group.MapPost("/reset", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
                                        WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // Null clears the saved list, so GET falls back to the defaults and reports isDefault
            // = true.
            await settings.SetLabelsAsync(principal.Id, null, ct);
            return Results.Ok(new { labels = MailLabelDef.Defaults, isDefault = true, colors = MailLabelDef.Colors });
        });
    }

    /// The single rule for label names: a label is a plain keyword atom, so spaces, control
    /// characters and wildcard/quoting characters are out, and `$`/`\` are reserved for system flags.
    internal static string? NameError(string name)
    {
        if (name.Length == 0) return "Please enter a name.";
        if (name.Length > MaxNameLength) return $"At most {MaxNameLength} characters.";
        // This check runs on the trimmed name, so leading spaces cannot hide a reserved first
        // character.
        if (name[0] is '$' or '\\') return "A label cannot start with $ or \\.";
        // For example, "to-do/home" passes, while "to do" and "50%" are rejected.
        if (name.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || "(){}%*\"\\]".Contains(c)))
            return "No spaces and none of ( ) { } % * \" \\ ] (use - or / instead).";
        return null;
    }

    private static IResult? Validate(IReadOnlyList<MailLabelDef> input, out List<MailLabelDef> clean)
    {
        clean = new List<MailLabelDef>();
        // The count is checked before any names, so an over-long list is rejected without looking
        // at its entries.
        if (input.Count > MaxLabels)
            return Results.BadRequest(new { error = "TOO_MANY_LABELS", message = $"At most {MaxLabels} labels." });
        foreach (var l in input)
        {
            var name = (l.Name ?? string.Empty).Trim();
            if (NameError(name) is { } nameError)
                return Results.BadRequest(new { error = "INVALID_LABEL", message = nameError, name });
            // Duplicates are found case-insensitively against names already trimmed and accepted,
            // and the second occurrence is the one reported.
            if (clean.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return Results.BadRequest(new { error = "LABEL_EXISTS", message = "A label with this name already exists.", name });
            // Unknown colour names never 400 — an older/newer client's roster is not ours to
            // police, the UI just needs a swatch class it knows.
            var color = MailLabelDef.Colors.Contains(l.Color) ? l.Color! : "brand";
            clean.Add(new MailLabelDef(name, color));
        }
        return null;
    }

    /// Rewrites the `from` keyword on every message carrying it, in every mailbox of the
    /// principal: REMOVEs it, and ADDs `to` when `to` is non-null (rename). Every changed
    /// message gets a MessageFlagsChangedEvent so every open tab repaints.
    private static async Task<int> RewriteKeywordAsync(IMailStore store, Evribex.Core.Events.IMailEventBus eventBus,
                                                       Guid principalId, string from, string? to, CancellationToken ct)
    {
        // This counts changed messages across all of the principal's mailboxes, and it becomes
        // messagesUpdated in the response.
        int changed = 0;
        var mailboxes = await store.ListMailboxesAsync(principalId, ct);
        foreach (var mailbox in mailboxes)
        {
            var list = await store.ListMessagesInMailboxAsync(mailbox.Id, cancellationToken: ct);
            foreach (var meta in list)
            {
                var keywords = meta.Keywords;
                // Messages with no keywords, or without `from` under any casing, are skipped, and
                // they do not count towards the total.
                if (keywords is not { Length: > 0 } || !keywords.Any(k => k.Equals(from, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Every casing of `from` is dropped, so "Work" and "work" on one message both go.
                var add = new System.Collections.Generic.List<string>(
                    keywords.Where(k => !k.Equals(from, StringComparison.OrdinalIgnoreCase)));
                // If the message already carries `to` in some casing, it is not added again, so a
                // merge leaves one keyword.
                if (to is not null && !add.Any(k => k.Equals(to, StringComparison.OrdinalIgnoreCase)))
                    add.Add(to);
                // System flags are passed through unchanged. The keyword array is the message's
                // full new keyword set, not a delta.
                await store.UpdateMessageFlagsAsync(meta.Id, meta.Flags, add.ToArray(), ct);
                // The event announces ModSeq as meta.ModSeq + 1 and carries the unchanged system
                // flags.
                eventBus.Publish(new Evribex.Core.Events.MessageFlagsChangedEvent(
                    meta.PrincipalId, MailboxId: meta.MailboxId, MessageId: meta.Id, Uid: meta.Uid,
                    ModSeq: meta.ModSeq + 1, Flags: meta.Flags));
                changed++;
            }
        }
        return changed;
    }
}

/// `{ labels: [ {name,color}, … ] }` — the PUT body.
public sealed record MailLabelListDto(IReadOnlyList<MailLabelDef> Labels);

public sealed record MailLabelRenameDto(string From, string To);
public sealed record MailLabelDeleteDto(string Name, bool RemoveFromMessages = false);
