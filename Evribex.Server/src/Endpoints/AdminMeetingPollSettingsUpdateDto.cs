/*
 * Defines an immutable record that carries an admin's update to meeting poll settings, with every
 * field optional.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Evribex.Server.Services;
using Npgsql;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Nullable fields keep an absent value, null, apart from false or zero, and every parameter has a
/// default, so callers name only what they set.
/// </summary>
public sealed record AdminMeetingPollSettingsUpdateDto(
    string? Scope = null,
    Guid? TenantId = null,
    string? DomainName = null,
    bool ClearOverride = false,
    bool? Enabled = null,
    bool? AllowExternalOpenLinks = null,
    bool? RequireEmailVerificationForOpenLinks = null,
    bool? DefaultHoldTentative = null,
    int? MaxSlotsPerPoll = null,
    int? MaxParticipantsPerPoll = null,
    int? PollExpiryDays = null);
