using System.Xml.Linq;
using Evribex.Core.Domain;
using Evribex.Server.Services;
using Evribex.Protocols.Ews;
using Evribex.Protocols.Mapi;

namespace Evribex.Server.Ews;

/// <summary>
/// GetMailTips — the recipient information Outlook asks for while an
/// address is being typed (EWS operation "GetMailTips"). Each recipient
/// gets a MailTipsResponseMessageType carrying a MailTips block with
/// whatever the requested tip types ask for:
///
///   OutOfOfficeMessage    — the reply text only while the recipient's
///                           vacation responder is active (enabled and
///                           inside its optional window); otherwise an
///                           empty <OutOfOffice/> shell.
///   MailboxFullStatus     — true only for a user mailbox or public
///                           folder that has a quota and has reached it.
///   ExternalMemberCount / TotalMemberCount — distribution-list
///                           expansion; a single mailbox or public folder
///                           counts as one internal member, an external
///                           address as one external member.
///   MaxMessageSize        — the tighter of the applicable domain cap and
///                           SMTP:MaxMessageSizeBytes; omitted when neither
///                           is set.
///   DeliveryRestriction   — true only for a list the caller may not
///                           send to.
///   ModerationStatus      — always false.
///   InvalidRecipient      — true for anything that does not resolve to
///                           a deliverable mailbox or public folder.
/// </summary>
public static class EwsMailTips
{
    private static readonly XNamespace T = EwsXml.T;
    private static readonly XNamespace M = EwsXml.M;

    // Bounds, because Outlook asks for every address in a To/Cc line:
    //   MaxRecipients        — how many request entries one call answers.
    //   MaxExpandedMembers   — how many members one list expansion collects.
    //   MaxLookupsPerRequest — one budget for the whole request: every
    //     member listing and membership probe the call makes, summed
    //     across all its recipients. Past the budget the affected count
    //     stays unknown and is omitted.
    private const int MaxRecipients = 100;
    private const int MaxExpandedMembers = 10_000;
    public const int MaxLookupsPerRequest = 20_000;

    private sealed class RequestState
    {
        public int LookupsLeft { get; set; } = MaxLookupsPerRequest;
        public Dictionary<string, MailDomain?> Domains { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<Guid, (int Members, int External)?> MemberCounts { get; } = new();
        public HashSet<Guid>? GalIds { get; set; }
    }

    [Flags]
    private enum Tips
    {
        None = 0,
        OutOfOffice = 1 << 0,
        MailboxFull = 1 << 1,
        ExternalMemberCount = 1 << 2,
        TotalMemberCount = 1 << 3,
        MaxMessageSize = 1 << 4,
        DeliveryRestriction = 1 << 5,
        ModerationStatus = 1 << 6,
        InvalidRecipient = 1 << 7,
        All = 0xFF,
    }

    private static Tips ParseRequested(string value)
    {
        var requested = Tips.None;
        foreach (var piece in value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            requested |= piece switch
            {
                "All" => Tips.All,
                "OutOfOfficeMessage" => Tips.OutOfOffice,
                "MailboxFullStatus" => Tips.MailboxFull,
                "ExternalMemberCount" => Tips.ExternalMemberCount,
                "TotalMemberCount" => Tips.TotalMemberCount,
                "MaxMessageSize" => Tips.MaxMessageSize,
                "DeliveryRestriction" => Tips.DeliveryRestriction,
                "ModerationStatus" => Tips.ModerationStatus,
                "InvalidRecipient" => Tips.InvalidRecipient,
                _ => Tips.None,
            };
        }
        // No TipTypes at all means the client wants everything it can get.
        return value.Trim().Length == 0 ? Tips.All : requested;
    }

