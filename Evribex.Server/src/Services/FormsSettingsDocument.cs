namespace Evribex.Server.Services;

/// <summary>
/// In-memory persistence shape. Reads are O(1) hash lookups on
/// dictionaries; writes are rare admin actions that
/// rebuild the dictionary entry and let the orchestrator persist.
/// </summary>
public sealed class FormsSettingsDocument
{
    /// <summary>
    /// Base layer that domain and account overrides sit on top of; it always holds concrete values,
    /// never nulls.
    /// </summary>
    public FormsPolicy Global { get; set; } = new();

    /// <summary>
    /// Per-domain overrides keyed case-insensitively on the lowercased
    /// domain.
    /// </summary>
    public Dictionary<string, FormsPolicyOverride> Domains { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per-account overrides keyed case-insensitively on the lowercased
    /// account email. Overrides the domain layer when both apply.
    /// </summary>
    public Dictionary<string, FormsPolicyOverride> Accounts { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Owner ids that already received the one-time
    /// <c>MaxFormsPerUser</c> uplift on first open of the Forms module.
    /// Persisted so the migration is idempotent across restarts.
    /// </summary>
    public HashSet<Guid> SeededOwnerIds { get; set; } = new();
}
