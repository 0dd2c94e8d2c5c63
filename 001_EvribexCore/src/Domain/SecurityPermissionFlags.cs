namespace Evribex.Core.Domain;

/// <summary>
/// Permissions a <see cref="SecurityRule"/> grants to sessions it admits. Persisted as its integer
/// value.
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

    /// <summary>May use TLS.</summary>
    TLS = 8,

    /// <summary>May authenticate (authenticated protocol sessions).</summary>
    APS = 16,

    Connection = Connect,
    Allow = Connect,

    /// <summary>What an ordinary internet host gets.</summary>
    DefaultInternet = Connect | TLS | APS,
    Default = DefaultInternet,

    AllowAll = Connect | Relay | Submission | TLS | APS,
}
