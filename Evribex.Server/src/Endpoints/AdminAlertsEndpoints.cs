/*
 * Declares the data records for administering alerts. A settings record bundles a nullable enabled
 * flag with lists of rules and targets. Rules point to targets through Guid lists, and a test
 * record pairs an optional rule id with an optional target id.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Evribex.Protocols;
using Evribex.Storage;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Id is nullable, so a rule can be carried without an identifier.
/// </summary>
public sealed record AdminAlertRuleDto(
    Guid? Id,
    string Name,
    bool Enabled,
    string Metric,
    string Operator,
    double Threshold,
    int ForMinutes,
    int CooldownMinutes,
    int RepeatMinutes,
    string Severity,
    bool NotifyRecovery,
    List<Guid> TargetIds);

public sealed record AdminAlertTargetDto(
    Guid? Id,
    string Name,
    bool Enabled,
    string Type,
    string Address,
    string? Secret,
    bool ClearSecret);

public sealed record AdminAlertSettingsDto(
    bool? Enabled,
    List<AdminAlertRuleDto> Rules,
    List<AdminAlertTargetDto> Targets);

public sealed record AdminAlertTestDto(Guid? RuleId, Guid? TargetId);
