using System;

namespace Evribex.Storage.Delivery;

/// <summary>
/// The scope a delivery read is put under. The Delivery API's drill-down
/// paths take one of these from the caller's API key; an operator's bearer
/// credential is unscoped: every field null, <see cref="All"/>.
/// </summary>
public sealed record DeliveryAccessFilter(
    Guid? TenantId = null,
    Guid? OwnerPrincipalId = null,
    Guid? ApiKeyId = null)
{
    /// <summary>
    /// The unscoped view, with every field null.
    /// </summary>
    public static readonly DeliveryAccessFilter All = new();
}