    public static async Task<XElement> GetMailTipsAsync(EwsContext ctx, XElement req)
    {
        var requested = ParseRequested(EwsXml.Val(req, "MailTipsRequested"));
        var messages = new XElement(M + "ResponseMessages");
        var state = new RequestState();
        // The caller's own addresses, resolved once per request.
        var myAddresses = await ctx.MyAddressesAsync();
        var myDomain = ctx.User.DomainId is Guid dId
            ? await ctx.Store.GetDomainByIdAsync(dId, ctx.Ct)
            : null;
        var globalMax = ctx.OptionalService<Microsoft.Extensions.Options.IOptions<Protocols.Smtp.SmtpOptions>>()?.Value.MaxMessageSizeBytes ?? 0L;
        var tipsByAddress = new Dictionary<string, List<XElement>>(StringComparer.Ordinal);

        // Entries past MaxRecipients get no response message at all.
        foreach (var mailbox in EwsXml.Children(EwsXml.Child(req, "Recipients"), "Mailbox").Take(MaxRecipients))
        {
            var rawAddress = EwsXml.Val(mailbox, "EmailAddress").Trim();
            // An EX routing type or a legacyDN-shaped address marks an
            // Exchange DN rather than an SMTP address.
            var routing = EwsXml.Val(mailbox, "RoutingType").Trim();
            // Any address starting with "/o=" is treated as a DN even when the routing type says
            // SMTP.
            var isEx = routing.Equals("EX", StringComparison.OrdinalIgnoreCase)
                || rawAddress.StartsWith("/o=", StringComparison.OrdinalIgnoreCase);
            // An SMTP address may arrive with an "smtp:" prefix.
            var address = !isEx && rawAddress.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase)
                ? rawAddress[5..]
                : rawAddress;
            // The same recipient may appear more than once in one request;
            // its answer is computed once and echoed per matching entry, so
            // the response still lines up with the request's recipients.
            var cacheKey = (isEx ? "ex:" : "smtp:") + address.ToLowerInvariant();
            // Both the cache key and the store lookup use the lowercased address, while the echoed
            // EmailAddress keeps the caller's own casing.
            if (!tipsByAddress.TryGetValue(cacheKey, out var tips))
                tipsByAddress[cacheKey] = tips = isEx
                    ? await TipsForExAsync(ctx, address, requested, state, myAddresses, myDomain, globalMax)
                    : await TipsForAsync(ctx, address.ToLowerInvariant(), requested, state, myAddresses, myDomain, globalMax);

            var response = new XElement(M + "MailTipsResponseMessageType",
                new XAttribute("ResponseClass", "Success"),
                new XElement(M + "ResponseCode", "NoError"),
                new XElement(M + "MailTips",
                    new XElement(T + "RecipientAddress",
                        new XElement(T + "Name", EwsXml.Sanitize(EwsXml.Val(mailbox, "Name"))),
                        new XElement(T + "EmailAddress", EwsXml.Sanitize(address)),
                        new XElement(T + "RoutingType", isEx ? "EX" : "SMTP")),
                    new XElement(T + "PendingMailTips"),
                    tips));
            messages.Add(response);
        }

        return new XElement(M + "GetMailTipsResponse",
            new XAttribute("ResponseClass", "Success"),
            new XElement(M + "ResponseCode", "NoError"),
            messages);
    }

    private static async Task<MailDomain?> DomainAsync(EwsContext ctx, string name,
        Dictionary<string, MailDomain?> cache)
    {
        if (cache.TryGetValue(name, out var hit)) return hit;
        // An empty domain name is cached as null without a store call. Inactive domains are also
        // cached as null, so they behave as unknown for the rest of the request.
        var domain = name.Length == 0 ? null : await ctx.Store.GetDomainByNameAsync(name, ctx.Ct);
        return cache[name] = domain is { IsActive: true } ? domain : null;
    }

    private static string DomainOf(string address)
    {
        var at = address.LastIndexOf('@');
        // An address with no '@', or with '@' as its first or last character, has no domain. For
        // example, "a@b" gives "b", and both "@b" and "a@" give "".
        return at > 0 && at < address.Length - 1 ? address[(at + 1)..] : string.Empty;
    }

