namespace Evribex.Core.Domain;

#region Usings

using System;

#endregion

/// <summary>
/// Represents an individual user's email filtering script (Sieve) containing both
/// the serialized visual block definitions and the compiled RFC 5228 script text.
/// </summary>
public sealed record UserSieveScript
{
    #region Properties

    /// <summary>
    /// Gets the unique identifier for this filter record.
    /// </summary>
    public Guid Id
    {
        get;
        init;
    } = Guid.CreateVersion7();

    /// <summary>
    /// Gets the identifier of the security principal that owns this filter.
    /// </summary>
    public required Guid PrincipalId
    {
        get;
        init;
    }

    /// <summary>
    /// Gets the administrative alias or name of the filter.
    /// </summary>
    public required string Name
    {
        get;
        init;
    }

    /// <summary>
    /// Gets the JSON serialized array of visual condition blocks.
    /// Empty for scripts authored manually ("Advanced" mode only).
    /// </summary>
    public string VisualRulesJson
    {
        // Defaults to "[]", an empty JSON array, not an empty string, so it always parses as JSON.
        get;
        init;
    } = "[]";

    /// <summary>
    /// Gets the compiled RFC 5228 script source text executed by the server runtime.
    /// </summary>
    public required string SieveSource
    {
        // Only this text is executed. Changing VisualRulesJson alone does not change filtering.
        get;
        init;
    }

    /// <summary>
    /// Gets a value indicating whether this filter is active.
    /// </summary>
    public bool IsActive
    {
        // True by default, so a new filter takes effect as soon as it is saved.
        get;
        init;
    } = true;

    /// <summary>
    /// Gets the last modification timestamp in UTC.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc
    {
        // A `with` copy keeps the old value, so it must be set again on every edit.
        get;
        init;
    } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Gets the initial creation timestamp in UTC.
    /// </summary>
    public DateTimeOffset CreatedAtUtc
    {
        get;
        init;
    } = DateTimeOffset.UtcNow;
    #endregion
}
