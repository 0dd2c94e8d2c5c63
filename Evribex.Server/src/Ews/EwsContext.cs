/*
 * Resolves the stores and event bus from the request's services once, reads the requested version
 * and time zone from the SOAP header with fallbacks, and holds a response budget that looping
 * actions draw down with ChargeResponse and check with EnsureResponseBudget. The caller's
 * addresses and the shared-calendar helper are built on first use and kept for the rest of the
 * request.
 */
using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Ews;
using Evribex.Server.Services;

namespace Evribex.Server.Ews;

/// <summary>
/// Per-request state for an EWS operation: the caller, the stores, the requested
/// server version and time zone, and the response size budget.
/// </summary>
public sealed class EwsContext(HttpContext http, Principal user, System.Xml.Linq.XElement? header)
{
    public HttpContext Http { get; } = http;
    public Principal User { get; } = user;
    public IMailStore Store { get; } = http.RequestServices.GetRequiredService<IMailStore>();
    public IBlobStore Blobs { get; } = http.RequestServices.GetRequiredService<IBlobStore>();
    public IMailEventBus Bus { get; } = http.RequestServices.GetRequiredService<IMailEventBus>();

    /// <summary>
    /// A missing header, element or attribute, or an empty Version, falls back to Exchange2007_SP1.
    /// </summary>
    public string RequestedVersion { get; } = EwsXml.Attr(EwsXml.Child(header, "RequestServerVersion"), "Version")
        is { Length: > 0 } version ? version : "Exchange2007_SP1";

    /// <summary>
    /// A TimeZoneDefinition Id that cannot be mapped to an IANA id gives Europe/Berlin.
    /// </summary>
    public string ZoneId { get; } = EwsTimeZones.ToIana(
        EwsXml.Attr(EwsXml.Child(EwsXml.Child(header, "TimeZoneContext"), "TimeZoneDefinition"), "Id")) ?? "Europe/Berlin";
    /// <summary>
    /// Repeats the lookup from ZoneId rather than reading it, so both lines must be changed
    /// together.
    /// </summary>
    public TimeZoneInfo Zone { get; } = ICalTimeZones.Resolve(EwsTimeZones.ToIana(EwsXml.Attr(EwsXml.Child(EwsXml.Child(header, "TimeZoneContext"), "TimeZoneDefinition"), "Id")) ?? "Europe/Berlin");

    public CancellationToken Ct => Http.RequestAborted;

    /// <summary>
    /// Matches on prefix only: "Exchange2013_SP1" and "V2017_07_11" give true, while
    /// "Exchange2010_SP2" and the default version give false.
    /// </summary>
    public bool Is2013OrLater => RequestedVersion.StartsWith("Exchange2013", StringComparison.Ordinal)
        || RequestedVersion.StartsWith("Exchange2015", StringComparison.Ordinal)
        || RequestedVersion.StartsWith("Exchange2016", StringComparison.Ordinal)
        || RequestedVersion.StartsWith("V2", StringComparison.Ordinal);

    public T Service<T>() where T : notnull => Http.RequestServices.GetRequiredService<T>();
    public T? OptionalService<T>() where T : class => Http.RequestServices.GetService<T>();

    // ── Response size budget ──
    // A looping action stops once the response budget is spent
    // (Ews:MaxResponseBytes, 100 MiB by default).
    long _responseCharsLeft = http.RequestServices.GetService<Microsoft.Extensions.Configuration.IConfiguration>()
        ?.GetValue<long?>("Ews:MaxResponseBytes") is long max and > 0 ? max : 104_857_600L;

    /// <summary>
    /// The count can go below zero, because a charge subtracts the whole estimate even when less
    /// budget is left.
    /// </summary>
    public bool ResponseBudgetExhausted => _responseCharsLeft <= 0;

    /// <summary>
    /// Counts a finished response element against the budget and returns it, so a
    /// looping action can write `resp.Add(ctx.ChargeResponse(item))`.
    /// </summary>
    public System.Xml.Linq.XElement ChargeResponse(System.Xml.Linq.XElement element)
    {
        // The element is charged after it is built, so the one that crosses the limit is still
        // returned and added, and only the next check stops the loop.
        _responseCharsLeft -= EwsLimits.EstimateChars(element);
        return element;
    }

    public void EnsureResponseBudget()
    {
        if (ResponseBudgetExhausted) throw EwsLimits.ResponseTooLarge();
    }

    // ── The caller's own addresses ──

    HashSet<string>? _myAddresses;

    public async Task<IReadOnlySet<string>> MyAddressesAsync()
    {
        // Only the first call reaches the store; later calls reuse the same set.
        if (_myAddresses is not null) return _myAddresses;
        var addresses = await Store.ListAddressesAsync(User.Id, Ct);
        // Only enabled addresses are kept, plus the login name, all lowercased, so lookups must
        // lowercase their input first.
        return _myAddresses = [.. addresses.Where(a => a.IsEnabled).Select(a => a.Address.ToLowerInvariant()), User.Name.ToLowerInvariant()];
    }

    // ── Shared calendars ──

    SharedCalendarDav? _sharedCalendars;
    /// <summary>
    /// The helper exists only when both services are registered; a null result is not kept, so the
    /// lookup repeats on each access.
    /// </summary>
    public SharedCalendarDav? SharedCalendars => _sharedCalendars ??= OptionalService<Evribex.Server.Services.CalendarService>() is { } calendars
        && OptionalService<SharingService>() is { } sharing ? new Evribex.Server.Services.SharedCalendarDav(calendars, sharing, Store) : null;
}