    private static async Task<List<XElement>> TipsForAsync(EwsContext ctx, string address,
        Tips requested, RequestState state, IReadOnlySet<string> myAddresses, MailDomain? myDomain, long globalMax)
    {
        var result = new List<XElement>();
        var domain = DomainOf(address);
        var senderDomain = await DomainAsync(ctx, domain, state.Domains);
        // With no caller domain this falls back to the global cap alone. If that is unset too, the
        // value is 0 and no MaxMessageSize is reported.
        var senderMax = Cap(myDomain?.MaxMessageSizeBytes ?? 0, globalMax);

        // Outside our tenant nothing is known about the recipient, so it
        // gets the external answer; an address without a domain part
        // cannot be delivered at all.
        if (senderDomain?.TenantId != ctx.User.TenantId)
        {
            if (domain.Length == 0)
            {
                if (requested.HasFlag(Tips.InvalidRecipient))
                    result.Add(new XElement(T + "InvalidRecipient", "true"));
            }
            else
                AddExternal(result, requested, senderMax);
            return result;
        }

        var target = await ctx.Store.GetPrincipalByAddressAsync(address, ctx.Ct)
            ?? (senderDomain.PrimaryDomainId is Guid primaryId
                && await ctx.Store.GetDomainByIdAsync(primaryId, ctx.Ct) is MailDomain primary
                ? await ctx.Store.GetPrincipalByAddressAsync($"{address[..address.LastIndexOf('@')]}@{primary.Name}", ctx.Ct)
                : null)
            ?? (senderDomain.UsePlusAddressing
                && address[..address.LastIndexOf('@')] is var local
                && local.IndexOf(senderDomain.PlusAddressingChar) is > 0 and var plusAt
                ? await ctx.Store.GetPrincipalByAddressAsync($"{local[..plusAt]}@{domain}", ctx.Ct)
                : null)
            // Catch-all last.
            ?? (senderDomain.CatchAllPrincipalId is Guid catchAllId
                ? await ctx.Store.GetPrincipalByIdAsync(catchAllId, ctx.Ct)
                : null);

        // A public folder is addressed by its own mail address; it is
        // matched before the address is treated as unknown.
        if (ctx.OptionalService<PublicFolderService>() is { } pfs
            && pfs.ListFolders(ctx.User.TenantId).FirstOrDefault(
                   f => string.Equals(f.MailAddress, address, StringComparison.OrdinalIgnoreCase)) is { } folder)
            return await TipsForPublicFolderAsync(ctx, folder, requested, state, myDomain, globalMax);

        // Not an active mailbox or list of this tenant: the recipient is
        // invalid.
        if (target is not { IsActive: true } ||
            target.DeletedAtUtc is not null ||
            target.TenantId != ctx.User.TenantId ||
            target.Type is PrincipalType.PublicFolder or PrincipalType.Contact)
        {
            if (requested.HasFlag(Tips.InvalidRecipient))
                result.Add(new XElement(T + "InvalidRecipient", "true"));
            return result;
        }

        return await BuildSameTenantTipsAsync(ctx, target, senderDomain, requested, state, myAddresses, myDomain, globalMax);
    }

