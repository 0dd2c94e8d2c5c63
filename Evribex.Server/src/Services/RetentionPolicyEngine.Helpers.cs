/*
 * Helper routines for the retention engine that validate and build policy rules, resolve retention
 * tag keys and tag GUIDs, walk folder parent chains, cap stored history, and hash purge manifests.
 * The hourly background loop is here too. Folder helpers take a `byId` map of mailboxes and follow
 * `ParentId` links for at most 64 steps. State helpers change a `RetentionEngineState` in place
 * and keep its lists bounded. `ExecuteAsync` loads the shared state from the cluster and starts
 * listening on the bus before any scheduled round runs.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Server.Mapi.Store;
using Evribex.Protocols.Notes;

namespace Evribex.Server.Services;

/// <summary>
/// Server-side retention and hard-purge governance engine.
/// </summary>
public sealed partial class RetentionPolicyEngine : BackgroundService
{
    /// <summary>
    /// Walks the folder tag chain upward until a folder with its own tags is found.
    /// This emulates MAPI mailbox-folder retention where child folders inherit the
    /// policy of the nearest tagged ancestor unless they have their own tag.
    /// </summary>
    private static (List<MapiTagEntry> Tags, Guid? InheritedFrom) FindNearestMapiFolderTags(
        Mailbox box,
        Dictionary<Guid, Mailbox> byId,
        Dictionary<Guid, List<MapiTagEntry>> mapiFolderTags)
    {
        // The guard limits the walk to 64 folders, so a cyclic or very deep parent chain still
        // ends. If nothing tagged is found within that limit, the result is the same as for an
        // untagged tree.
        var guard = 0;
        var current = box;
        while (current is not null && guard++ < 64)
        {
            if (mapiFolderTags.TryGetValue(current.Id, out var tags) && tags.Count > 0)
            {
                // A tag list that is present but empty counts as untagged, so the walk goes on.
                // InheritedFrom is null when the folder itself carries the tags, and is the
                // ancestor's id otherwise.
                return (tags, current.Id == box.Id ? null : current.Id);
            }

            // Reaching a root folder with no tags anywhere on the way yields an empty list.
            if (current.ParentId is not { } parentId)
            {
                break;
            }

            // A parent id missing from `byId` makes `current` null, which also ends the walk as
            // untagged.
            current = byId.GetValueOrDefault(parentId);
        }

        return ([], null);
    }

    private bool TryParseTagKey(string rawKey, Guid tenantId, out RetentionTagOption option)
    {
        // Exact keys from the tenant's published personal tags win first, matched
        // case-insensitively. The parameterised forms below are only tried when no published tag
        // matches.
        var available = GetAvailablePersonalTags(tenantId);
        var match = available.FirstOrDefault(t =>
            t.TagKey.Equals(rawKey, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            option = match;
            return true;
        }

        // Accepts keys like "Soft-Delete:30". The key is rebuilt in lower-case canonical form
        // ("soft-delete:30") and the days must lie in 1..36500. Something like "soft-delete:0" or
        // "soft-delete:abc" falls through to failure.
        if (rawKey.StartsWith("soft-delete:", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(rawKey["soft-delete:".Length..], out var deleteDays) &&
            deleteDays >= 1 && deleteDays <= 36500)
        {
            option = new RetentionTagOption(
                $"soft-delete:{deleteDays}",
                RetentionAction.SoftDelete,
                deleteDays,
                MapiRetentionTags.DeleteTagFor(deleteDays),
                "Personal",
                $"Nach {deleteDays} Tagen loeschen (wiederherstellbar)",
                $"Delete after {deleteDays} days (recoverable)",
                null);
            return true;
        }

        // Same scheme for archive keys. For example, "archive:90" becomes a MoveToOnlineArchive
        // option for 90 days with the non-default archive tag GUID.
        if (rawKey.StartsWith("archive:", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(rawKey["archive:".Length..], out var archDays) &&
            archDays >= 1 && archDays <= 36500)
        {
            option = new RetentionTagOption(
                $"archive:{archDays}",
                RetentionAction.MoveToOnlineArchive,
                archDays,
                MapiRetentionTags.ArchiveTagFor(archDays, false),
                "Personal",
                $"Nach {archDays} Tagen ins Online-Archiv",
                $"Move to Online Archive after {archDays} days",
                null);
            return true;
        }

        // On failure the out value is null despite its non-nullable type, so callers must check
        // the return value first.
        option = null!;
        return false;
    }

    /// <summary>
    /// Deterministically resolves the MAPI 1:1 RetentionTagId from a policy action and interval.
    /// Server-side policies and MAPI tags share the same deterministic GUID space.
    /// </summary>
    public static Guid ResolveMrmTagGuid(RetentionAction action, int days, bool isDefault, string? customKey = null)
    {
        // Non-positive days mean 365, and anything else is clamped to 1..36500. For example,
        // SoftDelete with days 0 maps to `DeleteTagFor(365)`, and 50000 days maps to
        // `DeleteTagFor(36500)`.
        var normalizedDays = Math.Clamp(days <= 0 ? 365 : days, 1, 36500);
        return action switch
        {
            RetentionAction.NeverDelete => MapiRetentionTags.NeverDeleteTag,
            RetentionAction.NeverArchive => MapiRetentionTags.NeverArchiveTag,
            RetentionAction.SoftDelete => MapiRetentionTags.DeleteTagFor(normalizedDays),
            RetentionAction.MoveToOnlineArchive => MapiRetentionTags.ArchiveTagFor(normalizedDays, isDefault),
            RetentionAction.HardPurge => DeterministicGuid($"evribex:purge-tag:{customKey ?? "admin"}:{normalizedDays}"),
            _ => DeterministicGuid($"evribex:retention-tag:{customKey ?? "unknown"}:{normalizedDays}")
        };
    }

    /// <summary>
    /// Returns a German and English display pair. Day-based labels use the candidate's
    /// RetentionDays, and actions not listed fall back to the policy name.
    /// </summary>
    private static (string De, string En) FormatMrmLabel(ResolvedPolicyCandidate? c)
    {
        if (c is null) { return ("Keine Richtlinie", "No policy"); }
        return c.Action switch
        {
            RetentionAction.NeverDelete => ("Nie loeschen", "Never delete"),
            RetentionAction.NeverArchive => ("Nie archivieren", "Never archive"),
            RetentionAction.MoveToOnlineArchive => ($"Online-Archiv nach {c.RetentionDays} Tagen", $"Online Archive after {c.RetentionDays} days"),
            RetentionAction.SoftDelete => ($"Soft-Delete nach {c.RetentionDays} Tagen", $"Soft delete after {c.RetentionDays} days"),
            RetentionAction.HardPurge => ($"Auto-Purge nach {c.RetentionDays} Tagen", $"Hard purge after {c.RetentionDays} days"),
            _ => (c.PolicyName ?? "Richtlinie", c.PolicyName ?? "Policy")
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned. Malformed input gives 400, a
    /// target outside the tenant gives 403, and an unknown folder id gives 404.
    /// </summary>
    private async Task<RetentionOpResult<bool>> ValidatePolicyDtoAsync(Guid tenantId, UpsertRetentionPolicyDto dto, CancellationToken ct)
    {
        var name = (dto.Name ?? string.Empty).Trim();
        // The name is measured after trimming, so a whitespace-only name counts as empty.
        if (name.Length == 0 || name.Length > 160)
        {
            return RetentionOpResult<bool>.Fail(StatusCodes.Status400BadRequest, "INVALID_NAME", "Policy name must be between 1 and 160 characters.");
        }

        if (!Enum.IsDefined(dto.Scope))
        {
            return RetentionOpResult<bool>.Fail(StatusCodes.Status400BadRequest, "INVALID_SCOPE", "Invalid retention scope.");
        }

        if (!Enum.IsDefined(dto.Action))
        {
            return RetentionOpResult<bool>.Fail(StatusCodes.Status400BadRequest, "INVALID_ACTION", "Invalid retention action.");
        }

        // The Never* actions ignore RetentionDays. Every other action needs 1..36500, and a
        // missing value counts as 0, so it fails.
        if (dto.Action is not RetentionAction.NeverDelete and not RetentionAction.NeverArchive)
        {
            var days = dto.RetentionDays ?? 0;
            if (days < 1 || days > 36500)
            {
                return RetentionOpResult<bool>.Fail(StatusCodes.Status400BadRequest, "INVALID_RETENTION_DAYS", "RetentionDays must be between 1 and 36500.");
            }
        }

        // Tenant-bound targets: ensure the referenced entities live inside the effective tenant.
        if (dto.Scope == RetentionScopeKind.Tenant)
        {
            // A Tenant-scoped policy without an id, or with an empty id, passes. Only an explicit
            // foreign tenant id is rejected.
            if (dto.ScopeId is { } sid && sid != Guid.Empty && sid != tenantId)
            {
                return RetentionOpResult<bool>.Fail(StatusCodes.Status403Forbidden, "FORBIDDEN", "Target tenant does not match policy tenant.");
            }
        }
        else if (dto.Scope == RetentionScopeKind.Domain)
        {
            // A domain id takes precedence over a domain name. The name is only consulted when no
            // usable id is given.
            if (dto.ScopeId is { } sid && sid != Guid.Empty)
            {
                var dom = await _store.GetDomainByIdAsync(sid, ct).ConfigureAwait(false);
                if (dom is null || dom.TenantId != tenantId)
                {
                    return RetentionOpResult<bool>.Fail(StatusCodes.Status403Forbidden, "DOMAIN_NOT_IN_TENANT", "Domain does not belong to this tenant.");
                }
            }
            else if (!string.IsNullOrWhiteSpace(dto.ScopeTarget))
            {
                // Normalises the domain name before lookup, so "@Example.COM " is looked up as
                // "example.com".
                var name2 = dto.ScopeTarget.Trim().TrimStart('@').ToLowerInvariant();
                var dom = await _store.GetDomainByNameAsync(name2, ct).ConfigureAwait(false);
                if (dom is null || dom.TenantId != tenantId)
                {
                    return RetentionOpResult<bool>.Fail(StatusCodes.Status403Forbidden, "DOMAIN_NOT_IN_TENANT", "Domain does not belong to this tenant.");
                }
            }
            else
            {
                return RetentionOpResult<bool>.Fail(StatusCodes.Status400BadRequest, "DOMAIN_TARGET_REQUIRED", "Domain-scoped policies require a domain id or domain name.");
            }
        }
        else if (dto.Scope is RetentionScopeKind.Group or RetentionScopeKind.Mailbox or RetentionScopeKind.SharedMailbox)
        {
            // An explicit principal id must belong to the tenant. That check comes before the
            // archive-mailbox guard, so a foreign archive gets 403 rather than 400.
            if (dto.ScopeId is { } sid && sid != Guid.Empty)
            {
                var principal = await _store.GetPrincipalByIdAsync(sid, ct).ConfigureAwait(false);
                if (principal is null || principal.TenantId != tenantId)
                {
                    return RetentionOpResult<bool>.Fail(StatusCodes.Status403Forbidden, "PRINCIPAL_NOT_IN_TENANT", "Target account or group does not belong to this tenant.");
                }
                // Destructive rules may not target an archive mailbox, whether given by id or address.
                if (principal.Type == PrincipalType.Archive && dto.Action is RetentionAction.SoftDelete or RetentionAction.HardPurge)
                {
                    return RetentionOpResult<bool>.Fail(StatusCodes.Status400BadRequest, "ARCHIVE_MAILBOX_PROTECTED", "Destructive rules cannot target an ArchiveMailbox.");
                }
            }
            else if (!string.IsNullOrWhiteSpace(dto.ScopeTarget))
            {
                // Only address-like targets (with '@') are looked up here.
                var target = dto.ScopeTarget.Trim().ToLowerInvariant();
                if (target.Contains('@'))
                {
                    // The address's domain must belong to the tenant even if no principal with
                    // that address exists yet. A missing principal is accepted, but a principal
                    // from another tenant is not.
                    var domainPart = AdminRoles.DomainOf(target);
                    var dom = domainPart.Length > 0 ? await _store.GetDomainByNameAsync(domainPart, ct).ConfigureAwait(false) : null;
                    if (dom is null || dom.TenantId != tenantId)
                    {
                        return RetentionOpResult<bool>.Fail(StatusCodes.Status403Forbidden, "PRINCIPAL_NOT_IN_TENANT", "Target address does not belong to this tenant.");
                    }
                    var principal = await _store.GetPrincipalByAddressAsync(target, ct).ConfigureAwait(false);
                    if (principal is not null && principal.TenantId != tenantId)
                    {
                        return RetentionOpResult<bool>.Fail(StatusCodes.Status403Forbidden, "PRINCIPAL_NOT_IN_TENANT", "Target account does not belong to this tenant.");
                    }
                    if (principal is not null && principal.Type == PrincipalType.Archive && dto.Action is RetentionAction.SoftDelete or RetentionAction.HardPurge)
                    {
                        return RetentionOpResult<bool>.Fail(StatusCodes.Status400BadRequest, "ARCHIVE_MAILBOX_PROTECTED", "Destructive rules cannot target an ArchiveMailbox.");
                    }
                }
            }
            else if (dto.Scope != RetentionScopeKind.SharedMailbox)
            {
                return RetentionOpResult<bool>.Fail(StatusCodes.Status400BadRequest, "TARGET_REQUIRED", $"{dto.Scope}-scoped policies require a target id or address.");
            }
        }
        else if (dto.Scope == RetentionScopeKind.Folder)
        {
            // For folder scope, the optional owning mailbox principal is checked separately from
            // the folder itself.
            if (dto.PrincipalId is { } bid && bid != Guid.Empty)
            {
                var owner = await _store.GetPrincipalByIdAsync(bid, ct).ConfigureAwait(false);
                if (owner is null || owner.TenantId != tenantId)
                {
                    return RetentionOpResult<bool>.Fail(StatusCodes.Status403Forbidden, "PRINCIPAL_NOT_IN_TENANT", "Target mailbox does not belong to this tenant.");
                }
            }
            if (dto.ScopeId is { } fid && fid != Guid.Empty)
            {
                var box = await _store.GetMailboxByIdAsync(fid, ct).ConfigureAwait(false);
                if (box is null)
                {
                    return RetentionOpResult<bool>.Fail(StatusCodes.Status404NotFound, "FOLDER_NOT_FOUND", "Target folder not found.");
                }
                // Tenant membership of a folder is derived from the principal that owns the
                // mailbox, since the folder is looked up by id alone.
                var owner = await _store.GetPrincipalByIdAsync(box.PrincipalId, ct).ConfigureAwait(false);
                if (owner is null || owner.TenantId != tenantId)
                {
                    return RetentionOpResult<bool>.Fail(StatusCodes.Status403Forbidden, "PRINCIPAL_NOT_IN_TENANT", "Target folder does not belong to this tenant.");
                }
            }
            else if (string.IsNullOrWhiteSpace(dto.FolderFilter) && string.IsNullOrWhiteSpace(dto.ScopeTarget))
            {
                return RetentionOpResult<bool>.Fail(StatusCodes.Status400BadRequest, "FOLDER_TARGET_REQUIRED", "Folder-scoped policies require a folder id, special-use folder, or folder path.");
            }
        }

        return RetentionOpResult<bool>.Success(true);
    }

    private static RetentionPolicyRule BuildRule(Guid id, Guid tenantId, UpsertRetentionPolicyDto dto, string actorName, DateTimeOffset now, RetentionPolicyRule? existing)
    {
        // Each optional field is taken from the request first, then from the existing rule, then
        // from a default. Disposition approval defaults to on only for HardPurge.
        var requireApproval = dto.RequireDispositionApproval ?? existing?.RequireDispositionApproval ?? (dto.Action == RetentionAction.HardPurge);
        // Never* actions store 0 days. Other actions are clamped, so a missing value on a new rule
        // becomes 365 and 99999 becomes 36500.
        var days = dto.Action is RetentionAction.NeverDelete or RetentionAction.NeverArchive
            ? 0
            : Math.Clamp(dto.RetentionDays ?? existing?.RetentionDays ?? 365, 1, 36500);

        return new RetentionPolicyRule
        {
            Id = id,
            TenantId = tenantId,
            Name = Sanitize(dto.Name, 160),
            Description = Sanitize(dto.Description, 400),
            Enabled = dto.Enabled ?? existing?.Enabled ?? true,
            Scope = dto.Scope,
            ScopeId = dto.ScopeId is { } sid && sid != Guid.Empty ? sid : null,
            PrincipalId = dto.PrincipalId is { } pid && pid != Guid.Empty ? pid : null,
            ScopeTarget = CleanNullable(dto.ScopeTarget, 180),
            FolderFilter = CleanNullable(dto.FolderFilter, 180),
            RetentionTagId = CleanNullable(dto.RetentionTagId, 120),
            Action = dto.Action,
            RetentionDays = days,
            RequireDispositionApproval = requireApproval,
            ExcludeFromGoBdArchive = dto.ExcludeFromGoBdArchive ?? existing?.ExcludeFromGoBdArchive ?? false,
            PurgeOnlyFunctionalMailbox = dto.PurgeOnlyFunctionalMailbox ?? existing?.PurgeOnlyFunctionalMailbox ?? false,
            IncludeSoftDeleted = dto.IncludeSoftDeleted ?? existing?.IncludeSoftDeleted ?? (dto.Action == RetentionAction.HardPurge),
            Priority = Math.Clamp(dto.Priority ?? existing?.Priority ?? 100, 1, 10000),
            CreatedBy = existing?.CreatedBy ?? actorName,
            CreatedAtUtc = existing?.CreatedAtUtc ?? now,
            UpdatedAtUtc = now
        };
    }

    /// <summary>
    /// All pending batches are kept, and only reviewed ones are capped at 200 by recency. For
    /// example, 10 pending and 250 reviewed batches leave 210, with pending batches listed first.
    /// </summary>
    private static void TrimDispositions(RetentionEngineState s)
    {
        s.Dispositions ??= [];
        var pending = s.Dispositions.Where(d => d.Status == RetentionDispositionStatus.Pending).ToList();
        var reviewed = s.Dispositions
            .Where(d => d.Status is not RetentionDispositionStatus.Pending)
            .OrderByDescending(d => d.ReviewedAtUtc ?? d.CreatedAtUtc)
            .ToList();
        var kept = reviewed.Take(200);
        s.Dispositions = [.. pending, .. kept];
    }

    private static void AppendRunHistory(RetentionEngineState s, RetentionRunRecord rec)
    {
        s.RunHistory ??= [];
        // Insertion at the front keeps the newest record first. Once the list passes 200 entries,
        // the oldest tail is dropped.
        s.RunHistory.Insert(0, rec);
        if (s.RunHistory.Count > 200)
        {
            s.RunHistory = s.RunHistory.Take(200).ToList();
        }
    }

    private static void AddSample(
        RetentionEvaluationReport report,
        int maxSamples,
        MailMessageMeta meta,
        Principal owner,
        string folderPath,
        ResolvedPolicyCandidate effective,
        string? outcome,
        string reason)
    {
        // Samples stop being collected once the report holds maxSamples items. Later calls return
        // silently.
        if (report.Samples.Count >= maxSamples)
        {
            return;
        }

        report.Samples.Add(new RetentionSampleItem(
            meta.Id,
            owner.Id,
            owner.Name,
            meta.MailboxId,
            folderPath,
            Truncate(meta.Subject, 160),
            Truncate(meta.FromAddress, 160),
            meta.InternalDateUtc,
            meta.SizeBytes,
            meta.BlobSha256Hex,
            effective.Action,
            effective.PolicyId,
            effective.PolicyName ?? effective.SourceScope,
            effective.SourceScope,
            outcome,
            reason,
            meta.RetainUntilUtc));
    }

    private void RecordAudit(string actor, string action, string target, string? remoteIp, string? detail, Guid? tenantId)
    {
        // Audit failures are logged and swallowed so that a retention operation never fails
        // because of auditing. A missing audit sink skips recording.
        try
        {
            // A missing remote address is recorded as "-".
            _audit?.Record(actor, action, target, remoteIp ?? "-", detail, tenantId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not write retention audit record {Action}.", action);
        }
    }

    private static string ComputeGdprProofHash(List<string> entries)
    {
        // Ordinal sorting makes the hash independent of input order. It also reorders the caller's
        // list in place.
        entries.Sort(StringComparer.Ordinal);
        var manifest = string.Join('\n', entries);
        Span<byte> h = stackalloc byte[32];
        SHA256.HashData(Encoding.UTF8.GetBytes(manifest), h);
        // The result is the lower-case hex SHA-256 of the newline-joined manifest, 64 characters
        // long.
        return Convert.ToHexStringLower(h);
    }

    private static Guid DeterministicGuid(string seed)
    {
        // The first 16 bytes of the SHA-256 of the UTF-8 seed form the GUID, so equal seeds always
        // yield equal GUIDs.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        return new Guid(bytes.AsSpan(0, 16));
    }

    private static bool IsWithinMaintenanceWindow(DateTimeOffset nowUtc, int? startHour, int? endHour)
    {
        // A window with either end unset does not restrict anything.
        if (startHour is not { } start || endHour is not { } end)
        {
            return true;
        }

        var hour = nowUtc.Hour;
        var normalizedStart = Math.Clamp(start, 0, 23);
        var normalizedEnd = Math.Clamp(end, 0, 23);
        // Hours are clamped to 0..23. Equal start and end hours also mean no restriction.
        if (normalizedStart == normalizedEnd)
        {
            return true;
        }

        // The start hour is inclusive and the end hour exclusive. For 2..5, hour 4 is inside and
        // hour 5 is not. A window of 22..6 wraps midnight, so hour 23 and hour 3 are inside and
        // hour 12 is not.
        return normalizedStart < normalizedEnd
            ? hour >= normalizedStart && hour < normalizedEnd
            : hour >= normalizedStart || hour < normalizedEnd;
    }

    /// <summary>
    /// Notes mirror folders and folders named with the "__deleted_" prefix count as hidden.
    /// </summary>
    private static bool IsHiddenFolder(Mailbox b) =>
        AppleImapNotesBridge.IsInternalNotesMirrorMailbox(b)
        || b.Name.StartsWith("__deleted_", StringComparison.OrdinalIgnoreCase);

    private static bool IsDraftOrOutbox(Mailbox b, Dictionary<Guid, Mailbox> byId)
    {
        var guard = 0;
        var current = b;
        // Ancestors are checked too, so any folder nested under Drafts or a folder named "Outbox"
        // matches. The walk follows the same 64-step limit as the other folder helpers.
        while (current is not null && guard++ < 64)
        {
            if (current.SpecialUse == SpecialUseFolder.Drafts
                || current.Name.Equals("Outbox", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            current = current.ParentId is { } p ? byId.GetValueOrDefault(p) : null;
        }

        return false;
    }

    private static string BuildFolderPath(Mailbox box, Dictionary<Guid, Mailbox> byId)
    {
        var parts = new List<string>();
        var guard = 0;
        var current = box;
        while (current is not null && guard++ < 64)
        {
            // Names are prepended while walking up, so Inbox → Projects gives "Inbox/Projects". A
            // parent missing from `byId` makes the path start at the highest folder that was
            // found.
            parts.Insert(0, current.Name);
            current = current.ParentId is { } pid ? byId.GetValueOrDefault(pid) : null;
        }
        return string.Join('/', parts);
    }

    /// <summary>
    /// Sort key for standard folders. Every other special-use value sorts after Archive with key 6.
    /// </summary>
    private static int SpecialUseOrder(SpecialUseFolder su) => su switch
    {
        SpecialUseFolder.Inbox => 0,
        SpecialUseFolder.Drafts => 1,
        SpecialUseFolder.Sent => 2,
        SpecialUseFolder.Trash => 3,
        SpecialUseFolder.Junk => 4,
        SpecialUseFolder.Archive => 5,
        _ => 6
    };

    private static string Sanitize(string? s, int maxLen)
    {
        // Null or whitespace-only input becomes an empty string. Otherwise the input is trimmed
        // and then cut to maxLen characters.
        if (string.IsNullOrWhiteSpace(s))
        {
            return string.Empty;
        }

        var t = s.Trim();
        return t.Length <= maxLen ? t : t[..maxLen];
    }

    private static string? CleanNullable(string? s, int maxLen)
    {
        var v = Sanitize(s, maxLen);
        // Maps anything that sanitises to empty onto null, so optional fields never store blank
        // strings.
        return v.Length == 0 ? null : v;
    }

    private static string Truncate(string? s, int maxLen) => Sanitize(s, maxLen);

    /// <summary>
    /// Keeps the first 12 characters of a hash for compact display.
    /// </summary>
    private static string ShortSha(string sha) => sha.Length <= 12 ? sha : sha[..12];

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Shared state is loaded from the cluster before listening starts, so bus updates
            // apply on top of loaded data. The listener task runs alongside the loop and is not
            // awaited until the loop ends.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            var listen = _state.ListenAsync(_bus, stoppingToken);
            // The timer is created before the startup delay. Its first tick therefore comes an
            // hour after creation, not an hour after the first round.
            using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
            try
            {
                // The first round is held back six minutes after start-up. Cancellation during
                // that wait ends the service without running any round.
                await Task.Delay(TimeSpan.FromMinutes(6), stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            do
            {
                try
                {
                    await RunScheduledRoundAsync(_time.GetUtcNow(), stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Scheduled retention policy round failed.");
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));

            await listen.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Persisted retention schedule, governance rules and runtime history.</summary>
    public sealed class RetentionEngineState
    {
        /// <summary>
        /// Schema number of the persisted state, starting at 1 for new instances.
        /// </summary>
        public int Version { get; set; } = 1;

        /// <summary>
        /// Schedule settings, which presumably include the maintenance window hours checked by
        /// `IsWithinMaintenanceWindow`.
        /// </summary>
        public RetentionScheduleSettings Schedule { get; set; } = new();

        /// <summary>
        /// Rules built by `BuildRule` after passing `ValidatePolicyDtoAsync`.
        /// </summary>
        public List<RetentionPolicyRule> Policies { get; set; } = [];

        /// <summary>
        /// Folder-level tag assignments (MAPI 1:1 for folder retention tag management).
        /// </summary>
        public List<RetentionFolderTagAssignment> FolderTags { get; set; } = [];

        /// <summary>
        /// Legal hold records stored alongside the rules.
        /// </summary>
        public List<RetentionLegalHoldRecord> LegalHolds { get; set; } = [];

        /// <summary>
        /// Disposition batches. All pending ones are kept, and reviewed ones are capped to 200 by
        /// `TrimDispositions`.
        /// </summary>
        public List<RetentionDispositionBatch> Dispositions { get; set; } = [];

        /// <summary>Recent run summaries (newest first).</summary>
        public List<RetentionRunRecord> RunHistory { get; set; } = [];

        /// <summary>Proofs of approved hard-purge dispositions (newest last, at most 200).</summary>
        public List<GdprHardPurgeProof> HardPurgeProofs { get; set; } = [];
    }
}
