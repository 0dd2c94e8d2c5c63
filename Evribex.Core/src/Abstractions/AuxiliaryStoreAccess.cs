using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>
/// A shared non-mailbox resource (a Tasks list or a Notes library) that appears in another
/// user's IMAP namespace under a synthetic prefix — <c>Tasks/&lt;list&gt;</c> /
/// <c>Notes/&lt;library&gt;</c> (§ 5.4.4). <see cref="Store"/> is the owner's own Mailbox-kind
/// principal, which holds no stored mail, so it can never be mistaken for a mailbox the actor
/// already owns.
/// </summary>
public sealed record AuxiliaryStore(
    AuxiliaryStoreKind Kind, Principal Store, string ImapPrefix, string DisplayName);

/// <summary>
/// May a user (by role, mail/shares.meta.json read access, or ownership) list the shared
/// Tasks lists / Notes libraries of other accounts? Implemented by the Tasks and Notes
/// applications in their own authorization classes (§ 7) — the composition root
/// (<c>AppServices</c>) aggregates them for the IMAP front end's mailbox listing — a
/// Notes/Tasks dependency the mail-only Evribex.Core boundary (§ 5.1) otherwise can't route (§ 5.4.4).
/// </summary>
public interface IAuxiliaryStoreAccess
{
    /// <summary>All shared auxiliary stores the actor may see in their IMAP namespace, each
    /// already restricted to a readable permission level.</summary>
    Task<IReadOnlyList<AuxiliaryStore>> ListForAsync(
        Principal actor, CancellationToken cancellationToken = default);

    /// <summary>
    /// Is the (already sender-filtered) <paramref name="message"/> to be redirected into one of
    /// the actor's own eligible Notes/Tasks libraries, instead of their Inbox? APPEND into the
    /// pseudo-namespace targets a specific library; message *delivery* has no folder, so only
    /// the sender filter is configured (§ 5.3.4/§ 5.4.4). Returns the updated message (its
    /// <see cref="MailMessageMeta.MailboxId"/> now the store principal) or <c>null</c> when no
    /// eligible store exists.
    /// </summary>
    Task<MailMessageMeta?> TryTransferAsync(MailMessageMeta message, Mailbox target,
        CancellationToken cancellationToken = default) => Task.FromResult<MailMessageMeta?>(null);

    /// <summary>True if this access strategy manages <paramref name="principalId"/> — the
    /// composition root uses it to dispatch Tasks vs Notes principal ids (§ 5.4.4).</summary>
    bool Manages(Guid principalId);

    /// <summary>The <paramref name="actor"/>'s share permissions on one of this store's shared
    /// resources — every mail/shares.meta.json rule that applies to <paramref name="actor"/>,
    /// combined (§ 5.3.1). Used by the IMAP front end's auxiliary-store READ-ACL refusal to
    /// reject an actor without read access to that store's shared resources (§ 5.4.4.5); the
    /// application's own authorization call on each folder/payload open (not this one) is what
    /// actually gates a read.</summary>
    Task<SharePermissions> GetPermissionsAsync(
        Principal actor, Guid storePrincipalId, ShareResourceKind kind, string? resourceId,
        CancellationToken cancellationToken = default);
}
