/*
 * Manages retention policies, legal holds and the run schedule for a hosted background service,
 * and reads back disposition batches and run history, all from one shared state object. Reads go
 * through _state.Current, and writes go through _state.UpdateAsync with a callback that edits and
 * returns the state. Each write method first resolves the tenant and checks it with AdminRoles,
 * then validates input outside the update. It applies the change inside the callback and records
 * an audit entry only when the change went through. Personal tag options combine fixed MAPI
 * retention tags with the tenant's enabled retention-tag policies.
 */
using System.Text.Json;
using Evribex.Core.Abstractions;
using Microsoft.Extensions.Options;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Server.Mapi.Store;
using Evribex.Storage;

namespace Evribex.Server.Services;

public sealed partial class RetentionPolicyEngine : BackgroundService
{
    /// <summary>
    /// Passed to the state store together with ClusterInvalidateScope to name the cluster entry
    /// that holds this engine's state.
    /// </summary>
    public const string ClusterKvKey = "retention-policies:v1";
    public const string ClusterInvalidateScope = "retention-policies";
    public const long PolicyLeaderLockId = 8555202676L;
    /// <summary>
    /// Checked only in CreatePolicyAsync, inside the update callback; updates replace an entry in
    /// place and never raise the count.
    /// </summary>
    public const int MaxPoliciesPerTenant = 500;
    public const int MaxDispositionItemsPerBatch = 5000;
    /// <summary>
    /// Also the upper bound of ListRuns, so a caller can never ask for more than this many records
    /// in one call.
    /// </summary>
    public const int MaxStoredRuns = 200;
    public const int MaxStoredCompletedDispositions = 200;

    /// <summary>
    /// Handed to the state store, so the persisted JSON is indented and property names are matched
    /// without regard to case when read back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly IMailStore _store;
    private readonly IBlobStore _blobs;
    private readonly IMailEventBus _bus;
    private readonly IClusterCoordinator _cluster;
    private readonly IServiceProvider _services;
    private readonly ILogger<RetentionPolicyEngine> _logger;
    private readonly ISearchEngine? _search;
    private readonly SecurityAuditLogService? _audit;
    private readonly OnlineArchiveService? _onlineArchive;
    private readonly IBlobReferenceGuard? _blobReferenceGuard;
    private readonly TimeProvider _time;
    /// <summary>
    /// The single source for policies, legal holds, dispositions, run history and schedule; the
    /// file lives under the storage data directory and is shared through the cluster key.
    /// </summary>
    private readonly ClusterJsonStateStore<RetentionEngineState> _state;
    /// <summary>
    /// One permit, so at most one holder passes this gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);

    public RetentionPolicyEngine(
        IMailStore store,
        IBlobStore blobStore,
        IMailEventBus bus,
        IClusterCoordinator cluster,
        IServiceProvider services,
        IOptions<StorageOptions> storageOptions,
        ILogger<RetentionPolicyEngine> logger,
        ISearchEngine? search = null,
        SecurityAuditLogService? audit = null,
        OnlineArchiveService? onlineArchive = null,
        IBlobReferenceGuard? blobReferenceGuard = null,
        TimeProvider? time = null)
    {
        _store = store;
        _blobs = blobStore;
        _bus = bus;
        _cluster = cluster;
        _services = services;
        _logger = logger;
        // Optional services fall back to the service provider; GetService returns null when
        // nothing is registered, so these fields may stay null.
        _search = search ?? services.GetService<ISearchEngine>();
        _audit = audit ?? services.GetService<SecurityAuditLogService>();
        _onlineArchive = onlineArchive ?? services.GetService<OnlineArchiveService>();
        _blobReferenceGuard = blobReferenceGuard ?? services.GetService<IBlobReferenceGuard>();
        // Defaults to the system clock; any TimeProvider passed in sets every timestamp this class
        // takes.
        _time = time ?? TimeProvider.System;
        _state = new ClusterJsonStateStore<RetentionEngineState>(
            Path.Combine(storageOptions.Value.DataDirectory, "retention-policies.json"),
            ClusterKvKey, ClusterInvalidateScope, cluster, logger, Json);
    }

