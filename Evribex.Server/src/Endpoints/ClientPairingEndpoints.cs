/*
 * Request records for client pairing: starting it, approving it with optional limits, and
 * redeeming it with a pairing token.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Evribex.Security;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Evribex.Server.Endpoints;

public sealed record StartClientPairingDto(string ClientId, string ClientName, string DeviceName, IReadOnlyList<string> Scopes);

/// <summary>
/// Every field is nullable, so an approval request may omit any of them.
/// </summary>
public sealed record ApproveClientPairingDto(
    string? Label,
    IReadOnlyList<string>? Scopes,
    string[]? AllowedCidrs,
    int? ExpiresInDays,
    [property: Secret] string? StepUpToken);

public sealed record RedeemClientPairingDto([property: Secret] string PairingToken);
