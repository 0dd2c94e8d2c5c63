/*
 * Declares immutable positional records holding account, group, device, folder and policy values;
 * every string member is nullable.
 */
using System.Collections.Generic;

namespace Evribex.Server.Endpoints;

/// <summary>
/// All fifteen parameters default to null, so a caller can name only the fields it sets.
/// </summary>
public sealed record AccountProfileDto(
   string? DisplayName = null, string? FirstName = null, string? Initials = null, string? LastName = null,
   string? Phone = null, string? Fax = null, string? HomePhone = null, string? Mobile = null,
   string? Street = null, string? City = null, string? State = null, string? PostalCode = null,
   string? Country = null, string? Office = null, string? IfMatch = null);
public sealed record GroupMemberDto(string? Address);
/// <summary>
/// Omitting AccountOnly gives false.
/// </summary>
public sealed record DeviceWipeDto(bool AccountOnly = false);
public sealed record RenameFoldersDto(string? Language);
public sealed record ProfilePolicyDto(string? Policy);
/// <summary>
/// AllowSelfJoin has no default and must be passed, while Owners falls back to null.
/// </summary>
public sealed record GroupSettingsAdminDto(bool AllowSelfJoin, IReadOnlyList<string>? Owners = null);
