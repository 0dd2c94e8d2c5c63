using MimeKit;
using MimeKit.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage.Caching;

namespace Evribex.Protocols.Delivery;

/// <summary>
/// Outcome of an inbound submission: the SMTP response given to the upstream that handed the
/// message over. <paramref name="BlobSha256Hex"/> is the content blob of an accepted
/// submission, when there is one.
/// </summary>
public sealed record InboundDeliveryOutcome(
    bool Accepted, int SmtpCode, string SmtpEnhancedCode, string SmtpMessage, string? BlobSha256Hex = null);

/// <summary>
/// Sender authorization for a submitted message: whether the authenticated principal may use
/// the sender address, and the delegation grant that allows it, if any.
/// </summary>
public sealed record SenderAuthorization(bool Allowed, SendDelegation? Delegation)
{
    /// <summary>Allowed without a delegation.</summary>
    public static readonly SenderAuthorization Own = new(true, null);

    /// <summary>The address is not one the actor may send for — refused.</summary>
    public static readonly SenderAuthorization Denied = new(false, null);
}

/// <summary>
/// Result of the header sender check: on success, when the From header's authorization is a
/// delegation, its grant — the body module then marks the Sender header
/// (<see cref="SubmissionSenderPolicy.ApplyDelegationSender"/>).
/// </summary>
public sealed record HeaderSenderCheck(string? Rejection, SendDelegation? FromDelegation)
{
    public bool Allowed => Rejection is null;
}

/// <summary>
/// What may be submitted on behalf of a sender address, in precedence order:
///   1. The authenticated principal's own name.
///   2. An explicit delegation grant resolved by the share-access resolver.
///   3. Anything, for a system admin.
///   4. For accounts: their own enabled addresses; an account without any may use addresses
///      in an active domain of its tenant, restricted to its own domain unless it is a tenant admin.
///   5. For a tenant admin: any address in a domain of their tenant.
/// Everything else is refused.
/// </summary>
public sealed class SubmissionSenderPolicy(IShareAccessResolver? shareAccess, IMailStore? mailStore, HotPathCache? hotPathCache = null)
{
    /// <summary>
    /// Whether the actor may send as <paramref name="address"/>; delegations come back
    /// resolved so the body module can mark Sender ≠ From.
    /// </summary>
    public async Task<SenderAuthorization> AuthorizeAsync(
        Principal p, string address, CancellationToken ct)
    {
        // An address that yields no bare email, or the actor's own name, passes without lookups,
        // so an empty extraction is treated as the actor's own address.
        var bare = MailDeliveryPipeline.ExtractBareEmail(address);
        if (bare.Length == 0 || bare.Equals(p.Name, StringComparison.OrdinalIgnoreCase)) return SenderAuthorization.Own;

        // 1. Explicit delegation, resolved by the store.
        if (shareAccess is not null
            && await shareAccess.ResolveSendDelegationAsync(p, bare, ct).ConfigureAwait(false)
                is { } delegation)
            return new SenderAuthorization(true, delegation);

        // The system admin check sits after the delegation lookup so that a grant held by an admin
        // is still returned and recorded rather than hidden behind Own.
        if (p.Role == AdminRole.ServerAdmin) return SenderAuthorization.Own;

        // 2a. Accounts: their own enabled addresses; without any, addresses in an active
        //     domain of their tenant (their own domain unless tenant admin).
        if (p.Type == PrincipalType.User && mailStore is not null)
        {
            var owned = (await mailStore.ListAddressesAsync(p.Id, ct).ConfigureAwait(false))
                .Where(a => a.IsEnabled).ToArray();
            if (owned.Any(a => a.Address.Equals(bare, StringComparison.OrdinalIgnoreCase)))
                return SenderAuthorization.Own;
            // The tenant-domain fallback applies only to accounts with no enabled address; once
            // any address is owned, only exact matches pass this branch.
            if (owned.Length == 0)
            {
                var domain = DomainOf(bare);
                // An address without a usable domain skips both lookups and falls through to the
                // tenant admin check or denial.
                var d = domain.Length > 0
                    ? hotPathCache?.GetDomain(domain) ??
                      await mailStore.GetDomainByNameAsync(domain, ct).ConfigureAwait(false)
                    : null;
                // A principal with no DomainId may use any active domain of its tenant, the same
                // reach a tenant admin has.
                if (d is { IsActive: true } && d.TenantId == p.TenantId
                    && (p.DomainId is null || d.Id == p.DomainId.Value || p.Role == AdminRole.TenantAdmin))
                    return SenderAuthorization.Own;
            }
        }

        // 2b. Tenant admin: any address in a domain of their tenant.
        if (p.Role == AdminRole.TenantAdmin && mailStore is not null)
        {
            var domain = DomainOf(bare);
            // Unlike the account branch, this lookup does not require the domain to be active; any
            // domain of the tenant qualifies.
            var d = hotPathCache?.GetDomain(domain) ??
                    await mailStore.GetDomainByNameAsync(domain, ct).ConfigureAwait(false);
            return d is not null && d.TenantId == p.TenantId
                ? SenderAuthorization.Own
                : SenderAuthorization.Denied;
        }

        return SenderAuthorization.Denied;
    }

