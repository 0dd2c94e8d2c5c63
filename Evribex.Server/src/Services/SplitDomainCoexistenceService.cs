/*
 * Mutable data classes that hold per-domain settings for a mail domain shared with a remote
 * platform, and track that domain's cutover. SplitDomainCoexistenceState is the root and keys each
 * SplitDomainConfig by domain name. Each config nests relay settings, a FreeBusyFederationConfig
 * and a SplitDomainCutoverState, which keeps the latest SplitDomainPreFlightReport and its item
 * list. The types carry defaults only and no logic.
 */
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using MimeKit;
using Evribex.Security;

namespace Evribex.Server.Services;

public sealed class FreeBusyFederationConfig
{
    public bool Enabled { get; set; }
    public FreeBusyFederationProtocol Protocol { get; set; }
    public string? TenantId { get; set; }
    public string? ClientId { get; set; }
    public string? Username { get; set; }
    public string? SecretProtected { get; set; }
    public string EndpointUrl { get; set; } = string.Empty;
    public bool AllowUntrustedCertificate { get; set; }
    /// <summary>
    /// Defaults to 120 seconds, which is two minutes.
    /// </summary>
    public int CacheSeconds { get; set; } = 120;
}

public sealed class SplitDomainPreFlightItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// An item whose status is never set reads as "warn", not as a pass.
    /// </summary>
    public string Status { get; set; } = "warn";
    public string Detail { get; set; } = string.Empty;
}

public sealed class SplitDomainPreFlightReport
{
    public bool Passed { get; set; }
    public int ReadinessPercent { get; set; }
    public DateTimeOffset CheckedAtUtc { get; set; }
    public string DomainName { get; set; } = string.Empty;
    public int TotalDomainMailboxes { get; set; }
    public int MigratedMailboxes { get; set; }
    public int RemainingRemoteMailboxes { get; set; }
    public List<SplitDomainPreFlightItem> Items { get; set; } = new();
}

public sealed class SplitDomainCutoverState
{
    public bool PreFlightPassed { get; set; }
    public DateTimeOffset? PreFlightCheckedUtc { get; set; }
    public SplitDomainPreFlightReport? LastPreFlightReport { get; set; }
    public int TotalDomainMailboxes { get; set; }
    public int MigratedMailboxes { get; set; }
    public int RemainingRemoteMailboxes { get; set; }
    public DateTimeOffset? LastDeltaSyncUtc { get; set; }
    public DateTimeOffset? CutoverCompletedUtc { get; set; }
    public string? CutoverActorEmail { get; set; }
    public DateTimeOffset? LastRollbackUtc { get; set; }
    public string? LastRollbackActorEmail { get; set; }
    public List<string> AuditNotes { get; set; } = new();
    /// <summary>
    /// Null means no earlier value of ForwardAllUnknownLocalUsers has been stored.
    /// </summary>
    public bool? PreviousForwardAllUnknownLocalUsers { get; set; }
}

public sealed class SplitDomainConfig
{
    public string DomainName { get; set; } = string.Empty;
    public SplitDomainMode Mode { get; set; }
    public CoexistenceRemotePlatform RemotePlatform { get; set; }
    public List<string> KnownRemoteMailboxes { get; set; } = new();
    /// <summary>
    /// Defaults to true, so a new config starts with this setting enabled.
    /// </summary>
    public bool ForwardAllUnknownLocalUsers { get; set; } = true;
    public string RemoteRelayHost { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 25, the standard SMTP port.
    /// </summary>
    public int RemoteRelayPort { get; set; } = 25;
    public CoexistenceRelayTlsMode RemoteRelayTlsMode { get; set; }
    public string? RemoteRelayUsername { get; set; }
    public string? RemoteRelayPasswordProtected { get; set; }
    public FreeBusyFederationConfig FreeBusyFederation { get; set; } = new();
    public string LoopGuardHeader { get; set; } = "X-Evribex-Split-Hop";
    /// <summary>
    /// Defaults to 2, used together with the header named by LoopGuardHeader.
    /// </summary>
    public int MaxHopCount { get; set; } = 2;
    public SplitDomainCutoverState CutoverState { get; set; } = new();
    /// <summary>
    /// Each default is taken from the clock when the object is constructed, so it holds only until
    /// a setter or deserializer overwrites it.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string? UpdatedBy { get; set; }
}

public sealed class SplitDomainCoexistenceState
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// OrdinalIgnoreCase makes "Example.com" and "example.com" the same key. Assigning a new
    /// dictionary through the setter drops this comparer unless the new dictionary sets its own.
    /// </summary>
    public Dictionary<string, SplitDomainConfig> Domains { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
