namespace Evribex.Core.Protocol.Smtp;

/// <summary>One SMTP RCPT TO recipient of an envelope.</summary>
/// <param name="Address">The recipient mailbox.</param>
public sealed record MailRecipient(string Address);
