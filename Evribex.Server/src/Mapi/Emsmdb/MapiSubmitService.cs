using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Notes;
using Evribex.Security.Outbound;
using Evribex.Server.Endpoints;
using Evribex.Server.Mapi.Store;
using Evribex.Server.Services;
using MimeKit;
using Evribex.Core.Events;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>
/// MAPI SubmitMessage → MIME → delivery pipeline.
/// Mirrors the EAS SendMail path — the same outbound guard, transport rules,
/// signature and DLP apply — but the message is built from the logged-on
/// mailbox's MAPI property bag.
///
/// Sender/recipient policy:
///   • PR_SENT_REPRESENTING_* absent → the actor sends as themselves (or, on
///     a mailbox that is not the actor's own, for that mailbox's owner);
///   • PR_SENT_REPRESENTING_* for the actor → plain self-send;
///   • PR_SENT_REPRESENTING_* for another principal whom the actor holds a
///     send as / send on behalf grant from → From set to the owner, Sender
///     set according to the grant;
///   • an authorised submission without a grant (admin impersonation) → sent
///     as the target and written to the security audit log;
///   • anything else → 0x80070005.
/// Envelope recipients are the To / Cc / Bcc union. PidTagDeleteAfterSubmit
/// suppresses the Sent Items copy. PR_MESSAGE_DELIVERY_TIME, when present, is
/// applied as the MIME Date header on stored copies.
/// </summary>
public class MapiSubmitService
{
    private readonly IMailStore _store;
    private readonly IBlobStore _blobs;
    private readonly OutboundGuard _outboundGuard;
    private readonly MailDeliveryPipeline _delivery;
    private readonly IMailEventBus _eventBus;
    private readonly IServiceProvider _services;

    /// <summary>
    /// A submission with zero recipients fails (ecNoRecipients).
    /// </summary>
    public const uint EcNoRecipients = 0x80040607;

    public MapiSubmitService(
        IMailStore store,
        IBlobStore blobs,
        OutboundGuard outboundGuard,
        MailDeliveryPipeline delivery,
        IMailEventBus eventBus,
        IServiceProvider services)
    {
        _store = store;
        _blobs = blobs;
        _outboundGuard = outboundGuard;
        _delivery = delivery;
        _eventBus = eventBus;
        _services = services;
    }

