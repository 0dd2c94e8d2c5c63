namespace Evribex.Server.Services;

/// <summary>
/// What a bulk suppression / re-send action actually did per recipient.
/// </summary>
public sealed record DeliveryActionItem(
    Guid RecipientId, string Email, string State, bool Applied,
    string? Reason = null, Guid? NewRecipientId = null);
