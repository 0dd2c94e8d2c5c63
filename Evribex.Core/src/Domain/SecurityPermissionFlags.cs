namespace Evribex.Core.Domain;

/// <summary>
/// Permissions a <see cref="SecurityRule"/> grants to sessions it admits. Persisted as its integer
/// value. Relay and Submission are honoured only on narrow Allow rules (see the SMTP service).
/// </summary>
[Flags]
public enum SecurityPermissionFlags
{
    None = 0,

    /// <summary>May open a session at all.</summary>
    Connect = 1,

    /// <summary>May relay to foreign domains without authentication.</summary>
    Relay = 2,

    /// <summary>May submit mail from local domains without authentication.</summary>
    Submission = 4,

    /// <summary>Every permission.</summary>
    AllowAll = Connect | Relay | Submission,
}
