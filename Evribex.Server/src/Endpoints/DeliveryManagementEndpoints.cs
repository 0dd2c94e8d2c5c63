/*
 * Defines the JSON request bodies for rescheduling, redirecting and suppressing deliveries,
 * mapping each record property to the JSON key named in its attribute.
 */
using System.Collections.Generic;
using System;

namespace Evribex.Server.Endpoints;

/// <summary>
/// SendAtUtc is nullable, so a missing or null sendAtUtc binds to null.
/// </summary>
public sealed record DeliveryRescheduleRequest([property: System.Text.Json.Serialization.JsonPropertyName("sendAtUtc")] DateTimeOffset? SendAtUtc);

public sealed record DeliveryRedirectRequest([property: System.Text.Json.Serialization.JsonPropertyName("to")] string To);

/// <summary>
/// A request can carry both a list under emails and a single address under email.
/// </summary>
public sealed record DeliverySuppressionAddRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("emails")] IReadOnlyList<string> Emails,
    [property: System.Text.Json.Serialization.JsonPropertyName("email")] string? Email = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("expiresAtUtc")] DateTimeOffset? ExpiresAtUtc = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("note")] string? Note = null);