    /// <summary>
    /// Prepare the logged-on mailbox's MAPI message and send it.
    /// </summary>
    public virtual async Task SubmitAsync(MessageObject message, CancellationToken ct)
    {
        // Both halves run back to back here; callers that must answer the client before queue and
        // outbound durability call them separately.
        var prepared = await PrepareAsync(message, ct).ConfigureAwait(false);
        await SendPreparedAsync(prepared, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Validate and build the submitted message without waiting for
    /// queue/outbound durability. <see cref="SendPreparedAsync"/> completes
    /// the submission.
    /// </summary>
    public virtual async Task<MapiPreparedSubmission> PrepareAsync(MessageObject message, CancellationToken ct)
    {
        var mailbox = message.Logon.Mailbox;
        // Without a distinct actor on the logon, the mailbox owner is treated as the sender.
        var actor = mailbox.Access.Actor ?? mailbox.Owner;

        var mime = await MapiMimeBuilder.BuildAsync(message, actor, _store, ct).ConfigureAwait(false);

        // Resolve the From identity from the MAPI property bag. When the
        // logged-on mailbox is not the actor's own, its owner is the
        // represented address. The sender is the authenticated actor.
        var representing = await MapiMimeBuilder.RepresentingAsync(message.Props, _store, actor.TenantId, ct)
            .ConfigureAwait(false);
        // A null result means a plain self-send, and the authorisation block below is skipped
        // entirely.
        var forAddress = representing?.Address
                         ?? (mailbox.Access.IsOwner ? null : mailbox.Owner.Name);
        SendDelegation? delegation = null;

        // Only the principal name counts as own, compared case-insensitively; any other address,
        // even an alias, goes through the sender policy.
        if (forAddress is not null &&
            !await IsOwnAddressAsync(actor, forAddress, ct).ConfigureAwait(false))
        {
            var sharing = _services.GetService(typeof(SharingService)) as SharingService;
            var auth = await new SubmissionSenderPolicy(sharing, _store).AuthorizeAsync(actor, forAddress, ct)
                .ConfigureAwait(false);
            if (!auth.Allowed)
                throw new RopException(0x80070005u, "No send as / send on behalf right");

            delegation = auth.Delegation;
            // The builder's From and Sender are discarded so only the authorised identity ends up
            // in the headers.
            mime.From.Clear();
            mime.Sender = null;

            if (delegation is null)
            {
                // Admin impersonation — sent as the target. No Sender header,
                // no on-behalf-of annotation; the action is audited.
                var bare = MailDeliveryPipeline.ExtractBareEmail(forAddress);
                // With no representing entry, for example when sending from another mailbox the
                // actor is logged on to, the From display name is left empty.
                mime.From.Add(new MailboxAddress(representing?.Name ?? string.Empty, bare));
                AlignHeadersWithFrom(mime, message.Props, bare);
                var adminAudit = _services.GetService(typeof(SecurityAuditLogService)) as SecurityAuditLogService;
                // The audit entry is written only when the audit service is registered.
                adminAudit?.Record(
                    actor.Name,
                    "Mapi.AdminSendAs",
                    bare,
                    (string?)null,
                    $"{actor.Role} sent as <{bare}> over MAPI without a send as / send on behalf grant",
                    actor.TenantId);
            }
            else
            {
                mime.From.Add(new MailboxAddress(
                    SharingService.DisplayNameOf(delegation.Owner),
                    delegation.FromAddress));
                // RFC 5322: Sender = the logged-on user, From = the owner.
                SubmissionSenderPolicy.ApplyDelegationSender(mime, actor, delegation);
                AlignHeadersWithFrom(mime, message.Props, delegation.FromAddress);
            }
        }

        // Delivery report: when the message asks for one, stamp an internal
        // header requesting a success DSN.
        const uint PidTagOriginatorDeliveryReportRequested = 0x0023000B; // PtypBoolean
        // Any copy of the header already on the built message is removed first, so only the MAPI
        // flag can request a DSN.
        mime.Headers.RemoveAll("X-Evribex-Dsn-Request");
        if (message.Props.GetValue<bool>(PidTagOriginatorDeliveryReportRequested))
            mime.Headers.Replace("X-Evribex-Dsn-Request", "success");

        // Envelope recipients include Bcc; the Bcc header is then stripped so
        // recipient copies and Sent Items never disclose blind copies.
        var rcpts = mime.To.Mailboxes
            .Concat(mime.Cc.Mailboxes)
            .Concat(mime.Bcc.Mailboxes)
            .Select(m => m.Address.Trim().ToLowerInvariant())
            .Where(a => a.Contains('@'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The check runs after filtering and de-duplication, so a submission whose only recipients
        // lack an '@' also fails here.
        if (rcpts.Length == 0)
            throw new RopException(EcNoRecipients, null);

        // This must come after the recipient union above; clearing earlier would silently drop the
        // Bcc recipients from the envelope.
        mime.Bcc.Clear();

        // Sent copy destination — resolved only when a Sent copy is wanted
        // (PidTagDeleteAfterSubmit not set).
        var saveSentCopy = !message.Props.GetValue<bool>(0x0E01000B);
        Guid? sentMailboxId = null;
        if (saveSentCopy)
            sentMailboxId = await ResolveSentMailboxIdAsync(message, actor, ct).ConfigureAwait(false);

        // The message is frozen to bytes so the prepared submission carries no live MimeMessage;
        // the send step parses it again.
        await using var ms = new MemoryStream();
        await mime.WriteToAsync(ms, ct).ConfigureAwait(false);

        return new MapiPreparedSubmission(
            actor.Id,
            delegation,
            ms.ToArray(),
            rcpts,
            SaveSentCopy: saveSentCopy,
            SentMailboxId: sentMailboxId);
    }

    private static void AlignHeadersWithFrom(MimeMessage mime, Protocols.Mapi.PropertyBag props, string fromAddress)
    {
        // When this flag is set, read receipts are addressed to the new From address rather than
        // to the actor.
        if (props.GetValue<bool>(0x0029000B))
            mime.Headers.Replace(MimeKit.HeaderId.DispositionNotificationTo, fromAddress);

        // Angle brackets are trimmed, so a bare "<>" counts as empty and a fresh Message-ID is
        // generated on the From domain.
        var messageId = props.GetValue<string>(0x1035001F)?.Trim('<', '>');
        if (string.IsNullOrWhiteSpace(messageId))
        {
            var domain = DomainPartOf(fromAddress);
            mime.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId(domain.Length > 0 ? domain : "evribex.example");
        }
    }

    private static string DomainPartOf(string address)
    {
        var at = address.LastIndexOf('@');
        return at > 0 && at < address.Length - 1
            ? address[(at + 1)..].ToLowerInvariant()
            : string.Empty;
    }

    /// <summary>
    /// Own-mailbox Sent copy destination taken from PidTagSentMailEntryId.
    /// Honoured only when the entry id names a mailbox of a live user
    /// principal in the actor's tenant and the actor owns that mailbox or
    /// holds Write permission on it. Anything unrecognised, unresolvable or
    /// unwritable returns null and the default Sent folder is used.
    /// Revalidated at send time.
    /// </summary>
    private async Task<Guid?> ResolveSentMailboxIdAsync(MessageObject message, Principal actor, CancellationToken ct)
    {
        byte[]? entryId = message.Props.GetValue<byte[]>(0x0E0A0102);
        if (entryId is null || entryId.Length <= 0)
            return null;

        var (kind, provider, globCnt, _) = MapiIds.ParseEntryId(entryId);
        // Only mailbox entry ids are honoured, and public-folder entry ids are rejected.
        if (kind != MapiIds.EntryIdKind.Folder || provider == Guid.Empty || provider == MapiIds.PublicFolderProviderUid)
            return null;

        // The provider GUID is taken as the owning principal's id, and the lookup is skipped when
        // it is the actor.
        var owner = provider == actor.Id
            ? actor
            : await _store.GetPrincipalByIdAsync(provider, ct).ConfigureAwait(false);
        if (owner is null || owner.DeletedAtUtc is not null || owner.TenantId != actor.TenantId ||
            owner.Type != PrincipalType.User)
            return null;

        // The resolved value must be "mb:" followed by a 32-hex-digit GUID ("N" format); any other
        // shape falls back to the default Sent folder.
        var glob = await message.Logon.Mailbox.Mapi.ResolveGlobCntAsync(owner.Id, globCnt, ct).ConfigureAwait(false);
        if (glob is null || !glob.StartsWith("mb:", StringComparison.Ordinal) ||
            !Guid.TryParseExact(glob[3..], "N", out var mailboxRowId))
            return null;

        var mailbox = await _store.GetMailboxByIdAsync(mailboxRowId, ct).ConfigureAwait(false);
        // Mailboxes carrying the "__deleted_" prefix and the notes mirror are never used as a Sent
        // destination.
        if (mailbox is null || mailbox.PrincipalId != owner.Id ||
            mailbox.Name.StartsWith("__deleted_", StringComparison.OrdinalIgnoreCase) ||
            AppleImapNotesBridge.IsInternalNotesMirrorMailbox(mailbox))
            return null;
        if (owner.Id == actor.Id)
            return mailbox.Id;

        // Another principal's mailbox: honour only when the logged-on user
        // has write access to it — the resolver is authoritative.
        var sharing = _services.GetService(typeof(IShareAccessResolver)) as IShareAccessResolver ??
                      _services.GetService(typeof(SharingService)) as SharingService;
        if (sharing is null)
            return null;
        var perms = await sharing.GetEffectivePermissionsAsync(
            actor, owner.Id, ShareResourceKind.Mailbox, mailbox.Id.ToString("D"), ct).ConfigureAwait(false);
        // Only the Write flag counts; read-only or other grants fall back to the default Sent
        // folder.
        return perms.HasFlag(SharePermissions.Write) ? mailbox.Id : null;
    }

    /// <summary>Whether the address is the actor's own (case-insensitive match on the principal name).</summary>
    private Task<bool> IsOwnAddressAsync(Principal actor, string address, CancellationToken ct)
        => Task.FromResult(address.Equals(actor.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Sending half of <see cref="SubmitAsync"/>. Applies the outbound policy
    /// (limits, signature, transport rules, DLP), stores the Sent Items copy
    /// (and the owner's copy for a delegated send), delivers to local
    /// recipients, queues external ones and records the delegated send.
    /// </summary>
    public virtual async Task SendPreparedAsync(MapiPreparedSubmission p, CancellationToken ct)
    {
        // Fails when the actor no longer resolves, for example if the principal was removed
        // between prepare and send.
        var sender = await _store.GetPrincipalByIdAsync(p.ActorId, ct).ConfigureAwait(false)
                     ?? throw new RopException(0x3EBu, null);
        await using var ms = new MemoryStream(p.Mime, writable: false);
        var mime = await MimeMessage.LoadAsync(ms, ct).ConfigureAwait(false);

        var fromHeader = mime.From.Mailboxes.FirstOrDefault()?.Address?.Trim().ToLowerInvariant() ?? string.Empty;
        // For send-on-behalf, the envelope sender and the limits use the actor's own address,
        // since From carries the owner. Send-as and admin impersonation use the From address.
        var effective = p.Delegation is { Mode: SendDelegationMode.SendOnBehalf } || !fromHeader.Contains('@')
            ? sender.Name.ToLowerInvariant()
            : fromHeader;
        var fromDomain = sender.DomainId is { } senderDomainId
                       ? await _store.GetDomainByIdAsync(senderDomainId, ct).ConfigureAwait(false)
                       : null;
        var envelopeDomainName = DomainPartOf(effective);
        // The sender's domain is kept unless the envelope address is on another domain, which is
        // then looked up. An unknown envelope domain keeps the sender's domain.
        if (envelopeDomainName.Length > 0 &&
            !string.Equals(fromDomain?.Name, envelopeDomainName, StringComparison.OrdinalIgnoreCase))
        {
            fromDomain = await _store.GetDomainByNameAsync(envelopeDomainName, ct).ConfigureAwait(false)
                             ?? fromDomain;
        }
        Tenant? tenant = await _store.GetTenantByIdAsync(sender.TenantId, ct).ConfigureAwait(false);
        // Limits are evaluated and recorded before anything is stored, counting every envelope
        // recipient including Bcc.
        var submitDecision = await _outboundGuard.EvaluateAndRecordAsync(
            effective, p.Recipients.Length, sender, fromDomain, tenant, ct: ct).ConfigureAwait(false);
        if (!submitDecision.Allowed)
            throw new RopException(0x80070005, "Outbound limit reached");

        var localResolved = new List<(string Rcpt, IReadOnlyList<Principal> Users)>();
        var outsideAddrs = new List<string>();
        foreach (var rcpt in p.Recipients)
        {
            var resolved = await _delivery.ResolveRecipientAddressAsync(rcpt, effective, 0, ct).ConfigureAwait(false);
            localResolved.Add((rcpt, resolved.LocalUsers.ToList()));
            outsideAddrs.AddRange(resolved.ExternalAddresses);
        }
        // Local recipients that resolve to users in another tenant count as leaving the tenant for
        // signature, rule and DLP purposes, but they are still delivered locally below.
        var localTargets = localResolved
            .Where(r => r.Users.Any(u => u.TenantId != sender.TenantId))
            .Select(r => r.Rcpt)
            .ToArray();
        var routeTargets = outsideAddrs
            .Concat(localTargets)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Signature and transport rules run before DLP, so DLP scans the message in its final
        // outbound form.
        if (_services.GetService(typeof(ICentralSignatureApplier)) is ICentralSignatureApplier signatures)
        {
            await signatures.ApplyOutboundSignatureAsync(mime, effective, routeTargets.Length > 0, ct)
                .ConfigureAwait(false);
        }
        ExchangeActiveSyncEndpoints.ApplyEasOutboundPolicy(
            mime,
            _services.GetService(typeof(ITransportRulesProvider)) as ITransportRulesProvider,
            effective,
            routeTargets.Length == 0);

        // DLP runs only when at least one recipient leaves the sender's tenant.
        if (routeTargets.Length > 0 &&
            _services.GetService(typeof(OutboundDlpService)) is OutboundDlpService dlp)
        {
            var dlpResult = await dlp.EvaluateAndEnforceAsync(
                mime, sender, routeTargets, OutboundDlpScanner.IsMessageProtected(mime), ct, null, "MAPI").ConfigureAwait(false);
            if (!dlpResult.Allowed)
                throw new RopException(0x80070005, dlpResult.ErrorMessage ?? "Message blocked by outbound DLP policy");
        }

        // The message is re-serialized after the signature, rule and DLP changes. This single blob
        // backs the Sent copy, the owner copy, local deliveries and the external queue.
        await using var store = new MemoryStream();
        await mime.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, store, ct).ConfigureAwait(false);
        var bytes = store.ToArray();
        // The domain's lock mode wins over the tenant's, while retention takes the longer of the
        // two. For example, domain 30 days and tenant 90 days gives 90 days; no lock or 0 days
        // gives no retain-until date.
        var effectiveLockMode = fromDomain?.RetentionLockMode ?? tenant?.DefaultLockMode ?? BlobLockMode.None;
        var retentionDays = Math.Max(fromDomain?.RetentionDays ?? 0, tenant?.DefaultRetentionDays ?? 0);
        var retentionAge = effectiveLockMode != BlobLockMode.None && retentionDays > 0
            ? (DateTimeOffset?)DateTimeOffset.UtcNow.AddDays(retentionDays)
            : null;
        var blob = await _blobs.PutAsync(
            new MemoryStream(bytes),
            new BlobWriteRequest
            {
                LockMode = effectiveLockMode,
                RetainUntilUtc = retentionAge,
            },
            ct).ConfigureAwait(false);

        // Sent Items copy: the mailbox resolved from the submitted entry id,
        // revalidated here, or else the sender's default Sent folder.
        Principal authenticatedMailboxOwner = sender;
        Mailbox? ownSent = null;
        if (p.SaveSentCopy)
        {
            var targetId = p.SentMailboxId is { } tid ? (Guid?)tid : null;
            var loggedOnSentMailbox = targetId is null ? null : await _store.GetMailboxByIdAsync(targetId.Value, ct);
            // The mailbox is checked again because it may have been renamed as deleted or removed
            // since prepare.
            if (loggedOnSentMailbox is not null &&
                !loggedOnSentMailbox.Name.StartsWith("__deleted_", StringComparison.OrdinalIgnoreCase) &&
                !AppleImapNotesBridge.IsInternalNotesMirrorMailbox(loggedOnSentMailbox))
            {
                if (loggedOnSentMailbox.PrincipalId == sender.Id)
                {
                    ownSent = loggedOnSentMailbox;
                }
                else
                {
                    var owner = await _store.GetPrincipalByIdAsync(loggedOnSentMailbox.PrincipalId, ct);
                    if (owner is not null && owner.DeletedAtUtc is null && owner.TenantId == sender.TenantId)
                    {
                        ownSent = loggedOnSentMailbox;
                        // A copy stored in another principal's mailbox is indexed under that
                        // mailbox's owner.
                        authenticatedMailboxOwner = owner;
                    }
                }
            }

            // No resolved mailbox could be honoured: fall back to the
            // sender's Sent folder.
            ownSent ??= (await _store.ListMailboxesAsync(sender.Id, ct)).FirstOrDefault(m => m.SpecialUse == SpecialUseFolder.Sent);
            // With no Sent folder found, no copy is stored and the send still proceeds.
            if (ownSent is not null)
            {
                await _delivery.StoreAndIndexIntoMailboxAsync(authenticatedMailboxOwner, ownSent, mime, bytes, blob, MessageFlags.Seen, Array.Empty<string>(), retentionAge, ct)
                    .ConfigureAwait(false);
            }
        }

        // Delegate Sent copy to the owner, unless the copy above already
        // landed in the owner's mailbox.
        if (p.Delegation is { SaveSentCopyToOwner: true } &&
            !(p.SaveSentCopy && ownSent is not null && authenticatedMailboxOwner.Id == p.Delegation.Owner.Id))
        {
            var ownerSent = (await _store.ListMailboxesAsync(p.Delegation.Owner.Id, ct)).FirstOrDefault(m => m.SpecialUse == SpecialUseFolder.Sent);
            if (ownerSent is not null)
            {
                await _delivery.StoreAndIndexIntoMailboxAsync(p.Delegation.Owner, ownerSent, mime, bytes, blob, MessageFlags.Seen, Array.Empty<string>(), retentionAge, ct)
                    .ConfigureAwait(false);
            }
        }

        // Local deliveries run with no event origin. The previous origin is restored in finally
        // even when a delivery throws.
        var previousEventOrigin = EventOrigin.Current;
        EventOrigin.Set(null);
        try
        {
            foreach (var (rcpt, users) in localResolved)
            {
                foreach (var local in users)
                {
                    await _delivery.DeliverToLocalPrincipalAsync(
                        local, effective, rcpt, mime, bytes, blob,
                        retentionAge, false, 0, ct, true).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            EventOrigin.Set(previousEventOrigin);
        }

        // Only external addresses are queued; cross-tenant local recipients were already delivered
        // above.
        if (outsideAddrs.Count > 0)
        {
            await _delivery.EnqueueExternalAsync(
                sender.TenantId,
                effective,
                outsideAddrs.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                blob,
                ct: ct).ConfigureAwait(false);
        }

        // Record the delegated send.
        if (p.Delegation is { } d &&
            (_services.GetService(typeof(SharingService)) is SharingService sharingSvc))
        {
            sharingSvc.RecordDelegatedSend(sender, d, "mapi", mime.MessageId);
        }

        _eventBus.Publish(new MailServerEvent(
            DateTimeOffset.UtcNow,
            "MapiMailSubmitted",
            $"MAPI message submitted by {effective} to {p.Recipients.Length} recipient(s).",
            sender.TenantId));
    }

    /// <summary>
    /// Save the message object as MIME into a specific mailbox.
    /// </summary>
    public virtual async Task<MailMessageMeta> StoreInMailboxAsync(
        MessageObject message, Mailbox mailbox, MessageFlags flags, CancellationToken ct)
    {
        var owner = message.Logon.Mailbox.Owner;
        var mime = await MapiMimeBuilder.BuildAsync(message, owner, _store, ct).ConfigureAwait(false);

        var clientDate = message.Props.GetValue<DateTime>(0x0E060040);
        // A date in year 1601 or earlier is treated as unset, and the builder's Date is kept.
        if (clientDate.Year > 1601)
            mime.Date = clientDate;

        await using var ms = new MemoryStream();
        await mime.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, ms, ct).ConfigureAwait(false);
        var bytes = ms.ToArray();

        // Drafts must not be sealed into compliance immutability — the
        // client edits and re-saves them in place.
        var isDraft = mailbox.SpecialUse == SpecialUseFolder.Drafts || flags.HasFlag(MessageFlags.Draft);
        DateTimeOffset? retentionAge = null;
        BlobWriteRequest? blobRequest = null;
        if (!isDraft)
        {
            // The logon mailbox's domain takes precedence; the owner's domain is used only when
            // that is absent.
            var domain = message.Logon.Mailbox.Domain
                         ?? (owner.DomainId is { } ownerDomainId
                             ? await _store.GetDomainByIdAsync(ownerDomainId, ct).ConfigureAwait(false)
                             : null);
            var tenant = await _store.GetTenantByIdAsync(owner.TenantId, ct).ConfigureAwait(false);
            var effLock = domain?.RetentionLockMode ?? tenant?.DefaultLockMode ?? BlobLockMode.None;
            var retentionDays = Math.Max(domain?.RetentionDays ?? 0, tenant?.DefaultRetentionDays ?? 0);
            if (effLock != BlobLockMode.None && retentionDays > 0)
            {
                retentionAge = DateTimeOffset.UtcNow.AddDays(retentionDays);
                blobRequest = new BlobWriteRequest { LockMode = effLock, RetainUntilUtc = retentionAge };
            }
        }
        // The request is null for drafts and for cases without both a lock mode and positive
        // retention.
        var blob = await _blobs.PutAsync(new MemoryStream(bytes), blobRequest, ct).ConfigureAwait(false);

        return await _delivery.StoreAndIndexIntoMailboxAsync(owner, mailbox, mime, bytes, blob, flags, Array.Empty<string>(), retentionAge, ct)
            .ConfigureAwait(false);
    }
}
