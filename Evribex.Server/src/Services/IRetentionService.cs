using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using Evribex.Server.Auth;

namespace Evribex.Server.Services;

// ── DTOs ─────────────────────────────────────────────────────────

/// <summary>Create/update a retention policy (admin).</summary>
public sealed record UpsertRetentionPolicyDto(
    Guid? TenantId = null,
    string Name = "",
    string? Description = null,
    bool? Enabled = null,
    RetentionScopeKind Scope = RetentionScopeKind.Tenant,
    Guid? ScopeId = null,
    Guid? PrincipalId = null,
    string? ScopeTarget = null,
    string? FolderFilter = null,
    string? RetentionTagId = null,
    RetentionAction Action = RetentionAction.MoveToOnlineArchive,
    int? RetentionDays = null,
    bool? RequireDispositionApproval = null,
    bool? ExcludeFromGoBdArchive = null,
    bool? PurgeOnlyFunctionalMailbox = null,
    bool? IncludeSoftDeleted = null,
    int? Priority = null);

/// <summary>Assign a managed-folder retention tag (admin).</summary>
public sealed record SetFolderRetentionTagDto(
    string TagKey,
    RetentionAction? Action = null,
    int? RetentionDays = null,
    Guid? PolicyId = null);

/// <summary>Review a disposition.</summary>
public sealed record ReviewDispositionDto(string? Note = null);

/// <summary>Create/update a durable legal hold (admin).</summary>
public sealed record UpsertRetentionLegalHoldDto(
    Guid? TenantId,
    RetentionLegalHoldScope Scope,
    Guid TargetId,
    string TargetLabel,
    string Reason,
    bool Enabled = true);