    private static async Task<List<XElement>> TipsForExAsync(EwsContext ctx, string dn,
        Tips requested, RequestState state, IReadOnlySet<string> myAddresses, MailDomain? myDomain, long globalMax)
    {
        var result = new List<XElement>();

        // A legacyDN that carries no principal id cannot be resolved.
        if (MapiIds.PrincipalIdFromDn(dn) is not Guid id)
        {
            if (requested.HasFlag(Tips.InvalidRecipient))
                result.Add(new XElement(T + "InvalidRecipient", "true"));
            return result;
        }

        if (ctx.OptionalService<PublicFolderService>()?.GetFolder(id) is { } publicFolder
            && publicFolder.TenantId == ctx.User.TenantId
            && !string.IsNullOrWhiteSpace(publicFolder.MailAddress))
            return await TipsForPublicFolderAsync(ctx, publicFolder, requested, state, myDomain, globalMax);

        var target = await ctx.Store.GetPrincipalByIdAsync(id, ctx.Ct);
        if (target is { IsActive: true, DeletedAtUtc: null } active
            && active.TenantId == ctx.User.TenantId
            && active.Type is not (PrincipalType.PublicFolder or PrincipalType.Contact))
        {
            var domain = active.DomainId is { } domainId
                ? await ctx.Store.GetDomainByIdAsync(domainId, ctx.Ct)
                : await DomainAsync(ctx, DomainOf(active.Name), state.Domains);
            // The null-forgiving fallback assumes the caller has a domain. If both the target's
            // domain and the caller's domain are null, null is passed on, and
            // BuildSameTenantTipsAsync tolerates that only through its ?. uses.
            return await BuildSameTenantTipsAsync(ctx, active, domain ?? myDomain!, requested, state, myAddresses, myDomain, globalMax);
        }

        var ewsCache = ctx.OptionalService<DirectoryService>();
        var pinned = ewsCache?.ExternalEntries?.Invoke(ctx.User.TenantId);
        // Only a principal missing from the store is looked up among the directory's external
        // entries. An existing but inactive or foreign principal stays invalid.
        if (target is null && pinned is not null)
        {
            var entry = pinned.FirstOrDefault(e => e.PrincipalId == id && e.Email.Contains('@'));
            if (entry is not null)
                return await TipsForAsync(ctx, entry.Email.ToLowerInvariant(), requested, state,
                    myAddresses, myDomain, globalMax);
        }

        if (requested.HasFlag(Tips.InvalidRecipient))
            result.Add(new XElement(T + "InvalidRecipient", "true"));
        return result;
    }

    // A public folder is its own addressee: no out-of-office, full when
    // its mailbox has reached the folder's quota, one internal member,
    // MaxMessageSize per the tightest applicable cap, no restriction or
    // moderation, and never an invalid recipient.
    private static async Task<List<XElement>> TipsForPublicFolderAsync(EwsContext ctx,
        PublicFolderRecord pf, Tips requested, RequestState state, MailDomain? myDomain, long globalMax)
    {
        var result = new List<XElement>();
        if (requested.HasFlag(Tips.OutOfOffice))
            result.Add(EmptyOutOfOffice());
        if (requested.HasFlag(Tips.MailboxFull))
        {
            // Full when the folder's mailbox has reached the folder's quota.
            var full = pf.QuotaBytes is > 0 and var quota
                && pf.MailboxId is Guid mid
                && await ctx.Store.GetMailboxByIdAsync(mid, ctx.Ct) is { } mbox
                && mbox.TotalBytes >= quota;
            result.Add(new XElement(T + "MailboxFull", full ? "true" : "false"));
        }
        if (requested.HasFlag(Tips.TotalMemberCount))
            result.Add(new XElement(T + "TotalMemberCount", 1));
        if (requested.HasFlag(Tips.ExternalMemberCount))
            result.Add(new XElement(T + "ExternalMemberCount", 0));
        if (requested.HasFlag(Tips.MaxMessageSize))
        {
            // A folder without a mail address, or one in an unknown domain, falls back to the
            // caller's domain for the cap.
            var d = await DomainAsync(ctx, DomainOf(pf.MailAddress ?? string.Empty), state.Domains) ?? myDomain;
            var max = Cap(d?.MaxMessageSizeBytes ?? 0, globalMax);
            if (max > 0) result.Add(new XElement(T + "MaxMessageSize", ToInt(max)));
        }
        if (requested.HasFlag(Tips.DeliveryRestriction))
            result.Add(new XElement(T + "DeliveryRestricted", "false"));
        if (requested.HasFlag(Tips.ModerationStatus))
            result.Add(new XElement(T + "IsModerated", "false"));
        if (requested.HasFlag(Tips.InvalidRecipient))
            result.Add(new XElement(T + "InvalidRecipient", "false"));
        return result;
    }

