namespace Evribex.Core.Domain;

/// <summary>
/// One XCH address owned by a principal. An application can request a NEW, never-used address for a
/// pending claim, so each wallet-bound principal accumulates many of these. Note one address may be
/// reused across several claims, hence a claim carries its OWN snapshot of (address,amount) rather
/// than trusting this record.
/// </summary>
public sealed record PrincipalAddress
{
    /// <summary>Bech32m <c>xch1…</c>. Canonical lowercase form: unique per tenant, no synthetic Id needed.</summary>
    public required string Address { get; init; }

    /// <summary>Owning principal.</summary>
    public required Guid PrincipalId { get; init; }

    /// <summary>Copied from the principal so tenant-scoped lookups don't need a principal first.</summary>
    public required Guid TenantId { get; init; }

    /// <summary>At most one primary address per (principal,currency).</summary>
    public bool IsPrimary { get; init; }

    /// <summary>
    /// Token-access maskable: when set, App passwords/sessions can no longer spend FROM this address,
    /// but viewing and wallet-owner actions are unaffected.
    /// </summary>
    public bool IsMasked { get; init; }

    /// <summary>Free label, e.g. "request for invoice #42".</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Soft disable without deleting, so historical claims still show the address.</summary>
    public bool IsEnabled { get; init; } = true;

    /// <summary>
    /// The default is taken when each instance is built, so an object initializer can supply a
    /// stored creation time instead. A copy made with a "with" expression keeps the original value,
    /// because the initializer does not run again; a changed address record therefore retains its
    /// creation instant.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
