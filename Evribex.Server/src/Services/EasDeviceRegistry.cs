/*
 * Defines the named states a synced device can be in, a mutable record of one device's identity,
 * sync activity and wipe progress, and a container that maps a Guid to that user's list of device
 * records.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Hosting;

namespace Evribex.Server.Services;

public static class EasDeviceStates
{
    public const string Allowed = "allowed";
    public const string Blocked = "blocked";
    public const string WipePending = "wipePending";
    public const string AccountWipePending = "accountWipePending";
    public const string Wiped = "wiped";
    public const string AccountWiped = "accountWiped";

    /// <summary>
    /// True for both requested and completed wipes of either kind; Allowed and Blocked are the only
    /// states that return false.
    /// </summary>
    public static bool IsWipe(string state) => state is WipePending or AccountWipePending or Wiped or AccountWiped;

    /// <summary>
    /// Narrows IsWipe to the account-level pair, so a true result here always implies IsWipe is
    /// true as well.
    /// </summary>
    public static bool IsAccountOnly(string state) => state is AccountWipePending or AccountWiped;
}

public sealed class EasDeviceRecord
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceType { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string FriendlyName { get; set; } = string.Empty;
    public string Os { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string MobileOperator { get; set; } = string.Empty;
    public int ProtocolVersion { get; set; }
    /// <summary>
    /// Both timestamps default to the moment the record is created, so a new device starts with
    /// first and last sync equal.
    /// </summary>
    public DateTimeOffset FirstSyncUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSyncUtc { get; set; } = DateTimeOffset.UtcNow;
    public string LastCommand { get; set; } = string.Empty;
    public string State { get; set; } = EasDeviceStates.Allowed;
    /// <summary>
    /// These stay null until a wipe is requested and later acknowledged.
    /// </summary>
    public DateTimeOffset? WipeRequestedUtc { get; set; }
    public string? WipeRequestedBy { get; set; }
    public DateTimeOffset? WipeAcknowledgedUtc { get; set; }
}

public sealed class EasDeviceRegistryState
{
    /// <summary>
    /// Starts as an empty dictionary rather than null; each Guid key holds that user's device list.
    /// </summary>
    public Dictionary<Guid, List<EasDeviceRecord>> Users { get; set; } = [];
}