    // Tips for an active mailbox or list of the caller's own tenant.
    private static async Task<List<XElement>> BuildSameTenantTipsAsync(EwsContext ctx,
        Principal target, MailDomain domain, Tips requested, RequestState state,
        IReadOnlySet<string> myAddresses, MailDomain? myDomain, long globalMax)
    {
        var result = new List<XElement>();
        var isList = target.Type is PrincipalType.DistributionList;

        if (requested.HasFlag(Tips.OutOfOffice))
            result.Add(await OutOfOfficeAsync(ctx, target, internalSender: true, myAddresses)
                       ?? EmptyOutOfOffice());

        if (requested.HasFlag(Tips.MailboxFull))
        {
            // Full only for a user mailbox with a quota it has reached.
            result.Add(new XElement(T + "MailboxFull",
                target.Type == PrincipalType.User && target.QuotaBytes > 0
                && target.UsedBytes >= target.QuotaBytes
                    ? "true" : "false"));
        }

        // A mailbox is its own single internal member; a list is expanded.
        var groupMembers = 1;
        var externalMembers = 0;
        var restricted = false;
        if (isList)
        {
            // A list the directory does not show this user counts as
            // unknown and its counts are omitted; without a directory
            // service the list is expanded as it stands.
            var listed = true;
            if (ctx.OptionalService<DirectoryService>() is { } dirCache)
            {
                listed = dirCache.IsGalAvailable(ctx.User);
                if (listed)
                {
                    // The directory listing is fetched at most once per request and then reused
                    // for every list recipient.
                    state.GalIds ??= (await dirCache.ListAsync(ctx.User, ctx.Ct)).Select(e => e.PrincipalId).ToHashSet();
                    listed = state.GalIds.Contains(target.Id);
                }
            }
            if (listed)
            {
                // A null result (budget exhausted) is cached as well, so the same list appearing
                // again in this request is not retried against an empty budget.
                if (!state.MemberCounts.TryGetValue(target.Id, out var expanded))
                    state.MemberCounts[target.Id] = expanded =
                        await CountMembersAsync(ctx, target, state);
                (groupMembers, externalMembers) = expanded ?? (-1, 0);
            }
            else
                groupMembers = -1;

            // A closed list takes mail only from its members, a moderated
            // one only from its named sender.
            var localMembers = target.ListMode == DistributionListMode.Closed
                ? await ctx.Store.ListMembersAsync(target.Id, ctx.Ct)
                : Array.Empty<string>();
            restricted = target.ListMode switch
            {
                DistributionListMode.Closed => !localMembers.Any(m => myAddresses.Contains(m.Trim().ToLowerInvariant())),
                DistributionListMode.Moderated => !myAddresses.Contains(
                    (target.ListSpecificSender ?? string.Empty).Trim().ToLowerInvariant()),
                _ => false,
            };
        }

        // Counts are omitted when the expansion is unknown.
        if (groupMembers >= 0)
        {
            if (requested.HasFlag(Tips.TotalMemberCount))
                result.Add(new XElement(T + "TotalMemberCount", groupMembers));
            if (requested.HasFlag(Tips.ExternalMemberCount))
                result.Add(new XElement(T + "ExternalMemberCount", externalMembers));
        }

        if (requested.HasFlag(Tips.MaxMessageSize))
        {
            // The recipient's domain decides, falling back to the sender's
            // own domain when none is known.
            var recipientDomain = target.DomainId is Guid did && did != domain?.Id
                ? await ctx.Store.GetDomainByIdAsync(did, ctx.Ct) ?? domain
                : domain ?? myDomain;
            var max = Cap(recipientDomain?.MaxMessageSizeBytes ?? 0, globalMax);
            if (max > 0) result.Add(new XElement(T + "MaxMessageSize", ToInt(max)));
        }

        // Nothing here is moderated, and every recipient that reaches
        // this point resolves.
        if (requested.HasFlag(Tips.DeliveryRestriction))
            result.Add(new XElement(T + "DeliveryRestricted", restricted ? "true" : "false"));
        if (requested.HasFlag(Tips.ModerationStatus))
            result.Add(new XElement(T + "IsModerated", "false"));
        if (requested.HasFlag(Tips.InvalidRecipient))
            result.Add(new XElement(T + "InvalidRecipient", "false"));

        return result;
    }

