namespace Evribex.Core.Domain;

/// <summary>
/// One message's IMAP UID + standard flags.
/// </summary>
public readonly record struct MessageUidFlags(long Uid, MessageFlags Flags);
