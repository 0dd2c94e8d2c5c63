using System.Text.Json;
using Evribex.Core.Domain;
using Evribex.Storage;

namespace Evribex.Storage.Support;

/// <summary>
/// A Evribex-native support ticket awaiting, or already handed to, the Evribex.Support
/// ticketing API.
/// </summary>
public sealed class SupportTicketRecord
{
    /// <summary>
    /// Each new record gets a fresh id and a creation time taken when it is constructed, unless the
    /// initializer supplies them.
    /// </summary>
    public Guid TicketId { get; init; } = Guid.NewGuid();
    public Guid TenantId { get; init; }
    public Guid PrincipalId { get; init; }

    // Human-facing identity of the ticket.
    public string TicketNumber { get; set; } = string.Empty;

    public string ReporterEmail { get; init; } = string.Empty;
    public string ReporterName { get; init; } = string.Empty;
    /// <summary>
    /// No initializer, so Category stays null unless set when the record is created.
    /// </summary>
    public string Category { get; init; }
    public string App { get; init; } = "webmail";
    public string Subject { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Browser { get; init; } = string.Empty;
    public string View { get; init; } = string.Empty;
    public string Language { get; init; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>"pending" until accepted by the API, then "forwarded".</summary>
    public string State { get; set; } = "pending";

    /// <summary>Number of upstream delivery attempts so far.</summary>
    public int Attempts { get; set; }

    /// <summary>Earliest time the next delivery attempt may run; null before the
    /// first attempt.</summary>
    public DateTimeOffset? NextAttemptAtUtc { get; set; }

    /// <summary>When the API accepted this ticket; null while <c>State</c> is
    /// "pending".</summary>
    public DateTimeOffset? ForwardedAtUtc { get; set; }

    /// <summary>The last failure reason recorded against this ticket.</summary>
    public string? LastError { get; set; }

    /// <summary>The API's own identifier for the accepted ticket.</summary>
    public string? RemoteReference { get; set; }
}
