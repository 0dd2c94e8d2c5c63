namespace Evribex.Server.Ews;

/// <summary>A mailbox change reported to subscriptions. <paramref name="Type"/> names the event kind, e.g. CreatedEvent/ModifiedEvent/DeletedEvent/MovedEvent/CopiedEvent.</summary>
public sealed record EwsEvent(string? Type, string? ItemId, string? FolderId, string? ParentFolderId, DateTimeOffset TimeUtc, long Sequence);
