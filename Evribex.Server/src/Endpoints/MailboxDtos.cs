using System;
using System.ComponentModel.DataAnnotations;

namespace Evribex.Server.Endpoints;

/// <summary>A single entry added to one of a mailbox's lists.</summary>
public sealed record MailboxEntryDto([Required] string Entry);

/// <summary>Trust and filtering switches for a mailbox. Every field is optional — send only what changes.</summary>
public sealed record MailboxOptionsDto(
    bool? TrustOnlyContactsAndSafe = null,
    bool? FocusedEnabled = null,
    bool? JunkFilterOff = null,
    bool? ContactsTrusted = null);

/// <summary>Scopes a sender action to the whole domain instead of a single address.</summary>
public sealed record SenderActionDto(bool Domain = false);

/// <summary>A request to sweep a sender's conversations in a mailbox.</summary>
public sealed record SweepRequestDto(Guid MailboxId, [Required] string Sender, [Required] string Action, int Days = 0);

/// <summary>The time until which a conversation is snoozed.</summary>
public sealed record SnoozeRequestDto(DateTimeOffset UntilUtc);

/// <summary>A per-sender view override for focused inbox.</summary>
public sealed record FocusedOverrideDto([Required] string Sender, [Required] string View);