    /// <summary>
    /// Whether a message may be submitted with this envelope/internal sender. A used
    /// delegation is recorded with the channel it was used on.
    /// </summary>
    public async Task<bool> IsAllowedSenderAsync(
        Principal p, string address, string channel, CancellationToken ct)
    {
        // Authorization is resolved once, so the recorded delegation is exactly the grant that
        // allowed the send.
        var auth = await AuthorizeAsync(p, address, ct).ConfigureAwait(false);
        if (auth.Delegation is { } d)
            shareAccess?.RecordDelegatedSend(p, d, channel);
        return auth.Allowed;
    }

    /// <summary>
    /// Sender check on a message's From and Resent-From headers: exactly one From header is
    /// allowed, each non-empty header must parse to at least one mailbox, and every mailbox
    /// must be authorized for the principal. Each delegated use is recorded; the From
    /// header's delegation is returned (the body module marks it via
    /// <see cref="ApplyDelegationSender"/>).
    /// </summary>
    public async Task<HeaderSenderCheck> CheckHeaderSendersAsync(
        Principal p, HeaderList headers, string channel, CancellationToken ct, string? messageId = null)
    {
        // From headers are collected before Resent-From so the single-From rule is enforced before
        // any authorization lookup.
        var froms = headers.Where(h => h.Id == HeaderId.From).ToArray();
        // Two From headers make authorization ambiguous — and RFC 5322 section 3.6 allows
        // exactly one.
        if (froms.Length > 1)
            return new HeaderSenderCheck("550 5.6.0 More than one From header (RFC 5322 section 3.6)", null);
        SendDelegation? fromDelegation = null;
        foreach (var header in froms.Concat(headers.Where(h => h.Id == HeaderId.ResentFrom)))
        {
            // A header with no raw bytes is treated like a whitespace-only one and skipped.
            var value = header.RawValue ?? [];
            if (value.All(b => b is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n'))
                continue; // pure folding whitespace — an empty header

            if (!InternetAddressList.TryParse(ParserOptions.Default, value, out var list))
                return new HeaderSenderCheck($"550 5.6.0 {header.Field} header could not be parsed", null);
            // Only mailboxes are checked; group names are not authorized on their own, and a group
            // with no members counts as no mailbox.
            var mailboxes = list.Mailboxes.ToArray();
            if (mailboxes.Length == 0)
                return new HeaderSenderCheck($"550 5.6.0 {header.Field} header contains no mailbox", null);
            foreach (var mb in mailboxes)
            {
                var auth = await AuthorizeAsync(p, mb.Address, ct).ConfigureAwait(false);
                // The first unauthorized mailbox rejects the whole message; delegated sends
                // already recorded for earlier mailboxes stay recorded.
                if (!auth.Allowed)
                    return new HeaderSenderCheck($"550 5.7.1 {header.Field} header <{mb.Address}> " +
                        "not owned by authenticated user", null);
                if (auth.Delegation is { } d)
                {
                    // Every delegated mailbox in either header is recorded, each tagged with the
                    // header it appeared in.
                    shareAccess?.RecordDelegatedSend(
                        p, d, $"{channel} ({header.Field} header)",
                        string.IsNullOrWhiteSpace(messageId) ? null : messageId);
                    // The From header governs (RFC 5322 3.6.2): its grant is the one
                    // returned. Within From's list, a 'sender'-mode grant wins.
                    if (header.Id == HeaderId.From)
                        fromDelegation = fromDelegation is null || d.Mode == SendDelegationMode.Sender
                            ? d : fromDelegation;
                }
            }
        }
        return new HeaderSenderCheck(null, fromDelegation);
    }

    /// <summary>
    /// Stream form for callers without a parsed header block. Seekable streams are read from
    /// position 0 and rewound to 0 after parsing. FormatException (MimeKit's malformed-header
    /// signal) becomes a "could not be parsed" rejection.
    /// </summary>
    public async Task<HeaderSenderCheck> CheckHeaderSendersAsync(
        Principal p, Stream dataStream, string channel, CancellationToken ct)
    {
        HeaderList headers;
        try
        {
            // Rewinding before and after lets the caller reuse the same stream for the body after
            // the check.
            if (dataStream.CanSeek) dataStream.Position = 0;
            headers = await HeaderList.LoadAsync(dataStream, ct).ConfigureAwait(false);
            if (dataStream.CanSeek) dataStream.Position = 0;
        }
        catch (FormatException)
        {
            return new HeaderSenderCheck("550 5.6.0 Message header could not be parsed", null);
        }
        // The stream form passes no message id, so delegated sends recorded through it carry none.
        return await CheckHeaderSendersAsync(p, headers, channel, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// For a sender-mode delegation, sets Sender: actor (display name, or the lower-cased
    /// principal name) on the composed message. Returns true when a Sender header was set.
    /// </summary>
    public static bool ApplyDelegationSender(
        MimeMessage mime, Principal actor, SendDelegation? delegation)
    {
        if (delegation is null || delegation.Mode != SendDelegationMode.Sender) return false;
        // Name and address are lower-cased so the Sender header matches however the principal's
        // name was typed at sign-in.
        var display = string.IsNullOrWhiteSpace(actor.DisplayName)
            ? actor.Name.ToLowerInvariant()
            : actor.DisplayName.Trim();
        mime.Sender = new MailboxAddress(display, actor.Name.ToLowerInvariant());
        return true;
    }

    private static string DomainOf(string bare)
    {
        var at = bare.LastIndexOf('@');
        return at > 0 && at < bare.Length - 1 ? bare[(at + 1)..] : string.Empty;
    }
}
