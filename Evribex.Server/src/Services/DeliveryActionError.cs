/*
 * Describes a failed delivery action as an immutable status, code and message.
 */
namespace Evribex.Server.Services;

/// <summary>
/// Equality compares all three values.
/// </summary>
public sealed record DeliveryActionError(int Status, string Code, string Message);
