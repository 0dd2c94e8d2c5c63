/*
 * Maps minimal-API routes under /api/mail for each user's mailbox-management state: blocked and
 * safe sender lists, trust and Focused options, per-message block or never-block actions that may
 * also move the message, bulk sweeps with optional standing rules, snooze, and Focused/Other
 * classification. Every handler first resolves the session principal through HttpAuthHelper and
 * answers 401 when there is none. Per-user settings are read and changed through
 * MailboxManagementService, while messages and folders come from IMailStore. Messages and
 * mailboxes are checked against the caller's PrincipalId, and a mismatch answers 404 just like a
 * missing item. Most settings writes return the full SettingsView, so the client can replace its
 * cached settings in one step.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using System.Threading;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Session-authenticated endpoints for the mailbox-management settings
/// (blocked/safe senders, trust options, sender→folder rules). Mirrors the
/// rest of the mail-client surface in <see cref="MailEndpoints"/>.
/// </summary>
public static class MailboxManagementEndpoints
{
    /// <summary>
    /// Builds the JSON shape shared by the GET and most write routes. Overrides and sweep rules are
    /// sorted with ordinal comparison, so equal settings always serialize in the same order
    /// whatever the dictionary or list order is. Snoozed threads appear only as a count; the full
    /// rows come from GET /snoozed.
    /// </summary>
    private static object SettingsView(MailboxUserSettings s) => new
    {
        // Bootstrap the rules-manager UI's blocked/safe sender tables.
        blocked = s.Blocked,
        safe = s.Safe,
        // Trust options.
        trustOnlyContactsAndSafe = s.TrustOnlyContactsAndSafe,
        junkFilterOff = s.JunkFilterOff,
        contactsTrusted = s.ContactsTrusted,
        // Focused/Other toggle.
        focusedEnabled = s.FocusedEnabled,
        focusedOverrides = s.FocusedOverrides
            .OrderBy(k => k.Key, StringComparer.Ordinal)
            .Select(k => new { sender = k.Key, view = k.Value }),
        // Planned cleanup: per-sender bulk sweep rules (created by
        // `POST /sweep`).
        sweepRules = s.SweepRules
            .OrderBy(r => r.Sender, StringComparer.Ordinal)
            .Select(r => new { id = r.Id, sender = r.Sender, mode = r.Mode, days = r.Days, mailboxId = r.MailboxId, createdAtUtc = r.CreatedAtUtc }),
        // Snooze: number of currently parked threads.
        snoozedCount = s.Snoozed.Count,
    };

    /// <summary>
    /// Shared 400 reply with code INVALID_ENTRY, used whenever the service or BareAddress rejects a
    /// sender, address or domain string.
    /// </summary>
    private static IResult InvalidEntry() => Results.BadRequest(new
    {
        code = "INVALID_ENTRY",
        message = "Bitte eine gültige Absender-Adresse oder Domain angeben.",
    });

    /// <summary>
    /// Extension method called once at startup to register every route below on the given route
    /// builder.
    /// </summary>
    public static void MapMailboxManagementEndpoints(this IEndpointRouteBuilder app)
    {
        // All routes below share this prefix, so "/settings/blocked-senders" is served at
        // /api/mail/settings/blocked-senders.
        var group = app.MapGroup("/api/mail");

        group.MapGet("/settings/mailbox-management", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MailboxManagementService mm,
            CancellationToken ct) =>
        {
            // The second tuple element is not needed here; only the principal decides access and
            // whose settings are read.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            return Results.Ok(SettingsView(mm.Get(principal.Id)));
        });

        group.MapPut("/settings/mailbox-management", async (
            MailboxOptionsDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MailboxManagementService mm,
            CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // The token is passed before JunkFilterOff and ContactsTrusted, matching the service
            // signature, where those two come last. The view is re-read afterwards, so the
            // response shows the stored values rather than echoing the request.
            await mm.SetOptionsAsync(
                principal.Id,
                req.TrustOnlyContactsAndSafe,
                req.FocusedEnabled,
                ct,
                req.JunkFilterOff,
                req.ContactsTrusted);
            return Results.Ok(SettingsView(mm.Get(principal.Id)));
        });

        // Register add/remove for both the blocked and safe lists via small
        // localized handlers — keeps route mapping terse and testable.
        (string path, bool blocked)[] lists =
        {
            ("blocked-senders", true),
            ("safe-senders", false)
        };
        // Each loop pass binds its own `path` and `blocked`, so the two POST and two DELETE
        // handlers each capture their own list flag and never share the last one.
        foreach (var (path, blocked) in lists)
        {
            // Adds one entry to the list this route is bound to and returns the refreshed settings
            // view.
            group.MapPost("/settings/" + path, async (
                MailboxEntryDto req,
                HttpContext http,
                IMailStore store,
                WebAuthnAndStepUpService auth,
                MailboxManagementService mm,
                CancellationToken ct) =>
            {
                var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (principal is null) return Results.Unauthorized();
                // A missing Entry becomes an empty string, so the service always gets a non-null
                // value. Its false result, meaning it refused the entry, is turned into
                // INVALID_ENTRY below.
                var ok = blocked
                    ? await mm.AddBlockedAsync(principal.Id, req.Entry ?? string.Empty, ct)
                    : await mm.AddSafeAsync(principal.Id, req.Entry ?? string.Empty, ct);
                return ok ? Results.Ok(SettingsView(mm.Get(principal.Id))) : InvalidEntry();
            });

            // The `blocked` flag routes the handler to the blocked or the
            // safe list without duplicating the body. The caller already has
            // the GET view and can round-trip the same entry string.
            group.MapDelete("/settings/" + path, async (
                string entry,
                HttpContext http,
                IMailStore store,
                WebAuthnAndStepUpService auth,
                MailboxManagementService mm,
                CancellationToken ct) =>
            {
                // For DELETE, the `entry` parameter is a plain string, which minimal APIs bind
                // from the query string, e.g. `?entry=@example.com`.
                var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (principal is null) return Results.Unauthorized();
                // The remove call returns nothing that this handler uses, so removing an entry
                // that is not on the list still answers 200 with the current view.
                if (blocked) await mm.RemoveBlockedAsync(principal.Id, entry, ct);
                else await mm.RemoveSafeAsync(principal.Id, entry, ct);
                return Results.Ok(SettingsView(mm.Get(principal.Id)));
            });
        }

        // Block the sender of a message, or its whole domain when the
        // optional `domain` flag is set, and move the message to Junk.
        group.MapPost("/messages/{messageId:guid}/block-sender", async (
            Guid messageId,
            SenderActionDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MailboxManagementService mm,
            CancellationToken ct) =>
        {
            // Blocks the sender of a message the caller owns, then tries to move that message to
            // Junk.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();

            var meta = await store.GetMessageByIdAsync(messageId, ct);
            // Soft-deleted messages (DeletedAtUtc set) and messages of other principals are
            // answered exactly like unknown ids.
            if (meta is null || meta.PrincipalId != principal.Id || meta.DeletedAtUtc is not null)
                return Results.NotFound();

            // BareAddress reduces the From header to a single address; null means no usable
            // address, and the request fails before any state changes.
            var sender = MailboxManagementService.BareAddress(meta.FromAddress);
            if (sender is null) return InvalidEntry();
            var entry = req?.Domain == true
                ? "@" + sender[(sender.LastIndexOf('@') + 1)..]
                : sender;

            // The block is stored before any move is tried, so it stays in place even when the
            // move below fails or is skipped.
            var added = await mm.AddBlockedAsync(principal.Id, entry, ct);
            if (!added) return InvalidEntry();

            // Move the just-blocked message to the Junk special-use folder.
            // Leave already-Junk messages where they are; if no Junk folder
            // is provisioned, skip the move silently.
            var mailboxes = await store.ListMailboxesAsync(principal.Id, ct);
            // The Junk folder is found by its SpecialUse marker, not by name.
            var junk = mailboxes.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Junk);
            var moved = false;
            if (junk is not null && meta.MailboxId != junk.Id)
            {
                // A null result from MoveMessageAsync means the move did not happen, and the
                // response then reports `moved = false`.
                var moveResult = await store.MoveMessageAsync(meta.Id, junk.Id, ct);
                moved = moveResult is not null;
            }

            // The client gets back the exact entry stored (address or "@domain") and whether the
            // message changed folders.
            return Results.Ok(new { entry, moved });
        });

        group.MapPost("/messages/{messageId:guid}/never-block", async (
            Guid messageId,
            SenderActionDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MailboxManagementService mm,
            CancellationToken ct) =>
        {
            // Mirror of block-sender: adds the sender or domain to the safe list and moves the
            // message out of Junk if it is there.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();

            var meta = await store.GetMessageByIdAsync(messageId, ct);
            if (meta is null || meta.PrincipalId != principal.Id || meta.DeletedAtUtc is not null)
                return Results.NotFound();

            var sender = MailboxManagementService.BareAddress(meta.FromAddress);
            if (sender is null) return InvalidEntry();
            var entry = req?.Domain == true
                ? "@" + sender[(sender.LastIndexOf('@') + 1)..]
                : sender;

            var added = await mm.AddSafeAsync(principal.Id, entry, ct);
            if (!added) return InvalidEntry();

            // "Never block and move to Inbox" — if the message lives in
            // Junk, move it back to the Inbox. Match by SpecialUse so the
            // move survives localized folder names.
            var mailboxes = await store.ListMailboxesAsync(principal.Id, ct);
            var junk = mailboxes.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Junk);
            // The Inbox is looked up here, but it is used only when the message is currently in
            // the Junk folder.
            var inbox = mailboxes.First(b => b.SpecialUse == SpecialUseFolder.Inbox);
            var moved = false;
            // Messages outside Junk stay where they are; only the safe-list entry is added, and
            // `moved` stays false.
            if (junk is not null && meta.MailboxId == junk.Id)
            {
                var moveResult = await store.MoveMessageAsync(meta.Id, inbox.Id, ct);
                moved = moveResult is not null;
            }

            return Results.Ok(new { entry, moved });
        });

        // Planned cleanup — bulk sweep. Applies the chosen action to
        // `sender`'s mail into `mailboxId`, and (when the action is a
        // persistent one) stores a sender→action rule for later mail.
        // Accepts any mailbox the principal owns.
        group.MapPost("/sweep", async (
            SweepRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MailboxManagementService mm,
            CancellationToken ct) =>
        {
            // Runs a bulk cleanup of one sender's mail for a mailbox the caller owns; persistent
            // actions also store a rule.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();

            var box = await store.GetMailboxByIdAsync(req.MailboxId, ct);
            if (box is null || box.PrincipalId != principal.Id) return Results.NotFound();

            // NormalizeEntry returns null for input it cannot use as a sender entry; that input is
            // rejected before the action is checked.
            var sender = MailboxManagementService.NormalizeEntry(req.Sender);
            if (sender is null) return InvalidEntry();

            // The action is trimmed and lower-cased before matching, so " Keep-Latest " is
            // accepted as "keep-latest". A null action becomes "" and fails the check below.
            var action = (req.Action ?? string.Empty).Trim().ToLowerInvariant();
            if (action is not ("delete-all" or "delete-future" or "keep-latest" or "older-than"))
                return Results.BadRequest(new { code = "INVALID_SWEEP_ACTION", message = "Unbekannte Aufräum-Aktion." });
            // Days is only checked for "older-than". For the other actions it is passed on
            // unchecked, and its meaning is left to the service.
            if (action == "older-than" && req.Days < 1)
                return Results.BadRequest(new { code = "INVALID_SWEEP_DAYS", message = "Bitte eine Anzahl Tage ab 1 angeben." });

            // A single timestamp is taken and passed to the sweep, so every age comparison within
            // one request uses the same "now".
            var now = DateTimeOffset.UtcNow;
            // ApplySweepAsync returns the count that is reported to the client as movedCount.
            var moved = await mm.ApplySweepAsync(
                principal.Id, box.Id, sender, action, req.Days, now, ct);

            // One-off cleanups don't leave a standing rule behind.
            SweepRule? rule = SweepModes.IsPersistent(action)
                ? await mm.AddSweepRuleAsync(principal.Id, sender, action, req.Days, box.Id, ct)
                : null;

            // `rule` is null for one-off actions, so clients can tell from the response whether a
            // standing rule was created.
            return Results.Ok(new { movedCount = moved, rule });
        });

        group.MapDelete("/sweep-rules/{ruleId:guid}", async (
            Guid ruleId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MailboxManagementService mm,
            CancellationToken ct) =>
        {
            // Deletes one sweep rule by id, scoped to the caller's principal id.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();

            // False covers both an unknown id and a rule that is not in this principal's settings;
            // both answer 404.
            var removed = await mm.RemoveSweepRuleAsync(principal.Id, ruleId, ct);
            return removed ? Results.Ok(SettingsView(mm.Get(principal.Id))) : Results.NotFound();
        });

        // Snooze — putting a thread aside until a chosen time.
        group.MapPost("/messages/{messageId:guid}/snooze", async (
            Guid messageId,
            SnoozeRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MailboxManagementService mm,
            CancellationToken ct) =>
        {
            // Parks a message the caller owns until a future time.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();

            var meta = await store.GetMessageByIdAsync(messageId, ct);
            if (meta is null || meta.PrincipalId != principal.Id || meta.DeletedAtUtc is not null)
                return Results.NotFound();

            var now = DateTimeOffset.UtcNow;
            // Accepted times must be more than 30 seconds after now and no more than five years
            // ahead. With now at 12:00:00, a time of 12:00:20 is refused, and 12:00:31 passes this
            // check.
            if (req.UntilUtc <= now.AddSeconds(30) || req.UntilUtc > now.AddYears(5))
                return Results.BadRequest(new
                {
                    code = "INVALID_SNOOZE_TIME",
                    message = "Der Zeitpunkt muss in der Zukunft liegen.",
                });

            // Refuse to snooze mail in Drafts/Sent/Trash.
            var box = await store.GetMailboxByIdAsync(meta.MailboxId, ct);
            // A mailbox that cannot be found does not block the snooze here. Only a folder marked
            // Drafts, Sent or Trash is refused.
            if (box is not null && box.SpecialUse is
                    SpecialUseFolder.Drafts or SpecialUseFolder.Sent or SpecialUseFolder.Trash)
                return Results.BadRequest(new
                {
                    code = "SNOOZE_NOT_ALLOWED",
                    message = "Entwürfe, gesendete und gelöschte Nachrichten können nicht zurückgestellt werden.",
                });

            // The time is converted to UTC before it is handed over. A null result from the
            // service is reported as 404.
            var entry = await mm.SnoozeAsync(meta, req.UntilUtc.ToUniversalTime(), ct);
            return entry is null
                ? Results.NotFound()
                : Results.Ok(new { messageId = entry.MessageId, untilUtc = entry.UntilUtc, returnMailboxId = entry.ReturnMailboxId });
        });

        group.MapDelete("/messages/{messageId:guid}/snooze", async (
            Guid messageId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MailboxManagementService mm,
            CancellationToken ct) =>
        {
            // Ends a snooze early; the reply carries the mailbox the message now sits in.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // A null result, meaning no snoozed message was found for this principal and id,
            // becomes 404.
            var meta = await mm.UnsnoozeAsync(principal.Id, messageId, ct);
            return meta is null ? Results.NotFound() : Results.Ok(new { id = meta.Id, mailboxId = meta.MailboxId });
        });

        group.MapGet("/snoozed", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MailboxManagementService mm,
            CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // Each row pairs the snooze record (Item1) with the message metadata (Item2). Both are
            // merged into one flat object per row.
            var rows = await mm.ListSnoozedAsync(principal.Id, ct);
            return Results.Ok(rows.Select(x => new
            {
                id = x.Item2.Id,
                mailboxId = x.Item2.MailboxId,
                fromAddress = x.Item2.FromAddress,
                subject = x.Item2.Subject,
                internalDateUtc = x.Item2.InternalDateUtc,
                hasAttachments = x.Item2.HasAttachments,
                seen = (x.Item2.Flags & MessageFlags.Seen) != 0,
                flagged = (x.Item2.Flags & MessageFlags.Flagged) != 0,
                untilUtc = x.Item1.UntilUtc,
                snoozedAtUtc = x.Item1.SnoozedAtUtc,
                returnMailboxId = x.Item1.ReturnMailboxId,
            }));
        });

        // Focused/Other tabs for one mailbox (typically Inbox).
        group.MapGet("/focused", async (
            Guid mailboxId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MailboxManagementService mm,
            CancellationToken ct) =>
        {
            // Returns the Focused/Other decision for recent messages in one mailbox the caller
            // owns; `mailboxId` is bound from the query string.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();

            var box = await store.GetMailboxByIdAsync(mailboxId, ct);
            if (box is null || box.PrincipalId != principal.Id) return Results.NotFound();

            // Settings are read first, so a user with the feature switched off gets an answer
            // without any messages being loaded.
            var settings = mm.Get(principal.Id);
            // Disabled → no split: the client renders the plain list
            // without an extra request.
            if (!settings.FocusedEnabled)
                return Results.Ok(new { enabled = false, items = Array.Empty<object>() });

            // Only the newest 500 messages are classified.
            var messages = await store.ListMessagesInMailboxAsync(box.Id, cancellationToken: ct);
            // Messages are sorted newest first by InternalDateUtc and only the first 500 are kept.
            // A mailbox with 1,200 messages therefore gets decisions for its 500 newest, and older
            // ones get none.
            var recent = messages.OrderByDescending(m => m.InternalDateUtc).Take(500).ToList();
            // ClassifyAsync receives the whole principal, not only its id. Each decision carries
            // the message id, the chosen view and a reason, which are passed to the client
            // unchanged.
            var decisions = await mm.ClassifyAsync(principal, recent, ct);
            return Results.Ok(new
            {
                enabled = true,
                items = decisions.Select(d => new { messageId = d.MessageId, view = d.View, reason = d.Reason }),
            });
        });

        group.MapPost("/focused/override", async (
            FocusedOverrideDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MailboxManagementService mm,
            CancellationToken ct) =>
        {
            // Stores a per-sender Focused/Other override, which then appears in
            // SettingsView.focusedOverrides.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            // A false result means the service rejected the sender or the view value; it is
            // reported with the same INVALID_ENTRY code as list entries.
            var ok = await mm.SetFocusedOverrideAsync(principal.Id, req.Sender, req.View, ct);
            return ok ? Results.Ok(SettingsView(mm.Get(principal.Id))) : InvalidEntry();
        });
    }
}
