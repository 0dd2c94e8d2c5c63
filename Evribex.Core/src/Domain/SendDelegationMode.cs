namespace Evribex.Core.Domain;

/// <summary>How a delegate sends from an owner's mailbox.</summary>
public enum SendDelegationMode
{
    /// <summary>From: owner, no trace of the delegate.</summary>
    SendAs = 0,

    /// <summary>From: owner, Sender: delegate.</summary>
    SendOnBehalf = 1,

    /// <summary>The "sender" mode: a Sender header names the delegate.</summary>
    Sender = SendOnBehalf,
}
