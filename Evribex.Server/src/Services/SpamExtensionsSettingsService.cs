/*
 * Records for reading and updating spam-filter extension settings: a snapshot pairs each
 * extension's options with a status record, and an update record carries optional options plus a
 * string secrets map.
 */
using System.Collections.Generic;
using Evribex.Security.Spam;

namespace Evribex.Server.Services;

public sealed record SpamExtensionsSnapshotDto(
    PyzorOptions Pyzor,
    SpamTrapOptions SpamTraps,
    GeoIpSpamOptions GeoIp,
    AiClassifierOptions AiClassifier,
    SpamExtensionsStatusDto Status,
    AiRulesOptions? AiRules = null);

/// <summary>
/// Key presence is reported only as booleans, so no key value appears in this record.
/// </summary>
public sealed record SpamExtensionsStatusDto(
    bool AiPrimaryHasApiKey,
    bool AiEscalationHasApiKey,
    bool AiPrimaryIsCloud,
    bool AiEscalationIsCloud,
    AiUsageSnapshot AiUsage,
    bool GeoIpHasMaxMindLicenseKey,
    GeoIpDatabaseStatus GeoIpDatabase,
    SpamTrapStats Traps,
    int PyzorCacheEntries,
    long PyzorQueries,
    long PyzorFailures,
    int AiRulesCachedAnswers = 0);

/// <summary>
/// Every member defaults to null, so a caller may omit any of them.
/// </summary>
public sealed record SpamExtensionsUpdateDto(
    PyzorOptions? Pyzor = null,
    SpamTrapOptions? SpamTraps = null,
    GeoIpSpamOptions? GeoIp = null,
    AiClassifierOptions? AiClassifier = null,
    Dictionary<string, string>? Secrets = null,
    AiRulesOptions? AiRules = null);
