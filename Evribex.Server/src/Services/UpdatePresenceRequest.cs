/*
 * Request body for a presence update: optional status text, an optional status message, and
 * optional minutes before it clears.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Services;

public sealed class UpdatePresenceRequest
{
    public string? Status { get; set; }
    public string? StatusMessage { get; set; }
    public int? ClearAfterMinutes { get; set; }
}