    private static void AddExternal(List<XElement> result, Tips requested, long senderMax)
    {
        // External out-of-office is always the empty shell. The Insert keeps it first, matching
        // the order used by the internal path.
        if (requested.HasFlag(Tips.OutOfOffice) && !result.Any(e => e.Name == T + "OutOfOffice"))
            result.Insert(0, EmptyOutOfOffice());
        if (requested.HasFlag(Tips.TotalMemberCount))
            result.Add(new XElement(T + "TotalMemberCount", 1));
        if (requested.HasFlag(Tips.ExternalMemberCount))
            result.Add(new XElement(T + "ExternalMemberCount", 1));
        if (requested.HasFlag(Tips.MaxMessageSize) && senderMax > 0)
            result.Add(new XElement(T + "MaxMessageSize", ToInt(senderMax)));
        if (requested.HasFlag(Tips.InvalidRecipient))
            result.Add(new XElement(T + "InvalidRecipient", "false"));
    }

    /// <summary>
    /// The stricter of two configured message-size caps; zero means
    /// "both unset", which a caller means to read as unconfigured.
    /// </summary>
    private static long Cap(long domainMax, long globalMax) =>
        domainMax <= 0 || globalMax <= 0 ? Math.Max(domainMax, globalMax) : Math.Min(domainMax, globalMax);

    // Message sizes are int32 on the wire; clamp rather than overflow on
    // an absurd value.
    private static int ToInt(long v) => (int)Math.Clamp(v, 0, int.MaxValue);

    private static XElement EmptyOutOfOffice() =>
        new(T + "OutOfOffice", new XElement(T + "ReplyBody", new XElement(T + "Message")));

    /// <summary>
    /// True while the principal's vacation responder is switched on and
    /// the current moment falls inside its optional start/end window.
    /// </summary>
    public static bool IsOutOfOfficeActive(Principal p, DateTimeOffset now)
    {
        if (!p.VacationEnabled) return false;
        // The start is inclusive and the expiry exclusive. Either bound may be missing, in which
        // case that side is open.
        if (p.VacationStartsAtUtc is { } start && now < start) return false;
        if (p.VacationExpiresAtUtc is { } expiry && now >= expiry) return false;
        return true;
    }

    private static async Task<XElement?> OutOfOfficeAsync(EwsContext ctx, Principal recipient,
        bool internalSender, IReadOnlySet<string> myAddresses)
    {
        if (recipient.Type != PrincipalType.User) return null;
        if (!IsOutOfOfficeActive(recipient, DateTimeOffset.UtcNow)) return null;

        // The user's auto-reply settings: reply texts and how outside
        // senders are answered.
        var ar = ctx.OptionalService<WebmailUserSettingsService>()?.GetAutoReply(recipient.Id)
                 ?? new AutoReplyExtras();
        string text;
        // Every current caller passes internalSender true, so the internal text is chosen. The
        // recipient's own VacationBody takes precedence over the stored HTML reply.
        if (internalSender || ar.ExternalMode == "same")
            text = !string.IsNullOrWhiteSpace(recipient.VacationBody)
                ? recipient.VacationBody!
                : AutoReplyService.HtmlToText(ar.InternalHtml);
        else if (ar.ExternalMode == "custom")
        {
            if (ar.ExternalAudience == "contacts")
            {
                // A sender off the recipient's own contact list gets no
                // tip at all.
                var contacts = ctx.OptionalService<MailboxManagementService>() is { } mm
                    ? await mm.GetContactAddressesAsync(recipient.Id, ctx.Ct)
                    : new HashSet<string>();
                // The caller needs only one of its addresses on the recipient's contact list. With
                // no contact service, the contact set is empty and no tip is produced.
                if (!myAddresses.Any(contacts.Contains)) return null;
            }
            text = !string.IsNullOrWhiteSpace(ar.ExternalBody)
                ? ar.ExternalBody!
                : AutoReplyService.HtmlToText(ar.ExternalHtml);
        }
        else
            return null; // any other mode: outside senders get no tip at all
        // A responder that is on but has no usable text yields null. The internal caller then
        // emits the empty shell instead.
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (text.Length > 8000) text = text[..8000]; // keep the tip bounded

        var oof = new XElement(T + "OutOfOffice",
            new XElement(T + "ReplyBody", new XElement(T + "Message", EwsXml.Sanitize(text))));
        // Duration is written only when both ends of the window are set. A one-sided window
        // reports the reply text alone.
        if (recipient.VacationStartsAtUtc is { } from && recipient.VacationExpiresAtUtc is { } until)
            oof.Add(new XElement(T + "Duration",
                new XElement(T + "StartTime", EwsXml.FormatDateTime(from)),
                new XElement(T + "EndTime", EwsXml.FormatDateTime(until))));
        return oof;
    }

