/*
 * Adds team workflow on top of selected mailboxes. Each request opens the mailbox through
 * OpenMailboxAsync, which checks the policy, the tenant, team membership or share grants, and the
 * effective per-mailbox config. Thread views are then rebuilt on every call: inbox messages are
 * grouped by normalized subject, and the stored TeamInboxThreadState entries are laid over those
 * groups. Changes take _writeLock and mutate the TeamInboxStoreDocument inside _state.UpdateAsync,
 * after ExecuteAsync has loaded the cluster copy and begun listening for changes. Presence is a
 * separate dictionary held by each instance. It uses the same "mailbox:threadKey" key as stored
 * threads, and entries are pruned by TTL whenever they are read.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// The team inbox: shared mailboxes worked by a team. Conversations are read from the mailbox's
/// inbox and grouped by subject; the workflow state a team adds on top (assignee, status, priority,
/// SLA, tags, internal notes) is kept as one JSON document in the data directory and, on a cluster,
/// as a shared value every node reads. Presence (who is viewing or replying) lives in memory only
/// and expires after the policy's TTL.
/// </summary>
public sealed class TeamInboxService : BackgroundService
{
    /// <summary>
    /// The cluster value key and the invalidation scope handed to ClusterJsonStateStore, together
    /// with the local file path.
    /// </summary>
    private const string ClusterKvKey = "team-inbox:v1";
    private const string ClusterInvalidateScope = "team-inbox";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null properties are left out
    /// and nothing is indented, so the stored document stays compact.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly IMailStore _store;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<TeamInboxService> _logger;
    private readonly ClusterJsonStateStore<TeamInboxStoreDocument> _state;
    /// <summary>
    /// Allows one writer at a time in this instance. Every UpdateAsync call in this class is
    /// wrapped in WaitAsync/Release with try/finally, so a failed update still releases the lock.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// All timestamps, SLA deadlines and presence ages come from this clock. It is taken from the
    /// injected TimeProvider, or from the system clock when none is given.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Optional. Without it, access rests only on the member list that ListMembersAsync builds.
    /// </summary>
    private readonly IShareAccessResolver? _shareAccess;
    /// <summary>
    /// Optional. Without it, share grants neither add team members nor count in HasShareGrants.
    /// </summary>
    private readonly SharingService? _sharing;

    /// <summary>Presence by "mailbox:threadKey" key, then by principal.</summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, TeamInboxPresenceEntry>> _presence =
        new(StringComparer.Ordinal);

    public TeamInboxService(
        IMailStore store,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        Microsoft.Extensions.Options.IOptions<StorageOptions> storageOptions,
        ILogger<TeamInboxService> logger,
        IShareAccessResolver? shareAccess = null,
        SharingService? sharing = null,
        TimeProvider? timeProvider = null)
    {
        _store = store;
        _eventBus = eventBus;
        _logger = logger;
        _shareAccess = shareAccess;
        _sharing = sharing;
        var time = timeProvider ?? TimeProvider.System;
        _utcNow = time.GetUtcNow;
        // The local copy is the file team-inbox.json in the configured data directory.
        _state = new ClusterJsonStateStore<TeamInboxStoreDocument>(
            Path.Combine(storageOptions.Value.DataDirectory, "team-inbox.json"),
            ClusterKvKey,
            ClusterInvalidateScope,
            cluster,
            logger,
            Json);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The cluster copy is loaded before listening starts. ListenAsync keeps running until
        // stoppingToken fires.
        try
        {
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _state.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    // ============================================================
    // Policy and per-mailbox configuration
    // ============================================================

    /// <summary>The global team inbox policy, normalized.</summary>
    public TeamInboxPolicyDto GetPolicy() => (_state.Current.Policy ?? new TeamInboxPolicyDto()).Normalized();

    /// <summary>Stores the global policy (normalized) and returns what was stored.</summary>
    public async Task<TeamInboxPolicyDto> SavePolicyAsync(TeamInboxPolicyDto policy, CancellationToken ct)
    {
        // A null request is saved as the default policy. The normalized value is both stored and
        // returned, so the caller sees what was actually kept.
        var normalized = (policy ?? new TeamInboxPolicyDto()).Normalized();
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                doc.Policy = normalized;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
        return normalized;
    }

    /// <summary>
    /// Stores the mailbox's own settings. The SLA override is clamped to the same 5..43200 minute
    /// range as the policy default.
    /// </summary>
    public async Task<TeamInboxResult<TeamInboxMailboxConfig>> SaveMailboxConfigAsync(
        Guid principalId, TeamInboxMailboxConfigUpdateDto req, CancellationToken ct)
    {
        // The mailbox id and the body are checked before anything else is read.
        if (principalId == Guid.Empty)
            return TeamInboxResult<TeamInboxMailboxConfig>.Fail(StatusCodes.Status400BadRequest, "INVALID_MAILBOX_ID", "mailboxId is required.");
        if (req is null)
            return TeamInboxResult<TeamInboxMailboxConfig>.Fail(StatusCodes.Status400BadRequest, "INVALID_REQUEST", "Request body is required.");

        var config = new TeamInboxMailboxConfig
        {
            PrincipalId = principalId,
            Enabled = req.Enabled,
            SlaResponseMinutes = req.SlaResponseMinutes is int sla ? Math.Clamp(sla <= 0 ? 240 : sla, 5, 43200) : null,
            AutoAssignOnReply = req.AutoAssignOnReply,
            CollisionLockBannerEnabled = req.CollisionLockBannerEnabled,
            AllowInternalNotes = req.AllowInternalNotes,
            UpdatedAtUtc = _utcNow(),
        };

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                // The whole config for that principal is replaced rather than merged. A stored
                // config also makes a user mailbox a team mailbox candidate in
                // IsTeamMailboxCandidate.
                doc.MailboxConfigs[principalId] = config;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
        return TeamInboxResult<TeamInboxMailboxConfig>.Ok(config);
    }

    /// <summary>
    /// Policy defaults with the mailbox's override applied. A shared mailbox without an override is
    /// on when the policy enables all shared mailboxes by default; any other mailbox only through
    /// its own override. Nothing is on while the policy itself is off.
    /// </summary>
    private TeamInboxEffectiveMailboxConfig GetEffectiveConfig(Principal mailbox)
    {
        var doc = _state.Current;
        var policy = GetPolicy();
        // o is null when the mailbox has no override. Each field below then falls back to the
        // policy.
        doc.MailboxConfigs.TryGetValue(mailbox.Id, out var o);
        // The policy acts as a master switch. The override's Enabled comes next. Without an
        // override, only shared mailboxes can be on, and only when
        // EnableForAllSharedMailboxesByDefault is set. So a shared mailbox with no override is
        // enabled under that default, but an override with Enabled false keeps it off.
        bool enabled = policy.Enabled && (o?.Enabled
            ?? (mailbox.Type == PrincipalType.SharedMailbox && policy.EnableForAllSharedMailboxesByDefault));
        return new TeamInboxEffectiveMailboxConfig(
            mailbox.Id,
            enabled,
            o?.SlaResponseMinutes ?? policy.DefaultSlaResponseMinutes,
            o?.AutoAssignOnReply ?? policy.DefaultAutoAssignOnReply,
            o?.CollisionLockBannerEnabled ?? policy.DefaultCollisionLockBannerEnabled,
            o?.AllowInternalNotes ?? policy.DefaultAllowInternalNotes,
            policy.PresenceTtlSeconds,
            o is not null);
    }

    // ============================================================
    // Webmail
    // ============================================================

    /// <summary>The team mailboxes the viewer works in and that are switched on.</summary>
    public async Task<IReadOnlyList<TeamInboxMailboxSummaryDto>> ListActiveMailboxesForUserAsync(Principal viewer, CancellationToken ct)
    {
        var result = new List<TeamInboxMailboxSummaryDto>();
        // With the policy off, an empty list is returned without reading any principals.
        if (!GetPolicy().Enabled)
            return result;

        // Deleted principals are excluded by the store query. IsTeamMailboxCandidate checks for
        // deletion again.
        var principals = await _store.ListPrincipalsAsync(viewer.TenantId, null, includeDeleted: false, ct).ConfigureAwait(false);
        foreach (var mailbox in principals)
        {
            if (!IsTeamMailboxCandidate(mailbox))
                continue;
            var config = GetEffectiveConfig(mailbox);
            if (!config.Enabled)
                continue;
            // Access is resolved separately for each mailbox. Mailboxes the viewer cannot read are
            // skipped silently.
            var access = await ResolveAccessAsync(viewer, mailbox, ct).ConfigureAwait(false);
            if (!access.CanRead)
                continue;
            // Every listed mailbox has its inbox read, because the summary carries counters.
            var threads = await BuildThreadsAsync(mailbox, config, ct).ConfigureAwait(false);
            result.Add(new TeamInboxMailboxSummaryDto(
                mailbox.Id,
                mailbox.Name,
                DisplayNameOf(mailbox),
                mailbox.Id == viewer.Id,
                access.CanWrite,
                config,
                ComputeStats(threads, viewer.Id),
                access.Members));
        }
        return result.OrderBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>The mailbox's conversations, filtered by the given query values.</summary>
    public async Task<TeamInboxResult<TeamInboxThreadListDto>> ListThreadsAsync(
        Principal viewer,
        Guid mailboxId,
        string? status,
        string? assignee,
        string? priority,
        bool? slaBreached,
        string? tag,
        CancellationToken ct)
    {
        // A blank value or "all" means no status filter. An unknown value is refused with 400
        // before the mailbox is opened.
        string? statusFilter = null;
        if (!string.IsNullOrWhiteSpace(status) && !string.Equals(status.Trim(), "all", StringComparison.OrdinalIgnoreCase))
        {
            if (!TeamInboxStatuses.TryNormalize(status, out var s))
                return TeamInboxResult<TeamInboxThreadListDto>.Fail(StatusCodes.Status400BadRequest, "INVALID_STATUS", "Unknown status.");
            statusFilter = s;
        }
        string? priorityFilter = null;
        // Priority follows the same rules as status.
        if (!string.IsNullOrWhiteSpace(priority) && !string.Equals(priority.Trim(), "all", StringComparison.OrdinalIgnoreCase))
        {
            if (!TeamInboxPriorities.TryNormalize(priority, out var p))
                return TeamInboxResult<TeamInboxThreadListDto>.Fail(StatusCodes.Status400BadRequest, "INVALID_PRIORITY", "Unknown priority.");
            priorityFilter = p;
        }

        var opened = await OpenMailboxAsync(viewer, mailboxId, ct).ConfigureAwait(false);
        if (opened.Error is not null)
            return TeamInboxResult<TeamInboxThreadListDto>.Fail(opened.Error.Value.Status, opened.Error.Value.Code, opened.Error.Value.Message);
        var ctx = opened.Context!;

        // The counters use all threads, not just the filtered ones, so they stay the same when
        // filters change.
        var all = await BuildThreadsAsync(ctx.Mailbox, ctx.Config, ct).ConfigureAwait(false);
        IEnumerable<TeamInboxThreadView> threads = all;
        // Each filter wraps the sequence lazily. Nothing is evaluated until ToArray at the end.
        if (statusFilter is not null)
            threads = threads.Where(t => t.Status == statusFilter);
        if (priorityFilter is not null)
            threads = threads.Where(t => t.Priority == priorityFilter);
        if (slaBreached is bool breached)
            threads = threads.Where(t => t.SlaBreached == breached);
        // A tag matches when any of the thread's tags equals the trimmed value, ignoring case.
        if (!string.IsNullOrWhiteSpace(tag))
        {
            var wanted = tag.Trim();
            threads = threads.Where(t => t.Tags.Any(x => string.Equals(x, wanted, StringComparison.OrdinalIgnoreCase)));
        }
        // Assignee forms: "me" matches the viewer's id, "unassigned" or "none" matches threads
        // with neither an id nor an address, a Guid matches that id, and anything else is compared
        // against the stored assignee address, ignoring case.
        if (!string.IsNullOrWhiteSpace(assignee) && !string.Equals(assignee.Trim(), "all", StringComparison.OrdinalIgnoreCase))
        {
            var a = assignee.Trim();
            if (string.Equals(a, "me", StringComparison.OrdinalIgnoreCase))
                threads = threads.Where(t => t.AssigneePrincipalId == viewer.Id);
            else if (string.Equals(a, "unassigned", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "none", StringComparison.OrdinalIgnoreCase))
                threads = threads.Where(t => t.AssigneePrincipalId is null && string.IsNullOrEmpty(t.AssigneeEmail));
            else if (Guid.TryParse(a, out var assigneeId))
                threads = threads.Where(t => t.AssigneePrincipalId == assigneeId);
            else
                threads = threads.Where(t => string.Equals(t.AssigneeEmail, a, StringComparison.OrdinalIgnoreCase));
        }

        return TeamInboxResult<TeamInboxThreadListDto>.Ok(new TeamInboxThreadListDto(
            ctx.Mailbox.Id,
            ctx.Config,
            ComputeStats(all, viewer.Id),
            ctx.Access.Members,
            threads.ToArray()));
    }

    /// <summary>One conversation with the others present on it, the team and the settings.</summary>
    public async Task<TeamInboxResult<TeamInboxThreadDetailDto>> GetThreadDetailAsync(
        Principal viewer, Guid mailboxId, string threadKey, CancellationToken ct)
    {
        var opened = await OpenMailboxAsync(viewer, mailboxId, ct).ConfigureAwait(false);
        if (opened.Error is not null)
            return TeamInboxResult<TeamInboxThreadDetailDto>.Fail(opened.Error.Value.Status, opened.Error.Value.Code, opened.Error.Value.Message);
        var ctx = opened.Context!;

        // The thread is looked up by its trimmed key. An unknown key gives 404 even if the mailbox
        // is open.
        var thread = await FindThreadAsync(ctx, threadKey, ct).ConfigureAwait(false);
        if (thread is null)
            return TeamInboxResult<TeamInboxThreadDetailDto>.Fail(StatusCodes.Status404NotFound, "THREAD_NOT_FOUND", "Thread not found.");

        return TeamInboxResult<TeamInboxThreadDetailDto>.Ok(new TeamInboxThreadDetailDto(
            thread,
            ActivePresence(ctx.Mailbox.Id, thread.ThreadKey, ctx.Config.PresenceTtlSeconds, viewer.Id),
            ctx.Access.Members,
            ctx.Config,
            ctx.Access.CanWrite,
            ctx.Access.IsAdmin));
    }

    /// <summary>
    /// Applies the fields the request sets to the conversation's workflow state; a conversation
    /// without state so far becomes tracked here.
    /// </summary>
    public async Task<TeamInboxResult<TeamInboxThreadView>> UpdateThreadAsync(
        Principal viewer, Guid mailboxId, string threadKey, TeamInboxThreadUpdateRequest req, CancellationToken ct)
    {
        if (req is null)
            return TeamInboxResult<TeamInboxThreadView>.Fail(StatusCodes.Status400BadRequest, "INVALID_REQUEST", "Request body is required.");

        // A blank status or priority means "leave unchanged". An unknown value is refused with 400
        // before the mailbox is opened.
        string? status = null;
        if (!string.IsNullOrWhiteSpace(req.Status))
        {
            if (!TeamInboxStatuses.TryNormalize(req.Status, out var s))
                return TeamInboxResult<TeamInboxThreadView>.Fail(StatusCodes.Status400BadRequest, "INVALID_STATUS", "Unknown status.");
            status = s;
        }
        string? priority = null;
        if (!string.IsNullOrWhiteSpace(req.Priority))
        {
            if (!TeamInboxPriorities.TryNormalize(req.Priority, out var p))
                return TeamInboxResult<TeamInboxThreadView>.Fail(StatusCodes.Status400BadRequest, "INVALID_PRIORITY", "Unknown priority.");
            priority = p;
        }

        var opened = await OpenMailboxAsync(viewer, mailboxId, ct).ConfigureAwait(false);
        if (opened.Error is not null)
            return TeamInboxResult<TeamInboxThreadView>.Fail(opened.Error.Value.Status, opened.Error.Value.Code, opened.Error.Value.Message);
        var ctx = opened.Context!;
        // Reading the thread is not enough. Any change needs write access.
        if (!ctx.Access.CanWrite)
            return TeamInboxResult<TeamInboxThreadView>.Fail(StatusCodes.Status403Forbidden, "FORBIDDEN", "You cannot change threads in this mailbox.");

        // The assignee must be one of the team; it is resolved before the state is touched.
        TeamInboxMemberDto? newAssignee = null;
        // When ClearAssignee is true, both assignee fields are ignored. Otherwise an id takes
        // precedence over an address. Both must name a current team member, and that is checked
        // here so an invalid request changes nothing.
        if (req.ClearAssignee != true)
        {
            if (req.AssigneePrincipalId is Guid assigneeId && assigneeId != Guid.Empty)
            {
                newAssignee = ctx.Access.Members.FirstOrDefault(m => m.PrincipalId == assigneeId);
                if (newAssignee is null)
                    return TeamInboxResult<TeamInboxThreadView>.Fail(StatusCodes.Status400BadRequest, "INVALID_ASSIGNEE", "The assignee is not a member of this mailbox.");
            }
            else if (!string.IsNullOrWhiteSpace(req.AssigneeEmail))
            {
                var email = req.AssigneeEmail.Trim();
                newAssignee = ctx.Access.Members.FirstOrDefault(m => string.Equals(m.Email, email, StringComparison.OrdinalIgnoreCase));
                if (newAssignee is null)
                    return TeamInboxResult<TeamInboxThreadView>.Fail(StatusCodes.Status400BadRequest, "INVALID_ASSIGNEE", "The assignee is not a member of this mailbox.");
            }
        }
        // If the viewer is not on the member list, for example because write access comes from
        // _shareAccess, a member entry is built from the viewer's own data so that auto-assignment
        // still works.
        var self = ctx.Access.Members.FirstOrDefault(m => m.PrincipalId == viewer.Id)
            ?? new TeamInboxMemberDto(viewer.Id, viewer.Name, DisplayNameOf(viewer), false, true);

        // The inbox view supplies subject, sender and creation time when the state has to be
        // created. The key equals the trimmed request key either way.
        var seed = await FindThreadAsync(ctx, threadKey, ct).ConfigureAwait(false);
        var key = seed?.ThreadKey ?? NormalizeThreadKey(threadKey);
        if (key.Length == 0)
            return TeamInboxResult<TeamInboxThreadView>.Fail(StatusCodes.Status400BadRequest, "INVALID_THREAD_KEY", "Thread key is required.");

        // One timestamp is used for every field this update stamps.
        var now = _utcNow();
        var config = ctx.Config;
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                // An existing state is returned untouched. A new one starts open, with normal
                // priority and an SLA measured from the seed's creation time.
                var state = GetOrCreateState(doc, ctx.Mailbox.Id, key, seed, req.Subject, req.FromAddress, config, now);
                // Non-blank values overwrite the stored subject and sender, even on an existing
                // state.
                if (!string.IsNullOrWhiteSpace(req.Subject)) state.Subject = req.Subject.Trim();
                if (!string.IsNullOrWhiteSpace(req.FromAddress)) state.FromAddress = req.FromAddress.Trim();

                // Explicit clearing or assignment runs first. Auto-assignment then only fills an
                // empty slot. So ClearAssignee together with AutoAssignIfUnassigned, where the
                // mailbox config allows it, ends with the viewer assigned.
                if (req.ClearAssignee == true)
                {
                    state.AssigneePrincipalId = null;
                    state.AssigneeEmail = null;
                    state.AssigneeName = null;
                }
                else if (newAssignee is not null)
                {
                    Assign(state, newAssignee);
                }
                if (req.AutoAssignIfUnassigned == true && config.AutoAssignOnReply
                    && state.AssigneePrincipalId is null && string.IsNullOrEmpty(state.AssigneeEmail))
                {
                    Assign(state, self);
                }

                // ResolvedUtc changes only on a real status change: it is set when moving to Done
                // and cleared when moving away. Sending the same status again keeps the original
                // resolution time.
                if (status is not null && status != state.Status)
                {
                    state.Status = status;
                    state.ResolvedUtc = status == TeamInboxStatuses.Done ? now : null;
                }
                if (priority is not null) state.Priority = priority;

                // Precedence is ClearSla, then a positive SlaMinutesFromNow, then SlaDeadlineUtc.
                // For example, 30 minutes at 12:00 gives 12:30. A value of 0 minutes falls through
                // to the explicit deadline, if one is given.
                if (req.ClearSla == true)
                    state.SlaDeadlineUtc = null;
                else if (req.SlaMinutesFromNow is int minutes && minutes > 0)
                    state.SlaDeadlineUtc = now.AddMinutes(minutes);
                else if (req.SlaDeadlineUtc is DateTimeOffset deadline)
                    state.SlaDeadlineUtc = deadline.ToUniversalTime();

                // A non-null list replaces all tags, and an empty list clears them. Blank tags are
                // dropped, the rest trimmed, and duplicates removed ignoring case, keeping the
                // first spelling. ["urgent", " Urgent ", "", "vip"] becomes ["urgent", "vip"].
                if (req.Tags is not null)
                {
                    state.Tags = req.Tags
                        .Where(t => !string.IsNullOrWhiteSpace(t))
                        .Select(t => t.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
                // The first response is recorded only once. Later marks keep the original time.
                if (req.MarkFirstResponse == true)
                    state.FirstResponseUtc ??= now;

                state.UpdatedUtc = now;
                // The field named LastUpdatedByEmail holds the viewer's Name.
                state.LastUpdatedByEmail = viewer.Name;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        // The view is rebuilt after the write, so the response reflects the stored state merged
        // with the current inbox.
        var updated = await FindThreadAsync(ctx, key, ct).ConfigureAwait(false);
        return updated is null
            ? TeamInboxResult<TeamInboxThreadView>.Fail(StatusCodes.Status404NotFound, "THREAD_NOT_FOUND", "Thread not found.")
            : TeamInboxResult<TeamInboxThreadView>.Ok(updated);
    }

    /// <summary>Adds a note only the team sees; the conversation becomes tracked if it wasn't.</summary>
    public async Task<TeamInboxResult<(TeamInboxInternalNote Note, TeamInboxThreadView Thread)>> AddInternalNoteAsync(
        Principal viewer,
        Guid mailboxId,
        string threadKey,
        string? body,
        string? subject,
        string? fromAddress,
        CancellationToken ct)
    {
        // A blank body is refused before any access check.
        if (string.IsNullOrWhiteSpace(body))
            return TeamInboxResult<(TeamInboxInternalNote, TeamInboxThreadView)>.Fail(StatusCodes.Status400BadRequest, "INVALID_NOTE", "Note body is required.");

        var opened = await OpenMailboxAsync(viewer, mailboxId, ct).ConfigureAwait(false);
        if (opened.Error is not null)
            return TeamInboxResult<(TeamInboxInternalNote, TeamInboxThreadView)>.Fail(opened.Error.Value.Status, opened.Error.Value.Code, opened.Error.Value.Message);
        var ctx = opened.Context!;
        // The mailbox setting is checked before the write permission, so even readers see
        // NOTES_DISABLED when notes are off.
        if (!ctx.Config.AllowInternalNotes)
            return TeamInboxResult<(TeamInboxInternalNote, TeamInboxThreadView)>.Fail(StatusCodes.Status403Forbidden, "NOTES_DISABLED", "Internal notes are disabled for this mailbox.");
        if (!ctx.Access.CanWrite)
            return TeamInboxResult<(TeamInboxInternalNote, TeamInboxThreadView)>.Fail(StatusCodes.Status403Forbidden, "FORBIDDEN", "You cannot add notes in this mailbox.");

        var seed = await FindThreadAsync(ctx, threadKey, ct).ConfigureAwait(false);
        var key = seed?.ThreadKey ?? NormalizeThreadKey(threadKey);
        if (key.Length == 0)
            return TeamInboxResult<(TeamInboxInternalNote, TeamInboxThreadView)>.Fail(StatusCodes.Status400BadRequest, "INVALID_THREAD_KEY", "Thread key is required.");

        var now = _utcNow();
        // The note is built outside the lock, with a time-ordered id, the viewer's Name as author
        // and a trimmed body.
        var note = new TeamInboxInternalNote(Guid.CreateVersion7(), viewer.Name, body.Trim(), now);
        var config = ctx.Config;
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                // Adding a note creates tracked state for a conversation that had none, using the
                // subject and sender passed in when there is no inbox view.
                var state = GetOrCreateState(doc, ctx.Mailbox.Id, key, seed, subject, fromAddress, config, now);
                state.Notes.Add(note);
                state.UpdatedUtc = now;
                state.LastUpdatedByEmail = viewer.Name;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        var thread = await FindThreadAsync(ctx, key, ct).ConfigureAwait(false);
        if (thread is null)
            return TeamInboxResult<(TeamInboxInternalNote, TeamInboxThreadView)>.Fail(StatusCodes.Status404NotFound, "THREAD_NOT_FOUND", "Thread not found.");
        return TeamInboxResult<(TeamInboxInternalNote Note, TeamInboxThreadView Thread)>.Ok((note, thread));
    }

    /// <summary>Removes a note; its author or an administrator may do so.</summary>
    public async Task<TeamInboxResult<TeamInboxThreadView>> DeleteInternalNoteAsync(
        Principal viewer, Guid mailboxId, string threadKey, string noteId, CancellationToken ct)
    {
        // A malformed note id gets the same 404 as a missing note.
        if (!Guid.TryParse(noteId, out var id))
            return TeamInboxResult<TeamInboxThreadView>.Fail(StatusCodes.Status404NotFound, "NOTE_NOT_FOUND", "Note not found.");

        var opened = await OpenMailboxAsync(viewer, mailboxId, ct).ConfigureAwait(false);
        if (opened.Error is not null)
            return TeamInboxResult<TeamInboxThreadView>.Fail(opened.Error.Value.Status, opened.Error.Value.Code, opened.Error.Value.Message);
        var ctx = opened.Context!;
        if (!ctx.Access.CanWrite)
            return TeamInboxResult<TeamInboxThreadView>.Fail(StatusCodes.Status403Forbidden, "FORBIDDEN", "You cannot change notes in this mailbox.");

        // No inbox lookup happens here. A note can only exist on stored state, so the trimmed key
        // must match that state's key exactly.
        var key = NormalizeThreadKey(threadKey);
        var stateKey = StateKey(ctx.Mailbox.Id, key);
        // The first check on the snapshot finds the note's author for the permission test. The
        // update below looks again, because the note may be gone by the time the lock is taken.
        if (!_state.Current.Threads.TryGetValue(stateKey, out var current)
            || current.Notes.FirstOrDefault(n => n.Id == id) is not { } existing)
        {
            return TeamInboxResult<TeamInboxThreadView>.Fail(StatusCodes.Status404NotFound, "NOTE_NOT_FOUND", "Note not found.");
        }
        // Administrators may delete any note. Anyone else only notes whose recorded author equals
        // their Name, ignoring case; that Name is what AddInternalNoteAsync records.
        if (!ctx.Access.IsAdmin && !string.Equals(existing.AuthorEmail, viewer.Name, StringComparison.OrdinalIgnoreCase))
            return TeamInboxResult<TeamInboxThreadView>.Fail(StatusCodes.Status403Forbidden, "FORBIDDEN", "Only the author or an administrator can delete this note.");

        var now = _utcNow();
        bool removed = false;
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                if (doc.Threads.TryGetValue(stateKey, out var state))
                {
                    // removed stays false if the state or the note disappeared between the check
                    // and the lock. In that case the timestamps are left alone.
                    removed = state.Notes.RemoveAll(n => n.Id == id) > 0;
                    if (removed)
                    {
                        state.UpdatedUtc = now;
                        state.LastUpdatedByEmail = viewer.Name;
                    }
                }
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
        if (!removed)
            return TeamInboxResult<TeamInboxThreadView>.Fail(StatusCodes.Status404NotFound, "NOTE_NOT_FOUND", "Note not found.");

        var thread = await FindThreadAsync(ctx, key, ct).ConfigureAwait(false);
        return thread is null
            ? TeamInboxResult<TeamInboxThreadView>.Fail(StatusCodes.Status404NotFound, "THREAD_NOT_FOUND", "Thread not found.")
            : TeamInboxResult<TeamInboxThreadView>.Ok(thread);
    }

    /// <summary>
    /// Records that the viewer is viewing or replying to the conversation ("idle" withdraws the
    /// entry) and returns the others present, for the collision banner.
    /// </summary>
    public async Task<TeamInboxResult<TeamInboxPresenceResultDto>> UpdatePresenceAsync(
        Principal viewer, Guid mailboxId, string threadKey, string? mode, CancellationToken ct)
    {
        // The mode is normalized and validated before the mailbox is opened.
        if (!TeamInboxPresenceModes.TryNormalize(mode, out var normalized))
            return TeamInboxResult<TeamInboxPresenceResultDto>.Fail(StatusCodes.Status400BadRequest, "INVALID_MODE", "Unknown presence mode.");

        var opened = await OpenMailboxAsync(viewer, mailboxId, ct).ConfigureAwait(false);
        if (opened.Error is not null)
            return TeamInboxResult<TeamInboxPresenceResultDto>.Fail(opened.Error.Value.Status, opened.Error.Value.Code, opened.Error.Value.Message);
        var ctx = opened.Context!;

        // Presence needs a non-empty trimmed key, but the thread does not have to exist.
        var key = NormalizeThreadKey(threadKey);
        if (key.Length == 0)
            return TeamInboxResult<TeamInboxPresenceResultDto>.Fail(StatusCodes.Status400BadRequest, "INVALID_THREAD_KEY", "Thread key is required.");

        var presenceKey = StateKey(ctx.Mailbox.Id, key);
        // The per-thread map is created on first use and shared by all viewers of that thread.
        var entries = _presence.GetOrAdd(presenceKey, _ => new ConcurrentDictionary<Guid, TeamInboxPresenceEntry>());
        // "Idle" removes the viewer's entry. Any other mode replaces it with a fresh timestamp, so
        // repeated calls keep the viewer within the TTL.
        if (normalized == TeamInboxPresenceModes.Idle)
            entries.TryRemove(viewer.Id, out _);
        else
            entries[viewer.Id] = new TeamInboxPresenceEntry(viewer.Id, viewer.Name, DisplayNameOf(viewer), normalized, _utcNow());

        // Returns the normalized mode, the TTL, whether the banner is on, and the others still
        // present.
        return TeamInboxResult<TeamInboxPresenceResultDto>.Ok(new TeamInboxPresenceResultDto(
            normalized,
            ctx.Config.PresenceTtlSeconds,
            ctx.Config.CollisionLockBannerEnabled,
            ActivePresence(ctx.Mailbox.Id, key, ctx.Config.PresenceTtlSeconds, viewer.Id)));
    }

    // ============================================================
    // Admin
    // ============================================================

    /// <summary>One mailbox's settings and counters, within the admin's reach.</summary>
    public async Task<TeamInboxResult<TeamInboxAdminMailboxItemDto>> GetAdminMailboxConfigAsync(
        Principal admin, Guid principalId, CancellationToken ct)
    {
        // Deleted principals count as missing. Server admins reach every tenant, anyone else only
        // their own. Any live principal in reach gets an item, whether or not it is a team mailbox
        // candidate.
        var target = await _store.GetPrincipalByIdAsync(principalId, ct).ConfigureAwait(false);
        if (target is null || target.DeletedAtUtc.HasValue
            || (admin.Role != AdminRole.ServerAdmin && target.TenantId != admin.TenantId))
        {
            return TeamInboxResult<TeamInboxAdminMailboxItemDto>.Fail(StatusCodes.Status404NotFound, "MAILBOX_NOT_FOUND", "Mailbox not found.");
        }
        var item = await BuildAdminItemAsync(target, ct).ConfigureAwait(false);
        return TeamInboxResult<TeamInboxAdminMailboxItemDto>.Ok(item.Item);
    }

    /// <summary>
    /// The policy, the team mailboxes in the admin's reach with their counters, the totals, and the
    /// principals that have mailbox share grants but no team inbox settings yet.
    /// </summary>
    public async Task<TeamInboxAdminOverviewDto> GetAdminOverviewAsync(Principal admin, CancellationToken ct)
    {
        // A null scope lists principals of all tenants, for server admins.
        Guid? tenantScope = admin.Role == AdminRole.ServerAdmin ? null : admin.TenantId;
        var principals = await _store.ListPrincipalsAsync(tenantScope, null, includeDeleted: false, ct).ConfigureAwait(false);
        var configs = _state.Current.MailboxConfigs;

        var items = new List<TeamInboxAdminMailboxItemDto>();
        var allThreads = new List<TeamInboxThreadView>();
        var candidates = new List<TeamInboxCandidatePrincipalDto>();
        int totalShared = 0;
        foreach (var p in principals)
        {
            if (p.DeletedAtUtc.HasValue)
                continue;
            if (p.Type == PrincipalType.SharedMailbox)
                totalShared++;
            // Every candidate gets an item. Only enabled mailboxes add their threads to the
            // totals.
            if (IsTeamMailboxCandidate(p))
            {
                var built = await BuildAdminItemAsync(p, ct).ConfigureAwait(false);
                items.Add(built.Item);
                if (built.Item.Enabled)
                    allThreads.AddRange(built.Threads);
            }
            else if (p.Type == PrincipalType.User && HasShareGrants(p.Id))
            {
                candidates.Add(new TeamInboxCandidatePrincipalDto(p.Id, p.Name, DisplayNameOf(p), p.Type.ToString()));
            }
        }

        var now = _utcNow();
        var ttl = GetPolicy().PresenceTtlSeconds;
        // Counts distinct principals with any presence entry younger than the policy TTL, over
        // every entry this instance holds. Unlike ActivePresence, this count does not prune.
        var activeViewers = _presence.Values
            .SelectMany(d => d.Values)
            .Where(e => (now - e.UpdatedUtc).TotalSeconds <= ttl)
            .Select(e => e.PrincipalId)
            .Distinct()
            .Count();

        // Totals in order: enabled mailboxes, shared mailboxes, not done, open, in progress,
        // waiting, done, unassigned and not done, SLA breached, average resolution minutes,
        // average first-response minutes, notes, active viewers.
        var kpis = new TeamInboxAdminKpisDto(
            items.Count(i => i.Enabled),
            totalShared,
            allThreads.Count(t => t.Status != TeamInboxStatuses.Done),
            allThreads.Count(t => t.Status == TeamInboxStatuses.Open),
            allThreads.Count(t => t.Status == TeamInboxStatuses.InProgress),
            allThreads.Count(t => t.Status == TeamInboxStatuses.Waiting),
            allThreads.Count(t => t.Status == TeamInboxStatuses.Done),
            allThreads.Count(t => t.Status != TeamInboxStatuses.Done && IsUnassigned(t)),
            allThreads.Count(t => t.SlaBreached),
            AverageResolutionMinutes(allThreads),
            AverageMinutes(allThreads.Where(t => t.FirstResponseUtc.HasValue).Select(t => (t.FirstResponseUtc!.Value - t.CreatedUtc).TotalMinutes)),
            allThreads.Sum(t => t.InternalNotes.Count),
            activeViewers);

        return new TeamInboxAdminOverviewDto(
            GetPolicy(),
            admin.Role == AdminRole.ServerAdmin,
            kpis,
            items.OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray(),
            candidates.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// The threads are returned alongside the item, so the overview can add them to its totals
    /// without reading the inbox again.
    /// </summary>
    private async Task<(TeamInboxAdminMailboxItemDto Item, IReadOnlyList<TeamInboxThreadView> Threads)> BuildAdminItemAsync(
        Principal mailbox, CancellationToken ct)
    {
        var config = GetEffectiveConfig(mailbox);
        // The raw override, which may be null, is shown next to the effective config.
        _state.Current.MailboxConfigs.TryGetValue(mailbox.Id, out var overrideConfig);
        var members = await ListMembersAsync(mailbox, ct).ConfigureAwait(false);
        var threads = await BuildThreadsAsync(mailbox, config, ct).ConfigureAwait(false);
        var item = new TeamInboxAdminMailboxItemDto(
            mailbox.Id,
            mailbox.Name,
            DisplayNameOf(mailbox),
            mailbox.Type.ToString(),
            members.Count,
            HasShareGrants(mailbox.Id),
            config.Enabled,
            overrideConfig,
            config,
            threads.Count(t => t.Status != TeamInboxStatuses.Done),
            threads.Count(t => t.Status != TeamInboxStatuses.Done && IsUnassigned(t)),
            threads.Count(t => t.SlaBreached),
            threads.Count(t => t.Status == TeamInboxStatuses.Done),
            AverageResolutionMinutes(threads));
        return (item, threads);
    }

    // ============================================================
    // Access and membership
    // ============================================================

    private sealed record MailboxAccess(bool CanRead, bool CanWrite, bool IsAdmin, IReadOnlyList<TeamInboxMemberDto> Members);

    /// <summary>
    /// Everything OpenMailboxAsync gathers once per request: the mailbox, its effective config and
    /// the viewer's access with the team list.
    /// </summary>
    private sealed record MailboxContext(Principal Mailbox, TeamInboxEffectiveMailboxConfig Config, MailboxAccess Access);

    /// <summary>
    /// Loads the mailbox and checks that the team inbox is on for it and that the viewer may read
    /// it. A mailbox in another tenant or out of the viewer's reach looks missing (404).
    /// </summary>
    private async Task<(MailboxContext? Context, (int Status, string Code, string Message)? Error)> OpenMailboxAsync(
        Principal viewer, Guid mailboxId, CancellationToken ct)
    {
        // The global switch is checked first. The caller gets 403 TEAM_INBOX_DISABLED before any
        // lookup.
        if (!GetPolicy().Enabled)
            return (null, (StatusCodes.Status403Forbidden, "TEAM_INBOX_DISABLED", "Team inbox is disabled."));

        var mailbox = await _store.GetPrincipalByIdAsync(mailboxId, ct).ConfigureAwait(false);
        // Deleted principals, other tenants, and user mailboxes without a team config all give the
        // same 404.
        if (mailbox is null || mailbox.DeletedAtUtc.HasValue || mailbox.TenantId != viewer.TenantId || !IsTeamMailboxCandidate(mailbox))
            return (null, (StatusCodes.Status404NotFound, "MAILBOX_NOT_FOUND", "Mailbox not found."));

        var access = await ResolveAccessAsync(viewer, mailbox, ct).ConfigureAwait(false);
        // Lacking read access gives the same 404 as not existing, so the two cases cannot be told
        // apart.
        if (!access.CanRead)
            return (null, (StatusCodes.Status404NotFound, "MAILBOX_NOT_FOUND", "Mailbox not found."));

        var config = GetEffectiveConfig(mailbox);
        // The per-mailbox switch is checked only after access is confirmed, so only readers learn
        // that the mailbox exists but is switched off.
        if (!config.Enabled)
            return (null, (StatusCodes.Status403Forbidden, "TEAM_INBOX_DISABLED", "Team inbox is disabled for this mailbox."));

        return (new MailboxContext(mailbox, config, access), null);
    }

    /// <summary>A shared mailbox, or any mailbox an administrator gave team inbox settings.</summary>
    private bool IsTeamMailboxCandidate(Principal p)
        => !p.DeletedAtUtc.HasValue
           && (p.Type == PrincipalType.SharedMailbox
               || (p.Type == PrincipalType.User && _state.Current.MailboxConfigs.ContainsKey(p.Id)));

    /// <summary>
    /// Read access comes from being on the team list, and write access from that entry's write
    /// flag. Share permissions for the whole mailbox can then add either right. isAdmin is computed
    /// on its own and grants neither.
    /// </summary>
    private async Task<MailboxAccess> ResolveAccessAsync(Principal viewer, Principal mailbox, CancellationToken ct)
    {
        var members = await ListMembersAsync(mailbox, ct).ConfigureAwait(false);
        // Server admins are admins everywhere. Tenant admins only for mailboxes of their own
        // tenant.
        bool isAdmin = viewer.Role == AdminRole.ServerAdmin
                       || (viewer.Role == AdminRole.TenantAdmin && viewer.TenantId == mailbox.TenantId);
        var self = members.FirstOrDefault(m => m.PrincipalId == viewer.Id);
        bool canRead = self is not null;
        bool canWrite = self?.CanWrite == true;
        // The share resolver is only asked when the team list has not already granted write. "*"
        // asks about the whole mailbox.
        if (!canWrite && _shareAccess is not null)
        {
            var perms = await _shareAccess.GetEffectivePermissionsAsync(viewer, mailbox.Id, ShareResourceKind.Mailbox, "*", ct)
                .ConfigureAwait(false);
            // The |= operators can only add rights, never remove ones the team list gave.
            canRead |= perms.HasFlag(SharePermissions.Read);
            canWrite |= perms.HasFlag(SharePermissions.Write);
        }
        return new MailboxAccess(canRead, canWrite, isAdmin, members);
    }

    /// <summary>
    /// The team: the owner (for a personal mailbox), the shared mailbox's listed members, and every
    /// principal a mailbox share grant names. Listed members and the owner may write; grantees as
    /// their grant says.
    /// </summary>
    private async Task<IReadOnlyList<TeamInboxMemberDto>> ListMembersAsync(Principal mailbox, CancellationToken ct)
    {
        // Keyed by principal id, so someone who is both a listed member and a grantee appears
        // once.
        var byId = new Dictionary<Guid, TeamInboxMemberDto>();
        // A personal mailbox's owner is always on the team, with write access.
        if (mailbox.Type != PrincipalType.SharedMailbox)
            byId[mailbox.Id] = new TeamInboxMemberDto(mailbox.Id, mailbox.Name, DisplayNameOf(mailbox), true, true);

        // Listed member addresses are resolved to principals. Blank, unknown, deleted,
        // other-tenant and already-present entries are skipped.
        var addresses = await _store.ListMembersAsync(mailbox.Id, ct).ConfigureAwait(false);
        foreach (var address in addresses)
        {
            if (string.IsNullOrWhiteSpace(address))
                continue;
            var p = await _store.GetPrincipalByAddressAsync(address.Trim(), ct).ConfigureAwait(false);
            if (p is null || p.DeletedAtUtc.HasValue || p.TenantId != mailbox.TenantId || byId.ContainsKey(p.Id))
                continue;
            byId[p.Id] = new TeamInboxMemberDto(p.Id, p.Name, DisplayNameOf(p), false, true);
        }

        if (_sharing is not null)
        {
            // Only grants to single principals that include Read count.
            foreach (var grant in _sharing.ListGrantsByOwner(mailbox.Id, ShareResourceKind.Mailbox))
            {
                if (grant.GranteeKind != ShareGranteeKind.Principal || !grant.Permissions.HasFlag(SharePermissions.Read))
                    continue;
                bool write = grant.Permissions.HasFlag(SharePermissions.Write);
                // A grant can upgrade an existing member to write access, but never downgrades
                // one.
                if (byId.TryGetValue(grant.GranteeId, out var existing))
                {
                    if (write && !existing.CanWrite)
                        byId[grant.GranteeId] = existing with { CanWrite = true };
                    continue;
                }
                // A grantee who is not yet on the team is loaded by id and added, unless deleted,
                // with write access only when the grant has Write.
                var p = await _store.GetPrincipalByIdAsync(grant.GranteeId, ct).ConfigureAwait(false);
                if (p is null || p.DeletedAtUtc.HasValue)
                    continue;
                byId[p.Id] = new TeamInboxMemberDto(p.Id, p.Name, DisplayNameOf(p), false, write);
            }
        }
        // Members are sorted by display name, ignoring case, for stable display.
        return byId.Values.OrderBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Any mailbox grant this principal owns counts, whatever its grantee kind or permissions.
    /// </summary>
    private bool HasShareGrants(Guid principalId)
        => _sharing is not null && _sharing.ListGrantsByOwner(principalId, ShareResourceKind.Mailbox).Count > 0;

    /// <summary>
    /// Falls back to Name when DisplayName is blank.
    /// </summary>
    private static string DisplayNameOf(Principal p) => string.IsNullOrWhiteSpace(p.DisplayName) ? p.Name : p.DisplayName;

    // ============================================================
    // Threads
    // ============================================================

    /// <summary>
    /// Every conversation of the mailbox: those in its inbox, grouped by subject, joined with the
    /// stored workflow state, plus tracked conversations whose messages have left the inbox.
    /// Newest activity first.
    /// </summary>
    private async Task<IReadOnlyList<TeamInboxThreadView>> BuildThreadsAsync(
        Principal mailbox, TeamInboxEffectiveMailboxConfig config, CancellationToken ct)
    {
        var now = _utcNow();
        var doc = _state.Current;
        var views = new Dictionary<string, TeamInboxThreadView>(StringComparer.Ordinal);

        // Each inbox group becomes the tracked view if state exists under the same mailbox and
        // key, and an untracked view otherwise.
        foreach (var group in await ReadInboxConversationsAsync(mailbox.Id, ct).ConfigureAwait(false))
        {
            doc.Threads.TryGetValue(StateKey(mailbox.Id, group.Key), out var state);
            views[group.Key] = state is not null
                ? ToView(state, now)
                : UntrackedView(mailbox.Id, group, config, now);
        }
        // The prefix uses the same "N" Guid format as StateKey, so it selects exactly this
        // mailbox's stored threads.
        var prefix = mailbox.Id.ToString("N") + ":";
        foreach (var (stateKey, state) in doc.Threads)
        {
            // Stored threads with no inbox messages left are added, so tracked work stays visible
            // after mail is moved or deleted.
            if (stateKey.StartsWith(prefix, StringComparison.Ordinal) && !views.ContainsKey(state.ThreadKey))
                views[state.ThreadKey] = ToView(state, now);
        }
        // Untracked views sort by their newest message, tracked ones by their last workflow
        // change.
        return views.Values.OrderByDescending(v => v.UpdatedUtc).ToArray();
    }

    private async Task<TeamInboxThreadView?> FindThreadAsync(MailboxContext ctx, string threadKey, CancellationToken ct)
    {
        // A blank key never matches. Otherwise every thread is rebuilt, including a full inbox
        // read, and the one with this exact key is returned.
        var key = NormalizeThreadKey(threadKey);
        if (key.Length == 0)
            return null;
        var threads = await BuildThreadsAsync(ctx.Mailbox, ctx.Config, ct).ConfigureAwait(false);
        return threads.FirstOrDefault(t => t.ThreadKey == key);
    }

    private sealed record InboxConversation(string Key, string Subject, string FromAddress, DateTimeOffset FirstUtc, DateTimeOffset LastUtc);

    /// <summary>
    /// Reads the mailbox's inbox folder and turns its messages into one entry per subject group. A
    /// mailbox without an inbox yields none.
    /// </summary>
    private async Task<IReadOnlyList<InboxConversation>> ReadInboxConversationsAsync(Guid mailboxPrincipalId, CancellationToken ct)
    {
        var folders = await _store.ListMailboxesAsync(mailboxPrincipalId, ct).ConfigureAwait(false);
        // The folder flagged as Inbox is preferred. Otherwise the first folder named "INBOX",
        // ignoring case, is used.
        var inbox = folders.FirstOrDefault(f => f.SpecialUse == SpecialUseFolder.Inbox)
                    ?? folders.FirstOrDefault(f => string.Equals(f.Name, "INBOX", StringComparison.OrdinalIgnoreCase));
        if (inbox is null)
            return Array.Empty<InboxConversation>();

        var messages = await _store.ListMessagesInMailboxAsync(inbox.Id, false, ct).ConfigureAwait(false);
        // Grouping uses ThreadKeyForSubject, so "Re: Offer" and "offer" fall into one group. The
        // earliest message supplies the shown subject and sender; the latest date marks the last
        // activity.
        return messages
            .GroupBy(m => ThreadKeyForSubject(m.Subject), StringComparer.Ordinal)
            .Select(g =>
            {
                var first = g.OrderBy(m => m.InternalDateUtc).First();
                return new InboxConversation(
                    g.Key,
                    StripSubjectPrefixes(first.Subject),
                    first.FromAddress,
                    first.InternalDateUtc,
                    g.Max(m => m.InternalDateUtc));
            })
            .ToArray();
    }

    /// <summary>A conversation no one has worked yet: open, normal priority, SLA from its first message.</summary>
    private static TeamInboxThreadView UntrackedView(
        Guid mailboxId, InboxConversation c, TeamInboxEffectiveMailboxConfig config, DateTimeOffset now)
    {
        // The deadline runs from the first message. With a 240-minute SLA, a message at 08:00 is
        // due at 12:00 and counts as breached from then on, because an untracked thread has no
        // first response.
        var deadline = c.FirstUtc.AddMinutes(config.SlaResponseMinutes);
        return new TeamInboxThreadView(
            mailboxId,
            c.Key,
            false,
            c.Subject,
            c.FromAddress,
            null, null, null,
            TeamInboxStatuses.Open,
            TeamInboxPriorities.Normal,
            deadline,
            deadline < now,
            (long)Math.Floor((deadline - now).TotalSeconds),
            null,
            null,
            Array.Empty<string>(),
            Array.Empty<TeamInboxInternalNote>(),
            c.FirstUtc,
            c.LastUtc,
            null);
    }

    /// <summary>
    /// A tracked conversation. Its SLA is breached once the deadline passes before the first
    /// response while it is not done.
    /// </summary>
    private static TeamInboxThreadView ToView(TeamInboxThreadState s, DateTimeOffset now)
    {
        // A breach needs a deadline in the past, no first response yet, and a status other than
        // Done. Recording a first response or finishing the thread clears the flag.
        bool breached = s.SlaDeadlineUtc is DateTimeOffset d && d < now
                        && s.FirstResponseUtc is null && s.Status != TeamInboxStatuses.Done;
        return new TeamInboxThreadView(
            s.MailboxPrincipalId,
            s.ThreadKey,
            true,
            s.Subject,
            s.FromAddress,
            s.AssigneePrincipalId,
            s.AssigneeEmail,
            s.AssigneeName,
            s.Status,
            s.Priority,
            s.SlaDeadlineUtc,
            breached,
            s.SlaDeadlineUtc is DateTimeOffset deadline ? (long)Math.Floor((deadline - now).TotalSeconds) : null,
            s.FirstResponseUtc,
            s.ResolvedUtc,
            s.Tags.ToArray(),
            s.Notes.OrderBy(n => n.CreatedUtc).ToArray(),
            s.CreatedUtc,
            s.UpdatedUtc,
            s.LastUpdatedByEmail);
    }

    /// <summary>
    /// The stored state of a conversation, created from what is known of it so far (its inbox view,
    /// else the subject and sender the caller names) when there is none.
    /// </summary>
    private static TeamInboxThreadState GetOrCreateState(
        TeamInboxStoreDocument doc,
        Guid mailboxId,
        string key,
        TeamInboxThreadView? seed,
        string? subject,
        string? fromAddress,
        TeamInboxEffectiveMailboxConfig config,
        DateTimeOffset now)
    {
        var stateKey = StateKey(mailboxId, key);
        // Existing state is returned as is. Callers apply their changes to that returned object.
        if (doc.Threads.TryGetValue(stateKey, out var existing))
            return existing;

        // The creation time comes from the inbox view when there is one, so the SLA counts from
        // the first message. Without a seed, it counts from now.
        var created = seed?.CreatedUtc ?? now;
        var state = new TeamInboxThreadState
        {
            MailboxPrincipalId = mailboxId,
            ThreadKey = key,
            Subject = seed?.Subject ?? (string.IsNullOrWhiteSpace(subject) ? null : subject.Trim()),
            FromAddress = seed?.FromAddress ?? (string.IsNullOrWhiteSpace(fromAddress) ? null : fromAddress.Trim()),
            Status = TeamInboxStatuses.Open,
            Priority = TeamInboxPriorities.Normal,
            SlaDeadlineUtc = created.AddMinutes(config.SlaResponseMinutes),
            CreatedUtc = created,
            UpdatedUtc = now,
        };
        // The new state is added to the document passed in, so it is only saved when the
        // surrounding UpdateAsync call completes.
        doc.Threads[stateKey] = state;
        return state;
    }

    /// <summary>
    /// The assignee id, address and name are always set together, and ClearAssignee clears all
    /// three together.
    /// </summary>
    private static void Assign(TeamInboxThreadState state, TeamInboxMemberDto member)
    {
        state.AssigneePrincipalId = member.PrincipalId;
        state.AssigneeEmail = member.Email;
        state.AssigneeName = member.DisplayName;
    }

    /// <summary>
    /// Counters in order: all, open, in progress, waiting, done, unassigned and not done, breached,
    /// and assigned to the viewer.
    /// </summary>
    private static TeamInboxMailboxStats ComputeStats(IReadOnlyList<TeamInboxThreadView> threads, Guid viewerId)
        => new(
            threads.Count,
            threads.Count(t => t.Status == TeamInboxStatuses.Open),
            threads.Count(t => t.Status == TeamInboxStatuses.InProgress),
            threads.Count(t => t.Status == TeamInboxStatuses.Waiting),
            threads.Count(t => t.Status == TeamInboxStatuses.Done),
            threads.Count(t => t.Status != TeamInboxStatuses.Done && IsUnassigned(t)),
            threads.Count(t => t.SlaBreached),
            threads.Count(t => t.AssigneePrincipalId == viewerId));

    /// <summary>
    /// Unassigned means neither an assignee id nor an assignee address.
    /// </summary>
    private static bool IsUnassigned(TeamInboxThreadView t) => t.AssigneePrincipalId is null && string.IsNullOrEmpty(t.AssigneeEmail);

    /// <summary>
    /// Only done threads with a resolution time count. Time runs from CreatedUtc to ResolvedUtc.
    /// </summary>
    private static double? AverageResolutionMinutes(IEnumerable<TeamInboxThreadView> threads)
        => AverageMinutes(threads
            .Where(t => t.Status == TeamInboxStatuses.Done && t.ResolvedUtc.HasValue)
            .Select(t => (t.ResolvedUtc!.Value - t.CreatedUtc).TotalMinutes));

    private static double? AverageMinutes(IEnumerable<double> minutes)
    {
        // Negative durations are dropped. An empty set gives null rather than 0. The mean is
        // rounded to one decimal: 30 and 45 give 37.5.
        var list = minutes.Where(m => m >= 0).ToArray();
        return list.Length == 0 ? null : Math.Round(list.Average(), 1);
    }

    /// <summary>The others present on the conversation within the TTL; expired entries are dropped.</summary>
    private IReadOnlyList<TeamInboxPresenceEntry> ActivePresence(Guid mailboxId, string threadKey, int ttlSeconds, Guid viewerId)
    {
        // A thread nobody has reported presence for gives an empty list without creating an entry.
        if (!_presence.TryGetValue(StateKey(mailboxId, threadKey), out var entries))
            return Array.Empty<TeamInboxPresenceEntry>();
        var now = _utcNow();
        // Expired entries are removed from the shared map while it is read, so later readers do
        // not see them either.
        foreach (var (id, entry) in entries)
        {
            if ((now - entry.UpdatedUtc).TotalSeconds > ttlSeconds)
                entries.TryRemove(id, out _);
        }
        // The viewer is left out, and the others are listed oldest update first.
        return entries.Values
            .Where(e => e.PrincipalId != viewerId)
            .OrderBy(e => e.UpdatedUtc)
            .ToArray();
    }

    /// <summary>
    /// The mailbox Guid in "N" format (32 hex digits, no hyphens), a colon, then the thread key.
    /// Stored threads and presence share this key.
    /// </summary>
    private static string StateKey(Guid mailboxId, string threadKey) => mailboxId.ToString("N") + ":" + threadKey;

    /// <summary>
    /// Null becomes empty. Callers treat an empty result as a missing key.
    /// </summary>
    private static string NormalizeThreadKey(string? threadKey) => (threadKey ?? string.Empty).Trim();

    /// <summary>Conversations are keyed by their subject without reply/forward prefixes, lower-cased.</summary>
    private static string ThreadKeyForSubject(string? subject)
    {
        // Keys are lower-cased after stripping, so case differences in subjects do not split a
        // conversation. A blank subject maps to "(no subject)".
        var stripped = StripSubjectPrefixes(subject).ToLowerInvariant();
        return stripped.Length == 0 ? "(no subject)" : stripped;
    }

    /// <summary>
    /// Reply and forward markers. Each one includes its colon, so "Re Hello" is left untouched.
    /// </summary>
    private static readonly string[] SubjectPrefixes = ["re:", "aw:", "fw:", "fwd:", "wg:", "sv:", "vs:"];

    /// <summary>
    /// Removes any number of these markers from the front, ignoring case. Each pass tries every
    /// marker in turn and trims the whitespace after each one removed. Passes repeat until one
    /// removes nothing, so "Re: AW: fwd:Budget" becomes "Budget".
    /// </summary>
    private static string StripSubjectPrefixes(string? subject)
    {
        var s = (subject ?? string.Empty).Trim();
        bool stripped;
        do
        {
            stripped = false;
            foreach (var prefix in SubjectPrefixes)
            {
                if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    s = s[prefix.Length..].TrimStart();
                    stripped = true;
                }
            }
        } while (stripped);
        return s;
    }
}

/// <summary>The whole team inbox state, kept as one JSON document.</summary>
public sealed class TeamInboxStoreDocument
{
    /// <summary>
    /// When null, GetPolicy falls back to the defaults.
    /// </summary>
    public TeamInboxPolicyDto? Policy { get; set; }
    /// <summary>
    /// Keyed by the mailbox principal id. An entry both overrides the policy defaults and makes a
    /// user mailbox a team mailbox candidate.
    /// </summary>
    public Dictionary<Guid, TeamInboxMailboxConfig> MailboxConfigs { get; set; } = new();
    /// <summary>Workflow state by "mailbox:threadKey" key.</summary>
    public Dictionary<string, TeamInboxThreadState> Threads { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>The workflow state a team keeps for one conversation.</summary>
public sealed class TeamInboxThreadState
{
    public Guid MailboxPrincipalId { get; set; }
    /// <summary>
    /// The lower-cased, prefix-free subject key the thread was grouped under. Together with the
    /// mailbox id it forms the dictionary key.
    /// </summary>
    public string ThreadKey { get; set; } = string.Empty;
    public string? Subject { get; set; }
    public string? FromAddress { get; set; }
    /// <summary>
    /// The three assignee fields are set and cleared together. A thread counts as unassigned only
    /// when both the id and the address are empty.
    /// </summary>
    public Guid? AssigneePrincipalId { get; set; }
    public string? AssigneeEmail { get; set; }
    public string? AssigneeName { get; set; }
    /// <summary>
    /// Holds one of the TeamInboxStatuses values, and only normalized values are written.
    /// </summary>
    public string Status { get; set; } = TeamInboxStatuses.Open;
    public string Priority { get; set; } = TeamInboxPriorities.Normal;
    /// <summary>
    /// Null means no SLA, so the thread can never count as breached.
    /// </summary>
    public DateTimeOffset? SlaDeadlineUtc { get; set; }
    /// <summary>
    /// Set once, by the first MarkFirstResponse. It stops the SLA breach.
    /// </summary>
    public DateTimeOffset? FirstResponseUtc { get; set; }
    /// <summary>
    /// Set when the status changes to Done and cleared when it changes away.
    /// </summary>
    public DateTimeOffset? ResolvedUtc { get; set; }
    /// <summary>
    /// Distinct ignoring case and trimmed; UpdateThreadAsync replaces the list as a whole.
    /// </summary>
    public List<string> Tags { get; set; } = new();
    public List<TeamInboxInternalNote> Notes { get; set; } = new();
    /// <summary>
    /// The first message's time when the state was created from the inbox, otherwise the moment the
    /// state was created.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; }
    /// <summary>
    /// Holds the Name of whoever last changed the thread.
    /// </summary>
    public string? LastUpdatedByEmail { get; set; }
}
