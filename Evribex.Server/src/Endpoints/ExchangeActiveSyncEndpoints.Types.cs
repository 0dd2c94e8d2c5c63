/*
 * Holds process-wide state and small helpers for the ActiveSync endpoints. Per-device caches are
 * bounded by entry counts and a seven-day TTL. AsyncLocal fields carry the current request's
 * context and shared calendars across awaits. A response budget counts down items and characters.
 * Lookups pick XML children by local name, ignoring namespaces. Ping tracking uses concurrent
 * dictionaries keyed ordinally by string and by user Guid.
 */
using System.Net.Http;
using Evribex.Protocols.Smtp;
using Evribex.Protocols.Imap;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.ActiveSync;
using Evribex.Server.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Exchange ActiveSync (EAS) endpoints.
/// </summary>
public static partial class ExchangeActiveSyncEndpoints
{
    private static readonly TimeSpan DeviceStateTtl = TimeSpan.FromDays(7);
    private static readonly EasDeviceStateCache<XDocument> LastSyncRequestByDevice = new(maxEntries: 4096, maxPerOwner: 16, ttl: DeviceStateTtl);
    private static readonly EasDeviceStateCache<int> LastPingHeartbeatByDevice = new(maxEntries: 4096, maxPerOwner: 16, ttl: DeviceStateTtl);
    /// <summary>
    /// When the local zone is plain UTC with no daylight saving, a fixed named zone from
    /// ICalTimeZones.Resolve is used instead; otherwise the machine's local zone is used.
    /// </summary>
    private static readonly TimeZoneInfo EasTaskFallbackZone =
        TimeZoneInfo.Local.BaseUtcOffset == TimeSpan.Zero && !TimeZoneInfo.Local.SupportsDaylightSavingTime
            ? ICalTimeZones.Resolve("Europe/Berlin")
            : TimeZoneInfo.Local;
    // Per-request context for the current EAS request.
    private static readonly AsyncLocal<EasRequestContext?> CurrentEas = new();
    // Last cursor issued per (device, folder); bounded + TTL.
    private static readonly EasDeviceStateCache<long> IssuedCursorByDeviceFolder = new(maxEntries: 50000, maxPerOwner: 8192, ttl: DeviceStateTtl);
    // Folder sets remembered from the last Ping per device.
    private static readonly EasDeviceStateCache<string[]> LastPingFoldersByDevice = new(maxEntries: 4096, maxPerOwner: 16, ttl: DeviceStateTtl);
    // Account-level shared calendars. AsyncLocal so async request continuations see the value.
    private static readonly AsyncLocal<SharedCalendarDav?> CurrentSharedCalendars = new();
    private sealed class EasResponseBudget(int items, long chars)
    {
        public int ItemsLeft { get; private set; } = items;
        public long CharsLeft { get; private set; } = chars;

        /// <summary>
        /// Charges can push counters below zero. For example, with CharsLeft 100, an item estimated
        /// at 150 chars leaves -50, and the budget reports exhausted.
        /// </summary>
        public bool Exhausted => ItemsLeft <= 0 || CharsLeft <= 0;

        /// <summary>
        /// Spends one item plus the estimated size without checking Exhausted first, so the caller
        /// must test Exhausted before adding the next item.
        /// </summary>
        public void Charge(XElement item)
        {
            ItemsLeft--;
            CharsLeft -= Evribex.Server.Ews.EwsLimits.EstimateChars(item);
        }

        public void ChargeChars(long chars) => CharsLeft -= chars;
    }

    private sealed record EasRequestContext(
        HttpContext Http,
        string DeviceId,
        int EasVersion,
        EasItemStateStore ItemStates,
        Evribex.Core.Domain.Principal? User = null)
    {
        /// <summary>
        /// Resolves from the request's service provider and yields null when T is not registered.
        /// </summary>
        public T? Service<T>() where T : class => Http.RequestServices.GetService(typeof(T)) as T;
    }

    private sealed record EasBodyPreference(int Type, int? TruncationSize, bool AllOrNone, int? PreviewMaxChars)
    {
        public bool MimeTruncationExplicit { get; init; }
    }
    private sealed record EasFolderDescriptor(string ServerId, string ParentId, string DisplayName, string TypeCode);
    /// <summary>
    /// Matches the whole run of leading reply/forward prefixes, case-insensitively. For "Re: AW[2]:
    /// Fwd: Hi", the match covers "Re: AW[2]: Fwd: ".
    /// </summary>
    private static readonly Regex SubjectPrefixRegex = new(
        "^\\s*(?:(?:re|aw|fwd|fw|wg)\\s*(?:\\[\\d+\\])?\\s*:\\s*)+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private sealed class EasDavLimitException(string status) : Exception("Groupware limit reached.")
    {
        /// <summary>
        /// Status string reported in place of the fixed exception message.
        /// </summary>
        public string Status { get; } = status;
    }
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> ActivePingByDevice =
        new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<Guid, int> ActivePingCountByUser = new();

    // Value of the first descendant of the device information with the given local name.
    private static string? DeviceInfoValue(string name, XElement devInfo)
    {
        // Searches all descendants in document order, not just direct children. Value concatenates
        // nested text, and the result is null when nothing matches.
        return devInfo.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == name)?.Value;
    }

    // Text child of <Source> by local name.
    private static string? SourceChildText(string name, XElement? source)
    {
        // Only direct children count. Empty or whitespace-only text yields null rather than an
        // empty string.
        return source?.Elements()
            .FirstOrDefault(e => e.Name.LocalName == name)
            ?.Value?.Trim() is { Length: > 0 } c ? c : null;
    }

    /// <summary>
    /// Maps '0' through '3' to their numeric value. Any other character, including '4', gives 0,
    /// the same as '0'.
    /// </summary>
    internal static int DigitLevel(char c) => c switch
    {
        '0' => 0,
        '1' => 1,
        '2' => 2,
        '3' => 3,
        _ => 0,
    };
    /// <summary>
    /// Unlike SourceChildText, a missing child yields an empty string instead of null.
    /// </summary>
    private static string RequestChildText(string name, XElement req) =>
        req.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value?.Trim() ?? string.Empty;
}