    /// <summary>
    /// Distribution-group expansion: the group's members, flattened
    /// through nested same-tenant lists up to a depth of five. Returns
    /// null — "don't know, omit the fields" — when the request's
    /// <see cref="MaxLookupsPerRequest"/> budget runs out (request-wide,
    /// not per list). Each member listing and each probe of a same-tenant
    /// member draws on that budget; collection stops at
    /// <see cref="MaxExpandedMembers"/> members.
    /// </summary>
    private static async Task<(int Members, int External)?> CountMembersAsync(EwsContext ctx, Principal list,
        RequestState state)
    {
        var domains = state.Domains;

        var seenLists = new HashSet<Guid> { list.Id };
        var members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var external = 0;
        var queue = new Queue<(Guid Id, int Depth)>();
        queue.Enqueue((list.Id, 0));

        // Expansion runs breadth-first, so when the member cap or the lookup budget cuts it short,
        // the shallower lists have already been counted. The cap is checked again inside the
        // member loop, so the total can never exceed MaxExpandedMembers.
        while (queue.Count > 0 && members.Count < MaxExpandedMembers)
        {
            var (listId, depth) = queue.Dequeue();
            // One lookup per member listing; past the budget the count is
            // unknown.
            if (--state.LookupsLeft < 0) return null;
            var memberList = await ctx.Store.ListMembersAsync(listId, ctx.Ct);
            foreach (var memberRef in memberList)
            {
                Principal? nested = null;
                var key = memberRef.Trim().ToLowerInvariant();
                if (key.Length == 0) continue;
                // This lookup goes through the request-wide domain cache. Repeated domains among
                // thousands of members therefore cost one store call each, and these calls are not
                // charged to the lookup budget.
                var memberDomain = await DomainAsync(ctx, DomainOf(key), domains);
                // Checking whether a same-tenant member is a nested list
                // costs one lookup too; past the depth limit the member is
                // counted as it stands.
                var expandableLocal = memberDomain is not null
                    && memberDomain.TenantId == list.TenantId
                    && depth < 5;
                // The budget is taken before the probe is made. Once LookupsLeft goes negative it
                // stays negative, so every later expansion in this request also returns null at
                // its first check.
                if (expandableLocal && --state.LookupsLeft < 0) return null;
                if (expandableLocal
                    && (nested = await ctx.Store.GetPrincipalByAddressAsync(key, ctx.Ct)) is
                        { Type: PrincipalType.DistributionList }
                    && nested.TenantId == list.TenantId)
                {
                    // seenLists stops a list that contains itself, directly or through other
                    // lists, from being expanded twice or looping forever. The starting list is
                    // seeded into the set for the same reason.
                    if (seenLists.Add(nested.Id)) queue.Enqueue((nested.Id, depth + 1));
                    continue;
                }
                // Members are deduplicated case-insensitively across all nested lists. For
                // example, a@x in list A and A@X in a nested list B count as one member, not two.
                if (members.Add(key))
                {
                    // A member whose domain is unknown, inactive or belongs to another tenant
                    // counts as external. A same-tenant member that is not itself a list counts as
                    // internal.
                    if (memberDomain is null || memberDomain.TenantId != list.TenantId) external++;
                    if (members.Count >= MaxExpandedMembers) break;
                }
            }
        }

        return (members.Count, external);
    }
}
