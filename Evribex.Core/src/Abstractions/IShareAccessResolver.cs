using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>
/// The effective-permission source for an inbound JMAP request: which rights
/// an actor holds over resources owned by another principal, which shares
/// were granted to it, and which send delegations it may use.
/// </summary>
public interface IShareAccessResolver
{
    /// <summary>
    /// Effective share permissions <paramref name="actor"/> holds over
    /// the resource owned by <paramref name="ownerPrincipalId"/>. Never null.
    /// Implementations MUST tenant-guard ACE lookups.
    /// </summary>
    System.Threading.Tasks.Task<SharePermissions> GetEffectivePermissionsAsync(
        Principal actor,
        System.Guid ownerPrincipalId,
        ShareResourceKind kind,
        string resourceId = "*",
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// All shares granted TO <paramref name="actor"/> across other principals'
    /// resources (does NOT include the actor's own resources).
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<SharedResource>> ListSharedWithAsync(
        Principal actor,
        ShareResourceKind kind,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// The delegation (if any) that allows <paramref name="actor"/> to send
    /// as <paramref name="fromAddress"/>. Null means no grant — the caller then
    /// applies plain own-address ownership rules.
    /// </summary>
    System.Threading.Tasks.Task<SendDelegation?> ResolveSendDelegationAsync(
        Principal actor,
        string fromAddress,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Appends one delegated-send audit line for the given channel and the
    /// exact message-ID the caller produced.
    /// </summary>
    void RecordDelegatedSend(
        Principal actor,
        SendDelegation delegation,
        string channel,
        string? messageId = null);

    /// <summary>
    /// Every auxiliary store available to <paramref name="actor"/> beyond its
    /// own default store. Default: no extra stores.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<AuxiliaryStore>> ListAuxiliaryStoresAsync(
        Principal actor,
        System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.FromResult<IReadOnlyList<AuxiliaryStore>>(Array.Empty<AuxiliaryStore>());

    /// <summary>
    /// Cross-store step of a move: persists <paramref name="message"/> into
    /// <paramref name="target"/> when that mailbox lives in a different store
    /// than the message. Returns null when no cross-store movement is needed
    /// (source and target resolve to the same store); the default always
    /// returns null.
    /// </summary>
    System.Threading.Tasks.Task<MailMessageMeta?> TryTransferBetweenStoresAsync(
        MailMessageMeta message, Mailbox target,
        System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.FromResult<MailMessageMeta?>(null);
}
