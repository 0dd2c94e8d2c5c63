using Evribex.Core.Domain;

namespace Evribex.Server.Services;

/// <summary>
/// Resolved effective-policy projection for an existing local folder node.
/// This is an additive analysis contract only; it does not trigger enforcement.
/// </summary>
public sealed record EffectiveFolderRetentionPolicy(
    Guid MailboxId,
    Guid? ParentId,
    string FolderName,
    string FolderPath,
    SpecialUseFolder SpecialUse,
    bool HasEffectivePolicy,
    RetentionAction? EffectiveAction,
    int? EffectiveDays,
    bool RequireDispositionApproval,
    bool ExcludeFromGoBdArchive,
    bool PurgeOnlyFunctionalMailbox,
    string SourceScope,
    Guid? SourcePolicyId,
    string? SourcePolicyName,
    string? ExplicitTagKey,
    Guid? InheritedFromFolderId,
    Guid? MrmTagGuid,
    string? MrmTagType,
    string? MrmTagNameDe,
    string? MrmTagNameEn,
    int GoBdRetentionDays,
    bool LegalHoldActive,
    bool IsArchiveMailbox);
