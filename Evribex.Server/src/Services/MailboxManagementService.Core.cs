using System.Net.Mail;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Each user's own mail handling: blocked and safe senders (addresses or whole domains), the junk
/// options, sweep rules (clean out a sender's mail now or keep doing so), snoozed messages that
/// come back at their time, and the Focused/Other split of the inbox. As the delivery policy it
/// decides for every local recipient whether a message goes to the Inbox, Junk or Trash.
/// </summary>
public sealed partial class MailboxManagementService : BackgroundService, IMailboxDeliveryPolicy
{
    private const string ClusterKvKey = "mailbox-management:v1";
    private const string ClusterInvalidateScope = "mailbox-management";
    private const string SnoozedFolderName = "Snoozed";
    private const int MaxListEntries = 1000;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly IMailStore _store;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<MailboxManagementService> _logger;
    private readonly ClusterJsonStateStore<MailboxManagementState> _state;

    public MailboxManagementService(
        IMailStore store,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        IOptions<StorageOptions> storageOptions,
        ILogger<MailboxManagementService> logger)
    {
        _store = store;
        _eventBus = eventBus;
        _logger = logger;
        _state = new ClusterJsonStateStore<MailboxManagementState>(
            Path.Combine(storageOptions.Value.DataDirectory, "mailbox-management.json"),
            ClusterKvKey,
            ClusterInvalidateScope,
            cluster,
            logger,
            Json);
    }

    /// <summary>The settings of one user (defaults when none are stored).</summary>
    public MailboxUserSettings Get(Guid principalId)
        => _state.Current.Users.TryGetValue(principalId, out var s) ? s : new MailboxUserSettings();

    /// <summary>
    /// A block or safe list entry in its stored form: a lower-case address, or "@domain" for a
    /// whole domain (also given as "domain" or "*@domain"); null when the input is neither.
    /// </summary>
    public static string? NormalizeEntry(string? raw)
    {
        var s = BareAddress(raw);
        if (string.IsNullOrEmpty(s)) return null;
        if (s.StartsWith("*@", StringComparison.Ordinal)) s = s[1..];
        if (s.StartsWith('@'))
        {
            var domain = s[1..];
            return IsDomain(domain) ? "@" + domain : null;
        }
        if (s.Contains('@'))
        {
            return MailAddress.TryCreate(s, out var parsed) && parsed.Address.Equals(s, StringComparison.OrdinalIgnoreCase) && IsDomain(parsed.Host)
                ? s
                : null;
        }
        return IsDomain(s) ? "@" + s : null;
    }

    /// <summary>The address part of a header value ("Name &lt;a@b&gt;" gives "a@b"), lower case; null when empty.</summary>
    public static string? BareAddress(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var value = raw.Trim();
        var open = value.LastIndexOf('<');
        var close = value.LastIndexOf('>');
        if (open >= 0 && close > open) value = value[(open + 1)..close];
        value = value.Trim().Trim('"').Trim().ToLowerInvariant();
        return value.Length == 0 ? null : value;
    }

    /// <summary>Reputation key of the From sender's domain ("from-domain:example.com"), or empty.</summary>
    public static string CanonicalSenderKey(string fromEmail)
    {
        var address = BareAddress(fromEmail) ?? string.Empty;
        var at = address.LastIndexOf('@');
        return at < 0 || at == address.Length - 1 ? string.Empty : "from-domain:" + address[(at + 1)..];
    }

