using System.Collections.Generic;
using Evribex.Security;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>Patch DTO for Reputation Shield settings.</summary>
public sealed record UpdateReputationShieldDto(
    bool? EnableSuppressionPreCheck = null,
    bool? EnforceSuppressionOnSmtpRelay = null,
    string? AllSuppressedBehavior = null,
    bool? AutoSuppressHardBounces = null,
    int? HardBounceSuppressionDays = null,
    bool? AutoSuppressConsecutiveSoftBounces = null,
    int? SoftBounceEscalationThreshold = null,
    int? SoftBounceSuppressionDays = null,
    bool? AutoSuppressFblComplaints = null,
    bool? EnableOneClickUnsubscribe = null,
    IReadOnlyList<string>? OneClickUnsubscribeCategories = null,
    string? PublicBaseUrl = null,
    bool? EnableBounceCircuitBreaker = null,
    int? CircuitBreakerMinSample = null,
    double? MaxHardBouncePercent = null,
    double? MaxComplaintPercent = null,
    bool? AllowCriticalWhenTripped = null,
    bool? EnableAdaptiveIspBackoff = null,
    int? IspCooldownMinutes = null,
    bool? RequireDkimConfiguredForApiSend = null,
    bool? EnableSandboxSinkDomain = null,
    string? SandboxSinkDomain = null,
    bool? WebhookEnabled = null,
    string? WebhookUrl = null,
    string? WebhookSecret = null,
    bool? AllowInternalWebhookUrls = null);
