namespace Evribex.Core.Domain;

/// <summary>
/// A generated API access token owned by a principal (the wallet itself, or an external user for direct
/// wallet access). Only <see cref="TokenHashHex"/> is stored — the raw token is shown exactly once at
/// creation and never persisted.
/// </summary>
public sealed record AppPassword
{
    /// <summary>
    /// Version 7 GUIDs start with a timestamp, so new ids sort roughly by creation time. A "with"
    /// copy keeps the same Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();

    /// <summary>Owning principal (wallet or a wallet-bound user), which determines what it may act on.</summary>
    public required Guid PrincipalId { get; init; }

    /// <summary>Human-readable name shown in the app-password list.</summary>
    public required string Label { get; init; }

    /// <summary>Lowercase hex SHA-256 of the raw token. The token itself is never stored.</summary>
    public required string TokenHashHex { get; init; }

    /// <summary>
    /// Optional per-token IP restriction (empty = any source). A token whose list is non-empty only
    /// authenticates from one of these addresses.
    /// </summary>
    public string[] AllowedCidrs { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Optional token lifetime bound: once the instant has passed the token cannot authenticate.
    /// </summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    /// <summary>When the token last authenticated a request. Null if never used.</summary>
    public DateTimeOffset? LastUsedAtUtc { get; init; }

    /// <summary>
    /// Set once at construction unless supplied. A "with" copy, for example one recording a new
    /// LastUsedAtUtc, keeps the creation time.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