    /// <summary>
    /// When no schedule is stored, a fresh default instance is returned each call and is not
    /// written back to state.
    /// </summary>
    public RetentionScheduleSettings GetSchedule()
        => _state.Current.Schedule ?? new RetentionScheduleSettings();

    public IReadOnlyList<RetentionPolicyRule> ListPolicies(Guid? tenantId = null)
    {
        // A null collection in state is read as empty, so listing works before anything has been
        // stored.
        IEnumerable<RetentionPolicyRule> query = _state.Current.Policies ?? [];
        if (tenantId is { } t)
        {
            query = query.Where(p => p.TenantId == t);
        }

        // Sorted by the Scope enum's order, then Priority ascending, then name ignoring case, so
        // the result order is stable across calls.
        return query.OrderBy(p => p.Scope).ThenBy(p => p.Priority).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public RetentionPolicyRule? GetPolicy(Guid id)
        => (_state.Current.Policies ?? []).FirstOrDefault(p => p.Id == id);

    public IReadOnlyList<RetentionDispositionBatch> ListDispositions(Guid? tenantId = null, RetentionDispositionStatus? status = null)
    {
        IEnumerable<RetentionDispositionBatch> query = _state.Current.Dispositions ?? [];
        if (tenantId is { } t)
        {
            query = query.Where(d => d.TenantId == t);
        }

        if (status is { } st)
        {
            query = query.Where(d => d.Status == st);
        }

        // Newest batches first by creation time.
        return query.OrderByDescending(d => d.CreatedAtUtc).ToArray();
    }

    public RetentionDispositionBatch? GetDisposition(Guid id)
        => (_state.Current.Dispositions ?? []).FirstOrDefault(d => d.Id == id);

    public IReadOnlyList<RetentionRunRecord> ListRuns(Guid? tenantId = null, int limit = 100)
    {
        // Clamps the page size, e.g. limit 0 gives 1 and limit 1000 gives 200; the tenant filter
        // and newest-first sort apply before Take.
        var take = Math.Clamp(limit, 1, MaxStoredRuns);
        IEnumerable<RetentionRunRecord> query = _state.Current.RunHistory ?? [];
        if (tenantId is { } t)
        {
            query = query.Where(r => r.TenantId == t);
        }

        return query.OrderByDescending(r => r.StartedAtUtc).Take(take).ToArray();
    }

    public async Task<RetentionOpResult<RetentionPolicyRule>> CreatePolicyAsync(
        Principal actor,
        UpsertRetentionPolicyDto dto,
        string? remoteIp = null,
        CancellationToken ct = default)
    {
        // Only a server admin can target another tenant, and only by passing a non-empty TenantId;
        // everyone else gets their own tenant, and CanActOnTenant then confirms the result.
        var tenantId = AdminRoles.IsServerAdmin(actor) && dto.TenantId is { } requested && requested != Guid.Empty
            ? requested
            : actor.TenantId;
        if (!AdminRoles.CanActOnTenant(actor, tenantId))
        {
            return RetentionOpResult<RetentionPolicyRule>.Fail(StatusCodes.Status403Forbidden, "FORBIDDEN", "Policy belongs to another tenant.");
        }

        // Validation runs before the state update, so a rejected DTO never touches stored state.
        var validation = await ValidatePolicyDtoAsync(tenantId, dto, ct).ConfigureAwait(false);
        if (!validation.Ok)
        {
            return RetentionOpResult<RetentionPolicyRule>.Fail(validation.Status, validation.Error, validation.Message);
        }

        var now = _time.GetUtcNow();
        // The rule is built before the update, so its Id and timestamps are fixed even if the
        // callback then rejects it for the cap.
        var rule = BuildRule(Guid.CreateVersion7(), tenantId, dto, actor.Name, now, existing: null);
        RetentionOpResult<RetentionPolicyRule>? capError = null;
        // The callback can only return state, so a cap failure is passed out through capError.
        // Because the count is taken on the state inside the update, a tenant holding 500 policies
        // gets a 409 POLICY_LIMIT and the state comes back unchanged.
        await _state.UpdateAsync(s =>
        {
            s.Policies ??= [];
            if (s.Policies.Count(p => p.TenantId == tenantId) >= MaxPoliciesPerTenant)
            {
                capError = RetentionOpResult<RetentionPolicyRule>.Fail(
                    StatusCodes.Status409Conflict,
                    "POLICY_LIMIT",
                    $"Maximum of {MaxPoliciesPerTenant} policies per tenant reached.");
                return s;
            }

            s.Policies.Add(rule);
            return s;
        }, ct).ConfigureAwait(false);
        if (capError is not null)
        {
            return capError;
        }

        // Audit is written only after the rule was stored; the cap-failure path returns earlier.
        RecordAudit(actor.Name, "Retention.PolicyCreated", rule.Id.ToString("D"), remoteIp,
            $"name={Sanitize(rule.Name, 80)}; scope={rule.Scope}; action={rule.Action}; days={rule.RetentionDays}; approval={rule.RequireDispositionApproval}; excludeGobd={rule.ExcludeFromGoBdArchive}",
            tenantId);
        return RetentionOpResult<RetentionPolicyRule>.Success(rule);
    }

    public async Task<RetentionOpResult<RetentionPolicyRule>> UpdatePolicyAsync(
        Principal actor,
        Guid id,
        UpsertRetentionPolicyDto dto,
        string? remoteIp = null,
        CancellationToken ct = default)
    {
        // This snapshot is used for the tenant check and validation only; the rule is looked up
        // again inside the update.
        var existing = GetPolicy(id);
        if (existing is null)
        {
            return RetentionOpResult<RetentionPolicyRule>.Fail(StatusCodes.Status404NotFound, "NOT_FOUND", "Retention policy not found.");
        }

        if (!AdminRoles.CanActOnTenant(actor, existing.TenantId))
        {
            return RetentionOpResult<RetentionPolicyRule>.Fail(StatusCodes.Status403Forbidden, "FORBIDDEN", "Policy belongs to another tenant.");
        }

        // Validation and BuildRule use the stored tenant, not dto.TenantId, so an update never
        // moves a policy to another tenant.
        var validation = await ValidatePolicyDtoAsync(existing.TenantId, dto, ct).ConfigureAwait(false);
        if (!validation.Ok)
        {
            return RetentionOpResult<RetentionPolicyRule>.Fail(validation.Status, validation.Error, validation.Message);
        }

        var now = _time.GetUtcNow();
        RetentionPolicyRule? updated = null;
        await _state.UpdateAsync(s =>
        {
            s.Policies ??= [];
            var index = s.Policies.FindIndex(p => p.Id == id);
            // If the policy was removed between the snapshot and the update, nothing changes and
            // updated stays null, which yields the 404 below.
            if (index < 0)
            {
                return s;
            }

            // BuildRule gets the entry as it is stored right now rather than the earlier snapshot.
            updated = BuildRule(id, existing.TenantId, dto, actor.Name, now, s.Policies[index]);
            s.Policies[index] = updated;
            return s;
        }, ct).ConfigureAwait(false);

        if (updated is null)
        {
            return RetentionOpResult<RetentionPolicyRule>.Fail(StatusCodes.Status404NotFound, "NOT_FOUND", "Retention policy not found.");
        }

        RecordAudit(actor.Name, "Retention.PolicyUpdated", updated.Id.ToString("D"), remoteIp,
            $"name={Sanitize(updated.Name, 80)}; enabled={updated.Enabled}; scope={updated.Scope}; action={updated.Action}; days={updated.RetentionDays}; approval={updated.RequireDispositionApproval}",
            updated.TenantId);
        return RetentionOpResult<RetentionPolicyRule>.Success(updated);
    }

    public async Task<RetentionOpResult<bool>> DeletePolicyAsync(Principal actor, Guid id, string? remoteIp = null, CancellationToken ct = default)
    {
        var existing = GetPolicy(id);
        if (existing is null)
        {
            return RetentionOpResult<bool>.Fail(StatusCodes.Status404NotFound, "NOT_FOUND", "Retention policy not found.");
        }

        if (!AdminRoles.CanActOnTenant(actor, existing.TenantId))
        {
            return RetentionOpResult<bool>.Fail(StatusCodes.Status403Forbidden, "FORBIDDEN", "Policy belongs to another tenant.");
        }

        var removed = false;
        await _state.UpdateAsync(s =>
        {
            s.Policies ??= [];
            // RemoveAll returns the count removed; zero means another caller deleted it first,
            // reported as 404.
            removed = s.Policies.RemoveAll(p => p.Id == id) > 0;
            return s;
        }, ct).ConfigureAwait(false);

        if (!removed)
        {
            return RetentionOpResult<bool>.Fail(StatusCodes.Status404NotFound, "NOT_FOUND", "Retention policy not found.");
        }

        RecordAudit(actor.Name, "Retention.PolicyDeleted", id.ToString("D"), remoteIp,
            $"name={Sanitize(existing.Name, 80)}; scope={existing.Scope}; action={existing.Action}", existing.TenantId);
        return RetentionOpResult<bool>.Success(true);
    }

    public IReadOnlyList<RetentionLegalHoldRecord> ListLegalHolds(Guid? tenantId = null)
    {
        IEnumerable<RetentionLegalHoldRecord> query = _state.Current.LegalHolds ?? [];
        if (tenantId is { } t)
        {
            query = query.Where(h => h.TenantId == t);
        }

        return query.OrderByDescending(h => h.CreatedAtUtc).ToArray();
    }

    public RetentionLegalHoldRecord? GetLegalHold(Guid id)
        => (_state.Current.LegalHolds ?? []).FirstOrDefault(h => h.Id == id);

    public async Task<RetentionOpResult<RetentionLegalHoldRecord>> UpsertLegalHoldAsync(
        Principal actor,
        UpsertRetentionLegalHoldDto dto,
        string? remoteIp = null,
        CancellationToken ct = default)
    {
        // Same tenant resolution as CreatePolicyAsync: only a server admin's non-empty TenantId
        // overrides the actor's tenant.
        var tenantId = AdminRoles.IsServerAdmin(actor) && dto.TenantId is { } requested && requested != Guid.Empty
            ? requested
            : actor.TenantId;
        if (!AdminRoles.CanActOnTenant(actor, tenantId))
        {
            return RetentionOpResult<RetentionLegalHoldRecord>.Fail(StatusCodes.Status403Forbidden, "FORBIDDEN", "Legal hold belongs to another tenant.");
        }

        // Enum.IsDefined rejects numeric values that are not named members of the scope enum.
        if (!Enum.IsDefined(dto.Scope))
        {
            return RetentionOpResult<RetentionLegalHoldRecord>.Fail(StatusCodes.Status400BadRequest, "INVALID_SCOPE", "Invalid legal hold scope.");
        }

        if (dto.TargetId == Guid.Empty)
        {
            return RetentionOpResult<RetentionLegalHoldRecord>.Fail(StatusCodes.Status400BadRequest, "TARGET_REQUIRED", "TargetId is required.");
        }

        // A tenant-scope hold must target the resolved tenant itself unless the actor is a server
        // admin.
        if (dto.Scope == RetentionLegalHoldScope.Tenant && dto.TargetId != tenantId && !AdminRoles.IsServerAdmin(actor))
        {
            return RetentionOpResult<RetentionLegalHoldRecord>.Fail(StatusCodes.Status403Forbidden, "FORBIDDEN", "Target tenant is outside your scope.");
        }

        // Domain, account and message targets must belong to the resolved tenant; a message is
        // checked through the tenant of its owning principal.
        if (dto.Scope == RetentionLegalHoldScope.Domain)
        {
            var domain = await _store.GetDomainByIdAsync(dto.TargetId, ct).ConfigureAwait(false);
            if (domain is null || domain.TenantId != tenantId)
            {
                return RetentionOpResult<RetentionLegalHoldRecord>.Fail(StatusCodes.Status403Forbidden, "DOMAIN_NOT_IN_TENANT", "Domain does not belong to this tenant.");
            }
        }
        else if (dto.Scope == RetentionLegalHoldScope.Account)
        {
            var principal = await _store.GetPrincipalByIdAsync(dto.TargetId, ct).ConfigureAwait(false);
            if (principal is null || principal.TenantId != tenantId)
            {
                return RetentionOpResult<RetentionLegalHoldRecord>.Fail(StatusCodes.Status403Forbidden, "PRINCIPAL_NOT_IN_TENANT", "Account does not belong to this tenant.");
            }
        }
        else if (dto.Scope == RetentionLegalHoldScope.Message)
        {
            var message = await _store.GetMessageByIdAsync(dto.TargetId, ct).ConfigureAwait(false);
            if (message is null)
            {
                return RetentionOpResult<RetentionLegalHoldRecord>.Fail(StatusCodes.Status404NotFound, "MESSAGE_NOT_FOUND", "Message not found.");
            }

            var owner = await _store.GetPrincipalByIdAsync(message.PrincipalId, ct).ConfigureAwait(false);
            if (owner is null || owner.TenantId != tenantId)
            {
                return RetentionOpResult<RetentionLegalHoldRecord>.Fail(StatusCodes.Status403Forbidden, "PRINCIPAL_NOT_IN_TENANT", "Message does not belong to this tenant.");
            }
        }

        var now = _time.GetUtcNow();
        RetentionLegalHoldRecord? saved = null;
        await _state.UpdateAsync(s =>
        {
            s.LegalHolds ??= [];
            // Holds are keyed by tenant, scope and target, so repeating a request updates the same
            // record, keeping its Id and CreatedAtUtc.
            var existing = s.LegalHolds.FirstOrDefault(h => h.TenantId == tenantId && h.Scope == dto.Scope && h.TargetId == dto.TargetId);
            if (existing is null)
            {
                existing = new RetentionLegalHoldRecord
                {
                    Id = Guid.CreateVersion7(),
                    TenantId = tenantId,
                    Scope = dto.Scope,
                    TargetId = dto.TargetId,
                    CreatedAtUtc = now
                };
                s.LegalHolds.Add(existing);
            }

            existing.TargetLabel = Sanitize(dto.TargetLabel, 180);
            existing.Reason = Sanitize(dto.Reason, 240);
            existing.Enabled = dto.Enabled;
            // CreatedBy is overwritten with the latest actor on every upsert, not only on
            // creation.
            existing.CreatedBy = actor.Name;
            saved = existing;
            return s;
        }, ct).ConfigureAwait(false);

        // The callback assigns saved on every path through it, which the null-forgiving operator
        // relies on.
        RecordAudit(actor.Name, "Retention.LegalHoldUpdated", saved!.Id.ToString("D"), remoteIp,
            $"scope={saved.Scope}; target={saved.TargetId:D}; enabled={saved.Enabled}", tenantId);
        return RetentionOpResult<RetentionLegalHoldRecord>.Success(saved);
    }

    public async Task<RetentionOpResult<bool>> DeleteLegalHoldAsync(Principal actor, Guid holdId, string? remoteIp = null, CancellationToken ct = default)
    {
        var existing = GetLegalHold(holdId);
        if (existing is null)
        {
            return RetentionOpResult<bool>.Fail(StatusCodes.Status404NotFound, "NOT_FOUND", "Legal hold not found.");
        }

        if (!AdminRoles.CanActOnTenant(actor, existing.TenantId))
        {
            return RetentionOpResult<bool>.Fail(StatusCodes.Status403Forbidden, "FORBIDDEN", "Legal hold belongs to another tenant.");
        }

        // No removed flag is checked here, so a hold removed by someone else in the meantime still
        // reports success.
        await _state.UpdateAsync(s =>
        {
            s.LegalHolds ??= [];
            s.LegalHolds.RemoveAll(h => h.Id == holdId);
            return s;
        }, ct).ConfigureAwait(false);

        RecordAudit(actor.Name, "Retention.LegalHoldRemoved", holdId.ToString("D"), remoteIp,
            $"scope={existing.Scope}; target={existing.TargetId:D}", existing.TenantId);
        return RetentionOpResult<bool>.Success(true);
    }

    public async Task<RetentionScheduleSettings> UpdateScheduleAsync(
        Principal actor,
        RetentionScheduleSettings next,
        string? remoteIp = null,
        CancellationToken ct = default)
    {
        RetentionScheduleSettings? saved = null;
        await _state.UpdateAsync(s =>
        {
            // Edits the stored instance in place, or a new default when none exists, and then
            // stores it.
            var current = s.Schedule ?? new RetentionScheduleSettings();
            current.Enabled = next.Enabled;
            // Zero or negative falls back to 24, then the value is clamped to 1..168; e.g. 0 gives
            // 24, 500 gives 168, 6 stays 6.
            current.RunIntervalHours = Math.Clamp(next.RunIntervalHours <= 0 ? 24 : next.RunIntervalHours, 1, 168);
            // Hours outside 0..23 are stored as null rather than rejected.
            current.WindowStartHourUtc = next.WindowStartHourUtc is >= 0 and <= 23 ? next.WindowStartHourUtc : null;
            current.WindowEndHourUtc = next.WindowEndHourUtc is >= 0 and <= 23 ? next.WindowEndHourUtc : null;
            // Zero or negative falls back to 50000, then the value is clamped to 100..500000; e.g.
            // 50 gives 100 and 1000000 gives 500000.
            current.MaxMessagesPerRun = Math.Clamp(next.MaxMessagesPerRun <= 0 ? 50000 : next.MaxMessagesPerRun, 100, 500_000);
            s.Schedule = current;
            saved = current;
            return s;
        }, ct).ConfigureAwait(false);

        // The schedule is not per tenant, so the target is "global"; the actor's own tenant is
        // logged.
        RecordAudit(actor.Name, "Retention.ScheduleUpdated", "global", remoteIp,
            $"enabled={saved!.Enabled}; intervalH={saved.RunIntervalHours}; maxMsgs={saved.MaxMessagesPerRun}", actor.TenantId);
        return saved!;
    }

    /// <summary>
    /// Built-in personal tag options plus admin retention policies.
    /// </summary>
    public IReadOnlyList<RetentionTagOption> GetAvailablePersonalTags(Guid tenantId)
    {
        // Built-in options are added first, so the duplicate check further down always keeps them
        // over an admin policy with the same key.
        var options = new List<RetentionTagOption>
        {
            new("never-delete", RetentionAction.NeverDelete, null, MapiRetentionTags.NeverDeleteTag, "Personal", "Nie loeschen", "Never delete"),
            new("never-archive", RetentionAction.NeverArchive, null, MapiRetentionTags.NeverArchiveTag, "Personal", "Nie archivieren", "Never archive")
        };

        // One recoverable soft-delete option per value in PersonalDeleteDays, keyed "soft-delete:"
        // plus the day count, e.g. "soft-delete:30".
        foreach (var days in MapiRetentionTags.PersonalDeleteDays)
        {
            options.Add(new RetentionTagOption(
                $"soft-delete:{days}",
                RetentionAction.SoftDelete,
                days,
                MapiRetentionTags.DeleteTagFor(days),
                "Personal",
                $"Nach {days} Tagen loeschen (wiederherstellbar)",
                $"Delete after {days} days (recoverable)"));
        }

        // One archive option per value in PersonalAgeDays; the false argument is passed unchanged
        // to ArchiveTagFor.
        foreach (var days in MapiRetentionTags.PersonalAgeDays)
        {
            options.Add(new RetentionTagOption(
                $"archive:{days}",
                RetentionAction.MoveToOnlineArchive,
                days,
                MapiRetentionTags.ArchiveTagFor(days, false),
                "Personal",
                $"Nach {days} Tagen ins Online-Archiv",
                $"Move to Online Archive after {days} days"));
        }

        // Only this tenant's enabled policies with RetentionTag scope are offered, taken in
        // ListPolicies order.
        foreach (var policy in ListPolicies(tenantId).Where(p => p.Enabled && p.Scope == RetentionScopeKind.RetentionTag))
        {
            // Without a RetentionTagId, the key is "policy:" plus the Id in N format, which is 32
            // hex digits without hyphens.
            var tagKey = string.IsNullOrWhiteSpace(policy.RetentionTagId) ? $"policy:{policy.Id:N}" : policy.RetentionTagId!;
            // Keys are compared ignoring case and the first one wins, so an admin policy whose key
            // matches a built-in or an earlier policy is skipped.
            if (options.Any(o => o.TagKey.Equals(tagKey, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            options.Add(new RetentionTagOption(
                tagKey,
                policy.Action,
                policy.Action is RetentionAction.NeverDelete or RetentionAction.NeverArchive ? null : policy.RetentionDays,
                ResolveMrmTagGuid(policy.Action, policy.RetentionDays, false, tagKey),
                "Admin",
                policy.Name,
                policy.Name,
                PolicyId: policy.Id));
        }

        // The returned list holds built-in options followed by admin policies, in insertion order.
        return options;
    }
}
