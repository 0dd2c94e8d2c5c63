namespace Evribex.Core.Domain;

/// <summary>What a matching <see cref="SecurityRule"/> does with a connection. Persisted as its integer value.</summary>
public enum SecurityAction
{
    Allow = 0,
    Deny = 1,

    Block = Deny,
    Reject = Deny,
}