    [GeneratedRegex(@"^(?=.{1,253}$)(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex DomainPattern();

    private static bool IsDomain(string s) => DomainPattern().IsMatch(s);

    /// <summary>Sets the options given (null leaves one as it is).</summary>
    public Task SetOptionsAsync(Guid principalId, bool? trustOnlyContactsAndSafe, bool? focusedEnabled, CancellationToken ct,
        bool? junkFilterOff = null, bool? contactsTrusted = null)
        => UpdateUserAsync(principalId, s =>
        {
            if (trustOnlyContactsAndSafe is { } t) s.TrustOnlyContactsAndSafe = t;
            if (focusedEnabled is { } f) s.FocusedEnabled = f;
            if (junkFilterOff is { } j) s.JunkFilterOff = j;
            if (contactsTrusted is { } c) s.ContactsTrusted = c;
            return true;
        }, ct);

    /// <summary>Blocks a sender (and takes it off the safe list). False when the entry is invalid.</summary>
    public Task<bool> AddBlockedAsync(Guid principalId, string entry, CancellationToken ct)
        => AddEntryAsync(principalId, entry, blocked: true, ct);

    /// <summary>Marks a sender safe (and takes it off the block list). False when the entry is invalid.</summary>
    public Task<bool> AddSafeAsync(Guid principalId, string entry, CancellationToken ct)
        => AddEntryAsync(principalId, entry, blocked: false, ct);

    public Task<bool> RemoveBlockedAsync(Guid principalId, string entry, CancellationToken ct)
        => RemoveEntryAsync(principalId, entry, blocked: true, ct);

    public Task<bool> RemoveSafeAsync(Guid principalId, string entry, CancellationToken ct)
        => RemoveEntryAsync(principalId, entry, blocked: false, ct);

    private async Task<bool> AddEntryAsync(Guid principalId, string entry, bool blocked, CancellationToken ct)
    {
        var norm = NormalizeEntry(entry);
        if (norm is null) return false;
        await UpdateUserAsync(principalId, s =>
        {
            var add = blocked ? s.Blocked : s.Safe;
            var other = blocked ? s.Safe : s.Blocked;
            other.RemoveAll(e => e.Equals(norm, StringComparison.OrdinalIgnoreCase));
            if (!add.Contains(norm, StringComparer.OrdinalIgnoreCase) && add.Count < MaxListEntries) add.Add(norm);
            return true;
        }, ct).ConfigureAwait(false);
        return true;
    }

    private async Task<bool> RemoveEntryAsync(Guid principalId, string entry, bool blocked, CancellationToken ct)
    {
        var norm = NormalizeEntry(entry) ?? entry?.Trim().ToLowerInvariant() ?? string.Empty;
        var removed = false;
        await UpdateUserAsync(principalId, s =>
        {
            removed = (blocked ? s.Blocked : s.Safe).RemoveAll(e => e.Equals(norm, StringComparison.OrdinalIgnoreCase)) > 0;
            return removed;
        }, ct).ConfigureAwait(false);
        return removed;
    }

    /// <summary>
    /// Moves a sender's messages in the folder to Trash: all of them (delete-all, delete-future),
    /// all but the newest (keep-latest), or those older than <paramref name="days"/> (older-than).
    /// Returns how many were moved.
    /// </summary>
    public async Task<int> ApplySweepAsync(Guid principalId, Guid mailboxId, string sender, string action, int days,
        DateTimeOffset now, CancellationToken ct)
    {
        var trash = await FindSpecialAsync(principalId, SpecialUseFolder.Trash, ct).ConfigureAwait(false);
        if (trash is null || trash.Id == mailboxId) return 0;
        var messages = (await _store.ListMessagesInMailboxAsync(mailboxId, false, ct).ConfigureAwait(false))
            .Where(m => SenderMatches(sender, m.FromAddress))
            .OrderByDescending(m => m.InternalDateUtc)
            .ToList();
        IEnumerable<MailMessageMeta> victims = action switch
        {
            SweepModes.KeepLatest => messages.Skip(1),
            SweepModes.OlderThan => messages.Where(m => m.InternalDateUtc < now.AddDays(-Math.Max(1, days))),
            _ => messages,
        };
        var moved = 0;
        foreach (var m in victims)
        {
            await _store.MoveMessageAsync(m.Id, trash.Id, ct).ConfigureAwait(false);
            moved++;
        }
        return moved;
    }

    /// <summary>Stores a standing sweep rule for the sender in the folder (one per sender and folder).</summary>
    public async Task<SweepRule> AddSweepRuleAsync(Guid principalId, string sender, string mode, int days, Guid? mailboxId, CancellationToken ct)
    {
        var rule = new SweepRule(Guid.CreateVersion7(), sender.Trim().ToLowerInvariant(), mode, Math.Max(0, days), mailboxId, DateTimeOffset.UtcNow);
        await UpdateUserAsync(principalId, s =>
        {
            s.SweepRules.RemoveAll(r => r.Sender.Equals(rule.Sender, StringComparison.OrdinalIgnoreCase) && r.MailboxId == mailboxId);
            s.SweepRules.Add(rule);
            return true;
        }, ct).ConfigureAwait(false);
        return rule;
    }

    public async Task<bool> RemoveSweepRuleAsync(Guid principalId, Guid ruleId, CancellationToken ct)
    {
        var removed = false;
        await UpdateUserAsync(principalId, s =>
        {
            removed = s.SweepRules.RemoveAll(r => r.Id == ruleId) > 0;
            return removed;
        }, ct).ConfigureAwait(false);
        return removed;
    }

    /// <summary>Moves the message into the Snoozed folder until <paramref name="untilUtc"/>; null when it no longer exists.</summary>
    public async Task<SnoozeEntry?> SnoozeAsync(MailMessageMeta meta, DateTimeOffset untilUtc, CancellationToken ct)
    {
        var current = await _store.GetMessageByIdAsync(meta.Id, ct).ConfigureAwait(false);
        if (current is null || current.DeletedAtUtc is not null) return null;
        var folder = await EnsureSnoozedFolderAsync(meta.PrincipalId, ct).ConfigureAwait(false);
        var returnTo = current.MailboxId == folder.Id
            ? Get(meta.PrincipalId).Snoozed.FirstOrDefault(s => s.MessageId == meta.Id)?.ReturnMailboxId ?? current.MailboxId
            : current.MailboxId;
        var moved = current.MailboxId == folder.Id ? current : await _store.MoveMessageAsync(current.Id, folder.Id, ct).ConfigureAwait(false);
        var entry = new SnoozeEntry(moved.Id, returnTo, untilUtc, DateTimeOffset.UtcNow, current.Subject, current.FromAddress);
        await UpdateUserAsync(meta.PrincipalId, s =>
        {
            s.Snoozed.RemoveAll(x => x.MessageId == meta.Id || x.MessageId == moved.Id);
            s.Snoozed.Add(entry);
            return true;
        }, ct).ConfigureAwait(false);
        return entry;
    }

    /// <summary>Brings a snoozed message back to its folder now; null when it is not snoozed.</summary>
    public async Task<MailMessageMeta?> UnsnoozeAsync(Guid principalId, Guid messageId, CancellationToken ct)
    {
        var entry = Get(principalId).Snoozed.FirstOrDefault(s => s.MessageId == messageId);
        if (entry is null) return null;
        return await ReturnAsync(principalId, entry, ct).ConfigureAwait(false);
    }

    /// <summary>The snoozed messages that still exist, soonest first.</summary>
    public async Task<IReadOnlyList<(SnoozeEntry, MailMessageMeta)>> ListSnoozedAsync(Guid principalId, CancellationToken ct)
    {
        var rows = new List<(SnoozeEntry, MailMessageMeta)>();
        foreach (var entry in Get(principalId).Snoozed.OrderBy(s => s.UntilUtc))
        {
            var meta = await _store.GetMessageByIdAsync(entry.MessageId, ct).ConfigureAwait(false);
            if (meta is not null && meta.DeletedAtUtc is null && meta.PrincipalId == principalId) rows.Add((entry, meta));
        }
        return rows;
    }

    /// <summary>Sets ("focused" or "other") or clears (any other value) the view for a sender. False for an invalid sender.</summary>
    public async Task<bool> SetFocusedOverrideAsync(Guid principalId, string? sender, string? view, CancellationToken ct)
    {
        var norm = NormalizeEntry(sender);
        if (norm is null) return false;
        var v = view?.Trim().ToLowerInvariant();
        await UpdateUserAsync(principalId, s =>
        {
            if (v is "focused" or "other") s.FocusedOverrides[norm] = v;
            else s.FocusedOverrides.Remove(norm);
            return true;
        }, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Focused or Other for each message: the user's override for the sender, then safe senders and
    /// contacts (focused), then automated senders (other); everything else is focused.
    /// </summary>
    public async Task<IReadOnlyList<FocusedClassification>> ClassifyAsync(Principal principal, IEnumerable<MailMessageMeta> messages, CancellationToken ct)
    {
        var settings = Get(principal.Id);
        var contacts = await GetContactAddressesAsync(principal.Id, ct).ConfigureAwait(false);
        var result = new List<FocusedClassification>();
        foreach (var m in messages)
        {
            var from = BareAddress(m.FromAddress) ?? string.Empty;
            var domainKey = from.Contains('@') ? from[from.LastIndexOf('@')..] : string.Empty;
            if (settings.FocusedOverrides.TryGetValue(from, out var view) || settings.FocusedOverrides.TryGetValue(domainKey, out view))
                result.Add(new FocusedClassification(m.Id, view, "override"));
            else if (ListMatches(settings.Safe, from))
                result.Add(new FocusedClassification(m.Id, "focused", "safe-sender"));
            else if (contacts.Contains(from))
                result.Add(new FocusedClassification(m.Id, "focused", "contact"));
            else if (IsAutomatedSender(from))
                result.Add(new FocusedClassification(m.Id, "other", "automated-sender"));
            else
                result.Add(new FocusedClassification(m.Id, "focused", "default"));
        }
        return result;
    }

    /// <summary>Every e-mail address in the user's CardDAV address books, lower case.</summary>
    public async Task<HashSet<string>> GetContactAddressesAsync(Guid principalId, CancellationToken ct)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var book in await _store.ListDavCollectionsAsync(principalId, DavCollectionKind.AddressBook, ct).ConfigureAwait(false))
        {
            foreach (var card in await _store.ListDavItemsAsync(book.Id, false, ct).ConfigureAwait(false))
            {
                foreach (var line in card.RawData.Split('\n'))
                {
                    var l = line.TrimEnd('\r');
                    if (!l.StartsWith("EMAIL", StringComparison.OrdinalIgnoreCase)) continue;
                    var colon = l.IndexOf(':');
                    if (colon < 0) continue;
                    var address = BareAddress(l[(colon + 1)..]);
                    if (address is not null && address.Contains('@')) set.Add(address);
                }
            }
        }
        return set;
    }

    /// <summary>The given ids that are the user's own, not deleted messages.</summary>
    public Task<IReadOnlyList<Guid>> FilterTaskMessagesAsync(Guid principalId, IReadOnlyList<Guid> ids, CancellationToken ct)
        => FilterOwnAsync(principalId, ids, ct);

    /// <summary>The given ids that are the user's own, not deleted messages.</summary>
    public Task<IReadOnlyList<Guid>> FilterNoteMessagesAsync(Guid principalId, IReadOnlyList<Guid> ids, CancellationToken ct)
        => FilterOwnAsync(principalId, ids, ct);

    private async Task<IReadOnlyList<Guid>> FilterOwnAsync(Guid principalId, IReadOnlyList<Guid> ids, CancellationToken ct)
    {
        var own = new List<Guid>(ids.Count);
        foreach (var id in ids)
        {
            var meta = await _store.GetMessageByIdAsync(id, ct).ConfigureAwait(false);
            if (meta is not null && meta.PrincipalId == principalId && meta.DeletedAtUtc is null) own.Add(id);
        }
        return own;
    }

    /// <summary>
    /// Blocked senders go to Junk; a "delete-future" sweep rule sends them to Trash; safe senders
    /// and (when trusted) contacts to the Inbox; with the junk filter off everything else goes to
    /// the Inbox; with "trust only contacts and safe senders" everything else goes to Junk.
    /// </summary>
    public async Task<MailboxDeliveryVerdict> EvaluateAsync(Principal recipient, string envelopeFrom, MimeMessage mime,
        bool classifiedJunk, CancellationToken ct = default)
    {
        if (!_state.Current.Users.TryGetValue(recipient.Id, out var s)) return MailboxDeliveryVerdict.None;
        var from = BareAddress(mime.From.Mailboxes.FirstOrDefault()?.Address) ?? BareAddress(envelopeFrom) ?? string.Empty;
        if (s.SweepRules.Any(r => r.Mode == SweepModes.DeleteFuture && SenderMatches(r.Sender, from)))
            return MailboxDeliveryVerdict.Trash;
        if (ListMatches(s.Blocked, from)) return MailboxDeliveryVerdict.Junk;
        if (ListMatches(s.Safe, from)) return MailboxDeliveryVerdict.Safe;
        if (s.ContactsTrusted || s.TrustOnlyContactsAndSafe)
        {
            var contacts = await GetContactAddressesAsync(recipient.Id, ct).ConfigureAwait(false);
            if (contacts.Contains(from)) return MailboxDeliveryVerdict.Safe;
        }
        if (s.TrustOnlyContactsAndSafe) return MailboxDeliveryVerdict.Junk;
        if (s.JunkFilterOff) return MailboxDeliveryVerdict.Safe;
        return classifiedJunk ? MailboxDeliveryVerdict.Junk : MailboxDeliveryVerdict.None;
    }

    /// <summary>Keeps "keep-latest" rules in force: older mail of that sender in the Inbox goes to Trash.</summary>
    public async Task AfterInboxDeliveryAsync(Principal recipient, Mailbox inbox, MailMessageMeta stored, CancellationToken ct = default)
    {
        if (!_state.Current.Users.TryGetValue(recipient.Id, out var s)) return;
        foreach (var rule in s.SweepRules.Where(r => r.Mode == SweepModes.KeepLatest
                                                   && (r.MailboxId is null || r.MailboxId == inbox.Id)
                                                   && SenderMatches(r.Sender, stored.FromAddress)))
        {
            try
            {
                await ApplySweepAsync(recipient.Id, inbox.Id, rule.Sender, SweepModes.KeepLatest, 0, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Keep-latest sweep for {Sender} failed.", rule.Sender);
            }
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await Task.WhenAll(_state.ListenAsync(_eventBus, stoppingToken), MaintenanceLoopAsync(stoppingToken)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Every minute: snoozed messages whose time has come go back; hourly: "older-than" rules run.</summary>
    private async Task MaintenanceLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        var lastSweep = DateTimeOffset.MinValue;
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var (principalId, settings) in _state.Current.Users.ToArray())
            {
                try
                {
                    foreach (var due in settings.Snoozed.Where(e => e.UntilUtc <= now).ToArray())
                        await ReturnAsync(principalId, due, ct).ConfigureAwait(false);
                    if (now - lastSweep >= TimeSpan.FromHours(1))
                    {
                        foreach (var rule in settings.SweepRules.Where(r => r.Mode == SweepModes.OlderThan && r.MailboxId is not null).ToArray())
                            await ApplySweepAsync(principalId, rule.MailboxId!.Value, rule.Sender, rule.Mode, rule.Days, now, ct).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogDebug(ex, "Mailbox maintenance for {Principal} failed.", principalId);
                }
            }
            if (now - lastSweep >= TimeSpan.FromHours(1)) lastSweep = now;
        }
    }

    private async Task<MailMessageMeta?> ReturnAsync(Guid principalId, SnoozeEntry entry, CancellationToken ct)
    {
        MailMessageMeta? result = null;
        var meta = await _store.GetMessageByIdAsync(entry.MessageId, ct).ConfigureAwait(false);
        if (meta is not null && meta.DeletedAtUtc is null)
        {
            var target = await _store.GetMailboxByIdAsync(entry.ReturnMailboxId, ct).ConfigureAwait(false)
                         ?? await FindSpecialAsync(principalId, SpecialUseFolder.Inbox, ct).ConfigureAwait(false);
            result = target is null || target.Id == meta.MailboxId ? meta : await _store.MoveMessageAsync(meta.Id, target.Id, ct).ConfigureAwait(false);
        }
        await UpdateUserAsync(principalId, s => s.Snoozed.RemoveAll(x => x.MessageId == entry.MessageId) > 0, ct).ConfigureAwait(false);
        return result;
    }

    private async Task<Mailbox> EnsureSnoozedFolderAsync(Guid principalId, CancellationToken ct)
    {
        var existing = await _store.GetMailboxByNameAsync(principalId, SnoozedFolderName, ct).ConfigureAwait(false);
        if (existing is not null) return existing;
        await _store.UpsertMailboxAsync(new Mailbox { PrincipalId = principalId, Name = SnoozedFolderName }, ct).ConfigureAwait(false);
        return await _store.GetMailboxByNameAsync(principalId, SnoozedFolderName, ct).ConfigureAwait(false)
               ?? throw new InvalidOperationException("The Snoozed folder could not be created.");
    }

    private async Task<Mailbox?> FindSpecialAsync(Guid principalId, SpecialUseFolder use, CancellationToken ct)
        => (await _store.ListMailboxesAsync(principalId, ct).ConfigureAwait(false)).FirstOrDefault(b => b.SpecialUse == use);

    private async Task UpdateUserAsync(Guid principalId, Func<MailboxUserSettings, bool> change, CancellationToken ct)
        => await _state.UpdateAsync(doc =>
        {
            if (!doc.Users.TryGetValue(principalId, out var s))
            {
                s = new MailboxUserSettings();
                doc.Users[principalId] = s;
            }
            change(s);
            return doc;
        }, ct).ConfigureAwait(false);

    /// <summary>A list entry matches the address itself, or its domain for an "@domain" entry (subdomains included).</summary>
    private static bool ListMatches(IEnumerable<string> entries, string address)
        => !string.IsNullOrEmpty(address) && entries.Any(e => SenderMatches(e, address));

    private static bool SenderMatches(string entry, string? fromHeader)
    {
        var address = BareAddress(fromHeader) ?? string.Empty;
        var e = (entry ?? string.Empty).Trim().ToLowerInvariant();
        if (e.Length == 0 || address.Length == 0) return false;
        if (e.StartsWith('@'))
        {
            var at = address.LastIndexOf('@');
            var domain = at < 0 ? address : address[(at + 1)..];
            return domain == e[1..] || domain.EndsWith("." + e[1..], StringComparison.Ordinal);
        }
        return address == e;
    }

    private static bool IsAutomatedSender(string address)
    {
        var at = address.IndexOf('@');
        var local = at < 0 ? address : address[..at];
        return local.Contains("noreply") || local.Contains("no-reply") || local.Contains("donotreply")
               || local.StartsWith("newsletter") || local.StartsWith("news") || local.StartsWith("marketing")
               || local.StartsWith("notification") || local.StartsWith("mailer-daemon") || local.StartsWith("bounce");
    }
}

/// <summary>The mailbox-management settings of all users.</summary>
public sealed class MailboxManagementState
{
    public Dictionary<Guid, MailboxUserSettings> Users { get; set; } = new();
}
