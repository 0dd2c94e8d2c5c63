namespace Evribex.Server.Services;

/// <summary>Persisted snoozed-message row (ReturnMailboxId = where to unhide).</summary>
public sealed record SnoozeEntry(Guid MessageId, Guid ReturnMailboxId, DateTimeOffset UntilUtc, DateTimeOffset SnoozedAtUtc, string Subject, string From);
