namespace Evribex.Core.Domain;

#region Usings

using System;

#endregion

/// <summary>
/// Represents a network Access Control List (ACL) rule.
/// Evaluated sequentially by ascending Priority integer.
/// The first rule matching the target IP address is enforced.
/// </summary>
public sealed record SecurityRule
{
    #region Properties

    /// <summary>
    /// Gets the unique identifier for this security rule.
    /// </summary>
    public Guid Id
    {
        // CreateVersion7 makes ids time-ordered, so they sort roughly by creation. A `with` copy
        // keeps this Id unless it is set again.
        get;
        init;
    } = Guid.CreateVersion7();

    /// <summary>
    /// Gets the order priority of this rule. Lower values indicate higher priority.
    /// </summary>
    public int Priority
    {
        // Priority is a signed int, so a negative value goes ahead of every rule left at the
        // default of 100.
        get;
        init;
    } = 100;

    /// <summary>
    /// Gets the descriptive human-readable label for this rule.
    /// </summary>
    public required string Name
    {
        get;
        init;
    }

    /// <summary>
    /// Gets the normalized CIDR network block or single host IP address. 
    /// Must be in canonical form.
    /// </summary>
    public required string CidrNetwork
    {
        // Nothing here checks the canonical form, so it must already be normalized when the record
        // is built.
        get;
        init;
    }

    /// <summary>
    /// Gets the action to take when an incoming connection matches this rule.
    /// </summary>
    public SecurityAction Action
    {
        // A rule given only Name and CidrNetwork admits the connection with Connect
        // permissions.
        get;
        init;
    } = SecurityAction.Allow;

    /// <summary>
    /// Gets the permissions granted to client sessions admitted under this rule.
    /// </summary>
    public SecurityPermissionFlags Permissions
    {
        get;
        init;
    } = SecurityPermissionFlags.Connect;

    /// <summary>
    /// Gets a value indicating whether this rule is a dynamic auto-ban generated
    /// by the brute-force sentinel. Auto-bans are shielded from automatic deletion
    /// and remain until their explicit expiration time passes.
    /// </summary>
    public bool IsAutoBan
    {
        get;
        init;
    }

    /// <summary>
    /// Gets administrative commentary regarding this rule.
    /// </summary>
    public string Comment
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// Gets the explicit expiration timestamp of this rule. If null, the rule is permanent.
    /// </summary>
    public DateTimeOffset? ExpiresAtUtc
    {
        get;
        init;
    }

    /// <summary>
    /// Gets the Coordinated Universal Time (UTC) when this rule was created.
    /// </summary>
    public DateTimeOffset CreatedAtUtc
    {
        // Taken once at construction, so a `with` copy keeps the original creation time.
        get;
        init;
    } = DateTimeOffset.UtcNow;
    #endregion
}
