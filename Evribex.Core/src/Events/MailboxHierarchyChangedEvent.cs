using System;

namespace Evribex.Core.Events;

/// <summary>
/// Raised when a mailbox folder's hierarchy changes on this node (a folder is
/// created or deleted, or its role/visibility changes). Carries the PRINCIPAL's
/// id — never a <c>RecipientId</c>: a <c>RecipientId</c> is per-tenant, so
/// shipping it across nodes would fan out to every tenant.
///
/// <para>Adjacent to <see cref="MessageReceivedEvent"/> and
/// <see cref="MessageChangedEvent"/>: all three are change invalidations that
/// fire after the transaction commits, but this one is keyed by principal
/// rather than message-folder tags, because a folder create/delete has no
/// folder tag to carve at yet.</para>
/// </summary>
public sealed record MailboxHierarchyChangedEvent(Guid PrincipalId) : ServerEvent;
