namespace Evribex.Core.Domain;

using System;
using System.Net;

/// <summary>What happened to a delivered message; stored as its number.</summary>
public enum MessageDeliveryEventType
{
    /// <summary>The message was opened in the webmail (headers and body read).</summary>
    ReadHeader = 1
}

/// <summary>One entry of a message's delivery log: an event on a stored message and where it came from.</summary>
public sealed record MessageDeliveryLogEntry
{
    public Guid Id { get; init; } = Guid.CreateVersion7();
    public required Guid PrincipalId { get; init; }
    public required Guid MailboxId { get; init; }
    public required Guid MessageMetadataId { get; init; }
    public string? SmtpTransactionId { get; init; }
    public string? SmtpSessionId { get; init; }
    public required MessageDeliveryEventType EventType { get; init; }
    public IPAddress? ClientIpAddress { get; init; }
    public string? MailboxFolderName { get; init; }
    public string EventMetadataJson { get; init; } = "{}";
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
