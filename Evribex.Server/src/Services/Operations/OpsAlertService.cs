/*
 * Defines the data shapes for operations alerting. These are the global settings with rules,
 * targets and seeding flags, and rules that compare a named metric to a threshold with timing
 * windows. They also include notification targets holding a protected secret, the evaluation state
 * kept per rule, and a record describing a rule's transition.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Storage;
using Npgsql;

namespace Evribex.Server.Services.Operations;

public sealed class OpsAlertSettings
{
    public bool Enabled { get; set; } = true;
    public List<OpsAlertRule> Rules { get; set; } = [];
    public List<OpsAlertTarget> Targets { get; set; } = [];
    public Guid? MailSenderPrincipalId { get; set; }
    public bool Seeded { get; set; }
    public bool SeededHaRules { get; set; }
}

public sealed class OpsAlertRule
{
    /// <summary>
    /// Each newly constructed rule gets a distinct id unless deserialization sets one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string Metric { get; set; } = "queue_oldest_age_minutes";
    public string Operator { get; set; } = ">";
    public double Threshold { get; set; }
    public int ForMinutes { get; set; } = 5;
    public int CooldownMinutes { get; set; } = 60;
    public int RepeatMinutes { get; set; }
    public string Severity { get; set; } = "warning";
    public bool NotifyRecovery { get; set; } = true;
    public List<Guid> TargetIds { get; set; } = [];
}

public sealed class OpsAlertTarget
{
    /// <summary>
    /// Lists the target kinds that Type may name.
    /// </summary>
    public static readonly string[] Types = ["email", "webhook", "sms", "telegram", "signal", "whatsapp"];
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string Type { get; set; } = "email";
    public string Address { get; set; } = string.Empty;
    /// <summary>
    /// Holds the secret in protected form, not as plaintext.
    /// </summary>
    public string SecretProtected { get; set; } = string.Empty;
}

public sealed class OpsAlertRuleState
{
    public DateTimeOffset? PendingSinceUtc { get; set; }
    public DateTimeOffset? FiringSinceUtc { get; set; }
    public DateTimeOffset? LastNotifiedUtc { get; set; }
    public bool LastFireNotified { get; set; }
    public string Status { get; set; } = "ok";
    public double? LastValue { get; set; }
    public DateTimeOffset? LastEvaluatedUtc { get; set; }
}

/// <summary>
/// Carries the transition kind, whether a notification should be sent, and the metric value
/// involved.
/// </summary>
public sealed record OpsAlertTransition(OpsAlertTransitionKind Kind, bool Notify, double Value);
