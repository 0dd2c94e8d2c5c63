/*
 * Declares the private nested types that the retention engine passes between its steps: per-item
 * outcomes, guard check results, policy candidates resolved for an item, per-principal context,
 * MAPI tag entries and a running proof tally. The records and the init-only classes are fixed once
 * built. ProofAccumulator alone has settable totals and a list that is filled in place.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Services;

public sealed partial class RetentionPolicyEngine : BackgroundService
{
    /// <summary>
    /// Only Outcome must be given; a bare outcome carries no reason and reports that the blob was
    /// neither deleted nor kept by reference.
    /// </summary>
    private sealed record SingleItemOutcome(
        string Outcome,
        string? Reason = null,
        bool BlobDeleted = false,
        bool BlobKeptByRef = false);

    private readonly record struct GuardCheckResult(GuardBlockKind Block, string? Reason = null);

    /// <summary>
    /// Every required property must be set in the object initializer or the code will not compile;
    /// the optional policy, tag and folder identifiers may stay null.
    /// </summary>
    private sealed class ResolvedPolicyCandidate
    {
        public required int SpecificityRank { get; init; }
        public required RetentionAction Action { get; init; }
        public required int? RetentionDays { get; init; }
        public required bool RequireDispositionApproval { get; init; }
        public required bool ExcludeFromGoBdArchive { get; init; }
        public required bool PurgeOnlyFunctionalMailbox { get; init; }
        public required bool IncludeSoftDeleted { get; init; }
        public required bool ExplicitlyTargetsDrafts { get; init; }
        public required int Priority { get; init; }
        public required string SourceScope { get; init; }
        public Guid? PolicyId { get; init; }
        public string? PolicyName { get; init; }
        public string? ExplicitTagKey { get; init; }
        public Guid? InheritedFromFolderId { get; init; }
        public Guid? MrmTagGuid { get; init; }

        /// <summary>
        /// Turns the candidate into a rule that is not stored, filling gaps from the candidate
        /// itself: Name falls back to SourceScope, and a null RetentionDays becomes 365, while 30
        /// stays 30.
        /// </summary>
        public RetentionPolicyRule ToSyntheticRule(Guid tenantId)
            => new RetentionPolicyRule
            {
                Id = PolicyId ?? Guid.Empty,
                TenantId = tenantId,
                Name = PolicyName ?? SourceScope,
                Action = Action,
                RetentionDays = RetentionDays.GetValueOrDefault(365),
                RequireDispositionApproval = RequireDispositionApproval,
                ExcludeFromGoBdArchive = ExcludeFromGoBdArchive,
                PurgeOnlyFunctionalMailbox = PurgeOnlyFunctionalMailbox,
                IncludeSoftDeleted = IncludeSoftDeleted
            };
    }

    /// <summary>
    /// The sets are built once per principal, but their contents can still be changed through the
    /// shared references.
    /// </summary>
    private sealed class PrincipalContext
    {
        public required Principal Principal { get; init; }
        public required string DomainName { get; init; }
        public required HashSet<string> Addresses { get; init; }
        public required HashSet<Guid> GroupIds { get; init; }
        public required HashSet<string> GroupKeys { get; init; }
        public required bool IsSharedMailbox { get; init; }
        public required bool IsArchiveMailbox { get; init; }
        public required int GoBdRetentionDays { get; init; }
        public required bool PrincipalLegalHold { get; init; }
        public string? LegalHoldReason { get; init; }
        public required HashSet<Guid> HeldMessageIds { get; init; }
    }

    private readonly record struct MapiTagEntry(RetentionAction Action, int? Days, Guid TagGuid, string? TagKey);

    private sealed class ProofAccumulator
    {
        public Guid? FirstMessageId { get; set; }
        public long Bytes { get; set; }
        public int BlobsDeleted { get; set; }
        /// <summary>
        /// The list starts empty and is never replaced, so callers add entries to it rather than
        /// assigning a new one.
        /// </summary>
        public List<string> Entries { get; } = new();
    }
}
