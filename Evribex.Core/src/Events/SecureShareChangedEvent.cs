using System;

namespace Evribex.Core.Events;

/// <summary>
/// Raised when a secure share RECORD changes on this node — the Secure Share
/// counterpart of <see cref="MessageChangedEvent"/>.
///
/// <para>Unlike a mailbox message, a share's only client is the OWNER's own
/// live session, so the payload carries the owning PRINCIPAL's id — which
/// pins the event to one tenant, exactly like
/// <see cref="MailboxHierarchyChangedEvent"/> does for mailbox folders (and
/// unlike a per-tenant <c>RecipientId</c>, which would fan out to every
/// tenant). <see cref="TransferId"/> lets the owner's live session
/// invalidate just the one affected share without re-listing its whole
/// share set.</para>
///
/// <para>Adjacent to <see cref="MessageChangedEvent"/> and
/// <see cref="MailboxHierarchyChangedEvent"/>: all are change invalidations
/// that fire after the transaction commits, but this one is keyed by principal
/// because a share has no folder tags to carve at yet.</para>
/// </summary>
public sealed record SecureShareChangedEvent(Guid OwnerPrincipalId, Guid TenantId, string TransferId, string Kind, string OriginNodeId) : ServerEvent;
