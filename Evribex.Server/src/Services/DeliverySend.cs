using Evribex.Storage.Delivery;

namespace Evribex.Server.Services;

public sealed class DeliverySendContext
{
    /// <summary>
    /// Version 7 ids put the creation time first, so later sends sort after earlier ones.
    /// </summary>
    public Guid SendId { get; } = Guid.CreateVersion7();
    public required Guid TenantId { get; init; }
    public Guid? OwnerPrincipalId { get; init; }
    public Guid? ApiKeyId { get; init; }
    public required string BatchId { get; init; }
    /// <summary>Ordered tags of the send.</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];
    /// <summary>Opaque caller-supplied JSON object recorded at enqueue.</summary>
    public string? MetadataJson { get; init; }
    public required string Sender { get; init; }
    public string? Category { get; init; }
    internal bool Persisted { get; set; }
    /// <summary>The most recent recipient state per mailbox.</summary>
    internal Dictionary<string, string> States { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Case-insensitive keys, so mailboxes differing only in letter case share one recipient id and
    /// one state.
    /// </summary>
    internal Dictionary<string, Guid> RecipientIds { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Single-slot semaphore; only one holder at a time may update States, RecipientIds or
    /// Persisted.
    /// </summary>
    internal readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Built fresh on each read: a mailbox in RecipientIds with no entry in States is reported as
    /// "queued". Mailboxes present only in States are not listed.
    /// </summary>
    public IReadOnlyList<(string Mailbox, Guid RecipientId, string State)> Recipients =>
        RecipientIds.Select(kv => (kv.Key, kv.Value, States.TryGetValue(kv.Key, out var state) ? state : "queued")).ToList();
    public DateTimeOffset CreatedAtUtc { get; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// A delivery principal's resolved identity and scope.
/// <paramref name="Admin"/> bypasses scope; <paramref name="KeyId"/>
/// identifies the caller's API key.
/// </summary>
public sealed record DeliveryCaller(
    DeliveryAccessFilter Filter,
    string RateKey,
    string Actor = "",
    Guid? ScopeId = null, Guid? TenantId = null, bool Admin = false, Guid? KeyId = null);
