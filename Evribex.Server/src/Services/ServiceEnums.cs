/*
 * Enumerations and string constants for server services: coexistence relay and split-domain modes,
 * DLP approval states, and free/busy federation protocols. They also cover meeting poll settings,
 * retention actions, scopes and holds, webmail AI modes and WOPI provider kinds.
 */
using System.Text.Json.Serialization;

namespace Evribex.Server.Services;

public enum CoexistenceRelayTlsMode
{
    StartTlsRequired,
    StartTlsOptional,
    None,
}

public enum CoexistenceRemotePlatform
{
    ExchangeOnPrem,
    Microsoft365,
    GenericSmtp,
}

/// <summary>
/// Serialized to JSON by member name, so renaming a member changes the stored value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DlpApprovalStatus
{
    Pending,
    Approved,
    Rejected,
    Expired,
}

public enum FreeBusyFederationProtocol
{
    Ews,
    MicrosoftGraph,
}

public enum MeetingPollAutoScheduleMode
{
    Manual,
    Consensus,
    Majority,
}

public enum MeetingPollStatus
{
    Open,
    Finalized,
    Cancelled,
    Expired,
}

public enum MeetingPollVoteChoice
{
    Yes,
    IfNeeded,
    No,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RetentionAction
{
    /// <summary>
    /// Numbered from 1, so a default zero value is not a defined action.
    /// </summary>
    MoveToOnlineArchive = 1,
    SoftDelete = 2,
    HardPurge = 3,
    NeverDelete = 4,
    NeverArchive = 5,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RetentionDispositionStatus
{
    Pending,
    Executed,
    PartiallyExecuted,
    Rejected,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RetentionLegalHoldScope
{
    /// <summary>
    /// Explicit values starting at 1; zero names no scope.
    /// </summary>
    Tenant = 1,
    Domain = 2,
    Account = 3,
    Message = 4,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RetentionScopeKind
{
    Tenant = 1,
    Domain = 2,
    Group = 3,
    Mailbox = 4,
    SharedMailbox = 5,
    Folder = 6,
    RetentionTag = 7,
}

public enum SplitDomainMode
{
    Disabled,
    Coexistence,
    CutoverComplete,
}

public static class WebmailAiProviderModes
{
    /// <summary>
    /// These are plain strings rather than an enum, so they are compared as text.
    /// </summary>
    public const string ReuseServerAi = "ReuseServerAi";
    public const string DedicatedEndpoint = "DedicatedEndpoint";
}

public enum WopiProviderKind
{
    /// <summary>
    /// Numbered from 1, like the other explicit enums here.
    /// </summary>
    CollaboraOnline = 1,
    OnlyOffice = 2,
    Custom = 3,
}
